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
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LandaRia.exe") + "\" " + string.Join(" ", args));
            start.UseShellExecute = false;
            return Process.Start(start);
        }

        [Fact]
        public void A_remote_client_presses_keys_and_sees_the_screen_change()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SettingsHelper.GetInstance().SetSetting("/Settings/General/WebClientPort", port);
            Process landaRia = StartLandaRia("-webclient");
            try
            {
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
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, new byte[] { before[0], before[1], before[2], before[3] });
                Assert.Equal("Main Menu", client.ClientGetActivity("{0}"));

                Assert.True(client.ClientKeyPress(Keys.Down));
                Assert.NotEqual(before, client.ClientGetScreenImage());
                client.ClientKeyPress(Keys.Return);
                Thread.Sleep(500);
                Assert.Equal("On Demand", client.ClientGetActivity("{0}"));
                Assert.True(client.ClientSwipe("up"));
                Assert.False(client.ClientSwipe("sideways"));

                Process second = StartLandaRia("-webclient");
                Assert.True(second.WaitForExit(30000));
            }
            finally
            {
                landaRia.Kill();
                landaRia.WaitForExit();
            }
        }
    }
}
