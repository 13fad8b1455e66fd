using System.Windows.Forms;

namespace NUtility
{
    /// <summary>
    /// A page of the settings dialog.
    /// </summary>
    public class SettingsPage : UserControl
    {
        /// <summary>
        /// Called when the dialog closes.
        /// </summary>
        public virtual void OnClose()
        {
        }

        /// <summary>
        /// Called when the dialog's settings are saved.
        /// </summary>
        public virtual void SaveSettings()
        {
        }
    }
}
