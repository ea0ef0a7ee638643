/*
 * Describes one node of a cascading selection tree: its display state, parent and child links with
 * a level, a selection flag, edit and toggle commands, and events for selection and child changes,
 * plus the host that receives selection updates.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;

namespace Galsanex.ViewModel.Filtering;

public interface ICascadingSelectionItem
{
    bool IsExplicitSelection { get; }

    ICascadingSelectionHost Host { get; }

    string Text { get; set; }

    AppIcon Icon { get; set; }

    string Color { get; set; }

    bool IsVisible { get; set; }

    IReadOnlyCollection<ICascadingSelectionItem> Children { get; }

    ICascadingSelectionItem Parent { get; }

    int Level { get; }

    bool IsSelectable { get; set; }

    /// <summary>
    /// Nullable, so a node can hold null as well as true or false.
    /// </summary>
    bool? IsSelected { get; set; }

    bool IsGroup { get; set; }

    bool IsToggled { get; set; }

    bool IsBusy { get; set; }

    bool IsEditable { get; }

    ICommand EditCommand { get; set; }

    ICommand ToggleSelectCommand { get; }

    event EventHandler<SimpleAsyncEventArgs> ChildrenChanged;

    event EventHandler<SelectionChangedEventArgs> IsSelectedChanged;
}
