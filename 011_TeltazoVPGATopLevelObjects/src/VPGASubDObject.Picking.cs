/*
 * Picks vertices, edges and faces of this object at a screen position, and gathers nearby mesh
 * elements inside a sphere around a point. Pick first asks its child geometric objects. It then
 * asks GetCachesToPick which static and dynamic graphics caches fit the current DisplayMode, and
 * tests them in the order vertices, edges, faces against the shared Global selection-hit list. It
 * adds at most its single best hit before the hits that were present when it started.
 * SetTransparency reuses the same cache choice. GetObjectsWithinRadius builds on
 * GetVerticesWithinRadius to grow a region from a picked element, and
 * CreateScreenSpaceGCMForSSBrep builds new point and edge caches for mesh data.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;



namespace Teltazo.VPGATopLevelObjects
{
    public partial class VPGASubDObject : AbsGeometricObject
    {
        #region Picking
        /// <summary>
        /// Returns true when this object or any child was hit. This object's own hit is chosen by
        /// priority: vertex, then edge, then face. A vertex hit turns off the edge and face passes,
        /// and an edge hit turns off the face pass. Hidden objects and objects with IsSubDCorner
        /// set return false before the children are asked and before the selection list or
        /// transform is touched.
        /// </summary>
        public override bool Pick(IwSubObjectFilterType subObjFilter, int x, int y)
        {
            if(IsNodeVisible == false) 
                return false;
            if(IsSubDCorner == true) 
                return false; 
            
            bool referencePickHit = false;
            // Children are picked first. Their hits are already in the global list when it is
            // saved below, so the finally block restores them after this object's passes have
            // cleared the list.
            foreach (GraphNode gNode in GetChildren())
            {
                if(gNode is AbsGeometricObject &&  (gNode as AbsGeometricObject).Pick(subObjFilter,x,y) == true)
                {
                    referencePickHit= true;
                }
            }

            // Snapshot of the hits present before this object's own passes, including the
            // children's; the ClearSelectionHits calls below would otherwise lose them. The
            // finally block appends them again on every return path inside the try.
            IwTArray<SelectionHit> saveHits = Global.GetSortedSelectionHits();
            try
            {
                // The cache picks and the ray computations below run under this object's world
                // transform. The finally block resets it so that later picks do not inherit it.
                Global.SetCurrentWorldTransform(WorldTransformMatrix);

                // These flags start from the display settings but are raised further down. A
                // vertex hit sets both the face and edge flags, and an edge hit sets the face
                // flag; this is how the priority between the three passes is enforced.
                bool hideFaacesInUse = false;
                if (HideFaces == true)
                {
                    hideFaacesInUse = true;
                }

                bool hideEdgesInUse = false;
                if (HideEdges == true)
                {
                    hideEdgesInUse = true;
                }

                bool hideVerticesInUse = false;
                if (HideVertices == true)
                {
                    hideVerticesInUse = true;
                }

                //Get Ray 
                Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out IwVector3d rayStart, out IwVector3d rayVector);

                ScreenSpaceEdgeGCM staticEdgeGCM = null;
                ScreenSpacePointGCM staticPointGCM = null;
                ScreenSpaceEdgeGCM dynamicEdgeGCM = null;
                ScreenSpacePointGCM dynamicPointGCM = null;
                ShadedGraphicsCacheMesh staticGcmToPick = null;
                ShadedGraphicsCacheMesh dynamicGcmToPick = null;

                // Fills the six cache references for the current DisplayMode. When the result is
                // false, each of the three two-pass loops below tries only the static cache.
                bool pickEdgesOfDynamicMesh = GetCachesToPick(out staticEdgeGCM,out staticPointGCM,out staticGcmToPick,out dynamicEdgeGCM, out dynamicPointGCM, out dynamicGcmToPick);


                // Cleared so that the closest-hit query after the vertex pass looks only at what
                // the point-cache picks leave in the list, not at the children's hits.
                Global.ClearSelectionHits();

                bool wasVertexHit = false;
                SelectionHit closestVerticHit = new SelectionHit();
                double maxGcmBoxVertexCurv = 0;

                if (subObjFilter.HasFlag(IwSubObjectFilterType.Vertex) && hideVerticesInUse == false)
                {
                    // Pass 0 tests the static cache and pass 1 the dynamic one. Pass 1 is skipped
                    // when GetCachesToPick reported no dynamic caches, and a null cache in either
                    // pass is simply skipped.
                    for (int cnt = 0; cnt < 2; cnt++)
                    {
                        ScreenSpacePointGCM pointGCMToPick = staticPointGCM;
                        if (cnt == 1)
                        {
                            if (pickEdgesOfDynamicMesh == false)
                                continue;
                            pointGCMToPick = dynamicPointGCM;

                         
                        }
                        if (pointGCMToPick is not null)
                        {
                            if (pointGCMToPick.Pick(x, y, 0, this, out double vertexHitCurv))
                            {
                                maxGcmBoxVertexCurv = Math.Max(maxGcmBoxVertexCurv, vertexHitCurv);
                                wasVertexHit = true;
                            }
                        }
                    }
                }


                // Turns the vertex hit into a full SelectionHit. It stores the world ray, uses the
                // vertex itself as the closest point, and takes rayHitParameter from the point on
                // the ray line nearest to that vertex.
                if (wasVertexHit)
                {
                    // Use closest point for accurate ray computation
                    closestVerticHit = Global.GetClosestSelectionHit();
                    closestVerticHit.rayStart = rayStart;
                    closestVerticHit.rayVector = rayVector;
                    IwPolyVertex vertex = closestVerticHit.hitSubObject as IwPolyVertex;
                    closestVerticHit.closestPointOnObject = vertex.Point;


                    IwGeometryUtilities.LineClosestPoint(rayStart, rayVector, vertex.Point, out double cp);
                    closestVerticHit.rayHitParameter = cp;
                    // Raising both flags makes the edge and face passes below skip. A vertex
                    // within pick range therefore wins over any edge or face.
                    hideFaacesInUse = true;
                    hideEdgesInUse = true;
                }

                // Empties the list before the edge pass. The chosen vertex hit is kept in
                // closestVerticHit and goes back into the list only if it is the one returned.
                Global.ClearSelectionHits();




                //Selection Curve Code Area ----------------------
                bool wasCurveHit = false;
                SelectionHit closestCurveHit = new SelectionHit();
                double maxGcmBoxCurveCurv = 0;

                // Skipped when the Edge filter flag is missing, when edges are hidden, or after a
                // vertex hit. Caches whose type is OpenMeshEdges are never picked.
                if (subObjFilter.HasFlag(IwSubObjectFilterType.Edge) && hideEdgesInUse == false)
                {
                    for (int cnt = 0; cnt < 2; cnt++)
                    {
                        ScreenSpaceEdgeGCM edgeGCMToPick = staticEdgeGCM;
                        if (cnt == 1)
                        {
                            if (pickEdgesOfDynamicMesh == false)
                                continue;
                            edgeGCMToPick = dynamicEdgeGCM;

                            
                        }

                        if (edgeGCMToPick is not null)
                        {
                            if (edgeGCMToPick.CacheType == GraphicsCacheObjType.OpenMeshEdges)
                                continue;

                        

                            if (edgeGCMToPick.Pick(x, y, 0, this, out double curveHitCurv))
                            {
                                maxGcmBoxCurveCurv = Math.Max(maxGcmBoxCurveCurv, curveHitCurv);
                                wasCurveHit = true;
                            }
                        }
                    }
                }

                // An edge hit blocks the face pass. The closest point is then refined against
                // geometry. In ControlMesh and SubDCage modes the control edge itself is used. In
                // other modes the polyline from GetSubDEdgePolyLine is used, and its extra output
                // t sets parameterIsEnd when above 0.5: t of 0.7 sets it, and t of 0.5 leaves it
                // false.
                if (wasCurveHit)
                {
                    hideFaacesInUse = true;
                    closestCurveHit = Global.GetClosestSelectionHit();

                    closestCurveHit.rayStart = rayStart;
                    closestCurveHit.rayVector = rayVector;
                    IwPolyEdge edge = closestCurveHit.hitSubObject as IwPolyEdge;
                    // The edge caches are expected to report IwPolyEdge sub-objects. Any other
                    // kind trips the assertion, and the hit keeps only its ray data and the
                    // cache's own values.
                    if (edge is null)
                    {
                        IwAssert.Fails();
                    }
                    else
                    {
                        //Get an accurate closest point
                        if ((DisplayMode == SubDDisplayMode.ControlMesh || DisplayMode == SubDDisplayMode.SubDCage))
                        {
                            IwVector3d cpc = edge.ClosestRayPoint(rayStart, rayVector, closestCurveHit.placement, out double param0, out double param1);
                            closestCurveHit.curveHitParameter = param0;
                            closestCurveHit.rayHitParameter = param1;
                            closestCurveHit.closestPointOnObject = cpc;
                        }
                        else
                        {
                            IwVector3d cpc = GetSubDEdgePolyLine(edge).ClosestRayPoint(rayStart, rayVector,closestCurveHit.placement, out double param0, out double param1, out double t);
                            closestCurveHit.curveHitParameter = param0;
                            closestCurveHit.rayHitParameter = param1;
                            closestCurveHit.closestPointOnObject = cpc;
                            if (t > 0.5)
                                closestCurveHit.parameterIsEnd = true;
                            else
                                closestCurveHit.parameterIsEnd = false;
                        }
                    }

                }

                
                //End Selection Curve Code Area ------------------

                //Selection Face Code Area -----------------------
                bool wasFaceHit = false;

                //First pick the face mesh

                Global.ClearSelectionHits();

                // Runs only when faces are not hidden and neither a vertex nor an edge was hit. It
                // also runs without the Face filter flag. Because of this gating, a face hit here
                // means wasVertexHit and wasCurveHit are both false.
                if (hideFaacesInUse == false)
                {
                    for (int cnt = 0; cnt < 2; cnt++)
                    {
                        ShadedGraphicsCacheMesh GcmToPick = staticGcmToPick;
                        if (cnt == 1)
                        {
                            if (pickEdgesOfDynamicMesh == false)
                                continue;
                            GcmToPick = dynamicGcmToPick;

                          
                        }
                        if (GcmToPick is not null)
                        {
                            if (GcmToPick.Pick(x, y, 0, this, out double faceHitCurv))
                            {
                                wasFaceHit = true;
                            }
                        }
                    }
                }
                if (wasFaceHit)
                {
                    SelectionHit closestFaceHit = Global.GetClosestSelectionHit();

                    //Use the closest point to compute the world space ray
                    //Library method that gives an accurate result
                    closestFaceHit.rayStart = rayStart;
                    closestFaceHit.rayVector = rayVector;
                    IwPolyFace face = closestFaceHit.hitSubObject as IwPolyFace;
                    // Replaces the cache hit with the exact ray and face intersection. For
                    // example, rayStart (0,0,10), rayVector (0,0,-1) and param1 of 4 give the
                    // point (0,0,6). When no intersection exists, the point and parameter from the
                    // cache pick are left unchanged.
                    face.ComputeFaceRayIntersection(rayStart, rayVector, closestFaceHit.placement,
                        out bool hitExists, out double param1);
                    if (hitExists)
                    {
                        IwVector3d crossPoint = rayStart + (param1 * rayVector);
                        closestFaceHit.closestPointOnObject = crossPoint;
                        closestFaceHit.rayHitParameter = param1;
                    }

                    // Without the Face filter flag, the face hit is dropped and the method falls
                    // through to return the children's result.
                    if(subObjFilter.HasFlag(IwSubObjectFilterType.Face))
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestFaceHit);
                        return true;
                    }
                    Global.ClearSelectionHits();
                }
                else
                {
                    // At most one of these two flags can be true here, since a vertex hit skips
                    // the edge pass. Each branch leaves exactly one hit of this object in the list
                    // before the saved hits are appended.
                    if (wasCurveHit)
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestCurveHit);
                        return true;
                    }
                    else if(wasVertexHit)
                    {
                        Global.ClearSelectionHits();
                        Global.AddSelectionHit(closestVerticHit);
                        return true;
                    }

                }
                // No hit of this object is returned. The list holds none of its hits at this
                // point, and the result only reflects whether a child was hit.
                return referencePickHit;
            }
            finally
            {
                // Runs on every return inside the try. The saved hits are appended after any hit
                // this object added, and the world transform set above is reset.
                foreach (SelectionHit hit in saveHits)
                {
                    Global.AddSelectionHit(hit);
                }

                Global.ReSetCurrentWorldTransform();

            }
        }




        #endregion

        #region Private Methods

        /// <summary>
        /// Chooses the caches used by Pick and SetTransparency. In ControlMesh mode, the
        /// StaticSubDMesh caches are static and the StaticControlMesh caches are dynamic; SubDMesh
        /// mode swaps the two. SubDCage uses control-mesh faces as static and SubD-mesh faces as
        /// dynamic, with SubD-mesh edges and points static and control-mesh edges and points
        /// dynamic. Any other mode gets only the StaticSubDMesh caches and returns false.
        /// </summary>
        public override bool GetCachesToPick(out ScreenSpaceEdgeGCM staticEdgeGCM, out ScreenSpacePointGCM staticPointGCM, out ShadedGraphicsCacheMesh staticGcmToPick, out ScreenSpaceEdgeGCM dynamicEdgeGCM, out ScreenSpacePointGCM dynamicPointGCM, out ShadedGraphicsCacheMesh dynamicGcmToPick)
        {
            MeshCollection bodyMsc;


            // Every output starts null, so a missing mesh collection leaves its caches null; Pick
            // and SetTransparency test for null before using a cache.
            staticEdgeGCM = null;
            staticPointGCM = null;
            dynamicEdgeGCM = null;
            dynamicPointGCM = null;
            staticGcmToPick = null;
            dynamicGcmToPick = null;


            // Default static caches. The mode branches below overwrite them only when their
            // collection exists. In SubDMesh mode, for example, a missing StaticControlMesh
            // collection leaves these SubD-mesh caches as the static ones.
            bodyMsc = GetMeshCollection(MeshTypes.StaticSubDMesh);
            if (bodyMsc is not null)
            {
                staticGcmToPick = bodyMsc.ShadedMeshGCM;
                staticEdgeGCM = bodyMsc.ScreenMeshEdgeGCM;
                staticPointGCM = bodyMsc.ScreenMeshPointGCM;
            }

            // SubDMesh mode replaces all three static caches with the control-mesh ones, while
            // SubDCage replaces only the shaded one.
            if (DisplayMode == SubDDisplayMode.SubDMesh)
            {
                bodyMsc = GetMeshCollection(MeshTypes.StaticControlMesh);
                if (bodyMsc is not null)
                {
                    staticGcmToPick = bodyMsc.ShadedMeshGCM;
                    staticEdgeGCM = bodyMsc.ScreenMeshEdgeGCM;
                    staticPointGCM = bodyMsc.ScreenMeshPointGCM;

                }
            }
            if (DisplayMode == SubDDisplayMode.SubDCage)
            {
                bodyMsc = GetMeshCollection(MeshTypes.StaticControlMesh);
                if (bodyMsc is not null)
                {
                    staticGcmToPick = bodyMsc.ShadedMeshGCM;

                }
            }


            bool pickEdgesOfDynamicMesh = false;
            // The returned flag is true for ControlMesh, SubDMesh and SubDCage. It tells Pick to
            // run the second, dynamic pass of each loop.
            if (DisplayMode == SubDDisplayMode.ControlMesh || DisplayMode == SubDDisplayMode.SubDCage)
            {
                pickEdgesOfDynamicMesh = true;
                bodyMsc = GetMeshCollection(MeshTypes.StaticControlMesh);
                if (bodyMsc is not null)
                {
                    // In SubDCage mode, the dynamic shaded cache is left here and taken from the
                    // SubD mesh further down.
                    if(DisplayMode!= SubDDisplayMode.SubDCage)
                        dynamicGcmToPick = bodyMsc.ShadedMeshGCM;
                    dynamicEdgeGCM = bodyMsc.ScreenMeshEdgeGCM;
                    dynamicPointGCM = bodyMsc.ScreenMeshPointGCM;
                }
            }

            if (DisplayMode == SubDDisplayMode.SubDMesh)
            {
                pickEdgesOfDynamicMesh = true;
                bodyMsc = GetMeshCollection(MeshTypes.StaticSubDMesh);
                if (bodyMsc is not null)
                {
                    dynamicGcmToPick = bodyMsc.ShadedMeshGCM;
                    dynamicEdgeGCM = bodyMsc.ScreenMeshEdgeGCM;
                    dynamicPointGCM = bodyMsc.ScreenMeshPointGCM;
                }
            }

            // Completes SubDCage mode: the dynamic faces come from the SubD mesh, while the
            // dynamic edges and points stay those of the control mesh.
            if (DisplayMode == SubDDisplayMode.SubDCage)
            {
                pickEdgesOfDynamicMesh = true;
                bodyMsc = GetMeshCollection(MeshTypes.StaticSubDMesh);
                if (bodyMsc is not null)
                {
                    dynamicGcmToPick = bodyMsc.ShadedMeshGCM;
                }
            }

            return pickEdgesOfDynamicMesh;
        }




        /// <summary>
        /// Set the transparency of all our graphics caches
        /// </summary>
        /// <param name="alpha">transparency level</param>
        public void SetTransparency(double alpha)
        {
            // The value is stored first, then pushed to each non-null cache that GetCachesToPick
            // returns for the current DisplayMode. Caches not returned for this mode are not
            // touched here, and the returned flag is ignored.
            Transparency = alpha;

            ScreenSpaceEdgeGCM staticEdgeGCM = null;
            ScreenSpacePointGCM staticPointGCM = null;
            ScreenSpaceEdgeGCM dynamicEdgeGCM = null;
            ScreenSpacePointGCM dynamicPointGCM = null;
            ShadedGraphicsCacheMesh staticGcmToPick = null;
            ShadedGraphicsCacheMesh dynamicGcmToPick = null;

            GetCachesToPick(out staticEdgeGCM, out staticPointGCM, out staticGcmToPick, out dynamicEdgeGCM, out dynamicPointGCM, out dynamicGcmToPick);

                if (staticEdgeGCM is not null)
                    staticEdgeGCM.Transparency = alpha;

                if (staticPointGCM is not null)
                    staticPointGCM.Transparency = alpha;

                if (dynamicEdgeGCM is not null)
                    dynamicEdgeGCM.Transparency = alpha;

                if (dynamicPointGCM is not null)
                    dynamicPointGCM.Transparency = alpha;


                if (staticGcmToPick is not null)
                    staticGcmToPick.Transparency = alpha;

                if (dynamicGcmToPick is not null)
                    dynamicGcmToPick.Transparency = alpha;
            
        }



        /// <summary>
        /// Returns the vertices within radius of centerPoint that can be reached from the picked
        /// vertex, edge or face through a chain of vertices that are all inside the radius.
        /// Distances are strict: with radius 1, a vertex 0.5 away is taken and one exactly 1 away
        /// is not. A new array is built on each call, and the caller in this file disposes it.
        /// </summary>
        public IwTArray<IwPolyVertex> GetVerticesWithinRadius(IIdentifiable polySubObject, IwVector3d centerPoint, IwVector3d viewVector, double radius)
        {
            IwTArray<IwPolyVertex> foundVertices = new IwTArray<IwPolyVertex>();
            using (IwTArray<IwPolyVertex> vertexList = new IwTArray<IwPolyVertex>())
            {
                IwPolyVertex vertex = polySubObject as IwPolyVertex;
                IwPolyEdge edge = polySubObject as IwPolyEdge;
                IwPolyFace face = polySubObject as IwPolyFace;
                // Every vertex that has been tested or queued goes in here. Each vertex is
                // therefore tested at most once and appears at most once in the result.
                HashSet<IwPolyVertex> pickedVertices = new HashSet<IwPolyVertex>();


                if (vertex is not null)
                {
                    if ((vertex.Point.DistanceBetween(centerPoint)) < radius)
                    {
                        vertexList.Add(vertex);
                        pickedVertices.Add(vertex);
                    }
                }
                // For an edge, each endpoint inside the radius seeds the search. An edge that
                // starts and ends at the same vertex seeds it only once, because of the set check.
                if (edge is not null)
                {
                    IwPolyVertex v0 = edge.StartVertex;
                    IwPolyVertex v1 = edge.EndVertex;

                    if ((v0.Point.DistanceBetween(centerPoint)) < radius)
                    {
                        vertexList?.Add(v0);
                        pickedVertices.Add(v0);
                    }
                    if ((v1.Point.DistanceBetween(centerPoint)) < radius && pickedVertices.Contains(v1) == false)
                    {
                        vertexList?.Add(v1);
                        pickedVertices.Add(v1);
                    }

                }
                if (face is not null)
                {

                    using (IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>())
                    {
                        // Face vertices seed the search only when the dot product of the face
                        // normal and viewVector is negative. viewVector is not used anywhere else
                        // in this method.
                        if (face.GetNormal().Dot(viewVector) < 0)
                        {
                            face.GetPolyVertices(faceVertices);

                            foreach (IwPolyVertex vertex1 in faceVertices)
                            {
                                if (vertex1.Point.DistanceBetween(centerPoint) < radius && pickedVertices.Contains(vertex1) == false)
                                {
                                    vertexList.Add(vertex1);
                                    pickedVertices.Add(vertex1);
                                }
                            }
                        }
                    }
                }
                using (IwTArray<IwPolyVertex> vertexList1 = new IwTArray<IwPolyVertex>())
                {
                    using (IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>())
                    {
                        // Depth-first flood fill over each vertex's starting edges. A neighbour is
                        // entered in pickedVertices before its distance test, so a vertex outside
                        // the radius is rejected once and never tested again. Only inside vertices
                        // are pushed, and each popped vertex goes to foundVertices. The inequality
                        // test skips edges that end at their own start vertex.
                        while (vertexList.Size > 0)
                        {
                            IwPolyVertex currentVertex = vertexList.LastElement;
                            vertexList.RemoveLast();
                            foundVertices.Add(currentVertex);
                            currentVertex.GetStartingPolyEdges(startingEdges);
                            foreach (IwPolyEdge pEdge in startingEdges)
                            {
                                IwPolyVertex nextVertex = pEdge.EndVertex;
                                if (currentVertex != nextVertex && pickedVertices.Contains(nextVertex) == false)
                                {
                                    pickedVertices.Add(nextVertex);
                                    if ((nextVertex.Point.DistanceBetween(centerPoint)) < radius)
                                    {
                                        vertexList.Add(nextVertex);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return foundVertices;
        }

        /// <summary>
        /// True when no vertex is farther than radius from center. A vertex exactly on the sphere
        /// counts as inside, unlike the strict tests elsewhere. With radius 2, vertices at
        /// distances 1, 1.5 and 2 give true, and one at 2.1 gives false. A face with no vertices
        /// yields true.
        /// </summary>
        bool FaceIsInsideOfSphere(IwPolyFace face, IwVector3d center, double radius)
        {
            IwTArray<IwPolyVertex> vertices = face.GetPolyVertices();
            bool inside = true;
            foreach (IwPolyVertex v in vertices)
            {
                if (v.Point.DistanceBetween(center) > radius)
                {
                    inside = false; break;
                }
            }
            return inside;
        }
        /// <summary>
        /// Collects the sub-objects around subObject within radius of centerPoint, always starting
        /// with subObject itself. Vertices come straight from GetVerticesWithinRadius. Edges and
        /// faces are found by growing outward from the picked element, using the found vertices and
        /// segment-to-centre distances as tests. onlyIfCompletelyInside affects only the face case.
        /// </summary>
        public override IwTArray<IIdentifiable> GetObjectsWithinRadius(IIdentifiable subObject, IwVector3d centerPoint, IwVector3d rayVec, double radius, bool onlyIfCompletelyInside = true)
        {
            IwTArray<IIdentifiable> edgeVertexFaceArray = new IwTArray<IIdentifiable>();
            using (IwTArray<IwPolyEdge> P_SE = new IwTArray<IwPolyEdge>())
            {
                // The hash array is built on edgeVertexFaceArray, so AddUnique appends to the
                // returned array without duplicates. The face branch appends with
                // plain Add and skips this check.
                using (IwHashArray<IIdentifiable> foundFaceEdgeVertex = new IwHashArray<IIdentifiable>(edgeVertexFaceArray, 20))
                {
                    using (IwTArray<IwPolyFace> faceList = new IwTArray<IwPolyFace>())
                    {


                        foundFaceEdgeVertex.AddUnique(subObject);
                        double maxDist = radius;

                        // Get vertices within a radius both in nearness and in projected area
                        using (IwTArray<IwPolyVertex> vertices = GetVerticesWithinRadius(subObject, centerPoint, rayVec, maxDist))
                        {
                            HashSet<IwPolyVertex> visitedVertex = new HashSet<IwPolyVertex>(vertices);

                            HashSet<IwPolyEdge> visitedEdges = new HashSet<IwPolyEdge>();

                            // A picked vertex yields itself plus every vertex from
                            // GetVerticesWithinRadius; AddUnique keeps the picked vertex from
                            // being listed twice.
                            if (subObject is IwPolyVertex)
                            {
                                for (int cnt = 0, end = vertices.Size; cnt < end; cnt++)
                                {
                                    foundFaceEdgeVertex.AddUnique(vertices[cnt]);
                                }
                            }
                            else
                            if (subObject is IwPolyEdge)
                            {
                                IwPolyEdge edge = subObject as IwPolyEdge;

                                IwTArray<IwPolyEdge> edgesToCheck = new IwTArray<IwPolyEdge>();


                                // An edge is accepted when either endpoint is among the found
                                // vertices, or when its segment passes closer than radius to
                                // centerPoint. Accepted edges are listed together with their
                                // Radial partner. Only accepted edges spread the search, so growth
                                // stops at edges that fail both tests. The picked edge is marked
                                // without its Radial, which may be queued later; AddUnique keeps
                                // the result free of duplicates.
                                edgesToCheck.Add(edge);
                                visitedEdges.Add(edge);
                                IwTArray<IwPolyEdge> starting_edges = new IwTArray<IwPolyEdge>();
                                while (edgesToCheck.Size > 0)
                                {
                                    IwPolyEdge currentEdge = edgesToCheck.LastElement; edgesToCheck.RemoveLast();

                                    bool edgeOK = false;
                                    if (vertices.Contains(currentEdge.StartVertex) || vertices.Contains(currentEdge.EndVertex))
                                    {
                                        foundFaceEdgeVertex.AddUnique(currentEdge);
                                        if (currentEdge.Radial is not null)
                                        {
                                            foundFaceEdgeVertex.AddUnique(currentEdge.Radial);
                                        }
                                        edgeOK = true;
                                    }
                                    else
                                    {
                                        IwGeometryUtilities.SegmentPointDistance(currentEdge.StartPoint, currentEdge.EndPoint, centerPoint, out double distance, out double param);
                                        if (distance < radius)
                                        {
                                            foundFaceEdgeVertex.AddUnique(currentEdge);
                                            if (currentEdge.Radial is not null)
                                            {
                                                foundFaceEdgeVertex.AddUnique(currentEdge.Radial);
                                            }
                                            edgeOK = true;
                                        }
                                    }
                                    if (edgeOK)
                                    {

                                        // A wire edge has no face to walk, so its neighbours are
                                        // the starting edges of both its endpoints. Otherwise the
                                        // neighbours are all edges of the face on each side. Each
                                        // newly queued edge is marked together with its Radial, so
                                        // a pair is queued at most once.
                                        if (currentEdge.IsWire())
                                        {
                                            IwPolyVertex vertex0 = currentEdge.StartVertex;

                                            vertex0.GetStartingPolyEdges(starting_edges);
                                            foreach (IwPolyEdge pEdge in starting_edges)
                                            {
                                                if (visitedEdges.Contains(pEdge) == false)
                                                {
                                                    visitedEdges.Add(pEdge);
                                                    if (pEdge.Radial != null)
                                                        visitedEdges.Add(pEdge.Radial);

                                                    edgesToCheck.Add(pEdge);
                                                }
                                            }
                                            IwPolyVertex vertex1 = currentEdge.EndVertex;
                                            vertex1.GetStartingPolyEdges(starting_edges);
                                            foreach (IwPolyEdge pEdge in starting_edges)
                                            {
                                                if (visitedEdges.Contains(pEdge) == false)
                                                {

                                                    visitedEdges.Add(pEdge);
                                                    if (pEdge.Radial != null)
                                                        visitedEdges.Add(pEdge.Radial);

                                                    edgesToCheck.Add(pEdge);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A side whose face is null contributes no neighbours,
                                            // and the Radial side is walked only when a Radial
                                            // exists and has a face.
                                            if (currentEdge.PolyFace is not null)
                                            {
                                                currentEdge.PolyFace.GetPolyEdges(starting_edges);
                                                foreach (IwPolyEdge pEdge in starting_edges)
                                                {
                                                    if (visitedEdges.Contains(pEdge) == false)
                                                    {
                                                        visitedEdges.Add(pEdge);
                                                        if (pEdge.Radial != null)
                                                            visitedEdges.Add(pEdge.Radial);

                                                        edgesToCheck.Add(pEdge);
                                                    }
                                                }

                                            }

                                            if (currentEdge.Radial is not null && currentEdge.Radial.PolyFace != null)
                                            {
                                                currentEdge.Radial.PolyFace.GetPolyEdges(starting_edges);
                                                foreach (IwPolyEdge pEdge in starting_edges)
                                                {
                                                    if (visitedEdges.Contains(pEdge) == false)
                                                    {
                                                        visitedEdges.Add(pEdge);
                                                        if (pEdge.Radial != null)
                                                            visitedEdges.Add(pEdge.Radial);

                                                        edgesToCheck.Add(pEdge);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            if (subObject is IwPolyFace)
                            {
                                IwPolyFace facePicked = subObject as IwPolyFace;
                                // NewMark is called before any face is marked. Each face is marked
                                // when first seen, so it is considered at most once in this call,
                                // and the picked face is marked so it is not added a second time.
                                facePicked.PolyBrep.NewMark();
                                using (IwTArray<IwPolyFace> iwQ = new IwTArray<IwPolyFace>())
                                {
                                    iwQ.Add(facePicked);
                                    facePicked.Mark();

                                    int cnt, end;
                                    // First ring: every face around any found vertex is queued. It
                                    // is added to the result only if it passes the containment
                                    // test, or always when onlyIfCompletelyInside is false. Faces
                                    // that fail the test are still queued, so the search can grow
                                    // through partly covered faces.
                                    for (cnt = vertices.Size, end = 0; cnt > end; cnt--)
                                    {
                                        vertices[cnt - 1].GetPolyFaces(faceList);
                                        for (int faceCount = faceList.Size, faceEnd = 0; faceCount > faceEnd; faceCount--)
                                        {
                                            IwPolyFace currentFace = faceList[faceCount - 1];
                                            if (currentFace.IsMarked() == false)
                                            {
                                                iwQ.Add(currentFace);
                                                currentFace.Mark();

                                                if (onlyIfCompletelyInside)
                                                {
                                                    if (FaceIsInsideOfSphere(currentFace, centerPoint, radius))
                                                        edgeVertexFaceArray.Add(currentFace);
                                                }
                                                else
                                                    edgeVertexFaceArray.Add(currentFace);


                                            }
                                        }
                                    }
                                    using (IwTArray<IwPolyEdge> NE = new IwTArray<IwPolyEdge>())
                                    {
                                        // Grows across shared edges. An unmarked neighbour face is
                                        // marked at once, then queued and possibly added only if
                                        // one of its edges passes closer than radius to
                                        // centerPoint. A neighbour without such an edge stays
                                        // marked, so it is not reached again from another side.
                                        while (iwQ.Size > 0)
                                        {
                                            IwPolyFace currentFace = iwQ.LastElement;
                                            iwQ.RemoveLast();

                                            currentFace.GetPolyEdges(P_SE);
                                            for (int cntr = P_SE.Size, end1 = 0; cntr > end1; cntr--)
                                            {
                                                IwPolyEdge pEdge = P_SE[cntr - 1];
                                                // Edges without a Radial have no face across them to
                                                // grow into, so they are skipped.
                                                if (pEdge.Radial is not null)
                                                {
                                                    IwPolyFace otherFace = pEdge.Radial.PolyFace;
                                                    if (otherFace is not null)
                                                    {
                                                        if (otherFace.IsMarked() == false)
                                                        {
                                                            otherFace.Mark();
                                                            otherFace.GetPolyEdges(NE);

                                                            for (int x = NE.Size, x0 = 0; x > x0; x--)
                                                            {
                                                                IwPolyEdge edge = NE[x - 1];
                                                                IwGeometryUtilities.SegmentPointDistance(edge.StartPoint,edge.EndPoint, centerPoint, out double distance, out double param);

                                                                // if any edge is within a sphere then consider it as an extra surface
                                                                if (distance < radius)
                                                                {
                                                                    iwQ.Add(otherFace);
                                                                    if (onlyIfCompletelyInside)
                                                                    {
                                                                        if (FaceIsInsideOfSphere(otherFace, centerPoint, radius))
                                                                            edgeVertexFaceArray.Add(otherFace);
                                                                    }
                                                                    else
                                                                        edgeVertexFaceArray.Add(otherFace);
                                                                    // Stops at the first close edge, so the face is
                                                                    // queued and added only once.
                                                                    break;
                                                                }

                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The hash array and other temporaries are disposed on the way out; the caller
            // receives edgeVertexFaceArray, which they fill.
            return edgeVertexFaceArray;
        }


        //---------------------------------------------------------------
        public void CreateScreenSpaceGCMForSSBrep(MeshTypes hMeshToCreate, IwSSBrep pMeshData,IwTArray<IwSSFace>faceSubSet, out ScreenSpacePointGCM pointGCM,out ScreenSpaceEdgeGCM edgeGCM)
        {
            VPGASubDObject vpgaSubDObject = this;

    

            
            IwColor silverColor = Global.PlatformSettings.LowValenceVertexColor;
            IwColor edgeColor = Global.PlatformSettings.EdgeStandardColor;


            // Each call creates two new caches and hands them out through the out parameters:
            // edges in the standard edge color and points in the low-valence vertex color.
            edgeGCM = ScreenSpaceEdgeGCM.CreateInFactory(edgeColor, GraphicsCacheObjType.Edges, false);
            pointGCM = ScreenSpacePointGCM.CreateInFactory(silverColor, GraphicsCacheObjType.Points);

            // Both caches take the object's DrawOverReferenceMesh setting at creation time.
            // UpdateScreenSpaceMeshes then fills them from pMeshData and faceSubSet.
            edgeGCM.DrawOverReferenceGeom = vpgaSubDObject.DrawOverReferenceMesh;
            pointGCM.DrawOverReferenceGeom = vpgaSubDObject.DrawOverReferenceMesh;

            UpdateScreenSpaceMeshes(pMeshData, pointGCM, edgeGCM, faceSubSet);
          
        }


        #endregion
    }
}
