/*
 * Sorts the "OperationCollection" resource's list view by each item's Order once the control
 * loads, and passes focus and double-click events on to the view model's commands. Double clicks
 * are dropped while the view model's IsEnableEvents is false.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WelveMex.ClickerAce.Core.ViewModels.Operations;
using WelveMex.ClickerAce.Library.Operations;
#pragma warning disable 1591

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    /// <summary>
    /// OperationFlowView
    /// </summary>
    public partial class OperationFlowView : UserControl
    {
        public OperationFlowView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var col = this.FindResource("OperationCollection");
            if (col != null && col is CollectionViewSource)
            {
                // Only a ListCollectionView takes a custom comparer; any other view type keeps its
                // existing order.
                if (((CollectionViewSource)col).View is ListCollectionView)
                {
                    ListCollectionView viewCol = ((CollectionViewSource)col).View as ListCollectionView;
                    if (viewCol != null)
                    {
                        // Setting CustomSort re-sorts the view at once and keeps later items in
                        // Order sequence.
                        viewCol.CustomSort = new CustomSorter();
                    }
                }
            }
        }

        private void OperationFlow_GotFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as OperationFlowViewModel)?.OperationFlowGotFocusCommand?.Execute();
        }

        /// <summary>
        /// A double click on a step edits it, unless the view only shows the flow.
        /// </summary>
        private void OperationItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is OperationFlowViewModel viewModel && viewModel.IsEnableEvents.Value
                && viewModel.OperationListDoubleClickCommand?.CanExecute() == true)
            {
                // The sender is cast to OperationItem, so this handler must only be wired to
                // OperationItem elements.
                viewModel.OperationListDoubleClickCommand.Execute(((OperationItem)sender).Data);
            }
        }

        class CustomSorter : IComparer
        {
            public int Compare(object x, object y)
            {
                var flow1 = x as OperateInfo;
                if (flow1 != null)
                {
                    var flow2 = y as OperateInfo;
                    if (flow2 != null)
                    {
                        // Ascending by Order: Order 3 against 5 gives -2, so the step with Order 3
                        // comes first.
                        return flow1.Order - flow2.Order;
                    }
                }

                // Any pair with a non-OperateInfo item counts as equal.
                return 0;
            }
        }
    }
}
