/*
 * Mirrors a subdivision control mesh across a plane taken from the selected edges, the selected
 * faces, or a preset placement, and adds one more plane to the executive's symmetry each run
 * (none, then Z, then ZX, then ZXY). ExecuteInternal first runs an add-symmetry operation, then
 * works out the plane and a distance tolerance from the mesh's bounding box. It deletes the faces
 * on one side, snaps vertices on or near the plane onto it and flags them for that plane. Crease
 * attributes on edges lying in the plane are then removed and the collected vertex offsets
 * applied, each as a mesh operation with undo disabled. UndoInternal reverses the add-symmetry
 * operation and steps the symmetry type back one level; both methods work on the symmetry state
 * held on SubDExec.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    /// <summary>
    /// Persisted state is keyed by the numbers in PersistedField, so a field's number identifies it
    /// in stored data independently of its name or position.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.toposymmetrycmd", 1)]
    public class TopoSymmetryCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Holds the face-deletion operation only while ExecuteInternal runs; it is set back to
        /// null at the end, so Dispose finds it non-null only when execution did not reach that
        /// point.
        /// </summary>
        [PersistedField(1)] private IwDeleteTopologyPMO m_deleteModCmd;
        [PersistedField(2)] private IwMoveVerticesPMO m_moveVerticesPMO;
        [PersistedField(3)] private IwRemoveEdgesAttributePMO m_removeAttributes;
        /// <summary>
        /// When true and the selection supplies no usable edges or faces, the plane comes from
        /// m_predefinedSymmetryPlane and the plane computation from the selection is skipped.
        /// Nothing in this class assigns it.
        /// </summary>
        [PersistedField(4)] public bool m_predefinedPlane;
        [PersistedField(5)] public IwAxis2Placement m_predefinedSymmetryPlane;
        /// <summary>
        /// Created fresh on every execution and kept after it, because UndoInternal calls Undo on
        /// it.
        /// </summary>
        [PersistedField(6)] private IwAddSymmetryPMO m_addSymmetry;

        /// <summary>
        /// Each option is read and written through the base class's named value store, keyed by the
        /// property name.
        /// </summary>
        [Param(Title = "Force Axis Alignment", Default = true)]
        [DialogDefaultable]
        public bool ForceAxisAlignment
        {
            get { return GetValue<bool>(nameof(ForceAxisAlignment)); }
            set { SetValue(nameof(ForceAxisAlignment), value, updateCommand: false); }
        }

        [Param(Title = "Keep Larger  Portion", Default = true)]
        [DialogDefaultable]
        public bool KeepLargerPortion
        {
            get { return GetValue<bool>(nameof(KeepLargerPortion)); }
            set { SetValue(nameof(KeepLargerPortion), value, updateCommand: false); }
        }

        [Param(Title = "Constrain Vertices", Default = true)]
        [DialogDefaultable]
        public bool ConstrainVertices
        {
            get { return GetValue<bool>(nameof(ConstrainVertices)); }
            set { SetValue(nameof(ConstrainVertices), value, updateCommand: false); }
        }

        [Param(Title = "Mirror All Bodies", Default = true)]
        [DialogDefaultable]
        public bool MirrorAllBodies
        {
            get { return GetValue<bool>(nameof(MirrorAllBodies)); }
            set { SetValue(nameof(MirrorAllBodies), value, updateCommand: false); }
        }

        public override string GetTypeName()
        {
            return "Mirror Sub-D";
        }
        public override System.Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_Mirror_32.png");
        }

        /// <summary>
        /// Only three of the four options are assigned here; MirrorAllBodies is left to its value
        /// in the named store.
        /// </summary>
        public TopoSymmetryCmd(SubDExecutive executive) : base(executive)
        {
            ConstrainVertices = true;
            KeepLargerPortion = true;
            ForceAxisAlignment = true;
        }
        /// <summary>
        /// Releases the mesh operations still held in the fields, then lets the base class finish;
        /// the IsDisposed check skips all of it once the object is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_deleteModCmd != null)
                    {
                        m_deleteModCmd.Dispose();
                    }
                    if (m_moveVerticesPMO != null)
                    {
                        m_moveVerticesPMO.Dispose();
                    }
                    if (m_removeAttributes != null)
                    {
                        m_removeAttributes.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// Returns GeomOperationTypes.None or NoChange when no plane can be formed, a selected edge
        /// or face is null, or the new plane lies too close to the existing one; otherwise it edits
        /// the mesh and returns Topology and Geometry.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Runs before any early return, so the add-symmetry step has always been applied when
            // UndoInternal later reverses it.
            m_addSymmetry = new IwAddSymmetryPMO();
            m_addSymmetry.ExecuteCommand(SubDExec.ControlMesh);
            // Starts at zero and is accumulated from edge, face or vertex data below; a squared
            // length under 1e-24 is treated as no normal found.
            IwVector3d normalOfVerticesToBeMirrored = new IwVector3d(0.0, 0.0, 0.0);

            IwTArray<IwPolyVertex> verticesToBeMirrored = new IwTArray<IwPolyVertex>();

            SubDExec.Invalidate(ValidationTypes.MeshGraphics);
            SubDExec.Invalidate(ValidationTypes.MeshGraphics);

            // Either cast yields null when the current selection is of the other kind, so at most
            // one of the two branches below uses it.
            PolyFaceSelection selectedFaces = SubDExec.CurrentSelection as PolyFaceSelection;
            PolyEdgeSelection selectedEdges = SubDExec.CurrentSelection as PolyEdgeSelection;

            IwTArray<IwPolyFace> ? polyFaces = null;
            IwTArray<IwPolyEdge> ? polyEdges = null;

            HashSet<IwPolyFace> ? connectedFaces = null;
            HashSet<IwPolyVertex> ? connectedVertices = null;

            // Set before any early return, so the executive's setting changes even when the
            // command ends with no operation.
            SubDExec.SymmetryForAllBodies = MirrorAllBodies;

            if (selectedEdges != null && selectedEdges.GetNumberOfVertices() > 0)
            {
                // The set keeps each vertex once while the array keeps the order of first
                // appearance: edges A-B and B-C give A, B, C.
                HashSet<IwPolyVertex> addedVertices = new HashSet<IwPolyVertex>();
                polyEdges = selectedEdges.GetSelectedEdges(true);
                foreach (IwPolyEdge polyEdge in polyEdges)
                {
                    // A null edge ends the command with no operation, though the add-symmetry step
                    // above has already run.
                    if (polyEdge == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None);
                    }
                    if (!addedVertices.Contains(polyEdge.StartVertex))
                    {
                        verticesToBeMirrored.Add(polyEdge.StartVertex);
                        addedVertices.Add(polyEdge.StartVertex);
                    }
                    if (!addedVertices.Contains(polyEdge.EndVertex))
                    {
                        verticesToBeMirrored.Add(polyEdge.EndVertex);
                        addedVertices.Add(polyEdge.EndVertex);
                    }
                }
                // Faces touching the selected vertices and all of their vertices; later they limit
                // the side count and the face deletion to this region unless MirrorAllBodies
                // clears them.
                connectedFaces = IwPolyBrep.GetConnectedFacesOfVertices(verticesToBeMirrored);
                connectedVertices = IwPolyBrep.GetVerticesOfFaces(connectedFaces);
            }
            else if (selectedFaces != null && selectedFaces.GetNumberOfVertices() > 0)
            {
                // Gathers each selected face's vertices once each, in order of first appearance,
                // the same way as the edge branch.
                polyFaces = selectedFaces.GetSelectedFaces();
                IwTArray<IwPolyVertex> tempVertices = new IwTArray<IwPolyVertex>();
                HashSet<IwPolyVertex> verticesToBeMirroredDic = new HashSet<IwPolyVertex>();
                foreach (IwPolyFace polyFace in polyFaces)
                {
                    if (polyFace == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None);
                    }
                    polyFace.GetPolyVertices(tempVertices);
                    foreach (IwPolyVertex vertex in tempVertices)
                    {
                        if (!verticesToBeMirroredDic.Contains(vertex))
                        {
                            verticesToBeMirrored.Add(vertex);
                            verticesToBeMirroredDic.Add(vertex);
                        }
                    }
                }
                // Gives the same regional limits as in the edge branch.
                connectedFaces = IwPolyBrep.GetConnectedFacesOfVertices(verticesToBeMirrored);
                connectedVertices = IwPolyBrep.GetVerticesOfFaces(connectedFaces);
            }
            else if (m_predefinedPlane)
            {
                // First plane: the preset placement is used as it stands and both sides are shown.
                if (SubDExec.SymmetryType == IwSymmetryType.NoSymmetry)
                {
                    SubDExec.SymmetryType = IwSymmetryType.ZSymmetry;
                    SubDExec.SymmetryPlane = m_predefinedSymmetryPlane;
                    SubDExec.BothSidesOfSymmetryAreVisible = true;
                }
                else if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                {
                    // Second plane: the type is set to ZX before the angle test below, which can
                    // still return.
                    SubDExec.SymmetryType = IwSymmetryType.ZXSymmetry;
                    IwAxis2Placement oldPlane = SubDExec.SymmetryPlane;
                    IwVector3d z1 = oldPlane.ZAxis;
                    IwVector3d z2 = m_predefinedSymmetryPlane.ZAxis;
                    // For unit axes a dot product above 0.5 means the two normals are less than 60
                    // degrees apart, and no second plane is made.
                    if (z1.Dot(z2) > 0.5)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None);
                    }
                    // Read as vector cross products, x lies along the line where the planes meet
                    // and y equals z2 minus its part along z1, so the new plane's normal is made
                    // perpendicular to the first plane; z1 = (0,0,1), z2 = (1,0,0) gives x =
                    // (0,1,0), y = (1,0,0).
                    IwVector3d x = z1 * z2;
                    IwVector3d y = x * z1;
                    y.Unitize();
                    x.Unitize();
                    IwVector3d p1f, p1l;
                    // The two planes meet in a line given by two points; the point on it nearest
                    // the old origin becomes the new placement's origin.
                    IwGeometryUtilities.IntersectTwoPlanes(oldPlane.Origin, oldPlane.ZAxis, m_predefinedSymmetryPlane.Origin, m_predefinedSymmetryPlane.ZAxis, out p1f, out p1l);

                    IwVector3d intersectionPoint = IwGeometryUtilities.LineClosestPoint(p1f, p1l, oldPlane.Origin);
                    SubDExec.SymmetryPlane = new IwAxis2Placement(intersectionPoint, y, x);

                }
                else if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                {
                    // Third plane: only the type changes; the placement is kept and its Y axis
                    // serves as the third plane's normal below.
                    SubDExec.SymmetryType = IwSymmetryType.ZXYSymmetry;
                }
            }

            // Without a preset plane at least two distinct vertices are needed; with no usable
            // selection the list is empty and the command ends here.
            if (verticesToBeMirrored.Size < 2 && !m_predefinedPlane)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }

            IwPolyBrep controlMesh = SubDExec.ControlMesh;

            IwExtent3d boundingBox = new IwExtent3d();
            // The snapping tolerance scales with the mesh size: a bounding-box diagonal of 100
            // gives 0.5, or 0.01 when more than four vertices are selected.
            SubDExec.ControlMesh.CalculateBoundingBox(ref boundingBox);
            IwVector3d diag = boundingBox.DiagonalVector;
            double diagonal = diag.Length();
            double distCriterion = diagonal / 200.0;
            if (verticesToBeMirrored.Size > 4)
            {
                distCriterion = diagonal / 10000.0;
            }

            // Builds the plane from the selection: an origin, a normal, its orientation, and then
            // the new symmetry placement.
            if (!m_predefinedPlane)
            {
                IwVector3d centerOfControMesh = new IwVector3d(0.0, 0.0, 0.0);

                foreach (IwPolyVertex vertex in verticesToBeMirrored)
                {
                    centerOfControMesh += vertex.Point;
                }

                // Centroid of the selected vertices; (0,0,0), (2,0,0) and (2,2,0) give (4/3, 2/3,
                // 0). The size is at least two here, so the division is safe.
                IwVector3d origin = centerOfControMesh / verticesToBeMirrored.Size;

                //Normal vector to our plane
                if (polyEdges != null && polyEdges.Size > 0)
                {
                    // Crosses the first edge's direction with each later edge until the result is
                    // non-zero, so the plane contains both edges; the origin then moves to the
                    // first edge's start point.
                    IwPolyEdge firstEdge = polyEdges[0];
                    for (int i = 1; i < polyEdges.Size; i++)
                    {
                        IwPolyEdge secondEdge = polyEdges[i];
                        if (firstEdge == null || secondEdge == null)
                        {
                            return new GeomCommandExecutionResult(GeomOperationTypes.None);
                        }
                        normalOfVerticesToBeMirrored += firstEdge.CCWVector * secondEdge.CCWVector;
                        if (normalOfVerticesToBeMirrored.LengthSquared() > 1e-24)
                        {
                            origin = firstEdge.StartPoint;
                            break;
                        }
                    }

                    // When the selected edges are all parallel, or only one edge is selected, the
                    // normal is the edge direction crossed with its face's normal, giving a plane
                    // that contains the edge and stands perpendicular to that face.
                    if (normalOfVerticesToBeMirrored.LengthSquared() < 1e-12)
                    {
                        // An edge with no face but a Radial is swapped for the Radial, so a face
                        // normal can be read from it.
                        if (firstEdge.PolyFace == null && firstEdge.Radial != null)
                        {
                            firstEdge = firstEdge.Radial;
                        }

                        if (firstEdge.PolyFace != null)
                        {
                            normalOfVerticesToBeMirrored = firstEdge.CCWVector * firstEdge.PolyFace.GetNormal();
                        }
                    }
                }

                // Summed face normals give a plane parallel to the selected faces through the
                // centroid of their vertices; those faces are always deleted further down.
                if (polyFaces != null && polyFaces.Size > 0)
                {
                    foreach (IwPolyFace face in polyFaces)
                    {
                        normalOfVerticesToBeMirrored += face.GetNormal();
                    }
                }

                // Last fallback: sums the cross products of the fan of triangles from vertex 0
                // over the others. With only two vertices the loop does not run and the normal
                // stays zero.
                if (normalOfVerticesToBeMirrored.LengthSquared() < 1e-24)
                {
                    for (int i = 2; i < verticesToBeMirrored.Size; i++)
                    {

                        IwPolyVertex vertex0 = verticesToBeMirrored[0];
                        IwPolyVertex vertex1 = verticesToBeMirrored[i - 1];
                        IwPolyVertex vertex2 = verticesToBeMirrored[i];
                        normalOfVerticesToBeMirrored += (vertex0.Point.CrossProductFromCCWPoints(vertex1.Point, vertex2.Point));
                    }
                }


                if (normalOfVerticesToBeMirrored.LengthSquared() > 1e-24)
                {
                    normalOfVerticesToBeMirrored.Unitize();
                    // Snaps the normal to its largest axis when that component's magnitude exceeds
                    // 0.9, keeping its sign: (0.95, 0.2, 0.24) becomes (1,0,0), while (0.8, 0.6,
                    // 0) is left unchanged.
                    if (ForceAxisAlignment)
                    {
                        if (Math.Abs(normalOfVerticesToBeMirrored.x) >= Math.Abs(normalOfVerticesToBeMirrored.y) && Math.Abs(normalOfVerticesToBeMirrored.x) >= Math.Abs(normalOfVerticesToBeMirrored.z))
                        {
                            if (Math.Abs(normalOfVerticesToBeMirrored.x) > 0.9)
                            {
                                normalOfVerticesToBeMirrored.y = 0.0;
                                normalOfVerticesToBeMirrored.z = 0.0;
                            }
                        }
                        else if (Math.Abs(normalOfVerticesToBeMirrored.y) >= Math.Abs(normalOfVerticesToBeMirrored.z))
                        {
                            if (Math.Abs(normalOfVerticesToBeMirrored.y) > 0.9)
                            {
                                normalOfVerticesToBeMirrored.x = 0.0;
                                normalOfVerticesToBeMirrored.z = 0.0;
                            }
                        }
                        else
                        {
                            if (Math.Abs(normalOfVerticesToBeMirrored.z) > 0.9)
                            {
                                normalOfVerticesToBeMirrored.x = 0.0;
                                normalOfVerticesToBeMirrored.y = 0.0;
                            }
                        }

                        normalOfVerticesToBeMirrored.Unitize();
                    }
                }
                else
                {
                    // No normal could be formed, so the mesh is left unchanged.
                    IwAssert.Fails();
                    return GeomCommandExecutionResult.NoChange;
                }

                // Clearing the regional sets makes the side count and the face deletion cover the
                // whole control mesh.
                if (MirrorAllBodies)
                {
                    connectedFaces = null;
                    connectedVertices = null;
                }

                IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();
                SubDExec.ControlMesh.GetPolyVertices(allVertices);

                // Counts the vertices outside the tolerance on each side of the plane; vertices
                // within distCriterion of the plane fall in neither count.
                int sum1 = 0;
                int sum2 = 0;
                foreach (IwPolyVertex vertex in allVertices)
                {
                    if (connectedVertices != null && !connectedVertices.Contains(vertex))
                    {
                        continue;
                    }
                    IwPointClassification classification = IwGeometryUtilities.PlaneClassifyPoint(origin, normalOfVerticesToBeMirrored, vertex.Point, distCriterion);
                    if (classification == IwPointClassification.Inside)
                    {
                        sum1++;
                    }
                    if (classification == IwPointClassification.Outside)
                    {
                        sum2++;
                    }
                }
                // Faces entirely on the Outside side are deleted later, so this orients the normal
                // to choose which side survives. With 10 Inside and 30 Outside, the flip makes the
                // 30 Inside and keeps them; without KeepLargerPortion a tie is also flipped.
                if (KeepLargerPortion)
                {
                    if (sum2 > sum1)
                    {
                        normalOfVerticesToBeMirrored = -normalOfVerticesToBeMirrored;
                    }
                }
                else
                {
                    if (sum2 <= sum1)
                    {
                        normalOfVerticesToBeMirrored = -normalOfVerticesToBeMirrored;
                    }
                }
                // First plane: a placement at the origin built from two unit vectors perpendicular
                // to the normal, so its Z axis lies along the normal line.
                if (SubDExec.SymmetryType == IwSymmetryType.NoSymmetry)
                {
                    SubDExec.SymmetryType = IwSymmetryType.ZSymmetry;
                    SubDExec.BothSidesOfSymmetryAreVisible = true;
                    normalOfVerticesToBeMirrored.MakeUnitOrthoVectors(null, out _, out IwVector3d uVec, out IwVector3d vVec);
                    IwAxis2Placement newPlane = new IwAxis2Placement(true);
                    newPlane.SetCanonical(origin, uVec, vVec);
                    SubDExec.SymmetryPlane = newPlane;
                }
                else if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                {
                    // Second plane: same construction as for a preset plane, but the computed
                    // normal is replaced by y, making the planes perpendicular before their
                    // intersection is found.
                    SubDExec.SymmetryType = IwSymmetryType.ZXSymmetry;
                    IwAxis2Placement oldPlane = SubDExec.SymmetryPlane;
                    IwVector3d z1 = oldPlane.ZAxis;
                    IwVector3d z2 = normalOfVerticesToBeMirrored;
                    if (z1.Dot(z2) > 0.5)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.None);
                    }
                    IwVector3d x = z1 * z2;
                    IwVector3d y = x * z1;
                    y.Unitize();
                    normalOfVerticesToBeMirrored = y;
                    x.Unitize();
                    IwVector3d p1f, p1l;
                    IwGeometryUtilities.IntersectTwoPlanes(oldPlane.Origin, oldPlane.ZAxis, origin, normalOfVerticesToBeMirrored, out p1f, out p1l);

                    IwVector3d intersectionPoint = IwGeometryUtilities.LineClosestPoint(p1f, p1l, oldPlane.Origin);
                    SubDExec.SymmetryPlane = new IwAxis2Placement(intersectionPoint, y, x);
                }
                else if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                {
                    // Third plane: the computed plane only fixes where it meets the two existing
                    // planes; the placement keeps the old X and Y axes, and Y becomes the third
                    // normal.
                    SubDExec.SymmetryType = IwSymmetryType.ZXYSymmetry;
                    IwAxis2Placement oldPlane = SubDExec.SymmetryPlane;
                    IwVector3d faceCenterPoint;
                    IwGeometryUtilities.IntersectThreePlanes(origin, normalOfVerticesToBeMirrored, oldPlane.Origin, oldPlane.ZAxis, oldPlane.Origin, oldPlane.XAxis, out faceCenterPoint);
                    SubDExec.SymmetryPlane = new IwAxis2Placement(faceCenterPoint, oldPlane.XAxis, oldPlane.YAxis);
                    // The variable diag is reused to hold the new Z axis, and an assertion fails
                    // when it points against the computed normal.
                    diag = SubDExec.SymmetryPlane.ZAxis;
                    if (diag.Dot(normalOfVerticesToBeMirrored) < 0.0)
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // The newest plane's normal depends on how many planes exist: Z axis for one, X axis
            // for two, Y axis for three.
            IwVector3d normalVectorOfSymmetryPlane = SubDExec.SymmetryPlane.ZAxis;

            if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                normalVectorOfSymmetryPlane = SubDExec.SymmetryPlane.XAxis;
            }
            else if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
                normalVectorOfSymmetryPlane = SubDExec.SymmetryPlane.YAxis;
            }

            // Maps each vertex to the offset that moves it onto the plane; every later Add is
            // guarded by the flags or ContainsKey, so no key is added twice.
            Dictionary<IwPolyVertex, IwVector3d> finalVertices = new Dictionary<IwPolyVertex, IwVector3d>();
            foreach (IwPolyVertex vertex in verticesToBeMirrored)
            {
                // Selected vertices that still have edges are flagged for the current plane
                // whenever ConstrainVertices is on, even when no offset is stored for them.
                if (!vertex.IsDisposed && vertex.FirstPolyEdge != null && ConstrainVertices)
                {
                    if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                    {
                        vertex.IsOnSymmetryZPlane = true;
                    }
                    else if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                    {
                        vertex.IsOnSymmetryXPlane = true;
                    }
                    else if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                    {
                        vertex.IsOnSymmetryYPlane = true;
                    }

                    IwVector3d projectedPoint = vertex.Point;
                    IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, out projectedPoint);
                    // The offset is stored when the vertex is within tolerance, is a lamina
                    // vertex, or faces were selected; under a face selection every selected vertex
                    // is snapped.
                    if ((projectedPoint - vertex.Point).Length() < distCriterion || vertex.IsLaminaVertex() || selectedFaces != null)
                    {
                        finalVertices.Add(vertex, projectedPoint - vertex.Point);
                    }
                }
            }

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();

            // Only the regional faces are examined when connectedFaces survived; a preset plane or
            // MirrorAllBodies leaves it null, so every face is examined.
            IwTArray<IwPolyFace> faces = SubDExec.ControlMesh.GetPolyFaces();
            if (connectedFaces != null)
            {
                faces = new IwTArray<IwPolyFace>(connectedFaces);
            }
            IwTArray<IwPolyFace> facesToBeDeleted = new IwTArray<IwPolyFace>();
            // Classifies each face's vertices against the plane: onPlane stays true only when none
            // is outside the tolerance, and face0 and face1 record any Inside or Outside vertex
            // with their counts and summed distances.
            foreach (IwPolyFace face in faces)
            {
                bool onPlane = true;
                face.GetPolyVertices(vertices);
                bool face0 = false;
                bool face1 = false;

                int vSum0 = 0;
                int vSum1 = 0;

                double distFaceToBeDeleted = 0.0;
                double distFaceToBeKept = 0.0;

                foreach (IwPolyVertex vertex in vertices)
                {
                    IwPointClassification classification = IwGeometryUtilities.PlaneClassifyPoint(SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, vertex.Point, distCriterion);
                    if (classification == IwPointClassification.Inside)
                    {
                        onPlane = false;
                        face0 = true;
                        vSum0++;
                        distFaceToBeDeleted += IwGeometryUtilities.PlanePointDistance(SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, vertex.Point);
                    }
                    if (classification == IwPointClassification.Outside)
                    {
                        onPlane = false;
                        face1 = true;
                        vSum1++;
                        distFaceToBeKept += IwGeometryUtilities.PlanePointDistance(SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, vertex.Point);
                    }
                }

                

                // Selected faces, faces lying in the plane, and faces with Outside vertices but no
                // Inside ones are deleted outright.
                if (polyFaces != null && polyFaces.DoesContainElement(face))
                {
                    facesToBeDeleted.Add(face);
                }
                else if (onPlane)
                {
                    facesToBeDeleted.Add(face);
                }
                else if (face1 && !face0)
                {
                    facesToBeDeleted.Add(face);
                }
                else if (face1)
                {
                    // A face straddling the plane is deleted when most of its vertices are
                    // Outside; a tie is decided by the summed distances. Otherwise it is kept, and
                    // switchSigns marks its Outside vertices for snapping; a quad with three
                    // Inside and one Outside is kept.
                    bool switchSigns = false;
                    bool deleted = false;
                    if (vSum1 > vSum0)
                    {
                        facesToBeDeleted.Add(face);
                        deleted = true;
                    }
                    else if (vSum0 == vSum1)
                    {
                        if (distFaceToBeDeleted > distFaceToBeKept)
                        {
                            switchSigns = true;
                        }
                        else
                        {
                            facesToBeDeleted.Add(face);
                            deleted = true;
                        }
                    }
                    else
                    {
                        switchSigns = true;
                    }

                    // Snaps the straddling face's vertices on the side that loses: Outside ones of
                    // a kept face, or Inside ones of a deleted face. Vertices already flagged or
                    // already stored are skipped.
                    foreach (IwPolyVertex vertex in vertices)
                    {
                        if (!vertex.IsOnSymmetryZPlane && !vertex.IsOnSymmetryYPlane && !vertex.IsOnSymmetryXPlane && !finalVertices.ContainsKey(vertex) && ConstrainVertices)
                        {
                            IwPointClassification classification = IwGeometryUtilities.PlaneClassifyPoint(SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, vertex.Point, distCriterion);
                            if (switchSigns && classification == IwPointClassification.Outside)
                            {
                                IwVector3d fp;
                                IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, out fp);

                                finalVertices.Add(vertex, fp - vertex.Point);
                                if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                                {
                                    vertex.IsOnSymmetryZPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                                {
                                    vertex.IsOnSymmetryXPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                                {
                                    vertex.IsOnSymmetryYPlane = true;
                                }
                            }
                            if (deleted && classification == IwPointClassification.Inside)
                            {
                                IwVector3d fp;
                                IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, out fp);
                                finalVertices.Add(vertex, fp - vertex.Point);
                                if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                                {
                                    vertex.IsOnSymmetryZPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                                {
                                    vertex.IsOnSymmetryXPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                                {
                                    vertex.IsOnSymmetryYPlane = true;
                                }
                            }
                        }
                    }
                }
            }

            // Deletes all chosen faces in one operation before the vertex pass below, which
            // depends on the mesh after deletion.
            if (facesToBeDeleted.Size > 0)
            {
                m_deleteModCmd = new IwDeleteTopologyPMO(facesToBeDeleted);
                m_deleteModCmd.UndoDisabled = true;
                m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);

            }

            // Re-reads the vertices after deletion; those left with no edge are removed from the
            // mesh.
            IwTArray<IwPolyVertex> vertices1 = new IwTArray<IwPolyVertex>();
            SubDExec.ControlMesh.GetPolyVertices(vertices1);
            foreach (IwPolyVertex vertex in vertices1)
            {
                if (vertex.FirstPolyEdge == null)
                {
                    SubDExec.ControlMesh.DeleteStandalonePolyVertex(vertex);
                    continue;
                }
                if (finalVertices.ContainsKey(vertex))
                {
                    // A stored vertex stays flagged only if it is lamina after deletion and
                    // ConstrainVertices is on; otherwise its flag for the current plane is
                    // cleared, though its offset is still applied.
                    if (vertex.IsLaminaVertex() && ConstrainVertices)
                    {
                        if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                        {
                            vertex.IsOnSymmetryZPlane = true;
                        }
                        else if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                        {
                            vertex.IsOnSymmetryXPlane = true;
                        }
                        else if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                        {
                            vertex.IsOnSymmetryYPlane = true;
                        }
                    }
                    else
                    {
                        if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                        {
                            vertex.IsOnSymmetryZPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                        {
                            vertex.IsOnSymmetryXPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                        {
                            vertex.IsOnSymmetryYPlane = false;
                        }
                    }
                }
                else if (vertex.IsLaminaVertex())
                {
                    // A lamina vertex not yet stored is snapped and flagged when it lies within
                    // the tolerance of the plane and ConstrainVertices is on, and unflagged
                    // otherwise.
                    IwVector3d p = vertex.Point;
                    IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, normalVectorOfSymmetryPlane, out p);
                    if (ConstrainVertices && vertex.Point.DistanceBetween(p) < distCriterion)
                    {
                        finalVertices.Add(vertex, p - vertex.Point);
                        if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                        {
                            vertex.IsOnSymmetryZPlane = true;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                        {
                            vertex.IsOnSymmetryXPlane = true;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                        {
                            vertex.IsOnSymmetryYPlane = true;
                        }
                    }
                    else
                    {
                        if (SubDExec.SymmetryType == IwSymmetryType.ZSymmetry)
                        {
                            vertex.IsOnSymmetryZPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
                        {
                            vertex.IsOnSymmetryXPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
                        {
                            vertex.IsOnSymmetryYPlane = false;
                        }
                    }
                }
            }

            // Refills faces from the mesh as it stands after deletion, so the crease pass sees the
            // remaining faces.
            controlMesh.GetPolyFaces(faces);

            IwTArray<IwPolyEdge> edgesToRemoveCrease = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(edges);
                foreach (IwPolyEdge edge in edges)
                {
                    // An edge whose two end vertices are flagged for the same plane lies in that
                    // plane; if it is a crease, it and its Radial are collected so the crease can
                    // be removed.
                    if (edge.StartVertex.IsOnSymmetryZPlane && edge.EndVertex.IsOnSymmetryZPlane)
                    {
                        if (edge.IsSubDCrease(out _))
                        {
                            edgesToRemoveCrease.Add(edge);
                            if (edge.Radial != null)
                            {
                                edgesToRemoveCrease.Add(edge.Radial);
                            }
                        }
                    }
                    else if (edge.StartVertex.IsOnSymmetryXPlane && edge.EndVertex.IsOnSymmetryXPlane)
                    {
                        if (edge.IsSubDCrease(out _))
                        {
                            edgesToRemoveCrease.Add(edge);
                            if (edge.Radial != null)
                            {
                                edgesToRemoveCrease.Add(edge.Radial);
                            }
                        }
                    }
                    else if (edge.StartVertex.IsOnSymmetryYPlane && edge.EndVertex.IsOnSymmetryYPlane)
                    {
                        if (edge.IsSubDCrease(out _))
                        {
                            edgesToRemoveCrease.Add(edge);
                            if (edge.Radial != null)
                            {
                                edgesToRemoveCrease.Add(edge.Radial);
                            }
                        }
                    }
                }
            }
            if (edgesToRemoveCrease.Size > 0)
            {
                m_removeAttributes = new IwRemoveEdgesAttributePMO(edgesToRemoveCrease, 324);
                m_removeAttributes.UndoDisabled = true;
                m_removeAttributes.ExecuteCommand(SubDExec.ControlMesh);
            }

            // Vertex offsets are applied last, after deletion and crease removal, in a single
            // operation over the whole map.
            m_moveVerticesPMO = new IwMoveVerticesPMO(finalVertices,false);
            m_moveVerticesPMO.UndoDisabled = true;
            m_moveVerticesPMO.ExecuteCommand(SubDExec.ControlMesh);

            // The operations have run, so the fields are cleared and a later Dispose does not act
            // on them.
            m_deleteModCmd = null;
            m_moveVerticesPMO = null;
            m_removeAttributes = null;
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.Topology | GeomOperationTypes.Geometry);
            // The result carries a new selection object of the same kind as the current one.
            if (SubDExec.CurrentSelection is PolyFaceSelection)
            {
                result.NewSelection = new PolyFaceSelection(SubDExec);
            }
            else if (SubDExec.CurrentSelection is PolyEdgeSelection)
            {
                result.NewSelection = new PolyEdgeSelection(SubDExec);
            }
            // Each subdivision tweaker that exists is told to keep its tweaks for the changed
            // control mesh.
            IwSubdivisionTweaker? tweaker1 = SubDExec.LevelOfDetailTweaker;
            if (tweaker1 != null)
            {
                tweaker1.KeepTweaksOfPolyBrep(SubDExec.ControlMesh);
            }
            IwSubdivisionTweaker? tweaker2 = SubDExec.BrepConstraintTweaker;
            if (tweaker2 != null)
            {
                tweaker2.KeepTweaksOfPolyBrep(SubDExec.ControlMesh);
            }
            IwSubdivisionTweaker? tweaker3 = SubDExec.RefMeshConstraintTweaker;
            if (tweaker3 != null)
            {
                tweaker3.KeepTweaksOfPolyBrep(SubDExec.ControlMesh);
            }
            return result;
        }

        /// <summary>
        /// Reverses the add-symmetry step and moves the symmetry type back one level: ZXY to ZX, ZX
        /// to Z, and any other value to NoSymmetry.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_addSymmetry != null)
            {
                m_addSymmetry.Undo(SubDExec.ControlMesh);
            }
            if (SubDExec.SymmetryType == IwSymmetryType.ZXYSymmetry)
            {
                SubDExec.SymmetryType = IwSymmetryType.ZXSymmetry;
            }
            else if (SubDExec.SymmetryType == IwSymmetryType.ZXSymmetry)
            {
                SubDExec.SymmetryType = IwSymmetryType.ZSymmetry;
            }
            else
            {
                SubDExec.SymmetryType = IwSymmetryType.NoSymmetry;
            }
            return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
        }
        public override string GetName()
        {
            return "Mirror";
        }
    }
}
