/*
 * Presents a XAML-defined control through the IWinView and IView interfaces. Every interface
 * member is implemented explicitly and forwards to the matching inherited UserControl member, so
 * code holding only an interface reference reads and writes the same framework properties and
 * subscribes to the same events. These members are reachable only through an interface cast; the
 * control's normal API stays unchanged. The constructor only loads the XAML content.
 */
using DorneBex.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mvvm.Core;

namespace ELBELIA.Alta.Views.VectorImages;

public partial class Failure : UserControl, IWinView, IView
{
	object IWinView.Tag
	{
		get
		{
			return base.Tag;
		}
		set
		{
			base.Tag = value;
		}
	}

	/// <summary>
	/// Size and state members such as ActualWidth, IsFocused and IsVisible are exposed read-only
	/// because the framework computes them during layout and input.
	/// </summary>
	double IWinView.ActualWidth => base.ActualWidth;

	double IWinView.ActualHeight => base.ActualHeight;

	double IWinView.MinWidth
	{
		get
		{
			return base.MinWidth;
		}
		set
		{
			base.MinWidth = value;
		}
	}

	double IWinView.MaxWidth
	{
		get
		{
			return base.MaxWidth;
		}
		set
		{
			base.MaxWidth = value;
		}
	}

	double IWinView.MinHeight
	{
		get
		{
			return base.MinHeight;
		}
		set
		{
			base.MinHeight = value;
		}
	}

	double IWinView.MaxHeight
	{
		get
		{
			return base.MaxHeight;
		}
		set
		{
			base.MaxHeight = value;
		}
	}

	bool IWinView.IsFocused => base.IsFocused;

	bool IWinView.IsVisible => base.IsVisible;

	Visibility IWinView.Visibility
	{
		get
		{
			return base.Visibility;
		}
		set
		{
			base.Visibility = value;
		}
	}

	HorizontalAlignment IWinView.HorizontalAlignment
	{
		get
		{
			return base.HorizontalAlignment;
		}
		set
		{
			base.HorizontalAlignment = value;
		}
	}

	VerticalAlignment IWinView.VerticalAlignment
	{
		get
		{
			return base.VerticalAlignment;
		}
		set
		{
			base.VerticalAlignment = value;
		}
	}

	Thickness IWinView.Margin
	{
		get
		{
			return base.Margin;
		}
		set
		{
			base.Margin = value;
		}
	}

	/// <summary>
	/// The add and remove accessors hand the delegate straight to the control's own event, so a
	/// handler removed through the interface detaches the same subscription.
	/// </summary>
	event DependencyPropertyChangedEventHandler IWinView.DataContextChanged
	{
		add
		{
			base.DataContextChanged += value;
		}
		remove
		{
			base.DataContextChanged -= value;
		}
	}

	event MouseButtonEventHandler IWinView.MouseDown
	{
		add
		{
			base.MouseDown += value;
		}
		remove
		{
			base.MouseDown -= value;
		}
	}

	event MouseButtonEventHandler IWinView.MouseUp
	{
		add
		{
			base.MouseUp += value;
		}
		remove
		{
			base.MouseUp -= value;
		}
	}

	event DependencyPropertyChangedEventHandler IWinView.IsVisibleChanged
	{
		add
		{
			base.IsVisibleChanged += value;
		}
		remove
		{
			base.IsVisibleChanged -= value;
		}
	}

	/// <summary>
	/// Sets the same DataContext that the IWinView DataContextChanged event reports on, so both
	/// interfaces see one value.
	/// </summary>
	object IView.DataContext
	{
		get
		{
			return base.DataContext;
		}
		set
		{
			base.DataContext = value;
		}
	}

	public Failure()
	{
		InitializeComponent();
	}
}
