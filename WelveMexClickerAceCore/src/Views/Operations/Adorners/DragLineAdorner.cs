/*
 * Draws a dashed drop-position marker over an adorned element during a drag. The marker is either
 * a translucent outlined rectangle around the target item or a short horizontal line just above or
 * below it. The adorner adds itself to the adorned element's adorner layer when constructed and
 * removes itself in Dispose, so every instance must be disposed before it disappears. Both
 * dependency properties use AffectsRender, so changing TargetElement or TargetType makes OnRender
 * draw again against the new target.
 */
using WelveMex.ClickerAce.Library.Operations;
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Core.Views.Operations.Adorners
{
    public class DragLineAdorner : Adorner, IDisposable
    {
        /// <summary>
        /// Element whose position is marked; while it is null (the default) OnRender draws nothing.
        /// </summary>
        public static readonly DependencyProperty TargetElementProperty =
            DependencyProperty.Register(nameof(TargetElement), typeof(FrameworkElement), typeof(DragLineAdorner),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        public FrameworkElement TargetElement
        {
            get => (FrameworkElement)GetValue(TargetElementProperty);
            set => SetValue(TargetElementProperty, value);
        }

        /// <summary>
        /// Chooses between the rectangle (InItem, the default) and the line above or below the
        /// target.
        /// </summary>
        public static readonly DependencyProperty TargetTypeProperty =
            DependencyProperty.Register(nameof(TargetType), typeof(OperationTarget), typeof(DragLineAdorner),
                new FrameworkPropertyMetadata(OperationTarget.InItem, FrameworkPropertyMetadataOptions.AffectsRender));

        public OperationTarget TargetType
        {
            get => (OperationTarget)GetValue(TargetTypeProperty);
            set => SetValue(TargetTypeProperty, value);
        }

        /// <summary>
        /// The adorned element needs an adorner layer somewhere above it in the visual tree.
        /// GetAdornerLayer returns null otherwise, and the Add call would then throw. Hit testing
        /// is switched off so the marker does not become the element under the pointer during the
        /// drag.
        /// </summary>
        public DragLineAdorner(UIElement adornedElement, Thickness itemsMargin, Brush targetBrush) : base(adornedElement)
        {
            IsHitTestVisible = false;

            _itemsMargin = itemsMargin;
            _targetBrush = targetBrush;
            _layer = AdornerLayer.GetAdornerLayer(adornedElement);
            _layer.Add(this);
        }

        public void Dispose()
        {
            _layer.Remove(this);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (TargetElement == null)
            {
                return;
            }

            var pen = new Pen(_targetBrush, 2)
            {
                DashStyle = DashStyles.Dash
            };

            // Target origin in the adorned element's coordinates, so the marker lines up with the
            // item even when it sits deep inside child panels.
            var relation = TargetElement.TranslatePoint(new Point(0, 0), AdornedElement);
            if (TargetType == OperationTarget.InItem)
            {
                // Drawing a translucent copy leaves the caller's brush untouched and keeps the pen
                // at full opacity. A frozen brush such as the DarkGray default would throw if its
                // Opacity were set directly.
                var brush = _targetBrush.Clone();
                brush.Opacity = 0.2;
                var rect = new Rect(relation, new Size(TargetElement.ActualWidth, TargetElement.ActualHeight));
                // Grows the rectangle by 2 on each side, matching the pen width, so the outline
                // sits just outside the item.
                rect.Inflate(2, 2);
                drawingContext.DrawRectangle(brush, pen, rect);
            }
            else
            {
                // With relation.Y = 40, ActualHeight = 30 and a bottom margin of 5, InBefore gives
                // y = 40 - 5 - 1 = 34 and InAfter gives y = 40 + 30 + 5 + 1 = 76. Any other value
                // leaves y at 0, the top of the adorned element.
                double y = 0;
                switch (TargetType)
                {
                    case OperationTarget.InBefore:
                        y = relation.Y - _itemsMargin.Bottom - 1;
                        break;

                    case OperationTarget.InAfter:
                        y = relation.Y + TargetElement.ActualHeight + _itemsMargin.Bottom + 1;
                        break;
                }
                // The line always starts at the target's left edge and is a fixed 100 units long,
                // whatever the item's width.
                drawingContext.DrawLine(pen,
                    new Point(relation.X, y),
                    new Point(relation.X + 100, y));
            }
        }

        private AdornerLayer _layer;
        private Thickness _itemsMargin;
        private Brush _targetBrush;
    }
}
