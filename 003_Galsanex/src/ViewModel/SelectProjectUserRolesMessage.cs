using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
	/// <summary> Message to request to show the Select Project Users Roles screen </summary>
	[ScreenMessage]
	public class SelectProjectUserRolesMessage : ScreenChangeMessage<SelectProjectUserRolesViewModel>, IRoutableScreenRequest
	{
		/// <summary>
		/// Holds the decoded query until the view model is available in OnAppearing, then it is
		/// cleared.
		/// </summary>
		private NameValueCollection _query;
        public string RouteName { get; } = "SelectProjectUserRoles";

		/// <summary> Initializes a new instance of a <see cref="SelectProjectUserRolesMessage"/> class. </summary>
		/// <param name="projectUsers">The ProjectUsers.</param>
		public SelectProjectUserRolesMessage(LocalStorageInfo storageInfo, IReadOnlyList<IProjectUser> projectUsers) : base(ViewContext.None)
		{
			Type = ScreenRequestType.Dialog;
			// Both arguments are required, and the user list must not be empty.
			StorageInfo = storageInfo ?? throw new ArgumentNullException(nameof(storageInfo));
			ProjectUsers = projectUsers ?? throw new ArgumentNullException(nameof(projectUsers));
			if (projectUsers.Count == 0)
			{
				// An empty user list is rejected because the owner must always be present.
				throw new InvalidOperationException("At least 1 project user (the owner) must be specified");
			}
		}
		
		/// <summary> Gets or sets whether or not this project user has completed setup. </summary>
		public bool HasCompleted { get; set; }

		/// <summary> Gets or sets whether or not this project user is a newly-uploaded project. </summary>
		public bool IsNewlyUploadedProject { get; set; }

		/// <summary> Gets or sets the ProjectUsers. </summary>
		public IReadOnlyList<IProjectUser> ProjectUsers { get; set; }

		/// <summary> Gets the storage information. </summary>
		public LocalStorageInfo StorageInfo { get; }

		/// <summary>
		/// Used for URI routing. StorageInfo and ProjectUsers stay null on this path, because the
		/// checks in the public constructor are skipped.
		/// </summary>
		private SelectProjectUserRolesMessage(Uri uri) : base(uri) { }

		/// <summary> Gets an instance of this message from the specified URI. </summary>
		public static SelectProjectUserRolesMessage Create(Uri uri)
		{
			return new SelectProjectUserRolesMessage(uri);
		}

		/// <summary> Applies parameters to this request. </summary>
		public void ApplyQueryAttributes(IDictionary<string, string> parameters)
		{
			var q = new NameValueCollection();
			foreach (var keyValuePair in parameters)
			{
				// Values are URL-decoded before they are stored.
				q.Add(keyValuePair.Key, WebUtility.UrlDecode(keyValuePair.Value));
			}
			_query = q;
			
			// Applied right away, and applied again to the view model when the screen appears. The
			// view model may not exist yet at this point.
			HandleQueryParameters(q);
		}

		protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

			// Forwarded only once. It is cleared so that showing the screen again does not
			// re-apply stale parameters.
			if (_query != null)
			{
				ViewModel.HandleQueryParameters(_query);
			}
			_query = null;

			await ViewModel.OnAppearing(this).ConfigureAwait(false);
		}

		protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
		{
			// Order here is the reverse of appearing: the view model first, then the base.
			await ViewModel.OnAppeared(this).ConfigureAwait(false);
			await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
		}

		protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
		{
			if (ViewModel != null)
			{
				await ViewModel.OnDisappeared(this).ConfigureAwait(false);
			}
			await base.OnDisappeared(viewHost).ConfigureAwait(false);
		}

		protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
		{
			if (ViewModel != null)
			{
				await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
				// If the view model cancels, the base disappearing step is skipped, so the screen
				// stays open.
				if (cancelEventArgs.Cancel)
				{
					return;
				}
			}

			await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
		}
		protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
		{
			base.HandleQueryParameters(nameValueCollection);
			ViewModel?.HandleQueryParameters(nameValueCollection);
		}
	}
}
