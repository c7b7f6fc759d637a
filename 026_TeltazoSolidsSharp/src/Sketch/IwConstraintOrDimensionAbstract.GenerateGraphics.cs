/*
 * Builds the on-screen symbols for one sketch constraint or dimension from its geometry and stores
 * them as graphic curves and text on this object. GenerateGraphics dispatches on ConstraintType,
 * and each handled case first calls ClearGraphics, so earlier graphics are replaced rather than
 * added to; unhandled types leave them untouched. Positions come from Vertices, Edges,
 * OffsetVector, OffsetAlongCurveParameter and GetDimensionGraphicLine. Marker sizes scale with
 * pixelSize and are usually capped by nearby edge lengths so symbols stay smaller than the
 * geometry they mark. Labels are built from the snapped Value with optional prefixes and suffixes
 * and placed with DrawString in the viewport orientation.
 */
#pragma warning disable CS8603
#pragma warning disable CS8601
#pragma warning disable CS8602
#pragma warning disable CS0168
#pragma warning disable CS8505
#pragma warning disable CS8629


using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch;

public partial class IwConstraintOrDimensionAbstract : IwSketchSubObject
{
    /// <summary>
    /// pixelSize is the model-space size of one screen pixel and sets marker sizes; textSize scales
    /// label offsets. Several cases overwrite pixelSize locally to shrink later markers, and the
    /// caller's value is not affected.
    /// </summary>
    public void GenerateGraphics(double pixelSize, double textSize,IwAxis2Placement viewportOrientation)
	{
		// Sketch-plane normal used in cross products to get the in-plane perpendicular to the left
		// of an edge direction: normal × (1,0,0) = (0,1,0).
		var normal = new IwVector3d(0, 0, 1);
		// Divisor that limits marker size relative to the marked geometry, e.g. an edge of length
		// 2 caps an offset at 2 / 5 = 0.4.
		var arrowExtraOutLength = 5.0;
		// Label prefix: constraints driven by an equation get "* " in front of their value text.
		string annotations = "";
		if (Equation != null) 
			annotations = "* ";
		switch (ConstraintType)
		{
		case IwConstraintType.FilletVertexOperation:
			{
				// Fillet marker: a leader with an arrow from the offset position to the fillet, an
				// "FR <value>" label for the first vertex and an "F" tag on each further vertex.
				ClearGraphics();
				// With no vertex there is nothing to anchor to, so only the cleared state remains.
				if (Vertices.Size == 0)
					break;
				IwSketchVertex vertex = Vertices.FirstElement;
				// The vertex position is refreshed before use so the leader ends at the current
				// location.
				vertex.UpdatePoint();
				IwVector3d vp = vertex.Point;
				IwSketchEdge filletEdge = vertex.GetFilletEdge();
				if (filletEdge is not null)
				{
					IwCurve? curve = filletEdge.Curve;
					if (curve is not null)
					{
						// Keeps the arrow smaller than the fillet, e.g. a fillet curve of
						// approximate length 3 caps pixelSize at 3 / 75 = 0.04.
						pixelSize = Math.Min(pixelSize, curve.ApproximateLength(5) / 75);	// update pixelsize to be compatible with fillet curve size
						if (curve is not null)
						{
							// When a fillet curve exists the leader targets its parametric
							// midpoint instead of the vertex.
							curve.EvaluatePointNormalized(0.5, out IwVector3d p);
							vp = p;
						}
					}
				}

				// Leader runs from the user-placed OffsetVector position to the anchor; a
				// zero-length leader (within 1e-12) is skipped so no degenerate line or arrow is
				// made.
				IwVector3d start = vp + OffsetVector, end = vp;
				if (start.DistanceBetween(end) > 1e-12)
				{
					IwLine.CreateLineSegment(3, start, end, out IwLine line);
					AddGraphicCurve(line);
					CreateArrow(start, end,pixelSize);
				}
				// Label sits up and to the right of the leader start by a third of textSize in X
				// and Y.
				IwVector3d offset = new IwVector3d(textSize / 3.0, textSize / 3.0, 0);
				// The first vertex carries the full "FR" label with the snapped radius value.
				string radius = annotations + "FR " + IwMath.SnapAndTruncate(Value).ToString();
				IwAxis2Placement place = new IwAxis2Placement(false) { Origin = start + offset };
				DrawString(radius, place,textSize,viewportOrientation );

				// Remaining vertices only get a short "F" tag; the placement object is reused and
				// only its Origin changes.
				for (int i = 1; i < Vertices.Size; i++)
				{
					IwSketchVertex v = Vertices[i];
					// Point is read before UpdatePoint, so the direction used below is based on
					// the value held before the refresh.
					IwVector3d point = v.Point;

					v.UpdatePoint();
					filletEdge = v.GetFilletEdge();
					if (filletEdge is not null)
					{
						IwCurve? curve = filletEdge.Curve;
						if (curve is not null)
						{
							curve.EvaluatePointNormalized(0.5, out IwVector3d p);
							// The tag is pushed from the fillet midpoint toward the vertex point,
							// at a distance of textSize / 3.
							offset = point - p;
							offset.Unitize();
							offset *= textSize / 3.0;

							// Tags pointing left or down are pushed twice as far, e.g. textSize 3
							// gives an offset of length 1, or 2 when x or y is negative.
							if (offset.y < 0 || offset.x < 0)
								offset *= 2.0f;
							point = p;
						}
					}

					// Without a fillet curve, point stays the vertex position and offset keeps its
					// last value, either from the previous vertex or the first label's
					// (textSize/3, textSize/3).
					place.Origin = point + offset;
					DrawString("F", place,textSize,viewportOrientation );
				}

				break;
			}
		case IwConstraintType.RadialDimension:
				// Radius dimension: one leader line between the points from
				// GetDimensionGraphicLine, an arrow at its end and a label at its start.
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d start0, out IwVector3d end0);
				// radius0 is read but the drawing uses only the endpoints and Value.
				var radius0 = Edges[0].RadiusOfCirOrArc;
				if (Edges[0].IsCircle)
				{
					IwLine.CreateLineSegment(3, start0, end0, out IwLine line);
					AddGraphicCurve(line);
					CreateArrow(start0, end0,pixelSize);
					// Label is the optional "* " prefix, the snapped value, GetAnnotations and the
					// suffix " R".
					string radius = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " R";
					IwAxis2Placement place = new IwAxis2Placement(false) { Origin = start0 };
					DrawString(radius, place,textSize,viewportOrientation );
				}
				else if (Edges[0].IsArc)
				{
					IwLine.CreateLineSegment(3, start0, end0, out IwLine line);
					AddGraphicCurve(line);
					CreateArrow(start0, end0,pixelSize);
					string radius = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " R";
					IwAxis2Placement place = new IwAxis2Placement(false) { Origin = start0 };
					DrawString(radius, place,textSize,viewportOrientation );
				}
				// Edges that are neither circle nor arc get no graphics after the clear.
				break;
			case IwConstraintType.DiameterDimension:
			{
				// Diameter dimension: same leader, arrow and label layout as the radius case, with
				// the suffix " D".
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d start1, out IwVector3d end1);

				var radius1 = Edges[0].RadiusOfCirOrArc;
				if (Edges[0].IsCircle)
				{
					IwLine.CreateLineSegment(3, start1, end1, out IwLine line);
					AddGraphicCurve(line);
					CreateArrow(start1, end1,pixelSize);
					string diameter = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " D";
					IwAxis2Placement place = new IwAxis2Placement(false) { Origin = start1 };
					DrawString(diameter, place,textSize,viewportOrientation );
				}
				else if (Edges[0].IsArc)
				{
					IwLine.CreateLineSegment(3, start1, end1, out IwLine line);
					AddGraphicCurve(line);
					CreateArrow(start1, end1,pixelSize);
					string diameter = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " D";
					IwAxis2Placement place = new IwAxis2Placement(false) { Origin = start1 };
					DrawString(diameter, place,textSize,viewportOrientation );
				}

				break;
			}
			case IwConstraintType.CirclesDistanceDimension:
				ClearGraphics();
				// Both ends are shifted back by OffsetVector before DrawDimension, which receives
				// them as the measured points.
				GetDimensionGraphicLine(out IwVector3d cpoint1, out IwVector3d cpoint2);
				DrawDimension(annotations, IwMath.SnapAndTruncate(Value),
					cpoint1 - OffsetVector,
					cpoint2 - OffsetVector, pixelSize,textSize,viewportOrientation );
				break;
			case IwConstraintType.LineCircleDistanceDimension:
			{
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);
				// Exactly one of the first two edges is assumed to be the line; the other is
				// treated as the circle.
				IwSketchEdge lineEdge = Edges[0].IsLine ? Edges[0] : Edges[1];
				IwSketchEdge cirEdge = Edges[0].IsLine ? Edges[1] : Edges[0];
				IwVector3d end;
				// end is the line endpoint nearer to b, used as the target of the extension line
				// when b falls off the line segment.
				if (b.DistanceBetween(lineEdge.StartPoint) < b.DistanceBetween(lineEdge.EndPoint))
					end = lineEdge.StartPoint;
				else
					end = lineEdge.EndPoint;

