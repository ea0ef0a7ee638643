using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using Mvvm.Core;
using GalaSoft.MvvmLight;
using Galsanex.Storage.Model;
using System.Collections.Generic;

namespace Galsanex.ViewModel.FormDesign
{
    /// <summary>
    /// Navigation request that opens the record type wizard as a modal, either from code through
    /// the factory methods or from a route with query parameters.
    /// </summary>
    public class RecordTypeCreationWizardMessage : ScreenChangeMessage<RecordTypeCreationWizardViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "RecordTypeCreationWizard";

        /// <summary>
        /// Creates a new <see cref="RecordTypeWizardMode.Default"/> instance.
        /// </summary>
        /// <param name="parentGroup">Parent record</param>
        /// <param name="relationshipRecordType">Relationship record</param>
        /// <param name="basedOnForms">Forms to copy form fields from</param>
        /// <returns>An instance of <see cref="RecordTypeCreationWizardMessage"/></returns>
        public static RecordTypeCreationWizardMessage New(RecordType? parentGroup = null, RecordType? relationshipRecordType = null, params RecordType[] basedOnForms)
        {
            return New(parentGroup, relationshipRecordType, null, basedOnForms);
        }

        /// <summary>
        /// Creates a new <see cref="RecordTypeWizardMode.Default"/> instance with an overriden <see cref="HeaderText"/>
        /// </summary>
        /// <param name="headerText">Message to be displayed in the page toolbar</param>
        /// <param name="basedOnForms">Forms to copy form fields from</param>
        /// <param name="wizardMode">See <see cref="RecordTypeWizardMode"/></param>
        /// <remarks>NOTE!  This method MUST NOT BE AWAITED</remarks>
        public static RecordTypeCreationWizardMessage New(string headerText, RecordType[] basedOnForms, RecordTypeWizardMode wizardMode)
        {
            // Passing headerText as the fourth argument makes it the header; all three record
            // arguments stay null.
            return new RecordTypeCreationWizardMessage(default, default, default, headerText, basedOnForms)
            {
                RecordTypeMode = wizardMode
            };
        }

        /// <summary>
        /// Creates a new <see cref="RecordTypeWizardMode.Default"/> instance with an overriden <see cref="HeaderText"/>
        /// </summary>
        /// <param name="parentGroup">Parent record</param>
        /// <param name="relationshipRecordType">Relationship record</param>
        /// <param name="headerText">Message to be displayed in the page toolbar</param>
        /// <param name="basedOnForms">Forms to copy form fields from</param>
        /// <returns>An instance of <see cref="RecordTypeCreationWizardMessage"/></returns>
        /// <remarks>NOTE!  This method MUST NOT BE AWAITED</remarks>
        public static RecordTypeCreationWizardMessage New(RecordType? parentGroup, RecordType? relationshipRecordType, string? headerText, params RecordType[] basedOnForms)
        {
            // The edit target is always null here, so this overload only starts creation.
            return new RecordTypeCreationWizardMessage(null, relationshipRecordType, parentGroup, headerText, basedOnForms);
        }

        /// <summary>
        /// Creates a new <see cref="RecordTypeWizardMode.Group"/> instance
        /// </summary>
        /// <param name="parentGroup">Parent record</param>
        /// <param name="basedOnForms">Forms to copy form fields from</param>
        /// <returns>An instance of <see cref="RecordTypeCreationWizardMessage"/></returns>
        public static RecordTypeCreationWizardMessage NewGroup(RecordType? parentGroup = null, params RecordType[] basedOnForms)
        {
            return new RecordTypeCreationWizardMessage(null, null, parentGroup, null, basedOnForms)
            {
                RecordTypeMode = RecordTypeWizardMode.Group
            };
        }

        /// <summary>
        /// Creates a instance for editing a record type
        /// </summary>
        /// <param name="recordTypeToEdit">The record type to edit</param>
        /// <returns>An instance of <see cref="RecordTypeCreationWizardMessage"/></returns>
        public static RecordTypeCreationWizardMessage Edit(RecordType recordTypeToEdit)
        {
            // Edit mode is signalled by a non-null RecordTypeToEdit; no forms are copied.
            return new RecordTypeCreationWizardMessage(recordTypeToEdit, null, null, null, Array.Empty<RecordType>());
        }

