using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NUtility
{
    /// <summary>
    /// A screen or popup. Locations are in 0..100 screen units.
    /// </summary>
    public interface IScreenPlugin : IDisposable
    {
        string GetName();
        string GetDescription();
        void Activate();
        void Deactivate();
        /// <summary>
        /// True when the render list has changed since it was last taken.
        /// </summary>
        bool NeedsRendering();
        List<UiElement> GetRenderList();
        bool OnClick(PointF location);
        bool OnDblClick(PointF location);
        bool OnKeyDown(KeyEventArgs e);
        void OnMouseWheel(MouseEventArgs e);
        bool OnMouseMove(PointF location);
        void SetPluginCallback(IPluginCallback callback);
    }
}
