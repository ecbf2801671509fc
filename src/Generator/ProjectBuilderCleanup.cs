using VelsaLia.UI;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace VelsaLia.Generator
{
	public class ProjectBuildAbortedException : Exception
	{
	}

	public class ProjectBuilderCleanup
	{
		public ProjectBuilderCleanup()
		{
			try
			{
				Thread thread = new Thread(DoCleanup);
				thread.Start(Path.Combine(LibraryManager.MyDocuments, "Code OnTime"));
			}
			catch
			{
			}
		}
		/// <summary>Cleans up backup and publish folders for space savings</summary>
		public void DoCleanup(object arguments)
		{
			ProjectBuilder.GenerateClientFiles();

			try
			{
				// cleanup for Designer library files
				string path = (string)arguments;
				var backupsFolder = Path.Combine(path, "Backups");
				string libraryBackupsFolder = Path.Combine(backupsFolder, "Library");
				CleanFolder(libraryBackupsFolder, 10);

				// cleanup for project folders
				string projectsBackupsFolder = Path.Combine(backupsFolder, "Projects");
				if (Directory.Exists(projectsBackupsFolder))
				{
					var projectFolders = Directory.GetDirectories(projectsBackupsFolder);
					foreach (var folder in projectFolders)
					{
						CleanProjects(folder);
					}
				}

				// cleanup for web folders
				var webappFactoryFolder = Path.Combine(path, "Publish", "Web App Factory");
				CleanProjects(webappFactoryFolder, "_server");

				var websiteFactoryFolder = Path.Combine(path, "Publish", "Web Site Factory");
				CleanProjects(websiteFactoryFolder, "_server");
			}
			catch
			{
			}
		}

		private void CleanProjects(string projectFolder, params string[] exceptions)
		{
			if (Directory.Exists(projectFolder))
			{
				var folders = Directory.GetDirectories(projectFolder);
				foreach (var folder in folders)
				{
					// A folder holding web.config is a regenerable project and is removed whole.
					// Any other folder is treated as backups kept for 14 days.
					if (File.Exists(Path.Combine(folder, "web.config")))
					{
						// delete this project, because we can regenerate it
						DeleteDirectory(folder, deleteSelf: true);
					}
					else
					{
						CleanFolder(folder, 14, exceptions);
					}
				}
			}
		}

		private void CleanFolder(string path, int maximumNumberOfBackups, params string[] exceptions)
		{
			if (!Directory.Exists(path)) return;

			// zip each folder that is not an exception and delete it
			var foldersToBeCompressed = Directory.GetDirectories(path);
			foreach (var folderToBeCompressed in foldersToBeCompressed)
			{
				// Names are matched exactly, so excepted folders are neither zipped nor deleted.
				if (!exceptions.Contains(Path.GetFileName(folderToBeCompressed)))
				{
					try
					{
						// An existing archive is never overwritten, but the folder is still
						// deleted.
						if (!File.Exists(folderToBeCompressed + ".zip"))
						{
							using (ZipFile zip = new ZipFile(folderToBeCompressed + ".zip"))
							{
								ProjectBuilder.ZipFolder(zip, folderToBeCompressed, folderToBeCompressed);
								zip.Save();
							}
						}

						// This runs only after the archive exists. If zipping throws, the folder
						// stays for the next run.
						DeleteDirectory(folderToBeCompressed, deleteSelf: true);
					}
					catch
					{
					}
				}
			}

			// get all zip files and put them in buckets according to the date (yyyyMMdd)
			var zipBuckets = new SortedDictionary<string, List<string>>();
			foreach (var zipFile in Directory.GetFiles(path, "*.zip").OrderBy(f => f, StringComparer.Ordinal))
			{
				DateTime date;
				// Only archives named exactly as a timestamp, such as 20240131T153000.zip, are
				// bucketed. Other zip files are never deleted.
				if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(zipFile), "yyyyMMddTHHmmss",
					CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
				{
					var key = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
					List<string> zipsForDay;
					if (!zipBuckets.TryGetValue(key, out zipsForDay))
					{
						zipsForDay = new List<string>();
						zipBuckets.Add(key, zipsForDay);
					}
					zipsForDay.Add(zipFile);
				}
			}

			// determine which zip files can be deleted and which ones need to be kept
			int numberOfBackupsKept = 0;
			foreach (var zipBucket in zipBuckets.Values.Reverse())
			{
				// the most recent days are kept, the remaining are deleted
				if (numberOfBackupsKept++ < maximumNumberOfBackups)
				{
					// The list is reversed in place. Anything from index 100 on is deleted, so a
					// kept day with 130 archives loses 30.
					zipBucket.Reverse();
					//keep the first 100 zip files
					for (int i = 100; i < zipBucket.Count; ++i)
					{
						File.Delete(zipBucket[i]);
					}
				}
				else // delete all
				{
					foreach (var zipFile in zipBucket)
					{
						File.Delete(zipFile);
					}
				}
			}
		}

		private void DeleteDirectory(string path, bool deleteSelf)
		{
			foreach (string file in Directory.GetFiles(path))
			{
				FileInfo fi = new FileInfo(file);
				// Read-only files would make Delete throw, so attributes are cleared first.
				fi.Attributes = FileAttributes.Normal;
				fi.Delete();
			}
			foreach (string dir in Directory.GetDirectories(path))
			{
				DeleteDirectory(dir, false); // recursively delete files in subfolders
				DirectoryInfo di = new DirectoryInfo(dir);
				di.Attributes = FileAttributes.Directory | FileAttributes.Normal;
				di.Delete();
			}
			if (deleteSelf)
			{
				DirectoryInfo di = new DirectoryInfo(path);
				di.Attributes = FileAttributes.Directory | FileAttributes.Normal;
				di.Delete();
			}
		}

		internal static void Start()
		{
			new ProjectBuilderCleanup();
		}
	}
}
