using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

using Galsanex.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// Screen message for viewing about information
/// </summary>
[RouteHost]
[ScreenMessage]
public class AboutMessage : ScreenChangeMessage<AboutViewModel>, IRoutableScreenRequest
{
	#region Members

	/// <summary>
	/// Route for this screen.
	/// </summary>
	public string RouteName { get; } = "About";

	#endregion

	/// <summary>
	/// Create a new about screen message
	/// </summary>
	public AboutMessage()
		: base( ViewContext.Application )
	{
		Type = ScreenRequestType.View;
		NewInstance = false;
	}

	#region Methods

	protected override async Task ShowScreen()
	{
		await base.ShowScreen();

		if ( ViewModel is not null )
		{
			// Refresh runs only after the base class has shown the screen, because ViewModel may
			// not be set until then.
			await ViewModel.Refresh();
		}
	}

	#region Parsing protocol methods

	/// <summary>
	/// Create an about screen message from a uri.
	/// </summary>
	/// <param name="uri">The uri for the screen.</param>
	/// <returns>AboutMessage</returns>
	public static AboutMessage Create( Uri uri )
	{
		return new AboutMessage( uri );
	}

	private AboutMessage( Uri uri )
		: base( uri )
	{
	}

	private NameValueCollection? _query;

	/// <summary>
	/// Applies raw URI query parameters without performing the ScreenRequest's generic argument conversion.
	/// This allows the ViewModel to handle the conversion in its own context.
	/// </summary>
	/// <param name="parameters">The URI query parameters to apply.</param>
	public void ApplyQueryAttributes( IDictionary<string, string> parameters )
	{
		NameValueCollection collection = [];

		foreach ( var param in parameters )
		{
			// Each value is URL-decoded. A repeated key is appended, and NameValueCollection then
			// returns its values joined by commas.
			collection.Add( param.Key, WebUtility.UrlDecode( param.Value ) );
		}

		//The screen request stores this until the screen is appearing, then passes it to the VM's HandleQueryParameters()
		_query = collection;

		// The parameters are passed to the view model now, if one already exists. They are passed
		// again from OnAppearing, so the view model can receive the same values twice.
		HandleQueryParameters( collection );
	}

	protected sealed override async Task OnAppearing( IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow )
	{
		await base.OnAppearing( viewHost, viewModel, isReshow ).ConfigureAwait( false );

		if ( this._query != null )
		{
			// The stored query is handed over once per ApplyQueryAttributes call. It is then
			// cleared so that a reshow does not replay it.
			base.ViewModel!.HandleQueryParameters( this._query );
		}

		this._query = null;

		// The view model's appearing step runs after the base class has finished its own appearing
		// work and after the query has been applied.
		await base.ViewModel!.OnAppearing( this ).ConfigureAwait( false );
	}

	protected sealed override async Task OnAppeared( IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow )
	{
		// On appearing the base class runs first. Here the view model runs before the base class.
		await base.ViewModel!.OnAppeared( this ).ConfigureAwait( false );

		await base.OnAppeared( viewHost, viewModel, isReshow ).ConfigureAwait( false );
	}

	protected sealed override async Task OnDisappeared( IViewNavigation viewHost )
	{
		if ( ViewModel is not null )
		{
			await ViewModel.OnDisappeared( this ).ConfigureAwait( false );
		}

		await base.OnDisappeared( viewHost ).ConfigureAwait( false );
	}

	protected sealed override async Task OnDisappearing( IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs )
	{
		if ( ViewModel is not null )
		{
			await ViewModel.OnDisappearing( this, cancelEventArgs ).ConfigureAwait( false );

			// If the view model sets Cancel, the base disappearing step is skipped and the screen
			// stays.
			if ( cancelEventArgs.Cancel )
			{
				return;
			}
		}

		await base.OnDisappearing( viewHost, viewModel, isReshow, cancelEventArgs ).ConfigureAwait( false );
	}

	/// <summary>
	/// Handle query parameters while performing a screen request if needed.
	/// </summary>
	/// <param name="nameValueCollection"></param>
	protected override void HandleQueryParameters( NameValueCollection nameValueCollection )
	{
		base.HandleQueryParameters( nameValueCollection );

		ViewModel?.HandleQueryParameters( nameValueCollection );
	}
	#endregion
	#endregion
}
