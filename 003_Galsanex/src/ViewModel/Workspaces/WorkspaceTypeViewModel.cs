/*
 * Represents one workspace entry that the user can pick. It listens to the parent's
 * PropertyChanged so IsSelected refreshes when the parent's CurrentWorkspace changes. Select asks
 * the parent to make this entry current, and Dispose detaches it from the parent.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.Properties;

namespace Galsanex.ViewModel.Workspaces;

public class WorkspaceTypeViewModel : ViewModelBase
{
    #region Fields

    private AsyncRelayCommand? _selectCommand;
    private ISelectableWorkspace? _parent;
    private bool _isVisible = true;

    #endregion

    #region Construction

    public WorkspaceTypeViewModel(WorkspaceType type, ISelectableWorkspace parent)
    {
        Type = type;
        Parent = parent;
    }

    #endregion

    #region Properties

    public WorkspaceType Type { get; }

    public ISelectableWorkspace? Parent
    {
        get => _parent;
        // The handler is removed from the old parent before the new one is stored, so a replaced
        // or cleared parent no longer raises IsSelected here.
        private set
        {
            if (_parent != null)
            {
                // unsubscribe
                _parent.PropertyChanged -= OnParentPropertyChanged;
            }

            _parent = value;
            if (value != null)
            {
                // subscribe
                value.PropertyChanged += OnParentPropertyChanged;
            }
        }
    }

    protected virtual void OnParentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only CurrentWorkspace changes can change IsSelected, so other parent properties are
        // ignored.
        if (e.PropertyName!.Equals(nameof(ISelectableWorkspace.CurrentWorkspace)))
        {
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public AsyncRelayCommand SelectCommand => _selectCommand ??= new AsyncRelayCommand(Select);

    /// <summary>
    /// This is a reference comparison: the entry counts as selected only when the parent's current
    /// workspace is this exact instance.
    /// </summary>
    public bool IsSelected => Parent?.CurrentWorkspace == this;

    public AppIcon Icon => Type switch
    {
        WorkspaceType.Home => AppIcon.Home,
        WorkspaceType.History => AppIcon.History,
        WorkspaceType.Todo => AppIcon.Position,
        WorkspaceType.Inspection => AppIcon.Position,
        WorkspaceType.Map => AppIcon.Target,
        WorkspaceType.Details => AppIcon.Project,
        WorkspaceType.ProjectDetails => AppIcon.Project,
        _ => throw new ArgumentOutOfRangeException()
    };

    /// <summary>
    /// Home and any unlisted type fall back to the enum name, for example "Home".
    /// </summary>
    public string DisplayText => Type switch
    {
        WorkspaceType.History => StringResources.History,
        WorkspaceType.Todo => StringResources.ToDo,
        WorkspaceType.Inspection => StringResources.List,
        WorkspaceType.Map => StringResources.Map,
        WorkspaceType.Details => StringResources.Details,
        WorkspaceType.ProjectDetails => StringResources.ProjectDetails,
        _ => Type.ToString()
    };

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value);
    }

    #endregion
    
    #region Methods

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Assigning null goes through the Parent setter, which unsubscribes from the parent's
            // PropertyChanged.
            Parent = null;
        }
        
        base.Dispose(disposing);
    }

    public async Task Select()
    {
        if (Parent == null) return;
        // The parent's SetCurrentWorkspace runs on the thread pool, and ConfigureAwait(false)
        // means Select does not resume on the caller's context.
        await Task.Run(async () =>
        {
            await Parent.SetCurrentWorkspace(this).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    #endregion
}
