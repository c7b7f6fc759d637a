/*
 * A batch type for triangles that adds nothing to ColoredNormalVertexBatch.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
    public class Triangles : ColoredNormalVertexBatch
    {
    }
}
