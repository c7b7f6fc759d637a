/*
 * Merges the selected vertices of the control mesh as one undoable step. ExecuteInternal first
 * picks target positions. When more than three vertices are selected and all are lamina vertices,
 * it tries to pair each vertex with a mutually nearest partner and send both to their midpoint.
 * Otherwise every vertex goes to one shared point. The offsets run through a move object, a merge
 * object then merges the moved vertices, the offsets feed the executive's reference or symmetry
 * snap, and the merge's surviving vertices become the new selection. UndoInternal reverts the
 * merge and then the move, the reverse of execution order.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [Serializable]
    [PersistedContract("psiw.subcommands.topomergeverticescmd", 1)]
    public class TopoMergeVerticesCmd : SubDCommand
    {
        // persistable member variables

        [PersistedField(1)] private IwMergeVerticesPMO m_mergeVertsCMD;
        /// <summary>
        /// Holds the displacement applied before the merge. It is undone after m_mergeVertsCMD.
        /// </summary>
        [PersistedField(2)] private IwMoveVerticesPMO m_moveVerticesCMD;

        #region Constructors

        public TopoMergeVerticesCmd(SubDExecutive executive)
            : base(executive)
        {
            smartConstrain = true;
        }

        #endregion Constructors

        #region Method Overrides

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed) // if your memory explicitly allocated then check this way
            {
                if (disposing)
                {
                    m_mergeVertsCMD?.Dispose();
                    m_moveVerticesCMD?.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        protected  override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.Geometry);

            IwTArray<IwPolyFace> selectedFaces = SubDExec.CurrentSelection.GetFacesAdjacentToSelection();

            IwTArray<IwPolyVertex> selectedVertices = SubDExec.CurrentSelection.GetPolyVertices();

            //Previously selected vertex will take priority to determine resulting position
            IwPolyVertex firstSelectedVertex = null;
            // The ID is looked up only when it is positive, so zero leaves no priority vertex.
            // That vertex is used only on the averaging path.
            if (SubDExec.CurrentSelection is PolyVertexSelection cSel && cSel.FirstObjectSelected > 0)
            {
                firstSelectedVertex = SubDExec.ControlMesh.IDMappersGetPolyVertex(cSel.FirstObjectSelected);
            }

            Dictionary<IwPolyVertex, IwVector3d> moveVertices = new Dictionary<IwPolyVertex, IwVector3d>();
            bool onlyLaminaVerticesSelected = true;
            foreach (IwPolyVertex currV in selectedVertices)
            {
                if (!currV.IsLaminaVertex())
                {
                    onlyLaminaVerticesSelected = false;
                }
            }

            //Weld two sets of vertices evenly
            bool weldPossibleFlag = false;
            // Both operands are bool, so & gives the same result as && here. A selection of two or
            // three vertices always takes the averaging path.
            if (selectedVertices.Size > 3 & onlyLaminaVerticesSelected)
            {
                //Check that more than three vertices are selected and that all selected verticies make up lamina edges
                weldPossibleFlag = true;

                //Find the closest vertex for each selected vertex, if the two chosen vertices find each other then this can be welds
                IwTArray<double> closestDistance = new IwTArray<double>();
                closestDistance.SetSize(selectedVertices.Size);
                IwTArray<int> closestVertex = new IwTArray<int>();
                closestVertex.SetSize(selectedVertices.Size);
                // Each vertex searches only the vertices after it, so closestVertex always points
                // forward and the last vertex keeps -1.
                for (int compVert = 0; compVert < selectedVertices.Size; ++compVert)
                {
                    // The start value exceeds any real distance, so the first later vertex always
                    // replaces it. When there is no later vertex, it stays in closestDistance.
                    double tempLength = 1.7976931348623158E+307;
                    int indexOfClosestVertex = -1;
                    for (int count = compVert + 1; count < selectedVertices.Size; ++count)
                    {
                        double edgeLength = selectedVertices[compVert].Point.DistanceBetween(selectedVertices[count].Point);
                        if (edgeLength < tempLength)
                        {
                            tempLength = edgeLength;
                            indexOfClosestVertex = count;
                        }
                    }
                    closestDistance[compVert] = tempLength;
                    closestVertex[compVert] = indexOfClosestVertex;
                }
                //Compile list of close pairs
                IwTArray<IwPolyVertex> vertexPairs = new IwTArray<IwPolyVertex>();
                HashSet<IwPolyVertex> pairedPartners = new HashSet<IwPolyVertex>();
                // Example on the x axis with P0 = 0, P1 = 10, P2 = 0.1 and P3 = 10.1. The forward
                // search gives P0→P2 and P1→P3, each at 0.1. For P0, the nearest other vertex to
                // P2 is P1 at 9.9, which is not below 0.1, so (P0, P2) pairs and P2's entry is
                // cleared. (P1, P3) then pairs the same way, and the weld goes ahead.
                for (int i = 0; i < selectedVertices.Size - 1; ++i)
                {
                    if (closestVertex[i] >= 0)
                    {
                        // The threshold is the core-to-partner distance. Any other vertex closer
                        // to the partner than that cancels the whole weld.
                        double threshold = closestDistance[i];
                        IwPolyVertex coreVertex = selectedVertices[i];
                        IwPolyVertex closeVertex = selectedVertices[closestVertex[i]];
                        double tempDist = 1.7976931348623158E+307;
                        //Ensure chosen verticies are the nearest ones
                        for (int check = 0; check < selectedVertices.Size; ++check)
                        {
                            IwPolyVertex comparisonVertex = selectedVertices[check];
                            if (comparisonVertex != coreVertex && comparisonVertex != closeVertex)
                            {
                                var distance = comparisonVertex.Point.DistanceBetween(closeVertex.Point);
                                if (distance < tempDist)
                                {
                                    tempDist = distance;
                                }
                            }
                        }
                        // A partner already claimed by an earlier core also cancels the weld. The
                        // break leaves weldPossibleFlag false, so the averaging path below handles
                        // every vertex.
                        if (tempDist < threshold || !pairedPartners.Add(closeVertex))
                        {
                            //If a third vertex is closer, the verticies cannot be welded
                            weldPossibleFlag = false;
                            break;
                        }
                        else
                        {
                            // The partner's own closestVertex entry is cleared next, so a vertex
                            // that has been paired never starts a pair of its own.
                            vertexPairs.Add(coreVertex);
                            vertexPairs.Add(closeVertex);
                            //Focus only one one move vertex command for each pair
                            closestVertex[closestVertex[i]] = -1;
                        }
                    }
                }

                if (weldPossibleFlag)
                {
                    //All pairs can be welded
                    for (int i = 0; i < vertexPairs.Size; ++i)
                    {
                        // The extra i++ here, together with the loop's ++i, steps through
                        // vertexPairs two at a time, reading each core and then its partner.
                        var vertexA = vertexPairs[i++];
                        var vertexB = vertexPairs[i];
                        // For example, (0,0,0) and (0.1,0,0) meet at (0.05,0,0).
                        IwVector3d halfwayPoint = (vertexA.Point + vertexB.Point) / 2;
                        if (SubDExec.ReferenceGeometry != null)
                        {
                            double distance = 0;
                            IwVector3d closestPoint = default;
                            int closestIndex = 0;
                            // On the weld path the midpoint moves to the reference geometry
                            // whenever one exists, whether or not the vertices are constrained. If
                            // ClosestPoint reports failure, the midpoint is kept.
                            if (SubDExec.ReferenceGeometry.ClosestPoint(halfwayPoint, 1.7976931348623158E+307, out distance, out closestPoint, out closestIndex))
                            {
                                halfwayPoint = closestPoint;
                            }
                        }
                        IwVector3d resultA = halfwayPoint - vertexA.Point;
                        // Dictionary.Add throws on a duplicate key. Pairs are unique here because
                        // a partner that is already paired drops the weld.
                        moveVertices.Add(vertexA, resultA);

                        IwVector3d resultB = halfwayPoint - vertexB.Point;
                        moveVertices.Add(vertexB, resultB);
                    }
                }
            }

            if (!weldPossibleFlag)
            {
                //Vertices cannot be welded evenly or lie on edge of shell, average places them equally instead.
                IwVector3d averagePosition = new IwVector3d(0, 0, 0);
                bool atLeastOneConstrained = false;
                foreach (IwPolyVertex v in selectedVertices)
                {
                    averagePosition += v.Point;
                    if (v.IsConstrainedToReference)
                    {
                        atLeastOneConstrained = true;
                    }
                }
                // Averaging example: (0,0,0), (3,0,0) and (0,3,0) give (1,1,0), and each vertex's
                // offset is that point minus its own position.
                averagePosition /= selectedVertices.Size;
                // Here the average moves onto the reference only when at least one selected vertex
                // is constrained to it, unlike on the weld path.
                if ((SubDExec.ReferenceGeometry != null) & atLeastOneConstrained)
                {
                    double distance = 0;
                    IwVector3d closestPoint = default;
                    int closestIndex = 0;
                    if (SubDExec.ReferenceGeometry.ClosestPoint(averagePosition, 1.7976931348623158E+307, out distance, out closestPoint, out closestIndex))
                    {
                        averagePosition = closestPoint;
                    }
                }

                //Previously selected vertex will take priority to determine resulting position
                if (firstSelectedVertex != null)
                {
                    // The priority vertex overrides both the average and any reference snap, so
                    // every selected vertex is sent to its position.
                    averagePosition = firstSelectedVertex.Point;
                }
                
                foreach (IwPolyVertex vertex in selectedVertices)
                {
                    IwVector3d resultVector = averagePosition - vertex.Point;
                    moveVertices.Add(vertex, resultVector);
                }
            }

            // The move runs before the merge, so the merge receives vertices already at their
            // targets. weldPossibleFlag is passed to the merge so it knows which placement was
            // used.
            m_moveVerticesCMD = new IwMoveVerticesPMO(moveVertices, false);
            m_moveVerticesCMD.ExecuteCommand(SubDExec.ControlMesh);

            m_mergeVertsCMD = new IwMergeVerticesPMO(selectedVertices, weldPossibleFlag);
            m_mergeVertsCMD.ExecuteCommand(SubDExec.ControlMesh);

            //Need to break constraints from weld
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveVertices);

            GeomCommandExecutionResult exerslt = new GeomCommandExecutionResult((GeomOperationTypes)31);
            exerslt.NewSelection = new PolyVertexSelection(SubDExec);
            // Surviving vertices are added to the new selection by UniqueId. The set is then
            // disposed and the field nulled, so the stored merge object no longer holds it.
            if (m_mergeVertsCMD.m_survivingVerticesNS != null)
            {
                foreach (IwPolyVertex item in m_mergeVertsCMD.m_survivingVerticesNS)
                {
                    (exerslt.NewSelection as AbstractTopologySelection).Add(item.UniqueId, null);
                }
                m_mergeVertsCMD.m_survivingVerticesNS.Dispose();
            }
            m_mergeVertsCMD.m_survivingVerticesNS = null;
            return exerslt;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo runs in the reverse of execution order: the merge first, then the move.
            m_mergeVertsCMD.Undo(SubDExec.ControlMesh);
            m_moveVerticesCMD.Undo(SubDExec.ControlMesh);
            return (GeomOperationTypes)15;
        }

        public override string GetName()
        {
            return "Merge V";
        }

        #endregion Method Overrides
    }
}
