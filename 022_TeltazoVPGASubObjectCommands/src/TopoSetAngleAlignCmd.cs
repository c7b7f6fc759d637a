/*
 * Rotates the vertices of one of two selected faces about their shared edge so the angle between
 * the faces becomes DesiredAngle. The constructor measures the current angle once with
 * GetAngleDegBetweenSelectedFacesWithSharedEdge and seeds DesiredAngle with it. ExecuteInternal
 * rotates by the difference between that stored angle and the desired one, applies the offsets
 * through an IwMoveVerticesPMO and snaps them. UndoInternal reverses that stored move.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoSetAngleAlignCmd : InteractiveCommand
    {
        /// <summary>
        /// Angle in degrees measured at construction; later executions do not re-measure it.
        /// </summary>
        private double m_currentAngle;
        protected IwMoveVerticesPMO m_moveVerticesCMD { get; set; } = null;

        [AngleParam(AngleUnits.Degree, Title = "Rotation angle", Default = 0, Min = 5, Max = 355, Inc = 3)]
        [DialogDefaultable]
        public Angle DesiredAngle
        {
            // The value lives in the base class's named parameter store under the key
            // DesiredAngle.
            get { return GetValue<Angle>("DesiredAngle"); }
            set { SetValue("DesiredAngle", value, true); }
        }

        public TopoSetAngleAlignCmd(SubDExecutive executive)
            : base(executive) 
        {
            // The out value is 0 whenever no angle is found.
            bool find = GetAngleDegBetweenSelectedFacesWithSharedEdge(SubDExec, out m_currentAngle);
            if(!find)
            {
                IwAssert.Fails();
            }
            DesiredAngle = new Angle(AngleUnits.Degree, m_currentAngle);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_moveVerticesCMD != null)
                    {
                        m_moveVerticesCMD.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Makes a copy of the command.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy re-measures the angle from the current selection, so this instance's
            // DesiredAngle is not carried over.
            return new TopoSetAngleAlignCmd(SubDExec);
        }

        /// <summary>
        /// Performs the command.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.TopologyGraph);
            SubDExec.Invalidate(ValidationTypes.ResultGraph);

            Dictionary<IwPolyVertex, IwVector3d> controlMeshVertexToDelta = new Dictionary<IwPolyVertex, IwVector3d>();

            PolyFaceSelection pfs = SubDExec.CurrentSelection as PolyFaceSelection;
            // Anything other than exactly two faces with a first-picked face leaves the dictionary
            // empty, so an empty move is run.
            if (pfs != null && pfs.GetSelectionCount() == 2 && pfs.FirstObjectSelected > 0)
            {
                IwTArray<IwPolyFace> iwTArray = pfs.GetSelectedFaces();
                IwPolyFace firstPolyFace = iwTArray[0];
                var secondFace = iwTArray[1];
                // Orders the pair so firstPolyFace is the first-picked face; the other face is the
                // one that moves.
                if (iwTArray[1].UniqueId == pfs.FirstObjectSelected)
                {
                    firstPolyFace = iwTArray[1];
                    secondFace = iwTArray[0];
                }
                else if (firstPolyFace.UniqueId != pfs.FirstObjectSelected)
                {
                    IwAssert.Fails();
                }

                IwTArray<IwPolyEdge> iwTArrayEdges = pfs.GetEdgesBetweenSelectedFaces();
                // Of the two shared-edge entries, the one whose PolyFace is the first face
                // supplies the axis direction.
                IwPolyEdge firstPolyEdge = iwTArrayEdges[0];
                if (iwTArrayEdges[1].PolyFace == firstPolyFace)
                {
                    firstPolyEdge = iwTArrayEdges[1];
                }

                IwVector3d normalToFirstEdge = firstPolyEdge.CCWVector;
                normalToFirstEdge.Unitize();
                IwAxis2Placement rotationA = new IwAxis2Placement(IwVector3d.Zero, IwVector3d.UnitX, IwVector3d.UnitY);

                // Rotates by current minus desired. A measured 120 with a desired 90 gives 30
                // degrees, about the axis through the first entry's start point along that edge
                // direction.
                double resultAngle = m_currentAngle - DesiredAngle.AngleInUnits;
                rotationA.RotateAboutAxisAtPointDegrees(resultAngle, iwTArrayEdges[0].StartPoint, normalToFirstEdge);

                IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
                HashSet<IwPolyVertex> uniqueVertex = new HashSet<IwPolyVertex>();
                secondFace.GetPolyVertices(polyVertices);
                foreach (var polyVert in polyVertices)
                {
                    if (!uniqueVertex.Contains(polyVert))
                    {
                        uniqueVertex.Add(polyVert);
                    }
                }

                // The shared edge's endpoints are dropped so they stay on the axis. Every other
                // vertex of the second face is rotated and its offset recorded.
                uniqueVertex.Remove(firstPolyEdge.StartVertex);
                uniqueVertex.Remove(firstPolyEdge.EndVertex);
                foreach (var unVert in uniqueVertex)
                {
                    IwVector3d newPoint = rotationA.TransformPoint(unVert.Point);
                    controlMeshVertexToDelta.Add(unVert, newPoint - unVert.Point);
                }
            }

            m_moveVerticesCMD = new IwMoveVerticesPMO(controlMeshVertexToDelta, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(controlMeshVertexToDelta);

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }

        public static bool GetAngleDegBetweenSelectedFacesWithSharedEdge(SubDExecutive subDExec, out double angle)
        {
            angle = 0;
            PolyFaceSelection ps = subDExec.CurrentSelection as PolyFaceSelection;
            // Needs exactly two selected faces and exactly two entries from
            // GetEdgesBetweenSelectedFaces. The angle is 360 minus the first entry's binormal
            // angle, so a binormal angle of 240 gives 120.
            if (ps == null || ps.GetSelectionCount() != 2)
            {
                return false;
            }

            IwTArray<IwPolyEdge> iwTArray = ps.GetEdgesBetweenSelectedFaces();
            if (iwTArray.Size != 2)
            {
                return false;
            }

            angle = 360 - iwTArray.FirstElement.CalculateBinormalAngleInDegrees();

            return true;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.SetAngle;
        }
    }
}
