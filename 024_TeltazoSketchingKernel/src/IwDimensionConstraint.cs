/*
 * Builds a dimension constraint that ties sketch edges and vertices to a numeric value, links
 * itself to each of them, and produces the curves that draw it. The constructor fills the edge and
 * vertex lists first and then turns the placement position into offsetVector, so
 * CalculateOffsetVector depends on that order. GenerateGraphics later rebuilds Curves from the
 * current geometry and shifts each linear dimension line by the stored offsetVector, so the line
 * keeps its placement as the geometry moves. The angle case ignores offsetVector and places its
 * arc at a fixed distance scaled by pixelSize. Each handled case clears Curves before adding to
 * it.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
	public class IwDimensionConstraint : IwSketchConstraint
	{
		/// <summary>
		/// Displacement from the measured geometry to where the dimension line is drawn. It is set
		/// once, in the constructor, as the part of the placement point at right angles to the
		/// measured direction, so adding it to both measured ends moves the line sideways without
		/// changing its length.
		/// </summary>
		private IwVector3d offsetVector;

		/// <summary>
		/// The value is kept in m_value. Edges and vertices are copied into the constraint, and
		/// this constraint is added to each one's SketchConstraints, so the links run both ways. An
		/// ID is assigned only when the sketch has a ConstraintIdMapper.
		/// </summary>
		public IwDimensionConstraint(IwSketch sketch, IwTArray<IwSketchEdge>edges,IwTArray<IwSketchVertex>verts, IwVector3d pos,IwConstraintType type,double value) : base(sketch)
		{
			m_sketchExec = sketch;
			this.m_type = type;
			this.m_onlyOneThingConstrained = false;
			m_value = value;

			if (sketch.ConstraintIdMapper != null)
				sketch.ConstraintIdMapper.AssignID(this);


			foreach(var edge in edges)
			{
				m_edges.Add(edge);
				edge.SketchConstraints.Add(this);
			}

			foreach(var vert in verts)
			{
				m_verts.Add(vert);
				vert.SketchConstraints.Add(this);
			}

			// Runs last because it reads Edges and Vertices, which the loops above fill.
			CalculateOffsetVector(pos);
		}

		/// <summary>
		/// For each distance type, finds the line the distance is measured along, projects position
		/// onto it, and keeps position minus that projection. Types not listed here leave
		/// offsetVector at its default. Example for PointsDistance: points (0,0,0) and (10,0,0)
		/// with position (4,3,0) project to (4,0,0), giving an offset of (0,3,0).
		/// </summary>
		private void CalculateOffsetVector(IwVector3d position)
		{
			switch (this.ConstraintType)
			{
				case IwConstraintType.CirclesDistance:
				{
					IwVector3d pos0;
					IwVector3d pos1;
					
					// A Circle edge's StartPoint is used as its center; for any other edge type,
					// the vertex at index 1 is used. GenerateGraphics applies the same rule.
					if(Edges[0].CurveType == IwSketchEdgeType.Circle)
						pos0 = Edges[0].StartPoint;
					else
						pos0 = Edges[0].SketchVertices[1].Point;

					if (Edges[1].CurveType == IwSketchEdgeType.Circle)
						pos1 = Edges[1].StartPoint;
					else
						pos1 = Edges[1].SketchVertices[1].Point;

					IwVector3d vect = pos1 - pos0;
					vect.Unitize();

					// Projecting position onto the line between the centers leaves only the
					// perpendicular part as the offset.
					IwVector3d centerLine = IwGeometryUtilities.LineClosestPoint(pos0, vect, position);
					this.offsetVector = position - centerLine;

					break;
				}

				// The edge pair may arrive in either order. Whichever edge is a Line is taken as
				// the line, and the other as the circle.
				case IwConstraintType.LineCircleDistance:
				{
					IwSketchEdge line;
					IwSketchEdge circle;

					if (Edges[0].CurveType == IwSketchEdgeType.Line)
					{
						line = Edges[0];
						circle = Edges[1];
					}
					else
					{
						circle = Edges[0];
						line = Edges[1];
					}

					// linePos holds the circle center. It is projected onto the line to find the
					// foot of the perpendicular from the center.
					IwVector3d linePos = circle.StartPoint;
					IwVector3d linePos1 = line.EndPoint - line.StartPoint;
					linePos1.Unitize();

					IwVector3d lineClosestPnt = IwGeometryUtilities.LineClosestPoint(line.StartPoint,linePos1,linePos);

					// The distance runs along the perpendicular from the center to the line, so
					// the offset is measured against that direction and ends up parallel to the
					// line.
					IwVector3d perpVect = lineClosestPnt - linePos;
					perpVect.Unitize();

					IwVector3d perpClosestPnt = IwGeometryUtilities.LineClosestPoint(lineClosestPnt, perpVect, position);

					this.offsetVector = position - perpClosestPnt;

					break;
				}

				case IwConstraintType.PointCircleDistance:
				{
					IwVector3d pos = Vertices[0].Point;
					IwVector3d center = Edges[0].StartPoint;
					IwVector3d vect = pos - center;
					vect.Unitize();

					IwVector3d centerLine = IwGeometryUtilities.LineClosestPoint(center, vect, position);
					this.offsetVector = position - centerLine;    
					
					break;
				}

				// Same construction as the line–circle case, with the vertex standing in for the
				// circle center.
				case IwConstraintType.PointLineDistance:
				{
					IwVector3d pos = Vertices[0].Point;
					IwVector3d linePos = Edges[0].StartPoint;
					IwVector3d linePos1 = Edges[0].EndPoint - linePos;
					linePos1.Unitize();

					IwVector3d lineClosestPnt = IwGeometryUtilities.LineClosestPoint(linePos, linePos1, pos);

					// Direction from the foot on the line to the point. The offset computed
					// against it lies along the line.
					IwVector3d perpVect = pos - lineClosestPnt;
					perpVect.Unitize();

					IwVector3d perpClosestPnt = IwGeometryUtilities.LineClosestPoint(pos, perpVect, position);

					this.offsetVector = position - perpClosestPnt;

					break;
				}

				case IwConstraintType.PointsDistance:
				{
					// Uses the first and last vertices, so any vertices in between play no part.
					IwVector3d pos0 = Vertices.FirstElement.Point;
					IwVector3d pos1 = Vertices.LastElement.Point - pos0;
					pos1.Unitize();

					IwVector3d closestPnt = IwGeometryUtilities.LineClosestPoint(pos0, pos1, position);

					this.offsetVector = position - closestPnt;

					break;
				}
			}
		}

		/// <summary>
		/// Rebuilds Curves for the current geometry. pixelSize sets the on-screen sizes: it is
		/// passed to CreateArrow, fixes the angle arc's distance at 25 * pixelSize, and serves as
		/// the tolerance in the intersection and on-segment tests.
		/// </summary>
		public void GenerateGraphics(double pixelSize)
		{
			switch(ConstraintType)
			{
				case IwConstraintType.AngleConstraint:
				{
					Curves.ReSet();
					// Example: a pixelSize of 0.1 gives an offsetDist of 2.5.
					double offsetDist = 25.0 * pixelSize;
					IwSketchEdge edge0 = Edges.FirstElement;
					// For a single arc edge, the angle shown is the arc's sweep, and the
					// next-to-last sketch vertex is taken as its center.
					if (edge0.CurveType == IwSketchEdgeType.Arc)
					{
						IwVector3d center = edge0.SketchVertices.NextToLastElement.Point;
						IwVector3d startPos = edge0.StartPoint;
						IwVector3d endPos = edge0.EndPoint;

						IwVector3d vect0 = startPos - center;
						IwVector3d vect1 = endPos - center;

						vect0.Unitize();
						vect1.Unitize();

						// When the radius is more than twice offsetDist, the dimension arc is
						// drawn inside the arc, pulled toward the center by offsetDist; otherwise
						// it is pushed outward. Example: with offsetDist 2.5, a radius of 10 gives
						// an inner arc of radius 7.5, and a radius of 4 gives an outer arc of
						// radius 6.5.
						if (center.DistanceBetween(startPos) > 2.0 * offsetDist)
						{
							IwVector3d dimStartPnt0 = startPos - vect0 * offsetDist;
							IwVector3d dimEndPnt0 = endPos - vect1 * offsetDist;

							IwBSplineCurve dim0;
							IwBSplineCurve.CreateArcFromPoints(3, center, dimStartPnt0, dimEndPnt0, 0, out dim0);

							Curves.Add(dim0);

							IwVector3d vect2 = dimStartPnt0 - center;
							IwVector3d vect3 = dimEndPnt0 - center;
							IwVector3d arrow0 = new IwVector3d();
							IwVector3d arrow1 = new IwVector3d();
							// Crossing each radius with the Z axis gives the tangent direction at
							// that end of the dimension arc. The closest-point call below finds
							// where the two tangent lines meet, and CreateArrow is given that
							// point with each arc end.
							vect2.CrossProduct(IwVector3d.UnitZ, out arrow0);
							vect3.CrossProduct(IwVector3d.UnitZ, out arrow1);

							arrow0.Unitize();
							arrow1.Unitize();

							double t0, t1;

							IwGeometryUtilities.LineLineClosestPoint(dimStartPnt0, arrow0, dimEndPnt0, arrow1,out t0,out t1);

							IwVector3d arrowCntPnt = dimStartPnt0 + t0 * arrow0;

							CreateArrow(arrowCntPnt, dimStartPnt0, pixelSize);
							CreateArrow(arrowCntPnt, dimEndPnt0, pixelSize);

							IwBSplineCurve curve;

							// Extension lines join the arc's real ends to the ends of the
							// dimension arc.
							IwBSplineCurve.CreateLineSegment(3,startPos, dimStartPnt0, out curve);
							Curves.Add(curve);

							IwBSplineCurve curve1;
							IwBSplineCurve.CreateLineSegment(3,endPos, dimEndPnt0, out curve1);
							Curves.Add(curve1);

						}
						else
						{
							IwVector3d dimStartPnt0 = startPos + vect0 * offsetDist;
							IwVector3d dimEndPnt0 = endPos + vect1 * offsetDist;

							IwBSplineCurve dim0;
							IwBSplineCurve.CreateArcFromPoints(3, center, dimStartPnt0, dimEndPnt0, 0, out dim0);

							Curves.Add(dim0);

							IwVector3d vect2 = dimStartPnt0 - center;
							IwVector3d vect3 = dimEndPnt0 - center;
							IwVector3d arrow0 = new IwVector3d();
							IwVector3d arrow1 = new IwVector3d();
							vect2.CrossProduct(IwVector3d.UnitZ, out arrow0);
							vect3.CrossProduct(IwVector3d.UnitZ, out arrow1);

							arrow0.Unitize();
							arrow1.Unitize();

							double t0, t1;

							IwGeometryUtilities.LineLineClosestPoint(dimStartPnt0, arrow0, dimEndPnt0, arrow1,out t0,out t1);

							IwVector3d arrowCntPnt = dimStartPnt0 + t0 * arrow0;

							CreateArrow(arrowCntPnt, dimStartPnt0, pixelSize);
							CreateArrow(arrowCntPnt, dimEndPnt0, pixelSize);

							IwBSplineCurve curve;

							IwBSplineCurve.CreateLineSegment(3,startPos, dimStartPnt0, out curve);
							Curves.Add(curve);

							IwBSplineCurve curve1;
							IwBSplineCurve.CreateLineSegment(3,endPos, dimEndPnt0, out curve1);
							Curves.Add(curve1);

						}

					}
					else if (edge0.CurveType == IwSketchEdgeType.ThreePointArc)
					{
						IwVector3d startPos = edge0.StartPoint;
						IwVector3d endPos = edge0.EndPoint;
						IwVector3d thirdPos = edge0.SketchVertices.NextToLastElement.Point;

						IwVector3d center = new IwVector3d();

						bool isOnLine = false;
						IwGeometryUtilities.CircleCenterFrom3Points3D(startPos, thirdPos, endPos, out isOnLine, out center);

						IwVector3d vect0 = startPos - center;
						IwVector3d vect1 = endPos - center;

						vect0.Unitize();
						vect1.Unitize();

						IwVector3d dimStartPnt0 = center + vect0 * offsetDist;
						IwVector3d dimEndPnt0 = center + vect1 * offsetDist;

						IwBSplineCurve dim0;
						IwBSplineCurve.CreateArcFromPoints(3, center, dimStartPnt0, dimEndPnt0, 0, out dim0);

						Curves.Add(dim0);

						IwVector3d vect2 = dimStartPnt0 - center;
						IwVector3d vect3 = dimEndPnt0 - center;
						IwVector3d arrow0 = new IwVector3d();
						IwVector3d arrow1 = new IwVector3d();
						vect2.CrossProduct(IwVector3d.UnitZ, out arrow0);
						vect3.CrossProduct(IwVector3d.UnitZ, out arrow1);

						arrow0.Unitize();
						arrow1.Unitize();

						double t0, t1;

						IwGeometryUtilities.LineLineClosestPoint(dimStartPnt0, arrow0, dimEndPnt0, arrow1,out t0,out t1);

						IwVector3d arrowCntPnt = dimStartPnt0 + t0 * arrow0;

						CreateArrow(arrowCntPnt, dimStartPnt0, pixelSize);
						CreateArrow(arrowCntPnt, dimEndPnt0, pixelSize);
					}
					else
					{
						// With two edges, the angle's vertex is where their infinite lines meet.
						// If LineLineClosestPoint reports failure, the assert fires and Curves
						// stays empty from the ReSet above.
						IwSketchEdge edge1 = Edges.LastElement;

						IwVector3d startPos = edge0.StartPoint;
						IwVector3d endPos = edge0.EndPoint;

						IwVector3d startPos1 = edge1.StartPoint;
						IwVector3d endPos1 = edge1.EndPoint;

						IwVector3d dir0 = startPos - endPos;
						IwVector3d dir1 = startPos1 - endPos1;

						// Near-zero directions are left as they are rather than normalized.
						if (dir0.Length() > 1.0E-12)
							dir0.Unitize();
						if (dir1.Length() > 1.0E-12)
							dir1.Unitize();

						double t0, t1;
						if (!IwGeometryUtilities.LineLineClosestPoint(startPos, dir0, startPos1, dir1, out t0, out t1))
						{
							IwAssert.Fails();
							return;
						}

						IwVector3d commonVertex = startPos + t0 * dir0;

						IwVector3d endEnd0;
						// endEnd0 and endEnd1 are the endpoints of each line nearer the common
						// vertex. Extension lines run from the dimension arc to them.
						if (endPos.DistanceBetween(commonVertex) < startPos.DistanceBetween(commonVertex))
							endEnd0 = endPos;
						else
							endEnd0 = startPos;

						IwVector3d endEnd1;
						if (endPos1.DistanceBetween(commonVertex) < startPos1.DistanceBetween(commonVertex))
							endEnd1 = endPos1;
						else
							endEnd1 = startPos1;

						// Each leg of the arc points from the vertex toward the line's start, and
						// uses the end instead when the start is the vertex itself. Example: for
						// line (0,0)-(5,0) meeting the other line at the origin, the leg uses
						// (5,0), so dimStartPnt0 is (offsetDist,0).
						IwVector3d conDir0 = startPos - commonVertex;
						if (conDir0.Length() <= 1.0E-12)
							conDir0 = endPos - commonVertex;
						conDir0.Unitize();

						IwVector3d conDir1 = startPos1 - commonVertex;
						if (conDir1.Length() <= 1.0E-12)
							conDir1 = endPos1 - commonVertex;
						conDir1.Unitize();

						IwVector3d dimStartPnt0 = commonVertex + conDir0 * offsetDist;
						IwVector3d dimEndPnt0 = commonVertex + conDir1 * offsetDist;

						IwBSplineCurve dim0;
						IwBSplineCurve.CreateArcFromPoints(3, commonVertex, dimStartPnt0, dimEndPnt0, 0, out dim0);

						Curves.Add(dim0);

						IwVector3d vect2 = dimStartPnt0 - commonVertex;
						IwVector3d vect3 = dimEndPnt0 - commonVertex;
						IwVector3d arrow0 = new IwVector3d();
						IwVector3d arrow1 = new IwVector3d();
						vect2.CrossProduct(IwVector3d.UnitZ, out arrow0);
						vect3.CrossProduct(IwVector3d.UnitZ, out arrow1);

						arrow0.Unitize();
						arrow1.Unitize();

						double t2, t3;

						IwGeometryUtilities.LineLineClosestPoint(dimStartPnt0, arrow0, dimEndPnt0, arrow1, out t2, out t3);

						IwVector3d arrowCntPnt = dimStartPnt0 + t2 * arrow0;

						CreateArrow(arrowCntPnt, dimStartPnt0, pixelSize);
						CreateArrow(arrowCntPnt, dimEndPnt0, pixelSize);

						double uu0 = 0.0, uu1 = 0.0;
						// An extension line is drawn only when the arc end falls off the edge
						// segment by more than the pixelSize tolerance, so an arc end that lands
						// on the visible edge needs none.
						if(!IwGeometryUtilities.IsPointOnSegment(startPos, endPos,dimStartPnt0, pixelSize, out uu1, out uu0))
						{
							IwBSplineCurve curve;
							IwBSplineCurve.CreateLineSegment(3,dimStartPnt0, endEnd0, out curve);
							Curves.Add(curve);
						}
						if (!IwGeometryUtilities.IsPointOnSegment(startPos1, endPos1, dimEndPnt0, pixelSize, out uu0, out uu1))
						{
							IwBSplineCurve curve;
							IwBSplineCurve.CreateLineSegment(3,dimEndPnt0, endEnd1, out curve);
							Curves.Add(curve);
						}

					}

					break;
				}

				// Each circle's radius is the distance from its center to its EndPoint. The larger
				// circle becomes "big". The line through both centers is cut with each circle,
				// giving points 0–1 on the big circle and 2–3 on the small one. Indices 0 to 3 are
				// read below, so each circle must yield two intersections.
				case IwConstraintType.CirclesDistance:
				{
					Curves.ReSet();

					IwVector3d center0;
					double radius0;
					if (Edges[0].CurveType == IwSketchEdgeType.Circle)
						center0 = Edges[0].StartPoint;
					else
						center0 = Edges[0].SketchVertices[1].Point;
					radius0 = Edges[0].EndPoint.DistanceBetween(center0);

					IwVector3d center1;
					double radius1;
					if (Edges[1].CurveType == IwSketchEdgeType.Circle)
						center1 = Edges[1].StartPoint;
					else
						center1 = Edges[1].SketchVertices[1].Point;
					radius1 = Edges[1].EndPoint.DistanceBetween(center1);

					IwVector3d bigCenter;
					IwVector3d smallCenter;
					double bigRadius;
					double smallRadius;
					// Equal radii fall to the else branch, which makes circle 1 the big one.
					if (radius0 > radius1)
					{
						bigCenter = center0;
						smallCenter = center1;
						bigRadius = radius0;
						smallRadius = radius1;
					}
					else
					{
						bigCenter = center1;
						smallCenter = center0;
						bigRadius = radius1;
						smallRadius = radius0;
					}

					IwVector3d dir = smallCenter - bigCenter;
					dir.Unitize();

					IwVector3d normal = new IwVector3d(0.0, 0.0, 1.0);

					int count0 = 0;
					double[] params0 = new double[2];
					// dir has unit length, so the returned parameters are distances from bigCenter
					// along dir.
					IwGeometryUtilities.LineCoPlanarCircleIntersect(bigCenter, dir, bigCenter, normal, bigRadius, pixelSize, out count0, params0);

					int count1 = 0;
					double[] params1 = new double[2];
					IwGeometryUtilities.LineCoPlanarCircleIntersect(bigCenter, dir, smallCenter, normal, smallRadius, pixelSize, out count1, params1);

					IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
					for (int i = 0; i < count0; i++)
						points.Add(bigCenter + dir * params0[i]);
					for (int i = 0; i < count1; i++)
						points.Add(bigCenter + dir * params1[i]);

					IwVector3d dimPnt0 = points[0];
					IwVector3d dimPnt1 = points[2];
					double minDist = points[0].DistanceBetween(points[2]);

					// This branch handles the small circle lying wholly inside the big one: the
					// big radius exceeds the center distance plus the small radius. Here, pairs
					// across the two circles are compared against the distance from point 0 to
					// point 2. Otherwise, the code takes the big-circle point nearer the small
					// center and the small-circle point nearer the big center. Example: centers
					// (0,0) and (10,0) with radii 3 and 2 give (3,0) and (8,0).
					if (bigRadius > bigCenter.DistanceBetween(smallCenter) + smallRadius)
					{
						for (int i = 0; i < 2; i++)
						{
							for (int j = 2; j < 4; j++)
							{
								if (points[i].DistanceBetween(points[j]) < minDist)
								{
									dimPnt0 = points[i];
									dimPnt1 = points[j];
								}
							}
						}
					}
					else
					{
						if (points[0].DistanceBetween(smallCenter) < points[1].DistanceBetween(smallCenter))
							dimPnt0 = points[0];
						else
							dimPnt0 = points[1];

						if (points[2].DistanceBetween(bigCenter) < points[3].DistanceBetween(bigCenter))
							dimPnt1 = points[2];
						else
							dimPnt1 = points[3];
					}

					// The dimension line is the measured segment shifted by offsetVector, with
					// arrows both ways and extension lines back to the measured points.
					IwBSplineCurve dimline;
					IwBSplineCurve.CreateLineSegment(3, dimPnt0 + this.offsetVector, dimPnt1 + this.offsetVector, out dimline);
					Curves.Add(dimline);

					CreateArrow(dimPnt0 + this.offsetVector, dimPnt1 + this.offsetVector, pixelSize);
					CreateArrow(dimPnt1 + this.offsetVector, dimPnt0 + this.offsetVector, pixelSize);

					IwBSplineCurve extDim0;
					IwBSplineCurve.CreateLineSegment(3, dimPnt0, dimPnt0 + this.offsetVector, out extDim0);
					IwBSplineCurve extDim1;
					IwBSplineCurve.CreateLineSegment(3, dimPnt1, dimPnt1 + this.offsetVector, out extDim1);
					Curves.Add(extDim0);
					Curves.Add(extDim1);

					break;
				}

				// Measures from the circle point facing the line to the foot of the perpendicular
				// from the center. The radius is the distance from center to EndPoint.
				case IwConstraintType.LineCircleDistance:
				{
					Curves.ReSet();
					IwSketchEdge line;
					IwSketchEdge circle;

					if (Edges[0].CurveType == IwSketchEdgeType.Line)
					{
						line = Edges[0];
						circle = Edges[1];
					}
					else
					{
						circle = Edges[0];
						line = Edges[1];
					}

					IwVector3d circleCenter = circle.StartPoint;

					IwVector3d vect0 = circle.StartPoint - circle.EndPoint;
					double radius = vect0.Length();

					IwVector3d vect1 = line.EndPoint - line.StartPoint;
					vect1.Unitize();

					IwVector3d lineClosestPnt = IwGeometryUtilities.LineClosestPoint(line.StartPoint, vect1, circleCenter);

					IwVector3d vect2 = lineClosestPnt - circleCenter;
					vect2.Unitize();

					// Example: center (0,0) with radius 2 and the line y=5 give a foot at (0,5)
					// and arrowPoint1 at (0,2).
					IwVector3d arrowPoint1 = circleCenter + vect2 * radius;

					IwVector3d dimPos = lineClosestPnt + this.offsetVector;
					double distX = dimPos.DistanceBetween(line.StartPoint);

					IwVector3d somepoint = (lineClosestPnt + this.offsetVector);

					// The line's extension starts at whichever line endpoint is nearer the shifted
					// foot. It is drawn only when the shifted foot lies off the segment by more
					// than pixelSize.
					IwVector3d dimEndPoint;
					if (distX < somepoint.DistanceBetween(line.EndPoint))
						dimEndPoint = line.StartPoint;
					else
						dimEndPoint = line.EndPoint;

					double u = 0.0, u1 = 0.0;
					if (!IwGeometryUtilities.IsPointOnSegment(line.StartPoint, line.EndPoint, lineClosestPnt + this.offsetVector, pixelSize, out u, out u1))
					{
						IwBSplineCurve lineExtDim;
						IwBSplineCurve.CreateLineSegment(3, dimEndPoint, lineClosestPnt + this.offsetVector, out lineExtDim);

						Curves.Add(lineExtDim);
					}

					IwBSplineCurve dimline;
					IwBSplineCurve.CreateLineSegment(3, arrowPoint1 + this.offsetVector, lineClosestPnt + this.offsetVector, out dimline);
					Curves.Add(dimline);

					CreateArrow(arrowPoint1 + this.offsetVector, lineClosestPnt + this.offsetVector, pixelSize);
					CreateArrow(lineClosestPnt + this.offsetVector, arrowPoint1 + this.offsetVector, pixelSize);

					IwBSplineCurve extDim;
					IwBSplineCurve.CreateLineSegment(3, arrowPoint1, arrowPoint1 + this.offsetVector, out extDim);
					Curves.Add(extDim);

					break;
				}

				case IwConstraintType.PointCircleDistance:
				{
					Curves.ReSet();

					// Measures from the point to the circle point on the ray from the center
					// through it. Both measured ends get extension lines.
					IwVector3d point = Vertices[0].Point;

					IwVector3d circleCenter = Edges[0].StartPoint;
					IwVector3d vect0 = Edges[0].StartPoint - Edges[0].EndPoint;
					double radius = vect0.Length();

					IwVector3d vect1 = point - circleCenter;
					vect1.Unitize();

					IwVector3d arrowPoint1 = circleCenter + vect1 * radius;

					IwBSplineCurve dimline;
					IwBSplineCurve.CreateLineSegment(3, arrowPoint1 + this.offsetVector, point + this.offsetVector, out dimline);
					Curves.Add(dimline);

					CreateArrow(arrowPoint1 + this.offsetVector, point + this.offsetVector, pixelSize);
					CreateArrow(point + this.offsetVector, arrowPoint1 + this.offsetVector, pixelSize);

					IwBSplineCurve extDim;
					IwBSplineCurve.CreateLineSegment(3, arrowPoint1, arrowPoint1 + this.offsetVector, out extDim);
					Curves.Add(extDim);

					IwBSplineCurve dim;
					IwBSplineCurve.CreateLineSegment(3, point, point + this.offsetVector, out dim);
					Curves.Add(dim);

					break;
				}

				case IwConstraintType.PointLineDistance:
				{
					Curves.ReSet();

					IwVector3d point = Vertices[0].Point;
					IwVector3d linePos = Edges[0].StartPoint;
					IwVector3d linePos1 = Edges[0].EndPoint - linePos;
					linePos1.Unitize();

					// The foot lies on the infinite line through the edge and may fall beyond the
					// edge's ends. That is why an extension from the nearer edge endpoint is added
					// below when the shifted foot is off the segment.
					IwVector3d closestPnt = IwGeometryUtilities.LineClosestPoint(linePos, linePos1, point);

					IwBSplineCurve distLine;
					IwBSplineCurve.CreateLineSegment(3, point + this.offsetVector, closestPnt + this.offsetVector, out distLine);
					Curves.Add(distLine);

					CreateArrow(point + this.offsetVector, closestPnt + this.offsetVector, pixelSize);
					CreateArrow(closestPnt + this.offsetVector, point + this.offsetVector, pixelSize);

					IwBSplineCurve extDim;
					IwBSplineCurve.CreateLineSegment(3, point, point + this.offsetVector, out extDim);
					Curves.Add(extDim);

					IwVector3d dimPos = closestPnt + this.offsetVector;
					double distX = dimPos.DistanceBetween(Edges[0].StartPoint);

					IwVector3d somepoint = (closestPnt + this.offsetVector);

					IwVector3d dimPoint;
					if (distX < somepoint.DistanceBetween(Edges[0].EndPoint))
						dimPoint = Edges[0].StartPoint;
					else
						dimPoint = Edges[0].EndPoint;

					double u = 0.0, u1 = 0.0;
					if (!IwGeometryUtilities.IsPointOnSegment(Edges[0].StartPoint, Edges[0].EndPoint, closestPnt + this.offsetVector, pixelSize, out u1, out u))
					{
						IwBSplineCurve curveExtension;
						IwBSplineCurve.CreateLineSegment(3, dimPoint, closestPnt + this.offsetVector, out curveExtension);
						Curves.Add(curveExtension);
					}

					break;
				}

				// A straight dimension between the first and last vertices, shifted by
				// offsetVector, with extension lines at both ends.
				case IwConstraintType.PointsDistance:
				{
					Curves.ReSet();

					IwVector3d pos0 = Vertices.FirstElement.Point;
					IwVector3d pos1 = Vertices.LastElement.Point;

					IwVector3d vect = pos1 - pos0;
					vect.Unitize();

					IwBSplineCurve dim0;
					IwBSplineCurve.CreateLineSegment(3, pos0 + this.offsetVector, pos1 + this.offsetVector, out dim0);
					Curves.Add(dim0);

					CreateArrow(pos0 + this.offsetVector, pos1 + this.offsetVector, pixelSize);
					CreateArrow(pos1 + this.offsetVector, pos0 + this.offsetVector, pixelSize);

					IwBSplineCurve extDim0;
					IwBSplineCurve.CreateLineSegment(3, pos0,pos0 + this.offsetVector, out extDim0);
					Curves.Add(extDim0);

					IwBSplineCurve extDim1;
					IwBSplineCurve.CreateLineSegment(3, pos1, pos1 + this.offsetVector, out extDim1);
					Curves.Add(extDim1);

					break;
				}

			}
		}
	}
}
