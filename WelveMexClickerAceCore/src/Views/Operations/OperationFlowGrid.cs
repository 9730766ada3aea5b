/*
 * Keeps a grid's row and column counts large enough for the operation items it holds. Any add,
 * remove or Row/Column change on an item recomputes a maximum, rounds it up to the next multiple
 * of InitialSize and pushes it through MaxRow or MaxColumn into RowCount or ColumnCount. All
 * subscriptions share ReactiveDisposer and are released when the control unloads.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;

namespace WelveMex.ClickerAce.Core.Views.Operations {
	public class OperationFlowGrid : WelveMex.Wpf.Controls.ExpandableGrid {
		/// <summary>
		/// Serves as both the starting row and column count and the step that counts are rounded up
		/// to.
		/// </summary>
		private const int InitialSize = 100;

		public OperationFlowGrid() {
			OperationItems = new ReactiveCollection<OperationItem>()
				.AddTo(this.ReactiveDisposer);

			MaxRow = new ReactiveProperty<int>(InitialSize)
				.AddTo(this.ReactiveDisposer);
			// A ReactiveProperty emits its current value to a new subscriber, so RowCount becomes
			// 100 here during construction.
			MaxRow.Subscribe(this.SetRowCount)
				.AddTo(this.ReactiveDisposer);

			MaxColumn = new ReactiveProperty<int>(InitialSize)
				.AddTo(this.ReactiveDisposer);
			MaxColumn.Subscribe(this.SetColumnCount)
				.AddTo(this.ReactiveDisposer);

			// Set Max Row count, if operations are changed
			// React for CollectionChanged and the Row property change event
			new[]
				{
					OperationItems.ToCollectionChanged()
						.ToUnit(),
					OperationItems.ObserveElementObservableProperty(o => o.Row)
						.ToUnit()
				}
				.Merge()
				.Subscribe(_ => this.RefreshMaxRow())
				.AddTo(this.ReactiveDisposer);

			// Set Max Column count, if operations are changed
			// React for CollectionChanged and the Column property change event
			new[]
				{
					OperationItems.ToCollectionChanged()
						.ToUnit(),
					OperationItems.ObserveElementObservableProperty(o => o.Column)
						.ToUnit()
				}
				.Merge()
				.Subscribe(_ => this.RefreshMaxColumn())
				.AddTo(this.ReactiveDisposer);

			// After unloading, the subscriptions are disposed, so later item changes no longer
			// resize the grid.
			Unloaded += OnUnloaded;
		}

		private CompositeDisposable ReactiveDisposer { get; } = new CompositeDisposable();

		private ReactiveCollection<OperationItem> OperationItems { get; }

		private ReactiveProperty<int> MaxRow { get; }
		private ReactiveProperty<int> MaxColumn { get; }

		private void OnUnloaded(object sender, RoutedEventArgs e) {
			this.ReactiveDisposer.Dispose();
		}

		internal void AddOperation(OperationItem item) {
			this.OperationItems.Add(item);
		}

		internal void DropOperation(OperationItem item) {
			this.OperationItems.Remove(item);
		}

		private void RefreshMaxRow() {
			try {
				if (this.OperationItems.Any()) {
					// With integer division, a highest Row of 250 gives (2 + 1) * 100 = 300, and
					// 99 gives 100. A highest Row of exactly 100 gives 200, so the count always
					// stays above the highest index.
					this.MaxRow.Value = (this.OperationItems.Max(o => o.Row.Value) / OperationFlowGrid.InitialSize + 1) * OperationFlowGrid.InitialSize;
				} else {
					this.MaxRow.Value = OperationFlowGrid.InitialSize;
				}
			} catch (Exception) {
				// ignored
			}
		}

		private void RefreshMaxColumn() {
			if (this.OperationItems.Any()) {
				// Uses the same rounding as RefreshMaxRow, but without the try/catch, so an
				// exception thrown by Max reaches the subscriber.
				this.MaxColumn.Value = (this.OperationItems.Max(o => o.Column.Value) / OperationFlowGrid.InitialSize + 1) * OperationFlowGrid.InitialSize;
			} else {
				this.MaxColumn.Value = OperationFlowGrid.InitialSize;
			}
		}

		private void SetRowCount(int count) {
			// Assigns only on a real change, so an unchanged count leaves RowCount untouched.
			if (Equals(this.RowCount, count)) {
				return;
			}

			this.RowCount = count;
		}

		private void SetColumnCount(int count) {
			if (Equals(this.ColumnCount, count)) {
				return;
			}

			this.ColumnCount = count;
		}
	}
}
