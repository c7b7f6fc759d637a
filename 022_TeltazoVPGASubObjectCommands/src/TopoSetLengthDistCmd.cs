/*
 * Moves control-mesh vertices so that selected edges, or the gap between two selected vertices,
 * take the length DesiredLength. The constructor seeds DesiredLength, in inches, from the first
 * selected edge's length or the distance between the first two selected vertices. ExecuteInternal
 * converts the value with InUniversal and builds a vertex-to-offset dictionary. It runs that
 * dictionary through an IwMoveVerticesPMO on the control mesh and passes it to
 * SnapVerticesToReferenceOrSymmetryPlane. UndoInternal reverses the stored move.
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
    public class TopoSetLengthDistCmd : InteractiveCommand
    {
        /// <summary>
        /// Length found at construction. It stays 0 when the selection is neither edges nor
        /// vertices, or when the first edge does not resolve.
        /// </summary>
        private double m_currentLength;

        [DistanceParam(DistanceUnits.Inch, Title = "Desired Length", Min = 0, Inc = 1)]
        [DialogDefaultable]
        public Distance DesiredLength
        {
            get { return GetValue<Distance>("DesiredLength"); }
            set { SetValue("DesiredLength", value, true); }
        }
        /// <summary>
        /// The move run by ExecuteInternal. It is reversed by UndoInternal and released by Dispose.
        /// </summary>
        protected IwMoveVerticesPMO m_moveVerticesCMD { get; set; } = null;

        public TopoSetLengthDistCmd(SubDExecutive executive)
            : base(executive)
        {
            PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
            if (pes != null)
            {
                IwPolyEdge firstPolyEdgeSelected = SubDExec.ControlMesh.IDMappersGetPolyEdge(pes.FirstObjectSelected);
                if (firstPolyEdgeSelected != null)
                {
                    m_currentLength = firstPolyEdgeSelected.Length();
                }
            }
            PolyVertexSelection pvs = SubDExec.CurrentSelection as PolyVertexSelection;
            if (pvs != null)
            {
                // Reads the first two entries of GetPolyVertices, so at least two selected
                // vertices are needed.
                IwTArray<IwPolyVertex> vertexSelected = pvs.GetPolyVertices();
                IwVector3d vecBetVert = vertexSelected[1].Point - vertexSelected[0].Point;
                m_currentLength = vecBetVert.Length();
            }
            DesiredLength = new Distance(DistanceUnits.Inch, m_currentLength);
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
            // The copy re-measures from the current selection, so this instance's DesiredLength is
            // not carried over.
            return new TopoSetLengthDistCmd(SubDExec);
        }

        /// <summary>
        /// Performs the command.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.TopologyGraph);
            SubDExec.Invalidate(ValidationTypes.ResultGraph);

            Dictionary<IwPolyVertex, IwVector3d> controlMeshVertexToDelta = new Dictionary<IwPolyVertex, IwVector3d>();

            PolyEdgeSelection pes = SubDExec.CurrentSelection as PolyEdgeSelection;
            if (pes != null)
            {
                IwTArray<IwPolyEdge> selectedEdges = pes.GetSelectedEdges();
                // A first-picked edge must resolve or None is returned. It is not used further, so
                // every selected edge, that one included, is resized.
                if (pes.FirstObjectSelected > 0)
                {
                    IwPolyEdge firstObjectSelected = SubDExec.ControlMesh.IDMappersGetPolyEdge(pes.FirstObjectSelected);
                    if (firstObjectSelected == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None);
                    }

                    double desiredLen = DesiredLength.InUniversal();
                    // alignedVerts and the dictionary always gain the same vertices. A vertex in
                    // alignedVerts therefore has an offset, and Add never meets a duplicate key.
                    HashSet<IwPolyVertex> alignedVerts = new HashSet<IwPolyVertex>();
                    foreach (IwPolyEdge pe in selectedEdges)
                    {
                        if (alignedVerts.Contains(pe.StartVertex) && alignedVerts.Contains(pe.EndVertex))
                        {
                            continue;
                        }
                        // One end is already placed, so the other end moves to desiredLen from the
                        // placed end's new position. It moves along the direction toward its own
                        // old position, which keeps connected edges chained.
                        if (alignedVerts.Contains(pe.StartVertex) && controlMeshVertexToDelta.ContainsKey(pe.StartVertex))
                        {
                            IwVector3d firstDelta = controlMeshVertexToDelta[pe.StartVertex] + pe.StartPoint;
                            IwVector3d vecBetVert = pe.EndPoint - firstDelta;
                            vecBetVert.Unitize();
                            IwVector3d newPoint = firstDelta + (desiredLen * vecBetVert);
                            controlMeshVertexToDelta.Add(pe.EndVertex, newPoint - pe.EndPoint);
                            alignedVerts.Add(pe.EndVertex);
                        }
                        else if (alignedVerts.Contains(pe.EndVertex) && controlMeshVertexToDelta.ContainsKey(pe.EndVertex))
                        {
                            IwVector3d endDelta = controlMeshVertexToDelta[pe.EndVertex] + pe.EndPoint;
                            IwVector3d vecBetVert = pe.StartPoint - endDelta;
                            vecBetVert.Unitize();
                            IwVector3d newPoint = endDelta + (desiredLen * vecBetVert);
                            controlMeshVertexToDelta.Add(pe.StartVertex, newPoint - pe.StartPoint);
                            alignedVerts.Add(pe.StartVertex);
                        }
                        else
                        {
                            // Neither end is placed, so the edge is resized about its
                            // Evaluate(0.5) point. Example: edge (0,0,0)-(4,0,0) with that point
                            // at (2,0,0) and desired length 6 puts the end at (5,0,0), offset
                            // (1,0,0), and the start at (-1,0,0), offset (-1,0,0).
                            IwVector3d centerOfEdge = pe.Evaluate(0.5);
                            IwVector3d vecBetVert = pe.EndPoint - pe.StartPoint;
                            vecBetVert.Unitize();
                            IwVector3d newPointEnd = centerOfEdge + 0.5 * desiredLen * vecBetVert;
                            controlMeshVertexToDelta.Add(pe.EndVertex, newPointEnd - pe.EndPoint);
                            IwVector3d newPointStart = centerOfEdge - (0.5 * desiredLen * vecBetVert);
                            controlMeshVertexToDelta.Add(pe.StartVertex, newPointStart - pe.StartPoint);
                            alignedVerts.Add(pe.StartVertex);
                            alignedVerts.Add(pe.EndVertex);
                        }
                    }
                }
            }

            PolyVertexSelection pvs = SubDExec.CurrentSelection as PolyVertexSelection;
            if (pvs != null)
            {
                if (pvs.FirstObjectSelected > 0)
                {
                    // Only the second vertex moves, along the line from the first. Example: first
                    // (0,0,0), second (3,4,0), desired 10 gives unit (0.6,0.8,0), new point
                    // (6,8,0) and offset (3,4,0).
                    IwPolyVertex firstVertexSelected = SubDExec.ControlMesh.IDMappersGetPolyVertex(pvs.FirstObjectSelected);
                    IwPolyVertex secondVertexSelected = SubDExec.ControlMesh.IDMappersGetPolyVertex(pvs.SecondObjectSelected);
                    IwVector3d vecBetVert = secondVertexSelected.Point - firstVertexSelected.Point;
                    vecBetVert.Unitize();
                    IwVector3d newPoint = firstVertexSelected.Point + (DesiredLength.InUniversal() * vecBetVert);
                    // A desired length near 0 would put the second vertex onto the first, so
                    // within 1e-12 nothing is recorded.
                    if (newPoint.DistanceBetween(firstVertexSelected.Point) > 1e-12)
                    {
                        controlMeshVertexToDelta.Add(secondVertexSelected, newPoint - secondVertexSelected.Point);
                    }
                }
            }

            // Runs even with an empty dictionary.
            m_moveVerticesCMD = new IwMoveVerticesPMO(controlMeshVertexToDelta, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(controlMeshVertexToDelta);

            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Calls Undo on the stored move without a null check, so ExecuteInternal must have run
            // first.
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);

            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.SetLength;
        }
    }
}
