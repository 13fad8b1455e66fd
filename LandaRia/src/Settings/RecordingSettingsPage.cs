using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using NUtility;

namespace LandaRia.Settings
{
    /// <summary>
    /// The recording settings under /Settings/Recording: the recording directory and the two
    /// checks for missing and renamed recordings.
    /// </summary>
    public class RecordingSettingsPage : SettingsPage
    {
        private TextBox textBoxDirectory = new TextBox();
        private CheckBox checkBoxAutoRemove = new CheckBox();
        private CheckBox checkBoxRenamed = new CheckBox();

        public RecordingSettingsPage()
        {
            SettingsHelper settings = SettingsHelper.GetInstance();
            Label label = new Label();
            label.Text = "Recording directory";
            label.Location = new Point(9, 12);
            label.AutoSize = true;
            textBoxDirectory.Location = new Point(9, 32);
            textBoxDirectory.Width = 500;
            textBoxDirectory.Text = settings.GetSetting("/Settings/Recording/RecordingDirectory", "");
            checkBoxAutoRemove.Text = "Remove recordings whose file is missing";
            checkBoxAutoRemove.Location = new Point(9, 64);
            checkBoxAutoRemove.AutoSize = true;
            checkBoxAutoRemove.Checked = settings.GetSetting("/Settings/Recording/AutoRemoveMissingRecordings", false);
            checkBoxRenamed.Text = "Check for renamed recordings";
            checkBoxRenamed.Location = new Point(9, 90);
            checkBoxRenamed.AutoSize = true;
            checkBoxRenamed.Checked = settings.GetSetting("/Settings/Recording/CheckForRenamedRecordings", false);
            Controls.AddRange(new Control[] { label, textBoxDirectory, checkBoxAutoRemove, checkBoxRenamed });
            Size = new Size(678, 488);
        }

        public override void SaveSettings()
        {
            // The base page saves first; the settings file itself is written only by the form's
            // OK.
            base.SaveSettings();
            SettingsHelper settings = SettingsHelper.GetInstance();
            settings.SetSetting("/Settings/Recording/RecordingDirectory", textBoxDirectory.Text);
            settings.SetSetting("/Settings/Recording/AutoRemoveMissingRecordings", checkBoxAutoRemove.Checked);
            settings.SetSetting("/Settings/Recording/CheckForRenamedRecordings", checkBoxRenamed.Checked);
        }

        /// <summary>
        /// Adds the file to the completed recordings, named after the file, ending at its last
        /// write and starting at its creation, with an event of that name and time (callers parse
        /// every completed recording's event). A missing file, or one already there, is logged.
        /// </summary>
        public void ImportTSFile(string file)
        {
            // A missing file is logged and nothing is saved.
            if (!File.Exists(file))
            {
                Logger.Error("Unable to import " + file + ": no such file");
                return;
            }
            // Made absolute so the duplicate check and the stored file name use the same form of
            // the path.
            file = Path.GetFullPath(file);
            if (ScheduledRecording.LoadFromFileName(file) != null)
            {
                Logger.Error(file + " is already a recording");
                return;
            }
            ScheduledRecording recording = new ScheduledRecording();
            recording.Name = Path.GetFileNameWithoutExtension(file);
            recording.EndTime = File.GetLastWriteTimeUtc(file);
            // A copied file can have a creation time later than its last write. Clamping keeps
            // StartTime at or before EndTime, so such a file imports with zero length.
            recording.StartTime = File.GetCreationTimeUtc(file) < recording.EndTime ? File.GetCreationTimeUtc(file) : recording.EndTime;
            recording.Status = RecordingStatus.Recorded;
            recording.Filename = file;
            // The event has no channel (0). Its title and times are the recording's, so parsing
            // the cached details gives back the same values.
            recording.CachedEventDetails = new EPGEvent(0, recording.Name, "", "", recording.StartTime, recording.EndTime, null).ToXml();
            recording.Save();
            Logger.Info("Imported " + file + " as a recording");
        }
    }
}
