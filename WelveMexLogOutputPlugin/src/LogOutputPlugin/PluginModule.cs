/*
 * A Prism module that, during type registration, scans this assembly for types in a Views
 * namespace under this module's namespace. It registers each of those types for navigation under
 * its full type name, the same string that the plugins' EditControlName returns.
 */
using Prism.Ioc;
using Prism.Modularity;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Linq;

namespace WelveMex.LogOutputPlugin
{
    /// <summary>
    /// プラグインモジュールクラス
    /// </summary>
    public class PluginModule : IModule
    {
        /// <summary>
        /// モジュール初期化メソッド
        /// </summary>
        /// <param name="containerProvider">コンテナプロバイダ</param>
        public void OnInitialized(IContainerProvider containerProvider)
        {
        }

        /// <summary>
        /// 型情報登録メソッド
        /// </summary>
        /// <param name="containerRegistry">IoCコンテナ</param>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Example: "WelveMex.LogOutputPlugin.Views" matches because the optional middle group
            // is used zero times, while "WelveMex.LogOutputPlugin.ViewModels" does not match, so
            // view models are not registered.
            var pattern = new Regex($@"{GetType().Namespace}(\..+)*\.Views(\..*)?", RegexOptions.Compiled);
            // Types with no namespace are removed first because Regex.IsMatch throws on a null
            // input.
            var targets = GetType().GetTypeInfo().Assembly.DefinedTypes
                .Where(t => t.Namespace != null)
                .Where(t => pattern.IsMatch(t.Namespace));
            // The full name is the navigation key; two views sharing a full name cannot occur
            // within one assembly.
            foreach (var t in targets)
            { containerRegistry.RegisterForNavigation(t.AsType(), t.FullName); }
        }
    }
}
