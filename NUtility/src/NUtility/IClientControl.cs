using System.Drawing;
using System.Windows.Forms;

namespace NUtility
{
    /// <summary>
    /// Remote control of a running client: keys, clicks, touch and a picture of the screen.
    /// </summary>
    public interface IClientControl
    {
        bool ClientKeyPress(Keys key);
        bool ClientClick(Point point);
        bool ClientDblClick(Point point);
        string ClientGetActivity(string format);
        byte[] ClientGetScreenImage();
        bool ClientTouchDown(Point point);
        bool ClientTouchMove(Point point);
        bool ClientTouchUp(Point point);
        bool ClientSwipe(string swipe);
    }
}
