/*
 * Redeclares Backwards with a narrower return type and adds FindLast with an out result.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public interface IDirectedCollectionValue<T> : ICollectionValue<T>, IDirectedEnumerable<T>
    {
        IDirectedCollectionValue<T> Backwards();

        bool FindLast(Fun<T, bool> predicate, out T item);
    }
}
