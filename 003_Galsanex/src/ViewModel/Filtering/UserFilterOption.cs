/*
 * Represents one project user as a selectable entry in the cascading filter list. It is labelled
 * with the user's name and keeps the user object for building filters.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Messaging;
using Galsanex.Storage;

namespace Galsanex.ViewModel.Filtering;

public class UserFilterOption : CascadingSelectionItem
{
  public UserFilterOption(IProjectUser user, ICascadingSelectionHost host)
    : base(host, text: user.Name, icon: AppIcon.User)
  {
    User = user;

    IsSelectable = true;
  }

  public IProjectUser User { get; }
}