				// If b is not on the segment within a pixelSize tolerance, an extended dimension
				// is drawn with an extension toward the nearer endpoint; otherwise a plain
				// dimension.
				if (!IwGeometryUtilities.IsPointOnSegment(lineEdge.StartPoint, lineEdge.EndPoint, b, pixelSize, out double t1, out double distFromSeg))
					DrawExtendedDimension(annotations, IwMath.SnapAndTruncate(Value),
						a - OffsetVector,
						b - OffsetVector, null, end, pixelSize,textSize,viewportOrientation );
				else
					DrawDimension(annotations, IwMath.SnapAndTruncate(Value),
						a - OffsetVector, 
						b - OffsetVector, pixelSize,textSize,viewportOrientation );
				break;
			}
			case IwConstraintType.PointCircleDistanceDimension:
			{
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);
				DrawDimension(annotations, IwMath.SnapAndTruncate(Value),
					a - OffsetVector,
					b - OffsetVector, pixelSize,textSize,viewportOrientation );
				break;
			}
			case IwConstraintType.PointLineDistanceDimension:
			{
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);

				// Midpoint of the measured line, used as the extension target when the dimension
				// foot lies beyond the segment.
				IwVector3d midLine = (Edges[0].StartPoint + Edges[0].EndPoint) / 2.0;
				IwVector3d middle = b - OffsetVector;
				// The foot point (b minus OffsetVector) is tested against the first edge; off the
				// segment, the extension runs to midLine.
				if (!IwGeometryUtilities.IsPointOnSegment(Edges[0].StartPoint, Edges[0].EndPoint, middle, pixelSize, out double t1, out double distFromSeg))
					DrawExtendedDimension(annotations, IwMath.SnapAndTruncate(Value),
						a - OffsetVector,
						middle, a - OffsetVector, midLine, pixelSize,textSize,viewportOrientation );
				else
					DrawDimension(annotations, IwMath.SnapAndTruncate(Value),
						a - OffsetVector,
						b - OffsetVector, pixelSize,textSize,viewportOrientation );
				break;
			}
			case IwConstraintType.PointsDistanceDimension:
			{
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);
				DrawDimension(annotations, IwMath.SnapAndTruncate(Value),
					a - OffsetVector,
					b - OffsetVector, pixelSize,textSize,viewportOrientation );
				break;
			}
			case IwConstraintType.HorizontalDimension:
			{
				ClearGraphics();
				// End points of the extension lines stay at the origin if the constraint has
				// neither two vertices nor one edge.
				var point1 = IwVector3d.Zero;
				var point2 = IwVector3d.Zero;
				if (Vertices.Size == 2)
				{
					point1 = Vertices[0].Point;
					point2 = Vertices[1].Point;
				}
				else if (Edges.Size == 1)
				{
					point1 = Edges.FirstElement.StartPoint;
					point2 = Edges.FirstElement.EndPoint;
				}
				// a and b are the ends of the dimension line itself, already offset from the
				// measured geometry.
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);
				double dist = a.DistanceBetween(b);
				IwLine.CreateLineSegment(3, a, b, out IwLine line);
				AddGraphicCurve(line);

				// Arrows are drawn at both ends, each pointing outward from the other end.
				CreateArrow(a, b,pixelSize);
				CreateArrow(b, a,pixelSize);
				// Extension lines join each dimension-line end to the measured point it belongs
				// to.
				IwLine.CreateLineSegment(3, a, point1, out IwLine line1);

				AddGraphicCurve(line1);
				IwLine.CreateLineSegment(3, b, point2, out IwLine line2);

				AddGraphicCurve(line2);

				IwVector3d diff = b- a;
				// Text is placed along the dimension line by OffsetAlongCurveParameter, e.g. 0.5
				// places it at the midpoint and 0 at a.
				IwVector3d textpos = a + OffsetAlongCurveParameter * diff;

				string hString = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " H";
				// The label is raised by half the text size above the text position.
				IwAxis2Placement place = new IwAxis2Placement(false) { Origin = textpos + new IwVector3d(0, 0.5 * textSize, 0) };
				IwVector3d mid = (a + b) / 2.0;
				// A leader from the dimension-line midpoint to the text position keeps the label
				// connected when it slides along the line.
				IwLine.CreateLineSegment(3, mid, textpos, out IwLine ln);
				AddGraphicCurve(ln);
				DrawString(hString, place,textSize,viewportOrientation );
				break;
			}
			case IwConstraintType.VerticalDimension:
			{
				ClearGraphics();
				var point1 = IwVector3d.Zero;
				var point2 = IwVector3d.Zero;
				if (Vertices.Size == 2)
				{
					point1 = Vertices[0].Point;
					point2 = Vertices[1].Point;
				}
				else if (Edges.Size == 1)
				{
					point1 = Edges.FirstElement.StartPoint;
					point2 = Edges.FirstElement.EndPoint;
				}
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);
				double dist = a.DistanceBetween(b);
				IwLine.CreateLineSegment(3, a, b, out IwLine line);
				AddGraphicCurve(line);

				CreateArrow(a, b,pixelSize);
				CreateArrow(b, a,pixelSize);
				IwLine.CreateLineSegment(3, a, point1, out IwLine line1);

				AddGraphicCurve(line1);
				IwLine.CreateLineSegment(3, b, point2, out IwLine line2);

				AddGraphicCurve(line2);


				IwVector3d diff = b - a;
				IwVector3d textpos = a + OffsetAlongCurveParameter * diff;

				string vString = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " V";
				// Vertical dimension labels are moved right by one text size instead of up.
				IwAxis2Placement place = new IwAxis2Placement(false) { Origin = textpos + new IwVector3d(textSize, 0, 0) };
				IwVector3d mid = (a + b) / 2.0;
				IwLine.CreateLineSegment(3, mid, textpos, out IwLine ln);
				AddGraphicCurve(ln);

				DrawString(vString, place,textSize,viewportOrientation );
				break;
			}

			case IwConstraintType.AngleDimension:
			{
				ClearGraphics();
				// Radius of the angle arc: at least 15 pixels, or the offset length if that is
				// larger, e.g. pixelSize 0.1 and offset length 3 give 3.
				var start = Math.Max(15.0 * pixelSize, OffsetVector.Length());
				IwVector3d midPoint = IwVector3d.Zero;
				IwVector3d commonPoint = IwVector3d.Zero;
				IwSketchEdge edgeSelected = Edges.FirstElement;
				if (edgeSelected.IsArc)
				{
					// For an arc edge the next-to-last vertex supplies the center point.
					IwVector3d arcCenter = edgeSelected.Vertices.NextToLastElement.Point;
					var p12 = edgeSelected.StartPoint;
					var p22 = edgeSelected.EndPoint;
					// With opposite orientation the ends are swapped so p12 is always the arc's
					// start in its drawing direction.
					if (edgeSelected.Orientation == IwOrientationType.OppositeOrientation)
						(p22, p12) = (p12, p22);
					IwVector3d p13 = p12 - arcCenter;
					IwVector3d p23 = p22 - arcCenter;
					// The radius is the mean of both end distances, which tolerates small
					// differences between them.
					var arcMyRadius = (p13.Length() + p23.Length()) / 2.0;
					p13.Unitize();
					p23.Unitize();
					// Arc large enough (radius more than twice start): the angle marker is drawn
					// inside the arc, start units inward from each end.
					if (arcCenter.DistanceBetween(p12) > 2 * start)
					{
						// start the display from an offset from both ends
						var q3 = p12 - (start * p13);
						var q4 = p22 - (start * p23);

						// A dot product near -1 means the two radial directions are opposite, a
						// half circle, where three points do not determine one arc.
						if (p13.Dot(p23) < -.999999999999)
						{ // arcCenter and the two points are colinear
						  // we need something else to compute the radius with, and so it can be drawn.
						  // We'll arbitrarily take the vector from arcCenter to the beginning point of the arc
						  // and calc the cross product to get something perpendicular to it

						  // first unitize theArcFromBeginningVector
							var theArcFromBeginningVector = (IwVector3d.UnitZ * p13);
							theArcFromBeginningVector.Unitize();
							// Placement with x along the start radial and y perpendicular to it in
							// the plane, so a 0° to 180° circle segment spans the half circle.
							var axisTangentCenter = new IwAxis2Placement(arcCenter, p13, theArcFromBeginningVector);
							IwBSplineCurve.CreateCircleSegment(3, axisTangentCenter, arcMyRadius - start,
								0.0, 180.0, IwNurbCircleParam.Quadric, out IwBSplineCurve circle);
							AddGraphicCurve(circle);
							// Points just inside the segment ends give the directions for the
							// arrows onto q3 and q4.
							circle.EvaluatePointNormalized(0.01, out IwVector3d startcurvepoint);
							circle.EvaluatePointNormalized(0.99, out IwVector3d endcurvepoint);
							CreateArrow(startcurvepoint, q3, pixelSize);
							CreateArrow(endcurvepoint, q4, pixelSize);
						}
						else
						{
							// General case: a circular arc through the two inset points around the
							// arc center.
							IwBSplineCurve.CreateArcFromPoints(3, arcCenter, q3, q4,
								IwNurbCircleParam.Quadric, out IwBSplineCurve arc);
							AddGraphicCurve(arc);
							// Tangents at q3 and q4 are the radials crossed with the Z axis; their
							// intersection gives a tail point so each arrow follows the arc's
							// tangent into its end.
							IwVector3d orthoQ3 = q3 - arcCenter, orthoQ4 = q4 - arcCenter;
							orthoQ3.CrossProduct(IwVector3d.UnitZ, out IwVector3d crossq3);
							orthoQ4.CrossProduct(IwVector3d.UnitZ, out IwVector3d crossq4);
							crossq3.Unitize();
							crossq4.Unitize();
							IwGeometryUtilities.LineLineClosestPoint(q3, crossq3, q4, crossq4, out double tu1, out double tu2);
							var aDir = q3 + (tu1 * crossq3);
							CreateArrow(aDir, q3, pixelSize);
							CreateArrow(aDir, q4, pixelSize);
						}
						// The label is anchored at the midpoint of the first graphic curve added
						// in this case, the marker arc or half circle.
						GraphicCurves.FirstElement.EvaluatePointNormalized(0.5, out IwVector3d pointPos);
						IwVector3d dirVector = pointPos - arcCenter;
						IwPrimaryVectorDirection dir = ComputePrimaryDirectionOfVector(dirVector);
						switch (dir)
						{
						case IwPrimaryVectorDirection.Up:
							break;
						case IwPrimaryVectorDirection.Down:
							break;
						case IwPrimaryVectorDirection.Left:
							break;
						case IwPrimaryVectorDirection.Right:
							break;
						}
						dirVector.Unitize();
						var angle = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " Deg";
						var distToCenter = pointPos.DistanceBetween(arcCenter);
						var toCenterDist = pixelSize * 20.0;
						// Label is moved 20 pixels from the marker midpoint toward the arc center.
						var place = new IwAxis2Placement(false) { Origin = pointPos - dirVector * toCenterDist };
						DrawString(angle, place,textSize,viewportOrientation );

						// Short lines join the real arc ends to the inset marker ends.
						IwLine.CreateLineSegment(3, p12, q3, out IwLine line);
						AddGraphicCurve(line);
						IwLine.CreateLineSegment(3, p22, q4, out IwLine line1);
						AddGraphicCurve(line1);
					}
					else
					{ // if points are too close, we need a longer dimension line.
						// Small arc: the marker arc is drawn outside the edge, start units outward
						// from each end, so it stays readable.
						var q5 = p12 + (start * p13);
						var q6 = p22 + (start * p23);

						IwBSplineCurve.CreateArcFromPoints(3, arcCenter, q5, q6, IwNurbCircleParam.Quadric, out IwBSplineCurve arc);
						AddGraphicCurve(arc);
						IwVector3d orthoQ3 = q5 - arcCenter, orthoQ4 = q6 - arcCenter;
						orthoQ3.CrossProduct(IwVector3d.UnitZ, out IwVector3d crossq5);
						orthoQ4.CrossProduct(IwVector3d.UnitZ, out IwVector3d crossq6);
						crossq5.Unitize();
						crossq6.Unitize();
						IwGeometryUtilities.LineLineClosestPoint(q5, crossq5, q6, crossq6, out double tu1, out double tu2);
						var aDir = q5 + (tu1 * crossq5);
						CreateArrow(aDir, q5, pixelSize);
						CreateArrow(aDir, q6, pixelSize);
						IwLine.CreateLineSegment(3, p12, q5, out IwLine line);
						AddGraphicCurve(line);
						IwLine.CreateLineSegment(3, p22, q6, out IwLine line1);
						AddGraphicCurve(line1);
					}
					break;
				}
				else
				{
					// Line-to-line angle between the first and last edges.
					IwSketchEdge edgeCommon = Edges.LastElement;

					var p12 = edgeSelected.StartPoint;
					var p22 = edgeSelected.EndPoint;
					var p32 = edgeCommon.StartPoint;
					var p42 = edgeCommon.EndPoint;
					var isCommonPointFound = false;

					// The four tests reorder endpoints so p12 and p32 are the shared ends when the
					// edges share a vertex; for example when both start vertices match, no swap is
					// needed.
					if (edgeSelected.StartVertex == edgeCommon.StartVertex)
					{
						isCommonPointFound = true;
					}
					else if (edgeSelected.StartVertex == edgeCommon.EndVertex)
					{
						IwMath.Swap(ref p32, ref p42);
						isCommonPointFound = true;
					}
					else if (edgeSelected.EndVertex == edgeCommon.StartVertex)
					{
						IwMath.Swap(ref p12, ref p22);
						isCommonPointFound = true;
					}


					// Matching end vertices swap both pairs so the shared ends move into p12 and
					// p32.
					if (edgeSelected.EndVertex == edgeCommon.EndVertex)
					{
						IwMath.Swap(ref p12, ref p22);
						IwMath.Swap(ref p32, ref p42);
						isCommonPointFound = true;
					}

					// line1Dir points from p22 to p12, toward the shared end after the swaps.
					IwVector3d line1Dir = p12 - p22;
					// Without a shared vertex, the first line's direction is flipped to agree with
					// OffsetVector, which picks which of the angles is shown.
					if (!isCommonPointFound && line1Dir.Dot(OffsetVector) < 0)
					{
						// set the orientation as per offset vector.
						line1Dir = -line1Dir;
						(p22, p12) = (p12, p22);
					}
					IwVector3d line2Dir = p32 - p42;

					if (line1Dir.Length() > 1e-12)
						line1Dir.Unitize();

					if (line2Dir.Length() > 1e-12)
						line2Dir.Unitize();

					// The two infinite lines are intersected; if that fails (as for parallel
					// lines) an assertion fires and nothing more is drawn.
					if (!IwGeometryUtilities.LineLineClosestPoint(p12, line1Dir, p32, line2Dir, out double line1Length, out double line2Length))
					{
						IwAssert.Fails();
						break;
					}
					// commonPoint is the intersection of the two lines, whether or not they share
					// a vertex.
					commonPoint = p12 + line1Dir * line1Length;

					// endPoint1 and endPoint2 are each line's endpoint nearest the intersection,
					// the targets for extension lines.
					var endPoint1 = p22.DistanceBetween(commonPoint) < p12.DistanceBetween(commonPoint) ? p22 : p12;
					var endPoint2 = p42.DistanceBetween(commonPoint) < p32.DistanceBetween(commonPoint) ? p42 : p32;
					IwVector3d vect1 = p12 - commonPoint;
					IwVector3d vect2 = p32 - commonPoint;

					// If p12 lies on the intersection, the other endpoint gives the direction
					// instead, avoiding a zero vector.
					if (vect1.Length() <= 1e-12)
						vect1 = p22 - commonPoint;
					vect1.Unitize();
					if (vect2.Length() <= 1e-12)
						vect2 = p42 - commonPoint;
					vect2.Unitize();

					// Arc ends sit start units from the intersection along each line.
					IwVector3d arcStartp = commonPoint + vect1 * start, arcEndp = commonPoint + vect2 * start;

					IwBSplineCurve arc;
					// Without a shared vertex the arc end is replaced by the foot of the
					// perpendicular from arcStartp onto the second line.
					if (!isCommonPointFound)
					{
						IwGeometryUtilities.LineClosestPoint(p32, line2Dir, arcStartp, out double res);
						arcEndp = p32 + res * line2Dir;
					}
					IwVector3d tangent = ((vect1 + vect2) / 2.0);
					IwBSplineCurve.CreateArcFromPoints(3, commonPoint, arcStartp, arcEndp,
						IwNurbCircleParam.Quadric, out arc);
					AddGraphicCurve(arc);
					// Arrows and extension lines use the ends of the built arc, not the requested
					// points.
					arc.GetEnds(out IwVector3d arcStart, out IwVector3d arcEnd);


					(arcStartp - commonPoint).CrossProduct(IwVector3d.UnitZ, out IwVector3d crossArcStart);
					(arcEndp - commonPoint).CrossProduct(IwVector3d.UnitZ, out IwVector3d crossArcEnd);
					arc.EvaluatePointNormalized(0.5, out midPoint);
					crossArcStart.Unitize();
					crossArcEnd.Unitize();
					// Tangent lines at both arc ends are intersected to find a common tail point,
					// so both arrows follow the arc's tangents.
					IwGeometryUtilities.LineLineClosestPoint(arcStart, crossArcStart, arcEnd, crossArcEnd, out double t1, out double t2);


					var aDir = arcStart + t1 * crossArcStart;
					CreateArrow(aDir, arcStart, pixelSize);
					CreateArrow(aDir, arcEnd, pixelSize);

					// An extension line is drawn only when an arc end falls outside its segment
					// (tolerance pixelSize), joining it to the nearer endpoint of that line.
					if (!IwGeometryUtilities.IsPointOnSegment(p12, p22, arcStart,pixelSize, out _, out _))
					{
						IwLine.CreateLineSegment(3, arcStart, endPoint1, out IwLine line);
						AddGraphicCurve(line);
					}

					if (!IwGeometryUtilities.IsPointOnSegment(p32, p42, arcEnd, pixelSize, out _, out _))
					{
						IwLine.CreateLineSegment(3, arcEnd, endPoint2, out IwLine line);
						AddGraphicCurve(line);
					}

					var dirVector = midPoint - commonPoint;
					dirVector.Unitize();
					IwPrimaryVectorDirection dir = ComputePrimaryDirectionOfVector(dirVector);
					double offsetX = 0, offsetY = 0;
					// Label shift by the arc's main direction, in pixels, e.g. Up gives x -30 and
					// y +5 pixels, so with pixelSize 0.1 the label moves by (-3, 0.5).
					switch (dir)
					{
					case IwPrimaryVectorDirection.Up:
						offsetX = -1 * pixelSize * (5 + 25);
						offsetY = pixelSize * (5 + 0);
						break;
					case IwPrimaryVectorDirection.Down:
						offsetX = -1 * pixelSize * (5 + 25);
						offsetY = -1 * pixelSize * (5 + 25);
						break;
					case IwPrimaryVectorDirection.Left:
						offsetX = -1 * pixelSize * (5 + 35);
						offsetY = -1 * pixelSize * (5 + 5);
						break;
					case IwPrimaryVectorDirection.Right:
						offsetX = pixelSize * (5 + 5);
						offsetY = -1 * pixelSize * (5 + 5);
						break;
					}
					var angle = annotations + IwMath.SnapAndTruncate(Value).ToString() + GetAnnotations() + " Deg";
					// The label sits along the bisecting direction at the same distance rule used
					// for the arc radius.
					var toCenterDist = Math.Max(15.0 * pixelSize, OffsetVector.Length());
					var place = new IwAxis2Placement(false)
					{
						Origin = commonPoint + dirVector * toCenterDist + offsetX * IwVector3d.UnitX + offsetY * IwVector3d.UnitY
					};
					DrawString(angle, place,textSize,viewportOrientation );

				}
				int sz = Edges.Size;
				break;
			}
			case IwConstraintType.EdgeLengthDimension:
			{
				ClearGraphics();
				GetDimensionGraphicLine(out IwVector3d a, out IwVector3d b);
				DrawDimension(annotations, IwMath.SnapAndTruncate(Value),
					a - OffsetVector,
					b - OffsetVector, pixelSize,textSize,viewportOrientation );
				break;
			}

			case IwConstraintType.Perpendicular:
			{
				ClearGraphics();
				// Perpendicular marker: a small square corner where the two edges meet, or an
				// upside-down T near each edge when they share no vertex.
				var isCornerFound = false;
				IwVector3d perpendicularPoint = default;
				// A shared vertex is found when a vertex of the first edge also lists the last
				// edge.
				foreach (IwSketchVertex vertex in Edges.FirstElement.Vertices)
				{
					if (vertex.Edges.FindElement(Edges.LastElement, out int index))
					{
						isCornerFound = true;
						perpendicularPoint = vertex.Point;
						break;
					}
				}
				if (isCornerFound)
				{
					var lineSelected = Edges.FirstElement;
					var secondLine = Edges.LastElement;
					var diag1 = lineSelected.StartPoint.DistanceBetween(lineSelected.EndPoint);
					var diag2 = secondLine.StartPoint.DistanceBetween(secondLine.EndPoint);
					var diag = Math.Min(diag1, diag2);
					IwVector3d dir1, dir2;
					var offset = (10.0 * pixelSize);
					// Corner size is 10 pixels, capped at a fifth of the shorter edge, e.g.
					// pixelSize 0.2 and shorter edge 5 give min(2, 1) = 1.
					offset = Math.Min(offset, diag / arrowExtraOutLength);
					// Each direction points from the corner along its edge toward that edge's
					// other end.
					if (lineSelected.StartPoint.Equals(perpendicularPoint))
						dir1 = lineSelected.EndPoint - perpendicularPoint;
					else
						dir1 = lineSelected.StartPoint - perpendicularPoint;
					if (secondLine.StartPoint.Equals(perpendicularPoint))
						dir2 = secondLine.EndPoint - perpendicularPoint;
					else
						dir2 = secondLine.StartPoint - perpendicularPoint;
					// Zero-length directions are left un-normalized rather than divided by zero.
					if (dir1.LengthSquared() > 1e-24)
						dir1.Unitize();
					if (dir2.LengthSquared() > 1e-24)
						dir2.Unitize();
					// The square corner point is offset along both edges; two lines join it to the
					// points on each edge.
					var cornerPoint = perpendicularPoint + dir1 * offset + dir2 * offset;
					IwLine.CreateLineSegment(3, cornerPoint, perpendicularPoint + dir1 * offset, out IwLine line);
					IwLine.CreateLineSegment(3, cornerPoint, perpendicularPoint + dir2 * offset, out IwLine line1);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
					break;
				}
				// No shared corner: each edge gets its own symbol near its middle.
				foreach (IwSketchEdge edge in Edges)
				{
					IwVector3d p1 = edge.StartPoint;
					var dir = edge.EndPoint - p1;
					var dist = dir.Length();
					dir.Unitize();
					normal.CrossProduct(dir, out IwVector3d normalVect);
					normalVect.Unitize();
					var offset = (5.0 * pixelSize);
					offset = Math.Min(offset, dist / arrowExtraOutLength);
					// Base point is the edge midpoint moved 10 pixels to the right of the edge, 10
					// pixels along it, and down by half the symbol size.
					var basePoint = p1 + (dist / 2 * dir) - (10 * pixelSize * normalVect) + (10 * pixelSize * dir) - (IwVector3d.UnitY * offset / 2.0);
					// The symbol is a horizontal bar of width 2·offset with a vertical stroke of
					// height 2·offset rising from its center.
					IwLine.CreateLineSegment(3, basePoint - (offset * IwVector3d.UnitX), basePoint + (offset * IwVector3d.UnitX), out IwLine line);
					IwLine.CreateLineSegment(3, basePoint, basePoint + (2.0 * offset * IwVector3d.UnitY), out IwLine line1);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
				}
				break;
			}
		case IwConstraintType.EqualValue:
			{
				// Equal-value marker: drawn beside the dimension line of each related dimension
				// object.
				ClearGraphics();
				var maxOffset = (5.0 * pixelSize);
				foreach (IwSketchDimension constraint in GetRelatedObjects<IwSketchDimension>())
				{
					constraint.GetDimensionGraphicLine(out IwVector3d p1, out IwVector3d p2);
					var dir = p2 - p1;
					var dist = dir.Length();
					dir.Unitize();
					normal.CrossProduct(dir, out IwVector3d normalVect);
					// A zero-length dimension line has no perpendicular; the loop stops there and
					// later dimensions get no marker.
					if (normalVect.LengthSquared() < 1e-24)
					{
						break;
					}
					normalVect.Unitize();
					// Symbol size is 5 pixels, capped at a fifth of the dimension-line length.
					var offset = Math.Min(maxOffset, dist / arrowExtraOutLength);
					// Marker center is three quarters of the way from p1 to p2, pushed 3·offset to
					// the left of the line.
					var mid = ((p1 + (3.0 * p2)) / 4.0) + (3.0 * offset * normalVect);
					// Two horizontal bars half an offset above and below the center form an equals
					// sign.
					var p3 = mid - (IwVector3d.UnitY * offset / 2.0);
					IwLine.CreateLineSegment(3, p3 - (offset * IwVector3d.UnitX), p3 + (offset * IwVector3d.UnitX), out IwLine line);
					var p33 = mid + (IwVector3d.UnitY * offset / 2.0);
					IwLine.CreateLineSegment(3, p33 - (offset * IwVector3d.UnitX), p33 + (offset * IwVector3d.UnitX), out IwLine line2);
					// p5 to p8 add a bar 1.5·offset below the center with short downward ticks at
					// both ends.
					var p5 = mid - (1.5 * offset * IwVector3d.UnitY) - (1.5 * offset * IwVector3d.UnitX);
					var p6 = mid - (1.5 * offset * IwVector3d.UnitY) + (1.5 * offset * IwVector3d.UnitX);
					var p7 = p5 - (IwVector3d.UnitY * offset / 2.0);
					var p8 = p6 - (IwVector3d.UnitY * offset / 2.0);
					IwLine.CreateLineSegment(3, p5, p6, out IwLine line3);
					IwLine.CreateLineSegment(3, p5, p7, out IwLine line4);
					IwLine.CreateLineSegment(3, p6, p8, out IwLine line5);
					AddGraphicCurve(line);
					AddGraphicCurve(line2);
					AddGraphicCurve(line3);
					AddGraphicCurve(line4);
					AddGraphicCurve(line5);
				}
				break;
			}
			case IwConstraintType.Equal:
			{
				// Equal marker: an equals sign beside each line, arc or circle edge; other edge
				// types are skipped.
				ClearGraphics();
				var maxOffset = (5.0 * pixelSize);
				foreach (IwSketchEdge edge in Edges)
				{
					if (edge.IsLine)
					{
						IwVector3d p1 = edge.StartPoint, p2 = edge.EndPoint;
						var dir = p2 - p1;
						var dist = dir.Length();
						dir.Unitize();
						normal.CrossProduct(dir, out IwVector3d normalVect);
						normalVect.Unitize();
						var offset = Math.Min(maxOffset, dist / arrowExtraOutLength);
						// distanceunits is one fifth of the symbol size, so the marker sits 10
						// such units (2·offset) to the left of the edge.
						var distanceunits = offset / 5;
						// The center is the edge midpoint pushed left and moved 2·offset along the
						// edge.
						var mid = (p1 + (dist / 2 * dir) + (10 * distanceunits * normalVect) + (2 * offset * dir));
						var p3 = mid - (IwVector3d.UnitY * offset / 2.0);
						IwLine.CreateLineSegment(3, p3 - (offset * IwVector3d.UnitX), p3 + (offset * IwVector3d.UnitX), out IwLine line);
						var p33 = mid + (IwVector3d.UnitY * offset / 2.0);
						IwLine.CreateLineSegment(3, p33 - (offset * IwVector3d.UnitX), p33 + (offset * IwVector3d.UnitX), out IwLine line2);

						AddGraphicCurve(line);
						AddGraphicCurve(line2);
					}
					else if (edge.IsArc || edge.IsCircle)
					{
						if (edge.Curve != null)
						{
							// Curved edges use the full 5-pixel size, not capped by length.
							var offset = maxOffset;
							// Position and tangent are taken at the middle of the curve's natural
							// parameter interval; the tangent sets which side is "left".
							edge.Curve.Evaluate1st(edge.Curve.NaturalInterval.Evaluate(0.5), true, out IwVector3d p, out IwVector3d d);
							d.Unitize();
							normal.CrossProduct(d, out IwVector3d normalVect);
							normalVect.Unitize();
							var mid = p + (10.0 * pixelSize * normalVect) + (10.0 * pixelSize * d);
							var p3 = mid - (IwVector3d.UnitY * offset / 2.0);
							IwLine.CreateLineSegment(3, p3 - (offset * IwVector3d.UnitX), p3 + (offset * IwVector3d.UnitX), out IwLine line);
							var p33 = mid + (IwVector3d.UnitY * offset / 2.0);
							IwLine.CreateLineSegment(3, p33 - (offset * IwVector3d.UnitX), p33 + (offset * IwVector3d.UnitX), out IwLine line2);

							AddGraphicCurve(line);
							AddGraphicCurve(line2);
						}
					}

				}
			}
			break;
		case IwConstraintType.Parallel:
				// Parallel marker: two short vertical strokes beside each edge.
				ClearGraphics();
				foreach (IwSketchEdge edge in Edges)
				{
					IwVector3d p1 = edge.StartPoint, p2 = edge.EndPoint;
					var dir = p2 - p1;
					var dist = dir.Length();
					dir.Unitize();
					normal.CrossProduct(dir, out IwVector3d normalVect);
					normalVect.Unitize();
					var offset = (5.0 * pixelSize);
					offset = Math.Min(offset, dist / arrowExtraOutLength);
					// pixelSize is overwritten with offset / 5, so the cap carries into the next
					// edge, e.g. pixelSize 0.2 and edge length 2 give offset 0.4 and pixelSize
					// 0.08 for the following edge.
					pixelSize = offset / 5.0;
					// Center is the edge midpoint moved 10 (scaled) pixels to the left and back
					// along the edge.
					var mid = (p1 + (dist / 2 * dir) + (10 * pixelSize * normalVect) - (10 * pixelSize * dir));
					// Strokes are offset apart in X, each 2·offset tall.
					var p3 = mid - (IwVector3d.UnitX * offset / 2.0);
					IwLine.CreateLineSegment(3, p3 - (offset * IwVector3d.UnitY), p3 + (offset * IwVector3d.UnitY), out IwLine line);
					var p33 = mid + (IwVector3d.UnitX * offset / 2.0);
					IwLine.CreateLineSegment(3, p33 - (offset * IwVector3d.UnitY), p33 + (offset * IwVector3d.UnitY), out IwLine line2);
					AddGraphicCurve(line);
					AddGraphicCurve(line2);
				}
				break;
			case IwConstraintType.Collinear:
				// Collinear marker: two diagonal strokes on one line with a gap at the center.
				ClearGraphics();
				foreach (IwSketchEdge edge in Edges)
				{
					IwVector3d p1 = edge.StartPoint, p2 = edge.EndPoint;
					var dir = p2 - p1;
					var dist = dir.Length();
					dir.Unitize();
					normal.CrossProduct(dir, out IwVector3d normalVect);
					normalVect.Unitize();
					var offset = (5.0 * pixelSize);
					offset = Math.Min(offset, dist / arrowExtraOutLength);
					pixelSize = offset / 5.0;
					// Center is the edge midpoint pulled back 3·offset along the edge, then moved
					// left and back by 10 scaled pixels.
					var mid = (p1 + (dist / 2 * dir) - (dir * offset * 3.0) + (10 * pixelSize * normalVect) - (10 * pixelSize * dir));
					// Strokes run from ±offset to ±offset/5 along the (1,-1) diagonal, leaving a
					// gap of 2·offset/5 around the center on that diagonal.
					var p3 = mid + (IwVector3d.UnitX * offset) - (IwVector3d.UnitY * offset);
					var p4 = mid + (IwVector3d.UnitX * offset / 5.0) - (IwVector3d.UnitY * offset / 5.0);
					var p5 = mid - (IwVector3d.UnitX * offset) + (IwVector3d.UnitY * offset);
					var p6 = mid - (IwVector3d.UnitX * offset / 5.0) + (IwVector3d.UnitY * offset / 5.0);
					IwLine.CreateLineSegment(3, p3, p4, out IwLine line);
					IwLine.CreateLineSegment(3, p5, p6, out IwLine line1);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
				}
				break;
			case IwConstraintType.TwinLines:
				// Twin-lines marker: two parallel diagonal strokes on the right side of each edge.
				ClearGraphics();
				foreach (IwSketchEdge edge in Edges)
				{
					IwVector3d p1 = edge.StartPoint, p2 = edge.EndPoint;
					var dir = p2 - p1;
					var dist = dir.Length();
					dir.Unitize();
					normal.CrossProduct(dir, out IwVector3d normalVect);
					normalVect.Unitize();
					var offset = (5.0 * pixelSize);
					offset = Math.Min(offset, dist / arrowExtraOutLength);
					pixelSize = offset / 5.0;
					var mid = (p1 + (dist / 2 * dir) - (dir * offset * 3.0) - (10 * pixelSize * normalVect) - (10 * pixelSize * dir));
					// The second stroke is the first one shifted by (-offset/2, -offset/2).
					var p3 = mid + (IwVector3d.UnitX * offset) - (IwVector3d.UnitY * offset) - (IwVector3d.UnitX * offset / 2.0) - (IwVector3d.UnitY * offset / 2.0);
					var p4 = mid - (IwVector3d.UnitX * offset) + (IwVector3d.UnitY * offset) - (IwVector3d.UnitX * offset / 2.0) - (IwVector3d.UnitY * offset / 2.0);
					var p5 = mid + (IwVector3d.UnitX * offset) - (IwVector3d.UnitY * offset);
					var p6 = mid - (IwVector3d.UnitX * offset) + (IwVector3d.UnitY * offset);
					IwLine.CreateLineSegment(3, p3, p4, out IwLine line);
					IwLine.CreateLineSegment(3, p5, p6, out IwLine line1);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
				}
				break;
			case IwConstraintType.PointOn:
		case IwConstraintType.PointsCoincident:
			case IwConstraintType.PointOnLine:
				// Coincidence markers: a square around a vertex with a constant value, otherwise a
				// circle.
				ClearGraphics();
				if (ValueIsConstant)
				{
					var p = Vertices.FirstElement.Point;
					var edges = new IwTArray<IwSketchEdge>();
					// Edges meeting the first vertex limit the marker size.
					Vertices.FirstElement.GetEdges(edges, null);
					var minEdgeLen = Double.MaxValue;
					foreach (IwSketchEdge edge in edges)
					{
						var len = edge.ApproximateLength();
						if (len > 0)
						{
							minEdgeLen = Math.Min(minEdgeLen, len);
						}
					}
					var offset = 11.0 * pixelSize;
					// Shrinking to a fifth of the shortest edge only happens when the edge is not
					// tiny, e.g. pixelSize 0.1 gives 1.1; edge length 2 gives 0.4, but length 0.01
					// is below 1.1 / 20 = 0.055 so 1.1 stays. With no positive-length edge,
					// minEdgeLen stays Double.MaxValue and the offset is unchanged.
					if ((offset > minEdgeLen / 5.0) && (minEdgeLen > offset / 20.0))
					{
						offset = Math.Min(offset, minEdgeLen / 5.0);
					}
					IwVector3d dir1 = new IwVector3d(-1, -1, 0);
					dir1.Unitize();
					IwVector3d dir2 = new IwVector3d(-1, 1, 0);
					dir2.Unitize();
					IwVector3d dir3 = new IwVector3d(1, -1, 0);
					dir3.Unitize();
					IwVector3d dir4 = new IwVector3d(1, 1, 0);
					dir4.Unitize();
					// The four diagonal directions place corners at distance offset from the
					// point, giving an axis-aligned square.
					IwVector3d p1 = p + offset * dir1;
					IwVector3d p2 = p + offset * dir2;
					IwVector3d p3 = p + offset * dir4;
					IwVector3d p4 = p + offset * dir3;
					IwLine.CreateLineSegment(3, p1, p2, out IwLine line);
					IwLine.CreateLineSegment(3, p2, p3, out IwLine line1);
					IwLine.CreateLineSegment(3, p3, p4, out IwLine line2);
					IwLine.CreateLineSegment(3, p4, p1, out IwLine line3);

					AddGraphicCurve(line);
					AddGraphicCurve(line1);
					AddGraphicCurve(line2);
					AddGraphicCurve(line3);
				}
				else
				{
					var offset = 11.0 * pixelSize;
					var p = Vertices.FirstElement.Point;
					var minEdgeLen = Double.MaxValue;
					var edges = new IwTArray<IwSketchEdge>();
					// The circle size is limited by edges at every vertex and by the constraint's
					// own edges; the edges array is refilled per vertex.
					foreach (IwSketchVertex vertex in Vertices)
					{
						vertex.GetEdges(edges, null);
						foreach (IwSketchEdge edge in edges)
						{
							var len = edge.ApproximateLength();
							if (len > 0)
							{
								minEdgeLen = Math.Min(minEdgeLen, len);
							}
						}
					}
					foreach (IwSketchEdge edge in Edges)
					{
						var len = edge.ApproximateLength();
						if (len > 0)
						{
							minEdgeLen = Math.Min(minEdgeLen, len);
						}
					}
					// The smallest-edge guard here uses 200 instead of 20, so much shorter edges
					// can still shrink the circle.
					if ((offset > minEdgeLen / 5.0) && (minEdgeLen > offset / 200.0))
					{
						offset = Math.Min(offset, minEdgeLen / 5.0);
					}
					IwAxis2Placement arcPlace = new IwAxis2Placement();
					arcPlace.SetCanonical(p, IwVector3d.UnitX, IwVector3d.UnitY);
					// Full 360° circle of radius offset centered on the first vertex.
					IwBSplineCurve.CreateCircleSegment(3, arcPlace, offset, 0.0, 360.0, IwNurbCircleParam.Quadric, out IwBSplineCurve graphicCurve);
					AddGraphicCurve(graphicCurve);
				}
				break;
			case IwConstraintType.MirrorPoints:
			{
				ClearGraphics();
				IwAxis2Placement place = new IwAxis2Placement(false);
				// Mirror tags are an "M" placed right of and below each vertex by fractions of
				// textSize.
				IwVector3d offset = new IwVector3d(textSize / 3.0, -5.0 * textSize / 6.0, 0);
				for (var i = 0; i < Vertices.Size; i++)
				{
					place.Origin = Vertices[i].Point + offset;
					DrawString("M", place,textSize,viewportOrientation );
				}

				break;
			}
			case IwConstraintType.HorizontalConstraint:
				// Horizontal constraint: a symbol beside an edge, or one beside each of two
				// vertices.
				ClearGraphics();
				if (Edges.Size > 0)
				{
					var lineSelected = Edges[0];
					IwVector3d p1 = lineSelected.StartPoint;
					IwVector3d p2 = lineSelected.EndPoint;
					var diff = p2 - p1;
					var dist = diff.Length();
					diff.Unitize();
					normal.CrossProduct(diff, out IwVector3d normalVect);
					normalVect.Unitize();
					var offsetUnits = 5.0 * pixelSize;
					// Symbol size is 5 pixels capped at a fifth of the edge length, and pixelSize
					// is rescaled to match for the positioning below.
					offsetUnits = Math.Min(offsetUnits, dist / arrowExtraOutLength);
					pixelSize = offsetUnits / 5.0;
					// The symbol sits right of the edge midpoint (opposite the left normal) and 10
					// scaled pixels back along the edge.
					var midpt = p1 + (dist / 2 * diff) - (10 * pixelSize * normalVect) - (10 * pixelSize * diff);
					DrawHorizontalConstraintAt(midpt, offsetUnits);
				}
				else if (Vertices.Size == 2)
				{
					var p1 = Vertices[0].Point;
					var p2 = Vertices[0].Point;
					// dist is the distance between the two vertices, later capped by the shortest
					// positive edge at the first vertex.
					var dist = p2.DistanceBetween(Vertices[1].Point);
					var edges = new IwTArray<IwSketchEdge>();
					Vertices.FirstElement.GetEdges(edges, null);
					var minEdgeLen = Double.MaxValue;
					foreach (IwSketchEdge edge in edges)
					{
						var len = edge.ApproximateLength();
						if (len > 0)
						{
							minEdgeLen = Math.Min(minEdgeLen, len);
						}
					}
					dist = Math.Min(dist, minEdgeLen);
					var offset = (5.0 * pixelSize);
					offset = Math.Min(offset, dist / arrowExtraOutLength);
					pixelSize = offset / 5.0;
					// Each vertex gets its symbol 10 scaled pixels right and down.
					var midpt = Vertices[0].Point - (10 * pixelSize * IwVector3d.UnitY) + (10 * pixelSize * IwVector3d.UnitX);
					DrawHorizontalConstraintAt(midpt, offset);
					midpt = Vertices[1].Point - (10 * pixelSize * IwVector3d.UnitY) + (10 * pixelSize * IwVector3d.UnitX);
					DrawHorizontalConstraintAt(midpt, offset);
				}
				break;
			case IwConstraintType.VerticalConstraint:
			{
				// Vertical constraint: same sizing rules as the horizontal one, but the symbol is
				// placed to the left of the edge, or up and right of each vertex.
				ClearGraphics();
				if (Edges.Size > 0)
				{
					var lineSelected = Edges[0];
					IwVector3d p1 = lineSelected.StartPoint;
					IwVector3d p2 = lineSelected.EndPoint;
					var diff = p2 - p1;
					var dist = diff.Length();
					diff.Unitize();
					normal.CrossProduct(diff, out IwVector3d normalVect);
					normalVect.Unitize();
					var offsetUnits = 5.0 * pixelSize;
					offsetUnits = Math.Min(offsetUnits, dist / arrowExtraOutLength);
					pixelSize = offsetUnits / 5.0;
					var midpt = p1 + (dist / 2 * diff) + (10 * pixelSize * normalVect) - (10 * pixelSize * diff);
					DrawVerticalConstraintAt(midpt, offsetUnits);
				}
				else
				{
					// Without edges, two vertices are expected here.
					var p1 = Vertices[0].Point;
					var p2 = Vertices[0].Point;
					var dist = p2.DistanceBetween(Vertices[1].Point);
					var edges = new IwTArray<IwSketchEdge>();
					Vertices.FirstElement.GetEdges(edges, null);
					var minEdgeLen = Double.MaxValue;
					foreach (IwSketchEdge edge in edges)
					{
						var len = edge.ApproximateLength();
						if (len > 0)
						{
							minEdgeLen = Math.Min(minEdgeLen, len);
						}
					}
					dist = Math.Min(dist, minEdgeLen);
					var offset = (5.0 * pixelSize);
					offset = Math.Min(offset, dist / arrowExtraOutLength);
					pixelSize = offset / 5.0;
					var midpt = Vertices[0].Point + (10 * pixelSize * IwVector3d.UnitY) + (10 * pixelSize * IwVector3d.UnitX);
					DrawVerticalConstraintAt(midpt, offset);
					midpt = Vertices[1].Point + (10 * pixelSize * IwVector3d.UnitY) + (10 * pixelSize * IwVector3d.UnitX);
					DrawVerticalConstraintAt(midpt, offset);
				}
				break;
			}
			case IwConstraintType.Tangent:
			{
				ClearGraphics();
				// Tangent marker size starts at 5 pixels and is capped at a fifth of the size of
				// any circle or arc involved.
				var offset = (5.0 * pixelSize);
				if (Edges.Size > 0)
				{
					foreach (IwSketchEdge edge in Edges)
					{
						if (edge.IsCircleOrArc)
						{
							var radius = edge.RadiusOfCirOrArc;
							// For arcs the approximate arc length stands in for the radius in this
							// cap, e.g. pixelSize 0.2 and a circle of radius 2 give min(1.0, 0.4)
							// = 0.4.
							if (edge is IwSketchArcEdge)
							{
								radius = (edge as IwSketchArcEdge).ApproximateLength();
							}
							if (radius > 0 && offset > radius / arrowExtraOutLength)
							{
								offset = radius / arrowExtraOutLength;
							}
						}
					}
				}
				// Circles and arcs meeting the constraint's vertices also limit the marker size.
				if (Vertices.Size > 0)
				{
					foreach (IwSketchVertex vertex in Vertices)
					{
						foreach (IwSketchEdge edge in vertex.Edges)
						{
							if (edge.IsCircleOrArc)
							{
								var radius = edge.RadiusOfCirOrArc;
								if (edge is IwSketchArcEdge)
								{
									radius = (edge as IwSketchArcEdge).ApproximateLength();
								}
								if (radius > 0 && offset > radius / arrowExtraOutLength)
								{
									offset = radius / arrowExtraOutLength;
								}
							}
						}
					}
				}
				IwSketchEdge line = null;
				IwSketchEdge sackOrigin = null;

				var tangentialEdges = new IwTArray<IwSketchEdge>();


				// The pair of tangent edges comes from the constraint's own edges, or from the
				// edges meeting its single vertex.
				if (Edges.Size >= 2)
				{
					tangentialEdges.Append(Edges);
				}
				else if (Vertices.Size == 1 && Vertices.FirstElement.Edges.Size >= 2)
				{
					tangentialEdges.Append(Vertices.FirstElement.Edges);
				}
				else if (Vertices.Size == 1 && Vertices.FirstElement.Edges.Size == 1)
				{
					// A single vertex with one edge gets one marker 4·offset to its right and
					// nothing else.
					if (offset < 1e-12)
						IwAssert.Fails();
					DrawTangentConstraint(Vertices[0].Point + 4.0 * offset * IwVector3d.UnitX, offset);
					break;
				}
				else
				{
					IwAssert.Fails();
					break;
				}

				if (tangentialEdges.Size > 2)
				{
					// Only the first two edges are kept; any other count is reported by assertion.
					tangentialEdges.SetSize(2);
				}

				if (tangentialEdges.Size != 2)
				{
					IwAssert.Fails();
					break;
				}

				// If either edge is a line it becomes line and the other becomes sackOrigin.
				if (tangentialEdges.FirstElement.IsLine)
				{
					line = tangentialEdges.FirstElement;
					sackOrigin = tangentialEdges.LastElement;
				}
				else if (tangentialEdges.LastElement.IsLine)
				{
					line = tangentialEdges.LastElement;
					sackOrigin = tangentialEdges.FirstElement;
				}

				if (line is null)
				{

					// No line: two curved edges, or two edges of another kind handled further
					// below.
					var edgeA = tangentialEdges.FirstElement;
					var edgeB = tangentialEdges.LastElement;
					if (edgeA.IsCircleOrArc || edgeB.IsCircleOrArc)
					{
						var p1 = IwVector3d.Zero;
						var radius1 = 0.0;
						var p2 = IwVector3d.Zero;
						var radius2 = 0.0;
						if (edgeA.IsCircle)
						{
							// Centers come from vertex 0 for a circle and vertex 1 for an arc.
							p1 = edgeA.Vertices[0].Point;
							radius1 = edgeA.Radius;
						}
						else if (edgeA.IsArc)
						{
							p1 = edgeA.Vertices[1].Point;
							radius1 = edgeA.Radius;
						}
						else
						{
							IwAssert.Fails();
							break;
						}
						if (edgeB.IsCircle)
						{
							p2 = edgeB.Vertices[0].Point;
							radius2 = edgeB.Radius;
						}
						else if (edgeB.IsArc)
						{
							p2 = edgeB.Vertices[1].Point;
							radius2 = edgeB.Radius;
						}
						else
						{
							IwAssert.Fails();
							break;
						}
						IwVector3d diff = p2 - p1;
						var dist = diff.Length();
						diff.Unitize();
						// The marker starts on the first circle's perimeter in the direction of
						// the second center.
						IwVector3d midpt = p1 + (radius1 * diff);

						// check to see if circle perimeters are actually within each other
						if (dist < radius1 + radius2 - (0.0001 * Math.Abs(radius1 + radius2)) && radius2 > radius1)
						{
							// When the circles overlap and the second is larger (internal
							// tangency), the direction flips so the marker goes to the far side,
							// e.g. r1 = 1, r2 = 3, dist = 2 flips because 2 < 4 − 0.0004.
							diff = -diff;
							midpt = p1 + (radius1 * diff);
						}
						// The marker is then moved 10 pixels further outward.
						midpt += 10 * pixelSize * diff;
						if (offset < 1e-12)
							IwAssert.Fails();
						DrawTangentConstraint(midpt, offset);
					}
					else
					{
						var edge1P1 = edgeA.StartPoint;
						var edge1P2 = edgeA.EndPoint;
						var edge2P1 = edgeB.StartPoint;
						var edge2P2 = edgeB.EndPoint;

						var midpt = (edge1P1 + edge1P2) / 2.0;
						var isPointInCommon = false;
						// Endpoints are compared exactly; a shared endpoint gets one marker placed
						// 2·offset up and right of it.
						if (edge2P1 == edge1P1 || edge2P1 == edge1P2)
						{
							midpt = edge2P1;
							isPointInCommon = true;
						}
						else if (edge2P2 == edge1P1 || edge2P2 == edge1P2)
						{
							midpt = edge2P2;
							isPointInCommon = true;
						}
						IwVector3d p4, p3;
						if (isPointInCommon)
						{
							p4 = midpt + IwVector3d.UnitX * offset * 2 + IwVector3d.UnitY * offset * 2;
							DrawTangentConstraint(p4, offset);
							// Returning here exits the method; nothing follows the switch, so this
							// ends the same way as break.
							return;
						}
						// Without a shared endpoint, a marker is drawn near the midpoint of each
						// edge.
						midpt = (edge1P1 + edge1P2) / 2.0;
						p4 = midpt + IwVector3d.UnitX * offset * 2 + IwVector3d.UnitY * offset * 2;
						DrawTangentConstraint(p4, offset);
						midpt = (edge2P1 + edge2P2) / 2.0;
						p4 = midpt + IwVector3d.UnitX * offset * 2 + IwVector3d.UnitY * offset * 2;
						if (offset < 1e-12)
							IwAssert.Fails();
						DrawTangentConstraint(p4, offset);
					}
					break;
				}

				{
					var p1 = line.StartPoint;
					var diff = line.EndPoint - p1;
					diff.Unitize();
					// Line with line: a shared endpoint gets one marker, else each line's midpoint
					// gets one.
					if (sackOrigin.IsLine)
					{
						var edgeP1 = sackOrigin.StartPoint;
						var edgeP2 = sackOrigin.EndPoint;
						var midpt = (line.StartPoint + line.EndPoint) / 2.0;
						var isPointInCommon = false;
						if (edgeP1 == line.StartPoint || edgeP1 == line.EndPoint)
						{
							midpt = edgeP1;
							isPointInCommon = true;
						}
						else if (edgeP2 == line.StartPoint || edgeP2 == line.EndPoint)
						{
							midpt = edgeP2;
							isPointInCommon = true;
						}
						IwVector3d normal1;
						IwVector3d p4;
						if (isPointInCommon)
						{
							// normal1 is the line direction crossed with Z, perpendicular to the
							// line in the sketch plane; the marker moves 2·offset along it and
							// along the line.
							normal1 = diff * IwVector3d.UnitZ;

							p4 = midpt + normal1 * offset * 2 + diff * offset * 2;

							DrawTangentConstraint(p4, offset);
							break;
						}
						normal1 = diff * IwVector3d.UnitZ;

						midpt = (line.StartPoint + line.EndPoint) / 2.0;
						p4 = midpt + normal1 * offset * 2 + diff * offset * 2;
						DrawTangentConstraint(p4, offset);
						midpt = (edgeP1 + edgeP2) / 2.0;
						p4 = midpt + normal1 * offset * 2 + diff * offset * 2;
						DrawTangentConstraint(p4, offset);
						break;
					}
					else if (sackOrigin.IsArc)
					{
						// arcCenter holds the touching point: a shared endpoint, or the first
						// intersection of the line with the arc's circle.
						IwVector3d arcCenter;
						var p2 = sackOrigin.Vertices[1].Point;
						var aStart = sackOrigin.StartPoint;
						var aEnd = sackOrigin.EndPoint;
						if (aStart == line.StartPoint || aStart == line.EndPoint)
						{
							arcCenter = aStart;
						}
						else if (aEnd == line.StartPoint || aEnd == line.EndPoint)
						{
							arcCenter = aEnd;
						}
						else
						{
							double[] ips = new double[2];
							// The circle is centered on vertex 1 with radius equal to its distance
							// from the arc start; if the line misses it, no marker is drawn.
							IwGeometryUtilities.LineCoPlanarCircleIntersect(p1, diff, p2, IwVector3d.UnitZ, p2.DistanceBetween(aStart), pixelSize, out int inter, ips);
							if (inter == 0)
								break;
							arcCenter = p1 + diff * ips[0];
						}
						var normal1 = diff * IwVector3d.UnitZ;

						var p4 = arcCenter + normal1 * offset * 2 + diff * offset * 2;
						if (offset < 1e-12)
							IwAssert.Fails();
						DrawTangentConstraint(p4, offset);
						break;
					}
					else if (sackOrigin.IsCircle || sackOrigin.IsArc)
					{
						var p2 = sackOrigin.Vertices[0].Point;
						_ = IwVector3d.UnitZ;
						_ = sackOrigin.RadiusOfCirOrArc;
						_ = new double[2];
						// For a circle the touching point is the foot of the perpendicular from
						// the circle's vertex 0 onto the line.
						IwVector3d lp1 = IwGeometryUtilities.LineClosestPoint(p1, diff, p2);
						IwVector3d n = lp1 - p2;
						n.Unitize();
						// The marker is pushed away from the circle along that perpendicular and
						// 2·offset along the line.
						IwVector3d temp = lp1 + (n * offset * 2) + (diff * offset * 2); // temp is the point of connection of the circle to the line 
						if (offset < 1e-12)
							IwAssert.Fails();
						DrawTangentConstraint(temp, offset);
						break;
					}
					break;
				}
			}
		case IwConstraintType.FixPoint:
				// Fixed point: a diamond around the first vertex, drawn only if that vertex is
				// visible.
				ClearGraphics();
				if (Vertices.FirstElement.IsVisible)
				{
					IwVector3d p1 = Vertices.FirstElement.Point;
					var edges = new IwTArray<IwSketchEdge>();
					Vertices.FirstElement.GetEdges(edges, null);
					var minEdgeLen = Double.MaxValue;
					foreach (IwSketchEdge edge in edges)
					{
						var len = edge.ApproximateLength();
						if (len > 0)
						{
							minEdgeLen = Math.Min(minEdgeLen, len);
						}
					}
					var offset = 14 * pixelSize;
					// Size starts at 14 pixels and shrinks to a fifth of the shortest edge under
					// the same guard as the coincidence square, e.g. pixelSize 0.1 and edge 3 give
					// min(1.4, 0.6) = 0.6.
					if ((offset > minEdgeLen / 5.0) && (minEdgeLen > offset / 20.0))
					{
						offset = Math.Min(offset, minEdgeLen / 5.0);
					}
					// Corners lie offset away along ±X and ±Y, giving a diamond.
					IwVector3d p2 = p1 + (offset * IwVector3d.UnitY), p3 = p1 - (offset * IwVector3d.UnitY), p4 = p1 - (offset * IwVector3d.UnitX), p5 = p1 + (offset * IwVector3d.UnitX);
					IwLine.CreateLineSegment(3, p2, p4, out IwLine line);
					IwLine.CreateLineSegment(3, p4, p3, out IwLine line1);
					IwLine.CreateLineSegment(3, p3, p5, out IwLine line2);
					IwLine.CreateLineSegment(3, p5, p2, out IwLine line3);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
					AddGraphicCurve(line2);
					AddGraphicCurve(line3);
				}
				break;

		case IwConstraintType.LockDown:
			{
				// Lock-down marker: a diamond at a visible line's midpoint or near a visible
				// circle; other edge types get nothing.
				ClearGraphics();
				IwSketchEdge edge = Edges.FirstElement;
				if (edge.IsVisible && edge is IwSketchLineEdge)
				{
					IwVector3d p1 = edge.StartPoint, p2 = edge.EndPoint;
					IwVector3d mid = (p1 + p2) / 2.0;
					var distUnitLen = p1.DistanceBetween(p2);
					var denom = arrowExtraOutLength * 2;
					var offset = 14 * pixelSize;
					// A line caps the size at a tenth of its length, e.g. pixelSize 0.1 and length
					// 5 give min(1.4, 0.5) = 0.5, unless the line is shorter than offset / 200.
					if ((offset > distUnitLen / denom) && (distUnitLen > offset / 200.0))
					{
						offset = Math.Min(offset, distUnitLen / denom);
					}
					var ps1 = mid + offset * IwVector3d.UnitY;
					var ps2 = mid - offset * IwVector3d.UnitY;
					var ps3 = mid - offset * IwVector3d.UnitX;
					var ps4 = mid + offset * IwVector3d.UnitX;
					IwLine.CreateLineSegment(3, ps1, ps3, out IwLine line);
					IwLine.CreateLineSegment(3, ps3, ps2, out IwLine line1);
					IwLine.CreateLineSegment(3, ps2, ps4, out IwLine line2);
					IwLine.CreateLineSegment(3, ps4, ps1, out IwLine line3);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
					AddGraphicCurve(line2);
					AddGraphicCurve(line3);
				}
				else if (edge.IsVisible && edge is IwSketchCircleEdge)
				{
					IwVector3d p = edge.StartPoint;
					var radius = edge.RadiusOfCirOrArc;
					var dir = new IwVector3d(1, 1, 0);
					dir.Unitize();
					dir *= radius;
					// The diamond is placed radius away from the edge's start point along the 45°
					// diagonal.
					IwVector3d mid = p + dir;
					var denom = arrowExtraOutLength * 2;
					// For a circle the size starts at 7 pixels and is capped at a tenth of the
					// radius under the same guard.
					var offset = 7.0 * pixelSize;
					if ((offset > radius / denom) && (radius > offset / 200.0))
					{
						offset = Math.Min(offset, radius / denom);
					}

					var ps1 = mid + offset * IwVector3d.UnitY;
					var ps2 = mid - offset * IwVector3d.UnitY;
					var ps3 = mid - offset * IwVector3d.UnitX;
					var ps4 = mid + offset * IwVector3d.UnitX;
					IwLine.CreateLineSegment(3, ps1, ps3, out IwLine line);
					IwLine.CreateLineSegment(3, ps3, ps2, out IwLine line1);
					IwLine.CreateLineSegment(3, ps2, ps4, out IwLine line2);
					IwLine.CreateLineSegment(3, ps4, ps1, out IwLine line3);
					AddGraphicCurve(line);
					AddGraphicCurve(line1);
					AddGraphicCurve(line2);
					AddGraphicCurve(line3);
				}
			}
			break;
		}

    }
}
