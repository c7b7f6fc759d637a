/*
 * A positional-removal callback with the same ItemAtEventArgs<T> signature as the insert handler.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void ItemRemovedAtHandler<T>(object sender, ItemAtEventArgs<T> eventArgs);
}
