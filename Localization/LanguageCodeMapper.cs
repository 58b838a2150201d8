using System.Globalization;

namespace Localization
{
    public class LanguageCodeMapper
    {
        /// <summary>
        /// A saved language code as a culture name. An undetermined code (none, or ISO 639-2
        /// "und") is the user's Windows display language.
        /// </summary>
        public string UndeterminedToISOCultureCode(string languageCode)
        {
            if (string.IsNullOrEmpty(languageCode) || languageCode == "und")
                return CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;

            return languageCode;
        }
    }
}
