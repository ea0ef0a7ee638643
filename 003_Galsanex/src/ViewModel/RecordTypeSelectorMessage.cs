/*
 * Navigation message that opens the record type selector screen and carries its options, such as
 * start forms, the origin record, headers and editing and import switches. It can be built
 * directly or created from a URI route, in which case query parameters arrive through
 * ApplyQueryAttributes. Those parameters are URL-decoded and kept until the screen appears, then
 * handed to the view model. The sealed lifecycle overrides forward appearing, appeared,
 * disappearing and disappeared to the view model, and the view model can cancel leaving the
 * screen.
 */
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Galsanex.ViewModel.RecordTypeDesign;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class RecordTypeSelectorMessage : ScreenChangeMessage<RecordTypeSelectorViewModel>, IRoutableScreenRequest
    {
        /// <summary>
        /// Name under which this screen is reached by routing.
        /// </summary>
        public string RouteName { get; } = "RecordTypeSelector";

        private RecordTypeSelectorMessage(Uri uri) : base(uri) { }

        /// <summary>
        /// Factory for route-based navigation; the constructor stays private so URI-built messages
        /// come through here.
        /// </summary>
        public static RecordTypeSelectorMessage Create(Uri uri)
        {
            return new RecordTypeSelectorMessage(uri);
        }

        /// <summary>
        /// Each value is URL-decoded, so "a%20b" becomes "a b", and a repeated key is added to the
        /// same NameValueCollection entry rather than replacing it.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var pair in parameters)
            {
                query.Add(pair.Key, WebUtility.UrlDecode(pair.Value));
            }

            // Kept so OnAppearing can pass the parameters to the view model once it exists, in
            // addition to handling them now.
            _query = query;
            HandleQueryParameters(_query);
        }

        private NameValueCollection? _query;

        /// <summary>
        /// Direct construction replaces the current screen without animation and allows importing
        /// by default.
        /// </summary>
        public RecordTypeSelectorMessage(IReadOnlyCollection<RecordType> startForms, bool isAddingRelationship) : base(ViewContext.None)
        {
            StartForms = startForms;
            IsAddingRelationship = isAddingRelationship;
            Type = ScreenRequestType.Replace;
            Animation = AnimationType.None;
            AllowImporting = true;
        }

        public bool AllowGenericFormSelection { get; set; }

        public bool AllowImporting { get; set; }

        public bool AllowQuickCapture { get; set; }

        public bool AllowTemplateEditing { get; set; }

        /// <summary>
        /// You can superimpose an edit record type message on top of this object so that if the user taps to edit,
        /// the edit record type is the thing that pops up instead. This feature makes this record selector object a two-for-one
        /// (sometimes).
        /// </summary>
        public EditRecordTypeMessage? EditRecordTypeMessage { get; set; }

        public string? Header { get; set; }

        public bool IncludeSubsectionForms { get; set; }

        public bool IsTemplateEditModeRequested { get; set; }

        public bool IsAddingRelationship { get; }

        public RecordTypeCreationWizardMessage? NewRecordTypeMsg { get; set; }

        public Record? Origin
        {
            get => _origin;
            // Setting the origin record also sets OriginRecordType to that record's type, or to
            // null when the origin is null.
            set => OriginRecordType = (_origin = value)?.RecordType;
        }

        public RecordType? OriginRecordType { get; set; }

        public RecordType? Selected { get; set; }

        public bool QuickCaptureSelected { get; set; }

        public IReadOnlyCollection<RecordType>? StartForms { get; set; }

        public string? SubHeader { get; set; }

        public string TypeName { get; set; }

        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The base runs first, then any stored query is applied once and cleared so a reshow
            // does not reapply it, and only then does the view model get OnAppearing.
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query is not null)
            {
                ViewModel.HandleQueryParameters(_query);
            }
            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            // The view model is notified before the base completes the appeared step.
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel is not null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }
            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            // When the view model cancels leaving, the base step is skipped and the screen stays.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                if (cancelEventArgs.Cancel)
                {
                    return;
                }
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);

            _ = cancelEventArgs.Cancel;
        }

        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            // The view model may not exist yet, which is why ApplyQueryAttributes also stores the
            // query for OnAppearing.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }

        /// <summary>
        /// Backing field for Origin; its setter keeps OriginRecordType in step.
        /// </summary>
        private Record? _origin;
    }
}
