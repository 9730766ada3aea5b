/*
 * Starts a move drag from a ListView of operations once the base DragBehavior reports a drag
 * gesture. It first checks that the pointer is over an actual list item. It refuses the drag when
 * any selected OperateInfo belongs to StartupStatePlugin. Otherwise it passes the SelectedItems
 * collection to DoDragDrop under the SendDataFormat key, which must equal the AcceptDataFormat of
 * the receiving OperationListDropBehavior for the drop to be accepted.
 */
using WelveMex.ClickerAce.Builtin.Plugin.StartupState;
using WelveMex.ClickerAce.Library.Operations;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Core.Views.Operations.Behaviors
{
    public class OperationListDragBehavior : DragBehavior<ListView>
    {
        public static readonly DependencyProperty SendDataFormatProperty =
            DependencyProperty.Register(nameof(SendDataFormat), typeof(string), typeof(OperationListDragBehavior),
                new FrameworkPropertyMetadata(string.Empty));

        public string SendDataFormat
        {
            get => (string)GetValue(SendDataFormatProperty);
            set => SetValue(SendDataFormatProperty, value);
        }

        /// <summary>
        /// When false, DragStartEvent does nothing beyond the base call.
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(OperationListDragBehavior),
                new FrameworkPropertyMetadata(true));

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        protected override void DragStartEvent(ListView element, MouseEventArgs e)
        {
            base.DragStartEvent(element, e);
            if (!IsEnabled)
            {
                return;
            }

            // The position is taken relative to the list, so pressing on empty space or on chrome
            // that belongs to no item returns null and no drag begins.
            var target = GetDataFromListBox(element, e.GetPosition(element));
            if (target == null)
            {
                return;
            }


            // One selected startup-state operation is enough to block moving the whole selection;
            // the event is marked handled so nothing further on its route acts on it.
            if (element.SelectedItems.OfType<OperateInfo>().Any(o => o.Plugin is StartupStatePlugin))
            {
                e.Handled = true;
                return;
            }

            // DoDragDrop does not return until the drop completes or is cancelled; only the Move
            // effect is offered.
            DragDrop.DoDragDrop(element, new DataObject(SendDataFormat, element.SelectedItems), DragDropEffects.Move);
        }

        /// <summary>
        /// Walks up the visual parents of the element under the point until ItemContainerGenerator
        /// maps one to a data item. For example, a TextBlock inside a ListViewItem climbs to that
        /// ListViewItem and yields its bound item. Reaching the list itself returns null.
        /// </summary>
        private static object? GetDataFromListBox(ListBox source, Point point)
        {
            if (source.InputHitTest(point) is UIElement element)
            {
                var data = DependencyProperty.UnsetValue;
                while (data == DependencyProperty.UnsetValue)
                {
                    data = source.ItemContainerGenerator.ItemFromContainer(element);
                    if (data == DependencyProperty.UnsetValue)
                    {
                        element = VisualTreeHelper.GetParent(element) as UIElement;
                    }

                    if (element == source)
                    {
                        return null;
                    }
                }

                if (data != DependencyProperty.UnsetValue)
                {
                    return data;
                }
            }

            return null;
        }
    }
}
