namespace NUtility
{
    /// <summary>
    /// A source of DVB teletext pages.
    /// </summary>
    public interface IDVBTeletextData
    {
    }
}
