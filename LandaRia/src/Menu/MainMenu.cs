using System.Collections.Generic;
using NUtility;
using NUtility.Base;
using NUtility.Controls;

namespace LandaRia.Menu
{
    /// <summary>
    /// The top-level menu: the screens registered in PluginRegistry, then the custom tasks.
    /// </summary>
    public class MainMenu : NewStyleButtonListPlugin
    {
        private List<IScreenPlugin> entries;

        public MainMenu(List<IScreenPlugin> entries)
        {
            this.entries = entries;
        }

        public override string GetName()
        {
            return "Main Menu";
        }

        protected override SkinHelper GetSkinHelper()
        {
            return new SkinHelper("Menu\\MainMenu.xml");
        }

        protected override string[] GetButtonList()
        {
            // No fixed buttons; every entry comes from PopulateList.
            return new string[0];
        }

        protected override void PopulateList()
        {
            List<UiList.ListObject> items = new List<UiList.ListObject>();
            foreach (IScreenPlugin entry in entries)
            {
                UiList.ListItem item = new UiList.ListItem();
                // Only the name goes through translation; the description is shown as the plugin
                // gives it.
                item["@name"] = skinHelper.GetTranslation(entry.GetName());
                item["@description"] = entry.GetDescription();
                // Stored on the item so ActivateItem can get the plugin back.
                item["@plugin"] = entry;
                items.Add(item);
            }
            uiList.SetListObjects(items, 0);
        }

        public override void ActivateItem(UiList.ListObject selectedObject)
        {
            // The cast holds for items made by PopulateList.
            PluginHelperFactory.GetPluginHelper().ActivateScreen((IScreenPlugin)selectedObject["@plugin"]);
        }
    }
}
