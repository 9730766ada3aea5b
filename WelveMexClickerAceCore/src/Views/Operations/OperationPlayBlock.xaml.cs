using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Core.Views.Commons;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    /// <summary>
    /// Interaction logic for OperationPlayBlock.xaml
    /// </summary>
    public partial class OperationPlayBlock : UserControl, IDisposable
    {
        /// <summary>
        /// Serialises the background tasks queued by UpdatePlayBlock so rectangle updates run one
        /// at a time.
        /// </summary>
        private object LockUpdatePlayBlock { get; } = new object();

        CompositeDisposable ReactiveDisposable = new CompositeDisposable();
        public OperationPlayBlock()
        {
            IsShowArea = new ReactiveProperty<bool>(false).AddTo(ReactiveDisposable);
            RunnableRect = new ReactiveProperty<Rect>().AddTo(ReactiveDisposable);
            ViewChangeCommand = new AsyncReactiveCommand().AddTo(ReactiveDisposable);
            // Every source of change goes through this command, so item moves, item swaps and
            // canvas resizes all end in the same recompute.
            ViewChangeCommand.Subscribe(o => UpdatePlayBlock()).AddTo(ReactiveDisposable);

            StartItem = new ReactiveProperty<OperationItem>().AddTo(ReactiveDisposable);
            // StartItemProperty is passed by value, so the property assigned inside OnItemChanged
            // is never stored back here; only the disposable keeps the subscription.
            StartItem.Subscribe(o => OnItemChanged(StartItemProperty, StartItemDisposable, o)).AddTo(ReactiveDisposable);
            
            StopItem = new ReactiveProperty<OperationItem>().AddTo(ReactiveDisposable);
            StopItem.Subscribe(o => OnItemChanged(StopItemProperty, StopItemDisposable, o)).AddTo(ReactiveDisposable);

            InitializeComponent();
        }

        public void Dispose()
        {
            ReactiveDisposable.Dispose();
        }

        public static readonly DependencyProperty OperationViewProperty =
            DependencyProperty.Register(nameof(OperationView), typeof(ItemsControl), typeof(OperationPlayBlock),
                new FrameworkPropertyMetadata(null, (sender, e) =>
                {
                    if (sender is OperationPlayBlock control)
                    {
                        control.UpdatePlayBlock();
                    }
                }));

        public ItemsControl OperationView
        {
            get => (ItemsControl)GetValue(OperationViewProperty);
            set => SetValue(OperationViewProperty, value);
        }

        public static readonly DependencyProperty StartPositionProperty =
            DependencyProperty.Register(nameof(StartPosition), typeof(OperateInfo), typeof(OperationPlayBlock),
                new FrameworkPropertyMetadata(null, (sender, e) =>
                {
                    OperationPlayBlock control = sender as OperationPlayBlock;
                    if (control is null) return;
                    if (object.Equals(e.NewValue, e.OldValue)) return;
                    // ContainerFromItem returns null until the step's container is generated, as
                    // does a missing OperationView, and then StartItem stays null until the
                    // position is set again.
                    control.StartItem.Value = OsViewUtils.GetAnyChild<OperationItem>(control.OperationView?.ItemContainerGenerator.ContainerFromItem(
                        control.OperationView?.Items.OfType<OperateInfo>().Where(c => c == control.StartPosition).FirstOrDefault()));
                }));

        public OperateInfo StartPosition
        {
            get => (OperateInfo)GetValue(StartPositionProperty);
            set => SetValue(StartPositionProperty, value);
        }

        public static readonly DependencyProperty StopPositionProperty =
            DependencyProperty.Register(nameof(StopPosition), typeof(OperateInfo), typeof(OperationPlayBlock),
                new FrameworkPropertyMetadata(null, (sender, e) =>
                {
                    OperationPlayBlock control = sender as OperationPlayBlock;
                    if (control is null) return;
                    if (object.Equals(e.NewValue, e.OldValue)) return;
                    control.StopItem.Value = OsViewUtils.GetAnyChild<OperationItem>(control.OperationView?.ItemContainerGenerator.ContainerFromItem(
                        control.OperationView?.Items.OfType<OperateInfo>().Where(c => c == control.StopPosition).FirstOrDefault()));
                }));

        public OperateInfo StopPosition
        {
            get => (OperateInfo)GetValue(StopPositionProperty);
            set => SetValue(StopPositionProperty, value);
        }

        public ReactiveProperty<bool> IsShowArea { get; private set; }

        public ReactiveProperty<Rect> RunnableRect { get; private set; }

        /// <summary>
        /// The visual item of the start step; its Rect gives the top-left corner of the run range.
        /// </summary>
        private ReactiveProperty<OperationItem> StartItem { get; set; }
        private ReactiveProperty<PropertyChangedEventArgs> StartItemProperty { get; set; }
        /// <summary>
        /// Created on first use and added to ReactiveDisposable, so control disposal also ends the
        /// current item subscription.
        /// </summary>
        private CompositeDisposable StartItemDisposable
        {
            get
            {
                if (_startItemDisposable is null)
                {
                    _startItemDisposable = new CompositeDisposable().AddTo(ReactiveDisposable);
                }
                return _startItemDisposable;
            }
        }
        private CompositeDisposable _startItemDisposable;

        /// <summary>
        /// The visual item of the stop step; its Rect gives the bottom-right corner of the run
        /// range.
        /// </summary>
        private ReactiveProperty<OperationItem> StopItem { get; set; }
        private ReactiveProperty<PropertyChangedEventArgs> StopItemProperty { get; set; }
        private CompositeDisposable StopItemDisposable
        {
            get
            {
                if (_stopItemDisposable is null)
                {
                    _stopItemDisposable = new CompositeDisposable().AddTo(ReactiveDisposable);
                }
                return _stopItemDisposable;
            }
        }
        private CompositeDisposable _stopItemDisposable;

        private AsyncReactiveCommand ViewChangeCommand { get; set; }

        private void OperationItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(OperationItem.Position):
                case nameof(OperationItem.Rect):
                    UpdatePlayBlock();
                    break;
            }
        }

        /// <summary>
        /// Drops the subscription to the previous item before watching the new one, so only the
        /// current item can trigger updates; a null item still forces a recompute.
        /// </summary>
        private void OnItemChanged(ReactiveProperty<PropertyChangedEventArgs> rxObject, CompositeDisposable rxDisposable, OperationItem item)
        {
            rxDisposable.Clear();
            if (item is not null)
            {
                rxObject = item.PropertyChangedAsObservable().ToReactiveProperty().AddTo(rxDisposable);
                rxObject.Subscribe(OnItemPropertyChanged).AddTo(rxDisposable);
            }
            ViewChangeCommand.Execute();
        }
        private void OnItemPropertyChanged(PropertyChangedEventArgs e)
        {
            // An event with no property name means any property may have changed, but it is
            // ignored here.
            if (e is null || e.PropertyName is null) return;
            switch (e.PropertyName)
            {
                case nameof(OperationItem.Position):
                case nameof(OperationItem.Rect):
                    ViewChangeCommand.Execute();
                    break;
            }
        }

        /// <summary>
        /// Walks up the visual tree until it reaches a Canvas and caches it; with no Canvas
        /// ancestor, GetParent eventually returns null and the loop never ends.
        /// </summary>
        private Canvas ParentCanvas
        {
            get
            {
                if (_parentCanvas is null)
                {
                    DependencyObject parent = this;
                    do
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    } while (parent is not Canvas);
                    _parentCanvas = parent as Canvas;
                    // Hooked once, when first found, so canvas resizes recompute the range when
                    // the stop item is missing.
                    _parentCanvas.SizeChanged += (s, e) => ViewChangeCommand.Execute();
                }
                return _parentCanvas;
            }
        }
        private Canvas _parentCanvas;

        /// <summary>
        /// Runs on a pool thread but does all work through Dispatcher.Invoke, because the
        /// properties and visuals belong to the UI thread.
        /// </summary>
        private Task UpdatePlayBlock()
        {
            return Task.Run(() =>
            {
                lock (LockUpdatePlayBlock)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        IsShowArea.Value =
                            OperationView is not null
                            &&
                            (StartPosition is not null && StopPosition is not null);
                        // The range is hidden unless both positions and the view are set; the
                        // rectangle keeps its last value while hidden.
                        if (!IsShowArea.Value) return;

                        var topLeft = StartItem.Value?.Rect.TopLeft ?? new Point(0, 0);
                        // A missing item falls back to the canvas edge, so an unresolved start or
                        // stop step stretches the range to the canvas corner.
                        var bottomRight = StopItem.Value?.Rect.BottomRight ?? new Point(ParentCanvas.ActualWidth, ParentCanvas.ActualHeight);
                        // Pads the box outward, 10 left and 12 up, then 12 right and 10 down;
                        // start (50,40) and stop (200,90) give (40,28) to (212,100).
                        topLeft.Offset(-10, -12);
                        bottomRight.Offset(12, 10);

                        RunnableRect.Value = new Rect(topLeft, bottomRight);
                    });
                }
            });
        }
    }
}
