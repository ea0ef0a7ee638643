/*
 * Host of a workspace screen that joins a selectable workspace and shared filter options. It
 * exposes the app, settings, storage, logger, origin record, contextual record types, shortcuts,
 * coachmarks and record details, plus the selectable workspaces behind the tab strip and flags for
 * the toolbar, tabs and add button. It raises ShortcutMenuRequested with a shortcut item, shows
 * report generation asynchronously, and lets callers raise a property change by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public interface IWorkspaceHost : ISelectableWorkspace, INotifyPropertyChanged, ISharedFilterOptions
{
    ViewContext ViewContext { get; }

    IApplication App { get; }

    IAppSettings AppSettings { get; }

    IProjectStorage Storage { get; }

    ILogger Logger { get; }

    RecordViewModel Origin { get; }

    ContextualRecordTypesViewModel ContextualRecordTypes { get; }

    ShortcutsViewModel Shortcuts { get; }

    CoachmarkViewModel Coachmark { get; }

    event EventHandler<ShortcutItem> ShortcutMenuRequested;

    RecordDetailsScreenViewModel RecordDetails { get; }

    string Color { get; }

    IReadOnlyCollection<WorkspaceTabViewModel> SelectableWorkspaces { get; }

    Task ShowGenerateReport();

    IWorkspaceMessage Message { get; }

    bool ShowDefaultToolbarOptions { get; set; }

    ICommand DeleteCommand { get; }

    void RaisePropertyChanged(string propertyName);

    bool IsTabStripVisible { get; }

    /// <summary>
    /// Whether the workspace tabs can be switched (more than one tab and no map capture running).
    /// </summary>
    bool ShowSelectableWorkspaces { get; }

    /// <summary>
    /// Whether the current workspace offers the add button.
    /// </summary>
    bool ShowAddButton { get; }
}
