/*
 * Slices control-mesh faces along line segments that are supplied through LoadData and persisted
 * with the command. ExecuteInternal groups the segments by the face they lie on and splits any two
 * segments of a face where they cross. It then runs one slicing operation per face and keeps each
 * operation in m_CFWLs. Afterwards it can return a selection widened by the new faces, and it
 * snaps the end vertices of new edges when the executive is constrained or uses symmetry.
 * UndoInternal reverses the stored operations newest first and empties the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.facesslicecmd",1)]
    public class FacesSliceCmd : InteractiveSubDCommand
    {
        #region Persisted
        /// <summary>
        /// Face IDs, one per cut segment. The same ID appears several times when one face is cut by
        /// several segments.
        /// </summary>
        [PersistedField(1)]
        public IwTArray<int> m_CutFaces;

        /// <summary>
        /// Segment start points, parallel to m_CutFaces by index.
        /// </summary>
        [PersistedField(2)]
        public IwTArray<IwVector3d> m_StartPnts;

        /// <summary>
        /// Segment end points, parallel to m_StartPnts by index.
        /// </summary>
        [PersistedField(3)]
        public IwTArray<IwVector3d> m_EndPnts;

        [PersistedField(4)]
        public IwTArray<int> m_CutSegments;
        #endregion

        #region PublicMethods
        public static string GetCommandName()
        {
            return "Slice Faces";
        }
        public static string GetToolTip()
        {
            return "Slices faces with lines interactively. [SubD command: interactive]";
        }
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_PlanarSlice_24.png");
        }
        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_PlanarSlice_24.png");
        }
        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        #endregion

        #region InternalMethods

        /// <summary>
        /// When set, execution returns a new selection made of the selected faces plus every face
        /// the slicing created.
        /// </summary>
        [PersistedField(5)]
        private bool m_updateSelection = false;

        /// <summary>
        /// Slicing operations that have run, one per distinct face, in execution order. Undo walks
        /// them backwards.
        /// </summary>
        [PersistedField(6)]
        IwTArray<IwUndoableOperation> m_CFWLs = new IwTArray<IwUndoableOperation>();

        public FacesSliceCmd(SubDExecutive executive) : base(executive)
        {
            smartConstrain = true;
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_CutFaces != null) m_CutFaces.Dispose();
                    if (m_StartPnts != null) m_StartPnts.Dispose();
                    if (m_EndPnts != null) m_EndPnts.Dispose();
                    if (m_CutSegments != null) m_CutSegments.Dispose();
                    // The stored operations are disposed before the array that holds them.
                    if (m_CFWLs != null) { m_CFWLs.DisposeContents(); m_CFWLs.Dispose(); }
                }
                base.Dispose(disposing);
            }
        }


        /// <summary>
        /// Supplies the cut data before execution. Each input is wrapped in a newly constructed
        /// array owned by the command.
        /// </summary>
        public void LoadData(IwTArray<int> sCutFaces, 
            IwTArray<IwVector3d> sStartPoints, 
            IwTArray<IwVector3d> sEndPoints, 
            IwTArray<int> sCutSegments,
            bool updateSelection
            )
        {
            m_CutFaces = new IwTArray<int>(sCutFaces);
            m_StartPnts = new IwTArray<IwVector3d>(sStartPoints);
            m_EndPnts = new IwTArray<IwVector3d>(sEndPoints);
            m_CutSegments = new IwTArray<int>(sCutSegments);
            m_updateSelection = updateSelection;
        }

        public override string GetName()
        {
            return "Slice";
        }

        /// <summary>
        /// Returns true when pnt lies within tolerance of either endpoint. Squared distances are
        /// compared, so a tolerance of 0.01 gives a limit of 0.0001.
        /// </summary>
        private static bool IsSegmentEnd(IwVector3d pnt, IwVector3d start, IwVector3d end, double tolerance)
        {
            double tolSquared = tolerance * tolerance;
            return pnt.DistanceBetweenSquared(start) <= tolSquared || pnt.DistanceBetweenSquared(end) <= tolSquared;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {

            IwTArray<IwPolyFace> facesToCut = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> newStartPnts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> newEndPnts = new IwTArray<IwVector3d>();
            IwTArray<int> numCuts = new IwTArray<int>();

            IwPolyBrep controlMesh = SubDExec.ControlMesh;

            // Intersection and endpoint tests use a tolerance one thousand times the mesh
            // tolerance.
            double tolerance = controlMesh.Tolerance * 1000;
            IwTArray<IwVector3d> intersectionPoints = new IwTArray<IwVector3d>();
            // Records faces already sliced, so that all segments of a face go into one operation,
            // started at the face's first occurrence.
            HashSet<IwPolyFace> seenFaces = new HashSet<IwPolyFace>();
            for (int i = 0; i < m_CutFaces.Size; i++)
            {
                IwPolyFace face = controlMesh.IDMappersGetPolyFace(m_CutFaces[i]);
                if (!seenFaces.Contains(face))
                {
                    //NEW FACE STARTS HERE

                    seenFaces.Add(face);

                    // The working arrays are reset for each face. As a result, startEdits below is
                    // always 0 and all indices are local to this face.
                    facesToCut.ReSet();
                    newStartPnts.ReSet();
                    newEndPnts.ReSet();
                    numCuts.ReSet();


                    int startEdits = newStartPnts.Size;
                    facesToCut.Add(face);
                    newStartPnts.Add(m_StartPnts[i]);
                    newEndPnts.Add(m_EndPnts[i]);
                    int numNewCuts = 1;

                    // Collects every later segment on the same face. Earlier ones cannot remain,
                    // because that face would already be in seenFaces.
                    for (int j = i + 1; j < m_CutFaces.Size; j++)
                    {
                        if (controlMesh.IDMappersGetPolyFace(m_CutFaces[j]) == face)
                        {
                            newStartPnts.Add(m_StartPnts[j]);
                            newEndPnts.Add(m_EndPnts[j]);
                            numNewCuts++;
                        }
                    }


                    //Handle self intersecting cuts
                    int redoCount = 0;
                    // The loop bounds grow with redoCount, because each split inserts two extra
                    // segments into the working arrays.
                    for (int j = startEdits; j < startEdits + numNewCuts + redoCount - 1; j++)
                    {
                        IwVector3d segmentAstart = newStartPnts[j];
                        IwVector3d segmentAEnd = newEndPnts[j];
                        for (int k = j + 1; k < startEdits + numNewCuts + redoCount; k++)
                        {
                            IwVector3d segmentBstart = newStartPnts[k];
                            IwVector3d segmentBEnd = newEndPnts[k];

                            IwGeometryUtilities.SegmentSegmentIntersect(
                                segmentAstart, segmentAEnd, segmentBstart, segmentBEnd, tolerance, intersectionPoints);

                            // A near-zero squared distance means segment A ends where B starts, as
                            // in a continuous polyline, and such a pair is not split.
                            double distanceSquared2DSegments = segmentAEnd.DistanceBetweenSquared(segmentBstart);

                            // Pieces that only meet at a shared end point are not split again.
                            if (intersectionPoints.Size == 1 && distanceSquared2DSegments > 1e-24 &&
                                !(IsSegmentEnd(intersectionPoints[0], segmentAstart, segmentAEnd, tolerance) &&
                                  IsSegmentEnd(intersectionPoints[0], segmentBstart, segmentBEnd, tolerance)))
                            {
                                IwVector3d intersection = intersectionPoints[0];
                                newStartPnts.InsertAt(k + 1, intersection);
                                newEndPnts.InsertAt(k, intersection);
                                newStartPnts.InsertAt(j + 1, intersection);
                                newEndPnts.InsertAt(j, intersection);
                                redoCount += 2;
                                // Later tests for j use only its first half, As–I. The second half
                                // is tested when the outer loop reaches j+1.
                                segmentAEnd = intersection;
                                // Together with the loop's own increment, this moves k past both
                                // halves of B.
                                k += 2;
                            }
                        }
                    }

                    // One count per face: the original segments plus the pieces added by
                    // splitting. A single crossing of two segments gives 2 + 2 = 4.
                    numCuts.Add(numNewCuts + redoCount);


                    IwSliceFacesWithLinesAndMovePMO operation = new 
                        IwSliceFacesWithLinesAndMovePMO(facesToCut,
                        numCuts,newStartPnts,newEndPnts,null,false);
                    // Runs the slice on the mesh immediately. The operation is kept for undo and
                    // for the new-face and new-edge queries below.
                    operation.ExecuteCommand(controlMesh);
                    m_CFWLs.Add(operation);
                }
            }

            GeomCommandExecutionResult retval = new GeomCommandExecutionResult(GeomOperationTypes.All);

            PolyFaceSelection psel = SubDExec.CurrentSelection as PolyFaceSelection;
            // The widened selection is built only when LoadData asked for it and a non-empty face
            // selection exists. Otherwise NewSelection is left unset.
            if (m_updateSelection && psel != null && psel.GetSelectionCount()>0)
            {
                //We are sliciing all faces of a selection so we need to return the faces to cut and all the split faces
                //That's how the selection logic works.
                IwTArray<IwPolyFace> selAfterSlicing = psel.GetSelectedFaces();
                IwTArray<IwPolyFace> newFacesCreated = new IwTArray<IwPolyFace>();
                for (int i = 0; i < m_CFWLs.Size; i++)
                {
                    ((m_CFWLs[i]) as IwSliceFacesWithLinesAndMovePMO).GetNewFacesCreatedByOperation(controlMesh, newFacesCreated);
                    selAfterSlicing.Append(newFacesCreated);
                }
                
                var selection = new PolyFaceSelection(SubDExec);
                foreach (IwPolyFace face in selAfterSlicing)
                    selection.Add(face);

                retval.NewSelection = selection;
            }


            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.UsingSymmetry || SubDExec.ConstraintBrep != null)
            {
                // Maps each vertex's edge list to a zero move, so the snap call moves vertices
                // only as the constraint requires, with no extra offset.
                Dictionary<IwPolyEdge, IwVector3d> constrainedVertexDictionary = new Dictionary<IwPolyEdge, IwVector3d>();
                IwTArray<IwPolyVertex> mshVertices = SubDExec.ControlMesh.GetPolyVertices();
                IwVector3d zeroMove = new IwVector3d(0, 0, 0);
                // Ensures each vertex is entered once. Dictionary.Add throws on a duplicate key,
                // and a vertex shared by two new edges would otherwise be added twice.
                IwHashArray<IwPolyVertex> seenVertices =
                    new IwHashArray<IwPolyVertex>(new IwTArray<IwPolyVertex>(),20);
                foreach (IwSliceFacesWithLinesAndMovePMO sliceOp in m_CFWLs)
                {
                    IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();
                    sliceOp.GetNewEdgesCreatedByOperation(SubDExec.ControlMesh, newEdges);
                    foreach (IwPolyEdge newEdge in newEdges)
                    {
                        IwPolyVertex v0 = newEdge.StartVertex;
                        IwPolyVertex v1 = newEdge.EndVertex;
                        if (!seenVertices.Contains(v0))
                        {
                            constrainedVertexDictionary.Add(v0.EdgeList, zeroMove);
                            seenVertices.AddUnique(v0);
                        }
                        if (!seenVertices.Contains(v1))
                        {
                            constrainedVertexDictionary.Add(v1.EdgeList, zeroMove);
                            seenVertices.AddUnique(v1);
                        }
                    }
                }
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(constrainedVertexDictionary); //also snaps to constraint brep

            }

            // Geometry and sub-object selection are invalidated together, once all slicing and
            // snapping is done.
            SubDExec.Invalidate(ValidationTypes.Geometry | ValidationTypes.None | ValidationTypes.SubObjectSelection);
            return retval;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Operations are undone newest first, because each slice ran on the mesh that the
            // earlier ones left behind.
            for (int i = m_CFWLs.Size - 1; i >= 0; i--)
            {
                m_CFWLs[i].Undo(SubDExec.ControlMesh);
            }
            // Emptying the list means a later execution starts with no stored operations.
            m_CFWLs.ReSet();
            return GeomOperationTypes.None | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
        }




        protected override GeomOperationTypes UpdateInPlace()
        {
            return GeomOperationTypes.None | GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry;
        }

        /// <summary>
        /// Reports that this command can be updated in place. UpdateInPlace only returns the change
        /// flags and does not edit the mesh.
        /// </summary>
        protected override bool CanUpdateInPlace()
        {
            return true;
        }
        #endregion
    }
}
