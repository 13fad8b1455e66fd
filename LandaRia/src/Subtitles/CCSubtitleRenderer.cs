using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using NUtility;

namespace LandaRia.Subtitles {
  public class CCSubtitleRenderer : SubtitleRenderer {
    ICCSubtitleData ccDataSource;
    UiElement uiElement;
    Color transparentColor;

    /// <summary>
    /// Time of the last caption change; MinValue means nothing is waiting to time out.
    /// </summary>
    DateTime updated = DateTime.MinValue;
    DateTime lastCheck = DateTime.Now;

    public CCSubtitleRenderer(ICCSubtitleData ccDataSource, Color transparentColor) {
      this.ccDataSource = ccDataSource;
      this.transparentColor = transparentColor;
      // The caption source draws straight into this 640x480 ARGB bitmap on each poll.
      uiElement = new UiElement("CC", new RectangleF(0, 0, 100, 100), new Bitmap(640, 480, PixelFormat.Format32bppArgb));
    }

    public override void Dispose() {
      base.Dispose();
      if (uiElement != null) {
        uiElement.Dispose();
      }
      uiElement = null;
    }

    public override String SetStreamPosition(double position) {
      // Polls the caption source at most once every 400 ms, however often playback reports a
      // position.
      if ((DateTime.Now - lastCheck).TotalMilliseconds > 400) {
        lastCheck = DateTime.Now;
        // A true result means the source redrew the shared bitmap, so the element is flagged for
        // redraw and the timeout restarts.
        if (ccDataSource.UpdateCCBitmap(uiElement.image)) {
          uiElement.forceRefresh = true;
          updated = DateTime.Now;
        } else if (updated != DateTime.MinValue && updated.AddMilliseconds(2900) < DateTime.Now) {
          Clear();
          // Overrides the time Clear just set, so an empty screen is not cleared again until a new
          // caption arrives.
          updated = DateTime.MinValue;
        }
      }
      // The returned text changes whenever the bitmap is redrawn or cleared.
      return Convert.ToString(updated);
    }

    public override List<UiElement> GetRenderList() {
      return new List<UiElement>() { uiElement };
    }

    public override void Clear() {
      // Fills the bitmap with the transparent color so only caption pixels draw over video.
      using (Graphics g = Graphics.FromImage(uiElement.image))
        g.Clear(transparentColor);
      uiElement.forceRefresh = true;
      updated = DateTime.Now;
    }
  }
}
