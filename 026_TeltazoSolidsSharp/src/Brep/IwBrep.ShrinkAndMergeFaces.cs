using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Brep
{
   /// <summary>
   /// Represents a collection of connected topological entities including faces, edges, and vertices.
   /// </summary>
   public partial class IwBrep : IwTopology
   {
      /// <summary>
      /// Sets the tolerance of the brep. With bForceLower, faces, edges and vertices all get
      /// exactly dTolerance.
      /// </summary>
      public void SetTolerance(double dTolerance, bool bForceLower = false)
      {
         // The brep tolerance is always assigned, even if smaller than before; faces, edges and
         // vertices below are only ever raised, never lowered, so entities with larger tolerances
         // keep them.
         m_dTol = dTolerance;

         IwTArray<IwFace> aFaces = IwFace.Bin.RecycleArray();
         IwTArray<IwEdge> aEdges = IwEdge.Bin.RecycleArray();
         IwTArray<IwVertex> aVertices = IwVertex.Bin.RecycleArray();

         // The arrays come from shared recycling bins, so the finally block must hand all three
         // back even if a getter or tolerance setter throws.
         try
         {
            GetFaces(aFaces);

            for (int i = 0; i < aFaces.Size; i++)
            {
               IwFace face = aFaces[i];
               // Raising only: an entity whose tolerance already exceeds the new value keeps it,
               // which preserves gaps that earlier operations recorded as larger.
               if (face.Tolerance < dTolerance || bForceLower)
               {
                  face.Tolerance = dTolerance;
               }
            }

            GetEdges(aEdges);

            for (int i = 0; i < aEdges.Size; i++)
            {
               IwEdge edge = aEdges[i];
               if (edge.Tolerance < dTolerance || bForceLower)
               {
                  edge.Tolerance = dTolerance;
               }
            }

            GetVertices(aVertices);

            for (int i = 0; i < aVertices.Size; i++)
            {
               IwVertex vertex = aVertices[i];
               if (vertex.Tolerance < dTolerance || bForceLower)
               {
                  vertex.Tolerance = dTolerance;
               }
            }
         }
         finally
         {
            IwFace.Bin.RecycleArray(aFaces);

            IwEdge.Bin.RecycleArray(aEdges);

            IwVertex.Bin.RecycleArray(aVertices);
         }
      }

      /// <summary>
      /// Sets a tolerance on the brep based on its bounding box.
      /// </summary>
      public void SetTolerance()
      {
         IwExtent3d bbox = new IwExtent3d();

         CalculateBoundingBox(ref bbox, false);
         double dTol = bbox.DiagonalVector.Length();
         // A diagonal at or below zero (empty or degenerate box) or at least 1.0E+15 (unbounded or
         // garbage extent) falls back to a unit size, so the tolerance becomes 1.0E-05.
         if ((dTol >= 1.0E+15) || (dTol <= 0.0))
         {
            dTol = 1.0;
         }

         // Absolute tolerance is relative to model size: a bounding-box diagonal of 200 gives
         // 1.0E-05 * 200 = 0.002.
         SetTolerance(1.0E-05 * dTol);
      }

      /// <summary>
      /// Sews faces together at common boundaries.
      /// </summary>
      public void SewFaces(
          double d3DSewingTolerance,
          out int rlSewnEdges,
          out int rlLaminaEdges,
          out double rdMaxVertexGap,
          out double rdMaxEdgeGap)
      {
         BrepOperations.IwSew pobjSewjob = new(
             new BrepOperations.IwSewCallBack(),
             d3DSewingTolerance,
             true,
             true);

         pobjSewjob.m_bDoRegionNesting = true;
         // Problems are collected rather than failing the brep, and the result is not validated
         // afterward, so callers must inspect the returned counts and gaps themselves.
         pobjSewjob.m_bIgnoreProblems = true; // Ignore and collect all topology problems, report them, but do not invalidate the brep.
         pobjSewjob.m_bSplitEdgesWithVertices = true;
         pobjSewjob.m_bValidateResult = false;

         // The sewing job may use one worker per logical processor.
         ParallelOptions parOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

         pobjSewjob.DoSewing(this,
                                parOptions,
                                null,
                                null,
                                out rlSewnEdges,
                                out rlLaminaEdges,
                                out rdMaxVertexGap,
                                out rdMaxEdgeGap,
                                false);
      }

      /// <summary>
      /// Shrink edges of the brep if they are greater than the dMaxEdgeGap.
      /// </summary>
      public void ShrinkEdgeGaps(double dMaxEdgeGap)
      {
         IwTArray<IwEdge> aEdges = new();

         GetEdges(aEdges);

         for (int i = 0; i < aEdges.Size; i++)
         {
            IwEdge pEdge = aEdges[i];
            // Only edges whose recorded tolerance exceeds the allowed gap are rebuilt; all others
            // are left untouched.
            if (pEdge.Tolerance > dMaxEdgeGap)
            {
               IwCurve pSpaceCurve = pEdge.Curve;
               IwEdgeuse pEdgeuse = pEdge.PrimaryEdgeuse;
               IwFace pFace = pEdgeuse.Face;
               IwSurface pFaceNatrix = pFace.Surface;

               // A lamina edge has a single face, so its 3D curve is rebuilt from that face's UV
               // trim curve lifted onto the surface, which brings curve and trim into agreement.
               if (pEdge.IsLamina())
               {
                  // Modify the 3D edge location.
                  IwCurve pTrimCurve = pEdgeuse.UVTrimCurve;
                  IwAssert.NotNull(pTrimCurve);

                  // Create a modified spatial edge curve that is in the UV domain 
                  // of the trimming curve.
                  IwCurve pModifiedSpaceCurve = null;
                  pFaceNatrix.LiftCurve(
                      pFace.UVDomain,
                      pTrimCurve,
                      pTrimCurve.NaturalInterval,
                      m_dTol,
                      out double dMaxError,
                      out pModifiedSpaceCurve,
                      true);

                  if (pModifiedSpaceCurve == null)
                  {
                     // A failed lift is treated as invalid data and throws, aborting the whole
                     // loop, unlike the manifold case below, which skips the edge.
                     IwAssert.Throw(IwThrowExceptions.InvalidData);
                  }

                  pEdge.Replace3DCurve(pModifiedSpaceCurve);
                  // Tolerance is shrunk only after the curve is replaced, so it is measured
                  // against the new geometry.
                  pEdge.ShrinkTolerance(m_dTol);
               }
               else if (pEdge.IsManifold())
               {
                  // This edge is manifold.

                  // Modify the spatial edge location and the bordering manifold face trimming curves.

                  IwEdgeuse pRadial = pEdgeuse.Radial;
                  // The manifold edge is recomputed as the intersection of the two bordering
                  // surfaces, giving a new 3D curve and a matching UV trim on each face.
                  IwSurface pRadialNatrix = pRadial.Face.Surface;

                  // Get the vertices from the edge. The edge will change and we'll need the positions later.
                  IwVertex sv = pEdge.StartVertex;
                  // Vertices are taken before the curve is replaced because the intersection has
                  // to run from these fixed endpoints.
                  IwVertex ev = pEdge.GetOtherVertex(sv);

                  IwVector3d[] spaceCurveDerivatives = new IwVector3d[2];
                  // The first derivative at the interval start is passed as the starting direction
                  // estimate for the marching intersection.
                  pSpaceCurve.Evaluate(pEdge.Interval.Min, 1, true, spaceCurveDerivatives);
                  IwVector3d estPt = spaceCurveDerivatives[1];

                  IwCurve spacePatch = null, trimPatch1 = null, trimPatch2 = null;
                  try
                  {
                     Fillet.IwFilletEdge.my_srf_srf_intersection(
                         sv, // start vertex from which to start the intersection in the 3D space
                         ev, // end vertex from which to end the intersection in the 3D space
                         estPt,
                         pFaceNatrix,
                         pRadialNatrix,
                         m_dTol, // tolerance
                         0.3490658503988659, // max angle per iteration (20 degrees)
                         out spacePatch, // intersection curve in 3D
                         out trimPatch1, // intersection curve in surface 1 UV
                         out trimPatch2, // intersection curve in surface 2 UV
                         false);

                     if (spacePatch == null)
                     {
                        // A null intersection result is turned into a failure so the catch block
                        // below handles it like any other intersection error.
                        IwAssert.Fails();
                     }
                  }
                  catch
                  {
                     IwAssert.Message("Could not intersect the edge curve/surfaces.");
                     // Any failure leaves this edge's geometry and tolerance unchanged and moves
                     // on to the next edge.
                     continue;   // Skip shrinking this curve.
                  }

                  pEdge.Replace3DCurve(spacePatch);

                  // Each edgeuse gets the trim from its own face's surface: trimPatch1 belongs to
                  // pFaceNatrix, trimPatch2 to the radial face's surface.
                  pEdgeuse.SetUVTrimCurve(trimPatch1, m_dTol);
                  pRadial.SetUVTrimCurve(trimPatch2, m_dTol);

                  pEdge.ShrinkTolerance(m_dTol);
               }
            }
         }
      }

      /// <summary>
      /// Shrink face UV domains to the minimal extent of their trim curves.
      /// </summary>
      public void ShrinkFaceUVDomains()
      {
         IwTArray<IwFace> aFaces = new();

         GetFaces(aFaces);

         // One extent is reused across faces; CalculateUVDomainFromTrimCurves writes into it on
         // each pass.
         IwExtent2d uvExtent = new();

         for (int faceIndex = 0; faceIndex < aFaces.Size; faceIndex++)
         {
            IwFace face = aFaces[faceIndex];

            try
            {
               face.CalculateUVDomainFromTrimCurves(ref uvExtent);

               IwExtent2d surfDomain = face.Surface.NaturalUVDomain;

               IwVector2d min = uvExtent.Min;
               IwVector2d max = uvExtent.Max;

               // Bounds within 1e-12 of the surface's natural domain are snapped onto it exactly,
               // so round-off in the trim extent never leaves a sliver of unused domain or
               // slightly exceeds it.
               if (Math.Abs(min.x - surfDomain.Min.x) < 1e-12)
               {
                  min.x = surfDomain.Min.x;
               }

               if (Math.Abs(min.y - surfDomain.Min.y) < 1e-12)
               {
                  min.y = surfDomain.Min.y;
               }

               if (Math.Abs(max.x - surfDomain.Max.x) < 1e-12)
               {
                  max.x = surfDomain.Max.x;
               }

               if (Math.Abs(max.y - surfDomain.Max.y) < 1e-12)
               {
                  max.y = surfDomain.Max.y;
               }

               IwExtent2d newDomain = new(min, max);

               face.UVDomain = newDomain;
            }
            catch
            {
            }
         }
      }

      public void ShrinkGeometry()
      {
         // Face domains are shrunk first because the surface trimming below is derived from the
         // union of those domains.
         ShrinkFaceUVDomains();

         IwTArray<IwSurface> aSurfaces = new();
         GetSurfaces(aSurfaces);

         IwTArray<IwFace> aFaces = new();
         for (int s = 0; s < aSurfaces.Size; s++)
         {
            IwSurface pSurface = aSurfaces[s];

            IwFace pOwner = (IwFace)pSurface.SurfaceOwner;

            if (pOwner != null)
            {
               aFaces.ReSet();

               // A composite face shares one surface among several faces, so the surface may only
               // shrink to the union of all their domains.
               if (pOwner is IwCFace pOwnerCFace)
               {
                  pOwnerCFace.GetFaces(aFaces);
               }
               else
               {
                  aFaces.Add(pOwner);
               }

               IwExtent2d faceExtent = new();

               for (int f = 0; f < aFaces.Size; f++)
               {
                  IwFace pFace = aFaces[f];

                  if (f == 0)
                  {
                     faceExtent = pFace.UVDomain;
                  }
                  else
                  {
                     faceExtent.Union(pFace.UVDomain, ref faceExtent);
                  }
               }

               IwExtent2d natrixExtent = pSurface.NaturalUVDomain;

               // The union is clipped to the surface's natural domain so trimming never asks for
               // parameters outside the surface.
               natrixExtent.Intersect(faceExtent, ref faceExtent);

               IwVector2d diag = faceExtent.DiagonalVector;

               // A surface is trimmed only when the used extent spans at least 1e-06 in both u and
               // v; a near-degenerate extent leaves the surface and domains untouched.
               if (!(diag.x < 1e-06) && !(diag.y < 1e-06))
               {
                  pSurface.TrimWithDomain(faceExtent);

                  pOwner.UVDomain = faceExtent;

                  if (pOwner is IwCFace)
                  {
                     // After trimming, each member face domain is clipped to the new extent so
                     // none reaches past the trimmed surface.
                     for (int f = 0; f < aFaces.Size; f++)
                     {
                        IwFace pFace = aFaces[f];

                        IwExtent2d temp = pFace.UVDomain;
                        temp.Intersect(faceExtent, ref temp);
                        pFace.UVDomain = temp;
                     }
                  }
               }
            }
         }

         IwTArray<IwCurve> aSpaceCurves = new();
         GetCurves(aSpaceCurves);

         IwTArray<IwEdge> aEdges = new();
         for (int s = 0; s < aSpaceCurves.Size; s++)
         {
            IwCurve pCurve = aSpaceCurves[s];

            IwEdge pOwner = (IwEdge)pCurve.Owner;

            if (pOwner != null)
            {
               aEdges.ReSet();

               // As with surfaces, a curve shared by a composite edge is trimmed to the union of
               // all member edge intervals, not to a single edge's interval.
               if (pOwner is IwCEdge pOwnerCEdge)
               {
                  pOwnerCEdge.GetEdges(aEdges);
               }
               else
               {
                  aEdges.Add(pOwner);
               }

               IwExtent1d edgeExtent = new();

               for (int e = 0; e < aEdges.Size; e++)
               {
                  IwEdge pEdge2 = aEdges[e];

                  if (e == 0)
                  {
                     edgeExtent = pEdge2.Interval;
                  }
                  else
                  {
                     edgeExtent.Union(pEdge2.Interval, ref edgeExtent);
                  }
               }

               pCurve.Trim(ref edgeExtent);
            }
         }
      }


      //---------------------------------------------------------------------------
      /// <summary>
      /// This method tries to merge Faces in the given IwBrep object. Faces are merged if the boundary of 
      /// the face(s) that they are bounded by is formed by the same surface(s) and the boundary of the two 
      /// surfaces describes only the boundaries of the two faces.
      /// </summary>
      public IwStatus MergeFacesWhenPossible()
      {
         // Faces and edges are deleted and created here, so editing must be on before the loops
         // start.
         EditingEnabled = true;

         int mergeFaceCounter = 0;
         bool noCoincidentSurfacesFound = false;

         // The outer loop alternates merging with sewing and stops only when a sewing pass joins
         // no edges; newly sewn edges can expose further merge candidates.
         while (!noCoincidentSurfacesFound)
         {
            // Tested edges are remembered for the whole outer pass so that restarting the edge
            // scan after a merge does not retest edges that already failed.
            HashSet<IwEdge> aTestedEdges = new();

            bool noCoincidentSurfacesErr = false;

            while (!noCoincidentSurfacesErr)
            {
               // Stays true unless a merge happens; a merge forces a fresh scan because the edge
               // enumeration has been invalidated.
               noCoincidentSurfacesErr = true;

               foreach (var testEdge in GetEdges())
               {
                  if (!aTestedEdges.Contains(testEdge))
                  {
                     aTestedEdges.Add(testEdge);

                     if (testEdge.IsManifold())
                     {
                        IwEdgeuse primaryEdgeuse = testEdge.PrimaryEdgeuse;
                        IwEdgeuse radialEdgeuse = primaryEdgeuse.Radial;

                        IwSurface primarySurface = primaryEdgeuse.Face.Surface;
                        IwSurface radialSurface = radialEdgeuse.Face.Surface;

                        // Edges between two faces on the same surface have nothing to merge.
                        if (primarySurface != radialSurface)
                        {
                           // Check for convex condition
                           testEdge.EvaluatePoint(0.0, out IwVector3d pt1);
                           testEdge.EvaluatePoint(1.0, out IwVector3d pt3);
                           testEdge.EvaluatePoint(0.5, out IwVector3d pt2);

                           IwSurfaceIsoBoundary boundaryA = new(primarySurface, testEdge.Tolerance);
                           IwSurfaceIsoBoundary boundaryB = new(radialSurface, testEdge.Tolerance);

                           bool convexTestA = boundaryA.ArePointsOnSurfaceSide(pt1, pt2, pt3);
                           // The B test is evaluated only when A already passed.
                           bool convexTestB = convexTestA && boundaryB.ArePointsOnSurfaceSide(pt1, pt2, pt3);

                           // Is the transition convex?
                           if (convexTestA && convexTestB)
                           {
                              // Obtain surface mergability from boundaries
                              bool boundaryMergabilityTest = boundaryA.AreMergableBoundaries(boundaryB);

                              if (boundaryMergabilityTest)
                              {
                                 // Attempt to merge common boundaries.
                                 IwSurface mergedSurface = boundaryA.MergeSurfaces(boundaryB);

                                 // If merge operation produces a non-null result, remove surface topology and create a new one.
                                 if (mergedSurface != null)
                                 {
                                    mergeFaceCounter++;

                                    // Progress is reported once every 10 merges.
                                    if (mergeFaceCounter % 10 == 0)
                                    {
                                       IwAssert.WriteLine("Done with merge face %d.\n", mergeFaceCounter);
                                    }

                                    IwTArray<IwFace> aFacesToDelete = new IwTArray<IwFace>();

                                    aFacesToDelete.Add(primaryEdgeuse.Face);
                                    aFacesToDelete.Add(radialEdgeuse.Face);

                                    // Both old faces are removed before the merged surface becomes
                                    // a new face; the new face is unsewn until the sewing step
                                    // below reconnects it.
                                    DeleteFacesAndSurroundingWireEdgesVertices(
                                        aFacesToDelete,
                                        false,
                                        true);

                                    // Create a new face using the merged surface.
                                    CreateFaceFromSurface(
                                        mergedSurface,
                                        mergedSurface.NaturalUVDomain,
                                        out IwFace newFace);


                                    // Ensure that we exit the inner while loop so that we don't screw up because
                                    // the faces and edges have changed.  Restart the testing.
                                    noCoincidentSurfacesErr = false;

                                    // Leaving the enumeration is required because the set of edges
                                    // just changed.
                                    break;  // Get out of the for each edge loop.
                                 }
                              }
                           }
                        }
                     }
                  }
               }
            }

            BrepOperations.IwSew brsw2 = new(
                new BrepOperations.IwFastSewCallback(),
                Tolerance,
                true,
                false);

            ParallelOptions parOptions = new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount };

            brsw2.DoSewing(
                this, // only sew in this brep
                parOptions,
                null,
                null,
                out int nSewnEdges,
                out int nLaminaEdges,
                out double dMaxVertexGap,
                out double dMaxEdgeGap,
                false);

            if (nSewnEdges == 0)
            {
               noCoincidentSurfacesFound = true;
               break;  // Get out of the while !coincidentSurfacesFoundErr loop.
            }
         }

         return IwStatus.Success;
      }

      //---------------------------------------------------------------------------
      /// <summary>
      /// Merge a seam curve on a surface to create composites.
      /// </summary>
      public IwStatus MergeSeamCurveOnSurface(
          IwSurface crSurface,
          IwSrfParamType eSeamParam,
          bool bIsMiddleCurve,
          IwTArray<IwFace> rNewFaces, // The faces created by the splitting procedure
          IwTArray<IwEdge> rNewEdges, // the edges created by the splitting procedure
          bool bClosedSeamCurve,
          bool bFixFaceOrientation,
          IwSurface pTempSurface)
      {
         // Splitting into composites requires both editing and composite creation to be enabled;
         // otherwise nothing is changed.
         if (!EditingEnabled || !MakeComposites)
            return IwStatus.Error;

         IwAssert.IsTrue(crSurface.SurfaceOwner is IwFace);
         IwAssert.NotNull(pTempSurface);
         // The output arrays are cleared first, so they never carry over results from an earlier
         // call.
         rNewFaces.ReSet();
         rNewEdges.ReSet();

         // We are wanting to split along a seam curve on a face taking composites into account.
         IwFace pFace = crSurface.SurfaceOwner as IwFace;
         IwAssert.NotNull(pFace);
         IwAssert.IsTrue(pFace.Brep == this);

         IwExtent2d uvDomain = crSurface.NaturalUVDomain;

         double dTol = pFace.Tolerance;

         // Index 0 selects the u coordinate and 1 the v coordinate of the domain vectors.
         int iseamParam = 0; // Assume eSeamParam is an USP for starters
         if (eSeamParam == IwSrfParamType.VDirection)
            iseamParam = 1; // eSeamParam is actually a VSP

         double dSeamParamValue;
         if (!bIsMiddleCurve)
         {
            dSeamParamValue = uvDomain.Min[iseamParam];
         }
         else
         {
            // A middle seam uses the parameter at the centre of the domain; otherwise the seam
            // lies at the domain minimum.
            dSeamParamValue = uvDomain.Evaluate(0.5, 0.5)[iseamParam];
         }

         IwCurve pSeamCurve = null;

         crSurface.CreateIsoParametricCurve(
             eSeamParam,
             dSeamParamValue,
             dTol,
             out pSeamCurve);

         IwCurve hTrim = null;
         IwExtent1d XHuge = pSeamCurve.NaturalInterval;

         if (bClosedSeamCurve)
         {
            // This classification uses a looser tolerance of 50 times the face tolerance, only to
            // decide whether the seam is truly closed.
            var pSeamClass = new BrepOperations.IwCurveClass(
                pSeamCurve,
                XHuge,
                hTrim,
                50.0 * dTol);

            pFace.CurveOnClassify(
                true,
                pSeamClass,
                true,
                pTempSurface);

            for (int s = 0; s < pSeamClass.Size; s++)
            {
               BrepOperations.IwCurveInterval xIntr = pSeamClass[s];

               // A piece running vertex-to-edge-to-vertex means the seam already coincides with
               // existing boundary, so it is not treated as closed.
               if (xIntr.StartPointClass.PointClass == IwPointClassType.Vertex)
                  if (xIntr.MidPointClass.PointClass == IwPointClassType.Edge)
                     if (xIntr.EndPointClass.PointClass == IwPointClassType.Vertex)
                     {
                        bClosedSeamCurve = false;
                        break;
                     }
            }
         }

         // The main classification uses the face tolerance itself.
         BrepOperations.IwCurveClass pClass = new(
             pSeamCurve,
             XHuge,
             hTrim,
             dTol);

         // If the seam curve is the middle curve, we don't want any
         // intersections so we can see the coincident edges as a single one and
         // we don't want to cut the seam curve.
         //
         if (!bIsMiddleCurve)
         {
            IwTArray<IwVertex> aVertices = new();
            pFace.GetVertices(aVertices);

            pClass.IntersectVertices(
                aVertices,
                crSurface,
                true,
                pTempSurface);

            IwTArray<IwEdge> aEdges = new();
            pFace.GetEdges(aEdges);

            pClass.IntersectEdges(
                    aEdges,
                    crSurface,
                    true,
                    pTempSurface,
                    true);

            // Identify any partial identity intervals that share the same parent
            // edge. Combine them into a single interval.
            //
            IwTArray<IwEdge> aTempIntersectedEdge = new();
            IwTArray<IwVertex> aTempCommonVertex = new();
            for (int s = 0; s < pClass.Size; s++)
            {
               BrepOperations.IwCurveInterval xIntr = pClass[s];

               if (xIntr.StartPointClass.PointClass == IwPointClassType.Edge)
               {
                  // Intervals starting on an edge are merged with the others that share the same
                  // parent edge; the last interval's end is handled with index s + 1.
                  pClass.MergePointClass(s, aTempIntersectedEdge, aTempCommonVertex);
               }

               if (s == (pClass.Size - 1))
                  if (xIntr.EndPointClass.PointClass == IwPointClassType.Edge)
                  {
                     pClass.MergePointClass(s + 1, aTempIntersectedEdge, aTempCommonVertex);
                  }
            }

            // After merging, the classifier is reset to one interval spanning the whole seam curve
            // before the face classification below.
            pClass.SetSize(1);
            pClass[0] = new BrepOperations.IwCurveInterval(XHuge);
            pClass.SetIsClosedSeamCurve(bClosedSeamCurve);
         }

         if (bFixFaceOrientation)
         {
            // Orientation repair runs only on plain faces, not composites, and a failed repair
            // aborts the split.
            if (pFace.GetType() != typeof(IwCFace))
            {
               if (FixBadFaceOrientations(pFace, pTempSurface) != IwStatus.Success)
               {
                  return IwStatus.Error;
               }
            }
         }

         pFace.CurveOnClassify(true, pClass, true, pTempSurface);

         for (int s = 0; s < pClass.Size; s++)
         {
            BrepOperations.IwIntervalPosition nPosition;
            if (pClass.AreCoincidentMaybe(pClass, s, out nPosition))
            {
               pClass.SqueezeInterval(s, nPosition, false);
            }
         }

         pClass.TestForPartialCoincidentEdges(pClass, out double dPos, out var pIntr);
         // A negative position from the partial-coincidence test is treated as an error and
         // nothing is merged.
         if (dPos < 0.0)
         {
            return IwStatus.Error;
         }

         // Merge the faces into a composite and take note of them.
         if (pIntr == null)
         {
            IwTArray<IwEdge> aOldEdges = new IwTArray<IwEdge>();
            pClass.MergeIntervals(rNewFaces, aOldEdges, null);

            for (int s = 0; s < pClass.Size; s++)
            {
               BrepOperations.IwCurveInterval xIntr = pClass[s];

               if (xIntr.MidPointClass.PointClass == IwPointClassType.Edge)
               {
                  if (xIntr.MidPointClass.ObjectUsed is IwEdge pEdge)
                  {
                     // Only edges recorded as old by the merge and lying along the seam are
                     // reported as new edges.
                     if (aOldEdges.FindElement(pEdge, out int eI))
                     {
                        rNewEdges.Add(pEdge);
                     }
                  }
               }
            }
         }

         return IwStatus.Success;
      }
   }
}
