/*
 * Cuts a region of faces out of a polygon brep, fills the resulting holes, re-paves them with
 * quads fitted to a reference mesh, and sews the result back in. RepairBrep drives it:
 * CopyRegionWithRelations selects faces through CollectRegionFaces and its grow passes, moves them
 * into a separate brep, and records which edge in the main brep each copied boundary edge faced.
 * FillLaminaHoles then uses that brep and relation to find each hole loop, fill it with one face
 * and pave it per shell. Failed paving restores the shell's original faces from the copy.
 * PolyBrep, ReferenceMesh and ProjectionScale are shared by all steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
  public partial class IwQuadPaving
  {
    /// <summary>
    /// The brep edited in place: region deletion, hole fills, restored faces and paved faces all
    /// end up here before the final sew.
    /// </summary>
    internal IwPolyBrep PolyBrep;
    /// <summary>
    /// Mesh handed to the quad paver and used for closest-point and normal queries while selecting
    /// the region.
    /// </summary>
    internal IwMesh ReferenceMesh;
    /// <summary>
    /// 1.75 times the average edge length of PolyBrep, computed once in the constructor; only
    /// DrawSmallFaces reads it.
    /// </summary>
    internal double EdgeLengthScale;
    /// <summary>
    /// Passed as maxProjectionScale to QuadFillFacesWithPaving, which forwards it to the
    /// post-paving smoothing.
    /// </summary>
    internal double ProjectionScale;
    /// <summary>
    /// When false, RepairBrep still cuts the region out but skips hole filling, leaving the holes
    /// open.
    /// </summary>
    bool m_fillHoles;

    public IwQuadPaving(IwPolyBrep brepToFix, IwMesh referenceMesh, bool fillHoles)
    {
      // The average is taken over every edge of the input brep. Example: edges of length 1, 2 and
      // 3 give avg 2.0 and EdgeLengthScale 3.5. With no edges the division is 0.0 / 0, which in
      // double arithmetic is NaN.
      IwTArray<IwPolyEdge> polyEdges = brepToFix.GetPolyEdges();
      var sum = 0.0;
      foreach (IwPolyEdge polyEdge in polyEdges)
      {
        sum += polyEdge.Length();
      }
      var avg = sum / polyEdges.Size;
      EdgeLengthScale = avg*1.75;
      ProjectionScale = 2.0;

      PolyBrep = brepToFix;
      ReferenceMesh = referenceMesh;
      m_fillHoles = fillHoles;
    }


    /// <summary>
    /// Runs the repair in a fixed order: reset materials, cut out the selected region, optionally
    /// fill and pave its holes, then remove degenerate faces and collapsed edges. It returns
    /// SUCCESS whatever happens inside; progressTracker is not read.
    /// </summary>
    internal IwStatus RepairBrep(IwProgressTracker progressTracker)
    {
      IwPolyBrep fillHolesBrep;
      IwRelation<IwPolyEdge, IwPolyEdge> laminaConnections;
      // Every face starts at material 0. QuadFillFacesWithPaving later reads MaterialID from the
      // faces it fills and their neighbours and passes it to smoothing.
      foreach (IwPolyFace polyFace in PolyBrep.GetPolyFaces())
      {
        polyFace.MaterialID = 0;
      }

      // 0.75 becomes SearchRadius of the SmoothingContext used while selecting faces. The selected
      // faces are removed from PolyBrep and kept in fillHolesBrep, and laminaConnections links
      // each copy boundary edge to the main brep edge left on the hole's rim.
      CopyRegionWithRelations(0.75, out fillHolesBrep, out laminaConnections);

      if (m_fillHoles)
        FillLaminaHoles(fillHolesBrep, laminaConnections);

      // The cleanup runs whether or not holes were filled.
      PolyBrep.RemoveDegenerateFaces(360);
      PolyBrep.RemoveCollapsedEdges();

      return IwStatus.SUCCESS;
    }

    /// <summary>
    /// Finds each hole loop left in PolyBrep by following laminaConnections from the cut-out
    /// shells, fills each loop with one face, and paves the fill faces shell by shell.
    /// Growing-boundary results that overlap are retried together. Shells that still fail get their
    /// original faces copied back from removeBrep. Successful paved faces replace the fill faces
    /// and their neighbours, and everything is sewn.
    /// </summary>
    public void FillLaminaHoles(IwPolyBrep removeBrep, IwRelation<IwPolyEdge,IwPolyEdge> laminaConnections)
    {
      var laminaEdges = new IwTArray<IwPolyEdge>();
      // Collected once, before any hole is filled, and used as the search set for tracing every
      // loop.
      PolyBrep.GetLaminaEdges(laminaEdges);

      int FailedCount = 0;
      int SuccessCount = 0;
      int GrowingBoundaryCount = 0;

      var createdFaces = new IwTArray<IwPolyFace>();
      // A hole loop can be reached from several copy edges of the same shell, so every edge of a
      // traced loop is recorded here and any later edge connecting into it is skipped. The loop is
      // then traced and filled only once.
      var procAlreadyAddedPolEdges = new HashSet<IwPolyEdge>();

      var allShells = new IwTArray<IwPolyShell>();
      removeBrep.GetPolyShells(allShells);

      var ShellsWithFills = new IwTArray<IwPolyShell>();
      var FacesPerShell = new IwTArray<IwTArray<IwPolyFace>>();
      var LoopsPerShell = new IwTArray<IwTArray<IwPolyEdge>>();

      var allFaces = new IwTArray<IwPolyFace>();
      var faceEdgesArr = new IwTArray<IwPolyEdge>();

      // The three per-shell arrays are indexed by shell. Entries stay null for shells whose loops
      // produced no single fill face, and the paving loop skips those shells.
      FacesPerShell.SetSize(allShells.Size);
      LoopsPerShell.SetSize(allShells.Size);
      ShellsWithFills.SetSize(allShells.Size);

      for (int shellIndex = 0; shellIndex < allShells.Size; shellIndex++)
      {
        IwPolyShell iwPolyShell = allShells[shellIndex];
        iwPolyShell.GetPolyFaces(allFaces);
        foreach (IwPolyFace iwPolyFace in allFaces)
        {
          iwPolyFace.GetPolyEdges(faceEdgesArr);

          foreach (IwPolyEdge polyEdge in faceEdgesArr)
          {
            if (!polyEdge.IsLamina())
              continue;

            // The related edge is the main brep edge that faced this copy edge before the cut.
            // Once the region was deleted it lies on the rim of a hole.
            var conPolEdge = laminaConnections.GetSecond(polyEdge);
            if (conPolEdge == null)
              continue;
            // If the rim edge is no longer lamina, for example because an earlier fill already
            // closed it, the loop is not traced again.
            if (!conPolEdge.IsLamina())
              continue;

            if (procAlreadyAddedPolEdges.Contains(conPolEdge))
              continue;

            var paveLoop = new IwTArray<IwPolyEdge>();

            // The final argument is passed as true. If no closed loop is found from this edge, it
            // is skipped and its edges are not marked.
            if (!IwPolyBrep.FindLaminaLoop(laminaEdges, conPolEdge, paveLoop, true))
              continue;

            foreach (IwPolyEdge ple in paveLoop)
            {
              procAlreadyAddedPolEdges.Add(ple);
            }

            PolyBrep.FillLaminaHole(paveLoop, createdFaces, false);

            // Only fills that yield exactly one face are paved. In any other case the loop's edges
            // remain marked as processed, so the loop is never retried.
            if (createdFaces.Size != 1)
              continue;

            var brepCreatedFace = createdFaces[0];
            if (FacesPerShell[shellIndex] == null)
            {
              FacesPerShell[shellIndex] = new IwTArray<IwPolyFace>();
            }

            if (LoopsPerShell[shellIndex] == null)
            {
              LoopsPerShell[shellIndex] = new IwTArray<IwPolyEdge>();
            }

            FacesPerShell[shellIndex].Add(brepCreatedFace);
            LoopsPerShell[shellIndex].Append(paveLoop);
            // Records which copied shell this fill belongs to, so FillLaminaFaces can report it
            // and a failed shell can be restored from removeBrep.
            ShellsWithFills[shellIndex] = iwPolyShell;
          }
        }
      }

      var PavedBreps = new IwTArray<IwPolyBrep>();
      var PavedBrepFaces = new IwTArray<IwTArray<IwPolyFace>>();

      var sizeLaminaLoops = allShells.Size;

      var SplitBreps = new IwTArray<IwPolyBrep>();
      var SplitLoops = new IwTArray<IwTArray<IwPolyEdge>>();
      var SplitFaces = new IwTArray<IwTArray<IwPolyFace>>();
      var SplitShells = new IwTArray<IwPolyShell>();
      var FailedLoops = new IwTArray<IwTArray<IwPolyEdge>>();
      var FailedLoopFaces = new IwTArray<IwTArray<IwPolyFace>>();
      var FailedLoopShells = new IwTArray<IwPolyShell>();
      
      // Shells are paved one after another. Each shell with fill faces is paved as one group
      // first, and FillLaminaFaces sorts the outcome into the paved, failed or growing-boundary
      // lists.
      for (int i = 0; i < sizeLaminaLoops; i++)
      {
        var paveFaces = FacesPerShell[i];

        if (paveFaces != null)
        {
          FillLaminaFaces(i, paveFaces, ref SuccessCount, ref FailedCount, ShellsWithFills, LoopsPerShell,
            PavedBreps, PavedBrepFaces,
            FailedLoopFaces, FailedLoops, FailedLoopShells,
            ref GrowingBoundaryCount, SplitBreps, SplitLoops,
            SplitFaces, SplitShells);
        }
      }

      // Growing-boundary results are retried only when there are at least two, because a retry
      // merges the faces of results whose bounding boxes overlap.
      if (SplitLoops.Size > 1)
      {
        bool done = false;
        while (!done)
        {
          // done goes false only when a merged paving succeeds. Passes repeat until a pass either
          // finds no overlapping pair or its merged paving fails.
          done = true;

          var mergedFaces = new IwTArray<IwPolyFace>();
          var mergedIndices = new IwTArray<int>();

          // Every overlapping pair found in one pass contributes both face lists to a single
          // merged set. All of a pass's overlaps are therefore paved together in one call, not
          // pair by pair.
          for (int first = 0; first < SplitBreps.Size - 1; first++)
          {
            var firstBrep = SplitBreps[first];
            if (firstBrep == null)
              continue;

            var firstExtent = new IwExtent3d();
            firstBrep.CalculateBoundingBox(ref firstExtent);

            for (int second = first + 1; second < SplitBreps.Size; second++)
            {
              var secondBrep = SplitBreps[second];
              if (secondBrep == null)
                continue;

              var secondExtent = new IwExtent3d();
              secondBrep.CalculateBoundingBox(ref secondExtent);

              if (!firstExtent.AreDisjoint(secondExtent))
              {
                mergedFaces.Append(SplitFaces[first]);
                mergedFaces.Append(SplitFaces[second]);
                mergedIndices.AddUnique(first);
                mergedIndices.AddUnique(second);
              }
            }
          }

          // A found pair appends two face lists, so a size above one means at least one overlap
          // was collected.
          if (mergedFaces.Size > 1)
          {
            bool problemFound, growingBoundaryProblem;
            IwPolyBrep mergedBrep;
            IwTArray<IwPolyFace> mergedOrigFaces;

            // The merged retry uses no rings, does not freeze input edges and does not triangulate
            // five-sided faces, unlike the per-shell attempt in FillLaminaFaces, which freezes
            // them.
            QuadFillFacesWithPaving(PolyBrep, ReferenceMesh, 0, ProjectionScale, mergedFaces, false, false,
              out problemFound, out growingBoundaryProblem, out mergedBrep, out mergedOrigFaces);

            if (!problemFound && !growingBoundaryProblem)
            {
              // Merged breps are disposed and nulled, so later passes skip them and the cleanup
              // below does not treat them as failures.
              done = false;

              foreach (int index in mergedIndices)
              {
                SplitBreps[index].Dispose();
                SplitBreps[index] = null;
              }

              SuccessCount++;

              lock (PavedBreps)
              {
                PavedBreps.Add(mergedBrep);
                PavedBrepFaces.Add(mergedOrigFaces);
              }
            }
            else
            {
              mergedBrep.Dispose();
            }
          }
        }
      }

      // Several failed or unmerged entries can come from the same copied shell. This set makes
      // sure that shell's original faces are copied back only once.
      var restoredShells = new HashSet<IwPolyShell>();

      for (int i = 0; i < FailedLoopFaces.Size; i++)
      {
        IwTArray<IwPolyFace> problemFaces = FailedLoopFaces[i];

        // The failed fill faces are deleted before the shell check, so they are removed even when
        // the shell was already restored by an earlier entry.
        PolyBrep.DeletePolyFaces(problemFaces, false, true, true);

        IwTArray<IwPolyFace> problemShellFaces = new IwTArray<IwPolyFace>();

        if (!restoredShells.Add(FailedLoopShells[i]))
          continue;

        FailedLoopShells[i].GetPolyFaces(problemShellFaces);

        // Copying the shell's faces back from removeBrep undoes the cut for that region and closes
        // the hole with the original geometry.
        PolyBrep.CopyFacesFrom(removeBrep, problemShellFaces, false, false, null, null, false, false);
      }

      // A growing-boundary brep still non-null here was never absorbed into a merge. It is
      // disposed and handled like a failure: its fill faces are deleted and its shell is restored.
      for (int i = 0; i < SplitFaces.Size; i++)
      {
        var splitBrep = SplitBreps[i];
        if (splitBrep != null)
        {
          splitBrep.Dispose();
          IwTArray<IwPolyFace> problemFaces = SplitFaces[i];
          PolyBrep.DeletePolyFaces(problemFaces, false, true, true);

          IwTArray<IwPolyFace> problemShellFaces = new IwTArray<IwPolyFace>();

          if (!restoredShells.Add(SplitShells[i]))
            continue;

          SplitShells[i].GetPolyFaces(problemShellFaces);

          PolyBrep.CopyFacesFrom(removeBrep, problemShellFaces, false, false, null, null, false, false);
        }
      }

      for (int i = 0; i < PavedBreps.Size; i++)
      {
        var pavedBrep = PavedBreps[i];
        // A null entry can come from a merged paving where QuadFillFacesWithPaving returned before
        // creating a brep.
        if (pavedBrep == null)
          continue;

        // PavedBrepFaces holds the fill faces plus their neighbours, which are exactly the faces
        // the paving brep was built from. They are deleted before the paved copies are added.
        PolyBrep.DeletePolyFaces(PavedBrepFaces[i], false, true, true);

        IwTArray<IwPolyFace> pavedPaveFaces = pavedBrep.GetPolyFaces();
        PolyBrep.CopyFacesFrom(pavedBrep, pavedPaveFaces, false, false, null, null, false, false);

        pavedBrep.Dispose();
      }

      int weldedEdgeCounts = 0;
      int weldedVertexCounts = 0;

      // Joins the restored and paved faces to the rest of PolyBrep within its tolerance. The
      // welded edge and vertex counts are not used.
      PolyBrep.Sew(PolyBrep.Tolerance, true, false, false, ref weldedEdgeCounts, ref weldedVertexCounts, false, false);

      var failListbox = new StringBuilder();

      failListbox.AppendFormat("Successful LaminaPaves {0}, Failed LaminaPaves {1}, Growing Problem LaminaPaves {2} \n", FailedCount, SuccessCount, GrowingBoundaryCount);

      IwAssert.Message(failListbox.ToString());
    }

    /// <summary>
    /// Paves facesToFill on a copy and writes the result directly into polyBrep, reporting success
    /// through the out flag. Neighbouring faces are copied along with the fill faces so the paver
    /// sees surrounding geometry, but only the paved faces replace the originals. polyBrep is left
    /// unchanged on every path where success is false.
    /// </summary>
    public static void QuadFillLaminaWithPaving(IwPolyBrep polyBrep, IwMesh mesh, int numberRings, double maxProjectionScale, IwTArray<IwPolyFace> facesToFill, bool freezeAllInputEdges, bool triangluate5Sided, out bool success)
    {
    
    success = false;
    // An empty input returns at once with success false.
    if (facesToFill.Size == 0)
      return;

    IwVector3d closestPIntOnMesh = default(IwVector3d);
    IwVector3d closestMeshFaceNormal = default(IwVector3d);
    mesh.CanGetClosestPointOnMeshWithRadius(IwVector3d.Zero, 10.0, 1e-12, ref closestPIntOnMesh,
      ref closestMeshFaceNormal);

    IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
    var numEdges = 0;
    var totalLength = 0.0;

    // Each face's edges are counted separately, so an edge shared by two fill faces is counted
    // twice in the average.
    foreach (IwPolyFace polyFace in facesToFill)
    {
      polyFace.GetPolyEdges(faceEdges);
      foreach (IwPolyEdge faceEdge in faceEdges)
      {
        var eLength = faceEdge.Length();
        totalLength += eLength;
        numEdges++;
      }
    }

    totalLength /= numEdges;

    IwTArray<IwPolyFace> holePavingFaces = new IwTArray<IwPolyFace>();
    // The hash array is built over holePavingFaces. That array is what gets copied into pavingBrep
    // and scanned for neighbour faces below.
    IwHashArray<IwPolyFace> originalFaceHashArray = new IwHashArray<IwPolyFace>(holePavingFaces, 20);

    foreach (IwPolyFace polyFace in facesToFill)
    {
      originalFaceHashArray.AddUnique(polyFace);

      IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();

      // Neighbours are added as well as the fill faces; AddUnique drops a face reached from more
      // than one fill face.
      polyFace.GetAdjacentPolyFaces(true, 0, adjacentFaces, null);

      foreach (IwPolyFace adjacentFace in adjacentFaces)
      {
        originalFaceHashArray.AddUnique(adjacentFace);
      }
    }

    var faceMap = new Dictionary<object, object>();

    IwExtent3d faceExtent3d;

    var pavingBrep = new IwPolyBrep(
      polyBrep.Tolerance);

    // faceMap is filled by the copy and maps each original face to its copy in pavingBrep. It is
    // used to find copies of both the neighbour faces and the fill faces.
    pavingBrep.CopyFacesFrom(polyBrep, holePavingFaces, true, true, null, faceMap, false, false);

    IwTArray<IwPolyFace> radialFaces = new IwTArray<IwPolyFace>();

    // radialFaces collects the copies of neighbour faces. They give the paver context and are
    // deleted from pavingBrep before its faces are copied back.
    foreach (var polyFace in holePavingFaces)
    {
      if (facesToFill.DoesContainElement(polyFace))
        continue;

      var radialFace = faceMap[polyFace] as IwPolyFace;
      if (radialFace == null)
        continue;
      if (facesToFill.DoesContainElement(polyFace))
        continue;

      radialFaces.Add(radialFace);
    }

    faceExtent3d = new IwExtent3d();
    pavingBrep.CalculateBoundingBox(ref faceExtent3d);

    faceExtent3d.ExpandRelative(0.2);

    IwTArray<IwPolyFace> transformMapFaces = new IwTArray<IwPolyFace>();

    foreach (var polyFace in facesToFill)
    {
      transformMapFaces.Add(faceMap[polyFace] as IwPolyFace);
    }

    IwTArray<IwPolyEdge> transformMapEdgesArray = new IwTArray<IwPolyEdge>();

    // On the copied fill faces, SubD crease edges whose reported angle exceeds 99 are frozen
    // together with both end vertices before paving.
    foreach (var polyFace in transformMapFaces)
    {
      polyFace.GetPolyEdges(transformMapEdgesArray);
      foreach (var polyEdge in transformMapEdgesArray)
      {
        double angle;
        if (polyEdge.IsSubDCrease(out angle))
        {
          if (angle > 99)
          {
            polyEdge.IsFrozen = true;
            polyEdge.StartVertex.IsFrozen = true;
            polyEdge.EndVertex.IsFrozen = true;
          }
        }
      }
    }

    // This freezes every edge of the paving brep, including those of the neighbour copies, not
    // only the crease edges.
    if (freezeAllInputEdges)
    {
      foreach (IwPolyEdge polyEdge in pavingBrep.GetPolyEdges())
      {
        polyEdge.IsFrozen = true;
        polyEdge.StartVertex.IsFrozen = true;
        polyEdge.EndVertex.IsFrozen = true;
      }  
    }

    int draw;
    // The debug counter supplies draw. When it is 0, the paving brep is drawn before paving.
    var debugCounter = new IwDebugCounter("Quad paving drawing options", out draw);

    if (draw == 0)
    {
      Gfx.Erase();
      pavingBrep.Draw();
      Gfx.Show(false);
    }

    try
    {
      // The paver's length argument is 1.2 times the average edge length of the fill faces. For
      // example, an average of 2.0 gives 2.4.
      var quadQuadMeshPaver
        = new IwQuadTessOnSculptedMesh(
          mesh, numberRings, totalLength * 1.2, 180);
      quadQuadMeshPaver.Triangulate5Sided = triangluate5Sided;
      bool polyfacesHaveNegativeArea = false;
      bool growingBoundaryProblem = false;
      var invalidPolyBrepPavingMapStatus
        = quadQuadMeshPaver.PaveFacesOnMeshWithQuads(pavingBrep,
          ref polyfacesHaveNegativeArea, ref growingBoundaryProblem);

      // A non-success status, either flag, or any exception returns with success false. polyBrep
      // has not been edited yet at these points.
      if (invalidPolyBrepPavingMapStatus != IwStatus.SUCCESS)
      {
        success = false;
        return;
      }

      if (polyfacesHaveNegativeArea || growingBoundaryProblem)
      {
        success = false;
        return;
      }
    }
    catch
    {
      success = false;
      return;
    }

    //
    // remove original faces
    //
    pavingBrep.DeletePolyFaces(radialFaces, false, true, true);

    // With the neighbour copies gone, pavingBrep holds only the paved result. The originals of
    // facesToFill are removed so those faces replace them, while the neighbours in polyBrep keep
    // their original geometry.
    polyBrep.DeletePolyFaces(facesToFill, false, true, true);

    polyBrep.CopyFacesFrom(pavingBrep, pavingBrep.GetPolyFaces(), false, false, null, null, false, false);

    int weldedEdgeCount = 0;
    int weldedVertexCount = 0;
    polyBrep.Sew(polyBrep.Tolerance, true, false, true, ref weldedEdgeCount, ref weldedVertexCount, false, false);

    success = true;
  }
    
    /// <summary>
    /// Builds a paving brep from facesToFill plus their neighbours and paves it on the mesh, but
    /// never edits polyBrep. The caller gets pavingBrep and origFaces and decides whether to swap
    /// them in. A failed paving comes back as an empty brep with problemFound set. A
    /// growing-boundary result comes back unsmoothed. Otherwise the result is smoothed unless
    /// skipSmoothing is set.
    /// </summary>
    public static void QuadFillFacesWithPaving(IwPolyBrep polyBrep, IwMesh mesh, int numberRings, double maxProjectionScale, IwTArray<IwPolyFace> facesToFill, bool freezeAllInputEdges, bool triangulate5Sided, out bool problemFound, out bool growingBoundaryProblem, out IwPolyBrep pavingBrep, out IwTArray<IwPolyFace> origFaces, bool skipSmoothing = false)
    {
      problemFound = false;
      growingBoundaryProblem = false;

      pavingBrep = null;

      origFaces = new IwTArray<IwPolyFace>();
      IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
      int numEdges = 0;
      double totalLength = 0.0;
      // Reads facesToFill[0], so the list must not be empty.
      var faceToFillMaterialID = facesToFill[0].MaterialID;

      foreach (IwPolyFace polyFace in facesToFill)
      {
        polyFace.GetPolyEdges(faceEdges);

        // Only faces with more than four edges add to the average. If every face has four or
        // fewer, the method returns with pavingBrep null and both flags false.
        if (faceEdges.Size > 4)
        {
          foreach (IwPolyEdge faceEdge in faceEdges)
          {
            var eLength = faceEdge.Length();
            totalLength += eLength;
            numEdges++;
          }
        }
      }

      if (numEdges == 0)
        return;

      IwHashArray<IwPolyFace> originalFaceHashArray = new IwHashArray<IwPolyFace>(origFaces, 20);

      foreach (IwPolyFace polyFace in facesToFill)
      {
        originalFaceHashArray.AddUnique(polyFace);

        IwTArray<IwPolyFace> adjacentFaces = new IwTArray<IwPolyFace>();

        polyFace.GetAdjacentPolyFaces(true, 0, adjacentFaces, null);

        // The material becomes that of the first neighbour of each face in turn, so the last fill
        // face with any neighbour decides it.
        if (adjacentFaces.Size > 0)
        {
          faceToFillMaterialID = adjacentFaces[0].MaterialID;
        }

        foreach (IwPolyFace adjacentFace in adjacentFaces)
        {
          originalFaceHashArray.AddUnique(adjacentFace);
        }
      }

      pavingBrep = new IwPolyBrep(polyBrep.Tolerance);
      var faceMap = new Dictionary<object, object>();
      pavingBrep.CopyFacesFrom(polyBrep, origFaces, true, true, null, faceMap, false, false);

      IwExtent3d faceExtent3d = new IwExtent3d();
      pavingBrep.CalculateBoundingBox(ref faceExtent3d);

      faceExtent3d.ExpandRelative(0.2);

      IwVector3d closestPIntOnMesh = default(IwVector3d);
      IwVector3d closestMeshFaceNormal = default(IwVector3d);
      mesh.CanGetClosestPointOnMeshWithRadius(IwVector3d.Zero, 10, 1e-12, ref closestPIntOnMesh, ref closestMeshFaceNormal);

      // The average is divided by 1.3 here and multiplied by 1.2 for the paver. For example, an
      // average of 2.6 gives 2.0 for smoothing and 2.4 for the paver.
      totalLength /= numEdges;
      totalLength /= 1.3;

      IwTArray<IwPolyFace> transformMapFaces = new IwTArray<IwPolyFace>();

      foreach (var polyFace in facesToFill)
      {
        transformMapFaces.Add(faceMap[polyFace] as IwPolyFace);
      }

      IwTArray<IwPolyEdge> transformMapEdgesArray = new IwTArray<IwPolyEdge>();

      foreach (var polyFace in transformMapFaces)
      {
        polyFace.GetPolyEdges(transformMapEdgesArray);
        foreach (var polyEdge in transformMapEdgesArray)
        {
          double angle;
          if (polyEdge.IsSubDCrease(out angle))
          {
            if (angle > 99)
            {
              polyEdge.IsFrozen = true;
              polyEdge.StartVertex.IsFrozen = true;
              polyEdge.EndVertex.IsFrozen = true;
            }
          }
        }
      }

      if (freezeAllInputEdges)
      {
        foreach (IwPolyEdge polyEdge in pavingBrep.GetPolyEdges())
        {
          polyEdge.IsFrozen = true;
          polyEdge.StartVertex.IsFrozen = true;
          polyEdge.EndVertex.IsFrozen = true;
        }
      }

      try
      {
        var quadQuadMeshPaver
          = new IwQuadTessOnSculptedMesh(
            mesh, numberRings, totalLength * 1.2, 180);
        quadQuadMeshPaver.Triangulate5Sided = triangulate5Sided;
        var invalidPolyBrepPavingMapStatus
          = quadQuadMeshPaver.PaveFacesOnMeshWithQuads(pavingBrep,
            ref problemFound, ref growingBoundaryProblem);

        // Every failure path disposes the partial brep and swaps in an empty one, so callers
        // always get a non-null brep they can dispose.
        if (invalidPolyBrepPavingMapStatus != IwStatus.SUCCESS)
        {
          problemFound = true;
          try
          {
            pavingBrep.Dispose();
          }
          catch
          {
            IwAssert.Message("Error in disposing a paving brep");
          }
          pavingBrep = new IwPolyBrep(polyBrep.Tolerance);
        }
      }
      catch
      {
        problemFound = true;
        try
        {
          pavingBrep.Dispose();
        }
        catch
        {
          IwAssert.Message("Error in disposing a paving brep");
        }
        pavingBrep = new IwPolyBrep(polyBrep.Tolerance);
      }

      // Growing-boundary results are returned before the cleanup and smoothing steps below.
      // FillLaminaHoles may merge and re-pave them.
      if (growingBoundaryProblem)
      {
        return;
      }

      // When a problem was reported, faces with more than six edges are removed and the rest of
      // the brep is kept. After a failed status the brep is empty, so nothing is removed.
      if (problemFound)
      {
        IwTArray<IwPolyFace> polyFaces = pavingBrep.GetPolyFaces();

        IwTArray<IwPolyFace> problemFaces = new IwTArray<IwPolyFace>();

        foreach (var iwPolyFace in polyFaces)
        {

          if (iwPolyFace.GetNumberOfPolyEdges()>6)
          {
            problemFaces.Add(iwPolyFace);
          }
        }

        if (problemFaces.Size > 0)
        {
          pavingBrep.DeletePolyFaces(problemFaces, false, true, true);
        }
      }

      // Smoothing gets the averaged length after the division by 1.3, not the 1.2-scaled paver
      // length.
      if (!skipSmoothing)
        IwQuadWrapWithOccTree.PostProcessSmoothingAndCleanup(pavingBrep, mesh, maxProjectionScale, totalLength, faceToFillMaterialID);

    }
    
    /// <summary>
    /// Paves one shell's fill faces together with input edges frozen. On success it records the
    /// brep and its source faces. If that fails and the shell has several faces, each face is paved
    /// alone and classed as success, failure or growing boundary. A single-face shell goes straight
    /// to the failure or growing-boundary lists, along with its loop. Locks guard the shared
    /// counters and lists.
    /// </summary>
    protected void FillLaminaFaces(int i, IwTArray<IwPolyFace> paveFaces, ref int successCount, ref int failedCount, IwTArray<IwPolyShell> laminaFacesOrigFaces, IwTArray<IwTArray<IwPolyEdge>> laminaLoopsFinal, IwTArray<IwPolyBrep> pavedBreps, IwTArray<IwTArray<IwPolyFace>> origFacesAr, IwTArray<IwTArray<IwPolyFace>> failedLoopsFaces, IwTArray<IwTArray<IwPolyEdge>> failedLoops, IwTArray<IwPolyShell> failedLoopsShells, ref int growingBoundaryCount, IwTArray<IwPolyBrep> growingPavedBreps, IwTArray<IwTArray<IwPolyEdge>> growingProblemLoops, IwTArray<IwTArray<IwPolyFace>> growingProblemFaces, IwTArray<IwPolyShell> growingProblemShells)
    {
      bool problemFound, growingBoundaryProblem;
      IwPolyBrep pavingBrep;
      IwTArray<IwPolyFace> origFaces;

      QuadFillFacesWithPaving(PolyBrep, ReferenceMesh, 0, ProjectionScale, paveFaces, true, false,
        out problemFound,
        out growingBoundaryProblem, out pavingBrep, out origFaces);

      if (!problemFound)
      {
        if (!growingBoundaryProblem)
        {
          lock (this)
          {
            successCount++;

            lock (pavedBreps)
            {
              pavedBreps.Add(pavingBrep);
              origFacesAr.Add(origFaces);
            }

            return;
          }
        }
      }

      if (paveFaces.Size > 1)
      {
        // The combined attempt's brep is disposed before the per-face retries replace it.
        pavingBrep.Dispose();

        for (int j = 0; j < paveFaces.Size; j++)
        {
          IwPolyFace paveFace = paveFaces[j];

          IwTArray<IwPolyFace> singlePaveFaces = new IwTArray<IwPolyFace>();

          singlePaveFaces.Add(paveFace);

          QuadFillFacesWithPaving(PolyBrep, ReferenceMesh, 0, ProjectionScale, singlePaveFaces, true,
            false, out problemFound, out growingBoundaryProblem, out pavingBrep, out origFaces);

          lock (this)
          {
            if (!problemFound)
            {
              if (!growingBoundaryProblem)
              {
                successCount++;

                lock (pavedBreps)
                {
                  pavedBreps.Add(pavingBrep);
                  origFacesAr.Add(origFaces);
                }

                continue;
              }
            }

            // For per-face retries problemFound is checked before growingBoundaryProblem, so a
            // face with both flags counts as failed. The single-face branch below checks growing
            // boundary first.
            if (problemFound)
            {
              failedCount++;

              failedLoopsFaces.Add(singlePaveFaces);
              // The per-face retry has no loop of its own, so null is stored. FillLaminaHoles
              // works from the face and shell lists of failed entries.
              failedLoops.Add(null);
              failedLoopsShells.Add(laminaFacesOrigFaces[i]);

              pavingBrep.Dispose();

              continue;
            }

            if (growingBoundaryProblem)
            {
              growingBoundaryCount++;

              growingProblemFaces.Add(singlePaveFaces);
              growingProblemLoops.Add(null);
              // The growing-boundary brep is kept, not disposed. FillLaminaHoles either merges it
              // away or disposes it during cleanup.
              growingPavedBreps.Add(pavingBrep);
              growingProblemShells.Add(laminaFacesOrigFaces[i]);
            }
          }
        }
      }
      else
      {
        lock (this)
        {
          if (growingBoundaryProblem)
          {
            growingBoundaryCount++;

            lock (growingProblemLoops)
            {
              growingProblemLoops.Add(laminaLoopsFinal[i]);
              growingProblemFaces.Add(paveFaces);

              // The loop is moved into the growing-boundary list and cleared from the per-shell
              // array.
              laminaLoopsFinal[i] = null;

              growingPavedBreps.Add(pavingBrep);
              growingProblemShells.Add(laminaFacesOrigFaces[i]);

              return;
            }
          }

          if (problemFound)
          {
            pavingBrep.Dispose();

            failedCount++;

            failedLoops.Add(laminaLoopsFinal[i]);
            failedLoopsFaces.Add(paveFaces);
            failedLoopsShells.Add(laminaFacesOrigFaces[i]);
          }
        }
      }
    }

    /// <summary>
    /// Selects the faces to cut out, copies them into a new brep with one shell per connected
    /// group, and relates each boundary edge of the copy to the edge across from its original in
    /// PolyBrep. The selected faces are then deleted from PolyBrep, which opens holes rimmed by
    /// those related edges. The relation must be built first, because Radial is read while the
    /// original faces are still joined.
    /// </summary>
    internal void CopyRegionWithRelations(double scale,
      out IwPolyBrep fillHolesBrep, out IwRelation<IwPolyEdge, IwPolyEdge> laminaConnections)
    {
      HashSet<IwPolyFace> allConnectedFaces = new HashSet<IwPolyFace>();

      CollectRegionFaces(scale, 0, allConnectedFaces);

      laminaConnections = new IwRelation<IwPolyEdge, IwPolyEdge>();

      IwTArray<IwPolyFace> removedFaces = new IwTArray<IwPolyFace>();

      foreach (var face in allConnectedFaces)
      {
        removedFaces.Add(face);
      }

      fillHolesBrep = new IwPolyBrep(PolyBrep.Tolerance);

      var copyMap = new Dictionary<object, object>();
      // copyMap is filled by the copy and maps copy elements to their originals. Here it is used
      // to look up the original edge of each copy boundary edge.
      fillHolesBrep.CopyFacesFrom(PolyBrep, removedFaces, false, false, copyMap, null, false, false);

      fillHolesBrep.CreateShellsFromConnectedFaceGroups();

      IwTArray<IwPolyEdge> fillHolesLaminaEdges = new IwTArray<IwPolyEdge>();
      fillHolesBrep.GetLaminaEdges(fillHolesLaminaEdges);

      foreach (IwPolyEdge laminaEdge in fillHolesLaminaEdges)
      {
        var mainEdge = copyMap[laminaEdge] as IwPolyEdge;
        // If the original edge was not manifold, it has no single neighbour across it, so that
        // copy edge gets no relation. This covers edges that were already on the brep's boundary.
        if (!mainEdge.IsManifold())
          continue;

        var radialMainEdge = mainEdge.Radial;

        laminaConnections.RelatePair(laminaEdge, radialMainEdge);
      }

      PolyBrep.DeletePolyFaces(removedFaces, false, true, true);
    }

    /// <summary>
    /// Selects faces near edges reported by CollectIntersectingEdges, then widens the selection
    /// with the grow passes. Vertices are numbered through UserIndex1 so parallel workers can index
    /// the per-vertex arrays. Both parallel passes split their index range into about one chunk per
    /// processor. Example: 1000 vertices on 8 processors gives chunks of 125. The pass argument is
    /// not read.
    /// </summary>
    internal void CollectRegionFaces(double scale, int pass,
      HashSet<IwPolyFace> brepFacesOutSet)
    {
      var context = new SmoothingContext();
      context.Owner = this;
      context.SearchRadius = scale;

      IwTArray<IwPolyEdge> edges = PolyBrep.GetPolyEdges();

      HashSet<IwPolyEdge> allEdges = new HashSet<IwPolyEdge>();
      context.BoundaryEdges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyEdge edge in edges)
      {
        // An edge is skipped once its radial partner has been added, so each shared edge appears
        // only once in BoundaryEdges. Wire edges are left out.
        if (allEdges.Contains(edge))
          continue;

        if (!edge.IsWire())
        {
          allEdges.Add(edge);
          context.BoundaryEdges.Add(edge);

          if (edge.Radial != null)
            allEdges.Add(edge.Radial);
        }
      }

      foreach (IwPolyFace polyFace in PolyBrep.GetPolyFaces())
      {
        var faceNormal = polyFace.GetNormal(true);
      }

      context.PolyVertices = PolyBrep.GetPolyVertices();

      int i = 0;

      foreach (IwPolyVertex polyVertex in context.PolyVertices)
      {
        polyVertex.UserIndex1 = i;
        i++;
      }

      var coreCount = Environment.ProcessorCount;
      var brepVCount = context.PolyVertices.Size;

      // With no vertices the method returns before any face is selected, so the region copied by
      // CopyRegionWithRelations is empty.
      if (brepVCount == 0)
        return;

      context.Tolerance = PolyBrep.Tolerance;
      bool face = false;
      IwVector3d closestPoint = default(IwVector3d);
      double pu = 0.0;
      int faceIndex = 0;
      // A closest-point query and edge topology creation run once on the calling thread before the
      // parallel passes use the mesh.
      ReferenceMesh.ClosestPointFindFace(
        context.PolyVertices[0].Point, context.Tolerance, null, ref face,
        ref closestPoint, ref pu, ref faceIndex);

      ReferenceMesh.CreateEdgeTopology();

      var vertexPartitioner
        = Partitioner.Create(0, brepVCount, Math.Max(1, brepVCount / coreCount));

      // Both per-vertex arrays are sized to the vertex count up front, so ComputeVertexDirections
      // can write to them by index.
      context.VertexPoints = new IwTArray<IwVector3d>();
      context.VertexPoints.SetSize(brepVCount);

      context.VertexIndices = new IwTArray<int>();
      context.VertexIndices.SetSize(brepVCount);

      ParallelLoopResult vPos
        = Parallel.ForEach(vertexPartitioner, context.ComputeVertexDirections);

      var edgesCount = context.BoundaryEdges.Size;

      var edgesPartitioner
        = Partitioner.Create(0, edgesCount, Math.Max(1, edgesCount / coreCount));

      context.CreaseEdges = new HashSet<IwPolyEdge>();

      ParallelLoopResult tested
        = Parallel.ForEach(edgesPartitioner, context.CollectIntersectingEdges);

      IwTArray<IwPolyFace> faces = PolyBrep.GetPolyFaces();

      IwTArray<IwPolyEdge> thisFaceEdges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyFace polyFace in faces)
      {
        polyFace.GetPolyEdges(thisFaceEdges);
        int intersectedEdgeCount = 0;

        foreach (IwPolyEdge polyEdge in thisFaceEdges)
        {
          if (context.CreaseEdges.Contains(polyEdge))
            intersectedEdgeCount++;
        }

        // A face is selected as soon as any one of its edges is in CreaseEdges.
        if (intersectedEdgeCount >= 1)
        {
          brepFacesOutSet.Add(polyFace);
        }
      }

      // The grow passes run in a fixed order: neighbours, outward faces, vertex fans, quad strips,
      // then neighbours again to absorb faces enclosed by the earlier passes.
      GrowFaceSelectionByNeighbors(brepFacesOutSet);
      SelectOutwardFaces(brepFacesOutSet);
      GrowSelectionAcrossVertices(brepFacesOutSet);
      GrowQuadFaceSelection(brepFacesOutSet);
      GrowFaceSelectionByNeighbors(brepFacesOutSet);
    }

    /// <summary>
    /// Faces are called outward when at most one of their vertices has a normal pointing the same
    /// way as the face normal. Vertex normals are computed in parallel. Unselected outward faces
    /// are added unless every edge leads to a manifold neighbour that is not outward. Example: an
    /// outward quad with four non-outward neighbours scores 4, which is not below 4, so it stays
    /// unselected.
    /// </summary>
    internal void SelectOutwardFaces(HashSet<IwPolyFace> faceHashSet)
    {
      var context = new VertexNormalContext();
      context.Owner = this;

      IwTArray<IwPolyFace> polyFaces = PolyBrep.GetPolyFaces();
      context.PolyVertices = PolyBrep.GetPolyVertices();
      var vertexCount = context.PolyVertices.Size;
      context.VertexNormals = new Dictionary<IwPolyVertex, IwVector3d>();

      var coreCount = Environment.ProcessorCount;
      var vertexPartitioner
        = Partitioner.Create(0, vertexCount, Math.Max(1, vertexCount / coreCount));

      IwSolutionArray solutionArray = new IwSolutionArray(4);
      context.Tolerance = PolyBrep.Tolerance;
      IwMeshSolverBVH.MeshPointSolve(ReferenceMesh, new IwVector3d(0.0, 0.0, 0.0), (IwSolverOperationType)3,
        (IwSolutionRequestedType)0, context.Tolerance, 1.7976931348623158e+307, null, solutionArray);

      ParallelLoopResult normalsComputed
        = Parallel.ForEach(vertexPartitioner, context.ComputeVertexNormals);

      HashSet<IwPolyFace> outwardFaces = new HashSet<IwPolyFace>();
      IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();

      foreach (IwPolyFace polyFace in polyFaces)
      {
        int agreeingVertexCount = 0;
        polyFace.GetPolyVertices(faceVertices);
        IwVector3d faceNormal = polyFace.GetNormal(true);

        foreach (IwPolyVertex polyVertex in faceVertices)
        {
          // Expects ComputeVertexNormals to have stored an entry for every vertex of every face; a
          // missing key throws.
          if (context.VertexNormals[polyVertex].Dot(faceNormal) > 0.0)
            agreeingVertexCount++;
        }

        if (agreeingVertexCount <= 1)
          outwardFaces.Add(polyFace);
      }

      IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();

      foreach (IwPolyFace polyFace in outwardFaces)
      {
        if (faceHashSet.Contains(polyFace))
          continue;

        polyFace.GetPolyEdges(faceEdges);
        int outsideNeighbourCount = 0;

        foreach (IwPolyEdge polyEdge in faceEdges)
        {
          var radialPolyEdge = polyEdge.Radial;
          if (radialPolyEdge == null)
            continue;
          if (!radialPolyEdge.IsManifold())
            continue;

          if (!outwardFaces.Contains(radialPolyEdge.PolyFace))
            outsideNeighbourCount++;
        }

        // Boundary edges, non-manifold edges and edges shared with another outward face do not
        // count. Any one of them is enough to add the face.
        if (outsideNeighbourCount < faceEdges.Size)
          faceHashSet.Add(polyFace);
      }
    }

    /// <summary>
    /// Adds each unselected face that has at least three manifold edges leading to selected faces.
    /// It repeats until a full pass adds nothing. Faces added earlier in a pass already count for
    /// faces checked later in the same pass. Example: a triangle with all three neighbours selected
    /// is added; a quad with two is not.
    /// </summary>
    internal void GrowFaceSelectionByNeighbors(HashSet<IwPolyFace> faceHashSet)
    {
      bool doneThird = false;
      while (!doneThird)
      {
        doneThird = true;
     
        foreach (IwPolyFace polyFace in PolyBrep.GetPolyFaces())
        {
          if (faceHashSet.Contains(polyFace))
            continue;
     
          IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
     
          polyFace.GetPolyEdges(faceEdges);
     
          var thisFaceConnectedFaceCount = 0;
     
          foreach (IwPolyEdge polyEdge in faceEdges)
          {
            if (polyEdge.IsManifold())
            {
              var radialFace = polyEdge.Radial.PolyFace;
              if (faceHashSet.Contains(radialFace))
                thisFaceConnectedFaceCount++;
            }
          }
     
          if (thisFaceConnectedFaceCount >= 3)
          {
            faceHashSet.Add(polyFace);
     
            doneThird = false;
          }
        }
      }
    }
     
    /// <summary>
    /// Adds unselected quads that have exactly two selected neighbours across opposite edges,
    /// treating edges 0 and 2, and 1 and 3, as opposite pairs. This closes one-face gaps in strips.
    /// It repeats until a pass adds nothing. Example: neighbours across edges 0 and 2 qualify;
    /// neighbours across edges 0 and 1 do not.
    /// </summary>
    internal void GrowQuadFaceSelection(HashSet<IwPolyFace> faceHashSet)
    {
      bool doneThird = false;
     
      bool [] faceConnections = new bool[4];
     
      while (!doneThird)
      {
        doneThird = true;
     
        foreach (IwPolyFace polyFace in PolyBrep.GetPolyFaces())
        {
          if (faceHashSet.Contains(polyFace))
            continue;
     
          IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
     
          polyFace.GetPolyEdges(faceEdges);
     
          if (faceEdges.Size != 4)
            continue;
     
          var thisFaceConnectedFaceCount = 0;
     
          for (int i = 0; i < 4; i++)
          {
            // faceConnections is shared across faces, so each slot is reset before its edge is
            // tested.
            faceConnections[i] = false;
     
            IwPolyEdge polyEdge = faceEdges[i];
            if (polyEdge.IsManifold())
            {
              var radialFace = polyEdge.Radial.PolyFace;
              if (faceHashSet.Contains(radialFace))
              {
                faceConnections[i] = true;
                thisFaceConnectedFaceCount++;
              }
            } 
          }

          if (thisFaceConnectedFaceCount== 2 && faceConnections[0] == faceConnections[2] &&
              faceConnections[1] == faceConnections[3])
          {
            faceHashSet.Add(polyFace);
     
            doneThird = false;
          }
        }
      }
    }
     
    /// <summary>
    /// Counts, around each vertex, the manifold starting edges whose two faces differ in selection.
    /// More than two such transitions means the selection meets the vertex in separate wedges, and
    /// then every face at the vertex is added. Example: faces around a vertex ordered selected,
    /// unselected, selected, unselected, unselected, unselected give 4 transitions. Passes repeat,
    /// with the vertex list fetched again each time, until nothing is added.
    /// </summary>
    internal void GrowSelectionAcrossVertices(HashSet<IwPolyFace> faceHashSet)
    {
      bool done = false;
     
      while (!done)
      {
        done = true;
     
        IwTArray<IwPolyVertex> polyVertices = PolyBrep.GetPolyVertices();
     
        IwTArray<IwPolyEdge> vertexEdgesArray = new IwTArray<IwPolyEdge>();
     
        foreach (IwPolyVertex polyVertex in polyVertices)
        {
          polyVertex.GetStartingPolyEdges(vertexEdgesArray);
     
          int faceAdjacencyTransitions = 0;
          foreach (var polyEdge in vertexEdgesArray)
          {
            if (polyEdge.IsManifold())
            {
              var radialPolyEdge = polyEdge.Radial;
              if (faceHashSet.Contains(polyEdge.PolyFace) != faceHashSet.Contains(radialPolyEdge.PolyFace))
                faceAdjacencyTransitions++;
            }
          }
     
          if (faceAdjacencyTransitions > 2)
          {
            foreach (IwPolyEdge polyEdge in vertexEdgesArray)
            {
              if (polyEdge.PolyFace == null)
                continue;
              if (faceHashSet.Contains(polyEdge.PolyFace))
                continue;
     
              faceHashSet.Add(polyEdge.PolyFace);
     
              done = false;
            }
          }
        }
      }
    }

    /// <summary>
    /// Draws faces whose average edge length is below a quarter of EdgeLengthScale halved
    /// stripScale times. Example: EdgeLengthScale 3.5 with stripScale 1 gives len 1.75 and a
    /// threshold of 0.4375.
    /// </summary>
    internal void DrawSmallFaces(int stripScale)
    {
      var len = EdgeLengthScale;
      for (int i = 0; i < stripScale; i++)
        len /= 2.0;

      IwTArray<IwPolyFace> polyFaces = IwPolyFace.Bin.RecycleArray();
      PolyBrep.GetPolyFaces(polyFaces);

      IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();

      var polyFaceCount = polyFaces.Size;

      for (int i = 0; i < polyFaceCount; ++i)
      {
        var face = polyFaces[i];
        face.GetPolyEdges(polyEdges);

        double perimeter = 0.0;

        foreach (IwPolyEdge polyEdge in polyEdges)
          perimeter += polyEdge.Length();

        if (perimeter / polyEdges.Size < len / 4)
          face.Draw();
      }
    }

    private sealed partial class SmoothingContext
    {
      /// <summary>
      /// Instance whose PolyBrep and ReferenceMesh the parallel vertex and edge passes work on.
      /// </summary>
      public IwQuadPaving Owner;
      /// <summary>
      /// Vertex list whose positions match the UserIndex1 values set in CollectRegionFaces.
      /// </summary>
      public IwTArray<IwPolyVertex> PolyVertices;
      public double Tolerance;
      /// <summary>
      /// Sized to the vertex count before the parallel vertex pass, so entries are written by
      /// index, not appended.
      /// </summary>
      public IwTArray<IwVector3d> VertexPoints;
      public IwTArray<int> VertexIndices;
      /// <summary>
      /// Non-wire edges of PolyBrep, one per radial pair; the parallel edge pass splits its range
      /// over this array.
      /// </summary>
      public IwTArray<IwPolyEdge> BoundaryEdges;
      /// <summary>
      /// Set from the scale argument, which is 0.75 when called from RepairBrep.
      /// </summary>
      public double SearchRadius;
      /// <summary>
      /// Edges found by the edge pass. A face with any edge in this set seeds the region selection.
      /// </summary>
      public HashSet<IwPolyEdge> CreaseEdges;
    }

    private sealed partial class VertexNormalContext
    {
      /// <summary>
      /// All vertices of PolyBrep; the parallel normal pass splits its range over this array.
      /// </summary>
      public IwTArray<IwPolyVertex> PolyVertices;
      public IwQuadPaving Owner;
      public double Tolerance;
      /// <summary>
      /// Keyed by vertex. SelectOutwardFaces looks up every face vertex here, so each one needs an
      /// entry.
      /// </summary>
      public Dictionary<IwPolyVertex, IwVector3d> VertexNormals;
    }
  }
}
