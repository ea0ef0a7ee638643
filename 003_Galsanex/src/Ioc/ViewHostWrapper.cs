/*
 * Forwards every view host and navigation member to the ViewHost property, so callers can hold one
 * object while the host behind it is assigned later or swapped. ViewHost starts null, so it must
 * be set before any member other than TryGetViewTitle is used, or that call throws a null
 * reference error.
 */
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.Ioc;

/// <summary>
/// This is used to wrap calls from a view to the view host
/// </summary>
public class ViewHostWrapper : IViewHost, IViewNavigation
{
	/// <summary>
	/// Gets or sets the wrapped view host.
	/// </summary>
	public IViewHost ViewHost { get; set; } = default!;

	/// <inheritdoc />
	public event EventHandler? Closing
	{
		// Handlers are attached to the host that is current at subscription time, so a handler
		// added before the host is replaced stays on the old host.
		add => ViewHost.Closing += value;
		remove => ViewHost.Closing -= value;
	}

	/// <inheritdoc />
	public event EventHandler? InvalidateTitle
	{
		add => ViewHost.InvalidateTitle += value;
		remove => ViewHost.InvalidateTitle -= value;
	}

	/// <inheritdoc />
	public event EventHandler? ScreenChanged
	{
		add => ViewHost.ScreenChanged += value;
		remove => ViewHost.ScreenChanged -= value;
	}

	/// <inheritdoc />
	public ScreenChangeMessage CurrentScreen => ViewHost.CurrentScreen;

	/// <inheritdoc />
	public bool HasView => ViewHost.HasView;

	/// <inheritdoc />
	public bool IsNavigatingHome => ViewHost.IsNavigatingHome;

	/// <inheritdoc />
	public bool IsNotificationVisible => ViewHost.IsNotificationVisible;

	/// <inheritdoc />
	public ICommand NavigateBackCommand => ViewHost.NavigateBackCommand;

	/// <inheritdoc />
	public IReadOnlyList<ScreenChangeMessage> Stack => ViewHost.Stack;

	/// <inheritdoc />
	public int ViewStackCount => ViewHost.ViewStackCount;

	/// <inheritdoc />
	public bool CanNavigateBack() => ViewHost.CanNavigateBack();

	/// <inheritdoc />
	public Task HideView(ScreenRequest request) => ViewHost.HideView(request);

	/// <inheritdoc />
	public Task<bool> NavigateHome() => ViewHost.NavigateHome();

	/// <inheritdoc />
	public Task ShowView(ScreenRequest request) => ViewHost.ShowView(request);

	/// <inheritdoc />
	public void NotifyClosing() => ViewHost.NotifyClosing();

	/// <inheritdoc />
	public void RaiseInvalidateTitle() => ViewHost.RaiseInvalidateTitle();

	/// <inheritdoc />
	public void Register<TViewModel, TView>()
		where TViewModel : ViewModelBase
		where TView : IView => ViewHost.Register<TViewModel, TView>();

	/// <inheritdoc />
	public bool TryGetViewTitle(out string? title)
	{
		// This is the only member that tolerates an unset host, reporting no title instead of
		// throwing.
		if (ViewHost != null)
		{
			return ViewHost.TryGetViewTitle(out title);
		}

		title = null;
		return false;
	}
}
