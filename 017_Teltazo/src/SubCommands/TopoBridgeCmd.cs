/*
 * Builds a bridge of new faces between two parts of the SubD control mesh, as an undoable command.
 * In face mode, two edge-adjacent face groups are deleted and the edges left around them are
 * bridged by IwBridgeEdgesPMO. In edge mode, two connected edge groups are bridged directly; with
 * extendedBridge set, each group is extended instead and the extended edges are snapped pairwise
 * and sewn. A single group with symmetry on is sent to the symmetry plane instead. Each
 * sub-operation is kept in a persisted field so UndoInternal can reverse them in the opposite
 * order of execution.
 */
using System;
using System.Collections.Generic;
using static Teltazo.SubCommands.CommandStack;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Connects two faces or two groups of faces in face mode, or connects two loops of open edges.
    /// </summary>
    /// <remarks>
    /// This is a logical equivalent to clicking the Bridge button in the Patches Dock panel of the
    /// Surfacing FX tab.
    /// </remarks>
    [Serializable]
    [PersistedContract("psiw.subcommands.topobridgecmd", 1)]
    public class TopoBridgeCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Chooses the extend-snap-sew path in edge mode instead of the bridge PMO; face mode does
        /// not read it.
        /// </summary>
        [PersistedField(1)] public bool extendedBridge = false;
        [PersistedField(2)] public bool linearBridge  = false;

        /// <summary> Stores the center of the first adjacent group of polyfaces in face mode. </summary>
        [field: PersistedField(10)] public IwVector3d FaceCenter1 { get; set; }
        /// <summary> Stores the center of the second adjacent group of polyfaces in face mode. </summary>
        [field: PersistedField(11)] public IwVector3d FaceCenter2 { get; set; }

        /// <summary>
        /// Set only when exactly one group is selected while symmetry is on; UndoInternal undoes it
        /// when present.
        /// </summary>
        [PersistedField(3)] private OnToSymmetryPlaneCmd addToSymmetry = null;
        /// <summary>
        /// Created in the constructor, so UndoInternal can call Undo on both without a null check
        /// failing, even when the extended path never ran.
        /// </summary>
        [PersistedField(4)] private TopoExtendCmd extendCmd1;
        [PersistedField(5)] private TopoExtendCmd extendCmd2;
        /// <summary>
        /// Kept so undo can reverse them, and set back to null by UndoInternal afterwards.
        /// </summary>
        [PersistedField(6)] private IwBridgeEdgesPMO m_bridgeEdgesCMD = null;
        [PersistedField(7)] private IwDeleteTopologyPMO m_deleteFacesCMD = null;

        /// <summary>
        /// Copied from the bridge PMO after it runs; left unchanged when no bridge is built.
        /// </summary>
        [PersistedField(8)] private IwVector3d normal1;
        [PersistedField(9)] private IwVector3d normal2;

        /// <summary>
        /// Returns the normal vector that is perpendicular to the center of the selected faces
        /// if in face mode. If in edge mode, element is undefined.
        /// </summary>
        public IwVector3d Normal1
        {
            get { return normal1; }
        }

        public IwVector3d Normal2
        {
            get { return normal2; }
        }

        [DialogDefaultable]
        [Param(Title = "Segments", Default = 1, Inc = 1)]
        public int NumberSegments
        {
            get { return GetValue<int>("NumberSegments"); }
            set
            {
                SetValue("NumberSegments", value);
            }
        }

        /// <summary>
        /// Not used, always returns 0.
        /// </summary>
        public int Rotation1
        {
            get { return 0; }
        }
        private int Rotation2
        {
            get { return 0; }
        }

        [DialogDefaultable]
        [Param(Default = 100, Title = "StartWeight")]
        public double StartWeight
        {
            get { return GetValue<double>("StartWeight"); }
            set
            {
                SetValue("StartWeight", value);
            }
        }
        [DialogDefaultable]
        [Param(Default = 100, Title = "EndWeight")]
        public double EndWeight
        {
            get { return GetValue<double>("EndWeight"); }
            set
            {
                SetValue("EndWeight", value);
            }
        }

        /// <summary> Returns the name of the command ("Bridge"). </summary>
        public static string GetCommandName() { return "Bridge"; }
        public static string GetToolTip() { return @"Connects two faces or two groups of faces in face "+
            "mode, or connects two open edges. [SubD command: requires two groups of selected edges "+
            "or two groups of selected faces.]"; }
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Bridge_32.png");
        }
        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Bridge_32.png");
        }
        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override Uri GetURI()
        {
            return GetURI24Resource();
        }

        /// <summary>
        /// Both extend commands exist from construction; the extended edge path assigns new
        /// instances to these fields when it runs.
        /// </summary>
        public TopoBridgeCmd(AbstractExecutive executive)
            : base(executive)
        {
            extendCmd1 = new TopoExtendCmd(executive);
            extendCmd2 = new TopoExtendCmd(executive);
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (addToSymmetry != null) { addToSymmetry.Dispose(); }
                    if (extendCmd1 != null) { extendCmd1.Dispose(); }
                    if (extendCmd2 != null) { extendCmd2.Dispose(); }
                    if (m_bridgeEdgesCMD != null) m_bridgeEdgesCMD.Dispose();
                    if (m_deleteFacesCMD != null) m_deleteFacesCMD.Dispose();
                }
                base.Dispose(disposing);
            }
        }
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(
                GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology);

            // Both modes return this new face selection as the result's selection.
            result.NewSelection = new PolyFaceSelection(SubDExec);

            // Get the current tweak table selection.
            PolyFaceSelection faceSelection =
                SubDExec.CurrentSelection as PolyFaceSelection;
            if (faceSelection != null)
            {
                IwTArray<IwPolyFace> polyFaces = faceSelection.GetSelectedFaces();
                // The tweak undo is recorded before any change, so UndoTweakTableEdits in
                // UndoInternal can restore it.
                SetupTweakUndo(polyFaces);
                IwTGroups<IwPolyFace> adjacentFaceGroups = new IwTGroups<IwPolyFace>();
                // Faces are grouped by shared edges: two separate patches give two groups, and one
                // connected patch gives one.
                IwPolyModelerFunctions.GetAdjacentFaceGroups(polyFaces, IwPolyFaceGroupingType.EdgeGrouping,
                    adjacentFaceGroups);
                // Any other group count, such as three patches, builds nothing but still
                // invalidates geometry and returns the result.
                if (adjacentFaceGroups.Size == 1 && SubDExec.UsingSymmetry)
                {
                    // Add to Symmetry Plane 
                    addToSymmetry = new OnToSymmetryPlaneCmd(SubDExec);
                    addToSymmetry.PublicExecuteInternal();
                }
                else if (adjacentFaceGroups.Size == 2)
                {
                    IwTArray<IwPolyFace> faceGroup1 = new IwTArray<IwPolyFace>();
                    adjacentFaceGroups.GetObjectsInGroup(0, faceGroup1);
                    IwTArray<IwPolyFace> faceGroup2 = new IwTArray<IwPolyFace>();
                    adjacentFaceGroups.GetObjectsInGroup(1, faceGroup2);

                    IwTArray<IwPolyEdge> face1LaminaEdges = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> face2LaminaEdges = new IwTArray<IwPolyEdge>();

                    IwTArray<IwPolyEdge> adjacentEdgePair1 = new IwTArray<IwPolyEdge>();
                    IwTArray<IwPolyEdge> adjacentEdgePair2 = new IwTArray<IwPolyEdge>();

                    IwPolyModelerFunctions.GetEdgesSurroundingFaceGroup(0, adjacentFaceGroups,
                        face1LaminaEdges);
                    IwPolyModelerFunctions.GetEdgesSurroundingFaceGroup(1, adjacentFaceGroups,
                        face2LaminaEdges);

                    // Check if any edge has more than 2 faces connected to it.
                    foreach (IwPolyEdge face1LaminaEdge in face1LaminaEdges)
                    {
                        // A non-manifold boundary edge returns Error before any face is deleted,
                        // so the mesh is left unchanged.
                        if (!face1LaminaEdge.IsManifold())
                        {
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                        }
                    }
                    foreach (IwPolyEdge face2LaminaEdge in face2LaminaEdges)
                    {
                        if (!face2LaminaEdge.IsManifold())
                        {
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                        }
                    }

                    // Compute normals to return to user.
                    IwVector3d face1Center = new IwVector3d(0, 0, 0);
                    IwVector3d face2Center = new IwVector3d(0, 0, 0);
                    // face1Center and face2Center add up the normal of the face on each boundary
                    // edge, so a face touching three boundary edges adds its normal three times.
                    foreach (IwPolyEdge face1LaminaEdge in face1LaminaEdges)
                    {
                        if (face1LaminaEdge.Radial != null)
                        {
                            // The radials are collected here because this is the last point where
                            // the boundary edges are still valid.
                            adjacentEdgePair1.Add(face1LaminaEdge.Radial);
                        }
                        if (face1LaminaEdge.PolyFace != null)
                        {
                            face1Center += face1LaminaEdge.PolyFace.GetNormal(true);
                        }
                    }
                    foreach (IwPolyEdge face2LaminaEdge in face2LaminaEdges)
                    {
                        if (face2LaminaEdge.Radial != null)
                        {
                            adjacentEdgePair2.Add(face2LaminaEdge.Radial);
                        }
                        if (face2LaminaEdge.PolyFace != null)
                        {
                            face2Center += face2LaminaEdge.PolyFace.GetNormal(true);
                        }
                    }
                    // Turns each sum into a direction; for example, two normals (0,0,1) sum to
                    // (0,0,2), which becomes (0,0,1).
                    face1Center.UnitizeIfNonZero();
                    face2Center.UnitizeIfNonZero();
                    // Merges both groups into faceGroup1 so that a single delete operation removes
                    // all selected faces.
                    faceGroup1.Append(faceGroup2);
                    m_deleteFacesCMD = new IwDeleteTopologyPMO(faceGroup1);
                    m_deleteFacesCMD.ExecuteCommand(SubDExec.ControlMesh);

                    IwTGroups<IwPolyEdge> paramEdgeGroups = new IwTGroups<IwPolyEdge>();
                    // Calling NewGroup before each loop makes group 0 the first side and group 1
                    // the second, the order that both ComputeFaceCentersFromEdgeGroups and the
                    // bridge PMO read.
                    paramEdgeGroups.NewGroup();
                    foreach (IwPolyEdge edge in adjacentEdgePair1)
                    {
                        //  We needed the edgesurrounding the face group to properly compute the 
                        // normals but it turns out that after the deletetopology command these were 
                        // invalidated, so we check for that and use the radials.
                        if (!edge.IsDisposed)
                        {
                            paramEdgeGroups.AddObjectToCurrentGroup(edge);
                        }
                        
                    }
                    paramEdgeGroups.NewGroup();

                    foreach (IwPolyEdge edge in adjacentEdgePair2)
                    {
                        if (!edge.IsDisposed)
                        {
                            paramEdgeGroups.AddObjectToCurrentGroup(edge);
                        }
                    }

                    // Sets the public FaceCenter properties from edge positions; the bridge itself
                    // receives the averaged normals instead.
                    ComputeFaceCentersFromEdgeGroups(paramEdgeGroups);

                    m_bridgeEdgesCMD = new IwBridgeEdgesPMO(paramEdgeGroups, Rotation1,
                        Rotation2, NumberSegments, StartWeight, EndWeight, face1Center,
                        face2Center);
                    m_bridgeEdgesCMD.ExecuteCommand(SubDExec.ControlMesh);
                    // The PMO may build a different number of segments than requested, and that
                    // number is written back so the parameter matches what was built.
                    int resultNumberSegments = m_bridgeEdgesCMD.Segments;
                    if (resultNumberSegments != NumberSegments)
                    {
                        SetValue("NumberSegments", resultNumberSegments, false);
                    }

                    // Normal1 and Normal2 are taken from the PMO, not from face1Center and
                    // face2Center.
                    normal1 = m_bridgeEdgesCMD.Normal1; 
                    normal2 = m_bridgeEdgesCMD.Normal2;
                }
                SubDExec.Invalidate(ValidationTypes.Geometry);
                SubDExec.Invalidate(ValidationTypes.Geometry);

                return result;
            }

            // Edge selection mode.
            PolyEdgeSelection edgeSelection =
                SubDExec.CurrentSelection as PolyEdgeSelection;
            if (edgeSelection != null)
            {
                IwTArray<IwPolyEdge> selEdges = edgeSelection.GetSelectedEdges();
                // As in face mode, tweak undo is recorded on the selected edges before anything
                // changes.
                SetupTweakUndo(selEdges);

                IwTGroups<IwPolyEdge> tweakGroups = new IwTGroups<IwPolyEdge>();
                // Each connected run of edges forms one group; only groups 0 and 1 are used below.
                IwPolyModelerFunctions.GroupEdgesIfConnected(selEdges, tweakGroups);
                if (extendedBridge)
                {
                    // If extended, see if the edges in the selected groups are member of laminaedges. 
                    // if we have a lamina edge, then extend once the edge until the other side.
                    IwTArray<IwPolyEdge> selectedG1 = new IwTArray<IwPolyEdge>();
                    // Group 0 is extended even when it is the only group, but the matching and
                    // sewing below need a second group.
                    tweakGroups.GetObjectsInGroup(0, selectedG1);

                    extendCmd1 = new TopoExtendCmd(SubDExec);
                    // Each side is extended by a distance of 1, and the edges it produces,
                    // newEdgeSelection, are what get paired and snapped.
                    extendCmd1.ExtensionDistance = new Distance(1);
                    extendCmd1.edgesToExtend = selectedG1;
                    extendCmd1.Execute();

                    IwTArray<IwPolyEdge> extendedGroup1 = extendCmd1.newEdgeSelection;

                    IwTArray<IwPolyEdge> selectedG2 = new IwTArray<IwPolyEdge>();
                    if (tweakGroups.Size >= 2)
                    {
                        extendCmd2 = new TopoExtendCmd(SubDExec);
                        extendCmd2.ExtensionDistance = new Distance(1);
                        tweakGroups.GetObjectsInGroup(1, selectedG2);
                        extendCmd2.edgesToExtend = selectedG2;
                        extendCmd2.Execute();

                        IwTArray<IwPolyEdge> extendedGroup2 = extendCmd2.newEdgeSelection;
                        // Use the shortest distance to connect the pair edges
                        HashSet<IwPolyVertex> usedCurves = new HashSet<IwPolyVertex>();

                        int maxMaterial =0;
                        foreach (IwPolyEdge ex1 in extendedGroup1)
                            if (ex1.PolyFace!=null) 
                                maxMaterial = Math.Max(maxMaterial,ex1.PolyFace.MaterialID);

                        foreach (IwPolyEdge ex2 in extendedGroup2)
                            if (ex2.PolyFace!=null) 
                                maxMaterial = Math.Max(maxMaterial,ex2.PolyFace.MaterialID);           

                        // The sewn strip gets one material ID above the highest on faces along
                        // both extended groups; for example, IDs 0 and 3 give 4.
                        int patchMaterial = maxMaterial+1;

                        // This works for closed loops too !!!.
                        foreach (IwPolyEdge e1 in extendedGroup1)
                        {
                            // A very large start value, so the first non-null candidate replaces
                            // it; imin stays -1 only when every group 2 edge is already taken.
                            double mind = 1.7976931348623158e+307;
                            int imin = -1;
                            for (int j = 0; j < extendedGroup2.Size; j++)
                            {
                                IwPolyEdge e2 = extendedGroup2[j];
                                if (e2 != null)
                                {
                                    double dist = e1.StartPoint.DistanceBetween(e2.EndPoint) +
                                                  e1.EndPoint.DistanceBetween(e2.StartPoint);
                                    if (dist < mind)
                                    {
                                        mind = dist;
                                        imin = j;
                                    }
                                }                               
                            }
            
                            if (imin >= 0)
                            {
                                IwPolyEdge e2= extendedGroup2[imin];
                                // Clearing the slot removes e2 from later searches, so each group
                                // 2 edge is matched at most once, and extra group 1 edges stay
                                // unmatched.
                                extendedGroup2[imin] = null;
                                // Take the closest Edge1cw and Edge2ccw.
                                if (!usedCurves.Contains(e1.StartVertex) && 
                                    !usedCurves.Contains(e2.EndVertex))
                                {
                                    // Sew the vertices 
                                    IwPolyEdge edge1cw = e1.CWPolyEdge;
                                    IwPolyEdge edge2ccw = e2.CCWPolyEdge;
                                    IwVector3d p1 = edge1cw.StartPoint;
                                    IwVector3d v1 = edge1cw.CCWVector;
                                    IwVector3d p2 = edge2ccw.EndPoint;
                                    IwVector3d v2 = -edge2ccw.CCWVector;
                               
                                    double t1 = 0;
                                    double t2 = 0;
                                    // The neighbouring edge on each side is treated as a ray from
                                    // p along v. If both closest-point parameters are positive,
                                    // the vertex goes to the midpoint of the two closest points;
                                    // otherwise it goes to the midpoint of p1 and p2. For example,
                                    // p1 (0,0,0), v1 (1,0,0), p2 (2,2,0), v2 (0,-1,0) give t1=t2=2
                                    // and inter (2,0,0).
                                    IwGeometryUtilities.LineLineClosestPoint(p1, v1, p2, v2, out t1, out t2);
                                    IwVector3d inter = (p1 + p2) / 2;
                                    if ((t1 > 0) && (t2 > 0))
                                    {
                                        inter = (p1 + t1 * v1 + p2 + t2 * v2) / 2;
                                    }
                                    // Snap points
                                    usedCurves.Add(e1.StartVertex);
                                    usedCurves.Add(e2.EndVertex);

                                    // Both vertices are moved to the same point, and their
                                    // reference and open-edge constraint flags are cleared.
                                    e1.StartVertex.Point = inter;
                                    e2.EndVertex.Point = inter;
                                    e1.StartVertex.IsConstrainedToReference = false;
                                    e1.StartVertex.IsConstraintToOpenMeshEdge = false;
                                    e2.EndVertex.IsConstrainedToReference = false;
                                    e2.EndVertex.IsConstraintToOpenMeshEdge = false;
                                }

                                // The other end of the pair works the same way with the roles
                                // mirrored: group 2's clockwise neighbour gives the first ray, and
                                // group 1's counter-clockwise neighbour gives the second.
                                if (!usedCurves.Contains(e1.EndVertex) && 
                                    !usedCurves.Contains(e2.StartVertex))
                                {
                                    // Sew the vertices 
                                    IwPolyEdge edge1ccw = e1.CCWPolyEdge;
                                    IwPolyEdge edge2cw = e2.CWPolyEdge;
                                    IwVector3d p1 = edge2cw.StartPoint;
                                    IwVector3d v1 = edge2cw.CCWVector;
                                    IwVector3d p2 = edge1ccw.EndPoint;
                                    IwVector3d v2 = -edge1ccw.CCWVector;

                                    double t1 = 0;
                                    double t2 = 0;
                                    IwGeometryUtilities.LineLineClosestPoint(p1, v1, p2, v2, out t1, out t2);
                                    IwVector3d inter = (p1 + p2) / 2;
                                    if ((t1 > 0) && (t2 > 0))
                                    {
                                        inter = (p1 + t1 * v1 + p2 + t2 * v2) / 2 ;
                                    }
                                    // Snap points
                                    usedCurves.Add(e1.EndVertex);
                                    usedCurves.Add(e2.StartVertex);
                                    // Snap to the average of distance.
                                    e1.EndVertex.Point = inter;
                                    e2.StartVertex.Point = inter;
                                    e2.StartVertex.IsConstrainedToReference = false;
                                    e2.StartVertex.IsConstraintToOpenMeshEdge = false;
                                    e1.EndVertex.IsConstrainedToReference = false;
                                    e1.EndVertex.IsConstraintToOpenMeshEdge = false;
                                }     
                                
                                // Both faces get patchMaterial even when neither end was snapped
                                // in this pass.
                                e1.PolyFace.MaterialID = patchMaterial;
                                e2.PolyFace.MaterialID = patchMaterial;

                                // Sew
                                SubDExec.ControlMesh.Sew(SubDExec.ControlMesh.Tolerance, true, false, false, out int sewingMatches, out int sewingTested, true, false, null, true);
                            }
                        }
                    }
                }
                else
                {
                    // The selection and groups are read again here; for an unchanged selection,
                    // this gives the same groups as above.
                    edgeSelection = SubDExec.CurrentSelection as PolyEdgeSelection;
                    selEdges = edgeSelection.GetSelectedEdges();
                    tweakGroups = new IwTGroups<IwPolyEdge>();
                    IwPolyModelerFunctions.GroupEdgesIfConnected(selEdges, tweakGroups);
                    // With one group and symmetry on, the edges go to the symmetry plane instead
                    // of being bridged.
                    if (tweakGroups.Size == 1 && SubDExec.UsingSymmetry)
                    {
                        // Add to Symmetry Plane 
                        addToSymmetry = new OnToSymmetryPlaneCmd(SubDExec);
                        addToSymmetry.PublicExecuteInternal();
                    }
                    else if (tweakGroups.Size == 2)
                    {
                        // FaceCenter1 and FaceCenter2 are still set for callers, but in this mode
                        // the bridge PMO receives null centers.
                        ComputeFaceCentersFromEdgeGroups(tweakGroups);

                        m_bridgeEdgesCMD = new IwBridgeEdgesPMO(tweakGroups, Rotation1,
                            Rotation2, NumberSegments, StartWeight, EndWeight, null, null);
                        m_bridgeEdgesCMD.ExecuteCommand(SubDExec.ControlMesh);

                        normal1 = m_bridgeEdgesCMD.Normal1;
                        normal2 = m_bridgeEdgesCMD.Normal2;
                    }
                }
            }                          
            SubDExec.Invalidate(ValidationTypes.Geometry);
            SubDExec.Invalidate(ValidationTypes.Geometry);
            return result;
        }
        /// <summary>
        /// Sets FaceCenter1 and FaceCenter2 to the mean of the endpoints of the edges in groups 0
        /// and 1, where a point shared by two edges counts twice. For example, edges
        /// (0,0,0)-(2,0,0) and (2,0,0)-(2,2,0) sum to (6,2,0) over 4 points, giving (1.5,0.5,0).
        /// Each group needs at least one edge for the division to mean anything.
        /// </summary>
        private void ComputeFaceCentersFromEdgeGroups(IwTGroups<IwPolyEdge> edgeGroups)
        {
            IwVector3d sumPoints1 = new IwVector3d();
            IwVector3d sumPoints2 = new IwVector3d();

            IwTArray<IwPolyEdge> edgeGroup1 = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edgeGroup2 = new IwTArray<IwPolyEdge>();

            edgeGroups.GetObjectsInGroup(0, edgeGroup1);
            edgeGroups.GetObjectsInGroup(1, edgeGroup2);

            int pointCount = 0;
            foreach (IwPolyEdge pe in edgeGroup1)
            {
                sumPoints1 += pe.StartPoint;
                sumPoints1 += pe.EndPoint;
                pointCount += 2;
            }
            FaceCenter1 = sumPoints1 / pointCount;

            pointCount = 0;
            foreach (IwPolyEdge pe in edgeGroup2)
            {
                sumPoints2 += pe.StartPoint;
                sumPoints2 += pe.EndPoint;
                pointCount += 2;
            }
            FaceCenter2 = sumPoints2 / pointCount;
        }
        /// <summary>
        /// Undoes in the opposite order of execution: the symmetry step, then the bridge, then the
        /// face deletion that ran before it, then both extends, and last the tweak table edits
        /// recorded by SetupTweakUndo.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            // Undo the AddToSymmetryPlane command.
            if (addToSymmetry != null)
            {
                addToSymmetry.PublicUndoInternal(change);
            }
            
            // Manually undo the bridge command if necessary.
            
            if (m_bridgeEdgesCMD != null)
               m_bridgeEdgesCMD.Undo(SubDExec.ControlMesh);

            // The deletion is undone after the bridge, because the bridge was built on the mesh
            // left by the deletion.
            if(m_deleteFacesCMD !=null)
                m_deleteFacesCMD.Undo(SubDExec.ControlMesh);

            // Clearing these references makes a later undo skip the mesh operations already
            // reversed.
            m_bridgeEdgesCMD = null;
            m_deleteFacesCMD = null;


            // The extends ran before any snapping or sewing, so they are reversed after the mesh
            // operations.
            if (extendCmd1 != null) extendCmd1.Undo(StackChangeType.MoveBack);
            if (extendCmd2 != null) extendCmd2.Undo(StackChangeType.MoveBack);

            // Undone last, because the tweak undo was recorded before any other step of
            // ExecuteInternal.
            UndoTweakTableEdits();
            return GeomOperationTypes.Topology | GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology;
        }


        public override string GetName()
        {
            return "Bridge";
        }
    }
}
