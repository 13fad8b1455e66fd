using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using LandaRia;
using LandaRia.MVP;
using NUtility;
using Xunit;

namespace Tests
{
    public class MVPTests
    {
        /// <summary>
        /// Port 0 lets the OS pick an unused port. The listener is stopped at once so the server
        /// can bind that number, but nothing holds the port until then.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public async Task The_device_finds_the_server_and_its_remote_moves_the_main_menu()
        {
            Data.Directory.ToString();
            int discoveryPort = FreePort(), guiPort = FreePort(), mediaPort = FreePort();
            // The overrides are set before MVPServerForm is built so the server reads these ports
            // and not the configured ones.
            SettingsHelper.GetInstance().SetOverride("/Settings/MVP/DiscoveryPort", discoveryPort.ToString());
            SettingsHelper.GetInstance().SetOverride("/Settings/MVP/GuiPort", guiPort.ToString());
            SettingsHelper.GetInstance().SetOverride("/Settings/MVP/MediaPort", mediaPort.ToString());
            using (MVPServerForm server = new MVPServerForm(false))
            {
                // NAVDOWN, then OK: the main menu's second entry opens.
                Task<string> device = Task.Run(() => Data.Run("MediaMVP", discoveryPort.ToString(), "19", "13"));
                // Index 1 is the second screen plugin, which is where NAVDOWN lands from the first
                // entry.
                string second = PluginRegistry.GetInstance().GetScreenPlugins()[1].GetName();
                DateTime end = DateTime.Now.AddSeconds(20);
                // The form lives on this thread, so its messages must be pumped here. The loop
                // ends once the device is done and the activity matches, or after 20 seconds.
                while (DateTime.Now < end && !(device.IsCompleted && ControllerForm.GetInstance().ClientGetActivity("{0}") == second))
                    Application.DoEvents();

                Assert.Equal(second, ControllerForm.GetInstance().ClientGetActivity("{0}"));
                // Carriage returns are stripped so the expected text holds with either line
                // ending.
                Assert.Equal("GUI 127.0.0.1:" + guiPort + "\nMedia 127.0.0.1:" + mediaPort + "\n", (await device).Replace("\r", ""));
                Assert.Equal("MVP-127.0.0.1", ControllerForm.GetInstance().GetClientIdentifier());
                Assert.Null(server.GetActivePlayer());
            }
        }
    }
}
