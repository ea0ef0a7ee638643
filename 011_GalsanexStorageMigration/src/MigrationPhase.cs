namespace Galsanex.Storage.Migration
{
    /// <summary>
    /// The phases of the migration process.
    /// </summary>
    public enum MigrationPhase
    {
        /// <summary>
        /// No migration status has been declared.
        /// </summary>
        None = 0,
        /// <summary>
        /// Initiating a migration session.
        /// </summary>
        Initiating = 1,
        /// <summary>
        /// Migrating user information from the old database.
        /// </summary>
        MigratingUsers,
        /// <summary>
        /// Migrating forms information from the old database.
        /// </summary>
        MigratingForms,
        /// <summary>
        /// Migrating trait information from the old database.
        /// </summary>
        MigratingTraits,
        /// <summary>
        /// Migrating trait forms information from the old database.
        /// </summary>
        MigratingFormTraits,
        /// <summary>
        /// Migrating settings information from the old database.
        /// </summary>
        MigratingSettings,
        /// <summary>
        /// Migrating record information from the old database.
        /// </summary>
        MigratingRecords,
        /// <summary>
        /// Migrating attachment information from the old database.
        /// </summary>
        MigratingAttachments,
        /// <summary>
        /// Migrating link information (manual migrations) from the old database.
        /// </summary>
        MigratingLinks,
        /// <summary>
        /// Exporting the migrated data.
        /// </summary>
        Exporting,
        /// <summary>
        /// Saving exported data in a spreadsheet.
        /// </summary>
        Saving,
        /// <summary>
        /// The migration process is now complete.
        /// </summary>
        Complete,
        /// <summary>
        /// A top level cancellation was requested before the migration process could continue.
        /// </summary>
        Cancelled,
        /// <summary>
        /// An unrecoverable error happening during the migration process.
        /// </summary>
        Error
    }
}
