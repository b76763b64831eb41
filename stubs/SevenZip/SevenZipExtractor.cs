// Stand-in for the SevenZipSharp library, which loads the native Windows 7z.dll and cannot run here.
// It holds only the members that MeldeRa calls and hands the reading of the .7z to SharpCompress.
using System;
using System.Linq;
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace SevenZip
{
	public struct ArchiveFileInfo
	{
		public string FileName;
	}

	public class FileInfoEventArgs : EventArgs
	{
		public ArchiveFileInfo FileInfo;
		public int PercentDone;
	}

	public class SevenZipExtractor : IDisposable
	{
		private readonly SevenZipArchive archive;

		public event EventHandler<FileInfoEventArgs> FileExtractionStarted;
		public event EventHandler<EventArgs> ExtractionFinished;

		// SharpCompress reads the archive itself, so the native library is not loaded.
		public static void SetLibraryPath(string path)
		{
		}

		public SevenZipExtractor(string archivePath)
		{
			archive = SevenZipArchive.Open(archivePath);
		}

		// Extracts every entry with its folders into directory, overwriting what is there.
		public void ExtractArchive(string directory)
		{
			int count = archive.Entries.Count(entry => !entry.IsDirectory), done = 0;
			using (IReader reader = archive.ExtractAllEntries())
			{
				while (reader.MoveToNextEntry())
				{
					if (reader.Entry.IsDirectory)
						continue;
					FileExtractionStarted?.Invoke(this, new FileInfoEventArgs
					{
						FileInfo = new ArchiveFileInfo { FileName = reader.Entry.Key },
						PercentDone = 100 * done++ / count
					});
					reader.WriteEntryToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
				}
			}
			ExtractionFinished?.Invoke(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			archive.Dispose();
		}
	}
}
