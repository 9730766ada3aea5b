using System.Windows.Controls;

namespace CalcConverterPlugin.Views
{
    /// <summary>
    /// Wraps an editor's content and adds its Help/OK/Cancel buttons (bound to the editor base's commands).
    /// </summary>
    public partial class DialogBase : ContentControl
    {
        public DialogBase()
        {
            InitializeComponent();
        }
    }
}
