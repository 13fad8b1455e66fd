/*
 * Shows the channels returned by Channel.LoadAll as a detail-view list, one row per channel
 * holding its name and formatted number, and plays a channel as live TV when its row is activated.
 * The rows are rebuilt on every Activate. Drawing, change checks and key input are handed to the
 * UiList, which calls back into ActivateItem. Mouse input is not handled.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Collections;

using NUtility;
using NUtility.Controls;
using NShared;

namespace LandaRia.TV {
  public class TVCenterLiveTV : IScreenPlugin, UiList.IUiListCallback {

    SkinHelper skinHelper;
    UiList uiList;

    public TVCenterLiveTV() {
      skinHelper = new SkinHelper("TV Center\\LiveTV.xml");
      Hashtable subs = new Hashtable();
      uiList = new UiList(this, null, "Item", subs, skinHelper, UiList.ViewMode.detail);
      uiList.Selected = true;
    }

    #region Implementation of IScreenPlugin

    public string GetName() {
      return "TV Center";
    }

    public string GetDescription() {
      return "What's on Live TV";
    }

    public void Activate() {
      // Rebuilds the rows from a fresh channel load on every activation and passes 0 as the
      // starting index.
      List<UiList.ListObject> list = new List<UiList.ListObject>();
      List<Channel> channels = Channel.LoadAll();
      foreach(Channel channel in channels) {
        UiList.ListItem li = new UiList.ListItem();
        // ActivateItem matches on these two keys, so renaming one here means renaming it there
        // too.
        li["@channelName"] = channel.Name;
        li["@channelNumber"] = channel.FormattedNumber;
        list.Add(li);
      }
      uiList.SetListObjects(list, 0);
    }

    public void Deactivate() {
    }
    
    public bool NeedsRendering() {
      return uiList.NeedsRendering();
    }

    public List<UiElement> GetRenderList() {
      List<UiElement> renderList = new List<UiElement>();
      renderList.AddRange(uiList.GetRenderList());
      return renderList;
    }

    public bool OnClick(PointF location) {
      return false;
    }

    public bool OnDblClick(PointF location) {
      return false;
    }

    public bool OnKeyDown(KeyEventArgs e) {
      // Keys the list does not handle return false, so the caller can handle them.
      if(uiList.OnKeyDown(e)) {
        return true;
      }
      return false;
    }

    public void OnMouseWheel(MouseEventArgs e) {
    }

    public bool OnMouseMove(PointF location) {
      return false;      
    }
    
    public void SetPluginCallback(IPluginCallback callback) {
    }
    
    public void Dispose() {
      uiList.Dispose();
    }

    #endregion

    #region Implementation of UiList.IUiListCallback

    /// <summary>
    /// Plays the row's channel, found by its name and number, as live TV.
    /// </summary>
    public void ActivateItem(UiList.ListObject selectedObject) {
      // Channels are loaded again and matched on both name and formatted number. List.Find gives
      // the first match, or null if no channel matches both.
      Channel channel = Channel.LoadAll().Find(c => c.Name == (string)selectedObject["@channelName"] && c.FormattedNumber == (string)selectedObject["@channelNumber"]);
      PluginHelperFactory.GetPluginHelper().PlayLiveTV(channel);
    }

    public void SelectedItem(UiList.ListObject selectedObject) {
    }

    public void ExitLeft() {
    }

    public void ExitRight() {
    }

    public void ExitUp() {
    }

    public void ExitDown() {
    }

    #endregion
  }
}
