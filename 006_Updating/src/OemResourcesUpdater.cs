using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ApiInterface;
using Common;
using Common.Skinning;
using Foundation.Logging;
using Ionic.Zip;
using Serilog;

namespace Updating
{
	/// <summary>
	/// Applies OEM skinning by downloading a zip and copying its graphics and ini file into the
	/// skinning folder. The applied OEM version is recorded in OemVersion.txt so unchanged versions
	/// are not downloaded again.
	/// </summary>
	public class OemResourcesUpdater
	{
		private const string DownloadedFileName = "skinning.zip";
		private const string GraphicSubFolder = "ClientGraphic";
		private const string IniFileName = "program-name.ini";
		private const string BackupExtension = ".bak";
		private const string OemVersionFileName = "OemVersion.txt";

		private readonly ClientPcConfigurationManager _configManager;
		private readonly SkinningLabels _skinningLabels;
		private readonly UpdateApiClient _apiClient;
		private readonly ILog _log;
		private readonly string _zipPath;

		public OemResourcesUpdater( SkinningLabels skinningLabels, ClientPcConfigurationManager configManager,UpdateApiClient apiClient,ILog log = null )
		{
			_configManager = configManager;
			_skinningLabels = skinningLabels;
			_apiClient = apiClient;
			_log = log;
			_zipPath = Path.Combine(Paths.ProgramDataPath, DownloadedFileName);
		}

		public bool Update()
		{
			try
			{
				var isVdi = _configManager.ProgramConfiguration.IsVdiClient;
				var isMsi = _configManager.ProgramConfiguration.IsMsiDeployment;

				if (isVdi || isMsi)
				{
					LogMessage("Client is VDI or MSI. Skipping OEM update");
					return false;
				}

				var latest = GetLatestOemVersion();
				var current = ReadCurrentOemVersion();

				LogMessage(string.Format("Latest version: {0}; Current version: {1}", latest, current));

				// A missing or unreadable version file counts as 0. So when the server also yields
				// 0, nothing is downloaded.
				if (current == latest)
					return false;

				if (!UpdateOem(latest))
					return false;

				// The version is recorded only after a successful extraction, so a failed run is
				// retried on the next call.
				WriteCurrentOemVersion(latest);

				return true;
			}
			catch (Exception e)
			{
				LogException(e, "Exception when updating");
				return false;
			}
		}

		private void WriteCurrentOemVersion(int latestVersion)
		{
			var file = Path.Combine(Paths.ProgramDataPath, OemVersionFileName);

			try
			{
				File.WriteAllText(file, latestVersion.ToString());
			}
			catch (Exception e)
			{
				Log.Error(e, "Error writing current oem version");
			}
		}

		private int ReadCurrentOemVersion()
		{
			var file = Path.Combine(Paths.ProgramDataPath, OemVersionFileName);

			try
			{
				if (!File.Exists(file)) return 0;
				var content = File.ReadAllText(file);
				// Non-numeric content leaves the result at 0, the same as a missing file.
				int.TryParse(content, out var result);
				return result;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error reading current oem version");
				return 0;
			}
		}

		private bool UpdateOem(int latestVersion)
		{
			try
			{
				DownloadOemZip(latestVersion);
				LogMessage("Downloaded zip");

				var successfulUpdate = ExtractOemResources();
				LogMessage(string.Format("Extracted files. Success={0}", successfulUpdate));

                return successfulUpdate;
			}
			catch (Exception e)
			{
				LogException(e, "Could not update oem");
				return false;
			}
		}		

		private int GetLatestOemVersion()
		{
			var latest = GetNewWayOemVersion();
			// 0 means either no entry for this app version or a failure, and both fall back to the
			// old lookup.
			if (latest == 0)
				latest = GetOldWayOemVersion();
			return latest;
		}

		private int GetNewWayOemVersion()
		{
			int latest;
			try
			{
				var oemVersionData = _apiClient.GetLatestOemVersionData(_skinningLabels.UpdateName);
				var oemVersions = Parse(oemVersionData);
				var currentVersion = new Version(_configManager.Configuration.VersionInfo.VersionNumber);
				var matches = oemVersions.Where(ovi => ovi.ApplicationVersion.ToString(3) == currentVersion.ToString(3)).ToArray();
				LogMessage(string.Format("Found {0} OEM versions for the current app version", matches.Length));
				latest = matches.Length == 0 ? 0 : matches.Max(ovi => ovi.OemVersion);
			}
			catch (Exception e)
			{
				LogException(e, "Could not get oem version the new way");
				latest = 0;
			}

			return latest;
		}

		private System.Collections.Generic.List<OemVersionInfo> Parse(string[] oemVersionData)
		{
			var list = new System.Collections.Generic.List<OemVersionInfo>();

			foreach (var line in oemVersionData)
			{
				if (string.IsNullOrEmpty(line))
				{
					continue;
				}

				// Splitting on an empty char array splits on whitespace. A line must be exactly
				// "<appVersion> <oemVersion>", e.g. "5.2.1 v7" gives (5.2.1, 7). A double space
				// yields extra empty parts, so the line is skipped.
				var parts = line.Split(Array.Empty<char>());
				if (parts.Length != 2)
				{
					continue;
				}

				var trimStart = parts[1].TrimStart(new[] { 'v' });
				// A non-numeric OEM part gives version 0. An unparseable app version makes new
				// Version throw and aborts the whole parse.
				int.TryParse(trimStart, out var oemVersion);

				list.Add(new OemVersionInfo(new Version(parts[0]), oemVersion));
			}

			return list;
		}

