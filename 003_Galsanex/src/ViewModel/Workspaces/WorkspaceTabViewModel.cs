/*
 * Base view model for a workspace tab. At construction it wires up the host, picks a logger and
 * builds the toolbar. It serializes show calls and routes toolbar clicks to host commands, search
 * options, sync, import, template editing, reporting or GNSS setup. The parameterless OnShow takes
 * a one-slot semaphore, calls the abstract OnShow(bool) with a flag that becomes true after the
 * first attempt, and releases the lock even when the override throws. Subclasses supply showing
 * and back navigation, can take their initial items from GetToolbarOptions, and call
 * UpdateTabSubTextWithCount to put a record count into SubText.
 */
using DorneBex.DataSync; using Galsanex.Storage;
using Galsanex.ViewModel;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Auth;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.Services;
using DynamicData.Binding;
using DynamicData;
using DorneBex.Core; using Galsanex.Ioc;
using Galsanex.Data;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.ViewModel.Workspaces;

public abstract class WorkspaceTabViewModel : WorkspaceTypeViewModel
{
    private bool _showAddButton = true;
    private bool _isBusy;
    private string _subText;

    /// <summary>
    /// Locks the <see cref="OnShow()"/> method, ensuring calls do not overlap.
    /// </summary>
    private readonly SemaphoreSlim _showLock = new SemaphoreSlim(1, 1);

    /// <summary>
    /// Stays false until the first OnShow attempt ends, and is passed on as isReshow.
    /// </summary>
    private bool _shown;

    protected WorkspaceTabViewModel(WorkspaceType type, IWorkspaceHost host, IEnumerable<WorkspaceToolbarItems> toolbarItems)
        : base(type, host)
    {
        // An Undefined type is rejected before any host, logger or toolbar setup runs.
        if (type == WorkspaceType.Undefined)
        {
            throw new InvalidOperationException();
        }

        Host = host ?? throw new ArgumentNullException(nameof(host));

        // Uses a logger from the container's factory when one is available; if the factory is
        // missing or returns null, the host's logger is used instead.
        var factory = App.Ioc.Get<ILoggerFactory>();
        var logger = factory?.CreateLogger(GetType());
        logger ??= host.Logger;
        OverrideLogger(logger);

        ToolbarItems = new ObservableCollection<WorkspaceToolbarItems>(toolbarItems);

        // Sync is appended at the end, and only when storage exists, is not offline-only and the
        // caller has not already listed it, so it never appears twice.
        if (host.Storage is { IsOfflineOnly: false } && !ToolbarItems.Contains(WorkspaceToolbarItems.Sync))
        {
            ToolbarItems.Add(WorkspaceToolbarItems.Sync);
        }
    }

    public IWorkspaceHost Host { get; }

    public IApplication App => Host.App;

    public IProjectStorage Storage => Host.Storage;

    public RecordViewModel Origin => Host.Origin;

    public ObservableCollection<WorkspaceToolbarItems> ToolbarItems { get; }

    public bool IsBusy
    {
        get => _isBusy;
        set => SetProperty(ref _isBusy, value);
    }

    public bool ShowAddButton
    {
        get => _showAddButton;
        set
        {
            // The host is notified only when the value actually changes, so its own ShowAddButton
            // binding stays in step with the tab.
            if (SetProperty(ref _showAddButton, value))
            {
                Host.RaisePropertyChanged(nameof(IWorkspaceHost.ShowAddButton));
            }
        }
    }

    /// <summary>
    /// Defaults to DisplayText; UpdateTabSubTextWithCount raises a change for this property so that
    /// overrides combining it with SubText refresh.
    /// </summary>
    public virtual string SmartDisplayText => this.DisplayText;

    public string SubText
    {
        get => _subText;
        set => SetProperty(ref _subText, value);
    }

    public bool IsNotLast
    {
        get
        {
            // With tabs [A, B, C], A and B give true and C gives false; a null or empty list gives
            // false, and a tab missing from a non-empty list gives true because IndexOf returns
            // -1.
            return Host?.SelectableWorkspaces?.Count > 0
                   && Host.SelectableWorkspaces.IndexOf(this) != Host.SelectableWorkspaces.Count - 1;
        }
    }

    /// <summary>
    /// Called before the page is shown or reshown.
    /// After this method has been called, the page is guaranteed to currently be selected.
    /// <param name="isReshow">
    /// <c>false</c> if this is the first time the page has been shown, this is the first time since the app launched.
    /// After <see cref="OnShow()"/> is called once, <c>true</c> means this page has been selected again,
    /// after an operation that caused the entire browser stack to be closed and all pages to be recreated.
    /// </param>
    /// </summary>
    protected abstract Task OnShow(bool isReshow);

