using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using NUtility;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace Tests
{
    /// <summary>
    /// One data directory for the test run, laid out by the stand-in installer in a temporary
    /// folder with a registry of its own; and ways to start the given programs.
    /// </summary>
    public static class Data
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "landaria-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Directory = Path.Combine(Root, "data");

        /// <summary>
        /// Runs before any test, so that nothing reads the registry before it is laid out.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialise()
        {
        }

        static Data()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Installer.Program.Main(new string[] { Directory });
        }

        /// <summary>
        /// Empties every table and the recording directory.
        /// </summary>
        public static void Clear()
        {
            foreach (string table in new string[] { "PLAYBACK_POSITION", "RECENTLY_DELETED", "SCHEDULED_RECORDING", "RECURRING_RECORDING", "EPG_EVENT",
                "EPG_GENRE", "CHANNEL_MAPPING", "CHANNEL_GROUP", "CHANNEL", "CHANNEL_GROUP_NAME", "CAPTURE_SOURCE" })
                Sql("delete from " + table);
            foreach (string file in System.IO.Directory.GetFiles(RecordingDirectory()))
                File.Delete(file);
        }

        public static string RecordingDirectory()
        {
            return SettingsHelper.GetInstance().GetSetting("/Settings/Recording/RecordingDirectory", "");
        }

        /// <summary>
        /// Runs the SQL; returns the first value it selects, else the last inserted row id.
        /// </summary>
        public static int Sql(string sql, params object[] values)
        {
            DatabaseHelper db = DatabaseHelper.GetInstance();
            var connection = db.GetConnection();
            try
            {
                object value = db.CreateCommand(connection, sql, values).ExecuteScalar();
                return Convert.ToInt32(value ?? db.CreateCommand(connection, "select last_insert_rowid()").ExecuteScalar());
            }
            finally
            {
                db.FreeConnection(connection);
            }
        }

        /// <summary>
        /// A capture source and a channel mapped to it; returns the channel's OID.
        /// </summary>
        public static int AddChannel(string name, int number, string type, string locator)
        {
            int source = Sql("insert into CAPTURE_SOURCE (name, recorder_type) values (?, ?)", type + " " + number, type);
            int channel = Sql("insert into CHANNEL (name, number) values (?, ?)", name, number);
            Sql("insert into CHANNEL_MAPPING (channel_oid, capture_source_oid, type, locator) values (?, ?, ?, ?)", channel, source, type, locator);
            return channel;
        }

        /// <summary>
        /// A port nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            System.Net.Sockets.TcpListener free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// The recording service stand-in, on a port of its own.
        /// </summary>
        public static RecordingService.RecordingService StartRecordingService()
        {
            SettingsHelper.GetInstance().SetSetting("/Settings/Recording/ServerPort", FreePort());
            RecordingService.RecordingService service = new RecordingService.RecordingService();
            service.Start();
            return service;
        }

        /// <summary>
        /// Calls the program's Main in this process; returns what it printed.
        /// </summary>
        public static string Run(string assembly, string[] args, out int exitCode)
        {
            MethodInfo main = Assembly.Load(assembly).EntryPoint;
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                object result = main.Invoke(null, new object[] { args });
                exitCode = result == null ? 0 : (int)result;
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        public static string Run(string assembly, params string[] args)
        {
            int exitCode;
            return Run(assembly, args, out exitCode);
        }

        /// <summary>
        /// Starts the program under Mono in a process of its own, with one more environment
        /// variable; returns what it printed.
        /// </summary>
        public static string RunProcess(string assembly, string variable, string value, string[] args, out int exitCode)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly + ".exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables[variable] = value;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }
    }
}
