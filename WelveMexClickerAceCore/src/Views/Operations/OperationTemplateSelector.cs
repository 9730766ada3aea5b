using WelveMex.ClickerAce.Library.Operations;
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    public class OperationTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OperationTemplate { get; set; }
        public DataTemplate ConnectionTemplate { get; set; }

        /// <summary>
        /// Any item that is neither a step nor a connection throws, so new item types must be added
        /// here.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            switch (item)
            {
                case OperateInfo _: return OperationTemplate;
                case ConnectionData _: return ConnectionTemplate;
            }
            throw new NotSupportedException();
        }
    }
}
