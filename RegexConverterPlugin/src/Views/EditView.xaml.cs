using System.Windows.Controls;

namespace RegexConverterPlugin.Views
{
	/// <summary>
	/// Editor of the text conversion step; its view model is RegexConverterPlugin.ViewModels.EditViewModel.
	/// </summary>
	public partial class EditView : UserControl
	{
		public EditView()
		{
			InitializeComponent();
		}
	}
}
