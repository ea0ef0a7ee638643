/*
 * Navigation message that opens the project folder picker screen and forwards screen lifecycle
 * events to its view model. It can be built for a project to edit, for a current folder path, or
 * from a route URI. Query parameters from routing are URL-decoded and applied at once. They are
 * also kept until the screen appears, so they can be applied again to the view model then. Each
 * lifecycle override sets the order between the view model and the base message, and the
 * disappearing step lets the view model cancel.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel;


namespace Galsanex.ViewModel
{
    [DorneBex.Core.ScreenMessage]
    public class ProjectFolderPickerMessage : ScreenChangeMessage<ProjectFolderPickerViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Decoded routing parameters, held from ApplyQueryAttributes until the next OnAppearing,
        /// which clears them.
        /// </summary>
        private NameValueCollection? _query;

        public LocalStorageInfo? ProjectToEdit { get; }

        public string? CurrentFolderPath { get; set; }

        public string? UpdatedFolderPath { get; set; }

        public string RouteName { get; } = "ProjectFolderPicker";

        public ProjectFolderPickerMessage(LocalStorageInfo? projectToEdit, ScreenRequestType screenRequestType) : base(ViewContext.None)
        {
            Type = screenRequestType;
            ProjectToEdit = projectToEdit;
        }

        public ProjectFolderPickerMessage(string? currentFolder, ScreenRequestType screenRequestType) : base(ViewContext.None)
        {
            Type = screenRequestType;
            CurrentFolderPath = currentFolder;
        }

        /// <summary>
        /// Private URI constructor, reached only through Create.
        /// </summary>
        ProjectFolderPickerMessage(Uri uri) : base(uri) { }

        public static ProjectFolderPickerMessage Create(Uri uri)
        {
            return new ProjectFolderPickerMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var queryString = new NameValueCollection();

            foreach (var kv in parameters)
            {
                // Each value is URL-decoded once, and keys are kept as given.
                queryString.Add(kv.Key, WebUtility.UrlDecode(kv.Value));
            }

            _query = queryString;
            // HandleQueryParameters calls the view model null-conditionally. If the view model
            // does not exist yet, the kept _query is applied in OnAppearing.
            HandleQueryParameters(queryString);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Base appearing runs first. The calls below use ViewModel without a null check, so it
            // must be set once the base call returns.
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null) // Generated from a deep link
            {
                ViewModel!.HandleQueryParameters(_query);
            }
            // Cleared so that a reshow does not apply the same parameters again.
            _query = null;
            await ViewModel!.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // On appearance the view model runs before the base. Disappearing and disappeared also
            // run the view model first, but there a missing view model is skipped.
            await ViewModel!.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            var vm = ViewModel;
            if (vm != null)
                await vm.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
            bool isReshow, CancelEventArgs cancelEventArgs)
        {
            var vm = ViewModel;
            if (vm != null)
            {
                await vm.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // If the view model sets Cancel, the base disappearing step is skipped.
                if (cancelEventArgs.Cancel)
                    return;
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
