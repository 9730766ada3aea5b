/*
 * Code-behind for the mail-sending view; its constructor only loads the XAML-defined controls
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace SendMailPlugin.SendMail.Views
{
    /// <summary>
    /// SendMailView.xaml の相互作用ロジック
    /// </summary>
    public partial class SendMailView : UserControl
    {
        public SendMailView()
        {
            InitializeComponent();
        }
    }
}
