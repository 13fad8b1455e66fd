namespace NUtility
{
    /// <summary>
    /// Some states go by more than one name: Recording is InProgress; Ready and Recorded are
    /// Available.
    /// </summary>
    public enum RecordingStatus
    {
        Pending = 0,
        InProgress = 1,
        Recording = InProgress,
        Available = 2,
        Ready = Available,
        Recorded = Available,
        Failed = 3,
        Conflict = 4,
        Recurring = 5,
        Deleted = 6
    }
}
