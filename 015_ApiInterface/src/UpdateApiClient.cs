/*
 * Downloads update files for the PC client from the update server with WebClient. URL templates
 * built on the UpdateUrl setting mostly take the update name as {0}, and a version or file name as
 * {1}. Separate Old* templates serve the older skinning layout. Version lookups download a small
 * file to disk, read it and delete it, while zip and installer downloads write straight to the
 * caller's path. Transfers run through DownloadFile or GetRemoteFileSize, which wrap each attempt
 * in RetryHelper and log the URLs through Serilog.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using Common;
using Serilog;

namespace ApiInterface
{
	public class UpdateApiClient : ApiClient
	{
		private static string BaseUrl => ConfigurationManager.AppSettings["UpdateUrl"] ?? "https://update.ixrevex.com/";
		private static string NewStructureBaseUrl => BaseUrl + "PcClient/install/{0}/";
		private static string OemVersionCheckUrl => BaseUrl + "PcClient/install/{0}/Skinning/version.txt";
		private static string OemVersionInfosUrl => BaseUrl + "PcClient/install/{0}/Skinning/OemVersionInfos.txt";
		/// <summary>
		/// With update name "X" and version 7, the text after the base URL is
		/// PcClient/install/X/Skinning/v7/skinning.zip. UpdateDownloadUrl, by contrast, takes only
		/// the version, as in PcClient/{0}.zip.
		/// </summary>
		private static string OemDownloadUrl => BaseUrl + "PcClient/install/{0}/Skinning/v{1}/skinning.zip";
		private static string VersionCheckUrl => BaseUrl + "PcClient/install/{0}/Version.info";
		private static string UpdateDownloadUrl => BaseUrl + "PcClient/{0}.zip";
		private static string EntryPointDownloadUrl => BaseUrl + "PcClient/install/{0}/EntryPoints/{1}";
		private static string OldStructureBaseUrl => BaseUrl + "PcClient/PCClientSkinning/{0}";
		private static string OldOemVersionCheckUrl => BaseUrl + "PcClient/PCClientSkinning/{0}/version.txt";
		private static string OldOemDownloadUrl => BaseUrl + "PcClient/PCClientSkinning/{0}/v{1}/skinning.zip";

		/// <summary>
		/// Downloads to a fixed file name under the common application data folder, returns the
		/// file's full text untrimmed, then deletes it. Download and read errors propagate.
		/// </summary>
		public string GetLatestOemVersion(string updateName, bool oldStructure)
		{
			string userProfilesDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "oem version.txt");

			string url = string.Format(oldStructure ? OldOemVersionCheckUrl : OemVersionCheckUrl, updateName);
			Log.Information($"UpdateApiClient: Downloading latest oem version from {url}");
			DownloadFile(url, userProfilesDirectory);

			string versionNumber = File.ReadAllText(userProfilesDirectory);
			File.Delete(userProfilesDirectory);
			return versionNumber;
		}

        /// <summary>
        /// The local file and the remote file share webInstallerName; the method returns the local
        /// path it wrote.
        /// </summary>
        public string DownloadWebInstaller(string downloadLocation, string updateName, string webInstallerName)
        {
            var baseUrl = string.Format(NewStructureBaseUrl, updateName);
            var fileName = Path.Combine(downloadLocation, webInstallerName);
            var url = $"{baseUrl}{webInstallerName}";

            Log.Information($"Downloading web installer from {url} to {fileName}");
            DownloadFile(url, fileName);
            return fileName;
        }

		/// <summary>
		/// Each downloaded line becomes one array entry. A GUID file name gives each call its own
		/// temporary file. Any failure is logged and returns an empty array instead of throwing.
		/// </summary>
		public string[] GetLatestOemVersionData(string updateName)
		{
			try
			{
				string userProfilesDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Guid.NewGuid().ToString());

				string url = string.Format(OemVersionInfosUrl, updateName);
				Log.Information($"UpdateApiClient: Downloading latest oem version infos from {url}");
				DownloadFile(url, userProfilesDirectory);

				var data = File.ReadAllLines(userProfilesDirectory);
				File.Delete(userProfilesDirectory);
				return data;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "UpdateApiClient: Could not retrieve oem version infos");
				return new string[0];
			}
		}

        /// <summary>
        /// oldStructure picks the template, and version fills the v{1} folder.
        /// </summary>
        public void DownloadOemZip(string updateName, bool oldStructure, int version, string downloadedFileName)
        {
            string url = string.Format(oldStructure ? OldOemDownloadUrl : OemDownloadUrl, updateName, version);
            Log.Information($"UpdateApiClient: Downloading oem zip from {url}");
            DownloadFile(url, downloadedFileName);
        }

        /// <summary>
        /// Returns the raw text of Version.info; the temporary copy in workingDirectory is deleted
        /// after it is read.
        /// </summary>
        public string GetLatestVersion(string workingDirectory, string updateName)
        {
            string url = string.Format(VersionCheckUrl, updateName);
            string infoPath = Path.Combine(workingDirectory, "Downloaded Version.info");
            DownloadFile(url, infoPath);
            string fileContents = File.ReadAllText(infoPath);
            File.Delete(infoPath);

            return fileContents;
        }

        public void DownloadUpdateZip(string version, string downloadedFileName)
        {
            string url = string.Format(UpdateDownloadUrl, version);
            DownloadFile(url, downloadedFileName);
        }

        /// <summary>
        /// Asks the server for the zip's Content-Length without downloading the body.
        /// </summary>
        public long GetUpdateZipSize(string version)
        {
            string url = string.Format(UpdateDownloadUrl, version);
            var remoteFileSize = GetRemoteFileSize(url);
            return remoteFileSize;
        }

		/// <summary>
		/// The remote entry point name is taken from the local file name; a target path ending in
		/// Setup.exe fetches EntryPoints/Setup.exe.
		/// </summary>
		public void DownloadEntryPoint(string updateName,string downloadedFileName)
		{
			var entryPointName = Path.GetFileName(downloadedFileName);
			string url = string.Format(EntryPointDownloadUrl, updateName, entryPointName);
			DownloadFile(url, downloadedFileName);
		}

		/// <summary>
		/// Each attempt gets a new WebClient with the system proxy, so no connection state carries
		/// over between attempts. An existing file at fileName is overwritten.
		/// </summary>
		protected void DownloadFile(string url, string fileName)
		{
			RetryHelper.Execute(() =>
			{
				using (var webClient = new WebClient())
				{
					webClient.Proxy = WebRequest.GetSystemWebProxy();
					webClient.DownloadFile(url, fileName);
				}
			});
		}

		/// <summary>
		/// A missing Content-Length header gives 0, because Convert.ToInt64 maps a null string to
		/// 0.
		/// </summary>
		protected long GetRemoteFileSize(string url)
		{
			long value = RetryHelper.Execute(
			() =>
			{
				using (var webClient = new WebClient())
				{
					// The stream is only opened to read headers and is never read
					// here.
					using (webClient.OpenRead(url))
					{
						return Convert.ToInt64(webClient.ResponseHeaders["Content-Length"]);
					}
				}
			});

			return value;
		}		
	}
}
