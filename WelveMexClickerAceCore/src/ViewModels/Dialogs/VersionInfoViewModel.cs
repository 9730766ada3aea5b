using WelveMex.ClickerAce.Core.ViewModels.Dialogs.Structs;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Common;
using WelveMex.Common.Collections;
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using Prism.Ioc;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    public class VersionInfoViewModel : CommonDialogViewModelBase
    {
        public VersionInfoViewModel()
        {
            // Title is copied once here, whereas AppTitle keeps tracking ApplicationName.
            Title = AppManager.ApplicationName;

            AppTitle
                = AppManager
                    .ObserveProperty(m => m.ApplicationName)
                    .ToReadOnlyReactivePropertySlim()
                    .AddTo(ReactiveDisposable);

            Version
                = AppManager
                    .ObserveProperty(m => m.Version)
                    .ToReadOnlyReactivePropertySlim()
                    .AddTo(ReactiveDisposable);

            Copyright
                = AppManager
                    .ObserveProperty(m => m.Copyright)
                    .ToReadOnlyReactivePropertySlim()
                    .AddTo(ReactiveDisposable);

            // Each visible plugin is wrapped in an AddablePluginInfo. It is kept when it is an
            // IAddablePlugin and also either licensing is enabled, it is not license-only, or it
            // is marked IsConsideration. Group plugins are not excluded here.
            Plugins
                = PluginManager
                    .VisiblePlugins
                        .ToFilteredReadOnlyObservableCollection(
                            p => new AddablePluginInfo(p),
                            p => p.Plugin.Value is IAddablePlugin && (LicenseSetting.EnableLicense || !p.IsLicenseOnly.Value || p.IsConsideration.Value))
                    .ToReadOnlyReactiveCollection()
                    .AddTo(ReactiveDisposable);

        }

        private AppInfoManager AppManager
            => AppInfoManager.Instance;

        private PluginManager PluginManager
            => PluginManager.Instance;

        private SettingManager SettingManager
            => SettingManager.Instance;

        private LicenseSetting LicenseSetting
            => SettingManager.LicenseSetting;

        public ReadOnlyReactivePropertySlim<string> AppTitle { get; }

        public ReadOnlyReactivePropertySlim<string> Version { get; }

        public ReadOnlyReactivePropertySlim<string> Copyright { get; }

        public ReadOnlyReactiveCollection<AddablePluginInfo> Plugins { get; }

    }
}
