using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace NUtility
{
    /// <summary>
    /// The program's settings, one XML file in the data directory. Keys are paths such as
    /// /Settings/General/Culture, compared case-insensitively.
    /// </summary>
    public class SettingsHelper
    {
        public const string SettingsFileName = "settings.xml";

        private static SettingsHelper instance;
        private static object instanceLock = new object();

        private string dataDirectory;
        private XmlDocument doc = new XmlDocument();
        /// <summary>
        /// Filled by SetOverride and looked up before the XML; never saved.
        /// </summary>
        private Dictionary<string, string> overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static SettingsHelper GetInstance()
        {
            lock (instanceLock)
            {
                if (instance == null)
                    instance = new SettingsHelper();
                return instance;
            }
        }

        private SettingsHelper()
        {
            // The native registry view is tried first, then Wow6432Node; without either, the
            // program's own directory is used.
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\npvr");
            if (key == null)
                key = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\npvr");
            string dir = key == null ? null : (string)key.GetValue("DataDirectory", null);
            if (dir == null)
                dir = AppDomain.CurrentDomain.BaseDirectory;
            // Keeps GetDataDirectory's promise of a trailing separator; a trailing "\" also
            // counts.
            if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !dir.EndsWith("\\"))
                dir += Path.DirectorySeparatorChar;
            dataDirectory = dir;

            string file = Path.Combine(dataDirectory, SettingsFileName);
            // A missing file gives an empty Settings root, and nothing is written until a Save.
            if (File.Exists(file))
                doc.Load(file);
            else
                doc.AppendChild(doc.CreateElement("Settings"));
        }

        /// <summary>
        /// Ends with a separator.
        /// </summary>
        public string GetDataDirectory()
        {
            return dataDirectory;
        }

        public T GetSetting<T>(string key, T defaultValue)
        {
            string value;
            if (!overrides.TryGetValue(key, out value))
            {
                XmlNode node = FindNode(key, false);
                if (node == null)
                    return defaultValue;
                value = node.InnerText;
            }
            try
            {
                // Invariant culture matches what SetSetting writes, and a value that does not
                // convert gives the default instead of an exception.
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.Trim());
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Stores the value and writes the settings file at once.
        /// </summary>
        public void SetSetting<T>(string key, T value)
        {
            // Writers and Save share this lock on doc.
            lock (doc)
            {
                // Booleans are written in lower case, as "true" or "false".
                FindNode(key, true).InnerText = value is bool ? value.ToString().ToLower() : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                Save();
            }
        }

        /// <summary>
        /// Holds for this process only; nothing is written.
        /// </summary>
        public void SetOverride(string key, string value)
        {
            overrides[key] = value;
        }

        /// <summary>
        /// The element at the key; an empty one, not added to the file, when the key is absent.
        /// </summary>
        public XmlNode GetSettingsNode(string key)
        {
            XmlNode node = FindNode(key, false);
            if (node == null)
                node = doc.CreateElement(key.Substring(key.LastIndexOf('/') + 1));
            return node;
        }

        public void Save()
        {
            lock (doc)
            {
                doc.Save(Path.Combine(dataDirectory, SettingsFileName));
            }
        }

        private XmlNode FindNode(string key, bool create)
        {
            XmlNode node = doc;
            // Empty parts are dropped, so a leading or doubled slash changes nothing.
            foreach (string part in key.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XmlNode found = null;
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.NodeType == XmlNodeType.Element && string.Equals(child.Name, part, StringComparison.OrdinalIgnoreCase))
                    {
                        found = child;
                        break;
                    }
                }
                if (found == null)
                {
                    // The root element is never created: a key whose first part is not the root's
                    // name gives null, even when create is true.
                    if (!create || node == doc)
                        return null;
                    found = node.AppendChild(doc.CreateElement(part));
                }
                node = found;
            }
            return node;
        }
    }
}
