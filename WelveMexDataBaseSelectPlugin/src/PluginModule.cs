/*
 * Registers each type in this assembly whose namespace is the plugin namespace followed by a Views
 * segment as a Prism navigation target. Each is keyed by its full type name, the same key that
 * Plugin.EditControlName returns.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Prism.Ioc;
using Prism.Modularity;

namespace WelveMex.DataBaseSelectPlugin
{
    public class PluginModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The pattern is not anchored, so a deeper namespace such as one ending in
            // .Sub.Views.Dialogs also matches.
            var regex = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            foreach (var type in GetType().Assembly.DefinedTypes.Where(t => t.Namespace != null).Where(t => regex.IsMatch(t.Namespace)))
            {
                containerRegistry.RegisterForNavigation(type.AsType(), type.FullName);
            }
        }
    }
}
