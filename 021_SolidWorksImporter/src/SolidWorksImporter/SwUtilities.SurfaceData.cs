using Cyborg.Numerics;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using Array = System.Array;
using Editor = Teltazo.VPGATopLevelObjects.Global;
using Brep = Teltazo.SolidsSharp.Brep.IwBrep;
using Edge = Teltazo.SolidsSharp.Brep.IwEdge;
using CEdge = Teltazo.SolidsSharp.Brep.IwCEdge;
using Global = Teltazo.VPGATopLevelObjects.Global;
using Curve = Teltazo.SolidsSharp.Curve.IwCurve;
using SW = SolidWorks.Interop.sldworks;

namespace SolidWorksImporter
{
    /// <summary>
    /// Utility class for all SolidWorks importer methods
    /// </summary>
    public static partial class SwUtilities
    {
        /// <summary>
        /// Gets all the data we need from a face inside of solidworks
        /// This is called on begin everything.  After calling BeginEdit, we actually know everything about the surfaces in figure, except for where to parameterize them
        /// </summary>
        /// <returns></returns>
        private static SurfaceData GetSurfaceDataFromFace(ModelDoc2 selectedDoc, IFace2 face, int faceId, string fullIDString, bool isUpdateSurface, out bool alreadyFound)
        {
            alreadyFound = false;
            //find the entity that matches this full ID string
            string vPIDstr = fullIDString;
            // When the stored ID resolves to a face, that face replaces the one passed in, so the
            // rest of the method works on the object found through the persistent reference.
            Object matchingObject = GetObjectFromString(vPIDstr);
            if (matchingObject != null)
            {
                IFace2 mirrorFace = matchingObject as IFace2;
                if (matchingObject as IFace2 != face)
                {
                    IwAssert.Fails();
                }
                face = mirrorFace;
            }

            //check if this face was already imported into the object being edited
            if (!isUpdateSurface)
            {
                VPGASubDObject subDObject = Global.CurrentEditingObject as VPGASubDObject;
                if (subDObject != null)
                {
                    // A constraint matches either by the same ID string or by resolving to the
                    // same face under a different ID. In the second case the tag is rewritten to
                    // the current ID even when the constraint is not valid, and only valid matches
                    // skip the import.
                    foreach (BrepConstraintAttribute constraint in subDObject.SubDExec.GetAllBrepConstraints())
                    {
                        bool isValid = constraint.IsValid(true);
                        if (constraint.TagString != null && constraint.TagString == vPIDstr && isValid)
                        {
                            alreadyFound = true;
                            // This SurfaceData holds only the ID; alreadyFound tells the caller
                            // not to build geometry from it.
                            return new SurfaceData(vPIDstr);
                        }
                        if (constraint.TagString != null)
                        {
                            Object constraintObject = GetObjectFromString(constraint.TagString);
                            IFace2 constraintFace = constraintObject as IFace2;
                            if (constraintFace != null && constraintFace.IsSame(face))
                            {
                                //the face has a new ID, update the tag
                                constraint.TagString = vPIDstr;
                                if (isValid)
                                {
                                    alreadyFound = true;
                                    return new SurfaceData(vPIDstr);
                                }
                            }
                        }
                    }
                }
            }


            double[] boundingBoxValArr = (double[])face.GetBox();
            IwVector3d boundMinPt = new IwVector3d(boundingBoxValArr[0], boundingBoxValArr[1], boundingBoxValArr[2]);
            IwVector3d boundMaxPt = new IwVector3d(boundingBoxValArr[3], boundingBoxValArr[4], boundingBoxValArr[5]);
            IwExtent3d bound = new IwExtent3d(boundMinPt, boundMaxPt);
            // The tolerance is scaled from the largest side of the face's bounding box, so the
            // 1e-5 factor used below is relative to the size of the part.
            double tol = bound.DiagonalVector.MaxDimension;

            //find out the uv bounding box
            dynamic uvbounds = face.GetUVBounds();
            bool faceSense = face.FaceInSurfaceSense();
            double[] arrUVBounds = (double[])uvbounds;
            double uMin, uMax, vMin, vMax;
            uMin = arrUVBounds[0];
            uMax = arrUVBounds[1];
            vMin = arrUVBounds[2];
            vMax = arrUVBounds[3];
            IwVector2d UVmin = new IwVector2d(uMin, vMin);
            IwVector2d UVmax = new IwVector2d(uMax, vMax);
            IwExtent2d UVextents = new IwExtent2d(UVmin, UVmax);


            Surface swSurface = face.GetSurface();
            SurfaceParameterizationData sParams = null;
            BSurfParamData sBsurfParams = null;
            sParams = swSurface.Parameterization2();
            bool uClosedSurface = false;



            bool isUcone = swSurface.IsCone();


            //get the parameters for the surface (nurbs or sldworks data)
            int numPts = 10000; //control points in the u direction
            int numPts2 = 10000; //control points in the v direction

            int numAttempts = 0;
            int totalAttempts = 0;
            // The loop keeps asking for a B-spline until the control grid is at most 3000 per
            // direction and at most 30000 in total, for example 200 x 150 passes but 200 x 200
            // does not. It starts at 10000 so that the first pass always runs.
            while (numPts > 3000 || numPts2 > 3000 || (numPts * numPts2) > 30000)
            {
                // The four calls differ only in their two flags, and the order runs from the first
                // combination to the last, so the first call that returns data wins.
                sBsurfParams = swSurface.GetBSurfParams3(true, false, sParams, tol * 0.00001, out uClosedSurface);

                //if this didn't work, try one more time
                if (sBsurfParams == null)
                { sBsurfParams = swSurface.GetBSurfParams3(true, false, sParams, tol * 0.00001, out uClosedSurface); }

                //if still null, try again
                if (sBsurfParams == null)
                { sBsurfParams = swSurface.GetBSurfParams3(true, true, sParams, tol * 0.00001, out uClosedSurface); }

                //if still null, try one more time
                if (sBsurfParams == null)
                { sBsurfParams = swSurface.GetBSurfParams3(false, true, sParams, tol * 0.00001, out uClosedSurface); }

                //if we're null now try a fit
                if (sBsurfParams == null)
                {
                    numAttempts++;
                    if (numAttempts > 20)
                    { break; }
                    // A failed conversion triples the tolerance instead. After more than 20
                    // failures sBsurfParams stays null, and the code drops to the point-fitting
                    // path below.
                    tol *= 3;
                    continue;
                }

                //we we can't keep attempting the same thing or we will just wind up with 10000 x 10000 control grid
                numPts = sBsurfParams.ControlPointColumnCount;
                numPts2 = sBsurfParams.ControlPointRowCount;
                // Each oversized result doubles the tolerance, which lets the next conversion use
                // fewer control points. The cap of 50 tries stops the loop, and the last oversized
                // grid is then used as it is.
                tol *= 2;
                totalAttempts++;
                if (totalAttempts > 50)
                { break; }
            }

            //if surface is not parameterizable, create an nurb mesh and fit a nurb surface through that
            if (sBsurfParams == null)
            {
                //list the U and V values we'll fit at
                IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
                IwTArray<double> uVals = new IwTArray<double>();
                IwTArray<double> vVals = new IwTArray<double>();


                // The fallback samples a 200 x 200 grid that is evenly spaced over the face's UV
                // bounds, not over the full surface domain. The u and v values found here are
                // passed as the fit parameters, so the fitted surface shares the SolidWorks
                // parameterization.
                int uVal = 200;
                int vVal = 200;
                //eval the points in u and v
                for (int i = 0; i < uVal; i++)
                { uVals.Add(UVextents.Evaluate(i * 1.0 / (uVal - 1.0), 0.0).x); }
                for (int i = 0; i < vVal; i++)
                { vVals.Add(UVextents.Evaluate(0.0, i * 1.0 / (vVal - 1.0)).y); }


                for (int j = 0; j < uVal; j++)
                {
                    for (int i = 0; i < vVal; i++)
                    {
                        // Points are added with v varying fastest inside each u, which is the
                        // order InterpolatePoints reads for a uVal x vVal grid.
                        dynamic pt = swSurface.Evaluate(uVals[j], vVals[i], 0, 0);
                        double[] ptVals = (double[])pt;
                        IwVector3d newPt = new IwVector3d(ptVals[0], ptVals[1], ptVals[2]);
                        pts.Add(newPt);
                    }
                }

                //fit the surface to the points
                IwBSplineSurface iwSurf = null;
                IwBSplineSurface.InterpolatePoints(pts, uVal, vVal, 3, 3, null, uVals, vVals, IwCurveParameterizationType.IW_CPT_user, ref iwSurf);
                if (iwSurf != null)
                {
                    SurfaceData fittedSurfaceData = new SurfaceData(fullIDString);
                    fittedSurfaceData.SetBaseSurf(iwSurf);
                    return fittedSurfaceData;
                }
                // If the fallback fit also produced no surface, the face has no surface data, and
                // callers skip a null result.
                return null;
            }

            double[] uKnotsArray = (double[])sBsurfParams.UKnots;
            IwTArray<double> allUknots = new IwTArray<double>();
            double[] vKnotsArray = (double[])sBsurfParams.VKnots;
            IwTArray<double> allVknots = new IwTArray<double>();

            //get Uv order
            int uOrder = sBsurfParams.UOrder;
            int vOrder = sBsurfParams.VOrder;

            //evaluate points and knots
            IwVector2d surfMinDom = new IwVector2d(sParams.UMin, sParams.VMin);
            IwVector2d surfMaxDom = new IwVector2d(sParams.UMax, sParams.VMax);
            IwExtent2d UVdomain = new IwExtent2d(surfMinDom, surfMaxDom);


            //evaluate each point and store it in this new array
            IwVector3d[,] surfPoints = new IwVector3d[numPts, numPts2];
            double[,] weights = new double[numPts, numPts2];

            int pointRowSize = sBsurfParams.ControlPointDimension;
            int weightSize = pointRowSize - 1;
            for (int i = 0; i < numPts; i++)
            {
                for (int j = 0; j < numPts2; j++)
                {

                    // GetControlPoints is 1-based and takes the row (v) index before the column
                    // (u) index, so i and j are shifted by one and swapped here.
                    dynamic point = sBsurfParams.GetControlPoints(j + 1, i + 1);
                    if (point != null)
                    {
                        double[] pt = (double[])point;
                        IwVector3d newPoint = new IwVector3d(pt[0], pt[1], pt[2]);
                        surfPoints[i, j] = newPoint;
                        // A control point dimension of 4 means rational data, where the fourth
                        // value is the weight. Otherwise weights becomes null, marking the surface
                        // as non-rational.
                        if (weightSize == 3)
                        {
                            weights[i, j] = pt[3];
                        }
                        else
                        {
                            weights = null;
                        }
                    }

                }
            }



            //for each unique U knot value, store it together with the number of times it is repeated
            IwTArray<int> numDupUknots = new IwTArray<int>();
            IwTArray<int> numDupVknots = new IwTArray<int>();
            // prevKnot starts at -1, but the numKnotReps == 0 branch handles the first knot, so a
            // real knot value of -1 is not mistaken for a repeat.
            double prevKnot = -1;
            int numKnotReps = 0;
            int knotCounter = 0;
            // This compresses the knot vector into unique values and their multiplicities, for
            // example 0,0,0,0,1,2,2,2,2 becomes knots 0,1,2 with counts 4,1,4. The comparison is
            // exact, so knots that differ only by rounding stay separate.
            for (int i = 0; i <= uKnotsArray.GetUpperBound(0); i++)
            {
                double next = uKnotsArray[i];

                if (numKnotReps == 0)
                {
                    numKnotReps++;
                    allUknots.Add(next);
                    numDupUknots.Add(numKnotReps);
                }
                else if (prevKnot == next)
                {
                    numKnotReps++;

                    numDupUknots[knotCounter]++;
                }
                else
                {
                    numKnotReps = 1;
                    allUknots.Add(next);
                    numDupUknots.Add(numKnotReps);
                    knotCounter++;
                }

                //set the previous knot
                prevKnot = next;
            }

            numKnotReps = 0;
            knotCounter = 0;
            prevKnot = -1;
            for (int i = 0; i <= vKnotsArray.GetUpperBound(0); i++)
            {
                var next = vKnotsArray[i];

                if (numKnotReps == 0)
                {
                    numKnotReps++;
                    allVknots.Add(next);
                    numDupVknots.Add(numKnotReps);
                }
                else if (prevKnot == next)
                {
                    numKnotReps++;

                    numDupVknots[knotCounter]++;
                }
                else
                {
                    numKnotReps = 1;
                    allVknots.Add(next);
                    numDupVknots.Add(numKnotReps);
                    knotCounter++;
                }

                //set the previous knot
                prevKnot = next;
            }




            // SolidWorks reports order, and degree is one less, so cubic means order 4 and degree
            // 3.
            int uDeg = uOrder - 1;
            int vDeg = vOrder - 1;

            return new SurfaceData(surfPoints, weights, allUknots, allVknots, numDupUknots, numDupVknots, UVdomain, UVextents, faceSense, isUcone, uDeg,
                vDeg, uClosedSurface, faceId, fullIDString);
        }

