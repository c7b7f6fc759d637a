/*
 * A clear callback that receives the sender and a non-generic ClearedEventArgs.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void CollectionClearedHandler<T>(object sender, ClearedEventArgs eventArgs);
}
