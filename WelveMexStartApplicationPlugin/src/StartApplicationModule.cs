using Prism.Ioc;
using Prism.Modularity;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WelveMex.StartApplicationPlugin
{
    //このクラスを手動で削除しないでください。
    public class StartApplicationModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Matches this namespace followed by a Views segment, e.g.
            // "WelveMex.StartApplicationPlugin.Views".
            Regex viewRegiPattern = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);

            foreach (var item in GetType().GetTypeInfo().Assembly.DefinedTypes
                .Where(t => t.Namespace != null)
                .Where(t => viewRegiPattern.IsMatch(t.Namespace)))
            {
                // Registered as "WelveMex." plus the type name, which is how EditControlName
                // "WelveMex.StartApplicationView" resolves to the view.
                containerRegistry.RegisterForNavigation(item.AsType(), "WelveMex." + item.Name);
            }
        }
    }
}
