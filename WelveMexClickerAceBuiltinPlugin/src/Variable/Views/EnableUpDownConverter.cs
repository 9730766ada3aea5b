/*
 * Decides whether an item can move up or down in its list: values[0] is the item, values[1] the
 * list, and the parameter Up or Down picks the check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace WelveMex.ClickerAce.Builtin.Plugin.Variable.Views
{
    public class EnableUpDownConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2)
            {
                if (values[1] is System.Collections.IList items)
                {
                    // With three items, index 0 gives Up false and Down true, and index 2 gives Up
                    // true and Down false. An item that is missing gets index -1, which gives Up
                    // false and Down true.
                    int index = items.IndexOf(values[0]);
                    if (parameter is string par)
                    {
                        switch (par)
                        {
                            case "Up":
                                return index >= 1;
                            case "Down":
                                return index + 1 < items.Count;
                        }
                    }
                }
            }
            // Fewer than two values, a second value that is not a list, or an unknown parameter
            // all give false.
            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
