namespace WelveMex.PausePlugin.Views
{
    public partial class SpecifiedTimeView
    {
        public SpecifiedTimeView()
        {
            InitializeComponent();
        }
    }
}
