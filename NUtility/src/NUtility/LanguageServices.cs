using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace NUtility
{
    /// <summary>
    /// Translations of the user interface's texts from languages\&lt;Language&gt;.xml in the data
    /// directory (&lt;Language&gt;&lt;Text key="..."&gt;translation&lt;/Text&gt;...); a text without
    /// one is shown as it is.
    /// </summary>
    public class LanguageServices
    {
        private static LanguageServices instance = new LanguageServices();
        private Dictionary<string, string> translations = new Dictionary<string, string>();

        public static LanguageServices GetInstance()
        {
            return instance;
        }

        private LanguageServices()
        {
            Reload();
        }

        /// <summary>
        /// Reads the translations again, for the language now set in /Settings/General/Language.
        /// </summary>
        public void Reload()
        {
            Dictionary<string, string> loaded = new Dictionary<string, string>();
            string file = Path.Combine(Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "languages"), SettingsHelper.GetInstance().GetSetting("/Settings/General/Language", "English") + ".xml");
            if (File.Exists(file))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlNode text in doc.SelectNodes("/Language/Text"))
                    loaded[text.Attributes["key"].Value] = text.InnerText;
            }
            translations = loaded;
        }

        public string GetTranslation(string text)
        {
            string translated;
            return text != null && translations.TryGetValue(text, out translated) ? translated : text;
        }
    }
}
