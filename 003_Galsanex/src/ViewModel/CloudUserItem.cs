/*
 * Wraps a cloud user as a menu entry that also acts as a project user. Both Id and Email come from
 * the wrapped user's email.
 */
using System;
using Galsanex.Services;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    public class CloudUserItem : MenuItem, IProjectUser
    {
        /// <summary>
        /// For a known account, the menu label is the user's display name.
        /// </summary>
        public CloudUserItem(CloudUser user, Action<MenuItem> action) : base(action, user.DisplayName)
        {
            User = user;
            IsExternal = false;
        }

        /// <summary>
        /// For an email-only user, both the menu label and the new user's display name are the
        /// external-user resource string.
        /// </summary>
        public CloudUserItem(string email, Action<MenuItem> action) : base(action, StringResources.InviteUsers_ExternalUser)
        {
            User = new CloudUser(StringResources.InviteUsers_ExternalUser, email);
            IsExternal = true;
        }

        public CloudUser User { get; init; }
        public bool IsExternal { get; init; }


        #region IGalsanexData

        public string Id => User.Email;
        public GalsanexDataType EntityType => GalsanexDataType.ProjectUser;

        #endregion


        #region IProjectUser

        public string Email => User.Email;
        public string Name => User.DisplayName;
        /// <summary>
        /// Role is never assigned, so it is always the enum's default value.
        /// </summary>
        public Role Role => default;

        #endregion
    }
}
