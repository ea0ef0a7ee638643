using System.Runtime.CompilerServices;
using GARRINIX;
using JS.Xamarin.MVVM.Data;
using JS.Xamarin.MVVM.Services;
using JS.Xamarin.MVVM.Views;
using Rg.Plugins.Popup.Pages;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.CommunityToolkit.UI.Views.Options;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// A page for inviting users to a project.
    /// </summary>
    /// <seealso cref="PopupPage" />
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InviteUsersToProjectPage : PopupPage
    {
        #region Properties

        /// <summary>
        /// A state property for the current users' search string.
        /// </summary>
        public IState<string?> UserSearchTextState { get; }

        /// <summary>
        /// A collection property for the users in the search results.
        /// </summary>
        public IStateCollection<CloudUserItem?> SearchUsersState { get; }

        /// <summary>
        /// A collection property for the users to invite.
        /// </summary>
        public IStateCollection<CloudUserItem?> InvitesState { get; }
        #endregion Properties

        /// <summary>
        /// Contstructor.
        /// </summary>
        /// <param name="source">The popup source.</param>
        public InviteUsersToProjectPage(InviteUsersPopupSource source) : base()
        {
            // InitializeComponent runs before the state properties are assigned, so any XAML
            // bindings to them are created while they are still null and must pick up the values
            // later.
            InitializeComponent();
            // The page keeps the source's own state objects rather than copies, so search text,
            // results and chosen invitees entered here are the same instances the popup source
            // holds.
            UserSearchTextState = source.UserSearchTextState;
            SearchUsersState = source.UsersState;
            InvitesState = source.UserInvitesState;
        }

    }
}
