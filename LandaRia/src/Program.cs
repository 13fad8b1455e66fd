/*
 * Starts the program. It exits early unless an npvr registry key with a DataDirectory value exists
 * under HKLM, then reads the command-line arguments in order. Some arguments only set flags or
 * settings overrides, some run a maintenance job (EPG, recordings, database) and let start-up go
 * on, and others run a job and end the process at once. Once the arguments are handled it applies
 * the culture setting and starts one of three front ends: the MVP server form, the WinTV hand-off,
 * or the ControllerForm, which it drives with its own render loop. Outside web-client and multi
 * runs, a named mutex stops a second UI instance and brings the running one forward instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using NUtility;
using Microsoft.Win32;
using NShared;



namespace LandaRia
{
    static class Program
    {
        /// <summary>
        /// Created initially owned by the single-instance check. It sits in a static field so the
        /// object stays reachable, and so held, while the process runs.
        /// </summary>
        private static Mutex mutex;

        /// <summary>
        /// Matches the AppDomain.UnhandledException handler signature but only logs. When
        /// IsTerminating is true, the process still ends after this returns.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            NUtility.Logger.Error("UnhandledExceptionHandler caught : " + e.Message);
            NUtility.Logger.Error("Runtime terminating: " + args.IsTerminating);
        }


        [DllImport("user32.dll")]
        public static extern int FindWindow(string className, string windowName);
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// SetForegroundWindow and ShowWindowAsync are what the single-instance check uses to raise
        /// the already running instance.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SetWindowPos(IntPtr hwnd, IntPtr hwndAfter, Int32 x, Int32 y, Int32 sx, Int32 sy, Int32 flags);
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("User32.dll")]
        static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Firstly check if software is installed correctly, since some 
            // files are in HKLM need to check we are allowed to read that 
            // location
            RegistryKey k = Registry.LocalMachine.OpenSubKey("Software\\npvr", RegistryKeyPermissionCheck.ReadSubTree);
            // Falls back to the 32-bit view of the registry, where the key sits when a 32-bit
            // install runs on 64-bit Windows.
            if (k == null)
                k = Registry.LocalMachine.OpenSubKey("Software\\Wow6432Node\\npvr", RegistryKeyPermissionCheck.ReadSubTree);
            if (k == null)
                return;
            // A missing key or a missing DataDirectory value ends the run silently, before
            // anything is logged.
            if (k.GetValue("DataDirectory", null) == null)
                return;

            // Log the command line
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // This runs in a separate pass before anything is logged, so that every logged
                // argument of an MVP run goes to MVP.log. -mvpmode anywhere on the line counts,
                // for example "-visible -mvpmode".
                if (arg.ToLower() == "-mvpmode")
                {
                    NUtility.Logger.SetLogFileName("logs\\MVP.log");
                    break;
                }
            }
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                NUtility.Logger.Debug(arg);
            }

            // Check args and perform appropriate action
            bool mvpMode = false, showUI = false, ontop = false, multi = false, webclient = false, wintv = false;
            // Arguments run strictly left to right and compare case-insensitively. A job that
            // returns ends the process, so later arguments are never seen. For example, "-updatedb
            // -export -multi" updates the database, exports, and stops before -multi.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (arg.ToLower() == "-mvpmode")
                    mvpMode = true;
                else if (arg.ToLower() == "-wintv")
                    wintv = true;
                else if (arg.ToLower() == "-upgrade")
                {
                    UpdateManager.CheckForRequiredUpgrade(false);
                    return;
                }
                else if (arg.ToLower() == "-webclient")
                {
                    webclient = true;
                    // The web client gets its own log and skin. The skin is WebClientSkin, else
                    // the normal /Settings/Skin, else "Default".
                    NUtility.Logger.SetLogFileName("logs\\webclient.log");
                    SettingsHelper s = SettingsHelper.GetInstance();
                    s.SetOverride("/settings/skin", s.GetSetting("/Settings/General/WebClientSkin", s.GetSetting("/Settings/Skin", "Default")));
                }
                else if (arg.ToLower() == "-visible")
                    showUI = true;
                else if (arg.ToLower() == "-ontop")
                    ontop = true;
                else if (arg.ToLower() == "-first")
                {
                    // -first and -second set the same override, so when both are given the one
                    // that comes later is applied last.
                    SettingsHelper.GetInstance().SetOverride("/Settings/General/StartOnSecondMonitor", "false");
                }
                else if (arg.ToLower() == "-second")
                {
                    SettingsHelper.GetInstance().SetOverride("/Settings/General/StartOnSecondMonitor", "true");
                }
                else if (arg.ToLower() == "-emptyepg")
                {
                    // Unlike -emptyepgonly, this empties the EPG and then carries on with the
                    // remaining arguments and a normal start.
                    ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                    EPGManager epgMan = new EPGManager();
                    epgMan.EmptyEPG();
                }
                else if (arg.ToLower() == "-multi")
                    multi = true;
                else if (arg.ToLower() == "-updatedb")
                    UpdateManager.DoDatabaseUpdates();
                else if (arg.ToLower() == "-skin" && i + 1 < args.Length)
                {
                    // Takes the next argument as the skin name; i++ skips it so it is not read as
                    // an option. A trailing -skin with no value matches no branch and does
                    // nothing.
                    string newskin = args[i + 1];
                    SettingsHelper.GetInstance().SetOverride("/settings/skin", newskin);
                    i++;
                }
                else if (arg.ToLower() == "-export")
                {
                    ExportImport.ExportRecordings(false);
                    return;
                }
                else if (arg.ToLower() == "-import")
                {
                    // Without a following argument the path is "", which is not a .ts file and so
                    // goes to ImportRecordings. A .ts file goes through the recording settings
                    // page instead; both paths end the process.
                    string impFile = i + 1 < args.Length ? args[i+1] : "";

                    if (impFile.ToLower().EndsWith(".ts"))
                    {
                        Settings.RecordingSettingsPage page = new Settings.RecordingSettingsPage();
                        page.ImportTSFile(impFile);
                        return;
                    } else {
                        ExportImport.ImportRecordings(impFile, false);
                        return;
                    }
                }
                else if (arg.ToLower() == "-emptyepgonly")
                {
                    ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                    EPGManager epgMan = new EPGManager();
                    epgMan.EmptyEPG();
                    return;
                }
                else if (arg.ToLower() == "-updateepg")
                {
                    // Loads plugins, refreshes the EPG and exports recordings, then continues
                    // start-up. -updateepgonly does the same and exits.
                    PluginRegistry registry = PluginRegistry.GetInstance();
                    registry.LoadPlugins();
                    ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                    EPGManager epgMan = new EPGManager();
                    epgMan.UpdateEPG(null);
                    ExportImport.ExportRecordings(false);
                }
                else if (arg.ToLower() == "-updateepgonly")
                {
                    // The dummy plugin helper is installed before plugins load; the UI start-up
                    // that would otherwise follow never happens in this mode.
                    PluginHelperFactory.SetPluginHelper(new DummyPluginHelper());
                    PluginRegistry registry = PluginRegistry.GetInstance();
                    registry.LoadPlugins();
                    ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                    EPGManager epgMan = new EPGManager();
                    epgMan.UpdateEPG(null);
                    ExportImport.ExportRecordings(false);
                    return;
                }
                else if (arg.ToLower() == "-settings")
                {
                    Settings.SettingsForm sf = new Settings.SettingsForm();
                    sf.ShowDialog();
                    return;
                }
                else if (arg.ToLower() == "-testids")
                {
                    // work out list of completed episode numbers
                    List<ScheduledRecording> completedRecordings =ScheduledRecording.LoadAll();
                    foreach (ScheduledRecording sr in completedRecordings)
                    {
                        if (sr.Status == RecordingStatus.Recorded)
                        {
                            EPGEvent ev = EPGEvent.Parse(sr.CachedEventDetails);
                            // Logs only recorded entries whose UniqueID is non-empty and does not
                            // end in "0000".
                            if (ev.UniqueID != null && ev.UniqueID != "" && !ev.UniqueID.EndsWith("0000"))
                                Logger.Debug(" - Already has completed episode : " + ev.UniqueID);
                        }
                    }
                    return;
                }
                else if (arg.ToLower() == "-reload")
                {
                    RecordingServiceProxy.GetInstance().ReloadSchedule();
                    return;
                }
                else if (arg.ToLower() == "-oneoff")
                {
                    PluginHelperFactory.SetPluginHelper(new DummyPluginHelper());
                    PluginRegistry registry = PluginRegistry.GetInstance();
                    registry.LoadPlugins();
                    ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                    RecordingServiceProxy.GetInstance().UpdateOneOffRecordings();
                    return;
                }
                else if (arg.ToLower() == "-recurring")
                {
                    PluginHelperFactory.SetPluginHelper(new DummyPluginHelper());
                    PluginRegistry registry = PluginRegistry.GetInstance();
                    registry.LoadPlugins();
                    ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
                    RecordingServiceProxy.GetInstance().UpdateAllRecurringRecordings();
                    return;
                }
                else if (arg.ToLower() == "-removehistory")
                {
                    try
                    {
                        // Clears every row of RECENTLY_DELETED and exits; an error is logged, not
                        // shown.
                        Logger.Error("About to remove history");
                        DatabaseHelper db = DatabaseHelper.GetInstance();
                        System.Data.Common.DbConnection con = db.GetConnection();
                        System.Data.Common.DbCommand cmd = con.CreateCommand();
                        cmd.CommandText = "delete from RECENTLY_DELETED";
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error removing history: " + e.ToString());
                    }
                    return;
                }
                else if (arg.ToLower() == "-emptygenre")
                {
                    try
                    {
                        // Clears every row of EPG_GENRE. Unlike -removehistory, it does not
                        // return, so start-up continues after it.
                        Logger.Error("About to empty genre");
                        DatabaseHelper db = DatabaseHelper.GetInstance();
                        System.Data.Common.DbConnection con = db.GetConnection();
                        System.Data.Common.DbCommand cmd = con.CreateCommand();
                        cmd.CommandText = "delete from EPG_GENRE";
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error emptying database: " + e.ToString());
                    }
                }
                else if (arg.ToLower() == "-emptydb")
                {

                    // Answering No skips only this argument; the loop goes on with the next one
                    // and start-up proceeds.
                    if (MessageBox.Show("Are you sure you want to empty the database?", "Info", MessageBoxButtons.YesNo) != DialogResult.Yes)
                        continue;

                    try
                    {
                        Logger.Error("About to empty database");
                        DatabaseHelper db = DatabaseHelper.GetInstance();
                        System.Data.Common.DbConnection con = db.GetConnection();
                        string[] tables = new string[] { "PLAYBACK_POSITION", "RECENTLY_DELETED",
                                                     "SCHEDULED_RECORDING", "RECURRING_RECORDING", "EPG_EVENT",
                                                     "EPG_GENRE", "CHANNEL_MAPPING", "CHANNEL_GROUP",
                                                     "CHANNEL", "CHANNEL_GROUP_NAME", "DIGITAL_RECORDER_LNB",
                                                     "DIGITAL_RECORDER", "HDPVR_RECORDER", "ANALOG_RECORDER",
                                                     "DRI_RECORDER", "CAPTURE_SOURCE"};
                        // Each table gets its own try, so a failing delete is skipped without a
                        // log entry and the remaining tables are still emptied.
                        foreach (string tableName in tables)
                        {
                            Logger.Debug("Emptying table: " + tableName);
                            try
                            {
                                System.Data.Common.DbCommand cmd = con.CreateCommand();
                                cmd.CommandText = "delete from " + tableName;
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        con.Close();
                        // Outside client mode, the DoneFirstRun value under HKCU SOFTWARE\NPVR is
                        // also removed. A missing value throws, which is ignored.
                        if (!SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ClientMode", false))
                        {
                            // Need to remove DoneFirstRun flag so we half version checks etc. again
                            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\NPVR", true);
                            if (rk != null)
                            {
                                try
                                {
                                    rk.DeleteValue("DoneFirstRun");
                                }
                                catch (Exception)
                                {
                                }
                                rk.Close();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error("Unexpected error emptying database: " + e.ToString());
                    }
                }
            }

            // "default" leaves the thread's culture as the system set it. Only CurrentCulture
            // (formatting) changes, not CurrentUICulture.
            string culture = SettingsHelper.GetInstance().GetSetting("/Settings/General/Culture", "default");
            if (culture != "default")
            {
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
            }

            // MVP mode takes precedence: with both -mvpmode and -wintv, the WinTV branch is never
            // reached. MVP and WinTV runs also skip the single-instance mutex.
            if (mvpMode)
            {
                Form form = new MVP.MVPServerForm(showUI);
                Application.Run(form);
            }
            else
            {
                if (wintv)
                {
                    Application.EnableVisualStyles();
                    Utility.PRIVITIAProxy h = new Utility.PRIVITIAProxy();
                    h.Go2Ft();
                    return;
                }
                // for any UI based run only allow one instance - multi command overrides nowadays 
                bool createdNew = false;
                // -webclient or -multi allows several instances by not taking the mutex at all.
                if (!webclient && !multi)
                {
                    mutex = new Mutex(true, "NPVR-instance-mutex", out createdNew);
                    // createdNew is false when another process already holds a mutex of this name.
                    // This run then raises the first other process with the same process name and
                    // exits.
                    if (!createdNew)
                    {
                        Logger.Debug("Failed to create mutex. Other instance must be running.");
                        Process current = Process.GetCurrentProcess();
                        foreach (Process process in Process.GetProcessesByName(current.ProcessName))
                        {
                            if (process.Id != current.Id)
                            {
                                Logger.Debug("Found other instance. Requesting SetForegroundWindow.");
                                // 1 is SW_SHOWNORMAL, which restores a minimized window before it
                                // is brought to the foreground.
                                ShowWindowAsync(process.MainWindowHandle, 1);
                                SetForegroundWindow(process.MainWindowHandle);
                                break;
                            }
                        }
                        return;
                    }
                    else
                    {
                        Logger.Debug("Created mutex. Must be only instance.");
                    }
                }

                // Check for Hauppauge machine
                if (SettingsHelper.GetInstance().GetSetting("/Settings/General/AppMode", "normal") == "Hauppauge")
                {
                    // On a machine set to Hauppauge app mode, Go10Ft runs first and then the
                    // normal ControllerForm start-up still follows.
                    Utility.PRIVITIAProxy h = new Utility.PRIVITIAProxy();
                    h.Go10Ft();
                }

                Application.EnableVisualStyles();
                using (ControllerForm form = new ControllerForm(args))
                {
                    // If SingleInstance reports true, the run returns without showing the form;
                    // the using block still disposes it.
                    if (form.SingleInstance()) return;
                    form.Show();
                    if (ontop)
                        form.stayOnTopToolStripMenuItem_Click(null, null);
                    // The program runs its own frame loop instead of Application.Run: render a
                    // frame, then pump pending window messages. The loop ends once the form's
                    // window is destroyed.
                    while (form.Created)
                    {
                        try
                        {
                            form.Render(false);
                            Application.DoEvents();
                        }
                        catch (Exception e)
                        {
                            // A failing frame is logged after a 100 ms pause and the loop goes on,
                            // so one bad frame does not end the program or flood the log at full
                            // loop speed.
                            Thread.Sleep(100);
                            Logger.Error("Unexpected error: " + e.ToString());
                        }
                    }
                    Logger.Info("Exiting...");
                    Logger.Info("Done.");
                }
            }
        }
    }
}
