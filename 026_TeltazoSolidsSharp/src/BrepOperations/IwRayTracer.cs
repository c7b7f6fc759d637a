using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Ray tracer over a spatial grid. Each grid cell holds surface hierarchy elements or polygon
    /// tree nodes. Rays step through the cells in order, and the nearest hit along the ray is kept.
    /// </summary>
    public class IwRayTracer
    {
        public double m_dRayTolerance;
        public double m_dRayAccuracy;
        public IwGrid m_pGrid;
        /// <summary>
        /// A value of -1 means no element is skipped. Any other value is compared with the
        /// element's position in the current cell's list, not with a node index.
        /// </summary>
        public int m_pSkipNode;
        /// <summary>
        /// When true, FireRay stops at the first accepted hit instead of continuing to look for the
        /// nearest one.
        /// </summary>
        public bool m_bHitAnyThing;
        public IwTArray<IwSurface> m_sSurfaces = new IwTArray<IwSurface>();
        public IwTArray<IwSurfaceCacheRef> m_sSurfaceCaches = new IwTArray<IwSurfaceCacheRef>();
        public IwLSIGlobalSolverRef m_sLSISolver = new IwLSIGlobalSolverRef();
        public IwTArray<IwPolyBrep> m_sPolyBreps = new IwTArray<IwPolyBrep>();

        /// <summary>
        /// dRayTolerance is passed to each surface hierarchy element as it is added. dRayAccuracy
        /// is the value left in the solver's distance tolerance.
        /// </summary>
        public IwRayTracer(IwGrid pGrid, double dRayTolerance, double dRayAccuracy)
        {

            m_dRayTolerance = dRayTolerance;
            m_dRayAccuracy = dRayAccuracy;
            m_pGrid = pGrid;
            m_pSkipNode = -1; // default to no node skipped
            m_bHitAnyThing = false; // default to find the closest thing hit

            // Initialize the LSI solver for ray tracing
            m_sLSISolver.m_crUVDomain =
                new IwExtent2d(new IwVector2d(-1.7976931348623158e+307, -1.7976931348623158e+307),
                                new IwVector2d(1.7976931348623158e+307, 1.7976931348623158e+307));


            m_sLSISolver.m_crLineInterval = new IwExtent1d(); // default infinite line interval
            m_sLSISolver.m_bRayFire = true;
            // Hack for exact b-rep booleans
            m_sLSISolver.m_dDistanceTolerance = dRayTolerance;
            m_sLSISolver.m_dDistanceTolerance = dRayAccuracy;
        }

        public bool HitAnyThing
        {
            get { return m_bHitAnyThing; }
            set { m_bHitAnyThing = value; }
        }


        /// <summary>
        /// The tracer disposes the grid passed to its constructor, and every surface cache it
        /// created, so neither may be disposed elsewhere.
        /// </summary>
        ~IwRayTracer()
        {
            if (m_pGrid != null)
            {
                m_pGrid.Dispose();
            }

            if (m_sSurfaceCaches != null)
            {
                for (int i = 0; i < m_sSurfaceCaches.Size; ++i)
                    m_sSurfaceCaches[i].Dispose();
            }
        }

        /// <summary>
        /// Walks the grid cells along the ray and keeps the smallest ray parameter found. The three
        /// scratch arrays are refilled at each step, so the caller can reuse them across rays. On a
        /// hit, rSolution.m_vStart[0] holds the ray parameter.
        /// </summary>
        public void FireRay(IwVector3d crRayPoint, IwVector3d crRayVector,
            double dMaxRayParameter, out bool rbRayHitsSomething, ref IwSolution rSolution,
            IwTArray<IwGridElement> rGridElements, IwTArray<double> rMinDistances,
            IwTArray<double> rMaxDistances)
        {
            rbRayHitsSomething = false;

            bool do_hoops_check = true;

            if (m_sPolyBreps.Size > 0)
            {
                for (int i = 0; i < m_sPolyBreps.Size; i++)
                {
                    IwPolyBrep pbrep = m_sPolyBreps[i];
                    for (int j = 0; j < i; j++)
                    {
                        IwPolyBrep pbrep_check = m_sPolyBreps[j];
                    }
                    int ray_mark = pbrep.NewMark();

                }

            }

            m_pGrid.Setup3DDDA(crRayPoint, crRayVector, out do_hoops_check);

            if (do_hoops_check)
                return;

            // Only hits with a parameter below this value are accepted, so dMaxRayParameter caps
            // how far the ray reaches.
            double last_distance = dMaxRayParameter;

            m_sLSISolver.m_pSolutions = new IwSolutionArray(10);

            // Run the DDA algorithm...
            bool bDone = false;
            do
            {
                int[] nhStep = new int[3];

                m_pGrid.Step3DDDA(IwPoint.LARGE_INDEFINITE, out bDone, nhStep, rGridElements,
                    rMinDistances, rMaxDistances);

                // test objects in this grid element
                for (int i = 0; i < rGridElements.Size; i++)
                {

                    // skip this single node, normally will have value only when we are trying
                    // It is indeed unfortunate that we need to do this check here, a real live if
                    // statement in our inner most loop.  However, it is the simplest way to implement
                    // the check.  Also, there is no way to remove this check, the m_bHitAnyThing flag
                    // requires this check.

                    if (rMinDistances[i] > last_distance)
                        continue;

                    IwSolution sol;
                    int node_index = rGridElements[i].m_nodeIndex;
                    IwTreeNode<IwAObject> tn = rGridElements[i].m_pElement as IwTreeNode<IwAObject>;
                    if (m_pSkipNode != -1 && m_pSkipNode == i)
                    {
                        continue; // skip the grid element
                    }

                    // Check if we have face nodes.
                    if (tn.m_eGeometryType == IwNodeGeometryType.Polygon)
                    {
                        // Now we have to do a ptr test for ourselves
                        IwPolyFace p_face = null;
                        my_find_poly_hit(tn, crRayPoint, crRayVector,
                                last_distance, m_bHitAnyThing, p_face);
                        if (p_face != null)
                        {
                            IwVector3d ss = crRayPoint + crRayVector * last_distance;
                            rSolution.m_vStart[0] = last_distance;
                            rSolution.m_vStart[1] = IwPoint.LARGE_INDEFINITE;
                            rSolution.m_vStart[2] = IwPoint.LARGE_INDEFINITE;
                            rSolution.m_vStart[3] = ss.x;
                            rSolution.m_vStart[4] = ss.y;
                            rSolution.m_vStart[5] = ss.z;
                            rSolution.m_lNumObjects = 1;
                            rSolution.m_apObjects[0] = p_face;
                            rbRayHitsSomething = true;
                            if (m_bHitAnyThing)
                                break;
                        }
                        continue;
                    }


                    m_sLSISolver.m_vLinePoint = crRayPoint;
                    m_sLSISolver.m_vLineVector = crRayVector;
                    m_sLSISolver.m_bHasLineInterval = true;
                    // Limit the solve to the part of the ray inside this element, so each element
                    // reports only its own hits.
                    m_sLSISolver.m_crLineInterval = new IwExtent1d(rMinDistances[i], rMaxDistances[i]);

                    // Hack for exact b-rep booleans
                    m_sLSISolver.m_pSolutions.ReSet();

                    m_sLSISolver.m_d3dTolerance = 1e-6;

                    bool dummy;
                    m_sLSISolver.LocalSolveTree(node_index, out dummy);

                    if (m_sLSISolver.m_pSolutions.Size > 0)
                    {
                        sol = m_sLSISolver.m_pSolutions[0];

                        // Accept only hits ahead of the ray origin. The -1e-12 slack lets a hit
                        // exactly at the origin count despite rounding.
                        if (sol.m_vStart[0] < last_distance && sol.m_vStart[0] > -1e-12)
                        {
                            last_distance = sol.m_vStart[0];
                            rSolution.m_vStart.m_dSolutionValue = sol.m_vStart.m_dSolutionValue;
                            rSolution.m_vStart[0] = sol.m_vStart[0];
                            rSolution.m_vStart[1] = sol.m_vStart[1];
                            rSolution.m_vStart[2] = sol.m_vStart[2];
                            rSolution.m_lNumObjects = 1;
                            rSolution.m_apObjects[0] = sol.m_apObjects[0];
                            rbRayHitsSomething = true;
                            if (m_bHitAnyThing)
                                break; // we only need to find something.

                        }
                    }
                }
            } while (!bDone && last_distance >= m_pGrid.m_dRayT);

        }


        /// <summary>
        /// The angle is given in degrees and converted here, so 30 becomes about 0.5236 rad. The
        /// surface and its cache are kept in the tracer's lists, and the finalizer disposes the
        /// caches.
        /// </summary>
        public void AddSurfaceToGrid(IwSurface pSurface, double dChordHeightTolerance,
            double dAngleToleranceDegrees,
            double dAspectRatio3D, double dMaxSideLength3D, double dMinSideLength3D,
            double dMinSideLengthRatioUV)
        {

            IwAObject o = pSurface.SurfaceOwner as IwAObject;
            IwFace pFace = o as IwFace;


            double dAngleToleranceRadians = dAngleToleranceDegrees * Math.PI / 180.0;


            IwSurfaceCacheRef pCache = null;
            IwExtent3d crBounds = new IwExtent3d();


            pCache = new IwSurfaceCacheRef(pSurface, pSurface.NaturalUVDomain,
                            dChordHeightTolerance, dAngleToleranceRadians,
                            dAspectRatio3D,
                            dMaxSideLength3D, dMinSideLength3D,
                            dMinSideLengthRatioUV);
            // The grid bounds come from the full natural UV domain, not from any trimmed region.
            pSurface.CalculateBoundingBox(pSurface.NaturalUVDomain, ref crBounds);



            // Prevent the cache from processing the boundary curve segments.  We now do that
            // in the rendering functions, which then cache the segments that are instanced
            // multiple times.
            pCache.ProcessBoundaryCurvesFlag = false;

            // Track this surface and its cache, so that we can delete them later.
            m_sSurfaces.Add(pSurface);
            m_sSurfaceCaches.Add(pCache);

            // Create the grid element, add it to the grid.
            IwSurfaceHierarchyElement hie = new IwSurfaceHierarchyElement(pSurface, pCache,
                m_dRayTolerance);

            m_pGrid.AddHierarchyElement(hie, crBounds);

        }

        /// <summary>
        /// Only leaf nodes, those with no m_pChild1, go into the grid. Each box is widened by
        /// dExpansionTolerance so rays grazing a node's edge still reach its cell. The Polygon tag
        /// sends FireRay to the polygon test instead of the surface solver.
        /// </summary>
        public void AddPolyBrepToGrid(IwPolyBrep pPolyBrep, double dExpansionTolerance)
        {
            // This pre-edit cache generation is a waste of time for planar polygons...
            pPolyBrep.Notify(IwNotifyOperation.PreEditNotification, null, null);

            IwBrepCache cache = (IwBrepCache)IwCacheMgr.GetOrCreateObjectCache(
                                    IwObjectCacheType.Brep, pPolyBrep);
            IwAssert.NotNull(cache);

            IwTree<IwAObject> tree = cache.SurfaceTree;
            IwAssert.NotNull(tree);

            IwTArray<IwTreeNode<IwAObject>> leaves = new IwTArray<IwTreeNode<IwAObject>>();
            tree.GetAllTreeNodes(leaves);
            for (int i = 0; i < leaves.Size; ++i)
            {
                IwTreeNode<IwAObject> pNode = leaves[i];
                if (pNode.m_pChild1 != null)
                    continue;
                IwExtent3d node_bbox = pNode.m_sBBox;
                node_bbox.ExpandAbsolute(dExpansionTolerance);
                // We've just converted this node to polygons, so we need to
                // mark that somehow.
                pNode.m_eGeometryType = IwNodeGeometryType.Polygon;
                m_pGrid.AddElement(pNode, node_bbox);
            }

            m_sPolyBreps.Add(pPolyBrep);
        }

        /// <summary>
        /// Builds one grid around all breps and poly breps. The grid size comes from the surface
        /// count plus the polygon count divided by 100. For example, 50 surfaces and 8000 polygons
        /// give 130, which is a 20x20x20 grid. Below 100 the grid is 10 per axis, and from 1000 up
        /// it is 40.
        /// </summary>
        public static void CreateRayTracer(IwTArray<IwBrep> crBreps, IwTArray<IwPolyBrep> crPolyBreps,
            IwVector3d crPrimaryVector, int lPerformanceIndex, out IwRayTracer rpNewRayTracer)
        {
            // Calculate a bounding box for the whole model.  We are going to take some
            // liberties with the Grid.CalculateBoundAndSetGridExtent be choosing a much
            // smaller expansion factor.

            IwExtent3d bbox = new IwExtent3d();
            bbox.Init();
            IwBrep brep = null;
            IwTArray<IwSurface> intersectSurfaces = new IwTArray<IwSurface>();
            IwTArray<IwSurface> breps_surfaces = new IwTArray<IwSurface>();
            int i = 0;
            for (i = 0; i < crBreps.Size; i++)
            {
                IwExtent3d brep_bbox = new IwExtent3d();
                brep = crBreps[i];
                brep.CalculateBoundingBox(ref brep_bbox);
                bbox.Union(brep_bbox, ref bbox);

                // Grab the surfaces now.
                brep.GetSurfaces(breps_surfaces);
                int size = intersectSurfaces.Append(breps_surfaces);
            }

            IwTArray<IwPolyFace> intersectPoly = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> polys = new IwTArray<IwPolyFace>();

            for (i = 0; i < crPolyBreps.Size; i++)
            {
                IwExtent3d brep_bbox = new IwExtent3d();
                IwPolyBrep pbrep = crPolyBreps[i];
                pbrep.CalculateBoundingBox(ref brep_bbox);
                bbox.Union(brep_bbox, ref bbox);

                pbrep.GetPolyFaces(polys);
                int p_size = intersectPoly.Append(polys);
            }


            // Determine the grid dimensions.

            int[] grid_dimensions = new int[3];
            if (breps_surfaces.Size + intersectPoly.Size / 100 < 100)
                grid_dimensions[0] = grid_dimensions[1] = grid_dimensions[2] = 10;
            else if (breps_surfaces.Size + intersectPoly.Size / 100 < 1000)
                grid_dimensions[0] = grid_dimensions[1] = grid_dimensions[2] = 20;
            else
            {
                grid_dimensions[0] = grid_dimensions[1] = 40;
                grid_dimensions[2] = 40;
            }

            // Expand by a small amount.
            IwVector3d diag = bbox.DiagonalVector;
            // Widen the box by 1% of its diagonal. A diagonal of 200 adds 2 on every side.
            bbox.ExpandAbsolute(diag.Length() / 100.0);

            // The I world coordinate hack.  The BezierSurfaceIntersect and the SplineCurveIntersect routines
            // sometimes need to create a world coordinate system.  In these cases, there is
            // no way to am easy way to determine how strings the tight tolerances are.
            double dHackTolerance = diag.Length() / 200.0;

            IwGrid pGrid = new IwGrid(bbox, grid_dimensions);
            rpNewRayTracer = new IwRayTracer(pGrid, 1e-8, 1e-10);

            int pl_size = crPolyBreps.Size;
            if (pl_size > 0)
            {
                for (int j = 0; j < pl_size; j++)
                {
                    IwPolyBrep p_brep = crPolyBreps[j];
                    // Each poly brep's node boxes are expanded by 100 times its own tolerance.
                    double tol = p_brep.Tolerance * 100;
                    rpNewRayTracer.AddPolyBrepToGrid(p_brep, tol);
                }
            }

            // Now add all the surfaces to the grid.
            for (int j = 0; j < breps_surfaces.Size; j++)
            {
                IwSurface pSurface = breps_surfaces[j];
                // When a primary vector is given (length above 1e-12), surfaces parallel to it are
                // left out of the grid.
                if (crPrimaryVector.LengthSquared() > 1e-24 &&
                    pSurface.IsParallelToVector(crPrimaryVector))
                    continue;

                IwFace pFace = (IwFace)pSurface.SurfaceOwner;
                if (!(pFace is IwCFace))
                {
                    IwExtent2d uv_limit_extent = new IwExtent2d();
                    bool is_trimmed = false;

                    pFace.FindIfNaturallyTrimmed(out uv_limit_extent, out is_trimmed);

                    // When the limit extent covers the whole natural domain, a plain copy is used.
                    // Otherwise B-spline surfaces are trimmed to the limit extent, and other
                    // surface types are added as they are. Any new surface is registered with the
                    // brep so it is deleted with it.
                    if (is_trimmed)   // Only do this when really required, because it's expensive on the cache
                    {
                        IwExtent2d nat_extent = pSurface.NaturalUVDomain;
                        if (uv_limit_extent.ContainsPoint2d(nat_extent.Min) &&
                                uv_limit_extent.ContainsPoint2d(nat_extent.Max))
                        {
                            // clone the surface, don't trim it
                            pSurface.Copy(out pSurface);
                            pFace.Brep.AddDeletedSurface(pSurface); // delete it when done..
                        }
                        else
                        {
                            IwBSplineSurface pbss = pSurface as IwBSplineSurface;
                            if (pbss != null)
                            {
                                IwBSplineSurface trimmed_pbss = new IwBSplineSurface(pbss);

                                trimmed_pbss.TrimWithDomain(uv_limit_extent);

                                trimmed_pbss.CopyAndAddAnalytics(out pSurface);
                                pFace.Brep.AddDeletedSurface(pSurface); // delete it when done..
                            }
                        }
                    }
                }

                // The performance index selects tessellation settings. Index 1 uses 30 degrees and
                // no aspect limit. Index 2 uses 30 degrees and an aspect ratio of 50. Any other
                // value uses 20 degrees and an aspect ratio of 10.
                if (lPerformanceIndex == 1)
                    rpNewRayTracer.AddSurfaceToGrid(pSurface, dHackTolerance, 30.0,
                        0.0, 0.0, 0.0, 0.001);
                else if (lPerformanceIndex == 2)
                    rpNewRayTracer.AddSurfaceToGrid(pSurface, dHackTolerance, 30.0,
                        50.0, 0.0, 0.0, 0.001);
                else
                    rpNewRayTracer.AddSurfaceToGrid(pSurface, dHackTolerance, 20.0,
                        10.0, 0.0, 0.0, 0.001);


            }
        }

        public IwExtent3d GetBoundingBox()
        {

            return m_pGrid.GetBoundingBox();

        }

        /// <summary>
        /// Tests the polygon faces stored in this node, then repeats the test on each ancestor,
        /// because faces can be stored above the leaf.
        /// </summary>
        public void my_find_poly_hit(IwTreeNode<IwAObject> pNode,
            IwVector3d crRayPoint, IwVector3d crRayVector,
            double rdHitT, bool bHitAnyThing,
            IwPolyFace rpHitFace)
        {
            // This is a specialized version of the poly brep finding code...
            // it's reasonably fast, and much faster than calling the poly brep shooter code.

            IwTArray<IwBoxedNode<IwAObject>> m_pPolyFaceList
                            = new IwTArray<IwBoxedNode<IwAObject>>(128);

            // Get the items from this node

            pNode.GetObjectsInNode(m_pPolyFaceList);

            // Loop through the face list
            for (int i = 0; i < m_pPolyFaceList.Size; i++)
            {
                IwPolyFace pFace = (IwPolyFace)m_pPolyFaceList[i].m_pObject;

                IwAssert.NotNull(pFace);

                // A marked face has already been tested under the current mark, so each face is
                // tried at most once.
                if (pFace.IsMarked())
                    continue; // don't try this more than once

                pFace.Mark();

                // test to see if there is any point in doing the next test
                // by doing a sphere test...

                IwVector3d center;
                double radius;
                pFace.ComputeSphereBound(false, out center, out radius);

                // Squared distance from the face's bounding sphere center to the ray line. This
                // projection is exact only for a unit-length ray vector.
                IwVector3d pCtoRay = center - crRayPoint;
                double normDistance = pCtoRay.Dot(crRayVector);

                IwVector3d projPoint = (crRayPoint + normDistance * crRayVector) - center;
                double lensquared = projPoint.LengthSquared();
                double threshold = radius * radius;

                // If we're outside the proximity sphere of the polygon, we can skip testing it...
                if (lensquared > threshold)
                    continue;

                // Get the point and normal, so we can perform a plane shoot to
                // FIND the exact plane intersection

                IwVector3d plane_normal, test_point;

                pFace.GetNormal(false, false, out plane_normal);

                // Get a point in the plane
                test_point = pFace.OuterLoop.FirstPolyEdge.StartPoint;

                // do line/plane intersection, find the first (and only) intersection
                double t;
                bool is_insane;
                bool ok_line_plane;

                // A thrown exception or an is_insane result from the line-plane test drops this
                // face and moves on to the next.
                try
                {
                    ok_line_plane = IwGeometryUtilities.LinePlaneIntersect(crRayPoint, crRayVector,
                                    test_point, plane_normal, out t, out is_insane);
                    if (is_insane)
                        continue;
                }
                catch
                {
                    continue;
                }

                // get intersect point, check to see if it's INSIDE the polygon...
                IwVector3d pHit_point = crRayPoint + t * crRayVector;


                // Check against the sphere test, because this way we get exact correct behavior...
                double hit_sqdist = pHit_point.DistanceBetweenSquared(center);
                // The actual hit point must also lie inside the bounding sphere before the more
                // costly point-in-polygon test is run.
                if (hit_sqdist > threshold)
                    continue;

                bool inPolygon = false;
                bool onBoundary = true;

                pFace.PointInPolygon(
                        pHit_point,
                        out inPolygon,
                        onBoundary);

                // The same window as FireRay applies: ahead of the origin within -1e-12, and
                // nearer than the current best.
                if ((inPolygon) &&
                     (t < rdHitT) &&
                     (t > -1e-12))
                {
                    rdHitT = t;
                    rpHitFace = pFace;
                    if (bHitAnyThing)
                        return;
                }
            }

            // We're done with the node... go to the next node...
            IwTreeNode<IwAObject> node_ptr = pNode.m_pParent;
            if (node_ptr != null)
            {
                my_find_poly_hit(node_ptr, crRayPoint, crRayVector,
                        rdHitT, bHitAnyThing, rpHitFace);
            }
        }

    };




}
