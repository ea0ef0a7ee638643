/*
 * Backs the details screen for one hierarchy level, which comes from the screen message. The
 * workspace choices are fixed at construction from the advanced-form-features flag. When the
 * screen appears, it raises change notifications for the properties that depend on the message
 * and, for the last level only, preselects the stored default workspace. OK writes a changed
 * default workspace through ITemplateManager and then closes. Delete runs the item's own delete
 * command and then hides the screen.
 */
using CommunityToolkit.Mvvm.Input;
using Humanizer;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel.Workspaces;

namespace Galsanex.ViewModel;

public class ProjectHierarchyItemDetailsViewModel : ScreenViewModel<ProjectHierarchyItemDetailsMessage>, ISelectableWorkspace
{
   private AsyncRelayCommand? _closeCommand;
   private AsyncRelayCommand? _deleteCommand;
   private WorkspaceTypeViewModel? _currentWorkspace;
   public ITemplateManager Storage { get; }

   public ProjectHierarchyItemDetailsViewModel(ITemplateManager storage, ILogger logger) : base(logger)
   {
      Storage = storage;
      // With advanced features enabled, every type except Undefined and Notes is offered;
      // otherwise only Undefined, Equipment, Groups and Attachments are offered. The flag is read
      // once, so later changes do not affect an existing instance.
      SelectableWorkspaces = Enum.GetValues(typeof(WorkspaceType)).Cast<WorkspaceType>()
         .Where(t => TemplateDesignerViewModel.AllowAdvancedFormFeatures ?
            t != WorkspaceType.Undefined && t != WorkspaceType.Notes :
            t == WorkspaceType.Undefined || t == WorkspaceType.Equipment || t == WorkspaceType.Groups || t == WorkspaceType.Attachments)
         .Select(t => new WorkspaceTypeViewModel(t, this)).ToList();
   }

   public IReadOnlyList<WorkspaceTypeViewModel> SelectableWorkspaces { get; }

   public ProjectHierarchyItem? ItemBeingEdited => Message?.ProjectHierarchyItem;

   public override Task OnAppeared(ProjectHierarchyItemDetailsMessage message)
   {
      // These properties are computed from Message, which does not raise its own notifications, so
      // bindings are refreshed here after the message is attached.
      OnPropertyChanged(nameof(ItemBeingEdited));
      OnPropertyChanged(nameof(Title));
      OnPropertyChanged(nameof(SmartDescriptionElements));
      OnPropertyChanged(nameof(ShowDelete));

      var item = ItemBeingEdited;
      if (item != null && item.IsLast)
      {
         var defaultWorkspace = item.Key.MetaData?.Workspace;
         if (defaultWorkspace != null)
         {
            // Yields null when the stored type was filtered out of the choices, which clears the
            // selection.
            CurrentWorkspace = SelectableWorkspaces.FirstOrDefault(f => f.Type == defaultWorkspace);
         }
      }

      return base.OnAppeared(message);
   }

   public AsyncRelayCommand CloseCommand => _closeCommand ??= new AsyncRelayCommand(Close);

   /// <summary>
   /// Levels are shown counting from one, so index 0 shows as level 1.
   /// </summary>
   public string Title => ItemBeingEdited != null ? string.Format(StringResources.Hierarchy_EditLevelFormat, ItemBeingEdited.Index + 1) : StringResources.Hierarchy_EditLevel;

   public IEnumerable<IMenuItem>? SmartDescriptionElements
   {
      get
      {
         if (ItemBeingEdited is null)
         {
            return null;
         }

         // Text-only entries carry an empty icon.
         var icon = string.Empty;

         // A single-item list is both first and last, and this branch wins, giving the two-element
         // description.
         if (ItemBeingEdited.IsFirst)
         {
            return new MenuItem[]
            {
               new(null, StringResources.Hierarchy_UponOpeningProject, icon),
               new(null, ItemBeingEdited.Text.Singularize(), ItemBeingEdited.Color, ItemBeingEdited.Icon)
            };
         }

         if (ItemBeingEdited.IsLast)
         {
            // The previous level is read by position, so an item at index 2 refers to AllItems[1].
            var item = ItemBeingEdited.AllItems[ItemBeingEdited.Index - 1];
            return new MenuItem[]
            {
               new(null, StringResources.Hierarchy_AfterSelectingA, icon),
               new(null, item.Text.Singularize(), item.Color, item.Icon),
               new(null, StringResources.Hierarchy_TheUserWillSelectA, icon),
               new(null, ItemBeingEdited.Text.Singularize(), ItemBeingEdited.Color, ItemBeingEdited.Icon)
            };
         }
         else
         {
            var item = ItemBeingEdited.AllItems[ItemBeingEdited.Index - 1];
            return new MenuItem[]
            {
               new(null, StringResources.Hierarchy_AfterSelectingA, icon),
               new(null, item.Text.Singularize(), item.Color, item.Icon),
               new(null, StringResources.Hierarchy_TheUserWillSelectA, icon),
               new(null, ItemBeingEdited.Text.Singularize(), ItemBeingEdited.Color, ItemBeingEdited.Icon)
            };
         }
      }
   }

   public AsyncRelayCommand DeleteCommand => _deleteCommand ??= new AsyncRelayCommand(Delete);

   private async Task Delete()
   {
      // Delete is shown only for the last level, the one the item's delete command allows.
      await ItemBeingEdited!.DeleteCommand.ExecuteAsync(null).ConfigureAwait(false);

      // Hides the screen after the item has been removed from the list.
      await Message.Hide();
   }

   private async Task Close()
   {
      // Uses TryHide, which Close and OK both go through.
      await Message.TryHide().ConfigureAwait(false);
   }

   public WorkspaceTypeViewModel? CurrentWorkspace
   {
      get => _currentWorkspace;
      set => SetProperty(ref _currentWorkspace, value);
   }

   public int WorkspaceCount => SelectableWorkspaces?.Count ?? 0;

   public bool ShowDelete => ItemBeingEdited != null && ItemBeingEdited.IsLast;

   private AsyncRelayCommand? _okCommand;
   public AsyncRelayCommand OkCommand => _okCommand ??= new AsyncRelayCommand(SelectOk);

   private async Task SelectOk()
   {
      // Writes only when the choice differs from the stored default, so stored Groups with
      // Equipment chosen triggers an update, while the same value is skipped; with nothing
      // selected, null is passed as the type.
      if (CurrentWorkspace?.Type != ItemBeingEdited?.Key.MetaData?.Workspace && ItemBeingEdited != null)
      {
         var updated = ReservedMetaData.AddDefaultWorkspace(ItemBeingEdited.Key, CurrentWorkspace?.Type);
         await Storage.Update(updated).ConfigureAwait(false);
      }

      await Close().ConfigureAwait(false);
   }

   public Task SetCurrentWorkspace(WorkspaceTypeViewModel workspace)
   {
      // Sets the selection synchronously and returns an already completed task.
      CurrentWorkspace = workspace;

      return Task.CompletedTask;
   }
}
