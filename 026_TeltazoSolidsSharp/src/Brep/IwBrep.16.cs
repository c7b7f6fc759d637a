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
        public void MakeTopologyFromData(IwBrepData pBrepData, IwTArray<IwAttribute> rAllAttributes, bool bMakeTrimCurves, bool bAddAnalytics)
		{
			IwTArray<IwAttribute> sAttributes = new IwTArray<IwAttribute>(0x10);
            if (pBrepData.m_bCopyGeometry)
            {
                for (int i = 0; i < pBrepData.m_sTrimCurves.Size; i++)
                {
                    IwCurve pClone;
                    pBrepData.m_sTrimCurves[i].Copy(out pClone);
                    pBrepData.m_sTrimCurves.Add(pClone);
                }
                for (int j = 0; j < pBrepData.m_sCurves.Size; j++)
                {
                    IwCurve pClone;
                    pBrepData.m_sCurves[j].Copy(out pClone);
                    pBrepData.m_sCurves.Add(pClone);
                }
                for (int k = 0; k < pBrepData.m_sSurfaces.Size; k++)
                {
                    IwSurface pClone;
                    pBrepData.m_sSurfaces[k].Copy(out pClone);
                    pBrepData.m_sSurfaces.Add(pClone);
                }
                pBrepData.m_bCopyGeometry = false;
            }
            IwTArray<int> rRegionIndexOrdering = new IwTArray<int>();
            IwBrepData brepData = pBrepData;
            CopyAttributesToObject(this, brepData.attributeIndices, rAllAttributes);
            EditingEnabled = false;
            MakeComposites = brepData.m_bMakeComposites;
            bool bToleranceClamped = false;
            IwExtent3d extent = default;
			for (int l = 0; l < brepData.m_sVertices.Size; l++)
			{
				extent.AddPoint3d(brepData.m_sVertices[l].m_sPoint);
			}
			double dSize = System.Math.Max(extent.Min.MaxDimension, extent.Max.MaxDimension);
            if (brepData.m_dTolerance > 0.0)
            {
                if (brepData.m_dTolerance > dSize * 0.0001)
                {
                    m_dTol = dSize * 0.0001;
                    bToleranceClamped = true;
                }
                else if (brepData.m_dTolerance < dSize * 1E-08)
                {
                    m_dTol = dSize * 1E-08;
                }
                else
                {
                    m_dTol = brepData.m_dTolerance;
                }
            }
            else
            {
                m_dTol = dSize * 1E-05;
            }
            if (!brepData.m_bSimpleSolid)
            {
                for (int regionIndex = 0; regionIndex < brepData.m_sRegions.Size; regionIndex++)
                {
                    IwRegionData regionData = brepData.m_sRegions[regionIndex];
                    if (regionIndex == 0)
                    {
                        regionData.m_pRegion = m_pInfiniteRegion;
                    }
                    else
                    {
                        IwRegion newRegion = new IwRegion();
                        PostInsert(newRegion);
                        regionData.m_pRegion = newRegion;
                    }
                    IwRegion region = regionData.m_pRegion;
                    CopyAttributesToObject(region, regionData.m_attributes, rAllAttributes);
                    region.SetAllFlags(regionData.m_lFlags);
                    region.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                    region.UserIndex1 = regionData.m_lUserIndex1;
                    region.UserIndex2 = regionData.m_lUserIndex2;
                    region.IsVoidRegion = regionData.m_bIsVoid;
                    for (int m = 0; m < regionData.m_lShellCount; m++)
                    {
                        IwShellData shellData = brepData.m_sShells[regionData.m_lFirstShell + m];
                        if (shellData == null)
                        {
                            continue;
                        }

                        IwShell shell = new IwShell();
                        CopyAttributesToObject(shell, shellData.m_attributes, rAllAttributes);
                        shell.SetAllFlags(shellData.m_lFlags);
                        shell.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                        shell.UserIndex1 = shellData.m_lUserIndex1;
                        shell.UserIndex2 = shellData.m_lUserIndex2;
                        rRegionIndexOrdering.Add(regionData.m_lFirstShell + m);
                        region.PostInsert(shell);
                        shellData.m_pShell = shell;
                        shellData.m_pPairedShell = null;
                        if (shellData.m_lShellType == 0)
                        {
                            shell.m_tListType = IwTopologyType.IwFaceuse;
                        }
                        else if (shellData.m_lShellType == 1)
                        {
                            shell.m_tListType = IwTopologyType.IwEdgeuse;
                        }
                        else if (shellData.m_lShellType == 2)
                        {
                            shell.m_tListType = IwTopologyType.IwVertexuse;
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
                if (brepData.m_sRegions.Size != 1)
                {
                    IwAssert.Fails();
                }
                IwRegionData regionData = brepData.m_sRegions[0];
                IwRegion region = new IwRegion();
                CopyAttributesToObject(region, regionData.m_attributes, rAllAttributes);
                region.SetAllFlags(regionData.m_lFlags);
                region.UserIndex1 = regionData.m_lUserIndex1;
                region.UserIndex2 = regionData.m_lUserIndex2;
                PostInsert(region);
                regionData.m_pRegion = region;
                IwAssert.IsTrue(brepData.m_sShells.Size > 0);
                for (int shellIndex = 0; shellIndex < brepData.m_sShells.Size; shellIndex++)
                {
                    IwShellData shellData = brepData.m_sShells[shellIndex];
                    IwShell shell = new IwShell();
                    CopyAttributesToObject(shell, shellData.m_attributes, rAllAttributes);
                    shell.SetAllFlags(shellData.m_lFlags);
                    shell.UserIndex1 = shellData.m_lUserIndex1;
                    shell.UserIndex2 = shellData.m_lUserIndex2;
                    IwShell pairedShell = new IwShell();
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
                    shellData.m_pShell = shell;
                    shellData.m_pPairedShell = pairedShell;
                    shell.m_tListType = IwTopologyType.IwFaceuse;
                    pairedShell.m_tListType = IwTopologyType.IwFaceuse;
                    if (shellIndex == 0)
                    {
                        m_pInfiniteRegion.PostInsert(shell);
                        region.PostInsert(pairedShell);
                        m_pInfiniteRegion.IsVoidRegion = true;
                        region.IsVoidRegion = false;
                        continue;
                    }

                    IwRegion voidRegion = new IwRegion();
                    voidRegion.IsVoidRegion = true;
                    PostInsert(voidRegion);
                    region.PostInsert(pairedShell);
                    voidRegion.PostInsert(shell);
                }
            }
            for (int vertexIndex = 0; vertexIndex < brepData.m_sVertices.Size; vertexIndex++)
            {
                IwVertexData vertexData = brepData.m_sVertices[vertexIndex];
                IwVertex vertex = new IwVertex();
                CopyAttributesToObject(vertex, vertexData.m_attributes, rAllAttributes);
                vertex.SetAllFlags(vertexData.m_lFlags);
                vertex.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                vertex.UserIndex1 = vertexData.m_lUserIndex1;
                vertex.UserIndex2 = vertexData.m_lUserIndex2;
                vertex.UniqueId = vertexData.m_lUniqueId;
                AddToVertexListHead(vertex);
                vertex.Point = vertexData.m_sPoint;
                if (bToleranceClamped && vertexData.m_dTolerance > m_dTol / 1000.0)
                {
                    vertex.Tolerance = System.Math.Min(vertexData.m_dTolerance, m_dTol);
                }
                else
                {
                    vertex.Tolerance = System.Math.Max(vertexData.m_dTolerance, m_dTol);
                }
                vertexData.m_pVertex = vertex;
            }
            for (int faceIndex = 0; faceIndex < brepData.m_sFaces.Size; faceIndex++)
            {
                IwFaceData faceData = brepData.m_sFaces[faceIndex];
                IwFace face = new IwFace();
                CopyAttributesToObject(face, faceData.m_attributes, rAllAttributes);
                face.SetAllFlags(faceData.m_lFlags);
                face.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                face.UserIndex1 = faceData.m_lUserIndex1;
                face.UserIndex2 = faceData.m_lUserIndex2;
                face.UniqueId = faceData.m_lUniqueId;
                IwFaceuse faceuse = new IwFaceuse();
                IwFaceuse mateFaceuse = new IwFaceuse();
                faceData.m_pFace = face;
                IwSurface surface = brepData.m_sSurfaces[faceData.m_lSurfaceIndex];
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
                    face.m_pSurface = (IwSurface)surface.SurfaceOwner;
                    IwAssert.NotNull(face.m_pSurface);
                }
                face.m_bNaturalTrimming = faceData.m_bNaturalTrimming;
                face.m_vUVDomain = faceData.m_sUVDomain;
                if (bToleranceClamped && faceData.m_dTolerance > m_dTol / 1000.0)
                {
                    face.m_dTol = System.Math.Min(faceData.m_dTolerance, m_dTol);
                }
                else
                {
                    face.m_dTol = System.Math.Max(faceData.m_dTolerance, m_dTol);
                }
                AddToFaceListHead(face);
                face.m_pFU = faceuse;
                faceuse.face = face;
                mateFaceuse.face = face;
                faceuse.otherFaceuse = mateFaceuse;
                mateFaceuse.otherFaceuse = faceuse;
                faceuse.orientation = IwOrientationType.SameOrientation;
                mateFaceuse.orientation = IwOrientationType.OppositeOrientation;
                for (int loopIndex = 0; loopIndex < faceData.m_lLoopCount; loopIndex++)
                {
                    IwLoopData loopData = brepData.m_sLoops[faceData.m_lFirstLoop + loopIndex];
                    IwLoop loop = new IwLoop();
                    IwLoopuse loopuse = new IwLoopuse();
                    IwLoopuse mateLoopuse = new IwLoopuse();
                    loopData.m_pLoop = loop;
                    CopyAttributesToObject(loop, loopData.m_attributes, rAllAttributes);
                    loop.SetAllFlags(loopData.m_lFlags);
                    loop.UserIndex1 = loopData.m_lUserIndex1;
                    loop.UserIndex2 = loopData.m_lUserIndex2;
                    CopyAttributesToObject(loopuse, loopData.m_sLoopuseAttributes, rAllAttributes);
                    CopyAttributesToObject(mateLoopuse, loopData.m_sMateLoopuseAttributes, rAllAttributes);
                    loop.loopuse = loopuse;
                    loopuse.m_pLoop = loop;
                    mateLoopuse.m_pLoop = loop;
                    loopuse.m_pOtherLoopuse = mateLoopuse;
                    mateLoopuse.m_pOtherLoopuse = loopuse;
                    faceuse.PostInsert(loopuse);
                    mateFaceuse.PostInsert(mateLoopuse);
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
                    if (loopData.m_lEdgeuseCount == 1 && brepData.m_sEdgeuses[loopData.m_lFirstEdgeuse].m_lEdgeuseType == 1)
                    {
                        loopuse.m_tListType = IwTopologyType.IwVertexuse;
                        mateLoopuse.m_tListType = IwTopologyType.IwVertexuse;
                    }
                    if (loopData.m_lVertexLoop == 1)
                    {
                        loopuse.m_tListType = IwTopologyType.IwVertexuse;
                        mateLoopuse.m_tListType = IwTopologyType.IwVertexuse;
                        IwVertex vertex = brepData.m_sVertices[loopData.m_lVertexIndex].m_pVertex;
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
            for (int edgeIndex = 0; edgeIndex < brepData.m_sEdges.Size; edgeIndex++)
            {
                IwEdgeData edgeData = brepData.m_sEdges[edgeIndex];
                IwEdge edge = new IwEdge();
                IwAssert.NotNull(edge);
                CopyAttributesToObject(edge, edgeData.m_attributes, rAllAttributes);
                edge.SetAllFlags(edgeData.m_lFlags);
                edge.ClearFlag(ListNodeBitFlags.NotSelectableBitFlag);
                edge.UserIndex1 = edgeData.m_lUserIndex1;
                edge.UserIndex2 = edgeData.m_lUserIndex2;
                edge.UniqueId = edgeData.m_lUniqueId;
                IwCurve curve = brepData.m_sCurves[edgeData.m_lCurveIndex];
                if (curve.Owner == null)
                {
                    IwCurve newCurve = null;
                    curve.GetAttributes(sAttributes);
                    for (int n = 0; n < sAttributes.Size; n++)
                    {
                        curve.RemoveAttribute(sAttributes[n], true);
                    }
                    if (bAddAnalytics && !curve.IsAnalytic)
                    {
                        curve.CreateAnalyticCurve(curve.NaturalInterval, out newCurve);
                        if (newCurve != null)
                        {
                            curve.Notify(IwNotifyOperation.CopyNotification, newCurve, null);
                            curve.EvaluatePoint(edgeData.m_sInterval.Min, out IwVector3d vPt);
                            newCurve.EvaluatePoint(edgeData.m_sInterval.Min, out IwVector3d vPt2);
                            if (vPt.DistanceBetween(vPt2) > 1E-12 * (1.0 + vPt.MaxDimension))
                            {
                                newCurve.Dispose();
                                newCurve = null;
                            }
                            if (newCurve != null)
                            {
                                curve.EvaluatePoint(edgeData.m_sInterval.Max, out vPt);
                                newCurve.EvaluatePoint(edgeData.m_sInterval.Max, out vPt2);
                                if (vPt.DistanceBetween(vPt2) > 1E-12 * (1.0 + vPt.MaxDimension))
                                {
                                    newCurve.Dispose();
                                    newCurve = null;
                                }
                            }
                        }
                    }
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
                    curve.SetOwner(newCurve);
                }
                else
                {
                    edge.m_pCurve = (IwCurve)curve.Owner;
                }
                edge.m_vInterval = edgeData.m_sInterval;
                if (bToleranceClamped && edgeData.m_dTolerance > m_dTol / 1000.0)
                {
                    edge.m_dTol = System.Math.Min(edgeData.m_dTolerance, m_dTol);
                }
                else
                {
                    edge.m_dTol = System.Math.Max(edgeData.m_dTolerance, m_dTol);
                }
                edgeData.m_pEdge = edge;
                AddToEdgeListHead(edge);
            }
            int vertexCount = brepData.m_sVertices.Size;
            for (int edgeuseIndex = 0; edgeuseIndex < brepData.m_sEdgeuses.Size; edgeuseIndex++)
            {
                IwEdgeuseData edgeuseData = brepData.m_sEdgeuses[edgeuseIndex];
                edgeuseData.m_pEdgeuse = null;
                edgeuseData.m_pMateEdgeuse = null;
                edgeuseData.m_pVertexuse = null;
                edgeuseData.m_pMateVertexuse = null;
                if (edgeuseData.m_lEdgeuseType == 3)
                {
                    continue;
                }

                if (edgeuseData.m_lEdgeuseType == 2 && edgeuseData.m_lShellIndex > brepData.m_sShells.Size)
                {
                    continue;
                }

                if (edgeuseData.m_lEdgeuseType == 1)
                {
                    IwVertex vertex = brepData.m_sVertices[edgeuseData.m_lVertexIndex].m_pVertex;
                    IwAssert.IsTrue(vertex.ListCount == 2);
                    IwVertexuse firstVertexuse = (IwVertexuse)vertex.ListHead;
                    IwAssert.NotNull(firstVertexuse);
                    IwVertexuse secondVertexuse = (IwVertexuse)firstVertexuse.NextListNode;
                    IwAssert.NotNull(secondVertexuse);
                    edgeuseData.m_pVertexuse = firstVertexuse;
                    edgeuseData.m_pMateVertexuse = secondVertexuse;
                    continue;
                }

                IwEdgeData edgeData = brepData.m_sEdges[edgeuseData.m_lEdgeIndex];
                IwEdge edge = edgeData.m_pEdge;
                if (edgeData.m_lStartVertex >= vertexCount || edgeData.m_lEndVertex >= vertexCount)
                {
                    IwAssert.Fails();
                }
                IwVertex startVertex = brepData.m_sVertices[edgeData.m_lStartVertex].m_pVertex;
                IwVertex endVertex = brepData.m_sVertices[edgeData.m_lEndVertex].m_pVertex;
                IwVertexuse vertexuse = new IwVertexuse();
                IwAssert.NotNull(vertexuse);
                IwVertexuse mateVertexuse = new IwVertexuse();
                IwAssert.NotNull(mateVertexuse);
                IwEdgeuse edgeuse = new IwEdgeuse();
                IwAssert.NotNull(edgeuse);
                IwEdgeuse mateEdgeuse = new IwEdgeuse();
                IwAssert.NotNull(mateEdgeuse);
                CopyAttributesToObject(edgeuse, edgeuseData.m_attributes, rAllAttributes);
                edgeuse.SetAllFlags(edgeuseData.m_lFlags);
                edgeuse.UserIndex1 = edgeuseData.m_lUserIndex1;
                edgeuse.UserIndex2 = edgeuseData.m_lUserIndex2;
                CopyAttributesToObject(mateEdgeuse, edgeuseData.m_sMateAttributes, rAllAttributes);
                mateEdgeuse.SetAllFlags((ListNodeBitFlags)edgeuseData.m_lMateFlags);
                mateEdgeuse.UserIndex1 = edgeuseData.m_lMateUserIndex1;
                mateEdgeuse.UserIndex2 = edgeuseData.m_lMateUserIndex2;
                if (edgeuseData.m_bSameOrientation)
                {
                    startVertex.PostInsert(vertexuse);
                    endVertex.PostInsert(mateVertexuse);
                }
                else
                {
                    startVertex.PostInsert(mateVertexuse);
                    endVertex.PostInsert(vertexuse);
                }
                if (edgeuseData.m_bSameOrientation)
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
                if (edgeuseData.m_lEdgeuseType == 2)
                {
                    IwShell shell = brepData.m_sShells[edgeuseData.m_lShellIndex].m_pShell;
                    edgeuse.m_tEdgeuseType = IwTopologyType.IwShell;
                    edgeuse.m_pSorLU = shell;
                    mateEdgeuse.m_tEdgeuseType = IwTopologyType.IwShell;
                    mateEdgeuse.m_pSorLU = shell;
                }
                else
                {
                    IwLoopData loopData = brepData.m_sLoops[edgeuseData.m_lLoopIndex];
                    IwLoop loop = loopData.m_pLoop;
                    edgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                    mateEdgeuse.m_tEdgeuseType = IwTopologyType.IwLoopuse;
                    edgeuse.m_pSorLU = loop.loopuse;
                    mateEdgeuse.m_pSorLU = loop.loopuse.m_pOtherLoopuse;
                    if (edgeuseData.m_lTrimCurveIndex < 999999)
                    {
                        IwCurve trimCurve = brepData.m_sTrimCurves[edgeuseData.m_lTrimCurveIndex];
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
                edgeuseData.m_pEdgeuse = edgeuse;
                edgeuseData.m_pMateEdgeuse = mateEdgeuse;
                if (edgeuseData.m_bSameOrientation)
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
            for (int edgeuseIndex = 0; edgeuseIndex < brepData.m_sEdgeuses.Size; edgeuseIndex++)
            {
                IwEdgeuseData edgeuseData = brepData.m_sEdgeuses[edgeuseIndex];
                if (edgeuseData.m_lEdgeuseType == 3 || edgeuseData.m_lEdgeuseType == 2 || edgeuseData.m_lEdgeuseType == 1 || brepData.m_bSimpleSolid)
                {
                    continue;
                }

                int nextIndex = edgeuseData.m_lNextEdgeuse;
                IwEdgeuse nextEdgeuse;
                if (nextIndex < 0)
                {
                    nextIndex = -nextIndex;
                    nextIndex--;
                    nextEdgeuse = brepData.m_sEdgeuses[nextIndex].m_pMateEdgeuse;
                }
                else
                {
                    nextEdgeuse = brepData.m_sEdgeuses[nextIndex].m_pEdgeuse;
                }
                edgeuseData.m_pEdgeuse.NextListNode = nextEdgeuse;
                nextEdgeuse.PreviousListNode = edgeuseData.m_pEdgeuse;
                nextIndex = edgeuseData.m_lMateNextEdgeuse;
                IwEdgeuse mateNextEdgeuse;
                if (nextIndex < 0)
                {
                    nextIndex = -nextIndex;
                    nextIndex--;
                    mateNextEdgeuse = brepData.m_sEdgeuses[nextIndex].m_pMateEdgeuse;
                }
                else
                {
                    mateNextEdgeuse = brepData.m_sEdgeuses[nextIndex].m_pEdgeuse;
                }
                edgeuseData.m_pMateEdgeuse.NextListNode = mateNextEdgeuse;
                mateNextEdgeuse.PreviousListNode = edgeuseData.m_pMateEdgeuse;
            }
            for (int edgeIndex = 0; edgeIndex < brepData.m_sEdges.Size; edgeIndex++)
            {
                IwEdgeData edgeData = brepData.m_sEdges[edgeIndex];
                IwEdge edge = edgeData.m_pEdge;
                if (!edge.IsWire() && !brepData.m_bSimpleSolid)
                {
                    int headIndex = edgeData.m_lFirstEdgeuse;
                    IwEdgeuse listHead;
                    if (headIndex < 0)
                    {
                        headIndex = -headIndex;
                        headIndex--;
                        listHead = brepData.m_sEdgeuses[headIndex].m_pMateEdgeuse;
                    }
                    else
                    {
                        listHead = brepData.m_sEdgeuses[headIndex].m_pEdgeuse;
                    }
                    edge.ListHead = listHead;
                }
            }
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
                    if (dataIndex >= 1000000)
                    {
                        bFlipped = true;
                        dataIndex -= 1000000;
                    }
                    IwShellData shellData = brepData.m_sShells[dataIndex];
                    IwShell shell = shells[shellIndex];
                    if (shell.m_tListType == IwTopologyType.IwVertexuse)
                    {
                        IwVertex vertex = brepData.m_sVertices[shellData.m_lVertexIndex].m_pVertex;
                        IwVertexuse vertexuse = new IwVertexuse();
                        IwAssert.NotNull(vertexuse);
                        vertexuse.m_eTopologyType = IwTopologyType.IwShell;
                        vertexuse.m_pOwner = shell;
                        shell.ListHead = vertexuse;
                        vertex.PostInsert(vertexuse);
                    }
                    else if (shell.m_tListType == IwTopologyType.IwEdgeuse)
                    {
                        IwEdgeData edgeData = brepData.m_sEdges[shellData.m_lEdgeIndex];
                        IwEdgeuse primaryEdgeuse = edgeData.m_pEdge.PrimaryEdgeuse;
                        shell.ListHead = primaryEdgeuse;
                    }
                    else
                    {
                        for (int faceuseIndex = 0; faceuseIndex < shellData.m_lFaceuseCount; faceuseIndex++)
                        {
                            IwFaceuseData faceuseData = brepData.m_sFaceuses[faceuseIndex + shellData.m_lFirstFaceuse];
                            IwFaceuse faceuse = brepData.m_sFaces[faceuseData.m_lFaceIndex].m_pFace.m_pFU;
                            IwFaceuse mateFaceuse = faceuse.otherFaceuse;
                            if (bFlipped)
                            {
                                IwFaceuse swap = faceuse;
                                faceuse = mateFaceuse;
                                mateFaceuse = swap;
                            }
                            if (faceuseData.m_bSameOrientation)
                            {
                                shell.PostInsert(faceuse);
                                CopyAttributesToObject(faceuse, faceuseData.m_attributes, rAllAttributes);
                                faceuse.SetAllFlags(faceuseData.m_lFlags);
                                faceuse.UserIndex1 = faceuseData.m_lUserIndex1;
                                faceuse.UserIndex2 = faceuseData.m_lUserIndex2;
                            }
                            else
                            {
                                shell.PostInsert(mateFaceuse);
                                CopyAttributesToObject(mateFaceuse, faceuseData.m_attributes, rAllAttributes);
                                mateFaceuse.SetAllFlags(faceuseData.m_lFlags);
                                mateFaceuse.UserIndex1 = faceuseData.m_lUserIndex1;
                                mateFaceuse.UserIndex2 = faceuseData.m_lUserIndex2;
                            }
                        }
                    }
                }
            }
            for (int loopIndex = 0; loopIndex < brepData.m_sLoops.Size; loopIndex++)
            {
                IwLoopData loopData = brepData.m_sLoops[loopIndex];
                if (loopData.m_lVertexLoop == 1)
                {
                    continue;
                }

                int lastIndex = loopData.m_lFirstEdgeuse + loopData.m_lEdgeuseCount - 1;
                IwEdgeuse previousEdgeuse = null;
                IwEdgeuse previousMateEdgeuse = null;
                while (lastIndex > -1)
                {
                    IwEdgeuseData edgeuseData = brepData.m_sEdgeuses[lastIndex];
                    lastIndex--;
                    if (edgeuseData.m_lEdgeuseType != 3 && edgeuseData.m_pEdgeuse != null)
                    {
                        previousEdgeuse = edgeuseData.m_pEdgeuse;
                        previousMateEdgeuse = edgeuseData.m_pMateEdgeuse;
                        break;
                    }
                }
                if (previousEdgeuse == null)
                {
                    IwAssert.Fails();
                }
                bool bFirst = true;
                for (int k = 0; k < loopData.m_lEdgeuseCount; k++)
                {
                    IwEdgeuseData edgeuseData = brepData.m_sEdgeuses[loopData.m_lFirstEdgeuse + k];
                    if (edgeuseData.m_lEdgeuseType == 3)
                    {
                        continue;
                    }

                    IwEdgeuse edgeuse = edgeuseData.m_pEdgeuse;
                    IwEdgeuse mateEdgeuse = edgeuseData.m_pMateEdgeuse;
                    if (bFirst)
                    {
                        bFirst = false;
                        ((IwLoopuse)edgeuse.m_pSorLU).m_pChild = edgeuse;
                        ((IwLoopuse)mateEdgeuse.m_pSorLU).m_pChild = mateEdgeuse;
                    }
                    previousEdgeuse.m_pCCW = edgeuse;
                    edgeuse.m_pCW = previousEdgeuse;
                    previousMateEdgeuse.m_pCW = mateEdgeuse;
                    mateEdgeuse.m_pCCW = previousMateEdgeuse;
                    previousEdgeuse = edgeuse;
                    previousMateEdgeuse = mateEdgeuse;
                }
            }
            if (brepData.m_sCFaceData.Size > 0)
            {
                int position = 0;
                int cFaceCount = brepData.m_sCFaceData[position];
                position++;
                for (int cFaceIndex = 0; cFaceIndex < cFaceCount; cFaceIndex++)
                {
                    int faceCount = brepData.m_sCFaceData[position];
                    position++;
                    IwAssert.IsTrue(faceCount > 1);
                    IwCFace cFace = new IwCFace(brepData.m_sFaces[brepData.m_sCFaceData[position]].m_pFace, brepData.m_sFaces[brepData.m_sCFaceData[position + 1]].m_pFace);
                    IwAssert.NotNull(cFace);
                    AddToCFaceListHead(cFace);
                    position += 2;
                    for (int k = 2; k < faceCount; k++)
                    {
                        cFace.AddFace(brepData.m_sFaces[brepData.m_sCFaceData[position]].m_pFace);
                        position++;
                    }
                }
            }
            if (brepData.m_sCEdgeData.Size > 0)
            {
                int position = 0;
                int cEdgeCount = brepData.m_sCEdgeData[position];
                position++;
                for (int cEdgeIndex = 0; cEdgeIndex < cEdgeCount; cEdgeIndex++)
                {
                    int edgeCount = brepData.m_sCEdgeData[position];
                    position++;
                    IwAssert.IsTrue(edgeCount > 1);
                    IwCEdge cEdge = new IwCEdge(brepData.m_sEdges[brepData.m_sCEdgeData[position]].m_pEdge, brepData.m_sEdges[brepData.m_sCEdgeData[position + 1]].m_pEdge);
                    IwAssert.NotNull(cEdge);
                    AddToCEdgeListHead(cEdge);
                    position += 2;
                    for (int k = 2; k < edgeCount; k++)
                    {
                        cEdge.AddEdge(brepData.m_sEdges[brepData.m_sCEdgeData[position]].m_pEdge);
                        position++;
                    }
                }
            }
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
