/*
 * Carries a data context set at construction and a settable ReturnImage that a handler can fill.
 */
using System.Windows.Media.Imaging;
using Prism.Events;

namespace WelveMex.ClickerAce.Core.PubSubEvents
{
  internal class GetControlImageEvent
  {
    public GetControlImageEvent(object dataContext)
    {
      DataContext = dataContext;
    }

    public object DataContext { get; }

    public BitmapSource ReturnImage { get; set; }
  }
}
