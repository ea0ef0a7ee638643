/*
 * Gives callers one object that exposes the current project template, whether that is a loaded
 * template database or the project manager's active storage. Nearly every query is forwarded to
 * TemplateStorage. Insert, Update and Delete also raise this manager's DataChanged event after the
 * storage call. The ActiveTemplate setter moves event subscriptions from the old storage to the
 * new one. The Load overloads and CloseActiveTemplate decide which storage is active. Events from
 * the active storage are re-raised with this manager as sender, and that relay is chained onto the
 * original event's handling task.
 */
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Licensing;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Services;

namespace Galsanex.Model
{
    /// <summary>
    /// Manages the currently active <see cref="ITemplateStorage" />
    /// </summary>
    public class TemplateManager : ITemplateManager
    {
        private readonly IProjectManager _projectManager;
        private ITemplateStorage _activeTemplate;

        /// <summary>
        /// Assigning this is the only place DataChanged handlers are moved between storages. The
        /// Closed handler is removed here but added only in Load(LocalStorageInfo).
        /// </summary>
        private ITemplateStorage ActiveTemplate
        {
            get => _activeTemplate;
            set
            {
                if (_activeTemplate != value)
                {
                    Logger.LogDebug("Updating active template");
                    if (_activeTemplate != null)
                    {
                        _activeTemplate.DataChanged -= OnTemplateDataChanged;
                        if (_activeTemplate is IDataStorage ds)
                        {
                            ds.Closed -= OnActiveTemplateClosed;
                        }
                    }

                    _activeTemplate = value;

                    if (value != null)
                    {
                        value.DataChanged += OnTemplateDataChanged;
                    }
                }
            }
        }

        public TemplateManager(IProjectManager projectManager, IDebugLogger logger)
        {
            Logger = logger;
            _projectManager = projectManager;
        }

        /// <summary>
        /// Gets the current <see cref="ITemplateStorage"/> instance
        /// </summary>
        public ITemplateStorage TemplateStorage => ActiveTemplate ?? _projectManager?.ActiveStorage;

        /// <inheritdoc />
        public IDebugLogger Logger { get; }

        public Task<string[]> GetProjectHierarchy()
        {
            return TemplateStorage.GetProjectHierarchy();
        }

        public Task<IReadOnlyCollection<RecordType>> GetRootForms()
        {
            return TemplateStorage.GetRootForms();
        }

        public Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes()
        {
            return TemplateStorage.GetRootRecordTypes();
        }

        public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType)
        {
            return TemplateStorage.GetRecordTypeTraits(recordType);
        }

        public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
        {
            return TemplateStorage.GetRecordTypeTraits(query);
        }

