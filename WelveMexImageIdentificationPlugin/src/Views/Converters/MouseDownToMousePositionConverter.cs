/*
 * Turns each mouse event into the pointer position relative to the element the converter is
 * attached to, for use in reactive bindings.
 */
using System.Windows.Input;
using System.Windows;
using System.Reactive.Linq;
using System;

using Reactive.Bindings.Interactivity;

namespace WelveMex.ImageIdentificationPlugin.Views.Converters
{
  public class MouseDownToMousePositionConverter : ReactiveConverter<MouseEventArgs, Point>
  {
      protected override IObservable<Point> OnConvert(IObservable<MouseEventArgs> source)
      {
         return source.Select( x => x.GetPosition( (IInputElement)AssociateObject) );
      }
   }
}
