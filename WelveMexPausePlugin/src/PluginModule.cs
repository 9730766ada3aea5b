/*
 * Registers for Prism navigation each type in this assembly whose namespace is the module's
 * namespace followed by a Views segment, keyed by the type's full name. RegisterTypes does all the
 * work, and OnInitialized does nothing.
 */
using Prism.Ioc;
using Prism.Modularity;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace WelveMex.PausePlugin
{
    public class PluginModule : IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {

        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Matches the module namespace plus .Views, as well as deeper forms such as plus
            // .Sub.Views.Parts. Using FullName as the key lets Plugin.EditControlName, which is
            // typeof(Views.EditView).FullName, name a registered view.
            var pattern = new Regex(GetType().Namespace + @"(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            // Types with no namespace are filtered out before IsMatch, which throws on null input.
            foreach (var type in GetType().GetTypeInfo().Assembly.DefinedTypes
                .Where(t => t.Namespace != null)
                .Where(t => pattern.IsMatch(t.Namespace)))
            {
                containerRegistry.RegisterForNavigation(type.AsType(), type.FullName);
            }
        }
    }
}
