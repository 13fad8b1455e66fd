using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using LandaRia.Players;
using NUtility;

namespace LandaRia.MVP
{
    /// <summary>
    /// The MediaMVP server of -mvpmode. It answers discovery on UDP /Settings/MVP/DiscoveryPort
    /// with this machine's address and the ports /Settings/MVP/GuiPort and MediaPort, takes the
    /// device's connection on the GUI port and turns its remote codes (each a 4-byte big-endian
    /// int) into keys for a ControllerForm with client identifier "MVP-" and the device's address.
    /// Both forms stay hidden unless showUI.
    /// </summary>
    public class MVPServerForm : Form
    {
        /// <summary>
        /// Request id that id1 must hold once swapped to host order; any other packet of the right
        /// size gets no reply.
        /// </summary>
        private const ushort DiscoveryRequest = 0xBABE;
        private static MVPServerForm instance;
        private bool showUI;
        private int discoveryPort, guiPort, mediaPort;
        private ControllerForm controller;
        private UdpClient discovery;
        private TcpListener listener;
        private Label status = new Label();
        private System.Windows.Forms.Timer renderTimer = new System.Windows.Forms.Timer();

        public MVPServerForm(bool showUI)
        {
            // The last form built is the one GetInstance returns; before any is built it returns
            // null.
            instance = this;
            this.showUI = showUI;
            SettingsHelper settings = SettingsHelper.GetInstance();
            discoveryPort = settings.GetSetting("/Settings/MVP/DiscoveryPort", 16881);
            guiPort = settings.GetSetting("/Settings/MVP/GuiPort", 5906);
            mediaPort = settings.GetSetting("/Settings/MVP/MediaPort", 6337);
            Text = "MediaMVP server";
            status.Dock = DockStyle.Fill;
            Controls.Add(status);
            ShowStatus("none");

            // Closing the controller closes this server too, which then disposes the controller.
            controller = new ControllerForm(new string[0]);
            controller.FormClosed += delegate { Close(); };
            if (showUI)
                controller.Show();
            // Remote codes reach the controller through Invoke, which needs its window even hidden.
            IntPtr handle = controller.Handle;
            // 40 ms is 25 renders a second. A failing render is only logged, so the timer keeps
            // running.
            renderTimer.Interval = 40;
            renderTimer.Tick += delegate
            {
                try
                {
                    controller.Render(false);
                }
                catch (Exception e)
                {
                    Logger.Error(e.ToString());
                }
            };
            renderTimer.Start();

            // Binding here throws from the constructor if either port is already taken.
            discovery = new UdpClient(discoveryPort);
            listener = new TcpListener(IPAddress.Any, guiPort);
            listener.Start();
            Start(AnswerDiscovery);
            Start(ReadRemoteCodes);
        }

        public static MVPServerForm GetInstance()
        {
            return instance;
        }

        public BasePlayer GetActivePlayer()
        {
            return ControllerForm.GetActivePlayer();
        }

        private void ShowStatus(string device)
        {
            status.Text = "Discovery port " + discoveryPort + ", GUI port " + guiPort + ", media port " + mediaPort + "\nDevice: " + device;
        }

        private void Start(ThreadStart work)
        {
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    work();
                }
                catch (Exception e)
                {
                    // Dispose closes the socket and listener, which makes the blocking Receive or
                    // Accept throw; after disposal that exception is expected and not logged.
                    if (!IsDisposed)
                        Logger.Error("MVP server: " + e);
                }
            });
            // Background, so these endless loops do not keep the process alive after the forms
            // close.
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// The reply is the request with its ids swapped and the server's addresses and ports
        /// filled in, all in network byte order.
        /// </summary>
        private void AnswerDiscovery()
        {
            int size = Marshal.SizeOf(typeof(ServiceLocatorPacket));
            while (true)
            {
                IPEndPoint device = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = discovery.Receive(ref device);
                // Only packets exactly the size of ServiceLocatorPacket are parsed; others are
                // dropped silently.
                if (data.Length != size)
                    continue;
                // The buffer is pinned so the struct can be read from it and written back in
                // place; the same buffer is then sent.
                GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
                try
                {
                    ServiceLocatorPacket packet = (ServiceLocatorPacket)Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), typeof(ServiceLocatorPacket));
                    if (Swap(packet.id1) != DiscoveryRequest)
                        continue;
                    // The reply carries the request's two ids in swapped places.
                    ushort id = packet.id1;
                    packet.id1 = packet.id2;
                    packet.id2 = id;
                    // GetAddressBytes is already in network order and BitConverter reads those
                    // bytes as they lie, so the marshalled field keeps the same bytes.
                    packet.guiserv_addr = packet.mediaserv_addr = packet.serv_addr = BitConverter.ToUInt32(LocalAddress(device).GetAddressBytes(), 0);
                    // The cast keeps only the low 16 bits, so ports above 65535 are not sent as
                    // set.
                    packet.guiserv_port = Swap((ushort)guiPort);
                    packet.mediaserv_port = Swap((ushort)mediaPort);
                    Marshal.StructureToPtr(packet, pinned.AddrOfPinnedObject(), false);
                }
                finally
                {
                    pinned.Free();
                }
                // Sent only after the finally has freed the handle; a continue inside the try also
                // passes through that finally.
                discovery.Send(data, data.Length, device);
            }
        }

        private static ushort Swap(ushort value)
        {
            // Symmetric, so it serves both directions: on a little-endian host 0x1234 becomes
            // 0x3412, on a big-endian host it is unchanged.
            return (ushort)IPAddress.HostToNetworkOrder((short)value);
        }

        /// <summary>
        /// This machine's address on the way to the device.
        /// </summary>
        private static IPAddress LocalAddress(IPEndPoint device)
        {
            // Connecting a UDP socket sends nothing; it only picks the route, whose local address
            // is then read. IPv4 only.
            using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(device);
                return ((IPEndPoint)probe.LocalEndPoint).Address;
            }
        }

        private void ReadRemoteCodes()
        {
            while (true)
            {
                // One device at a time: the next connection is accepted only after this one ends.
                using (TcpClient device = listener.AcceptTcpClient())
                {
                    string address = ((IPEndPoint)device.Client.RemoteEndPoint).Address.ToString();
                    // Invoke runs on the controller's UI thread, which is why its handle is
                    // created in the constructor.
                    controller.Invoke((MethodInvoker)delegate
                    {
                        controller.ClientIdentifier = "MVP-" + address;
                        ShowStatus(address);
                    });
                    BinaryReader reader = new BinaryReader(device.GetStream());
                    try
                    {
                        while (true)
                        {
                            // ReadInt32 reads little-endian, so the big-endian code is converted:
                            // bytes 00 00 00 0C give 12. A closed stream throws
                            // EndOfStreamException, an IOException.
                            Keys key = MVPSupport.GetInstance().GetKeyMapping(IPAddress.NetworkToHostOrder(reader.ReadInt32()));
                            if (key != Keys.None)
                                controller.ClientKeyPress(key);
                        }
                    }
                    catch (IOException)
                    {
                        // the device went away; wait for it again
                    }
                }
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // Calls to Show leave the form hidden unless showUI.
            base.SetVisibleCore(value && showUI);
        }

        protected override void Dispose(bool disposing)
        {
            // The null check makes a second Dispose skip these calls.
            if (disposing && controller != null)
            {
                renderTimer.Dispose();
                // Closing these unblocks the two worker threads, ending their loops.
                discovery.Close();
                listener.Stop();
                controller.Dispose();
                controller = null;
            }
            base.Dispose(disposing);
        }
    }
}
