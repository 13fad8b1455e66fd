/*
 * Screen plugin that shows one black element and ends itself on any user input. Activate builds
 * the element once, on first call, and GetRenderList returns it on every call. NeedsRendering
 * always returns false, so the plugin never asks for a redraw on its own. A click, double click,
 * key press or mouse move calls ActivatePopup(null) on the current plugin helper and reports the
 * input as handled. Mouse wheel, the callback and disposal do nothing.
 */
using System;
using System.Collections.Generic;
using NUtility;
using System.Drawing;
using NShared;
using NUtility.Controls;

namespace LandaRia.ScreenSavers
{
  public class Blank : IScreenPlugin
  {
    /// <summary>
    /// Set by Initialise, so repeated Activate calls reuse the same black element and skin helper
    /// instead of building new ones.
    /// </summary>
    private bool initialised = false;
    private UiElement blackUiElement;
    private UiStatic fixedImageStatic;
    private SkinHelper skinHelper;
    private DateTime nextPhotoAt = DateTime.Now;
    private bool animationEnabled = false;
    private DateTime animationStartTime = DateTime.Now;
    private int animationDuration = 2000; // milliseconds
    private bool showing = false;
    private bool hiding = false;

    private void Initialise()
    {
      initialised = true;
      // A 32 by 32 bitmap is filled black and the Graphics is disposed before the bitmap is handed
      // on; the element rectangle, not the bitmap size, sets how much of the screen it covers.
      System.Drawing.Bitmap blackBitmap = new Bitmap(32, 32);
      Graphics g = System.Drawing.Graphics.FromImage(blackBitmap);
      g.Clear(Color.Black);
      g.Dispose();
      blackUiElement = new UiElement("screensaver-black", new RectangleF(0, 0, 100, 100), blackBitmap);
      skinHelper = new SkinHelper(@"Screen Saver\fixed.xml");
    }

    #region IScreenPlugin Members

    public string GetName()
    {
      return "Blank";
    }

    public string GetDescription()
    {
      return "FixedImage screensaver";
    }

    public void Activate()
    {
      if (this.initialised == false)
        this.Initialise();

    }

    public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
      return false;
    }

    public List<UiElement> GetRenderList()
    {
      // A new list is built on each call; before the first Activate the field is still null, so
      // the list then holds one null entry.
      List<UiElement> renderList = new List<UiElement>();
      renderList.Add(this.blackUiElement);
      return renderList;
    }

    public bool OnClick(PointF location)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public bool OnDblClick(PointF location)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public bool OnKeyDown(System.Windows.Forms.KeyEventArgs e)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public void OnMouseWheel(System.Windows.Forms.MouseEventArgs e)
    {
    }

    public bool OnMouseMove(PointF location)
    {
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return true;
    }

    public void SetPluginCallback(IPluginCallback callback)
    {
    }

    public void Dispose()
    {
    }
    #endregion
  }
}
