/*
 * Lets an ItemsControl wrap each generated item in a SlideStepItem, a ContentControl that adds
 * Command and Title dependency properties, so styles and templates can bind a command and a title
 * per step.
 */
namespace Galsanex.Wpf.Views
{
	#region Namespaces

	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;

	#endregion


	#region SlideStepItemsControl class

	public class SlideStepItemsControl : ItemsControl
	{
		/// <summary>
		/// Supplies the wrapper created for items that need a container.
		/// </summary>
		protected override DependencyObject GetContainerForItemOverride()
		{
			return new SlideStepItem();
		}
	}

	#endregion


	#region SlideStepItem class

	public class SlideStepItem : ContentControl
	{
		#region Dependency Properties

		public ICommand Command
		{
			get { return (ICommand)GetValue(CommandProperty); }
			set { SetValue(CommandProperty, value); }
		}

		/// <summary>
		/// Defaults to null and has no change callback, so setting it has no effect beyond what
		/// bindings read.
		/// </summary>
		public static readonly DependencyProperty CommandProperty =
			DependencyProperty.Register(nameof(Command), typeof(ICommand),
				typeof(SlideStepItem), new PropertyMetadata(null));


		public string Title
		{
			get { return (string)GetValue(TitleProperty); }
			set { SetValue(TitleProperty, value); }
		}

		/// <summary>
		/// Also defaults to null.
		/// </summary>
		public static readonly DependencyProperty TitleProperty =
			DependencyProperty.Register(nameof(Title), typeof(string),
				typeof(SlideStepItem), new PropertyMetadata(null));

		#endregion
	}

	#endregion
}
