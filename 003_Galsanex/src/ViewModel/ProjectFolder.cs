/*
 * Models one node in the folder tree of the project folder picker. Each node keeps its child list,
 * its path as a list of segment names, and expanded and selected flags. DisplayedChildren exposes
 * the children only while the node is expanded. Click expands or collapses the node.
 * ToggleSelectCommand marks the node selected and reports it to the picker. AddFolderCommand
 * prompts for a name, builds a child whose path extends this one, expands this node and selects
 * the child. The picker view model is asked before adding and is told after adding and on
 * selection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using AsyncAwaitBestPractices;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;


namespace Galsanex.ViewModel
{
    public class ProjectFolder : ViewModelBase
    {
        AsyncRelayCommand? _addCommand;
        AsyncRelayCommand? _clickCommand;
        ObservableCollection<ProjectFolder>? _children;
        string? _folderName;
        bool _isToggled;
        bool _isSelected;
        AsyncRelayCommand? _toggleSelectCommand;
        ProjectFolderPickerViewModel _parent;


        /// <summary>
        /// Segment names from the root down; the first segment is left out of FormattedPath. New
        /// folders get this node's segments plus their own name.
        /// </summary>
        public List<string> Path { get; set; } = [];

        public ProjectFolder(ProjectFolderPickerViewModel parent, string folderName, ObservableCollection<ProjectFolder>? children = default)
        {
            _parent = parent;
            // A null children argument gives an empty list, so HasChildren starts false.
            Children = children ?? [];
            FolderName = folderName;
        }

        public ObservableCollection<ProjectFolder>? DisplayedChildren
        {
            get
            {
                if (!IsToggled)
                {
                    // Collapsed nodes return null rather than an empty list, which hides the
                    // children while Children keeps them.
                    return null;
                }
                return Children;
            }
        }

        public ObservableCollection<ProjectFolder>? Children
        {
            get => _children;
            protected set
            {
                if (SetProperty(ref _children, value))
                {
                    // DisplayedChildren also dependent on this
                    OnPropertyChanged(nameof(DisplayedChildren));
                }
            }
        }

        public string? FolderName
        {
            get => _folderName;
            set => SetProperty(ref _folderName, value);
        }

        public bool IsToggled
        {
            get => _isToggled;
            set
            {
                if (SetProperty(ref _isToggled, value))
                {
                    // DisplayedChildren depends on the toggle, so its change is raised too.
                    OnPropertyChanged(nameof(DisplayedChildren));
                }
            }
        }


        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        /// <summary>
        /// A null Children makes the lifted comparison false.
        /// </summary>
        public bool HasChildren => Children?.Count > 0;

        public System.Windows.Input.ICommand ToggleSelectCommand => _toggleSelectCommand ?? (_toggleSelectCommand = new AsyncRelayCommand(ToggleSelect));

        /// <summary>
        /// I couldn't get data binding to work on menu items, so this is a workaround
        /// </summary>
        public AsyncRelayCommand ClickCommand => _clickCommand ?? (_clickCommand = new AsyncRelayCommand(Click));
        public AsyncRelayCommand AddFolderCommand => _addCommand ?? (_addCommand = new AsyncRelayCommand(AddFolder));

        public string FormattedPath
        {
            get
            {
                // For example, Path [root, A, B] gives "/A/B/". A path with zero or one segment
                // gives an empty string, so the root formats as empty.
                if(Path?.Count > 1)
                {
                    return "/" + string.Join("/", Path.Skip(1)) + "/";
                }
                else
                {
                    return "";
                }
            }
        }

        async Task AddFolder()
        {

            
            // The picker can refuse the add for this path before any prompt is shown.
            if (!await _parent.ShouldAddFolder(FormattedPath))
            {
                return;
            }

            // The prompt starts empty, and its input is checked by
            // FolderPathUtilities.ValidateFolderName.
            TextInputMessage inputMessage = new(Properties.StringResources.Home_FolderNameLabel, "", FolderPathUtilities.ValidateFolderName, Properties.StringResources.ProjectFolder_CreateFolderTitle);

            inputMessage.AfterHidden((m) =>
            {
                // Cancel or blank text adds nothing.
                if (m.IsOkSelected && !string.IsNullOrWhiteSpace(m.TextValue))
                {
                    Children ??= [];
                    ProjectFolder newFolder = new(_parent, m.TextValue);
                    // The path is built before the UI dispatch, so the new node's FormattedPath is
                    // complete when the picker is notified.
                    newFolder.Path.AddRange(Path);
                    newFolder.Path.Add(m.TextValue);
                    // Children and the related notifications change on the UI thread. This node is
                    // expanded so the new child shows, then the child is selected through its own
                    // command, and its formatted path is passed to the picker.
                    _parent.App.InvokeOnUI(() =>
                    {
                        Children.Add(newFolder);
                        OnPropertyChanged(nameof(HasChildren));
                        if (!IsToggled)
                        {
                            IsToggled = true;
                        }
                        newFolder.ToggleSelectCommand.Execute(null);
                        _parent.OnFolderAdded(newFolder.FormattedPath);
                    });
                }
                return default;
            });
            await inputMessage.Show();
        }

        Task Click()
        {  
           // Flipping IsToggled also raises DisplayedChildren, showing or hiding the children.
           IsToggled = !IsToggled;
           return Task.CompletedTask;
        }

        Task ToggleSelect()
        {
            // This only ever sets the flag to true; nothing in this class clears it.
            IsSelected = true;
            _parent.OnSelectionChanged(this);
            return Task.CompletedTask;
        }
    }
}
