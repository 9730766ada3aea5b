/*
 * Shows one operation as a WPF control, either inside an OperationFlowGrid flowchart or in a plain
 * list. Setting Data feeds Operate, and each new operation rebuilds the title, enabled state and
 * test-play flags from the operation and its plan's manager, then raises PropertyChanged so the
 * template reads them again. OnVisualParentChanged finds the enclosing grid, list item and list
 * view. Loaded then uses them to place the item in a grid cell, register with the grid and refresh
 * attached connections, and Unloaded undoes this. Layout passes publish Rect and Position in grid
 * coordinates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WelveMex.ClickerAce.Core.ViewModels.Operations;
using WelveMex.ClickerAce.Core.Views.Commons;
using WelveMex.ClickerAce.Library;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Library.Plugins;
using WelveMex.ClickerAce.Plugin;
using WelveMex.Common;
using WelveMex.Wpf.Controls;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
	public class OperationItem : ContentControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Only a non-null OperateInfo reaches Operate, so clearing Data leaves the previous
		/// operation in place.
		/// </summary>
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
			"Data",
			typeof(OperateInfo),
			typeof(OperationItem),
			new FrameworkPropertyMetadata(
				null,
				(sender, e) =>
				{
					if (sender is not OperationItem view)
					{
						return;
					}

					if (Equals(e.NewValue, e.OldValue))
					{
						return;
					}

					if (e.NewValue is not OperateInfo request)
					{
						return;
					}
					
					view.Operate.Value = request;
				}));
		
		/// <summary>
		/// The enum value is cast to int and halved in OperationItem_LayoutUpdated to find the
		/// icon's horizontal centre.
		/// </summary>
		public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(
			"IconSize",
			typeof(IconSize),
			typeof(OperationItem),
			new PropertyMetadata(IconSize.Large));

		/// <summary>
		/// Backing field for Position, written only through SetProperty.
		/// </summary>
		private Point _position;

		/// <summary>
		/// Backing field for Rect, written only through SetProperty.
		/// </summary>
		private Rect _rect;

		/// <summary>
		/// One PlanManagers shared by every OperationItem, used to look up the manager of an
		/// operation's plan.
		/// </summary>
		private static PlanManagers PlanManagers { get; } = OsSingleton<PlanManagers>.Instance;

		/// <summary>
		/// Makes the control pick up the default style keyed to its own type instead of
		/// ContentControl's.
		/// </summary>
		static OperationItem()
		{
			FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(
				typeof(OperationItem),
				new FrameworkPropertyMetadata(typeof(OperationItem)));
		}

		/// <summary>
		/// Holds the Row and Column subscriptions created in Loaded. It is cleared on Unload so
		/// that a reload builds fresh ones.
		/// </summary>
		private CompositeDisposable ViewInfoDisposer { get; } = new();

		private CompositeDisposable ReactiveDisposer { get; } = new();

		public OperationItem()
		{
			// Without RaiseLatestValueOnSubscribe, subscribing does not push the initial null.
			// Assigning the same operation again does not rerun OnOperateChanged.
			Operate = new ReactivePropertySlim<OperateInfo>(mode: ReactivePropertyMode.DistinctUntilChanged)
				.AddTo(ReactiveDisposer);
			Operate.Subscribe(_ => OnOperateChanged())
				.AddTo(ReactiveDisposer);

			ViewInfo = new ReactivePropertySlim<ExtendedOperationInfo>()
				.AddTo(ReactiveDisposer);
			ParentView = new ReactivePropertySlim<OperationFlowGrid>()
				.AddTo(ReactiveDisposer);
			ListView = new ReactivePropertySlim<MultiSelectableListView>()
				.AddTo(ReactiveDisposer);
			ListItem = new ReactivePropertySlim<ListViewItem>()
				.AddTo(ReactiveDisposer);

			LayoutUpdated += OperationItem_LayoutUpdated;
			Loaded += OperationItem_Loaded;
			Unloaded += OnUnloaded;

			// Nesting means that disposing ReactiveDisposer also disposes whatever
			// ViewInfoDisposer holds at that time.
			ReactiveDisposer.Add(ViewInfoDisposer);
		}

		public ReactivePropertySlim<OperateInfo> Operate { get; }

		public ReadOnlyReactivePropertySlim<bool> IsTestPlayStart { get; private set; }

		public ReadOnlyReactivePropertySlim<bool> IsTestPlayStop { get; private set; }

		internal ReadOnlyReactivePropertySlim<int> Row { get; private set; }

		internal ReadOnlyReactivePropertySlim<int> Column { get; private set; }
		
		private ReactivePropertySlim<ExtendedOperationInfo> ViewInfo { get; }

		private ReactivePropertySlim<MultiSelectableListView> ListView { get; }

		private ReactivePropertySlim<OperationFlowGrid> ParentView { get; }

		private ReactivePropertySlim<ListViewItem> ListItem { get; }
		
		public ReadOnlyReactivePropertySlim<string> Title { get; private set; }

		private ReadOnlyReactivePropertySlim<string> PluginTitle { get; set; }

		private ReadOnlyReactivePropertySlim<string> Caption { get; set; }

		private ReadOnlyReactivePropertySlim<string> Comment { get; set; }

		public ReadOnlyReactivePropertySlim<bool> EnableAction { get; private set; }

		private PlanManager PlanManager { get; set; }

		public OperateInfo Data
		{
			get => (OperateInfo)GetValue(DataProperty);
			set => SetValue(DataProperty, value);
		}
		
		public IconSize IconSize
		{
			get => (IconSize)GetValue(IconSizeProperty);
			set => SetValue(IconSizeProperty, value);
		}

		public event MouseButtonEventHandler MouseDoubleClick;

		/// <summary>
		/// Runs once per distinct operation. ParentView must already be set by
		/// OnVisualParentChanged, otherwise the list branch using ListTitle is chosen.
		/// </summary>
		private void OnOperateChanged()
		{
			PluginTitle = Operate.Value.ObserveProperty(p => p.Plugin).Select(p => p?.Title)
				.ToReadOnlyReactivePropertySlim()
				.AddTo(ReactiveDisposer);

			EnableAction = Operate.Value.EnableAction.ToReadOnlyReactivePropertySlim()
				.AddTo(ReactiveDisposer);

			// Flowchartの中のみに持っている機能を先に書いておく
			if (ParentView.Value != null)
			{
				Caption = Operate.Value.ObserveProperty(r => r.FlowTitle)
					.ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposer);

				// An empty FlowTitle falls back to the plugin title. For example, FlowTitle ""
				// with plugin title "Click" gives Title "Click". PluginTitle is read only when
				// Caption emits, so a later plugin change alone does not update Title.
				Title = Caption.Select(c => c.IsNotEmpty() ? c : PluginTitle.Value)
					.ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposer);
			}
			else
			{
				Comment = Operate.Value.ObserveProperty(r => r.ListTitle)
					.ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposer);

				// Same fallback as the flowchart branch, but it is driven by ListTitle.
				Title = Comment.Select(c => c.IsNotEmpty() ? c : PluginTitle.Value)
					.ToReadOnlyReactivePropertySlim()
					.AddTo(ReactiveDisposer);
			}

			PlanManager = PlanManagers.GetInstance(Operate.Value.Plan, true);
			// True only while the plan's TestPlayStart is this operation.
			IsTestPlayStart = PlanManager.ObserveProperty(m => m.TestPlayStart)
				.Select(s => s == Operate.Value)
				.ToReadOnlyReactivePropertySlim()
				.AddTo(ReactiveDisposer);
			// Recomputed by scanning the whole stop collection on every change to it, and starts
			// from the collection as it is now.
			IsTestPlayStop = PlanManager.TestPlayStops.ToCollectionChanged()
				.Select(_ => PlanManager.TestPlayStops.Any(s => s == Operate.Value))
				.ToReadOnlyReactivePropertySlim(PlanManager.TestPlayStops.Any(s => s == Operate.Value))
				.AddTo(ReactiveDisposer);

			// The bound properties are new objects now, so the template reads them again.
			RaisePropertyChanged(nameof(Title));
			RaisePropertyChanged(nameof(EnableAction));
			RaisePropertyChanged(nameof(IsTestPlayStart));
			RaisePropertyChanged(nameof(IsTestPlayStop));
		}

		private void OperationItem_Loaded(object sender, RoutedEventArgs e)
		{
			if (ParentView.Value != null)
			{
				// Grid placement data exists only in the flowchart; list items skip this block.
				ViewInfo.Value = ExtendedOperationInfo.GetInstance(Operate.Value);

				Row = ViewInfo.Value.Row.ToReadOnlyReactivePropertySlim()
					.AddTo(ViewInfoDisposer);
				Column = ViewInfo.Value.Column.ToReadOnlyReactivePropertySlim()
					.AddTo(ViewInfoDisposer);

				// Rowの変更を監視し、変更を反映する
				Row.Subscribe(row =>
				{
					// The container may not have been found yet. The cell is then set on the next
					// Row emission.
					if (ListItem.Value == null)
					{
						return;
					}

					Grid.SetRow(ListItem.Value, row);
				}).AddTo(ViewInfoDisposer);

				// Columnの変更を監視し、変更を反映する
				Column.Subscribe(col =>
				{
					if (ListItem.Value == null)
					{
						return;
					}

					Grid.SetColumn(ListItem.Value, col);
				}).AddTo(ViewInfoDisposer);
			}

			// Flowchartの中に配置されたとき
			ParentView.Value?.AddOperation(this);

			// コネクターを復帰する
			if (ListView.Value is ItemsControl listView)
			{
				// ToList takes a snapshot before the callbacks run. Connections starting at this
				// operation refresh their source end, and the next query refreshes the ends that
				// point at it.
				listView.Items.OfType<ConnectionData>()
					.Where(c => c.Source == Operate.Value)
					.ToList()
					.ForEach(c => listView.ItemContainerGenerator.ContainerFromItem(c).GetAnyChild<OperationConnection>()?.OnSourceUpdate());

				listView.Items.OfType<ConnectionData>()
					.Where(c => c.Target == Operate.Value)
					.ToList()
					.ForEach(c => listView.ItemContainerGenerator.ContainerFromItem(c).GetAnyChild<OperationConnection>()?.OnTargetUpdate());
			}
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			// Called on every unload, including list items that never requested an instance in
			// Loaded.
			ExtendedOperationInfo.ReleaseInstance(Operate.Value);

			// Flowchartから削除されたとき
			ParentView.Value?.DropOperation(this);

			// Clear disposes the Row and Column subscriptions but keeps the container usable for
			// the next Loaded.
			ViewInfoDisposer.Clear();
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			// Each lookup walks the visual ancestors and may yield null. A null ParentView is what
			// marks the item as being outside a flowchart.
			base.OnVisualParentChanged(oldParent);

			// 親要素を解析する
			ParentView.Value = this.GetParent<OperationFlowGrid>();
			ListItem.Value = this.GetParent<ListViewItem>();
			ListView.Value = this.GetParent<MultiSelectableListView>();
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// PART_Grid is optional, and without it no double-click is reported.
			if (GetTemplateChild("PART_Grid") is Grid grid)
			{
				grid.MouseLeftButtonDown += Grid_MouseLeftButtonDown;
			}
		}

		private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// A second click within the system interval raises MouseDoubleClick with this control
			// as sender and stops further routing.
			if (e.ClickCount == 2)
			{
				e.Handled = true;

				MouseDoubleClick?.Invoke(this, e);
			}
		}

		/// <summary>
		/// Runs on every layout pass of the window, so it returns early outside a flowchart.
		/// </summary>
		private void OperationItem_LayoutUpdated(object sender, EventArgs e)
		{
			if (ParentView.Value == null)
			{
				return;
			}

			if (ListItem.Value == null)
			{
				// The list item may appear after the visual parent change, so it is looked up
				// again here.
				ListItem.Value = this.GetParent<ListViewItem>();
			}

			if (ListItem.Value != null)
			{
				// Spans from the list item's origin to this control's size, both mapped into grid
				// coordinates.
				Rect = new Rect(
					ListItem.Value.TranslatePoint(new Point(0, 0), ParentView.Value),
					ListItem.Value.TranslatePoint(new Point(ActualWidth, ActualHeight), ParentView.Value));

				// Left-centre point of the icon. For example, ActualHeight 40 gives y = 20
				// relative to the item before translation.
				Position = TranslatePoint(
					new Point((int)IconSize / 2, ActualHeight / 2),
					ParentView.Value);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void RaisePropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual bool SetProperty<T>(
			ref T storage,
			T value,
			[CallerMemberName] string propertyName = null)
		{
			// A null callback means only the store and the notification happen.
			return SetProperty(ref storage, value, default(Action<T, T>), propertyName);
		}

		protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string propertyName = null)
		{
			// Adapts a parameterless callback by ignoring the old and new values.
			return SetProperty(ref storage, value, (_, _) => onChanged(), propertyName);
		}

		protected virtual bool SetProperty<T>(ref T storage, T value, Action<T, T> onChanged, [CallerMemberName] string propertyName = null)
		{
			// Equal values return false without notifying, so repeated layout passes with
			// unchanged geometry raise nothing.
			if (EqualityComparer<T>.Default.Equals(storage, value))
			{
				return false;
			}

			var oldValue = storage;
			storage = value;

			// The callback sees the old value and the value already stored, before listeners are
			// told.
			onChanged?.Invoke(oldValue, storage);

			RaisePropertyChanged(propertyName);
			return true;
		}

		public Point Position
		{
			get => _position;
			private set => SetProperty(ref _position, value);
		}

		public Rect Rect
		{
			get => _rect;
			private set => SetProperty(ref _rect, value);
		}
	}
}
