// Stand-in for the recording service. The real one drives tuners and can't be had here; this
// one answers RecordingServiceProxy's HTTP calls from the database, and records only what it
// can: a channel whose IPTV mapping's locator is a local file is copied into the recording file.
// Anything that needs a tuner fails with a reason. Live TV is served the same way: the file is
// copied into a timeshift file that the player opens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using NShared.Visible;
using NUtility;

namespace RecordingService
{
    public class RecordingService : DownloadSite.DownloadSite
    {
        private Timer timer;
        private Dictionary<int, LiveSession> liveSessions = new Dictionary<int, LiveSession>();
        private int liveCount;

        private class LiveSession
        {
            public Channel channel;
            public string file;
        }

        public static new void Main(string[] args)
        {
            new RecordingService().Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public RecordingService()
            : base(SettingsHelper.GetInstance().GetDataDirectory())
        {
        }

        /// <summary>
        /// Listens on /Settings/Recording/ServerPort and checks the schedule every second.
        /// </summary>
        public override void Start()
        {
            listener.Prefixes.Add("http://*:" + SettingsHelper.GetInstance().GetSetting("/Settings/Recording/ServerPort", 8866) + "/");
            base.Start();
            timer = new Timer(delegate { CheckSchedule(); }, null, 0, 1000);
            Logger.Info("Recording service stand-in started");
        }

        public override void Stop()
        {
            timer.Dispose();
            base.Stop();
        }

        /// <summary>
        /// The answer to the request's path.
        /// </summary>
        protected override byte[] Answer(HttpListenerContext context, string file)
        {
            string answer = "";
            try
            {
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/status":
                        answer = GetStatus();
                        break;
                    case "/reload":
                        CheckSchedule();
                        answer = "OK";
                        break;
                    case "/live":
                        answer = StartLiveTV(int.Parse(context.Request.QueryString["channel"]));
                        break;
                    case "/livestop":
                        StopLiveTV(int.Parse(context.Request.QueryString["handle"], System.Globalization.NumberStyles.HexNumber));
                        break;
                    case "/multi":
                        answer = GetMultiAvailable(int.Parse(context.Request.QueryString["source"]));
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        break;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Request " + context.Request.Url + " failed: " + e);
                throw;
            }
            context.Response.ContentType = "text/xml; charset=utf-8";
            return Encoding.UTF8.GetBytes(answer);
        }

        /// <summary>
        /// /Status/Device per capture source with what it records, then /Status/Recording per
        /// pending recording.
        /// </summary>
        public string GetStatus()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement status = doc.CreateElement("Status");
            doc.AppendChild(status);
            System.Collections.Generic.List<ScheduledRecording> recordings = ScheduledRecording.LoadAll();
            foreach (CaptureSource source in CaptureSource.LoadAll())
            {
                XmlElement device = doc.CreateElement("Device");
                device.SetAttribute("oid", source.OID.ToString());
                device.SetAttribute("identifier", source.Name);
                foreach (ScheduledRecording recording in recordings)
                {
                    if (recording.Status == RecordingStatus.InProgress && recording.CaptureSourceOID == source.OID)
                        device.AppendChild(doc.CreateElement("Recording")).InnerText = recording.Name;
                }
                lock (liveSessions)
                {
                    foreach (KeyValuePair<int, LiveSession> live in liveSessions)
                    {
                        if (live.Key >> 16 != source.OID)
                            continue;
                        XmlElement element = doc.CreateElement("LiveTV");
                        element.SetAttribute("handle", live.Key.ToString("X"));
                        element.InnerText = live.Value.channel.OID + "&" + live.Value.channel.Name;
                        device.AppendChild(element);
                    }
                }
                status.AppendChild(device);
            }
            foreach (ScheduledRecording recording in recordings)
            {
                if (recording.Status != RecordingStatus.Pending)
                    continue;
                Channel channel = Channel.LoadByOID(recording.ChannelOID);
                XmlElement element = doc.CreateElement("Recording");
                element.SetAttribute("oid", recording.OID.ToString());
                element.AppendChild(doc.CreateElement("Name")).InnerText = recording.Name;
                element.AppendChild(doc.CreateElement("Channel")).InnerText = channel == null ? "" : channel.Name;
                element.AppendChild(doc.CreateElement("StartTime")).InnerText = recording.StartTime.ToString("o");
                element.AppendChild(doc.CreateElement("EndTime")).InnerText = recording.EndTime.ToString("o");
                status.AppendChild(element);
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// A live session on the channel's first IPTV mapping to a local file; its handle carries
        /// the capture source's OID in the upper 16 bits.
        /// </summary>
        public string StartLiveTV(int channelOID)
        {
            Channel channel = Channel.LoadByOID(channelOID);
            ChannelMapping mapping = channel == null ? null : channel.Mappings.Find(m => m.ReadableType() == "IPTV" && File.Exists(m.Locator));
            if (mapping == null)
                return "<Error>No tuner: the stand-in recording service plays only IPTV channels mapped to a local file</Error>";
            lock (liveSessions)
            {
                int handle = (mapping.CaptureSourceOID << 16) | (++liveCount & 0xFFFF);
                LiveSession session = new LiveSession();
                session.channel = channel;
                session.file = Path.Combine(Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "timeshift"), handle.ToString("X") + ".ts");
                Directory.CreateDirectory(Path.GetDirectoryName(session.file));
                File.Copy(mapping.Locator, session.file, true);
                liveSessions[handle] = session;
                return "<LiveTV handle=\"" + handle.ToString("X") + "\" file=\"" + System.Security.SecurityElement.Escape(session.file) + "\" />";
            }
        }

        public void StopLiveTV(int handle)
        {
            lock (liveSessions)
            {
                LiveSession session;
                if (!liveSessions.TryGetValue(handle, out session))
                    return;
                liveSessions.Remove(handle);
                File.Delete(session.file);
            }
        }

        /// <summary>
        /// An IPTV source can stream each of its channels at once; a tuner adds none.
        /// </summary>
        public string GetMultiAvailable(int captureSourceOID)
        {
            StringBuilder available = new StringBuilder();
            foreach (Channel channel in Channel.LoadForCaptureSource(captureSourceOID))
            {
                if (channel.Mappings.Exists(m => m.CaptureSourceOID == captureSourceOID && m.ReadableType() == "IPTV"))
                    available.Append("<ChannelOID>" + channel.OID + "</ChannelOID>");
            }
            return available.Length == 0 ? "" : "<Available>" + available + "</Available>";
        }

        /// <summary>
        /// Starts the pending recordings whose padded start has come and ends those whose padded
        /// end has passed.
        /// </summary>
        public void CheckSchedule()
        {
            lock (this)
            {
                try
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (ScheduledRecording recording in ScheduledRecording.LoadAll())
                    {
                        if (recording.Status == RecordingStatus.Pending && recording.StartTime.AddMinutes(-recording.PrePadding) <= now)
                            StartRecording(recording);
                        else if (recording.Status == RecordingStatus.InProgress && recording.EndTime.AddMinutes(recording.PostPadding) <= now)
                        {
                            recording.Status = RecordingStatus.Available;
                            recording.Save();
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Schedule check failed: " + e);
                }
            }
        }

        private void StartRecording(ScheduledRecording recording)
        {
            Channel channel = Channel.LoadByOID(recording.ChannelOID);
            ChannelMapping mapping = channel == null ? null : channel.Mappings.Find(m => m.CaptureSourceOID == recording.CaptureSourceOID);
            if (mapping == null || mapping.ReadableType() != "IPTV" || !File.Exists(mapping.Locator))
            {
                recording.Status = RecordingStatus.Failed;
                recording.FailureReason = "No tuner: the stand-in recording service records only IPTV channels mapped to a local file";
                recording.Save();
                return;
            }
            recording.Status = RecordingStatus.InProgress;
            recording.Save();
            Directory.CreateDirectory(Path.GetDirectoryName(recording.Filename));
            File.Copy(mapping.Locator, recording.Filename, true);
            Logger.Info("Recording " + recording.Name + " to " + recording.Filename);
        }
    }
}
