// Stand-in for NWinTV.dll, the WinTV front end, a host program that can't be had here. Its window
// holds the main and picture-in-picture video panels and the buttons of the WinTV commands; it
// sends panels, ticks, keys and commands through EventBus and shows the OSD and the timeline.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using NUtility;

namespace NWinTV
{
    public class ClassFactory
    {
        /// <summary>
        /// The front end needs no set-up before Go.
        /// </summary>
        public void InitModule()
        {
        }

        /// <summary>
        /// Runs the front end until its window closes.
        /// </summary>
        public void Go()
        {
            Application.Run(new FrontEnd());
        }
    }

    /// <summary>
    /// The module's hook in the 10-foot UI, which needs nothing more of it here than a note in
    /// the log.
    /// </summary>
    public class WinTV10FTHelper
    {
        public WinTV10FTHelper()
        {
            Logger.Info("WinTV module joined the 10-foot UI");
        }
    }

    /// <summary>
    /// The main panel is the back one of the two, the picture-in-picture panel the front one.
    /// Mute and Record are toggles that send "-Down" when pressed in and "-Up" when released.
    /// </summary>
    class FrontEnd : Form, IEventNotification
    {
        private static readonly string[] commands = { "Channels", "PIPChannels", "PIPStop", "PIPSwap", "OpenFile", "LiveTV", "Stop", "PausePlay-Down",
            "SkipBack", "SkipForward", "Rewind", "FastForward", "Channel-", "Channel+", "Info", "SnapShot", "Settings", "Mute", "Record" };
        private Panel screen = new Panel();
        private Label timeline = new Label();
        private Timer timer = new Timer();
        private string[] timelines = { "00:00:00", "00:00:00" };
        private List<UiElement> shownOSD;

        public FrontEnd()
        {
            Text = "WinTV";
            Size = new Size(960, 640);
            KeyPreview = true;
            KeyDown += delegate(object sender, KeyEventArgs e) { EventBus.GetInstance().Notify("WINTV_KEYDOWN", e); };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            foreach (string command in commands)
            {
                ButtonBase button = command == "Mute" || command == "Record" ? new CheckBox { Appearance = Appearance.Button } : (ButtonBase)new Button();
                button.Name = command;
                button.Text = command.Replace("-Down", "");
                button.AutoSize = true;
                if (button is CheckBox)
                    ((CheckBox)button).CheckedChanged += delegate { EventBus.GetInstance().Notify("WINTV_COMMAND", command + (((CheckBox)button).Checked ? "-Down" : "-Up")); };
                else
                    button.Click += delegate { EventBus.GetInstance().Notify("WINTV_COMMAND", command); };
                buttons.Controls.Add(button);
            }
            buttons.Controls.Add(timeline);
            timeline.AutoSize = true;
            screen.Dock = DockStyle.Fill;
            screen.BackColor = Color.Black;
            Panel main = new Panel { BackColor = Color.Black }, pip = new Panel { BackColor = Color.DimGray, Visible = false };
            screen.Controls.Add(main);
            screen.Controls.Add(pip);
            pip.BringToFront();
            main.Paint += PaintOSD;
            pip.Paint += PaintOSD;
            screen.Resize += delegate { PlacePanels(); };
            Controls.Add(screen);
            Controls.Add(buttons);
            EventBus.GetInstance().AddListener(this);
            EventBus.GetInstance().Notify("WINTV_WINDOW_HANDLE", main);
            EventBus.GetInstance().Notify("WINTV_WINDOW_HANDLE2", pip);
            timer.Interval = 100;
            timer.Tick += delegate { Tick(); };
            timer.Start();
            FormClosed += delegate
            {
                timer.Dispose();
                EventBus.GetInstance().Notify("WINTV_COMMAND", "Stop");
                EventBus.GetInstance().RemoveListener(this);
            };
        }

        private void PlacePanels()
        {
            Rectangle r = screen.ClientRectangle;
            screen.Controls[1].Bounds = r;
            screen.Controls[0].Bounds = new Rectangle(r.Width * 2 / 3 - 8, r.Height * 2 / 3 - 8, r.Width / 3, r.Height / 3);
        }

        private void Tick()
        {
            EventBus.GetInstance().Notify("WINTV_TICK");
            IPlaybackProxy proxy = PluginHelperFactory.GetPluginHelper().GetPlaybackProxy();
            List<UiElement> osd = proxy == null ? null : proxy.GetRenderList();
            if (osd != shownOSD)
            {
                shownOSD = osd;
                screen.Controls[1].Invalidate();
            }
        }

        private void PaintOSD(object sender, PaintEventArgs e)
        {
            Control panel = (Control)sender;
            if (panel != screen.Controls[1] || shownOSD == null)
                return;
            foreach (UiElement element in shownOSD)
            {
                RectangleF r = element.relativeRect;
                if (element.image != null)
                    e.Graphics.DrawImage(element.image, r.X * panel.Width / 100, r.Y * panel.Height / 100, r.Width * panel.Width / 100, r.Height * panel.Height / 100);
            }
        }

        public void Notify(string eventName, object eventArg)
        {
            if (eventName == "WINTV_RESIZE_PIP")
                PlacePanels();
            else if (eventName == "TIMELINE1" || eventName == "TIMELINE2")
            {
                timelines[eventName == "TIMELINE1" ? 0 : 1] = (string)eventArg;
                timeline.Text = timelines[0] + " / " + timelines[1];
            }
        }
    }
}
