using System.Linq;
using System.Text.RegularExpressions;
using Prism.Ioc;
using Prism.Modularity;

namespace WelveMex.DataBaseDefinitionPlugin
{
    public class PluginModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Each view under a Views namespace is registered under its full type name, the same string that EditControlName returns.
            var regex = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            foreach (var type in GetType().Assembly.DefinedTypes.Where(t => t.Namespace != null).Where(t => regex.IsMatch(t.Namespace)))
            {
                containerRegistry.RegisterForNavigation(type.AsType(), type.FullName);
            }
        }
    }
}
