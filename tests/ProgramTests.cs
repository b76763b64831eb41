/*
 * Runs end-to-end tests of MeldeRa and in-process tests of two smaller programs. An xUnit class
 * fixture copies one archive into a temporary tree of update packages and serves that tree over
 * HTTP from a Python script. Each MeldeRa test lays out product folders, launches the built
 * MeldeRa.exe under mono with environment variables pointing at its own folders, then checks the
 * extracted files, the order of lines in updates.ini and meldera.log. The fixture and its server
 * are shared by every test in the class.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	// Serves tests/update.7z (oa/exe/update.txt, of/exe/update.txt) as APS 1.0 and FDS 2.2.2, and a corrupt APS 0.0,
	// each built 20261213, through stubs/update_server.py.
	public class UpdateServer : IDisposable
	{
		public readonly string Url;
		private readonly Process server;

		public UpdateServer()
		{
			string folder = ProgramTests.NewFolder();
			foreach (string package in new[] { "APS/1.0/APS10.7z", "FDS/2.2.2/FDS222.7z", "APS/0.0/APS00.7z" })
			{
				string file = Path.Combine(folder, "updates", package);
				Directory.CreateDirectory(Path.GetDirectoryName(file));
				File.Copy(Path.Combine(ProgramTests.Root, "tests", "update.7z"), file);
				// Each package folder gets a one-line updates.ini holding the build stamp the
				// server offers, which MeldeRa compares with the product's first line.
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(file), "updates.ini"), "20261213\n");
			}
			// Runs after the copy loop, so the APS 0.0 package keeps its updates.ini but its
			// archive is no longer valid 7z data.
			File.WriteAllText(Path.Combine(folder, "updates/APS/0.0/APS00.7z"), "corrupt");
			server = Process.Start(new ProcessStartInfo("python3", ProgramTests.Root + "/stubs/update_server.py " + folder)
				{ UseShellExecute = false, RedirectStandardOutput = true });
			// The server script's first output line is taken as its port; ReadLine blocks until
			// that line is printed.
			Url = "http://127.0.0.1:" + server.StandardOutput.ReadLine();
		}

		public void Dispose()
		{
			// Runs once, after all tests in the class have finished.
			server.Kill();
		}
	}

	public class ProgramTests : IClassFixture<UpdateServer>
	{
		/// <summary>
		/// Climbs four folders up from the test output folder to the folder that holds tests and
		/// stubs.
		/// </summary>
		public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		private readonly UpdateServer server;
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own empty product and
		/// tmp folders.
		/// </summary>
		private readonly string product = NewFolder();
		private readonly string tmp = NewFolder();

		public ProgramTests(UpdateServer server)
		{
			this.server = server;
		}

		public static string NewFolder()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		}

		// Lays out the update folder <product>/<name> with updates.ini holding date, and old files.
		private string UpdateFolder(string name, string date, params string[] files)
		{
			string folder = Path.Combine(product, name);
			Directory.CreateDirectory(Path.Combine(folder, "exe"));
			// The first line is the installed stamp and the second an older one; a successful
			// update is expected to put the new stamp above both.
			File.WriteAllText(Path.Combine(folder, "updates.ini"), date + "\n20190101\n");
			foreach (string file in files)
				File.WriteAllText(Path.Combine(folder, file), "old");
			return folder;
		}

		// Runs the built MeldeRa.exe under mono as a user would, with tmp and rfo set.
		private string RunMeldeRa(string rfo, string proxy, params string[] args)
		{
			var start = new ProcessStartInfo("mono", "MeldeRa.exe " + string.Join(" ", args.Select(arg => "\"" + arg + "\"")))
				{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
			start.EnvironmentVariables["tmp"] = tmp;
			start.EnvironmentVariables["rfo"] = rfo;
			if (proxy != null)
				start.EnvironmentVariables["http_proxy"] = proxy;
			using (Process process = Process.Start(start))
			{
				// Waits up to 60 seconds; a hung run is killed, and the assertion then fails the
				// test.
				bool exited = process.WaitForExit(60000);
				if (!exited)
					process.Kill();
				Assert.True(exited);
				return process.StandardOutput.ReadToEnd();
			}
		}

		[Fact]
		public void RemoveScheduledTasksDeletesEachNamedTask()
		{
			foreach (string task in new[] { "Task A", "Nightly B", "Other" })
				File.WriteAllText(Path.Combine(tmp, task), "");
			// Both variables change the whole test process: SCHTASKS_DIR points at tmp, and the
			// stubs folder goes first on PATH so executables there are found first.
			Environment.SetEnvironmentVariable("SCHTASKS_DIR", tmp);
			Environment.SetEnvironmentVariable("PATH", Root + "/stubs:" + Environment.GetEnvironmentVariable("PATH"));
			var output = new StringWriter();
			Console.SetOut(output);

			// The second argument holds quotes and a trailing backslash, yet the file Nightly B
			// must still be removed, so the name has to reach the command intact.
			RemoveScheduledTasks.Program.Main(new[] { "Task A", "Nightly \"B\"\\", "Missing" });

			Assert.Equal(new[] { Path.Combine(tmp, "Other") }, Directory.GetFiles(tmp));
			Assert.EndsWith("Success!\nAttempting to remove task Missing.\nFailed!\n", output.ToString());
		}

		[Fact]
		public void RandomNumberGeneratorPrintsAndReturnsValueBelowMax()
		{
			var output = new StringWriter();
			Console.SetOut(output);

			int value = RandomNumberGenerator.Program.Main(new[] { "3" });

			Assert.InRange(value, 0, 2);
			Assert.Equal(value + Environment.NewLine, output.ToString());
			// With no argument the result must lie in 0 to 4.
			Assert.InRange(RandomNumberGenerator.Program.Main(new string[0]), 0, 4);
		}

		[Fact]
		public void MeldeRaWithoutArgumentsOrVerFilePrintsUsage()
		{
			Assert.StartsWith("Usage: MeldeRa [url] [localfile] [package]", RunMeldeRa(UpdateFolder("rfo", "0"), null));
		}

		[Fact]
		public void MeldeRaUpdatesApsFromUrl()
		{
			string oa = UpdateFolder("oa", "20200101", "exe/aps.elb", "exe/update.txt");
			// The corrupt package must make MeldeRa log its error and stop; the rfo folder made
			// here is reused by path in the second run.
			RunMeldeRa(UpdateFolder("rfo", "0"), null, server.Url + "/updates/APS/0.0/APS00.7z", tmp + "/APS00.7z", "APS");
			Assert.EndsWith("An error has occured.  Shutting Down.\n", File.ReadAllText(Path.Combine(oa, "meldera.log")));

			RunMeldeRa(Path.Combine(product, "rfo"), null, server.Url + "/updates/APS/1.0/APS10.7z", tmp + "/APS10.7z", "APS");

			Assert.Equal("updated\n", File.ReadAllText(Path.Combine(oa, "exe/update.txt")));
			Assert.False(File.Exists(Path.Combine(oa, "exe/aps.elb")));
			// The new stamp is put first and the two older lines keep their order.
			Assert.Equal(new[] { "20261213", "20200101", "20190101" }, File.ReadAllLines(Path.Combine(oa, "updates.ini")));
			Assert.Contains("Updates complete", File.ReadAllText(Path.Combine(oa, "meldera.log")));
		}

		[Fact]
		public void MeldeRaUpdatesFdsFromVerFileThroughProxy()
		{
			string of = UpdateFolder("of", "20200101", "exe/fdsfix01.elb");
			File.WriteAllText(Path.Combine(of, "FDS.2.2.2.ver"), "2.2.2\r\n");
			// Requests go through the local server as proxy, while the URL's own host is never
			// contacted; the download is expected at tmp/FDS222.
			RunMeldeRa(of, server.Url, "http://updates.example/updates/FDS/2.2.2/FDS222.7z", "unused", "FDS");

			Assert.Equal("updated\n", File.ReadAllText(Path.Combine(of, "exe/update.txt")));
			Assert.False(File.Exists(Path.Combine(of, "exe/fdsfix01.elb")));
			// Files removed by the update are kept in a copy folder named after the product
			// folder.
			Assert.True(File.Exists(Path.Combine(product, "of copy/exe/fdsfix01.elb")));
			Assert.True(File.Exists(Path.Combine(tmp, "FDS222")));
			Assert.Equal("20261213", File.ReadLines(Path.Combine(of, "updates.ini")).First());
		}

		[Fact]
		public void MeldeRaManualInstallOpensAndClosesWindow()
		{
			// The manual mode opens the progress window, so an X display is needed.
			Assert.NotNull(Environment.GetEnvironmentVariable("DISPLAY"));
			string oa = UpdateFolder("oa", "20200101");
			RunMeldeRa(UpdateFolder("rfo", "0"), null, server.Url + "/updates/APS/1.0/APS10.7z", tmp + "/APS10.7z", "APS", "manual", "install");

			string log = File.ReadAllText(Path.Combine(oa, "meldera.log"));
			Assert.Contains("UI Started", log);
			Assert.Contains("Updates complete", log);
			Assert.Equal("20261213", File.ReadLines(Path.Combine(oa, "updates.ini")).First());
		}

		[Fact]
		public void MeldeRaStopsWhenUpToDateOrServerDoesNotAnswer()
		{
			// The installed stamp equals the server's, so MeldeRa must stop before downloading.
			string oa = UpdateFolder("oa", "20261213", "exe/aps.elb");
			RunMeldeRa(UpdateFolder("rfo", "0"), null, server.Url + "/updates/APS/1.0/APS10.7z", tmp + "/APS10.7z", "APS");
			Assert.Contains("Shutting down", File.ReadAllText(Path.Combine(oa, "meldera.log")));

			// Nothing listens on port 1, so the request fails and a WebException is logged.
			RunMeldeRa(Path.Combine(product, "rfo"), null, "http://127.0.0.1:1/updates/APS/1.0/APS10.7z", tmp + "/APS10.7z", "APS");
			Assert.Contains("WebException", File.ReadAllText(Path.Combine(oa, "meldera.log")));

			// Neither stopped run may remove old files or leave an archive in tmp.
			Assert.True(File.Exists(Path.Combine(oa, "exe/aps.elb")));
			Assert.False(File.Exists(tmp + "/APS10.7z"));
			Assert.Equal("20261213", File.ReadLines(Path.Combine(oa, "updates.ini")).First());
		}
	}
}