        /// <summary>
        /// Trims a partial surface using a SolidWorks data.  Adds the trimmed surface to the Brep
        /// </summary>
        /// <param name="face"></param>
        /// <param name="data"></param>
        public static void TrimSurfaceDataUsingFace(IFace2 face, SurfaceData data, IwBrep pBrep)
        {
            //find all the loops
            int totLoopCount = face.GetLoopCount();
            int totEdgeCount = face.GetEdgeCount();
            ILoop2 firstLoop = face.GetFirstLoop();
            var loopArr = new IwTArray<ILoop2>();
            loopArr.Add(firstLoop);
            ILoop2 currentLoop = firstLoop.GetNext();
            while (currentLoop != null)
            {
                loopArr.Add(currentLoop);
                currentLoop = currentLoop.GetNext();
            }

            //store the info we need for our trim surface routine
            IwTArray<int> curveLoopCounts = new IwTArray<int>();
            IwTArray<Curve> curves3D = new IwTArray<Curve>();
            IwTArray<IwOrientationType> curveOrientations = new IwTArray<IwOrientationType>();
            IwTArray<IwVector3d> basePoints = new IwTArray<IwVector3d>();
            IwTArray<bool> loopIscyclic = new IwTArray<bool>();
            IwTArray<bool> loopIsCyclicReversed = new IwTArray<bool>();
            IwTArray<bool> usSameOrientation = new IwTArray<bool>();
            bool hasInnerLoop = false;
            Dictionary<Curve, double> toBeTol = new Dictionary<Curve, double>();
            IwExtent3d totalBBox = new IwExtent3d();
            totalBBox.Init();


            Face2 face2 = face as Face2;
            if (face2 == null)
            {
                IwAssert.Message("Null face cast failure.");
                return;
            }
            var bFaceSense = face2.FaceInSurfaceSense();

            foreach (ILoop2 loop in loopArr)
            {
                CoEdge firstCoEdge = loop.GetFirstCoEdge();
                CoEdge firstCEdge = firstCoEdge;
                var iLoopsense = loop.IsOuter();

                //this conditional occurs with a single edge from a Cone
                //this forces it to be an 'isoparametric curve', which is required by the algorithims in the kernal
                if (loop.IsSingular())
                {
                    continue;
                }

                loopIscyclic.Add(iLoopsense);
                //check if any are inner
                if (!iLoopsense)
                { hasInnerLoop = true; }
                int originalCount = 0;
                // Coedges are walked until the ring comes back to the first one. GetNext runs
                // before each is read, so the first coedge is processed last, and every coedge is
                // still visited once.
                while (firstCoEdge != null)
                {
                    if (originalCount > 0 && (ReferenceEquals(firstCoEdge, firstCEdge)))
                    { break; }
                    originalCount++;
                    firstCoEdge = firstCoEdge.GetNext();
                    var temp = firstCoEdge.GetCurve();
                    //store a flag for if the coedge sense is reversed
                    if (firstCoEdge.GetSense())
                    {
                        curveOrientations.Add(IwOrientationType.IW_OT_same);
                    }
                    else
                    {
                        curveOrientations.Add(IwOrientationType.IW_OT_opposite);
                    }

                    IEdge iEdge = firstCoEdge.GetEdge();
                    bool reversed = iEdge.IsParamReversed();
                    loopIsCyclicReversed.Add(reversed);
                    bool usSenseSameOrientation = iEdge.IEdgeInFaceSense2(face2);
                    usSameOrientation.Add(usSenseSameOrientation);


                    Curve curve = GetIwCurveFromSwCurve(iEdge);
                    double tol;
                    bool isTol = iEdge.IsTolerant(out tol);
                    if (isTol)
                    {
                        // Dictionary.Add throws if the same curve object were added twice; each
                        // edge supplies its own curve here.
                        toBeTol.Add(curve, tol);
                    }
                    curves3D.Add(curve);

                    IwExtent3d curveBoundingBox = new IwExtent3d();
                    curve.CalculateBoundingBox(ref curveBoundingBox);
                    totalBBox.Union(curveBoundingBox, ref totalBBox);
                    basePoints.Add(curve.StartPoint); //we can use this later to determine orientations
                }
                curveLoopCounts.Add(originalCount);
            }

            // Orientations must agree end to start within each loop before trimming. This relies
            // on curveLoopCounts matching the order of curves3D.
            CheckCurveOrientations(curveLoopCounts, curves3D, curveOrientations);

            var rawSurface = face.GetSurface();
            var mSurface = rawSurface as Surface;


            var untrimmedUVmidPoint = data.m_UVSurfDomain.Evaluate(0.5, 0.5);
            var returnVal = mSurface.Evaluate(untrimmedUVmidPoint.x, untrimmedUVmidPoint.y, 0, 0);
            var untrimmedMidPoint = new IwVector3d(returnVal[0], returnVal[1], returnVal[2]);
            var untrimmedMidNormal = new IwVector3d(returnVal[3], returnVal[4], returnVal[5]);

            IwVector3d normal = default(IwVector3d);
            IwVector3d eMidPt = default(IwVector3d);
            data.m_baseSurface.EvaluateNormal(data.m_baseSurface.NaturalUVDomain.Evaluate(0.5, 0.5), true, true, ref eMidPt, ref normal);

            //verify midpoints are the same
            if (eMidPt.DistanceBetween(untrimmedMidPoint) > untrimmedMidPoint.MaxDimension * 1e-06 * 100)
            {
                IwAssert.Message("Midpoints of surfaces not same");
            }
            else if (normal.Dot(untrimmedMidNormal) < 0)
            {
                //the incoming surface normal is opposite from our trimmed surface, rotate the uv of the surface
                data.m_baseSurface.SwapUV();

            }

            //determine the surface orientation
            IwOrientationType surfaceOrientationType = IwOrientationType.IW_OT_same;
            if (data.m_surfaceSameOrientation)
            {
                surfaceOrientationType = IwOrientationType.IW_OT_opposite;
            }

            pBrep.MakeComposites = true;

            //we need to have at least one 'standard' (outter loop)
            if (curveLoopCounts.Size > 0 & hasInnerLoop)
            {
                if (!loopIscyclic[0])
                {


                    
                    int nonInnerIndex = loopIscyclic.Size - 1;
                    for (int i = 0; i < loopIscyclic.Size; i++)
                    {
                        if (loopIscyclic[i])
                        {
                            nonInnerIndex = i;
                            break;
                        }
                    }

                    bool cond = true;
                    while( cond)
                    {
                        //offset the arrays so a non-inner index is called first
                    
                        //move the last item in the array to the front
                        curveLoopCounts.RotateArray(curveLoopCounts.Size - 1);

                        curves3D.RotateArray(curves3D.Size - curveLoopCounts[0]);

                        curveOrientations.RotateArray(curveOrientations.Size - curveLoopCounts[0]);

                        basePoints.RotateArray(basePoints.Size - curveLoopCounts[0]);

                        //needs to be first
                        loopIscyclic.RotateArray(loopIscyclic.Size - 1);

                        cond = !loopIscyclic[0];

                    }
                }
            }

            // An opposite orientation is turned into same by swapping UV, so the trimmer always
            // gets IW_OT_same.
            if (surfaceOrientationType == IwOrientationType.IW_OT_opposite)
            {
                surfaceOrientationType = IwOrientationType.IW_OT_same;
                data.m_baseSurface.SwapUV();
            }

            //do the trimming under a lock, and dump into the brep
            lock (pBrep)
            {
                IwSurface pOutputSurface = null;
                IwTrimmingTools.TrimSurfaceWithModelSpaceCurvesRotateSeam(pBrep.InfiniteRegion, pBrep.Tolerance,
                    curveLoopCounts, curves3D, curveOrientations, basePoints, data.m_baseSurface,
                    data.m_baseSurface.NaturalUVDomain,
                    surfaceOrientationType,false,
                    true, true, false, ref pOutputSurface);

                //when importing small surfaces directly after a tiny globally-scaled extrusion, precision issues
                //can cause failures in CurveImporter::DetermineEdgeStatus
                //by raising the tolerance of the curves, this is fixed
                foreach (var keyPair in toBeTol)
                {
                    var pEdge = keyPair.Key.Owner as CEdge;
                    if (pEdge != null)
                    {
                        IwTArray<Edge> edges = new IwTArray<Edge>();
                        pEdge.GetEdges(edges);

                        foreach (var iEdge in edges)
                        {
                            // Tolerances can only be set after trimming, because that is when the
                            // curves have owner edges in the Brep.
                            iEdge.SetTolerance(keyPair.Value, true);
                        }
                    }
                    else
                    {
                        var edge = keyPair.Key.Owner as Edge;
                        if (edge != null)
                        {
                            edge.SetTolerance(keyPair.Value, true);
                        }
                    }
                }




                if (pOutputSurface != null)
                {
                    // If the trimmer returned a new surface, the old one is notified and disposed,
                    // and the result replaces it in data.
                    if (!ReferenceEquals(data.m_baseSurface, pOutputSurface))
                    {
                        data.m_baseSurface.Notify(IwNotifyOperation.Destroy, pOutputSurface, null);
                        data.m_baseSurface.Dispose();
                        data.m_baseSurface = pOutputSurface as IwBSplineSurface;
                    }
                }
                else
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// makes the orientations of the curves in each loop consistent, so each curve starts where the previous one ends
        /// </summary>
        /// <param name="curveLoops"></param>
        /// <param name="curves3D"></param>
        /// <param name="curveOrientations"></param>
        private static void CheckCurveOrientations(IwTArray<int> curveLoops, IwTArray<Curve> curves3D, IwTArray<IwOrientationType> curveOrientations)
        {
            int overallIndex = 0;

            for (int i = 0; i < curveLoops.Size; i++)
            {
                int numLoopCurves = curveLoops[i];

                if (numLoopCurves > 1)
                {
                    for (int j = 0; j < numLoopCurves; j++)
                    {
                        int startIndex = overallIndex + j;
                        int endIndex = 0;
                        if (j == numLoopCurves - 1)
                        {
                            endIndex = overallIndex;
                        }
                        else
                        {
                            endIndex = startIndex + 1;
                        }

                        Curve curve1 = curves3D[startIndex];
                        Curve curve2 = curves3D[endIndex];
                        IwVector3d sp1;
                        IwVector3d ep1;
                        if (curveOrientations[startIndex] == IwOrientationType.IW_OT_same)
                        {
                            sp1 = curve1.StartPoint;
                            ep1 = curve1.EndPoint;
                        }
                        else
                        {
                            ep1 = curve1.StartPoint;
                            sp1 = curve1.EndPoint;
                        }

                        IwVector3d sp2;
                        IwVector3d ep2;
                        if (curveOrientations[endIndex] == IwOrientationType.IW_OT_same)
                        {
                            sp2 = curve2.StartPoint;
                            ep2 = curve2.EndPoint;
                        }
                        else
                        {
                            ep2 = curve2.StartPoint;
                            sp2 = curve2.EndPoint;
                        }

                        //if the start of 2 is closer to the end of 1, then the orientation of 2 to the same as 1
                        if (ep1.DistanceBetween(sp2) > ep1.DistanceBetween(ep2))
                        {
                            if (curveOrientations[endIndex] == IwOrientationType.IW_OT_same)
                            {
                                curveOrientations[endIndex] = IwOrientationType.IW_OT_opposite;
                            }
                            else
                            {
                                curveOrientations[endIndex] = IwOrientationType.IW_OT_same;
                            }
                        }

                        //if start of 1/end of 2
                        else if (ep1.DistanceBetween(sp2) > sp1.DistanceBetween(sp2))
                        {
                            if (curveOrientations[startIndex] == IwOrientationType.IW_OT_same)
                            {
                                curveOrientations[startIndex] = IwOrientationType.IW_OT_opposite;
                            }
                            else
                            {
                                curveOrientations[startIndex] = IwOrientationType.IW_OT_same;
                            }
                        }
                    }
                }
                overallIndex += numLoopCurves;
            }
        }

        public static Object GetObjectFromString(string IDstring)
        {
            if (IDstring == "")
            {
                return null;
            }

            //find the entity that matches this full ID string
            char[] splitArr = { ';' };
            string[] objIDsplits = IDstring.Split(splitArr);
            // Only the text after the last ';' is the encoded persistent reference; the earlier
            // segments are only searched for the word "Assembly" to pick which document resolves
            // it.
            string localID = objIDsplits[objIDsplits.Length - 1];
            ModelDoc2 assemModDoc = GetAssemModDoc();
            ModelDoc2 partModDoc = GetPartModDoc();

            Object outEntity = null;
            ModelDocExtension selDocExtension = null;

            // Each byte is stored as exactly three decimal digits, so a local ID of length 3n
            // decodes to n bytes; a length that is not a multiple of three leaves its trailing
            // digits unread.
            byte[] byPersistIDarr = new byte[localID.Length / 3];
            Object byPersistID = null;
            int entType = 0;

            // Any ID containing "Assembly" is resolved in the assembly document; every other ID is
            // resolved in the part document, and a missing document gives null.
            if (IDstring.Contains("Assembly"))
            {
                if (assemModDoc == null)
                {
                    return null;
                }
                selDocExtension = assemModDoc.Extension;
            }
            else
            {
                if (partModDoc == null)
                {
                    return null;
                }
                selDocExtension = partModDoc.Extension;
            }


            for (int i = 0; i <= localID.Length - 3; i = i + 3)
            {
                int pos = (int)i / 3;
                // Convert.ToByte throws if a three-digit group is not a number or is above 255.
                byPersistIDarr[pos] = Convert.ToByte(localID.Substring(i, 3));
            }

            byPersistID = byPersistIDarr;

            outEntity = selDocExtension.GetObjectByPersistReference3(byPersistID, out entType);

            return outEntity;
        }

        public static string GetStringFromID(byte[] vPIDarr)
        {
            // This starts as null, so an empty array returns null rather than an empty string.
            string outVal = null;
            if (vPIDarr == null)
            {
                return null;
            }
            //Stuff the byte values into a string, this string will be 3 times as long as vPIDarr
            foreach (int e in vPIDarr)
            {
                // The "000" part pads every byte to three digits, for example 7 becomes "007" and
                // 200 stays "200", so GetObjectFromString can cut the string back into fixed
                // three-character groups.
                outVal = outVal + e.ToString("###000");
            }
            return outVal;
        }
    }
}
