using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using WelveMex.ClickerAce.Core.Commands;
using WelveMex.ClickerAce.Core.Models.Operations;
using WelveMex.ClickerAce.Core.Views.Operations.Commons;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.Common;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.Services.Dialogs;
using WelveMex.Wpf.Framework.ViewModels;
using Prism.Regions;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Unity;

namespace WelveMex.ClickerAce.Core.ViewModels.Operations
{
    public class OperationFlowViewModel : NavigationalViewModelBase
    {
        public OperationFlowViewModel()
        {
            Plan = new ReactivePropertySlim<OperationPlan>().AddTo(ReactiveDisposable);
            OperationMargin = new ReactivePropertySlim<Thickness>(new Thickness(30)).AddTo(ReactiveDisposable);
            IsEnableEvents = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposable);
        }

        #region Protected method

        protected override void EnterViewModel(NavigationContext navigationContext)
        {
            // Plan and PlanState are read with `as`. If a parameter is missing or has the wrong
            // type, the value is null, and reading PlanState.SelectedFlowItem below throws.
            Plan.Value = navigationContext.Parameters["Plan"] as OperationPlan;
            PlanManager = PlanManagers.GetInstance(Plan.Value, true);
            PlanState = navigationContext.Parameters["PlanState"] as OperationPlanState;
            
            // EnableEvents is optional. When it is absent, the value stays true as set in the
            // constructor.
            if (navigationContext.Parameters.ContainsKey("EnableEvents"))
                IsEnableEvents.Value = navigationContext.Parameters["EnableEvents"].IsTrue();

            FlowOperations = PlanManager.FlowOperations.ToReadOnlyReactiveCollection().AddTo(ReactiveDisposable);
            Operations = PlanManager.Operations.ToReadOnlyReactiveCollection().AddTo(ReactiveDisposable);
            Connections = PlanManager.Connections.ToReadOnlyReactiveCollection().AddTo(ReactiveDisposable);

            SelectedFlowItem = PlanState.SelectedFlowItem
                .ToReactivePropertyAsSynchronized(s => s.Value).AddTo(ReactiveDisposable);
            SelectedFlowItems = PlanState.SelectedFlowItems
                .ToReactivePropertySlimAsSynchronized(s => s.Value).AddTo(ReactiveDisposable);
            TestPlayStart = PlanManager.ObserveProperty(m => m.TestPlayStart)
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
            // The test-play range is drawn to the stop set last.
            TestPlayStop = PlanManager.TestPlayStops.CollectionChangedAsObservable()
                .Select(_ => PlanManager.TestPlayStops.LastOrDefault())
                .ToReadOnlyReactivePropertySlim(PlanManager.TestPlayStops.LastOrDefault()).AddTo(ReactiveDisposable);
            IsPlaying = PlanManager.ObserveProperty(m => m.IsPlaying)
                .ToReadOnlyReactivePropertySlim().AddTo(ReactiveDisposable);
            IsRecoding = RecordManager
                .ObserveProperty(m => m.IsRecording).ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposable);
            // True while the plan plays or records, and false only when both are false.
            IsBussy = new[] {IsPlaying, IsRecoding}.CombineLatestValuesAreAllFalse().Inverse()
                .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposable);
            // Dragging needs the view model to be idle and events switched on, so it is blocked
            // during play or record even when EnableEvents is true.
            IsEnableDrag = new IObservable<bool>[] {IsBussy.Inverse(), IsEnableEvents}
                    .CombineLatestValuesAreAllTrue()
                    .ToReadOnlyReactivePropertySlim()
                .AddTo(ReactiveDisposable);
            // The command cannot execute while busy, so a drop that arrives during play or record
            // is not handled.
            OperateDropCommand = IsBussy.Inverse().ToReactiveCommand<OperationDragData>()
                .WithSubscribe(OperateDropEvent).AddTo(ReactiveDisposable);
            // Editing by double-click follows the same busy rule as dropping.
            OperationListDoubleClickCommand = IsBussy.Inverse().ToReactiveCommand<OperateInfo>()
                .WithSubscribe(OperateEditEvent).AddTo(ReactiveDisposable);
            OperationFlowGotFocusCommand = new ReactiveCommand()
                .WithSubscribe(() => { PlanState.IsFlowActive.Value = true; })
                .AddTo(ReactiveDisposable);

            // The collections, selections and commands are assigned here rather than in the
            // constructor, so raising PropertyChanged with a null name makes the view re-read
            // every binding.
            RaisePropertyChanged(null);
        }
        #endregion

        #region Private property

        private PlanManagers PlanManagers => OsSingleton<PlanManagers>.Instance;
        private PlanManager PlanManager { get; set; }
        private RecordManager RecordManager => OsSingleton<RecordManager>.Instance;
        private OperationPlanState PlanState { get; set; }
        #endregion

        #region Public property

        #region Common

        [Dependency]
        public IApplicationCommands ApplicationCommands { get; set; }

        [Dependency]
        public IOperationCommands OperationCommands { get; set; }

        [Dependency]
        public SettingManager SettingManager => OsSingleton<SettingManager>.Instance;
        #endregion

        #region Setting

        public ReactivePropertySlim<bool> IsEnableEvents { get; }
        #endregion

        #region Display

        public ReactivePropertySlim<Thickness> OperationMargin { get; }
        #endregion

        #region Data

        public ReactivePropertySlim<OperationPlan> Plan { get; }
        public ReadOnlyReactiveCollection<OperateInfo> FlowOperations { get; private set; }
        public ReadOnlyReactiveCollection<OperateInfo> Operations { get; private set; }
        public ReadOnlyReactiveCollection<ConnectionData> Connections { get; private set; }
        #endregion

        #region Selection

        public ReactiveProperty<OperateInfo> SelectedFlowItem { get; private set; }
        public ReactivePropertySlim<ObservableCollection<object>> SelectedFlowItems { get; private set; }
        public ReadOnlyReactivePropertySlim<OperateInfo> TestPlayStart { get; private set; }
        public ReadOnlyReactivePropertySlim<OperateInfo> TestPlayStop { get; private set; }
        #endregion

        #region Process

        public ReadOnlyReactivePropertySlim<bool> IsRecoding { get; private set; }
        public ReadOnlyReactivePropertySlim<bool> IsPlaying { get; private set; }
        public ReadOnlyReactivePropertySlim<bool> IsBussy { get; private set; }
        #endregion

        #region Command

        public ReadOnlyReactivePropertySlim<bool> IsEnableDrag { get; private set; }
        public ReactiveCommand OperationFlowGotFocusCommand { get; private set; }
        public ReactiveCommand<OperateInfo> OperationListDoubleClickCommand { get; private set; }
        public ReactiveCommand<OperationDragData> OperateDropCommand { get; private set; }
        #endregion
        #endregion

        #region Command execute event
        private void OperateEditEvent(OperateInfo editInfo)
        {
            try
            {
                EditOperate(editInfo);
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }

        private void EditOperate(OperateInfo editInfo)
        {
            // This only applies to a group entry whose plugin is not itself a group plugin. An
            // empty group does nothing, a single child is edited in its place, and several
            // children only show the hint.
            if (!(editInfo.Plugin is IGroupPlugin) && editInfo is OperateGroupInfo gi)
            {
                if (gi.Children.Count == 0)
                    return;

                if (gi.Children.Count == 1)
                    editInfo = gi.Children.First();
                else
                {
                    // The hint shows on every such double-click until the user ticks the checkbox.
                    if (!SettingManager.HintMessage.IsMultiOperationGroupDoubleClickComment)
                    {
                        bool checkValue = false;
                        // Resource strings hold a literal backslash-n sequence, which is turned
                        // into a real line break here.
                        DialogService.ShowCheckableMessageDialog(ref checkValue,
                            GetStrResource("OperationFlow-DoubleClickMessage").Replace("\\n", Environment.NewLine),
                            GetStrResource("DoNotShowMessageNextTime"),
                            GetStrResource("OperationFlow-DoubleClickTitle"), DialogButtons.OK, ButtonResult.None);
                        // The tick state is stored and saved whichever way it is set, so leaving
                        // it clear keeps the hint on.
                        SettingManager.HintMessage.IsMultiOperationGroupDoubleClickComment = checkValue;
                        SettingManager.Save();
                    }
                    return;
                }
            }

            if (editInfo.Plugin is IEditablePlugin editPlugin)
            {
                // A DefaultPluginRecord has no editor dialog, so it is skipped.
                if (editInfo.RecordData is DefaultPluginRecord)
                    return;

                // The record's failure target is copied from the operation before the dialog
                // opens, so the editor starts from the current value.
                if (editInfo.RecordData is IFailurePluginRecord record)
                    record.FailureTo = editInfo.Failure;

                // The parent variable list comes from the owner's parent when there is an owner,
                // and otherwise from the operation's own parent.
                var result = DialogService.ShowCustomDialog(editPlugin.EditControlName,
                    new DialogParameters
                    {
                        {"Caption", $"{editPlugin.Title} - ClickerAce"},
                        {"Value", editInfo.RecordData},
                        {"VariableList", PlanManager.GetVariableCandidate()},
                        {"ParentVariableList", PlanManager.GetVariableCandidate((editInfo?.Owner ?? editInfo)?.Parent)},
                        {"PlanFilePath", PlanManager.Plan.Value.PlanFilePath},
                        {"IsServiceMode", PlanManager.Plan.Value.IsServicePlan}
                    },
                    DialogButtons.OKCancel, ButtonResult.OK);
                if (result.Result == ButtonResult.OK)
                {
                    // An OK result that has no Value record is treated as a fatal error, and the
                    // operation is left unchanged.
                    if (!result.Parameters.TryGetValue<IPluginRecord>("Value", out var pluginRecord))
                    {
                        FatalErrorRaised(new InvalidOperationException());
                        return;
                    }
                    PlanManager.SetOperateRecord(editInfo, pluginRecord);
                }
            }
        }

        private void OperateDropEvent(OperationDragData dragData)
        {
            try
            {
                // A group section stands for its owning group. Distinct collapses several sections
                // of the same group into one entry.
                var dragList = dragData.DragDatas?
                    .Select(o => o is OperateGroupSectionInfo ? o.Owner : o)
                    .Distinct().ToList();

                // Drag self error
                for (var op = dragData.Target; op != Plan.Value.Route; op = op.Parent)
                {
                    // This walks from the drop target up to the route. If any dragged item is the
                    // target or one of its ancestors, the drop is ignored, because an item cannot
                    // move into itself or its own subtree.
                    if (dragList.Any(d => d == op))
                        return;
                }
                // Remove child sub
                dragList.ToList().ForEach(o =>
                {
                    // The loop runs over a copy of the list, because items are removed while it
                    // runs. An item is dropped when another dragged item is one of its ancestors,
                    // since moving the ancestor already carries it along.
                    for (var op = o; op != Plan.Value.Route; op = op.Parent)
                    {
                        if (dragList.Where(d => d != o).Any(d => d == op))
                        {
                            // Removing the item only shortens the live list. The loop keeps going
                            // over the copy, so the next item is still checked against the items
                            // that remain.
                            dragList.Remove(o);
                            return;
                        }
                    }
                });
                // If every item was filtered out, no move is made.
                if (!dragList.Any())
                    return;
                PlanManager.MoveItem(dragData.HitType, dragData.Target, dragList.ToArray());
            }
            catch (Exception ex)
            {
                ErrorHandler(ex);
            }
        }
        #endregion
    }
}
