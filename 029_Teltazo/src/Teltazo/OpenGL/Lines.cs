/*
 * A batch type for line segments that adds nothing to ColoredVertexBatch.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    public class Lines : ColoredVertexBatch
    {
    }
}
