/*
 * CreateBackup takes a target filePath and returns LocalStorageInfo; openStore, null by default,
 * lets a caller pass in a DataStorage.
 */
using System.Threading.Tasks;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;

namespace Galsanex.Services;

public interface IProjectBackupService
{
    Task<LocalStorageInfo> CreateBackup(string filePath, DataStorage? openStore = null);
}
