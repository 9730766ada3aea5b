/*
 * Code-behind for the mail-receive view; its constructor only loads the XAML.
 */
namespace WelveMex.PausePlugin.Views
{
    public partial class MailReceiveView
    {

        public MailReceiveView()
        {
            InitializeComponent();
        }
    }
}
