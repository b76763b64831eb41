using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using SevenZip;

namespace MeldeRa
{
	class Program
	{
		private static string userName;
		private static string localFile;
		private static string tempDir;
		private static string updateDir;
		private static string extractDir;
		private static string package;
		private static bool downloadCompleted;
		private static bool extractionCompleted;
		private static bool error;
		private static bool manualUpdate;
		private static bool installUpdate;
		private static long _buildDate = 0;
		private static Progress progressDialog;
		private static Thread uiThread;

		static void Main(string[] args)
		{
			// Try to get tmp and rfo from the appropriate environment variables.
			try
			{
				// Retrieve the system environment variables and get the value that is stored in tmp
				// and rfo respectively.
				tempDir = Environment.GetEnvironmentVariable("tmp");
				updateDir = Environment.GetEnvironmentVariable("rfo");
			}
			catch(Exception ex)
			{
				// logFile writes under updateDir, which is not known when this fails, so msg.exe
				// is used instead.
				Alert("Could not pull environment vars. Error: " + ex.Message);
			}

			// Try to get the user's domain and name for appropriate auditing.
			try
			{
				userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
			}
			catch (Exception ex)
			{
				// Used N/A since, if get this far, most likely have user's domain
				// and name.
				userName = "N/A";

				logFile("Unable to grab computer name. Error: " + ex.Message);
			}

			// Try to test to ensure the version that is passed
			// as a param is the correct version when updating
			// from command line.
			try
			{
				if (args.Length > 0)
				{
					// Runs whose third argument contains "aps" skip the version check. For
					// ".../updates/FDS/2.2.2/FDS222.7z", splitting on '/' puts "2.2.2" at index 5.
					if (!(args.Count() > 0 && args[2].ToLower().Contains("aps")))
					{
						// Split the Url that was passed on
						// something like: "http://<host>/updates/FDS/2.2.2/FDS222.7z"
						// and get the version ("2.2.2").
						string passedFileVersion = args[0].Split('/')[5];

						// Gets the first file from the Root FileSystem Object directory that ends in .ver.
						// In reality, there should be only one in each directory, but there are some
						// instances in the past where this has not been true and caused the
						// wrong version to take precedent.
						var verFile = Directory.GetFiles(updateDir, "*.ver").FirstOrDefault();

						string fileVersion = File.ReadAllText(verFile).Replace("\\r\\n", "").Trim();

						// On a mismatch, args is emptied so the next block rebuilds every argument
						// from the local .ver file.
						if (passedFileVersion != fileVersion)
						{
							logFile("Passed Version:" + passedFileVersion);
							logFile("File Version: " + fileVersion);
							logFile("Versions Do Not Match. Redirecting To Correct Version.");

							// Simply re-initialize args
							// with an empty string array
							// to get the args to be set correctly
							// based on the ver file in the next
							// block.
							args = new string[] { };
						}
					}
				}
            }
			catch(Exception ex)
			{
				logFile("Error: " + ex.Message);
			}


			// Wrap this entire block in a try-catch.
			// This is to ensure the logic doesn't
			// skip to an update version file
			// thats newer than the first one
			// if the app should break during this
			// operation.
			try
			{
				// This section was designed to handle a
				// call without any passed arguments.
				// It simply looks at the ver file and downloads 
				// the updates.
				if (args.Length <= 0 || !(args.Count() > 0 && args[2].ToLower().Contains("aps")))
				{
					// With no arguments the count becomes 4, adding "manual" and opening the
					// dialog. With 1 or 2 it becomes 3, and 3 or more is kept.
					var argCount = args.Length;

					// Retrieve the system's rfo variable.
					var rfo = Environment.GetEnvironmentVariable("rfo").ToLower();

					// Grab all the Files that end in .ver for RFO (for example, "FDS.2.2.2.ver").
					var filesFromVerDirectory = Directory.GetFiles(rfo, "*.ver");

					// Check the update files list to be able to adjust the argument array
					// for passed in arguments not being Urls.
					if (filesFromVerDirectory.Count() > 0)
					{
						// Set the argument count value to 4 if
						// it is == 0, otherwise, set the value
						// to 3 if less than 3.
						if (argCount == 0)
						{
							argCount = 4;
						} 
						else if (argCount < 3)
						{
							argCount = 3;
						}

						// Re-initialize the args array with
						// the proper size.
						args = new string[argCount];

						if (!string.IsNullOrEmpty(rfo))
						{
							// Grab the one ver file that ends in '.ver'
							// yet is newer than the others (if there are one or more apparently).
							var fileVersion = File.ReadAllText(Directory.GetFiles(rfo, "*.ver").OrderByDescending(s => s)
								.FirstOrDefault()).Replace("\\r\\n", "").Trim();

							var productName = "FDS";
							var textInUpdateFiles = "FDS";

							// Construct the url that will be used to figure out
							// if there are updates.
							var url = "http://updates.example/updates/" + productName + "/" + fileVersion + "/"
							          + textInUpdateFiles + fileVersion.Replace(".", "") + ".7z";

							// Assign the argument array values accordingly:
							// * first arg --> url
							// * second arg --> tmp directory (temp + update file name w/o dots)
							// * third arg --> product name (e.g. MIPS, FDS, APS)
							// * fourth arg (not required) --> forces manual update and opens up Progress dialog.
							args[0] = url;
							// With version "2.2.2" the URL ends in "FDS/2.2.2/FDS222.7z" and the
							// local file is %tmp%\FDS222.
							args[1] = Environment.GetEnvironmentVariable("tmp") + "\\" + productName
							          + fileVersion.Replace(".", "");
							args[2] = productName;

							if (argCount == 4)
							{
								args[3] = "manual";
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				logFile("Error: " + ex.Message);
			}

			// This is also reached when no .ver file was found and no usable arguments were
			// passed.
			if (args.Length < 3)
			{
				// Provide a Usage informer if fewer than 3 arguments are supplied.
				Console.WriteLine("Usage: MeldeRa [url] [localfile] [package] [optional - manual]");
				return;
			}

			//grab the extract directory - there's a formal way to do this but cant remember..quick workaround
			try
			{
				DirectoryInfo di = new DirectoryInfo(updateDir);
				// The archive is extracted into the parent of the rfo directory, so its paths are
				// relative to that parent. For APS the update directory becomes <parent>\oa.
				extractDir = di.Parent.FullName;
			}
			catch (Exception ex)
			{
				logFile("Error: " + ex.Message);
			}

			package = args[2];

			//reset update directory for apps and exceptions
			if (package == "APS")
				updateDir = Path.Combine(extractDir, "oa");

			if (args.Length >= 4)
			{
				manualUpdate = true;
			}

			// Exactly five arguments marks an install run. The "Update Successful" alert is then
			// skipped, but the dialog is still closed.
			if (args.Length == 5)
			{
				installUpdate = true;
			}
			else
			{
				installUpdate = false;
			}

			logFile("****************STARTING*****************");
			if (manualUpdate)
			{
				logFile("Start UI thread.");
				// The dialog is created on its own thread. Main waits until progressDialog is
				// assigned, because every later Invoke needs that instance.
				uiThread = new Thread(new ThreadStart(createUI));
				uiThread.Start();

				//Ensure UI thread started properly.
				while (progressDialog == null)
				{
					Thread.Sleep(500);
				}
				logFile("UI Started");
			}

			//Ensure RFO directory Exists
			if (!isRFO())
				return;

			logFile("Getting Build Date");
			_buildDate = BuildDate(args[0]);
			if (bFailed)
			{
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.alertDelegate,
						new object[] { "Unable to download update. Please try again later." });
					progressDialog.Invoke(progressDialog.endUIDelegate);
				}

				return;
			}
			logFile("Getting Last Update");
			// A missing or unparsable local updates.ini gives 0, so any positive build date counts
			// as newer.
			long lastUpdateDate = LastUpdate();

			logFile("Checking if user in BRILALIN");
			//ensure BRILALIN is not in use.
			if (isBRILALINLocked())
			{
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.alertDelegate,
						new object[] { "BRILALIN is open. Please make sure all BRILALIN windows are closed, then try again." });
					progressDialog.Invoke(progressDialog.endUIDelegate);
				}

				return;
			}

			// Non-manual runs keep the No answer and exit. Manual runs ask whether to re-apply the
			// current build.
			if (_buildDate <= lastUpdateDate)
			{
				DialogResult result = DialogResult.No;

				if (manualUpdate)
				{

					result =
						(DialogResult)
							progressDialog.Invoke(progressDialog.alertYNDelegate,
								new object[] { "Your software is up to date. Do you want to re-apply latest updates?" });
				}

				if (result == DialogResult.No)
				{
					logFile("Shutting down, 'No' was chosen in dialog.");
					logFile("****************FINISHED*****************");
					if (progressDialog != null)
					{
						progressDialog.Invoke(progressDialog.endUIDelegate);
					}
					return;
				}
			}
			// Checked again because BRILALIN files can be opened while the yes/no prompt is
			// waiting.
			logFile("Checking if user in BRILALIN");
			//ensure BRILALIN is not in use.
			if (isBRILALINLocked())
			{
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.alertDelegate,
						new object[] { "BRILALIN is open. Please make sure all BRILALIN windows are closed, then try again." });
					progressDialog.Invoke(progressDialog.endUIDelegate);
				}

