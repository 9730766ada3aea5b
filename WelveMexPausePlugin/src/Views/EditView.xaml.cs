namespace WelveMex.PausePlugin.Views
{
    public partial class EditView
    {
        public EditView()
        {
            InitializeComponent();
        }
    }
}
