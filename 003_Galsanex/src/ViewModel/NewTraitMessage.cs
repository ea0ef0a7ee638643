/*
 * Requests the screen for adding a trait to a record type, built either directly from a record
 * type or from a route URI. URI query values are URL-decoded into a collection that is handled at
 * once and also kept until the screen appears. At that point the view model gets the same values
 * before its own OnAppearing runs, and the kept copy is then dropped. The other lifecycle
 * overrides pass each stage to the view model in a fixed order around the base calls.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;

using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
[SuppressMessage("ReSharper", "MemberCanBeInternal")]
public class
    NewTraitMessage : ScreenChangeMessage<NewTraitViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query values waiting for the next OnAppearing; null means nothing is pending.
    /// </summary>
    private NameValueCollection _query;

    public string RouteName { get; } = "NewTrait";

    public NewTraitMessage(RecordType recordType, bool isAdvanced = true)
        : base(ViewContext.None)
    {
        RecordType = recordType;
        IsAdvanced = isAdvanced;
        Type = ScreenRequestType.Show;
    }

    public RecordType RecordType { get; }

    public bool IsAdvanced { get; }

    public RecordTypeTrait Result { get; set; }

    /// <summary>
    /// Route-built messages leave RecordType at its default and IsAdvanced false; their data comes
    /// from ApplyQueryAttributes instead.
    /// </summary>
    private NewTraitMessage(Uri uri)
        : base(uri)
    {
    }

    public static NewTraitMessage Create(Uri uri)
    {
        return new NewTraitMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection c = new();

        foreach (var parameter in parameters)
        {
            // Only values are decoded, not keys; for example "a%20b" becomes "a b".
            c.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
        }

        _query = c;

        // The view model may not exist yet, so this call can reach only the base, which is why the
        // collection is also kept in _query.
        HandleQueryParameters(c);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow)
                  .ConfigureAwait(false);

        // Replaying after the base call gives the view model the values once it exists; clearing
        // afterwards stops a reshow from applying them again.
        if (_query is not null)
            ViewModel.HandleQueryParameters(_query);

        _query = null;
        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow)
    {
        // The view model is told before the base finishes appearing, the reverse of the order used
        // in OnAppearing.
        await ViewModel.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow)
                  .ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost,
        IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs)
                           .ConfigureAwait(false);

            // If the view model cancels, the base disappearing step is skipped so the screen
            // stays.
            if (cancelEventArgs.Cancel)
                return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
                  .ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(
        NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
