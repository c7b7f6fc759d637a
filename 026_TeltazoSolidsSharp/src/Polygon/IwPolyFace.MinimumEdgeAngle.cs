/*
 * Measures how sharply a proposed straight edge between two vertices of a polygon face would meet
 * the edges already at its ends, and reports the smallest angle in degrees. For each end vertex
 * that is not a single-vertex loop, the face finds the sector that the new direction falls into.
 * The sector's edge and that edge's clockwise neighbour are then measured counterclockwise about
 * the face normal, and the smallest reading wins.
 */
using System;
using System.Drawing;
using System.Linq;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    ///	<summary>
    ///	IwPolyFace class.
    ///	</summary>
    public partial class IwPolyFace : IwListOwner, ITreeObject, IDisposable, IIdentifiable
    {
        //	Computes the smallest angle, in degrees, between a proposed edge
        //	from startVertex to endVertex and the existing edges at its ends
        private void ComputeMinimumEdgeAngle(IwPolyFace face, IwVector3d normal, IwPolyVertex startVertex, IwPolyVertex endVertex, out double minAngle)
        {
            // The result stays 360 when nothing is compared, such as when both ends are
            // single-vertex loops or no sector edge is found.
            minAngle = 360.0;
            bool startIsSingle = startVertex.IsSingleVertexLoop();
            bool endIsSingle = endVertex.IsSingleVertexLoop();
            IwVector3d direction = endVertex.Point - startVertex.Point;
            IwVector3d axis = normal;
            IwVector3d linePoint = new IwVector3d();
            IwVector3d lineDirection = new IwVector3d();
            if (!startIsSingle)
            {
                face.FindVertexSector(startVertex, direction, true, out IwPolyEdge startEdge);
                if (startEdge != null)
                {
                    startEdge.GetLine(out linePoint, out lineDirection);
                    double angle = axis.CCWAngleBetweenInRadians(lineDirection, direction);
                    // The signed angle is wrapped into the range 0 to 2π, so a reading of -π/2
                    // becomes 3π/2, which is 270 degrees, before the comparison.
                    if (angle < 0)
                    {
                        angle = 6.283185307179586 + angle;
                    }
                    if (angle * 180.0 / 3.141592653589793 < minAngle)
                    {
                        minAngle = angle * 180.0 / 3.141592653589793;
                    }
                    startEdge.CWPolyEdge.GetLine(out linePoint, out lineDirection);
                    // The neighbour's direction is negated, and the angle is taken from the
                    // proposed direction to it, which is the opposite order from the first
                    // measurement.
                    lineDirection = -lineDirection;
                    angle = axis.CCWAngleBetweenInRadians(direction, lineDirection);
                    if (angle < 0)
                    {
                        angle = 6.283185307179586 + angle;
                    }
                    if (angle * 180.0 / 3.141592653589793 < minAngle)
                    {
                        minAngle = angle * 180.0 / 3.141592653589793;
                    }
                }
            }
            if (!endIsSingle)
            {
                // At the far end the proposed edge leaves endVertex, so its direction is flipped
                // before the same two measurements are repeated.
                direction = -direction;
                face.FindVertexSector(endVertex, direction, true, out IwPolyEdge endEdge);
                if (endEdge != null)
                {
                    endEdge.GetLine(out linePoint, out lineDirection);
                    double angle = axis.CCWAngleBetweenInRadians(lineDirection, direction);
                    if (angle < 0)
                    {
                        angle = 6.283185307179586 + angle;
                    }
                    if (angle * 180.0 / 3.141592653589793 < minAngle)
                    {
                        minAngle = angle * 180.0 / 3.141592653589793;
                    }
                    endEdge.CWPolyEdge.GetLine(out linePoint, out lineDirection);
                    lineDirection = -lineDirection;
                    angle = axis.CCWAngleBetweenInRadians(direction, lineDirection);
                    if (angle < 0)
                    {
                        angle = 6.283185307179586 + angle;
                    }
                    if (angle * 180.0 / 3.141592653589793 < minAngle)
                    {
                        minAngle = angle * 180.0 / 3.141592653589793;
                    }
                }
            }
        }
    }
}
