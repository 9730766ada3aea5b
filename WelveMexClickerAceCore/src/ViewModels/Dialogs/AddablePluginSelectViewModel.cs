/*
 * Lists the plugins that can be added and lets the user pick one. It then opens that plugin's own
 * edit dialog in New mode and closes with that dialog's result. OnDialogOpened fills PluginsBase
 * from the plugin manager. It also stores the variable lists and plan path that OnOk later
 * forwards. The UI binds to Plugins, a grouped and filtered view over PluginsBase. IsServiceMode
 * drives the view's filter, and each change of its value refreshes the view, so it can be set
 * after the items are loaded.
 */
using WelveMex.ClickerAce.Core.ViewModels.Dialogs.Structs;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Settings;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Common;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.Services.Dialogs;
using WelveMex.Wpf.Framework.ViewModels.Dialogs;
using Prism.Ioc;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Data;

namespace WelveMex.ClickerAce.Core.ViewModels.Dialogs
{
    public class AddablePluginSelectViewModel : CommonDialogViewModelBase
    {
        public AddablePluginSelectViewModel()
            : base()
        {
            PluginsBase
                = new ObservableCollection<AddablePluginInfo>();

            // The filter reads IsServiceMode.Value each time the view evaluates it, so a new mode
            // only shows after a Refresh. In service mode, plugins that implement
            // IDisableServicePlugin are hidden, and so is any item that is not an
            // AddablePluginInfo; outside service mode every item passes. Items are grouped into
            // sections by CategoryName.
            Plugins
                = (PluginsBase.GetDefaultView() as CollectionView).AndAlso(x =>
                {
                    x.GroupDescriptions.Add(new PropertyGroupDescription(nameof(AddablePluginInfo.CategoryName)));

                    x.Filter = obj
                        => IsServiceMode.Value
                            ? (obj is AddablePluginInfo p)
                                ? !(p.Plugin.Value is IDisableServicePlugin)
                                : false
                            : true;
                });

            SelectionPlugin
                = new ReactivePropertySlim<IPlugin>()
                    .AddTo(ReactiveDisposable);

            IsServiceMode
                = new ReactivePropertySlim<bool>()
                    .AddTo(ReactiveDisposable);

            IsServiceMode
                .Subscribe(ServiceModeChangeEvent)
                .AddTo(ReactiveDisposable);

            SelectionPlugin
                .Subscribe(p =>
                {
                    // OK is enabled for any non-null selection, even though OnOk only goes on for
                    // an IAddablePlugin.
                    EnableOk.Value = p is not null;
                })
                .AddTo(ReactiveDisposable);

            SelectPluginCommand
                = new ReactiveCommand()
                    .WithSubscribe(OnOk)
                    .AddTo(ReactiveDisposable);

        }

        private PluginManager PluginManager
            => PluginManager.Instance;

        private LicenseSetting LicenseSetting
            => SettingManager.Instance.LicenseSetting;

        private ObservableCollection<AddablePluginInfo> PluginsBase { get; }

        public CollectionView Plugins { get; }

        public ReactivePropertySlim<IPlugin> SelectionPlugin { get; }

        public ReactivePropertySlim<bool> IsServiceMode { get; }

        public ReactiveCommand SelectPluginCommand { get; }

        private IVariableParameter[] VariableList { get; set; }

        private IVariableParameter[] ParentVariableList { get; set; }

        private string PlanFilePath { get; set; }

        protected override void OnDialogOpened(IDialogParameters parameters)
        {
            base.OnDialogOpened(parameters);

            if (parameters is not null
                && parameters.ContainsKey("VariableList"))
            {
                VariableList
                    = parameters.GetValue<IVariableParameter[]>("VariableList");
            }

            if (parameters is not null
                && parameters.ContainsKey("ParentVariableList"))
            {
                ParentVariableList
                    = parameters.GetValue<IVariableParameter[]>("ParentVariableList");
            }

            if (parameters is not null
                && parameters.ContainsKey("EnableGroupPlugin"))
            {
                // The plugin list is built only when EnableGroupPlugin is passed; without that key
                // PluginsBase stays empty. Group plugins are kept only when the flag is true,
                // every entry must be an IAddablePlugin, and license-only plugins appear only when
                // licensing is enabled. OrderBy is stable, so plugins that share a category
                // priority keep the manager's order.
                var enableGroupPlugin = parameters.GetValue<bool>("EnableGroupPlugin");

                PluginManager.VisiblePlugins
                    .Select(p => new AddablePluginInfo(p))
                    .Where(p =>
                        (enableGroupPlugin || !(p.Plugin.Value is IGroupPlugin))
                            && p.Plugin.Value is IAddablePlugin
                            && (LicenseSetting.EnableLicense || !p.IsLicenseOnly.Value))
                    .OrderBy(p => p.PluginCategory.Value.Priority)
                    .ToList()
                    .ForEach(p => PluginsBase.Add(p));
            }

            if (parameters is not null
                && parameters.ContainsKey("PlanFilePath"))
            {
                PlanFilePath
                    = parameters.GetValue<string>("PlanFilePath");
            }

            // This is set after the list is filled. A change of value refreshes the view, so the
            // service-mode filter is applied to the items just loaded.
            if (parameters is not null
                && parameters.ContainsKey("IsServiceMode"))
            {
                IsServiceMode.Value
                    = parameters.GetValue<bool>("IsServiceMode");
            }

        }

        protected override void OnOk()
        {
            try
            {
                // A null or non-addable selection returns without closing, so the dialog stays
                // open.
                if (SelectionPlugin.Value is not IAddablePlugin plugin)
                {
                    return;
                }

                // The edit dialog gets a fresh record built from the plugin's RecordType
                // parameterless constructor, plus the context received in OnDialogOpened. A
                // failure to create the record lands in the catch below.
                var result = DialogService.ShowCustomDialog(
                    plugin.EditControlName,
                    new DialogParameters
                    {
                        { "Caption", plugin.Title + " - ClickerAce" },
                        { "Mode", "New" },
                        { "Plugin", plugin },
                        { "Value", Activator.CreateInstance(plugin.RecordType) },
                        { "VariableList", VariableList },
                        { "ParentVariableList", ParentVariableList },
                        { "PlanFilePath", PlanFilePath },
                        { "IsServiceMode", IsServiceMode.Value }
                    },
                    DialogButtons.OKCancel,
                    ButtonResult.OK);

                // On Cancel this dialog stays open so another plugin can be chosen. On OK the edit
                // dialog must return an IPluginRecord under Value. Its whole result is then passed
                // on as this dialog's result, so the caller reads the new record from it.
                if (result.Result.Equals(ButtonResult.OK))
                {
                    if (!result.Parameters.TryGetValue<IPluginRecord>("Value", out var _))
                    {
                        FatalErrorRaised(new InvalidOperationException());
                        return;
                    }

                    RaiseRequestClose(result);
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        /// <summary>
        /// Re-runs the view's filter so a new IsServiceMode value takes effect.
        /// </summary>
        private void ServiceModeChangeEvent(bool serviceMode)
        {
            Plugins.Refresh();
        }

    }
}
