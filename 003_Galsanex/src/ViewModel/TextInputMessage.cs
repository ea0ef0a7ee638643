/*
 * Requests a modal text-entry screen and carries the user's answer back to the caller. The public
 * constructor builds a TextInputViewModel from the placeholder, starting text, optional validator,
 * title and help text. GetTextFromUser shows the dialog and returns TextValue, which the view
 * model's OK or Cancel command writes before hiding the screen. Route query values are decoded in
 * ApplyQueryAttributes, held until OnAppearing, and then handed to the view model, while each
 * lifecycle override pairs the base call with the matching view model call.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using Galsanex.ViewModel;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class TextInputMessage : ScreenChangeMessage<TextInputViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "TextInput";

        /// <summary>
        /// The help text is kept on the message as well as on the view model it builds, and the
        /// request is marked modal.
        /// </summary>
        public TextInputMessage(string placeholder, string currentText, Func<string, string> validate = null, string title = null, string helpText = null)
            : base(new TextInputViewModel(placeholder, currentText, validate)
            {
                Title = title,
                HelpText = helpText
            }, ViewContext.None)
        {
            HelpText = helpText;
            Type = ScreenRequestType.Modal;
        }

        public string HelpText { get; }
        public bool IsOkSelected { get; set; }
        public string TextValue { get; internal set; }

        /// <summary>
        /// After Cancel, TextValue holds the starting text and IsOkSelected stays false. After OK,
        /// it holds the typed text and IsOkSelected is true, so callers tell the two apart by
        /// IsOkSelected, not by the string.
        /// </summary>
        public async Task<string> GetTextFromUser()
        {
            await this.ShowDialog().ConfigureAwait(false);
            return TextValue;
        }

        /// <summary>
        /// Holds the decoded query from ApplyQueryAttributes until the next OnAppearing hands it to
        /// the view model. It is then cleared, so a reshow does not apply it again.
        /// </summary>
        private NameValueCollection _query;

        private TextInputMessage(Uri uri)
            : base(uri) { }

        /// <summary>
        /// Builds a message from a route URI; unlike the public constructor, it sets no Type and
        /// creates no view model itself.
        /// </summary>
        public static TextInputMessage Create(Uri uri) => new TextInputMessage(uri);

        /// <summary>
        /// Each value is URL-decoded, so "a%20b" and "a+b" both become "a b". A repeated key keeps
        /// all of its values in the collection.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var queryCollection = new NameValueCollection();
            foreach (var param in parameters)
            {
                queryCollection.Add(param.Key, WebUtility.UrlDecode(param.Value));
            }

            _query = queryCollection;
            HandleQueryParameters(queryCollection);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the view model handler first and the base afterwards, the reverse of the order in
        /// OnAppearing.
        /// </summary>
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null) await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// If the view model sets Cancel, the base disappearing handler is skipped.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, DorneBex.Mvvm.ViewModel.IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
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
