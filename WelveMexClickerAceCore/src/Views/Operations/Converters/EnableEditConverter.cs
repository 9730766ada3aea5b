using WelveMex.ClickerAce.Library.Operations;
using WelveMex.ClickerAce.Plugin;
using WelveMex.ClickerAce.Plugin.Interfaces;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace WelveMex.ClickerAce.Core.Views.Operations.Converters
{
    public class EnableEditConverter : IValueConverter
    {
        /// <summary>
        /// Returns whether the step can be edited; a null or non-step value is treated as not
        /// editable.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var op = value as OperateInfo;
            if (op is null) return false;

            // A group backed by a group plugin is judged by its own plugin; other groups: empty is
            // not editable, one child defers to that child, several always are.
            if (op.Plugin is not IGroupPlugin)
            {
                if (op is OperateGroupInfo groupItem)
                {
                    switch (groupItem.Children.Count)
                    {
                        case 0:
                            return false;

                        case 1:
                            op = groupItem.Children.First();
                            break;

                        default:
                            return true;
                    }
                }
            }
            return op.Plugin is IEditablePlugin;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotImplementedException();
    }
}
