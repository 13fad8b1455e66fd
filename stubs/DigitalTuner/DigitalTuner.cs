// Stand-in for the digital TV tuner behind DigitalRecorder, a device that can't be had here.
// It "receives" an MPEG-TS file as the multiplex on air and leaves the figures a tuner reports
// in its device file (DIGITAL_RECORDER.device), one per line, for DigitalRecorder to read.
using System.Collections.Generic;
using System.IO;

namespace DigitalTuner
{
    public class DigitalTuner
    {
        /// <summary>
        /// DigitalTuner.exe DEVICE STREAM. The tuner locks when most packets begin with the sync
        /// byte; a packet counts as an error when its sync byte is wrong, its transport error flag
        /// is set, or its continuity counter skips.
        /// </summary>
        public static void Main(string[] args)
        {
            byte[] data = File.ReadAllBytes(args[1]);
            Dictionary<int, int> counters = new Dictionary<int, int>();
            int packets = 0, synced = 0, errors = 0;
            for (int i = 0; i + 188 <= data.Length; i += 188, packets++)
            {
                int pid = (data[i + 1] & 0x1F) << 8 | data[i + 2];
                int counter = data[i + 3] & 0x0F;
                bool payload = (data[i + 3] & 0x10) != 0;
                int last;
                bool skipped = payload && counters.TryGetValue(pid, out last) && counter != (last + 1) % 16;
                if (data[i] == 0x47)
                    synced++;
                if (data[i] != 0x47 || (data[i + 1] & 0x80) != 0 || skipped)
                    errors++;
                if (payload)
                    counters[pid] = counter;
            }
            File.WriteAllLines(args[0], new string[] { "Lock " + (synced * 2 > packets ? "yes" : "no"), "Packets " + packets, "Errors " + errors,
                "Quality " + (packets == 0 ? 0 : 100 * (packets - errors) / packets) + "%" });
        }
    }
}
