/*
 * Drives a single operation-plan tab in a WPF Prism region. The constructor builds reactive state
 * flags and commands whose can-execute rules combine busy, selection and plan flags. It registers
 * every command in shared application, operation and option command groups, and FinalizeViewModel
 * unregisters them and closes the plan. On the first EnterViewModel the view model binds its plan
 * to a per-plan PlanManager and PlanHistories. It then subscribes to those, to the global
 * RecordManager and to the shared OperationPlanState, so its flags follow playback, recording,
 * selection and undo state. Command handlers mostly open a dialog, then ask PlanManager to insert,
 * move, remove, edit or play operations, and some wrap their steps in a PlanHistories transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Xaml.Behaviors;
using WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch;
using WelveMex.ClickerAce.Builtin.Plugin.StartupState;
using WelveMex.ClickerAce.Core.Commands;
using WelveMex.ClickerAce.Core.Models.Operations;
using WelveMex.ClickerAce.Core.PubSubEvents;
using WelveMex.ClickerAce.Core.Reactive;
using WelveMex.ClickerAce.Core.Views.Dialogs.Window;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Library.Services;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Commands;
using WelveMex.ClickerAce.Plugin.Interfaces;
using WelveMex.ClickerAce.Plugin.Operations;
using WelveMex.Common;
using WelveMex.Common.CommandHistories;
using WelveMex.Logging;
using WelveMex.Wpf.Framework.Extensions;
using WelveMex.Wpf.Framework.Services.Dialogs;
using WelveMex.Wpf.Framework.Services.Settings;
using WelveMex.Wpf.Framework.ViewModels;
using Prism;
using Prism.Common;
using Prism.Events;
using Prism.Regions;
using Prism.Services.Dialogs;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using Unity;

namespace WelveMex.ClickerAce.Core.ViewModels.Operations
{
	/// <summary>
	/// Implements IActiveAware so the hosting region can flag which plan tab is current; the flag
	/// feeds Activity, and RaiseIsActiveChanged uses it to publish this plan's manager as the
	/// active plan.
	/// </summary>
	public class OperationPlanViewModel : NavigationalViewModelBase, IActiveAware
	{
		/// <summary>
		/// Clipboard format key used twice: CopyDataObject stores its serialized form under it, and
		/// PasteCommand is enabled only while the app-wide clipboard format list passes the Exists
		/// check against it.
		/// </summary>
		private const string CopyFormatName = "ClickerAce.CopyOperationData";

		/// <summary>
		/// The command groups passed here are used only for registration during construction;
		/// unregistration later goes through the [Dependency] properties of the same interfaces,
		/// which Unity sets after the constructor has run.
		/// </summary>
		public OperationPlanViewModel(
			IRegionManager regionManager,
			IApplicationCommands applicationCommands,
			IOperationCommands operationCommands,
			IClickerAceCommands clickerAceCommands)
		{
			// Any failure while building the properties and commands is logged and rethrown, so
			// the container still sees the construction failure.
			try
			{
				// A scoped region manager, so the flow view navigated into "RegionOPVFlowView"
				// belongs to this tab rather than to the shell's shared regions.
				InnerRegionManager = regionManager.CreateRegionManager();

				// Mirrors IsActive and pushes its current value first, so subscribers get a value
				// at once.
				Activity = this
					.ObserveProperty(t => t.IsActive, isPushCurrentValueAtFirst: true)
					.ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposable);
				// Stays empty until EnterViewModel assigns the navigated plan;
				// RunSpeedChangeCommand stays disabled until then because it tests Plan.IsEmpty().
				Plan = new ReactiveProperty<OperationPlan>()
					.AddTo(ReactiveDisposable);

				// Takes CancelEventArgs so that ExitEvent can set Cancel when ClosePlan refuses,
				// which stops the close request that raised it.
				ExitCommand = new ActivityReactiveCommand<CancelEventArgs>(this)
					.AddTo(ReactiveDisposable);
				ExitCommand.Subscribe(this.ExitEvent).AddTo(ReactiveDisposable);

				operationCommands.ClosePlan.RegisterCommand(ExitCommand);

				// Follows the shared repeat-mode flag on the operation commands;
				// RepeatSetTestPlayEndEvent is what flips it.
				IsRepeatSetTestPlayEnd = operationCommands.ObserveProperty(c => c.IsRepeatSetTestPlayEnd,
						isPushCurrentValueAtFirst: true)
					.ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposable);

				IsPlaying = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				IsRecoding = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				// IsBussy is true while playing or recording: with IsPlaying true and IsRecoding
				// false, all-false yields false and Inverse makes it true. Most editing commands
				// below require IsBussy.Inverse().
				IsBussy = new[] { IsPlaying, IsRecoding }.CombineLatestValuesAreAllFalse().Inverse().ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposable);
				HasOperation = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				IsServicePlan = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				// Filled from PlanState.SelectedItems in EnterViewModel; every selection-based
				// can-execute rule re-reads .Value inside its Select, so null and empty lists both
				// count as nothing selected.
				SelectedItems = new ReactiveProperty<List<OperateInfo>>().AddTo(ReactiveDisposable);
				// DistinctUntilChanged keeps a re-assignment of the same item from re-running the
				// subscribers below, including the repeat test-end marking.
				SelectedFlowItem = new ReactiveProperty<OperateInfo>(mode: ReactivePropertyMode.DistinctUntilChanged)
					.AddTo(ReactiveDisposable);
				
				// Keeps OperationListSelectedItem on the flow item when it is a group and null
				// otherwise; EnterViewModel derives the list view contents from that property.
				SelectedFlowItem.Subscribe(s => OperationListSelectedItem.Value = s as OperateGroupInfo)
					.AddTo(ReactiveDisposable);

				// While repeat mode is on, each newly selected flow item is marked as a test-play
				// end through SetOnlyTestPlayEndEvent, which passes true to SetTestPlayEnd.
				SelectedFlowItem
					.Where(_ => IsRepeatSetTestPlayEnd.Value)
					.Subscribe(_ => this.SetOnlyTestPlayEndEvent())
					.AddTo(ReactiveDisposable);

				SelectedListItems = new ReactivePropertySlim<ObservableCollection<object>>().AddTo(ReactiveDisposable);

				HasTestPlayStart = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				HasTestPlayStops = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);

				CanUndo = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				CanRedo = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);

				IsListSelected = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);

				IsAutoPlay = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				ExitOnAutoPlay = new ReactivePropertySlim<bool>(false).AddTo(ReactiveDisposable);
				// Defaults to true so auto play asks for confirmation unless the navigation
				// parameters turn the message off.
				ShowAutoPlayMessage = new ReactivePropertySlim<bool>(true).AddTo(ReactiveDisposable);

				OperationListSelectedItem = new ReactivePropertySlim<OperateGroupInfo>().AddTo(ReactiveDisposable);

				ContentTitle = new ReactivePropertySlim<string>().AddTo(ReactiveDisposable);
				OperationListItems = new ReactivePropertySlim<ReadOnlyObservableCollection<OperateInfo>>()
					.AddTo(ReactiveDisposable);
				HasChanged = new ReactivePropertySlim<bool>().AddTo(ReactiveDisposable);

				// Panel widths start from the saved splitter sizes as star proportions; for
				// example saved sizes (2, 1.5) give the left panel 2/3.5 of the shared width.
				LeftPanelLength = new ReactivePropertySlim<GridLength>(
						   new GridLength(this.SettingManager.ClickerAceSetting.SplitterSizes.Item1, GridUnitType.Star))
					.AddTo(ReactiveDisposable);
				RightPanelLength = new ReactivePropertySlim<GridLength>(
						   new GridLength(this.SettingManager.ClickerAceSetting.SplitterSizes.Item2, GridUnitType.Star))
					.AddTo(ReactiveDisposable);

				// Throttling by one second means a splitter drag writes settings once, after
				// movement stops; only the numeric star values reach SplitterChangeEvent.
				LeftPanelLength.CombineLatest(RightPanelLength)
					.Throttle(TimeSpan.FromSeconds(1))
					.Select(v => (v.Item1.Value, v.Item2.Value))
					.Subscribe(this.SplitterChangeEvent)
					.AddTo(ReactiveDisposable);

				// Asynchronous so the loaded handler can return the auto-play task.
				OnLoadedCommand = new AsyncReactiveCommand()
					.WithSubscribe(this.OnLoadedEvent)
					.AddTo(ReactiveDisposable);

				// File commands (new, open, save, save as, close) are enabled only while neither
				// playing nor recording.
				PlanNewCommand = IsBussy.Inverse().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PlanNewCommand.Subscribe(this.PlanNewEvent).AddTo(ReactiveDisposable);

				PlanOpenCommand = IsBussy.Inverse().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PlanOpenCommand.Subscribe(this.PlanOpenEvent).AddTo(ReactiveDisposable);

				PlanSaveCommand = IsBussy.Inverse().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PlanSaveCommand.Subscribe(this.PlanSaveEvent).AddTo(ReactiveDisposable);

				PlanSaveAsCommand = IsBussy.Inverse().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PlanSaveAsCommand.Subscribe(this.PlanSaveAsEvent).AddTo(ReactiveDisposable);

				PlanCloseCommand = IsBussy.Inverse().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PlanCloseCommand.Subscribe(this.PlanCloseEvent).AddTo(ReactiveDisposable);

				// Stays enabled during playback on purpose: CallPlayEvent uses the same command to
				// cancel a running play. It needs no recording in progress and at least one
				// operation besides the route.
				PlayCommand = new[]
					{
						IsRecoding.Inverse(),
						HasOperation,
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PlayCommand.Subscribe(this.CallPlayEvent).AddTo(ReactiveDisposable);

				// Enabled while recording so the same command stops it; disabled during playback
				// and for service plans.
				RecordCommand = new[]
					{
						IsPlaying.Inverse(),
						IsServicePlan.Inverse(),
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				RecordCommand.Subscribe(this.RecordEvent).AddTo(ReactiveDisposable);

				AddToCurrentOperateCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				AddToCurrentOperateCommand.Subscribe(this.AddToCurrentOperateEvent).AddTo(ReactiveDisposable);

				// The third condition disables adding above when any selected item is a
				// StartupStatePlugin; a null selection makes `!= false` true and then Inverse
				// false, so it also disables.
				AddToTopOperateCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true),
						SelectedItems.Select(_ => SelectedItems.Value?.Any(item => item.Plugin is StartupStatePlugin) != false).Inverse()
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				AddToTopOperateCommand.Subscribe(this.AddToTopOperateEvent)
					.AddTo(ReactiveDisposable);

				AddToBottomOperateCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				AddToBottomOperateCommand.Subscribe(this.AddToBottomOperateEvent)
					.AddTo(ReactiveDisposable);

				// Adding at the end needs no selection, only that nothing is playing or recording.
				AddToEndOperateCommand = new[]
					{
						IsBussy.Inverse(),
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				AddToEndOperateCommand.Subscribe(this.AddToEndOperateEvent)
					.AddTo(ReactiveDisposable);

				// Mirrors the checks in EditOperate on the first selected item: a group whose
				// plugin is not IGroupPlugin is disabled with 0 children, judged by its only child
				// with 1, and enabled with more; everything else needs an IEditablePlugin.
				EditOperateCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems
							.Select(_ =>
							{
								if (SelectedItems.Value?.Any() != true) return false;
								var info = SelectedItems.Value.First();
								if (info == null) return false;
								if (info.Plugin is IGroupPlugin == false)
								{
									if (info is OperateGroupInfo groupInfo)
									{
										switch (groupInfo.Children.Count)
										{
											case 0: 
												return false;
											case 1:
												info = groupInfo.Children.First();
												break;
											default: 
												// Multi-child groups enable the command so
												// EditOperate can show its hint message, even though
												// nothing is edited in that case.
												return true;
										}
									}
								}
								return info.Plugin is IEditablePlugin;
							})
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				EditOperateCommand.Subscribe(this.EditOperateEvent)
					.AddTo(ReactiveDisposable);

				// Group edit, delete, add loop and disable share one rule: not busy, a non-empty
				// selection, and no selected StartupStatePlugin item.
				GroupEditOperateCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true),
						SelectedItems.Select(_ => SelectedItems.Value?.Any(o => o.Plugin is StartupStatePlugin)!=true)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				GroupEditOperateCommand.Subscribe(this.GroupEditOperateEvent)
					.AddTo(ReactiveDisposable);

				DeleteOperateCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true),
						SelectedItems.Select(_ => SelectedItems.Value?.Any(o => o.Plugin is StartupStatePlugin)!=true)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				DeleteOperateCommand.Subscribe(this.RemoveOperateEvent)
					.AddTo(ReactiveDisposable);

				AddLoopCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true),
						SelectedItems.Select(_ => SelectedItems.Value?.Any(o => o.Plugin is StartupStatePlugin)!=true)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				AddLoopCommand.Subscribe(this.AddLoopEvent)
					.AddTo(ReactiveDisposable);

				// Asynchronous command so the test play runs as the returned task.
				TestPlayCommand = new[]
					{
						IsBussy.Inverse(),
						IsPlaying.Inverse()
					}.CombineLatestValuesAreAllTrue().ToAsyncActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				TestPlayCommand.Subscribe(this.TestPlayEvent)
					.AddTo(ReactiveDisposable);

				// Marking a test start or end needs a flow item to mark.
				SetTestPlayStartCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedFlowItem.Select(s => s != null)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				SetTestPlayStartCommand.Subscribe(this.SetTestPlayStartEvent)
					.AddTo(ReactiveDisposable);

				SetTestPlayEndCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedFlowItem.Select(s => s != null)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				SetTestPlayEndCommand.Subscribe(this.SetTestPlayEndEvent).AddTo(ReactiveDisposable);

				// Toggles repeat test-end mode; it is enabled only when the plan holds operations
				// besides the route.
				RepeatSetTestPlayEndCommand = new[]
					{
						IsBussy.Inverse(),
						HasOperation
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				RepeatSetTestPlayEndCommand.Subscribe(this.RepeatSetTestPlayEndEvent).AddTo(ReactiveDisposable);

				// Clearing the end markers is enabled only while at least one stop exists.
				ClearAllTestPlayEndCommand = new[]
					{
						IsBussy.Inverse(),
						HasTestPlayStops
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				ClearAllTestPlayEndCommand.Subscribe(this.ClearAllTestPlayEndEvent).AddTo(ReactiveDisposable);

				// The inner pair is true when a start or any stop is set: all-false gives false
				// only then, and Inverse flips it.
				ClearAllTestPositionCommand = new[]
					{
						IsBussy.Inverse(),
						new[] {HasTestPlayStart, HasTestPlayStops,}.CombineLatestValuesAreAllFalse().Inverse()
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				ClearAllTestPositionCommand.Subscribe(this.ClearAllTestPositionEvent).AddTo(ReactiveDisposable);

				// Undo and Redo follow CanUndo and CanRedo, which EnterViewModel mirrors from
				// PlanHistories.
				UndoCommand = new[]
					{
						IsBussy.Inverse(),
						CanUndo
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				UndoCommand.Subscribe(this.UndoEvent).AddTo(ReactiveDisposable);

				RedoCommand = new[]
					{
						IsBussy.Inverse(),
						CanRedo
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				RedoCommand.Subscribe(this.RedoEvent).AddTo(ReactiveDisposable);

				// A plain ReactiveCommand that carries the double-clicked OperateInfo and is gated
				// only by the busy flag.
				OperationListDoubleClickCommand = IsBussy.Inverse().ToReactiveCommand<OperateInfo>()
					.AddTo(ReactiveDisposable);
				OperationListDoubleClickCommand.Subscribe(this.OperateEditEvent).AddTo(ReactiveDisposable);

				// Enabled once a plan has been assigned and nothing is playing or recording.
				RunSpeedChangeCommand = new[]
					{
						IsBussy.Inverse(),
						Plan.IsEmpty().Inverse()
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this, checkCanExecute: false)
					.AddTo(ReactiveDisposable);
				RunSpeedChangeCommand.Subscribe(this.RunSpeedChangeEvent).AddTo(ReactiveDisposable);

				// Copy and Cut need a flow item and IsListSelected, which turns false when the
				// list has focus but no selection.
				CopyCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedFlowItem.Select(s => s != null),
						IsListSelected
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				CopyCommand.Subscribe(this.CopyEvent).AddTo(ReactiveDisposable);

				CutCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedFlowItem.Select(s => s != null),
						IsListSelected
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				CutCommand.Subscribe(this.CutEvent).AddTo(ReactiveDisposable);

				// The clipboard format list is app-wide and pushed first with its current value,
				// so PasteCommand's state is right from the start.
				ActiveClipboardDataFormats =
					AppInfoManager.ObserveProperty(m => m.ClipboardFormats, isPushCurrentValueAtFirst: true)
						.ToReadOnlyReactivePropertySlim()
						.AddTo(ReactiveDisposable);

				// Paste depends only on the busy flag and the clipboard format, not on any
				// selection.
				PasteCommand = new[]
					{
						IsBussy.Inverse(),
						ActiveClipboardDataFormats.Select(formats => CopyFormatName.Exists(formats))
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PasteCommand.Subscribe(this.PasteEvent).AddTo(ReactiveDisposable);

				// Service install, image and text output, and panel reset carry no condition
				// beyond the ActivityReactiveCommand itself.
				InstallServiceCommand = new ActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				InstallServiceCommand.Subscribe(this.ServiceRegistrationEvent)
					.AddTo(ReactiveDisposable);

				OutputImageCommand = new ActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				OutputImageCommand.Subscribe(this.OutputImageEvent)
					.AddTo(ReactiveDisposable);

				OutputTextCommand = new ActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				OutputTextCommand.Subscribe(this.OutputTextEvent)
					.AddTo(ReactiveDisposable);

				PanelRatioResetCommand = new ActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				PanelRatioResetCommand.Subscribe(this.PanelRatioResetEvent)
					.AddTo(ReactiveDisposable);

				ShowChooseOperateCommand = new ActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				ShowChooseOperateCommand.Subscribe(ShowChooseOperateEvent)
					.AddTo(ReactiveDisposable);

				// Focusing the operation list marks it active in the shared PlanState;
				// IsListSelected and PasteEvent read that flag.
				OperationListGotFocusCommand = new ReactiveCommand()
					.WithSubscribe(() => PlanState.IsListActive.Value = true)
					.AddTo(ReactiveDisposable);

				OperateDisabledCommand = new[]
					{
						IsBussy.Inverse(),
						SelectedItems.Select(_ => SelectedItems.Value?.Any() == true),
						SelectedItems.Select(_ => SelectedItems.Value?.Any(o => o.Plugin is StartupStatePlugin)!=true)
					}.CombineLatestValuesAreAllTrue().ToActivityReactiveCommand(this)
					.AddTo(ReactiveDisposable);
				OperateDisabledCommand.Subscribe(OperateDisabledEvent)
					.AddTo(ReactiveDisposable);

				// アプリケーションコマンド登録
				applicationCommands.New.RegisterCommand(PlanNewCommand);
				// Registering into the shared composite commands lets the application's menu and
				// shortcuts reach this tab's commands; each registration here has a matching
				// unregistration in FinalizeViewModel.
				applicationCommands.Open.RegisterCommand(PlanOpenCommand);
				applicationCommands.Save.RegisterCommand(PlanSaveCommand);
				applicationCommands.SaveAs.RegisterCommand(PlanSaveAsCommand);
				applicationCommands.Close.RegisterCommand(PlanCloseCommand);

				applicationCommands.Undo.RegisterCommand(UndoCommand);
				applicationCommands.Redo.RegisterCommand(RedoCommand);

				applicationCommands.Copy.RegisterCommand(CopyCommand);
				applicationCommands.Cut.RegisterCommand(CutCommand);
				applicationCommands.Paste.RegisterCommand(PasteCommand);

				// EditOperateCommand is registered twice, under Properties here and under
				// EditOperate below, and both registrations are removed on finalize.
				applicationCommands.Properties.RegisterCommand(EditOperateCommand);

				applicationCommands.OutputImage.RegisterCommand(OutputImageCommand);
				applicationCommands.OutputText.RegisterCommand(OutputTextCommand);

				applicationCommands.PanelRatioReset.RegisterCommand(PanelRatioResetCommand);

				// 操作コマンド登録
				operationCommands.Play.RegisterCommand(PlayCommand);
				operationCommands.Record.RegisterCommand(RecordCommand);

				operationCommands.AddLoop.RegisterCommand(AddLoopCommand);
				operationCommands.DeleteOperate.RegisterCommand(DeleteOperateCommand);

				operationCommands.GroupEditOperate.RegisterCommand(GroupEditOperateCommand);
				operationCommands.EditOperate.RegisterCommand(EditOperateCommand);

				operationCommands.AddToEndOperate.RegisterCommand(AddToEndOperateCommand);
				operationCommands.AddToBottomOperate.RegisterCommand(AddToBottomOperateCommand);
				operationCommands.AddToTopOperate.RegisterCommand(AddToTopOperateCommand);
				operationCommands.AddToCurrentOperate.RegisterCommand(AddToCurrentOperateCommand);

				operationCommands.TestPlay.RegisterCommand(TestPlayCommand);
				operationCommands.SetTestPlayStart.RegisterCommand(SetTestPlayStartCommand);
				operationCommands.SetTestPlayEnd.RegisterCommand(SetTestPlayEndCommand);
				operationCommands.RepeatSetTestPlayEnd.RegisterCommand(RepeatSetTestPlayEndCommand);
				operationCommands.ClearAllTestPlayEnd.RegisterCommand(ClearAllTestPlayEndCommand);
				operationCommands.ClearAllTestPosition.RegisterCommand(ClearAllTestPositionCommand);

				operationCommands.RunSpeedChange.RegisterCommand(RunSpeedChangeCommand);

				operationCommands.InstallService.RegisterCommand(InstallServiceCommand);

				operationCommands.Disabled.RegisterCommand(OperateDisabledCommand);

				// オプションコマンド登録
				clickerAceCommands.ShowChooseOperationDialog.RegisterCommand(ShowChooseOperateCommand);
			}
			catch (Exception ex)
			{
				// Logged and rethrown so construction still fails visibly.
				OsLogger.Error(ex);
				throw;
			}
		}

		#region Navigation

		/// <summary>
		/// Setup runs only on the first entry. Later navigations with the same plan reuse this
		/// instance through IsReuseViewModel and skip straight to clearing IsNewOpend.
		/// </summary>
		protected override void EnterViewModel(NavigationContext navigationContext)
		{
			if (IsNewOpend)
			{
				// The "Plan" parameter is required; PlanHistories and PlanManager are looked up
				// per plan from shared registries and must be set before any subscription below
				// uses them.
				Plan.Value = navigationContext.Parameters["Plan"] as OperationPlan;
				PlanHistories = PlanHistories.GetInstance(Plan.Value);
				PlanManager = PlanManagers.GetInstance(Plan.Value, true);

				// The auto-play keys are optional; missing keys keep the defaults false, false and
				// true.
				if (navigationContext.Parameters.ContainsKey("AutoPlay"))
				{
					IsAutoPlay.Value = (bool)navigationContext.Parameters["AutoPlay"];
				}
				if (navigationContext.Parameters.ContainsKey("ExitOnAutoPlay"))
				{
					ExitOnAutoPlay.Value = (bool)navigationContext.Parameters["ExitOnAutoPlay"];
				}
				if (navigationContext.Parameters.ContainsKey("ShowAutoPlayMessage"))
				{
					ShowAutoPlayMessage.Value = (bool)navigationContext.Parameters["ShowAutoPlayMessage"];
				}

				// Seeds the local selection from PlanState before subscribing, so commands see the
				// shared state at once.
				SelectedFlowItem.Value = PlanState.SelectedFlowItem.Value;
				SelectedListItems.Value = PlanState.SelectedListItems.Value;
				// The plan's Route itself is not counted, so a plan holding only its route has no
				// operation and Play stays disabled.
				HasOperation.Value = PlanManager.Operations.Any(o => o != PlanManager.Plan.Value.Route);
				ContentTitle.Value = Plan.Value.Title;
				HasTestPlayStart.Value = PlanManager.TestPlayStart != null;
				HasTestPlayStops.Value = PlanManager.TestPlayStops.Any();
				CanUndo.Value = PlanHistories.CanUndo;
				CanRedo.Value = PlanHistories.CanRedo;

				Plan.Value.ObserveProperty(m => m.IsServicePlan, isPushCurrentValueAtFirst: true)
					.Subscribe(b => IsServicePlan.Value = b)
					.AddTo(ReactiveDisposable);

				// Title and change flag are combined so the tab shows an asterisk while unsaved:
				// title "Plan1" with HasChanged true gives "Plan1*". It is recomputed when either
				// side changes.
				Plan.Value.ObserveProperty(p => p.Title, isPushCurrentValueAtFirst: true)
					.CombineLatest(HasChanged, (t, c) => t + (HasChanged.Value ? "*" : string.Empty))
					.Subscribe(s => ContentTitle.Value = s)
					.AddTo(ReactiveDisposable);

				// The list view shows the selected group's children only when the group has a
				// first child; an empty or missing group gives a null list.
				OperationListSelectedItem
					.Select(g => g?.FirstChild == null ? null : g?.Children)
					.Subscribe(c => OperationListItems.Value = c)
					.AddTo(ReactiveDisposable);

				// Selection flows one way, from PlanState into these local properties; assigning
				// the local properties does not write back.
				PlanState.SelectedFlowItem
					.Subscribe(v => SelectedFlowItem.Value = v)
					.AddTo(ReactiveDisposable);
				PlanState.SelectedListItems
					.Subscribe(v => SelectedListItems.Value = v)
					.AddTo(ReactiveDisposable);
				PlanState.SelectedItems
					.Subscribe(items => SelectedItems.Value = items)
					.AddTo(ReactiveDisposable);

				// RecordManager is global, so recording started from any tab makes this tab busy
				// as well.
				RecordManager.ObserveProperty(m => m.IsRecording, isPushCurrentValueAtFirst: true)
					.Subscribe(b => IsRecoding.Value = b)
					.AddTo(ReactiveDisposable);

				PlanManager.HasChanged
					.Subscribe(b => HasChanged.Value = b)
					.AddTo(ReactiveDisposable);

				PlanManager.ObserveProperty(m => m.IsPlaying, isPushCurrentValueAtFirst: true)
					.Subscribe(b => IsPlaying.Value = b)
					.AddTo(ReactiveDisposable);

				// HasOperation is recomputed on every change to the operation collection with the
				// same route-excluding rule.
				PlanManager.Operations.CollectionChangedAsObservable()
					.Subscribe(_ => HasOperation.Value = PlanManager.Operations.Any(o => o != PlanManager.Plan.Value.Route))
					.AddTo(ReactiveDisposable);

				// True when the list is not active, or when it is active and has selected items;
				// list active with nothing selected gives false and disables Copy and Cut. It
				// watches the collection instance held at this moment.
				SelectedListItems.Value.CollectionChangedAsObservable()
					.CombineLatest(PlanState.IsListActive,
						(a1, a2) => !PlanState.IsListActive.Value || SelectedListItems.Value.Any())
					.Subscribe(b => IsListSelected.Value = b)
					.AddTo(ReactiveDisposable);

				// HasTestPlayStart and HasTestPlayStops follow the manager so the clear commands
				// enable and disable on their own.
				PlanManager.ObserveProperty(p => p.TestPlayStart, isPushCurrentValueAtFirst: true)
					.Subscribe(s => HasTestPlayStart.Value = s != null)
					.AddTo(ReactiveDisposable);

				PlanManager.TestPlayStops.CollectionChangedAsObservable()
					.Subscribe(_ => HasTestPlayStops.Value = PlanManager.TestPlayStops.Any())
					.AddTo(ReactiveDisposable);

				PlanHistories.ObserveProperty(p => p.CanUndo, isPushCurrentValueAtFirst: true)
					.Subscribe(b => CanUndo.Value = b)
					.AddTo(ReactiveDisposable);

				PlanHistories.ObserveProperty(p => p.CanRedo, isPushCurrentValueAtFirst: true)
					.Subscribe(b => CanRedo.Value = b)
					.AddTo(ReactiveDisposable);

				// Loads the flow view into this tab's scoped region and hands it the same
				// PlanState, so both views share selection and focus.
				InnerRegionManager.RequestNavigate("RegionOPVFlowView", "OperationFlowView",
					new NavigationParameters
					{
						{ "Plan", Plan.Value },
						{ "PlanState", PlanState },
					});

				// Raised here because PlanManager only now exists, so an already-active tab can
				// publish it as the active plan; the null property name refreshes every binding.
				RaiseIsActiveChanged();
				this.RaisePropertyChanged(null);
			}
			IsNewOpend = false;
		}

		/// <summary>
		/// Prism reuses this view model only when the navigation carries the same plan instance
		/// (reference equality); any other plan gets a new tab.
		/// </summary>
		protected override bool IsReuseViewModel(NavigationContext navigationContext)
		{
			var plan = navigationContext.Parameters["Plan"] as OperationPlan;
			return Plan.Value == plan;
		}

		/// <summary>
		/// Closes the plan in its manager first, then removes every command registration added in
		/// the constructor.
		/// </summary>
		protected override void FinalizeViewModel()
		{
			base.FinalizeViewModel();

			this.PlanManager.ClosePlan();

			ApplicationCommands.New.UnregisterCommand(PlanNewCommand);
			ApplicationCommands.Open.UnregisterCommand(PlanOpenCommand);
			ApplicationCommands.Save.UnregisterCommand(PlanSaveCommand);
			ApplicationCommands.SaveAs.UnregisterCommand(PlanSaveAsCommand);
			ApplicationCommands.Close.UnregisterCommand(PlanCloseCommand);

			ApplicationCommands.Undo.UnregisterCommand(UndoCommand);
			ApplicationCommands.Redo.UnregisterCommand(RedoCommand);

			ApplicationCommands.Copy.UnregisterCommand(CopyCommand);
			ApplicationCommands.Cut.UnregisterCommand(CutCommand);
			ApplicationCommands.Paste.UnregisterCommand(PasteCommand);

			ApplicationCommands.Properties.UnregisterCommand(EditOperateCommand);

			ApplicationCommands.OutputImage.UnregisterCommand(OutputImageCommand);
			ApplicationCommands.OutputText.UnregisterCommand(OutputTextCommand);

			ApplicationCommands.PanelRatioReset.UnregisterCommand(PanelRatioResetCommand);

			// ExitCommand was registered with operationCommands.ClosePlan in the constructor and
			// is removed here.
			OperationCommands.ClosePlan.UnregisterCommand(ExitCommand);
			OperationCommands.Play.UnregisterCommand(PlayCommand);
			OperationCommands.Record.UnregisterCommand(RecordCommand);

			OperationCommands.AddLoop.UnregisterCommand(AddLoopCommand);
			OperationCommands.DeleteOperate.UnregisterCommand(DeleteOperateCommand);

			OperationCommands.GroupEditOperate.UnregisterCommand(GroupEditOperateCommand);
			OperationCommands.EditOperate.UnregisterCommand(EditOperateCommand);

			OperationCommands.AddToEndOperate.UnregisterCommand(AddToEndOperateCommand);
			OperationCommands.AddToBottomOperate.UnregisterCommand(AddToBottomOperateCommand);
			OperationCommands.AddToTopOperate.UnregisterCommand(AddToTopOperateCommand);
			OperationCommands.AddToCurrentOperate.UnregisterCommand(AddToCurrentOperateCommand);

			OperationCommands.TestPlay.UnregisterCommand(TestPlayCommand);
			OperationCommands.SetTestPlayStart.UnregisterCommand(SetTestPlayStartCommand);
			OperationCommands.SetTestPlayEnd.UnregisterCommand(SetTestPlayEndCommand);
			OperationCommands.RepeatSetTestPlayEnd.UnregisterCommand(RepeatSetTestPlayEndCommand);
			OperationCommands.ClearAllTestPlayEnd.UnregisterCommand(ClearAllTestPlayEndCommand);
			OperationCommands.ClearAllTestPosition.UnregisterCommand(ClearAllTestPositionCommand);

			OperationCommands.RunSpeedChange.UnregisterCommand(RunSpeedChangeCommand);

			OperationCommands.InstallService.UnregisterCommand(InstallServiceCommand);

			OperationCommands.Disabled.UnregisterCommand(OperateDisabledCommand);

			ClickerAceCommands.ShowChooseOperationDialog.UnregisterCommand(ShowChooseOperateCommand);
		}

		#endregion

		#region Dependency

		/// <summary>
		/// Property injection happens after construction, so these are not yet set inside the
		/// constructor, which uses its parameters instead.
		/// </summary>
		[Dependency]
		public IApplicationCommands ApplicationCommands { get; set; }

		[Dependency]
		public IOperationCommands OperationCommands { get; set; }

		[Dependency]
		public IClickerAceCommands ClickerAceCommands { get; set; }

		/// <summary>
		/// Selection and focus state shared with the flow view through the navigation parameters.
		/// </summary>
		[Dependency]
		public OperationPlanState PlanState { get; set; }

		#endregion

		#region Properties

		/// <summary>
		/// Scoped manager created in the constructor for this tab's inner flow region.
		/// </summary>
		public IRegionManager InnerRegionManager { get; set; }

		/// <summary>
		/// Global services are read from OsSingleton on each access; PlanManager and PlanHistories
		/// are per plan and set in EnterViewModel.
		/// </summary>
		private AppInfoManager AppInfoManager => OsSingleton<AppInfoManager>.Instance;
		private PlanManagers PlanManagers => OsSingleton<PlanManagers>.Instance;
		private PlanManager PlanManager { get; set; }
		private RecordManager RecordManager => OsSingleton<RecordManager>.Instance;
		private SettingManager SettingManager => OsSingleton<SettingManager>.Instance;
		private ServiceRegistrationManager ServiceRegistrationManager => OsSingleton<ServiceRegistrationManager>.Instance;

		private PlanHistories PlanHistories { get; set; }

		public ReadOnlyReactivePropertySlim<bool> Activity { get; }
		public ReactiveProperty<OperationPlan> Plan { get; }

		/// <summary>
		/// True until the first EnterViewModel call completes.
		/// </summary>
		private bool IsNewOpend { get; set; } = true;
		private ReactivePropertySlim<bool> IsServicePlan { get; }

		public ActivityReactiveCommand<CancelEventArgs> ExitCommand { get; }

		public ReactivePropertySlim<OperateGroupInfo> OperationListSelectedItem { get; }
		/// <summary>
		/// Every handler that acts on a selection reads this list through GetSelectedItems.
		/// </summary>
		public ReactiveProperty<List<OperateInfo>> SelectedItems { get; } // ツリービュー
		public ReactivePropertySlim<ObservableCollection<object>> SelectedListItems { get; } // リストビュー
		public ReactivePropertySlim<bool> IsListSelected { get; }

		public ReactiveCommand OperationListGotFocusCommand { get; }
		public ReactivePropertySlim<ReadOnlyObservableCollection<OperateInfo>> OperationListItems { get; }

		/// <summary>
		/// Selected item of the flow view, written from PlanState and cleared by
		/// RepeatSetTestPlayEndEvent.
		/// </summary>
		public ReactiveProperty<OperateInfo> SelectedFlowItem { get; }

		public ReactivePropertySlim<bool> HasChanged { get; }

		public ReactivePropertySlim<bool> IsAutoPlay { get; }
		public ReactivePropertySlim<bool> ExitOnAutoPlay { get; }
		public ReactivePropertySlim<bool> ShowAutoPlayMessage { get; }

		public ReactivePropertySlim<string> ContentTitle { get; }

		public ReactivePropertySlim<bool> IsRecoding { get; }

		public ReadOnlyReactivePropertySlim<bool> IsBussy { get; }
		public ReactivePropertySlim<bool> HasOperation { get; }

		public ReactivePropertySlim<bool> CanUndo { get; }
		public ReactivePropertySlim<bool> CanRedo { get; }

		public ReadOnlyReactivePropertySlim<bool> IsRepeatSetTestPlayEnd { get; }
		public ReactivePropertySlim<bool> HasTestPlayStart { get; }
		public ReactivePropertySlim<bool> HasTestPlayStops { get; }

		public ReactivePropertySlim<bool> IsPlaying { get; }

		/// <summary>
		/// Clipboard format list shared across the application, watched only to enable
		/// PasteCommand.
		/// </summary>
		private ReadOnlyReactivePropertySlim<string[]> ActiveClipboardDataFormats { get; set; }

		#endregion

		#region Commands

		public AsyncReactiveCommand OnLoadedCommand { get; }

		public ActivityReactiveCommand PlanNewCommand { get; }
		public ActivityReactiveCommand PlanOpenCommand { get; }
		public ActivityReactiveCommand PlanSaveCommand { get; }
		public ActivityReactiveCommand PlanSaveAsCommand { get; }
		public ActivityReactiveCommand PlanCloseCommand { get; }

		public ActivityReactiveCommand PlayCommand { get; }
		public ActivityReactiveCommand RecordCommand { get; }

		public ActivityReactiveCommand AddToCurrentOperateCommand { get; }
		public ActivityReactiveCommand AddToTopOperateCommand { get; }
		public ActivityReactiveCommand AddToBottomOperateCommand { get; }
		public ActivityReactiveCommand AddToEndOperateCommand { get; }
		public ActivityReactiveCommand EditOperateCommand { get; }
		public ActivityReactiveCommand GroupEditOperateCommand { get; }
		public ActivityReactiveCommand DeleteOperateCommand { get; }
		public ActivityReactiveCommand AddLoopCommand { get; }

		public AsyncActivityReactiveCommand TestPlayCommand { get; }
		public ActivityReactiveCommand SetTestPlayStartCommand { get; }
		public ActivityReactiveCommand SetTestPlayEndCommand { get; }
		public ActivityReactiveCommand RepeatSetTestPlayEndCommand { get; }
		public ActivityReactiveCommand ClearAllTestPlayEndCommand { get; }
		public ActivityReactiveCommand ClearAllTestPositionCommand { get; }

		public ActivityReactiveCommand UndoCommand { get; }
		public ActivityReactiveCommand RedoCommand { get; }

		public ReactiveCommand<OperateInfo> OperationListDoubleClickCommand { get; }

		public ActivityReactiveCommand RunSpeedChangeCommand { get; }

		public ActivityReactiveCommand ShowChooseOperateCommand { get; }

		public ActivityReactiveCommand CopyCommand { get; }
		public ActivityReactiveCommand CutCommand { get; }
		public ActivityReactiveCommand PasteCommand { get; }

		public ActivityReactiveCommand InstallServiceCommand { get; }

		public ActivityReactiveCommand OutputImageCommand { get; }
		public ActivityReactiveCommand OutputTextCommand { get; }

		public ActivityReactiveCommand PanelRatioResetCommand { get; }

		public ReactivePropertySlim<GridLength> LeftPanelLength { get; }
		public ReactivePropertySlim<GridLength> RightPanelLength { get; }

		public ActivityReactiveCommand OperateDisabledCommand { get; }

		#endregion

		#region EventHandler

		/// <summary>
		/// ロード処理
		/// </summary>
		/// <returns></returns>
		private Task OnLoadedEvent()
		{
			// Starts as an already completed task so the command has something to await when auto
			// play is off or declined.
			Task task = Task.FromResult(0);
			try
			{
				if (IsAutoPlay.Value)
				{
					// The prompt is skipped when ShowAutoPlayMessage is false; otherwise .Result
					// blocks until the dialog answers and only OK starts playback.
					if (!ShowAutoPlayMessage.Value
					    || this.DialogService.ShowMessageDialog($"操作プランファイル[{Plan.Value.PlanFilePath}]を再生します。", "自動再生",
						    DialogButtons.OKCancel, ButtonResult.None).Result == ButtonResult.OK)
					{
						// Called directly here rather than through Task.Run as CallPlayEvent does,
						// so the loaded command awaits the play task.
						task = this.PlayEvent();

						if (ExitOnAutoPlay.Value) // 自動再生時応答なしで終了
						{
							// Once playback ends the continuation moves to the UI dispatcher to
							// show the end message; the application exits for any answer other
							// than Cancel, or at once when messages are off.
							task.ContinueWith(t =>
							{
								Application.Current.Dispatcher.Invoke(() =>
								{
									// 自動再生終了通知
									if (!ShowAutoPlayMessage.Value
									    || this.DialogService.ShowMessageDialog("自動再生が終了しました。ClickerAceを終了します。", "自動再生",
										    DialogButtons.OKCancel, ButtonResult.None).Result != ButtonResult.Cancel)
									{
										ApplicationCommands.Exit.Execute(null);
									}
								});
							});
						}
					}
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
			return task;
		}

		/// <summary>
		/// 新規作成イベント
		/// </summary>
		private void PlanNewEvent()
		{
			try
			{
				// A new plan is a new instance, so IsReuseViewModel fails and the region gets a
				// fresh tab.
				this.RegionManager.RequestNavigate("PlanRegion", "OperationPlanView",
					new NavigationParameters() { { "Plan", PlanManagers.NewPlan().Plan.Value } });
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// 開くイベント
		/// </summary>
		private void PlanOpenEvent()
		{
			try
			{
				// The filter shows only files ending in the plan extension from PlanManagers.
				string filter = "ClickerAce操作プランファイル|*" + PlanManagers.OperationPlanFileExtension;
				var dialogSettings = new OpenFileDialogSettings
				{
					Title = GetStrResource("Dialog_SelectPlanTitle"),
					Filter = filter,
				};
				if (this.CommonDialogService.ShowDialog(dialogSettings))
				{
					if (OsUtils.IsNotEmpty(dialogSettings.FileName))
					{
						// A file that is already open reuses its loaded plan, so navigation
						// activates the existing tab instead of loading a second copy; paths are
						// compared with plain string Equals.
						var planInfo = PlanManagers.Plans
							.FirstOrDefault(p => dialogSettings.FileName.Equals(p.Plan.Value.PlanFilePath))?.Plan.Value;
						if (planInfo == null)
						{
							planInfo = PlanManagers.Load(dialogSettings.FileName).Plan.Value;
						}

						this.RegionManager.RequestNavigate("PlanRegion", "OperationPlanView",
							new NavigationParameters()
							{
								{ "Plan", planInfo },
							});
					}
				}
			}
			catch (FileFormatException)
			{
				// A malformed plan file gets a format message instead of the generic error
				// handler.
				this.DialogService.ShowMessageDialog("ファイル形式が正しくありません。", "エラー");
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// 上書き保存イベント
		/// </summary>
		private void PlanSaveEvent()
		{
			// A plan that has never been saved has no path, so saving falls through to save-as.
			if (OsUtils.IsEmpty(this.PlanManager.Plan.Value.PlanFilePath))
			{
				// 名前を付けて保存イベント
				this.PlanSaveAsEvent();
				return;
			}

			try
			{
				this.PlanManager.Save();
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// 名前をつけて保存イベント
		/// </summary>
		private void PlanSaveAsEvent()
		{
			try
			{
				// ダイアログ表示
				var settings = new SaveFileDialogSettings()
				{
					Title = "名前を付けて保存",
					Filter = "ClickerAce操作プランファイル|*" + PlanManagers.OperationPlanFileExtension,
					FileName = Plan.Value?.PlanFilePath,
					InitialDirectory = Path.GetDirectoryName(Plan.Value?.PlanFilePath),
				};
				if (this.CommonDialogService.ShowDialog(settings))
				{
					this.PlanManager.SaveAs(settings.FileName);
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// 閉じるイベント
		/// </summary>
		private void PlanCloseEvent()
			=> ClosePlan();

		/// <summary>
		/// 終了イベント
		/// </summary>
		private void ExitEvent(CancelEventArgs e)
			=> e.Cancel = !ClosePlan(true);

		/// <summary>
		/// 再生中止イベント
		/// </summary>
		private void CallPlayEvent()
		{
			// The Play command doubles as stop: during playback it cancels the manager's token
			// source, otherwise it starts PlayEvent on the thread pool so the UI stays responsive.
			if (IsPlaying.Value)
			{
				this.PlanManager.PlayCancellationTokenSource?.Cancel();
			}
			else
			{
				Task.Run(PlayEvent);
			}
		}

		/// <summary>
		/// 再生イベント
		/// </summary>
		private async Task PlayEvent()
		{
			try
			{
				await this.PlanManager.PlayPlan(this.DialogService, this.EventAggregator);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// Before recording starts on a plan that already has operations, a hint dialog is shown
		/// unless it was turned off; the checkbox result is saved, and recording is toggled either
		/// way.
		/// </summary>
		private void RecordEvent()
		{
			try
			{
				// 記録中じゃなければ＆再生操作がある場合
				if (!this.RecordManager.IsRecording 
				    && !this.SettingManager.HintMessage.IsDoNotShowRecordComment && this.HasOperation.Value)
				{
					var isDoNotShow = false;
					this.DialogService.ShowCheckableMessageDialog(
						ref isDoNotShow, 
						this.GetStrResource("Ribbon-Record-RecordConfirmMessage").Replace("\\n", Environment.NewLine),
						this.GetStrResource("DoNotShowMessageNextTime"),
						this.GetStrResource("Ribbon-Record-RecordConfirmTitle"));
					
					this.SettingManager.HintMessage.IsDoNotShowRecordComment = isDoNotShow;
					this.SettingManager.Save();
				}
				this.RecordManager.ToggleRecord();
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void AddToCurrentOperateEvent()
		{
			// Uses the owner of the first selected item when it has one, otherwise the item
			// itself; it must be a group or nothing happens.
			var editInfo = GetSelectedItems().FirstOrDefault()?.Owner ?? GetSelectedItems().FirstOrDefault();
			if ((editInfo == null) || (SelectedFlowItem.Value == null))
			{
				return;
			}
			var editInfoGroup = editInfo as OperateGroupInfo;
			if (editInfoGroup == null)
			{
				return;
			}

			try
			{
				// AddOperate shows the add dialog scoped to editInfo's variables and returns null
				// on cancel.
				var plugin = this.AddOperate(editInfo);
				if (plugin == null)
				{
					return;
				}

				// 分岐系は専用の分岐に入れる
				if (editInfo.Plugin is IGroupPlugin)
				{
					//分岐は分岐選択状態にする
					if (plugin is IGroupPluginRecord)
					{
						// Inside a group-plugin group, a group-type record becomes a
						// BranchCondition group, and any other record is wrapped in a new group
						// that receives the operation.
						this.PlanManager.AddGroup(editInfoGroup, plugin, GroupType.BranchCondition);
					}
					else
					{
						// グループ配下の操作の場合はグループを作成してそこに入れる
						var addGroup = this.PlanManager.AddGroup(editInfoGroup, plugin);
						this.PlanManager.AddOperate(addGroup, plugin);
					}
				}
				else
				{
					// 分岐系はグループの直下に
					if (plugin is IGroupPluginRecord)
					{
						// Outside a group plugin, a group-type record is inserted after the target
						// group as a BranchCondition group, and plain operations go straight into
						// the target group.
						this.PlanManager.InsertAfterGroup(editInfoGroup, plugin, GroupType.BranchCondition);
					}
					// グループ配下の場合はグループ直下に操作を入れる
					else
					{
						this.PlanManager.AddOperate(editInfoGroup, plugin);
					}
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void AddToTopOperateEvent()
		{
			// Only the first selected item is used as the anchor; its parent scopes the variables
			// offered in the dialog.
			var editInfo = GetSelectedItems().FirstOrDefault();
			if (editInfo == null || SelectedFlowItem.Value == null)
			{
				return;
			}
			try
			{
				var plugin = this.AddOperate(editInfo.Parent);
				if (plugin == null)
				{
					return;
				}

				// フロー操作の場合はタイトルグループに対して挿入を行う
				if (this.PlanManager.IsFlowOperation(editInfo))
				{
					// Flow operations insert before the owning title group (or the item when it
					// has no owner); other items insert before the item itself.
					// AddToBottomOperateEvent follows the same split with inserts after.
					this.PlanManager.InsertBeforeTitleGroup(editInfo.Owner ?? editInfo, plugin);
				}
				else
				{
					this.PlanManager.InsertBeforeOperate(editInfo, plugin);
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void AddToBottomOperateEvent()
		{
			var editInfo = GetSelectedItems().FirstOrDefault();
			if (editInfo == null || SelectedFlowItem.Value == null)
			{
				return;
			}

			try
			{
				var plugin = this.AddOperate(editInfo.Parent);
				if (plugin == null)
				{
					return;
				}

				// フロー操作の場合はタイトルグループに対して挿入を行う
				if (this.PlanManager.IsFlowOperation(editInfo))
				{
					this.PlanManager.InsertAfterTitleGroup(editInfo.Owner ?? editInfo, plugin);
				}
				else
				{
					this.PlanManager.InsertAfterOperate(editInfo, plugin);
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void AddToEndOperateEvent()
		{
			try
			{
				var plugin = this.AddOperate();
				if (plugin == null)
				{
					return;
				}

				// Adds under the route when the flow grid is active or nothing is selected;
				// otherwise under the selected flow item, which is null when that item is not a
				// group.
				var parentGroup =
					PlanState.IsFlowActive.Value
					|| SelectedFlowItem.Value == null
						? this.PlanManager.Plan.Value.Route
						: (SelectedFlowItem.Value ?? this.PlanManager.Plan.Value.Route) as OperateGroupInfo;

				// An empty group has no last child to insert after, so the operation is added
				// directly and ForceNotify re-runs the list selector, which showed null while the
				// group had no children.
				if (parentGroup?.LastChild == null)
				{
					this.PlanManager.AddOperate(parentGroup, plugin);
					OperationListSelectedItem.ForceNotify();
				}
				else
				{
					this.PlanManager.InsertAfterTitleGroup(parentGroup.LastChild, plugin);
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void EditOperateEvent()
			=> this.EditOperate(GetSelectedItems().FirstOrDefault());

		private void GroupEditOperateEvent()
			=> this.GroupEditOperate(GetSelectedItems().FirstOrDefault());

		private void RemoveOperateEvent()
		{
			try
			{
				var items = GetSelectedItems();

				if (items == null || items.Any() != true)
				{
					return;
				}

				if (items != null)
				{
					// Any StartupStatePlugin in the selection blocks the whole delete and names
					// the first such item.
					if (items.Any(o => o.Plugin is StartupStatePlugin))
					{
						var op = items.First(o => o.Plugin is StartupStatePlugin);
						this.DialogService.ShowMessageDialog($"削除できない操作[{op.FlowTitle}]が含まれています。", null);
						return;
					}
				}

				// The prompt shows the count when more than one item is selected, and mentions a
				// group when the single selection is a group; only OK removes.
				if (this.DialogService.ShowMessageDialog(items.Count > 1
					    ? $"選択された{items.Count}件の操作を削除します。\nよろしいですか？"
					    : $"選択された操作{(items.Any(r => r is OperateGroupInfo) ? "グループ" : "")}を削除します。\nよろしいですか？",
					    "確認", DialogButtons.OKCancel, ButtonResult.Cancel)
				    .Result != ButtonResult.OK)
				{
					return;
				}
				this.PlanManager.RemoveOperation(items.ToArray());
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void AddLoopEvent()
		{
			try
			{
				// The loop insert and all moves happen inside one PlanHistories transaction.
				using (this.PlanManager.PlanHistories.CreateTransaction)
				{
					// 選択した操作が属しているグループを列挙
					var groupItems = this.SelectedItems.Value?
						.Select(item => (item is OperateGroupSectionInfo groupSection) ? groupSection.Owner : item)
						.Distinct().OrderBy(s => s.Order).ToList();
					if (groupItems?.Any() != true)
					{
						return;
					}

					// 先祖とグループ両方とも選択されている場合は先祖だけ残す
					groupItems = groupItems
						.Where(g =>
						{
							// Drops any group whose ancestor is also selected, because moving the
							// ancestor carries it along; with A and its child B selected, only A
							// remains.
							var parent = g.Parent;
							while (parent != null)
							{
								if (groupItems.Contains(parent))
								{
									return false;
								}

								parent = parent.Parent;
							}

							return true;
						}).ToList();
					if (groupItems?.Any() != true)
					{
						return;
					}

					// The loop plugin is looked up by unique name; SingleOrDefault throws if the
					// name matches more than one, and ErrorHandler catches that.
					var loopPlugin = PluginManager.Instance.Plugins
						.SingleOrDefault(p => "Builtin.LoopGroupPlugin".Equals(p.UniqueName)) as IEditablePlugin;
					if (loopPlugin == null)
					{
						return;
					}

					// Opens the loop editor in New mode with a fresh record made from RecordType's
					// parameterless constructor.
					var result = this.DialogService.ShowCustomDialog(loopPlugin.EditControlName,
						new DialogParameters
						{
							{ "Caption", $"{loopPlugin.Title} - ClickerAce" },
							{ "Mode", "New" },
							{ "Plugin", loopPlugin },
							{ "Value", Activator.CreateInstance(loopPlugin.RecordType) },
							{
								"VariableList",
								this.PlanManager.GetVariableCandidate()
							},
							{ "PlanFilePath", this.PlanManager.Plan.Value.PlanFilePath },
							{ "IsServiceMode", this.PlanManager.Plan.Value.IsServicePlan },
						}, DialogButtons.OKCancel, ButtonResult.OK);
					// No returned Value leaves the plan unchanged.
					if (!result.Parameters.TryGetValue("Value", out IPluginRecord loopRecord))
					{
						return;
					}

					// 選択アイテムの上の階層にループ操作を追加
					var loop = this.PlanManager.InsertBeforeGroup(groupItems.First(), loopRecord, GroupType.Loop);
					// 選択アイテムをループ操作に移動
					groupItems.ForEach(gp => { this.PlanManager.MoveGroup(gp, loop); });
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private Task TestPlayEvent()
		{
			try
			{
				// Returns the manager's test-play task so the asynchronous command tracks it.
				return this.PlanManager.TestPlayPlan(this.DialogService, this.EventAggregator);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
			return null;
		}

		private void SetTestPlayStartEvent()
		{
			try
			{
				this.PlanManager.SetTestPlayStart(SelectedFlowItem.Value);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void SetTestPlayEndEvent()
		{
			try
			{
				this.PlanManager.SetTestPlayEnd(SelectedFlowItem.Value, false);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void SetOnlyTestPlayEndEvent()
		{
			try
			{
				// The true argument distinguishes the repeat-mode marking from the normal
				// SetTestPlayEndEvent, which passes false.
				this.PlanManager.SetTestPlayEnd(SelectedFlowItem.Value, true);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void RepeatSetTestPlayEndEvent()
		{
			try
			{
				// モード開始時に現在選択状態を解除する
				if (this.OperationCommands.IsRepeatSetTestPlayEnd == false)
				{
					// Clearing the selection while the flag is still false keeps the Where filter
					// from marking null, and lets the next click count as a change even on the
					// previously selected item.
					SelectedFlowItem.Value = null;

					this.OperationCommands.IsRepeatSetTestPlayEnd = true;
				}
				else
				{
					this.OperationCommands.IsRepeatSetTestPlayEnd = false;
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void ClearAllTestPlayEndEvent()
		{
			try
			{
				this.PlanManager.UnSetTestPlayEnd();
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void ClearAllTestPositionEvent()
		{
			try
			{
				// Clears the start by passing null and then removes all end markers.
				this.PlanManager.SetTestPlayStart(null);
				this.PlanManager.UnSetTestPlayEnd();
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void OperateEditEvent(OperateInfo editInfo)
		{
			try
			{
				this.EditOperate(editInfo);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void RunSpeedChangeEvent()
		{
			try
			{
				// ダイアログを表示する
				var result = this.DialogService.ShowCustomDialog("SpeedChangeDialog",
					new DialogParameters
					{
						{ "Caption", "速度変更 - ClickerAce" },
						{
							"RunSpeed", new[]
							{
								this.PlanManager.GetRunSpeed(),
								this.PlanManager.GetRunMoveSpeed()
							}
						},
					}, DialogButtons.OKCancel, ButtonResult.None);

				if (result.Result == ButtonResult.OK)
				{
					var target = this.SelectedFlowItem.Value is OperateGroupInfo group
						? group
						: this.PlanManager.Plan.Value.Route;

					if (result.Parameters.TryGetValue("Value", out int[] values) == false)
					{
						this.FatalErrorRaised(new InvalidOperationException());
					}

					// The returned array is applied plan-wide: element 0 as run speed and element
					// 1 as move speed.
					this.PlanManager.SetRunSpeed(values[0], values[1]);
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void ShowChooseOperateEvent()
		{
			try
			{
				var result = this.DialogService.ShowCustomDialog("ChooseOperateDialog",
					new DialogParameters
					{
						{ "Caption", "操作選択 - ClickerAce" },
						{ "Plan", this.Plan.Value },
					}, DialogButtons.OKCancel, ButtonResult.None);

				// The dialog result is published so whichever subscriber asked for the selection
				// receives it; on failure null is published so that subscriber still gets an
				// answer.
				this.EventAggregator.GetEvent<PubSubEvent<IDialogResult>>().Publish(result);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
				this.EventAggregator.GetEvent<PubSubEvent<IDialogResult>>().Publish(null);
			}
		}

		private void CopyEvent()
		{
			// Nothing is copied without a selection, or when filtering leaves nothing, for
			// instance a selection holding only StartupStatePlugin items.
			if (this.SelectedItems.Value?.Any() != true)
			{
				return;
			}

			var copyData = this.GetCopyData();
			if (copyData.CopyData.Any() == false)
			{
				return;
			}

			Clipboard.SetDataObject(copyData.DataObject);
		}

		private void CutEvent()
		{
			if (this.SelectedItems.Value?.Any() != true)
			{
				return;
			}

			// Copy and removal run in one history transaction; only the filtered copy set is
			// removed, so StartupStatePlugin items stay.
			using (this.PlanManager.PlanHistories.CreateTransaction)
			{
				var copyData = this.GetCopyData();
				if (copyData.CopyData.Any() == false)
				{
					return;
				}

				Clipboard.SetDataObject(copyData.DataObject);
				this.PlanManager.RemoveOperation(copyData.CopyData.ToArray());
			}
		}

		private CopyDataObject GetCopyData()
		{
			// Sections map to their owner groups and duplicates collapse; the query is deferred,
			// so the ancestor check below re-enumerates it.
			var items = this.SelectedItems.Value
				.Select(item => item.Owner == null ? item : item.Owner)
				.Distinct();

			var copyData = items
				.Where(item => item.Plugin is StartupStatePlugin == false)
				.Where(item =>
				{
					var parent = item.Parent;
					while (parent != null)
					{
						// Items whose ancestor is also being copied are dropped, since copying the
						// ancestor already includes them.
						if (items.Contains(parent))
						{
							return false;
						}
						parent = parent.Parent;
					}
					return true;
				})
				.OrderBy(item => item.Order);
			// IsFromFlow records which grid was active when copying; PasteEvent uses it to decide
			// whether to wrap or flatten groups.
			return new CopyDataObject(copyData, this.PlanState.IsFlowActive.Value);
		}

		/// <summary>
		/// Serializable clipboard payload; Parent is the first copied item's parent, which
		/// PasteEvent uses to rebuild an enclosing group when list data goes into the flow grid.
		/// </summary>
		[DataContract]
		private class CopyDataObject
		{
			public CopyDataObject(IEnumerable<OperateInfo> copyData, bool isFromFlow)
			{
				this.CopyData = copyData;
				this.Parent = this.CopyData.FirstOrDefault()?.Parent;
				this.IsFromFlow = isFromFlow;
			}

			[DataMember]
			public IEnumerable<OperateInfo> CopyData { get; set; }

			[DataMember]
			public OperateGroupInfo Parent { get; set; }
			
			[DataMember]
			public bool IsFromFlow { get; set; }

			/// <summary>
			/// Serializes again on every access and stores the result under CopyFormatName;
			/// PasteEvent reads it back as a string.
			/// </summary>
			public DataObject DataObject => new DataObject(
				CopyFormatName,
				this.Serialize());
		}

		private void PasteEvent()
		{
			try
			{
				var dataObject = Clipboard.GetDataObject();
				if (dataObject.GetDataPresent(CopyFormatName) == false)
				{
					return;
				}

				// The payload is deserialized back into a CopyDataObject; a missing or empty item
				// list ends the paste.
				var copyData = ((string)dataObject.GetData(CopyFormatName)).Deserialize<CopyDataObject>();
				if (copyData.CopyData?.Any() != true)
				{
					return;
				}

				using (this.PlanManager.PlanHistories.CreateTransaction)
				{
					OperateGroupInfo parentInfo = null;
					OperateInfo editInfo = null;
					var anonymousGroupQueue = new Queue<(OperateInfo, OperateGroupInfo)>();
					var copyTargets = copyData.CopyData;

					if (this.PlanState.IsFlowActive.Value)
					{
						// 同じグループに張り付けるときはそのグループの直下に入れる
						editInfo = this.PlanState.SelectedFlowItems.Value?.FirstOrDefault() as OperateInfo
						           ?? this.PlanManager.Plan.Value.Route.LastChild;

						// 違うグループの場合はそのグループいかに正しい位置に張り付ける
						if (copyData.IsFromFlow == false)
						{
							// 変わらるグループ作成
							parentInfo = editInfo == null
								? this.PlanManager.AddGroup(copyData.Parent.Plugin)
								: this.PlanManager.InsertAfterGroup(editInfo, copyData.Parent.Plugin);
							copyData.CopyData.ToList().ForEach(item => { anonymousGroupQueue.Enqueue((item, parentInfo)); });
							// Cleared so the shared enqueue below does not queue the items a
							// second time.
							copyTargets = null;
						}
					}
					else if (this.PlanState.IsListActive.Value)
					{
						// リストで張り付ける場合は選択された位置の上位グループ以下に入れる
						editInfo = this.PlanState.SelectedListItems.Value?.FirstOrDefault() as OperateInfo
						           ?? (SelectedFlowItem.Value as OperateGroupInfo)?.LastChild;
						parentInfo = this.PlanState.SelectedFlowItem.Value as OperateGroupInfo;

						// フロ−グリッド以外からコピーした場合は、グループはそのままでよい
						if (copyData.IsFromFlow)
						{
							// Flow data pasted into the list is flattened: groups contribute their
							// children in Order, other items themselves, all queued without a
							// parent.
							copyData.CopyData.SelectMany(item =>
							{
								if (item is OperateGroupInfo group)
								{
									return group.Children.OrderBy(op => op.Order).ToArray();
								}
								return new[] { item };
							}).ToList()
								.ForEach(item => { anonymousGroupQueue.Enqueue((item, null)); });
							copyTargets = null;
						}
					}
					// Every other case (flow into flow, list into list, or neither active) queues
					// the copied items unchanged with no parent.
					copyTargets?.ToList().ForEach(item => { anonymousGroupQueue.Enqueue((item, null)); });

					// Work proceeds breadth-first: a group is re-created and its children are
					// queued under the new group. Copying group G with children a and b creates G'
					// after the anchor, then adds a and b to G'.
					while (anonymousGroupQueue.Any())
					{
						var item = anonymousGroupQueue.Dequeue();
						switch (item.Item1)
						{
							case OperateGroupInfo group:
							{
								// グループグループの第１階層の無名グループはスキップする
								editInfo = editInfo?.Owner ?? editInfo;
								var appendGroup = item.Item2 == null
									? this.PlanManager.InsertAfterGroup(editInfo, group.RecordData,
										group.Type)
									: this.PlanManager.AddGroup(item.Item2, group.RecordData, group.Type);

								// Children that are OperateGroupSectionInfo are not queued; the
								// rest follow in Order under the new group.
								group.Children
									.OrderBy(op => op.Order)
									.Where(child => child is OperateGroupSectionInfo == false)
									.ToList()
									.ForEach(child => { anonymousGroupQueue.Enqueue((child, appendGroup)); });

								// The new group becomes the anchor, so the next top-level group is
								// inserted after it and the original order holds.
								editInfo = appendGroup;
								break;
							}
							// 分岐系は同じ位置に挿入を行い次の処理は子供を次の対象にする
							case OperateInfo _:
							{
								// Top-level operations with no anchor are added to parentInfo and
								// force a list refresh; otherwise each goes after the anchor and
								// becomes the new anchor, keeping order.
								if (item.Item2 == null)
								{
									if (editInfo == null)
									{
										editInfo = this.PlanManager.AddOperate(parentInfo, item.Item1.RecordData);
										OperationListSelectedItem.ForceNotify();
									}
									else
									{
										editInfo = this.PlanManager.InsertAfterOperate(editInfo, item.Item1.RecordData);
									}
								}
								else
								{
									// Children of a re-created group are appended to it in queue
									// order.
									editInfo = this.PlanManager.AddOperate(item.Item2, item.Item1.RecordData);
								}
							}
								break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void ServiceRegistrationEvent()
		{
			try
			{
				this.DialogService.ShowCustomDialog(
					"ServiceRegistrationDialog",
					new DialogParameters
					{
						{ "Plan", this.Plan.Value },
					}, DialogButtons.OKCancel, ButtonResult.OK);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void OutputImageEvent()
		{
			// The request object is published; if a subscriber sets ReturnImage during Publish,
			// the image goes to the clipboard on the UI dispatcher.
			var getImageEvent = new GetControlImageEvent(this);
			this.EventAggregator.GetEvent<PubSubEvent<GetControlImageEvent>>().Publish(getImageEvent);

			if (getImageEvent.ReturnImage != null)
			{
				Application.Current?.Dispatcher.Invoke(() =>
				{
					Clipboard.SetImage(getImageEvent.ReturnImage);
					this.DialogService.ShowMessageDialog("操作プラン画像をクリップボードにコピーしました。", null);
				});
			}
		}

		private void OutputTextEvent()
		{
			try
			{
				// Runs on the thread pool; exceptions inside CallOutputEvent are handled there
				// rather than here.
				Task.Run(CallOutputEvent);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// Builds a text listing by running the plan through PlayPlan with a playAction callback;
		/// each step gives one "flowTitle&lt;TAB&gt;title" line.
		/// </summary>
		private async Task CallOutputEvent()
		{
			try
			{
				// One row per reported step, each row holding a flow title and an operation title.
				var list = new List<object[]>();
				await this.PlanManager.PlayPlan(
					this.DialogService,
					this.EventAggregator,
					playAction: (op, flowTitle, operateType) =>
					{
						var plugin = op.Plugin;

						// Startup-state steps are left out of the listing.
						if (plugin is StartupStatePlugin)
						{
							return;
						}

						// Conditional branches are listed only on their Operate action.
						if (plugin is ConditionalBranchPlugin && operateType != PlanManager.OperationActionType.Operate)
						{
							return;
						}

						var title = plugin?.Title;
						// A group without its own plugin is titled from its children: two or more
						// distinct child plugins give the fixed composite label, otherwise the one
						// plugin's title.
						if (plugin == null && op is OperateGroupInfo group)
						{
							var grPlugins = group.Children.Select(c => c.Plugin).Distinct().ToList();
							if (grPlugins.Count() >= 2)
							{
								title = "複合";
							}
							else
							{
								title = grPlugins.First().Title;
							}
						}
						list.Add(new object[] { flowTitle, title, });
					});
				var sb = new StringBuilder();
				// Each row's values are joined with tabs, and null values become empty; row ("A",
				// "B") becomes the line "A\tB".
				list
					.Select(objs => objs.Select(o => o?.ToString() ?? string.Empty).Aggregate((s1, s2) => s1 + "\t" + s2))
					.ToList()
					.ForEach(s => sb.AppendLine(s));

				// The clipboard is set on the UI dispatcher because this method runs on a
				// thread-pool thread.
				Application.Current?.Dispatcher.Invoke(() =>
				{
					Clipboard.SetText(sb.ToString());
					this.DialogService.ShowMessageDialog("操作内容をクリップボードにコピーしました。", null);
				});
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void SplitterChangeEvent((double left, double right) value)
		{
			try
			{
				// Stores the throttled pair and passes the setting's runtime type to Save.
				SettingManager.ClickerAceSetting.SplitterSizes = value;
				SettingManager.Save(SettingManager.ClickerAceSetting.GetType());
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void PanelRatioResetEvent()
		{
			try
			{
				// Restores the 2 : 1.5 star ratio; the throttled splitter subscription then saves
				// it like a manual drag.
				this.LeftPanelLength.Value = new GridLength(2, GridUnitType.Star);
				this.RightPanelLength.Value = new GridLength(1.5, GridUnitType.Star);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void OperateDisabledEvent()
		{
			try
			{
				var items = GetSelectedItems();

				if (items == null || items.Any() != true)
				{
					return;
				}

				// Every selected item gets the inverse of the first item's state: with the first
				// enabled and the second disabled, both end up disabled.
				var disabled = items.First().IsDisabled;

				this.PlanManager.SetDisabled(items, !disabled);
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		#endregion

		#region Method

		private List<OperateInfo> GetSelectedItems()
		{
			// May be null; callers either test it or guard through can-execute rules.
			return this.SelectedItems.Value;
		}

		/// <summary>
		/// プランを閉じる
		/// </summary>
		/// <returns>閉じた場合はTrue</returns>
		private bool ClosePlan(bool isExit = false)
		{
			try
			{
				// With unsaved changes, Yes saves first, No discards, and any other answer aborts
				// and returns false.
				if (HasChanged.Value)
				{
					var result = this.DialogService.ShowMessageDialog(
						$"[{Plan.Value.Title}]は変更されています。保存しますか？", "ClickerAce",
						DialogButtons.YesNoCancel, ButtonResult.None);

					switch (result.Result)
					{
						case ButtonResult.No:
							break;
						case ButtonResult.Yes:
							this.PlanSaveEvent();
							break;
						default:
							return false;
					}
				}

				// このViewのIRegionを取得
				var planRegion = this.RegionManager.Regions["PlanRegion"];

				// このViewのViewModelを持つオブジェクトを取得
				var target = planRegion.Views.Where(v => (v.GetImplementerFromViewOrViewModel<OperationPlanViewModel>()) == this).First();

				// Region から削除
				planRegion.Remove(target);

				// Outside application exit, an empty plan region gets a new blank plan so a tab
				// always remains.
				if (isExit == false)
				{
					// Region のViewがなければ新規作成
					if (planRegion.ActiveViews.Any() != true)
					{
						this.PlanNewEvent();
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
				return false;
			}
		}

		private void UndoEvent()
		{
			try
			{
				// Undo and Redo act on the per-plan history that EnterViewModel assigned.
				this.PlanHistories.Undo();
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void RedoEvent()
		{
			try
			{
				this.PlanHistories.Redo();
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		/// <summary>
		/// 操作の追加を行う
		/// </summary>
		/// <param name="op"></param>
		/// <returns></returns>
		private IPluginRecord AddOperate(OperateInfo op = null)
		{
			// 操作追加ダイアログを表示
			var result = this.DialogService.ShowCustomDialog("AddablePluginSelectDialog",
				new DialogParameters
				{
					{ "Caption", $"操作追加 - ClickerAce" },
					{
						"VariableList", this.PlanManager.GetVariableCandidate()
					},
					{
						"ParentVariableList", this.PlanManager.GetVariableCandidate(op)
					},
					{ "EnableGroupPlugin", this.PlanState.IsFlowActive.Value },
					{ "PlanFilePath", this.PlanManager.Plan.Value.PlanFilePath },
					{ "IsServiceMode", this.PlanManager.Plan.Value.IsServicePlan },
				}, DialogButtons.OKCancel, ButtonResult.None);

			if (result.Result == ButtonResult.OK)
			{
				// OK without a returned record raises a fatal error and yields null, so callers
				// treat it like a cancel.
				if (result.Parameters.TryGetValue("Value", out IPluginRecord value) == false)
				{
					this.FatalErrorRaised(new InvalidOperationException());
					return null;
				}

				return value;
			}
			return null;
		}

		private void EditOperate(OperateInfo editInfo)
		{
			try
			{
				// グループの場合の特別処理
				if (editInfo.Plugin is IGroupPlugin == false)
				{
					if (editInfo is OperateGroupInfo groupInfo)
					{
						if (groupInfo.Children.Count == 0)
						{
							return;
						}
						if (groupInfo.Children.Count == 1)
						{
							editInfo = groupInfo.Children.First();
						}
						else
						{
							if (this.SettingManager.HintMessage.IsMultiOperationGroupDoubleClickComment == false)
							{
								var isDoNotAskAgain = false;

								this.DialogService.ShowCheckableMessageDialog(
									ref isDoNotAskAgain,
									this.GetStrResource("OperationFlow-DoubleClickMessage").Replace("\\n", Environment.NewLine),
									this.GetStrResource("DoNotShowMessageNextTime"),
									this.GetStrResource("OperationFlow-DoubleClickTitle"));
								
								this.SettingManager.HintMessage.IsMultiOperationGroupDoubleClickComment = isDoNotAskAgain;
								this.SettingManager.Save();
							}
							return;
						}
					}
				}

				// 操作に対応した編集画面を取得
				var editPlugin = editInfo.Plugin as IEditablePlugin;
				if (editPlugin == null)
				{
					return;
				}

				// 編集処理を呼び出す
				if (editInfo.RecordData is DefaultPluginRecord) return;

				if (editInfo.RecordData is IFailurePluginRecord failureRecord)
				{
					// Copies the item's current failure target into the record so the dialog shows
					// it.
					failureRecord.FailureTo = editInfo.Failure;
				}
				var result = this.DialogService.ShowCustomDialog(editPlugin.EditControlName,
					new DialogParameters
					{
						{ "Caption", $"{editPlugin.Title} - ClickerAce" },
						{ "Value", editInfo.RecordData },
						{ "VariableList", this.PlanManager.GetVariableCandidate() },
						{ "ParentVariableList", this.PlanManager.GetVariableCandidate(editInfo?.Owner ?? editInfo?.Parent) },
						{ "PlanFilePath", this.PlanManager.Plan.Value.PlanFilePath },
						{ "IsServiceMode", this.PlanManager.Plan.Value.IsServicePlan },
					}, DialogButtons.OKCancel, ButtonResult.OK);

				if (result.Result == ButtonResult.OK)
				{
					if (result.Parameters.TryGetValue("Value", out IPluginRecord record) == false)
					{
						this.FatalErrorRaised(new InvalidOperationException());
						return;
					}

					// The edited record is applied through the manager rather than assigned
					// directly.
					this.PlanManager.SetOperateRecord(editInfo, record);
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		private void GroupEditOperate(OperateInfo editInfo)
		{
			try
			{
				// A section or child is lifted to its owning group; anything that is not a group
				// is ignored.
				editInfo = editInfo?.Owner ?? editInfo;
				if (editInfo is not OperateGroupInfo)
				{
					return;
				}

				if (editInfo.Plugin is StartupStatePlugin)
				{
					this.DialogService.ShowMessageDialog($"削除できない操作[{editInfo.FlowTitle}]が含まれています。", null);
					return;
				}

				// 操作に対応した編集画面を取得
				var result = this.DialogService.ShowCustomDialog("EditGroupDialog",
					new DialogParameters
					{
						{ "Caption", $"{editInfo.FlowTitle} - ClickerAce" },
						{ "Value", editInfo.RecordData },
						{ "VariableList", this.PlanManager.GetVariableCandidate() },
						{ "ParentVariableList", this.PlanManager.GetVariableCandidate(editInfo?.Owner ?? editInfo?.Parent) },
						{ "PlanFilePath", this.PlanManager.Plan.Value.PlanFilePath },
					}, DialogButtons.OKCancel, ButtonResult.OK);

				if (result.Result == ButtonResult.OK)
				{
					// The group dialog returns an ICustomViewRecord; FlowTitle and MiddleIcon
					// notifications are raised afterwards so the flow view refreshes the group's
					// caption and icon.
					if (result.Parameters.TryGetValue("Value", out ICustomViewRecord record) == false)
					{
						this.FatalErrorRaised(new InvalidOperationException());
						return;
					}

					this.PlanManager.SetOperateRecord(editInfo, record);
					record.RaisePropertyChanged("FlowTitle");
					record.RaisePropertyChanged("MiddleIcon");
				}
			}
			catch (Exception ex)
			{
				ErrorHandler(ex);
			}
		}

		#endregion

		#region IActive

		public event EventHandler IsActiveChanged;

		bool _isActive;

		public bool IsActive
		{
			get => _isActive;
			// SetProperty calls RaiseIsActiveChanged through its change callback.
			set => SetProperty(ref _isActive, value, this.RaiseIsActiveChanged);
		}

		protected virtual void RaiseIsActiveChanged()
		{
			if (this.IsActive)
			{
				// Becoming active publishes this tab's manager as PlanManagers.ActivePlan;
				// deactivation leaves it in place until another tab activates.
				this.PlanManagers.ActivePlan = this.PlanManager;
			}

			IsActiveChanged?.Invoke(this, EventArgs.Empty);
		}

		#endregion
	}
}
