using WelveMex.ClickerAce.Library.Operations;
using System.Windows;
using System.Windows.Controls;

namespace WelveMex.ClickerAce.Core.Views.Operations
{
    public class OperationListViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NormalTemplate { get; set; }
        public DataTemplate GroupTemplate { get; set; }

        /// <summary>
        /// Groups get their own template; everything else, including null, falls back to
        /// NormalTemplate.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is OperateGroupInfo)
            {
                return GroupTemplate;
            }
            return NormalTemplate;
        }
    }
}
