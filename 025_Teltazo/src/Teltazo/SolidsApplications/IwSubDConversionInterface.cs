using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// This class's purpose is it provide utility that is used by SolidsApp to convert subd meshes to brep.
    /// </summary>
    public class IwSubDConversionInterface
    {
        /// <summary>
        /// convert organic subd mesh to brep with the option to utilize a ref mesh.
        /// </summary>
        /// <param name="origControlPolygon">input organic subd mesh to convert to brep.</param>
        /// <param name="refMeshAndLODTweaker">This type of subdivision tweaker has a reference mesh that the brep conversion will use as a boundary constraint, this could also be a Level of Detail (LOD) tweaker intented to force subd LOD levels intended to affect the subd to brep conversion.</param>
        /// <param name="tweakerAlsoHasBrepTweaks">Set to true if refMeshAndLODTweaker also has regular subd tweaks, in this case no tweak tables are built from the constraint brep.</param>
        /// <param name="constraintBrep">Reference optional brep, if constrained brep conversion is desired.  This brep is used to attract or push the woven surface boundary to the reference shape.</param>
        /// <param name="trimAndSewBrep">Optional reference brep the original input brep will merge with if operation type is set to be trim and sew and will create an output brep that will be the merged result of both breps.</param>
        /// <param name="refGeometry">Optional reference object that is needed to determine tangent tweaks. Required for precise conversion.</param>
        /// <param name="subdivisionLevel">Subdivision level desired to apply, too high a value will cause performance issues.</param>
        /// <param name="finerSubdivisionLevel">Finer subdivision level to apply, too high a value will cause performance issues.</param>
        /// <param name="subdivisionSurfaceType">Subd surface type to use, default should be Catmull Clark.</param>
        /// <param name="sym">Symmetry description.</param>
        /// <param name="shouldTriangulateInvalidQuads">Flags if application should triangulate as opposed to quad wrap invalid polygons.</param>
        /// <param name="shouldSplitAtHardEdges">flags application should split at hard edges.</param>
        /// <param name="shouldSewResults">Sew the result after quad wrap application step has completed.</param>
        /// <param name="edgeDetectionAngle">Angle for edge detection in degrees default 5.0.</param>
        /// <param name="optimizeForShrinkWrap">Flags application to optimize for shrink wrap, default is false.</param>
        /// <param name="trimAndKnit">Flags application if trim and knit operation type is selected, in this case the result will be trimmed and sewn with trimAndSewBrep.</param>
        /// <param name="removeAllMultipleKnots">Remove multiple knots as opposed to just only remove them at G1 and G2 sharp edges.</param>
        /// <param name="preciseConversion">Performs subd to brep conversion with more precise accuracy, while this adds some runtime, it is related to the desire to make G2 continuity more guaranteed in the output.</param>
        /// <param name="progress">IwProgressTracker assigned for the scope of this operation to help with marquee progress UI.</param>
        /// <param name="resultingBrep">Output brep result.</param>
        /// <param name="backwardTags">Output mapping between input subd to brep breps to be used for data transfer in reverse operation.</param>
        public static void ConvertSubDMeshToBrep(IwPolyBrep origControlPolygon, IwSubdivisionTweaker refMeshAndLODTweaker, bool tweakerAlsoHasBrepTweaks,
            IwBrep constraintBrep, IwBrep trimAndSewBrep,  IwReferenceGeometryContainer refGeometry, int subdivisionLevel, int finerSubdivisionLevel,
            IwSubdivisionSurfaceType subdivisionSurfaceType, SymmetryDescription sym, bool shouldTriangulateInvalidQuads,  bool shouldSplitAtHardEdges,
            bool shouldSewResults, double edgeDetectionAngle, bool optimizeForShrinkWrap, bool trimAndKnit, bool removeAllMultipleKnots, bool preciseConversion,
            IwProgressTracker progress, out IwBrep resultingBrep, out IwBrepTags backwardTags)
        {
            IwPolyBrep finerMirrorPbrep = null;
            resultingBrep = null;
            backwardTags = null;
            try
            {
                var tweakTableArray = new IwTArray<IwSubdivisionTweaker>();
                if (progress != null)
                    progress.SetMarquee(true);

                resultingBrep = null;
                HiPerfTimer hp = new HiPerfTimer();
                hp.Start();

                // Work on a copy so the caller's control mesh is never modified; every later step
                // that writes flags, attributes or points touches only this copy.
                var pBrep = origControlPolygon.CopyWithStream();
                hp.ShowAndReStart("COPY TIME : ");

                IwPolyBrep.FixNonManifoldNonLaminaEdges(pBrep);

                Dictionary<IwPolyFace, int> undoMarkSurfaces = new Dictionary<IwPolyFace, int>();
                // The blend marks shift MaterialID on faces of the copy; the finally block
                // restores them from undoMarkSurfaces even when conversion throws.
                MarkBlendSurfaces(pBrep, undoMarkSurfaces);

                IwSSBrep mySSBrep = null;
                IwPolyBrep finalPolyBrepFromSSBrep = null;
                IwPolyBrep finerPbrep = null;
                
                try
                {
                    // determine the number of face valence layers to be used to determine the convexity or concavity of corner vertices, so we can convert them to be tag flagged and split later
                    int numValenceLayers = 2;
                    if (subdivisionLevel == 2)
                        numValenceLayers = 5;
                    else if (subdivisionLevel > 2)
                        numValenceLayers = 6;

                    // Persistent IDs are frozen so the UniqueId lookups after subdivision still
                    // resolve to vertices of this copy.
                    pBrep.FreezePersistentID = true;
                    double precisionTweakBias = 1E-5;
                    IwSubdivisionTweaker levelOfDetailTweaker = null;

                    // add organic subdivision tweaker if available.
                    if (refMeshAndLODTweaker != null)
                        tweakTableArray.Add(refMeshAndLODTweaker);

                    if (constraintBrep != null)
                    {
                        hp.ShowAndReStart("CONSTRAINT SETUP : ");
                        BrepConstraintAttribute.PrepareBrepConstraints(pBrep, constraintBrep, false);

                        if (!tweakerAlsoHasBrepTweaks)
                        {
                            // Build subd tweaks out of the brep constraints, which makes it clear what's in a constrained region and what isn't
                            Dictionary<IwPolyVertex, IwVector3d> convergingPoints = IwSSExec.GetPreciseConvergePoints(pBrep, false);
                            HashSet<IIdentifiable> validAdvancedTweaks = new HashSet<IIdentifiable>();
                            HashSet<IIdentifiable> validAdvancedTweaksMeshOpenEdgeOnly = new HashSet<IIdentifiable>();
                            IwSSExec.GetParentsWithConstraintFlags(pBrep, ref validAdvancedTweaks);
                            IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(pBrep, ref validAdvancedTweaksMeshOpenEdgeOnly);
                            IwSubdivisionSurfaceType tweakTableSubdivisionType = IwSubdivisionSurfaceType.Facetted; // Initialize subd surface for tweak table computation as facetted, as geom may not match levels desired.
                            // At least three levels are always used to build the constraint tweak
                            // tables, e.g. subdivisionLevel 1 with finer 1 still gives 3; precise
                            // conversion uses exactly the requested level instead.
                            int numberSubdsControlling = Math.Max(3, subdivisionLevel + finerSubdivisionLevel);
                            if (preciseConversion)
                                numberSubdsControlling = subdivisionLevel;

                            levelOfDetailTweaker = IwSSExec.CreatePreciseBrepConstraintTweakTables(numberSubdsControlling, numberSubdsControlling, precisionTweakBias,
                                false, refMeshAndLODTweaker, 30, pBrep, tweakTableSubdivisionType, 
                                convergingPoints, null, null, validAdvancedTweaks, refGeometry,
                                validAdvancedTweaksMeshOpenEdgeOnly);
                            tweakTableArray.Add(levelOfDetailTweaker);
                        }
                    }

                    IwSubdivisionTweaker totalTweakTable = null;
                    if (tweakTableArray.Size > 0)
                        totalTweakTable = IwSubdivisionTweaker.CombineTweakTables(tweakTableArray);
                    // The tweak table can demand deeper levels than the caller asked for, so the
                    // level is raised to at least its maximum, never lowered.
                    if (totalTweakTable != null) // make sure the subdivision level covers the levels used by the tweak table.
                    {
                        int maxSubdsForTable = totalTweakTable.GetMaximumSubdivisionLevel();
                        if (subdivisionLevel < maxSubdsForTable)
                            subdivisionLevel = maxSubdsForTable;
                    }

                    var originalVertexMapping = new Dictionary<IwSSVertex, IwPolyVertex>();
                    var originalEdgeMapping = new Dictionary<IwSSEdge, IwPolyEdge>();
                    var originalFaceMapping = new Dictionary<IwSSFace, IwPolyFace>();
                    IwTArray<IwPolyFace> triangleFaceArray = new IwTArray<IwPolyFace>();
                    pBrep.GetPolyFaces(triangleFaceArray);
                    IwTArray<IwPolyFace> sdExposedFaceArray = new IwTArray<IwPolyFace>();
                    IwPolyBrep mirrorPbrep = null;

                    // Mirrored flags are set on every element before subdivision so the subdivider
                    // sees which elements belong to the symmetry.
                    pBrep.SetIsMirroredFlagsForAllElements(sym.SymmetryForAllBodies);

                    // If subd levels are positive, subdivide the mesh and control shape to create nurbs surface to push against
                    if (subdivisionLevel > 0 || finerSubdivisionLevel > 0)
                    {
                        if (preciseConversion)
                            if (subdivisionSurfaceType == IwSubdivisionSurfaceType.Linear)
                                subdivisionSurfaceType = IwSubdivisionSurfaceType.Surface_Interpolated; // we need to have subdivision levels for the subdivided body and subd levels match the refined body

                        // SymmetryDescription is copied by value here, so setting None affects
                        // only this copy; the coarse pass runs without symmetry while the finer
                        // pass below still receives the caller's sym.
                        SymmetryDescription origSymTyepDescription = sym;
                        origSymTyepDescription.SymmetryType = IwSymmetryType.None;
                        mySSBrep = IwSSExec.SubdivideControlMeshReturnMirrorBrep(subdivisionLevel, subdivisionSurfaceType,
                            pBrep, origSymTyepDescription, true,
                            ref mirrorPbrep, triangleFaceArray, sdExposedFaceArray, totalTweakTable);

                        IwSSExec.ApplyCurvatureBlendsToSubD(mySSBrep, preciseConversion); // apply custom blend adjustment functionality to mesh
                        
                        // convert the subd control mesh to a polygon brep that can be quad wrapped
                        finalPolyBrepFromSSBrep = IwSSBrep.CreatePolyBrepFrom(mySSBrep,
                            IwSubdivisionSurfaceType.Facetted, pBrep.Tolerance, true, true,
                            originalVertexMapping, originalEdgeMapping, originalFaceMapping);
                        // Attributes are carried from the control mesh onto the subdivided mesh by
                        // ID, so constraint attributes read below are present on the new vertices
                        // and faces.
                        ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(pBrep, finalPolyBrepFromSSBrep, subdivisionLevel);
                    }
                    else
                    {
                        // if we don't need to subdivide, don't, just capture the polybrep and work on itself, and perform any symmetry operations required.
                        if (sym.SymmetryType != IwSymmetryType.None)
                        {
                            IwSubdivisionTweaker.ExplodeSymmetry(pBrep, sym, null, totalTweakTable);
                        }
                        // With no subdivision the working mesh is the copy itself; the finally
                        // block checks for this so the same object is not disposed twice.
                        finalPolyBrepFromSSBrep = pBrep;
                    }
                    
                    hp.ShowAndReStart("SUBD SETUP : ");
                    foreach (IwPolyVertex mposVert in finalPolyBrepFromSSBrep.GetPolyVertices())
                    {
                        // Only vertices that carry a UniqueId can be traced back to a control
                        // vertex; vertices created by subdivision have none.
                        if (mposVert.UniqueId > 0)
                        {
                            IwPolyVertex origVert = pBrep.IDMappersGetPolyVertex(mposVert.UniqueId);
                            if (origVert != null)
                            {
                                if (origVert.IsLaminaVertex())
                                {
                                    // A lamina corner still lying within tolerance of its control
                                    // point becomes a sharp corner, but only when subdividing and
                                    // not in precise mode.
                                    if (origVert.Point.DistanceBetween(mposVert.Point) < origControlPolygon.Tolerance)
                                        if (subdivisionLevel > 0 && !preciseConversion)
                                            mposVert.IsSubDCorner = true;
                                }
                            }

                            if (origVert != null)
                            {
                                // brep constraint corners should get flagged from sub d corners to force it to be sharp
                                BrepConstraintAttribute brepConstraintAttr = origVert.FindAttribute(325) as BrepConstraintAttribute;
                                if (brepConstraintAttr != null)
                                {
                                    if (brepConstraintAttr.PointVertexID > 0)
                                        if (!preciseConversion)
                                            mposVert.IsSubDCorner = true;
                                }

                                // subd corners must be forced to be sharp
                                double weight = 0.0;

                                if (ExtensionMethodsForSubDModeling.IsSubDCorner(origVert, ref weight))
                                {
                                    // A corner weight of 100 or more counts as a fully sharp
                                    // corner; lower weights leave the vertex smooth.
                                    if (weight >= 100.0)
                                        if (!preciseConversion)
                                            mposVert.IsSubDCorner = true;
                                }
                            }
                        }
                    }


                    Dictionary<IwPolyVertex, IwPolyVertex> vertexFinerMap = null;
                    Dictionary<IwPolyEdge, IwTArray<IwVector3d>> edgePointMap = null;
                    Dictionary<IwPolyFace, IwTArray<IwVector3d>> facePointMap = null;
                    if (finerSubdivisionLevel > 0 && !preciseConversion)
                    {
                        pBrep.GetPolyFaces(triangleFaceArray);
                        int numberOfFaces = triangleFaceArray.Size;
                        // The finer level is capped by the face count of the control mesh: under
                        // 200000 faces only level 5 limits it to 1, from 200000 it is 1, and from
                        // 300000 it is 0.
                        if (numberOfFaces < 200000)
                        {
                            if (subdivisionLevel == 5)
                                finerSubdivisionLevel = 1; // limit fine on 5 level, need to potentially consider number of faces
                        }
                        else
                            finerSubdivisionLevel = 1; // at a very high number of faces, limit the finer level.
                        if (numberOfFaces >= 300000)
                            finerSubdivisionLevel = 0; // or an even higher number of faces, we simply disable the finer surface.

                        if (finerSubdivisionLevel > 0)
                        {
                            IwSSBrep mySSBrepFiner = null;
                            using (mySSBrepFiner = IwSSExec.SubdivideControlMeshReturnMirrorBrep(subdivisionLevel + finerSubdivisionLevel, subdivisionSurfaceType,
                                pBrep, sym, true,
                                ref finerMirrorPbrep,
                                triangleFaceArray, sdExposedFaceArray, totalTweakTable))
                            {
                                IwSSExec.ApplyCurvatureBlendsToSubD(mySSBrepFiner, preciseConversion); // apply custom blend adjustment functionality to mesh
                                // The finer mesh is mapped onto the coarse one while mySSBrep is
                                // still alive; it is disposed only after this block.
                                finerPbrep = CreateFinerPolyBrep(mySSBrepFiner, mySSBrep, subdivisionLevel, finerSubdivisionLevel, subdivisionSurfaceType, origControlPolygon.Tolerance,
                                    originalVertexMapping, originalEdgeMapping, originalFaceMapping,
                                    out vertexFinerMap, out edgePointMap, out facePointMap);
                                if (finerMirrorPbrep != null) // the mirror brep of the finer subdivision is not needed
                                    finerMirrorPbrep.Dispose();
                            }

                            if (finerPbrep != null)
                                ExtensionMethodsForSubDModeling.CopyAttributesUsingIDs(pBrep, finerPbrep, finerSubdivisionLevel);
                        }

                        hp.ShowAndReStart("CORNER ADJUST CALC TIME : ");
                    }
                    // The coarse subdivided brep and its mirror are released once the polybrep and
                    // the finer maps exist; mySSBrep stays non-null, so the finally block disposes
                    // it again.
                    if (mirrorPbrep != null)
                        mirrorPbrep.Dispose();
                    if (mySSBrep != null)
                        mySSBrep.Dispose();


                    IwTArray<IwPolyFace> faceDeleteArray = new IwTArray<IwPolyFace>();

                    // now that we're done with the subd mesh mapping, we can delete zero length edges so we don't have silly things that can cause this algorithm issues.
                    IwHashArray<IwPolyFace> hashArray = new IwHashArray<IwPolyFace>(faceDeleteArray, 20);
                    // Faces with an edge shorter than 1e-12 are collected without duplicates into
                    // faceDeleteArray through the hash array, then deleted in a second loop so the
                    // edge enumeration is not changed while it runs.
                    foreach (IwPolyEdge pedge in finalPolyBrepFromSSBrep.GetPolyEdges())
                    {
                        if (pedge.Length() < 1e-12)
                        {
                            if (pedge.PolyFace != null)
                                hashArray.AddUnique(pedge.PolyFace);
                        }
                    }
                    foreach (IwPolyFace pface in faceDeleteArray)
                        finalPolyBrepFromSSBrep.DeletePolyFace(pface, false, true, true);

                    IwTArray<IwPolyEdge> vertexArray = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyEdge pedge in finalPolyBrepFromSSBrep.GetPolyEdges())
                    {
                        // UserIndex1 is reset on every edge first; partial creases get -1 and full
                        // creases keep 0 and are split.
                        pedge.UserIndex1 = 0; // this userindex 1 will later be used to identify that a trim spline shouldn't be created and used for trim boundary
                        double weight = 0.0;
                        
                        if (ExtensionMethodsForSubDModeling.IsSubDCrease(pedge, out weight))
                        {
                            // Only full creases of weight 100 or more split the mesh; a partial
                            // crease only gets the -1 mark.
                            if (weight >= 100.0)
                            {
                                vertexArray.Add(pedge);
                            }
                            else
                                pedge.UserIndex1 = -1;
                        }
                    }
                    if (vertexArray.Size > 0)
                        IwMeshToNurbs.SplitMeshAtHardEdges(finalPolyBrepFromSSBrep, vertexArray);

                    // In case we have a finer polybrep, prepare it for break-away boundaries
                    if (finerPbrep != null)
                    {
                        foreach (IwPolyEdge pedge in finerPbrep.GetPolyEdges())
                        {
                            pedge.UserIndex1 = 0; // this userindex 1 will later be used to identify that a trim spline shouldn't be created and used for trim boundary
                            double weight = 0.0;

                            if (ExtensionMethodsForSubDModeling.IsSubDCrease(pedge, out weight))
                            {
                                if (weight >= 100.0)
                                {
                                    // On the finer mesh a full crease becomes a lamina edge only
                                    // where it still has a radial partner, which makes it a
                                    // break-away boundary.
                                    if (pedge.Radial != null)
                                        pedge.MakeLamina();
                                }
                            }
                        }
                    }
                    
                    hp.ShowAndReStart("SPLIT MESH TIME : ");

                    backwardTags = new IwBrepTags();
                    
                    if (preciseConversion)
                    {
                        using (IwQuadMeshToNurbsPrecise qmtn = new IwQuadMeshToNurbsPrecise())
                        {
                            qmtn.ProgressTracker = progress;
                            qmtn.ToleranceScaleFactor = 1E-06;
                            qmtn.ShouldFixTangencies = true;
                            qmtn.FixedTangenciesRefinementLevel = 2;
                            // The tangency refinement follows the finer level for levels 0 to 3,
                            // and level 0 switches tangency fixing off; any other finer level
                            // keeps the default of 2.
                            if (finerSubdivisionLevel == 0)
                            {
                                qmtn.FixedTangenciesRefinementLevel = 0;
                                qmtn.ShouldFixTangencies = false;
                            }
                            if (finerSubdivisionLevel == 1)
                                qmtn.FixedTangenciesRefinementLevel = 1;
                            if (finerSubdivisionLevel == 2)
                                qmtn.FixedTangenciesRefinementLevel = 2;
                            if (finerSubdivisionLevel == 3)
                                qmtn.FixedTangenciesRefinementLevel = 3;

                            qmtn.UsingQuadWrapMesh = optimizeForShrinkWrap;
                            qmtn.ShouldDoSewing = shouldSewResults;
                            qmtn.MaximumNumberThreads = 64;
                            qmtn.SkipSelfIntersectSurfaceTest = true;
                            qmtn.KnotRemovalForHermite = false;
                            qmtn.HighValenceVertexRemovalMinEdgeCount = 8;
                            qmtn.HighValenceVertexRemovalExpansionRings = numValenceLayers;
                            qmtn.EdgeDetectionFaceAngle = edgeDetectionAngle;
                            qmtn.ShouldTriangulateInvalidQuads = shouldTriangulateInvalidQuads;
                            qmtn.ShouldSplitMeshAtHardEdges = shouldSplitAtHardEdges;
                            qmtn.EdgePointMap = edgePointMap;
                            qmtn.FinerVertexMap = vertexFinerMap;
                            qmtn.FinerPolyBrep = finerPbrep;
                            qmtn.FinerSubdivisionLevel = finerSubdivisionLevel;
                            qmtn.SubdivisionLevel = subdivisionLevel;
                            qmtn.BrepTags = backwardTags;
                            qmtn.RemoveMultipleKnots = removeAllMultipleKnots;
                            qmtn.OriginalInputPolyBrep = pBrep;

                            // Add marked user longs to see if we can preserve the subd conversion brep settings
                            foreach (IwPolyFace pface in finalPolyBrepFromSSBrep.GetPolyFaces())
                            {
                                // UserLong1 values above 1000 are cleared first so a face left
                                // over from an earlier run does not keep a stale constraint face
                                // ID.
                                if (pface.UserLong1 > 1000)
                                {
                                    pface.UserLong1 = 0;
                                }
                                BrepConstraintAttribute brepConstraintAttr = pface.FindAttribute(325) as BrepConstraintAttribute;
                                if (brepConstraintAttr != null)
                                {
                                    // convert this value to usable attribute for output brep later.
                                    pface.UserLong1 = 1000 + brepConstraintAttr.SurfaceFaceID;
                                }
                            }

                            qmtn.SubdividedPolyBrepInput = finalPolyBrepFromSSBrep; 
                            qmtn.ConstrantBrep = constraintBrep;

                            hp.ShowAndReStart("PRE SURFACE CONVERT");
                            qmtn.ConvertOrganicSubDMeshToBrepPrecise(sym, out resultingBrep);
                            hp.ShowAndReStart("CONVERT SURFACES : ");
                        }
                    }
                    else
                    {
                        using (IwQuadMeshToNurbs qmtn = new IwQuadMeshToNurbs())
                        {
                            qmtn.ProgressTracker = progress;
                            qmtn.ToleranceScaleFactor = 1E-06;
                            qmtn.ShouldFixTangencies = true;
                            qmtn.FixedTangenciesRefinementLevel = 2;
                            // The same mapping from finer level to tangency refinement as in the
                            // precise branch.
                            if (finerSubdivisionLevel == 0)
                            {
                                qmtn.FixedTangenciesRefinementLevel = 0;
                                qmtn.ShouldFixTangencies = false;
                            }
                            if (finerSubdivisionLevel == 1)
                                qmtn.FixedTangenciesRefinementLevel = 1;
                            if (finerSubdivisionLevel == 2)
                                qmtn.FixedTangenciesRefinementLevel = 2;
                            if (finerSubdivisionLevel == 3)
                                qmtn.FixedTangenciesRefinementLevel = 3;

                            qmtn.UsingQuadWrapMesh = optimizeForShrinkWrap;
                            qmtn.ShouldDoSewing = shouldSewResults;
                            qmtn.MaximumNumberThreads = 64;
                            qmtn.SkipSelfIntersectSurfaceTest = true;
                            qmtn.KnotRemovalForHermite = false;
                            qmtn.HighValenceVertexRemovalMinEdgeCount = 8;
                            qmtn.HighValenceVertexRemovalExpansionRings = numValenceLayers;
                            qmtn.EdgeDetectionFaceAngle = edgeDetectionAngle;
                            qmtn.ShouldTriangulateInvalidQuads = shouldTriangulateInvalidQuads;
                            qmtn.ShouldSplitMeshAtHardEdges = shouldSplitAtHardEdges;
                            qmtn.EdgePointMap = edgePointMap;
                            qmtn.FinerVertexMap = vertexFinerMap;
                            qmtn.FinerPolyBrep = finerPbrep;
                            qmtn.FinerSubdivisionLevel = finerSubdivisionLevel;
                            qmtn.SubdivisionLevel = subdivisionLevel;
                            qmtn.BrepTags = backwardTags;
                            qmtn.RemoveMultipleKnots = removeAllMultipleKnots;
                            // A zoom value of 1.0 leaves the tolerance unscaled for this
                            // conversion.
                            double tolZoomValue = 1.0;
                            qmtn.OriginalInputPolyBrep = pBrep;

                            // Add marked user longs to see if we can preserve the subd conversion brep settings
                            foreach (IwPolyFace pface in finalPolyBrepFromSSBrep.GetPolyFaces())
                            {
                                if (pface.UserLong1 > 1000)
                                {
                                    pface.UserLong1 = 0; 
                                }
                                BrepConstraintAttribute brepConstraintAttr = pface.FindAttribute(325) as BrepConstraintAttribute;
                                if (brepConstraintAttr != null)
                                {
                                    // convert this value to usable attribute for output brep later.
                                    pface.UserLong1 = 1000 + brepConstraintAttr.SurfaceFaceID;
                                }
                            }

                            qmtn.ConvertOrganicSubDMeshToBrep(finalPolyBrepFromSSBrep, constraintBrep, tolZoomValue, out resultingBrep);
                        }
                    }
                }
                finally
                {
                    UndoBlendSurfaceMark(undoMarkSurfaces);
                    if (mySSBrep != null)
                    {
                        mySSBrep.Dispose();
                        mySSBrep = null;
                    }
                    // The working mesh equals pBrep when no subdivision ran; it is disposed only
                    // when it is a separate object.
                    if (finalPolyBrepFromSSBrep != pBrep)
                    {
                        if (finalPolyBrepFromSSBrep != null)
                            finalPolyBrepFromSSBrep.Dispose();
                    }
                    if (pBrep != null)
                        pBrep.Dispose();
                    if (finerPbrep != null)
                        finerPbrep.Dispose();
                }
                  
                if (resultingBrep != null)
                {
                    resultingBrep.MakeComposites = true;
                    // Composites and splitting at touching corners run before mirroring so each
                    // mirrored copy inherits the same face layout.
                    IwTrimmingTools.SplitAtTouchingCorners(resultingBrep);
                    resultingBrep.ShrinkGeometry(); // improved accuracy and performance down the line.
                }
                
                // mirror the result for symmetric inputs
                if (resultingBrep != null)
                {
                    // Mirroring runs in sequence: the first pass for XPlane, XZPlane and XYZPlane,
                    // the second for XZPlane and XYZPlane, the third only for XYZPlane. Each pass
                    // mirrors the already merged result, so XYZPlane ends with eight copies.
                    if (sym.SymmetryType != IwSymmetryType.None)
                    {
                        if (sym.SymmetryType == IwSymmetryType.XPlane || sym.SymmetryType == IwSymmetryType.XZPlane
                            || sym.SymmetryType == IwSymmetryType.XYZPlane)
                        {
                            IwAxis2Placement symPlane = sym.SymmetryPlane;
                            // The -1 scale on one axis makes the mirror reflect across the
                            // symmetry plane; each later pass flips a different axis.
                            symPlane.Scale = new IwVector3d(1, 1, -1);
                            IwBrep tempSymBrep = new IwBrep(resultingBrep);
                            tempSymBrep.Mirror(symPlane);
                            resultingBrep.MergeBrep(tempSymBrep, IwMergeOperationType.Union, 0, true);
                            IwTArray<BackwardsFaceTagging> symFaceArray = new IwTArray<BackwardsFaceTagging>();
                            // Each pass copies the tags present before the pass and appends the
                            // copies afterwards, so the count doubles. The copies get moved face
                            // centers.
                            foreach (BackwardsFaceTagging bft in backwardTags.BackFaceTags)
                            {
                                BackwardsFaceTagging copyBft = new BackwardsFaceTagging(bft);
                                copyBft.FaceCenter = symPlane.TransformPoint(bft.FaceCenter);
                                symFaceArray.Add(copyBft);
                                HashSet<int> uniqueSet = new HashSet<int>(); // make sure we set a singular value so our base-line tag lines up.
                                foreach (int cid in bft.ControlIDs)
                                    uniqueSet.Add(900000 + cid);
                                copyBft.ControlIDs = uniqueSet;
                            }
                            int pre = backwardTags.BackFaceTags.Append(symFaceArray);
                        }
                    }

                    if (sym.SymmetryType == IwSymmetryType.XZPlane || sym.SymmetryType == IwSymmetryType.XYZPlane)
                    {
                        IwAxis2Placement symPlane = sym.SymmetryPlane;
                        symPlane.Scale = new IwVector3d(-1, 1, 1);
                        IwBrep tempSymBrep = new IwBrep(resultingBrep);
                        tempSymBrep.Mirror(symPlane);
                        resultingBrep.MergeBrep(tempSymBrep, IwMergeOperationType.Union, 0, true);
                        IwTArray<BackwardsFaceTagging> symFaceArray = new IwTArray<BackwardsFaceTagging>();
                        foreach (BackwardsFaceTagging bft in backwardTags.BackFaceTags)
                        {
                            BackwardsFaceTagging copyBft = new BackwardsFaceTagging(bft);
                            copyBft.FaceCenter = symPlane.TransformPoint(bft.FaceCenter);
                            symFaceArray.Add(copyBft);
                            HashSet<int> uniqueSet = new HashSet<int>(); // make sure we set a singular value so our base-line tag lines up.
                            foreach (int cid in bft.ControlIDs)
                                uniqueSet.Add(900000 + cid);
                            copyBft.ControlIDs = uniqueSet;
                        }
                        int pre = backwardTags.BackFaceTags.Append(symFaceArray);
                    }

                    if (sym.SymmetryType == IwSymmetryType.XYZPlane)
                    {
                        IwAxis2Placement symPlane = sym.SymmetryPlane;
                        symPlane.Scale = new IwVector3d(1, -1, 1);
                        IwBrep tempSymBrep = new IwBrep(resultingBrep);
                        tempSymBrep.Mirror(symPlane);
                        resultingBrep.MergeBrep(tempSymBrep, IwMergeOperationType.Union, 0, true);
                        IwTArray<BackwardsFaceTagging> symFaceArray = new IwTArray<BackwardsFaceTagging>();
                        foreach (BackwardsFaceTagging bft in backwardTags.BackFaceTags)
                        {
                            BackwardsFaceTagging copyBft = new BackwardsFaceTagging(bft);
                            copyBft.FaceCenter = symPlane.TransformPoint(bft.FaceCenter);
                            symFaceArray.Add(copyBft);
                            HashSet<int> uniqueSet = new HashSet<int>(); // make sure we set a singular value so our base-line tag lines up.
                            foreach (int cid in bft.ControlIDs)
                                uniqueSet.Add(900000 + cid);
                            copyBft.ControlIDs = uniqueSet;
                        }
                        int pre = backwardTags.BackFaceTags.Append(symFaceArray);
                    }
                }
                

                // Now that we have a result brep, if trim and knit has been requested, knit the results with the given brep.
                if (constraintBrep != null)
                {
                    if (trimAndKnit)
                    {
                        if (trimAndSewBrep != null)
                        {
                            int modded = 0;
                            int cant_sew = 0;
                            double prop_missed = 0;
                            double prop_largest_gap = 0;
                            IwBrep brepCopy = new IwBrep(trimAndSewBrep);
                            IwTArray<IwFace> faceArray = brepCopy.GetFaces();
                            for (int k = 0; k < faceArray.Size; k++)
                            {
                                BackwardsFaceTagging bft = new BackwardsFaceTagging();
                                HashSet<int> uniqueSet = new HashSet<int>(); // make sure we set a singular value so our base-line tag lines up.
                                // Faces of the knit brep get IDs starting at 10000000 plus their
                                // index, e.g. the fourth face is 10000003.
                                uniqueSet.Add(10000000 + k);
                                bft.ControlIDs = uniqueSet;
                                backwardTags.Faces.Add(faceArray[k]);
                                backwardTags.BackFaceTags.Add(bft);
                            }
                            // The copy is sewn at the constraint tolerance, while the result is
                            // sewn at ten times its own tolerance.
                            brepCopy.SetTolerance(constraintBrep.Tolerance);
                            brepCopy.SewFaces(constraintBrep.Tolerance, ref modded, ref cant_sew, ref prop_missed, ref prop_largest_gap);

                            hp.ShowAndReStart("PRE CONSTRAINT FOR KNIT");

                            // Now set the constraint brep to the copied brep.
                            IwTArray<IwFace> sewnFaceArray = new IwTArray<IwFace>();
                            // Face centers are taken before trim and sew because the faces in
                            // backwardTags are replaced by that operation; the centers are the
                            // only link to the new faces.
                            IwTArray<IwVector3d> orig_centers = new IwTArray<IwVector3d>();
                            foreach (IwFace oface in backwardTags.Faces)
                            {
                                orig_centers.Add(getFaceCenterPoint(oface));
                            }
                            IwTArray<IwBrep> sourceBreps = new IwTArray<IwBrep>();
                            sourceBreps.Add(brepCopy);
                            IwTArray<IwBrep> targetBreps = new IwTArray<IwBrep>();
                            targetBreps.Add(resultingBrep);
                            resultingBrep.SewFaces(resultingBrep.Tolerance * 10, ref modded, ref cant_sew, ref prop_missed, ref prop_largest_gap);
                            resultingBrep.IDMappersGenerateUniqueIDs();
                            // Set any necessary tolerance changes for trimming
                            hp.ShowAndReStart("PREPPING KNIT : ");
                            foreach (IwBrep constrainBrep in sourceBreps)
                                constrainBrep.SetTolerance(resultingBrep.Tolerance);
                            // resultingBrep is replaced by the trimmed and sewn result of the two
                            // breps.
                            resultingBrep = IwBrep.TrimAndSewBreps(sourceBreps, targetBreps);
                            hp.ShowAndReStart("TRIM AND KNIT : ");

                            // Update the back tags to reflect the new sewn trim brep
                            resultingBrep.GetFaces(sewnFaceArray);
                            {
                                IwExtent3d breps_bb = new IwExtent3d();
                                resultingBrep.CalculateBoundingBox(ref breps_bb);
                                breps_bb.ExpandAbsolute(resultingBrep.Tolerance * 10);
                                // Each new face goes into the spatial tree as a small box around
                                // its center, so lookups by old centers return only nearby faces.
                                IwTree<IwFace> resultFaceTree = new IwTree<IwFace>(breps_bb);
                                foreach (IwFace orfface in sewnFaceArray)
                                {
                                    IwVector3d rep_center = getFaceCenterPoint(orfface);
                                    IwExtent3d rep_box = new IwExtent3d(rep_center);
                                    rep_box.ExpandAbsolute(resultingBrep.Tolerance);
                                    resultFaceTree.AddToSpatialTree(rep_box, orfface);
                                }

                                IwTArray<IwFace> found_box_faces = new IwTArray<IwFace>();
                                int max_ext_index = 0;
                                IwTArray<int> addressedBackTagsIndicesArray = new IwTArray<int>();
                                for (int r = 0; r < orig_centers.Size; r++)
                                {
                                    IwVector3d orig_center = orig_centers[r];
                                    // Find face center point match
                                    bool found_a_match = false;
                                    IwExtent3d search_box = new IwExtent3d(orig_center);
                                    search_box.ExpandAbsolute(resultingBrep.Tolerance);
                                    resultFaceTree.GetObjectsInBox(search_box, found_box_faces);
                                    foreach (IwFace cfacebox in found_box_faces)
                                    {
                                        max_ext_index = Math.Max(max_ext_index, cfacebox.UniqueId);
                                        IwVector3d pntcheck = getFaceCenterPoint(cfacebox);
                                        // A face matches only when its center equals the old
                                        // center exactly; matching within tolerance is used only
                                        // for the tree search.
                                        if (pntcheck.Equals(orig_center))
                                        {
                                            if (!found_a_match)
                                            {
                                                backwardTags.Faces[r] = cfacebox; // this could be a point at zero because very tiny face.
                                                found_a_match = true;
                                            }
                                            else
                                            {
                                                // add to a new set, because there are more than one faces associated with the center
                                                backwardTags.Faces.Add(cfacebox);
                                                // When several new faces share one old center, each
                                                // extra face gets a copy of the old face's tag.
                                                backwardTags.BackFaceTags.Add(new BackwardsFaceTagging(backwardTags.BackFaceTags[r]));
                                            }
                                        }
                                    }

                                    if (!found_a_match)
                                    {
                                        // Unmatched indices are inserted at the front so they are
                                        // removed from highest to lowest, which keeps the
                                        // remaining indices valid. Extra faces appended above sit
                                        // past every stored index.
                                        addressedBackTagsIndicesArray.InsertAt(0, r); // store tags to be deleted later
                                    }
                                }

                                foreach (int ardv in addressedBackTagsIndicesArray)
                                {
                                    backwardTags.Faces.RemoveAt(ardv);
                                    backwardTags.BackFaceTags.RemoveAt(ardv);
                                }

                                foreach (IwFace sdface in sewnFaceArray)
                                {
                                    if (!backwardTags.Faces.DoesContainElement(sdface))
                                    {
                                        BackwardsFaceTagging bft = new BackwardsFaceTagging();
                                        // Faces with no tag get fresh IDs above the largest
                                        // UniqueId seen during matching.
                                        max_ext_index++;
                                        bft.ControlIDs.Add(max_ext_index);
                                        backwardTags.Faces.Add(sdface);
                                        backwardTags.BackFaceTags.Add(bft);
                                    }
                                }


                            }
                        }
                    }
                }

                hp.ShowAndReStart("CLEANUP : ");
                
            }
            catch
            {
                // Any failure gives a null result; backwardTags may still hold a partial state.
                resultingBrep = null;
            }

            
        }

        /// <summary>
        /// Support Method - Load a wavefront OBJ file that should contain subD mesh data and poly mesh data which represents faceted planar regions
        /// </summary>
        /// <param name="fileName">Input subd file in the obj format.</param>
        /// <param name="polyBreps">Output brep.</param>
        /// <param name="shouldSubdividePBrep">Should conversion subdivide the given input subd when later converting to brep.</param>
        public static void LoadPolyBrepsFromFileForSubdivision(string fileName, IwTArray<IwPolyBrep> polyBreps, IwTArray<bool> shouldSubdividePBrep)
        {
            IwTArray<string> groupArray = new IwTArray<string>();
            IwTArray<int> materialArray = new IwTArray<int>();
            IwTArray<string> objectArray = new IwTArray<string>();
            IwTArray<IwVector3d> pointArray = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> normalArray = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> texArray = new IwTArray<IwVector3d>();
            IwTArray<IwTArray<int>> vFaceIndices = new IwTArray<IwTArray<int>>();
            IwTArray<IwTArray<int>> normalIndices = new IwTArray<IwTArray<int>>();
            IwTArray<IwTArray<int>> texFaceIndices = new IwTArray<IwTArray<int>>();
            IwTArray<IwTArray<int>> ngonIndices = new IwTArray<IwTArray<int>>();
            IwTArray<IwTArray<int>> edgeIndices = new IwTArray<IwTArray<int>>(); // Vertex index pairings in polygon file
            IwTArray<IwTArray<int>> edgeWeightIndices = new IwTArray<IwTArray<int>>(); // Weight index values
            IwTArray<Dictionary<IwIntPair, double>> pointCornerWeights = new IwTArray<Dictionary<IwIntPair, double>>();
            IwTArray<Dictionary<int, double>> groupVertexWeights = new IwTArray<Dictionary<int, double>>();
            IwPolyBrep.ReadSubDAndPolyDataFromWavefrontOBJFile(fileName, groupArray, materialArray, objectArray, pointArray, normalArray, texArray, 
                vFaceIndices, normalIndices, texFaceIndices, ngonIndices, edgeIndices, edgeWeightIndices, pointCornerWeights,
                groupVertexWeights);
            // The reader returns two sets of lists: index 0 is subdivided and index 1 is kept as
            // planar polygon data, which shouldSubdividePBrep records in the same order as
            // polyBreps.
            for (int i = 0; i < 2; i++)
            {
                if (ngonIndices[i].Size > 0)
                {
                    var polyBrep = IwPolyBrep.CreateUsingWavefrontObjFormat(1E-6, groupArray,
                        materialArray, objectArray, pointArray, normalArray, texArray, vFaceIndices[i],
                        normalIndices[i], texFaceIndices[i], ngonIndices[i], edgeIndices[i], edgeWeightIndices[i], pointCornerWeights[i], groupVertexWeights[i]);
                    if (polyBrep != null)
                    {
                        polyBrep.IDMappersGenerateUniqueIDs();
                        shouldSubdividePBrep.Add(i == 0);
                        polyBreps.Add(polyBrep);
                    }
                }
            }
        }

        /// <summary>
        /// Support Function - Optimize a re-mapping of the ss brep from a finer conversion of a finer mesh to the control mesh polygons in a brep that are a lower level subd.
        /// This non-destructive method will help guarantee smooth transition when creating spline curves from our control mesh boundaries to our subd mesh boundaries.
        /// </summary>
        /// <param name="ssBrepFiner">Subdivided control mesh in facet form, finer version...</param>
        /// <param name="ssBrepOrig">...subdivided control mesh in facet form, coarse version</param>
        /// <param name="origSubdivisions">Numer of subdivision levels in the coarse version of the control mesh.</param>
        /// <param name="finerSubdivisions">Number of subdivision levels in the finer version of the control mesh.</param>
        /// <param name="subdivisionType">Type of subdivision surface (Some algorithms may require Catmull Clark</param>
        /// <param name="tolerance">The tolerance to use when creating the new control mesh.</param>
        /// <param name="origVertexMap">vertex index maps between subd converted meshes.</param>
        /// <param name="origEdgeMap">edge index maps between subd converted meshes.</param>
        /// <param name="origFaceMap">face index maps between subd converted meshes.</param>
        /// <param name="vertexFinerMap">Output map between coarse sub D mesh to the finer one utilized for spline creation for boundary edges.</param>
        /// <param name="edgePointMap">output revisions to store edge points generated from the finer subdivision mesh. </param>
        /// <param name="facePointMap">output revisions to store face points generated from the finer subdivision mesh. </param>
        /// <returns></returns>
        public static IwPolyBrep CreateFinerPolyBrep(IwSSBrep ssBrepFiner, IwSSBrep ssBrepOrig,
            int origSubdivisions, int finerSubdivisions, IwSubdivisionSurfaceType subdivisionType, double tolerance,
            Dictionary<IwSSVertex, IwPolyVertex> origVertexMap, Dictionary<IwSSEdge, IwPolyEdge> origEdgeMap, Dictionary<IwSSFace, IwPolyFace> origFaceMap,
            out Dictionary<IwPolyVertex, IwPolyVertex> vertexFinerMap,
            out Dictionary<IwPolyEdge, IwTArray<IwVector3d>> edgePointMap,
            out Dictionary<IwPolyFace, IwTArray<IwVector3d>> facePointMap)
        {
            Dictionary<IwSSVertex, IwPolyVertex> vertexMap = new Dictionary<IwSSVertex, IwPolyVertex>();
            Dictionary<IwSSEdge, IwPolyEdge> edgeMap = new Dictionary<IwSSEdge, IwPolyEdge>();
            Dictionary<IwSSFace, IwPolyFace> faceMap = new Dictionary<IwSSFace, IwPolyFace>();

            edgePointMap = new Dictionary<IwPolyEdge, IwTArray<IwVector3d>>();
            facePointMap = new Dictionary<IwPolyFace, IwTArray<IwVector3d>>();
            vertexFinerMap = new Dictionary<IwPolyVertex, IwPolyVertex>();

            var retPolyBrep = IwSSBrep.CreatePolyBrepFrom(ssBrepFiner, subdivisionType, tolerance, true, true,
                vertexMap, edgeMap, faceMap);

            // Coarse elements are keyed by their control parent's ID and their history value.
            // Finer vertices are matched by dropping the leading digits their deeper history adds.
            Dictionary<string, IwSSVertex> vertexComparisonMap = new Dictionary<string, IwSSVertex>();
            Dictionary<string, IwSSEdge> edgeComparisonMap = new Dictionary<string, IwSSEdge>();
            Dictionary<string, IwSSFace> faceComparisonMap = new Dictionary<string, IwSSFace>();

            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();

            foreach (IwSSVertex origSSVert in ssBrepOrig.GetSSVertexArray())
            {
                IwPolyVertex origPolyVert = origVertexMap[origSSVert];
                StringBuilder sbClear = sb.Clear();
                // At one coarse level, a history value below 1000 is keyed with a negated parent
                // ID. This keeps its key apart from keys built from longer histories.
                if (origSubdivisions == 1 && origSSVert.m_history < 1000L)
                    sb.AppendFormat(@"{0}-{1}", -origSSVert.ControlMeshParent.UniqueId, origSSVert.m_history);
                else
                    sb.AppendFormat(@"{0}-{1}", origSSVert.ControlMeshParent.UniqueId, origSSVert.m_history);
                string key = sb.ToString();
                if (!vertexComparisonMap.ContainsKey(key))
                    vertexComparisonMap.Add(key, origSSVert);
                else
                    IwAssert.Fails();
            }
            var edgeArrayOrig = new IwTArray<IwSSEdge>();
            ssBrepOrig.GetSSEdges(edgeArrayOrig);
            foreach (IwSSEdge origSSEdge in edgeArrayOrig)
            {
                IwPolyEdge pedge = origEdgeMap[origSSEdge];
                edgePointMap.Add(pedge, new IwTArray<IwVector3d>());
                StringBuilder sbClear = sb.Clear();
                if (origSubdivisions == 1)
                {
                    if (origSSEdge.m_history < 1000L)
                        sb.AppendFormat(@"{0}-{1}", -origSSEdge.ControlMeshParent.UniqueId, origSSEdge.m_history);
                    else
                        sb.AppendFormat(@"{0}-{1}", origSSEdge.ControlMeshParent.UniqueId, origSSEdge.m_history);
                }
                else
                    sb.AppendFormat(@"{0}-{1}", origSSEdge.ControlMeshParent.UniqueId, origSSEdge.m_history);
                string key = sb.ToString();
                // Edges may share a key; only the first one is kept, without an assertion.
                if (!edgeComparisonMap.ContainsKey(key))
                    edgeComparisonMap.Add(key, origSSEdge);
            }

            var faceArrayOrig = new IwTArray<IwSSFace>();
            ssBrepOrig.GetSSFaces(faceArrayOrig, false);
            foreach (IwSSFace origSSFace in faceArrayOrig)
            {
                IwPolyFace pface = origFaceMap[origSSFace];
                facePointMap.Add(pface, new IwTArray<IwVector3d>());
                StringBuilder sbClear = sb.Clear();
                if (origSubdivisions == 1)
                {
                    if (origSSFace.m_history < 1000L)
                        sb.AppendFormat(@"{0}-{1}", -origSSFace.ControlMeshParent.UniqueId, origSSFace.m_history);
                    else
                        sb.AppendFormat(@"{0}-{1}", origSSFace.ControlMeshParent.UniqueId, origSSFace.m_history);
                }
                else
                    sb.AppendFormat(@"{0}-{1}", origSSFace.ControlMeshParent.UniqueId, origSSFace.m_history);
                string key = sb.ToString();
                if (!faceComparisonMap.ContainsKey(key))
                    faceComparisonMap.Add(key, origSSFace);
                else
                    IwAssert.Fails();
            }
            int order = 0;
            // order equals finerSubdivisions; this many leading characters are removed from each
            // finer history.
            for (int i = 0; i < finerSubdivisions; i++)
                order++;
            var edgeArray = new IwTArray<IwPolyEdge>();
            foreach (IwSSVertex finerSSVert in ssBrepFiner.GetSSVertexArray())
            {
                StringBuilder sbClear = sb2.Clear();
                StringBuilder sbClear1 = sb2.AppendFormat(@"{0}", finerSSVert.m_history);
                string suffix1 = sb2.ToString();
                // For example, history 2153 with two finer levels becomes 53, which is then
                // matched against the coarse keys.
                suffix1 = suffix1.Remove(0, order);
                StringBuilder sbClear2 = sb.Clear();
                StringBuilder sbClear3 = sb.AppendFormat(@"{0}-{1}", finerSSVert.ControlMeshParent.UniqueId, suffix1);
                string key = sb.ToString();
                if (vertexComparisonMap.ContainsKey(key))
                {
                    IwSSVertex origSSVert = vertexComparisonMap[key];
                    IwPolyVertex origPolyVert = origVertexMap[origSSVert];
                    IwPolyVertex finerPolyVert = vertexMap[finerSSVert];

                    // map the original polybrep vertex to the finer polybrep vertex
                    vertexFinerMap.Add(origPolyVert, finerPolyVert);

                    // re-calculate vertex point
                    if (!origPolyVert.IsLaminaVertex())
                    {
                        // Valence three vertices without a full crease are moved onto a corner
                        // patch to smooth the level change.
                        if (origPolyVert.ComputeValence() == 3) // special case tangent adjustment
                        {
                            origPolyVert.GetPolyEdges(edgeArray);

                            bool creaseFound = false;
                            foreach (IwPolyEdge pedge in edgeArray)
                            {
                                double weight = 0.0;

                                if (ExtensionMethodsForSubDModeling.IsSubDCrease(pedge, out weight))
                                {
                                    if (weight >= 100.0)
                                    {
                                        creaseFound = true;
                                    }
                                }
                            }
                            if (!creaseFound) // do not do this if it's a creased edge with weight.
                            {
                                #region ADJUST VALUES FOR CREASES ON LEVEL DIFF
                                {
                                    IwSurface surface = IwMeshToNurbs.CreateVertexCornerPatch(finerPolyVert, false);
                                    if (surface != null)
                                    {
                                        bool foundLocation = false;
                                        double distance = 0.0;
                                        IwVector2d sol = default(IwVector2d);
                                        surface.ClosestPoint(finerPolyVert.Point,
                                            ref foundLocation, ref distance, ref sol);
                                        if (foundLocation)
                                        {
                                            // The move is applied only when the projection lies
                                            // closer than the vertex's first edge, which keeps far
                                            // projections out.
                                            if (distance < finerPolyVert.FirstPolyEdge.Length())
                                            {
                                                IwVector3d newPos = default(IwVector3d);
                                                surface.EvaluatePoint(sol, ref newPos);
                                                finerPolyVert.Point = newPos;
                                            }
                                        }
                                        surface.Dispose();
                                    }
                                }
                                #endregion
                            }
                        }
                    }

                    // The coarse vertex always takes the finer point, so the coarse and finer
                    // boundaries share their end points.
                    origPolyVert.Point = finerPolyVert.Point;
                }
                else if (edgeComparisonMap.ContainsKey(key))
                {
                    IwSSEdge origSSEdge = edgeComparisonMap[key];
                    IwPolyEdge origPolyEdge = origEdgeMap[origSSEdge];

                    edgePointMap[origPolyEdge].Add(finerSSVert.m_point);
                    // Edge points are stored on both half edges so either side finds them.
                    if (origPolyEdge.Radial != null)
                        edgePointMap[origPolyEdge.Radial].Add(finerSSVert.m_point);
                }
                else if (faceComparisonMap.ContainsKey(key))
                {
                    IwSSFace origSSFace = faceComparisonMap[key];
                    IwPolyFace origPolyFace = origFaceMap[origSSFace];

                    facePointMap[origPolyFace].Add(finerSSVert.m_point);
                }
            }
            
            return retPolyBrep;

        }

        /// <summary>
        /// Utility method to check if the given polybrep has the planar regions attribute.
        /// </summary>
        /// <param name="pBrep">Input polybrep mesh to check for the planar regions attribute.</param>
        /// <returns></returns>
        public static bool HasPlanarAttribute(IwPolyBrep pBrep)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            pBrep.GetPolyFaces(faces);
            foreach (IwPolyFace face in faces)
            {
                // Attribute 713 on any face marks planar regions; one marked face is enough.
                if (face.FindAttribute(713) != null)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Utility method to add the planar regions attribute to the polybrep and its faces.
        /// </summary>
        /// <param name="pBrep">Input polybrep mesh to add the planar regions attribute to.</param>
        public static void SetPlanarAttribute(IwPolyBrep pBrep)
        {
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            pBrep.GetPolyFaces(faces);
            // One attribute instance is shared between the brep and all of its faces.
            IwAttribute attr = new IwAttribute(713);
            pBrep.AddAttribute(attr);
            foreach (IwPolyFace pf in faces)
            {
                pf.AddAttribute(attr);
            }
        }

        /// <summary>
        /// Utility method to create a poly brep per shell from the given input poly brep, this is useful for some subd utility checks which may utilize those shells.
        /// </summary>
        /// <param name="polyBrep">Input polybrep to find all sole shells from.</param>
        /// <param name="shellBreps">Output array of seperate shell like poly breps from the original poly brep, if multi shelled.</param>
        public static void CreatePolyBrepPerShell(IwPolyBrep polyBrep, IwTArray<IwPolyBrep> shellBreps)
        {
            IwTArray<IwPolyShell> shellArray = new IwTArray<IwPolyShell>();
            polyBrep.SeparateShells();
            polyBrep.GetPolyShells(shellArray);
            if (shellArray.Size > 1)
            {
                // ID mappers are cleared before extraction and rebuilt for each shell. With a
                // single shell the same brep object is returned.
                polyBrep.IDMappersClear();
                IwPolyBrep.ExtractShellsFromBrep(polyBrep, shellBreps);
                foreach (IwPolyBrep pbrep in shellBreps)
                {
                    pbrep.IDMappersGenerateUniqueIDs();
                }
            }
            else
                shellBreps.Add(polyBrep);
        }

        /// <summary>
        /// Utility method to determine if the given input poly brep has crease data, and which of these are fully defined creases or clamped partial weighted creases on edges or vertices.
        /// </summary>
        /// <param name="polyBrep">Input polybrep.</param>
        /// <param name="hasCrease">Resultant flag, true if polybrep has crease data.</param>
        /// <param name="maxPartialCreaseStrength">Maximum strength out from the set of the crease weights that are less than full hard edge.</param>
        public static void ProcessCreaseEdges(IwPolyBrep polyBrep, out bool hasCrease, out double maxPartialCreaseStrength)
        {
            maxPartialCreaseStrength = 0.0;
            hasCrease = false;
            foreach (IwPolyEdge pedge in polyBrep.GetPolyEdges())
            {
                var attr = ExtensionMethodsForSubDModeling.GetSubDAttribute(pedge);
                double weight = 0.0;

                if (ExtensionMethodsForSubDModeling.IsSubDCrease(pedge, out weight))
                {
                    switch (weight)
                    {
                        // Only an exact weight of 100 counts as a full crease; any other weight,
                        // including above 100, feeds the partial maximum.
                        case 100.0:
                            hasCrease = true;
                            break;
                        default:
                            maxPartialCreaseStrength = Math.Max(maxPartialCreaseStrength, weight);
                            break;
                    }
                    
                }
            }
            foreach (IwPolyVertex pvert in polyBrep.GetPolyVertices())
            {
                double weight = 0.0;

                if (ExtensionMethodsForSubDModeling.IsSubDCrease(pvert, out weight))
                {
                    switch (weight)
                    {
                        case 100.0:
                            hasCrease = true;
                            break;
                        default:
                            maxPartialCreaseStrength = Math.Max(maxPartialCreaseStrength, weight);
                            break;
                    }
                }
            }
        }

        #region ROUGH OUT FLAT REGION CONVERSION
        /// <summary>
        /// Planar conversion entry point.
        /// </summary>
        /// <param name="polyBrep">Input polybrep to convert planar region to nurbs surfaces.</param>
        /// <param name="progress">Assigned progress tracker for UI marquee.</param>
        /// <param name="brep">Output brep result.</param>
        public static void PlanarConversion(IwPolyBrep polyBrep, IwProgressTracker progress, out IwBrep brep)
        {
            IwBrepTags dontcare;
            PlanarConversion(polyBrep, progress, out brep, out dontcare);
        }

        /// <summary>
        /// Planar conversion entry with back tags option to assign data back from revised solid positions.
        /// </summary>
        /// <param name="polyBrep">Input polybrep to convert planar region to nurbs surfaces.</param>
        /// <param name="progress">Assigned progress tracker for UI marquee.</param>
        /// <param name="brep">Output brep result.</param>
        /// <param name="backwardTags">Output back tags mapping polymesh to surfaces.</param>
        public static void PlanarConversion(IwPolyBrep polyBrep, IwProgressTracker progress, out IwBrep brep, out IwBrepTags backwardTags)
        {
            if (progress == null)
            {
                progress = new IwProgressPrinter();
                progress.SetCurrentOuterTask("PLANAR CONVERSION", 0, 100);
            }
            progress.SetCurrentTask("Triangulate", 0, 95);
            backwardTags = new IwBrepTags();
            Teltazo.SolidsSharp.Core.IwExtent3d polyBrepBox = new IwExtent3d();
            polyBrep.CalculateBoundingBox(ref polyBrepBox);

            // Tolerances are relative to the largest box dimension, e.g. size 200 gives 2e-4 for
            // the mesh and 2e-5 for the brep.
            double tolerance = polyBrepBox.DiagonalVector.MaxDimension;
            polyBrep.SetTolerance(tolerance * 1e-06, true);
            // Remove degenerate faces
            polyBrep.RemoveDegenerateFaces(0.15);

            // Triangulate un-planar
            var pfArray = polyBrep.GetPolyFaces();
            var pptArray = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace pface in pfArray)
            {
                // Planar faces should be allowed to stay.
                if (!pface.IsFlat())
                {
                    IwStatus stat = pface.TriangulateNonPlanar(pptArray);
                }
            }

            // Remove co-planar edges
            polyBrep.RemoveCoPlanarEdges();

            var gfaceArray = polyBrep.GetPolyFaces();
            brep = new IwBrep();
            brep.SetTolerance(tolerance * 1e-7);
            IwFace face = null;
            for (int i = 0; i < gfaceArray.Size; i++)
            {
                brep.MakeFaceFromPolyFace(gfaceArray[i], ref face);
                if (face != null)
                {
                    BackwardsFaceTagging bft = new BackwardsFaceTagging();
                    bft.ControlIDs.Add(gfaceArray[i].PersistentID);
                    backwardTags.Faces.Add(face);
                    backwardTags.BackFaceTags.Add(bft);
                }
                else
                    IwAssert.Fails();
                progress.UpdateCurrentTaskPercentage((double)i / (double)gfaceArray.Size);
            }
            progress.SetCurrentTask("Sew boundaries", 95, 100);
            int nface = 0;
            int cantSew = 0;
            double prop_missed = 0;
            double prop_largest_gap = 0;
            // Sewing uses twice the brep tolerance.
            brep.SewFaces(brep.Tolerance * 2.0, ref nface, ref cantSew, ref prop_missed, ref prop_largest_gap);
            progress.UpdateCurrentTaskPercentage(1);
        }
        #endregion

        /// <summary>
        /// Precise definition of the subd levels used for a given control polygon.
        /// </summary>
        /// <param name="controlPolygon">Input control polygon.</param>
        /// <param name="levelOfDetailTweaker">Input LOD tweaker tables for the control polygon.</param>
        /// <param name="constraintBrep">Constraint brep that will be used for brep conversion.</param>
        /// <param name="refGeometry">Optional reference geometry that may be used for tangent computation - used as an optional parameter.</param>
        /// <param name="subdivisionLevel">Output subdivision level.</param>
        /// <param name="minSubdivisionLevel">Output minimum subdivision level.</param>
        public static void ComputePreciseSubdivisionLevels(IwPolyBrep controlPolygon, IwSubdivisionTweaker levelOfDetailTweaker,
            IwBrep constraintBrep, IwReferenceGeometryContainer refGeometry, out int subdivisionLevel, out int minSubdivisionLevel)
        {
            subdivisionLevel = 0;
            minSubdivisionLevel = 0;
            // Red - trim required
            foreach (var f in controlPolygon.GetPolyFaces())
            {
                // Any non-quad face forces at least one level.
                if (f.GetNumberOfPolyEdges() != 4)
                {
                    subdivisionLevel = 1; // catch the non-quad face case, which can cause performance issues
                    minSubdivisionLevel = 1;
                    break;
                }
            }

            int sdivsLOD = 0;
            // Orange
            if (levelOfDetailTweaker != null)
            {
                sdivsLOD = levelOfDetailTweaker.FindMaximumSubdivisionLevel();
                subdivisionLevel = Math.Max(subdivisionLevel, sdivsLOD);
            }
            // Yellow positions check
            bool hasCrease = false;
            double maxPartialCreaseStrength = 0.0;
            ProcessCreaseEdges(controlPolygon, out hasCrease, out maxPartialCreaseStrength);

            if (refGeometry != null)
            {
                // This section is to attempt to preserve full wire frame boundaries given a fixed boundary object
                if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval && maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 2.0)
                {
                    subdivisionLevel = Math.Max(1, subdivisionLevel);
                    minSubdivisionLevel = Math.Max(1, minSubdivisionLevel);
                }
                if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 2.0 && maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 3.0)
                {
                    subdivisionLevel = Math.Max(2, subdivisionLevel);
                    minSubdivisionLevel = Math.Max(2, minSubdivisionLevel);
                }
                if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 3.0 && maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 4.0)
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
                int numberFaces = controlPolygon.GetNumberPolyFaces();
                subdivisionLevel = 4;

                // Without reference geometry the level comes from face count: under 400 gives 5,
                // and 150000 or more stays at 4. The crease and non-quad minimums above are
                // overwritten.
                if (numberFaces < 400)
                    subdivisionLevel = 5;
                else if (numberFaces < 4000)
                    subdivisionLevel = 4;
                else if (numberFaces < 15000)
                    subdivisionLevel = 3;
                else if (numberFaces < 40000)
                    subdivisionLevel = 2;
                else if (numberFaces < 150000)
                    subdivisionLevel = 1;

                // A tweak table above level 3 sets one level more, e.g. 4 gives 5.
                if (sdivsLOD > 3) // if tag table forces more than 3 subds then go one level higher
                    subdivisionLevel = sdivsLOD+1;
            }
        }

        /// <summary>
        /// Compute subdivision levels from control polygon input characteristics
        /// </summary>
        /// <param name="controlPolygon">Input control polygon.</param>
        /// <param name="levelOfDetailTweaker">Input LOD tweaker description</param>
        /// <param name="constraintBrep">Input constraint brep if being used.</param>
        /// <param name="refGeometry">Input reference geometry - not used.</param>
        /// <param name="subdivisionQuality">Quality option chosen by user input.</param>
        /// <param name="subdivisionLevel">Output subdivision level.</param>
        /// <param name="finerSubdivisionLevel">Output finer subdivision level.</param>
        public static void ComputeSubdivisionLevels(IwPolyBrep controlPolygon, IwSubdivisionTweaker levelOfDetailTweaker,
             IwBrep constraintBrep, IwReferenceGeometryContainer refGeometry, IwSSExec.SubDQuality subdivisionQuality,
            out int subdivisionLevel, out int finerSubdivisionLevel)
        {
            if (subdivisionQuality == IwSSExec.SubDQuality.None)
            {
                subdivisionLevel = 0;
                finerSubdivisionLevel = 0;
                return;
            }

            int sdivsLOD = 0;
            // Orange
            if (levelOfDetailTweaker != null)
                sdivsLOD = levelOfDetailTweaker.FindMaximumSubdivisionLevel();

            // Base on edge angle subdivisionLevel determination.
            subdivisionLevel = IwSSExec.DetermineSubdivisionLevelByEdgeAngles(controlPolygon);
            int bddyface = 0;
            // A negative level from the edge angle check counts as small patch detail, capped at
            // 2, and resets the level to 0.
            if (subdivisionLevel < 0) // if there's a lot of super small patches, set it to the level minimum and add some detail
            {
                bddyface -= subdivisionLevel;
                if (bddyface > 2)
                    bddyface = 2;
                subdivisionLevel = 0; // a little more aggressive in subdividing small faces
            }
                

            // Yellow positions check
            bool hasCrease = false;
            double maxPartialCreaseStrength = 0.0;
            ProcessCreaseEdges(controlPolygon, out hasCrease, out maxPartialCreaseStrength);

            if (hasCrease && subdivisionLevel == 0)
                subdivisionLevel = 2;

            // Here the crease bands sit one level higher than in the precise method, reaching 5.
            if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval && maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 2.0)
            {
                subdivisionLevel = Math.Max(2, subdivisionLevel);
            }
            if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 2.0 && maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 3.0)
            {
                subdivisionLevel = Math.Max(3, subdivisionLevel);
            }
            if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 3.0 && maxPartialCreaseStrength < IwSSExec.CreaseSubdivisionInterval * 4.0)
            {
                subdivisionLevel = Math.Max(4, subdivisionLevel);
            }
            if (maxPartialCreaseStrength >= IwSSExec.CreaseSubdivisionInterval * 4.0)
            {
                subdivisionLevel = Math.Max(5, subdivisionLevel);
            }

            // The tweak table level is capped at 5.
            if (sdivsLOD > 4)
                sdivsLOD = 5; // Force on to level 5, because we can't go further than that.
            // Orange
            subdivisionLevel = Math.Max(subdivisionLevel, sdivsLOD);

            if (subdivisionQuality != IwSSExec.SubDQuality.None && subdivisionQuality >= IwSSExec.SubDQuality.Fine_4)
            {
                if (controlPolygon.GetNumberPolyFaces() < 100000) // make sure there is at least one subdivision level
                {
                    subdivisionLevel = Math.Max(1, subdivisionLevel);
                }
            }

            finerSubdivisionLevel = 2;
            if (constraintBrep != null)
            {
                if (subdivisionLevel == 4)
                    finerSubdivisionLevel = 1;
                if (subdivisionLevel == 5) // if we have a constraint brep, we aren't going to make a finer boundary for the surfaces
                    finerSubdivisionLevel = 0;
            }
            if (bddyface == 1)
                finerSubdivisionLevel = 1;
            if (bddyface > 1) // disabling this in the case that we have to subdivide a lot of smaller faces
                finerSubdivisionLevel = 0;

            int numberFaces = controlPolygon.GetNumberPolyFaces();
            // The output face count grows fourfold per level, e.g. 1000 faces at level 4 gives
            // 256000, which limits the finer level to 1.
            for (int k = 0; k < subdivisionLevel; k++) // this determines output brep's size overall
            {
                numberFaces *= 4;
            }
            if (numberFaces >= 200000 || subdivisionLevel == 5)
            {
                finerSubdivisionLevel = 1; // limit fine on 5 level, need to potentially consider number of faces
            }
            if (numberFaces >= 300000) // the maybe too fine - limit.
                finerSubdivisionLevel = 0;
        }


        /// <summary>
        /// Mark all the faces with our marking to help us determine which ones are hard edges / blends only for G2 purposes.
        /// </summary>
        /// <param name="controlPolygon">Input control polygon from which to mark all surfaces that require hard edge - blend status.</param>
        /// <param name="undoMarkSurfaces">Undo set we will store all faces that were modified for later undo to preserve reference geometry.</param>
        public static void MarkBlendSurfaces(IwPolyBrep controlPolygon, Dictionary<IwPolyFace, int> undoMarkSurfaces)
        {
            // Mark the control polygon subd wall faces for later use with hard edge determination
            int origFaceTypeLim = 500;
            foreach (IwPolyEdge iwEdge in controlPolygon.GetPolyEdges())
            {
                BrepConstraintAttribute brepConstraintAttr = iwEdge.FindAttribute(325) as BrepConstraintAttribute;
                if (brepConstraintAttr != null)
                {
                    switch (brepConstraintAttr.TypeOfOneOffConstraint)
                    {
                        case OneOffConstraintType.InSurfacePatchLoose:
                        case OneOffConstraintType.InSurfacePatchStrict:
                            IwPolyFace pface = iwEdge.PolyFace;
                            if (pface != null)
                            {
                                if (!undoMarkSurfaces.ContainsKey(pface))
                                {
                                    int origVal = pface.MaterialID; // keep the original value so the mark can be undone.
                                    undoMarkSurfaces.Add(pface, origVal); // we will store the mark, 
                                    // Marked faces get 500 added to their MaterialID; the original
                                    // value is kept for undo.
                                    pface.MaterialID = origFaceTypeLim + origVal; // populate mark
                                }
                            }
                            IwPolyEdge radialEdge = iwEdge.Radial;
                            if (radialEdge != null)
                            {
                                if (radialEdge.PolyFace != null)
                                {
                                    IwPolyFace pface2 = radialEdge.PolyFace;
                                    if (pface2 != null)
                                    {
                                        if (!undoMarkSurfaces.ContainsKey(pface2))
                                        {
                                            int origVal = pface2.MaterialID; // keep the original value so the mark can be undone.
                                            undoMarkSurfaces.Add(pface2, origVal); // we will store the mark, 
                                            pface2.MaterialID = origFaceTypeLim+origVal; // populate mark
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Undo the assignment a special mark material ID we need for vertex corner blend computation usage to include only wide wall faces.
        /// </summary>
        /// <param name="undoMarkSurfaces">Storage that tracks each face that was marked with a new ID.</param>
        public static void UndoBlendSurfaceMark(Dictionary<IwPolyFace, int> undoMarkSurfaces)
        {
            foreach (var kvpair in undoMarkSurfaces)
            {
                kvpair.Key.MaterialID = kvpair.Value;
            }
        }

        /// <summary>
        /// Quad wrap as hard surface mesh instead of as organic mesh.
        /// </summary>
        /// <param name="origControlPolygon">Input control polygon.</param>
        /// <param name="quadSizePercentage"></param>
        /// <param name="progress">Supplied progress tracker for UI assignment.</param>
        /// <param name="resultingBrep">Output result polygon.</param>
        /// <param name="buildBrep">Output constructed resultant brep.</param>
        public static void QuadWrapHardSurfaceMesh(IwPolyBrep origControlPolygon, double quadSizePercentage,
            IwProgressTracker progress, out IwPolyBrep resultingBrep, out IwBrep buildBrep)
        {
            resultingBrep = null;
            buildBrep = null;
            using (IwHardSurfaceMeshQuadWrap qmtn = new IwHardSurfaceMeshQuadWrap())
            {
                qmtn.ProgressTracker = progress;
                qmtn.ToleranceScaleFactor = 1E-05;
                qmtn.ShouldFixTangencies = true;
                qmtn.FixedTangenciesRefinementLevel = 2;
                qmtn.ShouldDoSewing = true;
                qmtn.MaximumNumberThreads = 64;
                qmtn.SkipSelfIntersectSurfaceTest = true;
                qmtn.KnotRemovalForHermite = false;
                qmtn.HighValenceVertexRemovalMinEdgeCount = 8;
                qmtn.EdgeDetectionFaceAngle = 10;
                qmtn.ShouldTriangulateInvalidQuads = true;
                qmtn.OriginalInputPolyBrep = origControlPolygon; // tolerance is based on original input.

                qmtn.ConvertHardSurfaceMeshToQuadWrap(origControlPolygon, quadSizePercentage, out resultingBrep);
                buildBrep = qmtn.FinalBrep;
                // FinalBrep is cleared before disposal so the returned brep is not freed along
                // with qmtn.
                qmtn.FinalBrep = null;
            }
        }

        /// <summary>
        /// Evaluate the point at the middle of the face surface's parameter domain.
        /// </summary>
        private static IwVector3d getFaceCenterPoint(IwFace origFace)
        {
            IwSurface some_surface = origFace.Surface;
            IwVector3d bryp = default(IwVector3d);
            // The center comes from the midpoint of the parameter domain, not a geometric
            // centroid.
            some_surface.EvaluatePoint(some_surface.PeriodicUVDomain.Evaluate(0.5, 0.5), ref bryp);
            return bryp;
        }

        /// <summary>
        /// Visualization method for testing / development spline conversions/smoothness testing / quality
        /// </summary>
        /// <param name="resultBrep"></param>
        /// <param name="constraintBrep"></param>
        public static void CheckBoundaryEdgeTangencyAccuracy(IwBrep resultBrep, IwBrep constraintBrep)
        {
            IwTArray<IwEdge> edgeArray = new IwTArray<IwEdge>();
            resultBrep.GetLaminaEdges(edgeArray);
            IwExtent3d brepBox = new IwExtent3d();
            resultBrep.CalculateBoundingBox(ref brepBox);
            double threshold = brepBox.DiagonalVector.Length() * 0.01;
            double lower = brepBox.DiagonalVector.Length() * 0.0001;

            int acceptMatch = 0;

            IwTArray<IwFace> faces = new IwTArray<IwFace>();
            int subdiv = 100;
            int edgeSize = edgeArray.Size;
            for (int k = 0; k < edgeSize; ++k)
            {
                IwEdge analyzeEdge = edgeArray[k];
                analyzeEdge.GetFaces(faces);
                IwBSplineSurface resultSurface = faces.FirstElement.Surface as IwBSplineSurface;
                IwCurve resultCurve = analyzeEdge.Curve;
                IwExtent1d resultDomain = analyzeEdge.Interval;

                // 100 samples per edge include both ends of the interval.
                double step = resultDomain.Length / (subdiv - 1);
                double minVal = resultDomain.Min;

                for (int m = 0; m < subdiv; ++m)
                {
                    double resultU = minVal + (m * step);
                    IwVector3d iwoffsetHandle = default(IwVector3d);
                    resultCurve.EvaluatePoint(resultU, ref iwoffsetHandle);
                    IwSolutionArray solutions = new IwSolutionArray(1);
                    IwTopologySolver.BrepPointSolve(
                        constraintBrep, iwoffsetHandle,
                        IwSolverOperationType.ExactSolution,
                        IwSolutionRequestedType.Point,
                        constraintBrep.Tolerance, 1.7976931348623158e+307,
                        null,
                        solutions);

                    if (solutions.Size == 1)
                    {
                        IwVector3d iwconstraint_center = default(IwVector3d);
                        IwVector3d iwconstrnormal = default(IwVector3d);
                        IwStatus getnormstat = ProjectToBrep2DGridMaker.my_get_point_normal_from_sol(
                            solutions[0], ref iwconstraint_center, ref iwconstrnormal);

                        IwVector2d iwconstrparams = default(IwVector2d);
                        resultSurface.DropPoint(iwoffsetHandle, ref iwconstrparams);
                        IwVector3d resultPt = default(IwVector3d);
                        IwVector3d resultNormal = default(IwVector3d);
                        resultSurface.EvaluateNormal(iwconstrparams, true, true, ref resultPt, ref resultNormal);
                        double resultErr = iwconstraint_center.DistanceBetween(resultPt);
                        Console.WriteLine("Surface to Constraint distance = {0}", resultErr);
                        double resultalign = iwconstrnormal.AngleBetweenInDegrees(resultNormal);

                        // Normals within one degree of opposite are treated as aligned.
                        if ((180.0 - resultalign) <= 1.0)
                            resultalign = 180.0 - resultalign;

                        Console.WriteLine("Normal angular alignment = {0}", resultalign);

                        // Errors are colored in decades of 1e-4 of the box diagonal; only 10 times
                        // this and above counts as a match.
                        if (resultErr >= lower)
                        {
                            if (resultErr >= lower * 1000.0)
                            {
                                Gfx.White();
                                ++acceptMatch;
                            }
                            else if (resultErr >= lower * 100.0)
                            {
                                Gfx.Blue();
                                ++acceptMatch;
                            }
                            else if (resultErr >= lower * 10.0)
                            {
                                Gfx.Cyan();
                                ++acceptMatch;
                            }
                            else if (resultErr >= lower)
                            {
                                Gfx.Gray();
                            }
                            iwconstraint_center.Draw();
                            resultPt.Draw();
                        }
                        if (resultalign >= 1)
                        {
                            if (resultalign <= 2)
                                Gfx.Cyan();
                            else if (resultalign <= 4)
                                Gfx.Blue();
                            else if (resultalign <= 6)
                                Gfx.Red();
                            else if (resultalign <= 10)
                                Gfx.White();
                            else if (resultalign > 10)
                                Gfx.Green();
                            (threshold * iwconstrnormal).Draw(iwconstraint_center);
                            (threshold * resultNormal).Draw(resultPt);
                            Gfx.Red();
                            Gfx.DrawLine(iwconstraint_center + (threshold * iwconstrnormal), resultPt + (threshold * resultNormal));
                        }

                    }
                }


            }
            Gfx.Show(false);
        }
    }

}
