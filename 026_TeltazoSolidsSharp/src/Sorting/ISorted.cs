namespace Teltazo.SolidsSharp.Sorting
{
    /// <summary>
    /// A sequenced collection kept in sorted order.
    /// </summary>
    public interface ISorted<T> : ISequenced<T>
    {
    }
}
