/*
 * A screen-change message that pushes the form condition editor with a flip-up animation, carrying
 * the record type and an optional condition to edit. It can also be built from a route URI with
 * query attributes. Appearing, appeared, disappearing and disappeared events are forwarded to the
 * view model. Decoded query parameters are held in _query until appearing, so they reach the view
 * model even when it did not exist when they arrived.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Galsanex.Storage.Model;

namespace Galsanex.ViewModel.FormDesign.Conditions
{
    public class FormConditionEditorMessage : ScreenChangeMessage<FormConditionEditorViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Holds the parameters from ApplyQueryAttributes until OnAppearing hands them to the view
        /// model, after which the field is cleared.
        /// </summary>
        private NameValueCollection _query;
        public string RouteName { get; } = "FormConditionEditor";

        public FormConditionEditorMessage(RecordType recordType, RecordTypeTrait conditionToEdit = null): base(ViewContext.None)
        {
            RecordType = recordType;
            ConditionToEdit = conditionToEdit;
            Type = ScreenRequestType.Push;
            Animation = AnimationType.FlipUpAnimation;
        }

        public RecordType RecordType { get; }

        public RecordTypeTrait ConditionToEdit { get; }

        public RecordTypeTrait Result { get; set; }
        /// <summary>
        /// Used by Create for route-based navigation; RecordType and ConditionToEdit stay null on
        /// this path.
        /// </summary>
        private FormConditionEditorMessage(Uri uri) : base(uri)
        {
            
        }

        public static FormConditionEditorMessage Create(Uri uri)
        {
            return new FormConditionEditorMessage(uri);
        }

        /// <summary>
        /// Values are URL-decoded, and a repeated key adds a second value under the same key.
        /// Handling runs at once, so a view model that already exists receives the parameters now
        /// and again in OnAppearing.
        /// </summary>
        public void ApplyQueryAttributes(System.Collections.Generic.IDictionary<string, string> parameters)
        {
            NameValueCollection collection = new NameValueCollection();
            foreach (System.Collections.Generic.KeyValuePair<string, string> parameter in parameters)
            {
                collection.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }
            _query = collection;
            HandleQueryParameters(collection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            // Cleared whether or not it was set, so a reshow without new query attributes does not
            // reapply old ones.
            _query = null;
            // The view model's own OnAppearing runs only after the pending query has been applied.
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
        }
        
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // The view model may be null here, so the check guards the forwarding; the base
            // handling runs after the view model is notified.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // The view model sees the cancel arguments first; if it sets Cancel, the base
                // disappearing handling is skipped.
                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }
            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
        }
        protected override void HandleQueryParameters(System.Collections.Specialized.NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // The view model receives the parameters only if it already exists; otherwise the copy
            // kept in _query is applied during OnAppearing.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
