/*
 * Polls the schedule helper for a server status XML string and shows it as a tree. A "Devices"
 * branch lists each device with its live TV and recording children, and a "Pending Recordings"
 * branch lists scheduled recordings. The page's Load event builds the tree once and starts the
 * timer, after which each tick rebuilds it through LoadTreeView, and OnClose stops the timer.
 * lastStatus holds the last text shown, so unchanged polls skip the rebuild.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;

namespace LandaRia.Settings
{
  public class StatusPage : NUtility.SettingsPage
  {
    bool pageLoaded = false;
    private IContainer components;
    private Timer timer1;
    private GroupBox groupBox1;
    private TreeView treeViewStatus;
    /// <summary>
    /// Compared with each new poll result; because it starts empty, an empty first result builds
    /// nothing.
    /// </summary>
    string lastStatus = "";
    public StatusPage()
    {
      InitializeComponent();
    }

    private void StatusPage_Load(object sender, EventArgs e)
    {
      NUtility.SettingsHelper settingsHelper = NUtility.SettingsHelper.GetInstance();      
      pageLoaded = true;
      LoadTreeView();
      timer1.Start();
    }

    public override void OnClose()
    {
      base.OnClose();
      // Stops the polling once the page closes, so no more ticks reach LoadTreeView.
      timer1.Stop();
    }

    void LoadTreeView()
    {
      string xmlStatus = "";
      try
      {
        NUtility.IScheduleHelper scheduleHelper = NUtility.ScheduleHelperFactory.GetScheduleHelper();
        xmlStatus = scheduleHelper.GetServerStatus();
        // A successful poll restores the fast 300 ms rate after an earlier failure slowed it.
        if (timer1.Interval != 300)
        {
          timer1.Interval = 300;
        }
      }
      catch (Exception)
      {
        // A failed call slows polling to 8 seconds and leaves xmlStatus empty, which clears the
        // tree below.
        timer1.Interval = 8000;
      }
      // The tree is cleared and rebuilt only when the status text differs from what is shown, so
      // identical polls leave it as it is; an unreachable server leaves it empty.
      if (xmlStatus != lastStatus)
      {
        treeViewStatus.Nodes.Clear();
        if (xmlStatus == "")
        {
          lastStatus = xmlStatus;
          return;
        }
        TreeNode deviceNode = treeViewStatus.Nodes.Add("Devices");
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xmlStatus);
        XmlNodeList devicesList = doc.SelectNodes("/Status/Device");
        foreach (XmlNode device in devicesList)
        {
          string deviceName = device.Attributes["identifier"].InnerText;
          string qualityDesc = "";
          if (device.Attributes["quality"] != null)
          {
            // Quality is optional; when present, a device shows as, for example, "Tuner1
            // (quality=85%)".
            qualityDesc = " (quality=" + device.Attributes["quality"].InnerText + "%)";
          }
          TreeNode dNode = deviceNode.Nodes.Add(deviceName + qualityDesc);
          foreach (XmlNode child in device.ChildNodes)
          {
            if (child.Name == "LiveTV")
            {
              string channelName = child.InnerText;
              // Keeps the text after the first '&', so "5&News" gives "News"; with no '&', IndexOf
              // returns -1 and the whole string is kept.
              channelName = channelName.Substring(channelName.IndexOf('&') + 1);
              dNode.Nodes.Add("Live TV: " + channelName);
            }
            else if (child.Name == "Recording")
            {
              dNode.Nodes.Add("Recording: " + child.InnerText);
            }
          }
        }
        deviceNode.ExpandAll();
        TreeNode recordNode = treeViewStatus.Nodes.Add("Pending Recordings");
        XmlNodeList recList = doc.SelectNodes("/Status/Recording");
        foreach (XmlNode rec in recList)
        {
          int.Parse(rec.Attributes["oid"].InnerText);
          string recName = rec.SelectSingleNode("Name").InnerText;
          string recChannel = rec.SelectSingleNode("Channel").InnerText;
          // Times are parsed from the XML text and converted to local time for display.
          DateTime startTime = DateTime.Parse(rec.SelectSingleNode("StartTime").InnerText).ToLocalTime();
          DateTime endTime = DateTime.Parse(rec.SelectSingleNode("EndTime").InnerText).ToLocalTime();
          // Only the start carries a date; the end shows just its time of day.
          string recTime = startTime.ToShortDateString() + " " + startTime.ToShortTimeString() + " - " + endTime.ToShortTimeString();
          recordNode.Nodes.Add(recName + " (" + recChannel + ": " + recTime + ")");
        }
        // Recorded only after the whole tree is built, so the next identical poll skips the
        // rebuild.
        lastStatus = xmlStatus;
      }
    }
    public override void SaveSettings()
    {
      base.SaveSettings();
      if (pageLoaded)
      {
        NUtility.SettingsHelper settingsHelper = NUtility.SettingsHelper.GetInstance();        
      }
    }

    /// <summary>
    /// Each tick reruns the poll at whatever interval LoadTreeView last set.
    /// </summary>
    private void timer1_Tick(object sender, EventArgs e)
    {
      LoadTreeView();
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.components = new Container();
      this.timer1 = new Timer(this.components);
      this.groupBox1 = new GroupBox();
      this.treeViewStatus = new TreeView();
      this.groupBox1.SuspendLayout();
      this.SuspendLayout();
      // 
      // timer1
      // 
      this.timer1.Interval = 300;
      this.timer1.Tick += new EventHandler(this.timer1_Tick);
      // 
      // groupBox1
      // 
      this.groupBox1.Controls.Add(this.treeViewStatus);
      this.groupBox1.Location = new Point(3, 3);
      this.groupBox1.Name = "groupBox1";
      this.groupBox1.Size = new Size(672, 338);
      this.groupBox1.TabIndex = 0;
      this.groupBox1.TabStop = false;
      this.groupBox1.Text = "Status";
      // 
      // treeViewStatus
      // 
      this.treeViewStatus.Location = new Point(9, 19);
      this.treeViewStatus.Name = "treeViewStatus";
      this.treeViewStatus.Size = new Size(657, 309);
      this.treeViewStatus.TabIndex = 0;
      // 
      // StatusPage
      // 
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.Controls.Add(this.groupBox1);
      this.Name = "StatusPage";
      this.Size = new Size(678, 488);
      this.Load += new EventHandler(this.StatusPage_Load);
      this.groupBox1.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