        public Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query)
        {
            return TemplateStorage.GetTemplateData(query);
        }

        /// <summary>
        /// Subscribers are told only after the storage write completes. If the write throws, no
        /// event is raised.
        /// </summary>
        public async Task Insert<T>(T data) where T : GalsanexObject
        {
            await TemplateStorage.Insert(data);
            // Awaiting this also waits for any handling task that subscribers attached to the
            // event args.
            await RaiseDataChanged(new DataObjectChangedEventArgs(data, ChangeType.Add));
        }

        public async Task Update<T>(T data) where T : GalsanexObject
        {
            await TemplateStorage.Update(data);
            await RaiseDataChanged(new DataObjectChangedEventArgs(data, ChangeType.Update));
        }

        public async Task Delete<T>(T data) where T : GalsanexObject
        {
            await TemplateStorage.Delete(data);
            await RaiseDataChanged(new DataObjectChangedEventArgs(data, ChangeType.Delete));
        }

        public Task<T> LookupAsync<T>(string id) where T : GalsanexObject
        {
            return TemplateStorage.LookupAsync<T>(id);
        }

        public Task<T> LookupReservedAsync<T>(string reservedName) where T : GalsanexObject
        {
            return TemplateStorage.LookupReservedAsync<T>(reservedName);
        }

        public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType)
        {
            return TemplateStorage.GetTraits(recordType);
        }

        public Task<IReadOnlyCollection<Trait>> GetTraits(string recordTypeId)
        {
            return TemplateStorage.GetTraits(recordTypeId);
        }

        public Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData)
        {
            return TemplateStorage.GetTraits(queryData);
        }

        public Task<IReadOnlyCollection<RecordType>> GetChildForms(RecordType recordType, bool recurse = false)
        {
            return TemplateStorage.GetChildForms(recordType, recurse);
        }

        public Task<IReadOnlyCollection<RecordType>> GetChildForms(string formId, bool recurse = false)
        {
            return TemplateStorage.GetChildForms(formId, recurse);
        }

        public Task<IReadOnlyCollection<RecordType>> GetLeafForms(RecordType recordType)
        {
            return TemplateStorage.GetLeafForms(recordType);
        }

        public Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(RecordType recordType, RecordType relatedRecordType)
        {
            return TemplateStorage.GetChildFormsWithRelationship(recordType, relatedRecordType);
        }

        public Task<IReadOnlyList<RecordType>> GetForms()
        {
            return TemplateStorage.GetForms();
        }

        /// <summary>
        /// The record-type methods are aliases that call the same storage methods as their
        /// form-named counterparts.
        /// </summary>
        public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false)
        {
            return TemplateStorage.GetChildForms(recordType, recurse);
        }

        public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false)
        {
            return TemplateStorage.GetChildForms(recordTypeId, recurse);
        }

        public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType)
        {
            return TemplateStorage.GetLeafForms(recordType);
        }

        public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType)
        {
            return TemplateStorage.GetChildFormsWithRelationship(recordType, relatedRecordType);
        }

        public Task<IReadOnlyList<RecordType>> GetRecordTypes()
        {
            return TemplateStorage.GetRecordTypes();
        }

        public Task<bool> HasData(RecordTypeTrait recordTypeTrait)
        {
            return TemplateStorage.HasData(recordTypeTrait);
        }

        public Task<bool> HasData(Trait trait, string recordTypeId = null)
        {
            return TemplateStorage.HasData(trait, recordTypeId);
        }

        public Task<bool> HasData(RecordType recordType, bool recordsOnly = false)
        {
            return TemplateStorage.HasData(recordType, recordsOnly);
        }

        public Task<bool> IsDescendent(RecordType recordType, string recordTypeId)
        {
            return TemplateStorage.IsDescendent(recordType, recordTypeId);
        }

        public Task<IReadOnlyCollection<RecordType>> GetRelatedForms(RecordType recordType)
        {
            return TemplateStorage.GetRelatedForms(recordType);
        }

        public Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType)
        {
            return TemplateStorage.GetRelatedForms(recordType);
        }

        public Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType)
        {
            return TemplateStorage.GetExternalRelationships(recordType);
        }

        public Task<(IReadOnlyList<RecordType> RelatedForms, IReadOnlyList<RecordTypeTrait> ReferencedFormTraits)> GetRelationships(RecordType recordType)
        {
            return TemplateStorage.GetRelationships(recordType);
        }

        public IDataStorage GetDataStorage() => TemplateStorage.GetDataStorage();

        public Task<ProjectTemplate> ExportTemplate(CancellationToken? token = null) => TemplateStorage.ExportTemplate(token);

        /// <summary>
        /// Returns early when the storage is already the one in use, so the current template is not
        /// closed and reopened.
        /// </summary>
        private void Load(ITemplateStorage storage)
        {
            if (storage == TemplateStorage)
                return;

            CloseActiveTemplate();
            ActiveTemplate = storage;
        }

        public async Task<ProjectTemplate> Load(LocalStorageInfo storageInfo)
        {
            // Closing first detaches event handlers from the previous template before the project
            // storage takes its place.
            CloseActiveTemplate();

            //Check if the provided storageInfo is already the active storage, if it is not we should update the active project to load information and user properties
            if (_projectManager.ActiveStorage?.ActiveDatabasePath != storageInfo.Filepath)
                await _projectManager.SetActiveProject(storageInfo);

            ActiveTemplate = _projectManager.ActiveStorage;
            // Subscribing here lets OnActiveTemplateClosed clear the active template if the
            // project storage is closed elsewhere.
            _projectManager.ActiveStorage.Closed += OnActiveTemplateClosed;

            return await TemplateStorage.ExportTemplate();
        }

        private void OnActiveTemplateClosed(object sender, EventArgs e)
        {
            Logger.LogDebug("Template storage has been closed");
            var templateStorage = (IDataStorage)sender;
            // A close from a storage that is no longer active is only unsubscribed, not treated as
            // closing the current template.
            if (templateStorage == ActiveTemplate)
            {
                Logger.LogInformation("Active template storage was closed");
                CloseActiveTemplate();
            }

            templateStorage.Closed -= OnActiveTemplateClosed;
        }

        /// <summary>
        /// The template is loaded into a new ProjectTemplateDatabase, which replaces any project
        /// storage as the active template.
        /// </summary>
        public async Task Load(ProjectTemplate template)
        {
            CloseActiveTemplate();
            var templateDb = new ProjectTemplateDatabase("template.json", Logger);
            // The template is made active before loading, so its DataChanged subscription is
            // already in place during LoadProjectTemplate.
            ActiveTemplate = templateDb;
            await templateDb.LoadProjectTemplate(template).ConfigureAwait(false);
        }

        public void CloseActiveTemplate()
        {
            if (ActiveTemplate is null)
            {
                Logger.LogDebug("No active template to close");
                return;
            }

            // The setter below also unsubscribes, so removing the same handler a second time has
            // no effect.
            ActiveTemplate.DataChanged -= OnTemplateDataChanged;

            // Only template databases are actually closed. A project storage adopted from the
            // project manager is just detached and stays open for the project manager.
            if (ActiveTemplate is ProjectTemplateDatabase ptd)
            {
                Logger.LogInformation($"Closing active template database {ptd.ActiveDatabasePath}");
                ptd.Close();
            }

            ActiveTemplate = null;
            Logger.LogDebug("Closed active template");
        }

        /// <summary>
        /// True when the active template is the project's storage, or when no template is loaded
        /// but a project storage exists to fall back to.
        /// </summary>
        public bool IsDataStorageActive => ActiveTemplate == _projectManager?.ActiveStorage || (ActiveTemplate == null && _projectManager?.ActiveStorage != null);

        public async Task UpdateTemplateInfo(TemplateInfo templateInfo)
        {
            // This uses ActiveTemplate, not the TemplateStorage fallback, so a template must have
            // been loaded first. Nothing is saved when the storage has no template info.
            IDataStorage storage = ActiveTemplate.GetDataStorage();
            if (storage?.ProjectTemplateInfo is not null)
            {
                // The record copy replaces only TemplateInfo and keeps the other fields of the
                // stored info.
                await storage.SaveProjectTemplateInfo(storage.ProjectTemplateInfo with { TemplateInfo = templateInfo });
            }
        }

        public DateTime LastLocalChange => TemplateStorage.LastLocalChange;

        public event EventHandler<DataObjectChangedEventArgs> DataChanged;

        #region Static Methods
        /// <summary>
        /// An existing manager is returned as is, so wrapping twice does not nest managers.
        /// </summary>
        public static TemplateManager Wrap(ITemplateStorage storage)
        {
            if (storage is TemplateManager tm)
            {
                return tm;
            }

            var templ = new TemplateManager(null, storage.Logger);
            templ.Load(storage);
            return templ;
        }
        #endregion

        #region ITemplateStorage

        /// <summary>
        /// The interface view reports the underlying storage's logger, while the public Logger
        /// property is the manager's own.
        /// </summary>
        IDebugLogger ITemplateStorage.Logger => TemplateStorage.Logger;
        #endregion

        protected virtual async Task RaiseDataChanged(DataObjectChangedEventArgs e)
        {
            // Handlers run synchronously here. Any that attach a handling task to the args are
            // then awaited, so RaiseDataChanged finishes only after them.
            DataChanged?.Invoke(this, e);

            if (e.HandlingTask is not null)
                await e.HandlingTask;
        }

        private void OnTemplateDataChanged(object sender, DataObjectChangedEventArgs e)
        {
            // The change is re-raised with this manager as sender, and that relay is registered as
            // a handling task on the storage's event args.
            e.AddHandlingTask(() => RaiseDataChanged(
                new DataObjectChangedEventArgs(e.DataObjects, e.ChangeType, e.DataTypes)), false);
        }

        public void Dispose()
        {
            CloseActiveTemplate();
        }
    }
}
