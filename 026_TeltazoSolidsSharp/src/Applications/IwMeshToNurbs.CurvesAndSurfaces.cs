/*
 * Builds the NURBS geometry for the composite faces and edges of the mesh conversion: trimming
 * curves on composite edges, surfaces on composite faces, and Brep faces in FinalBrep. The curve
 * passes visit unfrozen composite faces with the most original faces first. For a smooth radial
 * pair they keep the shorter curve and give the other side a reversed copy, so the pair shares one
 * curve and one tangent surface. CreateSurfaces discards the surfaces of unfrozen faces and
 * rebuilds them by shape type, ending with repeated parallel passes that lock against adjacent
 * faces. BuildNurbsBrepFaces freezes each face that has a surface, so later passes skip it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Applications;
/// <summary>Converts polygon data (meshes) to NURBS Brep objects.</summary>
public partial class IwMeshToNurbs: IwAObject
{
    /// <summary>
    /// Works in two stages. A sequential pass lists each composite edge once, taking a smooth
    /// radial partner with its edge. A parallel pass then builds each listed curve and settles the
    /// partner's curve. Each parallel iteration writes only its own edge and that edge's radial
    /// partner.
    /// </summary>
    internal void CreateCurvesOnSurfaces()
    {
        IwTArray<IwMTNCompositeFace> comCFs = new();
        IwTArray<IwMTNCompositeEdge> comCEs = new();

        this.GetCompositeFaces(comCFs);
        IwMTNCompositeFace.SortArrayOfCompositeFaces(comCFs, IwMTNCompositeFace.GetSortByOrigFaceCountAscending());
        // The sort is ascending by original face count, so reversing it puts the faces with the
        // most original faces first; their edges are therefore collected first.
        comCFs.ReverseArray();
        IwTArray<IwMTNCompositeEdge> compositeEdgesToProcess = new();
        // Used as a set; each key maps to itself.
        Dictionary<IwMTNCompositeEdge, IwMTNCompositeEdge> processed = new();

        //Find the non visited composite edges first 
        //We use this separate loop so we can parallelize the second step with Parallel.For()
        foreach (IwMTNCompositeFace cf in comCFs)
        {
            // Frozen faces are skipped, and so are faces with no IwPolyFace user; their edges
            // enter the list only through another face.
            if (!cf.Frozen && cf.GetAnyUser<IwPolyFace>() != null)
            {
                // comCEs is reused as the output buffer for each face's ordered composite edges.
                cf.GetOrderdCompositeEdges(comCEs, false);
                foreach (IwMTNCompositeEdge ce in comCEs)
                {
                    if (!processed.ContainsKey(ce))
                    {
                        compositeEdgesToProcess.Add(ce);
                        processed.Add(ce, ce);
                        IwMTNCompositeEdge pRadialCom = ce.GetRadialCompositeEdge();
                        // For a non-smooth edge the radial partner is not marked, so it can be
                        // listed later on its own and gets its own curve.
                        bool isNonSmoothEdge = ce.HasNonSmoothEdge();

                        if (pRadialCom != null && !isNonSmoothEdge) //We do not process the other side of the same curve because we create only one curve for the tangent edge pair
                        {
                            processed.Add(pRadialCom, pRadialCom);
                        }

                    }
                }
            }
        }

        int ceCount = compositeEdgesToProcess.Size;
        int lCount = 0;

        Parallel.For(0, ceCount, this.ParallelOptions, _ =>
        {
            IwMTNCompositeEdge ce = compositeEdgesToProcess[_];

            double globalMaxDist = 0.0;
            // Deviation tolerance passed to CreateCurveOnOneCompositeEdge for every edge in this
            // pass.
            double deviTol = 1.5;

            //If the composite edge is already created because it was a radial, continue to the next composite edge
            if (ce.TangentSurface != null)
            {
                return;
            }
            double maxDist = 0.0;
            this.CreateCurveOnOneCompositeEdge(ce, deviTol, out maxDist);
            globalMaxDist = Math.Max(globalMaxDist, maxDist);

            IwMTNCompositeEdge pRadialCom = ce.GetRadialCompositeEdge();
            bool isNonSmoothEdge = ce.HasNonSmoothEdge();

            // When the partner lies on a frozen face, only this side's curve is built and the
            // partner keeps its geometry.
            if (pRadialCom != null && pRadialCom.GetCompositeFace().Frozen)
            {
                //process next composite edge
                return;
            }

            // For a smooth pair both sides are built, and the shorter curve wins. Example: this
            // side is 10 long and the partner 12, so the partner gets a reversed copy of this
            // side's curve. With equal lengths this side wins.
            if (pRadialCom != null && !isNonSmoothEdge)
            {
                double maxEndPointDist = 0;
                this.CreateCurveOnOneCompositeEdge(pRadialCom, deviTol, out maxEndPointDist);

                //Find which side is longer then reverse the parameterization of the other side
                double curLen = ce.Curve.ApproximateLength(20);
                double raddilLen = pRadialCom.Curve.ApproximateLength(20);

                if (curLen <= raddilLen) //if same length and smoothness 
                {
                    //Reverse other side
                    IwCurve tanUV;
                    // Relies on the curve creation having set ce's UV curve. The copy is reversed
                    // so it runs in the partner's opposite direction on the shared tangent
                    // surface.
                    ce.UVCurveOfTanSurf.Copy(out tanUV);
                    tanUV.ReverseParameterization();

                    // The 3D curve is rebuilt as a new B-spline from ce's curve and reversed, so
                    // the partner holds its own curve object.
                    IwBSplineCurve reversedCurve = new IwBSplineCurve(ce.Curve as IwBSplineCurve);
                    reversedCurve.ReverseParameterization();

                    // The partner's previous geometry is disposed before it is replaced, because
                    // the assignments below drop the only references held here.
                    if (pRadialCom.UVCurveOfTanSurf != null)
                        pRadialCom.UVCurveOfTanSurf.Dispose();

                    if (pRadialCom.Curve != null)
                        pRadialCom.Curve.Dispose();

                    pRadialCom.UVCurveOfTanSurf = tanUV;
                    // Both edges now refer to the same tangent surface object.
                    pRadialCom.TangentSurface = ce.TangentSurface;
                    pRadialCom.Curve = reversedCurve;
                }
                else
                {
                    // When the partner has no UV curve yet, one is made from its 3D curve on its
                    // tangent surface, within BrepGeometryTolerance, before it is copied and
                    // reversed.
                    if (pRadialCom.UVCurveOfTanSurf == null)
                    {
                        //Reverse this side
                        IwCurve pUVCurve;
                        pRadialCom.TangentSurface.DropCurve(pRadialCom.Curve, BrepGeometryTolerance, out pUVCurve);
                        pRadialCom.UVCurveOfTanSurf = pUVCurve;
                        
                    }

                    IwCurve tanUV;
                    pRadialCom.UVCurveOfTanSurf.Copy(out tanUV);
                    tanUV.ReverseParameterization();

                    IwBSplineCurve reversedCurve = new IwBSplineCurve(pRadialCom.Curve as IwBSplineCurve);
                    reversedCurve.ReverseParameterization();

                    if (ce.UVCurveOfTanSurf != null)
                        ce.UVCurveOfTanSurf.Dispose();

                    if (ce.Curve != null)
                        ce.Curve.Dispose();

                    // Mirror of the other branch: ce takes the reversed copies and the partner's
                    // tangent surface.
                    ce.UVCurveOfTanSurf = tanUV;
                    ce.TangentSurface = pRadialCom.TangentSurface;
                    ce.Curve = reversedCurve;
                }
            }
            ++lCount;
            return;
        });

        // After all curves exist, each composite edge's curve is evaluated at normalized
        // parameters 0 and 1 and compared with the edge's end points. The tolerance grows with
        // coordinate size: with max dimensions 100 and 50 it is 1e-12 × 151 = 1.51e-10.
        GetCompositeEdges(comCEs);
        System.Threading.Tasks.Parallel.ForEach(comCEs, this.ParallelOptions, ce =>
        {
            IwVector3d sP;ce.Curve.EvaluatePointNormalized(0, out sP);
            IwVector3d eP; ce.Curve.EvaluatePointNormalized(1, out eP);
            double distToStart = sP.DistanceBetween(ce.GetStartPoint());
            double distToEnd = eP.DistanceBetween(ce.GetEndPoint());
            double distTolForceEndPoint = ( 1e-12 * ( 1 + sP.MaxDimension + eP.MaxDimension ));
            double summed = distToStart + distToEnd;
        });

    }
    /// <summary>Building the curves on the support surfaces.
    /// This function has been improved to find the solution by calculating the minimal distance path on the composite edge.
    /// The geometries of the both faces on the left and the right of the composite edge are evaluated and the solution 
    /// with less distance is preferred. New singularities might be introduced and they will be handled later in the modeling process.</summary>
    internal void CreateCurveOnSurfaceByMinimalPath()
    {
      // Collects edges exactly as CreateCurvesOnSurfaces does, then handles them one after
      // another. Curves come from ComputeCurveOnCompositeEdgeDirect and are snapped to the
      // composite's ends. Here the radial partner is handled whenever it exists, with no
      // smoothness or frozen-face check.
      IwTArray<IwMTNCompositeFace > comCFs = new IwTArray<IwMTNCompositeFace>();
      IwTArray<IwMTNCompositeEdge> comCEs = new IwTArray<IwMTNCompositeEdge>();
      this.GetCompositeFaces(comCFs);
      IwMTNCompositeFace.SortArrayOfCompositeFaces(comCFs, IwMTNCompositeFace.GetSortByOrigFaceCountAscending());
      comCFs.ReverseArray();
      var compositeEdgesToProcess = new IwTArray<IwMTNCompositeEdge>();
      var processed = new Dictionary<IwMTNCompositeEdge, IwMTNCompositeEdge>();

      //Find the non visited composite edges first 
      foreach (IwMTNCompositeFace cf in comCFs)
      {
        if (!cf.Frozen && cf.GetAnyUser<IwPolyFace>() != null)
        {
          cf.GetOrderdCompositeEdges(comCEs, false);
          foreach (IwMTNCompositeEdge ce in comCEs)
          {
            if (!processed.ContainsKey(ce))
            {
              compositeEdgesToProcess.Add(ce);
              processed.Add(ce, ce);
              IwMTNCompositeEdge pRadialCom = ce.GetRadialCompositeEdge();
              bool isNonSmoothEdge = ce.HasNonSmoothEdge();

              if (pRadialCom != null && !isNonSmoothEdge) //We do not process the other side of the same curve because we create only one curve for the tangent edge pair
              {
                processed.Add(pRadialCom, pRadialCom);
              }
            }
          }
        }
      }

      //Second step in sequence do the interesting calculations 
      double deviTol = 1.5;

      for (int _ = 0; _ < compositeEdgesToProcess.Size; _++)
      {
        IwMTNCompositeEdge ce = compositeEdgesToProcess[_];

        // Builds the curve directly on the composite edge with the shared deviation tolerance and
        // no further option.
        ce.ComputeCurveOnCompositeEdgeDirect(deviTol, null);
        double curveLen = 0.0;
        this.SnapCurveToEndsOfComposite(ce, out curveLen);

        IwMTNCompositeEdge pRadialCom = ce.GetRadialCompositeEdge();

        if (pRadialCom != null)
        {
          // The partner is always rebuilt and snapped as well, so the length comparison uses
          // curves made the same way.
          pRadialCom.ComputeCurveOnCompositeEdgeDirect(deviTol, null);

          double otherSideDist;
          SnapCurveToEndsOfComposite(pRadialCom, out otherSideDist);
          double curLen = ce.Curve.ApproximateLength(20);

          double raddilLen = pRadialCom.Curve.ApproximateLength(20);
          // Same rule as the parallel version: the shorter curve is kept and reversed onto the
          // other side; a tie keeps ce's curve.
          if (curLen <= raddilLen) //if same length and smoothness 
          {
            //Reverse other side
            IwCurve tanUV;
            ce.UVCurveOfTanSurf.Copy(out tanUV );
            tanUV.ReverseParameterization();

            IwBSplineCurve reversedCurve  = new IwBSplineCurve( ce.Curve as IwBSplineCurve );
            reversedCurve.ReverseParameterization();

            if (pRadialCom.UVCurveOfTanSurf != null)
              pRadialCom.UVCurveOfTanSurf.Dispose();

            if (pRadialCom.Curve != null)
              pRadialCom.Curve.Dispose();

            pRadialCom.UVCurveOfTanSurf = tanUV;
            pRadialCom.TangentSurface = ce.TangentSurface;
            pRadialCom.Curve = reversedCurve;
          }
          else
          {
            if (pRadialCom.UVCurveOfTanSurf == null)
            {
              //Reverse this side
              IwCurve pUVCurve;
              pRadialCom.TangentSurface.DropCurve(pRadialCom.Curve, BrepGeometryTolerance, out pUVCurve);
              pRadialCom.UVCurveOfTanSurf = pUVCurve;
              
            }

            IwCurve tanUV;
            pRadialCom.UVCurveOfTanSurf.Copy(out tanUV );
            tanUV.ReverseParameterization();

            IwBSplineCurve reversedCurve = new IwBSplineCurve(pRadialCom.Curve as IwBSplineCurve);
            reversedCurve.ReverseParameterization();

            if (ce.UVCurveOfTanSurf != null)
              ce.UVCurveOfTanSurf.Dispose();

            if (ce.Curve != null)
              ce.Curve.Dispose();

            ce.UVCurveOfTanSurf = tanUV;
            ce.TangentSurface = pRadialCom.TangentSurface;
            ce.Curve = reversedCurve;
          }
        }

      }
    }

    /// <summary>
    /// Flags a face surface as spiky when its bounding-box diagonal is at least ten times the
    /// composite face's diagonal. Example: composite diagonal 5 and surface diagonal 50 gives true;
    /// 49.9 gives false.
    /// </summary>
    internal static bool FindSpikySurface( IwFace face, IwMTNCompositeFace CompositeFace)
    {
      bool isSpiky = false;

      //Sometimes the NURBS Surface is such a spiky surface, then just re-create surface instead of using it.
      //This problem usually arises when Tag Convex Corner is working.
      IwSurface sf = face.Surface;

      if (sf == null) //Must be exist, it is asserted already.
        IwAssert.Fails();

      IwExtent3d sfBB = sf.CalculateBoundingBox();
      IwExtent3d compBB;
      CompositeFace.CalculateBoundingBox(out compBB);
      double sfDiagLen = sfBB.DiagonalVector.Length();
      double compDiagLen = compBB.DiagonalVector.Length();
      if ( sfDiagLen >= 10 * compDiagLen )
        isSpiky = true;

      return isSpiky;
    }

    /// <summary>
    /// Returns the index at which num keeps the first curSizeOfArr entries of numArr in ascending
    /// order. Example with [2,5,9]: 6 gives 2, 1 gives 0, and 12 finds no slot, so the sentinel
    /// turns into 3 (append). A value equal to an entry goes before it; with [2,5,5,9], 5 gives 1.
    /// For a single entry, the value is compared with numArr.LastElement, and ties go after it.
    /// </summary>
    static int FindInsertIndex(
      int num,
      int curSizeOfArr,
      IwTArray<int> numArr )
    {
      int insertIdx = 99999999;
      // With no entries the result is 0; the loop below does not run for size 0, so this value
      // stands.
      if ( curSizeOfArr == 0 )
        insertIdx = 0;

      if ( curSizeOfArr == 1 )
      {
        if ( num >= numArr.LastElement)
          insertIdx = 1;
        else
          insertIdx = 0;
      } else {
        for ( int i = 1; i < curSizeOfArr; i++ )
        {
          if ( num <= numArr.FirstElement)
          {
            insertIdx = 0;
            break;
          }

          int prevNum = numArr[ i - 1 ];
          int curNum = numArr[ i ];
          if ( num >= prevNum && num <= curNum )
          {
            insertIdx = i;
            break;
          }
        }
      }

      //means that the num > the last elem
      if ( insertIdx == 99999999 )
        insertIdx = curSizeOfArr;

      return insertIdx;
    }
    /// <summary>
    /// Insertion sort of the composite faces by original face count, ascending, using
    /// FindInsertIndex for each face; CreateSurfacesBigToSmall then reverses the result. The output
    /// array is reset first, so earlier content is discarded.
    /// </summary>
    static void
SortCompositeFacesByNumberOfPolygon(
  IwTArray<IwMTNCompositeFace > comFs,
  //param on how to sort
  IwCreateSurfacesOrderType orderType,
  //output
  IwTArray<IwMTNCompositeFace> sortedCompFaces )
    {
      sortedCompFaces.ReSet();

      //elem is number of polygon
      IwTArray<int> numOfPolyArr = new IwTArray<int>();
      int maxArrSize = comFs.Size;

      sortedCompFaces.SetDataSize( maxArrSize );
      // The count array is built in step with sortedCompFaces, so both get each insert at the same
      // index and stay parallel.
      numOfPolyArr.SetDataSize( maxArrSize );

      int curSizeOfArr = 0;
      foreach ( var currFace in comFs )
      {
        int numOfPolys   = currFace.GetOriginalFaceCount();
        int insertIdx = FindInsertIndex( numOfPolys, curSizeOfArr, numOfPolyArr );
        curSizeOfArr++;

        numOfPolyArr.InsertAt( insertIdx, numOfPolys );
        sortedCompFaces.InsertAt( insertIdx, currFace );
      }

      if ( orderType == IwCreateSurfacesOrderType.CreateSurfacesBigToSmall )
      {
        //Reverse array
        sortedCompFaces.ReverseArray();
      }
    }

  /// <summary>
  /// Resets procCFs and appends the range [startIdx, endIdx) iterationNum times. Example: startIdx
  /// 2, endIdx 4, iterationNum 2 gives c2, c3, c2, c3. A range outside comCFs triggers
  /// IwAssert.Fails.
  /// </summary>
  static void
    PutCFsIntoProcessCPsByStartEndIndices(
    int startIdx,
    int endIdx,
    int iterationNum,
    IwTArray<IwMTNCompositeFace> comCFs,
    IwTArray<IwMTNCompositeFace> procCFs )
  {
    procCFs.ReSet();

    int numOfComCFs = comCFs.Size;
    if ( startIdx < 0 || endIdx > numOfComCFs )
    {
      IwAssert.Fails();
    }

    for ( int i = 0; i < iterationNum; i++ )
    {
      for ( int j = startIdx; j < endIdx; j++ )
      {
        procCFs.Add(comCFs[j]);
      }
    }
  }
    //Automatically allocate IwMTNControlPolygons and Arrange the IwMTNCompositeFaces for IwMesh. 
  static void
  AssignCompositeFacesIntoProcessArrayByIterations(
  int IterationNum,
  int groupNum, //to divide all the comCFs with groupNum = numCPUs  
  IwTArray<IwMTNCompositeFace> comCFs,
  IwTArray<IwMTNCompositeFace> processCFs )
  {
    // Splits comCFs into groupNum contiguous groups of numOfCFs / groupNum faces, with the
    // remainder in the last group, and repeats each group IterationNum times in a row. Example: 10
    // faces, 3 groups, 2 iterations gives ranges [0,3), [3,6) and [6,10), each repeated, 20
    // entries in all. groupNum must be positive; zero throws DivideByZeroException.
    processCFs.ReSet();

    int numOfCFs = comCFs.Size;
    int totalSize = ( numOfCFs * IterationNum );
    processCFs.SetDataSize( totalSize );

    IwTArray<IwMTNCompositeFace> tmpCPS = new IwTArray<IwMTNCompositeFace>();

    int sizeInGroup = numOfCFs / groupNum;

    //size of group is the number of composite faces in one group to be processed sequentially
    //processed by the same Tread <- divisor
    //Be careful with the number of the divisor! 

    int finalGroupNum = groupNum;

    // With fewer faces than groups, such as 2 faces and 4 groups, the integer division gives 0, so
    // everything becomes one group.
    if ( sizeInGroup == 0 )
    {
      sizeInGroup = numOfCFs;
      finalGroupNum = 1;
    }

    for ( int i = 0; i < finalGroupNum; i++ )
    {
      int startIdx = ( i * sizeInGroup );
      int endIdx = startIdx + sizeInGroup;

      // The last group also takes the remainder.
      if ( i == ( finalGroupNum - 1 ) )
      {
        endIdx = numOfCFs;
      }

      PutCFsIntoProcessCPsByStartEndIndices( startIdx, endIdx, IterationNum, comCFs, tmpCPS );
      processCFs.Append(tmpCPS);
    }
  }

  internal void RemoveClosedLoopCompositeEdge( IwTArray<IwMTNCompositeEdge> CEs)
  {
    // Walks backwards so RemoveAt does not shift entries not yet visited. Only closed edges that
    // also contain a lamina edge among their original edges are removed.
    for (int i=CEs.Size-1; i>=0; i--) {
      IwMTNCompositeEdge ce = CEs[i];
      if (ce.IsClosed() && ce.HasLaminaEdgeInOrigEdges()) {
        CEs.RemoveAt( i );
      }
    }
  }

  /// <summary>
  /// Replaces brep faces whose source polygons carry a surface constraint with the faces that the
  /// constraint brep encloses inside the same edges. Returns Error without FinalBrep and Success
  /// when no face qualifies.
  /// </summary>
  internal IwStatus FixCoincidentFaces(IwBrep constraintBrep)
  {
    if (FinalBrep == null)
      return IwStatus.Error;

    IwTArray<IwFace> origFaceArray = new IwTArray<IwFace>();

    IwTArray<IwMTNCompositeFace> cfArray = new IwTArray<IwMTNCompositeFace>();
    IwTArray<IwPolyFace> orgFaceArray = new IwTArray<IwPolyFace>();
    IwTArray<IwMTNCompositeFace> compositeFaceArray = new IwTArray<IwMTNCompositeFace>();

    // Locate faces needing both geometry constraints and a composite face
    //
    // Gather up faces with geometry constraints
    GetCompositeFaces(compositeFaceArray);
    {
      int cnt = compositeFaceArray.Size;
      for (int i = 0; i < cnt; i++)
      {
        IwMTNCompositeFace cf = compositeFaceArray[i];
        IwSurface cfSurf = cf.Surface;
        // Only composite faces whose surface is already owned by a face in a brep are considered.
        // The attribute is read from the first original polygon face, so such a face needs at
        // least one.
        if (cfSurf != null && cfSurf.SurfaceOwner is IwFace)
        {
          cf.GetOriginalFaces(orgFaceArray);

          BrepConstraintAttribute brepConsAttr =
            orgFaceArray[ 0 ].FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID ) as BrepConstraintAttribute;

          if ( (brepConsAttr!=null)  && brepConsAttr.SurfaceConstraint != null)
            cfArray.Add(cf);
        }
      }
    }

    //Build a brep of the constraint geometry
    if (cfArray.Size == 0)
      return IwStatus.Success;
    // Edge merging happens in tempBrep, built from constraintBrep, and editing of FinalBrep is
    // enabled for the deletions and copies below.
    IwBrep tempBrep = new IwBrep(constraintBrep);
    FinalBrep.EditingEnabled=(true);

    IwTArray<IwEdge> edgeArray = new IwTArray<IwEdge>();
    IwTArray<IwFace> interiorFaceArray = new IwTArray<IwFace>();
    for (int i = 0; i < cfArray.Size; i++)
    {
      // per face
      IwMTNCompositeFace cf = cfArray[ i ];

      // Locate the corresponding face in the constraint brep and copy
      // it into the brep to be repaired.
      IwSurface cfSurface = cf.Surface;
      if (cfSurface != null)
      {
        IwFace? matchingFace = cfSurface.SurfaceOwner as IwFace;
        if (matchingFace!=null)
        {
          // The edges bounding the face are merged into the constraint brep copy; the faces
          // they enclose there replace the face.
          matchingFace.GetEdges(edgeArray);
          // The face's bounding edges are merged into tempBrep, and the faces enclosed there are
          // returned in interiorFaceArray. On failure a message is raised and the face is left as
          // it is.
          if (tempBrep.MergeEdgesAndFindInteriorFaces(edgeArray, interiorFaceArray) != IwStatus.Success)
          {
            IwAssert.Message("Fails to find coincident face");
          }
          else {
            // Keep cf from deleting its surface
            cf.Surface = null;
            // The constraint surface will be deleted through the deletion of
            // this face so prevent the composite face from deleting it.    
            // Copy the new constrained face to the brep
            FinalBrep.DeleteFace(matchingFace);
            // The enclosed faces are copied into FinalBrep with no extra mapping argument, taking
            // the deleted face's place.
            tempBrep.CopyFaces(interiorFaceArray, FinalBrep, null);

          }
        }
      }
    }

    // Editing is switched off again once all qualifying faces are done.
    FinalBrep.EditingEnabled=(false);

    return IwStatus.Success;
  }

  /// <summary>
  /// Creates FinalBrep on first use with BrepGeometryTolerance. Each composite face that has a
  /// surface is frozen and turned into a face with chordal deviation equal to the brep tolerance.
  /// Freezing makes the curve and surface passes in this class skip the face later.
  /// </summary>
  internal void BuildNurbsBrepFaces()
  {
    IwTArray<IwMTNCompositeFace> CFs = new IwTArray<IwMTNCompositeFace>();
    GetCompositeFaces(CFs);

    if (FinalBrep == null)
    {
      FinalBrep = new IwBrep();
      FinalBrep.SetTolerance(BrepGeometryTolerance, false);
    }

    foreach (IwMTNCompositeFace cf in CFs)
    {
      if (cf.Surface != null)
      {
        cf.Frozen = true;

        IwFace? pNewFace;
        double chordalDev = FinalBrep.Tolerance;
        cf.BuildFace(cf.Surface, chordalDev, FinalBrep, out  pNewFace);
      }
    }
  }

  /// <summary>
  /// Rebuilds surfaces for unfrozen composite faces in a fixed order: planar and extrude one by
  /// one, quad patches in parallel, ruled, then blend. Unless skipUnknownSurfaces is set, unknown
  /// and blend-corner faces follow in repeated parallel passes. A face whose build throws keeps a
  /// null surface, except in the repeated passes, where it is only marked completed.
  /// </summary>
  internal void CreateSurfaces(
    int quadWrapLevel, bool skipUnknownSurfaces,
    IwCreateSurfacesOrderType? createSurfsOrder = null,
    bool UpdateProgressOnQuadPatch = true )
  {
    // Progress for this task is reported in the 40 to 50 range.
    ProgressTracker.SetCurrentTask("Build Quad Surfaces", 40, 50);
    IwTArray<IwMTNCompositeFace> compFaces = new IwTArray<IwMTNCompositeFace>();
    GetCompositeFaces( compFaces );

    var pPFs = new IwTArray<IwPolyFace>();

    IwTArray<IwMTNCompositeFace> useOrderArray = new IwTArray<IwMTNCompositeFace>();
    foreach ( IwMTNCompositeFace cf in compFaces)
    {
      cf.GetOriginalFaces(pPFs);

      useOrderArray.Add(cf);
    }

    compFaces.ReSet();
    compFaces.Append(useOrderArray);

    // Every unfrozen face loses its surface here, so all of them are rebuilt below; frozen faces
    // keep theirs. A face without composite edges triggers IwAssert.Fails.
    foreach (var subCfs in compFaces )
    {
      if (subCfs.CompositeEdges == null)
        IwAssert.Fails();

      if ( !subCfs.Frozen )
      {
        if (subCfs.Surface != null)
        {
          subCfs.Surface.Dispose();
          
        }
        subCfs.Surface = null;        
      }
    }    

    int processedCF = 0;

    for (int i=0; i<compFaces.Size; i++)
    {
      var subCfs = compFaces[i];
      // Planar and extrude surfaces are built first and one by one; exceptions are swallowed,
      // leaving Surface null.
      if ( !subCfs.Frozen && 
        ( subCfs.ShapeType == IwMTNFaceShapeType.Planar || subCfs.ShapeType == IwMTNFaceShapeType.Extrude ) &&
          subCfs.Surface == null
        )
      {
        try
        {
          double maxDevi;
          subCfs.Surface = subCfs.BuildSurface( quadWrapLevel, out maxDevi);
        } catch
        {
          
        }
      }
    }

    //Quad patch surfaces are built in parallel without triangle processing
    int numCompFaces = compFaces.Size;
    int maxIndex = 0;
    // Triangle processing is turned off only while quad patches are built, and the finally block
    // restores the old value even if Parallel.For throws.
    bool oldProcessingTriangles = ProcessingTriangles;
    ProcessingTriangles = false;
    try
    {
      Parallel.For(0, numCompFaces, this.ParallelOptions, j =>
      {
        if ( UpdateProgressOnQuadPatch )
        {
          maxIndex = Math.Max(j, maxIndex);
          // Progress uses the highest index seen so far: index 4 of 10 faces reports 0.5.
          double percentage = (maxIndex + 1.0) / numCompFaces;
          ProgressTracker.UpdateCurrentTaskPercentageThreaded(percentage);
        }

        var cf = compFaces[j];
        if ( cf.Frozen )
          return;

        if ( cf.ShapeType == IwMTNFaceShapeType.Quadpatch )
        {
          if ( cf.Surface != null )
            return;

          double maxDevi = 0.0;
          try
          {
            if ( cf.Surface == null )
              cf.Surface = cf.BuildSurface( quadWrapLevel, out maxDevi );
          }
          catch
          {
            // A failed quad-patch build is retried once; a second failure leaves Surface null.
            try
            {
              cf.Surface = cf.BuildSurface( quadWrapLevel, out maxDevi );
            }
            catch
            {
            }
          }
        }
      });
    }
    finally
    {
      ProcessingTriangles = oldProcessingTriangles;
    }

    foreach ( var cf in compFaces )
    {
      // Ruled faces are built after all quad patches, and blend faces after all ruled faces.
      if ( !cf.Frozen && cf.ShapeType == IwMTNFaceShapeType.Ruled && cf.Surface == null )
      {
        try
        {
          double maxDevi;
          cf.Surface = cf.BuildSurface( quadWrapLevel, out maxDevi );
        }
        catch
        {
        }
      }
    }

    foreach ( var cf in compFaces )
    {
      if ( !cf.Frozen && cf.ShapeType == IwMTNFaceShapeType.Blend && cf.Surface == null )
      {
        try
        {
          double maxDevi;
          cf.Surface = cf.BuildSurface( quadWrapLevel, out maxDevi );
        }
        catch
        {
        }
      }
    }

      int lCreateSurfCount = 0;
      if ( !skipUnknownSurfaces )
      {
        IwTArray<IwMTNCompositeFace > unprocessedCFs = new IwTArray<IwMTNCompositeFace>();

        for ( int i = 0; i < compFaces.Size; i++ )
        {
          var cf = compFaces[i];
          // Both flags are reset on every face, not only the queued ones, so the neighbour lock
          // checks below start from a clean state.
          cf.BuildingSurfaceLock = false;
          cf.BuildingSurfaceCompleted = false;

          if ( !cf.Frozen )
          {
            if ( cf.ShapeType == IwMTNFaceShapeType.Unknown ||
                 cf.ShapeType == IwMTNFaceShapeType.Blendcorner )
            {
              if ( cf.Surface == null )
              {
                unprocessedCFs.Add(cf);
              }
            }
          }
        }

        var tmpProcessCPs = new IwTArray<IwMTNCompositeFace>();

        // Each face appears four times in the work array. An iteration that finds the face locked
        // by a neighbour returns, and a later copy in the same pass can try again; once the face
        // is completed, the remaining copies return at once.
        tmpProcessCPs.Append(unprocessedCFs);
        tmpProcessCPs.Append(unprocessedCFs);
        tmpProcessCPs.Append(unprocessedCFs);
        tmpProcessCPs.Append(unprocessedCFs);

        int numCPs = unprocessedCFs.Size;
        int numArray = tmpProcessCPs.Size;

        // Progress denominator is 1.2 times the face count, for example 12 for 10 faces; the
        // percentage is capped at 1.
        int totalNum = (int)( numCPs * 1.2 );
        int maxIdx = 0;

        
        ProgressTracker.SetCurrentTask("Build Variational Surfaces", 50, 55);

        // Repeats passes while any queued face is still not marked completed. Each later pass
        // lists every remaining face once.
        while ( numCPs > 0 )
        {
          Parallel.For(0, numArray, this.ParallelOptions, _ =>
            {
                var cf = tmpProcessCPs[_];
                if (cf.Frozen )
                  return;

                if ( cf.ShapeType == IwMTNFaceShapeType.Unknown ||
                     cf.ShapeType == IwMTNFaceShapeType.Blendcorner )

                {
                  if ( cf.Surface != null )
                    return;

                  // In the BuildSurfacesForFaces phase a face is claimed under a lock on this
                  // object, and only if it is neither claimed nor done and no adjacent face,
                  // corner neighbours included, is being built. Adjacent faces are therefore never
                  // built at the same time; other phases skip this check.
                  if ( BuildPhase == IwMTNBuildPhase.BuildSurfacesForFaces )
                  {
                    lock ( this )
                    {
                      if ( cf.BuildingSurfaceLock || cf.BuildingSurfaceCompleted )
                        return;

                      var adjCFs = new IwTArray<IwMTNCompositeFace>();

                      cf.GetAdjacentCompositeFacesWithCorners(adjCFs);

                      foreach ( var adjCF in adjCFs )
                      {
                        if ( adjCF.BuildingSurfaceLock )
                          return;
                      }

                      cf.BuildingSurfaceLock = true;
                    }
                  }

                  try
                  {
                    double maxDevi;
                    var surface = cf.BuildSurface(quadWrapLevel, out maxDevi);
                    // In the BuildSurfacesFromPoints phase the result goes to PointSurface and
                    // Surface stays null; that phase stops after one pass.
                    if ( BuildPhase == IwMTNBuildPhase.BuildSurfacesFromPoints)
                      cf.PointSurface = surface;
                    else
                      cf.Surface = surface;

                  }
                  catch
                  {
                    //do nothing and continue executing more
                  }
                  finally
                  {
                    // The face is marked completed even when the build throws, so a failing face
                    // is not retried in later passes; its lock is released for its neighbours.
                    cf.BuildingSurfaceCompleted = true;
                    cf.BuildingSurfaceLock = false;

                    lCreateSurfCount++;

                    maxIdx = Math.Max(processedCF, maxIdx);
                    double percentage = (maxIdx + 1 ) / (double)totalNum;
                    if (percentage > 1)
                      percentage = 1;
                    ProgressTracker.UpdateCurrentTaskPercentageThreaded(percentage);
                    
                  }
                }
            });


          tmpProcessCPs.ReSet();
          numCPs = 0;

          for ( int i = 0; i < unprocessedCFs.Size; i++ )
          {
            IwMTNCompositeFace cf = unprocessedCFs[ i ];

            if ( !cf.Frozen )
            {
              if ( cf.ShapeType == IwMTNFaceShapeType.Unknown ||
                   cf.ShapeType == IwMTNFaceShapeType.Blendcorner )
              {
                if ( !cf.BuildingSurfaceCompleted )
                {
                  tmpProcessCPs.Add(cf);
                  numCPs++;
                }
              }
            }
          }

          numArray = tmpProcessCPs.Size;

          //break, if we are making points only run once.
          if ( BuildPhase == IwMTNBuildPhase.BuildSurfacesFromPoints)
            break;
        }

      }
    }

    /// <summary>
    /// Builds a B-spline plane through the average of the points, oriented by the summed face
    /// normals, and trims it to the points' projected extent plus a margin. Returns null when there
    /// are fewer than three points.
    /// </summary>
    internal IwSurface CreatePlaneProjectionSurface( IwTArray<IwPolyFace > faceGroup,
      IwTArray<IwMTNCompositeEdge> curves, IwTArray<IwVector3d> points, IwTArray<IwVector3d> normals,
      IwVector3d? optPlaneNormal = null )
    {
      if ( points.Size < 3 )
      {
        return null;
      }

      IwVector3d planeNormal = new IwVector3d( 0, 0, 0 );

      //Find approximate normal of the whole patch.
      foreach (var face in faceGroup )
      {
        planeNormal += face.GetNormal();
      }

      // The summed polygon normals give an area-independent average direction only after
      // unitizing; faces of opposite normals cancel.
      planeNormal.Unitize();

      IwVector3d centerPt = new IwVector3d( 0, 0, 0 );

      //Find average position of the points.
      foreach (var pt in points )
      {
        centerPt += pt;
      }
      centerPt /= points.Size;

      IwBSPlane plane = null;

      //To determine the direction of one u-direction of the bs plane,
      //Go through control points of BS Curves first
      if ( curves != null && curves.Size > 0 )
      {
        //Find the the longest composite edge
        double maxDist = 0;
        IwMTNCompositeEdge pCEMaxDist = null;

        // Picks the edge with the longest start-to-end chord; the >= test against 0 lets any edge
        // qualify, and on ties the later edge wins.
        foreach ( var pCE in curves )
        {
          double dist = pCE.GetStartPoint().DistanceBetween(pCE.GetEndPoint());
          if ( dist >= maxDist )
          {
            maxDist = dist;
            pCEMaxDist = pCE;
          }
        }

        if ( pCEMaxDist != null )
        {
          var start = pCEMaxDist.GetStartPoint();
          var end = pCEMaxDist.GetEndPoint();

          //then build a bs plane based on this side
          IwVector3d VPrimary;
          if ( !optPlaneNormal.HasValue )
          {
            VPrimary = ( end - start );
            // A chord shorter than 1e-12, as on a closed edge, gives no direction, so the first
            // polygon edge of that composite is used instead.
            if ( VPrimary.LengthSquared() < (1e-12 * 1e-12) )
            {
              // use a polygon edge 
              VPrimary = ( pCEMaxDist.GetFirstPolyEdge().EndPoint - pCEMaxDist.GetFirstPolyEdge().StartPoint );
            }
          }
          else
          {
            // When optPlaneNormal is given it becomes the primary in-plane direction passed to
            // MakeUnitOrthoVectors.
            VPrimary = optPlaneNormal.Value;
          }

          IwVector3d vVNormal;
          IwVector3d vVPrimary;
          IwVector3d vVSecondary;                          // for plane to reference

          // Turns the normal and primary direction into a unit normal and two unit in-plane axes
          // for the plane frame.
          planeNormal.MakeUnitOrthoVectors(VPrimary, out vVNormal, out vVPrimary, out vVSecondary);

          //The size is not important, we will project points onto this surface, then re-create surface
          IwExtent2d dom2d = new IwExtent2d( new IwVector2d( -1.234567e+6, -1.234567e+6 ), new IwVector2d( 1.234567e+6, 1.234567e+6 ) );

          plane = new IwBSPlane( centerPt, vVPrimary, vVSecondary, new IwVector2d( 1, 1 ), dom2d );
        }
        else {
          IwAssert.Fails();
        }
      }
      else
      {
        //no BS curves - this should never happen!
        plane = new IwBSPlane( centerPt, planeNormal );
      }

      // project points onto plane and get domain.

      IwVector2d uvPt;
      // Seeding the UV extent with the centre's projection makes it non-empty before any points
      // are added.
      plane.ProjectPointToUVDomain(centerPt, out uvPt );
      IwExtent2d thisUvDom = new IwExtent2d(uvPt);

      for ( int i = 0; i < points.Size; i++ )
      {
        plane.ProjectPointToUVDomain( points[ i ], out uvPt );
        thisUvDom.AddPoint2d(uvPt);
      }

      //Project the control points of bs curves
      if ( curves != null )
      {
        foreach ( var pCE in curves )
        {
          IwBSplineCurve pFgeom = pCE.Curve as IwBSplineCurve;
          if ( pFgeom != null )
          {
            // points is passed to GetControlPolygon as its output array and then read back, so the
            // caller's array is used as that buffer.
            pFgeom.GetControlPolygon(points );
            for ( int i = 0; i < points.Size; i++)
            {
              plane.ProjectPointToUVDomain(points[i], out uvPt);
              thisUvDom.AddPoint2d(uvPt);
            }
          }
        }
      }

      IwVector2d diagVec = thisUvDom.DiagonalVector;
      // Grows the extent by 5% of its diagonal in each direction: a diagonal of (10, 4) adds 0.5
      // in u and 0.2 in v.
      thisUvDom.ExpandAbsolute(diagVec.x * 0.05, diagVec.y * 0.05);

      plane.TrimWithDomain(thisUvDom);
      return plane;
    }
}
