using System;
using System.IO;

namespace NUtility
{
    /// <summary>
    /// Writes timestamped lines to a log file under the data directory's logs folder.
    /// </summary>
    public static class Logger
    {
        private static string logFileName = Path.Combine("logs", "LandaRia.log");
        private static object logLock = new object();

        /// <summary>
        /// The name is relative to the data directory, e.g. @"logs\NScriptHelper.log".
        /// </summary>
        public static void SetLogFileName(string relativeName)
        {
            // A name written with backslashes uses the platform's separator instead.
            logFileName = relativeName.Replace('\\', Path.DirectorySeparatorChar);
        }

        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            // Every failure, including a missing data directory, is swallowed, so logging never
            // throws.
            try
            {
                string file = Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), logFileName);
                // Writes from different threads are serialised, so lines do not interleave.
                lock (logLock)
                {
                    // The folder is created on the first write.
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
