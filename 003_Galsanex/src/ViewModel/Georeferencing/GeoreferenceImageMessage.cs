/*
 * Navigation request that opens the georeferencing screen for one image. It can be built from the
 * image file, its metadata and the source map, or from a route Uri. Query parameters are
 * URL-decoded, kept, and replayed to the view model when the screen appears, because the view
 * model may not exist when they arrive. The lifecycle overrides pass each event to the view model.
 * The settable result properties let the outcome be read back from the message.
 */
using DorneBex.Core; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Core.IO;
using DorneBex.DataSync.Georeferencing;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Threading.Tasks;
using Galsanex.Services;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.Georeferencing;

[ScreenMessage]
public class GeoreferenceImageMessage : ScreenChangeMessage<GeoreferenceImageViewModel>, IRoutableScreenRequest
{
	private NameValueCollection? _query;

	public string RouteName { get; } = "GeoreferenceImage";

	public GeoreferenceImageMessage(FilePath imageFile, GeoImageMetaData imageMetaData, ISelectableLayerMapViewModel sourceMap)
		: base(ViewContext.None)
	{
		// Pushes as the next screen and slides in from the right.
		Type = ScreenRequestType.Next;
		Animation = AnimationType.Right;
		ImageFile = imageFile;
		ImageMetaData = imageMetaData;
		SourceMap = sourceMap;
	}

	public FilePath ImageFile { get; }

	public GeoImageMetaData ImageMetaData { get; }

	public ISelectableLayerMapViewModel SourceMap { get; }

	public Size ImageSize => ImageMetaData.ImageSize;

	public IReadOnlyList<GroundControlPoint>? SeedGcps { get; init; }

	public bool WasSuccessful { get; set; }

	public AffineTransformParameters? ResultTransform { get; set; }

	public IReadOnlyList<GroundControlPoint>? ResultGcps { get; set; }

	private GeoreferenceImageMessage(Uri uri)
		: base(uri)
	{
	}

	public static GeoreferenceImageMessage Create(Uri uri)
	{
		return new GeoreferenceImageMessage(uri);
	}

	public void ApplyQueryAttributes(IDictionary<string, string> parameters)
	{
		var nameValueCollection = new NameValueCollection();
		foreach (KeyValuePair<string, string> parameter in parameters)
		{
			// Only values are decoded ("a%20b" becomes "a b"); keys are stored as given.
			nameValueCollection.Add(parameter.Key, System.Net.WebUtility.UrlDecode(parameter.Value));
		}
		_query = nameValueCollection;
		// The parameters are also applied right away; the view model receives them here only if it
		// already exists.
		HandleQueryParameters(nameValueCollection);
	}

	protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
	{
		await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

		// The stored query is replayed once and then dropped, so a later reshow does not apply it
		// again.
		if (_query is not null)
		{
			ViewModel!.HandleQueryParameters(_query);
		}
		_query = null;

		// Assumes base.OnAppearing has supplied the view model.
		await ViewModel!.OnAppearing(this).ConfigureAwait(false);
	}

	protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow)
	{
		// On appearing the base runs first; on appeared, disappeared and disappearing the view
		// model runs first.
		await ViewModel!.OnAppeared(this).ConfigureAwait(false);

		await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
	}

	protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
	{
		if (ViewModel is not null)
		{
			await ViewModel.OnDisappeared(this).ConfigureAwait(false);
		}

		await base.OnDisappeared(viewHost).ConfigureAwait(false);
	}

	protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel? viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
	{
		if (ViewModel is not null)
		{
			await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

			// The view model can veto leaving the screen by setting Cancel. The base step is then
			// skipped.
			if (cancelEventArgs.Cancel)
			{
				return;
			}
		}

		await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
	}

	protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
	{
		base.HandleQueryParameters(nameValueCollection);
		ViewModel?.HandleQueryParameters(nameValueCollection);
	}
}
