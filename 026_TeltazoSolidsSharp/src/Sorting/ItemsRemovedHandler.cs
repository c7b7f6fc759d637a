/*
 * A removal callback with the same ItemCountEventArgs<T> signature as the add handler.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void ItemsRemovedHandler<T>(object sender, ItemCountEventArgs<T> eventArgs);
}
