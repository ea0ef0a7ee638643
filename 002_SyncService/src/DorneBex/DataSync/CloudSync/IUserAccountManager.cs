using Galsanex.Subscription;

namespace DorneBex.DataSync.CloudSync;

/// <summary>
/// The accounts the sync service works for: those the Galsanex app signed in, read from the app's
/// account files. The service signs no one in itself.
/// </summary>
public interface IUserAccountManager : IAccountManager
{
}