				return;
			}
			//ensure no of file is loaded for new base installations
			try
			{
				// The package's .elb file is removed before the new files are unpacked. For FDS,
				// the update directory is first copied to a sibling "of copy" directory.
				if (package == "MIPS")
				{
					File.Delete(updateDir + "\\exe\\misfix.elb");
				}
				else if (package == "FDS")
				{
					//copy current directory and trust in the universe that this works
					logFile("OF copy started");
					DirectoryCopy(updateDir, Directory.GetParent(updateDir).FullName + "\\of copy", true);
					File.Delete(updateDir + "\\exe\\fdsfix01.elb");
					logFile("OF copy ended");
				}
				else if (package == "APS")
				{
					File.Delete(updateDir + "\\exe\\aps.elb");
				}
			}
			catch (Exception ex)
			{
				logFile(ex.Message);
			}

			// Try to download the update file using the Net API.
			try
			{
				WebClient client = new WebClient();
				client.DownloadFileCompleted += client_DownloadFileCompleted;
				client.DownloadProgressChanged += client_DownloadProgressChanged;

				Uri fileUrl = new Uri(args[0]);
				localFile = args[1];

				logFile("Starting Download");
				// This call returns at once, and the result arrives in
				// client_DownloadFileCompleted.
				client.DownloadFileAsync(fileUrl, localFile);

				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.updateTextDelegate, new object[] { "Downloading updates." });
				}
			}
			catch (Exception ex)
			{
				bFailed = true;
				logFile(string.Format("Error caught in Download block: {0}", ex.Message));
				Console.WriteLine(ex.Message);
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.alertDelegate,
						new object[] { ex.Message });
				}
			}

			// The download and the extraction finish on other threads, so the main thread polls
			// every 500 ms. Either flag ends the loop: extractionCompleted is set once extraction
			// finishes and updates.ini is rewritten, and downloadCompleted is set after
			// extractFiles returns without an error.
			while (!downloadCompleted && !extractionCompleted)
			{
				Thread.Sleep(500);

				// A failure raised while starting the download is turned into error so the loop
				// below exits.
				if (bFailed)
				{
					error = true;
				}

				// Cancelling the dialog ends the run. Closing the UI may fail if the dialog is
				// already gone, so that failure is ignored.
				if (manualUpdate && progressDialog.DialogResult == DialogResult.Cancel)
				{
					logFile("Updates cancelled");
					try
					{
						progressDialog.Invoke(progressDialog.endUIDelegate);
					}
					catch (Exception)
					{
					}
					return;
				}

				if (error)
				{
					logFile("An error has occured.  Shutting Down.");
					if (manualUpdate)
					{
						progressDialog.Invoke(progressDialog.alertDelegate,
							new object[] { "An error has occurred. Please re-run patch." });
						progressDialog.Invoke(progressDialog.endUIDelegate);
					}
					return;
				}
			}
			if (manualUpdate)
			{
				if (progressDialog.DialogResult != DialogResult.Cancel &&
				    !installUpdate)
				{
					progressDialog.Invoke(progressDialog.alertDelegate,
						new object[] { "Update Successful." });
					progressDialog.Invoke(progressDialog.endUIDelegate);
				}
				else if (installUpdate)
				{
					progressDialog.Invoke(progressDialog.endUIDelegate);
				}
			}

			logFile("Updates complete");
			logFile("****************FINISHED*****************");
		}

		// Event handler when the Http client's download progress changes.
		static void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
            try
            {
                Console.WriteLine(e.ProgressPercentage.ToString());

                if (manualUpdate && progressDialog.DialogResult != DialogResult.Cancel)
                {
                    progressDialog.Invoke(progressDialog.updateDelegate, new object[] { e.ProgressPercentage });
                }
            }
            catch (Exception ex)
            {
                logFile(ex.Message);
            }        

		}

		// Event handler when the Http client's download file completed.
		static void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
           // Return if action canceled
            if (e.Cancelled)
            {
                return;
            }

            // If there was an error, display the error.
            if (e.Error != null)
            {
                Console.WriteLine(e.Error.Message);
                logFile(e.Error.Message);
                if (e.Error.InnerException != null)
                {
                    logFile(e.Error.InnerException.Message);
                }
                error = true;
                return;
            }

            //if no error then kick off decompression
            extractFiles();
            if (error)
            {
                return;
            }

            Console.WriteLine("completed");
            downloadCompleted = true;
        }

		/// <summary>
		/// Uses msg.exe to alert the user of a fatal problem.
		/// </summary>
		/// <param name="messageBody">Body of the alert.</param>
		static void Alert(string messageBody)
		{
			Process p = new Process();
			// The "*" target of msg.exe addresses every session on the machine.
			p.StartInfo.FileName = "msg.exe";
			p.StartInfo.Arguments = string.Format("* /TIME:0 {0}: {1}", "BRILALIN Update error",
				Environment.NewLine + messageBody);
			p.Start();
		}

		/// <summary>
		/// Extract the archive file that was just downloaded.
		/// </summary>
		static void extractFiles()
		{
			try
			{
				logFile("Extracting Files");
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.updateTextDelegate, new object[] { "Extracting Files." });
				}

				// Writes the bundled 7-zip library that matches the process bitness
				// into the temp directory. After that is done, the files are
				// extracted where they need to be.
				FileStream s = new FileStream(tempDir + "\\7z.dll", FileMode.Create);
				// A pointer size of 8 means a 64-bit process and 4 a 32-bit one. The library
				// loaded must match that bitness.
				if (IntPtr.Size == 8)
				{
					s.Write(MeldeRa.Properties.Resources._7z64, 0, MeldeRa.Properties.Resources._7z64.Length);
				}
				else if (IntPtr.Size == 4)
				{
					s.Write(MeldeRa.Properties.Resources._7z, 0, MeldeRa.Properties.Resources._7z.Length);
				}
				s.Flush();
				s.Close();

				//set library PATH
				SevenZipExtractor.SetLibraryPath(tempDir + "\\7z.dll");

				//setup extractor
				using (SevenZipExtractor sze = new SevenZipExtractor(localFile))
				{
					sze.FileExtractionStarted += sze_FileExtractionStarted;
					sze.ExtractionFinished += sze_ExtractionFinished;

					//extract files
					sze.ExtractArchive(extractDir);

					logFile("Extract Directory: " + extractDir);
				}
			}
			catch (Exception ex)
			{
				logFile(ex.Message);
				error = true;
			}
		}

		// Event handler when the archive extraction finishes.
		static void sze_ExtractionFinished(object sender, EventArgs e)
		{
			// The new date is written before extractionCompleted is raised, so the main loop
			// cannot finish before updates.ini holds the build date.
			updateINI();
			extractionCompleted = true;
			Console.WriteLine("Finished");
		}

		// Event handler when the file extraction starts.
		static void sze_FileExtractionStarted(object sender, FileInfoEventArgs e)
		{
			try
			{
				Console.WriteLine(string.Format("Extracting: {0}", e.FileInfo.FileName));

				if (manualUpdate && progressDialog.DialogResult != DialogResult.Cancel)
				{
					progressDialog.Invoke(progressDialog.updateTextDelegate,
						new object[] { string.Format("Extracting: {0}", e.FileInfo.FileName) });
					progressDialog.Invoke(progressDialog.updateDelegate, new object[] { e.PercentDone });
				}
			}
			catch (Exception ex)
			{
				logFile(ex.Message);
			}
		}

		// Triggers the updates.ini to be re-written once the extraction
		// completes.
		static void updateINI()
		{
			try
			{
				logFile("Updating Updates.ini with new date.");
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.updateTextDelegate,
						new object[] { "Updating Updates.ini" });
				}

				//get the existing updates list so we dont overwrite it
				string updates = string.Empty;

				if (File.Exists(updateDir + "\\updates.ini"))
				{
					StreamReader sr = new StreamReader(updateDir + "\\updates.ini");
					updates = sr.ReadToEnd();
					sr.Close();
				}
				// The build date becomes the first line and the older content is kept below it.
				// For example, a file holding "3" becomes "5" then "3", and LastUpdate only reads
				// that first line.
				StreamWriter sw = new StreamWriter(updateDir + "\\updates.ini");
				sw.WriteLine(_buildDate);
				if (updates.Length > 0)
				{
					sw.Write(updates);
				}
				sw.Flush();
				sw.Close();
			}
			catch (Exception ex)
			{
				logFile(string.Format("Unable to update updates.ini: {0}", ex.Message));
			}
		}

		static long LastUpdate()
		{
			//datetime dummy - a carry over from when we would store the most recent datetime
			long lastUpdate = 0;

			//most recent update
			try
			{
				//open updates.ini file
				StreamReader sr = new StreamReader(updateDir + "\\updates.ini");

				//read first line of the updates.ini file, this is the most recent update
				string line = sr.ReadLine();

				//check for a date in the ini file
				long.TryParse(line, out lastUpdate);
				sr.Close();
			}
			catch (Exception ex)
			{
				logFile(ex.Message);
			}

			return lastUpdate;
		}

		static long BuildDate(string path)
		{
			long date = 0;

			//dummy - check for date after reading ini
			string buildDate = string.Empty;

			//download the updates.ini from server
			try
			{
				WebClient client = new WebClient();
				// The server's updates.ini sits beside the archive. For example,
				// ".../FDS/2.2.2/FDS222.7z" gives ".../FDS/2.2.2/updates.ini".
				Uri updatesIniUrl = new Uri(path.Substring(0, path.LastIndexOf('/') + 1) + "updates.ini");
				logFile("Downloading updates.ini");
				logFile(updatesIniUrl.AbsoluteUri);
				logFile("Temp directory: " + tempDir + "\\updates.ini");
				client.DownloadFile(updatesIniUrl, tempDir + "\\updates.ini");
				logFile("After Download");
				//check if the downloaded updates.ini exists
				if (File.Exists(tempDir + "\\updates.ini"))
				{
					logFile("After Check");
					// open and read updates .ini file
					StreamReader sr = new StreamReader(tempDir + "\\updates.ini");
					logFile("After Initializing StreamReader");
					buildDate = sr.ReadLine();
					sr.Close();

					logFile("After Reading Line");
					// If parsing fails, TryParse leaves 0, so the build is never treated as newer
					// than the last local update.
					long.TryParse(buildDate, out date);
					logFile("After Parse");
				}
			}
			catch (Exception ex)
			{
				bFailed = true;
				logFile(ex.ToString());
			}

			return date;
		}

		static bool isRFO()
		{
			if (!Directory.Exists(updateDir))
			{
				logFile("RFO directory doesnt exist.");
				if (manualUpdate)
				{
					progressDialog.Invoke(progressDialog.alertDelegate,
						new object[] { "RFO variable is not correct.  Please contact BRILALIN support." });

					progressDialog.Invoke(progressDialog.endUIDelegate);
				}
				return false;
			}
			return true;
		}

		static bool isBRILALINLocked()
		{
			FileStream fileStream = null;
			try
			{
				//deals with the scenarios when RFO directory does not exist & user using flat drive
				DirectoryInfo di = new DirectoryInfo(updateDir);
				FileInfo[] brilalinFiles = di.GetFiles("*", SearchOption.AllDirectories);

				foreach (FileInfo f in brilalinFiles)
				{
					// Opening with FileShare.None throws IOException while any process holds the
					// file, and the first such file counts as locked. Other exceptions are only
					// logged and report not locked.
					fileStream = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
					fileStream.Close();
				}
			}
			catch (IOException ex)
			{
				// the file is unavailable because it is:
				// still being written to
				// or being processed by another thread
				// or does not exist (has already been processed)
				logFile(string.Format("IOException: {0}", ex.Message));

				return true;
			}
			catch (Exception ex)
			{
				logFile(ex.Message);
			}

			//file is not locked
			return false;
		}

		/// <summary>
		/// Set by BuildDate and by the download-start block. The wait loop reads it.
		/// </summary>
		static bool bFailed = false;

		// Aux method to create a dialog when a manual update is specified.
		static void createUI()
		{
			progressDialog = new Progress();
			progressDialog.Run();
		}


		// Handles writing log information to a log file.
		static void logFile(string text)
		{
			try
			{
				// Appends to meldera.log in the update directory. Any failure is swallowed so
				// logging never stops the update.
				StreamWriter sw = new StreamWriter(updateDir + "\\meldera.log", true);
				sw.WriteLine(string.Format(" {0} : " + userName + " : {1}", DateTime.Now, text));
				sw.Flush();
				sw.Close();
			}
			catch (Exception)
			{
			}
		}

		// Copies a directory, optionally with all of its subdirectories.
		private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
		{
			// Get the subdirectories for the specified directory.
			DirectoryInfo dir = new DirectoryInfo(sourceDirName);
			DirectoryInfo[] dirs = dir.GetDirectories();

			if (!dir.Exists)
			{
				throw new DirectoryNotFoundException(
					"Source directory does not exist or could not be found: "
					+ sourceDirName);
			}

			// If the destination directory doesn't exist, create it. 
			if (!Directory.Exists(destDirName))
			{
				Directory.CreateDirectory(destDirName);
			}

			// Get the files in the directory and copy them to the new location.
			FileInfo[] files = dir.GetFiles();
			foreach (FileInfo file in files)
			{
				string temppath = Path.Combine(destDirName, file.Name);
				// Existing files in the destination are overwritten.
				file.CopyTo(temppath, true);
			}

			// If copying subdirectories, copy them and their contents to new location.
			if (copySubDirs)
			{
				foreach (DirectoryInfo subdir in dirs)
				{
					string temppath = Path.Combine(destDirName, subdir.Name);
					DirectoryCopy(subdir.FullName, temppath, copySubDirs);
				}
			}
		}
	}
}
