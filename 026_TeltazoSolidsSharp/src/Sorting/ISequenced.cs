namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// Both members below depend on enumeration order, so the same items in a different order need
    /// not compare equal.
    /// </summary>
    public interface ISequenced<T> : ICollection<T>, IDirectedCollectionValue<T>
    {
        /// <summary>
        /// A hash code for the collection that takes the enumeration order into account.
        /// </summary>
        int GetSequencedHashCode();

        /// <summary>
        /// Check if the items in another collection are the same as in this one, in the same order.
        /// </summary>
        bool SequencedEquals(ISequenced<T> otherCollection);
    }
}
