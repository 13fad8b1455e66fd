// Stand-in for the program's installer, which is not part of the source: it writes
// HKLM Software\npvr DataDirectory (Mono keeps the registry in files) and lays out the data
// directory from the defaults that ship beside the parts that read them.
using System;
using System.IO;
using Microsoft.Win32;
using NUtility;

namespace Installer
{
    public class Program
    {
        /// <summary>
        /// Installer.exe [data directory]; the default is npvr-data in the home folder. Files
        /// already there are kept.
        /// </summary>
        public static int Main(string[] args)
        {
            string dataDirectory = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "npvr-data"));
            string defaults = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "defaults");
            foreach (string file in Directory.GetFiles(defaults, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(dataDirectory, file.Substring(defaults.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (!File.Exists(target))
                    File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(dataDirectory, "logs"));
            Directory.CreateDirectory(Path.Combine(dataDirectory, "Thumbs"));

            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\npvr");
            key.SetValue("DataDirectory", dataDirectory + Path.DirectorySeparatorChar);
            key.Close();

            SettingsHelper settings = SettingsHelper.GetInstance();
            if (settings.GetSetting("/Settings/Recording/RecordingDirectory", "") == "")
                settings.SetSetting("/Settings/Recording/RecordingDirectory", Path.Combine(dataDirectory, "recordings") + Path.DirectorySeparatorChar);
            Directory.CreateDirectory(settings.GetSetting("/Settings/Recording/RecordingDirectory", ""));
            DatabaseHelper.GetInstance().FreeConnection(DatabaseHelper.GetInstance().GetConnection());

            Console.WriteLine("Installed to " + dataDirectory);
            return 0;
        }
    }
}
