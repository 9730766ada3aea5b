namespace WelveMex.PausePlugin.Views
{
    public partial class FixedTimeView
    {
        public FixedTimeView()
        {
            InitializeComponent();
        }
    }
}
