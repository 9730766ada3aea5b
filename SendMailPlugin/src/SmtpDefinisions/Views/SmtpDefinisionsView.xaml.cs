namespace SendMailPlugin.SmtpDefinisions.Views
{
    public partial class SmtpDefinisionsView
    {
        /// <summary>
        /// The base class comes from the XAML half of this partial class.
        /// </summary>
        public SmtpDefinisionsView()
        {
            InitializeComponent();
        }
    }
}
