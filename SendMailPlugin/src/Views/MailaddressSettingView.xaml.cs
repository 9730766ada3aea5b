namespace SendMailPlugin.Views
{
    public partial class MailaddressSettingView
    {
        /// <summary>
        /// The base class comes from the XAML half of this partial class.
        /// </summary>
        public MailaddressSettingView()
        {
            InitializeComponent();
        }
    }
}
