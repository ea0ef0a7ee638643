/*
 * Builds the view model for one record type in a tree and keeps its place in that tree.
 * InvalidateTreePath follows GroupParentId links through the shared dictionary to set Parent,
 * Root, TreePath and two string paths. GetGroup and CompareTo use those paths to find descendants
 * and to order nodes. Moving a node saves it through Storage when the tree is an editor, then
 * recomputes paths for the node and its former descendants. Selection spreads downward because
 * each node listens for changes on its parent.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Microsoft.Extensions.Logging;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc;

namespace Galsanex.ViewModel;

/// <summary>
/// Thrown when the parent links cannot be resolved into a tree; CorruptItem and Kind tell the
/// handler which node failed and why.
/// </summary>
public class CorruptTemplateException : Exception
{
    public CorruptTemplateException()
        : base()
    {
    }

    public CorruptTemplateException(string message)
        : base(message)
    {
    }

    public CorruptTemplateException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public RecordTypeTreeItemViewModel? CorruptItem { get; set; }

    public TemplateCorruptionKind Kind { get; set; }
}

public class RecordTypeTreeItemViewModel
    : MenuItem<RecordType>, IComparable<RecordTypeTreeItemViewModel>
{
    /// <summary>
    /// Joins the Text+Id segments of GroupPath and FullPath; a trailing copy marks where a segment
    /// ends for prefix tests.
    /// </summary>
    public static readonly string PathSeparator = "\x03|";

    private AsyncRelayCommand _deleteCommand;
    private AsyncRelayCommand _editCommand;
    private bool _isGroupSelected;
    private RecordTypeTreeItemViewModel? _parent;

    public RecordTypeTreeItemViewModel(RecordType key, IRecordTypeTree recordTypeTree)
        : base(null, key, key.Name, key.GetIcon())
    {
        RecordTypeTree = recordTypeTree;

        Color = key.Color;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (disposing)
        {
            Parent = null;
        }
    }

    public IRecordTypeTree RecordTypeTree { get; }

    public IReadOnlyDictionary<string, RecordTypeTreeItemViewModel> FormDictionary
        => RecordTypeTree.RecordTypeDictionary;

    /// <summary>
    /// Null unless the tree is an IRecordTypeTreeEditor, so every caller checks it before saving or
    /// logging.
    /// </summary>
    public ITemplateStorage Storage
        => RecordTypeTree is IRecordTypeTreeEditor galsanexAdmin ? galsanexAdmin.Storage : null;

    public string GroupPath { get; private set; }

    public string FullPath { get; private set; }

    public RecordTypeTreeItemViewModel? Parent
    {
        get => _parent;
        // Moves the PropertyChanged subscription from the old parent to the new one, so only the
        // current parent drives IsGroupSelected.
        private set
        {
            var prior = _parent;

            if (SetProperty(ref _parent, value))
            {
                if (prior is not null)
                {
                    prior.PropertyChanged -= WhenParentPropertyChanges;
                }

                if (value is not null)
                {
                    value.PropertyChanged += WhenParentPropertyChanges;
                }
            }
        }
    }

    public RecordTypeTreeItemViewModel[] TreePath { get; private set; }
    
    public RecordTypeTreeItemViewModel? Root { get; private set; }

    /// <summary>
    /// Stays -1 until InvalidateTreePath first sets TreePath.
    /// </summary>
    public int Depth => TreePath?.Length ?? -1;

    public AsyncRelayCommand DeleteCommand
        => _deleteCommand ??= new AsyncRelayCommand(Delete);

    public AsyncRelayCommand EditCommand
        => _editCommand ??= new AsyncRelayCommand(Edit);

    public bool IsGroupSelected
    {
        get => _isGroupSelected;
        private set
        {
            if (SetProperty(ref _isGroupSelected, value))
            {
                OnPropertyChanged(nameof(ShowHighlight));
            }
        }
    }

    public override bool IsSelected
    {
        get => base.IsSelected;
        set
        {
            // Raises ShowHighlight only on a real change.
            if (value != base.IsSelected)
            {
                base.IsSelected = value;
                OnPropertyChanged(nameof(ShowHighlight));
            }
        }
    }

    public bool ShowHighlight
        => IsGroupSelected || IsSelected;

    /// <summary>
    /// Subsections sort after everything else; other nodes are ordered by their natural-sorted full
    /// path.
    /// </summary>
    public int CompareTo(RecordTypeTreeItemViewModel other)
    {
        if (Key.IsSubsection != other.Key.IsSubsection)
        {
            if (Key.IsSubsection || other.Key.IsSubsection)
            {
                return Key.IsSubsection ? 1 : -1;
            }
        }

        return NaturalSort.Compare(FullPath + PathSeparator, other.FullPath + PathSeparator);
    }    

    /// <summary>
    /// path collects ancestors from the direct parent up to the root; node ends at the root, or at
    /// this item when there is no parent.
    /// </summary>
    public void InvalidateTreePath()
    {
        var parentId = Key.GroupParentId;
        var node = this;
        List<RecordTypeTreeItemViewModel> path = [];

        while (parentId is not null)
        {
            // An unknown parent ID is matched against ReservedName or Id; if one matches, the walk
            // continues with that record's current Id.
            if (!FormDictionary.ContainsKey(parentId))
            {
                var reservedParent =
                    FormDictionary.Values.FirstOrDefault(f => f.Key.ReservedName == parentId || f.Key.Id == parentId);

                if (reservedParent is not null)
                {
                    Storage?.Logger
                        .LogWarning($"Failed to find recordType {reservedParent.Text} with ID {parentId} but found with reserved ID {reservedParent.Key.ReservedName} current ID: {reservedParent.Key.Id}");

                    parentId = reservedParent.Key.Id;
                }
                else
                {
                    // When missing parents are allowed, the walk stops there and the last parent
                    // found becomes the root.
                    if (RecordTypeTree.AllowMissingParents)
                    {
                        break;
                    }

                    throw new CorruptTemplateException($"Failed to find parent ID {parentId} on {Key.Name}: {Key.Id}.")
                    {
                        CorruptItem = this, Kind = TemplateCorruptionKind.MissingParent
                    };
                }
            }

            // A remapped ID may not be a dictionary key, so the lookup falls back to a search by
            // Key.Id.
            node = FormDictionary.TryGetValue(parentId, out var found)
                ? found
                : FormDictionary.Values.First(f => f.Key.Id == parentId);
            path.Add(node);
            parentId = node.Key.GroupParentId;

            // More than 100 ancestors is treated as a cycle in the parent links.
            if (path.Count > 100)
            {
                Storage?.Logger
                    .LogDebug("Failed to determine a tree path for " + Text + " with parent id " + parentId);

                throw new CorruptTemplateException("RecordType tree depth is too deep.  Check for circular references.")
                {
                    CorruptItem = this, Kind = TemplateCorruptionKind.MaxTreeDepthExceeded
                };
            }
        }

        Root = node;
        Parent = path.FirstOrDefault();
        TreePath = path.ToArray();
        OnPropertyChanged(nameof(Depth));

        StringBuilder builder = new StringBuilder();

        // Builds segments from the root down. For example, root "Forms" with Id "1" and child
        // "Sub" with Id "7" give the child a GroupPath of "Forms1" and a FullPath of "Forms1", the
        // separator, then "Sub7".
        foreach (var treeNode in TreePath.Reverse())
        {
            if (builder.Length > 0)
            {
                builder.Append(PathSeparator);
            }

            builder.Append(treeNode.Text + treeNode.Key.Id);
        }

        GroupPath = builder.ToString();

        if (builder.Length > 0)
        {
            builder.Append(PathSeparator);
        }

        builder.Append(Text + Key.Id);
        FullPath = builder.ToString();
    }

    public async Task UpdateParent(RecordTypeTreeItemViewModel? newParent)
    {
        // The group is read before any change because GetGroup matches on the current FullPath,
        // which InvalidateTreePath rewrites.
        var toUpdate = GetGroup().ToArray();

        Parent = newParent;
        // Key is a record, so it is replaced by a copy holding the new parent and its ID.
        Key = Key with {GroupParent = newParent?.Key, GroupParentId = newParent?.Key.Id};

        if (Storage is not null)
        {
            await Storage.Update(Key).ConfigureAwait(false);
        }

        InvalidateTreePath();

        foreach (var treeNode in toUpdate)
        {
            if (treeNode == this)
            {
                continue;
            }

            // Each descendant walks its parent links again and so picks up this node's new path.
            treeNode.InvalidateTreePath();

            if (Storage is not null)
            {
                await Storage.Update(treeNode.Key).ConfigureAwait(false);
            }
        }
    }

    private void WhenParentPropertyChanges(object? sender, PropertyChangedEventArgs e)
    {
        // Any change on the parent sets this value again, and the change is raised in turn to this
        // node's own children, so a selection reaches the whole subtree.
        IsGroupSelected = Parent.IsSelected || Parent.IsGroupSelected;
    }

    private Task Edit()
    {
        EditRecordTypeMessage msg = new EditRecordTypeMessage(Key);

        msg.Hidden += (_, _) =>
        {
            // Falls back to the current Key values when the dialog returns no record type; the
            // icon changes only when a new one is set.
            Color = msg.RecordType?.Color ?? Key.Color;
            Text = msg.RecordType?.Name ?? Key.Name;

            if (msg.RecordType?.Icon is not null)
            {
                Icon = msg.RecordType.GetIcon();
            }
        };

        return msg.Show();
    }

    private async Task Delete()
    {
        if (RecordTypeTree is IRecordTypeTreeEditor galsanexAdmin)
        {
            await galsanexAdmin.Delete(this).ConfigureAwait(false);
        }
    }

    protected override Task Select()
    {
        IsSelected = true;

        return Task.CompletedTask;
    }

    public override string ToString()
    {
        return Text ?? "";
    }

    public IEnumerable<RecordTypeTreeItemViewModel> GetGroup()
    {
        // The trailing separator keeps "Forms1" from matching "Forms10…"; only true descendants of
        // this node are returned, with this node first.
        return new[] {this}.Concat(RecordTypeTree.AllRecordTypes.Where(f => f.FullPath.StartsWith(FullPath + PathSeparator)).Distinct());
    }
}
