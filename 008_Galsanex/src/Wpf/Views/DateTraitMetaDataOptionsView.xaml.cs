using System.Windows.Controls;

namespace Galsanex.Wpf.Views
{
    /// <summary>
    /// Interaction logic for DateTraitMetaDataOptionsView.xaml
    /// </summary>
    public partial class DateTraitMetaDataOptionsView : UserControl
	{
		/// <summary>
		/// No code-behind logic; the view is defined entirely in XAML.
		/// </summary>
		public DateTraitMetaDataOptionsView()
		{
			InitializeComponent();
		}
	}
}
