/*
 * A Prism module that registers each type in this assembly whose namespace matches a Views pattern
 * for navigation, keyed by the type's full name.
 */
using Prism.Ioc;
using Prism.Modularity;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace CalcConverterPlugin
{
    public class PluginModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // The pattern is unanchored. CalcConverterPlugin.Views and
            // CalcConverterPlugin.X.Views.Y match, but CalcConverterPlugin.ViewModels does not,
            // because .Views must end the name or be followed by a dot.
            var pattern = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            foreach (var t in GetType().GetTypeInfo().Assembly.DefinedTypes
                     .Where(t => t.Namespace != null)
                     .Where(t => pattern.IsMatch(t.Namespace)))
            {
                containerRegistry.RegisterForNavigation(t.AsType(), t.FullName);
            }
        }
    }
}
