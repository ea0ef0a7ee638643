/*
 * Carries the license assignments for the device-selection screen and passes screen lifecycle
 * events on to its SelectDeviceViewModel. Query parameters are URL-decoded and handled right away,
 * then kept in _query so they can be applied to the view model on its next appearance.
 * PendingConfirmation is a task the view model sets while a confirmation is running, so other code
 * can await it.
 */
using System.Collections;
using System.ComponentModel;
using System.Net;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Licensing.Model; using Galsanex.Model;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class SelectDeviceMessage : ScreenChangeMessage<SelectDeviceViewModel>, IRoutableScreenRequest
{
  public string RouteName { get; } = "SelectDevice";
  internal Task PendingConfirmation { get; set; } = Task.CompletedTask;
  private System.Collections.Specialized.NameValueCollection? _query;

  /// <summary>
  /// Used for in-app navigation: it shows a page and carries the assignments whose devices will be
  /// listed.
  /// </summary>
  public SelectDeviceMessage(IReadOnlyList<LicenseAssignment> licenseAssignments)
    : base(ViewContext.None)
  {
    Type = ScreenRequestType.ShowPage;
    LicenseAssignments = licenseAssignments;
  }

  public System.Collections.Generic.IReadOnlyList<LicenseAssignment> LicenseAssignments { get; }

  public bool DeactivatedDevice { get; set; }

  private SelectDeviceMessage(Uri uri)
    : base(uri)
  {
  }

  /// <summary>
  /// Builds the message from a URI; parameters then arrive through ApplyQueryAttributes.
  /// </summary>
  public static SelectDeviceMessage Create(Uri uri)
  {
    return new SelectDeviceMessage(uri);
  }

  public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
  {
    var queryValues = new System.Collections.Specialized.NameValueCollection();

    foreach (var parameter in parameters)
    {
      // Values are decoded once here, for example "a%20b" becomes "a b", so handlers see plain
      // text.
      queryValues.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
    }

    _query = queryValues;
    HandleQueryParameters(queryValues);
  }

  protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
  {
    await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

    if (_query != null)
      ViewModel.HandleQueryParameters(_query);
    // Cleared after use so that a later reshow does not apply the same parameters again.
    _query = null;
    await ViewModel.OnAppearing(this).ConfigureAwait(false);
  }

  protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
  {
    // The view model is notified before the base, which is the reverse of the order in
    // OnAppearing.
    await ViewModel.OnAppeared(this).ConfigureAwait(false);
    await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
  }

  protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
  {
    if (ViewModel is not null)
      await ViewModel.OnDisappeared(this).ConfigureAwait(false);

    await base.OnDisappeared(viewHost).ConfigureAwait(false);
  }

  protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow,
    CancelEventArgs cancelEventArgs)
  {
    if (ViewModel is not null)
    {
      await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
      // If the view model cancels, the base disappearing step is skipped and the screen stays.
      if (cancelEventArgs.Cancel)
        return;
    }

    await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
  }

  protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
  {
    base.HandleQueryParameters(nameValueCollection);
    ViewModel?.HandleQueryParameters(nameValueCollection);
  }
}
