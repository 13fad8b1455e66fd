using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using NUtility;
using Xunit;

namespace Tests
{
    public class WebClientTests
    {
        private static Process StartLandaRia(params string[] args)
        {
            // The path is quoted so a base directory with spaces survives; the arguments are
            // joined unquoted.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LandaRia.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            return Process.Start(start);
        }

        private static int FreePort(string setting)
        {
            // The port is written to the setting before any process starts, so the started
            // instance uses it.
            int port = Data.FreePort();
            SettingsHelper.GetInstance().SetSetting(setting, port);
            return port;
        }

        [Fact]
        public void A_second_start_calls_the_first_to_the_front_and_ends()
        {
            int port = FreePort("/Settings/General/InstancePort");
            Process first = StartLandaRia();
            try
            {
                // Waits up to 100 × 200 ms = 20 s for the first instance to listen; otherwise the
                // second start could become the first instance itself.
                for (int i = 0; i < 100 && Listens(port) == false; i++)
                    Thread.Sleep(200);
                Process second = StartLandaRia();
                Assert.True(second.WaitForExit(30000));
                // Gives the first instance time to write its log line.
                Thread.Sleep(500);
                Assert.False(first.HasExited);
                Assert.Contains("coming to the front", File.ReadAllText(Path.Combine(Path.Combine(Data.Directory, "logs"), "LandaRia.log")));
                Assert.True(LandaRia.Utility.ClientStatus.IsChannelOpen("127.0.0.1", port, 5000));
                Assert.False(LandaRia.Utility.ClientStatus.IsChannelOpen("localhost", port, 5000));
            }
            finally
            {
                // Killing and waiting frees the port and the log before the next test.
                if (!first.HasExited)
                    first.Kill();
                first.WaitForExit();
            }
        }

        private static bool Listens(int port)
        {
            // Reads the listener table instead of connecting, so the instance sees no client.
            return Array.Exists(System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners(), e => e.Port == port);
        }

        [Fact]
        public void A_remote_client_presses_keys_and_sees_the_screen_change()
        {
            int port = FreePort("/Settings/General/WebClientPort");
            Process landaRia = StartLandaRia("-webclient");
            try
            {
                // The proxy does not connect yet; calls fail until the server is up, hence the
                // retry loop of up to 20 s. If every call fails, before stays null and the next
                // line throws.
                IClientControl client = (IClientControl)Activator.GetObject(typeof(IClientControl), "tcp://localhost:" + port + "/ClientControl");
                byte[] before = null;
                for (int i = 0; i < 100 && before == null; i++)
                {
                    try
                    {
                        before = client.ClientGetScreenImage();
                    }
                    catch (Exception)
                    {
                        Thread.Sleep(200);
                    }
                }
                // The first four bytes of a PNG signature.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new byte[] { before[0], before[1], before[2], before[3] });
                Assert.Equal("Main Menu", client.ClientGetActivity("{0}"));

                Assert.True(client.ClientKeyPress(Keys.Down));
                Assert.NotEqual(before, client.ClientGetScreenImage());
                client.ClientKeyPress(Keys.Return);
                Thread.Sleep(500);
                Assert.Equal("Recordings", client.ClientGetActivity("{0}"));
                Assert.True(client.ClientSwipe("up"));
                Assert.False(client.ClientSwipe("sideways"));

                // A second -webclient start must end within 30 s while the first is running.
                Process second = StartLandaRia("-webclient");
                Assert.True(second.WaitForExit(30000));
            }
            finally
            {
                if (!landaRia.HasExited)
                    landaRia.Kill();
                landaRia.WaitForExit();
            }
        }
    }
}
