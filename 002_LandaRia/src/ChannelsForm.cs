using System;
using System.Windows.Forms;
using NUtility;

namespace LandaRia
{
    /// <summary>
    /// The channel list of the WinTV front end: choosing a channel (double-click or Return)
    /// plays it on the main player, or on the picture-in-picture one after SetPIPMode.
    /// </summary>
    public class ChannelsForm : Form
    {
        private ListBox channelList = new ListBox();
        private bool pipMode;

        public ChannelsForm()
        {
            Text = "Channels";
            channelList.Dock = DockStyle.Fill;
            channelList.DisplayMember = "Name";
            foreach (Channel channel in Channel.LoadAll())
                channelList.Items.Add(channel);
            channelList.Format += delegate(object sender, ListControlConvertEventArgs e) { e.Value = ((Channel)e.ListItem).FormattedNumber + "  " + ((Channel)e.ListItem).Name; };
            channelList.DoubleClick += delegate { PlaySelected(); };
            channelList.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Return) PlaySelected(); };
            Controls.Add(channelList);
        }

        public void SetPIPMode()
        {
            pipMode = true;
            Text = "Picture in picture";
        }

        private void PlaySelected()
        {
            Channel channel = channelList.SelectedItem as Channel;
            if (channel == null)
                return;
            if (pipMode)
                PluginHelperFactory.GetPluginHelper().PlayLiveTVPIP(channel);
            else
                PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
        }
    }
}
