/*
 * Recorder contract whose one member reports signal statistics as a string.
 */
namespace NUtility
{
    public interface IRecorderDigitalExtra
    {
        string GetSignalStats();
    }
}
