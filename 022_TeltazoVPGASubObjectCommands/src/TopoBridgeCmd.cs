/*
 * Bridges two selected regions of the control mesh with new geometry, starting from either a face
 * selection or an edge selection. A face selection is split into edge-connected groups. With two
 * groups, the faces are deleted and the rims left across from them are bridged by
 * IwBridgeEdgesPMO, using each group's averaged normal. An edge selection is either extended from
 * both groups and welded pairwise, or bridged directly with optional linear weights. In either
 * path, a single group with symmetry active is handed to OnToSymmetryPlaneCmd. The PMO and
 * sub-command fields record what ran so that UndoInternal can reverse it, and the resulting
 * normals and centres are exposed through properties.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoBridgeCmd : InteractiveCommand
    {
        /// <summary>
        /// Set by the caller; it matters only for edge selections. When true, the two edge groups
        /// are extended and welded together instead of being joined by IwBridgeEdgesPMO.
        /// </summary>
        public bool extendedBridge;
        /// <summary>
        /// Read only in the non-extended edge path. When true, it forces both section weights to
        /// 100 and ignores StartWeight and EndWeight.
        /// </summary>
        public bool linearBridge;
        /// <summary>
        /// Assigned by ComputeFaceCentersFromEdgeGroups just before a two-group bridge is built;
        /// the extended and symmetry paths leave it untouched.
        /// </summary>
        public IwVector3d FaceCenter1
        {
            set;
            get;
        }

        public IwVector3d FaceCenter2
        {
            set;
            get;
        }

        /// <summary>
        /// Passed to IwBridgeEdgesPMO. In the face path it is overwritten afterwards with the
        /// segment count the PMO actually built.
        /// </summary>
        [Param(Title = "NumberSegments", Default = 1, Inc = 1)]
        [DialogDefaultable]
        public int NumberSegments
        {
            get
            {
                return GetValue<int>("NumberSegments");
            }
            set
            {
                SetValue("NumberSegments", value);
            }
        }

        /// <summary>
        /// The rotation parameters go straight to IwBridgeEdgesPMO; these two are the only
        /// parameters Copy sets explicitly.
        /// </summary>
        [Param(Title = "Rotation 1", Default = 0, Inc = 1)]
        [DialogDefaultable]
        public int Rotation1
        {
            get
            {
                return GetValue<int>("Rotation1");
            }
            set
            {
                SetValue("Rotation1", value);
            }
        }

        [Param(Title = "Rotation 2", Default = 0, Inc = 1)]
        [DialogDefaultable]
        public int Rotation2
        {
            get
            {
                return GetValue<int>("Rotation2");
            }
            set
            {
                SetValue("Rotation2", value);
            }
        }

        /// <summary>
        /// The default of 100 equals the value that linearBridge forces for both weights.
        /// </summary>
        [Param(Default=100,Title="Start Section Weight")]
        [DialogDefaultable]
        public double StartWeight
        {
            get
            {
                return GetValue<double>("StartWeight");
            }
            set
            {
                SetValue("StartWeight", value);
            }
        }

        [Param(Default = 100, Title = "End Section Weight")]
        [DialogDefaultable]
        public double EndWeight
        {
            get
            {
                return GetValue<double>("EndWeight");
            }
            set
            {
                SetValue("EndWeight", value);
            }
        }

        /// <summary>
        /// Created only when the selection forms exactly one group while symmetry is in use.
        /// </summary>
        private OnToSymmetryPlaneCmd addToSymmetry;
        /// <summary>
        /// Both extend commands are built in the constructor and replaced by fresh instances in the
        /// extended path; UndoInternal calls Undo on both whichever path ran.
        /// </summary>
        private TopoExtendCmd extendCmd1;
        private TopoExtendCmd extendCmd2;
        /// <summary>
        /// The bridge operation is set in the two-group face path and the plain two-group edge
        /// path, and is cleared after undo.
        /// </summary>
        private IwBridgeEdgesPMO m_bridgeEdgesCMD;
        /// <summary>
        /// Set only in the face path, where the selected faces are removed before bridging.
        /// </summary>
        private IwDeleteTopologyPMO m_deleteFacesCMD;

        /// <summary>
        /// These values are copied from the bridge PMO after it runs, and keep their previous value
        /// otherwise.
        /// </summary>
        private IwVector3d normal1;
        private IwVector3d normal2;

        public IwVector3d Normal1
        {
            get { return normal1; }
        }

        public IwVector3d Normal2
        {
            get { return normal2; }
        }

        public TopoBridgeCmd(AbstractExecutive executive)
            : base(executive)
        {
            extendCmd1 = new TopoExtendCmd(executive);
            extendCmd2 = new TopoExtendCmd(executive);
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (addToSymmetry != null)
                        addToSymmetry.Dispose();

                    if (extendCmd1 != null)
                        extendCmd1.Dispose();

                    if (extendCmd2 != null)
                        extendCmd2.Dispose();

                    if (m_bridgeEdgesCMD != null)
                        m_bridgeEdgesCMD.Dispose();

                    if (m_deleteFacesCMD != null)
                        m_deleteFacesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            // Only the rotations are assigned on the copy; the copy otherwise starts as a fresh
            // instance on the same executive.
            return new TopoBridgeCmd(SubDExec) { Rotation1 = this.Rotation1, Rotation2 = this.Rotation2 };
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);

            // The face-selection path returns at its end, so the edge-selection code below runs
            // only when the selection is not made of faces.
            PolyFaceSelection polyFaceSelection = SubDExec.CurrentSelection as PolyFaceSelection;

            if (polyFaceSelection != null)
            {
                IwTArray<IwPolyFace> selectFaces = polyFaceSelection.GetSelectedFaces();

                // This must be called before any mesh change so that UndoTweakTableEdits can
                // restore the vertices recorded here.
                this.SetupTweakUndo(selectFaces);

                IwTGroups<IwPolyFace> adjacentFaceGroups = new IwTGroups<IwPolyFace>();

                IwPolyModelerFunctions.GetAdjacentFaceGroups(selectFaces, IwPolyFaceGroupingType.EdgeGrouping, adjacentFaceGroups);

                // With a single group and no symmetry, or with three or more groups, no geometry
                // is built; the method only invalidates and returns ForceFullUpdate.
                if (adjacentFaceGroups.Size == 1 && SubDExec.UsingSymmetry)
                {
                    addToSymmetry = new OnToSymmetryPlaneCmd(SubDExec);
                    addToSymmetry.PublicExecuteInternal();
                }
                else if (adjacentFaceGroups.Size == 2)
                {

                    // for each group get the list of edges that surround the group of faces
                    IwTArray<IwPolyFace> group1 = new IwTArray<IwPolyFace>();
                    adjacentFaceGroups.GetObjectsInGroup(0, group1);
                    IwTArray<IwPolyFace> group2 = new IwTArray<IwPolyFace>();
                    adjacentFaceGroups.GetObjectsInGroup(1, group2);

                    IwTArray<IwPolyEdge> group1Edges = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> group2Edges = new IwTArray<IwPolyEdge>();

                    IwTArray<IwPolyEdge> edgesAcrossFromGroup1 = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> edgesAcrossFromGroup2 = new IwTArray<IwPolyEdge>();

                    // These boundary edges drive everything that follows: the rims to bridge and
                    // the normal of each side.
                    IwPolyModelerFunctions.GetEdgesSurroundingFaceGroup(0, adjacentFaceGroups, group1Edges);
                    IwPolyModelerFunctions.GetEdgesSurroundingFaceGroup(1, adjacentFaceGroups, group2Edges);

                    // don't support non-manifold edges
                    foreach(IwPolyEdge ppedge in group1Edges)
                    {
                        if (!ppedge.IsManifold())
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }

                    foreach (IwPolyEdge ppedge in group2Edges)
                    {
                        if (!ppedge.IsManifold())
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }

                    IwVector3d averageNormalFromCompleteFaceGroup1 = new IwVector3d(0.0, 0.0, 0.0);
                    IwVector3d averageNormalFromCompleteFaceGroup2 = new IwVector3d(0.0, 0.0, 0.0);

                    // Radial is the paired edge on the neighbouring face. These edges remain after
                    // the group's faces are deleted and become the rim of that side of the bridge.
                    // The normal is summed once per boundary edge, so a face with more boundary
                    // edges weighs more. For example, four edges on faces with normal (0,0,1) sum
                    // to (0,0,4).
                    foreach (IwPolyEdge ppedge in group1Edges)
                    {
                        if (ppedge.Radial != null)
                            edgesAcrossFromGroup1.Add(ppedge.Radial);

                        if (ppedge.PolyFace != null)
                            averageNormalFromCompleteFaceGroup1 += ppedge.PolyFace.GetNormal();
                    }

                    foreach (IwPolyEdge ppedge in group2Edges)
                    {
                        if (ppedge.Radial != null)
                            edgesAcrossFromGroup2.Add(ppedge.Radial);

                        if (ppedge.PolyFace != null)
                            averageNormalFromCompleteFaceGroup2 += ppedge.PolyFace.GetNormal();
                    }

                    // The sum (0,0,4) becomes (0,0,1). A zero sum, for example from two opposing
                    // normals, stays zero.
                    averageNormalFromCompleteFaceGroup1.UnitizeIfNonZero();
                    averageNormalFromCompleteFaceGroup2.UnitizeIfNonZero();

                    //add all faces to be deleted into one group
                    group1.Append(group2);

                    //delete the faces propperly
                    IwDeleteTopologyPMO delTopo = new IwDeleteTopologyPMO(group1);

                    this.m_deleteFacesCMD = delTopo;

                    //this performs all the deleting opperations
                    m_deleteFacesCMD.ExecuteCommand(SubDExec.ControlMesh);

                    // group edges adkjacent
                    IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();
                    // Each NewGroup starts the group for one side: group 0 gets the surviving rim
                    // of face group 1, and group 1 gets the rim of face group 2.
                    // ComputeFaceCentersFromEdgeGroups and the bridge depend on this order.
                    edgeGroups.NewGroup();
                    int i = 0;
                    foreach (IwPolyEdge ppedge in edgesAcrossFromGroup1)
                    {
                        if (!ppedge.IsDisposed)
                        {
                            edgeGroups.AddObjectToCurrentGroup(ppedge);
                            i++;
                        }
                    }
                    edgeGroups.NewGroup();
                    i = 0;
                    foreach (IwPolyEdge ppedge in edgesAcrossFromGroup2)
                    {
                        if (!ppedge.IsDisposed)
                        {
                            edgeGroups.AddObjectToCurrentGroup(ppedge);
                            i++;
                        }
                    }

                    // The centres are taken from the rims before the bridge adds geometry.
                    this.ComputeFaceCentersFromEdgeGroups(edgeGroups);
                    // Only the face path passes the averaged normals; the edge path builds the
                    // bridge without them.
                    m_bridgeEdgesCMD = new IwBridgeEdgesPMO(edgeGroups, this.Rotation1, this.Rotation2, this.NumberSegments, this.StartWeight, this.EndWeight,averageNormalFromCompleteFaceGroup1, averageNormalFromCompleteFaceGroup2);
                    m_bridgeEdgesCMD.ExecuteCommand(SubDExec.ControlMesh);


                    // The PMO may build a different segment count than requested. Writing it back
                    // keeps the parameter in line with the mesh as built.
                    int newSegments = m_bridgeEdgesCMD.Segments;
                    if (newSegments != NumberSegments)
                    {
                        this.SetValue("NumberSegments", newSegments, false);
                    }
                    this.normal1 = m_bridgeEdgesCMD.Normal1;
                    this.normal2 = m_bridgeEdgesCMD.Normal2;
                }
                // Both the control mesh and its tessellation are marked stale because faces were
                // deleted and added.
                SubDExec.Invalidate(ValidationTypes.ControlMesh);
                SubDExec.Invalidate(ValidationTypes.Tesselation);
                return result;
            }

            PolyEdgeSelection polyEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
            
            if (polyEdgeSelection != null)
            {
                IwTArray<IwPolyEdge> selectedEdges = polyEdgeSelection.GetSelectedEdges(false);
                this.SetupTweakUndo(selectedEdges);

                IwTGroups<IwPolyEdge> edgeGroups = new IwTGroups<IwPolyEdge>();

                // Connected edges are grouped. The extended path below reads groups 0 and 1 as the
                // two sides.
                IwPolyModelerFunctions.GroupEdgesIfConnected(selectedEdges, edgeGroups);

                if (extendedBridge)
                {

                    IwTArray<IwPolyEdge> edgesToExtend1 = new IwTArray<IwPolyEdge>();

                    edgeGroups.GetObjectsInGroup(0, edgesToExtend1);

                    // The extension distance is 1.0. newEdgeSelection returns the new outer rim
                    // edges, which are what get welded.
                    extendCmd1 = new TopoExtendCmd(SubDExec);
                    extendCmd1.ExtensionDistance = 1.0;
                    extendCmd1.edgesToExtend = edgesToExtend1;
                    extendCmd1.Execute();
                    IwTArray<IwPolyEdge> extendedEdges1 = extendCmd1.newEdgeSelection;

                    var editSelection = SubDExec.CurrentSelection;

                    extendCmd2 = new TopoExtendCmd(SubDExec);
                    extendCmd2.ExtensionDistance = 1.0;
                    IwTArray<IwPolyEdge> edgesToExtend2 = new IwTArray<IwPolyEdge>();
                    edgeGroups.GetObjectsInGroup(1, edgesToExtend2);
                    extendCmd2.edgesToExtend = edgesToExtend2;
                    extendCmd2.Execute();

                    IwTArray<IwPolyEdge> extendedEdges2 = extendCmd2.newEdgeSelection;

                    HashSet<IwPolyVertex> verticesAdjusted = new HashSet<IwPolyVertex>();

                    // Takes the highest material among the faces behind both extended rims and
                    // adds one, so the welded faces stand apart. For example, materials 0 and 2
                    // give 3.
                    int materialID = 0;

                    foreach (IwPolyEdge ppEdge1 in extendedEdges1)
                    {
                        if (ppEdge1.PolyFace != null)
                            materialID = Math.Max(materialID, ppEdge1.PolyFace.MaterialID);
                    }
                    foreach (IwPolyEdge ppEdge2 in extendedEdges2)
                    {
                        if (ppEdge2.PolyFace != null)
                            materialID = Math.Max(materialID, ppEdge2.PolyFace.MaterialID);
                    }

                    int extensionMaterialID = materialID + 1;

                    // Pairing is greedy. Each edge of rim 1 takes the nearest unused edge of rim
                    // 2, and the taken slot is set to null so no edge is paired twice. Distance is
                    // measured start to end and end to start, because facing rims run in opposite
                    // directions. For example, (0,0,0)->(1,0,0) against (1,0,2)->(0,0,2) gives 2 +
                    // 2 = 4.
                    foreach (IwPolyEdge ppEdge1 in extendedEdges1)
                    {
                        double minDistance = Double.MaxValue;
                        int bestIndex = -1;
                        for(int i = 0; i < extendedEdges2.Size; i++)
                        {
                            IwPolyEdge ppEdge2 = extendedEdges2[i];
                            if (ppEdge2 != null)
                            {
                                double distance = ppEdge1.StartPoint.DistanceBetween(ppEdge2.EndPoint) + ppEdge1.EndPoint.DistanceBetween(ppEdge2.StartPoint);
                                if (distance < minDistance)
                                {
                                    minDistance = distance;
                                    bestIndex = i;
                                }
                            }
                        }
                        if (bestIndex >= 0)
                        {
                            IwPolyEdge ppEdge2 = extendedEdges2[bestIndex];
                            extendedEdges2[bestIndex] = null;

                            double s = 0.0;
                            double t = 0.0;

                            // Neighbouring rim edges share vertices. verticesAdjusted keeps a
                            // vertex that was already moved by an earlier pair from being moved
                            // again.
                            if (!verticesAdjusted.Contains(ppEdge1.StartVertex) && !verticesAdjusted.Contains(ppEdge2.EndVertex))
                            {
                                // The target point comes from the lines through the neighbouring
                                // edges on each side. If LineLineClosestPoint returns s and t both
                                // positive, the point is the average of pt1+s*v1 and pt2+t*v2.
                                // Otherwise it is the midpoint of pt1 and pt2; for example,
                                // (0,0,0) and (2,2,0) give (1,1,0).
                                IwPolyEdge prevEdge = ppEdge1.CWPolyEdge;
                                IwPolyEdge nextEdge = ppEdge2.CCWPolyEdge;

                                IwVector3d pt1 = prevEdge.StartPoint;
                                IwVector3d v1 = prevEdge.CCWVector;
                                IwVector3d pt2 = nextEdge.EndPoint;
                                IwVector3d v2 = -nextEdge.CCWVector;

                                IwGeometryUtilities.LineLineClosestPoint(pt1, v1, pt2, v2, ref s, ref t);

                                IwVector3d newPos = (pt1 + pt2) / 2.0;
                                if (s > 0 && t > 0)
                                {
                                    newPos = pt1 + s * v1 + pt2 + t * v2;
                                    newPos /= 2.0;
                                }

                                verticesAdjusted.Add(ppEdge1.StartVertex);
                                verticesAdjusted.Add(ppEdge2.EndVertex);

                                // Both vertices get the identical point, which makes them
                                // coincident so that Sew below can combine them.
                                ppEdge1.StartVertex.Point = newPos;
                                ppEdge2.EndVertex.Point = newPos;

                                // This releases the moved vertices from the reference-surface and
                                // open-edge constraints.
                                ppEdge1.StartVertex.IsConstrainedToReference = false;
                                ppEdge1.StartVertex.IsConstraintToOpenMeshEdge = false;
                                ppEdge2.EndVertex.IsConstrainedToReference = false;
                                ppEdge2.EndVertex.IsConstraintToOpenMeshEdge = false;
                            }

                            // The other end of the pair is handled the same way, with the
                            // clockwise and counter-clockwise neighbours swapped.
                            if (!verticesAdjusted.Contains(ppEdge1.EndVertex) && !verticesAdjusted.Contains(ppEdge2.StartVertex))
                            {
                                IwPolyEdge prevEdge = ppEdge1.CCWPolyEdge;
                                IwPolyEdge nextEdge = ppEdge2.CWPolyEdge;

                                IwVector3d pt1 = nextEdge.StartPoint;
                                IwVector3d v1 = nextEdge.CCWVector;
                                IwVector3d pt2 = prevEdge.EndPoint;
                                IwVector3d v2 = -prevEdge.CCWVector;

                                IwGeometryUtilities.LineLineClosestPoint(pt1, v1, pt2, v2, ref s, ref t);

                                IwVector3d newPos = (pt1 + pt2) / 2.0;
                                if (s > 0 && t > 0)
                                {
                                    newPos = pt1 + s * v1 + pt2 + t * v2;
                                    newPos /= 2.0;
                                }

                                verticesAdjusted.Add(ppEdge1.EndVertex);
                                verticesAdjusted.Add(ppEdge2.StartVertex);

                                ppEdge1.EndVertex.Point = newPos;
                                ppEdge2.StartVertex.Point = newPos;

                                ppEdge2.StartVertex.IsConstrainedToReference = false;
                                ppEdge2.StartVertex.IsConstraintToOpenMeshEdge = false;
                                ppEdge1.EndVertex.IsConstrainedToReference = false;
                                ppEdge1.EndVertex.IsConstraintToOpenMeshEdge = false;
                            }

                            // Both faces of the pair receive the new material computed above.
                            ppEdge1.PolyFace.MaterialID = extensionMaterialID;
                            ppEdge2.PolyFace.MaterialID = extensionMaterialID;

                            int verticesCombined;
                            int verticesDeleted;

                            // Sew runs after every matched pair, combining vertices that lie
                            // within the mesh tolerance.
                            SubDExec.ControlMesh.Sew(SubDExec.ControlMesh.Tolerance, true, false, false, out verticesCombined, out verticesDeleted);
                        }

                    }
                }
                else
                {
                    // The selection is re-read and regrouped here, with the same rule as the face
                    // path: one group under symmetry goes to the symmetry command, and two groups
                    // are bridged.
                    polyEdgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
                    selectedEdges = polyEdgeSelection.GetSelectedEdges(false);
                    edgeGroups = new IwTGroups<IwPolyEdge>();
                    IwPolyModelerFunctions.GroupEdgesIfConnected(selectedEdges, edgeGroups);
                    if (edgeGroups.Size == 1 && SubDExec.UsingSymmetry)
                    {
                        addToSymmetry = new OnToSymmetryPlaneCmd(SubDExec);
                        addToSymmetry.PublicExecuteInternal();
                    }
                    else if (edgeGroups.Size == 2)
                    {
                        this.ComputeFaceCentersFromEdgeGroups(edgeGroups);

                        double startW = this.StartWeight;
                        double endW = this.EndWeight;

                        // Weights of 100 are the parameter default and replace whatever the dialog
                        // holds.
                        if(linearBridge)
                        {
                            startW = 100.0;
                            endW = 100.0;
                        }

                        // Unlike the face path, no averaged normals are passed here.
                        m_bridgeEdgesCMD = new IwBridgeEdgesPMO(edgeGroups, this.Rotation1, this.Rotation2, this.NumberSegments, startW, endW);
                        m_bridgeEdgesCMD.ExecuteCommand(SubDExec.ControlMesh);
                        this.normal1 = m_bridgeEdgesCMD.Normal1;
                        this.normal2 = m_bridgeEdgesCMD.Normal2;
                    }
                }
            }

            SubDExec.Invalidate(ValidationTypes.ControlMesh);
            SubDExec.Invalidate(ValidationTypes.Tesselation);
            return result;
        }

        /// <summary>
        /// Each centre is the mean of all start and end points in the group, so a vertex shared by
        /// two edges counts twice. For example, (0,0,0)-&gt;(2,0,0) and (2,0,0)-&gt;(2,2,0) sum to
        /// (6,2,0); divided by 4 this gives (1.5,0.5,0).
        /// </summary>
        private void ComputeFaceCentersFromEdgeGroups(IwTGroups<IwPolyEdge> edgeGroups)
        {
            IwVector3d newFaceCenter1 = new IwVector3d();
            IwVector3d newFaceCenter2 = new IwVector3d();

            IwTArray<IwPolyEdge> group1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> group2 = new IwTArray<IwPolyEdge>();

            edgeGroups.GetObjectsInGroup(0, group1);
            edgeGroups.GetObjectsInGroup(1, group2);

            int cnt = 0;
            foreach (IwPolyEdge ppEdge1 in group1)
            {
                newFaceCenter1 += ppEdge1.StartPoint;
                newFaceCenter1 += ppEdge1.EndPoint;
                cnt += 2;
            }
            FaceCenter1 = newFaceCenter1 / cnt;

            cnt = 0;
            foreach (IwPolyEdge ppEdge2 in group2)
            {
                newFaceCenter2 += ppEdge2.StartPoint;
                newFaceCenter2 += ppEdge2.EndPoint;
                cnt += 2;
            }
            FaceCenter2 = newFaceCenter2 / cnt;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Undo runs the operations in reverse. The bridge is undone before the face deletion,
            // then the extends, and last the tweak table edits recorded by SetupTweakUndo.
            if (addToSymmetry != null)
                addToSymmetry.PublicUndoInternal(change);


            if (m_bridgeEdgesCMD != null)
                m_bridgeEdgesCMD.Undo(SubDExec.ControlMesh);

            if (m_deleteFacesCMD != null)
                m_deleteFacesCMD.Undo(SubDExec.ControlMesh);

            // Clearing the fields makes a repeated undo skip these operations, and keeps Dispose
            // from disposing them afterwards.
            m_bridgeEdgesCMD = null;
            m_deleteFacesCMD = null;

            if (extendCmd1 != null)
                extendCmd1.Undo();

            if (extendCmd2 != null)
                extendCmd2.Undo();

            this.UndoTweakTableEdits();
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Resources.Strings.CommandLabels.Bridge;
        }
    }
}
