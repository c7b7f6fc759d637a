/*
 * Turns a subdivision control mesh into a mirrored half by adding or refining a symmetry plane and
 * then removing the geometry on one side of it. ExecuteInternal collects distinct vertices from
 * the current edge or face selection, or uses a predefined plane, and derives a plane origin and
 * normal from them. It then advances the executive's symmetry state one stage (None to ZPlane to
 * XPlane to YPlane), classifies faces against the resulting plane, deletes the losing faces, snaps
 * nearby vertices onto the plane, strips crease attributes along it and applies every vertex move
 * in one batch at the end. UndoInternal steps the symmetry state back one stage and undoes the
 * operation that ExecuteInternal ran first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoSymmetryCmd : InteractiveCommand
    {
        /// <summary>
        /// Sets three of the four options to true; MirrorAllBodies is not assigned here.
        /// </summary>
        public TopoSymmetryCmd(SubDExecutive executive) : base(executive)
        {
            ConstrainVertices = true;
            KeepLargerPortion = true;
            ForceAxisAlignment = true;
        }

        /// <summary>
        /// Every early return in ExecuteInternal happens before these three fields are assigned,
        /// and a normal run sets them back to null before returning. So they are non-null here only
        /// if an exception left execution between the deletion and the final move.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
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
        /// Read only after the plane normal has been found. It decides the sign of that normal, and
        /// with it which side's faces are deleted. It applies only on the path where the plane is
        /// derived from the selection.
        /// </summary>
        [Param(Title ="KeepLargerPortion", Default =true)]
        [DialogDefaultable]
        public bool KeepLargerPortion
        {
            get
            {
                return GetValue<bool>("KeepLargerPortion");
            }
            set
            {
                SetValue("KeepLargerPortion", value, true);
            }
        }

        /// <summary>
        /// When false, no vertex gets a symmetry flag set to true and no offset is recorded. The
        /// batch move at the end then receives an empty dictionary, and lamina vertices have their
        /// flag for the current plane cleared.
        /// </summary>
        [Param(Title = "ConstrainVertices", Default = true)]
        [DialogDefaultable]
        public bool ConstrainVertices
        {
            get
            {
                return GetValue<bool>("ConstrainVertices");
            }
            set
            {
                SetValue("ConstrainVertices", value, true);
            }
        }

        /// <summary>
        /// Lets a selection-derived normal that lies within a small angle of a world axis be
        /// snapped exactly onto that axis.
        /// </summary>
        [Param(Title = "ForceAxisAlignment", Default = true)]
        [DialogDefaultable]
        public bool ForceAxisAlignment
        {
            get
            {
                return GetValue<bool>("ForceAxisAlignment");
            }
            set
            {
                SetValue("ForceAxisAlignment", value, true);
            }
        }

        /// <summary>
        /// Copied into SubDExec.SymmetryForAllBodies at the start of every run. It also discards
        /// faceSet and vertexSet, so the whole control mesh is counted and classified instead of
        /// just the neighbourhood of the selection.
        /// </summary>
        [Param(Title = "MirrorAllBodies", Default = false)]
        [DialogDefaultable]
        public bool MirrorAllBodies
        {
            get
            {
                return GetValue<bool>("MirrorAllBodies");
            }
            set
            {
                SetValue("MirrorAllBodies", value, true);
            }
        }

        /// <summary>
        /// These sub-operations live only for the duration of ExecuteInternal. Each one runs with
        /// UndoDisabled, so reversing them is left to m_addSymmetry.
        /// </summary>
        private IwDeleteTopologyPMO m_deleteModCmd;
        private IwMoveVerticesPMO m_moveVerticesPMO;
        private IwRemoveEdgesAttributePMO m_removeAttributes;

        /// <summary>
        /// Used only when neither the edge selection nor the face selection supplies vertices. When
        /// true, it also skips the two-vertex minimum and the whole selection-based derivation of
        /// origin and normal.
        /// </summary>
        public bool m_predefinedPlane = false;
        /// <summary>
        /// Its Origin and ZAxis are read as the point and normal of the plane to add.
        /// </summary>
        public IwAxis2Placement m_predefinedSymmetryPlane;
        /// <summary>
        /// Executed on the control mesh before anything else is changed, and undone in
        /// UndoInternal. It is the only undo step this command keeps for the mesh.
        /// </summary>
        IwAddSymmetryPMO m_addSymmetry;
        /// <summary>
        /// Carries over KeepLargerPortion only; the other options take the values set by the
        /// constructor.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            TopoSymmetryCmd cmd = new TopoSymmetryCmd(SubDExec);
            cmd.KeepLargerPortion = this.KeepLargerPortion;
            return cmd;
        }
        /// <summary>
        /// Runs in this order: choose the source vertices, set the tolerance, compute and install
        /// the plane, classify and delete faces, fix vertex flags, clear creases, move vertices,
        /// then rebuild the selection and tweaks. The offsets in relatedVerticesDictionary are
        /// gathered before deletion but applied only at the end.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            m_addSymmetry = new IwAddSymmetryPMO();
            m_addSymmetry.ExecuteCommand(SubDExec.ControlMesh);
            IwVector3d zPlaneNormal = new IwVector3d(0, 0, 0);
            IwTArray<IwPolyVertex> mirrorVertices = new IwTArray<IwPolyVertex>();
            // Both invalidations happen before the mesh is edited, so they run even when a later
            // check returns Error.
            SubDExec.Invalidate(ValidationTypes.AllTweaks);
            SubDExec.Invalidate(ValidationTypes.TransformViewForRendering);
            PolyFaceSelection faceSel = SubDExec.CurrentSelection as PolyFaceSelection;
            PolyEdgeSelection edgeSel = SubDExec.CurrentSelection as PolyEdgeSelection;
            IwTArray<IwPolyFace> selectedFaces = null;
            IwTArray<IwPolyEdge> selectedEdges = null;
            HashSet<IwPolyFace> faceSet = null;
            HashSet<IwPolyVertex> vertexSet = null;

            // Assigned before any validation, so it holds even if the command then fails.
            SubDExec.SymmetryForAllBodies = MirrorAllBodies;
            //check what the current selection is, if its an edge selection the vertices of those edges must be mirrored. If its a face selection the vertices of those faces are mirrored
            if (edgeSel != null && edgeSel.GetNumberOfVertices() > 0)
            {
                
                // mirrorSet keeps each vertex once while mirrorVertices keeps first-seen order.
                // The fan normal computed later depends on that order; for example, edges A-B and
                // B-C give [A, B, C].
                HashSet<IwPolyVertex> mirrorSet = new HashSet<IwPolyVertex>();
                selectedEdges = edgeSel.GetSelectedEdges(true);
                foreach (var edge in selectedEdges)
                {
                    if(edge == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }
                    if (mirrorSet.Contains(edge.StartVertex) == false)
                    {
                        mirrorVertices.Add(edge.StartVertex);
                        mirrorSet.Add(edge.StartVertex);
                    }
                    if (mirrorSet.Contains(edge.EndVertex) == false)
                    {
                        mirrorVertices.Add(edge.EndVertex);
                        mirrorSet.Add(edge.EndVertex);
                    }
                }
                // Restricts the later side count and face classification to faces touching any
                // selected vertex, plus those faces' vertices.
                faceSet = IwPolyBrep.GetConnectedFacesOfVertices(mirrorVertices);
                vertexSet = IwPolyBrep.GetVerticesOfFaces(faceSet);

            }
            else if (faceSel != null && faceSel.GetNumberOfVertices() > 0)
            {
                // Same dedup as the edge branch, except that vertices come face by face in each
                // face's own order.
                selectedFaces = faceSel.GetSelectedFaces();
                IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
                HashSet<IwPolyVertex> mirrorSet = new HashSet<IwPolyVertex>();
                foreach (var face in selectedFaces)
                {
                    if (face == null)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }
                    // faceVertices is reused for each face and refilled on every call.
                    face.GetPolyVerticesFaster(faceVertices);
                    foreach (var vert in faceVertices)
                    {
                        if (mirrorSet.Contains(vert) == false)
                        {
                            mirrorVertices.Add(vert);
                            mirrorSet.Add(vert);
                        }
                    }
                }
                faceSet = IwPolyBrep.GetConnectedFacesOfVertices(mirrorVertices);
                vertexSet = IwPolyBrep.GetVerticesOfFaces(faceSet);
            }
            else if(m_predefinedPlane == true)
            {
                // Installs the predefined plane as the first plane, or turns it into a second
                // plane perpendicular to the current one. In the XPlane state only the type
                // advances, and the plane itself is left unchanged.
                if(SubDExec.SymmetryType == IwSymmetryType.None)
                {
                    SubDExec.SymmetryType = IwSymmetryType.ZPlane;
                    SubDExec.SymmetryPlane = m_predefinedSymmetryPlane;
                    SubDExec.BothSidesOfSymmetryAreVisible = true;
                }
                else if(SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                {
                    SubDExec.SymmetryType = IwSymmetryType.XPlane;
                    IwAxis2Placement currentSymmetryPlane = SubDExec.SymmetryPlane;
                    IwVector3d currentNormal = currentSymmetryPlane.ZAxis;
                    IwVector3d nextNormal = m_predefinedSymmetryPlane.ZAxis;
                    // A dot above 0.5 means the normals are less than 60 degrees apart, which is
                    // too close to form a second plane, so the run stops with Error.
                    if (currentNormal.Dot(nextNormal) > .5)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }
                    // The cross product of the two normals is the direction of their line of
                    // intersection. Crossing it again with the current normal gives the part of
                    // the new normal that lies perpendicular to the first plane, so the two planes
                    // end up exactly orthogonal.
                    IwVector3d intersectPointVector = currentNormal * nextNormal;
                    nextNormal = intersectPointVector * currentNormal;
                    nextNormal.Unitize();
                    intersectPointVector.Unitize();
                    IwVector3d p0 = new IwVector3d(), p1 = new IwVector3d();
                    // The origin of the new frame is the point on the planes' intersection line
                    // closest to the current origin, so both planes pass through it.
                    IwGeometryUtilities.IntersectTwoPlanes(currentSymmetryPlane.Origin, currentNormal, m_predefinedSymmetryPlane.Origin, m_predefinedSymmetryPlane.ZAxis, ref p0, ref p1);
                    IwVector3d closestPointOnLine = IwGeometryUtilities.LineClosestPoint(p0, p1, currentSymmetryPlane.Origin);
                    SubDExec.SymmetryPlane = new IwAxis2Placement(closestPointOnLine, nextNormal, intersectPointVector);

                }
                else if(SubDExec.SymmetryType == IwSymmetryType.XPlane)
                {

                 
                    SubDExec.SymmetryType = IwSymmetryType.YPlane;
                }
            }
      

            // Fewer than two distinct vertices cannot define a plane, unless a predefined plane
            // supplies one.
            if (mirrorVertices.Size < 2 && m_predefinedPlane == false)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            IwPolyBrep workingBrep = SubDExec.ControlMesh;
            IwExtent3d extent = new IwExtent3d();
            SubDExec.ControlMesh.CalculateBoundingBox(ref extent);
            var diaVector = extent.DiagonalVector;
            double diaLen = diaVector.Length();
            // Tolerance scales with model size. With a bounding-box diagonal of 100 it is 0.5, or
            // 0.01 once more than four vertices are selected. It governs both on-plane
            // classification and the snapping distance.
            double toleranceThresh = diaLen / 200;
            if (mirrorVertices.Size > 4)
            {
                toleranceThresh = diaLen / 10000;
            }


            if (!m_predefinedPlane)
            {
                //use the average of the selected vertices as the plane origin
                IwVector3d avgPoint = new IwVector3d(0,0,0);
                foreach(var vertex in mirrorVertices)
                {
                    avgPoint += vertex.Point;
                }
                // The mean of the selected vertices becomes the default origin. Edge selection may
                // replace it with an edge start point.
                IwVector3d originPoint = avgPoint/ (double)mirrorVertices.Size;

                //try to use a vector from selection to use as a normal
                if (selectedEdges != null && selectedEdges.Size > 0)
                {
                    // Accumulates the cross product of the first edge's direction with each later
                    // edge's direction, stopping at the first non-parallel pair and moving the
                    // origin to the first edge's start point. Parallel edges add zero and fall
                    // through to the fallback below.
                    IwPolyEdge e = selectedEdges[0];
                    for (int index = 1;index < selectedEdges.Size;index++)
                    {
                        IwPolyEdge nextEdge = selectedEdges[index];
                        if (e == null || nextEdge == null)
                        {
                            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                        }
                        zPlaneNormal += e.CCWVector * nextEdge.CCWVector;
                        if (zPlaneNormal.LengthSquared() > 1e-24)
                        {
                            originPoint = e.StartPoint;
                            break;
                        }
                    }

                    // With all selected edges parallel, the normal becomes the first edge's
                    // direction crossed with its face normal, giving a plane that contains the
                    // edge and is perpendicular to the face. If the edge has no face, its Radial
                    // is used when present.
                    if(zPlaneNormal.LengthSquared() < 1e-12)
                    {
                        if(e.PolyFace == null && e.Radial != null)
                        {
                            e = e.Radial;
                        }
                        if(e.PolyFace != null)
                        {
                            zPlaneNormal = e.CCWVector * e.PolyFace.GetNormal();
                        }
                    }
                }

                //try to use a normal from a polyface selection to use as a normal
                if (selectedFaces != null && selectedFaces.Size > 0)
                {
                    // Face normals are summed, so opposite-facing selected faces can cancel out
                    // and fall through to the vertex fallback.
                    foreach(var selFace in selectedFaces)
                    {
                        zPlaneNormal += selFace.GetNormal();
                    }
                }
                
                //if a normal cant be determined still, find a normal based off the selected vertices
                if(zPlaneNormal.LengthSquared() < 1e-24)
                {
                    //look for any point not collinear with the first point we have
                    for (int index = 2; index < mirrorVertices.Size;index++)
                    {
                        // Sums the triangle normals of a fan rooted at the first vertex, (v0, v1,
                        // v2), (v0, v2, v3) and so on. This gives a nonzero normal as soon as any
                        // three vertices are not collinear.
                        IwPolyVertex firstVertex = mirrorVertices[0];
                        IwPolyVertex secondVertex = mirrorVertices[index - 1];
                        IwPolyVertex thirdVertex = mirrorVertices[index];

                        zPlaneNormal += firstVertex.Point.CrossProductFromCCWPoints(secondVertex.Point, thirdVertex.Point);
                    }
                }
                if(zPlaneNormal.LengthSquared() > 1e-24)
                {
                    zPlaneNormal.Unitize();
                    // The normal is unit length at this point. For example, (0.95, 0.3, 0.05) has
                    // a dominant x above 0.9 and snaps to (1, 0, 0), while (0.8, 0.6, 0) is left
                    // unchanged.
                    if (ForceAxisAlignment)
                    {
                        //remove just a little bit of garbage from floating point arithmetic
                        if (Math.Abs(zPlaneNormal.x) >= Math.Abs(zPlaneNormal.y) && Math.Abs(zPlaneNormal.x) >= Math.Abs(zPlaneNormal.z))
                        {
                            if (Math.Abs(zPlaneNormal.x) > .9)
                            {
                                zPlaneNormal.y = 0;
                                zPlaneNormal.z = 0;
                            }
                        }
                        else if (Math.Abs(zPlaneNormal.y) >= Math.Abs(zPlaneNormal.z))
                        {
                            if (Math.Abs(zPlaneNormal.y) > .9)
                            {
                                zPlaneNormal.x = 0;
                                zPlaneNormal.z = 0;
                            }
                        }
                        else
                        {
                            if (Math.Abs(zPlaneNormal.z) > .9)
                            {
                                zPlaneNormal.x = 0;
                                zPlaneNormal.y = 0;
                            }
                        }
                        zPlaneNormal.Unitize();
                    }
                }
                else
                {
                    // No direction could be found, for instance when all selected vertices are
                    // collinear. The mesh is left without a new plane.
                    IwAssert.Fails();
                    return GeomCommandExecutionResult.NoChange;
                }

                //if mirroring all bodies, dont add the face and vertex delete sets
                if (MirrorAllBodies == true)
                {
                    faceSet = null;
                    vertexSet = null;
                }

                IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
                SubDExec.ControlMesh.GetPolyVertices(polyVertices);

                //figure out which side to delete based off the number of verts that exist on either side of this mirroring plane
                int keepThisSideCount = 0, loseThisSideCount = 0;
                // Only vertices strictly in front of or behind the plane are counted; any other
                // classification adds to neither side. vertexSet, when present, limits the count
                // to the selection's neighbourhood.
                foreach (var vertex in polyVertices)
                {
                    if (vertexSet != null && vertexSet.Contains(vertex) == false)
                    {
                        continue;
                    }

                    var pointClass = IwGeometryUtilities.PlaneClassifyPoint(originPoint, zPlaneNormal, vertex.Point, toleranceThresh);
                    if(pointClass == IwPointClassification.OnFront)
                    {
                        keepThisSideCount++;
                    }
                    if(pointClass == IwPointClassification.OnBack)
                    {
                        loseThisSideCount++;
                    }
                }

                //flip the normal based off what your keeping
                if (KeepLargerPortion == true)
                {
                    // After any flip, the side to keep lies in front. For example, with 10
                    // vertices in front and 30 behind and KeepLargerPortion on, the normal flips,
                    // so the 30 are kept. With it off and counts of 30 and 10, it also flips, so
                    // the 10 are kept; a tie always flips.
                    if (loseThisSideCount > keepThisSideCount)
                    {
                        zPlaneNormal = -zPlaneNormal;
                    }
                }
                else
                {
                    if (loseThisSideCount <= keepThisSideCount)
                    {
                        zPlaneNormal = -zPlaneNormal;
                    }
                }
                // First plane: the normal is expanded into an orthonormal frame, and SetCanonical
                // builds the placement at the origin from the resulting X and Y vectors.
                if (SubDExec.SymmetryType == IwSymmetryType.None)
                {
                    SubDExec.SymmetryType = IwSymmetryType.ZPlane;
                    SubDExec.BothSidesOfSymmetryAreVisible = true;
                    IwVector3d outUnitX = new IwVector3d(), outUnitY = new IwVector3d(), outUnitZ = new IwVector3d();
                    zPlaneNormal.MakeUnitOrthoVectors(null, ref outUnitZ, ref outUnitX, ref outUnitY);
                    IwAxis2Placement newSymmetryPlane = new IwAxis2Placement(true);
                    newSymmetryPlane.SetCanonical(originPoint, outUnitX, outUnitY);
                    SubDExec.SymmetryPlane = newSymmetryPlane;
                }
                else if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                {
                    // Second plane: same construction as the predefined case, but the
                    // orthogonalised normal also replaces zPlaneNormal before the two planes are
                    // intersected.
                    SubDExec.SymmetryType = IwSymmetryType.XPlane;
                    IwAxis2Placement currentSymmetryPlane = SubDExec.SymmetryPlane;
                    IwVector3d currentNormal = currentSymmetryPlane.ZAxis;

                    IwVector3d nextNormal = zPlaneNormal;
                    if (currentNormal.Dot(nextNormal) > .5)
                    {
                        return new GeomCommandExecutionResult(GeomOperationTypes.Error);
                    }
                    IwVector3d intersectPointVector = currentNormal * nextNormal;
                    nextNormal = intersectPointVector * currentNormal;
                    nextNormal.Unitize();
                    zPlaneNormal = nextNormal;
                    intersectPointVector.Unitize();
                    IwVector3d p0 = new IwVector3d(), p1 = new IwVector3d();
                    IwGeometryUtilities.IntersectTwoPlanes(currentSymmetryPlane.Origin, currentSymmetryPlane.ZAxis, originPoint, zPlaneNormal, ref p0, ref p1);
                    IwVector3d closestPointOnLine = IwGeometryUtilities.LineClosestPoint(p0, p1, currentSymmetryPlane.Origin);
                    SubDExec.SymmetryPlane = new IwAxis2Placement(closestPointOnLine, nextNormal, intersectPointVector);
                    
                }
                else if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                {
                    // Third plane: the frame keeps the existing X and Y axes and only moves its
                    // origin to the point where all three planes meet. The assertion fires if the
                    // frame's Z axis ends up pointing against the derived normal.
                    SubDExec.SymmetryType = IwSymmetryType.YPlane;
                    IwAxis2Placement currentSymmetryPlane = SubDExec.SymmetryPlane;
                    
                    IwVector3d origin = new IwVector3d();
                    IwGeometryUtilities.IntersectThreePlanes(originPoint,zPlaneNormal, currentSymmetryPlane.Origin, currentSymmetryPlane.ZAxis, currentSymmetryPlane.Origin, currentSymmetryPlane.XAxis, ref origin);
                    SubDExec.SymmetryPlane = new IwAxis2Placement(origin,currentSymmetryPlane.XAxis, currentSymmetryPlane.YAxis);
                    IwVector3d yNormal = SubDExec.SymmetryPlane.ZAxis;
                    if(yNormal.Dot(zPlaneNormal)< 0)
                    {
                        IwAssert.Fails();
                    }
                }
            }

            // The active plane's normal depends on the stage: ZAxis for ZPlane (and for None),
            // XAxis for XPlane, YAxis for YPlane.
            IwVector3d symmetryPlaneNormal = SubDExec.SymmetryPlane.ZAxis;
            if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
            {
                symmetryPlaneNormal = SubDExec.SymmetryPlane.XAxis;
            }
            else if(SubDExec.SymmetryType == IwSymmetryType.YPlane)
            {
                symmetryPlaneNormal = SubDExec.SymmetryPlane.YAxis;
            }
            //project any selected vertices to our symmetry plane
            IwVector3d relatedVert = new IwVector3d();
            var relatedVerticesDictionary = new Dictionary<IwPolyVertex, IwVector3d>();
            // Disposed vertices and vertices with no edges are skipped. Only the flag for the
            // current stage is set, so flags from earlier planes are kept.
            foreach (var vertex in mirrorVertices)
            {
                if (vertex.IsDisposed == true)
                {
                    continue;
                }
                if (vertex.FirstPolyEdge == null)
                {
                    continue;
                }
                if (ConstrainVertices == true)
                {
                    if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                    {
                        vertex.IsOnSymmetryZPlane = true;
                    }
                    else if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                    {
                        vertex.IsOnSymmetryXPlane = true;
                    }
                    else if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                    {
                        vertex.IsOnSymmetryYPlane = true;
                    }
                    
                    IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, ref relatedVert);
                    // A vertex is queued to move onto the plane when it is already within
                    // tolerance, is a lamina vertex, or the selection is a face selection. The
                    // stored value is the offset, not the target point.
                    if (((relatedVert - vertex.Point).Length() < toleranceThresh) || vertex.IsLaminaVertex() || faceSel != null)
                    {
                        relatedVerticesDictionary.Add(vertex, relatedVert - vertex.Point);
                    }
                }
            }

            //classify every face against the symmetry plane to find the ones to delete
            IwTArray<IwPolyEdge> tempEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyVertex> tempVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> tempFaces = SubDExec.ControlMesh.GetPolyFaces();
            if (faceSet != null)
            {
                // faceSet limits classification to faces around the selection; otherwise every
                // face of the control mesh is tested.
                tempFaces = new IwTArray<IwPolyFace>(faceSet);
            }
            IwTArray<IwPolyFace> deleteThisFace = new IwTArray<IwPolyFace>();
            
            // isLessThanMin marks a vertex in front (kept side) and isGreaterThanMax a vertex
            // behind (deleted side). isOnCorrectSide stays true only when no vertex lies clearly
            // on either side.
            foreach (var face in tempFaces)
            {
                bool isOnCorrectSide = true;
                face.GetPolyVertices(tempVertices); 

                bool isLessThanMin = false;
                bool isGreaterThanMax = false;
                int lessThanCount = 0;
                int greaterThanCount = 0;
                double lessThanDist = 0;
                double greaterThanDist = 0;

                foreach(var vertex in tempVertices)
                {
                    var classification = IwGeometryUtilities.PlaneClassifyPoint(SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, vertex.Point, toleranceThresh);
                    if(classification == IwPointClassification.OnFront)
                    {
                        isOnCorrectSide = false;
                        isLessThanMin = true;
                        lessThanCount++;
                        lessThanDist += IwGeometryUtilities.PlanePointDistance(SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, vertex.Point);
                    }
                    if (classification == IwPointClassification.OnBack)
                    {
                        isOnCorrectSide = false;
                        isGreaterThanMax = true;
                        greaterThanCount++;
                        greaterThanDist += IwGeometryUtilities.PlanePointDistance(SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, vertex.Point);
                    }
                }

                //delete the face outright if its faceselection
                if (selectedFaces != null && selectedFaces.DoesContainElement(face) == true)
                {
                    // Checked in this order: selected faces first, then faces with every vertex on
                    // the plane, then faces entirely behind it. Faces with vertices in front and
                    // none behind are kept and are not snapped.
                    deleteThisFace.Add(face);
                }
                //delete the face if it lies entirely on the plane
                else if (isOnCorrectSide == true)
                {
                    deleteThisFace.Add(face);
                }
                //delete the below face if its below the plane
                else if (isGreaterThanMax == true && isLessThanMin == false)
                {
                    deleteThisFace.Add(face);
                }
                else if (isGreaterThanMax == true)
                {
                    bool isFaceDeleted = false;

                    bool isFaceKept = false;
                    // For a face straddling the plane, the side with more vertices wins. On a tie
                    // the summed distances decide: the face is kept only if lessThanDist is
                    // strictly larger, so equal sums delete it.
                    if (greaterThanCount > lessThanCount)
                    {
                        deleteThisFace.Add(face);
                        isFaceDeleted = true;
                    }
                    else if (lessThanCount == greaterThanCount)
                    {
                        if (lessThanDist > greaterThanDist)
                        {
                            isFaceKept = true;
                        }
                        else
                        {
                            deleteThisFace.Add(face);
                            isFaceDeleted = true;
                        }
                    }
                    else
                    {
                        isFaceKept = true;
                    }


                    //snap the unconstrained vertices of a face that straddles the plane onto the plane

                    foreach(var vertex in tempVertices)
                    {
                        // Only straddling faces reach this loop. Vertices already flagged or
                        // already queued are skipped, which also keeps the Add calls below from
                        // throwing for a vertex shared by several straddling faces.
                        if (vertex.IsOnSymmetryZPlane == false && vertex.IsOnSymmetryYPlane == false && vertex.IsOnSymmetryXPlane == false && relatedVerticesDictionary.ContainsKey(vertex) == false && ConstrainVertices == true)
                        {
                            var classification = IwGeometryUtilities.PlaneClassifyPoint(SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, vertex.Point, toleranceThresh);

                            //a kept face moves its vertices behind the plane onto the plane
                            if (isFaceKept == true && classification == IwPointClassification.OnBack)
                            {
                                IwVector3d projectedPoint = vertex.Point;
                                IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, ref projectedPoint);
                                relatedVerticesDictionary.Add(vertex, projectedPoint - vertex.Point);
                                if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                                {
                                    vertex.IsOnSymmetryZPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                                {
                                    vertex.IsOnSymmetryXPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                                {
                                    vertex.IsOnSymmetryYPlane = true;
                                }
                            }
                            //a deleted face moves its vertices in front of the plane onto the plane
                            if (isFaceDeleted == true && classification == IwPointClassification.OnFront)
                            {
                                IwVector3d projectedPoint = vertex.Point;
                                IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, ref projectedPoint);
                                relatedVerticesDictionary.Add(vertex, projectedPoint - vertex.Point);
                                if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                                {
                                    vertex.IsOnSymmetryZPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                                {
                                    vertex.IsOnSymmetryXPlane = true;
                                }
                                if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                                {
                                    vertex.IsOnSymmetryYPlane = true;
                                }
                            }
                        }
                    }

                }
            }


            //delete all the necessary faces
            // The faces are deleted with KeepLargerPortion on or off; the normal flip above chose
            // which side they lie on.
            if (deleteThisFace.Size > 0)
            {
                // Deletion runs before the flag pass below, so that pass sees which vertices are
                // left as lamina boundaries.
                m_deleteModCmd = new IwDeleteTopologyPMO(deleteThisFace);
                m_deleteModCmd.UndoDisabled = true;
                m_deleteModCmd.ExecuteCommand(SubDExec.ControlMesh);
            }

            //after deletion, check each vertex if it doesnt have a symmetrical vertex move it to the proper location
            IwTArray<IwPolyVertex> allVertices = new IwTArray<IwPolyVertex>();
            SubDExec.ControlMesh.GetPolyVertices(allVertices);
            // allVertices is a copy, so deleting vertices that were left without edges does not
            // disturb the loop.
            foreach (var vertex in allVertices)
            {
                if (vertex.FirstPolyEdge == null)
                {
                    SubDExec.ControlMesh.DeleteStandalonePolyVertex(vertex);
                    continue;
                }
                if (relatedVerticesDictionary.ContainsKey(vertex))
                {
                    // A queued vertex keeps its flag only if deletion left it on a lamina boundary
                    // and constraints are on; otherwise the flag for the current stage is cleared.
                    if (vertex.IsLaminaVertex() == true && ConstrainVertices == true)
                    {
                        if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                        {
                            vertex.IsOnSymmetryZPlane = true;
                        }
                        else if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                        {
                            vertex.IsOnSymmetryXPlane = true;
                        }
                        else if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                        {
                            vertex.IsOnSymmetryYPlane = true;
                        }
                    }
                    else
                    {

                        //these should be set false because it lies on a converted boundary edge.
                        //which allows the plane to be constrained to that edge, and the user
                        //can move along that edge still
                        if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                        {
                            vertex.IsOnSymmetryZPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                        {
                            vertex.IsOnSymmetryXPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                        {
                            vertex.IsOnSymmetryYPlane = false;
                        }
                    }                  
                }
                else if (vertex.IsLaminaVertex())
                {
                    // A boundary vertex that was not queued is pulled onto the plane if it lies
                    // within tolerance and constraints are on. Otherwise its flag for the current
                    // stage is cleared.
                    IwVector3d projectedVertexPosition = vertex.Point;
                    IwGeometryUtilities.PointProjectToPlane(vertex.Point, SubDExec.SymmetryPlane.Origin, symmetryPlaneNormal, ref projectedVertexPosition);
                    if (ConstrainVertices == true && vertex.Point.DistanceBetween(projectedVertexPosition) < toleranceThresh)
                    {
                            relatedVerticesDictionary.Add(vertex, projectedVertexPosition - vertex.Point);

                            if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                            {
                                vertex.IsOnSymmetryZPlane = true;
                            }
                            if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                            {
                                vertex.IsOnSymmetryXPlane = true;
                            }
                            if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                            {
                                vertex.IsOnSymmetryYPlane = true;
                            } 
                    }
                    else
                    {
                        if (SubDExec.SymmetryType == IwSymmetryType.ZPlane)
                        {
                            vertex.IsOnSymmetryZPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
                        {
                            vertex.IsOnSymmetryXPlane = false;
                        }
                        if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
                        {
                            vertex.IsOnSymmetryYPlane = false;
                        }
                    }
                    

                }

            }

            //since some vertices may have been deleted, lets check again for proper boundary constraints to the plane.
            //we can only check edges that are on both sides of the plane otherwise that might ruin our symmetry
            workingBrep.GetPolyFaces(tempFaces);
            // An edge qualifies when both of its ends carry the same plane flag. The checks run Z,
            // then X, then Y, so an edge whose ends share more than one flag is tested only
            // against the first.
            IwTArray<IwPolyEdge> edgesToRemoveCrease = new IwTArray<IwPolyEdge>();
            foreach (var face in tempFaces)
            {
                face.GetPolyEdges(tempEdges);
                foreach (var edge in tempEdges)
                {
                    if (edge.StartVertex.IsOnSymmetryZPlane == true && edge.EndVertex.IsOnSymmetryZPlane == true)
                    {
                        double angle = 0;
                        if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge,out angle))
                        {
                            edgesToRemoveCrease.Add(edge);
                            if (edge.Radial != null)
                            {
                                edgesToRemoveCrease.Add(edge.Radial);
                            }
                        }
                    }
                    else if(edge.StartVertex.IsOnSymmetryXPlane == true && edge.EndVertex.IsOnSymmetryXPlane== true)
                    {
                        double angle = 0;
                        if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out angle))
                        {
                            edgesToRemoveCrease.Add(edge);
                            if (edge.Radial != null)
                            {
                                edgesToRemoveCrease.Add(edge.Radial);
                            }
                        }
                    }
                    else if (edge.StartVertex.IsOnSymmetryYPlane == true && edge.EndVertex.IsOnSymmetryYPlane == true)
                    {
                        double angle = 0;
                        if (ExtensionMethodsForSubDModeling.IsSubDCrease(edge, out angle))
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
                // Each qualifying crease edge is removed together with its Radial, so both sides
                // of the plane lose the attribute.
                m_removeAttributes = new IwRemoveEdgesAttributePMO(edgesToRemoveCrease, 324);
                m_removeAttributes.UndoDisabled = true;
                m_removeAttributes.ExecuteCommand(SubDExec.ControlMesh);
            }
            

            //move any points that need to be
            m_moveVerticesPMO = new IwMoveVerticesPMO(relatedVerticesDictionary, false);
            m_moveVerticesPMO.UndoDisabled = true;
            // All offsets, from the initial projection, the straddling faces and the boundary
            // pass, are applied here in one batch.
            m_moveVerticesPMO.ExecuteCommand(SubDExec.ControlMesh);

            // Clearing the references means Dispose will not dispose operations that have already
            // completed.
            m_deleteModCmd = null;
            m_moveVerticesPMO = null;
            m_removeAttributes = null;

            // The returned selection is a fresh object of the same kind as the current one,
            // because the previously selected faces may have been deleted.
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.All);
            if (SubDExec.CurrentSelection is PolyFaceSelection)
            {
                result.NewSelection = new PolyFaceSelection(SubDExec);
            }
            else if (SubDExec.CurrentSelection is PolyEdgeSelection)
            {
                result.NewSelection = new PolyEdgeSelection(SubDExec);
            }

            // Each tweaker that is present is told to keep its tweaks for the edited control mesh.
            var levelOfDetailTweaker = SubDExec.LevelOfDetailTweaker;
            if (levelOfDetailTweaker != null)
            {
                levelOfDetailTweaker.KeepTweaksOfPolyBrep(SubDExec.ControlMesh);
            }

            var constraintTweaker = SubDExec.BrepConstraintTweaker;
            if (constraintTweaker != null)
            {
                constraintTweaker.KeepTweaksOfPolyBrep(SubDExec.ControlMesh);
            }

            var refMeshConstraintTweaker = SubDExec.RefMeshConstraintTweaker;
            if (refMeshConstraintTweaker != null)
            {
                refMeshConstraintTweaker.KeepTweaksOfPolyBrep(SubDExec.ControlMesh);
            }

            return result;
        }

        /// <summary>
        /// Reverses the mesh through m_addSymmetry and moves the symmetry type back exactly one
        /// stage. SymmetryPlane itself is not restored here.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
          
                if(m_addSymmetry != null)
                {
                    m_addSymmetry.Undo(SubDExec.ControlMesh);
                }
            
            // YPlane goes back to XPlane and XPlane to ZPlane; any other state, including ZPlane,
            // becomes None.
            if (SubDExec.SymmetryType == IwSymmetryType.YPlane)
            {
                SubDExec.SymmetryType = IwSymmetryType.XPlane;
            }
            else if (SubDExec.SymmetryType == IwSymmetryType.XPlane)
            {
                SubDExec.SymmetryType = IwSymmetryType.ZPlane;
            }
            else
            {
                SubDExec.SymmetryType = IwSymmetryType.None;
            }
            
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            // Returns the localized command label from the resource strings.
            return Resources.Strings.CommandLabels.Mirror;
        }
    }
}
