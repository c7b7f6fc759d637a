/*
 * Collects parameter splits along UV edges that run parallel to a parameter axis, and handles the
 * poly-edge and vertex bookkeeping that tessellation needs. IsoEdgeSubdivide fits a line to an
 * edge's UV trim curve, asks FindIsoLineSplits for break parameters from the face's surface cache,
 * and passes them to ClampAndSplitPolyEdge. UV and 3D poly edges point at each other through their
 * aux data; Link3DAndUVPolyEdges sets that link and GetRadialPolyEdge2d follows it. State shared
 * across calls includes the static scratch arrays, m_objectMap (Brep vertex to mesh vertex),
 * m_faceCaches and the working 3D poly Brep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
namespace Teltazo.SolidsSharp.BrepOperations{
  #pragma warning disable 1591
  #pragma warning disable 1570
  /// <summary>
  /// Tessellates Breps to strips of triangles approximating the original surface.
  /// </summary>
  public partial class IwTess : IwAObject{
    public void FindIsoLineSplits(IwPolyEdge pEdge, IwTessSrfCache pSurfaceCache, IwVector3d crLinePoint, IwVector3d crLineVector, IwExtent1d crLineInterval, IwTArray<double> rTSplits){
      // The scratch list is static and created on first use, so every instance and every call
      // reuses the same node buffer.
      if(s_intScratch1==null){
        s_intScratch1=new IwTArray<int>(256);
      }
      // This is the far end of the UV segment, crLinePoint + crLineVector; only the cache-tree
      // branch uses it, to size the search box.
      double dX0002=crLinePoint.x+crLineVector.x;
      double dY0002=crLinePoint.y+crLineVector.y;
      IwVector2d c0006=new IwVector2d(dX0002, dY0002);
      // The interval ends always go in first, so a result with only two entries means no interior
      // split was found.
      my_insert_sorted_breaks(rTSplits, crLineInterval.Min);
      my_insert_sorted_breaks(rTSplits, crLineInterval.Max);
      if(TessellationAlgorithm==IwTessAlgorithmType.IW_TAT_OPTIMAL_DOMAIN_SPLIT_DENSITY){
        var breaks=new IwTArray<double>(64);
        IwFace pFace=pSurfaceCache.GetFace();
        // When the line runs mostly along y, each surface break is used as a y value on the line's
        // own x. Its projection fraction along the line is then mapped into crLineInterval.
        // Fractions within 0.01 of either end are dropped, because the ends are already present.
        if(System.Math.Abs(crLineVector.x)<System.Math.Abs(crLineVector.y)){
          pFace.Surface.FindTessellationSplits(IwSrfParamType.UDirection, pFace.UVDomain, 0.0, 0.0, pSurfaceCache.Tolerances.MaximumSideLength3D, 0.0, breaks);
          for(int i=0; i<breaks.Size;i++){
            IwVector3d vPt=new IwVector3d(crLinePoint.x, breaks[i], 0.0);
            IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, vPt, out double scalar1);
            if(scalar1>0.01 && scalar1<0.99){
              my_insert_sorted_breaks(rTSplits, crLineInterval.Evaluate(scalar1));
            }
          }
        } else{
          // This is the same projection with the roles of x and y swapped, for lines that run
          // mostly along x.
          pFace.Surface.FindTessellationSplits(IwSrfParamType.VDirection, pFace.UVDomain, 0.0, 0.0, pSurfaceCache.Tolerances.MaximumSideLength3D, 0.0, breaks);
          for(int i=0; i<breaks.Size;i++){
            IwVector3d vPt=new IwVector3d(breaks[i], crLinePoint.y, 0.0);
            IwGeometryUtilities.LineClosestPoint(crLinePoint, crLineVector, vPt, out double scalar2);
            if(scalar2>0.01 && scalar2<0.99){
              my_insert_sorted_breaks(rTSplits, crLineInterval.Evaluate(scalar2));
            }
          }
        }
      } else{
        IwTArray<int> pNodeList = s_intScratch1;
        IwExtent2d pUVExtentLine=new IwExtent2d(new IwVector2d(crLinePoint));
        pUVExtentLine.AddPoint2d(c0006);
        // A line parallel to an axis gives a box of zero width, so the box is widened by 1e-6 on
        // each side to still overlap the cache nodes it lies on.
        pUVExtentLine.ExpandAbsolute(1e-06, 1e-06);
        pSurfaceCache.FindUVNodes(pUVExtentLine, pNodeList);
        IwTreeLightRef<int> pTree=pSurfaceCache.Tree;
        for(int i=0;i<pNodeList.Size;i++){
          int idxNode=pNodeList[i];
          // Only leaf nodes (no first child) carry block or domain data.
          if(pTree.GetChild1OfNode(idxNode)==-1){
            int nData=pTree.GetNodeData(idxNode);
            if(pSurfaceCache.IsAuxImplicitBlock(nData)){
              IwImplicitSubdivisionBlock pBlock=pSurfaceCache.m_sImplicitBlocks[pSurfaceCache.GetAuxImplicitBlockIndex(nData)];
              // A line with zero x direction moves only in y, so the block's V splits are the ones
              // it crosses. The fraction solves point.y + t*vector.y = split. Example: point.y 0,
              // vector.y 2, split 0.5 gives t 0.25. The loop stops one short of the last split.
              if(IwMath.IsZero(crLineVector.x)){
                for(int j=0; j<pBlock.m_pVSplits.Size-1;j++){
                  double dbU=(pBlock.m_pVSplits[j]-crLinePoint.y)/crLineVector.y;
                  double loc_split=crLineInterval.Evaluate(dbU);
                  my_insert_sorted_breaks(rTSplits, loc_split);
                }
              }else{
                for(int j=0;j<pBlock.m_pUSplits.Size-1;j++){
                  double dbU=(pBlock.m_pUSplits[j]-crLinePoint.x)/crLineVector.x;
                  double loc_split=crLineInterval.Evaluate(dbU);
                  my_insert_sorted_breaks(rTSplits, loc_split);
                }
              }
            } else{
              // For a plain leaf, only the low corner of its domain in the line's varying
              // coordinate becomes a split. The same point + t*vector solve is used, and the
              // result is not range-checked here.
              IwExtent2d pDomain=pSurfaceCache.GetAuxUVDomain(nData);
              double dbU0;
              if(IwMath.IsZero(crLineVector.x)){
                double dbIU=pDomain.Min.y;
                dbU0=(dbIU-crLinePoint.y)/crLineVector.y;
              } else{
                double dbIU=pDomain.Min.x;
                dbU0=(dbIU-crLinePoint.x)/crLineVector.x;
              }
              double loc_split=crLineInterval.Evaluate(dbU0);
              my_insert_sorted_breaks(rTSplits, loc_split);
            }
          }
        }
      }
    }
    /// <summary>
    /// Returns the mesh vertex for a 2D poly vertex. UserIndex1 indexes all four input arrays in
    /// parallel. Brep vertices map to one shared mesh vertex through m_objectMap, so faces that meet at a
    /// corner reuse it. A null Brep vertex always gets a fresh, unshared mesh vertex.
    /// </summary>
    public void GetOrCreateVertex(IwPolyVertex pVertexIn2D, IwTArray<IwVector3d> cr3DPoints, IwTArray<IwVector2d> crUVPoints, IwTArray<IwVector3d> cr3DNormals, IwTArray<IwVertex> crBrepVertices, bool bCreateNewUVVertex, out IwPolyVertex rpNew3DVertex, out IwPolyVertAuxData rpNewVertexAux){
      int nUserIndex=pVertexIn2D.UserIndex1;
      IwVertex pVertex=crBrepVertices[nUserIndex];
      IwPolyVertex pPolyVertex=null;
      if(pVertex!=null){
        if(m_objectMap.TryGetValue(pVertex, out var temp1)){
          pPolyVertex=temp1 as IwPolyVertex;
        }
      }
      if(pPolyVertex==null){
        // No shared vertex exists yet, so a new one is made at the 3D point within the work Brep's
        // tolerance and appended to its vertex list. It is registered in m_objectMap only when a
        // Brep vertex exists to key it.
        pPolyVertex=IwPolyVertex.Recycle(cr3DPoints[nUserIndex], m_pWorkPolyBrep.Tolerance);
        m_pWorkPolyBrep.VertexListHead.PostInsert(pPolyVertex);
        if(pVertex!=null){
          m_objectMap.Add(pVertex, pPolyVertex);
        }
      }
      // The aux record is new on every call even when the vertex is shared, so each face keeps its
      // own normal and UV at a common corner.
      IwPolyVertAuxData pVertexAux=new IwPolyVertAuxData();
      IwAssert.NotNull(pVertexAux);
      pVertexAux.m_vNormal=cr3DNormals[nUserIndex];
      pVertexAux.m_vUV=crUVPoints[nUserIndex];
      rpNew3DVertex=pPolyVertex;
      rpNewVertexAux=pVertexAux;
    }
    /// <summary>
    /// Returns the UV poly Brep held in the face's cache, or null when the stored cache is null.
    /// </summary>
    public IwPolyBrep GetPolyBrepOfFace(IwFace pFace){
      IwTessSrfCache pCache=m_faceCaches[pFace];
      if(pCache==null){
        return null;
      }
      return pCache.m_pUVPolyBrep;
    }
    /// <summary>
    /// Finds the matching UV edge on the neighbouring face. It goes from the UV edge to its 3D
    /// edge, to the 3D radial, then through the edgeuse's radial face to that face's UV poly Brep.
    /// There it does a linear scan for the UV edge whose aux data is that radial 3D edge. It
    /// returns null when any step along this path is missing.
    /// </summary>
    public IwPolyEdge GetRadialPolyEdge2d(IwPolyEdge polyEdge2d){
      IwTArray<IwPolyEdge> pEdges=new IwTArray<IwPolyEdge>();
      IwPolyEdge polyEdge3d=(polyEdge2d.AuxillaryEdgeData as IwPolyEdge).Radial;
      IwEdgeuse pEdgeuse2d=GetEdgeuseOfUVPolyEdge(polyEdge2d);
      if(pEdgeuse2d!=null){
        IwFace pFace=pEdgeuse2d.Radial.Face;
        if(pFace!=null){
          IwPolyBrep pUVPolyBrep2=GetPolyBrepOfFace(pFace);
          if(pUVPolyBrep2!=null){
            pUVPolyBrep2.GetPolyEdges(pEdges);
            foreach(IwPolyEdge currPE2d in pEdges){
              IwPolyEdge pair3 = currPE2d.AuxillaryEdgeData as IwPolyEdge;
              if(pair3==polyEdge3d){
                return currPE2d;
              }
            }
          }
        }
      }
      return null;
    }
    public IwPolyBrep Get3DPolyBrep(){
      return m_pWorkPolyBrep;
    }
    /// <summary>
    /// With no surface, the UV point is returned unchanged as its own 3D point. Otherwise z is
    /// ignored and the surface is evaluated at (x, y).
    /// </summary>
    public static IwVector3d Get3DPoint(IwSurface cpSurface, IwVector3d crUVPoint){
      if(cpSurface==null){
        return crUVPoint;
      }
      double dX0003=crUVPoint.x;
      double dY0003=crUVPoint.y;
      IwVector2d c0007=new IwVector2d(dX0003, dY0003);
      IwVector3d v000;
      v000 = new IwVector3d();
      cpSurface.EvaluatePoint(c0007, out v000);
      return v000;
    }
    public void Set3DPolyBrep(IwPolyBrep p3DPolyBrep){
      m_pWorkPolyBrep=p3DPolyBrep;
    }
    /// <summary>
    /// The edgeuse, edge and scratch lists are static and shared, and rUClampSplits is reset on
    /// each call.
    /// </summary>
    public void IsoEdgeSubdivide(IwPolyEdge pPolyEdgeToSubdivide, HashSet<IwPolyEdge> processedEdges){
      if(s_edgeuseScratch1==null){
        s_edgeuseScratch1=new IwTArray<IwEdgeuse>(64);
        s_doubleScratch1=new IwTArray<double>(64);
        s_vectorScratch=new IwVector3d[2];
      }
      TessAux pair0001=GetTessAuxFromShadowPE(pPolyEdgeToSubdivide);
      IwEdge pEdge = pair0001.edgeuse.Edge;
      IwTArray<IwEdgeuse> pEdgeuses = s_edgeuseScratch1;
      IwTArray<double> rUClampSplits = s_doubleScratch1;
      rUClampSplits.ReSet();
      bool found_one = false;
      pEdge.GetEdgeuses(pEdgeuses);
      for(int i=0; i<pEdgeuses.Size;i++){
        IwEdgeuse currEu = pEdgeuses[i];
        IwCurve pCrv=currEu.UVTrimCurve;
        if(pCrv==null){
          // A missing UV trim curve is built and stored on the edgeuse, so later calls reuse it.
          currEu.CreateUVTrimCurve(out double dTrimTolerance, out pCrv);
          IwAssert.NotNull(pCrv);
          currEu.SetUVTrimCurve(pCrv, dTrimTolerance);
        }
        IwExtent1d pInterval=pCrv.NaturalInterval;
        // The shadow edge's interval is mapped into the curve's natural interval, giving the curve
        // span this poly edge covers.
        IwExtent1d pTestInterval=new IwExtent1d(pInterval.Evaluate(pair0001.interval.Min), pInterval.Evaluate(pair0001.interval.Max));
        pCrv.Evaluate(pTestInterval.Evaluate(0.3456), 1, true, s_vectorScratch);
        // The tangent at an off-centre sample point (0.3456 of the span) is tested. A zero x or y
        // component marks a possible iso line, which IsLine then confirms.
        if(IwMath.IsZero(s_vectorScratch[1].x)||IwMath.IsZero(s_vectorScratch[1].y)){
          IwVector3d[] vOrigin=new IwVector3d[2];
          IwVector3d[] vUVPolyEdgeVector=new IwVector3d[2];
          // The tolerance scales with the size of the sampled point. Example: max dimension 100
          // gives 1e-12 * 101 = 1.01e-10.
          double clampedLinearAlgorithmTolerance=1e-12 *(1.0+ s_vectorScratch[0].MaxDimension);
          if(pCrv.IsLine(13, clampedLinearAlgorithmTolerance, out vOrigin[0], out vUVPolyEdgeVector[0])){
            IwFace pFace=currEu.Face;
            if(m_faceCaches.TryGetValue(pFace, out var temp2)){
              IwTessSrfCache pCache = temp2;
              FindIsoLineSplits(null, pCache, vOrigin[0], vUVPolyEdgeVector[0], pTestInterval, rUClampSplits);
              // Two entries are just the interval ends, so there is nothing to split. Only the
              // first edgeuse that is a line and has a face cache is used, since both paths break
              // out of the loop.
              if(rUClampSplits.Size<=2){
                break;
              }
              for(int loc_split_iter=0; loc_split_iter<rUClampSplits.Size;++loc_split_iter){
                double loc_split=rUClampSplits[loc_split_iter];
                double dbRefParam;
                // Inversion turns the split back into a fraction of the test interval. Origin +
                // fraction * vector is then the point on the fitted line that the curve should
                // pass through at that split.
                pTestInterval.Inversion(loc_split, out dbRefParam);
                IwVector3d originPtIn3D = vOrigin[0] + dbRefParam * vUVPolyEdgeVector[0];
                pCrv.EvaluatePoint(loc_split, out IwVector3d loc_eval);
                double distance_sq=originPtIn3D.DistanceBetweenSquared(loc_eval);
                if(distance_sq > clampedLinearAlgorithmTolerance * clampedLinearAlgorithmTolerance){
                  bool success=false;
                  double loc_distance, scalar;
                  // When the curve strays from the line by more than the tolerance, the line point
                  // is dropped onto the curve from the split as a seed, with a tolerance 10000
                  // times wider. A successful drop replaces the split with the found parameter.
                  pCrv.DropPoint(pCrv.NaturalInterval, originPtIn3D, null, clampedLinearAlgorithmTolerance * 10000.0, loc_split, out success, out scalar, out loc_distance);
                  if(success){
                    rUClampSplits[loc_split_iter]=scalar;
                  } else{
                    found_one=true;
                  }
                }
              }
              break;
            }
          }
        }
      }
      if(rUClampSplits.Size>2){
        // Sorting runs only when some drop failed, before the splits are handed to
        // ClampAndSplitPolyEdge.
        if(found_one){
          IwGeometryUtilities.BubbleSortDoubleArray(rUClampSplits);
        }
        ClampAndSplitPolyEdge(pPolyEdgeToSubdivide, rUClampSplits, processedEdges);
      }
    }
    public IwVector3d GetSurfaceNormal(IwPolyVertex polyVertex, IwSurface surface, IwVector3d invScale, out IwVector3d surfacePoint) {
      IwVector3d pvNormal;
      // The vertex point is passed through EleDiv with invScale to get the surface parameters, and
      // its x and y are used as UV.
      IwVector2d d4=new IwVector2d(EleDiv(polyVertex.Point, invScale));
      surface.EvaluateNormal(d4, true, true, out surfacePoint, out pvNormal);
      return pvNormal;
    }
    public bool Is3DConvexCorner(IwPolyEdge pPolyEdge, IwVector3d invScale, out double rdAngleDegrees) {
      rdAngleDegrees=0.0;
      IwPolyFace pPolyFace = pPolyEdge.PolyFace;
      if(pPolyFace==null){
        IwAssert.Message("polyedge in polyface is null");
      }
      // The corner is measured in 3D. Its edges are the edge start to its end, and the edge start
      // to the start of the clockwise edge. Both are evaluated on the surface of the face's
      // original face.
      IwSurface pSurface = (pPolyFace.GetOriginalFace() as IwFace).Surface;
      IwPolyEdge pOtherPolyEdge = pPolyEdge.CWPolyEdge;
      IwVector3d d1=EleDiv(pPolyEdge.StartPoint, invScale);
      IwVector3d d3=EleDiv(pPolyEdge.EndPoint, invScale);
      IwVector3d d5=EleDiv(pOtherPolyEdge.StartPoint, invScale);
      IwVector2d d6=new IwVector2d(d1.x, d1.y);
      IwVector2d d7=new IwVector2d(d3.x, d3.y);
      IwVector2d d8=new IwVector2d(d5.x, d5.y);
      IwVector3d d2, d4, d10;
      d2=default(IwVector3d); d4=default(IwVector3d); d10=default(IwVector3d);
      pSurface.EvaluatePoint(d6, out d2);
      pSurface.EvaluatePoint(d7, out d4);
      pSurface.EvaluatePoint(d8, out d10);
      IwVector3d d9 = GetSurfaceNormal(pPolyEdge.StartVertex, pSurface, invScale, out _);
      IwVector3d m1 = d4-d2;
      IwVector3d l1 = d10-d2;
      // With a near-zero vector, the short vectors are unitized where possible. Any vector whose
      // squared length is still below 1e-24 makes the corner count as convex.
      if(m1.LengthSquared()<1e-12 || l1.LengthSquared()<1e-12 || d9.LengthSquared()<1e-12){
        if(m1.LengthSquared() > 1e-24) m1.Unitize();
        if(l1.LengthSquared() > 1e-24) l1.Unitize();
        if(m1.LengthSquared()<1e-24 || l1.LengthSquared()<1e-24 || d9.LengthSquared()<1e-24){
          return true;
        }
      }
      if(!d9.CCWAngleBetweenInRadiansIsValid(m1, l1, out var rAngle)){
        return false;
      }
      // A negative angle is wrapped into [0, 2π). The corner is convex when it is below 179.999
      // degrees. Example: -π/2 becomes 3π/2, which is 270 degrees, so the result is false.
      if(rAngle<0.0){
        rAngle=6.2831853071795862+rAngle;
      }
      rdAngleDegrees=rAngle*180.0/3.1415926535897931;
      if(rdAngleDegrees<179.999){
        return true;
      }
      return false;
    }
    /// <summary>
    /// Tests whether the edge is the diagonal of two triangles that together form a box-aligned
    /// quad. On success it names the four outer edges by the box corner at which each starts.
    /// </summary>
    public bool IsQuadSplittingEdge(IwPolyEdge pEdge, out IwPolyEdge rpBottomEdge, out IwPolyEdge rpRightEdge, out IwPolyEdge rpTopEdge, out IwPolyEdge rpLeftEdge){
      rpBottomEdge=null;
      rpRightEdge=null;
      rpTopEdge=null;
      rpLeftEdge=null;
      if(!pEdge.IsManifold()){
        return false;
      }
      IwVector3d vStart=pEdge.StartPoint;
      IwVector3d vEnd=pEdge.EndPoint;
      IwPolyEdge pCWEdge=pEdge.CWPolyEdge;
      IwPolyEdge pCCWEdge=pEdge.CCWPolyEdge;
      // In each face, the clockwise edge's clockwise edge must be the counter-clockwise edge, so
      // each face is a three-edge loop.
      if(pCWEdge.CWPolyEdge!=pCCWEdge){
        return false;
      }
      IwPolyEdge pEdge2=pEdge.Radial;
      IwPolyEdge pCWEdge2=pEdge2.CWPolyEdge;
      IwPolyEdge pCCWEdge2=pEdge2.CCWPolyEdge;
      if(pCWEdge2.CWPolyEdge!=pCCWEdge2){
        return false;
      }
      IwVector3d vCrossingA=pCWEdge.StartPoint;
      IwVector3d vCrossingB=pCWEdge2.StartPoint;
      IwExtent3d pEdgeExtent=new IwExtent3d(vStart);
      pEdgeExtent.AddPoint3d(vEnd);
      // The tolerance grows with coordinate size. The two opposite corners must lie within the
      // edge's box, and the edge ends within the box of the opposite corners, so the two diagonals
      // span the same box.
      double d0003=5e-11*(1.0+vStart.MaxDimension+vEnd.MaxDimension);
      if(!pEdgeExtent.ContainsPoint3d(vCrossingA, d0003)){
        return false;
      }
      if(!pEdgeExtent.ContainsPoint3d(vCrossingB, d0003)){
        return false;
      }
      IwExtent3d pCrossEdgeExtent=new IwExtent3d(vCrossingA);
      pCrossEdgeExtent.AddPoint3d(vCrossingB);
      if(!pCrossEdgeExtent.ContainsPoint3d(vStart, d0003)){
        return false;
      }
      if(!pCrossEdgeExtent.ContainsPoint3d(vEnd, d0003)){
        return false;
      }
      IwTArray<IwPolyEdge> pPolyEdges=new IwTArray<IwPolyEdge>(32);
      pPolyEdges.Add(pCWEdge);
      pPolyEdges.Add(pCCWEdge);
      pPolyEdges.Add(pCWEdge2);
      pPolyEdges.Add(pCCWEdge2);
      double dSqTol=d0003*d0003;
      IwVector3d vExtentMin=pEdgeExtent.Min;
      IwVector3d vExtentMax=pEdgeExtent.Max;
      IwVector3d vExtentMinU=pEdgeExtent.Evaluate(1.0, 0.0, 0.0);
      IwVector3d vExtentMaxU=pEdgeExtent.Evaluate(0.0, 1.0, 0.0);
      for(int i=0;i<pPolyEdges.Size;i++){
        IwPolyEdge pPolyEdge=pPolyEdges[i];
        IwVector3d x = pPolyEdge.StartPoint;
        // Each outer edge is labelled by its start corner: Min is bottom, Max is top,
        // Evaluate(1,0,0) is right and Evaluate(0,1,0) is left. A start point at none of these
        // rejects the edge. Two edges at the same corner leave a label null, which makes the
        // result false.
        if(x.DistanceBetweenSquared(vExtentMin)<dSqTol){
          rpBottomEdge=pPolyEdge;
        }else if(x.DistanceBetweenSquared(vExtentMax)<dSqTol){
          rpTopEdge=pPolyEdge;
        }else if(x.DistanceBetweenSquared(vExtentMinU)<dSqTol){
          rpRightEdge=pPolyEdge;
        }else if(x.DistanceBetweenSquared(vExtentMaxU)<dSqTol){
          rpLeftEdge=pPolyEdge;
        } else{
          return false;
        }
      }
      return rpBottomEdge!=null && rpTopEdge!=null && rpRightEdge!=null && rpLeftEdge!=null;
    }
    /// <summary>
    /// The UV edge's aux data becomes the 3D edge, and the 3D edge's TessAux records the UV edge.
    /// The 3D edge's aux data must already be a TessAux.
    /// </summary>
    public static void Link3DAndUVPolyEdges(IwPolyEdge polyEdge3D, IwPolyEdge polyEdgeUV){
      polyEdgeUV.m_pAuxData=polyEdge3D;
      (polyEdge3D.m_pAuxData as TessAux).uvPolyEdge=polyEdgeUV;
    }
  }
}
