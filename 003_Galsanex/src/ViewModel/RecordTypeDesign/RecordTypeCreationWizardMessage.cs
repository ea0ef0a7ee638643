/*
 * A screen-change message that opens the record type creation wizard and carries its inputs: the
 * type to edit, parent group, relationship type, base forms, header and mode. Factory methods
 * build it in code, and Create builds it from a route URI whose query parameters come in through
 * ApplyQueryAttributes. Those parameters are kept in _query and passed to the view model in
 * OnAppearing, then cleared, before the view model's own OnAppearing runs. Each lifecycle override
 * also forwards to the view model, and OnDisappearing skips the base call when the view model
 * cancels.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Threading.Tasks;
using DorneBex.Core; using Galsanex.Services; using Galsanex.Ioc; using Mvvm.Core;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.Mvvm; using Galsanex.Messaging;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;

namespace Galsanex.ViewModel.RecordTypeDesign;

[ScreenMessage]
public class RecordTypeCreationWizardMessage : ScreenChangeMessage<RecordTypeCreationWizardViewModel>, IRoutableScreenRequest
{
    /// <summary>
    /// Decoded query parameters waiting for OnAppearing to pass them to the view model; null when
    /// none are pending.
    /// </summary>
    private NameValueCollection? _query;

    public string RouteName { get; } = "RecordTypeCreationWizard";

    private RecordTypeCreationWizardMessage(RecordType? recordTypeToEdit, RecordType? relationshipRecordType, RecordType? parentGroup, string? headerText, params RecordType[] basedOnForms) : base(ViewContext.None)
    {
        RecordTypeToEdit = recordTypeToEdit;
        RelationshipRecordType = relationshipRecordType;
        ParentGroup = parentGroup;
        BasedOnForms = basedOnForms;
        // An empty header counts as none, so HeaderText stays null rather than holding "".
        if (!string.IsNullOrEmpty(headerText))
        {
            HeaderText = headerText;
        }
        Type = ScreenRequestType.Show;
        Animation = AnimationType.Present;
    }

    public RecordType[] BasedOnForms { get; }

    public RecordType? RecordTypeToEdit { get; }

    /// <summary>
    /// Set only through object initializers in the factories; otherwise it stays Default (0), as
    /// with Edit and the parent-group New overloads.
    /// </summary>
    public RecordTypeWizardMode RecordTypeMode { get; private set; }

    public string? HeaderText { get; }
    public RecordType? ParentGroup { get; }
    public RecordType? RelationshipRecordType { get; }

    public RecordType? ResultRecordType { get; set; }

    public RecordType? ResultGroup { get; set; }

    public bool ShowAdvanced { get; set; }

    public static RecordTypeCreationWizardMessage New(RecordType? parentGroup = null, RecordType? relationshipRecordType = null, params RecordType[] basedOnForms)
    {
        // Forwards with a null header, which the constructor leaves unset.
        return New(parentGroup, relationshipRecordType, null, basedOnForms);
    }

    public static RecordTypeCreationWizardMessage New(string? headerText, RecordType[] basedOnForms, RecordTypeWizardMode wizardMode)
    {
        return new RecordTypeCreationWizardMessage(null, null, null, headerText, basedOnForms) { RecordTypeMode = wizardMode };
    }

    public static RecordTypeCreationWizardMessage New(RecordType? parentGroup, RecordType? relationshipRecordType, string? headerText, params RecordType[] basedOnForms)
    {
        return new RecordTypeCreationWizardMessage(null, relationshipRecordType, parentGroup, headerText, basedOnForms);
    }

    public static RecordTypeCreationWizardMessage NewGroup(RecordType? parentGroup = null, params RecordType[] basedOnForms)
    {
        return new RecordTypeCreationWizardMessage(null, null, parentGroup, null, basedOnForms) { RecordTypeMode = RecordTypeWizardMode.Group };
    }

    public static RecordTypeCreationWizardMessage Edit(RecordType recordTypeToEdit)
    {
        // No base forms are passed, so the params array arrives empty and BasedOnForms is a
        // zero-length array, not null.
        return new RecordTypeCreationWizardMessage(recordTypeToEdit, null, null, null);
    }
    
    /// <summary>
    /// This constructor assigns none of the properties, so BasedOnForms stays null and
    /// RecordTypeMode stays Default unless the query handling changes them.
    /// </summary>
    private RecordTypeCreationWizardMessage(Uri uri) : base(uri)
    {
    }

    public static RecordTypeCreationWizardMessage Create(Uri uri)
    {
        return new RecordTypeCreationWizardMessage(uri);
    }

    public void ApplyQueryAttributes(IDictionary<string, string> parameters)
    {
        NameValueCollection nameValueCollection = new NameValueCollection();
        foreach (var kvp in parameters)
        {
            // Values are URL-decoded before storing, so "a%20b" is kept as "a b".
            nameValueCollection.Add(kvp.Key, WebUtility.UrlDecode(kvp.Value));
        }
        _query = nameValueCollection;
        // The parameters are applied now and again in OnAppearing, because ViewModel may still be
        // null here.
        HandleQueryParameters(nameValueCollection);
    }

    protected sealed override async Task OnAppearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        await base.OnAppearing(viewHost, viewModel, isReshow).ConfigureAwait(false);
        // Runs after the base appearing logic, and _query is then cleared, so a reshow does not
        // apply the same parameters a second time.
        if (_query is not null)
        {
            ViewModel!.HandleQueryParameters(_query);
        }
        _query = null;
        await ViewModel!.OnAppearing(this).ConfigureAwait(false);
    }

    protected sealed override async Task OnAppeared(IViewNavigation viewHost, IViewModel viewModel, bool isReshow)
    {
        // Here the view model is notified before the base, the reverse of OnAppearing.
        await ViewModel!.OnAppeared(this).ConfigureAwait(false);
        await base.OnAppeared(viewHost, viewModel, isReshow).ConfigureAwait(false);
    }

    protected sealed override async Task OnDisappeared(IViewNavigation viewHost)
    {
        if (ViewModel is not null)
        {
            await ViewModel!.OnDisappeared(this).ConfigureAwait(false);
        }
        await base.OnDisappeared(viewHost).ConfigureAwait(false);
    }
    
    protected sealed override async Task OnDisappearing(IViewNavigation viewHost, IViewModel viewModel, bool isReshow, System.ComponentModel.CancelEventArgs cancelEventArgs)
    {
        if (ViewModel is not null)
        {
            await ViewModel!.OnDisappearing(this, cancelEventArgs).ConfigureAwait(false);
            // When the view model sets Cancel, the base disappearing logic is skipped entirely.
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
        // The null-conditional call covers the case where this runs from ApplyQueryAttributes
        // before a view model exists.
        ViewModel?.HandleQueryParameters(nameValueCollection);
    }

    public enum RecordTypeWizardMode
    {
        Default = 0,
        Subsection = 1,
        Group = 2
    }
}
