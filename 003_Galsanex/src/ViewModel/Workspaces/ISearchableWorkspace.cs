/*
 * A workspace with a search model, host, selection state and toggleable search options, reporting
 * changes.
 */
using System.ComponentModel;

namespace Galsanex.ViewModel.Workspaces;

public interface ISearchableWorkspace : INotifyPropertyChanged
{
    SearchViewModel SearchViewModel { get; }
    IWorkspaceHost Host { get; }
    bool ShowSearchOptions { get; set; }
    bool IsSelected { get; }
}
