/*
 * Code-behind for a WPF user control whose only logic is building its XAML content in the
 * constructor.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.Wpf;

namespace Galsanex.Wpf.Views
{
	/// <summary>
	/// A user control.
	/// </summary>
	public partial class WorkspaceListView : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// InitializeComponent creates the XAML-declared elements.
		/// </summary>
		public WorkspaceListView()
		{
			InitializeComponent();            
		}
    }
}
