/*
 * Builds the client's branding settings from a key=value text file when one is found near the
 * application, and from built-in defaults otherwise. LoadSkinningLabels probes the candidate paths
 * and passes the first existing file to GetSkinningLabels. That method reads every line into a
 * dictionary, then fills each property from the file or, for a missing key, from a fresh default
 * object. Any read or parse failure discards the whole file: the error is logged when a log was
 * given, and the full defaults are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Foundation.Logging;

namespace Common.Skinning
{
    public class SkinningManager
    {
        /// <summary>
        /// Keys are matched exactly and case-sensitively against the text before the first '=' on
        /// each line. Lines are not trimmed, so "Color = #FF000000" stores the key "Color " and
        /// leaves Color at its default.
        /// </summary>
        private const string CompanyNameKey = "CompanyName";
        private const string ProductNameKey = "ProductName";
        private const string UpdateNameKey = "UpdateName";
        private const string PrimaryDomainKey = "PrimaryDomain";
        private const string AboutUrlKey = "AboutUrl";
        private const string ColorKey = "Color";
        private const string SupportUrlKey = "SupportUrl";
        private const string PoweredByIsVisibleKey = "PoweredByIsVisible";
        private const string SupportLinkIsVisibleKey = "SupportLinkIsVisible";
        private const string OpenBrowserUrlKey = "OpenBrowserUrl";
        private const string OAuthIsEnabledKey = "OAuthIsEnabled";
        private const string OAuthTenantKey = "OAuthTenant";
        private const string OpenBrowserIsVisibleKey = "OpenBrowserIsVisible";
        private const string ForceGlobalAuthKey = "ForceGlobalAuth";
        private const string OidcAuthorityFromInputKey = "OidcAuthorityFromInput";
        private const string UmbrellaPlaceholderDomainKey = "UmbrellaPlaceholderDomain";
        private const string SoftwareRenderingKey = "SoftwareRendering";
        private const string DenyCopyKey = "DenyCopy";
        private const string UploadChunkSizeMbKey = "UploadChunkSizeMb";
        private const string WebInstallerNameKey = "WebInstallerName";

        /// <summary>
        /// Null when the parameterless constructor is used, in which case failures fall back to
        /// defaults with nothing recorded.
        /// </summary>
        private readonly ILog _log;

        public SkinningManager()
        {
        }

        /// <summary>
        /// A file that cannot be read is logged to log.
        /// </summary>
        public SkinningManager(ILog log)
        {
            _log = log;
        }

        /// <summary>
        /// Returns Skinning Labels from local folder text file if it exists; otherwise: IxreVex Default Labels are returned
        /// </summary>
        /// <returns></returns>
        public SkinningLabels LoadSkinningLabels()
        {
            // Looks for the file in FirstTime, then Images, then two folders up under IxreVexV2.
            // The first file found is used. If none is found, the defaults are returned.
            var currentAppDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var skinningPath = Path.Combine(currentAppDirectory, "FirstTime", "Skinning", "program-name.ini");
            if (!File.Exists(skinningPath))
                skinningPath = Path.Combine(currentAppDirectory, "Images", "Skinning", "program-name.ini");

            // If debug, try to find skinning config in IxreVexV2\FirstTime\Skinning
            if (!File.Exists(skinningPath))
                skinningPath = Path.Combine(currentAppDirectory, "..", "..", "IxreVexV2", "FirstTime", "Skinning", "program-name.ini");

            // Only existence is checked here; a file that exists but cannot be read or parsed
            // still ends in the defaults through the catch in GetSkinningLabels.
            if (File.Exists(skinningPath))
                return GetSkinningLabels(skinningPath);

            return GetDefaultSkinningLabels();
        }

        /// <summary>
        /// The result holds file values where a key is present and defaults otherwise.
        /// PrimaryDomain and AboutUrl follow their own rules below.
        /// </summary>
        private SkinningLabels GetSkinningLabels(string skinningPath)
        {
            try
            {
                var settings = new Dictionary<string, string>();
                // File.ReadLines reads lazily, so the file is opened only when the loop enumerates
                // it, and I/O errors surface inside this try.
                var lines = File.ReadLines(skinningPath);
                // Blank and whitespace-only lines are skipped; every other line must contain an
                // '='.
                lines = lines.Where(l => !string.IsNullOrEmpty(l) && !string.IsNullOrWhiteSpace(l));

                foreach (var line in lines)
                {
                    // The value is everything after the first '=', so URLs with '=' in them stay
                    // whole. A line with no '=' or a repeated key throws, and the whole file then
                    // falls back to the defaults.
                    var kvp = line.Split(new[] { '=' }, 2);
                    settings.Add(kvp[0], kvp[1]);
                }

                var skinningLabels = new SkinningLabels();
                // A fresh default object supplies the value for every key the file leaves out.
                var defaultSkinningLabels = GetDefaultSkinningLabels();

                // A present key wins even with an empty value, so "CompanyName=" gives an empty
                // string rather than the default.
                skinningLabels.CompanyName = settings.ContainsKey(CompanyNameKey) ? settings[CompanyNameKey] : defaultSkinningLabels.CompanyName;
                skinningLabels.ProductName = settings.ContainsKey(ProductNameKey) ? settings[ProductNameKey] : defaultSkinningLabels.ProductName;
                skinningLabels.UpdateName = settings.ContainsKey(UpdateNameKey) ? settings[UpdateNameKey] : defaultSkinningLabels.UpdateName;

                // PrimaryDomain is not taken from the defaults. When absent, it is derived from
                // the already resolved ProductName, so this block must stay after that assignment.
                if (settings.ContainsKey(PrimaryDomainKey))
                    skinningLabels.PrimaryDomain = settings[PrimaryDomainKey];
                else
                {
                    // The domain is derived from the product name, which may itself come from the
                    // file. For example, ProductName=Quabemex in any casing gives "quabemex.de",
                    // and any other name gives "*".
                    switch (skinningLabels.ProductName.ToLower())
                    {
                        case "quabemex":
                            skinningLabels.PrimaryDomain = "quabemex.de";
                            break;
                        default:
                            skinningLabels.PrimaryDomain = "*";
                            break;
                    }
                }

                // AboutUrl has no fallback branch, so without the key it stays null.
                if (settings.ContainsKey(AboutUrlKey))
                    skinningLabels.AboutUrl = settings[AboutUrlKey];

                skinningLabels.Color = settings.ContainsKey(ColorKey) ? settings[ColorKey] : defaultSkinningLabels.Color;
                skinningLabels.SupportUrl = settings.ContainsKey(SupportUrlKey) ? settings[SupportUrlKey] : defaultSkinningLabels.SupportUrl;
                // bool.Parse accepts True or False in any casing. Values such as "1" or "yes"
                // throw FormatException, which sends the whole file to the defaults.
                skinningLabels.PoweredByIsVisible = settings.ContainsKey(PoweredByIsVisibleKey) ? bool.Parse(settings[PoweredByIsVisibleKey]) : defaultSkinningLabels.PoweredByIsVisible;
                skinningLabels.SupportLinkIsVisible = settings.ContainsKey(SupportLinkIsVisibleKey) ? bool.Parse(settings[SupportLinkIsVisibleKey]) : defaultSkinningLabels.SupportLinkIsVisible;
                skinningLabels.OpenBrowserUrl = settings.ContainsKey(OpenBrowserUrlKey) ? settings[OpenBrowserUrlKey] : defaultSkinningLabels.OpenBrowserUrl;
                skinningLabels.OAuthIsEnabled = settings.ContainsKey(OAuthIsEnabledKey) ? bool.Parse(settings[OAuthIsEnabledKey]) : defaultSkinningLabels.OAuthIsEnabled;
                skinningLabels.OAuthTenant = settings.ContainsKey(OAuthTenantKey) ? settings[OAuthTenantKey] : defaultSkinningLabels.OAuthTenant;
                skinningLabels.OpenBrowserIsVisible = settings.ContainsKey(OpenBrowserIsVisibleKey) ? bool.Parse(settings[OpenBrowserIsVisibleKey]) : defaultSkinningLabels.OpenBrowserIsVisible;
                skinningLabels.ForceGlobalAuth = settings.ContainsKey(ForceGlobalAuthKey) ? bool.Parse(settings[ForceGlobalAuthKey]) : defaultSkinningLabels.ForceGlobalAuth;
                skinningLabels.OidcAuthorityFromInput = settings.ContainsKey(OidcAuthorityFromInputKey) ? bool.Parse(settings[OidcAuthorityFromInputKey]) : defaultSkinningLabels.OidcAuthorityFromInput;
                skinningLabels.UmbrellaPlaceholderDomain = settings.ContainsKey(UmbrellaPlaceholderDomainKey) ? settings[UmbrellaPlaceholderDomainKey] : defaultSkinningLabels.UmbrellaPlaceholderDomain;
                skinningLabels.SoftwareRendering = settings.ContainsKey(SoftwareRenderingKey) ? bool.Parse(settings[SoftwareRenderingKey]) : defaultSkinningLabels.SoftwareRendering;
                skinningLabels.DenyCopy = settings.ContainsKey(DenyCopyKey) ? bool.Parse(settings[DenyCopyKey]) : defaultSkinningLabels.DenyCopy;
                // int.Parse needs a plain whole number of megabytes: "10MB" throws and resets
                // everything to defaults, while zero or negative numbers are kept as given.
                skinningLabels.UploadChunkSizeMb = settings.ContainsKey(UploadChunkSizeMbKey) ? int.Parse(settings[UploadChunkSizeMbKey]) : defaultSkinningLabels.UploadChunkSizeMb;
                skinningLabels.WebInstallerName = settings.ContainsKey(WebInstallerNameKey) ? settings[WebInstallerNameKey] : defaultSkinningLabels.WebInstallerName;

                return skinningLabels;
            }
            catch (Exception ex)
            {
                // The executing assembly's version is logged with the error. Settings parsed
                // before the failure are dropped, because a complete default object is returned.
                _log?.LogException(Assembly.GetExecutingAssembly().GetName().Version.ToString(), ex, $"Could not read {skinningPath}");
                return GetDefaultSkinningLabels();
            }
        }

        /// <summary>
        /// Returns default IxreVex meta-info
        /// </summary>
        /// <returns></returns>
        private SkinningLabels GetDefaultSkinningLabels()
        {
            // A new instance is built on each call, so callers and GetSkinningLabels can change
            // the result without affecting one another. PrimaryDomain "*" matches the value
            // derived for unrecognised product names.
            return new SkinningLabels
            {
                CompanyName = "IxreVex A/S",
                ProductName = "IxreVex",
                Color = "#FF586B7E",
                PrimaryDomain = "*",
                SupportUrl = "http://helpdesk.ixrevex.com",
                PoweredByIsVisible = true,
                SupportLinkIsVisible = true,
                OpenBrowserUrl = "http://frontend.ixrevex.com",
                OAuthIsEnabled = false,
                OAuthTenant = string.Empty,
                OpenBrowserIsVisible = true,
                ForceGlobalAuth = false,
                OidcAuthorityFromInput = false,
                UmbrellaPlaceholderDomain = "yourcompany",
                SoftwareRendering = false,
                DenyCopy = false,
                UploadChunkSizeMb = 10,
                WebInstallerName = "IxreVexWebInstaller.exe"
            };
        }
    }
}
