/*
 * Scans this assembly when types are registered, picking each type whose namespace lies under a
 * Views namespace below this module's namespace. Each one is registered with the Prism container
 * as a navigation target keyed "Builtin." plus its type name. Type load failures are logged and
 * then rethrown.
 */
using Prism.Ioc;
using Prism.Modularity;
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using WelveMex.Logging;

namespace WelveMex.ClickerAce.Builtin.Plugin
{
    public class BuiltinPluginModule : Prism.Modularity.IModule
    {
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }
        
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // 型名に .Views を含むビューを登録する
            Regex pattern = new Regex(GetType().Namespace + "\\..+\\.Views(\\..*)?", RegexOptions.Compiled);
            try
            {
                foreach (TypeInfo typeInfo in 
                    GetType().GetTypeInfo().Assembly.DefinedTypes
                        .Where(t => t.Namespace != null)
                        .Where(t => pattern.IsMatch(t.Namespace)))
                {
                    containerRegistry.RegisterForNavigation(typeInfo.AsType(), $"Builtin.{typeInfo.Name}");
                }
            }
            catch (Exception ex)
            {
                // Each loader exception holds the cause for one type, so each is logged before the
                // rethrow.
                if (ex is ReflectionTypeLoadException) {
                    foreach (Exception loaderEx in (ex as ReflectionTypeLoadException).LoaderExceptions)
                    {
                        OsLogger.Warn(loaderEx);
                    }
                }
                throw;
            }
        }
    }
}
