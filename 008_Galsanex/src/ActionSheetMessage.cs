/*
 * Builds and drives a modal action sheet screen that can be opened from item lists, a behavior, a
 * ready view model or a route URI. Every constructor except the URI one sets the same sheet
 * defaults. Route query values are URL-decoded and stored, then passed to the view model once on
 * appearing. The lifecycle overrides forward each appearing, appeared, disappearing and
 * disappeared event to the view model, which can cancel a pending disappearance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel;
using Mvvm.Core;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Pages;

namespace Galsanex
{
    public class ActionSheetMessage : SheetMessage<ActionSheetViewModel>, IRoutableScreenRequest
    {
        NameValueCollection _query;

        #region IRoutableScreenRequest

        public string RouteName { get; } = "ActionSheet";

        #endregion

        /// <summary>
        /// The params overload is the only one that passes ViewContext.Any; the others pass
        /// ViewContext.None.
        /// </summary>
        public ActionSheetMessage(params ActionSheetItem[] items)
            : base(new ActionSheetViewModel(items.Select(i => new ActionSheetViewModel.ActionSheetItemViewModel(i))), ViewContext.Any)
            => SetMessageDefaults();

        public ActionSheetMessage(IEnumerable<ActionSheetItem> items)
            : base(new ActionSheetViewModel(items.Select(i => new ActionSheetViewModel.ActionSheetItemViewModel(i))), ViewContext.None)
            => SetMessageDefaults();

        public ActionSheetMessage(ActionSheetBehavior behavior)
            : base(new ActionSheetViewModel(behavior.Items.Select(i => new ActionSheetViewModel.ActionSheetItemViewModel(i)), behavior.HeaderText),
                   ViewContext.None) =>
            SetMessageDefaults();

        public ActionSheetMessage(ActionSheetViewModel viewmodel)
            : base(viewmodel, ViewContext.None)
            => SetMessageDefaults();

        /// <summary>
        /// The URI constructor does not call this, so sheets created through Create keep the base
        /// class settings.
        /// </summary>
        void SetMessageDefaults()
        {
            Type            = ScreenRequestType.Go;
            SheetInteraction = SheetInteraction.Modal;
            SheetSize        = SheetSize.Fit;
            ShowSheetThumb   = false;
        }

        ActionSheetMessage(Uri uri)
            : base(uri) { }

        public static ActionSheetMessage Create(Uri uri) =>
            new(uri);

        #region IRoutableScreenRequest

        /// <summary>
        /// Each value is URL-decoded before it is stored, so "a%20b" reaches the handlers as "a b";
        /// a duplicate key adds a second value under the same name.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();

            foreach (var (key, value) in parameters)
            {
                query.Add(key, WebUtility.UrlDecode(value));
            }

            _query = query;
            HandleQueryParameters(query);
        }

        #endregion

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow)
                      .ConfigureAwait(false);

            // The stored query is handed to the view model on the first appearance after routing
            // and then cleared, so a later reshow does not apply it again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;

            // The base class runs first so that the view model sees a sheet that has already been
            // set up.
            await ViewModel.OnAppearing(this)
                           .ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppeared(viewHost, viewModel, isReshow)
                      .ConfigureAwait(false);

            await ViewModel.OnAppeared(this)
                           .ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // The view model is notified before the base class tears the sheet down.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this)
                               .ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost)
                      .ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs)
                               .ConfigureAwait(false);

                // If the view model cancelled, the base step is skipped and the sheet stays open.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs)
                      .ConfigureAwait(false);
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);

            // The null check covers calls that arrive before the view model is assigned.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
