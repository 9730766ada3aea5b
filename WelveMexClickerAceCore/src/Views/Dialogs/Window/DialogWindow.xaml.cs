using Prism.Services.Dialogs;

namespace WelveMex.ClickerAce.Core.Views.Dialogs.Window
{
    /// <summary>
    /// The window every dialog is shown in: the view model's Title and IconSource, the dialog view as
    /// content (the views show their own buttons).
    /// </summary>
    public partial class DialogWindow : System.Windows.Window, IDialogWindow
    {
        public DialogWindow()
        {
            InitializeComponent();
        }

        public IDialogResult Result { get; set; }
    }
}
