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
        private System.Collections.Generic.List<Channel> channels = Channel.LoadAll();
        private bool pipMode;

        public ChannelsForm()
        {
            Text = "Channels";
            channelList.Dock = DockStyle.Fill;
            foreach (Channel channel in channels)
                channelList.Items.Add(channel.FormattedNumber + "  " + channel.Name);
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
            if (channelList.SelectedIndex < 0)
                return;
            Channel channel = channels[channelList.SelectedIndex];
            if (pipMode)
                PluginHelperFactory.GetPluginHelper().PlayLiveTVPIP(channel);
            else
                PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
        }
    }
}
