using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Localization.Cultures;

namespace Localization
{
    /// <summary>
    /// The program's texts in the chosen culture. Placeholders are {0}, {1}, … .
    /// </summary>
    public static class LocalizationHandler
    {
        private const string SatelliteAssemblyName = "Localization.resources.dll";

        /// <summary>
        /// English: the texts built into the assembly.
        /// </summary>
        public static CultureInfo DefaultCulture { get; } = new CultureInfo("en");

        /// <summary>
        /// English and every culture whose satellite assembly is installed beside this one.
        /// </summary>
        public static IEnumerable<CultureInfo> SupportedCultures
        {
            get
            {
                var baseDirectory = Path.GetDirectoryName(typeof(LocalizationHandler).Assembly.Location);
                var installed = Directory.GetDirectories(baseDirectory)
                    .Where(d => File.Exists(Path.Combine(d, SatelliteAssemblyName)))
                    .Select(d => CultureInfo.GetCultureInfo(Path.GetFileName(d)));
                return new[] { DefaultCulture }.Concat(installed).ToList();
            }
        }

        public static string FormatTranslation(string text, params string[] values)
        {
            return string.Format(CultureInfo.CurrentCulture, text, values);
        }

        /// <summary>
        /// The text whose key is given (e.g. a toast's MessageId), filled in; a key without a
        /// text gives the key itself.
        /// </summary>
        public static string TranslateHardKey(string key, params string[] values)
        {
            var text = Resources.ResourceManager.GetString(key, Resources.Culture) ?? key;
            return FormatTranslation(text, values);
        }

        /// <summary>
        /// Texts and formats follow culture from now on, on every thread.
        /// </summary>
        public static void ChangeCulture(CultureInfo culture)
        {
            Resources.Culture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
