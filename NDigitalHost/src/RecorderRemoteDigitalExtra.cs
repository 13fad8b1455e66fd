/*
 * Passes signal statistics from a shared static capture source's recorder to callers through a
 * MarshalByRefObject, so SetCaptureSource must run before GetSignalStats.
 */
using NShared;
using NShared.Visible;
using NUtility;
using System;

namespace NDigitalHost
{
  class RecorderRemoteDigitalExtra : MarshalByRefObject, IRecorderDigitalExtra
  {
    private static CaptureSource captureSource;

    public static void SetCaptureSource(CaptureSource source)
    {
      captureSource = source;
    }

    public string GetSignalStats()
    {
      // The cast throws unless the source's recorder is a DigitalRecorder.
      DigitalRecorder digitalRecorder = (DigitalRecorder)captureSource.Recorder;
      return digitalRecorder.GetSignalStats();
    }
  }
}
