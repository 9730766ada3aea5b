using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Prism.Ioc;
using Prism.Modularity;

namespace WelveMex.DataBaseAccessPlugin
{
    public class PluginModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {

        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var pattern = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            foreach (TypeInfo type in GetType().GetTypeInfo().Assembly.DefinedTypes.Where(t => t.Namespace != null).Where(t => pattern.IsMatch(t.Namespace)))
                containerRegistry.RegisterForNavigation(type.AsType(), type.FullName);
        }
    }
}
