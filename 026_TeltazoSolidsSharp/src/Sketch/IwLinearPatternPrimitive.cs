/*
 * Builds a grid of copies of selected sketch sub-objects and keeps the grid spacing editable
 * through sketch dimensions. The constructor creates a start vertex at the inputs' bounding-box
 * center, two construction lines for one width step and one height step, a perpendicular
 * constraint and two length dimensions. It then links the optional baseline edge and the
 * sub-objects as input references and calls UpdateCurves. UpdateCurves reads the step directions
 * back from the two construction lines and makes column copies, then row copies, each optionally
 * mirrored, with odd rows optionally shifted sideways. Width and Height stay in step with the
 * first and second linked dimensions.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using System;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Sketch
{
	[PersistedContract("psiw.solidsharp.sketch.iwlinearpatternprimitive", 1)]
	public class IwLinearPatternPrimitive : IwSketchPrimitive
	{
		/// <summary>
		/// Reading pulls the current value from the first dimension, so changes made to the
		/// dimension in the sketch are seen here.
		/// </summary>
		public double Width
		{
			get
			{
				UpdateWidthValueFromDimension();
				return Doubles[0];
			}

			set
			{
				// The dimension is written only when the value changes.
				if (value != Doubles[0])
				{
					Doubles[0] = value;
					UpdateWidthDimensionFromValue();
				}
			}
		}

		public double Height
		{
			get
			{
				UpdateHeightValueFromDimension();
				return Doubles[1];
			}

			set
			{
				if (value != Doubles[1])
				{
					Doubles[1] = value;
					UpdateHeightDimensionFromValue();
				}
			}
		}

		/// <summary>
		/// Sideways shift of odd rows, as a percentage of Width. Zero turns the shift off.
		/// </summary>
		public double AlternatingRowOffsetPercent
		{
			get
			{
				return Doubles[2];
			}

			set
			{
				if (value != Doubles[2])
				{
					Doubles[2] = value;
				}
			}
		}

		/// <summary>
		/// When set, odd shifted rows leave out the last positive column.
		/// </summary>
		public bool SkipLastAlternate
		{
			get
			{
				return Booleans[1];
			}

			set
			{
				Booleans[1] = value;
			}
		}

		public bool MirrorWidth
		{
			get
			{
				return Booleans[3];
			}

			set
			{
				Booleans[3] = value;
			}
		}

		public bool MirrorHeight
		{
			get
			{
				return Booleans[4];
			}

			set
			{
				Booleans[4] = value;
			}
		}

		/// <summary>
		/// Records whether input reference 0 is the baseline edge, so that UpdateCurves knows to
		/// drop it.
		/// </summary>
		public bool HaveBaselineEdge
		{
			get
			{
				return Booleans[2];
			}

			set
			{
				Booleans[2] = value;
			}
		}

		public int WidthCount
		{
			get
			{
				return Integers[2];
			}

			set
			{
				Integers[2] = value;
			}
		}

		public int HeightCount
		{
			get
			{
				return Integers[3];
			}

			set
			{
				Integers[3] = value;
			}
		}

		/// <summary>
		/// These four helpers copy between Doubles[0] or Doubles[1] and dims[0] or dims[1]. They
		/// only act once at least two dimensions are linked, so the Width and Height setters in the
		/// constructor, which run before the dimensions exist, store values only.
		/// </summary>
		public void UpdateHeightDimensionFromValue()
		{
			IwTArray<IwSketchDimension> dims = OutputDependentDimensions;

			if (dims != null && dims.Size > 1)
			{
				dims[1].Value = Doubles[1];
			}
		}

		public void UpdateHeightValueFromDimension()
		{
			IwTArray<IwSketchDimension> dims = OutputDependentDimensions;

			if (dims != null && dims.Size > 1)
			{
				IwSketchDimension dim = dims[1];
				Doubles[1] = dim.Value;
			}
		}

		public void UpdateWidthDimensionFromValue()
		{
			IwTArray<IwSketchDimension> dims = OutputDependentDimensions;

			if (dims != null && dims.Size > 1)
			{
				dims[0].Value = Doubles[0];
			}
		}

		public void UpdateWidthValueFromDimension()
		{
			IwTArray<IwSketchDimension> dims = OutputDependentDimensions;

			if (dims != null && dims.Size > 1)
			{
				IwSketchDimension dim = dims[0];
				Doubles[0] = dim.Value;
			}
		}


		public IwLinearPatternPrimitive() : base()
		{
			AllocateDataArrays(10, 10, 10, 10, 10);
		}

		public IwLinearPatternPrimitive(IwSketch sketch, IwSketchEdge baseCurve, IwTArray<IwSketchSubObject> subObjects, double width, double height, int widthCount,
			int heightCount, double alternateOffsetPercent, bool skipLastAlternate, bool mirrorWidth, bool mirrorHeight)
			:this()
		{
			PrimitiveType = IwSketchPrimitiveType.LinearPatternPrimitive;
			this.Sketch = sketch;
			this.Width = width;
			this.Height = height;
			this.AlternatingRowOffsetPercent = alternateOffsetPercent;
			this.WidthCount = widthCount;
			this.HeightCount = heightCount;
			this.SkipLastAlternate = skipLastAlternate;
			this.MirrorHeight = mirrorHeight;
			this.MirrorWidth = mirrorWidth;
			sketch.InsertSketchPrimitive(this);
			IwVector3d unitX = IwVector3d.UnitX;
			// The row direction defaults to X. A baseline edge replaces it with the edge's
			// direction, or with Y when the edge has no X component.
			HaveBaselineEdge = false;
			if (baseCurve != null)
			{
				HaveBaselineEdge = true;
				IwVector3d lineVector = baseCurve.EndPoint - baseCurve.StartPoint;
				if (Math.Abs(lineVector.x) < 1e-12)
				{
					unitX = IwVector3d.UnitY;
				}
				else
				{
					// Flipping to a positive X component makes the direction the same whichever
					// way the edge was drawn.
					if (lineVector.x < 0.0)
					{
						lineVector = -lineVector;
					}
					unitX = lineVector;
				}
			}
			unitX.Unitize();

			IwTArray<IwCurve> curves = new IwTArray<IwCurve>();
			IwExtent3d box = new IwExtent3d();
			box.Init();
			// The box covers every input curve over its natural interval. Its center becomes the
			// start vertex.
			foreach (var subObject in subObjects)
			{
				IwTArray<IwCurve> copyCurves = subObject.GetCopiesOfCurves();
				foreach (IwCurve curveCopyPiece in copyCurves)
				{
					IwExtent3d master = new IwExtent3d();
					curveCopyPiece.CalculateBoundingBox(curveCopyPiece.NaturalInterval,ref master);
					box.Union(master, ref box);
				}
				curves.Append(copyCurves);
			}
				
			IwVector3d centerOfInputBox = box.Center();
			IwVector3d unitYVector = unitX * Width;
			// The product of UnitZ and the row direction, unitized and scaled by Height, gives the
			// column step. The perpendicular constraint below keeps the two lines square.
			IwVector3d unitZVector = IwVector3d.UnitZ * unitX;
			unitZVector.Unitize();
			unitZVector *= Height;

			IwVector3d unitYPoint = centerOfInputBox + unitYVector;
			IwVector3d unitZPoint = centerOfInputBox + unitZVector;

			IwSketchVertex start = new IwSketchVertex(sketch, centerOfInputBox);
			LinkOutputDependent(start);

			IwSketchVertex yUnit = new IwSketchVertex(sketch, unitYPoint);
			LinkOutputDependent(yUnit);

			IwSketchVertex zUnit = new IwSketchVertex(sketch, unitZPoint);
			LinkOutputDependent(zUnit);

			// Each line is built with its vertices first and only then marked as construction, so
			// it does not become pattern geometry.
			IwSketchLineEdge lineY = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
			LinkOutputDependent(lineY);
			lineY.AddSketchVertex(start);
			lineY.AddSketchVertex(yUnit);
			lineY.Classification = IwSketchEdgeClassification.ConstructionCurve;

			IwSketchLineEdge lineZ = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
			LinkOutputDependent(lineZ);
			lineZ.AddSketchVertex(start);
			lineZ.AddSketchVertex(zUnit);
			lineZ.Classification = IwSketchEdgeClassification.ConstructionCurve;

			IwSketchConstraint constraintPerp = new IwSketchConstraint(IwConstraintType.Perpendicular, sketch, lineZ, lineY);
			LinkOutputDependent(constraintPerp);

			if (baseCurve != null)
			{
				IwSketchConstraint constraintParallel = new IwSketchConstraint(IwConstraintType.Parallel, sketch, baseCurve, lineY);
			}
			// Dimension labels go at each line's midpoint, pushed back by a third of the other
			// step, so they sit clear of the lines.
			IwVector3d dimZ = (start.Point + zUnit.Point) / 2.0;
			dimZ -= unitYVector / 3.0;
			IwVector3d dimY = (start.Point + yUnit.Point) / 2.0;
			dimY -= unitZVector / 3.0;

			// The width dimension is linked first and so becomes dims[0], which the Width
			// accessors use. The height dimension becomes dims[1].
			IwSketchDimension dimYUnit = new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, lineY, Width, dimY);
			LinkOutputDependent(dimYUnit);
			IwSketchDimension dimZUnit = new IwSketchDimension(IwConstraintType.EdgeLengthDimension, sketch, lineZ, Height, dimZ);
			LinkOutputDependent(dimZUnit);

			// IDs are generated once after the output objects and again after the input links.
			sketch.IDMappersGenerateUniqueIDs();

			if (baseCurve != null)
			{
				LinkInputReference(baseCurve);
			}

			foreach (var subObject in subObjects)
			{
				LinkInputReference(subObject);
			}
			sketch.IDMappersGenerateUniqueIDs();
			UpdateCurves();
		}

		/// <summary>
		/// Edges 0 and 1 are the construction lines, which define the grid, so only the edges after
		/// them are disposed.
		/// </summary>
		public override void ClearDependentCurves()
		{
			IwTArray<IwSketchEdge> edges = OutputDependentEdges;
			for (int edgeIndex = 2; edgeIndex < edges.Size; edgeIndex++)
			{
				edges[edgeIndex].Dispose();
			}
		}

		public override void UpdateCurves()
		{
			ClearGraphics();
			IwTArray<IwDataBaseObject> inputReferences = GetAllInputReferenceObjects();
			// Dropping the baseline edge leaves only sub-objects in the list.
			if (HaveBaselineEdge)
			{
				inputReferences.RemoveFirst();
			}

			IwTArray<IwSketchEdge> edges = OutputDependentEdges;
			if (edges.Size < 2)
			{
				IwAssert.Fails();
				return;
			}

			// Directions come from the current construction lines, so editing them or their
			// dimensions reshapes the grid on the next update.
			var unitYEdge = edges[0] as IwSketchLineEdge;
			var unitZEdge = edges[1] as IwSketchLineEdge;

			IwVector3d start = unitYEdge.StartPoint;
			IwVector3d yEnd = unitYEdge.EndPoint;
			IwVector3d zEnd = unitZEdge.EndPoint;

			IwVector3d unitY = yEnd - start;
			unitY.Unitize();
			IwVector3d unitZ = zEnd - start;
			unitZ.Unitize();

			IwTArray<IwCurve> curves = new IwTArray<IwCurve>();

			for (int subObjectIndex = 0; subObjectIndex < inputReferences.Size; subObjectIndex++)
			{
				var subObject = inputReferences[subObjectIndex] as IwSketchSubObject;
				IwTArray<IwCurve> copyCurves = subObject.GetCopiesOfCurves();
				curves.Append(copyCurves);
			}

			IwTArray<IwCurve> dependentCurves = new IwTArray<IwCurve>();
			IwTArray<IwCurve> fullCurveList = new IwTArray<IwCurve>();
			dependentCurves.Append(curves);
			fullCurveList.Append(curves);

			// Column copies sit at multiples of Width along the row direction. For example, Width
			// 10 and WidthCount 3 give +10 and +20, plus -10 and -20 when mirrored.
			for (int widthCounter = 1; widthCounter < WidthCount; widthCounter++)
			{
				IwVector3d translationVector = widthCounter * Width * unitY;
				IwVector3d translationVectorXNegative = -translationVector;
				IwAxis2Placement widthTranslation = new IwAxis2Placement(translationVector);
				IwAxis2Placement widthTranslationNegativeVector = new IwAxis2Placement(translationVectorXNegative);

				foreach (var curveOfEntireObject in curves)
				{
					curveOfEntireObject.Copy(out IwCurve widthTranslatedCurve);
					widthTranslatedCurve.Transform(widthTranslation);
					dependentCurves.Add(widthTranslatedCurve);
					// The last positive column is left out of fullCurveList, which shifted rows
					// use when SkipLastAlternate is set.
					if (widthCounter < (WidthCount - 1))
					{
						fullCurveList.Add(widthTranslatedCurve);
					}
					AddGraphicCurve(widthTranslatedCurve);
					if (MirrorWidth)
					{
						curveOfEntireObject.Copy(out IwCurve widthTranslatedCurveXNegative);
						widthTranslatedCurveXNegative.Transform(widthTranslationNegativeVector);
						dependentCurves.Add(widthTranslatedCurveXNegative);
						fullCurveList.Add(widthTranslatedCurveXNegative);
						AddGraphicCurve(widthTranslatedCurveXNegative);
					}
				}
			}

			// Without SkipLastAlternate, shifted rows use every column, the same set as the plain
			// rows.
			if (!SkipLastAlternate)
			{
				fullCurveList.ReSet();
				fullCurveList.Append(dependentCurves);
			}

			for (int heightCounter = 1; heightCounter < HeightCount; heightCounter++)
			{
				// If this is odd and an alternating offset percent is defined, we are alternating rows!
				if (heightCounter % 2 == 1 && AlternatingRowOffsetPercent != 0.0)
				{
					// For example, 50 percent with Width 10 moves odd rows 5 along the row
					// direction. The mirrored row below gets the same sideways shift.
					IwVector3d alternatingOffsetVector = AlternatingRowOffsetPercent * Width / 100.0 * unitY;
					IwVector3d translationVector = heightCounter * Height * unitZ;
					IwAxis2Placement heightTranslation = new IwAxis2Placement(alternatingOffsetVector + translationVector);
					IwAxis2Placement heightTranslationNegative = new IwAxis2Placement(alternatingOffsetVector - translationVector);

					foreach (var curve in fullCurveList)
					{
						curve.Copy(out IwCurve heightTranslatedCurve);
						heightTranslatedCurve.Transform(heightTranslation);
						AddGraphicCurve(heightTranslatedCurve);
						if (MirrorHeight)
						{
							curve.Copy(out IwCurve heightTranslatedCurveXNegative);
							heightTranslatedCurveXNegative.Transform(heightTranslationNegative);
							AddGraphicCurve(heightTranslatedCurveXNegative);
						}
					}
				}
				else
				{
					IwVector3d translationVector = heightCounter * Height * unitZ;
					IwAxis2Placement heightTranslation = new IwAxis2Placement(translationVector);
					IwAxis2Placement heightTranslationNegative = new IwAxis2Placement(-translationVector);

					// Plain rows copy the input curves and every column copy straight along the
					// column direction.
					foreach (var curve in dependentCurves)
					{
						curve.Copy(out IwCurve heightTranslatedCurve);
						heightTranslatedCurve.Transform(heightTranslation);
						AddGraphicCurve(heightTranslatedCurve);
						if (MirrorHeight)
						{
							curve.Copy(out IwCurve heightTranslatedCurveXNegative);
							heightTranslatedCurveXNegative.Transform(heightTranslationNegative);
							AddGraphicCurve(heightTranslatedCurveXNegative);
						}
					}						
				}
			}

			AssignGuidsToGraphicCurves();

			// Column copies were already drawn above. Clearing the old dependent edges only after
			// that keeps the construction lines in place.
			ClearDependentCurves();
			if (CreateDependentCurves)
			{
				CreateDependentCurvesFromGraphicCurves();
				ClearGraphics();
			}
		}
	}
}
