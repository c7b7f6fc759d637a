using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch
{
	/// <summary>
	/// This is the parent class for Abstract Constraints and Dimensions.
	/// 
	/// This class maintains a list of Vertices, Edges and Expressions that
	/// are being constrained.  The number of elements in these lists depends
	/// on the Constraint type.
	/// 
	/// </summary>
	[PersistedContract("psiw.solidsharp.sketch.iwconstraintordimensionabstract", 1)]
	public partial class IwConstraintOrDimensionAbstract : IwSketchSubObject
	{

		#region Properties

		// double data accessors:
		/// <summary>
		///		Gets / Sets the size of the Constraint.
		/// </summary>
		public double  Value {
			get { return this.Doubles[(int) IwSketchObjDblIndices.DblIndxValue]; }
			set
			{
				// The value is snapped before comparing, so a set that differs only below the snap
				// leaves the timestamp alone.
				value = IwMath.SnapAndTruncate(value);
				if (value != this.Doubles[(int) IwSketchObjDblIndices.DblIndxValue])
				{
					this.Doubles[(int) IwSketchObjDblIndices.DblIndxValue] = value;
					// The timestamp changes only on a real change to the snapped value, so readers
					// can use it to detect edits.
					this.ValueTimeStamp = DateTime.Now;
				}
			}
		}

		/// <summary>
		///		Gets / Sets the second dimension value, if applicable.
		/// </summary>
		public double Value2
		{
			get { return Doubles[(int) IwSketchObjDblIndices.DblIndxValue2]; }
			set 
			{
				// Value2 shares ValueTimeStamp with Value, so a change to either one moves the
				// same stamp.
				value = IwMath.SnapAndTruncate(value);
				if (value != Doubles[(int) IwSketchObjDblIndices.DblIndxValue2])
				{
					Doubles[(int) IwSketchObjDblIndices.DblIndxValue2] = value;
					ValueTimeStamp = DateTime.Now;
				}
			}
		}

		/// <summary>
		///		Gets / Sets the <see cref="IwCurve"/> parameter for placing offset vectors.
		/// </summary>
		public double OffsetAlongCurveParameter
		{
			get	{ return Doubles[(int) IwSketchObjDblIndices.DblIndxOffVecParam]; }
			set
			{
				// No snapping here and no timestamp change, unlike Value and Value2.
				if (value != Doubles[(int) IwSketchObjDblIndices.DblIndxOffVecParam])
				{
					Doubles[(int) IwSketchObjDblIndices.DblIndxOffVecParam] = value;
				}
			}
		}

		/// <summary>
		///		Gets a unique string identifying a Constraint.
		/// </summary>
		public string IDName =>  "Dim" + UniqueId;

		// boolean data accessors:
		/// <summary>
		///		Gets / Sets a flag indicating that the value is constant (not editable).
		/// </summary>
		public bool ValueIsConstant
		{
			get { return this.Booleans[(int) IwSketchObjBooleansIndices.BoolValueIsConstant]; }
			set { this.Booleans[(int) IwSketchObjBooleansIndices.BoolValueIsConstant] = value; }
		}

		// int data accessors:
		/// <summary>
		///		Gets / Sets the <see cref="IwConstraintType"/>.
		/// </summary>
		public IwConstraintType ConstraintType
		{
			get { return (IwConstraintType)this.Integers[(int) IwSketchObjIntegerIndices.IntConstraintType]; }
			set { this.Integers[(int) IwSketchObjIntegerIndices.IntConstraintType] = (int)value; }
		}

		/// <summary>
		///		Gets / Sets a value indicating if only one edge is being constrained.
		/// </summary>
		public bool OnlyOneThingConstrained
		{
			get { return Booleans[(int) IwSketchObjBooleansIndices.BoolOnlyOneThingConstrained]; }
			set { this.Booleans[(int) IwSketchObjBooleansIndices.BoolOnlyOneThingConstrained] = value; }
		}

		/// <summary>
		///		Gets / Sets the order of the two lines when two are selected by the user.
		/// </summary>
		/// <value>true if selected in reverse order</value>
		public bool ReverseOrderAngleDimension
		{
			get { return this.Booleans[(int) IwSketchObjBooleansIndices.BoolReverseOrderAngleDimension]; }
			set { this.Booleans[(int) IwSketchObjBooleansIndices.BoolReverseOrderAngleDimension] = value; }
		}

		/// <summary>
		///		Gets / Sets the fixed <see cref="IwVector3d"/> used in Constraining.
		/// </summary>
		public IwVector3d FixedPoint
		{
			get { return this.Vectors[(int) IwSketchObjVectorIndices.VecFixedPoint]; }
			set { this.Vectors[(int) IwSketchObjVectorIndices.VecFixedPoint] = value; }
		}

		/// <summary>
		///		Gets / Sets the second fixed <see cref="IwVector3d"/> used in Constraining.
		/// </summary>
		public IwVector3d FixedPoint2
		{
			get { return this.Vectors[(int) IwSketchObjVectorIndices.VecFixedPoint2]; }
			set { this.Vectors[(int) IwSketchObjVectorIndices.VecFixedPoint2] = value; }
		}

		/// <summary>
		///		Gets / Sets the offset <see cref="IwVector3d"/> of the Constraint's text.
		/// </summary>
		public IwVector3d OffsetVector
		{
			get { return this.Vectors[(int) IwSketchObjVectorIndices.VecOffsetVector]; }
			set { Vectors[(int) IwSketchObjVectorIndices.VecOffsetVector] = value; }
		}

		/// <summary>
		///		Gets / Sets a flag indicating if the solving option is set.
		/// </summary>
		public bool SolvingOptionIsSet
		{
			get { return Booleans[(int) IwSketchObjBooleansIndices.BoolSolvingOptionIsSet]; }
			set { Booleans[(int) IwSketchObjBooleansIndices.BoolSolvingOptionIsSet] = value; }
		}

		/// <summary>
		///		Gets / Sets the <see cref="IwSketch"/>'s solving option.
		/// </summary>
		public int SolvingOption
		{
			get { return Integers[(int) IwSketchObjIntegerIndices.IntSolvingOption]; }
			set { Integers[(int) IwSketchObjIntegerIndices.IntSolvingOption] = value; }
		}

		/// <summary>
		///		Gets / Sets the Constraint class.
		/// </summary>
		public IwConstraintClass ConstraintClass
		{
			get { return (IwConstraintClass)this.Integers[(int) IwSketchObjIntegerIndices.IntConstraintClass]; }
			set { this.Integers[(int) IwSketchObjIntegerIndices.IntConstraintClass] = (int)value; }
		}

		/// <summary>
		///		Gets / Sets the Constraint's string equation.
		/// </summary>
		public string Equation
		{
			get { return this.Strings[(int) IwSketchObjStringIndices.StrEquation]; }
			set { this.Strings[(int) IwSketchObjStringIndices.StrEquation] = value; }
		}

		#endregion

		#region Graphical Constraint methods

		/// <summary>
		///		Gets the unmutable array of constraint graphic curves.
		/// </summary>
		public IwTArray<IwCurve> GraphicCurves => m_graphicCurves;

		/// <summary>
		///		Add Graphical curves to the Constraint.
		/// </summary>
		/// <param name="curve">curve</param>

		public void AddGraphicCurve(IwCurve curve)
		{
			// Null curves are ignored, so GraphicCurves holds only non-null entries added here.
			if (curve != null)
			{
				GraphicCurves.Add(curve);
			}
		}

		/// <summary>
		///		If this constraint requires a movement during solveConstraint.
		/// </summary>

		public bool IsConstraintMoveable => ConstraintType switch
		{
			IwConstraintType.Equal or
			IwConstraintType.EqualValue or
			IwConstraintType.HorizontalConstraint or
			IwConstraintType.VerticalConstraint or
			IwConstraintType.Parallel or
			IwConstraintType.Perpendicular or
			IwConstraintType.PointOn or
			IwConstraintType.PointsCoincident or
			IwConstraintType.Tangent or
			IwConstraintType.FixPoint or
			IwConstraintType.Collinear or
			IwConstraintType.TwinLines or
			IwConstraintType.PointOnLine or
			IwConstraintType.LockDown => false,
			_ => true
		};

		#endregion

		#region Graphical Constraint Utility methods

		/// <summary>
		///		Insert the Constraint or Dimension into the proper list - always to the head of the list.
		/// </summary>
		/// <param name="sketch">
		///		The <see cref="IwSketch"/>.
		/// </param>

		public void InsertIntoCorrectList(IwSketch sketch)
		{
			// Dimensions and constraints go into separate lists and guid mappers; anything that is
			// not a dimension is cast to a constraint.
			if (this is IwSketchDimension)
			{
				IwSketchDimension dim = this as IwSketchDimension;
				sketch.InsertSketchDimension(dim, null);
				// A null mapper is allowed; the object is still inserted into the list.
				if (sketch.DimensionGuidMapper != null)
					sketch.DimensionGuidMapper.AddObject(dim);
			}
			else
			{
				IwSketchConstraint con = this as IwSketchConstraint;
				sketch.InsertSketchConstraint(con, null);
				if (sketch.ConstraintGuidMapper != null)
					sketch.ConstraintGuidMapper.AddObject(con);

			}
		}

		/// <summary>
		///		Compute the <see cref="IwExtent3d"/> of the Constraint Geometry.
		/// </summary>
		/// <param name="bbox">
		///		Returned <see cref="IwExtent3d"/> of the Constraint.
		///	</param>

		public void CalculateBoundingBox(ref IwExtent3d bbox)
		{
			// The box is reset first, so the caller's incoming extent is discarded and only the
			// text box and the curve boxes make up the result.
			bbox.Init();
			if (GraphicTextPolyLines.Size > 0)
			{
				bbox.Union(GraphicTextBBox, ref bbox);
			}
			if (GraphicCurves.Size > 0)
			{
				// The temporary box is reused across curves; each curve's CalculateBoundingBox is
				// expected to reset it.
				IwExtent3d bBox = new IwExtent3d();
				foreach (var curve in GraphicCurves)
				{
					if (curve != null)
					{
						curve.CalculateBoundingBox(ref bBox);
						bbox.Union(bBox, ref bbox);
					}
				}
			}
		}

		/// <summary>
		///		Determine the <see cref="IwPrimaryVectorDirection"/> of the given <see cref="IwVector3d"/> vector.
		/// </summary>
		/// <param name="vector">
		///		<see cref="IwVector3d"/> vector.
		/// </param>

		public IwPrimaryVectorDirection ComputePrimaryDirectionOfVector(IwVector3d vector)
		{
			//compute and set the primary direction of the text.  In other words, is it more horizontal or vertical of a direction
			if (Math.Abs(vector.x) > Math.Abs(vector.y))
			{
				//Horizontal
				if (vector.x < 0)
				{
					return IwPrimaryVectorDirection.Left;
				}

				return IwPrimaryVectorDirection.Right;
			}

			//Vertical
			if (vector.y > 0)
			{
				return IwPrimaryVectorDirection.Up;
			}

			return IwPrimaryVectorDirection.Down;
		}

		/// <summary>
		///		Compute the angle that results from line1 and line2.
		/// </summary>
		/// <param name="line1">
		///		First line.
		/// </param>
		/// <param name="line2">
		///		Second line.
		/// </param>
		/// <param name="reverseOrder">
		///		true if the line order is reversed.
		/// </param>
		/// <returns>The angle in degrees.</returns>

		public static double ComputeAngleFromLines(IwSketchEdge line1, IwSketchEdge line2, out bool reverseOrder)
		{
			reverseOrder = false;

			double angle;

			IwVector3d vec1 = line1.EndPoint - line1.StartPoint;
			IwVector3d vec2 = line2.EndPoint - line2.StartPoint;

			// compute the 4 distances between the start and endpoints of both lines
			double startStart = line1.StartPoint.DistanceBetween(line2.StartPoint);
			double startEnd = line1.StartPoint.DistanceBetween(line2.EndPoint);
			double endStart = line1.EndPoint.DistanceBetween(line2.StartPoint);
			double endEnd = line1.EndPoint.DistanceBetween(line2.EndPoint);

			angle = vec1.AngleBetweenInDegrees(vec2);

			// reverseOrder is set from the raw direction vectors first; the junction branches
			// below may overwrite both the angle and this flag.
			if (IwVector3d.UnitZ.CCWAngleBetweenInDegrees(vec1, vec2) < 0)
				reverseOrder = true;

			// Only when line1's start is strictly nearest line2's start does this branch fire; a
			// tie in the four distances falls through to the next test.
			if (startStart < startEnd && startStart < endStart && startStart < endEnd)
			{
				// line endpoints are equal, ensure a vector pointing away from the junction
				if ((vec1 * vec2).z < 0)
				{
					angle = IwVector3d.UnitZ.CCWPositiveAngleBetweenInDegrees(vec2, vec1);
					reverseOrder = true;
				}
				else
				{
					angle = IwVector3d.UnitZ.CCWPositiveAngleBetweenInDegrees(vec1, vec2);
				}
			}
			else if (startEnd < endStart && startEnd < endEnd)
			{
				// Line2 ends at the junction here, so its vector is flipped to point away from the
				// shared corner before the angle is taken.
				vec2 = -vec2;
				if ((vec1 * vec2).z < 0)
				{
					reverseOrder = true;
					angle = IwVector3d.UnitZ.CCWPositiveAngleBetweenInDegrees(vec2, vec1);
				}
				else
					angle = IwVector3d.UnitZ.CCWPositiveAngleBetweenInDegrees(vec1, vec2);
			}
			else if (endStart < endEnd)
			{
				// Line1 ends at the junction here, so its vector is flipped to point away from the
				// shared corner before the angle is taken.
				vec1 = -vec1;
				if ((vec1 * vec2).z < 0)
				{
					reverseOrder = true;
					angle = IwVector3d.UnitZ.CCWPositiveAngleBetweenInDegrees(vec2, vec1);
				}
				else
				{
					angle = IwVector3d.UnitZ.CCWPositiveAngleBetweenInDegrees(vec1, vec2);
				}
			}
			// When no branch matches (end-to-end nearest), the unsigned AngleBetweenInDegrees
			// result from above is returned unchanged.
			return IwMath.SnapAndTruncate(angle);
		}

		/// <summary>
		///		Update the Constraints value based on the current geometry.
		/// 
		///		<para>
		///			This function requires that <see cref="Edges"/> and/or <see cref="Vertices"/> be set prior
		///			to calling this method.
		///		</para>
		///	</summary>

		public void UpdateValueFromGeometry()
		{
			switch (ConstraintType) 
			{
				case IwConstraintType.RadialDimension:	// Circle/Arc radius dimension
					if ((Edges.Size == 1) && (Edges[0].IsCircleOrArc))
						Value = (Edges[0]).Radius;
					else
						IwAssert.Fails();
					break;

				case IwConstraintType.DiameterDimension:	// Circle/Arc diameter dimension
					if ((Edges.Size==1) && ((Edges[0]).IsCircleOrArc))
						Value = (Edges[0]).Radius * 2.0;
					else
						IwAssert.Fails();
					break;

				case IwConstraintType.AngleDimension:		// Angle dimension
					// With one edge the angle is taken at the next-to-last vertex, from the first
					// vertex and the last vertex; Vertices must hold at least two entries.
					if (Edges.Size == 1)
					{
						IwTArray<IwSketchVertex> tverts = Vertices;
						IwVector3d vec1 = tverts.FirstElement.Point - tverts.NextToLastElement.Point;
						IwVector3d vec2 = tverts.LastElement.Point - tverts.NextToLastElement.Point;

						double angleValue = vec1.AngleBetweenInDegrees(vec2);

						Value = angleValue;
					}
					else if (Edges.Size == 2)
					{ // Two edges
						IwSketchEdge edgeA = Edges[0];
						IwSketchEdge edgeB = Edges[1];

						double[] param0 = new double[4];
						double[] param1 = new double[4];
						double[] pclDist = new double[4];

						Int32 numSeg0CloseSeg1;

						// Compute close points
						IwGeometryUtilities.SegmentSegmentClosestPoint(edgeA.StartPoint, edgeA.EndPoint, edgeB.StartPoint,
							edgeB.EndPoint, 1e-6, 
							out numSeg0CloseSeg1, param0, param1, pclDist);

						// If there isn't any closest seg -> return
						if (numSeg0CloseSeg1 != 1)
							return;

						// compute angle
						double angleValue = ComputeAngleFromLines(edgeA, edgeB, out var reverseOrder);
						// The flag is stored before Value so both describe the same edge order.
						ReverseOrderAngleDimension = reverseOrder;
						Value = angleValue;
					}
					break;

				case IwConstraintType.CirclesDistanceDimension:  // Circles distance dimension 
				{
					IwSketchEdge edge0 = Edges[0];
					IwSketchEdge edge1 = Edges[1];

					// If either edge is not a circle or arc, Value is not touched.
					if ((edge0.IsCircle || edge0.IsArc) && (edge1.IsCircle || edge1.IsArc))
					{ 
						// Compute center/radius. by edge type
						IwVector3d point0;
						double dist0;
						if (edge0.IsCircle)
						{
							// For a full circle StartPoint is used as the centre; for an arc the
							// centre is vertex 1 and the radius is measured from StartPoint to it.
							point0 = edge0.StartPoint;
							dist0 = edge0.RadiusOfCirOrArc;
						}
						else
						{
							point0 = edge0.Vertices[1].Point;	// Arc center
							IwVector3d vec = edge0.StartPoint;
							dist0 = vec.DistanceBetween(point0);
						}

						IwVector3d point1;
						double dist1;
						if (edge1.IsCircle)
						{
							point1 = edge1.StartPoint;
							dist1 = edge1.RadiusOfCirOrArc;
						}
						else
						{
							point1 = edge1.Vertices[1].Point;	// Arc center
							IwVector3d vec = edge1.StartPoint;
							dist1 = vec.DistanceBetween(point1);
						}

						// Compute Center/Center distance
						double distCenter = point0.DistanceBetween(point1);

						// Compute nearest distance
						double distance = 0;
						// Nested case: one circle lies inside the other, so the gap is the larger
						// radius less the smaller radius less the centre offset. Example: radii 5
						// and 1 with centres 2 apart give 5 - 1 - 2 = 2.
						if (dist1 > distCenter + dist0)
							distance = dist1 - dist0 - distCenter;
						else if (dist0 > distCenter + dist1)
							distance = dist0 - dist1 - distCenter;
						else
							distance = distCenter - dist0 - dist1;

						Value = distance;
					}
				}
				break;

				case IwConstraintType.LineCircleDistanceDimension:  // Line/circle distance dimension 
				{
					IwSketchEdge edgeLine = Edges[0];
					IwSketchEdge edgeCirc = Edges[1];
					IwSketchEdge line = edgeLine, circ = edgeCirc;

					// The two edges may come in either order; they are swapped so that line is the
					// straight edge.
					if (!line.IsLine)
					{
						line = edgeCirc;
						circ = edgeLine;
					}

					IwVector3d point = circ.StartPoint;
					double radius = circ.RadiusOfCirOrArc;

					// Compute closest line point
					IwVector3d staLn = line.Vertices[0].Point;
					IwVector3d dirLn = line.Vertices[1].Point - staLn;

					IwGeometryUtilities.LinePointDistance(staLn, dirLn, point, out var dist);
					// The result is negative when the line cuts through the circle; there is no
					// Math.Abs here, unlike the point/circle case.
					double distance = dist - radius;

					Value = distance;
				}
				break;

				case IwConstraintType.PointCircleDistanceDimension:  // Point/circle distance dimension
				{
					IwVector3d pointPtn = Vertices[0].Point;
					IwSketchEdge edgeCirc = Edges[0];

					double radius = edgeCirc.RadiusOfCirOrArc;
					IwVector3d vec = edgeCirc.StartPoint;
					var distance = Math.Abs(vec.DistanceBetween(pointPtn) - radius);
					Value = distance;
				}
				break;

				case IwConstraintType.PointLineDistanceDimension:  // Point/line distance dimension
				{
					// With no vertices and two edges, the distance is taken from the start vertex
					// of the second edge to the line through the first edge.
					if (Vertices.Size == 0 && Edges.Size == 2) // Line center to Line distance
					{
						IwSketchEdge edgeLine = Edges[0];
						IwSketchEdge edgeInProgress = Edges[1];
						IwVector3d startPoint = edgeInProgress.StartVertex.Point;

						IwVector3d point = edgeLine.StartPoint;
						IwVector3d direction = edgeLine.EndPoint - point;
						IwGeometryUtilities.LinePointDistance(point, direction, startPoint, out var distance);

						Value = distance;
					}
					else
					{
						IwSketchVertex vertex = Vertices[0];
						IwSketchEdge edgeLine = Edges[0];

						IwVector3d point = vertex.Point;
						IwVector3d staLn = edgeLine.StartPoint;
						IwVector3d dirLn = edgeLine.EndPoint - staLn;
						IwGeometryUtilities.LinePointDistance(staLn, dirLn, point, out var distance);

						Value = distance;
					}
				}
				break;

				case IwConstraintType.EdgeLengthDimension:  // Edge length dimension
				{
					IwSketchEdge edgeLine = Edges[0];
					IwVector3d vec = edgeLine.StartPoint;
					double distance = vec.DistanceBetween(edgeLine.EndPoint);

					Value = distance;
				}
				break;

				case IwConstraintType.PointsDistanceDimension:  // Points distance dimension
				{
					IwSketchVertex vertex0 = Vertices[0];
					IwSketchVertex vertex1 = Vertices[1];

					IwVector3d vec = vertex0.Point;
					double distance = vec.DistanceBetween(vertex1.Point);

					Value = distance;
				}
				break;

				case IwConstraintType.HorizontalDimension:  // Horizontal distance dimension
				{
					IwSketchVertex vertex0 = null, vertex1 = null;
					// With two explicit vertices, those vertices take priority over the edge; if
					// neither case holds, both vertices stay null and the next line throws.
					if (Vertices.Size == 2)
					{	// Explicit Vertices used
						vertex0 = Vertices[0];
						vertex1 = Vertices[1];
					}
					else if (Edges.Size == 1)
					{		// One edge only, so use Edge vertices
						vertex0 = Edges.FirstElement.StartVertex;
						vertex1 = Edges.FirstElement.EndVertex;
					}
					// Only the x difference counts, whatever the y positions are.
					double distance = Math.Abs(vertex0.Point.x - vertex1.Point.x);
					Value = distance;
				}
				break;

				case IwConstraintType.VerticalDimension:  // Vertical distance dimension
				{
					IwSketchVertex vertex0 = null, vertex1 = null;
					if (Vertices.Size == 2)
					{	// Explicit Vertices used
						vertex0 = Vertices[0];
						vertex1 = Vertices[1];
					}
					else if (Edges.Size == 1)
					{ 		// One edge only, so use Edge vertices
						vertex0 = Edges.FirstElement.StartVertex;
						vertex1 = Edges.FirstElement.EndVertex;
					}
					// Only the y difference counts, whatever the x positions are.
					double distance = Math.Abs(vertex0.Point.y - vertex1.Point.y);
					Value = distance;
				}
				break;
			}
		}

		/// <summary>
		///		Update the Constraint offset vector.
		/// </summary>
		/// <param name="position"><see cref="IwVector3d"/> position</param>

		public virtual void UpdateOffsetVector(IwVector3d position)
		{
			switch (ConstraintType) 
			{
				case IwConstraintType.FilletVertexOperation:	// Fillet operation
				{
					IwSketchVertex vertex = Vertices[0];

					OffsetVector = position - vertex.Point;
				}
				break;

				case IwConstraintType.RadialDimension:  // Circle/Arc radius dimension
				{
					if (Edges[0].IsCircle)
						OffsetVector = position - ((Edges[0]).StartPoint);
					else if (Edges[0].IsArc)
						OffsetVector = position - (Edges[0]).Vertices[1].Point;
				}
				break;

				case IwConstraintType.DiameterDimension:  // Circle/Arc diameter dimension
				{
					if (Edges[0].IsCircle)
						OffsetVector = position - ((Edges[0]).StartPoint);
					else if (Edges[0].IsArc)
						OffsetVector = position - (Edges[0]).Vertices[1].Point;
				}
				break;

				case IwConstraintType.AngleDimension: // Angle dimension
				{
					if (Edges.Size != 2)
						break;

					// The label offset for an angle is measured from the point where the two lines
					// meet.
					IwVector3d point = ComputeLineLineIntersection(Edges[0], Edges[1]);
					OffsetVector = position - point;
				}
				break;

				case IwConstraintType.CirclesDistanceDimension:  // Circle/Circle distance dimension
				{
					IwVector3d point0, point1;

					// Compute centers
					if (Edges[0].IsCircle)
						point0 = Edges[0].StartPoint;
					else
						point0 = Edges[0].Vertices[1].Point;
					if (Edges[1].IsCircle)
						point1 = Edges[1].StartPoint;
					else
						point1 = Edges[1].Vertices[1].Point;

					// Compute closest distance vector 
					var vector = point1 - point0;
					var direction = vector;
					direction.Unitize();
					// The measured segment runs between the near points of the two circles along
					// the centre line; param is the fraction along that segment nearest the
					// cursor.
					var tmpPoint = point0 + Edges[0].Radius * direction;
					// Edges[n].Radius is used here, while the value calculation works out an arc's
					// radius from its points.
					vector = point1 - Edges[1].Radius * direction - tmpPoint;

					// Compute point on line of mid point
					IwGeometryUtilities.LineClosestPoint(tmpPoint, vector, position, out var param);
					var point = tmpPoint + param * vector;

					OffsetVector = position - point;
					OffsetAlongCurveParameter = param;
				}
				break;

				case IwConstraintType.LineCircleDistanceDimension:  // Line/circle distance dimension
				{
					IwSketchEdge edgeLine, edgeCircle;
					if (Edges[0].IsLine)
					{
						edgeLine = Edges[0];
						edgeCircle = Edges[1];
					}
					else
					{
						edgeCircle = Edges[0];
						edgeLine = Edges[1];
					}

					// Compute closest distance vector
					IwVector3d center = edgeCircle.StartPoint;
					var Dir = edgeLine.EndPoint - edgeLine.StartPoint;
					Dir.Unitize();

					var temp = IwGeometryUtilities.LineClosestPoint(edgeLine.StartPoint, Dir, center);

					var dirNormL = temp - center;
					dirNormL.Unitize();

					// The offset is measured from the nearest point on the perpendicular through
					// the circle centre, so the label slides along the measured gap.
					var point = IwGeometryUtilities.LineClosestPoint(temp, dirNormL, position);

					OffsetVector = position - point;
				}
				break;

				case IwConstraintType.PointCircleDistanceDimension:  // Point/circle distance dimension
				{
					IwVector3d point = Vertices[0].Point;
					IwVector3d center = Edges[0].StartPoint;
					IwVector3d vector = center - point;
					var direction = vector;
					direction.Unitize();
					// The segment runs from the point to the near side of the circle, and param
					// gives the position along it.
					vector = center - Edges[0].Radius * direction - point;
					IwGeometryUtilities.LineClosestPoint(point, vector, position, out var param);
					var thePoint = point + param * vector;

					OffsetVector = position - thePoint;
					OffsetAlongCurveParameter = param;
				}
				break;

				case IwConstraintType.PointLineDistanceDimension:  // Point/line distance dimension
				{
					// This stays Zero only on the error path, which returns before it is used.
					IwVector3d point = IwVector3d.Zero;

					if (Vertices.Size == 0 && Edges.Size == 2) // Inline center dimension
					{
						IwSketchEdge edgeInProgress = Edges[1];
						point = edgeInProgress.StartVertex.Point;
					}
					// normal case
					else if (Vertices.Size > 0)
					{
						IwSketchVertex vertex = Vertices[0];
						point = vertex.Point;
					}
					else
					{
						// error case
						return;
					}

					IwVector3d P1Ln = Edges[0].StartPoint;
					IwVector3d vecDir = Edges[0].EndPoint - P1Ln;
					vecDir.Unitize();
					// The perpendicular from the point to the line; param 0 is at the point and 1
					// is at the foot of the perpendicular.
					IwVector3d vec = IwGeometryUtilities.LineClosestPoint(P1Ln, vecDir, point) - point;
					IwGeometryUtilities.LineClosestPoint(point, vec, position, out var param);
					IwVector3d thePoint = point + param * vec;

					OffsetVector = position - thePoint;
					OffsetAlongCurveParameter = param;
				}
				break;

				case IwConstraintType.EdgeLengthDimension:  // Edge length dimension
				{
					IwSketchEdge edgeLine = Edges[0];
					IwVector3d vec = edgeLine.StartPoint;
					IwVector3d vec2 = edgeLine.EndPoint;

					// Param is the cursor's projection onto the edge, so 0 is the start and 1 is
					// the end.
					IwGeometryUtilities.LineClosestPoint(vec, vec2 - vec, position, out var param);
					IwVector3d thePoint = vec + param * (vec2 - vec);

					OffsetVector = position - thePoint;
					OffsetAlongCurveParameter = param;
				}
				break;

				case IwConstraintType.PointsDistanceDimension:  // Points distance dimension
				{
					IwSketchVertex vertex0 = Vertices[0];
					IwSketchVertex vertex1 = Vertices[1];

					IwVector3d vec0 = vertex0.Point;
					IwVector3d vec = vertex1.Point - vec0;
					IwGeometryUtilities.LineClosestPoint(vec0, vec, position, out var param);
					IwVector3d thePoint = vec0 + param * vec;
					OffsetVector = position - thePoint;
					OffsetAlongCurveParameter = param;
				}
				break;

				case IwConstraintType.HorizontalDimension:  // Horizontal distance dimension
				case IwConstraintType.VerticalDimension:  // Vertical distance dimension
				{
					IwSketchVertex vertex0 = null, vertex1 = null;
					if (Vertices.Size == 2)
					{	// Explicit Vertices used
						vertex0 = Vertices.FirstElement;
						vertex1 = Vertices.LastElement;
					}
					else
					{
						if (Edges.Size == 1)
						{	// One edge only, so use Edge vertices
							vertex0 = Edges.FirstElement.StartVertex;
							vertex1 = Edges.FirstElement.EndVertex;
						}
						else
						{
							IwAssert.Fails("Invalid Constraint");
							return;
						}
					}

					// Compute Center
					IwVector3d center = 0.5 * (vertex0.Point + vertex1.Point);

					// Compute Offset
					if (ConstraintType == IwConstraintType.HorizontalDimension)
					{ // HorizontalDimension on y axis
						var diff = position.y - center.y;
						OffsetVector = new IwVector3d(0, diff, 0);
					}
					else
					{  // VerticalDimension on x axis
						var diff = position.x - center.x;
						OffsetVector = new IwVector3d(diff, 0, 0);
					}

					IwVector3d point0 = vertex0.Point;
					IwVector3d point1 = vertex1.Point;
					IwVector3d center1 = 0.5 * (point0 + point1);
					IwVector3d vec = point1 - point0;

					OffsetVector = position - center1;

					if (ConstraintType == IwConstraintType.HorizontalDimension)
					{ 	// HorizontalDimension on y axis
						// The direction is flattened to the x axis so param measures only
						// horizontal progress between the two points.
						vec.y = 0;
						IwGeometryUtilities.LineClosestPoint(point0, vec, position, out var param);
						OffsetAlongCurveParameter = param;
					}
					if (ConstraintType == IwConstraintType.VerticalDimension)
					{  	// VerticalDimension on x axis
						// The direction is flattened to the y axis so param measures only vertical
						// progress.
						vec.x = 0;

						IwGeometryUtilities.LineClosestPoint(point0, vec, position, out var param);
						OffsetAlongCurveParameter = param;
					}
				}
				break;
			}
		}

		/// <summary>
		///		Gets the constraints' or dimensions' display name and type from the <see cref="ConstraintType"/>.
		/// </summary>
		/// <param name="displayType">
		///		The displayType Text - this is built from the constraint type
		///	</param>
		/// <param name="displayName">
		///		The second display name.
		/// </param>
		/// <param name="dimensionValue">
		///		The current value of the dimension or constraint.
		/// </param>

		public void GetDisplayNameAndType(out string displayType, out string displayName, out double dimensionValue)
		{
			dimensionValue = Value;
			// These defaults remain for any constraint type without a case below.
			displayType = "Point Distance";
			displayName = "Dim";
			switch (ConstraintType)
			{
				case IwConstraintType.FilletVertexOperation:
					displayType = "Fillet Radius";
					displayName = "Distance";
					break;

				case IwConstraintType.AngleDimension:
					displayName = "Degree";
					// One edge means an arc angle taken from vertices; two edges means an angle
					// between lines.
					if (Edges.Size == 1)
					{
						displayType = "Arc Angle";
					}
					else
					{
						displayType = "Line Angle";
					}
					break;

				case IwConstraintType.CirclesDistanceDimension:
					displayName = "Distance";
					displayType = "Circle/Circle";
					break;

				case IwConstraintType.HorizontalDimension:
					displayType = "Horizontal";
					displayName = "Distance";
					break;

				case IwConstraintType.LineCircleDistanceDimension:
					displayType = "Line/Circle";
					displayName = "Distance";
					break;

				case IwConstraintType.PointLineDistanceDimension:
					displayType = "Point/Line";
					displayName = "Distance";
					break;

				case IwConstraintType.PointsDistanceDimension:
					displayType = "Point/Point";
					displayName = "Distance";
					break;

				case IwConstraintType.VerticalDimension:
					displayType = "Vertical";
					displayName = "Distance";
					break;

				case IwConstraintType.RadialDimension:
					displayType = "Circle/Arc Radius";
					displayName = "Distance";
					break;

				case IwConstraintType.DiameterDimension:
					displayType = "Circle/Arc Diameter";
					displayName = "Distance";
					break;

				case IwConstraintType.EdgeLengthDimension:
					displayType = "Edge Length";
					displayName = "Distance";
					break;
			}

		}

		/// <summary>
		///		Get an unmutable array of <see cref="IwSketchEdge"/>.
		/// </summary>
		public IwTArray<IwSketchEdge> GetEdges()
		{
			var edges = new IwTArray<IwSketchEdge>();
			GetEdges(edges);
			return edges;
		}

		/// <summary>
		///		Get an unmutable array of <see cref="IwSketchVertex"/>.
		/// </summary>
		public IwTArray<IwSketchVertex> GetVertices()
		{
			var vertices = new IwTArray<IwSketchVertex>();
			GetVertices(vertices);
			return vertices;
		}

		/// <summary>
		///		Gets the constraint or dimension edges.
		/// </summary>
		/// <param name="rSketchEdges">
		///		Edges are placed in rSketchEdges.
		/// </param>

		public void GetEdges(IwTArray<IwSketchEdge> rSketchEdges)
		{
			// The target array is cleared first, so it ends up with only this object's edges.
			rSketchEdges.ReSet();
			rSketchEdges.Append(Edges);
		}

		/// <summary>
		///		Gets the constraint or dimension vertices.
		/// </summary>
		/// <param name="rSketchVertices">
		///		Vertices are placed in rSketchVertices.
		/// </param>

		public void GetVertices(IwTArray<IwSketchVertex> rSketchVertices)
		{
			rSketchVertices.ReSet();
			rSketchVertices.Append(Vertices);
		}

		/// <summary>
		///		Gets the graphic constraints curves.
		/// </summary>
		/// <param name="curves">
		///		Curves are placed in <paramref name="curves"/>.
		/// </param>

		public void GetConstraintCurves(IwTArray<IwCurve> curves)
		{
			curves.ReSet();
			curves.Append(GraphicCurves);
		}

		/// <summary>
		///		Set the text placement.
		/// </summary>
		/// <param name="textSystem">
		///		<see cref="IwAxis2Placement"/>
		/// </param>

		public void SetTextPlacement(IwAxis2Placement textSystem)
		{
			textPlacement = textSystem;
		}

		/// <summary>
		///		Adds the points of the right side of a semi circle to a polyline.  Used in drawing graphal constraints.
		/// </summary>
		/// <param name="point">
		///		<see cref="IwVector3d"/> where to draw the constraint
		///	</param>
		/// <param name="pts">
		///		Polyline array
		/// </param>

		public void SemiCircleRight(IwVector3d point, IwTArray<IwVector3d> pts)
		{
			// The shape is closed: it starts and ends at the local origin, within a 0.4 by 0.5
			// cell.
			pts.Add(point + new IwVector3d(0,		0,		0));
			pts.Add(point + new IwVector3d(0,		0.5,	0));
			pts.Add(point + new IwVector3d(0.3,		0.5,	0));
			pts.Add(point + new IwVector3d(0.4,		0.4,	0));
			pts.Add(point + new IwVector3d(0.4,		0.1,	0));
			pts.Add(point + new IwVector3d(0.3,		0,		0));
			pts.Add(point + new IwVector3d(0,		0,		0));
		}

		/// <summary>
		///		Transforms the polyline points and adds them to the constraint text polylines.
		/// </summary>
		/// <param name="offset">
		///		Polyline offset position.
		/// </param>
		/// <param name="scale">
		///		Scaling amount.
		/// </param>
		/// <param name="pts">
		///		Polyline.
		/// </param>

		public void DrawPartialCharacter(IwVector3d offset, double scale, IwTArray<IwVector3d> pts)
		{
			// Points are scaled and offset in local text units first, then mapped through
			// textPlacement; SetTextPlacement must be called before drawing.
			for (int i = 0; i < pts.Size; i++)
			{
				pts[i] = offset + scale * pts[i];
				pts[i] = textPlacement.TransformPoint(pts[i]);
			}

			// A copy is stored, and the scale is added at the same index, so the two lists stay in
			// step.
			GraphicTextPolyLines.Add(new IwTArray<IwVector3d>(pts));
			GraphicTextPolyLinesScales.Add(scale);
		}

		/// <summary>
		///		Draw a dot of the indicating angle to draw.
		/// </summary>
		/// <param name="localOrigin"><see cref="IwVector3d"/> local origin</param>
		/// <param name="point"><see cref="IwVector3d"/> point where to place the dot</param>
		/// <param name="scale">The constraints' scale</param>

		public void DrawDot(IwVector3d localOrigin, IwVector3d point, double scale)
		{
			var pts = new IwTArray<IwVector3d>();

			// A closed 0.1 square, first placed relative to localOrigin and then offset by point
			// and scaled.
			pts.Add(localOrigin + new IwVector3d(0.0, 0.0, 0.0));
			pts.Add(localOrigin + new IwVector3d(0.1, 0.0, 0.0));
			pts.Add(localOrigin + new IwVector3d(0.1, 0.1, 0.0));
			pts.Add(localOrigin + new IwVector3d(0.0, 0.1, 0.0));
			pts.Add(localOrigin + new IwVector3d(0.0, 0.0, 0.0));

			DrawPartialCharacter(point, scale, pts);
		}

		/// <summary>
		///		Draw the lower partial circle to draw.
		/// </summary>
		/// <param name="point"><see cref="IwVector3d"/> point to draw to</param>
		/// <param name="scale">The graphic constraints' scale</param>

		public void DrawLowerCircle(IwVector3d point, double scale)
		{
			var pts = new IwTArray<IwVector3d>();

			// A closed outline of a 0.4 by 0.5 rounded rectangle; the first and last points are
			// the same.
			pts.Add(new IwVector3d(0.3	, 0.5	, 0.0));
			pts.Add(new IwVector3d(0.4	, 0.4	, 0.0));
			pts.Add(new IwVector3d(0.4	, 0.1	, 0.0));
			pts.Add(new IwVector3d(0.3	, 0.0	, 0.0));
			pts.Add(new IwVector3d(0.1	, 0.0	, 0.0));
			pts.Add(new IwVector3d(0.0	, 0.1	, 0.0));
			pts.Add(new IwVector3d(0.0	, 0.4	, 0.0));
			pts.Add(new IwVector3d(0.1	, 0.5	, 0.0));
			pts.Add(new IwVector3d(0.3	, 0.5	, 0.0));

			DrawPartialCharacter(point, scale, pts);
		}

		#endregion
	}
}
