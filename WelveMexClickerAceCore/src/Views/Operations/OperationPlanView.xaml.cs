/*
 * Forwards the control's Loaded and list GotFocus events to commands on an OperationPlanViewModel
 * data context, and answers GetControlImageEvent requests by drawing the inner OperationFlowGrid
 * onto a white bitmap. The constructor subscribes through its parameter while Dispose unsubscribes
 * through the injected property, so both must be the same aggregator for the handler to be
 * removed.
 */
using System;
using System.Windows.Controls;
using Unity;
using Prism.Events;
using System.Windows.Media.Imaging;
using WelveMex.ClickerAce.Core.PubSubEvents;
using System.Windows;
using WelveMex.ClickerAce.Core.Views.Commons;
using WelveMex.ClickerAce.Core.ViewModels.Operations;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    public partial class OperationPlanView : UserControl, IDisposable
    {
        [Dependency]
        public IEventAggregator EventAggregator { get; set; }

        public OperationPlanView(IEventAggregator eventAggregator)
        {
            InitializeComponent();

            eventAggregator.GetEvent<PubSubEvent<GetControlImageEvent>>().Subscribe(CopyControlImage);
        }

        public void Dispose()
        {
            EventAggregator.GetEvent<PubSubEvent<GetControlImageEvent>>().Unsubscribe(CopyControlImage);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as OperationPlanViewModel)?.OnLoadedCommand.Execute();
        }

        private void OperationList_GotFocus(object sender, RoutedEventArgs e)
        {
            (DataContext as OperationPlanViewModel)?.OperationListGotFocusCommand.Execute();
        }

        void CopyControlImage(GetControlImageEvent e)
        {
            // Every subscribed view receives each request; reference comparison of data contexts
            // leaves only the matching view to answer.
            if (this.DataContext != e.DataContext)
            {
                return;
            }

            UIElement uiElemSrc = OsViewUtils.GetAnyChild<OperationFlowGrid>(this.OPVControl);
            // DesiredSize comes from the last layout measure, and these device-independent units
            // become the pixel size at 96 DPI.
            double x = uiElemSrc.DesiredSize.Width;
            double y = uiElemSrc.DesiredSize.Height;

            //render white background and the inside control
            System.Windows.Media.DrawingVisual drawvisual = new System.Windows.Media.DrawingVisual();
            using (System.Windows.Media.DrawingContext context = drawvisual.RenderOpen())
            {
                // Painted first so transparent areas of the grid come out white in the Pbgra32
                // bitmap.
                context.DrawRectangle(System.Windows.Media.Brushes.White, null, new System.Windows.Rect(0, 0, x, y));
                context.DrawRectangle(new System.Windows.Media.BitmapCacheBrush(uiElemSrc), null, new System.Windows.Rect(0, 0, x, y));
            }

            //change drawvisual into rendertargetbitmap
            RenderTargetBitmap bitmap;
            // The casts truncate, so a width of 300.7 gives 300 pixels.
            bitmap = new RenderTargetBitmap((int)x, (int)y, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(drawvisual);

            // The image goes back to the publisher by being set on the shared event payload.
            e.ReturnImage = bitmap;
        }
    }
}
