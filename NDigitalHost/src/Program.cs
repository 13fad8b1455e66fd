using System;
using NShared;
using NShared.Visible;

namespace NDigitalHost
{
    class Program
    {
        /// <summary>
        /// NDigitalHost.exe OID: serves the extras of that capture source's digital recorder over
        /// remoting until a line is read or the input ends. Returns -1 when the source is not a
        /// digital one.
        /// </summary>
        static int Main(string[] args)
        {
            string oid = args.Length > 0 ? args[0] : "";
            CaptureSource source = CaptureSource.LoadAll().Find(c => c.OID.ToString() == oid);
            DigitalRecorder recorder = source?.Recorder as DigitalRecorder;
            if (recorder == null)
            {
                Console.WriteLine("No digital capture source with OID \"" + oid + "\"");
                return -1;
            }

            RecorderRemoteDigitalExtra.SetCaptureSource(source);
            recorder.StartHost(typeof(RecorderRemoteDigitalExtra), "RecorderDigitalExtra", null, null, null, null, null, null);
            Console.WriteLine("Serving ipc://" + recorder.PortName + "/RecorderDigitalExtra");
            Console.ReadLine();
            recorder.StopHost();
            return 0;
        }
    }
}
