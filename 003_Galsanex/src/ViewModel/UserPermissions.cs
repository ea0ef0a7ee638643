using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel;

public class UserPermissions : ViewModelBase
{
    public UserPermissions(IProjectUser projectUser)
    {
        ProjectUser = projectUser;

        Email = projectUser.Email;

        var role = projectUser.Role;
        // Owners and admins count as admins here, as the roles screen compares them; any other
        // role leaves IsAdmin false.
        IsAdmin = role == Role.Owner || role == Role.Admin;
    }

    public string Email { get; set; }

    public bool IsAdmin { get; set; }

    public IProjectUser ProjectUser { get; }

    public bool? UserAdded { get; set; }
}
