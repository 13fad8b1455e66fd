namespace NUtility
{
    public static class PluginHelperFactory
    {
        private static IPluginHelper pluginHelper;

        public static void SetPluginHelper(IPluginHelper helper)
        {
            pluginHelper = helper;
        }

        public static IPluginHelper GetPluginHelper()
        {
            // Null until SetPluginHelper is called.
            return pluginHelper;
        }
    }
}
