/*
 * Requests a switch to the record-type editing screen, carrying the record type plus an optional
 * parent and deleted flag, or built from a route Uri whose query values come in through
 * ApplyQueryAttributes. Query values are held until the screen appears, then handed to the view
 * model. Each lifecycle step is forwarded to the view model: on the way in after the base step, on
 * the way out before it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel
{
    [ScreenMessage]
    public class EditRecordTypeMessage : ScreenChangeMessage<EditRecordTypeViewModel>, IRoutableScreenRequest
    {
        public string RouteName { get; } = "EditRecordType";

        //
        // Required creation params
        //
        public EditRecordTypeMessage( RecordType recordType )
            : base( ViewContext.None )
        {
            RecordType = recordType;

            // Only the record-type constructor sets this; messages built from a Uri keep the base
            // default.
            IsNavigationPrevented = true;
        }

        //
        // Params
        //
        public RecordType RecordType { get; }
        public RecordType Parent { get; set; }
        public bool? Deleted { get; set; }

        //
        // Query constructor
        //
        NameValueCollection _query;
        /// <summary>
        /// No RecordType is set on this path, so it stays null unless the query supplies one.
        /// </summary>
        EditRecordTypeMessage( Uri uri ) : base( uri ) { }
        public static EditRecordTypeMessage Create( Uri uri ) => new EditRecordTypeMessage( uri );

        public void ApplyQueryAttributes( System.Collections.Generic.IDictionary<string, string> parameters )
        {
            // NameValueCollection.Add keeps repeated keys, so one key can end up holding several
            // decoded values.
            NameValueCollection query = new NameValueCollection();
            foreach ( var pair in parameters )
            {
                query.Add( pair.Key, WebUtility.UrlDecode( pair.Value ) );
            }

            // Stored because ViewModel may not exist yet; OnAppearing passes it on once the screen
            // is shown.
            _query = query;
            HandleQueryParameters( query );
        }

        protected override sealed async Task OnAppearing( IViewNavigation viewHost, IViewModel viewModel, bool isReshow )
        {
            await base.OnAppearing( viewHost, viewModel, isReshow ).ConfigureAwait( false );

            if ( _query != null )
                ViewModel.HandleQueryParameters( _query );
            // Cleared so a reshow does not apply the same query a second time.
            _query = null;

            await ViewModel.OnAppearing( this ).ConfigureAwait( false );
        }

        protected override sealed async Task OnAppeared( IViewNavigation viewHost, IViewModel viewModel, bool isReshow )
        {
            // Runs before the base step, the reverse of the order used in OnAppearing.
            await ViewModel.OnAppeared( this ).ConfigureAwait( false );
            await base.OnAppeared( viewHost, viewModel, isReshow ).ConfigureAwait( false );
        }

        protected override sealed async Task OnDisappeared( IViewNavigation viewHost )
        {
            if ( ViewModel != null )
                await ViewModel.OnDisappeared( this ).ConfigureAwait( false );
            await base.OnDisappeared( viewHost ).ConfigureAwait( false );
        }

        protected override sealed async Task OnDisappearing( IViewNavigation viewHost, IViewModel viewModel, bool isReshow, CancelEventArgs cancelEventArgs )
        {
            if ( ViewModel != null )
            {
                await ViewModel.OnDisappearing( this, cancelEventArgs ).ConfigureAwait( false );
                // A cancel from the view model stops the base step, so the screen stays.
                if ( cancelEventArgs.Cancel )
                    return;
            }
            await base.OnDisappearing( viewHost, viewModel, isReshow, cancelEventArgs ).ConfigureAwait( false );
        }

        protected override void HandleQueryParameters( NameValueCollection nameValueCollection )
        {
            base.HandleQueryParameters( nameValueCollection );
            // The null check covers calls made before any view model is attached, such as from
            // ApplyQueryAttributes.
            ViewModel?.HandleQueryParameters( nameValueCollection );
        }
    }
}
