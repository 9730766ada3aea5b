// Stand-in for MaterialDesignThemes' HintAssist, written for this project from its callers: the hint attached to a control.
using System.Windows;

namespace MaterialDesignThemes.Wpf
{
    public static class HintAssist
    {
        public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
            "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static object GetHint(DependencyObject element) => element.GetValue(HintProperty);
    }
}
