/*
 * Shows a timed info popup that lists name and value pairs through the skin file Popups\Info.xml.
 * The constructor numbers the given keys in list order as @itemNName and @itemNValue entries and
 * hands them to the background UI as its arguments. NeedsRendering closes the popup through the
 * plugin helper once 20 seconds have passed since construction, and any key press closes it too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using NUtility;
using NUtility.Base;

namespace LandaRia.Players
{
  class VideoInfoPopup : SimplePopup
  {
    bool forceRendering = true;
    DateTime autoHideTime = DateTime.Now.AddMilliseconds(20000);

    public VideoInfoPopup(List<String> keys, Hashtable args)
      : base(new SkinHelper("Popups\\Info.xml"), "Info", new Hashtable(), null)
    {

      Hashtable argHash = new Hashtable();
      int count = 1;
      foreach (String key in keys)
      {
        argHash["@item" + count + "Name"] = key;
        argHash["@item" + count + "Value"] = args[key];
        count++;
      }

      // Every slot from 1 to 15 gets both entries, so three keys fill slots 1 to 3 and slots 4 to
      // 15 are blank.
      for (int i = 1; i <= 15; i++)
      {
        String key = "@item" + i + "Name";
        if (!argHash.ContainsKey(key))
        {
          argHash[key] = "";
          argHash["@item" + i + "Value"] = "";
        }
      }
      this.backgroundUiStatic.Args = argHash;
    }

    public override bool OnKeyDown(KeyEventArgs e)
    {
      // Any key closes the popup, then the base handling still runs.
      PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
      return base.OnKeyDown(e);
    }

    public override bool NeedsRendering()
    {
      if (this.autoHideTime<DateTime.Now)
      {
        PluginHelperFactory.GetPluginHelper().ActivatePopup(null);
        return false;
      }
      if (backgroundUiStatic.NeedsRendering()) return true;
      if (forceRendering)
      {
        forceRendering = false;
        return true;
      }
      
      
      return true;
    }
  }
}
