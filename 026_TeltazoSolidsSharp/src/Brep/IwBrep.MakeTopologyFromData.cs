/*
 * Rebuilds the topology of this IwBrep from a flat IwBrepData record, whose entities refer to each
 * other by integer index into its arrays. It first sets the model tolerance from the vertex
 * extent. It then creates regions and shells, vertices, faces with paired faceuses and loopuses,
 * edges and edgeuses, and writes each new object back into its data entry (m_region, m_vertex,
 * m_face, m_loop, m_edge, m_edgeuse1/2) so later passes can turn indices into objects. Further
 * passes set radial edgeuse order, shell contents, loop cycles and composite faces and edges, and
 * can finally build per-face trim curves. The passes must run in this order because each reads
 * objects that an earlier one stored.
 */
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Brep
{
    public partial class IwBrep : IwTopology, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// The index lists stored in each data entry are passed, together with rAllAttributes, to
        /// CopyAttributesToObject. bAddAnalytics routes surfaces and curves through analytic
        /// conversion instead of a plain copy. bMakeTrimCurves enables the final per-face
        /// trim-curve pass.
        /// </summary>
        public void MakeTopologyFromData(IwBrepData pBrepData, IwTArray<IwAttribute> rAllAttributes, bool bMakeTrimCurves, bool bAddAnalytics)
		{
			// Scratch buffer with an initial capacity of 16. It is reused by every surface, curve
			// and trim-curve copy below to carry attributes from the data geometry to its copy.
			IwTArray<IwAttribute> sAttributes = new IwTArray<IwAttribute>(0x10);
            if (pBrepData.geometryShared)
            {
                for (int i = 0; i < pBrepData.trimCurves.Size; i++)
                {
                    IwCurve pClone;
                    pBrepData.trimCurves[i].Copy(out pClone);
                    pBrepData.trimCurves.Add(pClone);
                }
                for (int j = 0; j < pBrepData.curves.Size; j++)
                {
                    IwCurve pClone;
                    pBrepData.curves[j].Copy(out pClone);
                    pBrepData.curves.Add(pClone);
                }
                for (int k = 0; k < pBrepData.surfaces.Size; k++)
                {
                    IwSurface pClone;
                    pBrepData.surfaces[k].Copy(out pClone);
                    pBrepData.surfaces.Add(pClone);
                }
                pBrepData.geometryShared = false;
            }
            // Holds, for each shell created, the shells-array index it came from, plus 1000000
            // when the shell is the flipped side of a manifold pair. The shell-content pass reads
            // it in the order GetRegions and GetShells return shells, so the creation order here
            // must match that order.
            IwTArray<int> rRegionIndexOrdering = new IwTArray<int>();
            IwBrepData brepData = pBrepData;
            CopyAttributesToObject(this, brepData.attributeIndices, rAllAttributes);
            EditingEnabled = false;
            MakeComposites = brepData.makeComposites;
            bool bToleranceClamped = false;
            // The extent of all vertex points gives the model size that the tolerance is scaled
            // against. With no vertices it stays at its default value.
            IwExtent3d extent = default;
			for (int l = 0; l < brepData.vertices.Size; l++)
			{
				extent.AddPoint3d(brepData.vertices[l].m_point);
			}
			// dSize is the larger of the max dimensions of the extent's two corners. For example,
			// a box from (-5,0,0) to (100,20,3) gives max(5,100) = 100.
			double dSize = System.Math.Max(extent.Min.MaxDimension, extent.Max.MaxDimension);
            // A supplied tolerance is clamped into [dSize*1e-8, dSize*1e-4]. With dSize = 100 the
            // range is [1e-6, 0.01], so 0.05 becomes 0.01 and marks bToleranceClamped, 1e-9
            // becomes 1e-6, and 0.001 is kept.
            if (brepData.tolerance > 0.0)
            {
                if (brepData.tolerance > dSize * 0.0001)
                {
                    m_dTol = dSize * 0.0001;
                    bToleranceClamped = true;
                }
                else if (brepData.tolerance < dSize * 1E-08)
                {
                    m_dTol = dSize * 1E-08;
                }
                else
                {
                    m_dTol = brepData.tolerance;
                }
            }
            else
            {
                // With no positive tolerance supplied, it defaults to dSize*1e-5, for example
                // 0.001 when dSize = 100.
                m_dTol = dSize * 1E-05;
            }
            // Non-manifold data lists regions explicitly, and each region owns a contiguous slice
            // of shells starting at m_startShell.
            if (!brepData.manifold)
            {
                for (int regionIndex = 0; regionIndex < brepData.regions.Size; regionIndex++)
                {
                    IwRegionData regionData = brepData.regions[regionIndex];
                    // Data region 0 always maps onto the brep's existing infinite region rather
                    // than a new one.
                    if (regionIndex == 0)
                    {
                        regionData.m_region = m_pInfiniteRegion;
                    }
                    else
                    {
                        IwRegion newRegion = new IwRegion();
                        PostInsert(newRegion);
                        regionData.m_region = newRegion;
                    }
                    IwRegion region = regionData.m_region;
                    CopyAttributesToObject(region, regionData.m_attributes, rAllAttributes);
                    region.SetAllFlags(regionData.m_flags);
                    // Clearing the NotSelectable bit after SetAllFlags means the stored flags can
                    // never leave this region, or its shells, unselectable.
                    region.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                    region.UserIndex1 = regionData.m_userIndex1;
                    region.UserIndex2 = regionData.m_userIndex2;
                    region.IsVoidRegion = regionData.m_isVoidFlag;
                    for (int m = 0; m < regionData.m_numShells; m++)
                    {
                        IwShellData shellData = brepData.shells[regionData.m_startShell + m];
                        // A null shell entry is skipped without an ordering entry. This keeps
                        // rRegionIndexOrdering in step with the shells actually inserted.
                        if (shellData == null)
                        {
                            continue;
                        }

                        IwShell shell = new IwShell();
                        CopyAttributesToObject(shell, shellData.m_attributes, rAllAttributes);
                        shell.SetAllFlags(shellData.m_flags);
                        shell.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                        shell.UserIndex1 = shellData.m_userIndex1;
                        shell.UserIndex2 = shellData.m_userIndex2;
                        rRegionIndexOrdering.Add(regionData.m_startShell + m);
                        region.PostInsert(shell);
                        // Only the manifold branch creates a second, paired shell, so m_shell2 is
                        // null here.
                        shellData.m_shell1 = shell;
                        shellData.m_shell2 = null;
                        // Shell type 0, 1 or 2 sets both the shell type and the list type to
                        // faceuse, edgeuse or vertexuse. The list type later decides how the
                        // shell's contents are filled. Any other value asserts.
                        if (shellData.m_shellType == 0)
                        {
                            shell.m_tShellType = shell.m_tListType = IwTopologyType.IwFaceuse;
                        }
                        else if (shellData.m_shellType == 1)
                        {
                            shell.m_tShellType = shell.m_tListType = IwTopologyType.IwEdgeuse;
                        }
                        else if (shellData.m_shellType == 2)
                        {
                            shell.m_tShellType = shell.m_tListType = IwTopologyType.IwVertexuse;
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                    }
                }
            }
            else
            {
                // Manifold data must hold exactly one region, which describes the solid's
                // interior.
                if (brepData.regions.Size != 1)
                {
                    IwAssert.Fails();
                }
                IwRegionData regionData = brepData.regions[0];
                IwRegion region = new IwRegion();
                CopyAttributesToObject(region, regionData.m_attributes, rAllAttributes);
                // Unlike the non-manifold branch, this region and its shells keep whatever
                // NotSelectable bit the data carries.
                region.SetAllFlags(regionData.m_flags);
                region.UserIndex1 = regionData.m_userIndex1;
                region.UserIndex2 = regionData.m_userIndex2;
                PostInsert(region);
                regionData.m_region = region;
                IwAssert.IsTrue(brepData.shells.Size > 0);
                for (int shellIndex = 0; shellIndex < brepData.shells.Size; shellIndex++)
                {
                    IwShellData shellData = brepData.shells[shellIndex];
                    IwShell shell = new IwShell();
                    CopyAttributesToObject(shell, shellData.m_attributes, rAllAttributes);
                    shell.SetAllFlags(shellData.m_flags);
                    shell.UserIndex1 = shellData.m_userIndex1;
                    shell.UserIndex2 = shellData.m_userIndex2;
                    // Each data shell becomes two shells, one for each side of the boundary. shell
                    // goes into the infinite or a void region, and pairedShell goes into the solid
                    // region.
                    IwShell pairedShell = new IwShell();
                    // The ordering is built so that it lists the infinite region's shell, then all
                    // paired shells of the solid region, then each void region's shell. For three
                    // shells it grows [0,1000000], then [0,1000000,1000001,1], then
                    // [0,1000000,1000001,1000002,1,2]. Each paired shell is marked flipped.
                    if (shellIndex == 0)
                    {
                        rRegionIndexOrdering.Add(shellIndex);
                        rRegionIndexOrdering.Add(shellIndex + 1000000);
                    }
                    else
                    {
                        rRegionIndexOrdering.InsertAt(1 + shellIndex, shellIndex + 1000000);
                        rRegionIndexOrdering.Add(shellIndex);
                    }
                    shellData.m_shell1 = shell;
                    shellData.m_shell2 = pairedShell;
                    shell.m_tShellType = IwTopologyType.IwFaceuse;
                    pairedShell.m_tShellType = IwTopologyType.IwFaceuse;
                    // Shell 0 is the outer boundary: its outward side sits in the infinite region,
                    // which is marked void, and its inward side sits in the solid region.
                    if (shellIndex == 0)
                    {
                        m_pInfiniteRegion.PostInsert(shell);
                        region.PostInsert(pairedShell);
                        m_pInfiniteRegion.IsVoidRegion = true;
                        region.IsVoidRegion = false;
                        continue;
                    }

                    // Every further shell is a cavity, so it gets its own void region holding one
                    // side, while its paired side joins the solid region.
                    IwRegion voidRegion = new IwRegion();
                    voidRegion.IsVoidRegion = true;
                    PostInsert(voidRegion);
                    region.PostInsert(pairedShell);
                    voidRegion.PostInsert(shell);
                }
            }
            // Vertices must exist before faces, because vertex loops and edgeuses look them up
            // through vertexData.m_vertex.
            for (int vertexIndex = 0; vertexIndex < brepData.vertices.Size; vertexIndex++)
            {
                IwVertexData vertexData = brepData.vertices[vertexIndex];
                IwVertex vertex = new IwVertex();
                CopyAttributesToObject(vertex, vertexData.m_attributes, rAllAttributes);
                vertex.SetAllFlags(vertexData.m_flags);
                vertex.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                vertex.UserIndex1 = vertexData.m_userIndex1;
                vertex.UserIndex2 = vertexData.m_userIndex2;
                vertex.UniqueId = vertexData.m_uniqueId;
                AddToVertexListHead(vertex);
                vertex.Point = vertexData.m_point;
                // When the global tolerance was clamped, entity tolerances above m_dTol/1000 are
                // capped at m_dTol, and smaller ones are raised to m_dTol. With m_dTol = 0.01,
                // 0.02 becomes 0.01, 0.005 stays 0.005, and 1e-6 becomes 0.01. Without clamping,
                // the larger of the two values is always kept.
                if (bToleranceClamped && vertexData.m_tol > m_dTol / 1000.0)
                {
                    vertex.Tolerance = System.Math.Min(vertexData.m_tol, m_dTol);
                }
                else
                {
                    vertex.Tolerance = System.Math.Max(vertexData.m_tol, m_dTol);
                }
                vertexData.m_vertex = vertex;
            }
            for (int faceIndex = 0; faceIndex < brepData.faces.Size; faceIndex++)
            {
                IwFaceData faceData = brepData.faces[faceIndex];
                IwFace face = new IwFace();
                CopyAttributesToObject(face, faceData.m_attributes, rAllAttributes);
                face.SetAllFlags(faceData.m_flags);
                face.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                face.UserIndex1 = faceData.m_userIndex1;
                face.UserIndex2 = faceData.m_userIndex2;
                face.UniqueId = faceData.m_uniqueId;
                // Each face gets two faceuses, one per side. Only faceuse is stored on the face,
                // and mateFaceuse is reached through otherFaceuse.
                IwFaceuse faceuse = new IwFaceuse();
                IwFaceuse mateFaceuse = new IwFaceuse();
                faceData.m_face = face;
                IwSurface surface = brepData.surfaces[faceData.m_surface];
                // Surfaces are shared by index. The first face to use one makes a copy, moving the
                // source's attributes onto the copy. It then sets the source's owner to that copy,
                // so every later face with the same m_surface index takes the else branch and
                // reuses the copy.
                if (surface.SurfaceOwner == null)
                {
                    surface.GetAttributes(sAttributes);
                    for (int n = 0; n < sAttributes.Size; n++)
                    {
                        surface.RemoveAttribute(sAttributes[n], true);
                    }
                    IwSurface pClone;
                    if (bAddAnalytics)
                    {
                        surface.CopyAndAddAnalytics(out pClone);
                    }
                    else
                    {
                        surface.Copy(out pClone);
                    }
                    for (int n = 0; n < sAttributes.Size; n++)
                    {
                        pClone.AddAttribute(sAttributes[n]);
                    }
                    face.m_pSurface = pClone;
                    pClone.SetOwner(face);
                    surface.SetOwner(pClone);
                }
                else
                {
                    // A surface already claimed by an earlier face is shared rather than copied
                    // again.
                    face.m_pSurface = (IwSurface)surface.SurfaceOwner;
                    IwAssert.NotNull(face.m_pSurface);
                }
                face.m_bNaturalTrimming = faceData.m_naturalTrimming;
                face.m_vUVDomain = faceData.m_UVDomain;
                if (bToleranceClamped && faceData.m_tol > m_dTol / 1000.0)
                {
                    face.m_dTol = System.Math.Min(faceData.m_tol, m_dTol);
                }
                else
                {
                    face.m_dTol = System.Math.Max(faceData.m_tol, m_dTol);
                }
                AddToFaceListHead(face);
                face.m_pFU = faceuse;
                faceuse.face = face;
                mateFaceuse.face = face;
                faceuse.otherFaceuse = mateFaceuse;
                mateFaceuse.otherFaceuse = faceuse;
                faceuse.orientation = IwOrientationType.SameOrientation;
                mateFaceuse.orientation = IwOrientationType.OppositeOrientation;
                // A face's loops occupy a contiguous slice of brepData.loops starting at
                // m_startLoop. The loopuse goes on faceuse and the mate loopuse on mateFaceuse.
                for (int loopIndex = 0; loopIndex < faceData.m_numLoops; loopIndex++)
                {
                    IwLoopData loopData = brepData.loops[faceData.m_startLoop + loopIndex];
                    IwLoop loop = new IwLoop();
                    IwLoopuse loopuse = new IwLoopuse();
                    IwLoopuse mateLoopuse = new IwLoopuse();
                    loopData.m_loop = loop;
                    CopyAttributesToObject(loop, loopData.m_attributes, rAllAttributes);
                    loop.SetAllFlags(loopData.m_flags);
                    loop.UserIndex1 = loopData.m_userIndex1;
                    loop.UserIndex2 = loopData.m_userIndex2;
                    CopyAttributesToObject(loopuse, loopData.m_loopUseUpperAttributes, rAllAttributes);
                    CopyAttributesToObject(mateLoopuse, loopData.m_loopUseLowerAttributes, rAllAttributes);
                    loop.loopuse = loopuse;
                    loopuse.m_pLoop = loop;
                    mateLoopuse.m_pLoop = loop;
                    loopuse.m_pOtherLoopuse = mateLoopuse;
                    mateLoopuse.m_pOtherLoopuse = loopuse;
                    faceuse.PostInsert(loopuse);
                    mateFaceuse.PostInsert(mateLoopuse);
                    // The loop at index 0 of the face's slice gets SameOrientation on both
                    // loopuses, and every later loop gets OppositeOrientation.
                    if (loopIndex == 0)
                    {
                        loopuse.m_eOrientation = IwOrientationType.SameOrientation;
                        mateLoopuse.m_eOrientation = IwOrientationType.SameOrientation;
                    }
                    else
                    {
                        loopuse.m_eOrientation = IwOrientationType.OppositeOrientation;
                        mateLoopuse.m_eOrientation = IwOrientationType.OppositeOrientation;
                    }
                    loopuse.m_tListType = IwTopologyType.IwEdgeuse;
                    mateLoopuse.m_tListType = IwTopologyType.IwEdgeuse;
                    // A loop whose only edgeuse is of type 1 holds a vertexuse instead of
                    // edgeuses.
                    if (loopData.m_numEU == 1 && brepData.edgeuses[loopData.m_startEU].m_edgeUseType == 1)
                    {
                        loopuse.m_tListType = IwTopologyType.IwVertexuse;
                        mateLoopuse.m_tListType = IwTopologyType.IwVertexuse;
                    }
                    // For a vertex loop, each loopuse gets its own vertexuse on the same vertex.
                    // The type-1 edgeuse handling below asserts that the vertex then has exactly
                    // these two uses.
                    if (loopData.m_loopType == 1)
                    {
                        loopuse.m_tListType = IwTopologyType.IwVertexuse;
                        mateLoopuse.m_tListType = IwTopologyType.IwVertexuse;
                        IwVertex vertex = brepData.vertices[loopData.m_vertex].m_vertex;
                        IwVertexuse vertexuse = new IwVertexuse();
                        IwAssert.NotNull(vertexuse);
                        vertexuse.m_eTopologyType = IwTopologyType.IwLoopuse;
                        vertexuse.m_pOwner = loopuse;
                        loopuse.m_pChild = vertexuse;
                        vertex.PostInsert(vertexuse);
                        IwVertexuse mateVertexuse = new IwVertexuse();
                        IwAssert.NotNull(mateVertexuse);
                        mateVertexuse.m_eTopologyType = IwTopologyType.IwLoopuse;
                        mateVertexuse.m_pOwner = mateLoopuse;
                        mateLoopuse.m_pChild = mateVertexuse;
                        vertex.PostInsert(mateVertexuse);
                    }
                }
            }
            // Edges come after faces, so that edgeuses can later find both loops and edges through
            // their data entries.
            for (int edgeIndex = 0; edgeIndex < brepData.edges.Size; edgeIndex++)
            {
                IwEdgeData edgeData = brepData.edges[edgeIndex];
                IwEdge edge = new IwEdge();
                IwAssert.NotNull(edge);
                CopyAttributesToObject(edge, edgeData.m_attributes, rAllAttributes);
                edge.SetAllFlags(edgeData.m_flags);
                edge.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                edge.UserIndex1 = edgeData.m_userIndex1;
                edge.UserIndex2 = edgeData.m_userIndex2;
                edge.UniqueId = edgeData.m_uniqueId;
                IwCurve curve = brepData.curves[edgeData.m_curve];
                // Curves are shared by index in the same way as surfaces. The source's owner is
                // set to its copy, so later edges with the same m_curve reuse that copy.
                if (curve.Owner == null)
                {
                    IwCurve newCurve = null;
                    curve.GetAttributes(sAttributes);
                    for (int n = 0; n < sAttributes.Size; n++)
                    {
                        curve.RemoveAttribute(sAttributes[n], true);
                    }
                    // The analytic curve is kept only if it reproduces the source at both ends of
                    // the edge interval. A point with max dimension 1000 allows a gap of
                    // 1e-12*1001, about 1e-9. A larger gap disposes of the candidate.
                    if (bAddAnalytics && !curve.IsAnalytic)
                    {
                        curve.CreateAnalyticCurve(curve.NaturalInterval, out newCurve);
                        if (newCurve != null)
                        {
                            curve.Notify(IwNotifyOperation.CopyNotification, newCurve, null);
                            curve.EvaluatePoint(edgeData.m_interval.Min, out IwVector3d vPt);
                            newCurve.EvaluatePoint(edgeData.m_interval.Min, out IwVector3d vPt2);
                            if (vPt.DistanceBetween(vPt2) > 1E-12 * (1.0 + vPt.MaxDimension))
                            {
                                newCurve.Dispose();
                                newCurve = null;
                            }
                            if (newCurve != null)
                            {
                                curve.EvaluatePoint(edgeData.m_interval.Max, out vPt);
                                newCurve.EvaluatePoint(edgeData.m_interval.Max, out vPt2);
                                if (vPt.DistanceBetween(vPt2) > 1E-12 * (1.0 + vPt.MaxDimension))
                                {
                                    newCurve.Dispose();
                                    newCurve = null;
                                }
                            }
                        }
                    }
                    // A plain copy is used when analytics are off, the curve is already analytic,
                    // or the conversion failed or was rejected.
                    if (newCurve == null)
                    {
                        curve.Copy(out newCurve);
                    }
                    for (int n = 0; n < sAttributes.Size; n++)
                    {
                        newCurve.AddAttribute(sAttributes[n]);
                    }
                    edge.m_pCurve = newCurve;
                    newCurve.SetOwner(edge);
                    // Points the source at its copy so the else branch finds it for later edges.
                    curve.SetOwner(newCurve);
                }
                else
                {
                    edge.m_pCurve = (IwCurve)curve.Owner;
                }
                edge.m_vInterval = edgeData.m_interval;
                if (bToleranceClamped && edgeData.m_tol > m_dTol / 1000.0)
                {
                    edge.m_dTol = System.Math.Min(edgeData.m_tol, m_dTol);
                }
                else
                {
                    edge.m_dTol = System.Math.Max(edgeData.m_tol, m_dTol);
                }
                edgeData.m_edge = edge;
                AddToEdgeListHead(edge);
            }
            int vertexCount = brepData.vertices.Size;
            for (int edgeuseIndex = 0; edgeuseIndex < brepData.edgeuses.Size; edgeuseIndex++)
            {
                IwEUData edgeuseData = brepData.edgeuses[edgeuseIndex];
                // Clearing the output slots lets later passes treat a null m_edgeuse1 as an entry
                // that produced no edgeuse.
                edgeuseData.m_edgeuse1 = null;
                edgeuseData.m_edgeuse2 = null;
                edgeuseData.m_vertexuse1 = null;
                edgeuseData.m_vertexuse2 = null;
                // Type-3 entries create nothing, and every later pass skips them.
                if (edgeuseData.m_edgeUseType == 3)
                {
                    continue;
                }

                if (edgeuseData.m_edgeUseType == 2 && edgeuseData.m_shell > brepData.shells.Size)
                {
                    continue;
                }

                // A type-1 entry creates no edgeuse. It only records the two vertexuses that the
                // vertex-loop code placed on its vertex, in list order.
                if (edgeuseData.m_edgeUseType == 1)
                {
                    IwVertex vertex = brepData.vertices[edgeuseData.m_vertex].m_vertex;
                    IwAssert.IsTrue(vertex.ListCount == 2);
                    IwVertexuse firstVertexuse = (IwVertexuse)vertex.ListHead;
                    IwAssert.NotNull(firstVertexuse);
                    IwVertexuse secondVertexuse = (IwVertexuse)firstVertexuse.NextListNode;
                    IwAssert.NotNull(secondVertexuse);
                    edgeuseData.m_vertexuse1 = firstVertexuse;
                    edgeuseData.m_vertexuse2 = secondVertexuse;
                    continue;
                }

                IwEdgeData edgeData = brepData.edges[edgeuseData.m_edge];
                IwEdge edge = edgeData.m_edge;
                // Both edge end indices must fall inside the vertex array.
                if (edgeData.m_startVertex >= vertexCount || edgeData.m_endVertex >= vertexCount)
                {
                    IwAssert.Fails();
                }
                IwVertex startVertex = brepData.vertices[edgeData.m_startVertex].m_vertex;
                IwVertex endVertex = brepData.vertices[edgeData.m_endVertex].m_vertex;
                IwVertexuse vertexuse = new IwVertexuse();
                IwAssert.NotNull(vertexuse);
                IwVertexuse mateVertexuse = new IwVertexuse();
                IwAssert.NotNull(mateVertexuse);
                IwEdgeuse edgeuse = new IwEdgeuse();
                IwAssert.NotNull(edgeuse);
                IwEdgeuse mateEdgeuse = new IwEdgeuse();
                IwAssert.NotNull(mateEdgeuse);
                CopyAttributesToObject(edgeuse, edgeuseData.m_attributes, rAllAttributes);
                edgeuse.SetAllFlags(edgeuseData.m_flags);
                edgeuse.UserIndex1 = edgeuseData.m_userIndex1;
                edgeuse.UserIndex2 = edgeuseData.m_userIndex2;
                CopyAttributesToObject(mateEdgeuse, edgeuseData.m_mateAttributes, rAllAttributes);
                mateEdgeuse.SetAllFlags((ListNodeBitFlags)edgeuseData.m_mateFlags);
                mateEdgeuse.UserIndex1 = edgeuseData.m_mateUserIndex1;
                mateEdgeuse.UserIndex2 = edgeuseData.m_mateUserIndex2;
                // m_orientation decides which end gets which vertexuse. When true, vertexuse sits
                // on the start vertex and the mate on the end vertex; when false, the two are
                // swapped.
                if (edgeuseData.m_orientation)
                {
                    startVertex.PostInsert(vertexuse);
                    endVertex.PostInsert(mateVertexuse);
                }
                else
                {
                    startVertex.PostInsert(mateVertexuse);
                    endVertex.PostInsert(vertexuse);
                }
                // The same flag sets the order of the pair in the edge's edgeuse list. For
                // manifold data this order is kept, because the radial relinking below is skipped.
                if (edgeuseData.m_orientation)
                {
                    edge.PostInsert(edgeuse);
                    edge.PostInsert(mateEdgeuse);
                }
                else
                {
                    edge.PostInsert(mateEdgeuse);
                    edge.PostInsert(edgeuse);
                }
                edgeuse.m_pVU = vertexuse;
                vertexuse.m_eTopologyType = IwTopologyType.IwEdgeuse;
                vertexuse.m_pOwner = edgeuse;
                mateEdgeuse.m_pVU = mateVertexuse;
                mateVertexuse.m_eTopologyType = IwTopologyType.IwEdgeuse;
                mateVertexuse.m_pOwner = mateEdgeuse;
                edgeuse.m_pUVTrimCurve = null;
                mateEdgeuse.m_pUVTrimCurve = null;
                // A type-2 edgeuse belongs directly to a shell, and both sides point at that
                // shell's m_shell1.
                if (edgeuseData.m_edgeUseType == 2)
                {
                    IwShell shell = brepData.shells[edgeuseData.m_shell].m_shell1;
                    edgeuse.m_tEdgeuseType = IwTopologyType.IwShell;
                    edgeuse.m_pSorLU = shell;
                    mateEdgeuse.m_tEdgeuseType = IwTopologyType.IwShell;
                    mateEdgeuse.m_pSorLU = shell;
                }
                else
                {
                    // Otherwise the edgeuse belongs to the loop's loopuse, and the mate belongs to
                    // the paired loopuse on the other side.
                    IwLoopData loopData = brepData.loops[edgeuseData.m_loop];
                    IwLoop loop = loopData.m_loop;
                    edgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                    mateEdgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                    edgeuse.m_pSorLU = loop.loopuse;
                    mateEdgeuse.m_pSorLU = loop.loopuse.m_pOtherLoopuse;
                    // Only m_UVCurve values below 999999 are treated as a trim-curve index. Only
                    // the edgeuse, not its mate, gets the curve. Each reference makes its own
                    // copy, and the source's owner is not set.
                    if (edgeuseData.m_UVCurve < 999999)
                    {
                        IwCurve trimCurve = brepData.trimCurves[edgeuseData.m_UVCurve];
                        trimCurve.GetAttributes(sAttributes);
                        for (int n = 0; n < sAttributes.Size; n++)
                        {
                            trimCurve.RemoveAttribute(sAttributes[n], true);
                        }
                        IwCurve newTrimCurve = null;
                        if (bAddAnalytics && !trimCurve.IsAnalytic)
                        {
                            trimCurve.CreateAnalyticCurve(trimCurve.NaturalInterval, out newTrimCurve);
                        }
                        if (newTrimCurve == null)
                        {
                            trimCurve.Copy(out newTrimCurve);
                        }
                        for (int n = 0; n < sAttributes.Size; n++)
                        {
                            newTrimCurve.AddAttribute(sAttributes[n]);
                        }
                        edgeuse.m_pUVTrimCurve = newTrimCurve;
                        newTrimCurve.SetOwner(edgeuse);
                    }
                }
                edgeuseData.m_edgeuse1 = edgeuse;
                edgeuseData.m_edgeuse2 = mateEdgeuse;
                // The edgeuse facing the direction given by m_orientation gets SameOrientation,
                // and its mate gets OppositeOrientation.
                if (edgeuseData.m_orientation)
                {
                    edgeuse.m_eOrientation = IwOrientationType.SameOrientation;
                    mateEdgeuse.m_eOrientation = IwOrientationType.OppositeOrientation;
                }
                else
                {
                    mateEdgeuse.m_eOrientation = IwOrientationType.SameOrientation;
                    edgeuse.m_eOrientation = IwOrientationType.OppositeOrientation;
                }
            }
            // For non-manifold data, each loop-owned edgeuse pair is relinked radially around its
            // edge, using the stored next indices in place of the insertion order.
            for (int edgeuseIndex = 0; edgeuseIndex < brepData.edgeuses.Size; edgeuseIndex++)
            {
                IwEUData edgeuseData = brepData.edgeuses[edgeuseIndex];
                if (edgeuseData.m_edgeUseType == 3 || edgeuseData.m_edgeUseType == 2 || edgeuseData.m_edgeUseType == 1 || brepData.manifold)
                {
                    continue;
                }

                int nextIndex = edgeuseData.m_nextEU;
                IwEdgeuse nextEdgeuse;
                // A negative index n means the mate (m_edgeuse2) of entry -n-1, and a non-negative
                // index means m_edgeuse1 of that entry. For example, -1 gives the mate of entry 0,
                // and 3 gives the edgeuse of entry 3.
                if (nextIndex < 0)
                {
                    nextIndex = -nextIndex;
                    nextIndex--;
                    nextEdgeuse = brepData.edgeuses[nextIndex].m_edgeuse2;
                }
                else
                {
                    nextEdgeuse = brepData.edgeuses[nextIndex].m_edgeuse1;
                }
                // Links are set in both directions, so the radial list stays walkable forwards and
                // backwards.
                edgeuseData.m_edgeuse1.NextListNode = nextEdgeuse;
                nextEdgeuse.PreviousListNode = edgeuseData.m_edgeuse1;
                nextIndex = edgeuseData.m_mateNextEU;
                IwEdgeuse mateNextEdgeuse;
                if (nextIndex < 0)
                {
                    nextIndex = -nextIndex;
                    nextIndex--;
                    mateNextEdgeuse = brepData.edgeuses[nextIndex].m_edgeuse2;
                }
                else
                {
                    mateNextEdgeuse = brepData.edgeuses[nextIndex].m_edgeuse1;
                }
                edgeuseData.m_edgeuse2.NextListNode = mateNextEdgeuse;
                mateNextEdgeuse.PreviousListNode = edgeuseData.m_edgeuse2;
            }
            // Non-wire edges of non-manifold data get their list head from m_primEU, decoded with
            // the same negative-index rule.
            for (int edgeIndex = 0; edgeIndex < brepData.edges.Size; edgeIndex++)
            {
                IwEdgeData edgeData = brepData.edges[edgeIndex];
                IwEdge edge = edgeData.m_edge;
                if (!edge.IsWire() && !brepData.manifold)
                {
                    int headIndex = edgeData.m_primEU;
                    IwEdgeuse listHead;
                    if (headIndex < 0)
                    {
                        headIndex = -headIndex;
                        headIndex--;
                        listHead = brepData.edgeuses[headIndex].m_edgeuse2;
                    }
                    else
                    {
                        listHead = brepData.edgeuses[headIndex].m_edgeuse1;
                    }
                    edge.ListHead = listHead;
                }
            }
            // Fills shells with content. Regions and shells are walked in list order, consuming
            // rRegionIndexOrdering one entry per shell.
            IwTArray<IwRegion> regions = new IwTArray<IwRegion>();
            IwTArray<IwShell> shells = new IwTArray<IwShell>();
            GetRegions(regions);
            int orderingIndex = 0;
            for (int regionIndex = 0; regionIndex < regions.Size; regionIndex++)
            {
                regions[regionIndex].GetShells(shells);
                for (int shellIndex = 0; shellIndex < shells.Size; shellIndex++)
                {
                    bool bFlipped = false;
                    int dataIndex = rRegionIndexOrdering[orderingIndex++];
                    // Entries of 1000000 or more are the flipped side of a manifold pair.
                    // Subtracting the offset gives the real shell index, for example 1000002 maps
                    // to shell 2 with bFlipped set.
                    if (dataIndex >= 1000000)
                    {
                        bFlipped = true;
                        dataIndex -= 1000000;
                    }
                    IwShellData shellData = brepData.shells[dataIndex];
                    IwShell shell = shells[shellIndex];
                    // A vertex-type shell gets a fresh vertexuse on its vertex as its only
                    // content.
                    if (shell.m_tListType == IwTopologyType.IwVertexuse)
                    {
                        IwVertex vertex = brepData.vertices[shellData.m_vertex].m_vertex;
                        IwVertexuse vertexuse = new IwVertexuse();
                        IwAssert.NotNull(vertexuse);
                        vertexuse.m_eTopologyType = IwTopologyType.IwShell;
                        vertexuse.m_pOwner = shell;
                        shell.ListHead = vertexuse;
                        vertex.PostInsert(vertexuse);
                    }
                    else if (shell.m_tListType == IwTopologyType.IwEdgeuse)
                    {
                        IwEdgeData edgeData = brepData.edges[shellData.m_edge];
                        IwEdgeuse primaryEdgeuse = edgeData.m_edge.PrimaryEdgeuse;
                        shell.ListHead = primaryEdgeuse;
                    }
                    else
                    {
                        // A face-type shell takes a contiguous slice of faceuse records starting
                        // at m_faceuseStart. Each record names a face, and its orientation picks
                        // which side to insert.
                        for (int faceuseIndex = 0; faceuseIndex < shellData.m_numFaceuses; faceuseIndex++)
                        {
                            IwFaceuseData faceuseData = brepData.faceuses[faceuseIndex + shellData.m_faceuseStart];
                            IwFaceuse faceuse = brepData.faces[faceuseData.m_face].m_face.m_pFU;
                            IwFaceuse mateFaceuse = faceuse.otherFaceuse;
                            // The flipped side of a manifold pair uses the opposite faceuse of
                            // every face, so the two shells of a pair never share a faceuse.
                            if (bFlipped)
                            {
                                IwFaceuse swap = faceuse;
                                faceuse = mateFaceuse;
                                mateFaceuse = swap;
                            }
                            if (faceuseData.m_orientation)
                            {
                                shell.PostInsert(faceuse);
                                CopyAttributesToObject(faceuse, faceuseData.m_attributes, rAllAttributes);
                                faceuse.SetAllFlags(faceuseData.m_flags);
                                faceuse.UserIndex1 = faceuseData.m_userIndex1;
                                faceuse.UserIndex2 = faceuseData.m_userIndex2;
                            }
                            else
                            {
                                shell.PostInsert(mateFaceuse);
                                CopyAttributesToObject(mateFaceuse, faceuseData.m_attributes, rAllAttributes);
                                mateFaceuse.SetAllFlags(faceuseData.m_flags);
                                mateFaceuse.UserIndex1 = faceuseData.m_userIndex1;
                                mateFaceuse.UserIndex2 = faceuseData.m_userIndex2;
                            }
                        }
                    }
                }
            }
            // Links each loop's edgeuses into a cycle. Vertex loops are skipped because they hold
            // a vertexuse.
            for (int loopIndex = 0; loopIndex < brepData.loops.Size; loopIndex++)
            {
                IwLoopData loopData = brepData.loops[loopIndex];
                if (loopData.m_loopType == 1)
                {
                    continue;
                }

                // The predecessor of the first edgeuse is the last usable one in the loop's slice,
                // found by scanning backward past type-3 entries and entries that produced no
                // edgeuse.
                int lastIndex = loopData.m_startEU + loopData.m_numEU - 1;
                IwEdgeuse previousEdgeuse = null;
                IwEdgeuse previousMateEdgeuse = null;
                while (lastIndex > -1)
                {
                    IwEUData edgeuseData = brepData.edgeuses[lastIndex];
                    lastIndex--;
                    if (edgeuseData.m_edgeUseType != 3 && edgeuseData.m_edgeuse1 != null)
                    {
                        previousEdgeuse = edgeuseData.m_edgeuse1;
                        previousMateEdgeuse = edgeuseData.m_edgeuse2;
                        break;
                    }
                }
                if (previousEdgeuse == null)
                {
                    IwAssert.Fails();
                }
                bool bFirst = true;
                for (int k = 0; k < loopData.m_numEU; k++)
                {
                    IwEUData edgeuseData = brepData.edgeuses[loopData.m_startEU + k];
                    if (edgeuseData.m_edgeUseType == 3)
                    {
                        continue;
                    }

                    IwEdgeuse edgeuse = edgeuseData.m_edgeuse1;
                    IwEdgeuse mateEdgeuse = edgeuseData.m_edgeuse2;
                    // The first usable edgeuse becomes the loopuse's child, and its mate becomes
                    // the child of the mate loopuse.
                    if (bFirst)
                    {
                        bFirst = false;
                        ((IwLoopuse)edgeuse.m_pSorLU).m_pChild = edgeuse;
                        ((IwLoopuse)mateEdgeuse.m_pSorLU).m_pChild = mateEdgeuse;
                    }
                    // For the edgeuses A, B, C the start value is C, which yields C.CCW=A, A.CCW=B
                    // and B.CCW=C, a closed cycle. Mates are chained the other way round (C'.CW=A'
                    // and so on), so the mate loop runs in the opposite direction.
                    previousEdgeuse.m_pCCW = edgeuse;
                    edgeuse.m_pCW = previousEdgeuse;
                    previousMateEdgeuse.m_pCW = mateEdgeuse;
                    mateEdgeuse.m_pCCW = previousMateEdgeuse;
                    previousEdgeuse = edgeuse;
                    previousMateEdgeuse = mateEdgeuse;
                }
            }
            // Composite face data is a flat run: a total count, then for each composite its face
            // count followed by that many face indices. For example, [1, 3, 4, 7, 9] builds one
            // composite from faces 4, 7 and 9.
            if (brepData.compositeFaceData.Size > 0)
            {
                int position = 0;
                int cFaceCount = brepData.compositeFaceData[position];
                position++;
                for (int cFaceIndex = 0; cFaceIndex < cFaceCount; cFaceIndex++)
                {
                    int faceCount = brepData.compositeFaceData[position];
                    position++;
                    IwAssert.IsTrue(faceCount > 1);
                    // A composite is built from its first two faces, and the rest are added one by
                    // one. This is why each composite must list at least two faces.
                    IwCFace cFace = new IwCFace(brepData.faces[brepData.compositeFaceData[position]].m_face, brepData.faces[brepData.compositeFaceData[position + 1]].m_face);
                    IwAssert.NotNull(cFace);
                    AddToCFaceListHead(cFace);
                    position += 2;
                    for (int k = 2; k < faceCount; k++)
                    {
                        cFace.AddFace(brepData.faces[brepData.compositeFaceData[position]].m_face);
                        position++;
                    }
                }
            }
            // Composite edges use the same flat layout as composite faces, with indices into
            // brepData.edges.
            if (brepData.compositeEdgeData.Size > 0)
            {
                int position = 0;
                int cEdgeCount = brepData.compositeEdgeData[position];
                position++;
                for (int cEdgeIndex = 0; cEdgeIndex < cEdgeCount; cEdgeIndex++)
                {
                    int edgeCount = brepData.compositeEdgeData[position];
                    position++;
                    IwAssert.IsTrue(edgeCount > 1);
                    IwCEdge cEdge = new IwCEdge(brepData.edges[brepData.compositeEdgeData[position]].m_edge, brepData.edges[brepData.compositeEdgeData[position + 1]].m_edge);
                    IwAssert.NotNull(cEdge);
                    AddToCEdgeListHead(cEdge);
                    position += 2;
                    for (int k = 2; k < edgeCount; k++)
                    {
                        cEdge.AddEdge(brepData.edges[brepData.compositeEdgeData[position]].m_edge);
                        position++;
                    }
                }
            }
            // Trim curves are only built on request. Without it, the brep is left with just the
            // trim curves copied from the data.
            if (!bMakeTrimCurves)
            {
                return;
            }
            {
                IwTArray<IwFace> rFaces = new IwTArray<IwFace>();
                GetFaces(rFaces);
                double dMaxGap = 0.0;
                double dMaxSumOfUVGaps = 0.0;
                double dMaxUVLength = 0.0;
                double dTotalUVLength = 0.0;
                double dTotalUVLength2 = 0.0;
                double dTotalFrameLength = 0.0;
                for (int faceIndex = 0; faceIndex < rFaces.Size; faceIndex++)
                {
                    IwFace face = rFaces[faceIndex];
                    double pdFrameLength, pdMaxUVLength, pdTotalUVLength, pdMaxGap, pdSumOfClosureGaps, pdSumOfUVGaps;
                    try
                    {
                        face.CreateTrimCurves(true, null, null, out pdFrameLength, out pdMaxUVLength, out pdTotalUVLength, out pdMaxGap, out pdSumOfClosureGaps, out pdSumOfUVGaps);
                    }
                    catch
                    {
                        IwTArray<IwFace> rSplitFaces = new IwTArray<IwFace>();
                        IwTrimmingTools.SplitAtSeams(face.Tolerance, face, rSplitFaces, false);
                        face.CreateTrimCurves(true, null, null, out pdFrameLength, out pdMaxUVLength, out pdTotalUVLength, out pdMaxGap, out pdSumOfClosureGaps, out pdSumOfUVGaps);
                        for (int k = 0; k < rSplitFaces.Size; k++)
                        {
                            rSplitFaces[k].CreateTrimCurves(true, null, null, out pdFrameLength, out pdMaxUVLength, out pdTotalUVLength, out pdMaxGap, out pdSumOfClosureGaps, out pdSumOfUVGaps);
                        }
                    }
                    // Keeps the largest per-face UV length, gap and UV-gap sum, and running totals
                    // of UV and frame length, across all faces.
                    dMaxUVLength = System.Math.Max(dMaxUVLength, pdMaxUVLength);
                    dMaxGap = System.Math.Max(dMaxGap, pdMaxGap);
                    dMaxSumOfUVGaps = System.Math.Max(dMaxSumOfUVGaps, pdSumOfUVGaps);
                    dTotalUVLength += pdTotalUVLength;
                    dTotalUVLength2 += pdTotalUVLength;
                    dTotalFrameLength += pdFrameLength;
                }
            }
        }
	}
}
