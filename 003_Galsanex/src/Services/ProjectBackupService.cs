using DorneBex.Core.IO;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using Microsoft.Extensions.Logging;

namespace Galsanex.Services;

public class ProjectBackupService : IProjectBackupService
{
    private IProjectImportService _projectImportService;
    private ILogger _logger;

    public ProjectBackupService(IProjectImportService projectImportService, ILogger logger)
    {
        _projectImportService = projectImportService;
        _logger = logger;
    }

    /// <summary>
    /// Creates a project backup. The source file is snapshotted to a staging file first, which is then
    /// imported as the new backup record. <paramref name="openStore"/> may supply an already-open
    /// <see cref="DataStorage"/> whose <c>VACUUM INTO</c> performs the snapshot; when it is not provided
    /// or fails, the snapshot falls back to a file copy.
    /// </summary>
    public async Task<LocalStorageInfo> CreateBackup(string filePath, DataStorage openStore = null)
    {
        var backupFilepath = GetBackupFilepath(filePath);
        var stagingPreexisted = File.Exists(backupFilepath);

        try
        {
            _logger.LogInformation("Creating backup for project file at {FilePath}", filePath);
            SnapshotDatabase(filePath, backupFilepath, openStore);
            var backup = await _projectImportService.SilentImportProjectFromFile(new FilePath(backupFilepath));

            // The import may store the project under a different path; the staging copy is then
            // redundant and removed, while a matching path means the staging file is the backup
            // and must be kept.
            if (backup.Filepath != backupFilepath)
            {
                TryDeleteStagingBackup(backupFilepath);
            }

            _logger.LogInformation("Backup created {ProjectName} with ID {ProjectId} at {BackupFilePath}", backup.Name, backup.ProjectId, backup.Filepath);
            return backup;
        }
        catch (Exception ex)
        {
            // Cleanup also runs when the import fails after a snapshot succeeded, so no orphan
            // staging file remains.
            if (!stagingPreexisted)
            {
                TryDeleteStagingBackup(backupFilepath);
            }
            throw new ProjectBackupCreationException("Failed to create backup", ex);
        }
    }

    /// <summary>
    /// Snapshots the project database to <paramref name="destinationPath"/>. Uses the already-open
    /// store's <c>VACUUM INTO</c> when available; otherwise falls back to a straight file copy.
    /// </summary>
    private void SnapshotDatabase(string sourcePath, string destinationPath, DataStorage openStore)
    {
        if (openStore != null)
        {
            var destinationExisted = File.Exists(destinationPath);
            try
            {
                // VACUUM INTO takes a consistent snapshot through the open connection, unlike
                // copying a file that may be mid-write; single quotes are doubled because the path
                // is embedded in an SQL string literal.
                openStore.ExecuteNonQuery($"VACUUM INTO '{destinationPath.Replace("'", "''")}'");
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "VACUUM INTO snapshot failed for {SourcePath}; falling back to a file copy", sourcePath);
                // A failed VACUUM may leave a partial file, and File.Copy below throws if the
                // destination exists. A file that was there before is another backup and is kept.
                if (!destinationExisted)
                {
                    TryDeleteStagingBackup(destinationPath);
                }
            }
        }

        File.Copy(sourcePath, destinationPath);
    }

    private void TryDeleteStagingBackup(string stagingPath)
    {
        try
        {
            if (File.Exists(stagingPath))
            {
                File.Delete(stagingPath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove staging backup copy at {StagingPath}", stagingPath);
        }
    }

    private static string GetBackupFilepath(string inputFilePath)
    {
        var directory = Path.GetDirectoryName(inputFilePath) ?? string.Empty;
        var baseName = Path.GetFileNameWithoutExtension(inputFilePath);
        var extension = Path.GetExtension(inputFilePath);
        // Second-level resolution means two backups of the same file within one second produce the
        // same name, and the copy then fails. Example: "Site.db" becomes "Site - BACKUP
        // 20240105_143007.db".
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var newFileName = $"{baseName} - BACKUP {timestamp}{extension}";

        return Path.Combine(directory, newFileName);
    }
}

public class ProjectBackupCreationException : Exception
{
    public ProjectBackupCreationException(string message, Exception ex) : base(message, ex)
    {
    }
}
