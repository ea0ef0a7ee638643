/*
 * Carries a request to show the TestNtrip screen as a PushAsync. It is built either in code from
 * an NTRIP profile and an auto-start flag, or from a route URI through Create. Route query
 * parameters are URL-decoded and stored, then replayed to the view model when the screen appears,
 * since ViewModel may still be null when they arrive. The lifecycle overrides pass appearing,
 * appeared, disappearing and disappeared on to the view model, and a cancelled disappearing skips
 * the base handling.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using GARRINIX.Ntrip; using Galsanex.ViewModel.Configuration; using Galsanex.Configuration;
using DorneBex.Mvvm; using Galsanex.Model; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.Configuration
{
    /// <summary>
    /// Represents a message capable of loading the TestNtrip screen - see <see cref="TestNtripScreenViewModel"/>.
    /// </summary>
    [ScreenMessage]
    public class TestNtripMessage : ScreenChangeMessage<TestNtripScreenViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Holds the decoded query until the next OnAppearing passes it to the view model, then it
        /// is cleared so a reshow does not apply it again.
        /// </summary>
        private NameValueCollection _query;

        public TestNtripMessage(NtripProfile ntripProfile, bool autoStartTest = false)
            : base(ViewContext.None)
        {
            NtripProfile = ntripProfile;
            AutoStartTest = autoStartTest;
            Type = ScreenRequestType.PushAsync;
        }

        public NtripProfile NtripProfile { get; }

        public bool AutoStartTest { get; }

        /// <summary>
        /// Result flag that is settable from outside; nothing in this class writes it.
        /// </summary>
        public bool TestSuccessful { get; set; }

        public string RouteName { get; } = "TestNtrip";

        /// <summary>
        /// Used only by Create for route-based navigation, so NtripProfile stays null and
        /// AutoStartTest stays false.
        /// </summary>
        private TestNtripMessage(Uri uri) : base(uri) { }

        public static TestNtripMessage Create(Uri uri)
        {
            return new TestNtripMessage(uri);
        }

        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            // Only values are URL-decoded, and keys are kept as given, so "a%20b" becomes "a b".
            var nvc = new NameValueCollection();
            foreach (var pair in parameters)
                nvc.Add(pair.Key, WebUtility.UrlDecode(pair.Value));

            _query = nvc;

            // This also runs at once, so a view model that already exists gets the parameters now
            // and again on appearing.
            HandleQueryParameters(nvc);
        }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Base appearing runs before the stored query and the view model's own OnAppearing.
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
                ViewModel.HandleQueryParameters(_query);
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // Unlike appearing, the view model is notified before the base handler runs.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                // If the view model sets Cancel, base disappearing is skipped and the screen
                // stays.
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
