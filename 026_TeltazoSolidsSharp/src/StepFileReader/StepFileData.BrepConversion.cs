/*
 * Builds an IwBrep from a STEP shape representation's solid or shell-based surface model, and
 * prints console summaries of the parsed file. ConvertBrep picks the B-rep item, prepares its
 * geometry, names the result from the product, and then calls CreateTopologyFromShell once per
 * shell. That method creates vertices first and edges second, then faces with twin faceuses,
 * loops, loopuses and edgeuses. It has to go in that order because the loops look up vertices and
 * edges by their STEP entity. Edges and surfaces are taken from the PreparedStepGeometry, which
 * lives only for one ConvertBrep call. DisplaySummary prints the header and entity counts, then
 * runs the assembly and topology reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;

using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a STEP (ISO 10303) file containing 3D CAD data.
    /// </summary>
    /// <remarks>
    /// STEP is an international standard for the exchange of product manufacturing information (PDM),
    /// commonly used in CAD/CAM/CAE applications. This file can contain:
    /// - 3D solid models and surfaces
    /// - Assembly structures and hierarchies
    /// - Manufacturing and product data
    /// - Metadata and process plans
    /// </remarks>
    public partial class StepFileData
    {
        /// <summary>
        /// Returns null when no B-rep item is given or found. includedFaces limits which faces are
        /// converted, and a strict subset of the B-rep's faces makes the result a sheet instead of
        /// a solid.
        /// </summary>
        internal IwBrep? ConvertBrep(
            ShapeRepresentation shape,
            StepEntity? brep = null,
            IReadOnlySet<Face>? includedFaces = null)
        {
            // The search runs only when the caller passed no brep, and it takes the first
            // ManifoldSolidBrep or ShellBasedSurfaceModel in shape.Items order.
            brep ??= shape.Items.OfType<StepEntity>().FirstOrDefault(
                item => item is ManifoldSolidBrep || item is ShellBasedSurfaceModel);

            if (brep == null)
            {
                return null;
            }

            // The using declaration disposes the prepared geometry when this method returns, after
            // every shell has taken its edges and surfaces from it.
            using var prepared = PrepareStepGeometry(shape, brep);

            var iwBrep = new IwBrep();
            iwBrep.SetTolerance(shape.Tolerance);
            // This is set before any shell is converted, so the STEP entity already points at this
            // IwBrep while its topology is being built.
            brep.IwObjectReference = iwBrep; // circular dependency

            // Does it have a name?
            var product = shape.GetProduct();

            // product may be null; IsNullOrWhiteSpace then returns true, so DisplayName is read
            // only for a product that exists.
            if (!string.IsNullOrWhiteSpace(product?.DisplayName))
            {
                // An existing part-name attribute is kept, and the product name is not added a
                // second time.
                if (iwBrep.FindAttribute(IwAttribute.StringId.IwPartName) == null)
                {
                    var name = new IwStringAttribute(IwAttribute.StringId.IwPartName, product.DisplayName, IwAttributeBehaviorType.Copy);
                    iwBrep.AddAttribute(name);
                }
            }

            // Only the counts are compared. For example, 3 included faces out of 6 import faces
            // gives a sheet, and 6 of 6 gives a solid even when includedFaces is passed.
            var sheet = brep is ShellBasedSurfaceModel ||
                        (includedFaces != null && includedFaces.Count < GetImportFaces(brep).Count);

            // Every shell adds its topology to the same IwBrep and shares its regions and
            // tolerance.
            foreach (var shell in GetImportShells(brep))
            {
                CreateTopologyFromShell(shape, iwBrep, shell, prepared, includedFaces, sheet);
            }

            return iwBrep;
        }

        internal IwVector3d ConvertToIwVector3d(CartesianPoint point) => new(point.X, point.Y, point.Z);

        /// <summary>
        /// The first element is appended to the end so the chain closes on itself, which grows the
        /// caller's array by one. For [a, b, c] the array becomes [a, b, c, a], so CCW links are
        /// a→b, b→c, c→a and CW links run the reverse way. A single edgeuse [a] becomes [a, a] and
        /// links to itself.
        /// </summary>
        internal void LinkCCWAndCWEdgeuses(IwTArray<IwEdgeuse> loopEdgeuses)
        {
            loopEdgeuses.Add(loopEdgeuses.FirstElement);

            for (var i = 1; i < loopEdgeuses.Size; i++)
            {
                var prevUse = loopEdgeuses[i - 1];
                var currentUse = loopEdgeuses[i];

                prevUse.m_pCCW = currentUse;
                currentUse.m_pCW = prevUse;
            }
        }

        /// <summary>
        /// Turns one STEP shell into IwShells and their topology inside brep. In sheet mode both
        /// faceuses of each face go into one shell in the infinite region. Otherwise an outer and
        /// an inner shell are built and a new region is created for the inner side. Edges taken
        /// from prepared are removed from it, so each edge curve can be converted only once.
        /// </summary>
        [SuppressMessage("Style", "IDE0058:Expression value is never used", Justification = "<Pending>")]
        private void CreateTopologyFromShell(
            ShapeRepresentation shape,
            IwBrep brep,
            Shell shell,
            PreparedStepGeometry prepared,
            IReadOnlySet<Face>? includedFaces = null,
            bool sheet = false)
        {
            var faces = new HashSet<Face>();
            var edgeCurves = new HashSet<EdgeCurve>();
            var vertexes = new HashSet<Vertex>();

            // Only faces in includedFaces are collected when it is given, along with the edges and
            // vertices they reach.
            shell.CollectTopology(faces, edgeCurves, vertexes, includedFaces);

            // An empty shell adds nothing, not even a region.
            if (faces.Count == 0)
            {
                return;
            }

            var regions = brep.GetRegions();
            var tol = shape.Tolerance;

            // A sheet has no inside, so no extra region is made for it.
            IwRegion? voidRegion = sheet ? null : new IwRegion();

            if (voidRegion != null)
            {
                brep.PostInsert(voidRegion);
            }

            var innerShell = new IwShell();
            // In sheet mode innerShell and outerShell are the same object, so every insert below
            // lands in one shell.
            var outerShell = sheet ? innerShell : new IwShell();

            shell.MoveAttributesTo(innerShell);
            shell.MoveAttributesTo(outerShell);

            innerShell.m_tShellType = IwTopologyType.IwFaceuse;
            outerShell.m_tShellType = IwTopologyType.IwFaceuse;

            if (sheet)
            {
                // An open sheet lies entirely in the infinite region.
                brep.InfiniteRegion.PostInsert(innerShell);
            }
            else if (regions.Size == 1)
            {
                // A region's shell holds the faceuses that face into it: the outer shell's face
                // the infinite region outside the solid.
                brep.InfiniteRegion.PostInsert(outerShell);
                voidRegion!.PostInsert(innerShell);

                // The infinite region becomes the void, and the new region becomes the solid's
                // material.
                brep.InfiniteRegion.IsVoidRegion = true;
                voidRegion.IsVoidRegion = false;
            }
            else
            {
                // When the brep already has several regions, the last non-void region found holds
                // this shell's outer side. The new region, marked void, takes the inner side, so
                // the shell bounds an empty pocket inside existing material.
                IwRegion? nonVoidRegion = null;

                foreach (var region in regions)
                {
                    if (!region.IsVoidRegion)
                    {
                        nonVoidRegion = region;
                    }
                }

                if (nonVoidRegion == null)
                {
                    IwAssert.Fails();
                }

                voidRegion!.IsVoidRegion = true;

                var rVoidRegion = voidRegion;

                nonVoidRegion.PostInsert(outerShell);
                rVoidRegion.PostInsert(innerShell);
            }

            // Every STEP vertex gets exactly one IwVertex, and the edge loops below find it
            // through this map.
            var verticesMap = new Dictionary<Vertex, IwVertex>();

            foreach (var vtx in vertexes)
            {
                var pVertex = new IwVertex();

                vtx.MoveAttributesTo(pVertex);

                verticesMap.Add(vtx, pVertex);
                brep.AddToVertexListHead(pVertex);

                // The position comes from the vertex's CartesianPoint, and the tolerance is the
                // shape's tolerance.
                pVertex.Point = ConvertToIwVector3d(vtx.VertexGeometry);
                pVertex.Tolerance = tol;
            }

            var facesMap = new Dictionary<Face, IwFace>();
            var boundsMap = new Dictionary<FaceBound, IwLoop>();
            var iwEdgesMap = new Dictionary<EdgeCurve, IwEdge>();

            foreach (var edgeCurve in edgeCurves)
            {
                // Attributes are moved before the NotNull check, so a null edge would fail there
                // first.
                var iwEdge = prepared.TakeEdge(edgeCurve);

                edgeCurve.MoveAttributesTo(iwEdge);

                IwAssert.NotNull(iwEdge);

                iwEdgesMap.Add(edgeCurve, iwEdge);
                brep.AddToEdgeListHead(iwEdge);
            }

            foreach (var face in faces)
            {
                var pFace = new IwFace { Tolerance = tol };
                face.MoveAttributesTo(pFace);
                // The STEP entity id is written with invariant culture, so its digits do not
                // depend on the current locale.
                pFace.AddAttribute(new IwStringAttribute(
                    IwAttribute.StringId.IwStepFaceId,
                    face.Id.ToString(CultureInfo.InvariantCulture),
                    IwAttributeBehaviorType.Copy));

                facesMap.Add(face, pFace);

                var faceUse = new IwFaceuse();
                var faceUseMate = new IwFaceuse();

                // If the surface is null, the face stays in facesMap but is never added to the
                // brep's face list and gets no faceuses.
                var iwSurface = prepared.TakeSurface(face);

                if (iwSurface == null)
                {
                    IwAssert.Fails("Null Surface");
                    continue;
                }

                pFace.Surface = iwSurface;
                iwSurface.SetSurfaceOwner(pFace);

                // Trimming comes from the STEP bounds, so natural trimming is turned off while the
                // UV domain is still the surface's full natural domain.
                pFace.m_bNaturalTrimming = false;

                pFace.m_vUVDomain = iwSurface.NaturalUVDomain;

                pFace.m_dTol = tol;

                brep.AddToFaceListHead(pFace);

                pFace.m_pFU = faceUse; // point the face to a faceuse
                faceUse.face = pFace;  // point that faceuse back to the face
                faceUseMate.face = pFace; // second faceuse also points to the face

                //
                // Make a twin pair of faceuses for this face
                //
                faceUse.otherFaceuse = faceUseMate;
                faceUseMate.otherFaceuse = faceUse;

                // The first faceuse follows the surface normal and its mate runs against it.
                faceUse.orientation = IwOrientationType.SameOrientation;
                faceUseMate.orientation = IwOrientationType.OppositeOrientation;

                //
                // Assuming a positive orientation, link the positive faceuse onto the outer shell and link the
                // negative faceuse into the inner shell.
                //
                // However if the face is reversed, the positive faceuse gets linked into the inner shell, and
                // the negative faceuse gets linked into the outer shell.
                //
                if (face.SameSense)
                {
                    outerShell.PostInsert(pFace.m_pFU);
                    innerShell.PostInsert(pFace.m_pFU.OtherFaceuse);
                }
                else
                {
                    innerShell.PostInsert(pFace.m_pFU);
                    outerShell.PostInsert(pFace.m_pFU.OtherFaceuse);
                }

                // *********************************************************************************
                // Processing the FACE_BOUNDs is the crux of all this.  FACE_BOUNDs point to either
                // an EDGE_LOOP or a VERTEX_LOOP.
                //
                // VERTEX_LOOPS are just dangling vertices without edges.
                // EDGE_LOOPS are just a connected list of EDGE_CURVEs
                //
                // *********************************************************************************
                _ = face.Bounds.Count;

                // Counting the bounds decides whether an unmarked bound should act as the outer
                // one.
                var innerBoundsCount = 0;
                var outerBoundsCount = 0;

                foreach (var bound in face.Bounds)
                {
                    if (bound is FaceOuterBound)
                    {
                        ++outerBoundsCount;
                    }
                    else
                    {
                        ++innerBoundsCount;
                    }
                }

                var hasSingleInnerBoundAndNoOuterBound = false;

                // Examples: {FaceBound} gives true, so that single bound is treated as outer.
                // {FaceOuterBound, FaceBound} gives false. Two FaceBounds give false, so both are
                // treated as holes.
                if (outerBoundsCount == 0 && innerBoundsCount == 1)
                {
                    hasSingleInnerBoundAndNoOuterBound = true;
                }

                foreach (var bound in face.Bounds)
                {
                    // A vertex loop has no edges; MakeVertexLoop builds the loop and its loopuses
                    // on the face at the vertex's point.
                    if (bound.Bound is VertexLoop vertexLoop)
                    {
                        var vtx = verticesMap[vertexLoop.LoopVertex];

                        brep.MakeVertexLoop(pFace, vtx.Point, out var iLoop, out _, vtx);

                        bound.MoveAttributesTo(iLoop);

                        boundsMap.Add(bound, iLoop);

                        // Outer-sense vertex loops are set to same orientation on both loopuses,
                        // then moved to the front of their faceuse's loop list. That matches the
                        // edge-loop rule below, where outer loops are prepended and holes are
                        // appended.
                        var samePositiveSense = hasSingleInnerBoundAndNoOuterBound || bound is FaceOuterBound;

                        if (samePositiveSense)
                        {
                            iLoop.GetLoopuses(out var loopUse, out var mateLoopUse);

                            loopUse.m_eOrientation = IwOrientationType.SameOrientation;
                            mateLoopUse.m_eOrientation = IwOrientationType.SameOrientation;

                            var faceUse3 = loopUse.Faceuse;
                            var faceUse4 = mateLoopUse.Faceuse;

                            faceUse3.Remove(loopUse);
                            faceUse3.PreInsert(loopUse);

                            faceUse4.Remove(mateLoopUse);
                            faceUse4.PreInsert(mateLoopUse);
                        }
                    }
                    else if (bound.Bound is EdgeLoop edgeLoop)
                    {
                        //
                        // Make the bounding pair of LoopUses for this loop
                        //
                        var pLoop = new IwLoop();

                        bound.MoveAttributesTo(pLoop);

                        boundsMap.Add(bound, pLoop);

                        var loopUse = new IwLoopuse();
                        var loopUseMate = new IwLoopuse();

                        // The loop and both loopuses must point at each other before the loopuses
                        // are inserted into the faceuses.
                        pLoop.loopuse = loopUse; // point the loop to a loopuse
                        loopUse.m_pLoop = pLoop;  // and that loopuse back to the loop
                        loopUseMate.m_pLoop = pLoop; // loopUseMate also points to the loop

                        //
                        // Make a twin pair of loopuses for this loop
                        //
                        loopUse.m_pOtherLoopuse = loopUseMate;
                        loopUseMate.m_pOtherLoopuse = loopUse;

                        // Define the orientation of the Loop relative to the normal of the Face

                        var samePositiveSense = hasSingleInnerBoundAndNoOuterBound || bound is FaceOuterBound;

                        // Outer loops are put first in each faceuse's loop list, and holes are
                        // added at the end, with opposite orientation.
                        if (samePositiveSense)
                        {
                            loopUse.m_eOrientation = IwOrientationType.SameOrientation;
                            loopUseMate.m_eOrientation = IwOrientationType.SameOrientation;

                            faceUse.PreInsert(loopUse);
                            faceUseMate.PreInsert(loopUseMate);
                        }
                        else
                        {
                            loopUse.m_eOrientation = IwOrientationType.OppositeOrientation;
                            loopUseMate.m_eOrientation = IwOrientationType.OppositeOrientation;

                            faceUse.PostInsert(loopUse);
                            faceUseMate.PostInsert(loopUseMate);
                        }

                        loopUse.m_eChildType = IwTopologyType.IwEdgeuse;
                        loopUseMate.m_eChildType = IwTopologyType.IwEdgeuse;

                        var ccwEdgeuses = new IwTArray<IwEdgeuse>();
                        var cwEdgeuses = new IwTArray<IwEdgeuse>();

                        // Each oriented edge gets one edgeuse per loopuse plus two new vertexuses,
                        // so a vertex gains one vertexuse for every edge occurrence that starts or
                        // ends at it.
                        foreach (var orientedEdge in edgeLoop.EdgeList)
                        {
                            var stepEdgeCurve = orientedEdge.EdgeElement;

                            var iwEdge = iwEdgesMap[stepEdgeCurve];
                            // The vertices come from the edge curve's own start and end. The
                            // orientation check further down picks which vertexuse each edgeuse
                            // starts from.
                            var loopVertex = verticesMap[stepEdgeCurve.EdgeStart];
                            var nextLoopVertex = verticesMap[stepEdgeCurve.EdgeEnd];

                            var iEdgeuse = new IwEdgeuse();
                            var iMateEdgeuse = new IwEdgeuse();
                            var vertexUse = new IwVertexuse();
                            var nextVertexUse = new IwVertexuse();

                            orientedEdge.MoveAttributesTo(iEdgeuse);
                            orientedEdge.MoveAttributesTo(iMateEdgeuse);

                            ccwEdgeuses.Add(iEdgeuse);
                            cwEdgeuses.Add(iMateEdgeuse);

                            // The loopuses' child is the first edgeuse of the loop; the others are
                            // reached through the CCW/CW links made after this loop.
                            if (loopUse.m_pChild == null)
                            {
                                loopUse.m_pChild = iEdgeuse;
                                loopUseMate.m_pChild = iMateEdgeuse;
                            }

                            loopVertex.PostInsert(vertexUse);
                            nextLoopVertex.PostInsert(nextVertexUse);

                            vertexUse.m_eTopologyType = IwTopologyType.IwEdgeuse;
                            nextVertexUse.m_eTopologyType = IwTopologyType.IwEdgeuse;

                            iEdgeuse.UVTrimCurve = null;
                            iMateEdgeuse.UVTrimCurve = null;

                            iEdgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                            iMateEdgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;

                            // iEdgeuse belongs to the loop's primary loopuse, which sits on the
                            // same-orientation faceuse. The mate belongs to the other loopuse.
                            iEdgeuse.m_pSorLU = pLoop.loopuse;
                            iMateEdgeuse.m_pSorLU = pLoop.loopuse.m_pOtherLoopuse;

                            // When the edge's orientation agrees with the face sense, iEdgeuse
                            // starts at EdgeStart and runs with the edge. For example, Orientation
                            // true with SameSense true, or false with false, takes this branch.
                            // Orientation false with SameSense true starts iEdgeuse at EdgeEnd
                            // with opposite orientation.
                            if (orientedEdge.Orientation == face.SameSense)
                            {
                                iEdgeuse.m_pVU = vertexUse;
                                vertexUse.m_pOwner = iEdgeuse;

                                iMateEdgeuse.m_pVU = nextVertexUse;
                                nextVertexUse.m_pOwner = iMateEdgeuse;

                                iMateEdgeuse.m_eOrientation = IwOrientationType.OppositeOrientation;
                                iEdgeuse.m_eOrientation = IwOrientationType.SameOrientation;
                            }
                            else
                            {
                                iEdgeuse.m_pVU = nextVertexUse;
                                nextVertexUse.m_pOwner = iEdgeuse;

                                iMateEdgeuse.m_pVU = vertexUse;
                                vertexUse.m_pOwner = iMateEdgeuse;

                                iEdgeuse.m_eOrientation = IwOrientationType.OppositeOrientation;
                                iMateEdgeuse.m_eOrientation = IwOrientationType.SameOrientation;
                            }

                            // Figure out if the edge already has edgeuses, and if so order this pair to match

                            var existingEdgeuses = new IwTArray<IwEdgeuse>();

                            // An edge shared by two faces already has the first face's pair when
                            // the second face reaches it.
                            iwEdge.GetEdgeuses(existingEdgeuses);

                            // For the first pair, Orientation true puts iEdgeuse first and false
                            // puts the mate first.
                            if (existingEdgeuses.Size == 0) // first entry
                            {
                                if (orientedEdge.Orientation)
                                {
                                    iwEdge.PostInsert(iEdgeuse);
                                    iwEdge.PostInsert(iMateEdgeuse);
                                }
                                else
                                {
                                    iwEdge.PostInsert(iMateEdgeuse);
                                    iwEdge.PostInsert(iEdgeuse);
                                }
                            }
                            else
                            {
                                // Later pairs are ordered by comparing iEdgeuse with the edge's
                                // primary edgeuse: the one whose orientation matches is inserted
                                // first.
                                if (iwEdge.PrimaryEdgeuse.Orientation == iEdgeuse.Orientation)
                                {
                                    iwEdge.PostInsert(iEdgeuse);
                                    iwEdge.PostInsert(iMateEdgeuse);
                                }
                                else
                                {
                                    iwEdge.PostInsert(iMateEdgeuse);
                                    iwEdge.PostInsert(iEdgeuse);
                                }
                            }

                            // The temporary array is disposed on every pass so it does not pile up
                            // over the edges.
                            existingEdgeuses.Dispose();
                        }

                        // The primary loopuse's chain runs in edge-list order only for a
                        // same-sense face. Example: edges e1, e2, e3 on a same-sense face link
                        // u1→u2→u3→u1, and the mates are reversed to m3→m2→m1→m3.
                        if (!face.SameSense)
                        {
                            ccwEdgeuses.ReverseArray();
                        }
                        else
                        {
                            cwEdgeuses.ReverseArray();
                        }

                        LinkCCWAndCWEdgeuses(ccwEdgeuses);
                        LinkCCWAndCWEdgeuses(cwEdgeuses);
                    }
                    else
                    {
                        // The exception leaves this brep partly built. ConvertBrep still disposes
                        // the prepared geometry because of its using declaration.
                        throw new InvalidDataException($"FACE_BOUND #{bound.Id} has an unresolved or unsupported loop.");
                    }
                }
            }

            // All edges in the brep get the tolerance, including edges added by earlier shells.
            foreach (var iEdge in brep.GetEdges())
            {
                iEdge.Tolerance = tol;
            }
        }

        /// <summary>
        /// Prints the header fields, the total entity count with digit grouping in the current
        /// culture, and the entity types sorted by descending count, then adds the assembly and
        /// independent-topology reports.
        /// </summary>
        internal void DisplaySummary()
        {
            Console.WriteLine($"\r\n=== STEP FILE SUMMARY ===");
            Console.WriteLine($"ISO Standard: {Header.IsoStandard}");
            Console.WriteLine($"Description: {Header.Description}");
            Console.WriteLine($"Implementation Level: {Header.ImplementationLevel}");

            Console.WriteLine($"Name: {Header.Name}");
            Console.WriteLine($"Time Stamp: {Header.TimeStamp}");
            Console.WriteLine($"Author: {Header.Author}");
            Console.WriteLine($"Organization: {Header.Organization}");
            Console.WriteLine($"Preprocessor Version: {Header.PreprocessorVersion}");
            Console.WriteLine($"Originating System: {Header.OriginatingSystem}");
            Console.WriteLine($"Authorization: {Header.Authorization}");
            Console.WriteLine($"Schema Identifiers: {string.Join(", ", Header.SchemaIdentifiers)}");

            Console.WriteLine($"\r\nTotal Entities: {TotalEntities:N0}");

            // The distribution heading is left out when no counts were recorded.
            if (EntityTypeCounts.Any())
            {
                Console.WriteLine($"\r\nEntity Type Distribution:");

                var sortedTypes = EntityTypeCounts.OrderByDescending(x => x.Value);

                foreach (var kvp in sortedTypes)
                {
                    Console.WriteLine($"  {kvp.Key}: {kvp.Value:N0}");
                }
            }

            DisplayAssemblyAnalysis();

            DisplayIndependentBRepTopology();
        }

        /// <summary>
        /// Prints per-solid topology counts and their sum, shells not used as any solid's outer
        /// shell, and the five most common curve and surface types. Nothing at all is printed, not
        /// even the geometry section, unless at least one solid B-rep or shell exists.
        /// </summary>
        internal void DisplayBRepTopology()
        {
            var solidBreps = Entities.Where(e => e is ManifoldSolidBrep).Cast<ManifoldSolidBrep>().ToList();
            var shells = Entities.Where(e => e is Shell).Cast<Shell>().ToList();

            if (solidBreps.Any() || shells.Any())
            {
                Console.WriteLine($"\r\n=== B-REP TOPOLOGY ANALYSIS ===");

                if (solidBreps.Any())
                {
                    Console.WriteLine($"\r\nSolid B-Reps: {solidBreps.Count}");

                    var totalTopology = new BRepTopologyInfo();

                    foreach (var brep in solidBreps)
                    {
                        var topology = brep.GetTopologyInfo();

                        totalTopology.FaceCount += topology.FaceCount;
                        totalTopology.EdgeCount += topology.EdgeCount;
                        totalTopology.VertexCount += topology.VertexCount;
                        totalTopology.ShellCount += topology.ShellCount;

                        Console.WriteLine($"  {brep.Name ?? $"B-Rep #{brep.Id}"}: {topology}");
                    }

                    // One solid would just repeat its own line, so the total is printed only for
                    // two or more.
                    if (solidBreps.Count > 1)
                    {
                        Console.WriteLine($"  Total: {totalTopology}");
                    }
                }

                if (shells.Any())
                {
                    // Find shells that are not the outer shell of any B-Rep
                    var independentShells = shells.Where(s => !solidBreps.Any(b => ReferenceEquals(b.Outer, s))).ToList();

                    // Shells are matched to B-reps by reference through Outer. Every shell is
                    // checked against every solid, so the cost grows with shells times solids.
                    if (independentShells.Any())
                    {
                        Console.WriteLine($"\r\nIndependent Shells: {independentShells.Count}");
                        foreach (var shell in independentShells)
                        {
                            var topology = shell.GetTopologyInfo();
                            Console.WriteLine($"  {shell.Name ?? $"Shell #{shell.Id}"}: {topology}");
                        }
                    }
                }

                // Surface and Curve summary
                var curves = Entities.Where(e => e is Curve).ToList();
                var surfaces = Entities.Where(e => e is Surface).ToList();

                if (curves.Any() || surfaces.Any())
                {
                    Console.WriteLine($"\r\n=== GEOMETRIC ENTITIES ===");

                    if (curves.Any())
                    {
                        // Only the five largest groups are listed; OrderByDescending is stable, so
                        // groups with equal counts keep the order in which they first appear.
                        var curveTypes = curves.GroupBy(c => c.EntityType).OrderByDescending(g => g.Count());
                        Console.WriteLine($"Curves: {curves.Count}");

                        foreach (var group in curveTypes.Take(5))
                        {
                            Console.WriteLine($"  {group.Key}: {group.Count()}");
                        }
                    }

                    if (surfaces.Any())
                    {
                        var surfaceTypes = surfaces.GroupBy(s => s.EntityType).OrderByDescending(g => g.Count());
                        Console.WriteLine($"Surfaces: {surfaces.Count}");

                        foreach (var group in surfaceTypes.Take(5))
                        {
                            Console.WriteLine($"  {group.Key}: {group.Count()}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Prints nothing when there are no components and no relationships. With relationships it
        /// shows depth, hierarchy, usage and relationship types; with components only, it lists
        /// them.
        /// </summary>
        internal void DisplayAssemblyAnalysis()
        {
            var assembly = AnalyzeAssemblyWithGeometry();

            if (assembly.TotalComponents > 0 || assembly.TotalRelationships > 0)
            {
                Console.WriteLine($"\r\n=== ASSEMBLY ANALYSIS ===");
                Console.WriteLine($"\r\nComponents: {assembly.TotalComponents}");
                Console.WriteLine($"Assembly Relationships: {assembly.TotalRelationships}");

                if (assembly.TotalRelationships > 0)
                {
                    var depth = assembly.CalculateMaxDepth();
                    Console.WriteLine($"Maximum Assembly Depth: {depth}");

                    // Show assembly hierarchy
                    var topLevelAssemblies = assembly.GetTopLevelAssemblies();

                    if (topLevelAssemblies.Any())
                    {
                        Console.WriteLine($"\r\nAssembly Hierarchy:");
                        foreach (var topAssembly in topLevelAssemblies)
                        {
                            // Each top-level assembly starts its tree at depth 0.
                            DisplayAssemblyTree(topAssembly, assembly, 0);
                        }
                    }

                    // Show component usage
                    var componentCounts = assembly.GetComponentCounts();

                    if (componentCounts.Any())
                    {
                        Console.WriteLine($"\r\nComponent Usage Summary:");

                        // Only the eight most used component names are shown.
                        var sortedComponents = componentCounts.OrderByDescending(x => x.Value).Take(8);

                        foreach (var kvp in sortedComponents)
                        {
                            // The component is matched by name and the first match wins. A missing
                            // component or null HasGeometry prints "[no geometry]".
                            var component = assembly.Components.FirstOrDefault(c => c.Name == kvp.Key);
                            var geomStatus = component?.HasGeometry == true ? $" [{component.GeometryInfo}]" : " [no geometry]";

                            Console.WriteLine($"  {kvp.Key}: {kvp.Value} instances{geomStatus}");
                        }
                    }

                    // Show relationship types
                    var relationshipTypes = assembly.Relationships.GroupBy(r => r.RelationshipType).OrderByDescending(g => g.Count());

                    Console.WriteLine($"\r\nRelationship Types:");

                    foreach (var group in relationshipTypes)
                    {
                        Console.WriteLine($"  {group.Key}: {group.Count()}");
                    }
                }
                else if (assembly.TotalComponents > 0)
                {
                    Console.WriteLine($"\r\nStandalone Components:");

                    // At most 15 components are listed; with 20 the last line reads "... and 5
                    // more".
                    foreach (var component in assembly.Components.Take(15))
                    {
                        var geomStatus = component.HasGeometry ? $" [{component.GeometryInfo}]" : " [no geometry]";

                        Console.WriteLine("  " + component.Name + geomStatus);
                    }

                    if (assembly.Components.Count > 15)
                    {
                        Console.WriteLine($"  ... and {assembly.Components.Count - 15} more");
                    }
                }
            }
        }
    }
}