		private int GetOldWayOemVersion()
		{
			// An empty UpdateName marks an installer build, which is looked up by ProductName
			// instead.
			var isInstaller = string.IsNullOrEmpty(_skinningLabels.UpdateName);
			var product = isInstaller ? _skinningLabels.ProductName : _skinningLabels.UpdateName;

			var latest = _apiClient.GetLatestOemVersion(product, isInstaller);

			LogMessage(string.Format("Server version: {0}", latest));

			latest = latest.TrimStart(new[] { 'v' });
			int.TryParse(latest, out var result);
			return result;
		}

		private void DownloadOemZip(int version)
		{
			var isInstaller = string.IsNullOrEmpty(_skinningLabels.UpdateName);
			var product = isInstaller ? _skinningLabels.ProductName : _skinningLabels.UpdateName;

			_apiClient.DownloadOemZip(product, isInstaller, version, _zipPath);
		}

		private bool ExtractOemResources()
		{
			var extractionFolder = Paths.SkinningPath;
			if (!Directory.Exists(extractionFolder))
			{
				LogMessage(string.Format("Creating skinning folder at {0}", extractionFolder));
				Directory.CreateDirectory(extractionFolder);
			}
			else
			{
				// If the backup fails, nothing is extracted and the existing files stay as they
				// were.
				if (!BackupCurrentOemResources(extractionFolder))
					return false;
			}

			try
			{
				bool result = false;
				using (var zip = ZipFile.Read(_zipPath))
				{
					foreach (var entry in zip)
					{
						try
						{
							// Only entries whose path contains the graphic folder name or the ini
							// name are taken.
							if (entry.IsDirectory || (!entry.FileName.Contains(GraphicSubFolder) && !entry.FileName.Contains(IniFileName)))
							{
								continue;
							}

							// The entry path is flattened to its file name, so same-named files
							// from different zip folders overwrite each other.
							var entryName = Path.GetFileName(entry.FileName);
							var extractedFile = Path.Combine(extractionFolder, entryName);

							LogMessage(string.Format("Extracting {0} to {1}", entry.FileName, extractedFile));

							using (FileStream stream = File.Create(extractedFile))
							{
								entry.Extract(stream);
							}

							LogMessage(string.Format("Extracted {0}. Deleting backup file", entry.FileName));
							// A backup is removed only after its replacement has been fully
							// written.
							RemoveBackupOemResourceFile(Path.GetFileName( entry.FileName));
						}
						catch (Exception e)
						{
							LogException(e, string.Format("Could not extract file {0}. Restoring backup file", entry.FileName));
							RestoreBackupOemResourceFile(Path.GetFileName( entry.FileName ));
							// This flag marks a failure and is negated on return. The remaining
							// entries are still processed.
							result = true;
						}
					}
				}

				// The zip is deleted only when the read loop completes. If an exception occurs, it
				// is left in place.
				File.Delete(_zipPath);
				return !result;
			}
			catch (Exception e)
			{
				LogException(e, "Exception extracting files");
				return false;
			}
		}

		private bool BackupCurrentOemResources(string extractionFolder)
		{
			LogMessage("Backing up current files");

			try
			{
				var directoryInfo = new DirectoryInfo(extractionFolder);
				// Leftover backups from an earlier run are deleted first, so the renames below do
				// not collide with existing .bak files.
				foreach (var file in directoryInfo.GetFiles())
				{
					if (Path.GetExtension(file.FullName) != BackupExtension)
					{
						continue;
					}

					LogMessage(string.Format("Deleting leftover backup file {0}", file.FullName));
					File.Delete(file.FullName);
				}

				// The files are listed again so the backups just deleted are excluded. Files
				// missing from the new zip stay as .bak until the next run deletes them.
				foreach (var file in directoryInfo.GetFiles())
				{
					LogMessage(string.Format("Renaming file {0} to backup name", file.FullName));

					file.MoveTo(string.Format("{0}{1}", file.FullName, BackupExtension));
				}

				LogMessage("Current files backed up");
			}
			catch (Exception e)
			{
				LogException(e, "Could backup current files");
				return false;
			}

			return true;
		}

		private void RestoreBackupOemResourceFile(string fileName)
		{
			try
			{
				var backupFileName = GetBackupOemResourceFile(fileName);

				// Removing the extension turns "logo.png.bak" back into "logo.png".
				if (File.Exists(backupFileName))
					File.Move(backupFileName,Path.ChangeExtension( backupFileName,null));
			}
			catch (Exception e)
			{
				LogException(e, string.Format("Could not remove backup oem resource {0}", fileName));
			}
		}

		private void RemoveBackupOemResourceFile(string fileName)
		{
			try
			{
				var backupFileName = GetBackupOemResourceFile(fileName);

				if(File.Exists(backupFileName))
					File.Delete(backupFileName);
			}
			catch (Exception e)
			{
				LogException(e, string.Format("Could not remove backup oem resource {0}", fileName));
			}
		}

		private string GetBackupOemResourceFile(string fileName)
		{
			var files = Directory.EnumerateFiles(Paths.SkinningPath,string.Format("*{0}",BackupExtension));

			foreach (var file in files)
				if (Path.GetFileName(file) == fileName + BackupExtension)
					return file;
			return string.Empty;
		}

		private void LogException(Exception e, string message)
		{
			// Errors go to the optional injected log and also to the static Serilog logger.
			_log?.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), e, message);
			Log.Error(e, message);
		}

		private void LogMessage(string message)
		{
			_log?.LogInfo(message);
			Log.Information(message);
		}
	}
}
