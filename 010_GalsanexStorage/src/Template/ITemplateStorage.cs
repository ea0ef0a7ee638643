using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Query;

namespace Galsanex.Storage.Template
{
    /// <summary>
    /// Provides the data model for loading templates; projects, forms, traits, etc.
    /// </summary>
    public interface ITemplateStorage
    {
        /// <summary>
        /// Gets the debug logger for <see cref="ITemplateStorage"/>
        /// </summary>
        IDebugLogger Logger { get; }

        /// <summary>
        /// Gets the list of project names in the hierarchy.
        /// </summary>
        /// <returns>An array of project names, with the head parent at position 0 and the selected project name at the last position.</returns>
        Task<string[]> GetProjectHierarchy();

        /// <summary>
        /// Gets all root <see cref="RecordType"/> forms, by <see cref="RecordType.Index"/>.
        /// </summary>
        /// <returns>The list of root forms</returns>
        Task<IReadOnlyCollection<RecordType>> GetRootForms();

        /// <summary>
        /// The root record types (forms renamed record types: the same as <see cref="GetRootForms"/>).
        /// </summary>
        Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes();

        /// <summary>
        /// Gets the list of <see cref="RecordTypeTrait"/> for the given <see cref="RecordType"/>
        /// </summary>
        /// <param name="recordType"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType);

        /// <summary>
        /// Gets the list of <see cref="RecordTypeTrait"/> for the given query
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query);

        /// <summary>
        /// Gets trait data using <see cref="TemplateDataQuery"/>.
        /// 
        /// If the template data query has conditional logic, this will use a batched query.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query);

        /// <summary>
        /// Persists data to the underlying data source, as determined by <see cref="TemplateDataStorage.ProjectData"/>.
        /// </summary>
        /// <typeparam name="T">Object type to save</typeparam>
        /// <param name="data">Data to persist</param>
        /// <returns>An awaitable Task</returns>
        Task Insert<T>(T data) where T : GalsanexObject;

        /// <summary>
        /// Persists data to the underlying data source, as determined by <see cref="TemplateDataStorage.ProjectData"/>.
        /// </summary>
        /// <typeparam name="T">Object type to save</typeparam>
        /// <param name="data">Data to persist</param>
        /// <returns>An awaitable Task</returns>
        Task Update<T>(T data) where T : GalsanexObject;

        /// <summary>
        /// Removes a previously saved record from the underlying data store.
        /// 
        /// Only works with template types.  Use a <see cref="TraitData"/> class to delete traits.
        /// </summary>
        /// <param name="data">Data to remove</param>
        /// <returns>An awaitable Task</returns>
        Task Delete<T>(T data) where T : GalsanexObject;

        /// <summary>
        /// Retrieves a record from the underlying data soruce, by ID, as determined by <see cref="TemplateDataStorage.SetType"/>.
        /// </summary>
        /// <typeparam name="T">Object type to return</typeparam>
        /// <param name="id">ID to search for</param>
        /// <returns>A object or null if the item cannot be found.</returns>
        Task<T> LookupAsync<T>(string id) where T : GalsanexObject;

        /// <summary>
        /// Retrieves a record from the underlying data soruce, by Reserved Name, as determined by <see cref="TemplateDataStorage.SetType"/>.
        /// </summary>
        /// <typeparam name="T">Object type to return</typeparam>
        /// <param name="reservedName">ID to search for</param>
        /// <returns>A object or null if the item cannot be found.</returns>
        Task<T> LookupReservedAsync<T>(string reservedName) where T : GalsanexObject;

