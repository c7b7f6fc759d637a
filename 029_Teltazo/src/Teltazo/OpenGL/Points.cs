/*
 * A batch type for points that adds nothing to ColoredVertexBatch.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    public class Points : ColoredVertexBatch
    {
    }
}
