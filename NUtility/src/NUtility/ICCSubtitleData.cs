using System.Drawing;

namespace NUtility
{
    /// <summary>
    /// A source of closed captions, drawn into a bitmap.
    /// </summary>
    public interface ICCSubtitleData
    {
        /// <summary>
        /// True when the captions changed and were drawn again into target.
        /// </summary>
        bool UpdateCCBitmap(Bitmap target);
    }
}
