/*
 * Parses a localization XML document once and serves text by label for a chosen language, falling
 * back to English. Each translation is an element named by its language code, and its parent has a
 * Label child that holds the key. The constructor parses the document and loads everything.
 * Setting Language later reloads only the current language's table and leaves the English table
 * and the language list unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Common
{
    public class LocalizationHandler
    {
        private Dictionary<string, string> _languageLabels;
        private Dictionary<string, string> _defaultLanguageLabels;
        private List<LanguageId> _languagesList;
        private string _language;
        private XElement _localizationData;

        public List<LanguageId> LanguageList
        {
            get { return _languagesList; }
        }

        public string Language
        {
            get { return _language; }
            set
            {
                _language = value;
                _languageLabels = LoadLabels(_language);
            }
        }

        /// <summary>
        /// Malformed XML makes XElement.Parse throw, so construction fails instead of producing an
        /// empty handler.
        /// </summary>
        public LocalizationHandler(string language, string localizationData)
        {
            _language = language;
            _localizationData = ParseLocalizationXml(localizationData);
            LoadLanguagesAndLabels();
        }

        /// <summary>
        /// Looks up the current language first, then English, then a marker text; an empty
        /// current-language entry counts as missing. Placeholders %0, %1 and so on are replaced by
        /// variables in index order, so "Files: %0" with {"3"} gives "Files: 3". Any exception
        /// returns "...." instead.
        /// </summary>
        public string GetText(string label, string[] variables)
        {
            if (_defaultLanguageLabels == null)
                return label;

            try
            {
                string returnValue = "";
                if (_languageLabels.ContainsKey(label) && !string.IsNullOrEmpty(_languageLabels[label]))
                {
                    returnValue = _languageLabels[label];
                }
                else
                {
                    if (_defaultLanguageLabels.ContainsKey(label))
                    {
                        returnValue = _defaultLanguageLabels[label];
                    }
                    else
                    {
                        returnValue = $"No language label: {label}";
                    }
                }

                if (variables != null)
                {
                    for (var i = 0; i < variables.Count(); i++)
                    {
                        returnValue = returnValue.Replace($"%{i}", variables[i]);
                    }
                }

                return returnValue.Trim();
            }
            catch (System.Exception)
            {
                return "....";
            }
        }

        public void LoadLanguagesAndLabels()
        {
            _languagesList = LoadLanguages();
            // English is always loaded as the fallback, whatever the chosen language.
            _defaultLanguageLabels = LoadLabels("en");
            _languageLabels = LoadLabels(_language);
        }

        private Dictionary<string, string> LoadLabels(string language)
        {
            Dictionary<string, string> returnObject = new Dictionary<string, string>();
            IEnumerable<XElement> descendants = _localizationData.Descendants(language);
            foreach (var desc in descendants)
            {
                // The first translation found for a key is kept; later duplicates are ignored.
                var key = desc.Parent.Elements("Label").FirstOrDefault()?.Value;
                if (!returnObject.ContainsKey(key))
                    returnObject.Add(key, desc.Value);
            }

            return returnObject;
        }

        private XElement ParseLocalizationXml(string localizationData)
        {
            return XElement.Parse(localizationData);
        }

        private List<LanguageId> LoadLanguages()
        {
            List<LanguageId> returnObject = new List<LanguageId>();

            // The list comes from the element whose Label is "languages". Every descendant except
            // that Label becomes a language, with the element name as Id and its text as Name.
            var languageLabel = _localizationData.Descendants("Label").FirstOrDefault(x => x.Value == "languages");

            var parent = languageLabel.Parent;
            foreach (var item in parent.Descendants())
            {
                var elementName = item.Name.ToString();
                var elementValue = item.Value;
                if (elementValue != "languages")
                    returnObject.Add(new LanguageId { Id = elementName, Name = elementValue });
            }

            return returnObject;
        }
    }

}
