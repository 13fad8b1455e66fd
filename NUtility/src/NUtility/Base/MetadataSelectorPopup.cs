using System.Collections.Generic;
using LandaRia.TV;
using NUtility.Controls;

namespace NUtility.Base
{
    /// <summary>
    /// Lists metadata search results by their text; choosing one calls back "SelectListItem"
    /// with the result itself.
    /// </summary>
    public class MetadataSelectorPopup : SimpleListPopup, UiList.IUiListCallback
    {
        private List<object> results;

        public MetadataSelectorPopup(List<object> results)
            : base(results.ConvertAll(r => r.ToString()))
        {
            this.results = results;
        }

        void UiList.IUiListCallback.ActivateItem(UiList.ListObject selectedObject)
        {
            if (callback != null)
                callback.PluginCallback(this, "SelectListItem", results[uiList.GetListObjects().IndexOf(selectedObject)]);
        }
    }
}
