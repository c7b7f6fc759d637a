/*
 * A change callback that passes only the sender, with no event data.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void CollectionChangedHandler<T>(object sender);
}
