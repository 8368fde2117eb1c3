/*
 * Handler signature for batched collection updates that carry items of type T.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public delegate void NotifyBatchCollectionChangedEventHandler<T>(object sender, BatchCollectionUpdateEventArgs<T> e);
}
