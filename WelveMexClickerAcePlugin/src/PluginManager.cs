using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using WelveMex.ClickerAce.Plugin.Interfaces;

namespace WelveMex.ClickerAce.Plugin
{
    /// <summary>
    /// Finds the plug-ins in the assemblies beside the program (the built-in assembly among them) and keeps one instance of each.
    /// </summary>
    public sealed class PluginManager
    {
        private static readonly Lazy<PluginManager> instance = new Lazy<PluginManager>(() => new PluginManager());

        private readonly List<IPlugin> plugins = new List<IPlugin>();
        private readonly List<Exception> pluginLoadExceptions = new List<Exception>();
        private readonly ObservableCollection<IPlugin> visiblePlugins = new ObservableCollection<IPlugin>();

        private PluginManager()
        {
            VisiblePlugins = new ReadOnlyObservableCollection<IPlugin>(visiblePlugins);
            LoadPlugins(AppDomain.CurrentDomain.BaseDirectory);
        }

        public static PluginManager Instance => instance.Value;

        public IEnumerable<IPlugin> Plugins => plugins;

        /// <summary>
        /// The plug-ins a user can add or edit.
        /// </summary>
        public ReadOnlyObservableCollection<IPlugin> VisiblePlugins { get; }

        /// <summary>
        /// Plug-in assemblies or classes that failed to load.
        /// </summary>
        public IEnumerable<Exception> PluginLoadExceptionList => pluginLoadExceptions;

        /// <summary>
        /// Null for a name no loaded plug-in has.
        /// </summary>
        public IPlugin GetPlugin(string uniqueName) => plugins.FirstOrDefault(p => p.UniqueName == uniqueName);

        public T GetPluginInstance<T>() => plugins.OfType<T>().FirstOrDefault();

        private void LoadPlugins(string directory)
        {
            var sdkName = typeof(IPlugin).Assembly.GetName().Name;
            foreach (var path in Directory.GetFiles(directory, "*.dll").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                AssemblyName name;
                try
                {
                    name = AssemblyName.GetAssemblyName(path);
                }
                catch (BadImageFormatException)
                {
                    // A native library, not a plug-in.
                    continue;
                }

                try
                {
                    var assembly = Assembly.Load(name);
                    if (!assembly.GetReferencedAssemblies().Any(r => r.Name == sdkName)) continue;
                    foreach (var type in assembly.GetTypes().Where(IsPluginClass))
                    {
                        try
                        {
                            AddPlugin((IPlugin)Activator.CreateInstance(type));
                        }
                        catch (Exception e)
                        {
                            pluginLoadExceptions.Add(e);
                        }
                    }
                }
                catch (Exception e)
                {
                    pluginLoadExceptions.Add(e);
                }
            }
        }

        private static bool IsPluginClass(Type type)
            => type.IsClass && !type.IsAbstract && typeof(IPlugin).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null;

        private void AddPlugin(IPlugin plugin)
        {
            if (GetPlugin(plugin.UniqueName) != null) return;
            plugins.Add(plugin);
            if (plugin is IAddablePlugin || plugin is IEditablePlugin) visiblePlugins.Add(plugin);
        }
    }
}
