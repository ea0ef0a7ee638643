/*
 * A user filter group that starts unselectable and with no children. Its first click makes it
 * selectable, selects it, and fills its children with one option per user read from storage, with
 * the busy flag set during the load.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using static Galsanex.Properties.StringResources;

namespace Galsanex.ViewModel.Filtering;

public class UsersFilterGroup : CascadingSelectionItem
{
  private List<UserFilterOption>? _users;

  public UsersFilterGroup(IDataStorage storage, ICascadingSelectionHost host)
    : base(host, text: "User", icon: AppIcon.User)
  {
    Storage = storage;

    IsGroup = true;
    IsSelectable = false;
  }

  public IDataStorage Storage { get; }

  /// <inheritdoc />
  protected override async Task Click()
  {
    await base.Click().ConfigureAwait(false);
    // IsSelectable is set to true inside this block, so the load runs only on the first click;
    // later clicks only perform the base click behaviour.
    if (!IsSelectable)
    {
      IsBusy = true;
      IsSelectable = true;
      // The group is selected before its children exist.
      await SetIsSelected(true, SelectionChangeSource.Self, this);
      await LoadUserFilterOptions().ConfigureAwait(false);
      IsBusy = false;
    }
  }

  public async Task LoadUserFilterOptions()
  {
    // The list is rebuilt on each call, and SetChildren replaces the previous options instead of
    // appending to them.
    _users = [];

    var users = await Storage.GetUsers().ToListAsync();
    foreach (IProjectUser god in users)
    {
      _users.Add(new UserFilterOption(god, Host));
    }

    await SetChildren(new ObservableCollection<CascadingSelectionItem>(_users));
  }
}
