/*
 * Describes a request to open the style editor for a record or record type, and carries the
 * outcome back. The Create overloads gather editable style properties from traits and pick the
 * starting style. They also decide which options the editor offers: reset, apply to all, and that
 * option's text. The record-based overload builds on the record-type overload, then adjusts its
 * flags and origin fields. Lifecycle steps are relayed to EditStyleViewModel, with query
 * parameters held until OnAppearing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Threading.Tasks;
using Galsanex.Properties;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class EditStyleMessage
        : ScreenChangeMessage<EditStyleViewModel>
        , IRoutableScreenRequest
    {
        /// <summary>
        /// Outcomes the editor can report; Result is null until something assigns one.
        /// </summary>
        public enum EditStyleResult
        {
            Cancelled,
            Ok,
            Reset,
            ApplyAll,
            ApplyFilter
        }

        NameValueCollection _query;

        /// <summary>
        /// True by default; the record-based Create turns it off when the record has no style of
        /// its own.
        /// </summary>
        public bool AllowReset { get; set; } = true;
        public string RouteName { get; } = "EditStyle";

        public StyleMetaData StyleToEdit { get; set; }
        public StyleProperties PropertiesToEdit { get; }
        public EditStyleResult? Result { get; set; }

        public bool AllowApplyAll { get; set; }

        public RecordQuery CurrentFilter { get; set; }

        public string ApplyAllText { get; set; }

        public Record OriginatingRecord { get; set; }

        public RecordType OriginatingRecordType { get; set; }


        /// <summary>
        /// A null style is replaced by a new StyleMetaData, so StyleToEdit is not null when built
        /// this way. PropertiesToEdit has no setter and is fixed here.
        /// </summary>
        protected EditStyleMessage(StyleMetaData styleToEdit, StyleProperties propertiesToEdit)
            : base(ViewContext.None)
        {
            StyleToEdit = styleToEdit ?? new StyleMetaData(0, string.Empty);
            PropertiesToEdit = propertiesToEdit;
            Type = ScreenRequestType.Transition;
        }

        /// <summary>
        /// Uses the parent record type when given, otherwise the record's own. The record's style
        /// goes to the other overload, which falls back to the record type's style when it is null.
        /// </summary>
        public static EditStyleMessage Create(IEnumerable<Trait> traits, Record record, RecordType parentRecordType)
        {
            var styleMetaData = record.Style;
            var recordType = parentRecordType ?? record.RecordType;
            var ret = Create(traits, recordType, styleMetaData);
            if (styleMetaData == null)
                ret.AllowReset = false;

            // Apply-all is offered unless the metadata sets StyleOverrideable to false. A null
            // MetaData or a null flag yields null, which is not false, so the option is shown.
            if (recordType.MetaData?.StyleOverrideable != false)
            {
                ret.AllowApplyAll = true;
                ret.ApplyAllText = string.Format(StringResources.EditStyle_ApplyToAllFormat, StartScreenViewModel.ToUpperPlural(recordType.Name));
            }

            ret.OriginatingRecord = record;
            // This overwrites the OriginatingRecordType set by the other overload, so it ends up
            // null when no parent type is passed.
            ret.OriginatingRecordType = parentRecordType;

            return ret;
        }

        /// <summary>
        /// Editable properties come from the traits; a null existing style falls back to
        /// recordType.Style.
        /// </summary>
        public static EditStyleMessage Create(IEnumerable<Trait> traits, RecordType recordType, StyleMetaData existingStyleData = null)
        {
            var styleDetails = StyleMetaData.GetEditableStyleProperties(traits);
            existingStyleData = existingStyleData ?? recordType.Style;

            var msg = new EditStyleMessage(existingStyleData, styleDetails)
            {
                OriginatingRecordType = recordType
            };
            return msg;
        }

        private EditStyleMessage(Uri uri)
            : base(uri)
        { }

        public static EditStyleMessage Create(Uri uri)
        {
            return new EditStyleMessage(uri);
        }

        /// <summary>
        /// Each value is URL-decoded, kept for OnAppearing and handled at once.
        /// </summary>
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var query = new NameValueCollection();
            foreach (var kvp in parameters)
            {
                query.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
            }

            _query = query;
            HandleQueryParameters(query);
        }

        /// <summary>
        /// The base step runs first; any pending query then goes to the view model and is cleared
        /// before the view model's own OnAppearing.
        /// </summary>
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
            if (_query != null)
                ViewModel.HandleQueryParameters(_query);

            _query = null;
            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
        {
            await ViewModel.OnAppeared(this).ConfigureAwait(false);
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
        }

        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            if (ViewModel != null)
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <summary>
        /// When the view model sets Cancel, the base disappearing step is skipped.
        /// </summary>
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, [NotNull] CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
                if (cancelEventArgs.Cancel)
                    return;
            }

            await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
            if (cancelEventArgs.Cancel)
                return;
        }

        [RequiresDynamicCode("HandleQueryParameters creates a ViewModel instance")]
        protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
        {
            base.HandleQueryParameters(nameValueCollection);
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }


    }
}
