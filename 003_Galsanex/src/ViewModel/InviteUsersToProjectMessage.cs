using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System.Collections.Specialized;
using System.Net;

namespace Galsanex.ViewModel;

/// <summary>
/// Screen to invite users to edit a project as editors and read-only users.
/// </summary>
[ScreenMessage]
public class InviteUsersToProjectMessage
  : ScreenChangeMessage<InviteUsersToProjectViewModel>, IRoutableScreenRequest
{
  /// <summary>
  /// Holds decoded route parameters until the screen appears, since the view model may not exist
  /// yet when they arrive.
  /// </summary>
  private NameValueCollection? _query;

  /// <summary>
  /// The route for this screen.
  /// </summary>
  public string RouteName { get; } = "InviteUsersToProject";

  /// <summary>
  /// Initializes a new instance of the <see cref="InviteUsersToProjectMessage"/> class.
  /// </summary>
  /// <param name="storageInfo">The workspace to context.</param>
  public InviteUsersToProjectMessage(LocalStorageInfo storageInfo)
    : base(ViewContext.None)
  {
    Type = ScreenRequestType.Show;
    StorageInfo = storageInfo;
  }

  /// <summary>
  /// Gets the storage info.
  /// </summary>
  public LocalStorageInfo StorageInfo { get; }

  /// <summary>
  /// Gets the project ID.
  /// </summary>
  public string? ProjectId => StorageInfo?.ProjectId;

  /// <summary>
  /// Gets the project name.
  /// </summary>
  public string? ProjectName => StorageInfo?.Name;

  /// <summary>
  /// Gets the subscription ID.
  /// </summary>
  public string? SubscriptionId => StorageInfo?.SubscriptionId;

  /// <summary>
  /// Gets or sets the selected users.
  /// </summary>
  public IReadOnlyList<CloudUserItem>? SelectedUsers { get; set; }

  /// <summary>
  /// Route-based construction; StorageInfo is not assigned on this path, so the project properties
  /// are null.
  /// </summary>
  private InviteUsersToProjectMessage(Uri uri) : base(uri)
  { }

  /// <summary>
  /// Create the message from the URI.
  /// </summary>
  /// <param name="uri">The URI.</param>
  public static InviteUsersToProjectMessage Create(Uri uri)
  {
    return new InviteUsersToProjectMessage(uri);
  }

  /// <summary>
  /// Apply the query attributes.
  /// </summary>
  /// <param name="parameters">The query parameters.</param>
  public void ApplyQueryAttributes(IDictionary<string, string> parameters)
  {
    var nameValueCol = new NameValueCollection();
    foreach (var param in parameters)
      nameValueCol.Add(param.Key, WebUtility.UrlDecode(param.Value));

    _query = nameValueCol;

    // Forwarded immediately as well, in case the view model already exists.
    HandleQueryParameters(nameValueCol);
  }

  /// <inheritdoc />
  protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
  {
    await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

    // Replays the query once the view model is available, then clears it so a reshow does not
    // apply the same parameters again.
    if (_query is not null)
      ViewModel!.HandleQueryParameters(_query);

    _query = null;

    // Runs after the base appearing logic and after query handling, so the view model sees its
    // parameters first.
    await ViewModel!.OnAppearing(this).ConfigureAwait(false);
  }

  /// <inheritdoc />
  protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
  {
    // The view model is notified before the base appeared logic, the reverse of the appearing
    // order.
    await ViewModel!.OnAppeared(this).ConfigureAwait(false);

    await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
  }

  /// <inheritdoc />
  protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
  {
    if (ViewModel is not null)
      await ViewModel.OnDisappeared(this).ConfigureAwait(false);

    await base.OnDisappeared(viewHost).ConfigureAwait(false);
  }

  /// <inheritdoc />
  protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
  {
    if (ViewModel is not null)
    {
      await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

      // A view model that cancels stops the base disappearing logic from running, so the screen
      // stays.
      if (cancelEventArgs.Cancel)
        return;
    }

    await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
  }

  /// <inheritdoc />
  protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
  {
    base.HandleQueryParameters(nameValueCollection);

    // Null-conditional because parameters may arrive before a view model is attached.
    ViewModel?.HandleQueryParameters(nameValueCollection);
  }
}
