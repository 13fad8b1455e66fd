using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace NUtility.Controls
{
    /// <summary>
    /// A part of a screen drawn from skin elements. Its render list is built again only after
    /// something changed.
    /// </summary>
    public abstract class UiControl : IDisposable
    {
        protected SkinHelper skinHelper;
        protected bool dirty = true;
        private List<UiElement> renderList = new List<UiElement>();

        public virtual bool NeedsRendering()
        {
            return dirty;
        }

        public List<UiElement> GetRenderList()
        {
            if (NeedsRendering())
            {
                // The previous elements are disposed here, so callers must not keep elements from
                // an earlier list past the next render.
                foreach (UiElement element in renderList)
                    element.Dispose();
                renderList = Render();
                dirty = false;
            }
            // A copy, so callers can change the list without touching the cached one.
            return new List<UiElement>(renderList);
        }

        protected abstract List<UiElement> Render();

        public virtual bool OnKeyDown(KeyEventArgs e)
        {
            return false;
        }

        public virtual bool OnClick(PointF location)
        {
            return false;
        }

        public virtual bool OnDblClick(PointF location)
        {
            return false;
        }

        public virtual void Dispose()
        {
            foreach (UiElement element in renderList)
                element.Dispose();
            renderList = new List<UiElement>();
            // Set dirty so the next GetRenderList builds the list again.
            dirty = true;
        }
    }
}
