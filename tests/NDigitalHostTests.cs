using System;
using System.Diagnostics;
using System.IO;
using NUtility;
using Xunit;

namespace Tests
{
    public class NDigitalHostTests
    {
        public NDigitalHostTests()
        {
            Data.Clear();
        }

        [Fact]
        public void Serves_the_tuners_signal_stats_over_remoting_until_its_input_ends()
        {
            int source = Data.Sql("insert into CAPTURE_SOURCE (name, recorder_type) values (?, ?)", "Tuner", "DVB-T");
            string device = Path.Combine(Data.Root, "tuner" + source);
            Data.Sql("insert into DIGITAL_RECORDER (capture_source_oid, device) values (?, ?)", source, device);
            // Four packets of one PID; the counter skips from 1 to 3.
            byte[] stream = new byte[4 * 188];
            int[] counters = { 0, 1, 3, 4 };
            for (int i = 0; i < 4; i++)
            {
                stream[i * 188] = 0x47;
                stream[i * 188 + 3] = (byte)(0x10 | counters[i]);
            }
            File.WriteAllBytes(device + ".ts", stream);
            Data.Run("DigitalTuner", device, device + ".ts");

            // The host runs under mono with the capture source OID as its only argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NDigitalHost.exe") + "\" " + source);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process host = Process.Start(start))
            {
                // The first output line is "Serving " followed by the remoting URL.
                string url = host.StandardOutput.ReadLine().Substring("Serving ".Length);
                IRecorderDigitalExtra extra = (IRecorderDigitalExtra)Activator.GetObject(typeof(IRecorderDigitalExtra), url);
                // There are 4 packets with one counter jump, giving 1 error; 75% is 3 in-sequence
                // packets of 4.
                Assert.Equal("Lock yes, Packets 4, Errors 1, Quality 75%", extra.GetSignalStats());

                // Closing stdin ends the host. It must exit within 10 s with code 0, after which
                // the remote object no longer answers.
                host.StandardInput.Close();
                Assert.True(host.WaitForExit(10000));
                Assert.Equal(0, host.ExitCode);
                Assert.ThrowsAny<Exception>(() => extra.GetSignalStats());
            }
        }

        [Fact]
        public void Ends_with_a_message_for_an_OID_that_is_no_digital_source()
        {
            int iptv = Data.Sql("insert into CAPTURE_SOURCE (name, recorder_type) values (?, ?)", "IPTV", "IPTV");
            int exitCode;
            // Both a missing OID and a source that is not digital get the same message and exit
            // code -1.
            foreach (string oid in new string[] { "99999", iptv.ToString() })
            {
                Assert.Equal("No digital capture source with OID \"" + oid + "\"" + Environment.NewLine, Data.Run("NDigitalHost", new string[] { oid }, out exitCode));
                Assert.Equal(-1, exitCode);
            }
        }
    }
}
