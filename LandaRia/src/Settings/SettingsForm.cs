using System;
using System.Drawing;
using System.Windows.Forms;
using NShared;
using NUtility;

namespace LandaRia.Settings
{
    /// <summary>
    /// The settings dialog: one tab per page. OK saves every page and the settings file and
    /// closes with DialogResult.OK; closing tells every page.
    /// </summary>
    public class SettingsForm : Form
    {
        private SettingsPage[] pages;

        public SettingsForm()
        {
            // The status page asks the schedule helper, which -settings does not set.
            if (ScheduleHelperFactory.GetScheduleHelper() == null)
                ScheduleHelperFactory.SetScheduleHelper(RecordingServiceProxy.GetInstance());
            // Pages and titles are paired by index, so the two arrays must stay the same length
            // and order.
            pages = new SettingsPage[] { new RecordingSettingsPage(), new StatusPage() };
            string[] titles = new string[] { "Recording", "Status" };

            Text = "Settings";
            ClientSize = new Size(700, 560);
            TabControl tabs = new TabControl();
            tabs.Dock = DockStyle.Fill;
            for (int i = 0; i < pages.Length; i++)
            {
                TabPage tab = new TabPage(titles[i]);
                tab.Controls.Add(pages[i]);
                tabs.TabPages.Add(tab);
            }
            Button ok = new Button();
            ok.Text = "OK";
            ok.Location = new Point(530, 8);
            ok.Click += new EventHandler(OK_Click);
            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Location = new Point(615, 8);
            // Cancel closes without saving. OK sets its DialogResult itself, only after every page
            // has saved.
            cancel.DialogResult = DialogResult.Cancel;
            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 40;
            buttons.Controls.AddRange(new Control[] { ok, cancel });
            // The Fill control is added before the Bottom panel, so the panel docks first and the
            // tabs take the space left. Swapping the two puts the tabs under the buttons.
            Controls.Add(tabs);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;
            FormClosed += new FormClosedEventHandler(SettingsForm_FormClosed);
        }

        private void OK_Click(object sender, EventArgs e)
        {
            foreach (SettingsPage page in pages)
                page.SaveSettings();
            // The settings file is written once, after every page has set its values.
            SettingsHelper.GetInstance().Save();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void SettingsForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs on every close, after OK or Cancel alike.
            foreach (SettingsPage page in pages)
                page.OnClose();
        }
    }
}
