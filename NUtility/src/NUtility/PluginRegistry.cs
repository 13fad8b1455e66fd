using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace NUtility
{
    /// <summary>
    /// The screens, by their names, and the metadata plugins of the program, with those of the
    /// plugin assemblies in the data directory's plugins folder.
    /// </summary>
    public class PluginRegistry
    {
        private static PluginRegistry instance = new PluginRegistry();
        private Dictionary<string, IScreenPlugin> screenPlugins = new Dictionary<string, IScreenPlugin>();
        private Dictionary<string, IMetadataPlugin> metadataPlugins = new Dictionary<string, IMetadataPlugin>();

        public static PluginRegistry GetInstance()
        {
            return instance;
        }

        public void RegisterPlugin(IScreenPlugin plugin)
        {
            screenPlugins[plugin.GetName()] = plugin;
        }

        public void RegisterPlugin(IMetadataPlugin plugin)
        {
            metadataPlugins[plugin.GetType().Name] = plugin;
        }

        /// <summary>
        /// Null when no screen has that name.
        /// </summary>
        public IScreenPlugin GetScreenPlugin(string name)
        {
            IScreenPlugin plugin;
            return screenPlugins.TryGetValue(name, out plugin) ? plugin : null;
        }

        /// <summary>
        /// The screens in the order they were registered.
        /// </summary>
        public List<IScreenPlugin> GetScreenPlugins()
        {
            return new List<IScreenPlugin>(screenPlugins.Values);
        }

        public Dictionary<string, IMetadataPlugin> GetMetadataPlugins()
        {
            return metadataPlugins;
        }

        /// <summary>
        /// Registers every screen and metadata plugin class, with a constructor that takes
        /// nothing, of the assemblies in plugins\.
        /// </summary>
        public void LoadPlugins()
        {
            string folder = Path.Combine(SettingsHelper.GetInstance().GetDataDirectory(), "plugins");
            if (!Directory.Exists(folder))
                return;
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    foreach (Type type in Assembly.LoadFrom(file).GetExportedTypes())
                    {
                        if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null)
                            continue;
                        if (typeof(IScreenPlugin).IsAssignableFrom(type))
                            RegisterPlugin((IScreenPlugin)Activator.CreateInstance(type));
                        else if (typeof(IMetadataPlugin).IsAssignableFrom(type))
                            RegisterPlugin((IMetadataPlugin)Activator.CreateInstance(type));
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unable to load plugins from " + file + ": " + e.Message);
                }
            }
        }
    }
}
