namespace Galsanex.Wpf.Views
{
	#region Using Directives

	using System.Windows.Controls;

	#endregion
	/// <summary>
	///     Interaction logic for MenuToastNotification.xaml
	/// </summary>
	public partial class MenuToastNotification
	{
		#region Constructors

		/// <summary>
		///     Initializes a new instance of the <see cref="MenuToastNotification" /> class.
		/// </summary>
		public MenuToastNotification()
		{
			// Its base class comes from the XAML root; it is not an IView.
			InitializeComponent();
		}

		#endregion
	}
}