        /// <summary>
        /// Shared by all factory methods. The uri constructor below skips it, so messages built
        /// from a link are not forced to modal or to no animation.
        /// </summary>
        private RecordTypeCreationWizardMessage(RecordType? recordTypeToEdit, RecordType? relationshipRecordType, RecordType? parentGroup, string? headerText, params RecordType[] basedOnForms)
            : base(ViewContext.None)
        {
            RecordTypeToEdit = recordTypeToEdit;
            RelationshipRecordType = relationshipRecordType;
            ParentGroup = parentGroup;
            BasedOnForms = basedOnForms;

            // An empty or null header keeps HeaderText null, so the wizard falls back to its own
            // title.
            if (!string.IsNullOrEmpty(headerText))
            {
                HeaderText = headerText;
            }

            Type = ScreenRequestType.Modal;
            Animation = AnimationType.DoNothing;
        }

        public RecordType[] BasedOnForms { get; }
        public RecordType? RecordTypeToEdit { get; }

        /// <summary>
        /// The mode to start the record type creation wizard in.
        /// </summary>
        public RecordTypeWizardMode RecordTypeMode { get; private set; } = RecordTypeWizardMode.Default;
        public string? HeaderText { get; }
        public RecordType? ParentGroup { get; }
        public RecordType? RelationshipRecordType { get; }

        /// <summary>
        /// The record type that was created to be returned.
        /// </summary>
        public RecordType? ResultRecordType { get; set; }

        /// <summary>
        /// The group that was created to be returned.
        /// </summary>
        public RecordType? ResultGroup { get; set; }

        /// <summary>
        /// Determines whether or not to show advanced options.
        /// </summary>
        public bool ShowAdvanced { get; set; }

        /// <summary>
        /// Holds the link's decoded parameters until the view model exists, because they may arrive
        /// before it is created.
        /// </summary>
        private NameValueCollection? _query;

        public enum RecordTypeWizardMode
        {
            /// <summary>
            /// The default wizard
            /// </summary>
            Default,

            /// <summary>
            /// A subsection wizard.  This eliminates the behavior for new groups / inline records.
            /// </summary>
            Subsection,

            /// <summary>
            /// A group wizard
            /// </summary>
            Group
        }

        /// <summary>
        /// Route-based creation; the fields set by the other constructor keep their defaults, so
        /// BasedOnForms stays null.
        /// </summary>
        private RecordTypeCreationWizardMessage(Uri uri)
            : base(uri)
        { }

        /// <summary>
        /// Creates a new <see cref="ScreenChangeMessage{TViewModel}"/> based on the uri.
        /// </summary>
        /// <param name="uri">The uri to construct the messsage.</param>
        /// <returns>A new <see cref="ScreenChangeMessage{TViewModel}"/> instance.</returns>
        public new static RecordTypeCreationWizardMessage Create(Uri uri)
        {
            return new RecordTypeCreationWizardMessage(uri);
        }

        /// <inheritdoc />
        public void ApplyQueryAttributes(IDictionary<string, string> parameters)
        {
            var value = new NameValueCollection();
            foreach (var parameter in parameters)
            {
                // Values are URL-decoded before use, so encoded text such as "%20" arrives as a
                // space. A repeated key keeps every value under that key.
                value.Add(parameter.Key, WebUtility.UrlDecode(parameter.Value));
            }

            _query = value;

            // Also forwarded at once in case the view model already exists; the stored copy covers
            // the case where it does not yet.
            HandleQueryParameters(value);
        }
        

        /// <inheritdoc />
        protected sealed override async Task OnAppearing(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);

            // Replays the stored parameters once the view model is ready, then clears them so a
            // reshow does not apply them again.
            if (_query != null)
            {
                ViewModel.HandleQueryParameters(_query);
            }

            _query = null;

            await ViewModel.OnAppearing(this).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnAppeared(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow)
        {
            await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);

            await ViewModel.OnAppeared(this).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
        {
            // The view model may not exist if the screen closes before it was created.
            if (ViewModel != null)
            {
                await ViewModel.OnDisappeared(this).ConfigureAwait(false);
            }

            await base.OnDisappeared(viewHost).ConfigureAwait(false);
        }

        /// <inheritdoc />
        protected sealed override async Task OnDisappearing(IViewNavigation viewHost, ViewModelBase viewModel, bool isReshow, CancelEventArgs cancelEventArgs)
        {
            if (ViewModel != null)
            {
                await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);

                // If the view model cancels, closing stops here and base handling is skipped, so
                // the wizard stays open.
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

            // The null check lets this run before the view model is created; _query covers that
            // case.
            ViewModel?.HandleQueryParameters(nameValueCollection);
        }
    }
}
