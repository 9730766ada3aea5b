using WelveMex.ClickerAce.Library.Operations;
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    public class OperationStyleSelector : StyleSelector
    {
        public Style OperationStyle { get; set; }
        public Style ConnectionStyle { get; set; }

        /// <summary>
        /// Must stay in step with OperationTemplateSelector, since both cover the same item types.
        /// </summary>
        public override Style SelectStyle(object item, DependencyObject container)
        {
            switch (item)
            {
                case OperateInfo _: return OperationStyle;
                case ConnectionData _: return ConnectionStyle;
            }
            throw new NotSupportedException();
        }
    }
}
