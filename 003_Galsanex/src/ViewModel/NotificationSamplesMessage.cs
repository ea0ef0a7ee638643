using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

/// <summary>
/// Message factory for the notification listing screen.
/// </summary>
/// <remarks>
/// Extends <see cref="ScreenChangeMessage{TViewModel}"/> with a typed static
/// factory: callers write <c>NotificationSamplesMessage.Create(uri)</c> instead
/// of the generic base invocation.
/// </remarks>
[ScreenMessage]
public class NotificationSamplesMessage
	: ScreenChangeMessage<NotificationSamplesViewModel>, IRoutableScreenRequest
{
	/// <summary>
	/// Holds the query until the view model exists; OnAppearing replays it and then clears it, so
	/// it is applied once per buffered query.
	/// </summary>
	private NameValueCollection _query;

	/// <inheritdoc />
	public string RouteName { get; } = "NotificationSamples";

	/// <summary>
	/// Builds a message that, when sent through the application
	/// router, navigates to the notification listing screen.
	/// </summary>
	public NotificationSamplesMessage()
		: base(ViewContext.Application)
	{
		// Type is reset to its default after the base constructor has run with the application
		// context.
		Type = default;
	}

	/// <summary>
	/// URI-based construction is required by the routing infrastructure (callers that
	/// construct messages from a deep link reach the screen via a URI). Marked private
	/// so external callers always go through <see cref="Create"/>.
	/// </summary>
	private NotificationSamplesMessage(Uri uri)
		: base(uri)
	{
	}

	/// <summary>
	/// Build a message from a navigation URI. Used by the router when resolving a deep
	/// link or making a programmatic navigation request.
	/// </summary>
	/// <param name="uri">Navigation URI; the router reads any constructor-bound parameters from it.</param>
	public static NotificationSamplesMessage Create(Uri uri)
	{
		return new NotificationSamplesMessage(uri);
	}

	/// <summary>
	/// Apply query string parameters by URL-decoding each value into a
	/// <see cref="NameValueCollection"/>, replacing any existing query state, and
	/// forwarding the collection to <see cref="HandleQueryParameters"/>.
	/// </summary>
	/// <param name="parameters">Key/value pairs from the URI query string.</param>
	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		NameValueCollection nameValueCollection = new NameValueCollection();
		foreach (KeyValuePair<string, string> parameter in parameters)
		{
			// Values are decoded here, so the view model receives plain text rather than
			// percent-encoded text; duplicate keys are added as extra values rather than replacing
			// earlier ones.
			nameValueCollection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
		}

		_query = nameValueCollection;

		// The view model may not exist yet, in which case only the base receives the query now;
		// the buffered copy covers the view model later.
		HandleQueryParameters(nameValueCollection);
	}

	/// <inheritdoc />
	/// <remarks>
	/// Replays any buffered query onto the view model so it picks up state passed
	/// through the router before the message reached the screen.
	/// </remarks>
	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// The base runs first, so ViewModel is set before the buffered query is replayed onto it.
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		if (_query is not null)
		{
			ViewModel.HandleQueryParameters(_query);
		}
		// Clearing the query stops it from being applied again when the screen is reshown.
		_query = null;

		await ViewModel.OnAppearing(this).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
	{
		// The order here is the reverse of appearing: the view model is notified before the base.
		await ViewModel.OnAppeared(this).ConfigureAwait(false);
		await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
	{
		// ViewModel can be null if the screen goes away before a view model was attached.
		if (ViewModel is not null)
			await ViewModel.OnDisappeared(this).ConfigureAwait(false);

		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
	{
		if (ViewModel is not null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
			// If the view model cancels, the base disappearing step is skipped, so navigation
			// stays on this screen.
			if (cancelEventArgs.Cancel)
				return;
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}

	/// <inheritdoc />
	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);
		// The null check covers queries that arrive before the view model exists.
		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}
