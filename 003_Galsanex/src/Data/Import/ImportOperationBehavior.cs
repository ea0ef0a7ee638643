namespace Galsanex.Data.Import
{
    public enum ImportOperationBehavior
    {
        BatchOnComplete,
        IncrementalBatch,
        /// <summary>
        /// Written in batches like IncrementalBatch, the whole import inside one storage transaction.
        /// </summary>
        Transactional
    }
}
