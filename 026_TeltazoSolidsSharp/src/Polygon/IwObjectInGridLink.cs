namespace Teltazo.SolidsSharp.Polygon;

/// <summary>
///     Type of element used in a linked list part of grid cell.
/// </summary>
internal struct IwObjectInGridLink
{
    /// <summary>
    /// Index of the stored object; next is the index of the following link in the cell list.
    /// </summary>
    internal int value;
    internal int next;
}
