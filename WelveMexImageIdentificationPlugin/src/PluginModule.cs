/*
 * Registers for Prism navigation every type in this assembly whose namespace matches a pattern of
 * the plugin namespace followed by a Views segment, such as Views and Views.Converters. Each is
 * keyed by its full type name, the same form that Plugin.EditControlName uses.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Prism.Ioc;
using Prism.Modularity;

namespace WelveMex.ImageIdentificationPlugin
{
    public class PluginModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {

        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // このアセンブリから表示するViewを登録する。
            var pattern = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            foreach (var t in GetType().GetTypeInfo().Assembly.DefinedTypes
                                       .Where(t => t.Namespace != null && pattern.IsMatch(t.Namespace)))
                containerRegistry.RegisterForNavigation(t.AsType(), t.FullName);
        }
    }
}
