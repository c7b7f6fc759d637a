/*
 * Subdivision evaluator whose vertex update leaves each existing vertex at its current point.
 */
namespace Teltazo.SolidsSharp.Polygon
{
    public class IwSSNoneEvaluator : IwSSPIXARCatmulClarkLoopEvaluator
    {
        public IwSSNoneEvaluator() { }

        public override Core.IwVector3d ComputeUpdatedVertexPoint(IwSSVertex vertex)
        {
            // Returns the vertex's stored point with no averaging over its neighbours.
            return vertex.m_point;
        }
    };
}
