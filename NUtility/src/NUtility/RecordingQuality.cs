namespace NUtility
{
    /// <summary>
    /// Stored as these numbers in the quality column, so existing values must keep their numbers.
    /// </summary>
    public enum RecordingQuality
    {
        Standard = 0,
        Medium = 1,
        Good = 2
    }
}
