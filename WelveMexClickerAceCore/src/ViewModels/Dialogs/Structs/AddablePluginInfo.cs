/*
 * Wraps one plugin for display, exposing its title, category and small icon as read-only reactive
 * values. It also computes IsConsideration from whether the plugin is for licensed users only and
 * whether the user's license type is Free. Derived values are added to ReactiveDisposer and
 * released by Dispose.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows.Media;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Categories;
using WelveMex.Common;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs.Structs
{
    /// <summary>
    /// プラグイン情報。
    /// </summary>
    public class AddablePluginInfo : IDisposable
    {
        /// <summary>リアクティブの破棄まとめクラス</summary>
        private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();
        private SettingManager SettingManager { get { return OsSingleton<SettingManager>.Instance; } }

        /// <summary>
        /// プラグイン情報を初期化します。
        /// </summary>
        public AddablePluginInfo(IPlugin plugin)
        {
            this.Plugin = new ReactivePropertySlim<IPlugin>(plugin)
                .AddTo(ReactiveDisposer);

            this.PluginTitle = Plugin.Select(p => p.Title)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
            this.PluginCategory = Plugin.Select(p => p.Category)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
            // Read once from the initial plugin, so unlike the reactive values it doesn't follow
            // later changes to Plugin.
            this.CategoryName = Plugin.Value.Category.Name;
            this.PluginSmallIcon = Plugin.Select(p => p.SmallIcon)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);

            // Reads a public IsLicensedUserOnly property by reflection. If the plugin has no such
            // property, or its value isn't a bool, the plugin is treated as license-only (true).
            this.IsLicenseOnly = new ReactivePropertySlim<bool>((Plugin.Value.GetType()?.GetProperty("IsLicensedUserOnly")?.GetValue(Plugin.Value)) as bool? ?? true);
            // Tracks LicenseType on the shared license setting, so IsConsideration updates when
            // the user's license changes.
            this.UserLicenseType = SettingManager.LicenseSetting.ObserveProperty(m => m.LicenseType)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
            // A change in either input recomputes the result, which is true only for a
            // license-only plugin under a Free license. For example, license-only plus Free gives
            // true, and license-only plus any other license type gives false.
            IsConsideration = new[]
                {
                    IsLicenseOnly.ToUnit(),
                    UserLicenseType.ToUnit(),
                }
                .CombineLatest(_ => IsLicenseOnly.Value && UserLicenseType.Value == LicenseSetting.LicenseTypes.Free)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposer);
        }

        public ReactivePropertySlim<IPlugin> Plugin { get; }
        public ReadOnlyReactivePropertySlim<string> PluginTitle { get; }
        public ReadOnlyReactivePropertySlim<PluginCategory> PluginCategory { get; }
        public string CategoryName { get; }
        public ReadOnlyReactivePropertySlim<ImageSource> PluginSmallIcon { get; }
        public ReactivePropertySlim<bool> IsLicenseOnly { get; }
        public ReadOnlyReactivePropertySlim<LicenseSetting.LicenseTypes> UserLicenseType { get; }
        public ReadOnlyReactivePropertySlim<bool> IsConsideration { get; }

        public void Dispose()
        {
            ReactiveDisposer?.Dispose();
        }
    }
}