        /// <summary>
        /// Gets all traits associated with a given <see cref="RecordType"/>, not including
        /// traits in child forms.  All traits of the selected form are pulled directly from the
        /// <see cref="RecordTypeTrait"/> and <see cref="Trait"/>, regardless of form's read or
        /// write access.
        /// </summary>
        /// <param name="recordType">Record Type</param>
        /// <returns>An array of traits.  May be empty if form has no traits.</returns>
        Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType);

        /// <summary>
        /// Gets all traits from the given form ID
        /// </summary>
        /// <param name="formId"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<Trait>> GetTraits(string formId);

        /// <summary>
        /// Gets traits for a given query
        /// </summary>
        /// <param name="queryData"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData);

        /// <summary>
        /// Gets a list of forms which are children of the currently selected form.
        /// </summary>
        /// <param name="recordType">Record Type</param>
        /// <param name="recurse">True indicates the child form query should recurse down the tree; false indicates only the immediate
        /// children.</param>
        /// <returns>Either an empty array if the form has no children, or an array of <see cref="RecordType"/>
        /// for the form's children, sorted by <see cref="RecordType.Index"/></returns>
        Task<IReadOnlyCollection<RecordType>> GetChildForms(RecordType recordType, bool recurse = false);

        /// <summary>
        /// Gets a list of forms which are children of the currently selected form.
        /// </summary>
        /// <param name="formId">Form ID</param>
        /// <param name="recurse">True indicates the child form query should recurse down the tree; false indicates only the immediate
        /// children.</param>
        /// <returns>Either an empty array if the form has no children, or an array of <see cref="RecordType"/>
        /// for the form's children, sorted by <see cref="RecordType.Index"/></returns>
        Task<IReadOnlyCollection<RecordType>> GetChildForms(string formId, bool recurse = false);

        /// <summary>
        /// Gets a list of child forms which have no other children
        /// </summary>
        /// <param name="recordType"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<RecordType>> GetLeafForms(RecordType recordType);

        /// <summary>
        /// Gets child forms with a given relationship
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="relatedRecordType"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(RecordType recordType, RecordType relatedRecordType);

        /// <summary>
        /// Gets all forms
        /// </summary>
        /// <returns></returns>
        Task<IReadOnlyList<RecordType>> GetForms();

        /// <summary>
        /// All record types (the same as <see cref="GetForms"/>).
        /// </summary>
        Task<IReadOnlyList<RecordType>> GetRecordTypes();

        /// <summary>
        /// Gets a boolean flag indicating if the <see cref="RecordTypeTrait"/> has a value for the given 
        /// <see cref="RecordType"/>.
        /// </summary>
        /// <param name="recordTypeTrait">RecordTypeTrait to check</param>
        /// <returns>True if the Trait has value in the context of the record type, false otherwise.</returns>
        Task<bool> HasData(RecordTypeTrait recordTypeTrait);

        /// <summary>
        /// Checks if a given trait has any data, with an option to limit the query to a given formId.
        /// </summary>
        /// <param name="trait">Trait to check</param>
        /// <param name="formId">Optional.  Form ID to limit the results to.  Child forms are included in the result set</param>
        /// <returns>True if the trait has any set values</returns>
        Task<bool> HasData(Trait trait, string formId = null);

        /// <summary>
        /// Checks if a given record type (including all children) has data
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="recordsOnly"></param>
        /// <returns></returns>
        Task<bool> HasData(RecordType recordType, bool recordsOnly = false);

        /// <summary>
        /// Determines if a given <see cref="RecordType"/> is a descendent of a formId
        /// </summary>
        /// <param name="recordType"></param>
        /// <param name="formId"></param>
        /// <returns></returns>
        Task<bool> IsDescendent(RecordType recordType, string formId);

        /// <summary>
        /// Gets a list of forms which have a relationship (Traits.LINK / Traits.RELATED_FORM) to
        /// the currently selected form.
        /// </summary>
        /// <param name="recordType">Record Type</param>
        /// <returns>An array of type <see cref="RecordType"/> for the related forms.</returns>
        Task<IReadOnlyCollection<RecordType>> GetRelatedForms(RecordType recordType);

        /// <summary>
        /// Gets a list of external relationships for a given form, using the template collection
        /// </summary>
        /// <param name="recordType"></param>
        /// <returns></returns>
        Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType);

        /// <summary>
        /// Gets a list of context RecordTypes and all RecordTypes with relationships
        /// </summary>
        /// <param name="recordType"></param>
        /// <returns></returns>
        Task<(IReadOnlyList<RecordType> RelatedForms, IReadOnlyList<RecordTypeTrait> ReferencedFormTraits)> GetRelationships(RecordType recordType);

        /// <summary>
        /// Event for when data changes
        /// </summary>
        event EventHandler<DataObjectChangedEventArgs> DataChanged;

        /// <summary>
        /// Gets the timestamp of the last persistence layre change for this <see cref="ITemplateStorage"/>.
        /// 
        /// If there are no changes, returns DateTime.MinValue.
        /// </summary>
        DateTime LastLocalChange { get; }

        /// <summary>
        /// Gets the entire project template for the current project
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken = default);

        /// <summary>
        /// The child record types (the same as <see cref="GetChildForms(RecordType, bool)"/>).
        /// </summary>
        Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false);

        /// <summary>
        /// The child record types (the same as <see cref="GetChildForms(string, bool)"/>).
        /// </summary>
        Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false);

        /// <summary>
        /// The leaf record types (the same as <see cref="GetLeafForms"/>).
        /// </summary>
        Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType);

        /// <summary>
        /// The child record types with a relationship (the same as <see cref="GetChildFormsWithRelationship"/>).
        /// </summary>
        Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType);

        /// <summary>
        /// The related record types (the same as <see cref="GetRelatedForms"/>).
        /// </summary>
        Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType);

        /// <summary>
        /// Returns the data storage behind this template store; its behaviour and lifetime are set
        /// by the implementation, so nothing here says whether each call returns the same instance.
        /// </summary>
        IDataStorage GetDataStorage();
    }
}
