/*
 * Shows teletext pages from a DVB data source as a screen plugin and lets the keyboard choose
 * pages. A TeletextSubtitleRenderer built in the constructor does the work: NeedsRendering moves
 * it to the current time and GetRenderList passes its elements on. OnKeyDown turns digit and arrow
 * keys into page and subpage changes. Page numbers are stored hex-coded, so each hex digit holds
 * one decimal digit. Escape asks the host, through the callback set by SetPluginCallback, to close
 * the plugin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using LandaRia.Subtitles;
using NUtility;

namespace LandaRia.Players
{
  public class TeletextPlugin : IScreenPlugin
  {
    private TeletextSubtitleRenderer teletextRender = null;
    private string hash = "";
    /// <summary>
    /// Time of the last digit key. A digit that arrives more than five seconds after it starts a
    /// new page entry.
    /// </summary>
    private DateTime lastNumberKeyTime = DateTime.MinValue;
    /// <summary>
    /// Digits typed so far toward a three-digit page number, read as decimal.
    /// </summary>
    private int keyedValue = 0;
    private IPluginCallback callback = null;
 
 
    public TeletextPlugin(IDVBTeletextData dataSource, Int32 pid)
    {
      teletextRender = new TeletextSubtitleRenderer(dataSource, Color.Black, pid, 100, false);
    }

    #region IScreenPlugin Members

    public string GetName()
    {
      return "Teletext";
    }

    public string GetDescription()
    {
      return "Teletext";
    }

    public void Activate()
    {
    }

    public void Deactivate()
    {
    }

    public bool NeedsRendering()
    {
      // Moves the renderer to the current clock in ticks, and the returned string is kept in hash
      // as the last seen state.
      string newHash = teletextRender.SetStreamPosition(DateTime.Now.Ticks);
      if (newHash != hash)
      {
        hash = newHash;
        return true;
      }
      return true;
      
    }

    public List<UiElement> GetRenderList()
    {
      List<UiElement> ret = new List<UiElement>();
      ret.AddRange(this.teletextRender.GetRenderList());
      return ret;
    }

    public bool OnClick(PointF location)
    {
      return false;
    }

    public bool OnDblClick(PointF location)
    {
      return false;
    }

    public bool OnKeyDown(KeyEventArgs e)
    {
      bool handled = true;
      switch (e.KeyCode)
      {
        case (Keys.D0):
        case (Keys.D1):
        case (Keys.D2):
        case (Keys.D3):
        case (Keys.D4):
        case (Keys.D5):
        case (Keys.D6):
        case (Keys.D7):
        case (Keys.D8):
        case (Keys.D9):
          {
            if (lastNumberKeyTime.AddSeconds(5)<DateTime.Now)
            {
              keyedValue = 0;
            }
            // Keys.D0 has key value 48, so this gives the digit 0 to 9.
            int digit = e.KeyValue - 48;
            keyedValue *= 10;
            keyedValue += digit;
            lastNumberKeyTime = DateTime.Now;
            if (keyedValue>999)
            {
              keyedValue = e.KeyValue - 48;
            }
            if (keyedValue >= 100)
            {
              // Once three digits are in, the decimal digits are reread as hex. Typing 1, 5, 0
              // gives 150, which is sent as 0x150 (336), and the entry then starts over.
              int number = Int32.Parse(keyedValue.ToString(), NumberStyles.HexNumber);
              this.teletextRender.SetPageNumber(number);
              keyedValue = 0;
            }
          }
          break;
        case Keys.Escape:
          // Escape does nothing until a callback has been set.
          if (callback != null) callback.PluginCallback(this, "Close", null);          
          break;
        case Keys.Up:
          {
            int num = this.teletextRender.GetPageNumber();
            // Turns the hex-coded page back into its decimal digits, so 0x150 (336) becomes 150,
            // which can be stepped by one and encoded again.
            int decimalPage = Int32.Parse(Convert.ToString(num, 16));
            // The page only rises while below 899. At 899 the same page is set again.
            if (decimalPage < 899)
            {
              decimalPage++;
              num = Int32.Parse(decimalPage.ToString(), NumberStyles.HexNumber);
            }
            this.teletextRender.SetPageNumber(num);
          }
          break;
        case Keys.Down:
          {
            int num = this.teletextRender.GetPageNumber();
            int decimalPage = Int32.Parse(Convert.ToString(num, 16));
            // Down stops at 100 in the same way.
            if (decimalPage>100)
            {
              decimalPage--;
              num = Int32.Parse(decimalPage.ToString(), NumberStyles.HexNumber);
            }
            this.teletextRender.SetPageNumber(num);
          }
          break;
        case Keys.Left:
          {
            Int32 num = this.teletextRender.GetSubPageNumber();
            // The Left and Right keys keep the subpage within 0 to 8.
            if (num > 0)
            {
              num--;
            }
            this.teletextRender.SetSubPageNumber(num);
          }
          break;
        case Keys.Right:
          {
            Int32 num = this.teletextRender.GetSubPageNumber();
            if (num < 8)
            {
              num++;
            }
            this.teletextRender.SetSubPageNumber(num);
          }
          break;
        default:
          handled = false;
          break;
      }
      return handled;
    }
    public void OnMouseWheel(MouseEventArgs e)
    {
    }

    public bool OnMouseMove(PointF location)
    {
      return false;
    }

    public void SetPluginCallback(IPluginCallback callback)
    {
      this.callback = callback;
    }

    #endregion

    #region IDisposable Members

    public void Dispose()
    {
    }

    #endregion
  }
}
