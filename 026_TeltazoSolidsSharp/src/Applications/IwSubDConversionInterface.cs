/*
 * Converts subdivision control meshes (poly breps) into NURBS breps, and also chooses subdivision
 * levels, loads control meshes from OBJ files, converts flat meshes face by face, quad-wraps
 * triangle meshes and draws a boundary accuracy check. ConvertSubDMeshToBrep works on a deep copy
 * of the cage. It marks creases and corners from constraint attributes, merges tweak tables and
 * subdivides, optionally once more at a finer level through CreateFinerPolyBrep. It then hands the
 * subdivided mesh to a precise or a standard mesh-to-NURBS converter and, when asked, trims and
 * sews the result against a second brep while keeping face tags aligned. MarkBlendSurfaces and
 * UndoBlendSurfaceMark work as a pair around the conversion through one shared dictionary of
 * original material ids. Both level calculators read crease strengths through ProcessCreaseEdges.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Teltazo.SolidsSharp.Applications
{
  /// <summary>
  /// Every member is static, so the class only groups the conversion steps and keeps no state
  /// between calls.
  /// </summary>
  public class IwSubDConversionInterface
  {
    /// <summary>
    /// ConvertSubDMeshToBrep
    /// </summary>
    /// <param name="origControlPolygon">orig polyBrep </param>
    /// <param name="refMeshAndLODTweaker">reference mesh tweaker lod &amp; tweaker</param>
    /// <param name="tweakerAlsoHasBrepTweaks">if false, precise conversion will use the internal brep tweaker</param>
    /// <param name="constraintBrep"></param>
    /// <param name="trimAndSewBrep"></param>
    /// <param name="refGeometry"> reference geom (2d)</param>
    /// <param name="subdivisionLevel">orig number of subdivisions</param>
    /// <param name="finerSubdivisionLevel">additional niumber of subdivisions</param>
    /// <param name="subdivisionSurfaceType"> CatmullClark, or Doo-Sabin or Silhouette</param>
    /// <param name="sym"> how to take symmetry into account for preview</param>
    /// <param name="shouldTriangulateInvalidQuads">ignore fancy tri splitting rules at invalid quads, do simple triangulation</param>
    /// <param name="shouldSplitAtHardEdges">split the mesh at hard edges</param>
    /// <param name="shouldSewResults"></param>
    /// <param name="edgeDetectionAngle">face angle used for edge detection</param>
    /// <param name="optimizeForShrinkWrap">Adjuste preconditiong steps for shrink wrap needs</param>
    /// <param name="trimAndKnit">attempt to do a trim and knit</param>
    /// <param name="removeAllMultipleKnots">good for 3dm output format files, not for step 203.</param>
    /// <param name="preciseConversion">Use the new precise conversion.</param>
    /// <param name="progress">progress reporting.</param>
    /// <param name="resultingBrep">result</param>
    /// <param name="backwardTags">for change markup usage to transfer change markup info down to the brep.</param>
    public static void ConvertSubDMeshToBrep(IwPolyBrep origControlPolygon,
                                             IwSubdivisionTweaker refMeshAndLODTweaker,
                                             bool tweakerAlsoHasBrepTweaks,
                                             IwBrep constraintBrep,
                                             IwBrep trimAndSewBrep,
                                             IwReferenceGeometryContainer refGeometry,
                                             int subdivisionLevel,
                                             int finerSubdivisionLevel,
                                             IwSubdivisionSurfaceType subdivisionSurfaceType,
                                             SymmetryDescription sym,
                                             bool shouldTriangulateInvalidQuads,
                                             bool shouldSplitAtHardEdges,
                                             bool shouldSewResults, 
                                             double edgeDetectionAngle,
                                             bool optimizeForShrinkWrap,
                                             bool trimAndKnit,
                                             bool removeAllMultipleKnots,
                                             bool preciseConversion,
                                             bool bothSidesOfSymmetryVisible,
                                             IwProgressTracker progress,
                                             out IwBrep resultingBrep,
                                             out IwSubDToBrepTags backwardTags)
    {
      // Any type other than PixarCatmulClark has its level capped at 4, so a Doo-Sabin request for
      // level 6 runs at 4. A Catmull-Clark request keeps its value here, but a constraint brep or
      // the combined tweak table may still raise it further down.
      if(subdivisionSurfaceType != IwSubdivisionSurfaceType.PixarCatmulClark)
      {
        // hack fix for big doo-sabin and silhouette models
        subdivisionLevel = Math.Min(4, subdivisionLevel);
      }

      // Both outputs are assigned before the try because the catch at the bottom only resets
      // resultingBrep. A caller therefore sees a null brep on any exception, while backwardTags
      // holds whatever had been built by then.
      resultingBrep = null;
      backwardTags = null;

      try
      {
        // Collects every tweak table that applies, which can be the caller's LOD tweaker and, with
        // a constraint brep, the precise constraint table, so they can be merged into one table
        // before subdivision.
        var fpTweakers = new IwTArray<IwSubdivisionTweaker>();

        if (progress != null)
        {
          progress.SetMarquee(true);
        }

        resultingBrep = null;

        // Each ShowAndReStart call below reports the time spent since the previous call and
        // restarts the count, so every message times exactly one stage.
        HiPerfTimer timerOut = new HiPerfTimer();
        timerOut.Start();

        // make deep copy
        var polyBrepOrig = origControlPolygon.CopyWithStream();

        // find "crease" edges: edges geometrically aligned with nurbs knotlines
        foreach (var edge in polyBrepOrig.GetPolyEdges())
        {
          // Wire and lamina edges are skipped. cnt counts how many of the edge's faces carry a
          // brep constraint attribute, its own face and the face of its radial partner, so it ends
          // at 0, 1 or 2.
          if (edge.IsWire() == false && edge.IsLamina() == false)
          {
            var cnt = 0;

            var face = edge.PolyFace;

            if (face.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute attrib1)
            {
              cnt = 1;
            }

            var radial = edge.Radial;
            if (radial != null)
            {
              var radFace = radial.PolyFace;
              if (radFace != null)
              {
                if (radFace.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute attrib2)
                {
                  cnt += 1;
                }
              }
            }

            if (cnt > 0)
            {
              // An edge whose own constraint has a positive CurveEdgeID always becomes a full
              // crease of strength 100. Without a curve id, only a manifold edge whose constraint
              // touches exactly one of its faces is creased. An edge with constrained faces on
              // both sides and no curve id stays smooth.
              if (edge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute attrib)
              {
                if (attrib.CurveEdgeID > 0)
                {
                  edge.SetSubDCrease(100.0);
                }
                else
                {
                  // manifold curve edges that are shared by just one face, can be treated as crease since brep edge will be laminar.
                  if (edge.IsManifold())
                  {
                    if (cnt == 1)
                    {
                      edge.SetSubDCrease(100.0);
                    }
                  }
                }
              }
            }
          }
        }

        // Constrained vertices with a positive PointVertexID are flagged as SubD corners before
        // subdivision. Vertices with no attribute, or with an id of zero, keep their current
        // corner state.
        var origPolyVertices = polyBrepOrig.GetPolyVertices();
        for (var i = 0; i < origPolyVertices.Size; i++)
        {
          var pv = origPolyVertices[i];

          if (pv.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute attrib)
          {
            if (attrib.PointVertexID > 0)
            {
              pv.IsSubDCorner = true;
            }
          }
        }


        timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Create Copy of original");

        // fix these this also fixes nonmanifold vertices
        IwPolyBrep.FixNonManifoldNonLaminaEdges(polyBrepOrig);

        // blendMarkup receives the original MaterialID of every face next to a G2 or G3 tangency
        // edge. The finally block hands it to UndoBlendSurfaceMark before the copy is disposed, so
        // the shifted ids never outlive the conversion.
        var blendMarkup = new Dictionary<IwPolyFace, int>();
        MarkBlendSurfaces(polyBrepOrig, blendMarkup);

        // These three meshes are declared outside the inner try so that the finally block can
        // dispose whichever of them were actually created, even when a later step throws.
        var ssbrep = (IwSSBrep)null;
        var polyBrepResultingSubd = (IwPolyBrep)null;
        var polyBrepFinerSubdLevel = (IwPolyBrep)null;
        
        try
        {

          // patchLimit later becomes the converter's HighValenceVertexRemovalExpansionRings. It is
          // 2 at levels 0 and 1, 5 at level 2 and 6 from level 3 up. It is read before the
          // constraint brep or tweak table can raise the level, so a request of 1 that is lifted
          // to 3 still uses 2 rings.
          var patchLimit = 2;
          if (subdivisionLevel == 2)
          {
            patchLimit = 5;
          }
          else if (subdivisionLevel > 2)
          {
            patchLimit = 6;
          }

          polyBrepOrig.FreezePersistentID = true;
          // these tweak tables make sure as much as possible
          // that the mesh will be spare and undisturbed.

          double step = 1.0e-05;
          var finalTweakTable = (IwSubdivisionTweaker)null;

          var tweakTableForPrecise = (IwSubdivisionTweaker)null;

          // The caller's tweaker is added first, so it comes ahead of the precise constraint table
          // in the list handed to CombineTweakTables.
          if (refMeshAndLODTweaker != null)
          {
            fpTweakers.Add(refMeshAndLODTweaker);
          }

          // With a constraint brep the level is raised to at least 3, so 1 becomes 3 and 4 stays
          // 4. Constraints are prepared on the copy. Unless the caller says its tweaker already
          // carries the brep tweaks, an extra table is built from precise converge points and from
          // the constrained and open-edge parent flags.
          if (constraintBrep != null)
          {
            // dense subdivison for precise
            subdivisionLevel = Math.Max(subdivisionLevel, 3);

            timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Updating Brep Contstraint Table");
            BrepConstraintAttribute.PrepareBrepConstraints(polyBrepOrig, constraintBrep, false);

            if (tweakerAlsoHasBrepTweaks == false)
            {
              var preciseConvergePoints = IwSSExec.GetPreciseConvergePoints(polyBrepOrig, true);
              var constraintFlags = new HashSet<IIdentifiable>();
              var meshOpenEdgeFlags = new HashSet<IIdentifiable>();
              IwSSExec.GetParentsWithConstraintFlags(polyBrepOrig, ref constraintFlags);
              IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(polyBrepOrig, ref meshOpenEdgeFlags);

              {
                var subdSurfaceType = IwSubdivisionSurfaceType.PixarCatmulClark;
                // The precise table is always built as Catmull-Clark, whatever
                // subdivisionSurfaceType says. Its level is the sum of both levels with a floor of
                // 3: level 3 with finer 2 gives 5, and level 1 with finer 0 gives 3. With
                // preciseConversion only subdivisionLevel is used, and it is already at least 3 in
                // this branch.
                var subdivUsed = Math.Max(3, subdivisionLevel + finerSubdivisionLevel); // subdiv levels seems to need this to work.
                
                if(preciseConversion)
                {
                  subdivUsed = subdivisionLevel;
                }

                tweakTableForPrecise = IwSSExec.CreatePreciseBrepConstraintTweakTables(
                  subdivUsed,
                  subdivUsed,
                  step,
                  false,
                  refMeshAndLODTweaker,
                  30,
                  polyBrepOrig,
                  subdSurfaceType,
                  preciseConvergePoints,
                  null,
                  null,
                  constraintFlags,
                  refGeometry,
                  meshOpenEdgeFlags);

                fpTweakers.Add(tweakTableForPrecise);
              }
            }
          }

          // With no tweakers collected, finalTweakTable stays null and subdivision runs without
          // any tweaks.
          if (fpTweakers.Size > 0)
          {
            finalTweakTable = IwSubdivisionTweaker.CombineTweakTables(fpTweakers);
          }

          if (finalTweakTable != null)
          {
            // The level can only rise here. If the merged table holds tweaks down to level 4 and
            // the level is 3, subdivision runs to 4 so that it reaches the deepest level the table
            // addresses.
            var minSubdLevelNeeded = finalTweakTable.GetMaximumSubdivisionLevel();
            if (subdivisionLevel < minSubdLevelNeeded)
            {
              subdivisionLevel = minSubdLevelNeeded;
            }
          }

          // Despite their names, these map each subdivision-structure element to the poly element
          // CreatePolyBrepFrom builds from it. They are filled in the first subdivision and later
          // passed to CreateFinerPolyBrep to link the finer pass back to this level.
          var vertexOldToSSMap = new Dictionary<IwSSVertex, IwPolyVertex>();
          var edgeOldToSSMap = new Dictionary<IwSSEdge, IwPolyEdge>();
          var faceOldToSSMap = new Dictionary<IwSSFace, IwPolyFace>();

          // mirrorPolyFaces starts out holding every face of the copy. Together with
          // mirroredFaces, it tells the subdivision which faces take part in mirroring.
          var mirrorPolyFaces = new IwTArray<IwPolyFace>();
          polyBrepOrig.GetPolyFaces(mirrorPolyFaces);

          var mirroredFaces = new IwTArray<IwPolyFace>();

          var mirrorPolyBrep = (IwPolyBrep)null;

          // Mirror flags are set on every element of the copy from sym.SymmetryForAllBodies before
          // any subdivision reads them.
          polyBrepOrig.SetIsMirroredFlagsForAllElements(sym.SymmetryForAllBodies);

          // When both levels are zero the copied cage itself becomes the subdivided mesh in the
          // else branch. That is why the finally block compares polyBrepResultingSubd with
          // polyBrepOrig before disposing it.
          if (subdivisionLevel > 0 || finerSubdivisionLevel > 0)
          {
            // this doesn't need to be a t-spline (with weight) when tweaker is used. Additionally, if sym only subd one side. Other unmirrored brep creation,
            // is reconstructed from original polyBrep "polyBrepOrig" and a matrix which is pretty cheap compared to ssBreps.
            ssbrep = IwSSExec.SubdivideControlMeshReturnMirrorBrep(
              subdivisionLevel,
              subdivisionSurfaceType,
              polyBrepOrig,
              sym,
              false,
              out mirrorPolyBrep,
              mirrorPolyFaces,
              mirroredFaces,
              finalTweakTable);
            // Curvature blends are applied to the subdivision structure before it is turned into a
            // poly brep. The poly brep is always built as Catmull-Clark, whichever surface type
            // drove the subdivision.
            IwSSExec.ApplyCurvatureBlendsToSubD(ssbrep, preciseConversion);
            polyBrepResultingSubd = IwSSBrep.CreatePolyBrepFrom(ssbrep, IwSubdivisionSurfaceType.PixarCatmulClark, polyBrepOrig.Tolerance, true, true, vertexOldToSSMap, edgeOldToSSMap, faceOldToSSMap);

            // transfer attributes: each subdivided element carries the id of its cage parent of
            // its own kind (elements new inside a face or an edge carry none), which is what
            // CopyAttributesUsingIDs and the conversion look up in polyBrepOrig.
            foreach (var pair in faceOldToSSMap) pair.Value.UniqueId = (pair.Key.ControlMeshParent as IwPolyFace)?.UniqueId ?? 0;
            foreach (var pair in edgeOldToSSMap) pair.Value.UniqueId = (pair.Key.ControlMeshParent as IwPolyEdge)?.UniqueId ?? 0;
            foreach (var pair in vertexOldToSSMap) pair.Value.UniqueId = (pair.Key.ControlMeshParent as IwPolyVertex)?.UniqueId ?? 0;
            // This call depends on the UniqueIds the three loops above have just assigned, so it
            // has to run after them.
            ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(polyBrepOrig, polyBrepResultingSubd, subdivisionLevel);

            // Symmetry is exploded only when a symmetry type is set and both sides are requested.
            // On this path the tweak table argument is null. On the level-zero path below, the
            // combined table is passed along with the cage.
            if (sym.SymmetryType != IwSymmetryType.NoSymmetry && bothSidesOfSymmetryVisible == true)
            {
              IwSubdivisionTweaker.ExplodeSymmetry(polyBrepResultingSubd, sym, null, null);
            }
          }
          else
          {
            if (sym.SymmetryType != IwSymmetryType.NoSymmetry && bothSidesOfSymmetryVisible == true)
            {
              IwSubdivisionTweaker.ExplodeSymmetry(polyBrepOrig, sym, null, finalTweakTable);
            }

            polyBrepResultingSubd = polyBrepOrig;
          }

          timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Created Standard Subdivided Mesh");

          var vertexOldToFinerMap = (Dictionary <IwPolyVertex, IwPolyVertex >)null;
          var edgePointMap = (Dictionary<IwPolyEdge, IwTArray<IwVector3d>>)null;
          var facePointMap = (Dictionary<IwPolyFace, IwTArray<IwVector3d>>)null;

          // There is no finer pass for precise conversion. The cap reads the size of
          // mirrorPolyFaces after refilling it from the cage. At 250,000 the finer level is forced
          // to 1, at 350,000 it drops to 0 and no finer mesh is built, and a base level of 5 also
          // forces 1.
          if (finerSubdivisionLevel > 0 && preciseConversion == false)
          {
            polyBrepOrig.GetPolyFaces(mirrorPolyFaces);
            var finerCount = mirrorPolyFaces.Size;

            if (finerCount >= 200000 || subdivisionLevel == 5)
            {
              finerSubdivisionLevel = 1;
            }
            if(finerCount >= 300000)
            {
              finerSubdivisionLevel = 0;
            }

            if (finerSubdivisionLevel > 0)
            {
              var ssbrepFiner = (IwSSBrep)null;
              // The finer subdivision runs with the symmetry type set to NoSymmetry and at the
              // summed level, for example 3 + 1 = 4.
              var symNone = sym;
              symNone.SymmetryType = IwSymmetryType.NoSymmetry;

              using (ssbrepFiner = IwSSExec.SubdivideControlMeshReturnMirrorBrep(subdivisionLevel + finerSubdivisionLevel, subdivisionSurfaceType, polyBrepOrig, symNone, true, out var finerMirrorPolyBrep, mirrorPolyFaces, mirroredFaces, finalTweakTable))
              {
                IwSSExec.ApplyCurvatureBlendsToSubD(ssbrepFiner, preciseConversion);
                // CreateFinerPolyBrep relates the finer elements back to the first-level ssbrep
                // through the three maps. It returns the finer mesh plus the vertex, edge and face
                // point maps the converters read, so it must run before ssbrep is disposed below.
                polyBrepFinerSubdLevel = CreateFinerPolyBrep(ssbrepFiner, ssbrep, subdivisionLevel, finerSubdivisionLevel, subdivisionSurfaceType, origControlPolygon.Tolerance, vertexOldToSSMap, edgeOldToSSMap, faceOldToSSMap, out vertexOldToFinerMap, out edgePointMap, out facePointMap);

                if (finerMirrorPolyBrep != null)
                {
                  finerMirrorPolyBrep.Dispose();
                }
              }
              // transfer attributes
              if (polyBrepFinerSubdLevel != null)
              {
                ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(polyBrepOrig, polyBrepFinerSubdLevel, finerSubdivisionLevel);
              }
            }
            timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Finer Subdivision");
          }

          // The mirror brep and the first-level subdivision structure are released here because
          // nothing after the finer pass reads them.
          if (mirrorPolyBrep != null)
          {
            mirrorPolyBrep.Dispose();
          }

          if (ssbrep != null)
          {
            ssbrep.Dispose();
          }

          // An edge shorter than 1e-12 marks its face. The faces gathered through
          // degenerateRadials, which is built over the degenerates array, are then deleted from
          // the subdivided mesh before any crease handling.
          var degenerates = new IwTArray<IwPolyFace>();
          var degenerateRadials = new IwHashArray<IwPolyFace>(degenerates, 20);

          foreach (var edge in polyBrepResultingSubd.GetPolyEdges())
          {
            if (edge.Length() < 1.0e-12)
            {
              if (edge.PolyFace != null)
              {
                degenerateRadials.AddUnique(edge.PolyFace);
              }
            }
          }

          foreach (var face in degenerates)
          {
            polyBrepResultingSubd.DeletePolyFace(face,
                                                  false,
                                                  true,
                                                  true);
          }

          {
            // in low accuracy models, that are nevertheless considered crease dominant in bounding box extent, sometimes crease things leave everything with only creases.
            // but if user not asking for precise conversion, in that case, we want to alays at least have some surface partials for meshing.
            // this just insures that is so.
            var OriginalSSEdges = new IwTArray<IwPolyEdge>();
            // UserIndex1 is reset on every edge. Full creases of strength 100 or more are gathered
            // for splitting, and partial creases are marked -1. For example, strengths 100, 40 and
            // none give one split edge, one -1 and one 0.
            foreach (var edge in polyBrepResultingSubd.GetPolyEdges())
            {
              edge.UserIndex1 = 0;
              if (edge.IsSubDCrease(out var strength))
              {
                if (strength >= 100.0)
                {
                  OriginalSSEdges.Add(edge);
                }
                else
                {
                  edge.UserIndex1 = -1;
                }
              }
            }
            {
              if (OriginalSSEdges.Size > 0)
              {
                IwMeshToNurbs.SplitMeshAtHardEdges(polyBrepResultingSubd, OriginalSSEdges);
              }

              // On the finer mesh, full creases that still have a radial partner are made lamina
              // instead. This separates the finer mesh along the same full creases where the
              // coarse mesh is split.
              if (polyBrepFinerSubdLevel != null)
              {
                foreach (var edge in polyBrepFinerSubdLevel.GetPolyEdges())
                {
                  edge.UserIndex1 = 0;
                  if (edge.IsSubDCrease(out var strength))
                  {
                    if (strength >= 100.0)
                    {
                      if (edge.Radial != null)
                      {
                        edge.MakeLamina();
                      }
                    }
                  }
                }
              }
            }

            timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Setup Subdivision Meshes");

            // The tags object is created before either converter runs and is passed to it through
            // BrepTags. The code after the conversion reads BackFaceTags index by index against
            // the result faces.
            backwardTags = new IwSubDToBrepTags();

            if (preciseConversion == true)
            {
              using (var quadMeshToNurbs = new IwQuadMeshToNurbsPrecise())
              {
                quadMeshToNurbs.Symmetry = sym;
                quadMeshToNurbs.ProgressTracker = progress;
                quadMeshToNurbs.ToleranceScaleFactor = 1.0e-06;
                quadMeshToNurbs.ShouldFixTangencies = true;
                // The refinement level defaults to 2 and takes the finer level when that is 1, 2
                // or 3. Any other finer value, such as 0 or 5, keeps 2 on the precise path, while
                // the standard path below turns tangency fixing off entirely at 0.
                quadMeshToNurbs.FixedTangenciesRefinementLevel = 2;

                if (finerSubdivisionLevel == 1)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 1;
                }
                if (finerSubdivisionLevel == 2)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 2;
                }
                if (finerSubdivisionLevel == 3)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 3;
                }

                quadMeshToNurbs.UsingQuadWrapMesh = optimizeForShrinkWrap;
                quadMeshToNurbs.ShouldDoSewing = shouldSewResults;
                quadMeshToNurbs.MaximumNumberThreads = 64;
                quadMeshToNurbs.SkipSelfIntersectSurfaceTest = true;
                quadMeshToNurbs.KnotRemovalForHermite = false;
                quadMeshToNurbs.HighValenceVertexRemovalMinEdgeCount = 8;

                quadMeshToNurbs.HighValenceVertexRemovalExpansionRings = patchLimit;
                quadMeshToNurbs.EdgeDetectionFaceAngle = edgeDetectionAngle;
                quadMeshToNurbs.ShouldTriangulateInvalidQuads = shouldTriangulateInvalidQuads;
                quadMeshToNurbs.ShouldSplitMeshAtHardEdges = shouldSplitAtHardEdges;
                quadMeshToNurbs.EdgePointMap = edgePointMap;
                quadMeshToNurbs.FinerVertexMap = vertexOldToFinerMap;
                quadMeshToNurbs.FinerPolyBrep = polyBrepFinerSubdLevel;
                quadMeshToNurbs.FinerSubdivisionLevel = finerSubdivisionLevel;
                quadMeshToNurbs.SubdivisionLevel = subdivisionLevel;
                quadMeshToNurbs.BrepTags = backwardTags;
                quadMeshToNurbs.RemoveMultipleKnots = removeAllMultipleKnots;

                quadMeshToNurbs.OriginalInputPolyBrep = polyBrepOrig;

                // Stale codes above 1000 are cleared first. Then every constrained face is coded
                // as 1000 plus its SurfaceFaceID, so id 7 gives 1007. Unconstrained faces with
                // codes of 1000 or less keep them.
                foreach (var face in polyBrepResultingSubd.GetPolyFaces())
                {
                  if (face.UserLong1 > 1000)
                  {
                    face.UserLong1 = 0;
                  }
                  var constraintAttribute = face.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
                  if (constraintAttribute != null)
                  {
                    face.UserLong1 = 1000 + constraintAttribute.SurfaceFaceID;
                  }
                }

                // The precise converter receives the subdivided mesh and the constraint brep as
                // properties, whereas the standard converter below takes them as call arguments.
                quadMeshToNurbs.SubdividedPolyBrepInput = polyBrepResultingSubd;
                quadMeshToNurbs.ConstrantBrep = constraintBrep;


                timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Before Precise Conversion");

                quadMeshToNurbs.ConvertOrganicSubDMeshToBrepPrecise(out resultingBrep);

                timerOut.ShowAndReStart("ConvertSubDMeshToBrep - After Precise Conversion");
              }
            }
            else
            {
              using (var quadMeshToNurbs = new IwQuadMeshToNurbs())
              {
                quadMeshToNurbs.ProgressTracker = progress;

                quadMeshToNurbs.ToleranceScaleFactor = 1.0e-06;
                quadMeshToNurbs.ShouldFixTangencies = true;
                quadMeshToNurbs.FixedTangenciesRefinementLevel = 2;

                if (finerSubdivisionLevel == 0)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 0;
                  quadMeshToNurbs.ShouldFixTangencies = false;
                }
                if (finerSubdivisionLevel == 1)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 1;
                }
                if (finerSubdivisionLevel == 2)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 2;
                }
                if (finerSubdivisionLevel == 3)
                {
                  quadMeshToNurbs.FixedTangenciesRefinementLevel = 3;
                }

                quadMeshToNurbs.UsingQuadWrapMesh = optimizeForShrinkWrap;
                quadMeshToNurbs.ShouldDoSewing = shouldSewResults;
                quadMeshToNurbs.MaximumNumberThreads = 64;
                quadMeshToNurbs.SkipSelfIntersectSurfaceTest = true;
                quadMeshToNurbs.KnotRemovalForHermite = false;
                quadMeshToNurbs.HighValenceVertexRemovalMinEdgeCount = 8;
                quadMeshToNurbs.HighValenceVertexRemovalExpansionRings = patchLimit;
                quadMeshToNurbs.EdgeDetectionFaceAngle = edgeDetectionAngle;
                quadMeshToNurbs.ShouldTriangulateInvalidQuads = shouldTriangulateInvalidQuads;
                quadMeshToNurbs.ShouldSplitMeshAtHardEdges = shouldSplitAtHardEdges;
                quadMeshToNurbs.EdgePointMap = edgePointMap;
                quadMeshToNurbs.FinerVertexMap = vertexOldToFinerMap;
                quadMeshToNurbs.FinerPolyBrep = polyBrepFinerSubdLevel;
                quadMeshToNurbs.FinerSubdivisionLevel = finerSubdivisionLevel;
                quadMeshToNurbs.SubdivisionLevel = subdivisionLevel;
                quadMeshToNurbs.BrepTags = backwardTags;
                quadMeshToNurbs.RemoveMultipleKnots = removeAllMultipleKnots;

                // The standard converter is called with a tolerance factor of 1.0, while
                // ToleranceScaleFactor above stays 1.0e-06 for both paths.
                var TOLERANCE_FACTOR = 1.0;

                quadMeshToNurbs.OriginalInputPolyBrep = polyBrepOrig;

                foreach (var face in polyBrepResultingSubd.GetPolyFaces())
                {
                  if (face.UserLong1 > 1000)
                  {
                    face.UserLong1 = 0;
                  }
                  var constraintAttribute = face.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) as BrepConstraintAttribute;
                  if (constraintAttribute != null)
                  {
                    face.UserLong1 = 1000 + constraintAttribute.SurfaceFaceID;
                  }
                }

                quadMeshToNurbs.ConvertOrganicSubDMeshToBrep(polyBrepResultingSubd,
                                                             constraintBrep,
                                                             TOLERANCE_FACTOR,
                                                             out resultingBrep);
              }
            }
          }
        }
        finally
        {
          // Material ids are restored on the copy before it is disposed. The subdivided mesh is
          // disposed only when it is a separate object, because on the level-zero path it is the
          // copy itself and would otherwise be disposed twice.
          UndoBlendSurfaceMark(blendMarkup);

          if (ssbrep != null)
          {
            ssbrep.Dispose();
            ssbrep = null;
          }

          if (polyBrepResultingSubd != null && polyBrepResultingSubd != polyBrepOrig)
          {
            polyBrepResultingSubd.Dispose();
            polyBrepResultingSubd = null;
          }

          if (polyBrepOrig != null)
          {
            polyBrepOrig.Dispose();
          }

          if (polyBrepFinerSubdLevel != null)
          {
            polyBrepFinerSubdLevel.Dispose();
          }
        }

        // Faces meeting only at corners are split apart. When any face was split, the geometry is
        // shrunk and the UV trim curves are rebuilt from scratch.
        if (resultingBrep != null)
        {
          resultingBrep.MakeComposites = true;
          var touchingFaces = new IwTArray<IwFace>();
          IwTrimmingTools.SplitAtTouchingCorners(resultingBrep, touchingFaces);

          if (touchingFaces != null && touchingFaces.Size > 0)
          {
            resultingBrep.ShrinkGeometry();
            IwTrimmingTools.ClearUVTrimCurves(resultingBrep);
            IwTrimmingTools.CreateUVTrimCurves(resultingBrep);
          }
        }

        // Tags and result faces are paired by index. Tag i gets the centre of result face i, and
        // tags beyond the face count get no centre. backwardTags is always set whenever
        // resultingBrep is, because both come from the conversion step.
        if (resultingBrep != null)
        {
          var resultFaces = resultingBrep.GetFaces();
          var faceTags = backwardTags.BackFaceTags;

          var tagCount = faceTags.Size;
          var faceCount = resultFaces.Size;

          for (int Index = 0; Index < faceTags.Size; Index++)
          {
            if (Index < resultFaces.Size)
            {
              var center = FindCenterOfIWFace(resultFaces[Index]);
              faceTags[Index].FaceCenter = center;
            }
          }
        }

        // setting up for sew and trim if possible
        if (constraintBrep != null)
        {
          // Trim-and-knit needs the constraint brep, the flag and a brep to trim against. Each
          // face of a copy of that brep gets a tag whose single control id is 10000000 plus its
          // index, so face 3 gets 10000003. These are appended after the result's own tags.
          if (trimAndKnit == true && trimAndSewBrep != null)
          {
            int numSplits = 0;
            int setsOfSplits = 0;
            double maxGap = 0;
            double avgGap = 0;

            var originalCopy = new IwBrep(trimAndSewBrep);

            var faces = originalCopy.GetFaces();

            for (int i = 0; i < faces.Size; i++)
            {
              // assign tag sort of similar to what tag array would be, but tagged for trim and sew instead
              var faceTag = new FaceToSubDFaceTag();
              var ids = new HashSet<int>();
              ids.Add(10000000 + i);
              faceTag.ControlIDs = ids;

              backwardTags.Faces.Add(faces[i]);
              backwardTags.BackFaceTags.Add(faceTag);
            }

            // The copy adopts the constraint brep's tolerance and is sewn at that tolerance before
            // trimming.
            originalCopy.SetTolerance(constraintBrep.Tolerance, false);
            originalCopy.SewFaces(constraintBrep.Tolerance, out numSplits, out setsOfSplits, out maxGap, out avgGap);

            timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Sew Copy Brep Faces");

            var orig_faces = new IwTArray<IwFace>();

            var origBreps = new IwTArray<IwBrep>();
            var origFaceBarycenters = new IwTArray<IwVector3d>();

            // Centres are recorded now for every tagged face, both the result faces and the copy's
            // faces, because TrimAndSewBreps returns new faces. These centres are the only link
            // used afterwards to find which new face belongs to which tag.
            foreach (var origFace in backwardTags.Faces)
            {
              origFaceBarycenters.Add(FindCenterOfIWFace(origFace));
            }

            origBreps.Add(originalCopy);

            var newResBreps = new IwTArray<IwBrep>();
            newResBreps.Add(resultingBrep);

            // trigger identifications ahead of time, so they will be present for the trim and sew.
            resultingBrep.SewFaces(resultingBrep.Tolerance * 10, out numSplits, out setsOfSplits, out maxGap, out avgGap);
            resultingBrep.IDMappersGenerateUniqueIDs();

            timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Sew Result Brep Faces");

            // The copy takes the result's tolerance so that both inputs of TrimAndSewBreps share
            // one tolerance.
            foreach (var resiltingBrepTrim in origBreps)
            {
              resiltingBrepTrim.SetTolerance(resultingBrep.Tolerance, false);
            }

            resultingBrep = IwBrep.TrimAndSewBreps(origBreps, newResBreps);

            timerOut.ShowAndReStart("ConvertSubDMeshToBrep - Trim And Sew Breps");

            resultingBrep.GetFaces(orig_faces);

            // The tree spans the trimmed brep's box grown by ten tolerances. Each face is entered
            // as a small box around its centre grown by one tolerance, so a lookup near a recorded
            // centre only returns faces whose centres lie close to it.
            var spatial_tolerance = new IwExtent3d();
            resultingBrep.CalculateBoundingBox(ref spatial_tolerance);
            spatial_tolerance.ExpandAbsolute(resultingBrep.Tolerance * 10);

            var faceTree = new IwTree<IwFace>(spatial_tolerance);

            foreach (var face in orig_faces)
            {
              IwVector3d faceCenter = FindCenterOfIWFace(face);
              IwExtent3d spot = new IwExtent3d(faceCenter);
              spot.ExpandAbsolute(resultingBrep.Tolerance);

              faceTree.AddToSpatialTree(spot, face);
            }

            // we need to fix up the face list.
            // currently, its just the first result in there.
            // there is probably a better way to do this, but this is fairly reliable
            var nearbyObjects = new IwTArray<IwFace>();
            var maximumID = 0;
            var nearbyObjectsBrep = new IwTArray<IwFace>();
            var faceRemoveList = new IwTArray<int>();

            // For each recorded centre, the first nearby face with exactly the same centre takes
            // over tag i. Any further exact match is appended with a copy of tag i. maximumID
            // tracks the largest UniqueId seen among the nearby faces and seeds the new ids below.
            for (var i = 0; i < origFaceBarycenters.Size; ++i)
            {
              var center = origFaceBarycenters[i];

              var barfound = false;

              IwExtent3d spot = new IwExtent3d(center);
              spot.ExpandAbsolute(resultingBrep.Tolerance);

              faceTree.GetObjectsInBox(spot, nearbyObjects);

              foreach (var o_b in nearbyObjects)
              {
                maximumID = System.Math.Max(maximumID, o_b.UniqueId);

                if ((FindCenterOfIWFace(o_b)).Equals(center))
                {
                  if (barfound == false) // leave the original in the list
                  {
                    backwardTags.Faces[i] = o_b;
                    barfound = true;
                  }
                  else // extra or doubles get added to the end of the tag list.
                  {
                    backwardTags.Faces.Add(o_b);
                    backwardTags.BackFaceTags.Add(new FaceToSubDFaceTag(backwardTags.BackFaceTags[i]));// same tag back
                  }
                }
              }

              // Unmatched indices are inserted at the front, so the list ends in descending order:
              // misses at 2 and 5 give [5, 2]. Removing the higher index first keeps the lower
              // index pointing at the same entry.
              if (barfound == false)
              {
                // the face is removed by some other operator totally, but we need to adjust the tag list.
                faceRemoveList.InsertAt(0, i);
              }
            }

            foreach (var toRemove in faceRemoveList)
            {
              backwardTags.Faces.RemoveAt(toRemove);
              backwardTags.BackFaceTags.RemoveAt(toRemove);
            }

            // Trimmed faces that no tag claims get a fresh tag numbered upward from maximumID, so
            // after a maximum of 40 they receive 41, 42 and so on.
            foreach (var new_part in orig_faces)
            {
              if (backwardTags.Faces.DoesContainElement(new_part) == false)
              {
                var faceTag = new FaceToSubDFaceTag();
                ++maximumID;
                faceTag.ControlIDs.Add(maximumID);
                backwardTags.Faces.Add(new_part);
                backwardTags.BackFaceTags.Add(faceTag);
              }
            }
          }
        }

        timerOut.ShowAndReStart("********ConvertSubDMeshToBrep - Brep Tagging Finished");
      }
      catch
      {
        // turns out Failures in OpenNurbs are thrown as exceptions. sigh.
        resultingBrep = null;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="fileName"></param>
    /// <param name="polyBreps"></param>
    /// <param name="shouldSubdividePBrep"></param>
    public static void LoadPolyBrepsFromFileForSubdivision(string fileName,
                                                           IwTArray<IwPolyBrep> polyBreps,
                                                           IwTArray<bool> shouldSubdividePBrep)
    {
      // The reader fills parallel arrays. Vertex coordinates, weights and normals are shared,
      // while the index, loop, edge and sharpness arrays hold one entry per mesh kind, and those
      // entries are indexed below.
      var strVertexCoords = new IwTArray<string>();
      var nVertexEvalCoordsSize = new IwTArray<int>();
      var strVertexEvalCoords = new IwTArray<string>();
      var aVertexPoints = new IwTArray<IwVector3d>();
      var aVertexWeights = new IwTArray<IwVector3d>();
      var aVertexNormals = new IwTArray<IwVector3d>();
      var aaVertexIdx = new IwTArray<IwTArray<int>>();
      var aaVertexIdxNorm = new IwTArray<IwTArray<int>>();
      var aaLoopCoedge = new IwTArray<IwTArray<int>>();
      var aaLoopNext = new IwTArray<IwTArray<int>>();
      var aaEdgeLoops = new IwTArray<IwTArray<int>>();
      var aaEdgeSpans = new IwTArray<IwTArray<int>>();
      var astEdgeCurvatures = new IwTArray<Dictionary<IwIntPair, double>>();
      var astVertexStrSharpness = new IwTArray<Dictionary<int, double>>();

      IwPolyBrep.ReadSubDAndPolyDataFromWavefrontOBJFile(fileName,
        strVertexCoords,
        nVertexEvalCoordsSize,
        strVertexEvalCoords,
        aVertexPoints,
        aVertexWeights,
        aVertexNormals,
        aaVertexIdx,
        aaVertexIdxNorm,
        aaLoopCoedge,
        aaLoopNext,
        aaEdgeLoops,
        aaEdgeSpans,
        astEdgeCurvatures,
        astVertexStrSharpness);

      // Entries 0 and 1 are tried, and an entry is built only when its loop-next array is
      // non-empty. Entry 0 is flagged for subdivision and entry 1 is not. Both lists are appended
      // together, so when entry 0 is empty, entry 1 lands at position 0 with a false flag.
      for(int Index = 0; Index < 2; Index++)
      {
        if (aaLoopNext[Index].Size > 0)
        {
          var polyBrepSubd = IwPolyBrep.CreateUsingWavefrontObjFormat(
            1e-6,
            strVertexCoords,
            nVertexEvalCoordsSize,
            strVertexEvalCoords,
            aVertexPoints,
            aVertexWeights,
            aVertexNormals,
            aaVertexIdx[Index],
            aaVertexIdxNorm[Index],
            aaLoopCoedge[Index],
            aaLoopNext[Index],
            aaEdgeLoops[Index],
            aaEdgeSpans[Index],
            astEdgeCurvatures[Index],
            astVertexStrSharpness[Index]);

          if (polyBrepSubd != null)
          {
            // Each created poly brep gets fresh unique ids before it is returned to the caller.
            polyBrepSubd.IDMappersGenerateUniqueIDs();
            shouldSubdividePBrep.Add((Index == 0));
            polyBreps.Add(polyBrepSubd);
          }
        }
      }
    }

    /// <summary>
    /// Builds the finer poly brep and relates its vertices to the first-level mesh through string
    /// labels of the form "parentId history". The label of each finer vertex is matched against
    /// vertex labels, then edge labels, then face labels. A vertex match fills vertexFinerMap and
    /// moves the first-level vertex; edge and face matches collect points. The returned mesh
    /// belongs to the caller.
    /// </summary>
    public static IwPolyBrep CreateFinerPolyBrep(
          IwSSBrep ssBrepFiner,
          IwSSBrep ssBrepOrig,
          int origSubdivisions,
          int finerSubdivisions,
          IwSubdivisionSurfaceType subdivisionType,
          double tolerance,
          Dictionary<IwSSVertex, IwPolyVertex> origVertexMap,
          Dictionary<IwSSEdge, IwPolyEdge> origEdgeMap,
          Dictionary<IwSSFace, IwPolyFace> origFaceMap,
          out Dictionary<IwPolyVertex, IwPolyVertex> vertexFinerMap,
          out Dictionary<IwPolyEdge, IwTArray<IwVector3d>> edgePointMap,
          out Dictionary<IwPolyFace, IwTArray<IwVector3d>> facePointMap)
    {
      // These local maps relate the finer subdivision elements to polyBrepTemp's elements. Of the
      // three, only the vertex map is read afterwards.
      var vertexOldToSSMap = new Dictionary<IwSSVertex, IwPolyVertex>();
      var edgeOldToSSMap = new Dictionary<IwSSEdge, IwPolyEdge>();
      var faceOldToSSMap = new Dictionary<IwSSFace, IwPolyFace>();

      edgePointMap = new Dictionary<IwPolyEdge, IwTArray<IwVector3d>>();
      facePointMap = new Dictionary<IwPolyFace, IwTArray<IwVector3d>>();
      vertexFinerMap = new Dictionary<IwPolyVertex, IwPolyVertex>();

      var polyBrepTemp = IwSSBrep.CreatePolyBrepFrom(
        ssBrepFiner,
        subdivisionType,
        tolerance,
        true,
        true,
        vertexOldToSSMap,
        edgeOldToSSMap,
        faceOldToSSMap);

      var jointVertStrToVert = new Dictionary<string, IwSSVertex>();
      var jointEdgeStrToEdge = new Dictionary<string, IwSSEdge>();
      var jointFaceStrToFace = new Dictionary<string, IwSSFace>();

      var sbLabelName = new StringBuilder();
      var sbLabelNameHist = new StringBuilder();

      // With one original subdivision and a history below 1000, a '0' is placed before the
      // history, so parent 12 with history 7 gives "12 07"; otherwise it gives "12 7". Duplicate
      // vertex or face labels trip IwAssert.Fails, while a duplicate edge label just keeps the
      // first edge.
      foreach (var ssVertex in ssBrepOrig.GetSSVertexArray())
      {
        var origVertex = origVertexMap[ssVertex];
        sbLabelName.Clear();
        if (origSubdivisions == 1 && ssVertex.m_history < 1000)
        {
          sbLabelName.AppendFormat("{0} 0{1}", ssVertex.ControlMeshParent.UniqueId, ssVertex.m_history);
        }
        else
        {
          sbLabelName.AppendFormat("{0} {1}", ssVertex.ControlMeshParent.UniqueId, ssVertex.m_history);
        }
        var strIdx = sbLabelName.ToString();
        if (!jointVertStrToVert.ContainsKey(strIdx))
        {
          jointVertStrToVert.Add(strIdx, ssVertex);
        }
        else
        {
          IwAssert.Fails();
        }
      }

      var ssEdges = new IwTArray<IwSSEdge>();
      ssBrepOrig.GetSSEdges(ssEdges);
      foreach (var ssedge in ssEdges)
      {
        var origEdge = origEdgeMap[ssedge];
        // Every first-level edge and face gets an empty point list up front, so the Add calls
        // below always find an existing key.
        edgePointMap.Add(origEdge, new IwTArray<IwVector3d>());
        sbLabelName.Clear();
        if (origSubdivisions == 1 && ssedge.m_history < 1000)
        {
          sbLabelName.AppendFormat("{0} 0{1}", ssedge.ControlMeshParent.UniqueId, ssedge.m_history);
        }
        else
        {
          sbLabelName.AppendFormat("{0} {1}", ssedge.ControlMeshParent.UniqueId, ssedge.m_history);
        }
        var strIdx = sbLabelName.ToString();
        if (!jointEdgeStrToEdge.ContainsKey(strIdx))
        {
          jointEdgeStrToEdge.Add(strIdx, ssedge);
        }
      }

      var ssFaces = new IwTArray<IwSSFace>();
      ssBrepOrig.GetSSFaces(ssFaces, false);
      foreach (var ssface in ssFaces)
      {
        var origFace = origFaceMap[ssface];
        facePointMap.Add(origFace, new IwTArray<IwVector3d>());
        sbLabelName.Clear();
        if (origSubdivisions == 1 && ssface.m_history < 1000)
        {
          sbLabelName.AppendFormat("{0} 0{1}", ssface.ControlMeshParent.UniqueId, ssface.m_history);
        }
        else
        {
          sbLabelName.AppendFormat("{0} {1}", ssface.ControlMeshParent.UniqueId, ssface.m_history);
        }
        var strIdx = sbLabelName.ToString();
        if (!jointFaceStrToFace.ContainsKey(strIdx))
        {
          jointFaceStrToFace.Add(strIdx, ssface);
        }
        else
        {
          IwAssert.Fails();
        }
      }

      // The loop leaves nHistoryOffSet equal to finerSubdivisions, or 0 when that is zero or
      // negative.
      int nHistoryOffSet = 0;
      for (int i = 0; i < finerSubdivisions; i++)
      {
        nHistoryOffSet++;
      }
      var aPolyEdges = new IwTArray<IwPolyEdge>();
      foreach (var ssVertex in ssBrepFiner.GetSSVertexArray())
      {
        sbLabelNameHist.Clear();
        sbLabelNameHist.AppendFormat("{0}", ssVertex.m_history);
        var strHist = sbLabelNameHist.ToString();
        // Dropping the leading nHistoryOffSet characters turns a finer history into its
        // first-level form. With finerSubdivisions 1, a history of 305 becomes "05", so a vertex
        // under parent 12 looks up "12 05", the label built above.
        strHist = strHist.Remove(0, nHistoryOffSet);

        sbLabelName.Clear();
        sbLabelName.AppendFormat("{0} {1}", ssVertex.ControlMeshParent.UniqueId, strHist);
        var strIdx = sbLabelName.ToString();

        if (jointVertStrToVert.ContainsKey(strIdx))
        {
          var origVert = jointVertStrToVert[strIdx];
          var vert = origVertexMap[origVert];
          var polyVertex = vertexOldToSSMap[ssVertex];
          vertexFinerMap.Add(vert, polyVertex);
          // Interior valence-3 vertices with no full crease edge are moved onto a corner patch
          // built around the finer vertex. The move is taken only when the closest point is valid
          // and nearer than the vertex's first edge length. In every matched case the first-level
          // vertex then takes the finer position.
          if ((vert.IsLaminaVertex() == false) &&
              (vert.ComputeValence() == 3))
          {
            vert.GetPolyEdges(aPolyEdges);
            bool hasCrease = false;
            foreach (var edge in aPolyEdges)
            {
              if (edge.IsSubDCrease(out double crease_wt) && crease_wt >= 100)
              {
                hasCrease = true;
              }
            }

            if(hasCrease == false)
            {
              var patch = IwMeshToNurbs.CreateVertexCornerPatch(polyVertex, false);

              if (patch != null)
              {
                patch.ClosestPoint(polyVertex.Point, out bool foundValid, out double distance, out var foundUv);
                if(foundValid && distance < polyVertex.FirstPolyEdge.Length())
                {
                  patch.EvaluatePoint(foundUv, out var newPosOnPatch);
                  polyVertex.Point = newPosOnPatch;
                }
                patch.Dispose();
              }
            }
          }
          vert.Point = polyVertex.Point;
        }
        else if (jointEdgeStrToEdge.ContainsKey(strIdx))
        {
          var origSSEdge = jointEdgeStrToEdge[strIdx];
          var origEdge = origEdgeMap[origSSEdge];

          // An interior point of a first-level edge is recorded for both the edge and its radial
          // partner, so the lookup works from either side.
          edgePointMap[origEdge].Add(ssVertex.m_point);
          if (origEdge.Radial != null)
            edgePointMap[origEdge.Radial].Add(ssVertex.m_point);
        }
        else if (jointFaceStrToFace.ContainsKey(strIdx))
        {
          var origFeature = jointFaceStrToFace[strIdx];

          var origFace = origFaceMap[origFeature];

          facePointMap[origFace].Add(ssVertex.m_point);
        }
      }

      return polyBrepTemp;
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="brep"></param>
    /// <returns></returns>
    internal static bool HasPlanarAttribute(IwPolyBrep brep)
    {
      // Returns true at the first face carrying a Planar attribute. The brep's own attributes are
      // not checked, and a brep without faces gives false.
      var aFaces = new IwTArray<IwPolyFace>();
      brep.GetPolyFaces(aFaces);
      foreach (var face in aFaces)
      {
        if (face.FindAttribute((int)IwAttributeType.Planar) is IwAttribute attribute)
        {
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="brep"></param>
    internal static void SetPlanarAttribute(IwPolyBrep brep)
    {
      // One attribute instance is attached to the brep and to every face, so all of them share the
      // same object.
      var aFaces = new IwTArray<IwPolyFace>();
      brep.GetPolyFaces(aFaces);
      var attribute = new IwAttribute((int)IwAttributeType.Planar);
      brep.AddAttribute(attribute);
      foreach (var face in aFaces)
      {
        face.AddAttribute(attribute);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="polyBrep"></param>
    internal static void CreatePolyBrepPerShell(
        IwPolyBrep polyBrep,
        IwTArray<IwPolyBrep> shellBreps)
    {
      // Shells are separated in every case. With more than one shell, ids are cleared on the input
      // and each extracted shell gets fresh ids. Otherwise shellBreps receives the input object
      // itself, not a copy.
      var shells = new IwTArray<IwPolyShell>();
      polyBrep.SeparateShells();
      polyBrep.GetPolyShells(shells);
      if (shells.Size > 1)
      {
        polyBrep.IDMappersClear();
        IwPolyBrep.ExtractShellsFromBrep(polyBrep, shellBreps);
        foreach (var shell in shellBreps)
        {
          shell.IDMappersGenerateUniqueIDs();
        }
      }
      else
      {
        shellBreps.Add(polyBrep);
      }
    }

    /// <summary>
    /// hasCrease is set if any have full crease attribute
    /// </summary>
    /// <param name="polyBrep"></param>
    internal static void ProcessCreaseEdges(
        IwPolyBrep polyBrep,
        out bool hasCrease,
        out double maxPartialCreaseStrength)
    {
      // Only a weight of exactly 100 counts as a full crease. Every other weight, including one
      // above 100, feeds the partial maximum. Edges weighted 30, 100 and 55 give hasCrease true
      // with a maximum of 55, and vertices are folded in the same way.
      maxPartialCreaseStrength = 0.0;
      hasCrease = false;
      
      foreach (var edge in polyBrep.GetPolyEdges())
      {
        var attrib = edge.GetSubDAttribute();
        var crease_wt = 0.0;
        if (edge.IsSubDCrease(out crease_wt))
        {
          if (crease_wt == 100.0)
          {
            hasCrease = true;
          }
          else
          {
            maxPartialCreaseStrength = System.Math.Max(maxPartialCreaseStrength, crease_wt);
          }
        }
      }

      foreach (var vert in polyBrep.GetPolyVertices())
      {
        var crease_wt = 0.0;
        if (vert.IsSubDCrease(out crease_wt))
        {
          if (crease_wt == 100.0)
          {
            hasCrease = true;
          }
          else
          {
            maxPartialCreaseStrength = System.Math.Max(maxPartialCreaseStrength, crease_wt);
          }
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="polyBrep"></param>
    /// <param name="brep"></param>
    public static void PlanarConversion(IwPolyBrep polyBrep, IwProgressTracker progress, out IwBrep brep)
    {
      // Shorter form that runs the full conversion and discards the face tags.
      PlanarConversion(polyBrep, progress, out brep, out _);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="polyBrep"></param>
    /// <param name="brep"></param>
    internal static void PlanarConversion(
        IwPolyBrep polyBrep,
        IwProgressTracker progress,
        out IwBrep brep,
        out IwSubDToBrepTags backwardTags)
    {
      // Without a tracker, a printer is created with an outer task spanning 0 to 100. Conversion
      // reports within 0–95 and sewing within 95–100.
      if (progress == null)
      {
        progress = new IwProgressPrinter();
        progress.SetCurrentOuterTask("PlanarConversion", 0.0, 100.0);
      }

      progress.SetCurrentTask("Convert", 0.0, 95.0);

      backwardTags = new IwSubDToBrepTags();

      var extent = new IwExtent3d();
      // Tolerances scale with the largest bounding-box dimension: a size of 200 gives 2e-4 for the
      // mesh and 2e-5 for the brep built below. Degenerate faces are removed with the 0.15 setting
      // before any face is read.
      polyBrep.CalculateBoundingBox(ref extent);
      var sz = extent.DiagonalVector.MaxDimension;
      polyBrep.SetTolerance(sz * 1.0e-6, true);
      polyBrep.RemoveDegenerateFaces(0.15);

      var origFaceArray = polyBrep.GetPolyFaces();

      var triFaceArray = new IwTArray<IwPolyFace>();

      // Non-flat faces are triangulated before coplanar edges are removed. The face list is then
      // read again because both steps change the set of faces.
      foreach (var face in origFaceArray)
      {
        if (!face.IsFlat())
        {
          // this splits the cube out in a shape that looks better in a brep
          face.TriangulateNonPlanar(triFaceArray);
        }
      }

      polyBrep.RemoveCoPlanarEdges();

      var polyFaceArray = polyBrep.GetPolyFaces();

      brep = new IwBrep();
      brep.SetTolerance(sz * 1.0e-7, false);
      // Each remaining face becomes a brep face tagged with its PersistentID. A failed face
      // asserts and gets no tag, so Faces and BackFaceTags stay the same length. Progress is
      // reported as the fraction i / count.
      for (int i = 0; i < polyFaceArray.Size; i++)
      {
        brep.MakeFaceFromPolyFace(polyFaceArray[i], out var iwFace);
        if(iwFace != null)
        {
          var faceTag = new FaceToSubDFaceTag();
          faceTag.ControlIDs.Add(polyFaceArray[i].PersistentID);

          backwardTags.Faces.Add(iwFace);
          backwardTags.BackFaceTags.Add(faceTag);
        }
        else
        {
          IwAssert.Fails();
        }

        // we do a 95percent for sewing
        progress.UpdateCurrentTaskPercentage((double)i/ polyFaceArray.Size);
      }

      progress.SetCurrentTask("Sewing", 95.0, 100.0);
      // Faces are sewn at twice the brep tolerance, and progress is then set to 1, the end of the
      // same 0–1 fraction scale.
      brep.SewFaces(brep.Tolerance * 2,
                    out var numSplits,
                    out var setsOfSplits,
                    out var maxGap,
                    out var avgGap);
      progress.UpdateCurrentTaskPercentage(1);

    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="polyBrep"></param>
    /// <param name="quality"></param>
    /// <param name="levelOfDetailTweaker"></param>
    /// <param name="subdivisionLevel"></param>
    /// <param name="minSubdivisionLevel"></param>
    public static void ComputePreciseSubdivisionLevels(
        IwSSExec.SubDQuality quality,
        int manualLevels,
        IwPolyBrep controlPolygon,
        IwSubdivisionTweaker levelOfDetailTweaker,
        IwBrep constraintBrep,
        IwReferenceGeometryContainer refGeometry,
        out int subdivisionLevel,
        out int minSubdivisionLevel)
    {
      // Both outputs start at 0, and any face that is not a quad lifts both to 1.
      subdivisionLevel = 0;
      minSubdivisionLevel = 0;

      foreach (var polyFace in controlPolygon.GetPolyFaces())
      {
        if (polyFace.GetNumberOfPolyEdges() != 4)
        {
          subdivisionLevel = 1;
          minSubdivisionLevel = 1;
          break;
        }
      }

      var numPatchTweaks = 0;

      // this has no "lod" for flat lighting, and only returns one perametric curve
      // its only a 3D so the beohaviour whil training is not valid.
      if (levelOfDetailTweaker != null)
      {
        // The tweaker's deepest level raises subdivisionLevel only; minSubdivisionLevel is left as
        // it is.
        numPatchTweaks = levelOfDetailTweaker.FindMaximumSubdivisionLevel();
        subdivisionLevel = Math.Max(subdivisionLevel, numPatchTweaks);
      }

      bool hasCrease = false;
      double maxPartialCreaseStrength = 0.0;

      // With reference geometry, the strongest partial crease sets floors on both outputs in bands
      // of CreaseSubdivisionInterval: [1x,2x) gives 1, [2x,3x) gives 2, [3x,4x) gives 3, and 4x or
      // more gives 4. A strength of 2.5 intervals gives at least 2. The final floor of 4 below
      // means these bands end up mattering for minSubdivisionLevel.
      ProcessCreaseEdges(controlPolygon, out hasCrease, out maxPartialCreaseStrength);
      if (refGeometry != null)
      {
        if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval &&
            maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 2.0)
        {
          subdivisionLevel = Math.Max(1, subdivisionLevel);
          minSubdivisionLevel = Math.Max(1, minSubdivisionLevel);
        }
        if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 2.0 &&
            maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 3.0)
        {
          subdivisionLevel = Math.Max(2, subdivisionLevel);
          minSubdivisionLevel = Math.Max(2, minSubdivisionLevel);
        }
        if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 3.0 &&
            maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 4.0)
        {
          subdivisionLevel = Math.Max(3, subdivisionLevel);
          minSubdivisionLevel = Math.Max(3, minSubdivisionLevel);
        }
        if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 4.0)
        {
          subdivisionLevel = Math.Max(4, subdivisionLevel);
          minSubdivisionLevel = Math.Max(4, minSubdivisionLevel);
        }
      }
      else
      {
        // Without reference geometry the level is reset from the face count, overwriting the
        // non-quad and tweaker values: under 400 faces gives 5, under 4000 gives 4, under 15000
        // gives 3, under 40000 gives 2, under 150000 gives 1, and anything larger gives 4. A cage
        // of 1000 faces gets 4.
        var polyFaceCount = controlPolygon.GetNumberPolyFaces();

        // this really is a very very sensitive thing, when lots go prosurface fails to mesh it at all.
        subdivisionLevel = 4;
        if (polyFaceCount < 400)
        {
          subdivisionLevel = 5;
        }
        else if (polyFaceCount < 4000)
        {
          subdivisionLevel = 4;
        }
        else if (polyFaceCount < 15000)
        {
          subdivisionLevel = 3;
        }
        else if (polyFaceCount < 40000)
        {
          subdivisionLevel = 2;
        }
        else if (polyFaceCount < 150000)
        {
          subdivisionLevel = 1;
        }

        // Quality then adjusts the count-based level: Manual replaces it with manualLevels, Coarse
        // subtracts 1, Fine adds 1 and VeryFine adds 2. A cage of 1000 faces at VeryFine reaches
        // 6, and a cage of 500 faces at Coarse gets 3.
        if (quality == IwSSExec.SubDQuality.Manual)
        {
          subdivisionLevel = manualLevels;
        }
        else if (quality == IwSSExec.SubDQuality.Coarse)
        {
          subdivisionLevel--;
        }
        else if (quality == IwSSExec.SubDQuality.Medium)
        {
          // we COULD allow reduction, but its messy at some or many vertices. so  we have a hard floor
          subdivisionLevel = subdivisionLevel;
        }
        else if (quality == IwSSExec.SubDQuality.Fine)
        {
          subdivisionLevel++;
        }
        else if (quality == IwSSExec.SubDQuality.VeryFine)
        {
          subdivisionLevel += 2;
        }

        // The level must end above the tweaker's deepest level, so tweaks down to 4 force at least
        // 5, even after Coarse or Manual lowered it.
        if (numPatchTweaks + 1 > subdivisionLevel)
        {
          subdivisionLevel = numPatchTweaks + 1;
        }
      }
      if (refGeometry != null)
      {
        // miinimum for accuracy vs points.
        subdivisionLevel = Math.Max(subdivisionLevel, 4);
      }
    }
    
    /// <summary>
    /// 
    /// </summary>
    /// <param name="polyBrep"></param>
    /// <param name="quality"></param>
    /// <param name="levelOfDetailTweaker"></param>
    /// <param name="subdivisionLevel"></param>
    public static void ComputeSubdivisionLevels(
        IwPolyBrep controlPolygon,
        IwSubdivisionTweaker levelOfDetailTweaker,
        IwBrep constraintBrep,
        IwReferenceGeometryContainer refGeometry,
        IwSSExec.SubDQuality subdivisionQuality,
        out int subdivisionLevel)
    {
      if(subdivisionQuality == IwSSExec.SubDQuality.Manual)
      {
        subdivisionLevel = 0;
      }

      var numPatchTweaks = 0;
      // this has no "lod" for flat lighting, and only returns one perametric curve
      // its only a 3D so the beohaviour whil training is not valid.
      if (levelOfDetailTweaker != null)
      {
        numPatchTweaks = levelOfDetailTweaker.FindMaximumSubdivisionLevel();
      }

      // this really is a very very sensitive thing, when lots go prosurface fails to mesh it at all.
      subdivisionLevel = IwSSExec.DetermineSubdivisionLevelByEdgeAngles(controlPolygon);

      var neg = 0;
      if (subdivisionLevel < 0)
      {
        // so coarse levels can have planar lines.
        var testNeg = 0;
        testNeg -= subdivisionLevel;
        if (testNeg > 2)
        {
          testNeg = 2;
        }

        neg = testNeg;
        subdivisionLevel = 0;
      }

      bool hasCrease = false;
      double maxPartialCreaseStrength = 0.0;
      ProcessCreaseEdges(controlPolygon, out hasCrease, out maxPartialCreaseStrength);
      // A full crease lifts a level of 0 to 2. Partial creases set floors in interval bands:
      // [1x,4x) gives 2, [4x,6x) gives 3, [6x,8x) gives 4, and 8x or more gives 5.
      if (hasCrease == true && subdivisionLevel == 0)
      {
        subdivisionLevel = 2;
      }
      if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval &&
          maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 4.0)
      {
        subdivisionLevel = Math.Max(2, subdivisionLevel);
      }
      if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 4.0 &&
         maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 6.0)
      {
        subdivisionLevel = Math.Max(3, subdivisionLevel);
      }
      if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 6.0 &&
        maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 8.0)
      {
        subdivisionLevel = Math.Max(4, subdivisionLevel);
      }
      if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 8.0)
      {
        subdivisionLevel = Math.Max(5, subdivisionLevel);
      }

      // Tweaker depth beyond 4 counts as 5, so a tweaker reaching level 7 lifts the result to 5,
      // not 7.
      if (numPatchTweaks > 4)
      {
        numPatchTweaks = 5;
      }
      subdivisionLevel = Math.Max(subdivisionLevel, numPatchTweaks);

      // This relies on the enum order of SubDQuality. Non-manual qualities at or above Medium on
      // cages under 100000 faces never end at level 0.
      if(subdivisionQuality != IwSSExec.SubDQuality.Manual && 
         subdivisionQuality >= IwSSExec.SubDQuality.Medium && 
         controlPolygon.GetNumberPolyFaces() < 100000)
      {
        subdivisionLevel = Math.Max(1, subdivisionLevel);
      }

      if (refGeometry != null)
      {
        subdivisionLevel = Math.Max(subdivisionLevel, 4);
      }
    }

    internal static void MarkBlendSurfaces(
      IwPolyBrep controlPolygon,
      Dictionary<IwPolyFace, int> undoMarkSurfaces)
    {
      // Each face next to an edge with a MakeTangentG2 or MakeTangentG3 constraint has 500 added
      // to its MaterialID, so id 3 becomes 503. The dictionary stores the original value once, so
      // a face bordering several such edges is shifted only once.
      var offset = 500;
      // onlt support one sided blends now
      // but we want both sides
      var faceArray = new IwTArray<IwPolyFace>();
      foreach (var polyEdge in controlPolygon.GetPolyEdges())
      {
        if (polyEdge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID) is BrepConstraintAttribute bca)
        {
          if (bca.TypeOfOneOffConstraint == OneOffConstraintType.MakeTangentG2 ||
              bca.TypeOfOneOffConstraint == OneOffConstraintType.MakeTangentG3)
          {
            var polyFace = polyEdge.PolyFace;
            if (polyFace != null)
            {
              if (!undoMarkSurfaces.ContainsKey(polyFace))
              {
                undoMarkSurfaces.Add(polyFace, polyFace.MaterialID);
                polyFace.MaterialID = polyFace.MaterialID + offset;
              }
            }
            var polyRadEdge = polyEdge.Radial;
            if (polyRadEdge != null)
            {
              var polyRadFace = polyRadEdge.PolyFace;
              if (polyRadFace != null)
              {
                if (!undoMarkSurfaces.ContainsKey(polyRadFace))
                {
                  undoMarkSurfaces.Add(polyRadFace, polyRadFace.MaterialID);
                  polyRadFace.MaterialID = polyRadFace.MaterialID + offset;
                }
              }
            }
          }
        }
      }
    }

    internal static void UndoBlendSurfaceMark(
      Dictionary<IwPolyFace, int> undoMarkSurfaces)
    {
      // Writes back the stored ids. Running it twice with the same dictionary gives the same
      // result, because it assigns the saved values instead of subtracting the offset.
      foreach (var pair in undoMarkSurfaces)
      {
        pair.Key.MaterialID = pair.Value;
      }
    }

    // note: polybrep input assumed to be triangles only.
    public static void QuadWrapHardSurfaceMesh(IwPolyBrep origControlPolygon, double quadSizePercentage, IwProgressTracker progress, out IwPolyBrep resultingBrep, out IwBrep buildBrep)
    {
      // Both outputs are null until the wrapper fills them. FinalBrep is moved out and then
      // cleared on the wrapper before the using block disposes the wrapper.
      resultingBrep = null;
      buildBrep = null;

      using (var quadWrapper = new IwHardSurfaceMeshQuadWrap())
      {
        quadWrapper.ProgressTracker = progress;

        quadWrapper.ToleranceScaleFactor = 1.0e-05;
        quadWrapper.ShouldFixTangencies = true;
        quadWrapper.FixedTangenciesRefinementLevel = 2;
        quadWrapper.ShouldDoSewing = true;
        quadWrapper.MaximumNumberThreads = 64;
        quadWrapper.SkipSelfIntersectSurfaceTest = true;
        quadWrapper.KnotRemovalForHermite = false; // at least for now. fascia shell has a hard time with it
        quadWrapper.HighValenceVertexRemovalMinEdgeCount = 8;
        quadWrapper.EdgeDetectionFaceAngle = 10.0;
        quadWrapper.ShouldTriangulateInvalidQuads = true;

        quadWrapper.OriginalInputPolyBrep = origControlPolygon;

        quadWrapper.ConvertHardSurfaceMeshToQuadWrap(origControlPolygon, quadSizePercentage, out resultingBrep);

        buildBrep = quadWrapper.FinalBrep;
        quadWrapper.FinalBrep = null;
      }
    }

    /// <summary>
    /// Evaluates the surface at the middle of its periodic UV domain, not at the centroid of the
    /// trimmed face. Two faces on the same surface therefore report the same point, which matters
    /// for the exact centre matching in the tagging code.
    /// </summary>
    private static IwVector3d FindCenterOfIWFace(IwFace face)
    {
      var theFaceSurface = face.Surface;

      theFaceSurface.EvaluatePoint(theFaceSurface.PeriodicUVDomain.Evaluate(0.5, 0.5), out var origFaceCenter);
      return origFaceCenter;
    }

    /// <summary>
    /// Draws how far the lamina edges of the result lie from the constraint brep and how far their
    /// normals differ, sampling each edge and writing distances and angles to the console.
    /// </summary>
    internal static void CheckBoundaryEdgeTangencyAccuracy(IwBrep resultBrep, IwBrep constraintBrep)
    {
      var laminarEdges = new IwTArray<IwEdge>();

      resultBrep.GetLaminaEdges(laminarEdges);
      var ext = new IwExtent3d();
      resultBrep.CalculateBoundingBox(ref ext);

      // Both thresholds scale with the box diagonal. A diagonal of 100 gives drawn normals of
      // length 1 and a distance threshold of 0.01.
      var smallestTolerance = ext.DiagonalVector.Length() * 1e-2;

      var findTinyTolerance = ext.DiagonalVector.Length() * 1e-4;

      var foundBadEnough = 0;

      var faceArray = new IwTArray<IwFace>();

      var numS = 100;

      foreach(var edge in laminarEdges)
      {
        edge.GetFaces(faceArray);

        var dataFace = faceArray.FirstElement.Surface as IwBSplineSurface;

        var curv = edge.Curve;

        var interval = edge.Interval;

        // 100 samples are spread over the edge interval with a step of length / 99, so the first
        // sample falls on the start and the last on the end.
        var stepFace = interval.Length / (numS - 1);

        var param = interval.Min;

        for (int i = 0; i < numS; i++)
        {
          var distAlong = param + i * stepFace;

          curv.EvaluatePoint(distAlong, out IwVector3d evalPosTest);

          // ok we have a point, now:  
          // shoot our ray to find how close the point is to the constraint brep

          var solutionArray = new IwSolutionArray(1);

          // Finds the closest point on the constraint brep to each edge sample, asking for a
          // single solution.
          IwTopologySolver.BrepPointSolve(constraintBrep,
                               evalPosTest,
                               IwSolverOperationType.Minimize,
                               IwSolutionRequestedType.Single,
                               constraintBrep.Tolerance,
                               1.7976931348623158e+307,
                               null,
                               solutionArray);

          if(solutionArray.Size == 1)
          {
            GetPointAndNormalFromSolution(solutionArray[0], out var matchPoint, out var matchNrm);
            // now we have the point and matching normal from the brep.

            dataFace.DropPoint(evalPosTest, out var uv);

            dataFace.EvaluateNormal(uv, true, true, out var posData, out var normData);

            var fromdistanceCheck = matchPoint.DistanceBetween(posData);

            Console.WriteLine($"distance = {fromdistanceCheck}");

            // Angles within 1 degree of 180 are folded back toward 0, so a flipped but parallel
            // normal counts as aligned: 179.5 becomes 0.5.
            var dotAllign = matchNrm.AngleBetweenInDegrees(normData);

            if(180-dotAllign <= 1)
            {
              dotAllign = 180 - dotAllign;
            }

            Console.WriteLine($"diff = {dotAllign}");

            // Distance bands in multiples of the threshold: 1000x or more draws white, 100x blue,
            // 10x cyan, and those three are counted, while 1x to 10x draws gray and is not
            // counted. With a threshold of 0.01, a gap of 5 draws blue and a gap of 0.05 draws
            // gray.
            if (fromdistanceCheck >= findTinyTolerance)
            {
              if (fromdistanceCheck >= (findTinyTolerance * 1000))
              {
                Gfx.White();
                ++foundBadEnough;
              }
              else if (fromdistanceCheck >= (findTinyTolerance * 100))
              {
                Gfx.Blue();
                ++foundBadEnough;
              }
              else if (fromdistanceCheck >= (findTinyTolerance * 10))
              {
                Gfx.Cyan();
                ++foundBadEnough;
              }
              else if (fromdistanceCheck >= findTinyTolerance)
              {
                Gfx.Gray();
              }

              matchPoint.Draw();
              posData.Draw();
            }

            // At 1 degree or more both normals are drawn, colored by band (up to 2, 4, 6, 10, or
            // above 10 degrees), and joined by a red line between their tips.
            if (dotAllign >= 1)
            {
              if (dotAllign <= 2)
              {
                Gfx.Cyan();
              }
              else if (dotAllign <= 4)
              {
                Gfx.Blue();
              }
              else if (dotAllign <= 6)
              {
                Gfx.Red();
              }
              else if (dotAllign <= 10)
              {
                Gfx.White();
              }
              else if (dotAllign > 10)
              {
                Gfx.Green();
              }

              (smallestTolerance * matchNrm).Draw(matchPoint);
              (smallestTolerance * normData).Draw(posData);

              Gfx.Red();
              Gfx.DrawLine(matchPoint + (smallestTolerance * matchNrm), posData + (smallestTolerance * normData));
            }
          }
        }
      }

      // The accumulated drawing is shown once, after every edge has been sampled.
      Gfx.Show(false);
    }

    /// <summary>
    /// The point of a brep point-solve solution and the surface normal there: on the face found,
    /// or for an edge or vertex on the first face around it.
    /// </summary>
    private static void GetPointAndNormalFromSolution(IwSolution solution, out IwVector3d point, out IwVector3d normal)
    {
      // Only the first solution object is read. When it is neither a face nor an edge or vertex
      // with faces around it, the normal stays zero.
      point = IwTopologySolver.GetPointFromSolution(solution, 0);
      normal = IwVector3d.Zero;
      object found = solution.m_apObjects[0];
      IwFace face = found as IwFace;
      if (face == null)
      {
        var faces = new IwTArray<IwFace>();
        if (found is IwEdge edge)
          edge.GetFaces(faces);
        else if (found is IwVertex vertex)
          vertex.GetFaces(faces);
        face = faces.Size > 0 ? faces[0] : null;
      }
      if (face == null)
        return;
      face.Surface.DropPoint(point, out IwVector2d uv);
      face.Surface.EvaluateNormal(uv, true, true, out _, out normal);
    }
  }
}
