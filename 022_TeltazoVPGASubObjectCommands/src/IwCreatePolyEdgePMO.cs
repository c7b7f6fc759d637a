/*
 * Builds a new edge between two picked locations on a polygon brep. Each end is resolved to a
 * vertex in the same order: an existing vertex is used as given; otherwise a picked edge is split
 * at the pick, or a single-vertex loop is made in a picked face, or a standalone vertex is made at
 * the pick point. Once both vertices exist, the command picks one path. If both picked edges share
 * a face, it makes a manifold edge there. If the vertices are unconnected, it makes a wire edge,
 * optionally filling faces, or runs a chain of planar cuts in mesh drawing mode. If a face joins
 * them, it splits that face. The public vertex, edge and face fields are inputs, and the vertex
 * fields and m_newEdge also carry results back to the caller.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwCreatePolyEdgePMO : IwPolyModelingOperation
    {

        /// <summary>
        /// Pick position for the start; read only when no start vertex is given, either projected
        /// onto the start face's plane or dropped onto the start edge.
        /// </summary>
        [NonSerialized]
        protected IwVector3d m_startPoint;

        [NonSerialized]
        protected IwVector3d m_endPoint;
        
        /// <summary>
        /// Requests auto-filled faces, but is read only in edge drawing mode when the end vertex
        /// was created by this command; with a pre-existing end vertex, faces are filled regardless
        /// of this flag.
        /// </summary>
        [NonSerialized]
        protected bool m_autofillFaces;

        /// <summary>
        /// Together with the next two fields, this is passed to MakeImplicitQuadFillFaces under the
        /// same condition as m_autofillFaces.
        /// </summary>
        [NonSerialized]
        protected bool implicitQuadFaceCreation;

        [NonSerialized]
        protected bool propagateImplicitQuadFaceCreation;

        [NonSerialized]
        protected double implicitQuadAngleToleranceDeg;

        /// <summary>
        /// When true, an unconnected pair of vertices is joined by a series of directional planar
        /// cuts across existing faces instead of one wire edge.
        /// </summary>
        [NonSerialized]
        protected bool meshDrawingMode;
        
        /// <summary>
        /// Optional on entry; when null, ExecuteCommandInternal stores the vertex it creates here,
        /// so after execution it always holds the start vertex (the same holds for endVertex).
        /// </summary>
        [NonSerialized]
        public IwPolyVertex startVertex;
        
        [NonSerialized]
        public IwPolyVertex endVertex;
        
        [NonSerialized]
        public IwPolyEdge startEdge;
        
        [NonSerialized]
        public IwPolyEdge endEdge;
        
        [NonSerialized]
        public IwPolyFace startFace;
        
        [NonSerialized]
        public IwPolyFace endFace;
        
        /// <summary>
        /// Used as the eye or view direction for tracing and for face orientation checks; unitized
        /// in place in mesh drawing mode.
        /// </summary>
        [NonSerialized]
        public IwVector3d referenceNormal;
        
        /// <summary>
        /// Result edge, reset to null on each execution; it stays null in mesh drawing mode and
        /// when the vertices are already joined by an edge.
        /// </summary>
        [NonSerialized]
        public IwPolyEdge m_newEdge;

        /// <summary>
        /// The opt arguments may be null; for each end the precedence is vertex, then edge, then
        /// face, then the bare point.
        /// </summary>
        public IwCreatePolyEdgePMO(IwVector3d startPoint, IwVector3d endPoint,
            IwPolyVertex optStartVertex, IwPolyVertex optEndVertex,
            IwPolyEdge optStartEdge, IwPolyEdge optEndEdge,
            IwPolyFace optStartFace, IwPolyFace optEndFace,
            bool makeFaces, bool implicitFaceCreation, bool propagateQuadCreation, double implicitFaceAngleTolDeg, bool meshDrawing,
            IwVector3d referenceSurfaceNormal)
        {
            m_startPoint = startPoint;
            m_endPoint = endPoint;
            this.startVertex = optStartVertex;
            this.endVertex = optEndVertex;
            this.startEdge = optStartEdge;
            this.endEdge = optEndEdge;
            this.startFace = optStartFace;
            this.endFace = optEndFace;
            m_autofillFaces = makeFaces;
            implicitQuadFaceCreation = implicitFaceCreation;
            propagateImplicitQuadFaceCreation = propagateQuadCreation;
            implicitQuadAngleToleranceDeg = implicitFaceAngleTolDeg;
            referenceNormal = referenceSurfaceNormal;
            meshDrawingMode = meshDrawing;
        }

        public void CheckMesh(IwPolyBrep poly)
        {
        }

        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
        {
            // The base class performs the actual undo; mesh checks bracket it.
            this.CheckMesh(polyBrep);
            IwModelerErrorCodes errorCode = base.Undo(polyBrep);
            this.CheckMesh(polyBrep);
            return errorCode;
        }

        /// <summary>
        /// Resolves both end vertices first, because every later branch works on vertices; the end
        /// vertex may be created before a self-targeting failure is detected.
        /// </summary>
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            this.m_newEdge = null;

            IwPolyFace leftFace = null;
            this.CheckMesh(polyBrep);

            // Captured before the end vertex can be created: true only when the caller supplied an
            // existing end vertex, so the new edge may close a loop and auto fill is always
            // attempted.
            bool autofaceCheck = (this.endVertex != null);

            if (this.startVertex == null)
            {// never existed & isn't visible.
                if (this.startEdge == null)
                {
                    if (this.startFace == null)
                    {
                        this.MakeStandaloneVertex(polyBrep, this.m_startPoint, out this.startVertex);
                        // A vertex with no face or edge to lie on is flagged as constrained to the
                        // reference.
                        this.startVertex.IsConstrainedToReference = true;
                    }
                    else
                    {
                        IwVector3d normal = new IwVector3d();
                        this.startFace.GetNormal(true, false, ref normal);
                        IwVector3d facePoint = this.startFace.GetPoint();
                        IwVector3d projectedFacePoint = new IwVector3d();
                        // Projects the pick onto the plane through the face's point with the face
                        // normal, so the new loop vertex lies on the face.
                        IwGeometryUtilities.PointProjectToPlane(this.m_startPoint, facePoint, normal, ref projectedFacePoint);
                        MakeSingleVertexLoopInFace(this.startFace, projectedFacePoint, out this.startVertex);
                    }
                }
                else
                {
                    double startParam, endParam;
                    // Only the first parameter from DropPoint is used as the split position on the
                    // edge.
                    startEdge.DropPoint(this.m_startPoint, out startParam, out endParam);
                    IwPolyEdge newStartEdge;
                    this.MakeVertexSplitEdge(polyBrep, this.startEdge, startParam, out newStartEdge, out this.startVertex, false);
                }

            }
            this.CheckMesh(polyBrep);
            
            if (this.endVertex == null)
            {// never existed & isn't visible.
                if (this.endEdge == null)
                {
                    if (this.endFace == null)
                    {
                        this.MakeStandaloneVertex(polyBrep, this.m_endPoint, out this.endVertex);
                        this.endVertex.IsConstrainedToReference = true;
                    }
                    else
                    {
                        IwVector3d normal = new IwVector3d();
                        this.endFace.GetNormal(true, false, ref normal);
                        IwVector3d facePoint = this.endFace.GetPoint();
                        IwVector3d projectedFacePoint = new IwVector3d();
                        IwGeometryUtilities.PointProjectToPlane(this.m_endPoint, facePoint, normal, ref projectedFacePoint);
                        MakeSingleVertexLoopInFace(this.endFace, projectedFacePoint, out this.endVertex);
                    }
                }
                else
                {
                    IwPolyEdge newStartEdge;
                    double startParam, endParam;
                    endEdge.DropPoint(this.m_endPoint, out startParam, out endParam);
                    this.MakeVertexSplitEdge(polyBrep, this.endEdge, startParam, out newStartEdge, out this.endVertex, false);
                }
            }
            this.CheckMesh(polyBrep);
            
            //Check for self-targeting
            if (this.startVertex == this.endVertex)
            {
                return IwModelerErrorCodes.UnknownError;
            }
            
            // Shortcut for a faster wire edge loop creation.
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();        // Place holder for faces that get filled in auto-fill.
            // Uses the originally picked edges, so this path is taken whenever both picks were
            // edges of the same face, even if their vertices are already connected.
            if (this.startEdge != null && this.endEdge != null && this.startEdge.PolyFace != null && this.endEdge.PolyFace != null
                && this.endEdge.PolyFace == this.startEdge.PolyFace )
            {
                IwPolyFace sourceFace = this.startEdge.PolyFace;
                IwPolyEdge sourceEdge;
                IwPolyLoop newPolyLoopOut;
                IwPolyFace newPolyFaceOut;
                // The face is split using the two picked edges directly instead of the resolved
                // vertices.
                sourceFace.MakeManifoldEdge(this.startEdge, this.endEdge, true, out sourceEdge, out newPolyLoopOut, out newPolyFaceOut, false);
                if (sourceEdge != null)
                {
                    this.m_newEdge = sourceEdge;
                    this.MoveFaceAttributesToEdge(sourceFace, sourceEdge);
                }
                // The new edge id goes to the front of the undo list when undo is enabled and
                // MakeManifoldEdge returned an edge.
                if (!this.UndoDisabled && this.m_newEdge != null)
                {
                    this.MakeEdgeSplitFaceUndoGet.InsertAt(0, this.m_newEdge.UniqueId);
                }
                this.CheckMesh(polyBrep);
                return IwModelerErrorCodes.Success;
            }
            
            //Find edge or face between startVertex and endVertex
            IwPolyEdge connectingEdge = null;
            IwPolyFace connectingFace = null;
            // Returns an existing edge if the two vertices are already joined, or a face if both
            // lie on a common face; both stay null if they are unrelated.
            startVertex.FindPolyEdgeOrFaceBetween(endVertex, ref connectingEdge, ref connectingFace, true);
            
            //Make wire edge
            if (connectingEdge == null && connectingFace == null)
            {
                // CURVED DRAWING MODE
                if (this.meshDrawingMode)
                {
                    IwVector3d currentTraceVector = this.endVertex.Point - this.startVertex.Point;
                    this.referenceNormal.Unitize();
                    // Removes the normal component from the start-to-end vector, leaving the trace
                    // direction in the plane normal to the reference normal, so each cut follows
                    // the view plane.
                    IwVector3d traceDirection = (this.referenceNormal) * currentTraceVector * this.referenceNormal;


                    traceDirection.Unitize();

                    bool searchPolyPath = false;
                    IwPolyVertex innerStartVertex = this.startVertex;
                    // Each pass cuts from the current vertex to the next hit along the trace. The
                    // loop returns Success once the hit is the end vertex, and breaks when nothing
                    // is hit, leaving the partial trace in place.
                    while (!searchPolyPath)
                    {
                        searchPolyPath = true;

                        IwPolyVertex midEndVertex;
                        if (!this.DirectionalPlanarCutAtVertex(polyBrep, innerStartVertex, this.referenceNormal, traceDirection, out midEndVertex))
                        {
                            break;
                        }

                        if (midEndVertex == this.endVertex)
                        {
                            return IwModelerErrorCodes.Success;
                        }

                        innerStartVertex = midEndVertex;
                        searchPolyPath = false;
                    }

                }
                else // EDGE DRAWING MODE
                {

                    // In edge drawing mode the two vertices are joined directly, even if the
                    // segment crosses existing faces.
                    MakeWireEdgeBetweenTwoVertices(polyBrep, this.startVertex, this.endVertex, out this.m_newEdge);
                    this.CheckMesh(polyBrep);
                    
                    if (autofaceCheck)
                    {
                        
                        // NOW LOOK FURTHER THROUGH.  Make extra faces in other connecting border shared loops.
                        MakeAutoFillFaces(polyBrep, this.referenceNormal, false, this.m_newEdge, faces);

                        // Of several auto-filled faces, only those after the first with more than
                        // four edges are deleted, and only the first is kept as the result.
                        if (faces.Size > 1)
                        {
                            IwTArray<IwPolyFace> deleteFaces = new IwTArray<IwPolyFace>();

                            IwPolyFace leftMostFace = faces[0];
                            // Example: faces [A with 5 edges, B with 4, C with 6] deletes only C;
                            // B stays in the mesh but drops from the list, so only A gets the
                            // orientation check below.
                            for (int iFace = 0; iFace < faces.Size; iFace++)
                            {
                                IwPolyFace checkFace = faces[iFace];
                                if (checkFace != leftMostFace && checkFace.GetNumberOfPolyEdges() > 4)
                                {
                                    deleteFaces.Add(checkFace);
                                    continue;
                                }
                            }
                            faces.ReSet();
                            faces.Add(leftMostFace);
                            polyBrep.DeletePolyFaces(deleteFaces, false, true, true);

                        }

                        // GO AROUND NEW FACES AND MAKE SURE THEY DON'T HAVE NONMANIFOLD EDGES ALONG THEIR BOUNDARY.
                        foreach (IwPolyFace aFace in faces)
                        {
                            IwTArray<IwPolyEdge> newFaceEdges = new IwTArray<IwPolyEdge>();
                            aFace.GetPolyEdges(newFaceEdges);

                            // Orientation is checked only for a face whose boundary edges are all
                            // non-manifold, meaning it shares no edge with a neighbour that could
                            // fix its winding.
                            bool reverseOrientation = true;
                            foreach (IwPolyEdge aFaceEdge in newFaceEdges)
                            {
                                if (aFaceEdge.IsManifold())
                                {
                                    reverseOrientation = false;
                                }
                            }

                            if (reverseOrientation)
                            {
                                // IF THE FACE IS TWISTED THE WRONG WAY AROUND, CHANGE THE ORIENTATION.
                                if (aFace.GetNormal(true).Dot(this.referenceNormal) < 1.0e-12)
                                {
                                    aFace.ReverseOrientation();
                                }
                            }
                        }
                    }
                    else
                    {
                        // The end vertex was created here, so fills run only on request.
                        if (this.m_autofillFaces)
                        {
                            this.MakeAutoFillFaces(polyBrep, this.referenceNormal, false, this.m_newEdge, faces);
                        }
                        if (this.implicitQuadFaceCreation)
                        {
                            this.MakeImplicitQuadFillFaces(polyBrep, this.referenceNormal, this.m_newEdge, this.propagateImplicitQuadFaceCreation,
                                    implicitQuadAngleToleranceDeg);
                        }
                    }
                    
                }
            }
            // Split Edge With Line
            else if (connectingEdge == null && connectingFace != null)
            {
                // Both vertices lie on one face, so the face is divided by the new edge; leftFace
                // is not used afterward.
                this.MakeEdgeSplitFace(connectingFace, this.startVertex, this.endVertex, out this.m_newEdge, out leftFace);
            }
            this.CheckMesh(polyBrep);
            

            // Also reached when an edge already joins the vertices, with nothing created and
            // m_newEdge null.
            return IwModelerErrorCodes.Success;
        }

        /// <summary>
        /// Advances the trace one step from currentVertex. It looks only at faces around that
        /// vertex that face the eye, and finds the nearest vertex or edge crossing ahead along
        /// traceDirection on the cut plane containing both vectors. It splits a hit edge to get a
        /// vertex, then splits the shared face between the two vertices. It returns false when
        /// nothing is hit.
        /// </summary>
        public bool DirectionalPlanarCutAtVertex(IwPolyBrep polyBrep, IwPolyVertex currentVertex, IwVector3d vectorToEye, IwVector3d traceDirection, out IwPolyVertex endVertex)
        {

            endVertex = null;
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

            // Normal of the cut plane; the plane contains both the eye vector and the trace
            // direction through the current vertex.
            IwVector3d along = vectorToEye * traceDirection;
            along.Unitize();
            IwVector3d origin = currentVertex.Point;

            // Starts near the largest double so that any hit ahead of the origin replaces it.
            double leastDist = 1.7976931348623158e+307;
            IwAObject targetObject = null;

            IwVector3d intsPoint = new IwVector3d(0, 0, 0);

            currentVertex.GetPolyFaces(polyFaces);
            foreach (IwPolyFace aFace in polyFaces)
            {

                IwExtent3d boundingBox = new IwExtent3d();
                aFace.CalculateBoundingBox(ref boundingBox);
                // Tolerance is 1% of the face's bounding-box diagonal; for a diagonal of 10 it is
                // 0.1.
                double scaleTol = boundingBox.DiagonalVector.Length() / 100.0;

                // Make sure we're not tracing in the direction of the camera into the back of polys
                if (!(aFace.GetNormal(true).Dot(vectorToEye) < 0.0))
                {

                    aFace.GetPolyVertices(polyVertices);

                    foreach (IwPolyVertex aVertex in polyVertices)
                    {
                        // Optimization: Don't do this if it's the currentVertex.
                        if (aVertex == currentVertex)
                            continue;

                        // Check if the pick vertex is near the plane normal to eye that has intersection in it
                        double vertexPlaneDist = 0.0;
                        IwGeometryUtilities.PlanePointDistance(
                            origin,
                            along,
                            aVertex.Point,
                            ref vertexPlaneDist);

                        if (vertexPlaneDist < scaleTol)
                        {
                            // Find the parameter on the trace line closest to this vertex
                            double vertexParam;
                            IwGeometryUtilities.LineClosestPoint(
                                origin,
                                traceDirection,
                                aVertex.Point,
                                out vertexParam);

                            // If this parameterized point is closer that teh the least distance, set the test continuation assets and number
                            if (vertexParam > aFace.Tolerance &&
                                vertexParam < leastDist)
                            {
                                leastDist = vertexParam;
                                targetObject = aVertex;
                                intsPoint = aVertex.Point;
                            }
                        }
                    }

                    {
                        // Test all edges
                        aFace.GetPolyEdges(polyEdges);
                        foreach (IwPolyEdge anEdge in polyEdges)
                        {
                            // Edges whose start and end vertex are the same are skipped, since
                            // they have no usable direction.
                            if (anEdge.StartVertex != anEdge.EndVertex)
                            {
                                // Drop now the hit point to the edge curve
                                IwVector3d edgeStart = anEdge.StartPoint;
                                IwVector3d edgeDir = (anEdge.EndPoint - anEdge.StartPoint);
                                // Converts the distance tolerance into an edge parameter; for an
                                // edge of length 2 and scaleTol 0.1, tolU is 0.05, so crossings
                                // between 0.05 and 0.95 count and near-end crossings are left to
                                // the vertex test.
                                double tolU = scaleTol / edgeDir.Length();

                                if (edgeDir.LengthSquared() < 1e-24)
                                    IwAssert.Fails();

                                double edgeParam = 0.0;
                                bool edgeInSegment = false;
                                IwGeometryUtilities.LinePlaneIntersect(
                                   edgeStart, edgeDir,
                                   origin, along,
                                   ref edgeParam, ref edgeInSegment);

                                // If these line and edge param intersect..
                                if (!(edgeParam < tolU) && !(edgeParam > (1.0 - tolU)))
                                {
                                    IwVector3d curveHit = (edgeStart) + (edgeParam * edgeDir);
                                    double edgeHitDist;
                                    IwGeometryUtilities.LineClosestPoint(
                                        origin,
                                        traceDirection,
                                        curveHit,
                                        out edgeHitDist);

                                    // An edge hit must beat the current best by the face
                                    // tolerance, so a vertex at nearly the same distance keeps
                                    // priority.
                                    if (edgeHitDist > aFace.Tolerance &&
                                        edgeHitDist < (leastDist - aFace.Tolerance))
                                    {
                                        leastDist = edgeHitDist;
                                        targetObject = anEdge;
                                        intsPoint = curveHit;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Dangling -- didn't hit anything, let the create poly edge PMO finish off
            if (targetObject == null)
                return false;

            IwPolyVertex hitVertex = targetObject as IwPolyVertex;
            IwPolyEdge hitEdge = targetObject as IwPolyEdge;

            if (hitEdge != null)
            {
                double param;
                double otherParam;
                // The crossing point is dropped back onto the edge to get the parameter at which a
                // vertex is inserted.
                hitEdge.DropPoint(intsPoint, out param, out otherParam);

                IwPolyEdge dont;
                this.MakeVertexSplitEdge(polyBrep, hitEdge, param, out dont, out hitVertex, false);
            }

            endVertex = hitVertex;

            // Find the edge/face between the two pick vertices (should be a edge/face)
            IwPolyEdge passEdge = null;
            IwPolyFace passFace = null;
            // The hit lies on a face around currentVertex, so an edge or face between the two
            // vertices is expected.
            currentVertex.FindPolyEdgeOrFaceBetween(hitVertex, ref passEdge, ref passFace, true); 

            if (passEdge == null && passFace == null)
            {
                IwAssert.Fails();
                return false;
            }

            // If an edge already joins them, nothing new is made and the trace simply moves on to
            // the hit vertex.
            if (passFace != null)
            {
                IwPolyEdge newEdge;
                IwPolyFace newLeftFace;
                this.MakeEdgeSplitFace(passFace, currentVertex, hitVertex, out newEdge, out newLeftFace);
            }

            return true;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            // Has no work to do and reports success.
            return IwModelerErrorCodes.Success;
        }
    }
}
