/*
 * Chains loose segments, given as index-matched start and end point arrays, into one ordered
 * polyline and orients it along the given edge's CCWVector. It then answers arc-length queries on
 * the polyline. The constructor fixes points and segmentLengths, where segmentLengths[i] is the
 * length from points[i] to points[i+1]. EvaluatePoint, DropPoint and ClosestRayPoint walk both
 * arrays together and use totalLength as the parameter scale, and ReverseOrientation flips both so
 * that pairing holds.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;


namespace Teltazo.VPGATopLevelObjects;

public class SubDEdgePolyLine
{
	private double totalLength;

	private IwTArray<IwVector3d> points = [];
	public IwVector3d StartPoint { get { return points[0]; } }
	public IwVector3d EndPoint { get { return points.LastElement; } }
	public IwTArray<IwVector3d> Points { get { return points; } }

	private IwTArray<double> segmentLengths = [];

	/// <summary>
	/// Consumes the caller's arrays: the last pair seeds the polyline and every matched segment is
	/// removed from both, so segments that never join stay in them afterwards.
	/// </summary>
	public SubDEdgePolyLine(IwPolyEdge edge, IwTArray<IwVector3d> startPts, IwTArray<IwVector3d> endPts)
	{
		points.Add(startPts.LastElement);
		startPts.RemoveLast();
		points.Add(endPts.LastElement);
		endPts.RemoveLast();
		// The joining tolerance scales with the seed points; with MaxDimension 10 for both it is
		// 1e-6 * 21 = 2.1e-5.
		double smallDistance = 1e-6 * (1 + points[0].MaxDimension + points[1].MaxDimension);
		// Each pass may attach up to four segments: one whose start meets the tail, one whose end
		// meets the head, and reversed ones meeting the tail or the head, adding the far endpoint
		// each time.
		while (startPts.Size > 0)
		{
			int startSize = startPts.Size;
			for (int ii = 0; ii < startPts.Size; ii++)
			{
				if (points.LastElement.DistanceBetween(startPts[ii]) < smallDistance)
				{
					points.Add(endPts[ii]);
					endPts.RemoveAt(ii);
					startPts.RemoveAt(ii);
					break;
				}
			}
			for (int jj = 0; jj < endPts.Size; jj++)
			{
				if (points[0].DistanceBetween(endPts[jj]) < smallDistance)
				{
					points.InsertAt(0, startPts[jj]);
					endPts.RemoveAt(jj);
					startPts.RemoveAt(jj);
					break;
				}
			}

			for (int kk = 0; kk < endPts.Size; kk++)
			{
				if (points.LastElement.DistanceBetween(endPts[kk]) < smallDistance)
				{
					points.Add(startPts[kk]);
					endPts.RemoveAt(kk);
					startPts.RemoveAt(kk);
					break;
				}
			}
			for (int ll = 0; ll < startPts.Size; ll++)
			{
				if (points[0].DistanceBetween(startPts[ll]) < smallDistance)
				{
					points.InsertAt(0, endPts[ll]);
					endPts.RemoveAt(ll);
					startPts.RemoveAt(ll);
					break;
				}
			}
			if (startSize == startPts.Size) // no more points are being added
			{
				break;
			}
		}
		// calculate total segment lengths
		double total = 0;
		for (int ii = 1; ii < points.Size; ii++)
		{
			double distance = points[ii - 1].DistanceBetween(points[ii]);
			segmentLengths.Add(distance);
			total += distance;
		}
		totalLength = total;

		// The start-to-end chord is compared with the edge vector, and the polyline is reversed
		// when they point in opposite directions.
		IwVector3d vec1 = edge.CCWVector;
		IwVector3d vec2 = EndPoint - StartPoint;
		if (vec1.Dot(vec2) < 0)
		{
			ReverseOrientation();
		}
	}

	/// <summary>
	/// Evaluates a point along our stair edge, normalizedParam must lie between 0 and 1
	/// </summary>
	public IwVector3d EvaluatePoint(double normalizedParam)
	{
		IwAssert.IsTrue(normalizedParam >= 0 && normalizedParam <= 1.0);
		if (normalizedParam == 0.0)
		{
			return StartPoint;
		}
		if (normalizedParam == 1.0)
		{
			return EndPoint;
		}
		// Maps the parameter to a distance along the chain; e.g. lengths [2, 3] and 0.5 give 2.5,
		// which lands 0.5 into the second segment, one sixth of its way along.
		double targetDistance = normalizedParam * totalLength;
		double currDistance = 0.0;
		IwVector3d pt = new();
		for (int ii = 0; ii < segmentLengths.Size; ii++)
		{
			double segmentDistance = segmentLengths[ii];
			if (currDistance + segmentDistance > targetDistance)
			{ // this is our segment
				double percentAlongSegment = (targetDistance - currDistance) / segmentDistance;
				pt = points[ii] + (percentAlongSegment * (points[ii + 1] - points[ii]));
				break;
			}
			currDistance += segmentDistance;
		}
		return pt;
	}

	public void DropPoint(IwVector3d point, out double parameterFound, out double distanceFound)
	{
		double currDistance = 0;
		double closestDistance = Double.MaxValue;
		double closestAbsDistance = 0;
		double a = 0, b = 0;
		// As used here, a is compared as the distance to the point and b is the fraction along the
		// segment, which is scaled by the segment's length into arc length.
		for (int ii = 0; ii < segmentLengths.Size; ii++)
		{
			IwGeometryUtilities.SegmentPointDistance(points[ii], points[ii + 1], point, out a, out b);
			if (a < closestDistance)
			{
				closestDistance = a;
				closestAbsDistance = currDistance + (b * segmentLengths[ii]);
			}
			currDistance += segmentLengths[ii];
		}
		// The parameter is the arc length to the nearest foot point divided by totalLength.
		parameterFound = closestAbsDistance / totalLength;
		distanceFound = closestDistance;
	}

	public IwVector3d ClosestRayPoint(IwVector3d rayStart, IwVector3d rayVec, IwAxis2Placement mirrorOrInstanceTransform, out double parameterFound, out double distanceFound, out double rayParameterFound)
	{
		double currDistance = 0;
		double closestDistance = 1.7976931348623158e+307;
		double closestAbsDistance = 0;
		double rayParamAtClosest = 0;
		double rayParam;
		IwVector3d segDirection;
		IwVector3d stairPt;
		IwVector3d closestStairPt = new();

		// apply instance transform to points, or it will warn that points and vectors are in different spaces.
		IwTArray<IwVector3d> transformedPoints = new();
		for (int ii = 0; ii < segmentLengths.Size + 1; ii++)
		{
			if (mirrorOrInstanceTransform.IsMirror)
			{
				IwVector3d p = mirrorOrInstanceTransform.MirrorPoint(points[ii]);
				transformedPoints.Add(p);
			}
			else
			{
				IwVector3d p = mirrorOrInstanceTransform.TransformPoint(points[ii]);
				transformedPoints.Add(p);
			}
		}
		// The segment parameter is clamped to 0..1 so the point stays on the segment, while the
		// ray parameter is left as found.
		for (int ii = 0; ii < segmentLengths.Size; ii++)
		{
			segDirection = transformedPoints[ii + 1] - transformedPoints[ii];
			IwVector3d segStart = transformedPoints[ii];
			IwGeometryUtilities.LineLineClosestPoint(segStart, segDirection, rayStart, rayVec, out double clamp, out rayParam);
			if (clamp < 0d)
				clamp = 0d;
			if (clamp > 1d)
				clamp = 1d;
			stairPt = segStart + clamp * segDirection;
			IwVector3d rayPt = rayStart + (rayParam * rayVec);
			double distAway = stairPt.DistanceBetween(rayPt);
			if (distAway < closestDistance)
			{
				closestDistance = distAway;
				// Arc length comes from the stored segmentLengths, so parameterFound is measured
				// along the untransformed polyline.
				closestAbsDistance = currDistance + (clamp * segmentLengths[ii]);
				rayParamAtClosest = rayParam; 
				closestStairPt = stairPt;
			}
			currDistance += segmentLengths[ii];
		}
		parameterFound = closestAbsDistance / totalLength;
		distanceFound = closestDistance;
		rayParameterFound = rayParamAtClosest;
		return closestStairPt;
	}

	/// <summary>
	/// Reversing both arrays keeps each length paired with its segment, and totalLength needs no
	/// change.
	/// </summary>
	public void ReverseOrientation()
	{
		points.ReverseArray();
		segmentLengths.ReverseArray();
	}
}
