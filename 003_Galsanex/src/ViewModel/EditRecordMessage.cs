using System.Collections.Specialized;
using System.ComponentModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Mutable;
using GARRINIX.Geometry;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using DorneBex.WebApi;
using Microsoft.Extensions.Logging;

namespace Galsanex.ViewModel;

[ScreenMessage]
public class EditRecordMessage : ScreenChangeMessage<EditRecordViewModel>, IRoutableScreenRequest
{
    public record PrepopulatedRelationshipField(Record ValueRecord, RecordTypeTrait? TargetField = null)
    {
        public Trait? TargetTrait { get; init; }
    }

    /// <summary>
    /// A non-null record to edit puts the form in edit mode and seeds SavedRecord with it.
    /// </summary>
    public EditRecordMessage(RecordType recordType, Record? recordToEdit = default) : base(
        ViewContext.None)
    {
        RecordType = recordType;
        // Navigation is prevented only when the current platform is a scale device; with no
        // current Mvvm instance it stays allowed.
        IsNavigationPrevented = System.Mvvm.Current?.Platform == ApplicationPlatform.ScaleDevice;
        IsEdit = recordToEdit is not null;
        SavedRecord = recordToEdit;
    }

    /// <summary>
    /// The route name registered for this platform's navigation library.
    /// </summary>
    public string RouteName { get; } = "EditRecord";

    public bool IsEdit { get; }
    public RecordType RecordType { get; }
    public Record? SavedRecord { get; set; }
    public RecordType? FinalRecordType { get; set; }
    public IList<PrepopulatedRelationshipField?>? PrepopulatedRecords { get; set; }
    public string? PrepopulatedName { get; set; }
    public bool Saved { get; set; }
    private NameValueCollection? _query;

    /// <summary>
    /// The inital records to set in the org and event fields when adding a new record
    /// <para>Example, when adding a sowing to an observation, default the observation as the subsection parent</para>
    /// </summary>
    public (RecordValueEditor? editor, EditRecordViewModel? parent) SubsectionParent { get; set; }

    /// <summary>
    /// When adding records in bulk, this is a readonly list of origin records involved
    /// </summary>
    public IReadOnlyList<Record?>? BulkAddOriginData { get; set; }

    /// <summary>
    /// When adding records in bulk, this is the record type of the origin records involved
    /// </summary>
    public RecordType? BulkOriginType { get; set; }

    /// <summary>
    /// When adding a new record from a crosshatch tool message, these are some geometry points that were on the map where the tool was used
    /// </summary>
    public IList<Point2D>? PrePopulatedGeoSpatial { get; set; }

    /// <summary>
    /// When true, this form will be shown without the standard go back / save / add image etc tool bar.
    /// Parent apps will provide the save / cancel / go back or whatever to achieve presenting this as a subsection / formfield
    /// editor
    /// </summary>
    public bool Headless { get; set; }

    /// <summary>
    /// Editing a static record's trait value? pass this in the message to have a reference handy
    /// </summary>
    public Trait? SelectedTrait { get; set; }

    /// <summary>
    /// The remote relationship field on another record type that this form field
    /// should use to perform a reverse relationship lookup and create linked records
    /// </summary>
    public RecordTypeTrait? OriginRelationshipField { get; set; }

    /// <summary>
    /// Builds the relationship seeds from the host's state, always starting with the host record
    /// itself, and replaces any PrepopulatedRecords already set on the message.
    /// </summary>
    protected internal static void SetPrepopulatedData(EditRecordMessage msg, EditRecordViewModel host)
    {
        var logger = host.Logger;
        var r = host.Record.ToImmutableObject();
        var list = new List<PrepopulatedRelationshipField?>
        {
            new(r)
        };

        // The context record is added only when it differs from the host record, so the host
        // record is not listed twice.
        if (host.ContextRecord is not null)
        {
            // prepend with the context record, such as the subsection parent observation when making a sowing
            if (host.ContextRecord.Record != r)
            {
                list.Add(new PrepopulatedRelationshipField(host.ContextRecord.Record));
            }
        }

        // A subsection adds its parent form's record, but only once that parent record has an Id.
        if (host.PresentAsSubsection)
        {
            if (host.Message?.SubsectionParent.parent?.Record?.Id is not null)
            {
                var parent = host.Message.SubsectionParent.parent;
                list.Add(new PrepopulatedRelationshipField(parent.Record.ToImmutableObject()));
            }
        }

        // For a new record the context record is appended again even if the block above already
        // added it, so the list can hold duplicates.
        if (!host.IsEdit)
        {
            // attempt to prepend context if it is missing
            r = host.ContextRecord?.Record;
            if (r != null)
            {
                list.Add(new PrepopulatedRelationshipField(r));
            }
            else
            {
                logger.LogDebug("No parent context could be found");
            }
        }

        msg.PrepopulatedRecords = list;
    }

    /// <summary>
    /// Used by route-based navigation, where the record type and record are not known at
    /// construction and come through query parameters instead.
    /// </summary>
    private EditRecordMessage(Uri uri) : base(uri) { }

    public static EditRecordMessage Create(Uri uri) => new(uri);

    /// <summary>
    /// Values are URL-decoded before use, so an encoded "%20" arrives as a space. Repeated keys are
    /// kept as multiple values under one name.
    /// </summary>
    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        var nvc = new NameValueCollection();

        foreach (var kvp in parameters)
        {
            nvc.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }

        // Keeps the query so OnAppearing can pass it to the view model, which may not be bound yet
        // at this point.
        this._query = nvc;
        this.HandleQueryParameters(nvc);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // The stored query is applied once and then cleared, so a later reshow does not reapply
        // stale parameters.
        if (this._query is not null)
        {
            this.ViewModel.HandleQueryParameters(this._query);
            this._query = null; // parameters carried on message for next bind.  clear query
        }

        await ViewModel.OnAppearing(this).ConfigureAwait(false);
    }

    /// <summary>
    /// The view model hears about the appearance before the base handler runs, the reverse of
    /// OnAppearing.
    /// </summary>
    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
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

    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel,
        bool isReshow, CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // If the view model cancels, for example to keep unsaved changes, the base handler is
            // skipped so the page stays.
            if (cancelEventArgs.Cancel) return;
        }

        await base.OnDisappearing(viewHost, viewModel, isReshow, cancelEventArgs).ConfigureAwait(false);
    }

    protected override void HandleQueryParameters(NameValueCollection nameValueCollection)
    {
        base.HandleQueryParameters(nameValueCollection);
        // ViewModel may still be null when parameters arrive before binding; the query kept in
        // _query covers that case.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }
}
