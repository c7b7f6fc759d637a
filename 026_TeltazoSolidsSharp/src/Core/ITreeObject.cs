namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Marks an object that can be stored in the kernel's spatial trees (IwTree, IwBVHTree). It
    /// has no members: the trees hold the object and its bounding box apart.
    /// </summary>
    public interface ITreeObject
    {
    }
}
