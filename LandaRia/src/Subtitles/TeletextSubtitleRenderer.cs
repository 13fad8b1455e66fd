using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using NUtility;

namespace LandaRia.Subtitles {
  /// <summary>
  /// Draws one teletext page from the data source: a header with the page number, then its 24
  /// rows of 40 characters. Pages are numbered in hex (0x100 is page 100).
  /// </summary>
  public class TeletextSubtitleRenderer : SubtitleRenderer {
    IDVBTeletextData dataSource;
    Color background;
    int pid;
    int opacity;
    bool subtitleMode;
    int pageNumber = 0x100;
    int subPageNumber = 0;
    string drawnHash = null;
    UiElement uiElement;

    /// <summary>
    /// opacity is the background's, in percent; in subtitle mode no background is drawn.
    /// </summary>
    public TeletextSubtitleRenderer(IDVBTeletextData dataSource, Color background, int pid, int opacity, bool subtitleMode) {
      this.dataSource = dataSource;
      this.background = background;
      this.pid = pid;
      this.opacity = opacity;
      this.subtitleMode = subtitleMode;
      uiElement = new UiElement("Teletext", new RectangleF(0, 0, 100, 100), new Bitmap(640, 480, PixelFormat.Format32bppArgb));
    }

    public void SetPageNumber(int pageNumber) {
      this.pageNumber = pageNumber;
      subPageNumber = 0;
    }

    public int GetPageNumber() {
      return pageNumber;
    }

    public void SetSubPageNumber(int subPageNumber) {
      this.subPageNumber = subPageNumber;
    }

    public int GetSubPageNumber() {
      return subPageNumber;
    }

    /// <summary>
    /// Draws the page again when it or its number changed; returns a text that changes with it.
    /// </summary>
    public override String SetStreamPosition(double position) {
      byte[] rows = dataSource == null ? null : dataSource.GetTeletextPage(pid, pageNumber, subPageNumber);
      string hash = pageNumber.ToString("X") + "/" + subPageNumber + "/" + (rows == null ? "" : Convert.ToBase64String(rows));
      if (hash != drawnHash) {
        Draw(rows);
        drawnHash = hash;
      }
      return hash;
    }

    void Draw(byte[] rows) {
      using (Graphics g = Graphics.FromImage(uiElement.image))
      using (Font font = new Font(FontFamily.GenericMonospace, 16, GraphicsUnit.Pixel)) {
        g.Clear(subtitleMode ? Color.Transparent : Color.FromArgb(opacity * 255 / 100, background));
        g.DrawString("P" + pageNumber.ToString("X") + "/" + subPageNumber, font, Brushes.White, 8, 0);
        for (int row = 0; rows != null && row < 24 && (row + 1) * 40 <= rows.Length; row++) {
          char[] text = new char[40];
          for (int column = 0; column < 40; column++) {
            byte c = (byte)(rows[row * 40 + column] & 0x7F);
            text[column] = c < 0x20 ? ' ' : (char)c;
          }
          g.DrawString(new string(text), font, Brushes.White, 8, 20 + row * 19);
        }
      }
      uiElement.forceRefresh = true;
    }

    public override List<UiElement> GetRenderList() {
      return new List<UiElement>() { uiElement };
    }

    public override void Dispose() {
      base.Dispose();
      uiElement.Dispose();
    }
  }
}
