// Stand-in for Prism's default DialogWindow, written for this project from its callers.
using System.Windows;
using System.Windows.Data;

namespace Prism.Services.Dialogs
{
    /// <summary>The default dialog host: sized to its content, centred on its owner, titled by the view model's Title.</summary>
    public class DialogWindow : Window, IDialogWindow
    {
        public DialogWindow()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetBinding(TitleProperty, new Binding(nameof(IDialogAware.Title)));
        }

        public IDialogResult Result { get; set; }
    }
}
