namespace NUtility
{
    /// <summary>
    /// A source of DVB teletext pages.
    /// </summary>
    public interface IDVBTeletextData
    {
        /// <summary>
        /// The page's 24 rows of 40 characters, row after row; null while it hasn't come.
        /// Page numbers are packed as hex, e.g. 0x100 for page 100.
        /// </summary>
        byte[] GetTeletextPage(int pid, int page, int subPage);
    }
}
