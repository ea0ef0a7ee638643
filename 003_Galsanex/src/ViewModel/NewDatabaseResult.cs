/*
 * Outcome of choosing how to create a database, including Cancel.
 */
namespace Galsanex.ViewModel;

public enum NewDatabaseResult
{
    Cancel,
    ImportOffline,
    ImportLogin,
    NewLocalDatabase,
    NewCloud
}
