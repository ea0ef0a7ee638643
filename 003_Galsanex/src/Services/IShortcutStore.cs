/*
 * Loads and saves a project's Shortcuts by project id. LoadAsync also takes an ITemplateStorage
 * that may be null.
 */
using System.Threading.Tasks;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using Galsanex.Subscription;
using Galsanex.Model;

namespace Galsanex.Services;

public interface IShortcutStore
{
    Task<Shortcuts> LoadAsync(string projectId, ITemplateStorage? storage);
    Task SaveAsync(string projectId, Shortcuts shortcuts);
}
