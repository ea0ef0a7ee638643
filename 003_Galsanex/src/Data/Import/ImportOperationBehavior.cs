namespace Galsanex.Data.Import
{
    public enum ImportOperationBehavior
    {
        BatchOnComplete,
        IncrementalBatch
    }
}
