using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WelveMex.ClickerAce.Core.Views.Operations;
using WelveMex.ClickerAce.Library.Operations;

namespace WelveMex.ClickerAce.Core.Views.Commons
{
    /// <summary>
    /// Draws one connection of the flow, from the source item's connector to the target item's,
    /// in the coordinates of the flow grid.
    /// </summary>
    public class OperationConnection : FrameworkElement
    {
        /// <summary>
        /// Length of the straight piece each end runs out of its connector before the bend, in
        /// device-independent units.
        /// </summary>
        private const double StubLength = 12;

        /// <summary>
        /// Changing Data moves the PropertyChanged subscription from the old value to the new one,
        /// so a replaced Data stops redrawing this view.
        /// </summary>
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register(
            nameof(Data), typeof(ConnectionData), typeof(OperationConnection),
            new FrameworkPropertyMetadata(null, (sender, e) =>
            {
                if (sender is not OperationConnection view)
                    return;

                if (e.OldValue is ConnectionData oldData)
                    oldData.PropertyChanged -= view.Data_PropertyChanged;
                if (e.NewValue is ConnectionData newData)
                    newData.PropertyChanged += view.Data_PropertyChanged;

                // Both ends are looked up again. Before the view is in an ItemsControl the lookup
                // yields null, and Loaded repeats it.
                view.OnSourceUpdate();
                view.OnTargetUpdate();
            }));

        private OperationItem _sourceItem;
        private OperationItem _targetItem;

        public OperationConnection()
        {
            // The line is only drawn, so hit testing is off and clicks reach the items beneath it.
            IsHitTestVisible = false;
            // Containers may not exist yet when Data is set. Looking the ends up again once the
            // view is loaded picks them up.
            Loaded += (s, e) =>
            {
                OnSourceUpdate();
                OnTargetUpdate();
            };
        }

        public ConnectionData Data
        {
            get => (ConnectionData)GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

        /// <summary>
        /// Finds the item of the connection's source again and redraws.
        /// </summary>
        public void OnSourceUpdate()
        {
            _sourceItem = Follow(_sourceItem, FindItem(Data?.Source));
            InvalidateVisual();
        }

        /// <summary>
        /// Finds the item of the connection's target again and redraws.
        /// </summary>
        public void OnTargetUpdate()
        {
            _targetItem = Follow(_targetItem, FindItem(Data?.Target));
            InvalidateVisual();
        }

        private OperationItem FindItem(OperateInfo op)
        {
            // Null when there is no operation or no ItemsControl ancestor.
            if (op == null)
                return null;
            return this.GetParent<ItemsControl>()?.ItemContainerGenerator.ContainerFromItem(op).GetAnyChild<OperationItem>();
        }

        /// <summary>
        /// Moves the position watch from the old item to the new one.
        /// </summary>
        private OperationItem Follow(OperationItem oldItem, OperationItem newItem)
        {
            // Unsubscribing first means an item no longer an end stops redrawing this view. When
            // old and new are the same item, the handler stays subscribed once.
            if (oldItem != null)
                oldItem.PropertyChanged -= Item_PropertyChanged;
            if (newItem != null)
                newItem.PropertyChanged += Item_PropertyChanged;
            return newItem;
        }

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change on an end item redraws; the path is rebuilt from the current Rect and
            // Position on every render.
            InvalidateVisual();
        }

        private void Data_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Source and Target need a fresh item lookup. Any other property, such as an
            // orientation or the type, only changes the drawing.
            switch (e.PropertyName)
            {
                case nameof(ConnectionData.Source):
                    OnSourceUpdate();
                    break;
                case nameof(ConnectionData.Target):
                    OnTargetUpdate();
                    break;
                default:
                    InvalidateVisual();
                    break;
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            // Connector points are taken in the grid's coordinates and then translated into this
            // element's coordinates.
            var grid = this.GetParent<OperationFlowGrid>();
            // Nothing is drawn until both end items are found.
            if (Data == null || _sourceItem == null || _targetItem == null || grid == null)
                return;

            // Each end leaves its item by a short stub in the direction of its connector; the stubs
            // are joined by one bend.
            var start = grid.TranslatePoint(GetConnector(_sourceItem, Data.SourceOrientation), this);
            var end = grid.TranslatePoint(GetConnector(_targetItem, Data.TargetOrientation), this);
            var startStub = start + GetDirection(Data.SourceOrientation) * StubLength;
            var endStub = end + GetDirection(Data.TargetOrientation) * StubLength;
            // A vertical source stub turns at the end stub's height, otherwise at the start stub's
            // X. Example: source Bottom with startStub (10, 32) and endStub (50, 80) gives a bend
            // at (10, 80).
            var bend = IsVertical(Data.SourceOrientation)
                ? new Point(startStub.X, endStub.Y)
                : new Point(endStub.X, startStub.Y);

            // Both failure kinds share the red pen; every other type is gray.
            var isFailure = Data.Type == ConnectionType.Failure || Data.Type == ConnectionType.FailureReverse;
            var pen = new Pen(isFailure ? Brushes.IndianRed : Brushes.DimGray, 1.5);

            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                // The path is open and unfilled; only its stroke is drawn.
                context.BeginFigure(start, false, false);
                context.PolyLineTo(new[] { startStub, bend, endStub, end }, true, true);
            }
            geometry.Freeze();
            drawingContext.DrawGeometry(null, pen, geometry);

            // Arrow head at the target, pointing into the item.
            var back = GetDirection(Data.TargetOrientation) * 6;
            // Half-width at right angles to the stub. Example: target Top gives back (0, -6) and
            // side (3.6, 0). The tip is at the connector, with its base 6 units outside the item.
            var side = new Vector(-back.Y, back.X) * 0.6;
            var arrow = new StreamGeometry();
            using (var context = arrow.Open())
            {
                context.BeginFigure(end, true, true);
                context.PolyLineTo(new[] { end + back + side, end + back - side }, true, true);
            }
            arrow.Freeze();
            // Filled with the line's brush and no outline.
            drawingContext.DrawGeometry(pen.Brush, null, arrow);
        }

        private static Point GetConnector(OperationItem item, ConnectorOrientation orientation)
        {
            // A connector sits on an edge of the item's Rect, lined up with Position on the other
            // axis. An unlisted orientation uses Position itself.
            var rect = item.Rect;
            var position = item.Position;
            switch (orientation)
            {
                case ConnectorOrientation.Top: return new Point(position.X, rect.Top);
                case ConnectorOrientation.Bottom: return new Point(position.X, rect.Bottom);
                case ConnectorOrientation.Left: return new Point(rect.Left, position.Y);
                case ConnectorOrientation.Right: return new Point(rect.Right, position.Y);
                default: return position;
            }
        }

        private static Vector GetDirection(ConnectorOrientation orientation)
        {
            // An unlisted orientation gives a zero vector, so its stub and arrow head collapse
            // onto the connector.
            switch (orientation)
            {
                case ConnectorOrientation.Top: return new Vector(0, -1);
                case ConnectorOrientation.Bottom: return new Vector(0, 1);
                case ConnectorOrientation.Left: return new Vector(-1, 0);
                case ConnectorOrientation.Right: return new Vector(1, 0);
                default: return new Vector(0, 0);
            }
        }

        /// <summary>
        /// Left, Right and any other value count as horizontal.
        /// </summary>
        private static bool IsVertical(ConnectorOrientation orientation)
            => orientation == ConnectorOrientation.Top || orientation == ConnectorOrientation.Bottom;
    }
}
