/*
 * Adds chain editing, curve fitting and blend-section construction to the composite edge. Edge
 * membership changes through SetEdges, AppendEdge, PrependEdge, RemoveEdge and SplitAt.
 * PartitionIntoGroups uses ExtendEdgeChain and SplitAt to cut the composites linked across radial
 * edges into runs that lie on one continuous chain and runs that do not, and BuildCurves treats
 * the two kinds differently. GetBlendSections returns a ruled section when an OffsetCurve exists,
 * brep edge and vertex sections for boundary composites, or else the bare curve. RefineMinimalPath
 * stores a mesh path in minimalPathEdges, which ComputeOptimalTangents can fit through, and
 * BuildCurveFromEdges writes one shared curve and per-edge parameter ranges into the poly-edge
 * attributes.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Linq;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;

#endregion

namespace Teltazo.SolidsApplications
{
    public partial class IwMTNCompositeEdge
    {
        /// <summary>
        /// Clears edgeArray, copies the chain into it and asserts on any null entry.
        /// </summary>
        internal void CopyEdgesChecked(IwTArray<IwPolyEdge> edgeArray)
        {
            edgeArray.ReSet();
            this.GetEdges(edgeArray);
            for(int i=0; i<edgeArray.Size; i++)
            {
                edgeArray[i] = edgeArray[i];
                if(edgeArray[i] == null)
                {
                    IwAssert.Fails();
                }
            }
        }

        internal void OnReset()
        {
        }

        /// <summary>
        /// Grows a chain in tmpArray starting from startEdge, accepting only edges contained in
        /// edgeArray. It first walks forward with GetCCWExtension, then walks backward from the
        /// chain's first edge with GetCWExtension, prepending each edge. Both walks stop at a
        /// missing extension, at an edge outside edgeArray, or at a vertex of valence above 4.
        /// </summary>
        internal void ExtendEdgeChain(IwPolyEdge startEdge, IwTArray<IwPolyEdge> edgeArray, IwTArray<IwPolyEdge> tmpArray)
        {
            tmpArray.ReSet();
            IwPolyEdge currentEdge = startEdge;
            Int32 iIndex;
            Boolean bFinished = false;
            while (bFinished == false)
            {
                // Meeting an edge already collected means the forward walk closed a loop. If that
                // edge is not the first one, the edges before it are removed, so the chain begins
                // where the loop begins.
                if (tmpArray.FindElement(currentEdge, out iIndex))
                {
                    bFinished = true;
                    if (iIndex <= 0)
                        break;

                    tmpArray.RemoveAt(0, iIndex);
                    break;
                }

                tmpArray.Add(currentEdge);
                
                IwPolyEdge nextEdge = MeshToNurbs.GetCCWExtension(currentEdge);
   
                if (nextEdge == null)
                {
                    bFinished = true;
                    break;
                }
                // The next edge is refused when its start vertex has valence above 4.
                if (ExtensionMethodsMeshToNurbs.Attr(nextEdge.StartVertex).valence > 4)
                {
                    bFinished = true;
                    break;
                }
                if (edgeArray.FindElement(nextEdge, out iIndex) == false)
                {
                    bFinished = true;
                    break;
                }
                currentEdge = nextEdge;
            }

            // Backward walk from the current first edge; here the valence test is applied to the
            // current edge's own start vertex.
            currentEdge = tmpArray[0];
            bFinished = false;
            while (bFinished == false)
            {
                IwPolyVertex currentVertex = currentEdge.StartVertex;
                if (ExtensionMethodsMeshToNurbs.Attr(currentVertex).valence > 4)
                {
                    bFinished = true;
                    return;
                }

                IwPolyEdge nextEdge = MeshToNurbs.GetCWExtension(currentEdge);

                // A CW extension already in tmpArray ends the walk, so a loop is not prepended a
                // second time.
                if ((nextEdge != null) && (edgeArray.FindElement(nextEdge, out iIndex)))
                {
                    if (tmpArray.FindElement(nextEdge, out iIndex))
                    {
                        bFinished = true;
                        return;
                    }

                    tmpArray.InsertAt(0, nextEdge);
                    currentEdge = nextEdge;
                }
                else
                {
                    bFinished = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Replaces the chain contents with edgeList. Unlike AppendEdge and PrependEdge, it does
        /// not attach this composite to the edges as an attribute.
        /// </summary>
        internal void SetEdges(IwTArray<IwPolyEdge> edgeList)
        {
            this.m_edgeList.ReSet();
            Int32 iReturnID = this.m_edgeList.Append(edgeList);
        }

        /// <summary>
        /// Inserts the edge at the front and attaches this composite to it as an attribute;
        /// RemoveEdge undoes both steps.
        /// </summary>
        internal void PrependEdge(IwPolyEdge edge)
        {
            this.m_edgeList.InsertAt(0, edge);
            edge.AddAttribute(this);
        }
        /// <summary>
        /// Adds the edge at the end and attaches this composite to it as an attribute.
        /// </summary>
        internal void AppendEdge(IwPolyEdge edge)
        {
            this.m_edgeList.Add(edge);
            edge.AddAttribute(this);
        }

        /// <summary>
        /// Removes the edge from the chain and detaches this composite's attribute from it; the
        /// detach runs whether or not the removal found the edge.
        /// </summary>
        internal void RemoveEdge(IwPolyEdge edge)
        {
            Boolean bOK = this.m_edgeList.RemoveElement(edge);

            edge.RemoveAttribute(this);
        }

        /// <summary>
        /// Moves the given edge and every edge after it into a new composite and returns that
        /// composite; this composite keeps the edges before it. For example, [a,b,c,d] split at c
        /// leaves [a,b] here and puts [c,d] in the new one. It returns null when the edge is not in
        /// the chain. Splitting at the first edge would leave this composite empty, so that case
        /// asserts and returns null.
        /// </summary>
        internal IwMTNCompositeEdge SplitAt(IwPolyEdge edge)
        {
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeArray);

            //find the point to start your new curve
            for (Int32 i = 0; i < edgeArray.Size; i++)
            {
                if (edge == edgeArray[i])
                {
                    if (i == 0)
                    {
                        IwAssert.Fails();
                        return (null);
                    }

                    // The new composite is registered in the compositeEdges list of the composite
                    // face of the first edge's face before it is returned.
                    IwMTNCompositeEdge newEdge = new IwMTNCompositeEdge(this.MeshToNurbs);
                    // Edges move through RemoveEdge and AppendEdge, so each poly edge's attribute
                    // switches from this composite to the new one.
                    for (Int32 j = i; j < edgeArray.Size; j++)
                    {
                        IwPolyEdge nextEdge = edgeArray[j];
                        this.RemoveEdge(nextEdge);
                        newEdge.AppendEdge(nextEdge);
                    }

                    // Add to composite face
                    MeshToNurbs.GetCompositeFaceOfFace(edgeArray[0].PolyFace).compositeEdges.Add(newEdge);

                    return (newEdge);
                }
            }
            return (null);
        }

        /// <summary>
        /// Gathers, by breadth-first search over radial links, every composite connected to this
        /// one. It then extends one continuous chain through their edges and splits each visited
        /// composite wherever its edges switch between lying on that chain (or its radials) and
        /// not. Runs on the chain go to westComposites, the others to eastComposites, and edgeArray
        /// receives the chain. BuildCurves fits one curve along edgeArray for the west group and
        /// lets each east composite fit its own.
        /// </summary>
        internal void PartitionIntoGroups(IwTArray<IwPolyEdge> edgeArray, IwTArray<IwMTNCompositeEdge> westComposites, IwTArray<IwMTNCompositeEdge> eastComposites)
        {
            edgeArray.ReSet();
            westComposites.ReSet();
            eastComposites.ReSet();

            // masterEdgeList gathers every edge of the visited composites and their radials, and
            // it bounds the chain that ExtendEdgeChain may build.
            IwTArray<IwPolyEdge> masterEdgeList = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> polyEdgeList = new IwTArray<IwPolyEdge>();

            IwTArray<IwMTNCompositeEdge> compositeToBeVisited = new IwTArray<IwMTNCompositeEdge>();
            IwTArray<IwMTNCompositeEdge> visitedComposites = new IwTArray<IwMTNCompositeEdge>();
            compositeToBeVisited.Add(this);

            Int32 iIndex;
            Boolean bFinished = false;

            Boolean bGoTheOtherWay = false;
            while (bFinished == false)
            {
                // When the queue runs dry, both ends of the chain built so far are checked. A
                // valence-4 end vertex with a further extension pulls the composite beyond it into
                // the queue. bGoTheOtherWay lets this happen only once, until newly queued radial
                // composites reset it.
                if(compositeToBeVisited.Size == 0)
                {
                    // we have composite with only one or two edges
                    if (bGoTheOtherWay == false)
                    {
                        if (masterEdgeList.Size > 0)
                        {
                            this.ExtendEdgeChain(masterEdgeList[0], masterEdgeList, edgeArray);
                            if (edgeArray.Size == 0)
                            {
                                IwAssert.Fails();
                                return;
                            }

                            if (ExtensionMethodsMeshToNurbs.Attr(edgeArray[0].StartVertex).valence == 4)
                            {
                                IwPolyEdge nextEdgeFromIt = MeshToNurbs.GetCWExtension(edgeArray[0]);
                                if (nextEdgeFromIt != null)
                                {
                                    bGoTheOtherWay = true;
                                    IwMTNCompositeEdge nextCompositeFromIt = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(nextEdgeFromIt);
                                    if (nextCompositeFromIt != null)
                                    {
                                        compositeToBeVisited.Add(nextCompositeFromIt);
                                    }
                                }
                            }

                            if (ExtensionMethodsMeshToNurbs.Attr(edgeArray.LastElement.EndVertex).valence == 4)
                            {
                                IwPolyEdge nextEdgeFromIt = MeshToNurbs.GetCCWExtension(edgeArray.LastElement);
                                if (nextEdgeFromIt != null)
                                {
                                    bGoTheOtherWay = true;
                                    IwMTNCompositeEdge nextCompositeFromIt = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(nextEdgeFromIt);
                                    if (nextCompositeFromIt != null)
                                    {
                                        compositeToBeVisited.Add(nextCompositeFromIt);
                                    }
                                }
                            }
                        }
                    }
                }

                if (compositeToBeVisited.Size == 0)
                    break;

                // The queue is processed first in, first out; composites already visited are
                // skipped.
                IwMTNCompositeEdge currentComposite = compositeToBeVisited.FirstElement;
                compositeToBeVisited.RemoveFirst();

                if (visitedComposites.FindElement(currentComposite, out iIndex) == false)
                {
                    visitedComposites.Add(currentComposite);
 
                    currentComposite.GetEdges(polyEdgeList);
                    foreach (IwPolyEdge polyEdge in polyEdgeList)
                    {
                        if(polyEdge.StartVertex == null)
                        {
                            IwAssert.Fails();
                        }

                        Boolean bAdded = masterEdgeList.AddUnique(polyEdge);
                        
                        if (polyEdge.Radial != null)
                        {
                            Boolean bAddedRadial = masterEdgeList.AddUnique(polyEdge.Radial);

                            // A composite across a radial edge joins the queue when it is neither
                            // queued nor visited, and that re-enables the end check above.
                            IwMTNCompositeEdge radialComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(polyEdge.Radial);
                            if (radialComposite != null)
                            {
                                if (compositeToBeVisited.FindElement(radialComposite, out iIndex) == false)
                                {
                                    if (visitedComposites.FindElement(radialComposite, out iIndex) == false)
                                    {
                                        compositeToBeVisited.Add(radialComposite);
                                        bGoTheOtherWay = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if (masterEdgeList.Size == 0)
                return;

            // Final chain over all gathered edges, started from the first edge gathered.
            this.ExtendEdgeChain(masterEdgeList[0], masterEdgeList, edgeArray);

            IwTArray<IwPolyEdge> radialEdgeList = new IwTArray<IwPolyEdge>();
            // Radials of the chain edges also count as on-chain in the classification below.
            foreach(IwPolyEdge polyEdge in edgeArray)
            {
                if(polyEdge.Radial != null)
                    radialEdgeList.Add(polyEdge.Radial);
            }

            IwMTNCompositeEdge prevComp = null;
            foreach (var longitude in visitedComposites)
            {
                longitude.GetEdges(polyEdgeList);

                // iNSCount holds the state of the current run: 1 for on-chain edges, -1 for
                // off-chain, and 0 before the first edge. A change of state splits the composite
                // at that edge, the finished run goes to west (1) or east (-1), and the new
                // composite becomes the current run. For example, [a,b,c,d] with a and b on the
                // chain splits at c, so [a,b] goes west and [c,d] goes east.
                Int32 iNSCount = 0;
                prevComp = longitude;
                foreach (IwPolyEdge polyEdge in polyEdgeList)
                {
                    Boolean bIsNorthSouth = false;
                    Boolean addedEdge = false;
                    if (edgeArray.FindElement(polyEdge, out iIndex))
                    {
                        bIsNorthSouth = true;
                    }
                    if (radialEdgeList.FindElement(polyEdge, out iIndex))
                    {
                        bIsNorthSouth = true;
                    }

                    if (iNSCount == 0)
                    {
                        if (bIsNorthSouth)
                        {
                            iNSCount = 1;
                        }
                        else
                        {
                            iNSCount = -1;
                        }
                    }
                    else if (bIsNorthSouth && iNSCount == -1)
                    {
                        addedEdge = true;
                    }
                    else if ((bIsNorthSouth == false) && (iNSCount == 1))
                    {
                        addedEdge = true;
                    }

                    // create new composite edge if neccessary
                    if (addedEdge)
                    {
                        IwMTNCompositeEdge newCompEdge = prevComp.SplitAt(polyEdge);
                        if (newCompEdge == null)
                        {
                            IwAssert.Fails();
                        }

                        if (iNSCount == 1)
                        {
                            westComposites.Add(prevComp);
                        }
                        if (iNSCount == -1)
                        {
                            eastComposites.Add(prevComp);
                        }

                        prevComp = newCompEdge;
                        if (bIsNorthSouth == true)
                        {
                            iNSCount = 1;
                        }
                        else
                        {
                            iNSCount = -1;
                        }
                    }
                 }

                // The last run of each composite is filed according to its state; a composite with
                // no edges lands in eastComposites.
                if (iNSCount == 1)
                {
                    westComposites.Add(prevComp);
                }
                else
                {
                    eastComposites.Add(prevComp);
                }
            }
        }

        /// <summary>
        /// Rebuilds Curve and OffsetCurve so that their derivatives at each knot follow
        /// projectedCurve wherever Curve's knot points lie on it. Curve's knots are used to
        /// evaluate both curves, and both are cast to B-splines. Where a knot point is off
        /// projectedCurve, the original points and derivatives are kept. Both curves are then
        /// re-interpolated through the same knots, and each one is replaced only when its
        /// interpolation succeeds.
        /// </summary>
        internal void UpdateCurvesFromSpline(IwCurve projectedCurve)
        {
            IwBSplineCurve curve = this.Curve as IwBSplineCurve;
            IwBSplineCurve offsetCurve = this.OffsetCurve as IwBSplineCurve;

            // The matching tolerance is a millionth of projectedCurve's approximate length, so a
            // curve about 100 long gives 1e-4.
            Double dSpanLength = projectedCurve.ApproximateLength(10) * 1.0e-6;

            IwTArray<IwVector3d> fromPoints  = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> fromNormals = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> toPoints    = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> toNormals   = new IwTArray<IwVector3d>();
            
            IwTArray<Double> knots = new IwTArray<Double>();
            curve.GetKnots(knots);

            IwVector3d origPoint = default(IwVector3d);
            IwVector3d origNormal = default(IwVector3d);
            IwVector3d newPoint = default(IwVector3d);
            IwVector3d newNormal = default(IwVector3d);
            IwVector3d projPoint = default(IwVector3d);
            IwVector3d projNormal = default(IwVector3d);
            Boolean onEdge = false;
            Double projParam = 0.0;
            Double dist = 0.0;
            foreach (Double knot in knots)
            {
                // Evaluate1st yields a point and its first-derivative vector; the variables named
                // ...Normal hold these derivatives.
                curve.Evaluate1st(knot, true, ref origPoint, ref origNormal);

                IwExtent1d toParamLeft = curve.GetKnotSpanInterval(knot, true);
                IwExtent1d toParamRight = curve.GetKnotSpanInterval(knot, false);

                offsetCurve.Evaluate1st(knot, true, ref newPoint, ref newNormal);

                projectedCurve.DropPoint(origPoint, dSpanLength, ref onEdge, ref projParam, ref dist);
                
                if (onEdge == true)
                {
                    IwExtent1d fromParamDomain = projectedCurve.GetKnotSpanInterval(projParam, true);

                    projectedCurve.Evaluate1st(projParam, true, ref projPoint, ref projNormal);
                    // The projected derivative is flipped when it points against Curve's
                    // derivative, and then the knot span on the other side of the knot is used for
                    // scaling.
                    if (projNormal.Dot(origNormal) < 0.0)
                    {
                        projNormal = -projNormal;
                        toParamLeft = toParamRight;
                    }

                    // adjust to lengths
                    projNormal *= fromParamDomain.Length;
                    // The derivative is rescaled from projectedCurve's knot span to Curve's: it is
                    // multiplied by the projected span length and divided by Curve's span length,
                    // so spans 2 and 0.5 scale it by 4.
                    projNormal /= toParamLeft.Length;

                    fromPoints.Add(origPoint);
                    fromNormals.Add(projNormal);

                    // For the offset curve the vector is further scaled by the ratio of the
                    // offset's derivative length to Curve's; lengths 3 and 2 give 1.5.
                    Double scalarToPortion = (newNormal.Length() / origNormal.Length());
                    projNormal *= scalarToPortion;

                    toPoints.Add(newPoint);
                    toNormals.Add(projNormal);
                }
                else
                {
                    fromPoints.Add(origPoint);
                    fromNormals.Add(origNormal);
                    toPoints.Add(newPoint);
                    toNormals.Add(newNormal);
                }
            }

            IwBSplineCurve guessCurve = null;
            // Interpolation through points and derivatives at the original knots. The old
            // OffsetCurve is disposed before it is replaced.
            IwCurve.CreateByInterpolateWithKnots(3, fromPoints, fromNormals, knots, ref guessCurve);
            if (guessCurve != null)
            {
                this.Curve = guessCurve;
            }

            IwBSplineCurve guessCurve2 = null;
            IwCurve.CreateByInterpolateWithKnots(3, toPoints, toNormals, knots, ref guessCurve2);
            if (guessCurve2 != null)
            {
                this.OffsetCurve.Dispose();
                this.OffsetCurve = guessCurve2;
            }
        }

        /// <summary>
        /// Builds a blend section from the brep edge of use, covering the stretch between the start
        /// points of radialEdge and nextEdge. The edge curve is copied, oriented to agree with the
        /// face use, and trimmed to that stretch. It is then dropped onto a copy of the face
        /// surface to get its UV curve and wrapped in an IwBlendSection with isTopEdge passed
        /// through. It returns null, disposing the copies, if the surface copy or the UV curve
        /// fails.
        /// </summary>
        internal IwBlendSection CreateEdgeBlendSection(IwPolyEdge radialEdge, IwPolyEdge nextEdge, IwEdgeuse use, bool isTopEdge = false)
        {
            IwEdge edge = use.Edge;

            IwVector3d edgeRadialStart = radialEdge.StartPoint;
            IwVector3d edgeRadialTan = radialEdge.CCWVector;

            IwVector3d edgeNextStart = nextEdge.StartPoint;
            IwVector3d edgeNextTan = nextEdge.CCWVector;
            // nextEdge's direction is reversed for the end-point lookup below.
            edgeNextTan = -edgeNextTan;

            IwCurve edgeCurve = edge.Curve;

            Boolean bSameVertex = false;
            if (radialEdge.StartVertex == nextEdge.StartVertex)
            {
                bSameVertex = true;
            }

            IwBSplineCurve guessCurve = new IwBSplineCurve(edgeCurve as IwBSplineCurve);
            // The copy is reversed when the edge use and its face use have opposite orientations
            // (Right with Left, or Left with Right).
            if (use.Orientation == IwOrientationType.Right)
            {
                if (use.Loopuse.Faceuse.Orientation == IwOrientationType.Left)
                    guessCurve.ReverseParameterization();
            }

            if (use.Orientation == IwOrientationType.Left)
            {
                if (use.Loopuse.Faceuse.Orientation == IwOrientationType.Right)
                    guessCurve.ReverseParameterization();
            }

            Double dMin = 0.0, dMax = 0.0, dDummy = 0.0;
            Boolean bOnEdge = false;

            IwExtent1d intervals = guessCurve.NaturalInterval;

            Boolean bFirstTime = false;
            IwVector3d edgeMin = default(IwVector3d);
            guessCurve.EvaluatePoint(intervals.Min, ref edgeMin);
            IwVector3d edgeMax = default(IwVector3d);
            guessCurve.EvaluatePoint(intervals.Max, ref edgeMax);
            // bFirstTime becomes true when radialEdge's start is nearer the curve's end than its
            // start; the fallbacks below then use Max for the start and Min for the end.
            if (edgeRadialStart.DistanceBetweenSquared(edgeMin) > edgeRadialStart.DistanceBetweenSquared(edgeMax))
            {
                bFirstTime = true;
            }

            // When both points are the same vertex, the whole copied curve is used without
            // trimming.
            if (bSameVertex == false)
            {
                // Each point is located with its direction hint, then without it, and finally
                // falls back to an interval end chosen by bFirstTime.
                guessCurve.DropPoint(intervals, edgeRadialStart, edgeRadialTan, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dMin, ref dDummy);
                if (bOnEdge == false)
                {
                    guessCurve.DropPoint(intervals, edgeRadialStart, null, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dMin, ref dDummy);
                    if (bOnEdge == false)
                    {
                        if (bFirstTime == false)
                            dMin = intervals.Min;
                        else
                            dMin = intervals.Max;
                    }
                }

                guessCurve.DropPoint(intervals, edgeNextStart, edgeNextTan, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dMax, ref dDummy);
                if (bOnEdge == false)
                {
                    guessCurve.DropPoint(intervals, edgeNextStart, null, MeshToNurbs.BrepGeometryTolerance, null, ref bOnEdge, ref dMax, ref dDummy);
                    if (bOnEdge == false)
                    {
                        if (bFirstTime == false)
                            dMax = intervals.Max;
                        else
                            dMax = intervals.Min;
                    }
                }

                // Parameters closer than 1e-12 are asserted and leave the curve untrimmed.
                // Reversed parameters trim over [dMax, dMin] and reverse the curve, so it runs
                // from radialEdge's point toward nextEdge's point.
                if (Math.Abs(dMin - dMax) <= 1.0e-12)
                {
                    IwAssert.Fails();
                }
                else if (dMax < dMin)
                {
                    IwExtent1d trimExtend = new IwExtent1d(dMax, dMin);
                    guessCurve.Trim(ref trimExtend);
                    guessCurve.ReverseParameterization();
                }
                else
                {
                    IwExtent1d trimExtend = new IwExtent1d(dMin, dMax);
                    guessCurve.Trim(ref trimExtend);
                    if (guessCurve != null)
                        guessCurve.Trim(ref trimExtend);
                }
            }
            IwSurface geometry;
            use.Face.Surface.Copy(out geometry);
            if (geometry == null)
            {
                guessCurve.Dispose();
                return (null);
            }

            IwCurve uvCurve;
            // The curve is dropped onto the surface with 15 times BrepGeometryTolerance.
            Int32 iStatus = geometry.DropCurve(guessCurve, MeshToNurbs.BrepGeometryTolerance * 15.0, out uvCurve);
            if (uvCurve == null)
            {
                guessCurve.Dispose();
                geometry.Dispose();
                return (null);
            }

            // The section takes the UV curve, the surface copy and the trimmed model curve.
            IwBlendSection bsect = new IwBlendSection(uvCurve, geometry, guessCurve, IwSrfParamType.V, IwCrossBoundaryType.Minimal, isTopEdge);
            return bsect;
        }

        /// <summary>
        /// Builds a zero-length blend section at a brep vertex. It pairs a degenerate UV curve at
        /// the vertex's (u,v) on a copy of the first adjacent face's surface with a degenerate
        /// model curve at the vertex point. It returns null when the vertex has no faces or the
        /// surface copy fails.
        /// </summary>
        internal IwBlendSection CreateVertexBlendSection(IwVertex vert, bool isTopEdge = false)
        {
            IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
            vert.GetFaces(faceArray);

            if (faceArray.Size == 0)
                return (null);

            IwSurface goodSurface;
            faceArray[0].Surface.Copy(out goodSurface);
            if (goodSurface == null)
                return (null);

            IwVector2d startParam = default(IwVector2d);
            goodSurface.DropPoint(vert.Point, ref startParam);
            IwBSplineCurve crossVertexCurve;
            IwBSplineCurve.CreateDegenerateCurve(2, new IwVector3d(startParam.x, startParam.y, 0.0), out crossVertexCurve);

            IwBSplineCurve surfaceCurve;
            IwBSplineCurve.CreateDegenerateCurve(3, vert.Point, out surfaceCurve);

            return new IwBlendSection(crossVertexCurve, goodSurface, surfaceCurve, IwSrfParamType.V, IwCrossBoundaryType.Minimal, isTopEdge);
        }

        /// <summary>
        /// Fills blends, and one G4 continuity per section, for a composite on the brep boundary.
        /// Consecutive edges whose radials map to the same brep edge use form one run. Each run
        /// yields one edge section from its first edge's point to the point where the next run
        /// starts, and the last run ends at the edge after the chain. Then each vertex whose edge's
        /// radial maps to no edge use, but which has a brep vertex with faces, yields a vertex
        /// section.
        /// </summary>
        internal void CreateBlendSections(
            IwTArray<IwBlendSection> blends, IwTArray<IwContinuityType> continuities)
        {
            blends.ReSet();
            continuities.ReSet();

            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.CopyEdgesChecked(edgeArray);

            IwEdgeuse lastUse = null;
            IwPolyEdge lastEdge = null;

            foreach (IwPolyEdge edge in edgeArray)
            {
                if (edge.Radial != null)
                {
                    IwEdgeuse use = MeshToNurbs.GetEdgeuseOfOrigPolyEdge(edge.Radial);
                    // The first edge with an edge use opens a run; edges without a radial are
                    // skipped.
                    if (lastUse == null && use != null)
                    {
                        lastEdge = edge;
                        lastUse = use;
                        continue;
                    }
                    else if (lastUse != null && lastUse != use)
                    {
                        // A change of edge use closes the run at this edge's start. A radial with
                        // no use also closes the run and sets lastUse to null, so the next use
                        // opens a new run. A null section stops the scan, and the code after the
                        // loop then closes the open run against the chain's end.
                        IwBlendSection newBlend = CreateEdgeBlendSection(lastEdge, edge, lastUse, false);
                        if (newBlend == null)
                            break;

                        blends.Add(newBlend);
                        continuities.Add(IwContinuityType.G4);

                        lastEdge = edge;
                        lastUse = use;
                        continue;
                    }
                }
            }

            // Closes the last open run at the start of the edge that follows the chain, which is
            // the composite's end point.
            if (lastEdge != null && lastUse != null)
            {
                IwBlendSection newBlend = CreateEdgeBlendSection(lastEdge, edgeArray.LastElement.CCWPolyEdge, lastUse, false);
                if (newBlend != null)
                {
                    blends.Add(newBlend);
                    continuities.Add(IwContinuityType.G4);
                }
            }

            foreach (IwPolyEdge edge in edgeArray)
            {
                IwPolyVertex vert = edge.StartVertex;
                if (edge.Radial != null)
                {
                    if (MeshToNurbs.GetEdgeuseOfOrigPolyEdge(edge.Radial) == null)
                    {
                        if (ExtensionMethodsMeshToNurbs.Attr(vert).brepVertex != null)
                        {
                            IwVertex brepVert = ExtensionMethodsMeshToNurbs.Attr(vert).brepVertex;

                            IwTArray<IwFace> faceArray = new IwTArray<IwFace>();
                            brepVert.GetFaces(faceArray);
                            if (faceArray.Size > 0)
                            {
                                IwBlendSection newBlend = CreateVertexBlendSection(brepVert, false);
                                if (newBlend != null)
                                {
                                    blends.Add(newBlend);
                                    continuities.Add(IwContinuityType.G4);
                                }
                            }
                        }
                    }
                }
            }

            return;
        }

        /// <summary>
        /// Runs the same edge-run scan as CreateBlendSections, passes isTopEdge true for every
        /// section, and adds no vertex sections. It returns true only when exactly one section and
        /// one continuity resulted; the lists keep whatever was built either way.
        /// </summary>
        internal Boolean TryCreateSingleBlendSection(
            IwTArray<IwBlendSection> blends, IwTArray<IwContinuityType> continuities)
        {
            blends.ReSet();
            continuities.ReSet();
            Boolean bHaveLine = false;
            Boolean firstTime = true;

            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.CopyEdgesChecked(edgeArray);

            IwEdgeuse lastUse = null;
            IwPolyEdge lastEdge = null;

            foreach (IwPolyEdge edge in edgeArray)
            {
                if (edge.Radial != null)
                {
                    IwEdgeuse use = MeshToNurbs.GetEdgeuseOfOrigPolyEdge(edge.Radial);
                    if (lastUse == null && use != null)
                    {
                        lastEdge = edge;
                        lastUse = use;
                        continue;
                    }
                    else if (lastUse != null && lastUse != use)
                    {
                        IwBlendSection newBlend = CreateEdgeBlendSection(lastEdge, edge, lastUse, firstTime);
                        if (newBlend == null)
                            break;

                        blends.Add(newBlend);
                        continuities.Add(IwContinuityType.G4);

                        lastEdge = edge;
                        lastUse = use;
                        bHaveLine = true;
                        continue;
                    }
                }
            }

            if (lastEdge != null && lastUse != null)
            {
                IwBlendSection newBlend = CreateEdgeBlendSection(lastEdge, edgeArray.LastElement.CCWPolyEdge, lastUse, firstTime);
                if (newBlend != null)
                {
                    blends.Add(newBlend);
                    continuities.Add(IwContinuityType.G4);
                    bHaveLine = true;
                }
            }
            if (blends.Size != 1 || continuities.Size != 1)
                bHaveLine = false;

            return (bHaveLine);
        }

        /// <summary>
        /// Adds vertex sections at the chain's start vertices. With bVerticesGood, only vertices in
        /// vertSet are used and any radial edge qualifies. Otherwise only vertices outside vertSet
        /// whose radial maps to no edge use are used. Each vertex also needs a brep vertex with
        /// faces. It returns true when at least one section was added, and every section is created
        /// with isTopEdge true.
        /// </summary>
        internal Boolean AddVertexBlendSections(
            HashSet<IwPolyVertex> vertSet,
            IwTArray<IwBlendSection> blends, IwTArray<IwContinuityType> continuities, Boolean bVerticesGood = true)
        {
            blends.ReSet();
            continuities.ReSet();
           
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.CopyEdgesChecked(edgeArray);
            Boolean bHaveLine = false;
            Boolean firstTime = true;

            foreach (IwPolyEdge edge in edgeArray)
            {
                IwPolyVertex vert = edge.StartVertex;
                if (bVerticesGood && vertSet.Contains(vert) == false)
                    continue;

                if (bVerticesGood == false && vertSet.Contains(vert))
                    continue;

                if (edge.Radial != null)
                {
                    IwEdgeuse use = MeshToNurbs.GetEdgeuseOfOrigPolyEdge(edge.Radial);
                    if (bVerticesGood || use == null)
                    {
                        if (ExtensionMethodsMeshToNurbs.Attr(vert).brepVertex != null)
                        {
                            IwVertex brepVertex = ExtensionMethodsMeshToNurbs.Attr(vert).brepVertex;
                            IwTArray<IwFace> faces = new IwTArray<IwFace>();
                            brepVertex.GetFaces(faces);
                            if (faces.Size > 0)
                            {
                                IwBlendSection blend = CreateVertexBlendSection(brepVertex, firstTime);
                                if (blend != null)
                                {
                                    blends.Add(blend);
                                    continuities.Add(IwContinuityType.G4);
                                    bHaveLine = true;
                                }
                            }
                        }
                    }
                }
            }

            return (bHaveLine);
        }

        /// <summary>
        /// Appends one section built from Curve on TangentSurface, without clearing the lists. The
        /// UV curve is computed on first use by dropping Curve onto TangentSurface and is then
        /// stored. Nothing is added when there is no tangent surface or the drop fails.
        /// </summary>
        internal void AddTangentBlendSection(
            IwTArray<IwBlendSection> blends,
            IwTArray<IwContinuityType> continuities)
        {
            IwMTNCompositeEdge edge = this;

            if (edge.TangentSurface == null)
            {
                return;
            }

            if (edge.UVCurveOfTanSurf == null)
            {
                IwCurve uvCurve;
                Int32 iStatus = edge.TangentSurface.DropCurve(edge.Curve, MeshToNurbs.BrepGeometryTolerance,
                    out uvCurve);
                if (uvCurve != null)
                {
                    // The stored UV curve is assigned under a lock on this composite.
                    lock (this)
                    {
                        edge.UVCurveOfTanSurf = uvCurve;
                    }
                }
                else
                {
                    return;
                }
            }

            IwExtent1d trimExtend;
            // A copy of the UV curve and a copy of Curve are both trimmed by the extent from
            // ComputeCurveTrimBack, so the section covers the same parameter range on both.
            MeshToNurbs.ComputeCurveTrimBack(edge.Curve, out trimExtend);

            IwCurve crossVertexCurve;
            edge.UVCurveOfTanSurf.Copy(out crossVertexCurve);
            IwBSplineCurve surfaceCurve;
            surfaceCurve = new IwBSplineCurve(edge.Curve as IwBSplineCurve);
            crossVertexCurve.Trim(ref trimExtend);
            surfaceCurve.Trim(ref trimExtend);
            IwBlendSection blend = new IwBlendSection(crossVertexCurve, edge.TangentSurface, surfaceCurve, IwSrfParamType.V, IwCrossBoundaryType.Minimal, false);
            blends.Add(blend);
            continuities.Add(IwContinuityType.G4);
        }

        /// <summary>
        /// Builds a ruled section between Curve and OffsetCurve over the trim-back extent. Without
        /// an offset curve, only the trimmed curve goes into curves. For quads the ruled surface is
        /// built directly. For triangles both curves are approximated first, the offset with 100
        /// times the tolerance, and CurveReconstruction is the fallback when an approximation
        /// returns null.
        /// </summary>
        internal void CreateRuledSection(
            IwTArray<IwBlendSection> blends, IwTArray<IwContinuityType> continuities, IwTArray<IwCurve> curves)
        {
            IwMTNCompositeEdge edge = this;

            IwBSplineSurface ruledSurface;

            IwExtent1d trimExtend;
            MeshToNurbs.ComputeCurveTrimBack(edge.Curve, out trimExtend);

            IwBSplineCurve trimmedCurve = new IwBSplineCurve(edge.Curve as IwBSplineCurve);
            trimmedCurve.Trim(ref trimExtend);
            if (edge.OffsetCurve == null)
            {
                curves.Add(trimmedCurve);
                return;
            }

            IwBSplineCurve trimmedOffsetCurve = new IwBSplineCurve(edge.OffsetCurve as IwBSplineCurve);
            trimmedOffsetCurve.Trim(ref trimExtend);

            if (MeshToNurbs.ProcessingTriangles == false)
            {
                IwBSplineSurface.CreateRuledSurfaceSafe(trimmedCurve, trimmedOffsetCurve, IwSrfParamType.U, out ruledSurface);
                IwBlendSection blend = new IwBlendSection(trimmedCurve, ruledSurface, IwSrfParamType.U, false);
                blend.m_bSurfaceIsNormalSection = true;
                blends.Add(blend);
                continuities.Add(IwContinuityType.G4);
                return;
            }

            IwBSplineCurve approxCurve;
            IwBSplineCurve approxOffsetCurve;
            Double dError;
            trimmedCurve.ApproximateCurveG2(MeshToNurbs.BrepGeometryTolerance, 3, IwCurveParameterizationType.Equal, 3, 200, out approxCurve, out dError);
            trimmedOffsetCurve.ApproximateCurveG2(MeshToNurbs.BrepGeometryTolerance * 100.0, 3, IwCurveParameterizationType.Equal, 3, 200, out approxOffsetCurve, out dError);
            if (approxCurve == null)
            {
                trimmedCurve.CurveReconstruction(IwCurveReconstructionType.Approximate, 1, false, 2000, 0.0, 1.0, 1.0, 3, 300, IwCurveParameterizationType.Equal, ref approxCurve);
            }
            if (approxOffsetCurve == null)
            {
                trimmedOffsetCurve.CurveReconstruction(IwCurveReconstructionType.Approximate, 1, false, 2000, 0.0, 1.0, 1.0, 3, 300, IwCurveParameterizationType.Equal, ref approxOffsetCurve);
            }

            IwBSplineSurface.CreateRuledSurface(approxCurve, approxOffsetCurve, IwSrfParamType.U, out ruledSurface);
            IwBlendSection approxBlend = new IwBlendSection(approxCurve, ruledSurface, IwSrfParamType.U, false);
            approxBlend.m_bSurfaceIsNormalSection = true;
            blends.Add(approxBlend);
            continuities.Add(IwContinuityType.G4);
        }

        /// <summary>
        /// Clears the three lists and builds Curve from the edges if it is missing, then produces
        /// one kind of output. That is a ruled section when OffsetCurve exists, brep blend sections
        /// for a Boundary composite, or else the plain Curve added to curves. ComputeCurveFromEdges
        /// can create OffsetCurve, so the choice is made after that call.
        /// </summary>
        internal void GetBlendSections(
            IwTArray<IwBlendSection> blends, IwTArray<IwContinuityType> continuities, IwTArray<IwCurve> curves)
        {
            blends.ReSet();
            continuities.ReSet();
            curves.ReSet();

            IwMTNCompositeEdge edge = this;
            if (edge.Curve == null)
            {
                edge.ComputeCurveFromEdges(-1, false, null);
            }

            if (edge.OffsetCurve != null)
            {
                if (blends.Size > 0)
                    return;

                this.CreateRuledSection(blends, continuities, curves);
                return;
            }

            if (edge.EdgeType == IwCompositeEdgeType.Boundary)
            {
                this.CreateBlendSections(blends, continuities);
                return;
            }

            if (edge.Curve != null)
            {
                curves.Add(edge.Curve);
            }
        }

        /// <summary>
        /// Collects the chain's vertex points with parameters 0, 1, 2, … one per vertex, so n edges
        /// give n + 1 points and parameters; a chain of one edge or none returns at once.
        /// </summary>
        internal void SmoothVertexPositions(Int32 iDegree)
        {
            IwTArray<IwPolyEdge> edgeArray = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeArray);

            if (edgeArray.Size <= 1)
                return;

            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> tangents = new IwTArray<IwVector3d>();
            IwTArray<double> params1 = new IwTArray<double>();

            params1.Add(0.0);
            points.Add(edgeArray[0].StartPoint);
            Boolean bSnapTVertices = false;

            Int32 i1 = 1;
            while (i1 < edgeArray.Size)
            {
                IwPolyEdge tempEdge = edgeArray[i1];
 
                points.Add(tempEdge.StartPoint);

                params1.Add(params1.LastElement + 1.0);

               i1++;
            }
            params1.Add(params1.LastElement + 1.0);

            points.Add(edgeArray.LastElement.EndPoint);

            if (bSnapTVertices)
            {
                IwCurve firstGuess = MeshToNurbs.CreateVBCurve(edgeArray, points, tangents, null, params1, MeshToNurbs.OrigMesh.Tolerance);
                Dictionary<IwPolyVertex, double> vertexParams = new Dictionary<IwPolyVertex, double>();
                for (Int32 i = 0; i < edgeArray.Size; i++)
                {
                    IwPolyEdge edge = edgeArray[i];
                    if (ExtensionMethodsMeshToNurbs.IsTVertex(edge.StartVertex))
                    {
                        Double dParam = firstGuess.ClosestPoint(edge.StartPoint);
                        vertexParams.Add(edge.StartVertex, dParam);
                    }
                }

                IwVector3d point = default(IwVector3d);
                for (Int32 i = 0; i < edgeArray.Size; i++)
                {
                    IwPolyEdge edge = edgeArray[i];
                    if (vertexParams.ContainsKey(edge.StartVertex))
                    {
                        Double dParam = vertexParams[edge.StartVertex];
                        firstGuess.EvaluatePoint(dParam, ref point);
                        if (point.DistanceBetween(edge.StartPoint) > edge.Length() / 2.0)
                        {
                            IwAssert.Fails();
                        }
                        else
                        {
                            edge.StartVertex.Point = point;
                        }
                    }
                    if (vertexParams.ContainsKey(edge.EndVertex))
                    {
                        Double dParam = vertexParams[edge.EndVertex];
                        firstGuess.EvaluatePoint(dParam, ref point);
                        if (point.DistanceBetween(edge.EndPoint) > edge.Length() / 2.0)
                        {
                            IwAssert.Fails();
                        }
                        else
                        {
                            edge.EndVertex.Point = point;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks at the composite faces around vertex, the brep faces that own their surfaces, and
        /// the curves of those faces' edges, and returns the surface whose edge curve passes
        /// nearest the vertex. The vertex is moved onto that nearest point when it is farther than
        /// 1e-12 but closer than the length of its first starting edge. It returns null when no
        /// surface with an owning face is found.
        /// </summary>
        internal IwSurface FindClosestSurface(IwPolyVertex vertex)
        {
            Double fStoredDist = 1.7976931348623158e+307;
            IwVector3d storedPoint = default(IwVector3d);
            IwSurface tangentSurface = null;

            IwTArray<IwPolyEdge> badCandidates = new IwTArray<IwPolyEdge>();
            IwTArray<IwEdge> edgeList = new IwTArray<IwEdge>();

            vertex.GetStartingPolyEdges(badCandidates);

            IwVector3d point = default(IwVector3d);
            for (Int32 i = 0; i < badCandidates.Size; i++)
            {
                IwPolyFace polyFace = badCandidates[i].PolyFace;
                if (polyFace != null)
                {
                    IwMTNCompositeFace comp = this.MeshToNurbs.GetCompositeFaceOfFace(polyFace);
                    if (comp == null)
                        continue;

                    IwSurface surf = comp.Surface;
                    if (surf != null)
                    {
                        IwFace iwFace = surf.SurfaceOwner as IwFace;
                        if (iwFace != null)
                        {
                            iwFace.GetEdges(edgeList);
                            foreach (IwEdge edge in edgeList)
                            {
                                Double t = edge.Curve.ClosestPoint(vertex.Point);
                                edge.Curve.EvaluatePoint(t, ref point);
                                Double dDist = point.DistanceBetween(vertex.Point);
                                if (dDist < fStoredDist)
                                {
                                    fStoredDist = dDist;
                                    storedPoint = point;
                                    tangentSurface = surf;
                                }
                            }
                        }
                    }
                }
            }

            // The vertex is moved under a lock on the vertex.
            lock (vertex)
            {
                if (fStoredDist > (1.0e-12))
                {
                    if (fStoredDist < badCandidates[0].Length())
                        vertex.Point = storedPoint;
                }
            }

            return (tangentSurface);
        }
 
        /// <summary>
        /// Fits one curve through the chain's vertices and the extra points stored in EdgePointMap.
        /// It then writes that curve into each edge attribute and its radial as baseCurve, with the
        /// range [t, t+1] for edge t (reversed on the radial). That shared baseCurve is what
        /// ComputeCurveFromEdges checks to treat the chain as one curve.
        /// </summary>
        internal IwCurve BuildCurveFromEdges(Int32 iDegree)
        {
            IwTArray<IwPolyEdge> polyList = new IwTArray<IwPolyEdge>();
            this.GetEdges(polyList);
            IwTArray<IwVector3d> fromPoints = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> fromNormals = new IwTArray<IwVector3d>();
            IwTArray<Double> knots = new IwTArray<Double>();
            knots.Add(0.0);
            Boolean bUseTangents = false;
            Boolean bManifoldTopLane = false;
            IwPolyEdge prevEdge = this.GetFirstEdge();
            // A manifold first edge that closes the loop at a start vertex of valence other than 4
            // marks a manifold top lane, and such loops keep their order.
            if (prevEdge.IsManifold() == true)
            {
                if (prevEdge.StartVertex.ComputeValence() != 4)
                {
                    if (prevEdge.StartVertex == this.GetLastEdge().EndVertex)
                    {
                        bManifoldTopLane = true;
                    }
                }
            }

            if (bManifoldTopLane == false)
            {
                // Other closed loops are rotated to begin at the first SubD corner, or else at the
                // vertex with the largest key x·1e6 + y·1e3 + z, which weights x most. For
                // example, (1,0,0) scores 1e6 and beats (0,5,9) at 5009. The best key starts at 0,
                // so when no key is positive the order is kept.
                if (prevEdge.StartVertex == this.GetLastEdge().EndVertex)
                {
                    Double dMax = 0.0;
                    Int32 iStarter = 0;

                    for (Int32 i = 0; i < polyList.Size; i++)
                    {
                        IwPolyEdge edge = polyList[i];
                        if (edge.StartVertex.IsSubDCorner)
                        {
                            iStarter = i;
                            break;
                        }

                        IwVector3d current = edge.StartPoint;
                        Double dTemp = (current.x * 1.0e6) + (current.y * 1.0e3) + current.z;
                        if (dTemp > dMax)
                        {
                            iStarter = i;
                            dMax = dTemp;
                        }
                    }
                    if (iStarter > 0)
                    {
                        polyList.RotateArray(iStarter);
                    }
                }
            }

            for (Int32 i = 0; i < polyList.Size; i++)
            {
                IwPolyEdge edge = polyList[i];
                fromPoints.Add(edge.StartPoint);

                // An edge, or else its radial, may carry 1, 3 or 7 inner points, which add knots
                // at its half, quarter or eighth positions. For example, edge 2 with 3 points adds
                // 2.25, 2.5 and 2.75 before 3. Any other count is asserted.
                if (this.MeshToNurbs.EdgePointMap != null)
                {
                    IwTArray<IwVector3d> innerPoints = null;
                    if (MeshToNurbs.EdgePointMap.ContainsKey(edge))
                    {
                        innerPoints = new IwTArray<IwVector3d>(MeshToNurbs.EdgePointMap[edge]);
                    }
                    else if (edge.Radial != null)
                    {
                        if (MeshToNurbs.EdgePointMap.ContainsKey(edge.Radial))
                        {
                            innerPoints = new IwTArray<IwVector3d>(MeshToNurbs.EdgePointMap[edge.Radial]);
                        }
                    }
                    if (innerPoints != null)
                    {
                        if (innerPoints.Size == 1)
                        {
                            knots.Add(i + .5);
                        }
                        else if (innerPoints.Size == 3)
                        {
                            knots.Add(i + .25);
                            knots.Add(i + .5);
                            knots.Add(i + .75);
                        }
                        else if (innerPoints.Size == 7)
                        {
                            knots.Add(i + .125);
                            knots.Add(i + .25);
                            knots.Add(i + .375);
                            knots.Add(i + .5);
                            knots.Add(i + .625);
                            knots.Add(i + .75);
                            knots.Add(i + .875);
                        }
                        else
                        {
                            IwAssert.Fails();
                        }
                        // Inner points are appended in nearest-neighbor order, starting from the
                        // last point added.
                        while (innerPoints.Size > 0)
                        {
                            Int32 iBestIndex = -1;
                            Double dBestDist = 1.7976931348623158e+307;
                            for (Int32 j = 0; j < innerPoints.Size; j++)
                            {
                                IwVector3d temp = innerPoints[j];
                                Double dDist = temp.DistanceBetween(fromPoints.LastElement);
                                if (dDist < dBestDist)
                                {
                                    dBestDist = dDist;
                                    iBestIndex = j;
                                }
                            }
                            if (iBestIndex == -1)
                            {
                                IwAssert.Fails();
                            }

                            fromPoints.Add(innerPoints[iBestIndex]);
                            innerPoints.RemoveAt(iBestIndex);
                        }
                    }
                }
                // Knot i+1 closes edge i, so the vertices sit at integer knots.
                knots.Add(i * 1.0 + 1.0);
            }
            fromPoints.Add(polyList.LastElement.EndPoint);

            IwCurve combinedSyncCurve = MeshToNurbs.CreateVBCurve(polyList, fromPoints, fromNormals, null, knots, MeshToNurbs.OrigMesh.Tolerance);

            // If CreateVBCurve returns null, an interpolating curve is used instead and
            // re-parameterized so its points land on the same knots.
            if (combinedSyncCurve == null)
            {
                if (bManifoldTopLane == false)
                {
                    IwVector3d tempVect = fromPoints[0];
                    // For a closed loop that is not a top lane, the sum of the first and last edge
                    // directions is added twice as the tangent at the junction.
                    if (tempVect.DistanceBetween(fromPoints.LastElement) < MeshToNurbs.OrigMesh.Tolerance)
                    {
                        IwVector3d vJunction = (polyList[0].CCWVector + polyList.LastElement.CCWVector);
                        fromNormals.Add(vJunction);
                        fromNormals.Add(vJunction);
                    }
                }

                IwBSplineCurve interpolateCurve;
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, fromPoints, fromNormals, null, true, out interpolateCurve);
                IwTArray<Double> interpolateKnots = new IwTArray<Double>();
                IwExtent1d domain = interpolateCurve.NaturalInterval;
                interpolateKnots.Add(domain.Min);
                Boolean bOnEdge = false;
                Double dParam = 0.0;
                Double dDistance = 0.0;
                // Each interior point is located on the interpolating curve, which gives the
                // parameter that matches its knot; CreateSyncronizeCurve then maps one set of
                // parameters onto the other.
                for (Int32 i = 1; i < (knots.Size - 1); i++)
                {
                    interpolateCurve.DropPoint(fromPoints[i], MeshToNurbs.OrigMesh.Tolerance, ref bOnEdge, ref dParam, ref dDistance);
                    interpolateKnots.Add(dParam);
                }

                interpolateKnots.Add(domain.Max);

                IwBSplineCurve syncCurve = null;
                interpolateCurve.CreateSyncronizeCurve(knots, interpolateKnots, 0.0001, 0, 1, ref syncCurve);
                combinedSyncCurve = syncCurve;
            }

            IwVector3d point = default(IwVector3d);
            for (Int32 t = 0; t < polyList.Size; t++)
            {
                IwPolyEdge edge = polyList[t];

                ExtensionMethodsMeshToNurbs.Attr(edge).baseCurve = combinedSyncCurve;

                if (bUseTangents)
                {
                    ExtensionMethodsMeshToNurbs.Attr(edge).startParameter = knots[t];
                    ExtensionMethodsMeshToNurbs.Attr(edge).endParameter = knots[t + 1];
                }
                else
                {
                    // With bUseTangents false, edge t gets [t, t+1].
                    ExtensionMethodsMeshToNurbs.Attr(edge).startParameter = t * 1.0;
                    ExtensionMethodsMeshToNurbs.Attr(edge).endParameter = t * 1.0 + 1.0;
                }

                IwPolyEdge radial = edge.Radial;
                if (radial != null)
                {
                    combinedSyncCurve.EvaluatePoint(ExtensionMethodsMeshToNurbs.Attr(edge).startParameter, ref point);
                    
                    // A mismatch over 1e-6 between the curve and the edge's end points is reported
                    // but not corrected.
                    if (point.DistanceBetween(edge.StartPoint) > 1.0e-6)
                    {
                        IwAssert.Message("bad match between radial edges");
                    }
                    combinedSyncCurve.EvaluatePoint(ExtensionMethodsMeshToNurbs.Attr(edge).endParameter, ref point);
                    if (point.DistanceBetween(edge.EndPoint) > 1.0e-6)
                    {
                        IwAssert.Message("bad match between radial edges");
                    }
                    ExtensionMethodsMeshToNurbs.Attr(radial).baseCurve = combinedSyncCurve;
                    // The radial runs the opposite way, so it gets the same range with the ends
                    // swapped.
                    ExtensionMethodsMeshToNurbs.Attr(radial).startParameter = ExtensionMethodsMeshToNurbs.Attr(edge).endParameter;
                    ExtensionMethodsMeshToNurbs.Attr(radial).endParameter = ExtensionMethodsMeshToNurbs.Attr(edge).startParameter;
                }
            }
            return (combinedSyncCurve);
        }

        /// <summary>
        /// Projects Curve onto the plane through the center of the face's projection surface at UV
        /// (0.5, 0.5). The surface normal there serves as both plane normal and projection
        /// direction, and the result is stored in ProjectedCurve.
        /// </summary>
        internal void ComputeProjectedCurve(IwMTNCompositeFace face)
        {
            IwVector3d origin = default(IwVector3d), normal = default(IwVector3d);
            IwVector2d param = face.ProjectionSurface.NaturalUVDomain.Evaluate(0.5, 0.5);
            face.ProjectionSurface.EvaluateNormal(param, true, true, ref normal);
            face.ProjectionSurface.EvaluatePoint(param, ref origin);

            IwCurve projectedPlane;
            Curve.CreatePlaneProjection(IwProjectionType.Planar, origin, normal, normal, out projectedPlane);
            this.ProjectedCurve = projectedPlane;
        }

        /// <summary>
        /// Linear search for the edge nearest point; it outputs the index, the parameter on that
        /// edge and the distance. With an empty list the outputs keep their large initial values
        /// and the assert fires.
        /// </summary>
        internal static void FindClosestEdge(IwVector3d point, IwTArray<IwPolyEdge> edgeList, out Int32 iEdgeIndex, out Double dParam, out Double dDistance)
        {
            iEdgeIndex = 99999999;
            dParam = 1.7976931348623158e+307;
            dDistance = 1.7976931348623158e+307;
            Double dBestDistance = 1.7976931348623158e+307;
            for (Int32 i = 0; i < edgeList.Size; i++)
            {
                IwPolyEdge edge = edgeList[i];
                Double dEdgeParam = 0.0;
                Double dEdgeDistance = 0.0;
                edge.DropPoint(point, ref dEdgeParam, ref dEdgeDistance);
                if (dEdgeDistance < dBestDistance)
                {
                    iEdgeIndex = i;
                    dParam = dEdgeParam;
                    dDistance = dEdgeDistance;
                    dBestDistance = dEdgeDistance;
                }
            }

            if (iEdgeIndex == 99999999 || dParam == 1.7976931348623158e+307 || dDistance == 1.7976931348623158e+307)
            {
                IwAssert.Fails();
            }
        }

        /// <summary>
        /// Searches either all chain edges or only the minimal-path edges.
        /// </summary>
        internal void FindClosestMinimalPathEdge(IwVector3d point, Boolean bUseAllEdges, out Int32 iEdgeIndex, out Double dParam, out Double dDistance)
        {
            iEdgeIndex = 99999999;
            dParam = 1.7976931348623158e+307;
            dDistance = 1.7976931348623158e+307;
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            if (bUseAllEdges)
            {
                this.GetEdges(edgeList);
            }
            else
            {
                Int32 iReturnID = edgeList.Append(this.minimalPathEdges);
            }
            FindClosestEdge(point, edgeList, out iEdgeIndex, out dParam, out dDistance);
        }

        /// <summary>
        /// Replaces minimalPathEdges with a minimal mesh path through anchors chosen among chain
        /// vertices iStartIndex to iEndIndex + 1. The two ends are the first anchors. Each round
        /// computes the path and finds the chain vertex farthest from it; it stops when that
        /// distance is below dTolerance. Otherwise the anchors become the two ends plus the
        /// midpoints of adjacent anchors, so indices 0..8 go [0,8] → [0,4,8] → [0,2,6,8]. The loop
        /// also stops when the anchor count does not change or after dMaxIterations rounds.
        /// </summary>
        internal void RefineMinimalPath(Int32 iStartIndex, Int32 iEndIndex, Double dTolerance, Double dMaxIterations)
        {
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);
            IwTArray<IwPolyVertex> vertexList = new IwTArray<IwPolyVertex>();
            for (Int32 i = iStartIndex; i <= iEndIndex; i++)
            {
                vertexList.Add(edgeList[i].StartVertex);
            }
            vertexList.Add(edgeList[iEndIndex].EndVertex);
            // A range whose first and last vertex coincide leaves minimalPathEdges unchanged.
            if (vertexList.FirstElement == vertexList.LastElement)
                return;

            Int32 iIteration = 0;
            Boolean bFinished = false;
            IwTArray<Int32> anchorIndices = new IwTArray<Int32>();
            anchorIndices.Add(0);
            anchorIndices.Add(vertexList.Size - 1);
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> pathEdges = new IwTArray<IwPolyEdge>();
            while (bFinished == false)
            {
                iIteration++;
                if (iIteration > dMaxIterations)
                    break;

                IwTArray<IwPolyVertex> anchorVertices = new IwTArray<IwPolyVertex>();
                for (Int32 i = 0; i < anchorIndices.Size; i++)
                {
                    // Each anchor is passed on as the start vertex of its first starting edge.
                    vertexList[anchorIndices[i]].GetStartingPolyEdges(startingEdges);
                    anchorVertices.Add(startingEdges[0].StartVertex);
                }
                IwMinimalPathOnMesh.FindMinimalPathFromVertices(anchorVertices, pathEdges);

                Double dMaxDeviation = 0.0;
                for (Int32 i = 1; i < vertexList.Size - 1; i++)
                {
                    Int32 iClosestEdge = 0;
                    Double dParam = 0.0;
                    Double dDistance = 0.0;
                    FindClosestEdge(vertexList[i].Point, pathEdges, out iClosestEdge, out dParam, out dDistance);
                    if (dDistance > dMaxDeviation)
                        dMaxDeviation = dDistance;
                }
                if (dMaxDeviation < dTolerance)
                    break;

                IwTArray<Int32> newIndices = new IwTArray<Int32>();
                Int32 iOldCount = anchorIndices.Size;
                newIndices.Add(anchorIndices[0]);
                for (Int32 i = 1; i < anchorIndices.Size; i++)
                {
                    Int32 iMiddle = (anchorIndices[i - 1] + anchorIndices[i]) / 2;
                    if (iMiddle != anchorIndices[i - 1])
                    {
                        if (iMiddle != anchorIndices[i])
                            newIndices.Add(iMiddle);
                    }
                }
                newIndices.Add(anchorIndices.LastElement);
                if (iOldCount == newIndices.Size)
                    break;

                anchorIndices.ReSet();
                Int32 iReturnID = anchorIndices.Append(newIndices);
            }
            // The path from the last round is stored, whether or not the tolerance was met.
            this.minimalPathEdges.ReSet();
            Int32 iAppendID = this.minimalPathEdges.Append(pathEdges);
        }

        /// <summary>
        /// Projects pointList into refSurface's parameter space, fits a spline there and lifts it
        /// back to model space. uvCurve receives the UV spline and modelCurve the lifted curve.
        /// </summary>
        internal static void FitCurveToPoints(IwTArray<IwVector3d> pointList, IwVector3d vStartTangent, IwVector3d vEndTangent, Boolean bUseTangents,
                                              IwSurface refSurface, Double dFitTolerance, Double dLiftTolerance, out IwCurve uvCurve, out IwCurve modelCurve)
        {
            modelCurve = null;
            IwVector2d startParam = default(IwVector2d);
            IwVector2d endParam = default(IwVector2d);
            refSurface.DropPoint(pointList.FirstElement, ref startParam);
            refSurface.DropPoint(pointList.LastElement, ref endParam);

            IwTArray<IwVector3d> uvPoints = new IwTArray<IwVector3d>();
            uvPoints.Add((IwVector3d)startParam);
            IwVector2d param = default(IwVector2d);
            for (Int32 i = 1; i < pointList.Size - 1; i++)
            {
                refSurface.DropPoint(pointList[i], ref param);
                uvPoints.Add((IwVector3d)param);
            }
            uvPoints.Add((IwVector3d)endParam);

            IwTArray<IwVector3d> uvTangents = new IwTArray<IwVector3d>();
            if (bUseTangents)
            {
                IwVector2d startTangent = default(IwVector2d);
                IwVector2d endTangent = default(IwVector2d);
                // The end tangents are converted into UV directions at the two end parameters.
                refSurface.DropVector(startParam, true, true, vStartTangent, ref startTangent);
                refSurface.DropVector(endParam, true, true, vEndTangent, ref endTangent);
                uvTangents.Add((IwVector3d)startTangent);
                uvTangents.Add((IwVector3d)endTangent);
            }

            IwBSplineCurve uvSpline = null;
            Double dStartSpan = uvPoints[0].DistanceBetween(uvPoints[1]);
            Double dEndSpan = uvPoints.NextToLastElement.DistanceBetween(uvPoints.LastElement);
            IwTArray<IwVector3d> endTangents = new IwTArray<IwVector3d>();
            Double dTangentScale = 5.0;
            if (bUseTangents)
            {
                // The tangents are normalized and scaled to 5 times the first or last UV span, so
                // a span of 0.02 gives length 0.1.
                endTangents.Add(dTangentScale * dStartSpan * uvTangents[0] / uvTangents[0].Length());
                endTangents.Add(dTangentScale * dEndSpan * uvTangents[1] / uvTangents[1].Length());
            }

            // With three or fewer points, the tangents are scaled back to span length and
            // interpolated. A middle point of three is first pulled halfway toward the chord
            // midpoint, so ends (0,0) and (2,0) with middle (1,1) give (1,0.5).
            if (uvPoints.Size <= 3)
            {
                endTangents[0] = endTangents[0] / dTangentScale;
                endTangents[1] = endTangents[1] / dTangentScale;
                if (uvPoints.Size == 3)
                {
                    IwVector3d vMiddle = ((uvPoints[0] + uvPoints.LastElement) / 2.0 + uvPoints[1]) / 2.0;
                    uvPoints[1] = vMiddle;
                }
                IwBSplineCurve.CreateInterpolatingCurve(IwCurveParameterizationType.ChordLength, 3, 3, uvPoints, endTangents, null, true, out uvSpline);
            }
            else
            {
                // Otherwise approximation starts with up to 5 control points (4 without tangents)
                // and adds 2 per round, capped at the point count. It stops once every point lies
                // within dAverageSpan × dFitTolerance of the spline, so 10 points with tangents
                // try 5, 7, 9, then 10.
                Int32 iControlPoints = Math.Min(5, uvPoints.Size);
                if (bUseTangents == false)
                    iControlPoints = Math.Min(iControlPoints, 4);

                Double dTotalLength = 0.0;
                for (Int32 i = 1; i < uvPoints.Size; i++)
                {
                    dTotalLength = dTotalLength + uvPoints[i].DistanceBetween(uvPoints[i - 1]);
                }
                Double dAverageSpan = dTotalLength / (uvPoints.Size - 1);

                Boolean bOnCurve = false;
                Double dParam = 0.0;
                Double dDistance = 0.0;
                Boolean bRefit = true;
                while (bRefit)
                {
                    bRefit = false;
                    IwBSplineCurve.CreateApproximatingCurve(iControlPoints, IwCurveParameterizationType.ChordLength, 3, 3, uvPoints, null, endTangents, null, out uvSpline, false);
                    foreach (IwVector3d uvPoint in uvPoints)
                    {
                        uvSpline.DropPoint(uvPoint, dAverageSpan * dFitTolerance, ref bOnCurve, ref dParam, ref dDistance);
                        if (bOnCurve == false)
                        {
                            bRefit = true;
                            break;
                        }
                    }
                    if (bRefit == false)
                        break;

                    Int32 iPreviousCount = iControlPoints;
                    iControlPoints += 2;
                    iControlPoints = Math.Min(iControlPoints, uvPoints.Size);
                    if (iControlPoints == iPreviousCount)
                        break;

                    uvSpline.Dispose();
                    uvSpline = null;
                }
            }

            if (uvSpline == null)
            {
                IwAssert.Fails();
            }

            uvCurve = uvSpline;
            Double dLiftError = 0.0;
            IwCurve liftedCurve = null;
            // The UV spline is lifted into model space within dLiftTolerance.
            refSurface.LiftCurve(uvSpline, dLiftTolerance, ref dLiftError, ref liftedCurve);
            if (liftedCurve == null)
            {
                IwAssert.Fails();
            }
            modelCurve = liftedCurve;
        }

        /// <summary>
        /// Returns true when any chain edge is lamina.
        /// </summary>
        internal Boolean HasLaminaEdge()
        {
            Boolean bHasLamina = false;
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);
            foreach (IwPolyEdge edge in edgeList)
            {
                if (edge.IsLamina())
                {
                    bHasLamina = true;
                    break;
                }
            }
            return (bHasLamina);
        }

        /// <summary>
        /// Fits Curve on the composite face's PointSurface and stores the UV curve and the surface
        /// as UVCurveOfTanSurf and TangentSurface. It fits through the minimal path when that is
        /// usable and through all chain edges otherwise; bUsedAllEdges reports which one was used.
        /// </summary>
        internal void ComputeOptimalTangents(Double dFitTolerance, ref Boolean bUsedAllEdges)
        {
            bUsedAllEdges = false;
            IwTArray<IwPolyEdge> pathEdges = this.minimalPathEdges;
            Boolean bOverlapsNeighbor = false;
            Boolean bMissingNeighborPaths = true;
            IwVector3d vStartTangent = default(IwVector3d);
            IwVector3d vEndTangent = default(IwVector3d);
            Boolean bHasLamina = this.HasLaminaEdge();

            // The path is tested against the minimal paths of the CW neighbor and of the composite
            // owning the radial's CCW edge. Each neighbor's direction is taken at its end touching
            // this start vertex, from its path or, when it has a lamina edge, from its chain
            // edges.
            if (this.minimalPathEdges.Size != 0)
            {
                if (bHasLamina == false)
                {
                    vStartTangent = this.minimalPathEdges.FirstElement.CCWVector;
                    vEndTangent = this.minimalPathEdges.LastElement.CCWVector;
                    IwPolyEdge firstEdge = this.GetFirstEdge();
                    IwPolyEdge cwEdge = firstEdge.CWPolyEdge;
                    IwPolyEdge radialCCWEdge = firstEdge.Radial.CCWPolyEdge;
                    Double dFirstAngle = firstEdge.CalculatePositiveCCWAngleDeg();
                    Double dRadialAngle = radialCCWEdge.CalculatePositiveCCWAngleDeg();
                    IwVector3d vNormal = ExtensionMethodsMeshToNurbs.Attr(firstEdge).startVertexNormal;
                    IwVector3d vPathStart = this.minimalPathEdges.FirstElement.CCWVector;
                    IwVector3d vCWDirection = default(IwVector3d);
                    IwVector3d vRadialDirection = default(IwVector3d);
                    IwMTNCompositeEdge cwComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(cwEdge);
                    IwMTNCompositeEdge radialComposite = ExtensionMethodsMeshToNurbs.GetMTNCompositeEdge(radialCCWEdge);
                    // Both neighbors must already have paths; otherwise bMissingNeighborPaths
                    // stays true and all edges are used.
                    if (cwComposite.minimalPathEdges.Size > 0)
                    {
                        if (radialComposite.minimalPathEdges.Size > 0)
                        {
                            bMissingNeighborPaths = false;
                            Boolean bCWLamina = cwComposite.HasLaminaEdge();
                            Boolean bRadialLamina = radialComposite.HasLaminaEdge();
                            if (cwComposite.GetFirstEdge().StartVertex == firstEdge.StartVertex)
                            {
                                if (bCWLamina == false)
                                    vCWDirection = cwComposite.minimalPathEdges.FirstElement.CCWVector;
                                else
                                    vCWDirection = cwComposite.GetFirstEdge().CCWVector;
                            }
                            else if (bCWLamina == false)
                            {
                                vCWDirection = cwComposite.minimalPathEdges.LastElement.CWVector;
                            }
                            else
                            {
                                vCWDirection = cwComposite.GetLastEdge().CWVector;
                            }

                            if (radialComposite.GetFirstEdge().StartVertex == firstEdge.StartVertex)
                            {
                                if (bRadialLamina == false)
                                    vRadialDirection = radialComposite.minimalPathEdges.FirstElement.CCWVector;
                                else
                                    vRadialDirection = radialComposite.GetFirstEdge().CCWVector;
                            }
                            else if (bRadialLamina == false)
                            {
                                vRadialDirection = radialComposite.minimalPathEdges.LastElement.CWVector;
                            }
                            else
                            {
                                vRadialDirection = radialComposite.GetLastEdge().CWVector;
                            }

                            // Signed angles around the vertex normal, mapped from [0,360) into
                            // (-180,180], so 300 becomes -60.
                            Double dCWAngle = vNormal.CCWAngleBetweenInDegrees(vPathStart, vCWDirection);
                            Double dRadialPathAngle = vNormal.CCWAngleBetweenInDegrees(vRadialDirection, vPathStart);
                            if (dCWAngle > 180.0)
                                dCWAngle = -1.0 * (360.0 - dCWAngle);
                            if (dRadialPathAngle > 180.0)
                                dRadialPathAngle = -1.0 * (360.0 - dRadialPathAngle);

                            Boolean bCheckOverlap = false;
                            // An overlap check is triggered when an angle's sign disagrees with
                            // the matching edge angle (product below 1e-12), or when either signed
                            // angle is under 20 degrees.
                            if (dFirstAngle * dCWAngle < 1e-12)
                                bCheckOverlap = true;
                            if (dRadialAngle * dRadialPathAngle < 1e-12)
                                bCheckOverlap = true;
                            if (dCWAngle < 20.0 || dRadialPathAngle < 20.0)
                                bCheckOverlap = true;

                            if (bCheckOverlap)
                            {
                                IwTArray<IwPolyEdge> commonEdges = new IwTArray<IwPolyEdge>();
                                IwTArray<IwPolyEdge> radialEdges = new IwTArray<IwPolyEdge>();
                                foreach (IwPolyEdge edge in cwComposite.minimalPathEdges)
                                {
                                    if (edge.Radial != null)
                                        radialEdges.Add(edge.Radial);
                                }
                                // Overlap means sharing any edge, or any edge's radial, with the
                                // CW neighbor's path; the radial neighbor's path is checked only
                                // when no overlap was found.
                                this.minimalPathEdges.FindCommonElements(cwComposite.minimalPathEdges, commonEdges);
                                if (commonEdges.Size > 0)
                                    bOverlapsNeighbor = true;
                                this.minimalPathEdges.FindCommonElements(radialEdges, commonEdges);
                                if (commonEdges.Size > 0)
                                    bOverlapsNeighbor = true;

                                if (bOverlapsNeighbor == false)
                                {
                                    radialEdges.ReSet();
                                    foreach (IwPolyEdge edge in radialComposite.minimalPathEdges)
                                    {
                                        if (edge.Radial != null)
                                            radialEdges.Add(edge.Radial);
                                    }
                                    this.minimalPathEdges.FindCommonElements(radialComposite.minimalPathEdges, commonEdges);
                                    if (commonEdges.Size > 0)
                                        bOverlapsNeighbor = true;
                                    this.minimalPathEdges.FindCommonElements(radialEdges, commonEdges);
                                    if (commonEdges.Size > 0)
                                        bOverlapsNeighbor = true;
                                }
                            }
                        }
                    }
                }
            }

            // Fallback to the whole chain. With lamina edges the tangents come from
            // CalculateOptimalTanVectors; otherwise they come from the first and last edge
            // directions.
            if (bOverlapsNeighbor || this.minimalPathEdges.Size == 0 || bMissingNeighborPaths || bHasLamina)
            {
                bUsedAllEdges = true;
                IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
                this.GetEdges(allEdges);
                if (bHasLamina)
                {
                    MeshToNurbs.CalculateOptimalTanVectors(allEdges, true, out vStartTangent);
                    MeshToNurbs.CalculateOptimalTanVectors(allEdges, false, out vEndTangent);
                }
                else
                {
                    vStartTangent = allEdges.FirstElement.CCWVector;
                    vEndTangent = allEdges.LastElement.CCWVector;
                }
                pathEdges = allEdges;
            }

            IwTArray<IwVector3d> pointList = new IwTArray<IwVector3d>();
            for (int i = 0; i < pathEdges.Size; i++)
            {
                IwPolyEdge edge = pathEdges[i];
                pointList.Add(edge.StartPoint);
            }
            pointList.Add(pathEdges.LastElement.EndPoint);

            IwCurve guessCurve = null;
            IwCurve newCurve = null;
            IwSurface pointSurface = this.GetCompositeFace().PointSurface;
            Double fTol = MeshToNurbs.BrepGeometryTolerance;
            if (pointSurface == null)
            {
                IwAssert.Fails();
            }

            // The tangents are passed with bUseTangents true, so they always feed the fit.
            FitCurveToPoints(pointList, vStartTangent, vEndTangent, true, pointSurface, dFitTolerance, fTol, out newCurve, out guessCurve);
            if (newCurve == null)
            {
                IwAssert.Fails();
            }

            if (guessCurve == null)
            {
                IwAssert.Fails();
            }

            // TangentSurface now refers to the face's PointSurface object itself.
            this.UVCurveOfTanSurf = newCurve;
            this.TangentSurface = pointSurface;
            this.Curve = guessCurve;
        }

        /// <summary>
        /// Same fit as the all-edges case of ComputeOptimalTangents, with three differences. It
        /// always takes tangents from CalculateOptimalTanVectors, and it accepts a given surface,
        /// falling back to the face's PointSurface. It also snaps the curve ends to brep vertices
        /// when GetStartEndBrepVertices finds them.
        /// </summary>
        internal void BuildTangentCurve(Double dFitTolerance, IwSurface tanSurface)
        {
            IwVector3d vStartTangent;
            IwVector3d vEndTangent;
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);
            MeshToNurbs.CalculateOptimalTanVectors(edgeList, true, out vStartTangent);
            MeshToNurbs.CalculateOptimalTanVectors(edgeList, false, out vEndTangent);

            IwTArray<IwVector3d> pointList = new IwTArray<IwVector3d>();
            for (int i = 0; i < edgeList.Size; i++)
            {
                IwPolyEdge edge = edgeList[i];
                pointList.Add(edge.StartPoint);
            }
            pointList.Add(edgeList.LastElement.EndPoint);
            IwCurve guessCurve = null;
            IwCurve newCurve = null;
            IwSurface approximateTangentSurface = tanSurface;
            if (approximateTangentSurface == null)
            {
                approximateTangentSurface = this.GetCompositeFace().PointSurface;
            }

            Double fTol = MeshToNurbs.BrepGeometryTolerance;
            if (approximateTangentSurface == null)
            {
                IwAssert.Fails();
            }

            IwVertex startVertex, endVertex;
            MeshToNurbs.GetStartEndBrepVertices(this, out startVertex, out endVertex);

            if (startVertex != null)
            {
                Double start = pointList[0].DistanceBetween(startVertex.Point);
                // Near a brep vertex, interior points are dropped while the first span is shorter
                // than three times the gap to the vertex, keeping at least three points. The first
                // point is then replaced by the vertex point. For example, with a gap of 0.1, a
                // first span of 0.2 drops point 1, and a next span of 0.35 stops the loop.
                while (pointList.Size > 3)
                {
                    Double end = pointList[0].DistanceBetween(pointList[1]);
                    if (end >= 3.0 * start)
                    {
                        break;
                    }
                    pointList.RemoveAt(1);
                }
                pointList[0] = startVertex.Point;
            }

            if (endVertex != null)
            {
                Double end1 = pointList.LastElement.DistanceBetween(endVertex.Point);
                // The same trimming runs at the end, and the last point is then replaced by the
                // end vertex point.
                while (pointList.Size > 3)
                {
                    Double end = pointList.LastElement.DistanceBetween(pointList[pointList.Size - 2]);
                    if (end >= 3.0 * end1)
                    {
                        break;
                    }
                    pointList.RemoveAt(pointList.Size - 2);
                }
                pointList.RemoveLast();
                pointList.Add(endVertex.Point);
            }

            Boolean bUseTangents = true;

            FitCurveToPoints(pointList, vStartTangent, vEndTangent, bUseTangents, approximateTangentSurface, dFitTolerance, fTol, out newCurve, out guessCurve);

            if (newCurve == null)
            {
                IwAssert.Fails();
            }

            if (guessCurve == null)
            {
                IwAssert.Fails();
            }

            this.UVCurveOfTanSurf = newCurve;
            this.TangentSurface = approximateTangentSurface;
            this.Curve = guessCurve;
        }

        /// <summary>
        /// Bounding box around every chain vertex; it needs a non-empty chain.
        /// </summary>
        internal void GetBoundingBox(out IwExtent3d extent)
        {
            extent = default(IwExtent3d);
            extent.Init();
            IwTArray<IwPolyEdge> edgeList = new IwTArray<IwPolyEdge>();
            this.GetEdges(edgeList);
            for (Int32 i = 0; i < edgeList.Size; i++)
            {
                IwVector3d point = edgeList[i].StartPoint;
                extent.AddPoint3d(point);
            }
            IwVector3d endPoint = edgeList.LastElement.EndPoint;
            extent.AddPoint3d(endPoint);
        }
    }
}
