/*
 * A modal screen request that opens the save-file dialog and passes its lifecycle events on to
 * SaveFileDialogViewModel. Code builds it with a title and a list of file types; routing builds it
 * from a Uri through Create. Query parameters are URL-decoded into a NameValueCollection and
 * forwarded at once. They are also kept in _query so that OnAppearing can hand them to the view
 * model again. Appearing runs the base first and the view model second, and appeared runs them in
 * the opposite order. On disappearing the view model can cancel before the base step runs.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class SaveFileDialogMessage : ScreenChangeMessage<SaveFileDialogViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Raised by the view model's NavigateNext, which passes the combined export path in
    /// BrowseFileEventArgs.Filepath.
    /// </summary>
    public EventHandler<BrowseFileEventArgs>? SaveFileDialogEvent;

    /// <summary>
    /// Holds the decoded query until the next OnAppearing hands it to the view model, then it is
    /// cleared so that a reshow does not apply it again.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "SaveFileDialog";

    public SaveFileDialogMessage(string title, List<string> fileTypes) : base(ViewContext.None)
    {
        Title = title;
        FileTypes = fileTypes;
        // The dialog is always requested as a modal screen, with ViewContext.None passed to the
        // base.
        Type = ScreenRequestType.Modal;
    }

    public string Title { get; }

    public List<string> FileTypes { get; }

    private SaveFileDialogMessage(Uri uri) : base(uri)
    {
    }

    /// <summary>
    /// Routing entry point; the Uri constructor is private, so routed instances are only made here.
    /// </summary>
    public static SaveFileDialogMessage Create(Uri uri)
    {
        return new SaveFileDialogMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nameValueCollection = new NameValueCollection();
        foreach (var pair in parameters)
        {
            // Each value is URL-decoded before storage; for example, "My%20Report" becomes "My
            // Report".
            nameValueCollection.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
        }

        _query = nameValueCollection;
        // ViewModel may still be null at this point, so the stored copy in _query is what reaches
        // the view model later.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        if (_query != null)
        {
            // ViewModel is dereferenced without a null check once the base appearing step has
            // finished.
            ViewModel!.HandleQueryParameters(_query);
        }

        _query = null;
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow)
    {
        // The view model handles appeared before the base step does.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappeared(this).ConfigureAwait(false);
        }

        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel != null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model sets Cancel, the base disappearing step is skipped and the
            // screen stays.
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
        // Null-conditional because this can run from ApplyQueryAttributes before a view model is
        // attached.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
