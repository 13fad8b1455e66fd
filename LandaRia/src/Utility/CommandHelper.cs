/*
 * Maps a key press in a named subsystem to a command string read from KeyMappings.xml in the data
 * directory, falling back to the "General" subsystem. One instance is built when the type loads
 * and reads the XML once; if the file is missing or fails to load, every lookup returns null. Each
 * result, null included, is cached per subsystem and key data.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace LandaRia.Utility
{
    /// <summary>
    /// Central translation place for key commands
    /// </summary>
    public class CommandHelper
    {
        private static CommandHelper singleton = new CommandHelper();
        private XmlDocument doc;
        /// <summary>
        /// Keyed by "subsystem:KeyData"; null results are stored too, so an unmapped key is not
        /// searched again.
        /// </summary>
        private Dictionary<string, string> commandMappingCache = new Dictionary<string, string>();

        private CommandHelper()
        {
            string file = NUtility.SettingsHelper.GetInstance().GetDataDirectory() + "KeyMappings.xml";
            if (File.Exists(file))
            {
                try
                {
                    doc = new XmlDocument();
                    doc.Load(file);
                }
                catch (Exception)
                {
                    doc = null;
                }
            }
        }

        public static CommandHelper GetInstance()
        {
            return singleton;
        }

        public string GetCommand(string subsystem, KeyEventArgs e)
        {
            // A bare Ctrl press returns null without being cached.
            if (e.KeyCode == Keys.ControlKey)
                return null;
            string hash = subsystem + ":" + e.KeyData;
            if (commandMappingCache.ContainsKey(hash))
                return commandMappingCache[hash];

            string key = "";
            if (e.Control)
                key += "{CTRL}";
            if (e.Alt)
                key += "{ALT}";
            if (e.Shift)
                key += "{SHIFT}";
            // For Ctrl+S, KeyData prints as "S, Control", so the key becomes "{CTRL}S, Control"
            // and the comma cut leaves "{CTRL}S".
            key += e.KeyData;

            //remove extra info from the KeyData
            if (key.Contains(","))
                key = key.Substring(0, key.IndexOf(","));
            if (key.IndexOf(",") != -1)
                key = key.Substring(0, key.IndexOf(","));

            string command = null;
            if (doc != null)
            {
                XmlNode node = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"" + subsystem + "\"]/Key[@code=\"" + key + "\"]");
                //use Global key mapping if sub-case not found
                if (node == null)
                    node = doc.SelectSingleNode("/Mapping/Subsystem[@name=\"General\"]/Key[@code=\"" + key + "\"]");
                // A matching Key element without a command attribute still yields null.
                if (node != null && node.Attributes.GetNamedItem("command") != null)
                {
                    command = node.Attributes["command"].InnerText;
                }
            }
            commandMappingCache[hash] = command;
            return command;
        }
    }
}
