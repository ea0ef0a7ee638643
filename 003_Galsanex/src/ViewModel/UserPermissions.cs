using DorneBex.DataSync;
using DorneBex.DataSync.Model;
using DorneBex.Mvvm.ViewModel;

namespace Galsanex.ViewModel;

public class UserPermissions : ViewModelBase
{
    public UserPermissions(IProjectUser projectUser)
    {
        ProjectUser = projectUser;

        Email = projectUser.Email;

        var role = projectUser.Role;
        // Editors count as admins here alongside super admins; any other role leaves IsAdmin
        // false.
        IsAdmin = role == Role.SuperAdmin || role == Role.Editor;
    }

    public string Email { get; set; }

    public bool IsAdmin { get; set; }

    public IProjectUser ProjectUser { get; }

    public bool? UserAdded { get; set; }
}
