/*
 * WPF value converter that shows an operation's flow title; any value that is not an IOperateInfo,
 * null included, converts to null, and converting back always returns null.
 */
using WelveMex.ClickerAce.Plugin.Operations;
using System;
using System.Globalization;
using System.Windows.Data;

namespace WelveMex.ClickerAce.Builtin.Plugin.ConditionalBranch.Converts
{
    public class OperateToFlowTitleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as IOperateInfo)?.FlowTitle;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
