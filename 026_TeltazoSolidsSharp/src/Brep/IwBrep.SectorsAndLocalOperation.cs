/*
 * Finds which region of a brep lies on a given side of a face, edge or vertex, and uses that to
 * build local edits of the brep. Classifying a nearby point against a face means finding its
 * closest surface point, then comparing the offset to that point with the surface normal.
 * LocalCurveSector applies this to faces directly. For edges it uses a radial sector search. For
 * vertices it takes a vote over every vertexuse, with AddRegion and GetMaximumVotedRegion keeping
 * the candidate and vote arrays in step. ExtrudeOffsetFaces, LocalOperation and MakeEdgeInFace
 * change this brep's topology: they delete faces, copy faces in from a separately built brep, then
 * blend or sew.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// IwBrep are class that represents a Brep object, which defines a 3-dimensional boundary representation topology.
    /// </summary>
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
        #region Private Helper Methods

        /// <summary>
        /// my_find_sector_of_face
        /// Given a brep and a point on or near a face, find the sector that is pointed to by the surface normal.
        /// </summary>
        public static void my_find_sector_of_face(
            IwFace pFace, IwVector2d? cpUVGuess, IwVector3d crTestPoint,
            out double rdDistance, out IwRegion rpRegionOfSector)
        {
            // The uv of the closest surface point is found in one of two ways: a local solve that
            // starts from the caller's guess, or a global solve when no guess is given.
            IwVector2d uvOnSurface = new IwVector2d();
            if (cpUVGuess.HasValue)
            {
                // Use the uv guess provided
                IwSolution solution = new IwSolution();
                // The local solve minimizes the distance to the test point within the face's uv
                // domain. If it does not converge, the guess itself is used as the foot point
                // instead of failing.
                pFace.Surface.LocalPointSolve(pFace.UVDomain, IwSolverOperationType.Minimize, crTestPoint, cpUVGuess.Value, out bool local_solve_successful, ref solution);
                if (!local_solve_successful)
                {
                    uvOnSurface = cpUVGuess.Value;
                }
                else
                {
                    uvOnSurface = new IwVector2d(solution.m_vStart[0], solution.m_vStart[1]);
                }
            }
            else
            {
                // Do a global solve to find the closest uv on the surface
                IwSolutionArray solution_array = IwSolutionArray.RecycleSolution();
                try
                {
                    // The surface's cache is checked out around the global solve, with its point
                    // test turned off. The inner finally restores the previous setting and checks
                    // the cache back in even if the solve throws.
                    IwSurfaceCacheRef cache = IwSurface.GetSurfaceCacheRef(pFace.Surface);
                    IwAssert.NotNull(cache);
                    IwCacheMgr.CheckOutCache(cache);
                    bool point_test_setting = cache.PointTestEnabled;
                    cache.PointTestEnabled = false;
                    try
                    {
                        pFace.Surface.GlobalPointSolve(
                            pFace.UVDomain,
                            IwSolverOperationType.Minimize,
                            crTestPoint,
                            1e-12,
                            null,
                            IwSolutionRequestedType.All,
                            solution_array);
                    }
                    finally
                    {
                        cache.PointTestEnabled = point_test_setting;
                        IwCacheMgr.CheckInCache(cache);
                    }

                    // An empty solution set asserts, because there is no foot point to use.
                    // Otherwise the first solution's uv is taken as the closest point.
                    if (solution_array.Size < 1)
                    {
                        IwAssert.Fails();
                    }
                    uvOnSurface = new IwVector2d(solution_array[0].m_vStart[0], solution_array[0].m_vStart[1]);
                }
                finally
                {
                    // The solution array came from the recycling pool, so it is handed back here
                    // whether or not the solve succeeded.
                    IwSolutionArray.RecycleSolution(solution_array);
                }
            }

            IwVector3d point_on_surface = new IwVector3d();
            pFace.Surface.EvaluatePoint(uvOnSurface, out point_on_surface);
            // The offset from the foot point to the test point gives both the returned distance
            // and the side of the face. Below 1e-12 the side cannot be determined, so that case
            // asserts.
            IwVector3d surface_normal = crTestPoint - point_on_surface;
            rdDistance = surface_normal.Length();
            if (rdDistance < 1e-12)
            {
                IwAssert.Fails();
            }

            IwVector3d surface_normal_unit = new IwVector3d();
            // The normal is requested as a unit vector oriented with the face. A positive dot
            // product means the test point is on the normal side. Example: normal (0,0,1), foot
            // (0,0,0), test point (0,0,0.01) gives a dot of 0.01, so the upward faceuse's region
            // is returned; at z = -0.01 the mate faceuse's region is returned.
            pFace.Surface.EvaluateNormal(uvOnSurface, true, true, out surface_normal_unit);
            if (surface_normal_unit.Dot(surface_normal) > 0.0)
            {
                rpRegionOfSector = pFace.UpwardFaceuse.Shell.Region;
            }
            else
            {
                rpRegionOfSector = pFace.UpwardFaceuse.OtherFaceuse.Shell.Region;
            }
        }

        /// <summary>
        /// Keeps the two arrays parallel, so votes[i] counts how often regions[i] was seen. The
        /// search matches by reference: a region already present gets one more vote, and a new one
        /// is appended with a single vote.
        /// </summary>
        private static void AddRegion(IwTArray<IwRegion> rglRegionArray, IwTArray<int> rglVotes, IwRegion pRegion)
        {
            for (int i = 0; i < rglRegionArray.Size; i++)
            {
                if (rglRegionArray[i] == pRegion)
                {
                    rglVotes[i]++;
                    return;
                }
            }
            rglRegionArray.Add(pRegion);
            rglVotes.Add(1);
        }

        /// <summary>
        /// Returns null when there are no candidates. Because the comparison is strict, a tie goes
        /// to the earliest region added: votes [2,3,3] select index 1.
        /// </summary>
        private static IwRegion GetMaximumVotedRegion(IwTArray<IwRegion> rglRegionArray, IwTArray<int> rglVotes)
        {
            if (rglRegionArray.Size == 0) return null;

            int maxIndex = 0;
            for (int i = 1; i < rglRegionArray.Size; i++)
            {
                if (rglVotes[maxIndex] < rglVotes[i])
                {
                    maxIndex = i;
                }
            }

            return rglRegionArray[maxIndex];
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Given a local curve, its orientation, and a point on one of its ends where it intersects this brep,
        /// determine the Region of the sector to the outside of the curve.
        /// </summary>
        public void LocalCurveSector(IwCurve crCurve, IwExtent1d crInterval, IwOrientationType eOrientation,
            ref IwPointClass crIntersectionOnBrep, out IwRegion rpRegionOfSector)
        {
            rpRegionOfSector = null;
            // The sample point is moved a short distance along the curve from the end at the
            // intersection, to a point just off the brep. The length MIN_LENGTH is turned into a
            // parameter step by assuming the parameter runs roughly evenly along the curve.
            // Example: tolerance 0.001 gives MIN_LENGTH 0.01. With a length of 2 over [0,4] the
            // step is 0.02, so the new parameter is 0.02, or 3.98 for opposite orientation.
            double MIN_LENGTH = Tolerance * 10.0;

            double curve_length = crCurve.ApproximateLength(crInterval, 10);
            double parameter_step = MIN_LENGTH / curve_length * (crInterval.Max - crInterval.Min);
            double new_parameter = eOrientation == IwOrientationType.SameOrientation ?
                crInterval.Min + parameter_step :
                crInterval.Max - parameter_step;

            IwVector3d new_point = new IwVector3d();
            crCurve.EvaluatePoint(new_parameter, out new_point);

            // How the sample point is classified depends on whether the intersection lies on a
            // face, an edge or a vertex.
            switch (crIntersectionOnBrep.PointClass)
            {
                case IwPointClassType.Face:
                    {
                        IwFace pFace = (IwFace)(crIntersectionOnBrep.ObjectUsed);
                        IwVector2d uv_guess = crIntersectionOnBrep.SurfUVParameter;
                        // The intersection's uv is used as the guess for the local solve, and the
                        // distance output is discarded.
                        my_find_sector_of_face(pFace, uv_guess, new_point, out double _, out rpRegionOfSector);
                    }
                    break;
                case IwPointClassType.Edge:
                    {
                        IwEdge pEdge = (IwEdge)(crIntersectionOnBrep.ObjectUsed);
                        // A wire edge has no faces around it to separate sectors, so the region of
                        // its primary edgeuse's shell is used directly.
                        if (pEdge.IsWire())
                        {
                            rpRegionOfSector = pEdge.PrimaryEdgeuse.Shell.Region;
                            break;
                        }
                        double curve_parameter = crIntersectionOnBrep.CrvParameter;
                        // The radial search runs around the edge at the intersection parameter,
                        // testing the given curve stretch. If it finds no sector edgeuse, the
                        // result is null.
                        pEdge.FindRadialSectorOfCurve(curve_parameter, crCurve, crInterval, eOrientation,
                            true, out IwEdgeuse sector_edgeuse, out IwFaceuse _);
                        if (sector_edgeuse == null)
                        {
                            rpRegionOfSector = null;
                        }
                        else
                        {
                            rpRegionOfSector = sector_edgeuse.Shell.Region;
                        }
                    }
                    break;
                case IwPointClassType.Vertex:
                    {
                        IwVertex pVertex = (IwVertex)(crIntersectionOnBrep.ObjectUsed);
                        // A shell vertex stands alone, so its primary vertexuse's shell gives the
                        // region.
                        if (pVertex.IsShellVertex())
                        {
                            rpRegionOfSector = pVertex.PrimaryVertexuse.Shell.Region;
                        }
                        else
                        {
                            // Otherwise each use of the vertex contributes one candidate region,
                            // and the region with the most votes wins.
                            IwTArray<IwVertexuse> exploded_vertexuses = new IwTArray<IwVertexuse>(64);
                            IwTArray<IwRegion> region_choices = new IwTArray<IwRegion>(64);
                            IwTArray<int> region_votes = new IwTArray<int>(64);
                            pVertex.GetVertexuses(exploded_vertexuses);
                            for (int i = 0; i < exploded_vertexuses.Size; i++)
                            {
                                IwVertexuse pVertexuse = exploded_vertexuses[i];
                                // A vertexuse without an edge is one of three kinds. A shell
                                // vertexuse ends the whole method at once with its shell's region.
                                // A loop vertexuse classifies the sample point against its face by
                                // a global solve, with no guess. Any other kind asserts.
                                if (!pVertexuse.IsEdgeVertexuse())
                                {
                                    if (pVertexuse.IsShellVertexuse())
                                    {
                                        IwShell pShell = pVertexuse.Shell;
                                        rpRegionOfSector = pShell.Region;
                                        return;
                                    }
                                    else if (pVertexuse.IsLoopVertexuse())
                                    {
                                        my_find_sector_of_face(pVertexuse.Faceuse.Face, null, new_point,
                                            out double _, out IwRegion region);
                                        AddRegion(region_choices, region_votes, region);
                                    }
                                    else
                                    {
                                        IwAssert.Fails();
                                    }
                                }
                                else if (pVertexuse.Edgeuse != null)
                                {
                                    IwEdgeuse pEgdeuse = pVertexuse.Edgeuse;
                                    // The edge is searched at one end of its interval: the minimum
                                    // for a same-oriented edgeuse, the maximum for an opposite
                                    // one. Edgeuses whose search finds no sector add no vote.
                                    double edge_parameter = pEgdeuse.Edge.Interval.Min;
                                    if (pEgdeuse.Orientation == IwOrientationType.OppositeOrientation)
                                    {
                                        edge_parameter = pEgdeuse.Edge.Interval.Max;
                                    }
                                    pEgdeuse.Edge.FindRadialSectorOfCurve(edge_parameter, crCurve, crInterval,
                                        eOrientation, true, out IwEdgeuse sector_edgeuse, out IwFaceuse _);
                                    if (sector_edgeuse != null)
                                    {
                                        AddRegion(region_choices, region_votes, sector_edgeuse.Shell.Region);
                                    }
                                }
                            }
                            // This is null when no vertexuse produced a candidate.
                            rpRegionOfSector = GetMaximumVotedRegion(region_choices, region_votes);
                        }
                    }
                    break;
                // Intersection classes other than face, edge or vertex are not handled and assert.
                default:
                    {
                        IwAssert.Fails();
                    }
                    break;
            }
        }

        /// <summary>
        /// Offsets the selected faces, which are part of this local brep operations body. 
        /// </summary>
        public void ExtrudeOffsetFaces(IwTArray<IwFace> faces, double distance)
        {
            // The sign of each face's offset depends on two things: whether its upward faceuse's
            // shell bounds the infinite region, and the faceuse's orientation. An
            // outside-attached, same-oriented face gets +distance, and each change flips the sign.
            IwTArray<double> distances = new IwTArray<double>();
            foreach (IwFace face in faces)
            {
                if (face.UpwardFaceuse.Shell.Region == InfiniteRegion)
                {
                    // Attached to the outside.
                    distances.Add(face.UpwardFaceuse.Orientation == IwOrientationType.SameOrientation ? distance : -distance);
                }
                else
                {
                    // Offset in the opposite direction.
                    distances.Add(face.UpwardFaceuse.Orientation == IwOrientationType.SameOrientation ? -distance : distance);
                }
            }

            IwTArray<IwEdge> lamina_list = new IwTArray<IwEdge>();
            IwTArray<IwFace> faces_to_offset = new IwTArray<IwFace>();
            for (int index = 0; index < faces.Size; index++)
            {
                IwFace pFace = faces[index];
                faces_to_offset.Add(pFace);
            }
            // Only the first face's signed distance is passed to the shell operation, and it
            // applies to the whole selection, so faces must not be empty.
            double new_distance = distances[0];
            IwTArray<IwFace> copied_faces = new IwTArray<IwFace>();

            // The faces are copied into a temporary brep with this brep's tolerance, so the offset
            // is built apart from this brep.
            IwBrep tmp_body = new IwBrep();
            tmp_body.SetTolerance(Tolerance);
            CopyFaces(faces_to_offset, tmp_body, copied_faces);

            IwTArray<IwFace> offset_faces = new IwTArray<IwFace>();

            IwBrep offset_body = null;

            // ShellBrep creates offset_body from the copied faces at the chosen signed distance,
            // with all four option flags false.
            IwOffsetExecutive.ShellBrep(tmp_body, new_distance, false, false, false, false, offset_faces, tmp_body.Tolerance, out offset_body);

            // Collect the radial edgeuses along the perimeter of the faces.
            IwTArray<IwEdgeuse> perimeter_lamina_edgeuses = new IwTArray<IwEdgeuse>();
            // Across each manifold edge, the radial partner of the primary edgeuse is gathered
            // when its face is outside the selection. These edgeuses lie on the border between
            // selected and unselected faces.
            foreach (IwFace pFace in faces)
            {
                foreach (IwEdge pEdge in pFace.GetEdges())
                {
                    if (pEdge.IsManifold())
                    {
                        IwEdgeuse pEdgeuse = pEdge.PrimaryEdgeuse.Radial;
                        IwFace pRadialFace = pEdgeuse.Face;
                        if (!faces.DoesContainElement(pRadialFace))
                        {
                            perimeter_lamina_edgeuses.Add(pEdgeuse);
                        }
                    }
                }
            }

            // The original faces are deleted only after they have been copied, which leaves an
            // opening that the offset faces then fill.
            DeleteFacesAndSurroundingWireEdgesVertices(faces_to_offset, false, false);

            // Finally, copy the offset brep into this local opertions brep.
            IwTArray<IwFace> offset_brep_faces = offset_body.GetFaces();
            IwTArray<IwFace> added_offset_faces = new IwTArray<IwFace>();
            offset_body.CopyFaces(offset_brep_faces, this, added_offset_faces);

            // Lamina edges of the newly added faces are used by a single face. They are the open
            // boundaries that the blend must join to the surrounding faces. AddUnique keeps an
            // edge shared by two added faces from being listed twice.
            foreach (IwFace pFace in added_offset_faces)
            {
                foreach (IwEdge pEdge in pFace.GetEdges())
                {
                    if (pEdge.IsLamina())
                    {
                        bool _ = lamina_list.AddUnique(pEdge);
                    }
                }
            }

            // The settings in force after these assignments are blend type 1, zero strength on
            // both edges, skipped synchronizations, and this brep's tolerance for approximation.
            IwEdgeEdgeBlend edge_edge_blend = new IwEdgeEdgeBlend();

            edge_edge_blend.m_lBlendType = 2;
            edge_edge_blend.m_dStrengthEdge2 = 0.0;
            edge_edge_blend.m_bSkipSyncronizations = true;

            edge_edge_blend.m_lBlendType = 1;
            edge_edge_blend.m_dStrengthEdge1 = 0.0;
            edge_edge_blend.m_dApproximationTol = Tolerance;

            // Each lamina edge is blended with the edge closest to it using the settings above.
            BlendClosestEdges(lamina_list, edge_edge_blend);

            // Sewing runs only when the result is not yet a manifold solid. It uses every
            // processor, and its success flag and gap statistics are not checked.
            bool manifold_test_result = IsManifoldSolid();

            if (!manifold_test_result)
            {
                ParallelOptions parallel_options = new ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount };
                IwSew.SewIntoSolid(this, parallel_options, out bool was_sewing_successful, out int number_of_non_sewable_couplings,
                    out double size_of_largest_gap, out double size_of_smallest_gap);
            }
        }

        #endregion
        /// <summary>
        /// Does a local (in a vicinity) operation on the rFaces to model the solid with analytic surfaces of a simpler type.
        /// </summary>
        /// <param name="rFaces">The faces do change the surface type.</param>
        public void LocalOperation(IwTArray<IwFace> rFaces, IwTArray<IwSurface> rNewSurfaces)
        {
            // Editing must be turned on to edit the Brep.
            bool editing_enabled_default = EditingEnabled;
            // The previous editing state is saved, and the finally block restores it even if the
            // operation throws.
            EditingEnabled = true;

            try
            {
                // Given an array of faces for desired surfaces, determine the new shape for the offset Brep.
                IwTArray<IwFace> all_faces = new IwTArray<IwFace>();
                // surface_array is built parallel to all_faces, so entry i is the target surface
                // for face i.
                GetFaces(all_faces);

                // Create a new surface array that corresponds to the faces.  Use the corresponding surface to the faces for non-selected faces.
                IwTArray<IwSurface> surface_array = new IwTArray<IwSurface>();
                for (int face_index = 0; face_index < all_faces.Size; face_index++)
                {
                    // A selected face takes its replacement from rNewSurfaces at the same index it
                    // has in rFaces, so the two arrays must be parallel.
                    if (rFaces.FindElement(all_faces[face_index], out int index))
                    {
                        IwSurface pNewSurface = rNewSurfaces[index];
                        // Only a surface whose exact type is IwBSplineSurface is replaced by a
                        // newly constructed surface. The SwapUV and Reparameterize below then act
                        // on that new object, while surfaces of other types are changed as passed
                        // in.
                        if (pNewSurface.GetType() == typeof(IwBSplineSurface))
                        {
                            var typed_surface = (IwBSplineSurface)pNewSurface;
                            IwAssert.NotNull(typed_surface);
                            pNewSurface = new IwBSplineSurface(typed_surface);
                        }

                        IwFace pFace = all_faces[face_index];
                        IwExtent2d u_dom = pNewSurface.NaturalUVDomain;
                        IwVector3d new_face_surf_normal = new IwVector3d();
                        IwVector3d current_brep_surf_normal = new IwVector3d();

                        // The normals are compared at the middle of each domain. A negative dot
                        // product, for example (0,0,1) against (0,0,-1), means the new surface
                        // faces the other way, and swapping u and v reverses its normal.
                        pNewSurface.EvaluateNormal(u_dom.Evaluate(0.5, 0.5), true, true, out new_face_surf_normal);

                        IwSurface pSurface = pFace.Surface;
                        pSurface.EvaluateNormal(pFace.UVDomain.Evaluate(0.5, 0.5), true, true, out current_brep_surf_normal);

                        if (current_brep_surf_normal.Dot(new_face_surf_normal) < 0.0)
                        {
                            pNewSurface.SwapUV();
                        }

                        IwExtent2d old_face_u_dom = pSurface.NaturalUVDomain;

                        // When the new surface is created the surface domain may be non-canonical (depending on the method used) and out of alignment with the original surface.
                        // This Reparameterize call restores the proper GeometricAlignment between the trimmed faces and the surfaces.  Also the domain is canonical.
                        pNewSurface.Reparameterize(old_face_u_dom);

                        surface_array.Add(pNewSurface);
                    }
                    else
                    {
                        // Faces that were not selected get a surface produced by
                        // CopyAndAddAnalytics from their current surface.
                        all_faces[face_index].Surface.CopyAndAddAnalytics(out IwSurface pNewSurface);
                        surface_array.Add(pNewSurface);
                    }
                }

                // A face body's bounding box can be used to compute the maximum chord length.
                // This maximum chord length will be used to determine the spherical extent of the offset faces.
                IwExtent3d extent = new IwExtent3d();
                // The sphere bounding the brep's box gives a chord length. Half of it, together
                // with half the tolerance, sets the extent and precision used to create the
                // geometry.
                CalculateBoundingBox(ref extent, false);
                var extentCenter = new IwVector3d();
                extent.ComputeSphereBound(out extentCenter, out var maximum_chord_length);

                IwLocalOperationGeometryCreation my_lopgc = new IwLocalOperationGeometryCreation(
                    maximum_chord_length / 2.0,
                    Tolerance / 2.0,
                    all_faces,
                    surface_array);

                // The offset executive runs in local-operation mode on this brep and takes its new
                // geometry from my_lopgc.
                IwOffsetExecutive my_lion2 = new IwOffsetExecutive(
                    IwOffsetOperationType.LocalOperationOffset,
                    my_lopgc,
                    this);

                IwTArray<IwFace> untouched_faces = new IwTArray<IwFace>();
                // An empty list is passed as the shell faces. The same array is later refilled for
                // the delete and copy steps.
                my_lion2.SetShellFaces(untouched_faces);

                my_lion2.SetExtendConvexEdges(true);

                // The extended offset returns the result in pTmpBrep. The brep returned by
                // GetOffsetBrep is disposed and not used further.
                my_lion2.DoExtendedOffset(out IwBrep pTmpBrep);

                IwBrep my_lop_body = my_lion2.GetOffsetBrep();

                my_lop_body?.Dispose();

                // Now remove the input faces and sew together the local operation body.
                GetFaces(untouched_faces);
                // GetFaces gathers this brep's faces into the array, and those faces are then
                // deleted with their surrounding wire edges and vertices.
                DeleteFacesAndSurroundingWireEdgesVertices(untouched_faces, false, true);

                pTmpBrep.GetFaces(untouched_faces);
                // The faces of the result are gathered and copied into this brep to replace what
                // was deleted.
                pTmpBrep.CopyFaces(untouched_faces, this, null);
            }
            finally
            {
                EditingEnabled = editing_enabled_default;
            }
        }

        /// <summary>
        /// Constructs a new edge from two vertexes, already in the specified face, and stores in a new loop.
        /// Optionally, a UV curve in the face's surface parameterization may be provided.
        /// Also, a tolerance for the edge is passed on to the edge construction.
        /// </summary>
        public void MakeEdgeInFace(IwFace pFace, IwVertex pStartVertex, IwVertex pEndVertex,
            IwCurve p3DCurve, IwCurve pOptUVCurve,
            IwExtent1d crInterval, IwOrientationType eCurveOrientation, double dEdgeTolerance,
            out IwEdge rpNewEdge, out IwLoop rpNewLoop, out IwFace rpNewFace)
        {
            // Editing must be turned on to edit the Brep.
            if (!EditingEnabled)
            {
                // The brep must already be in editing mode, because this method does not turn
                // editing on itself.
                IwAssert.Fails();
            }
            IwAssert.NotNull(pFace);
            rpNewLoop = null;
            rpNewFace = null;
            rpNewEdge = null;

            IwVertexuse start_vertexuse;
            IwVertexuse end_vertexuse;
            // The curve runs from start_parameter to end_parameter. Reversed orientation swaps
            // them: for [0,1], the start vertex is placed at 1 and the end vertex at 0.
            double start_parameter = crInterval.Min;
            double end_parameter = crInterval.Max;
            IwOrientationType opposite_orientation = IwOrientationType.OppositeOrientation;
            if (eCurveOrientation == IwOrientationType.OppositeOrientation)
            {
                start_parameter = crInterval.Max;
                end_parameter = crInterval.Min;
                opposite_orientation = IwOrientationType.SameOrientation;
            }

            IwCurve pUVCurve = pOptUVCurve;

            // The search picks the vertexuse in this face whose sector the curve enters when it
            // leaves the start vertex, and it must find one.
            pFace.FindVertexSector(pStartVertex, p3DCurve, pUVCurve, start_parameter, eCurveOrientation, Tolerance,
                false, out start_vertexuse, out bool _);
            IwAssert.NotNull(start_vertexuse);

            // At the end vertex the search uses the opposite orientation, because there the curve
            // is followed backward from that vertex into the face.
            pFace.FindVertexSector(pEndVertex, p3DCurve, pUVCurve, end_parameter, opposite_orientation, Tolerance,
                false, out end_vertexuse, out bool _);
            IwAssert.NotNull(end_vertexuse);

            // The chosen vertexuses are passed on to the vertexuse-based method, which builds the
            // new edge, loop and, if created, face.
            MakeEdgeInFaceWithVU(pFace, start_vertexuse, end_vertexuse, p3DCurve, pUVCurve,
                crInterval, eCurveOrientation, dEdgeTolerance, false,
                out rpNewEdge, out rpNewLoop, out rpNewFace);
        }
    }
}
