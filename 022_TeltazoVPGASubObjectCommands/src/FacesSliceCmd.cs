/*
 * Slices mesh faces along line segments and keeps each per-face slice operation so it can be
 * undone. LoadData fills four parallel arrays. ExecuteInternal groups the segments by face, splits
 * any two segments on the same face at the point where they cross, and runs one slice operation
 * per distinct face on the control mesh. Each operation is stored in m_CFWLs, which then feeds the
 * optional selection update, vertex snapping, UndoInternal (in reverse order) and Dispose.
 * LoadData must run before ExecuteInternal, which reads the arrays without null checks.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class FacesSliceCmd : InteractiveCommand
    {
        /// <summary>
        /// Parallel with m_StartPnts and m_EndPnts: entry k names the face whose cut segment runs
        /// from m_StartPnts[k] to m_EndPnts[k]. Ids are resolved through the control mesh's ID
        /// mappers, and repeated faces are merged in ExecuteInternal.
        /// </summary>
        public IwTArray<int> m_CutFaces;
        public IwTArray<IwVector3d> m_StartPnts;
        public IwTArray<IwVector3d> m_EndPnts;
        public IwTArray<int> m_CutSegments;

        public FacesSliceCmd(SubDExecutive executive)
          : base(executive)
        {
            this.smartConstrain = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (null != m_CutFaces) m_CutFaces.Dispose();
                    if (null != m_StartPnts) m_StartPnts.Dispose();
                    if (null != m_EndPnts) m_EndPnts.Dispose();
                    if (null != m_CutSegments) m_CutSegments.Dispose();
                    // Each stored slice operation is disposed before the array that holds them.
                    if (null != m_CFWLs) { m_CFWLs.DisposeContents(); m_CFWLs.Dispose(); }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// When true, ExecuteInternal adds the faces created by the slices to an existing face
        /// selection.
        /// </summary>
        private bool m_updateSelection;
        /// <summary>
        /// Holds one executed slice operation per distinct cut face, in execution order.
        /// UndoInternal walks it backwards and then clears it.
        /// </summary>
        private IwTArray<IwSliceFacesWithLinesAndMovePMO> m_CFWLs = new IwTArray<IwSliceFacesWithLinesAndMovePMO>();

        /// <summary>
        /// Builds new arrays from the inputs for this command to own and dispose. It must be called
        /// before the command executes.
        /// </summary>
        public void LoadData(IwTArray<int> sCutFaces, IwTArray<IwVector3d> sStartPoints, IwTArray<IwVector3d> sEndPoints, IwTArray<int> sCutSegments, bool updateSelection)
        {
            this.m_CutFaces = new IwTArray<int>(sCutFaces);
            this.m_StartPnts = new IwTArray<IwVector3d>(sStartPoints);
            this.m_EndPnts = new IwTArray<IwVector3d>(sEndPoints);
            this.m_CutSegments = new IwTArray<int>(sCutSegments);
            m_updateSelection = updateSelection;
        }
        public override AbstractSubObjectCommand Copy()
        {
            FacesSliceCmd copy = new FacesSliceCmd(SubDExec);
            // The copy gets the same input data but none of the executed slice operations, so it
            // starts unexecuted.
            copy.LoadData(m_CutFaces, m_StartPnts, m_EndPnts, m_CutSegments, m_updateSelection);
            return copy;
        }
        public override string GetName()
        {
            return Resources.Strings.CommandStrings.UIPolyMod_Lbl_Slice;
        }
        public override void WriteScript(ScriptBuilder sb)
        {
            WriteScriptStart(sb);
            // ToLowerInvariant turns True/False into the lowercase C# literals that the generated
            // script needs.
            sb.AppendFormat("bool updateSelection = {0};", this.m_updateSelection.ToString().ToLowerInvariant());
            sb.AppendIntArray("cutFaces", this.m_CutFaces);
            sb.AppendLine("IwTArray<int> cutFacesAr = new IwTArray<int>(cutFaces);");
            sb.AppendIntArray("cutSegments", this.m_CutSegments);
            sb.AppendLine("IwTArray<int> cutSegmentsAr = new IwTArray<int>(cutSegments);");
            sb.AppendPointArray("startPts", this.m_StartPnts);
            sb.AppendLine("IwTArray<IwVector3d> startPtsAr = new IwTArray<IwVector3d>(startPts);");
            sb.AppendPointArray("endPts", this.m_EndPnts);
            sb.AppendLine("IwTArray<IwVector3d> endPtsAr = new IwTArray<IwVector3d>(endPts);");
            // The generated call passes the arrays in the order LoadData expects: faces, start
            // points, end points, segments, then the flag.
            sb.AppendLine("newCommand.LoadData(cutFacesAr,startPtsAr,endPtsAr,cutSegmentsAr,updateSelection);");
            this.WriteScriptEnd(sb);
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> startPnts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> endPnts = new IwTArray<IwVector3d>();
            IwTArray<int> pntsPerFace = new IwTArray<int>();
            var controlMesh = SubDExec.ControlMesh;
            // Intersections are found with a tolerance 1000 times the mesh tolerance, e.g. 0.001
            // for a mesh tolerance of 1e-6.
            double tol = controlMesh.Tolerance * 1000;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();

            // Records faces already sliced. Every later entry for a face is gathered when that
            // face is first met, so later repeats of it are skipped.
            HashSet<IwPolyFace> perFaceProcessing = new HashSet<IwPolyFace>();

            for (int j = 0; j < m_CutFaces.Size; j++)
            {
                IwPolyFace currentFace = controlMesh.IDMappersGetPolyFace(m_CutFaces[j]);
                if (perFaceProcessing.Contains(currentFace))
                {
                    continue;
                }
                perFaceProcessing.Add(currentFace);

                // The working arrays are reused for each face, so they are cleared before each
                // group; this is why firstPtsMatchingFaceIndex is always 0.
                faces.ReSet();
                startPnts.ReSet();
                endPnts.ReSet();
                pntsPerFace.ReSet();

                int firstPtsMatchingFaceIndex = startPnts.Size;

                faces.Add(currentFace);
                startPnts.Add(m_StartPnts[j]);
                endPnts.Add(m_EndPnts[j]);
                int faceMatchCount = 1;

                // Collects every later segment on the same face, so the group holds all of that
                // face's segments in input order.
                for (int i = j + 1; i < m_CutFaces.Size; i++)
                {
                    var currentFace2 = controlMesh.IDMappersGetPolyFace(m_CutFaces[i]);
                    if (currentFace == currentFace2)
                    {
                        startPnts.Add(m_StartPnts[i]);
                        endPnts.Add(m_EndPnts[i]);
                        faceMatchCount++;
                    }
                }

                int addedPointCount = 0;
                // Tests each pair of segments (i, j1) with i < j1 within the first faceMatchCount
                // positions of the arrays.
                for (int i = firstPtsMatchingFaceIndex; i < firstPtsMatchingFaceIndex + faceMatchCount - 1; i++)
                {
                    IwVector3d first = startPnts[i];
                    IwVector3d second = endPnts[i];
                    for (int j1 = i + 1; j1 < firstPtsMatchingFaceIndex + faceMatchCount; j1++)
                    {
                        IwVector3d third = startPnts[j1];
                        IwVector3d fourth = endPnts[j1];
                        IwGeometryUtilities.SegmentSegmentIntersect(first, second, third, fourth, tol, points);
                        // Squared distance from the end of segment i to the start of segment j1. A
                        // crossing is used only when this exceeds 1e-24, so segments already
                        // joined end to start are not split.
                        double distance = second.DistanceBetweenSquared(third);
                        if (points.Size == 1 && distance > 1e-24)
                        {
                            var midpoint = points[0];
                            // Splits segment j1 at the crossing: after both inserts, position j1
                            // runs from start to midpoint and j1+1 from midpoint to the old end.
                            // Segment j1 is split before segment i because i < j1, and inserting
                            // at i first would shift j1's entries.
                            startPnts.InsertAt(j1 + 1, midpoint);
                            endPnts.InsertAt(j1, midpoint);
                            // Applies the same split to segment i, e.g. two crossing segments A
                            // and B become A1, A2, B1, B2, which is why two are counted.
                            startPnts.InsertAt(i + 1, midpoint);
                            endPnts.InsertAt(i, midpoint);
                            addedPointCount += 2;
                        }
                    }
                }

                // Segment count for this single face, e.g. two segments that cross give 2 + 2 = 4.
                pntsPerFace.Add(faceMatchCount + addedPointCount);

                // One slice operation per face. It is executed at once and kept for undo,
                // selection and snapping.
                var slice = new IwSliceFacesWithLinesAndMovePMO(faces, pntsPerFace, startPnts, endPnts, null, false);
                slice.ExecuteCommand(controlMesh);
                this.m_CFWLs.Add(slice);
            }

            var result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            PolyFaceSelection selection = SubDExec.CurrentSelection as PolyFaceSelection;
            // Only a non-empty face selection is extended; otherwise result.NewSelection stays
            // unset.
            if (m_updateSelection && null != selection && selection.GetSelectionCount() > 0)
            {
                IwTArray<IwPolyFace> selectionList = selection.GetSelectedFaces();
                var newFaces = new IwTArray<IwPolyFace>();
                // Each operation's new faces are appended to the list of faces selected before the
                // slice.
                for (int i = 0; i < m_CFWLs.Size; i++)
                {
                    this.m_CFWLs[i].GetNewFacesCreatedByOperation(controlMesh, newFaces);
                    selectionList.Append(newFaces);
                }
                // Builds a fresh selection from the old faces plus the new ones.
                PolyFaceSelection newSelection = new PolyFaceSelection(SubDExec, PolyFaceSelection.Empty.None);
                foreach (var face in selectionList)
                {
                    newSelection.Add(face);
                }
                result.NewSelection = newSelection;
            }

            // Vertices of the new cut edges are snapped only when the executive is constrained to
            // reference geometry, uses symmetry, or has a constraint brep.
            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
            {
                var pntsToSnap = new Dictionary<IwPolyEdge, IwVector3d>();
                var verticesFromSelection = SubDExec.ControlMesh.GetPolyVertices();
                IwVector3d zeroVector = new IwVector3d(0, 0, 0);
                var processedVertices = new IwHashArray<IwPolyVertex>(new IwTArray<IwPolyVertex>());
                foreach (var pmo in m_CFWLs)
                {
                    IwTArray<IwPolyEdge> edgesCreated = new IwTArray<IwPolyEdge>();
                    pmo.GetNewEdgesCreatedByOperation(SubDExec.ControlMesh, edgesCreated);
                    foreach (var edge in edgesCreated)
                    {
                        var sv = edge.StartVertex;
                        var ev = edge.EndVertex;
                        // processedVertices makes each vertex contribute one entry. Dictionary.Add
                        // throws on a repeated key, and the same vertex can end several new edges.
                        if (!processedVertices.Contains(sv))
                        {
                            // Entries are keyed by the vertex's EdgeList, with a zero vector as
                            // the value.
                            pntsToSnap.Add(sv.EdgeList, zeroVector);
                            processedVertices.AddUnique(sv);
                        }
                        if (!processedVertices.Contains(ev))
                        {
                            pntsToSnap.Add(ev.EdgeList, zeroVector);
                            processedVertices.AddUnique(ev);
                        }
                    }
                }
                this.SubDExec.SnapVerticesToReferenceOrSymmetryPlane(pntsToSnap);
            }
            // Slicing changes the mesh structure, so topology, stitching and evaluation data are
            // invalidated along with FFA and non-topology data.
            this.SubDExec.Invalidate((ValidationTypes.MeshTopology | ValidationTypes.FFA | ValidationTypes.PrepareForEval | ValidationTypes.MeshNonTopology | ValidationTypes.SubDStitching));
            return result;
        }
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undoes the operations in reverse order so each one sees the mesh as it left it. The
            // list is then cleared so a later execute starts with no stale operations.
            for (int i = m_CFWLs.Size - 1; i >= 0; i--)
            {
                this.m_CFWLs[i].Undo(SubDExec.ControlMesh);
            }
            this.m_CFWLs.ReSet();
            return GeomOperationTypes.All;
        }
        /// <summary>
        /// In-place updates are always allowed and report that all geometry changed.
        /// </summary>
        protected override GeomOperationTypes UpdateInPlace()
        {
            return GeomOperationTypes.All;
        }
        protected override bool CanUpdateInPlace()
        {
            return true;
        }
    }
}
