using System;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using NUtility;

namespace NShared
{
    /// <summary>
    /// The recorder of a digital capture source (DIGITAL_RECORDER). Its tuner is the device at
    /// Device, which holds the tuner's current figures, one per line.
    /// </summary>
    public class DigitalRecorder : IGenericHost
    {
        public int CaptureSourceOID { get; set; }
        public string Device { get; set; }

        private IpcChannel channel;

        /// <summary>
        /// The IPC port the host serves on, one per capture source.
        /// </summary>
        public string PortName
        {
            get { return "NDigitalHost-" + CaptureSourceOID; }
        }

        public string GetSignalStats()
        {
            return string.Join(", ", File.ReadAllLines(Device));
        }

        /// <summary>
        /// Registers each non-null Type as a single-call object under the name after it.
        /// </summary>
        public void StartHost(Type type, string typeName, Type type2, string typeName2, Type type3, string typeName3, Type type4, string typeName4)
        {
            channel = new IpcChannel(PortName);
            ChannelServices.RegisterChannel(channel, false);
            Type[] types = { type, type2, type3, type4 };
            string[] names = { typeName, typeName2, typeName3, typeName4 };
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] != null)
                    RemotingConfiguration.RegisterWellKnownServiceType(types[i], names[i], WellKnownObjectMode.SingleCall);
            }
        }

        public void StopHost()
        {
            ChannelServices.UnregisterChannel(channel);
        }
    }
}
