/*
 * Accepts operations dragged within the same list and decides where they would land. It picks the
 * OperationItem nearest the pointer and classifies the drop as into, before or after that item.
 * Drag enter and drag over both run ProcessDragEnter, which sets the allowed effect and moves a
 * shared DragLineAdorner to show the choice. Drag leave and drop dispose that marker. On drop, the
 * target, the dragged items and the position are wrapped in OperationDragData and passed to
 * OperateDropCommand.
 */
using WelveMex.ClickerAce.Builtin.Plugin.StartupState;
using WelveMex.ClickerAce.Core.Views.Commons;
using WelveMex.ClickerAce.Core.Views.Operations.Adorners;
using WelveMex.ClickerAce.Core.Views.Operations.Commons;
using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Plugin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Core.Views.Operations.Behaviors
{
    public class OperationListDropBehavior : DropBehavior<FrameworkElement>
    {
        /// <summary>
        /// Static, so every instance of this behavior shares one marker. It is created lazily by
        /// the first accepted drag-over and cleared on leave or drop.
        /// </summary>
        private static DragLineAdorner? _adorner;


        public static readonly DependencyProperty AcceptDataFormatProperty =
            DependencyProperty.Register(nameof(AcceptDataFormat), typeof(string), typeof(OperationListDropBehavior),
                new FrameworkPropertyMetadata(string.Empty));

        public string AcceptDataFormat
        {
            get => (string)GetValue(AcceptDataFormatProperty);
            set => SetValue(AcceptDataFormatProperty, value);
        }

        /// <summary>
        /// Defaults to 50 on every side; only its Bottom value reaches the adorner, as the gap used
        /// to offset the before and after lines.
        /// </summary>
        public static readonly DependencyProperty ItemsMarginProperty =
            DependencyProperty.Register(nameof(ItemsMargin), typeof(Thickness), typeof(OperationListDropBehavior),
                new FrameworkPropertyMetadata(new Thickness(50)));

        public Thickness ItemsMargin
        {
            get => (Thickness)GetValue(ItemsMarginProperty);
            set => SetValue(ItemsMarginProperty, value);
        }

        public static readonly DependencyProperty TargetBrushProperty =
            DependencyProperty.Register(nameof(TargetBrush), typeof(Brush), typeof(OperationListDropBehavior),
                new FrameworkPropertyMetadata(Brushes.DarkGray));

        public Brush TargetBrush
        {
            get => (Brush)GetValue(TargetBrushProperty);
            set => SetValue(TargetBrushProperty, value);
        }

        /// <summary>
        /// Receives an OperationDragData on drop; when the property is null the drop is ignored.
        /// </summary>
        public static readonly DependencyProperty OperateDropCommandProperty =
            DependencyProperty.Register(nameof(OperateDropCommand), typeof(ICommand), typeof(OperationListDropBehavior),
                new FrameworkPropertyMetadata(null));

        public ICommand OperateDropCommand
        {
            get => (ICommand)GetValue(OperateDropCommandProperty);
            set => SetValue(OperateDropCommandProperty, value);
        }


        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(OperationListDropBehavior),
                new FrameworkPropertyMetadata(true));

        public bool IsEnabled
        {
            get => (bool)GetValue(IsEnabledProperty);
            set => SetValue(IsEnabledProperty, value);
        }

        protected override void PreviewDragEnterEvent(FrameworkElement element, DragEventArgs e)
        {
            base.PreviewDragEnterEvent(element, e);
            if (!IsEnabled)
            {
                return;
            }

            ProcessDragEnter(element, e);
        }

        protected override void PreviewDragOverEvent(FrameworkElement element, DragEventArgs e)
        {
            base.PreviewDragOverEvent(element, e);
            if (!IsEnabled)
            {
                return;
            }

            ProcessDragEnter(element, e);
        }

        /// <summary>
        /// Every path past the IsEnabled check ends by marking the event handled, including file
        /// drops, whose effects are left untouched here.
        /// </summary>
        private void ProcessDragEnter(FrameworkElement element, DragEventArgs e)
        {
            if (!IsEnabled)
            {
                return;
            }
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var hasValidSourceType = e.Data.GetDataPresent(AcceptDataFormat);
                var cur = e.GetPosition(element);
                var nearestInfo = Nearest(cur, element.GetChildren<OperationItem>(), element);
                // Drops are accepted only when the data carries AcceptDataFormat, the event's
                // source is the element itself, and some OperationItem was found.
                if (hasValidSourceType && element == e.Source && nearestInfo != null)
                {
                    // For drags started by OperationListDragBehavior this is the list's
                    // SelectedItems collection.
                    var source = e.Data.GetData(AcceptDataFormat);

                    // Nothing may be placed before an item whose plugin is StartupStatePlugin.
                    if (nearestInfo.Value.Item1.Data.Plugin is StartupStatePlugin && nearestInfo.Value.Item2 == OperationTarget.InBefore)
                    {
                        e.Effects = DragDropEffects.None;
                    }
                    // 目标不支持Group能力，或者移动的节点自身或者目标节点PlugId包含自身，则不允许移动
                    else if (nearestInfo.Value.Item2 == OperationTarget.InItem
                        && ((source as IList)?.Contains(nearestInfo.Value.Item1.Data) == true
                            || !(nearestInfo.Value.Item1.Data.Plugin is IGroupPlugin)))
                    {
                        e.Effects = DragDropEffects.None;
                    }
                    else
                    {
                        // The adorner is built once and afterwards only retargeted; assigning the
                        // two properties redraws it because both affect rendering.
                        e.Effects = DragDropEffects.Move;

                        if (_adorner == null && element is not null)
                        {
                            _adorner = new DragLineAdorner(element, ItemsMargin, TargetBrush);
                        }

                        if (nearestInfo != null)
                        {
                            _adorner!.TargetElement = nearestInfo.Value.Item1;
                            _adorner.TargetType = nearestInfo.Value.Item2;
                        }
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Removes the marker so it does not linger after the pointer leaves; the next accepted
        /// drag-over creates a new one.
        /// </summary>
        protected override void PreviewDragLeaveEvent(FrameworkElement element, DragEventArgs e)
        {
            base.PreviewDragLeaveEvent(element, e);
            if (!IsEnabled)
            {
                return;
            }

            if (_adorner != null)
            {
                _adorner?.Dispose();
                _adorner = null;
            }
        }

        /// <summary>
        /// The marker is removed before anything else, so it disappears even when no target is
        /// found. The nearest item is recomputed at the drop point rather than taken from the last
        /// drag-over.
        /// </summary>
        protected override void PreviewDropEvent(FrameworkElement element, DragEventArgs e)
        {
            base.PreviewDropEvent(element, e);
            if (!IsEnabled)
            {
                return;
            }
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                if (_adorner != null)
                {
                    _adorner?.Dispose();
                    _adorner = null;
                }

                var source = e.Data.GetData(AcceptDataFormat);
                var cur = e.GetPosition(element);
                var nearestInfo = Nearest(cur, element.GetChildren<OperationItem>(), element);
                if (nearestInfo == null)
                {
                    return;
                }

                var target = nearestInfo.Value.Item1.Data;

                // Dragged items are passed as null when the payload is not an IList.
                var dragData = new OperationDragData(target, source is IList list ? list.Cast<OperateInfo>() : null, nearestInfo.Value.Item2);
                OperateDropCommand?.Execute(dragData);
            }
        }

        /// <summary>
        /// Returns the first item whose bounds contain the pointer as InItem. Otherwise it returns
        /// the item with the smallest sum of distances to its nearest vertical and horizontal
        /// edges, tagged InBefore when the pointer is above the item's top and InAfter in every
        /// other case. For a pointer at (10,5) and an item spanning 0 to 200 across and 20 to 50
        /// down, x = min(10,190) = 10, y = min(15,45) = 15, total 25, and the tag is InBefore. The
        /// strict comparison keeps the earlier item on ties.
        /// </summary>
        private (T, OperationTarget)? Nearest<T>(Point cur, IEnumerable<T> items, FrameworkElement element) where T : FrameworkElement
        {
            (T? item, double distance, OperationTarget type) = (null, double.MaxValue, OperationTarget.Item);
            foreach (var candidate in items)
            {
                var rect = new Rect(candidate.TranslatePoint(new Point(0, 0), element), new Size(candidate.ActualWidth, candidate.ActualHeight));
                if (rect.Contains(cur))
                {
                    (item, distance, type) = (candidate, 0, OperationTarget.InItem);
                    break;
                }

                var x = Math.Min(Math.Abs(cur.X - rect.Left), Math.Abs(cur.X - rect.Right));
                var y = Math.Min(Math.Abs(cur.Y - rect.Top), Math.Abs(cur.Y - rect.Bottom));
                var total = x + y;
                if (total < distance)
                {
                    (item, distance, type) = (candidate, total, cur.Y < rect.Top ? OperationTarget.InBefore : OperationTarget.InAfter);
                }
            }
            // The distance is still MaxValue only when there were no candidates, so null means no
            // OperationItem exists.
            return distance == double.MaxValue ? null : (item!, type);
        }
    }
}
