/*
 * An add callback taking the sender and an ItemCountEventArgs<T>.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void ItemsAddedHandler<T>(object sender, ItemCountEventArgs<T> eventArgs);
}
