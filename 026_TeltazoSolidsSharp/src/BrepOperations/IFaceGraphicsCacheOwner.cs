/*
 * Exposes a settable array of per-face graphics caches whose entries may be null.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations;

public interface IFaceGraphicsCacheOwner
{
    IwTArray<IwFaceGraphicsCacheAttribute?> FaceGraphicsCaches { get; set; }
}
