/*
 * An insert callback taking the sender and an ItemAtEventArgs<T>.
 */
namespace Teltazo.SolidsSharp.Sorting
{
    public delegate void ItemInsertedHandler<T>(object sender, ItemAtEventArgs<T> eventArgs);
}
