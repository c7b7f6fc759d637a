using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.CommandModes {
    /// <summary>
    /// VPGADrawPolyEdgesCmdMode
    /// </summary>
    public class VPGADrawPolyEdgesCmdMode : VPGACreatePolyEdgesCmdMode {
        /// <summary>
        /// Allows a command to finish the operation even with explicit user commands.
        /// <para>
        /// This can be useful, for instance, if the command modes results cannot be reliably
        /// undone or the user should not be allowed to interrupt and cancel the action within.
        /// </para>
        /// </summary>
        public override bool HasCommandFocusLocked() {
            return true;
        }

        /// <summary>
        /// GetTypeName
        /// </summary>
        /// <returns></returns>
        public override string GetTypeName() {
            return "Draw Edges";
        }

        public override Uri GetURI() {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_DrawEdgesOn_24.png");
        }

        /// <summary>
        /// IsStickyCommand
        /// </summary>
        /// <returns></returns>
        public override bool IsStickyCommand() {
            return true; // This allows edit mode to find this command when it is inactive, and allows it to start on mouse down
        }

        /// <summary>
        /// SendPointCollectionCommand
        /// </summary>
        /// <returns></returns>
        public override IwStatus SendPointCollectionCommand() {
            // Wire edges are rebuilt before and after the edge is made so lamina edges stay
            // pickable.
            SubDObject.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();

            // An edge is made only when exactly two points exist; one point just waits.
            if (SelectedPoints.Size == 2) {
                CreatePolyEdgeCmd PECommand
                    = createPolyEdgeCommand.Copy() as CreatePolyEdgeCmd;
                PECommand.StartPoint
                    = SubDObject.PointInNodeSpace(SelectedPoints[0].ClosestPointOnObject);
                PECommand.EndPoint
                    = SubDObject.PointInNodeSpace(SelectedPoints[1].ClosestPointOnObject);

                IwVector3d ReferenceSurfaceNormal = IwVector3d.Zero;
                // If there was a reference surface then they could be coplanar.
                if (SubDExec.ReferenceGeometry != null) {
                    double closestParam = 0.0;
                    IwVector3d closestPoint = default;
                    // The reference geometry is taken as one object, so the entity index starts at
                    // 0.
                    int entityIndex = 0;    // Reference geometry is single object.

                    if (SubDExec.ReferenceGeometry.ClosestPoint(SelectedPoints[0].ClosestPointOnObject,
                        1.7976931348623158e+307, out closestParam, out closestPoint, out entityIndex)) {
                        ReferenceSurfaceNormal = SubDExec.ReferenceGeometry.ComputeReferenceNormal(entityIndex);
                    }

                    if (SubDExec.ReferenceGeometry.ClosestPoint(SelectedPoints[1].ClosestPointOnObject,
                        1.7976931348623158e+307, out closestParam, out closestPoint, out entityIndex)) {
                        // The two end normals are summed, then unitized below, giving their
                        // average direction.
                        ReferenceSurfaceNormal += SubDExec.ReferenceGeometry.ComputeReferenceNormal(entityIndex);
                    }
                }

                // A near-zero sum, from no reference hit or opposite normals, falls back to the
                // reversed view ray.
                if (ReferenceSurfaceNormal.LengthSquared() < 1e-12) { // If there's no reference geometry, then just use the viewing ray.
                    ReferenceSurfaceNormal = -(SubDObject.VectorInNodeSpace(SelectedPoints[1].RayVector));
                }

                ReferenceSurfaceNormal.Unitize();
                PECommand.ReferenceSurfaceNormal = ReferenceSurfaceNormal;



                if (SelectedPoints[0].SubObjectHit is IwPolyVertex vertexHit) {

                    PECommand.StartVertex = vertexHit.UniqueId;
                }
                // Edge and face hits count only on the control mesh; hits on other geometry leave
                // the id unset.
                if (SelectedPoints[0].SubObjectHit is IwPolyEdge edgeHit
                    && edgeHit.PolyBrep == SubDExec.ControlMesh) {

                    PECommand.StartEdge = edgeHit.UniqueId;
                }
                if (SelectedPoints[0].SubObjectHit is IwPolyFace faceHit
                    && faceHit.PolyBrep == SubDExec.ControlMesh) {

                    PECommand.StartFace = faceHit.UniqueId;
                }

                if (SelectedPoints[1].SubObjectHit is IwPolyVertex vertexHitEnd) {
                    PECommand.EndVertex = vertexHitEnd.UniqueId;
                }
                if (SelectedPoints[1].SubObjectHit is IwPolyEdge edgeHitEnd
                    && edgeHitEnd.PolyBrep == SubDExec.ControlMesh) {
                    PECommand.EndEdge = edgeHitEnd.UniqueId;
                }
                if (SelectedPoints[1].SubObjectHit is IwPolyFace faceHitEnd
                    && faceHitEnd.PolyBrep == SubDExec.ControlMesh) {
                    PECommand.EndFace = faceHitEnd.UniqueId;
                }
                PECommand.MeshDrawing = false;

                PreviousSelectedPoints.Add(SelectedPoints[0]);
                // The first point moves to the previous list so it stays drawn, and the end point
                // becomes the next start.
                SelectedPoints.RemoveAt(0); // We need to see the first point where it was placed in visual cues.
                PECommand.Send();

                // When the command made a new end vertex, the next edge starts from it, so edges
                // chain end to start.
                if (PECommand.m_newEndVertex != null) {
                    SelectedPoints[0].SubObjectHit = PECommand.m_newEndVertex;
                    SelectedPoints[0].ClosestPointOnObject = SubDObject.PointInWorldSpace(PECommand.m_newEndVertex.Point);

                    polyEdgeCommands.Add(PECommand);

                }
                SubDObject.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();
            }
            return IwStatus.Success;
        }
    }
}
