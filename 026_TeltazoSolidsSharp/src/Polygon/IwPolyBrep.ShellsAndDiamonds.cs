using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Teltazo.SolidsSharp.Polygon {
  /// <summary>
  /// Class IwPolyBrep.
  /// Implements the <see cref="Core.IwListOwner" />
  /// </summary>
  /// <seealso cref="Core.IwListOwner" />
  public partial class IwPolyBrep : IwListOwner {

    /// <summary>
    /// Repeatedly deletes any face that has both a non-manifold edge and a lamina edge.
    /// </summary>
    public void RemoveFacesWithLaminaAndNonManifoldEdges() {
      // The edges array is reused for every face; GetPolyEdges is expected to refill it on each
      // call.
      IwTArray<IwPolyEdge> edges = IwPolyEdge.CreateArray();
      while (true) {
        var polyfaces_to_be_deleted = IwPolyFace.CreateArray();
        foreach (var polyface in GetPolyFaces()) {
          bool hasLamina = false;
          bool hasNonManifold = false;
          polyface.GetPolyEdges(edges);
          foreach (var edge in edges) {
            if (edge.IsLamina()) hasLamina = true;

            if (edge.IsNonManifold()) hasNonManifold = true;
          }

          // A face is deleted only when it has both kinds of edge at once. A face with only lamina
          // edges, or only non-manifold edges, is kept.
          if (hasLamina && hasNonManifold) {
            polyfaces_to_be_deleted.Add(polyface);
          }
        }

        // we have to do this repeatedly in case we have say 2 faces that have
        // both lamina and non manifold after we have already deleted some
        // faces, ie they could have been together with a third face
        if (polyfaces_to_be_deleted.Size == 0)
          break;

        // Deleting faces changes the state of the edges next to them, so the whole face list is
        // scanned again until a pass finds nothing to delete.
        DeleteNonManifoldPolyFaces(polyfaces_to_be_deleted);
      }
    }

    /// <summary>
    /// Resets regions to be just one region.
    /// Builds non-manifold shells from the poly faces.
    /// </summary>
    public void BuildNonManifoldRegionsAndShells() {
      var polyfaces = GetPolyFaces();

      if (polyfaces.Size == 0)
        return;

      IwTArray<IwPolyRegion> polyregions = new IwTArray<IwPolyRegion>(); GetPolyRegions(polyregions);

      // make sure the polyfaces have built normals
      UpdateNormalsAndPoints();

      foreach (IwPolyFace polyface in polyfaces) {
        // disconnect from old shells
        polyface.PolyShell.Remove(polyface);
      }

      IwTArray<IwPolyShell> old_Polyshells = new IwTArray<IwPolyShell>();

      foreach (IwPolyRegion polyregion in polyregions) {
        polyregion.GetPolyShells(old_Polyshells);
        foreach (var pshell in old_Polyshells) {
          pshell.Dispose();
        }
      }

      // Region 0 is kept and reused as the single region. This requires at least one region to
      // exist whenever there are faces.
      for (int i = 1; i < polyregions.Size; i++) {
        polyregions[i].Dispose();
      }

      var new_polyregion = polyregions[0];

      IwTArray<IwPolyShell> small_shells = new IwTArray<IwPolyShell>();

      foreach (var polyface in polyfaces) {
        // A face already placed in a new shell is skipped, so each connected group becomes exactly
        // one shell.
        if (polyface.PolyShell == null) {
          var facegroup = TraverseNonManifoldShell(polyface);

          // the facegroup needs to be disconnected from the Brep,
          // then we can add it as a new shell
          if (facegroup.Size > 0) {
            var new_shell = new IwPolyShell(new_polyregion);

            small_shells.Add(new_shell);

            // Each face in the group must be free of any list before PostInsert; a face that
            // already has an owner trips the assert.
            foreach (var face in facegroup) {
              if (face.ListOwner != null)
                IwAssert.Fails();

              new_shell.PostInsert(face);
            }
          }
        }
      }
    }

    public IwTArray<IwPolyFace> TraverseNonManifoldShellDebug(IwPolyFace f, int numberOfRings = 99999999) {
      if (f == null)
        return null;

      // Same ring walk as TraverseNonManifoldShell, but it skips lamina edges and draws the
      // processed set after each ring, so it also works on open meshes.
      HashSet<IwPolyFace> processed = new HashSet<IwPolyFace>();
      IwTArray<IwPolyFace> retfaces = IwPolyFace.CreateArray();

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> newfaces = IwPolyFace.CreateArray();
      IwTArray<IwPolyFace> fromfaces = IwPolyFace.CreateArray();
      fromfaces.Add(f);

      bool added = processed.Add(f);
      for (int currentring = 0; currentring < numberOfRings; currentring++) {
        newfaces.ReSet();

        for (int i = 0; i < fromfaces.Size; i++) {
          var fromf = fromfaces[i];

          retfaces.Add(fromf);

          fromf.GetPolyEdges(edges);
          foreach (var edge in edges) {
            if (edge.IsLamina())
              continue;

            var rad = edge.Radial;

            if (rad == null)
              IwAssert.Fails();

            var radf = rad.PolyFace;
            if (radf == null)
              continue;

            if (radf.NodeNumber == 6046478) {
              IwAssert.Message("Nonmanifold face group");

              foreach (var f999 in processed)
                f999.DrawLoops();

              Gfx.Show(false);
            }

            if (radf.NodeNumber == 7364314) {
              IwAssert.Message("Nonmanifold face group");

              foreach (var f999 in processed)
                f999.DrawLoops();

              Gfx.Show(false);
            }

            if (radf.NodeNumber == 6046450) {
              IwAssert.Message("Nonmanifold face group");

              foreach (var f999 in processed)
                f999.DrawLoops();

              Gfx.Show(false);
            }

            if (!processed.Contains(radf)) {
              // Reaching a face whose mate is already in the group means the walk has passed to
              // the other side of the same faces; it is reported and drawn in cyan.
              if (processed.Contains(radf.Mate)) {

                IwAssert.Message("Nonmanifold face group, encountered mate");
                Gfx.Cyan();
                radf.DrawLoops();
                Gfx.Show(false);

              }

              added = processed.Add(radf);
              newfaces.Add(radf);

            }
          }
        }

        fromfaces.ReSet();

        if (newfaces.Size == 0)
          break;

        // Counts the processed faces whose mate is also processed and prints the count per ring.
        int new_count = 0;

        foreach (var new_f in processed) {
          if (processed.Contains(new_f.Mate)) {
            new_count++;
          }
        }

        Console.WriteLine("Trav new c= " + new_count);

        Gfx.Erase();
        Gfx.Yellow();
        IwPolyFace.DrawArray(processed);
        Gfx.Show(false);


        int success = fromfaces.Append(newfaces);
      }

      return retfaces;
    }

    /// <summary>
    /// Traverses the non-manifold poly faces based on mutual radials.
    /// </summary>
    /// <param name="f">The base face.</param>
    /// <param name="numberOfRings">How many radial rings to include (optional).</param>
    /// <returns>The face group as an IwTArray.</returns>
    public IwTArray<IwPolyFace> TraverseNonManifoldShell(IwPolyFace f, int numberOfRings = 99999999) {
      // Breadth-first walk over radial neighbours, one ring per pass. processed keeps a face from
      // being added twice, and retfaces lists the faces in ring order, starting with f.
      HashSet<IwPolyFace> processed = new HashSet<IwPolyFace>();
      IwTArray<IwPolyFace> retfaces = IwPolyFace.CreateArray();

      IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
      IwTArray<IwPolyFace> newfaces = IwPolyFace.CreateArray();
      IwTArray<IwPolyFace> fromfaces = IwPolyFace.CreateArray();
      fromfaces.Add(f);

      bool added = processed.Add(f);
      for (int currentring = 0; currentring < numberOfRings; currentring++) {
        newfaces.ReSet();

        for (int i = 0; i < fromfaces.Size; i++) {
          var fromf = fromfaces[i];

          retfaces.Add(fromf);

          fromf.GetPolyEdges(edges);
          foreach (var edge in edges) {
            var rad = edge.Radial;

            // In this walk every edge is expected to have a radial; one without (for example a
            // lamina edge) trips the assert. The debug variant skips lamina edges instead.
            if (rad == null) {
              IwAssert.Fails();
              continue;
            }

            var radf = rad.PolyFace;
            if (radf == null)
              continue;

            if (!processed.Contains(radf)) {
              bool hasMateAlready = processed.Contains(radf.Mate);
              added = processed.Add(radf);
              newfaces.Add(radf);
            }
          }
        }

        fromfaces.ReSet();

        // The walk stops when a ring adds no faces or when numberOfRings passes are done. The
        // large default means effectively unlimited.
        if (newfaces.Size == 0)
          break;

        int success = fromfaces.Append(newfaces);
      }

      return retfaces;
    }

    // This is for purposes of drawing
    public static Dictionary<IwPolyFace, IwTArray<IwVector3d>>
      CreateSingleEdgeFaceCuttingLines(
        HashSet<IwPolyFace> facesToSubdivide) {
      IwTArray<IwPolyEdge> polyedges = new IwTArray<IwPolyEdge>();
      Dictionary<IwPolyFace, IwTArray<IwVector3d>> cuttingLines = new Dictionary<IwPolyFace, IwTArray<IwVector3d>>();

      foreach (var f2sub in facesToSubdivide) {
        f2sub.GetPolyEdges(polyedges);

        if (polyedges.Size == 4) {
          // first we check if we have a single edge or a concave edge which would signify
          // that our face's single edge is probably the other direction
          bool singleEdgeMethod = false;
          IwPolyEdge singleEdgeCandidate = null;

          // first check the case of a single side long edge, ie having 2 edges of length a with one edge of length 5*a
          double dist02 = polyedges[0].StartPoint.DistanceBetween(polyedges[2].StartPoint);
          double dist13 = polyedges[1].StartPoint.DistanceBetween(polyedges[3].StartPoint);

          // divide by 3 to not make the single edge criteria   too strict
          if (dist02 < dist13 / 3.0) {
            singleEdgeMethod = true;
            singleEdgeCandidate = polyedges[0];
          } else if (dist13 < dist02 / 3.0) {
            singleEdgeMethod = true;
            singleEdgeCandidate = polyedges[1];
          }
          // if we don't have a single edge we default to check if we have a concave corner
          else {
            // When neither diagonal is short enough, the first concave corner found under the face
            // normal decides the edge. If there is none, the quad gets the plus-shaped cut
            // instead.
            var fn = f2sub.GetNormal(true);
            IwPolyEdge concaveCornerCandidate = null;

            foreach (var polyEdge in polyedges) {
              if (polyEdge.IsConcaveCorner(fn)) {
                concaveCornerCandidate = polyEdge;
                break;
              }
            }

            if (concaveCornerCandidate != null) {
              singleEdgeMethod = true;
              singleEdgeCandidate = concaveCornerCandidate;
            }
          }



          if (singleEdgeMethod) {
            // single edge scheme
            // o = center point for starting voronoi cell, t is the center of the single edge
            //   |
            // __|__
            // _|_|_
            //  |_|_|
            // |o____
            //

            IwPolyEdge singleEdge = singleEdgeCandidate;
            var counterA = singleEdge.CCWPolyEdge;
            var counterB = counterA.CCWPolyEdge;
            var counterC = counterB.CCWPolyEdge;

            // center is the midpoint of the diagonal from singleEdge's start to counterB's start.
            // J and K are centroids of the triangles (center, A, B) and (center, C, D), which
            // split the quad into three cells.
            var center = (singleEdge.StartPoint + counterB.StartPoint) / 2;
            var A = singleEdge.Evaluate(0.5);
            var B = counterA.Evaluate(0.5);
            var C = counterB.Evaluate(0.5);
            var D = counterC.Evaluate(0.5);
            var J = (center + A + B) / 3;
            var K = (center + C + D) / 3;

            // here we set the lines which we will cut the faces by
            IwTArray<IwVector3d> lines = new IwTArray<IwVector3d>();
            lines.Add(singleEdge.StartPoint);
            lines.Add(center);

            lines.Add(counterB.StartPoint);
            lines.Add(center);

            lines.Add(center);
            lines.Add(J);

            lines.Add(A);
            lines.Add(J);

            lines.Add(B);
            lines.Add(J);

            lines.Add(center);
            lines.Add(K);

            lines.Add(C);
            lines.Add(K);

            lines.Add(D);
            lines.Add(K);

            cuttingLines.Add(f2sub, lines);
          } else {
            // usual scheme of 4 diamonds scheme
            // o = center point
            //   |
            // __|__
            // _|_|_
            //  |_|_|
            // |o____
            //

            var bottom = polyedges[0];
            var right = polyedges[1];
            var top = polyedges[2];
            var left = polyedges[3];

            // now we place cuts in each of the four edges
            // so with 4 lines we cut the face 4 ways
            var bottomCutPoint = bottom.Evaluate(0.5);
            var rightCutPoint = right.Evaluate(0.5);
            var topCutPoint = top.Evaluate(0.5);
            var leftCutPoint = left.Evaluate(0.5);

            IwTArray<IwVector3d> lines = new IwTArray<IwVector3d>();
            AddPlusSignShapedLines(
              bottomCutPoint,
              rightCutPoint,
              topCutPoint,
              leftCutPoint,
              lines);

            cuttingLines.Add(f2sub, lines);
          }
        }
      }

      return cuttingLines;
    }

    /// <summary>
    /// Appends four segments, one from each edge midpoint to their average, to lines as point
    /// pairs. For example, (0,0), (2,1), (0,2) and (-2,1) give the center (0,1).
    /// </summary>
    public static void AddPlusSignShapedLines(
      IwVector3d bottom,
      IwVector3d right,
      IwVector3d top,
      IwVector3d left,
      IwTArray<IwVector3d> lines
      ) {
      var center = (bottom + right + top + left) / 4;

      lines.Add(bottom);
      lines.Add(center);

      lines.Add(left);
      lines.Add(center);

      lines.Add(right);
      lines.Add(center);
      lines.Add(top);
      lines.Add(center);
    }

    /// <summary>
    /// Tests a collapse by moving both end vertices of the edge to sNewPnt, then inspecting the
    /// edges leaving each vertex; the original points are restored on every return path, so the
    /// mesh geometry is unchanged when this returns.
    /// </summary>
    public bool CanSqueezeEdge(IwPolyEdge pEdgeTobeSqueeze, IwVector3d sNewPnt) {
      var startVert = pEdgeTobeSqueeze.StartVertex;
      var endVert = pEdgeTobeSqueeze.EndVertex;

      var oldStartPoint = startVert.Point;
      var oldEndPoint = endVert.Point;

      // temporarily set the points
      startVert.Point = sNewPnt;
      endVert.Point = sNewPnt;

      IwPolyVertex[] verts = { startVert, endVert };

      bool canSqueeze = true;

      for (int i = 0; i < 2; i++) {
        var vert = verts[i];

        IwTArray<IwPolyEdge> vert_start_polyedges = new IwTArray<IwPolyEdge>();
        vert.GetStartingPolyEdges(vert_start_polyedges);
        for (int j = 0; j < vert_start_polyedges.Size; j++) {
          IwPolyEdge polyEdge = vert_start_polyedges[j];
          if (polyEdge.IsWire())
            continue;

          //we want to make connectivity on to the outer polyloop
          //so if the polyedge is involved with the pEdgeToBeSqueezed
          //then we need to change connectivity on the Radial 2*90 and combine loops
          if (polyEdge == pEdgeTobeSqueeze ||
              polyEdge.Radial == pEdgeTobeSqueeze) {
            // For the squeezed edge itself, the two neighbours in its loop are compared through
            // their radials, because after the collapse those two radials would be joined to each
            // other.
            var polyEdgeCcw_rad = polyEdge.CCWPolyEdge.Radial;
            var polyEdgeCw_rad = polyEdge.CWPolyEdge.Radial;
            // A missing radial on either neighbour counts as a boundary, and the method then
            // answers true (squeezable) without checking the other edges.
            if (polyEdgeCcw_rad == null || polyEdgeCw_rad == null) {
              // can't squeeze a wire or we are already a single polyface
              startVert.Point = oldStartPoint;
              endVert.Point = oldEndPoint;
              return true;
            }

            // These overloads take edges; the vertex and valence overload below is a different
            // method, so this check is not the lamina count done there.
            if (!CyclicallyLinkedAndConsistentlyOriented(polyEdgeCcw_rad, polyEdgeCw_rad)) {
              continue;
            }

            // we would have a non manifold connection
            canSqueeze = false;
            break;
          } else {
            //otherwise we need to change only Radial 1*90 connectivity
            //and obviously don't combine the loops as we are not involved
            //with the loop the polyedgeToBeSqueezed associated with

            var polyEdgeOrRad = polyEdge.Radial;
            if (polyEdgeOrRad == null) {
              // can't squeeze a wire or we are already a single polyface
              startVert.Point = oldStartPoint;
              endVert.Point = oldEndPoint;
              return true;
            }

            if (CyclicallyLinkedAndConsistentlyOriented(polyEdge, polyEdgeOrRad)) {
              // we would have a non manifold connection
              canSqueeze = false;
              break;
            }

            //now check the ccw loops
            var polyEdgeCcw = polyEdge.CCWPolyEdge;
            var polyEdgeCcwOrRad = polyEdgeCcw.Radial;
            // polyEdgeCcw is dereferenced on the line above, so its null test here comes too late
            // to guard that access; only the radial test is effective.
            if (polyEdgeCcw == null || polyEdgeCcwOrRad == null) {
              // can't squeeze a wire or we are already a single polyface
              startVert.Point = oldStartPoint;
              endVert.Point = oldEndPoint;
              return true;
            }

            if (CyclicallyLinkedAndConsistentlyOriented(polyEdgeCcw, polyEdgeCcwOrRad)) {
              // we would have a non manifold connection
              canSqueeze = false;
              break;
            }
          }
        }//for (edges)

        if (!canSqueeze)
          break;
      }//for (vertex)

      // reset the points
      startVert.Point = oldStartPoint;
      endVert.Point = oldEndPoint;

      return canSqueeze;
    }

    /// <summary>
    /// This attempts an automatic squaring of diamond shaped polygons.
    /// </summary>
    /// <returns>Status - Success if this command has done anythingto the data.</returns>
    public IwStatus SnapDiamondFaces(
      IwTArray<IwPolyFace> DiamondFaces, 
      IwTArray<IwPolyVertex> optDiamondVerts1 = null, 
      IwTArray<IwPolyVertex> optDiamondVerts2 = null) {
      var pThisPResNos = this;
      int numberOfFaces = DiamondFaces.Size;

      IwTArray<IwPolyEdge> edges = IwPolyEdge.Bin.RecycleArray();


      for (int iFaceCount = 0; iFaceCount < numberOfFaces; iFaceCount++) {
        var pcPFace = DiamondFaces[iFaceCount];
        IwPolyVertex pTopVert = null;
        IwPolyVertex pBottomVert = null;
        if (optDiamondVerts1 != null && optDiamondVerts2 != null) {
          pTopVert = optDiamondVerts1[iFaceCount];
          pBottomVert = optDiamondVerts2[iFaceCount];
        } else if (!IsDiamondPolygon(pcPFace, out pTopVert, out pBottomVert) || pTopVert == null || pBottomVert == null) {
          continue;
        }


        // Both diamond tips move to their midpoint before the face is deleted and the vertices
        // glued, so the glue joins two coincident points. For example, tips at (0,0,0) and (2,0,0)
        // both end up at (1,0,0).
        IwVector3d newPoint = (pTopVert.Point + pBottomVert.Point) / 2;
        pTopVert.Point = newPoint;
        pBottomVert.Point = newPoint;

        pThisPResNos.DeletePolyFace(pcPFace, false, true, true);
        pThisPResNos.GlueVertices(pTopVert, pBottomVert, edges, null);
      }

      int mergedEdges = 0;
      int combinedLoops = 0;
      // After all faces are snapped, one sew pass with a 1E-5 tolerance merges the coincident
      // edges left by the gluing. Its counts go into locals and are not used further.
      pThisPResNos.Sew(
        1E-5, 
        true, 
        false, 
        true, 
        out mergedEdges, 
        out combinedLoops,
        false,
        false,
        null,
        false);

      // Success is returned even if every face was skipped, so the status does not show whether
      // anything changed.
      return IwStatus.Success;
    }

    /// <summary>
    /// True when the two edges follow each other head to tail in the same loop (either after
    /// the other), so that joining them would fold that loop onto itself.
    /// </summary>
    private static bool CyclicallyLinkedAndConsistentlyOriented(IwPolyEdge pEdge1, IwPolyEdge pEdge2) {
      return pEdge1.PolyLoop == pEdge2.PolyLoop &&
             (pEdge1.CCWPolyEdge == pEdge2 || pEdge2.CCWPolyEdge == pEdge1);
    }

    /// <summary>
    /// A vertex counts here only if it has exactly 2*nVal poly edges and none of them is lamina.
    /// With nVal = 3 that means six half-edges, which is three interior full edges.
    /// </summary>
    private static bool CyclicallyLinkedAndConsistentlyOriented(IwPolyVertex pVert, int nVal) {
      bool rVal = false;
      IwTArray<IwPolyEdge> polyEdges = IwPolyEdge.Bin.RecycleArray();
      pVert.GetPolyEdges(polyEdges);

      if (polyEdges.Size != nVal * 2) {
        return rVal;
      }

      for (int i = 0; i < nVal * 2; ++i) {
        if (polyEdges[i].IsLamina()) {
          return rVal;
        }
      }

      rVal = true;
      return rVal;
    }

  /// <summary>
  /// Determines whether [is diamond polygon] [the specified pF].
  /// </summary>
  /// <param name="pF">The p f.</param>
  /// <param name="rDiamondVert1">The first diamond vert.</param>
  /// <param name="rDiamondVert2">The second diamond vert.</param>
  /// <returns><c>true</c> if [is diamond polygon] [the specified pF]; otherwise, <c>false</c>.</returns>
  public static bool IsDiamondPolygon(
      IwPolyFace pF,
      out IwPolyVertex rDiamondVert1,
      out IwPolyVertex rDiamondVert2) {
      bool bReturnValue = false;
      rDiamondVert1 = null;
      rDiamondVert2 = null;

      // Walks the outer loop once through CCW links and keeps the first two vertices that pass the
      // valence-3 interior test.
      IwPolyEdge pEdgeStartFrom = pF.OuterLoop.FirstPolyEdge;
      IwPolyEdge pEdgeCur = pEdgeStartFrom;

      IwPolyEdge pEdgeNext1 = null;
      IwPolyEdge pEdgeNext2 = null;
      int cnt4 = 0;
      bool finn = false;

      while (finn == false) {
        var v4 = pEdgeCur.StartVertex;

        if (CyclicallyLinkedAndConsistentlyOriented(v4, 3)) {
          cnt4++;

          if (rDiamondVert1 == null) {
            rDiamondVert1 = v4;
            pEdgeNext1 = pEdgeCur;
          } else if (rDiamondVert2 == null) {
            rDiamondVert2 = v4;
            pEdgeNext2 = pEdgeCur;
          }
        }

        pEdgeCur = pEdgeCur.CCWPolyEdge;
        if (pEdgeCur == pEdgeStartFrom) {
          break;
        }
      }

      // A diamond needs exactly two such vertices, and they must not be joined by an edge of the
      // loop in either direction. On a quad that makes them opposite corners.
      if (cnt4 == 2 && rDiamondVert1 != null && rDiamondVert2 != null) {
        if (pEdgeNext1.EndVertex != rDiamondVert2) {
          if (pEdgeNext2.EndVertex != rDiamondVert1) {
            bReturnValue = true;
          }
        }
      }

      return bReturnValue;
    }

    /// <summary>
    /// Collects the faces across each edge. It returns Error as soon as one neighbour face is met
    /// twice, which means two edges of a are shared with the same face. b is reset on entry.
    /// </summary>
    private static IwStatus GetRadialPolyFaces(IwPolyFace a, IwTArray<IwPolyFace> b) {
      b.ReSet();
      IwTArray<IwPolyEdge> edges = IwPolyEdge.Bin.RecycleArray();
      a.GetPolyEdges(edges);

      int n = edges.Size;

      for (int i = 0; i < n; i++) {
        var rad = edges[i].Radial;
        if (rad != null) {
          var f = rad.PolyFace;

          int ind = 0;
          if (b.FindElement(f, out ind)) {
            return IwStatus.Error;
          }

          b.Add(f);
        }
      }

      return IwStatus.Success;
    }

    /// <summary>
    /// Cleans all diamond polygons.
    /// </summary>
    /// <returns>Status - Success if the Polygonal Brep was modified.</returns>
    public IwStatus CleanDiamondPolygons() {
      var pThisPResNos = this;
      // The increment step sets bAgain back to true, so the loop only ends through the return
      // below once a pass finds nothing left to snap.
      for (bool bAgain = true; bAgain; bAgain = true) {
        bAgain = false;

        IwTArray<IwPolyFace> pFaces = IwPolyFace.Bin.RecycleArray();
        pThisPResNos.GetPolyFaces(pFaces);

        // Process changes one group at a time as soon as we find a group.
        IwTArray<IwPolyFace> faceTangent = IwPolyFace.Bin.RecycleArray();
        IwTArray<IwPolyFace> pFacesToDelete = IwPolyFace.Bin.RecycleArray();
        IwTArray<IwPolyVertex> vert1Array = IwPolyVertex.Bin.RecycleArray();
        IwTArray<IwPolyVertex> vert2Array = IwPolyVertex.Bin.RecycleArray();
        int iFaceCount = pFaces.Size;
        for (int iFaceCounter = 0; iFaceCounter < iFaceCount; iFaceCounter++) {
          IwPolyFace pcPFace = pFaces[iFaceCounter];
          if (pcPFace.GetNumberOfPolyEdges() == 4) {
            IwPolyVertex pcVertTo1 = null;
            IwPolyVertex pcVertTo2 = null;
            if (!IsDiamondPolygon(pcPFace, out pcVertTo1, out pcVertTo2)) {
              continue;
            }

            bool bTangentFacesOk = false;

            // The returned status is not checked. On Error, faceTangent holds only the neighbours
            // gathered before the duplicate was found.
            IwStatus radialStatus = GetRadialPolyFaces(pcPFace, faceTangent);

            // Continue only if none of the tangent faces create a problem.
            int iSearchArraySize = faceTangent.Size;
            bool nonQuadFaces = false;
            for (int iFaceSearcher = 0; iFaceSearcher < iSearchArraySize; iFaceSearcher++) {
              IwPolyFace pcSearchPFace = faceTangent[iFaceSearcher];

              if (pcSearchPFace.GetNumberOfPolyEdges() != 4) {
                nonQuadFaces = true;
                break;
              }

              IwPolyVertex pcVertTo1Dummy = null;
              IwPolyVertex pcVertTo2Dummy = null;
              // A diamond is left alone when any quad neighbour is also a diamond, so two adjacent
              // diamonds are never collapsed in the same pass.
              if (IsDiamondPolygon(pcSearchPFace, out pcVertTo1Dummy, out pcVertTo2Dummy)) {
                bTangentFacesOk = true;
                break;
              }
            }

            // Any non-quad neighbour that comes before the first diamond neighbour rules the face
            // out entirely.
            if (nonQuadFaces) {
              continue;
            }

            if (bTangentFacesOk == false) {
              pFacesToDelete.Add(pcPFace);
              vert1Array.Add(pcVertTo1);
              vert2Array.Add(pcVertTo2);
            }
          }
        }

        int iNoToDelete = pFacesToDelete.Size;
        if (iNoToDelete == 0) {
          return IwStatus.Success;
        }

        IwStatus result = pThisPResNos.SnapDiamondFaces(
          pFacesToDelete,
          vert1Array,
          vert2Array);

      }

      return IwStatus.Success;
    }


    #region Five Sided Splits

    /// <summary>
    /// Fixes the five sided polygon splits with valence 3.
    /// </summary>
    /// <param name="valence3Edge">The valence3 edge.</param>
    /// <param name="connectionVertexEdge">The connection vertex edge.</param>
    public void SmoothOutFiveSidedSplit(IwPolyEdge valence3Edge, IwPolyEdge connectionVertexEdge) {
      // ccwradial
      //=> operate on polyedge ccwPolyedge.radial
      // we can't operate on polyedge ccwPolyEdge cause it alrerady has a vertex coming up
      // from it
      IwPolyEdge ccw = valence3Edge.CCWPolyEdge.Radial;

      // this will be 4 if we have correct SIGs
      if (ccw != null && ccw.PolyFace != null && ccw.PolyFace.GetNumberOfPolyEdges() == 4) {
        IwPolyEdge immediateCCWRad = ccw.CCWPolyEdge;

        IwPolyEdge pEdgeSubdiv =  ccw.CWPolyEdge;
        IwPolyEdge rad = pEdgeSubdiv.Radial;
        if (rad != null && rad.PolyFace != null) {
          if (rad.PolyFace.GetNumberOfPolyEdges() == 4) {
            //attempt to smooth all other ccw ccw

            var dist1 =
            rad.CCWPolyEdge.CCWPolyEdge.Length();

            var dist2 = immediateCCWRad.Length();

            var averageLength = (dist1 + dist2);
            averageLength /= 2.0;

            var subDivEdgeLength = pEdgeSubdiv.Length();
            // Ratio of the subdivided edge to the mean of two neighbouring edge lengths, used as a
            // parameter along that same edge. Lengths 1, 3 and 2 give 1/2 = 0.5, which moves the
            // end vertex to the midpoint. Neighbours of zero length would divide by zero.
            var subDivInterpParameter = subDivEdgeLength / averageLength;

            var pSubdivEndVert = pEdgeSubdiv.EndPoint;
            var pSubdivStartVert = pEdgeSubdiv.StartPoint;
            var source = pSubdivEndVert - pSubdivStartVert;

            var newVertexPosition = pSubdivStartVert + subDivInterpParameter * source;

            // Frozen vertices are never moved; this applies to every reposition in this method.
            if (pEdgeSubdiv.EndVertex.IsFrozen == false)
              pEdgeSubdiv.EndVertex.Point = newVertexPosition;
          }
        }
      }



      // cwradial
      //connectionVertex.CCWPolyEdge  => polyedge where pe.CW == edgeToSubdiv

      IwPolyEdge cw = valence3Edge.CWPolyEdge.CWPolyEdge.Radial;

      if (cw != null && cw.PolyFace != null && cw.PolyFace.GetNumberOfPolyEdges() == 4) {
        IwPolyEdge pEdgeSubdiv = cw.CWPolyEdge;
        IwPolyEdge immediateCWRad = cw.CCWPolyEdge;
        IwPolyEdge rad = immediateCWRad.Radial;
        if (rad != null && rad.PolyFace != null && rad.PolyFace.GetNumberOfPolyEdges() == 4) {
          //attempt to smooth initial cw cw
          var dist1 =
            rad.CCWPolyEdge.CCWPolyEdge.Length();

          var dist2 =
            pEdgeSubdiv.Length();

          var averageLength = (dist1 + dist2);
          averageLength /= 2.0;

          // This length is the same edge as dist1, so the parameter is dist1 / ((dist1 + dist2) /
          // 2), measured from the end point toward the start point of immediateCWRad.
          var subDivEdgeLength = rad.CCWPolyEdge.CCWPolyEdge.Length();
          var subDivInterpParameter = subDivEdgeLength / averageLength;

          var newVertexPosition =
            immediateCWRad.StartPoint - immediateCWRad.EndPoint;

          newVertexPosition =
            immediateCWRad.EndPoint + subDivInterpParameter * newVertexPosition;


          if (immediateCWRad.StartVertex.IsFrozen == false)
            immediateCWRad.StartVertex.Point = newVertexPosition;
        }
      }

      //connectionvertex startvertex.polyedge -> polyedge should be connection vertex
      //so in short we look for the other 5
      if (connectionVertexEdge == valence3Edge.CCWPolyEdge.CCWPolyEdge) {
        IwPolyEdge rad = connectionVertexEdge.CWPolyEdge.Radial;
        if (rad != null && rad.PolyFace != null && rad.PolyFace.GetNumberOfPolyEdges() == 4) {
          IwPolyEdge valence5SideEdge = rad.CWPolyEdge;

          if (connectionVertexEdge.StartVertex.ComputeValence() == 4) {
            //Project the point forward in the direction of curvature
            //trim the edge
            var proposedPoint = valence5SideEdge.StartPoint + connectionVertexEdge.EndPoint;
            proposedPoint *= 0.5;
            double t;
            double p;
            connectionVertexEdge.DropPoint(proposedPoint, out t, out p);

            proposedPoint = valence3Edge.Evaluate(0.5);

            double t3next;
            connectionVertexEdge.DropPoint(proposedPoint, out t3next, out p);

            double trimmedParam = t;

            // Of the two projections, the larger one is taken only if it stays below 0.5. The
            // start vertex then moves only within the first half of the edge.
            if (t3next > trimmedParam && t3next < 0.5)
              trimmedParam = t3next;

            if (trimmedParam > 0.0 && trimmedParam < 0.5) {
              IwVector3d newPoint;
              connectionVertexEdge.EvaluatePoint(trimmedParam, out newPoint);

              if (connectionVertexEdge.StartVertex.IsFrozen == false)
                connectionVertexEdge.StartVertex.Point = newPoint;
            }
          }
        }
      } else if (connectionVertexEdge == valence3Edge.CWPolyEdge.CWPolyEdge) {
        IwPolyEdge valence5SideEdge = connectionVertexEdge.CWPolyEdge;

        //Make sure something is about to get fixed!
        if (valence5SideEdge.EndVertex.ComputeValence() == 4) {
          IwPolyEdge rad = connectionVertexEdge.Radial;
          //now make sure we have the right startvertex which is really
          //indicating single splits with no topology incorrection!!
          if (rad != null && rad.PolyFace != null && rad.PolyFace.GetNumberOfPolyEdges() == 4) {
            var proposedPoint =
            rad.CCWPolyEdge.EndPoint + valence5SideEdge.StartPoint;

            proposedPoint *= 0.5;

            double t;
            double p;
            valence5SideEdge.DropPoint(proposedPoint, out t, out p);

            proposedPoint = valence3Edge.CWPolyEdge.Evaluate(0.5);

            double t3next;
            valence5SideEdge.DropPoint(proposedPoint, out t3next, out p);

            double trimmedParameter = t;

            // Mirror of the case above on the other side: the smaller projection is taken only if
            // it stays above 0.5, so the end vertex moves only within the second half.
            if (t3next < trimmedParameter && t3next > 0.5)
              trimmedParameter = t3next;

            if (trimmedParameter > 0.5 && trimmedParameter < 1.0) {
              IwVector3d testPoint;
              valence5SideEdge.EvaluatePoint(trimmedParameter, out testPoint);

              if (valence5SideEdge.EndVertex.IsFrozen == false)
                valence5SideEdge.EndVertex.Point = testPoint;
            }
          }
        }
      }
    }

    #endregion Five Sided Splits
  }
}
