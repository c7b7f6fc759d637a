/*
 * Splits a polygon face into quads by growing rows inward from its boundary edges, and falls back
 * to planar triangulation when no edge can carry a quad. Each edge is numbered through UserIndex1,
 * which indexes three parallel lists: priority, generation and still-to-process. Every edge
 * created later takes the next free index, so all three lists must grow together. Each pass picks
 * the pending edge with the lowest priority and builds an offset quad or triangle on it, snapping
 * its corners to nearby vertices and rejecting it if its sides would cross existing edges. Faces
 * split off by a new edge are pushed on a stack and refined in turn, collected in rNewFaces, and
 * copied to rNewInteriorFaces when none of their edges is an original boundary edge.
 */
using System;
using System.Collections.Generic;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon {
  public partial class IwPolyFace : IwListOwner, ITreeObject, IDisposable, IIdentifiable
  {
    /// <summary>
    /// dQuadSize sets the offset distance of each row, and bMaximizeQuads pushes side points out to
    /// that full distance instead of to the offset line. Both output arrays are cleared first, and
    /// with fewer than three edges they stay empty. The face is edited in place through its
    /// PolyBrep, and the UserIndex1 of every edge handled here is overwritten.
    /// </summary>
    public void TessellatePolygonWithQuads( 
      double dQuadSize, bool bMaximizeQuads, 
      IwTArray<IwPolyFace> rNewFaces, IwTArray<IwPolyFace> rNewInteriorFaces )
    {
      rNewFaces.ReSet();
      rNewInteriorFaces.ReSet();

      IwPolyFace pf = this;
      const double dMinAtteration = 2.0;
      IwPolyLoop newLoop;

      // Temporary variables.
      IwTArray<IwPolyVertex> aAddedVertices = new IwTArray<IwPolyVertex>(256);
      IwTArray<IwPolyEdge> aAddedEdges = new IwTArray<IwPolyEdge>(32);
      IwTArray<IwPolyFace> aNewFaces = new IwTArray<IwPolyFace>(32);
      IwTArray<IwPolyEdge> aIntEdgeArray = new IwTArray<IwPolyEdge>(32);
      IwTArray<IwVector3d> aIntPtArray = new IwTArray<IwVector3d>(64);
      IwTArray<IwPolyEdge> aPolyEdges = new IwTArray<IwPolyEdge>(256);
      pf.GetPolyEdges(aPolyEdges);
      if (aPolyEdges.Size < 3)
        return;

      IwTArray<IwPolyEdge> aEdgesInTriBuffer = new IwTArray<IwPolyEdge>(256);
      // Used as a set, since key and value are always the same edge. It holds chosen edges whose
      // new side edge split the face, and is handed to FindVerticesInTriangle and
      // TriangulatePlanar.
      Dictionary<IwPolyEdge, IwPolyEdge> mapSpecialEdgesMap = new Dictionary<IwPolyEdge, IwPolyEdge>();

      bool bTessellationFailed = false;

      IwExtent3d extent3d = new IwExtent3d();
      pf.CalculateBoundingBox(ref extent3d);

      IwVector3d normal = new IwVector3d();
      // This normal of the starting face is only used for the corner angles that feed edge
      // priorities; geometry checks later use each current face's own normal.
      pf.GetNormal(true, false, out normal);

      // Parallel lists indexed by an edge's UserIndex1: priority (0 means "recompute"), generation
      // (0 for edges of the starting face, parent + 1 for edges built from a chosen edge), and
      // whether the edge may still be chosen.
      IwTArray<Int32> aPriorities = new IwTArray<Int32>(512);
      IwTArray<Int32> aGenerations = new IwTArray<Int32>(512);
      IwTArray<bool> aPolyEdgesToProcess = new IwTArray<bool>(512);
      // Spatial tree over the starting face's box; both halves of every new edge are added below
      // so IntersectSegment, FindVerticesInTriangle and ClosestVertex see the current edges.
      IwTree<IwPolyEdge> tree = new IwTree<IwPolyEdge>(extent3d);
      pf.GetPolyEdges(aPolyEdges);
      double maxEdge = 0.0, avgEdge = 0.0;
      int polyEdgeCount = aPolyEdges.Size;

      for (int iEdge = 0; iEdge < aPolyEdges.Size; iEdge++)
      {
        IwPolyEdge pe = aPolyEdges[iEdge];
        // The position in this first edge list becomes the edge's slot in the three parallel
        // lists.
        pe.UserIndex1 = iEdge;
    
        aPriorities.Add(0);

        IwPolyEdge pePrev = pe.CWPolyEdge;
        IwPolyVertex ev = pe.StartVertex;
        IwExtent3d xpe = new IwExtent3d(ev.Point);
        
        xpe.AddPoint3d(pe.EndPoint);
        // Boxes are grown by the edge tolerance so tree queries within tolerance of an edge still
        // find it.
        xpe.ExpandAbsolute(pe.Tolerance);
        tree.AddToSpatialTree(xpe, pe);

        IwVector3d u0 = pe.StartPoint;
        IwVector3d u1 = pe.EndPoint;
        // maxEdge normalises the length term of the priority, so that term stays near 0..180 for
        // edges of the starting face.
        double dUDist = u0.DistanceBetween(u1);
        if (dUDist > maxEdge)
          maxEdge = dUDist;

        avgEdge = avgEdge + dUDist;

        aPolyEdgesToProcess.Add(true);
        aGenerations.Add(0);
      }

      avgEdge = avgEdge / aPolyEdges.Size;
      avgEdge = dQuadSize;
      if (maxEdge > 2.0 * avgEdge)
        avgEdge = maxEdge * 0.75;

      IwVector3d dbgNorm = new IwVector3d();

      // Faces waiting to be refined, used as a stack: the last pushed face is processed next.
      IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>(32);
      faces.Add(pf);
      while (faces.Size > 0)
      {
        IwPolyFace face = faces.LastElement;
        faces.RemoveLast();

        // Keeps refining the same face, one chosen edge per pass, until it has at most four edges.
        while (!bTessellationFailed)
        {
          face.GetPolyEdges(aPolyEdges);

          if (aPolyEdges.Size == 3)
            break;

          if (aPolyEdges.Size <= 4)
          {
            break;
          }

          // Vertices touched by the previous pass got new edges, which changes the corner angles
          // there, so their edges in this face get a fresh priority and may be chosen again.
          for (int iCount = 0; iCount < aAddedVertices.Size; iCount++)
          {
            aAddedVertices[iCount].GetPolyEdgesOfFace(face, aAddedEdges);
            for (int iAE = 0; iAE < aAddedEdges.Size; iAE++)
            {
              IwPolyEdge pe = aAddedEdges[iAE];
              aPriorities[pe.UserIndex1] = 0;
              aPolyEdgesToProcess[pe.UserIndex1] = true;
            }
          }
          aAddedVertices.ReSet();

          int iEdgeLowestPriority = 0;
          // s_largeCount serves as the "no candidate" value. If it is still s_largeCount after the scan, no edge
          // could be chosen.
          int lowestPriority = s_largeCount;
    
          // Picks the lowest priority among edges still allowed; on a tie the first one in edge
          // order wins.
          for (int iEdge = 0; iEdge < aPolyEdges.Size; iEdge++)
          {
            IwPolyEdge pe = aPolyEdges[iEdge];
            if (!aPolyEdgesToProcess[pe.UserIndex1])
              continue;

            IwPolyEdge pePrev = pe.CWPolyEdge;
            IwPolyEdge peNext = pe.CCWPolyEdge;

            IwPolyVertex vStart = pePrev.StartVertex;
            IwPolyVertex vEnd = peNext.StartVertex;

            IwPolyEdge peMerge = null;

            // Priority is computed lazily: integer corner angles at the edge's start and end, plus
            // 60 × (this edge + both neighbours) / maxEdge, plus 3600 per generation. Example:
            // corners 90 and 90 and a combined length equal to maxEdge give 90 + 90 + 60 = 240.
            if (aPriorities[pe.UserIndex1] == 0)
            {
              int priority = 0;

              double prevAngle, nextAngle, convCritLocal;
              bool bPrevCky = pe.IsConvexCorner(normal, out prevAngle, out convCritLocal);
              bool bNextCky = peNext.IsConvexCorner(normal, out nextAngle, out convCritLocal);
              priority += (int)prevAngle;
              priority += (int)nextAngle;
              IwVector3d s = pe.StartPoint;
              IwVector3d e = pe.EndPoint;
              double len = s.DistanceBetween(e);
              len += pePrev.Length() + peNext.Length();
              priority += (int)(60.0 * len / maxEdge);
              // The generation term dominates, so a generation-1 edge (at least 3600) is only
              // chosen once no boundary edge with a sum near 240 remains.
              priority += (int)(3600.0 * aGenerations[pe.UserIndex1]);
              aPriorities[pe.UserIndex1] = priority;
        }

            if (aPriorities[pe.UserIndex1] < lowestPriority)
            {
              lowestPriority = aPriorities[pe.UserIndex1];
              iEdgeLowestPriority = iEdge;
            }
          }

          // No edge is left to choose, so the rest of this face is triangulated and the pieces go
          // to the output; continue re-enters the loop on the same face.
          if (lowestPriority == s_largeCount)
          {
            IwStatus rval = face.TriangulatePlanar(aNewFaces, mapSpecialEdgesMap);
            int total = rNewFaces.Append(aNewFaces);
            continue;
          }

          IwPolyEdge pe0 = aPolyEdges[iEdgeLowestPriority];
          int peGeneration = aGenerations[pe0.UserIndex1];

          IwVector3d ptOn0 = pe0.StartPoint;
          IwVector3d ptOn1 = pe0.EndPoint;

          IwVector3d binorm = pe0.ComputeBinormal();

          IwVector3d u = ptOn1 - ptOn0;
          // A zero-length edge cannot give a direction, so it is excluded for now.
          if (u.LengthSquared() < 1.0e-24)
          {
            aPolyEdgesToProcess[pe0.UserIndex1] = false;
            continue;
          }
          u.Unitize();
          binorm.Unitize();

          IwVector3d midPt0 = (ptOn1 + ptOn0)/2.0;
          
          // The offset line runs through this point, parallel to pe0 and dQuadSize away along the
          // edge's binormal.
          IwVector3d ptOff = binorm * dQuadSize;
          IwVector3d midPtOff = midPt0 + ptOff;

          IwPolyEdge pe1 = pe0.CCWPolyEdge;
          IwPolyVertex ev1 = pe1.EndVertex;

          IwPolyEdge pe3 = pe0.CWPolyEdge;
          IwPolyVertex ev3 = pe3.StartVertex;

          IwVector3d edgeNorm1 = pe1.ComputeBinormal();
          IwVector3d edgeNorm3 = pe3.ComputeBinormal();

          face.GetNormal(false, false, out dbgNorm);
          IwVector3d e2 = pe1.EndPoint - ptOn1;

          double ang0;
          double ang1, convCrit;

          bool e0cky = pe0.IsConvexCorner(dbgNorm, out ang0, out convCrit);
          bool e1cky = pe1.IsConvexCorner(dbgNorm, out ang1, out convCrit);
          
          edgeNorm1.Unitize();
          edgeNorm3.Unitize();

          // Side directions bisect pe0's binormal and the neighbour's binormal; a near-zero sum
          // means opposing neighbours, so the edge is skipped.
          IwVector3d aVec = binorm + edgeNorm3;
          if (aVec.LengthSquared() < 1.0e-24)
          {
            aPolyEdgesToProcess[pe0.UserIndex1] = false;
            continue;
          }
          aVec.Unitize();

          IwVector3d bVec = binorm + edgeNorm1;
          if (bVec.LengthSquared() < 1.0e-24)
          {
            aPolyEdgesToProcess[pe0.UserIndex1] = false;
            continue;
          }
          bVec.Unitize();

          // Above 280 the corner is strongly reflex, and the bisector would lean the side away
          // from the edge, so the side goes straight along the binormal.
          if (ang0 > 280.0)
                      aVec = binorm;
          if (ang1 > 280.0)
                      bVec = binorm;

          double t0, t1;
          // t0 is the distance along aVec (a unit vector) to where the side ray meets the offset
          // line.
          if (!IwGeometryUtilities.LineLineClosestPoint(ptOn0, aVec, midPtOff, u, out t0, out t1))
            IwAssert.Fails();

          IwVector3d off0 = ptOn0 + aVec * t0;
          if (bMaximizeQuads)
          {
            off0 = ptOn0 + aVec * dQuadSize;
          }

          if (!IwGeometryUtilities.LineLineClosestPoint(ptOn1, bVec, midPtOff, u, out t0, out t1))
            IwAssert.Fails();

          IwVector3d off1 = ptOn1 + bVec * t0;
          if (bMaximizeQuads)
            off1 = ptOn1 + bVec * dQuadSize;

          double ref_length = (ptOn0.DistanceBetween(off0) + ptOn1.DistanceBetween(off1))/2.0;

          IwPolyVertex merge0 = null, merge1 = null;
          bool bTopEdge = false;
          IwTArray<IwVector3d> isectArray = IwVector3d.Bin.RecycleArray();

          try
          {
            // When both side segments cross and the two corners together exceed 270, the quad
            // collapses into a triangle whose apex is the crossing point.
            IwGeometryUtilities.SegmentSegmentIntersect(ptOn0, off0, ptOn1, off1, 1.0e-6, isectArray);
            if (isectArray.Size > 0 && ang0 + ang1 > 270.0)
            {
              off0 = isectArray[0];
              off1 = off0;
              bTopEdge = true;
            }
          }
          finally
          {
            IwVector3d.Bin.RecycleArray(isectArray);
          }

          // A sharp start corner (under 140) reuses the previous edge: the quad's start side
          // becomes that edge, and the far side is re-aimed at the line through its start vertex
          // parallel to pe0.
          if (ang0 < 140.0)
          {
            bTopEdge = false;
            merge0 = pe3.StartVertex;
            off0 = merge0.Point;

            double len1 = ptOn0.DistanceBetween(off0);
            if (!IwGeometryUtilities.LineLineClosestPoint(ptOn1, bVec, off0, u, out t0, out t1))
              IwAssert.Fails();

            off1 = ptOn1 + bVec * t0;

            IwVector3d pe3Pt = pe3.CWPolyEdge.StartPoint;

            // If that far point lands within a tenth of the side length of the vertex before, the
            // quad closes onto it and uses two existing edges.
            if (pe3Pt.DistanceBetween(off1) < len1 / 10.0)
        {
              merge1 = pe3.CWPolyEdge.StartVertex;
              off1 = merge1.Point;
            }
            else if (bMaximizeQuads)
            {
              double len0 = ptOn0.DistanceBetween(off0);
              double len1b = ptOn0.DistanceBetween(ptOn1);
              // Caps the far side near the reused side. Example: len0 = 1, edge length 2,
              // dQuadSize 5 give lenBar 0.2 and a side of min(5, 1.2) = 1.2.
              double lenBar = Math.Min(len0, len1b) * 0.2;
              double lenQuadMax = Math.Min(dQuadSize, len0 + lenBar);
              off1 = ptOn1 + bVec * lenQuadMax;
            }
          }
          
          // Mirror of the case above for a sharp end corner, reusing the next edge; the start side
          // is re-aimed only when it was not already merged.
          if (ang1 < 140.0)
          {
            bTopEdge = false;
            merge1 = pe1.EndVertex;
            off1 = merge1.Point;
            double len0 = ptOn1.DistanceBetween(off1);

            if (merge0 == null && IwGeometryUtilities.LineLineClosestPoint(ptOn0, aVec, off1, u, out t0, out t1))
            {
              off0 = ptOn0 + aVec * t0;

              IwVector3d pe1Pt = pe1.CCWPolyEdge.EndPoint;

              if (pe1Pt.DistanceBetween(off0) < len0 / 10.0)
              {
                merge0 = pe1.CCWPolyEdge.EndVertex;
                off0 = merge0.Point;
              }
              else if (bMaximizeQuads)
              {
                double len0b = ptOn0.DistanceBetween(ptOn1);
                double lenBar = Math.Min(len0, len0b) * 0.2;
                double lenQuadMax = Math.Min(dQuadSize, len0 + lenBar);
                off0 = ptOn0 + aVec * lenQuadMax;
              }
            }
          }
          
          double scale0 = 1.0;
          // Boundary edges (generation 0) shrink an unmerged side to keep clear of the nearest
          // edge hit by the side extended to three times its length.
          if (merge0 == null && peGeneration == 0)
          {
            IwVector3d seg0Vec = off0 - ptOn0;
            IwVector3d seg0ExtEnd = ptOn0 + seg0Vec* 3.0;
            face.IntersectSegment(ptOn0, seg0ExtEnd,
              face.Tolerance, aIntPtArray, aIntEdgeArray, tree);
            double closestDist = 3.0;
            bool bClosestIntersectIsBorder = false;

            for (int iInt = 0; iInt < aIntPtArray.Size; iInt++)
            {
              IwVector3d vi = aIntPtArray[iInt];

              double dist;
              // dist is read as a multiple of the side vector, so the 3.0 start value matches the
              // end of the extended segment, and hits at the side's own start (under 1e-6) are
              // ignored.
              IwGeometryUtilities.LineClosestPoint(ptOn0, seg0Vec, vi, out dist);
              if( dist < closestDist && dist > 1.0e-6)
            {
                closestDist = dist;
                if (aGenerations[aIntEdgeArray[iInt].UserIndex1] == 0)
                  bClosestIntersectIsBorder = true;
            else
                bClosestIntersectIsBorder = false;
              }
            }

            // Example: the nearest hit lies on a generation-0 edge at 1.2, so scale0 becomes 0.4;
            // on an inner edge it becomes 0.6. Without a hit, 3.0 gives 1.5 or 0.999.
            if (closestDist > 0.05)
            {
              if (bClosestIntersectIsBorder)
                scale0 = 0.333 * closestDist;
              else
                scale0 = 0.5 * closestDist;
            }
          }

          if (merge1 == null && peGeneration == 0)
          {
            IwVector3d seg1Vec = off1 - ptOn1;
            IwVector3d seg1ExtEnd = ptOn1 + seg1Vec * 3.0;
            face.IntersectSegment(ptOn1, seg1ExtEnd,
              face.Tolerance, aIntPtArray, aIntEdgeArray, tree);
            double closestDist = 3.0;
            bool bClosestIntersectIsBorder = false;

            for (int iInt = 0; iInt < aIntPtArray.Size; iInt++)
            {
              IwVector3d vi = aIntPtArray[iInt];

              double dist;
              IwGeometryUtilities.LineClosestPoint(ptOn1, seg1Vec, vi, out dist);
              if (dist < closestDist && dist > 1.0e-6)
            {
                closestDist = dist;
                if (aGenerations[aIntEdgeArray[iInt].UserIndex1] == 0)
                  bClosestIntersectIsBorder = true;
            else
                bClosestIntersectIsBorder = false;
            }
          }

            if (closestDist > 0.05)
            {
              // scale0 is shared with the block above; when both run, the value found here is the
              // one applied to both sides.
              if (bClosestIntersectIsBorder)
                scale0 = 0.333 * closestDist;
              else
                scale0 = 0.5 * closestDist;
            }
          }

          // Scaling is applied only when it shrinks, and only to sides not snapped to an existing
          // vertex.
          if (scale0 < 1.0)
          {
            if (merge0 == null)
            {
              off0 = ptOn0 + scale0*(off0 - ptOn0);
            }
            if (merge1 == null)
            {
              off1 = ptOn1 + scale0 * (off1 - ptOn1);
            }
          }

          // Inner edges instead snap the start side to an existing vertex within half of min(edge
          // length, side length), excluding the far end of the next edge.
          if (merge0 == null && peGeneration > 0)
          {
            ref_length = ptOn0.DistanceBetween(off0);
            double len = Math.Min(ptOn0.DistanceBetween(ptOn1), ref_length) / 2.0;
            face.ClosestVertex(off0, len, out IwPolyEdge peClosest);
            if (peClosest != null && peClosest.StartVertex != ev1)
            {
              merge0 = peClosest.StartVertex;
              off0 = merge0.Point;

              // Snapping onto pe0's own start vertex turns the piece into a triangle, so both top
              // corners take that vertex.
              if (merge0 == pe0.StartVertex)
              {
                off0 = off1;
                merge1 = merge0;
                bTopEdge = true;
              }
            }
          }

          if (merge1 == null && peGeneration > 0)
          {
            ref_length = ptOn1.DistanceBetween(off1);
            double len = Math.Min(ptOn0.DistanceBetween(ptOn1), ref_length) / 2.0;
            face.ClosestVertex(off1, len, out IwPolyEdge peClosest);
            if (peClosest != null && peClosest.StartVertex != ev3)
            {
              merge1 = peClosest.StartVertex;
              off1 = merge1.Point;
              // Mirror case: snapping onto pe0's end vertex turns the piece into a triangle on
              // that vertex.
              if (merge1 == pe0.EndVertex)
              {
                bTopEdge = true;
                merge0 = merge1;
                off1 = off0;
              }
            }
          }

          // A piece that is still a quad collapses to a triangle when its sides cross or its top
          // is too short: under 1/20 of the mean side length, or 1/2 for inner edges. Example:
          // sides 1.0, top 0.04 collapses.
          if( !bTopEdge )
          {
            IwTArray<IwVector3d> isects = IwVector3d.Bin.RecycleArray();
            try
            {
              IwGeometryUtilities.SegmentSegmentIntersect(ptOn0, off0, ptOn1, off1, 1.0e-6, isects);
              int size = isects.Size;
              if (size == 0)
              {
                IwVector3d off0Pt = off0, off1Pt = off1;
                double offLen = off0Pt.DistanceBetween(off1Pt);
                ref_length = (ptOn0.DistanceBetween(off0) + ptOn1.DistanceBetween(off1))/ 2.0;

                if (offLen < ref_length / 20.0)
                  size = 1;
                if (aGenerations[pe0.UserIndex1] > 0)
                {
                  if (offLen < ref_length / 2.0)
                    size = 1;
                }
              }
              if (size > 0)
              {
                bTopEdge = true;
                // When both corners are snapped, the one at the smaller angle is kept as the apex;
                // otherwise the apex is the snapped vertex or the midpoint of the top.
                if (merge0 != null && merge1 != null)
                {
                  if (ang0 < ang1)
                    merge1 = null;
                       else
                    merge0 = null;
                }
                if (merge0 != null)
                {
                  off1 = off0;
                  merge1 = merge0;
                }
                else if (merge1 != null)
                {
                  off0 = off1;
                  merge0 = merge1;
                }
                else
                {
                  off0 = (off0 + off1) / 2.0;
                  off1 = off0;
                }
              }
            }
            finally
            {
              IwVector3d.Bin.RecycleArray(isects);
            }
          }

          // A triangle whose apex is not yet joined to pe0's ends may instead be turned back into
          // a quad by reusing the neighbour edge at the smaller corner under 175.
          if (bTopEdge)
          {
            IwPolyEdge existPE0 = null, existPE1 = null;
            if (merge0 != null)
              merge0.FindPolyEdgeBetween(pe0.StartVertex, out existPE0);
            if (merge1 != null)
              merge1.FindPolyEdgeBetween(pe0.EndVertex, out existPE1);

            bool bMergeV0 = false, bMergeV1 = false;
            if( existPE0 == null && existPE1 == null)
            {
              if (ang0 < ang1 && ang0 < 175.0)
              {
                bMergeV0 = true;
              }
              else if (ang1 < ang0 && ang1 < 175.0)
          {
                bMergeV1 = true;
              }
            }
            else if (existPE0 == null)
            {
              if (ang0 < 175)
                bMergeV0 = true;
            }
            else if (existPE1 == null)
            {
              if (ang1 < 175)
                bMergeV1 = true;
            }

            if( bMergeV0 )
            {
              bTopEdge = false;
              merge0 = pe3.StartVertex;
              off0 = merge0.Point;
              IwVector3d mergeVec = pe3.CWPolyEdge.ComputeBinormal();
              mergeVec.Unitize();

              IwVector3d aVec2 = edgeNorm3 + mergeVec;

              // The far side is shortened to where it meets the bisector leaving the reused
              // vertex, but only when that point lies before the current side end and clearly past
              // that vertex.
              if (existPE1 == null)
              {
                if (aVec2.LengthSquared() > 1.0e-12)
                {
                aVec2.Unitize();

                  double len1;
                  IwGeometryUtilities.LineClosestPoint(ptOn1, bVec, off1, out len1);
                  double s0, s1;
                if (IwGeometryUtilities.LineLineClosestPoint(off0, aVec2, ptOn1, bVec, 
                    out s0, out s1) && s1 < len1 && s0 > 0.01)
                {
                  off1 = ptOn1 + bVec * s1;
                  merge1 = null;
                }
                }
              }
            }
            else if (bMergeV1)
            {
              bTopEdge = false;
              merge1 = pe1.EndVertex;
              off1 = merge1.Point;
              IwVector3d mergeVec = pe1.CCWPolyEdge.ComputeBinormal();
              mergeVec.Unitize();
              IwVector3d aVec2 = edgeNorm1 + mergeVec;
              if (existPE0 == null)
              {
                if (aVec2.LengthSquared() > 1.0e-12)
                {
                  aVec2.Unitize();
                double l0a;
                  IwGeometryUtilities.LineClosestPoint(ptOn0, aVec, off0, out l0a);
                  double s0, s1;
                if (IwGeometryUtilities.LineLineClosestPoint(off1, aVec2, ptOn0, aVec, 
                    out s0, out s1) && s1 < l0a && s0 > 0.01)
                {
                  off0 = ptOn0 + aVec * s1;
                  merge0 = null;
                }
              }
            }
          }
          }

          // Both corners on one vertex always means a triangle, however that was reached.
          if (merge0 != null && merge0 == merge1)
            bTopEdge = true;

          IwPolyEdge peTri = null;
          // One vertex inside the lower triangle becomes the start corner; more than one means the
          // piece cannot fit, so the edge is skipped.
          face.FindVerticesInTriangle(ptOn0, ptOn1, off0, tree, mapSpecialEdgesMap, aEdgesInTriBuffer, out peTri);
          if (aEdgesInTriBuffer.Size > 0)
          {
            if (aEdgesInTriBuffer.Size == 1)
            {
              merge0 = peTri.StartVertex;
              off0 = merge0.Point;
            }
            else
            {
              aPolyEdgesToProcess[pe0.UserIndex1] = false;
              continue;
            }
          }

          if (!bTopEdge)
      {
            // For a quad the upper triangle is tested too, with the same snap-or-skip rule for the
            // end corner.
            face.FindVerticesInTriangle(ptOn1, off1, off0, tree, mapSpecialEdgesMap, aEdgesInTriBuffer, out peTri);
            if (aEdgesInTriBuffer.Size > 0)
            {
              if (aEdgesInTriBuffer.Size == 1)
              {
                merge1 = peTri.StartVertex;
                off1 = merge1.Point;
        }
              else
              {
                aPolyEdgesToProcess[pe0.UserIndex1] = false;
                continue;
        }
      }
          }

          // Any crossing of a new side (or the top of a quad) with an existing edge rejects the
          // piece for this edge.
          face.IntersectSegment(ptOn0, off0, face.Tolerance, aIntPtArray, aIntEdgeArray, tree);
          if (aIntPtArray.Size > 0.0)
          {
            aPolyEdgesToProcess[pe0.UserIndex1] = false;
            continue;
          }

          face.IntersectSegment(ptOn1, off1, face.Tolerance, aIntPtArray, aIntEdgeArray, tree);
          if (aIntPtArray.Size > 0.0)
          { 
            aPolyEdgesToProcess[pe0.UserIndex1] = false;
            continue;
          }
          
          if (!bTopEdge)
          {
            face.IntersectSegment(off0, off1, face.Tolerance, aIntPtArray, aIntEdgeArray, tree);
            if (aIntPtArray.Size > 0.0)
            {
              aPolyEdgesToProcess[pe0.UserIndex1] = false;
              continue;
            }
          }

          bool splitEdge = false;
          // Unsnapped corners become new isolated vertices inside the face; splitEdge records that
          // the end corner was created here.
          if (merge0 == null)
          {
            if (bTopEdge && merge1 != null)
              IwAssert.Fails();

            face.MakeSingleVertexLoop(off0, face.Tolerance, out IwPolyVertex newVertex0, out IwPolyEdge newEdge0, out IwPolyLoop newVertexLoop0);
            IwAssert.NotNull(newVertex0);
            merge0 = newVertex0;
          }
          if (!bTopEdge)
          {
          if (merge1 == null)
            {
            splitEdge = true;
              face.MakeSingleVertexLoop(off1, face.Tolerance, out IwPolyVertex newVertex1, out IwPolyEdge newEdge1, out IwPolyLoop newVertexLoop1);
              IwAssert.NotNull(newVertex1);
              merge1 = newVertex1;
            }
          }
          else
          {
            merge1 = merge0;
          }

          bool modFace = false;
          // Joins the start corner to pe0's start unless an edge already links them. The new edge
          // and its radial share one new slot, so all three lists must be appended here.
          if (merge0 != pe0.StartVertex)
          {
            merge0.FindPolyEdgeBetween(pe0.StartVertex, out pe3);
            if (pe3 == null)
            {
              aAddedVertices.Add(merge0);
              aAddedVertices.Add(pe0.StartVertex);

              face.PolyBrep.MakeEdgeInFace(face, merge0, pe0.StartVertex,
                face.Tolerance, out pe1, out newLoop, out pf, false, false);
              modFace = true;

              IwAssert.NotNull(pe1);
              pe1.Radial.UserIndex1 = aPriorities.Size;
              pe1.UserIndex1 = aPriorities.Size;
              aPriorities.Add(0);
              aPolyEdgesToProcess.Add(true);
              aGenerations.Add(aGenerations[pe0.UserIndex1] + 1);

              // Priorities of the edges next to both halves of the new edge are reset, since their
              // corner angles changed.
              aPriorities[pe1.Radial.CWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.CCWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.Radial.CCWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.CWPolyEdge.UserIndex1] = 0;

              IwExtent3d Xpe1 = new IwExtent3d(pe1.StartPoint);
              Xpe1.AddPoint3d(pe1.EndPoint);
              Xpe1.ExpandAbsolute(pe1.Tolerance);
              tree.AddToSpatialTree(Xpe1, pe1);

              IwExtent3d Xpe1Rad = new IwExtent3d(pe1.Radial.StartPoint);
              Xpe1Rad.AddPoint3d(pe1.Radial.EndPoint);
              Xpe1Rad.ExpandAbsolute(pe1.Radial.Tolerance);
              tree.AddToSpatialTree(Xpe1Rad, pe1.Radial);

              // When MakeEdgeInFace returns a face, the face was split: the new face is recorded
              // and both faces are pushed. Every edge is re-enabled, and a freshly created end
              // corner is removed because the quad is rebuilt from the remaining pieces.
              if (pf != null)
              {
                if (!mapSpecialEdgesMap.ContainsKey(pe0))
                  mapSpecialEdgesMap.Add(pe0, pe0);

                rNewFaces.Add(pf);
                faces.Add(pf);
                faces.Add(face);

              for (int iCopy = 0; iCopy < aPolyEdgesToProcess.Size; iCopy++)
          {
                  aPolyEdgesToProcess[iCopy] = true;
                }
              if (splitEdge)
                face.PolyBrep.DeleteVertexLoop(merge1);
              continue;
              }
        }
          }

          // Same joining step for the end corner and pe0's end; a split here also re-enables every
          // edge and restarts the pass.
          if (merge1 != pe0.EndVertex)
          {
            merge1.FindPolyEdgeBetween(pe0.EndVertex, out pe3);
            if (pe3 == null)
            {

              aAddedVertices.Add(merge1);
              aAddedVertices.Add(pe0.EndVertex);

              face.PolyBrep.MakeEdgeInFace(face, merge1, pe0.EndVertex,
                face.Tolerance, out pe1, out newLoop, out pf, false, false);
              modFace = true;
              IwAssert.NotNull(pe1);

              pe1.Radial.UserIndex1 = aPriorities.Size;
              pe1.UserIndex1 = aPriorities.Size;

              aPriorities.Add(0);
              aPolyEdgesToProcess.Add(true);
              aGenerations.Add(aGenerations[pe0.UserIndex1]+1);

              aPriorities[pe1.Radial.CWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.CCWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.Radial.CCWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.CWPolyEdge.UserIndex1] = 0;

              IwExtent3d Xpe1 = new IwExtent3d(pe1.StartPoint);
              Xpe1.AddPoint3d(pe1.EndPoint);
              Xpe1.ExpandAbsolute(pe1.Tolerance);
              tree.AddToSpatialTree(Xpe1, pe1);

              IwExtent3d Xpe1Rad = new IwExtent3d(pe1.Radial.StartPoint);
              Xpe1Rad.AddPoint3d(pe1.Radial.EndPoint);
              Xpe1Rad.ExpandAbsolute(pe1.Radial.Tolerance);
              tree.AddToSpatialTree(Xpe1Rad, pe1.Radial);

              if (pf != null)
          {
                if (!mapSpecialEdgesMap.ContainsKey(pe0))
                  mapSpecialEdgesMap.Add(pe0, pe0);

                rNewFaces.Add( pf);
                faces.Add(pf);
                faces.Add(face);

                for (int iCopy = 0; iCopy < aPolyEdgesToProcess.Size; iCopy++)
      {
                  aPolyEdgesToProcess[iCopy] = true;
                }
            continue;
              }
          }
        }

          // Closes a quad with its top edge; corners closer than dQuadSize/1000 are treated as a
          // failure.
          if (!bTopEdge)
          {
            merge1.FindPolyEdgeBetween(merge0, out pe1);
            if (pe1 == null)
            {
              aAddedVertices.Add(merge0);
              aAddedVertices.Add(merge1);

              IwVector3d mergePt = merge0.Point;
              if (mergePt.DistanceBetween(merge1.Point) < dQuadSize / 1000.0)
                IwAssert.Fails();

              face.PolyBrep.MakeEdgeInFace(face, merge0, merge1,
                face.Tolerance, out pe1, out newLoop, out pf, false, false);
              IwAssert.NotNull(pe1);
              IwPolyEdge pve = null;

              IwVector3d p1 = pe1.StartPoint;
              IwVector3d p2 = pe1.EndPoint;
              double len = p1.DistanceBetween(p2);

              pe1.Radial.UserIndex1 = aPriorities.Size;
              pe1.UserIndex1 = aPriorities.Size;
              aPriorities.Add(0);
              aPolyEdgesToProcess.Add(true);
              aPriorities[pe1.Radial.CWPolyEdge.UserIndex1] = 0;
                aPriorities[pe1.CCWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.Radial.CCWPolyEdge.UserIndex1] = 0;
              aPriorities[pe1.CWPolyEdge.UserIndex1] = 0;

              // Example with dMinAtteration 2: for an inner edge with dQuadSize 1, a top longer
              // than 2 (say 2.5) is split at its midpoint, giving a new vertex at 1.25 for later
              // rows.
              if (aGenerations[pe0.UserIndex1] > 0 && len > dQuadSize * dMinAtteration)
              {
                IwVector3d midPt = new IwVector3d();
                pe1.EvaluatePoint(0.5, out midPt);

                face.MakeVertexSplitPolyEdge(pe1, midPt, out pve, out IwPolyVertex nvl);

                IwExtent3d xpve = new IwExtent3d(pve.StartPoint);
                xpve.AddPoint3d(pve.EndPoint);
                xpve.ExpandAbsolute(pve.Tolerance);
                tree.AddToSpatialTree(xpve, pve);

                IwExtent3d xpveRad = new IwExtent3d(pve.Radial.StartPoint);
                xpveRad.AddPoint3d(pve.Radial.EndPoint);
                xpveRad.ExpandAbsolute(pve.Radial.Tolerance);
                tree.AddToSpatialTree(xpveRad, pve.Radial);
              }

              modFace = true;
              if (pf != null)
          {
                if (!mapSpecialEdgesMap.ContainsKey(pe0))
                  mapSpecialEdgesMap.Add(pe0, pe0);

                rNewFaces.Add(pf);
                faces.Add(pf);
              }

              // The generation for the top edge's slot is appended only now, yet still before the
              // split edge takes the next slot, so all three lists stay aligned.
              aGenerations.Add(aGenerations[pe0.UserIndex1] + 1);


              IwExtent3d xpe0 = new IwExtent3d(pe1.StartPoint);
              xpe0.AddPoint3d(pe1.EndPoint);
              xpe0.ExpandAbsolute(pe1.Tolerance);
              tree.AddToSpatialTree(xpe0, pe1);

              IwExtent3d xpe0Rad = new IwExtent3d(pe1.Radial.StartPoint);
              xpe0Rad.AddPoint3d(pe1.Radial.EndPoint);
              xpe0Rad.ExpandAbsolute(pe1.Radial.Tolerance);
              tree.AddToSpatialTree(xpe0Rad, pe1.Radial);

              if (pve != null)
              {
                pve.Radial.UserIndex1 = aPriorities.Size;
                pve.UserIndex1 = aPriorities.Size;

                aPriorities.Add(0);
                aPolyEdgesToProcess.Add(true);
                aGenerations.Add(aGenerations[pe0.UserIndex1] + 1);
              }
            }
          }

          // An edge that produced no new edge is not chosen again until a split re-enables it.
          if (!modFace)
          {
            aPolyEdgesToProcess[pe0.UserIndex1] = false;
          }
        }
      }

      IwTArray<IwPolyEdge> holes = new IwTArray<IwPolyEdge>(16);

      // Only faces split off here are checked; a face counts as interior unless one of its edges
      // has generation 0.
      for (int iFace = 0; iFace < rNewFaces.Size; iFace++)
      {
        IwPolyFace fc = rNewFaces[iFace];
        fc.GetPolyEdges(holes);
        bool bInt = true;
        for (int iE = 0; iE < holes.Size; iE++)
        {
          int index = holes[iE].UserIndex1;
          // Edges whose index lies outside the lists, for example ones from triangulation that
          // never got a slot here, do not affect the decision.
          if (index >= 0)
          {
            if (index < aGenerations.Size)
            {
              if (aGenerations[index] == 0)
              {
                bInt = false;
                break;
              }
            }
          }
        }

        if (bInt)
          rNewInteriorFaces.Add(fc);
      }
    }
  }
}