    /// <summary>
    /// Called before <see cref="OnNavigateBack"/> to check whether we can navigate back.
    /// This method can be called while a navigation is in progress.
    /// </summary>
    public abstract bool CanNavigateBack();

    /// <summary>
    /// Called when a back navigation away from this page is requested and <see cref="CanNavigateBack"/>
    /// returned true.
    /// </summary>
    /// <param name="args">Additional info about the back navigation</param>
    public abstract Task OnNavigateBack(BackNavigationArgs args);

    /// <summary>
    /// This method gets called before the page is going to be shown or reshown.
    /// This will call <see cref="OnShow(bool)" />. It should also be called
    /// before the user is viewing the page again.
    /// This method may execute a long time. It is recommended you await in
    /// UI code to avoid locking up the UI thread.
    /// </summary>
    public async Task OnShow()
    {
        Logger.LogDebug($"Showing workspace: {Type}");

        // The count of 1 means a second caller waits here until the running show has released the
        // lock.
        await _showLock.WaitAsync().ConfigureAwait(false);

        try
        {
            // The first call gets false because _shown is still false.
            await OnShow(_shown).ConfigureAwait(false);
        }
        finally
        {
            // Set in finally, so even a first show that throws makes every later call a reshow.
            _shown = true;
            try
            {
                // Release throws ObjectDisposedException if Dispose ran while a show was awaiting;
                // it is logged rather than rethrown so the show's own outcome propagates.
                _showLock.Release();
            }
            catch (ObjectDisposedException ex)
            {
                Logger.LogWarning(ex, "Show semaphore was already disposed. Viewmodel must have been cleaned up");
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing while a show is in progress causes that show's later Release to fail,
            // which OnShow catches.
            _showLock.Dispose();
        }
        
        base.Dispose(disposing);
    }

    /// <summary>
    /// Returns the workspace toolbar options for the given host and workspace type.
    /// </summary>
    protected static WorkspaceToolbarItems[] GetToolbarOptions(IWorkspaceHost host, WorkspaceType type)
    {
        // Map, RecordDetails and every other type each get a mobile set and a larger set with
        // Import, ProjectEditor and ManageGps added. Sync is not included; the constructor adds
        // it.
        switch (type)
        {
            case WorkspaceType.Map:
                return host.App.Platform == ApplicationPlatform.mobile ? new[]
                {
                    WorkspaceToolbarItems.Search,
                    WorkspaceToolbarItems.Export,
                    WorkspaceToolbarItems.Layers
                } : new[]
                {
                    WorkspaceToolbarItems.Search,
                    WorkspaceToolbarItems.Export,
                    WorkspaceToolbarItems.Layers, WorkspaceToolbarItems.Import, WorkspaceToolbarItems.ProjectEditor, WorkspaceToolbarItems.ManageGps,
                };
            case WorkspaceType.RecordDetails:
                if (host.App.Platform == ApplicationPlatform.mobile)
                {
                    return new[]
                    {
                        WorkspaceToolbarItems.Edit,
                        WorkspaceToolbarItems.Delete,
                        WorkspaceToolbarItems.Export,
                    };
                }
                return new[]
                {
                    WorkspaceToolbarItems.Edit,
                    WorkspaceToolbarItems.Delete,
                    WorkspaceToolbarItems.Export,
                    WorkspaceToolbarItems.Import,
                    WorkspaceToolbarItems.ProjectEditor,
                    WorkspaceToolbarItems.ManageGps,
                };
            default:
                if (host.App.Platform == ApplicationPlatform.mobile)
                {
                    return new[]
                    {
                        WorkspaceToolbarItems.Search,
                        WorkspaceToolbarItems.Export,
                        WorkspaceToolbarItems.Filter,
                        WorkspaceToolbarItems.Sort
                    };
                }
                return new[]
                {
                    WorkspaceToolbarItems.Search,
                    WorkspaceToolbarItems.Export,
                    WorkspaceToolbarItems.Import,
                    WorkspaceToolbarItems.Filter,
                    WorkspaceToolbarItems.Sort, WorkspaceToolbarItems.ProjectEditor, WorkspaceToolbarItems.ManageGps,
                };
        }
    }

    /// <summary>
    /// Executes the given toolbar command as if the button was clicked.
    /// </summary>
    public virtual async Task OnToolbarItemClick(WorkspaceToolbarItems clicked)
    {
        // Null when the subclass does not implement ISearchableWorkspace; Filter, Sort and Columns
        // then do nothing.
        var searchable = this as ISearchableWorkspace;
        switch (clicked)
        {
            case WorkspaceToolbarItems.Search:
                // Search does nothing here; since the method is virtual, an override can handle
                // it.
                break;
            case WorkspaceToolbarItems.Edit:
                await Host.RecordDetails.EditCommand.ExecuteAsync(null);
                break;
            case WorkspaceToolbarItems.Delete:
                Host.DeleteCommand.Execute(null);
                break;
            case WorkspaceToolbarItems.Filter:
                if(searchable != null)
                {
                    searchable.SearchViewModel.ShowFilterOptionsCommand.Execute(null);
                }
                break;
            case WorkspaceToolbarItems.Layers:
                if (this is WorkspaceMapViewModel map)
                {
                    await map.ShowMapLayersCommand.ExecuteAsync(null);
                }
                break;
            case WorkspaceToolbarItems.Sort:
                if(searchable != null)
                {
                    searchable.SearchViewModel.ShowSortOptionsCommand.Execute(null);
                }
                break;
            case WorkspaceToolbarItems.Columns:
                if(searchable != null)
                {
                    searchable.SearchViewModel.ShowColumnSelectorCommand.Execute(null);
                }
                break;
            case WorkspaceToolbarItems.Sync:
            {
                // Needs both a sync controller from the container and a storage; if either is
                // missing, only a warning is logged and no event is tracked.
                if (App?.Ioc.Get<ISynchronizationController>() is { } controller
                    && Storage is { } storage)
                {
                    App.TrackEvent("Manual Sync Toolbar");
                    await controller.ManualSync(storage);
                }
                else
                {
                    Logger.LogWarning($"Failed to manually sync");
                }
                break;
            }
            case WorkspaceToolbarItems.Import:
                await ShowImport();
                break;
            case WorkspaceToolbarItems.ProjectEditor:
                await ShowTemplateEditor();
                break;
            case WorkspaceToolbarItems.Export:
                await Host.ShowGenerateReport();
                break;
            case WorkspaceToolbarItems.ManageGps:
                await new GnssConfigurationMessage().Show();
                break;
            // Any toolbar value not handled above throws, including values added to the enum
            // later.
            default:
                throw new ArgumentOutOfRangeException(nameof(clicked), clicked, null);
        }
    }

    private async Task ShowImport()
    {
        var importService = App.Ioc.Get<IImportService>();
        // The origin's record, or null when there is no origin, is passed to the import flow
        // selector; a null screen means nothing is shown, but the event is still tracked.
        var screen = await importService.FlowSelector.GetImportMessage(null, null, null, Host.Origin?.Record).ConfigureAwait(false);
        if (screen != null)
        {
            await screen.Show().ConfigureAwait(false);
        }
            
        App.TrackEvent("Import Toolbar");
    }

    private async Task ShowTemplateEditor()
    {
        // A non-null notification means the user lacks ViewEditTemplate permission, so the method
        // returns before opening the designer or tracking the editor event.
        if (await PermissionsAccessNotification.CheckPermissionsAndNotifyIfNecessary(Storage.CurrentUser, Permissions.ViewEditTemplate,
                StringResources.Permission_NoAccessEditTemplate) is { } notification)
        {
            Logger.LogWarning("User does not have access to edit template");
            App.TrackEvent("prevent template");
            return;
        }
        else
        {
            // Initialized data storage opens the designer from its storage info; otherwise the
            // template is exported first and passed in.
            if (Storage.GetDataStorage() is IProjectStorage { IsInitialized: true } storage)
            {
                await new TemplateDesignerMessage(null, storage.StorageInfo).Show();
            }
            else
            {
                var template = await Storage.ExportTemplate();
                await new TemplateDesignerMessage(template).Show();
            }
        }

        App.TrackEvent("Toolbar Template Editor");
    }
    /// <summary>
    /// A public wrapper so that other objects, such as the host, can raise change notifications on
    /// this tab.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }

    protected void UpdateTabSubTextWithCount(SearchViewModel searchViewModel)
    {
        // With RecordCount 120 and AtLeast accuracy: if the limit is hit with SearchResultCount
        // 50, this gives "(50/120+)"; if it is not hit, "(120+)". An exact count of 120 gives
        // "(120)". A count of zero or less clears SubText.
        if (searchViewModel.RecordCount > 0)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(searchViewModel.SearchLimitHit ? $"({searchViewModel.SearchResultCount}/{searchViewModel.RecordCount}{(searchViewModel.RecordCountAccuracy == RecordCountAccuracy.AtLeast ? "+" : string.Empty)})" : $"({searchViewModel.RecordCount}{(searchViewModel.RecordCountAccuracy == RecordCountAccuracy.AtLeast ? "+" : string.Empty)})");
            SubText = builder.ToString();
        }
        else
        {
            SubText = null;
        }
        // Raised in both branches, so SmartDisplayText bindings refresh whenever SubText is
        // recomputed.
        OnPropertyChanged(nameof(SmartDisplayText));
    }
}
