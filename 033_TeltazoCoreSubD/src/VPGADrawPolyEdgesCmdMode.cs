/*
 * Draws a chain of edges on the SubD control mesh, reusing the edge-creation mode but keeping
 * command focus. Once two points are selected, SendCommand sends a copy of the template edge
 * command from the first to the second. It then rebinds the remaining point to the new end vertex,
 * so the next click continues the chain from there. The edge's reference normal comes from the
 * reference geometry near both endpoints, or from the view ray when that gives no usable
 * direction. Wire edges on laminas are created before and after each send.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CoreSubD
{
    public class VPGADrawPolyEdgesCmdMode : VPGACreatePolyEdgesCmdMode
    {
        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        public override bool IsStickyCommand()
        {
            return true;
        }

        /// <summary>
        /// CreateWireEdgesOnLaminas runs on every call, but an edge is sent only when exactly two
        /// points are selected.
        /// </summary>
        public override void SendCommand()
        {
            SubDObject.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();
            if (SelectedPoints.Size == 2)
            {
                CreatePolyEdgeCmd runCmd = createPolyEdgeCommand.Copy() as CreatePolyEdgeCmd;
                // The alignment vector is the sum of the reference-geometry normals at the
                // elements closest to each endpoint.
                IwVector3d alignmentVector = IwVector3d.Zero;
                if (SubDObject.SubDExec.ReferenceGeometry != null)
                {
                    double parameter = 0;
                    IwVector3d pointOnElement = default(IwVector3d);
                    int elementIndex = 0;

                    // The search distance is one tenth of double.MaxValue, so in effect any
                    // closest element is accepted.
                    if (SubDObject.SubDExec.ReferenceGeometry.ClosestPoint(SelectedPoints[0].point, 1.7976931348623158e+307, ref parameter, ref pointOnElement, ref elementIndex))
                    {
                        alignmentVector =
                          SubDObject.SubDExec.ReferenceGeometry.ComputeReferenceNormal(elementIndex);
                    }

                    if (SubDObject.SubDExec.ReferenceGeometry.ClosestPoint(SelectedPoints[1].point, 1.7976931348623158e+307, ref parameter, ref pointOnElement, ref elementIndex))
                    {
                        alignmentVector +=
                          SubDObject.SubDExec.ReferenceGeometry.ComputeReferenceNormal(elementIndex);
                    }
                }

                // If neither lookup succeeded, or the normals cancel, the length is near zero and
                // the negated view ray of the second point is used instead. For example, normals
                // (0,0,1) and (0,0,-1) sum to zero and trigger this fallback.
                if (alignmentVector.LengthSquared() < 0.000000000001)
                {
                    alignmentVector = -SubDObject.VectorInNodeSpace(SelectedPoints[1].rayVector);
                }
                alignmentVector.Unitize();
                runCmd.ReferenceSurfaceNormal = alignmentVector;

                runCmd.StartPoint = SubDObject.PointInNodeSpace(SelectedPoints[0].point);
                runCmd.EndPoint = SubDObject.PointInNodeSpace(SelectedPoints[1].point);
                runCmd.MeshDrawing = false;

                // Vertex hits are recorded by ID without a mesh check, while edge and face hits
                // are recorded only when they belong to the control mesh.
                IwPolyVertex vert = SelectedPoints[0].subObjectHit as IwPolyVertex;
                if (vert != null)
                {
                    runCmd.StartVertex = vert.UniqueId;
                }
                IwPolyEdge edge = SelectedPoints[0].subObjectHit as IwPolyEdge;
                if (edge != null)
                {
                    if (edge.PolyBrep == SubDExec.ControlMesh)
                    {
                        runCmd.StartEdge = edge.UniqueId;
                    }
                }
                IwPolyFace poly = SelectedPoints[0].subObjectHit as IwPolyFace;
                if (poly != null)
                {
                    if (poly.PolyBrep == SubDExec.ControlMesh)
                    {
                        runCmd.StartFace = poly.UniqueId;
                    }
                }

                vert = SelectedPoints[1].subObjectHit as IwPolyVertex;
                if (vert != null)
                {
                    runCmd.EndVertex = vert.UniqueId;
                }
                edge = SelectedPoints[1].subObjectHit as IwPolyEdge;
                if (edge != null)
                {
                    if (edge.PolyBrep == SubDExec.ControlMesh)
                    {
                        runCmd.EndEdge = edge.UniqueId;
                    }
                }
                poly = SelectedPoints[1].subObjectHit as IwPolyFace;
                if (poly != null)
                {
                    if (poly.PolyBrep == SubDExec.ControlMesh)
                    {
                        runCmd.EndFace = poly.UniqueId;
                    }
                }


                // Shifting out the first point makes the former end point index 0, ready to start
                // the next edge.
                PreviousSelectedPoints.Add(SelectedPoints[0]);
                SelectedPoints.RemoveAt(0, 1);

                runCmd.Send();

                // Only when the command produced a new end vertex is the remaining point snapped
                // to it, converted to world space, and the command kept in polyEdgeCommands.
                if (runCmd.m_newEndVertex != null)
                {
                    SelectedPoints[0].subObjectHit = runCmd.m_newEndVertex;
                    SelectedPoints[0].point = SubDObject.PointInWorldSpace(runCmd.m_newEndVertex.Point);
                    polyEdgeCommands.Add(runCmd);
                }
                SubDObject.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();
            }
        }
    }
}
