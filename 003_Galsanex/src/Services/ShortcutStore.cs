using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;

namespace Galsanex.Services;

/// <summary>
/// Persists the per-project ordered shortcut list in <see cref="IAppSettings"/> via
/// <see cref="ShortcutPreferences"/>. The load-resolution filter makes no permission check; it
/// only drops entries whose record type no longer resolves.
/// </summary>
public sealed class ShortcutStore : IShortcutStore
{
    private readonly IAppSettings _appSettings;

    public ShortcutStore(IAppSettings appSettings)
    {
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
    }

    /// <summary>
    /// A null or empty project id, a null storage, or no saved list all give an empty Shortcuts
    /// rather than null. Entries keep their saved order.
    /// </summary>
    public async Task<Shortcuts> LoadAsync(string projectId, ITemplateStorage storage)
    {
        Shortcuts shortcuts = new();

        if (string.IsNullOrEmpty(projectId) || storage == null)
        {
            return shortcuts;
        }

        ShortcutPreferences? preferences = _appSettings.Shortcuts;

        if (preferences?.ShortcutsByProjectId.TryGetValue(projectId, out ShortcutEntry[]? persisted) != true
            || persisted == null)
        {
            return shortcuts;
        }

        // An entry whose RecordTypeId does not resolve to the project's current schema (package
        // downgrade, project switch, stale pointer) is a zombie and is dropped on this load.
        var alive = new List<ShortcutEntry>(persisted.Length);

        foreach (ShortcutEntry? entry in persisted)
        {
            // Null entries and entries with no id are skipped silently, and so are purged on the
            // next save.
            if (entry == null || string.IsNullOrEmpty(entry.RecordTypeId)) continue;

            // This is one lookup per entry in sequence, so load time grows with the list length.
            // Dropped entries stay in settings until SaveAsync writes this project again.
            RecordType? type = await storage.LookupAsync<RecordType>(entry.RecordTypeId);

            if (type != null)
            {
                alive.Add(entry);
            }
        }

        shortcuts.SetAll(alive);
        return shortcuts;
    }

    public Task SaveAsync(string projectId, Shortcuts shortcuts)
    {
        if (string.IsNullOrEmpty(projectId) || shortcuts == null)
        {
            return Task.CompletedTask;
        }

        // The dictionary is copied and the record is replaced with with, so the existing
        // preferences instance is never changed in place. Other projects' entries carry over
        // unchanged.
        ShortcutPreferences current = _appSettings.Shortcuts ?? ShortcutPreferences.GetDefault();

        var byProject = new Dictionary<string, ShortcutEntry[]>(current.ShortcutsByProjectId);
        ShortcutEntry[] entries = shortcuts.Entries.ToArray();

        // Persist entries or drop the key on empty.
        if (entries.Length == 0)
        {
            byProject.Remove(projectId);
        }
        else
        {
            byProject[projectId] = entries;
        }

        _appSettings.Shortcuts = current with { ShortcutsByProjectId = byProject };
        return _appSettings.Save();
    }
}
