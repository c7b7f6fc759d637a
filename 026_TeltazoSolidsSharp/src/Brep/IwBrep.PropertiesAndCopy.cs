/*
 * Extends IwBrep with property integration, analytic conversion, copying into another brep, and
 * corner-blend setup. ComputePreciseProperties adds up area, volume, mass and an eight-slot moment
 * array in three passes: faces, wire edges and shell vertices. ComputeProperties instead
 * tessellates the brep and hands the work to the resulting poly brep. The two conversion methods
 * send a pre-edit notification, then replace curves or surfaces in place. CopyFaces and CopyEdges
 * build the copies inside the destination brep, while CreateCornerBlend chains the given edgeuses
 * end to end and builds aligned arrays for a static blend builder.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
        #region "Computations"

        /// <summary>
        /// Integrates area, volume, mass and moments over every face, every wire edge and every
        /// shell vertex, adding each contribution into the same out totals. Moment slots 0–3 are
        /// added as computed. Slots 4–7 are also multiplied by the entity's density, so they carry
        /// mass-weighted terms.
        /// </summary>
        public void ComputePreciseProperties(
            double dRelativeAccuracy, IwVector3d crOriginOfComputation, IwMassPropertyBehavior crBehavior, bool useCog,
            out double rdArea, out double rdVolume, out double rdMass, out IwVector3d cog,
            IwTArray<IwVector3d> rMoments)
        {
            // The totals start at zero because every pass below only adds into them.
            rdArea = 0.0;
            rdVolume = 0.0;
            rdMass = 0.0;

            // Clears whatever elements rMoments already holds so the per-entity terms can be added
            // with +=.
            for (int i = 0; i < rMoments.Size; i++)
            {
                rMoments[i] = new IwVector3d(0.0, 0.0, 0.0);
            }

            // Get the bbox limits for the shell
            IwExtent3d bound = new IwExtent3d();
            // The bounding box only supplies a length scale for the face integration tolerance.
            CalculateBoundingBox(ref bound, false);
            IwVector3d diag = bound.DiagonalVector;
            // lenTol is the square of the largest box extent divided by 100. For example, a
            // diagonal of (10, 4, 2) gives 10, then 100 / 100 = 1.0.
            double lenTol = Math.Max(diag.z, Math.Max(diag.x, diag.y));
            lenTol = (lenTol * lenTol) / 100.0;

            // moments is scratch space that each face or edge integration overwrites. rMoments
            // keeps the running sums, so both arrays are sized to the eight slots used below.
            IwTArray<IwVector3d> moments = new IwTArray<IwVector3d>(8);
            moments.SetSize(8);
            rMoments.SetSize(8);
            IwTArray<IwFace> faceList = new IwTArray<IwFace>();
            GetFaces(faceList);
            IwTArray<IwVertex> vertices = GetVertices();

            // cog is the plain average of the vertex points, not weighted by mass. It is used as
            // the integration origin only when useCog is true.
            cog = new IwVector3d();
            foreach (IwVertex v in vertices)
            {
                cog += v.Point;
            }

            cog /= vertices.Size;

            // Holds the two faceuses of the current face; it is refilled for each face.
            IwFaceuse[] fus = new IwFaceuse[2];
            for (int i = 0; i < faceList.Size; i++)
            {
                IwFace face = faceList[i];
                // mp.x is density and mp.y is face thickness. Both default from crBehavior, and a
                // face attribute, when present, replaces both.
                IwVector3d mp = new IwVector3d(crBehavior.m_dDensity, crBehavior.m_dFaceThickness, 0.0);
                IwVector3dAttribute faceProps = (IwVector3dAttribute)face.FindAttribute(201);
                if (faceProps != null)
                {
                    mp = faceProps.GetValue();
                }
                // A density below 1e-12 is treated as 1.0, so mass then equals volume.
                if (mp.x < 1e-12)
                {
                    mp.x = 1.0;
                }
                fus[0] = face.UpwardFaceuse;
                fus[1] = fus[0].OtherFaceuse;
                bool m_is_two_sided = false;
                // A face is two-sided when its two faceuses lie in different regions, meaning the
                // face separates two regions.
                if (fus[0].Shell.Region != fus[1].Shell.Region)
                {
                    m_is_two_sided = true;
                }
                for (int j = 0; j < 2; j++)
                {
                    IwFaceuse fu = fus[j];
                    bool m_do_it = false;
                    bool m_include_orientation = false;
                    // With volume behavior 1, every faceuse is handled as one-sided, so only the
                    // thickened branch below can contribute.
                    if (crBehavior.m_lFaceVolumeBehavior == 1)
                    {
                        m_is_two_sided = false;
                    }
                    // A one-sided face with positive thickness is always counted through its
                    // upward faceuse.
                    if (!m_is_two_sided && mp.y > 1e-12 && j == 0)
                    {
                        m_include_orientation = true;
                    }
                    switch (crBehavior.m_lFaceAreaBehavior)
                    {
                        // Area behavior 0 counts a faceuse only when its own region is not void
                        // and the region on the other side is void.
                        case 0:
                            // Include faces that are on the outside.
                            if (!fu.Shell.Region.IsVoidRegion)
                            {
                                if (fu.OtherFaceuse.Shell.Region.IsVoidRegion)
                                {
                                    m_include_orientation = true;
                                }
                            }
                            break;
                        // Area behavior 1 counts only the upward faceuse; behavior 2 counts both
                        // faceuses.
                        case 1:
                            if (j == 0)
                            {
                                m_include_orientation = true;
                            }
                            break;
                        case 2:
                            m_include_orientation = true;
                            break;
                        default:
                            break;
                    }
                    switch (crBehavior.m_lFaceVolumeBehavior)
                    {
                        // Volume behavior 0 counts any faceuse whose region is not void.
                        case 0:
                            // Include faces that on the outside of the body.
                            if (!fu.Shell.Region.IsVoidRegion)
                            {
                                m_do_it = true;
                            }
                            break;
                        default:
                            break;
                    }

                    double m_fArea, m_fVol;
                    if (m_do_it || m_include_orientation)
                    {
                        // Two-sided faces are integrated with zero thickness, using the faceuse
                        // orientation so each side contributes with its own sign.
                        if (m_is_two_sided)
                        {
                            if (useCog)
                            {
                                fu.Face.ComputePreciseProperties(fu.Orientation, dRelativeAccuracy, cog, lenTol, 0.0, out m_fArea, out m_fVol, moments);
                            }
                            else
                            {
                                fu.Face.ComputePreciseProperties(fu.Orientation, dRelativeAccuracy, crOriginOfComputation, lenTol, 0.0, out m_fArea, out m_fVol, moments);
                            }

                            // Remember total face volume for this face
                            rdVolume += m_fVol;

                            // Remember total face area for this face
                            rdArea += m_fArea;

                            // Remember mass for this face
                            rdMass += m_fVol * mp.x;

                            // Accumulate results in the brep totals.
                            for (int l = 0; l < rMoments.Size; l++)
                            {
                                // Slots 4–7 hold volume-based terms and are multiplied by density;
                                // slots 0–3 hold area-based terms and are added unchanged.
                                if (l > 3)
                                {
                                    rMoments[l] += moments[l] * mp.x;
                                }
                                else
                                {
                                    rMoments[l] += moments[l];
                                }
                            }
                        }
                        else if (mp.y > 1e-12)
                        {
                            IwFace lface = fu.Face;
                            double thickness = mp.y;
                            if (useCog)
                            {
                                lface.ComputePreciseProperties(fu.Orientation, dRelativeAccuracy, cog, lenTol, thickness, out m_fArea, out m_fVol, moments);
                            }
                            else
                            {
                                lface.ComputePreciseProperties(fu.Orientation, dRelativeAccuracy, crOriginOfComputation, lenTol, thickness, out m_fArea, out m_fVol, moments);
                            }

                            // Remember total face volume for this face
                            rdVolume += m_fVol;

                            // Remember total face area for this face
                            rdArea += m_fArea;

                            // Remember mass for this face
                            rdMass += m_fVol * mp.x;

                            // Accumulate results in the brep totals.
                            for (int l = 0; l < rMoments.Size; l++)
                            {
                                if (l > 3)
                                {
                                    rMoments[l] += moments[l] * mp.x;
                                }
                                else
                                {
                                    rMoments[l] += moments[l];
                                }
                            }
                            // Leaves the faceuse loop, so the other faceuse of a thickened face is
                            // never added a second time.
                            break; // We only need one result for unitless
                        }
                    }
                }
            }

            // 2. Wire Bodies
            {
                // Only edges for which IsWire is true contribute; edges bounding faces were
                // already covered by the face pass.
                IwTArray<IwEdge> edgeList = new IwTArray<IwEdge>();
                GetEdges(edgeList);

                for (int i = 0; i < edgeList.Size; i++)
                {
                    IwEdge pEdge = edgeList[i];
                    if (pEdge.IsWire())
                    {
                        double m_fArea, m_fLineLength, m_fVol;
                        // For wire edges, mp.y is a cross-section radius, and the edge is
                        // integrated as a tube of that radius.
                        IwVector3d mp = new IwVector3d(crBehavior.m_dDensity, crBehavior.m_dEdgeCrossSectionRadius, 0.0);
                        IwVector3dAttribute edgeProps = (IwVector3dAttribute)pEdge.FindAttribute(201);
                        if (edgeProps != null)
                        {
                            mp = edgeProps.GetValue();
                        }
                        // The call does not take density, so the density fallback just below still
                        // applies before the mass is added.
                        pEdge.ComputePreciseProperties(dRelativeAccuracy, crOriginOfComputation, mp.y, out m_fLineLength, out m_fArea, out m_fVol, moments);

                        // Set Effective Volume
                        if (mp.x < 1e-12)
                        {
                            mp.x = 1.0;
                        }

                        // Remember total face volume for this face
                        rdVolume += m_fVol;

                        // Remember total face area for this face
                        rdArea += m_fArea;

                        // Remember mass for this face
                        rdMass += m_fVol * mp.x;

                        // The fixed bound of 8 matches the size rMoments was given above.
                        for (int l = 0; l < 8; l++)
                        {
                            if (l > 3)
                            {
                                rMoments[l] += moments[l] * mp.x;
                            }
                            else
                            {
                                rMoments[l] += moments[l];
                            }
                        }
                    }
                }
            }
            // 3. Wire Points
            {
                IwTArray<IwVertex> vertexList = new IwTArray<IwVertex>();
                GetVertices(vertexList);

                for (int i = 0; i < vertexList.Size; i++)
                {
                    IwVertex pVertex = vertexList[i];
                    // Each shell vertex is counted as a sphere of radius mp.y centred on its
                    // point. For example, a radius of 1 gives a volume of about 4.19 and an area
                    // of about 12.57.
                    if (pVertex.IsShellVertex())
                    {
                        double m_fVolSphere, m_fAreaSphere;
                        IwVector3d mp = new IwVector3d(crBehavior.m_dDensity, crBehavior.m_dVertexSphereRadius, 0.0);
                        IwVector3dAttribute vertexProps = (IwVector3dAttribute)pVertex.FindAttribute(201);
                        if (vertexProps != null)
                        {
                            mp = vertexProps.GetValue();
                        }
                        // Set Effective Volume
                        if (mp.x < 1e-12)
                        {
                            mp.x = 1.0;
                        }

                        // CSphere stuff - vol and area
                        m_fVolSphere = 4.0 * Math.PI * Math.Pow(mp.y, 3.0) / 3.0;
                        // A radius of zero adds no area, volume or moments for that vertex.
                        m_fAreaSphere = 4.0 * Math.PI * mp.y * mp.y;

                        // Remember total face volume for this face
                        rdVolume += m_fVolSphere;

                        // Remember total face area for this face
                        rdArea += m_fAreaSphere;

                        // Remember mass for this face
                        rdMass += m_fVolSphere * mp.x;

                        // 0 is Origin
                        IwVector3d pnt = pVertex.Point;
                        // The sphere acts as a point weight at its centre: area weights slots 0–3,
                        // and volume times density weights slots 4–7.
                        rMoments[0] += m_fAreaSphere * pnt;

                        // 1 is covariance
                        rMoments[1] += m_fAreaSphere * (pnt.Multiply(pnt));

                        // 2 is products of inertia
                        rMoments[2] = new IwVector3d(rMoments[2].x + m_fAreaSphere * pnt.y * pnt.z, rMoments[2].y + m_fAreaSphere * pnt.x * pnt.z, rMoments[2].z + m_fAreaSphere * pnt.x * pnt.y);

                        // 3 is moment of inertia
                        rMoments[3] = new IwVector3d(rMoments[3].x + m_fAreaSphere * (pnt.y * pnt.y + pnt.z * pnt.z), rMoments[3].y + m_fAreaSphere * (pnt.x * pnt.x + pnt.z * pnt.z), rMoments[3].z + m_fAreaSphere * (pnt.x * pnt.x + pnt.y * pnt.y));

                        // 4 is volume * center of gravity
                        rMoments[4] += m_fVolSphere * pnt * mp.x;

                        // 5 is volume covariance
                        rMoments[5] += (m_fVolSphere * mp.x) * (pnt.Multiply(pnt));

                        // 6 is products of volume inertia
                        rMoments[6] = new IwVector3d(rMoments[6].x + m_fVolSphere * mp.x * pnt.y * pnt.z, rMoments[6].y + m_fVolSphere * mp.x * pnt.x * pnt.z, rMoments[6].z + m_fVolSphere * mp.x * pnt.x * pnt.y);

                        // 7 is mass inertia
                        rMoments[7] = new IwVector3d(rMoments[7].x + m_fVolSphere * mp.x * (pnt.y * pnt.y + pnt.z * pnt.z), rMoments[7].y + m_fVolSphere * mp.x * (pnt.x * pnt.x + pnt.z * pnt.z), rMoments[7].z + m_fVolSphere * mp.x * (pnt.x * pnt.x + pnt.y * pnt.y));
                    }
                }
            }
        }

        /// <summary>
        /// Approximates the properties by tessellating the brep into a poly brep. The poly brep
        /// computes the results, with dThickness passed on and edge length limited to
        /// dTessMaxEdgeLength.
        /// </summary>
        public void ComputeProperties(IwVector3d crOriginOfComputation, double dThickness, double dTessMaxEdgeLength,
            out double rdArea, out double rdVolume, out IwVector3d barycenter, IwTArray<IwVector3d> inertia)
        {
            // The chord error ratio and chord tolerance are passed as zero, the normal tolerance
            // as 20, and quad output is not requested.
            double relative_chord_error_ratio = 0.0;
            double relative_normal_tol = 20.0,
                   relative_chord_tol = 0.0;
            bool is_quad_output_prefered = false;
            bool statusPolyBrep;
            int m_EulerCharBrep;
            IwPolyBrep pPolyBrep;
            IwTess pTess;
            ConvertToPolyBrep(
                relative_chord_error_ratio, relative_normal_tol, dTessMaxEdgeLength, relative_chord_tol,
                is_quad_output_prefered, false, out statusPolyBrep, out pPolyBrep, out pTess, out m_EulerCharBrep);
            // statusPolyBrep is true when some face failed to tessellate; the partial pPolyBrep is
            // then not used.
            if (statusPolyBrep)
            {
                // On tessellation failure the outputs are set to zero and inertia is left
                // untouched before the assertion.
                rdArea = 0.0;
                rdVolume = 0.0;
                barycenter = new IwVector3d();
                IwAssert.Fails();
                return;
            }
            pPolyBrep.ComputeProperties(crOriginOfComputation, out rdArea, out rdVolume, out barycenter, inertia, dThickness);
        }
        #endregion

        #region "Perform Analytic Conversion"

        /// <summary>
        /// Tries to replace the curve of each CEdge and each remaining edge with an analytic curve.
        /// Curves that are already lines are skipped, and a conversion is only kept when it yields a line.
        /// The edges of a converted CEdge receive the new curve as well.
        /// </summary>
        public void ConvertCurvesToAnalytics(out int rlNum3DCurvesConverted, out int rlNumUVCurvesConverted)
        {
            // Observers are notified before any curve is replaced.
            Notify(IwNotifyOperation.PreEditNotification);

            rlNum3DCurvesConverted = 0;
            rlNumUVCurvesConverted = 0;

            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            GetEdges(edges);
            IwTArray<IwCEdge> cedges = new IwTArray<IwCEdge>();
            GetCEdges(cedges);

            // Collects every edge reached through a CEdge, so the second pass skips it even when
            // no conversion happened there.
            HashSet<IwEdge> edgesWith3DCurves = new HashSet<IwEdge>();

            // Convert curve topologies
            IwCurve analyticCurve = null;
            for (int i = 0; i < cedges.Size; i++)
            {
                // Only attempt curves that are not lines yet
                IwCEdge cedge = cedges[i];
                IwCurve inCurve = cedge.Curve;
                // Curves that are already lines are left alone, and so are the edges of their
                // CEdge; those edges are then retried in the second pass.
                if (!(inCurve is IwLine))
                {
                    inCurve.CreateAnalyticCurve(inCurve.NaturalInterval, out analyticCurve);
                    // Any result that is not a line is disposed and dropped, so only line
                    // replacements are kept.
                    if (analyticCurve != null && !(analyticCurve is IwLine))
                    {
                        analyticCurve.Dispose();
                        analyticCurve = null;
                    }
                    if (analyticCurve != null)
                    {
                        rlNum3DCurvesConverted++;
                        // The old curve is disposed before the CEdge takes the new one and becomes
                        // its owner.
                        inCurve.Dispose();
                        // Replace CEdge curves.
                        cedge.Curve = analyticCurve;
                        analyticCurve.SetOwner(cedge);
                    }
                    // Update single edge curves at the same time to avoid reanalyzing
                    // cedges and resulting in duplicate conversion and pessimistic disposal.
                    cedge.GetEdges(edges);
                    for (int j = 0; j < edges.Size; j++)
                    {
                        IwEdge edge = edges[j];
                        bool inserted = edgesWith3DCurves.Add(edge);
                        if (analyticCurve != null)
                        {
                            // Edges share the CEdge's new curve object but do not become its
                            // owner.
                            edge.Curve = analyticCurve;
                        }
                    }
                }
            }
            // Loop over only the remaining edges, which have no cedges.
            GetEdges(edges);
            for (int i = 0; i < edges.Size; i++)
            {
                IwEdge edge = edges[i];
                // Only edges never reached through a CEdge are tried here, and each such edge owns
                // its new curve.
                if (!edgesWith3DCurves.Contains(edge))
                {
                    IwCurve inCurve = edge.Curve;
                    // Only attempt curves that are not lines yet
                    if (!(inCurve is IwLine))
                    {
                        inCurve.CreateAnalyticCurve(inCurve.NaturalInterval, out analyticCurve);
                        if (analyticCurve != null && !(analyticCurve is IwLine))
                        {
                            analyticCurve.Dispose();
                            analyticCurve = null;
                        }
                        if (analyticCurve != null)
                        {
                            rlNum3DCurvesConverted++;
                            inCurve.Dispose();
                            edge.Curve = analyticCurve;
                            analyticCurve.SetOwner(edge);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the B-spline surface of each face into an analytic surface where possible,
        /// then converts the B-spline curve of each edge into an analytic curve where possible.
        /// </summary>
        public void ConvertSurfacesToAnalytics()
        {
            // Conversion requires editing to be enabled on this brep.
            if (!EditingEnabled)
            {
                IwAssert.Fails();
            }

            Notify(IwNotifyOperation.PreEditNotification);

            // Convert Surface topologies
            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            GetFaces(faces);
            foreach (IwFace iwFace in faces)
            {
                // Only B-spline surfaces are attempted; other surface types are left as they are.
                if (iwFace.Surface is IwBSplineSurface)
                {
                    iwFace.ConvertSurfaceToAnalytics();
                }
            }

            // Convert edge topologies
            IwTArray<IwEdge> edges = new IwTArray<IwEdge>();
            GetEdges(edges);
            // Convert the remaining B-spline edge curves as well
            foreach (IwEdge iwEdge in edges)
            {
                // The edge pass runs after the face pass, and only B-spline edge curves are
                // attempted.
                if (iwEdge.Curve is IwBSplineCurve)
                {
                    iwEdge.ConvertCurveToAnalytics();
                }
            }
        }
        #endregion

        #region "Copying and Moving"
        /// <summary>
        /// Copies each Face in crFacesToCopy, which must belong to this brep, into pDestinationBrep.
        /// If resultingFaces is given, it receives the copied faces.
        /// </summary>
        public void CopyFaces(IwTArray<IwFace> crFacesToCopy, IwBrep pDestinationBrep, IwTArray<IwFace> resultingFaces = null)
        {
            // The merge is disposed when the using block ends, so the copied faces must be looked
            // up inside it.
            using (IwMerge iwMerge = new IwMerge(pDestinationBrep, this, pDestinationBrep.Tolerance, 0.3490658503988659))
            {
                iwMerge.SetKeepOperand(true);
                // Keeps the destination's infinite region, so it can be passed to each MakeFaceuse
                // and restored afterwards.
                IwRegion pniwRegion = pDestinationBrep.InfiniteRegion;

                try
                {
                    // Put the source brep in the "stuff" for the target brep.
                    for (int i = 0; i < crFacesToCopy.Size; i++)
                    {
                        IwFace pFace = crFacesToCopy[i];
                        // Faces from any other brep trigger an assertion.
                        if (pFace.Brep != this)
                        {
                            IwAssert.Fails();
                        }
                        // Detach the infinite region of the target while the face is merged.
                        pDestinationBrep.m_pInfiniteRegion = null;
                        iwMerge.MakeFaceuse(pFace.UpwardFaceuse, pniwRegion);
                    }
                }
                finally
                {
                    // Restore the "disabled" Infinite region
                    pDestinationBrep.m_pInfiniteRegion = pniwRegion;
                }

                // Collect the copied faces.
                if (resultingFaces != null)
                {
                    // The output array is cleared first, then filled in input order. A source face
                    // with no mapped copy is skipped, so the result can be shorter than the input.
                    resultingFaces.ReSet();
                    foreach (IwFace srcFace in crFacesToCopy)
                    {
                        IwFace pCopiedFace = iwMerge.TopologyIntersector.GetBrep(srcFace) as IwFace;
                        if (pCopiedFace != null)
                        {
                            resultingFaces.Add(pCopiedFace);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies each Edge in crEdgesToCopy into pDestinationBrep as a wire edge built from
        /// the edge's trimmed NURBS curve, and notifies observers of each copy.
        /// </summary>
        public void CopyEdges(IwTArray<IwEdge> crEdgesToCopy, IwBrep pDestinationBrep)
        {
            // Walk the Edges.
            for (int i = 0; i < crEdgesToCopy.Size; i++)
            {
                IwEdge pEdge = crEdgesToCopy[i];
                // Get the curve for this edge.
                IwCurve pWireEdgeCurve = pEdge.CreateNURBSTrimmedCurve();
                // Create the new wire for this curve.
                IwEdge pNewWireEdge;
                // The wire is created over the full natural interval of that trimmed curve.
                pDestinationBrep.CreateWireEdgeFromCurve(pWireEdgeCurve, pWireEdgeCurve.NaturalInterval, out pNewWireEdge);
                // Tell interested observers first that the pNewWireEdge was copied from pEdge.
                pEdge.Notify(IwNotifyOperation.CopyNotification, pNewWireEdge);
            }
        }

        #endregion

        /// <summary>
        /// Chains the edgeuses end to end and gathers, for each one, its NURBS curve and, where
        /// tangency is wanted, its UV trim and face surface. The aligned arrays go to
        /// IwBSplineSurface.CreateCornerBlend, which fills rBlendSurfaces.
        /// </summary>
        public void CreateCornerBlend(IwTArray<IwEdgeuse> crEdgeuses, IwTArray<bool> cpOptTangentToFace, double dApproximationTol, double dTangencyTolRadians, IwTArray<IwSurface> rBlendSurfaces)
        {
            // Clears the output before any work.
            rBlendSurfaces.ReSet();
            // A corner blend needs at least two edgeuses.
            if (crEdgeuses.Size < 2)
            {
                IwAssert.Fails();
            }
            IwTArray<IwEdgeuse> edgeuses = new IwTArray<IwEdgeuse>();
            // Works on a copy, so the removals below leave crEdgeuses unchanged.
            int lTempEdgesCount = edgeuses.Append(crEdgeuses);
            // Remember invocation order
            IwTArray<IwEdgeuse> sortedEdgeuses = new IwTArray<IwEdgeuse>();
            IwTArray<IwOrientationType> sortedEdgeusesOrientation = new IwTArray<IwOrientationType>();
            // Remember invocation order
            IwTArray<bool> faceTangent = new IwTArray<bool>();
            if (cpOptTangentToFace != null)
            {
                int lTempArrayCount = faceTangent.Append(cpOptTangentToFace);
            }
            else
            {
                // Without cpOptTangentToFace, every edgeuse asks for tangency: one true per
                // edgeuse.
                faceTangent.InsertAt(0, true, crEdgeuses.Size);
            }

            //change the orientation for all edges
            for (int i = 0; i < edgeuses.Size; i++)
            {
                // An opposite-oriented edgeuse is replaced by its Mate before chaining.
                if (edgeuses[i].Orientation == IwOrientationType.OppositeOrientation)
                {
                    edgeuses[i] = edgeuses[i].Mate;
                }
                // A wire edge has no face to be tangent to, so tangency is turned off for it.
                if (edgeuses[i].Edge.IsWire())
                {
                    faceTangent[i] = false;
                }
            }

            // Sort the edgeuses
            IwTArray<bool> sortedFaceTangent = new IwTArray<bool>();
            // The first edgeuse starts the chain with its own orientation; each later one is
            // matched against the chain's free end.
            sortedFaceTangent.Add(faceTangent[0]);
            sortedEdgeuses.Add(edgeuses[0]);
            sortedEdgeusesOrientation.Add(edgeuses[0].Orientation);
            edgeuses.RemoveAt(0);
            faceTangent.RemoveAt(0);
            double dFactor = 1.0;
            // Each pass appends at most one edgeuse, then either restarts the scan or widens the
            // tolerance.
            while (edgeuses.Size > 0)
            {
                bool match = false;
                for (int i = 0; i < edgeuses.Size; i++)
                {
                    IwEdgeuse eu2 = edgeuses[i];
                    IwEdgeuse eu1 = sortedEdgeuses.LastElement;
                    double parameter = 1.0;
                    // The free end is parameter 1 of the last chained edgeuse, or parameter 0 if
                    // it was recorded as reversed.
                    if (sortedEdgeusesOrientation.LastElement == IwOrientationType.OppositeOrientation)
                    {
                        parameter = 0.0;
                    }
                    IwVector3d pntEu1;
                    IwStatus stat = eu1.NormalizedEvaluate(parameter, false, out pntEu1);
                    IwVector3d pntEu2;
                    stat = eu2.NormalizedEvaluate(0.0, false, out pntEu2);
                    // A start point near the free end links the edgeuse as-is, and the tolerance
                    // factor is reset to 1.
                    if (pntEu2.DistanceBetween(pntEu1) < dApproximationTol * dFactor)
                    {
                        sortedFaceTangent.Add(faceTangent[i]);
                        sortedEdgeuses.Add(edgeuses[i]);
                        sortedEdgeusesOrientation.Add(IwOrientationType.SameOrientation);
                        edgeuses.RemoveAt(i);
                        faceTangent.RemoveAt(i);
                        match = true;
                        dFactor = 1.0;
                        break;
                    }
                    stat = eu2.NormalizedEvaluate(1.0, false, out pntEu2);
                    // An end point near the free end links the edgeuse reversed.
                    if (pntEu2.DistanceBetween(pntEu1) < dApproximationTol * dFactor)
                    {
                        sortedFaceTangent.Add(faceTangent[i]);
                        sortedEdgeuses.Add(edgeuses[i]);
                        sortedEdgeusesOrientation.Add(IwOrientationType.OppositeOrientation);
                        edgeuses.RemoveAt(i);
                        faceTangent.RemoveAt(i);
                        match = true;
                        dFactor = 1.0;
                        break;
                    }
                }
                // The factor grows 1, 2.5, 6.25, 15.625, 39.0625, 97.65625, 244.140625. The
                // assertion fires when a pass at 244.140625 also finds no match.
                if (match == false && dFactor > 100.0)
                {
                    IwAssert.Fails();
                }
                if (match == false)
                {
                    dFactor *= 2.5;
                }
            }

            IwTArray<IwBSplineCurve> uvCurves = new IwTArray<IwBSplineCurve>();
            IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
            IwTArray<IwSurface> surfaces = new IwTArray<IwSurface>();
            for (int i = 0; i < sortedEdgeuses.Size; i++)
            {
                // Set up the edge
                IwEdgeuse pEdgeuse = sortedEdgeuses[i];
                IwEdge pEdge = pEdgeuse.Edge;
                IwCurve pCurve;
                // Works on a copy of the edge curve trimmed to the edge's interval, so the edge's
                // own curve is not changed.
                pEdge.Curve.Copy(out pCurve);
                IwExtent1d extent = pEdge.Interval;
                pCurve.Trim(ref extent);
                curves.Add(pCurve.GetNURBS(true));
                if (sortedFaceTangent[i] == false)
                {
                    // Nulls keep the UV-curve and surface arrays aligned by index with the curves
                    // when an edgeuse has no tangency.
                    uvCurves.Add(null);
                    surfaces.Add(null);
                }
                else
                {
                    // Set up the uv trim curve
                    IwCurve pUVTrim = pEdgeuse.UVTrimCurve;
                    // An existing UV trim is copied; otherwise one is created from the edgeuse.
                    // Either way it is converted to NURBS below.
                    if (pUVTrim != null)
                    {
                        IwCurve pUVTrimCopy;
                        pUVTrim.Copy(out pUVTrimCopy);
                        pUVTrim = (IwBSplineCurve)pUVTrimCopy;
                    }
                    else
                    {
                        double dInteriorTOPLTolToler;
                        pEdgeuse.CreateUVTrimCurve(out dInteriorTOPLTolToler, out pUVTrim);
                    }
                    if (pUVTrim == null)
                    {
                        IwAssert.Fails();
                    }
                    uvCurves.Add(pUVTrim.GetNURBS(true));

                    // Set up the surfaces
                    IwFace pFace = pEdgeuse.Face;
                    IwAssert.NotNull(pFace);
                    // The face's surface itself is added, not a copy.
                    surfaces.Add(pFace.Surface);
                }
            }
            // Add the last element to the front.
            curves.InsertAt(0, curves.LastElement);
            curves.RemoveLast();
            sortedEdgeusesOrientation.InsertAt(0, sortedEdgeusesOrientation.LastElement);
            sortedEdgeusesOrientation.RemoveLast();
            uvCurves.InsertAt(0, uvCurves.LastElement);
            uvCurves.RemoveLast();
            surfaces.InsertAt(0, surfaces.LastElement);
            surfaces.RemoveLast();

            // Create the blending surfaces.
            IwBSplineSurface.CreateCornerBlend(curves, sortedEdgeusesOrientation, uvCurves, surfaces, dApproximationTol, dTangencyTolRadians, rBlendSurfaces);
        }
    }
}
