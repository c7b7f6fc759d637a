/*
 * Lays copies of selected sketch sub-objects along a base sketch edge and builds them as graphic
 * or dependent curves. The constructor stores the settings, inserts the primitive into the sketch
 * and links the base edge first, then each sub-object, as input references. It then calls
 * UpdateCurves, which rebuilds everything from those references. UpdateCurves finds where the
 * inputs' bounding-box center is closest to the curve, spreads Count parameters over part of the
 * curve from that point, and moves or turns each copy by the curve's position and tangent change
 * at each parameter.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Sketch
{
	[PersistedContract("psiw.solidsharp.sketch.iwcurvepatternprimitive", 1)]
	public class IwCurvePatternPrimitive : IwSketchPrimitive
	{
		/// <summary>
		/// Number of instances including the input itself, so copies are made only for indices 1 to
		/// Count-1.
		/// </summary>
		public int Count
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

		public IwCurvePatternCreationType CurvePatternType
		{
			get
			{
				return (IwCurvePatternCreationType)Integers[3];
			}

			set
			{
				Integers[3] = (int)value;
			}
		}

		public bool ReverseCurveDirection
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

		/// <summary>
		/// Percentage of the curve, on the chosen side of the center point, that the instances are
		/// spread over.
		/// </summary>
		public double CurveUsed
		{
			get
			{
				return Doubles[0];
			}

			set
			{
				Doubles[0] = value;
			}
		}

		public IwCurvePatternPrimitive() : base()
		{
			// Sizes the backing arrays that the properties above index into.
			AllocateDataArrays(10, 10, 10, 10, 10);
		}

		public IwCurvePatternPrimitive(IwSketch sketch, IwSketchEdge baseCurve, IwTArray<IwSketchSubObject> subObjects, int count, double curveUsed, IwCurvePatternCreationType curvePatternType, bool reverseCurveDirection)
			: this()
		{
			CurvePatternType = curvePatternType;
			ReverseCurveDirection = reverseCurveDirection;
			PrimitiveType = IwSketchPrimitiveType.CurvePatternPrimitive;
			this.Sketch = sketch;
			this.Count = count;
			this.CurveUsed = curveUsed;

			// The primitive must be in the sketch before IDs are generated and references linked.
			sketch.InsertSketchPrimitive(this);

			sketch.IDMappersGenerateUniqueIDs();

			// Linking the base edge first makes it entry 0 of the input references, which
			// UpdateCurves relies on.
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

		public override void UpdateCurves()
		{
			// Old graphics are dropped first, so each call rebuilds the pattern from scratch.
			ClearGraphics();
			IwTArray<IwDataBaseObject> inputReferences = GetAllInputReferenceObjects();
			IwSketchEdge baseCurve = inputReferences[0] as IwSketchEdge;
			// With no base edge linked, entry 0 is a sub-object, the cast gives null and nothing
			// is drawn.
			if (baseCurve == null)
			{
				return;
			}
			// The base edge is removed so that the rest of the list holds only sub-objects.
			inputReferences.RemoveFirst();
			IwCurve curve = baseCurve.Curve;
			IwTArray<IwCurve> curves = new IwTArray<IwCurve>();

			for (int subObjectIndex = 0; subObjectIndex < inputReferences.Size; subObjectIndex++)
			{
				var subObject = inputReferences[subObjectIndex] as IwSketchSubObject;
				IwTArray<IwCurve> copyCurves = subObject.GetCopiesOfCurves();
				curves.Append(copyCurves);
			}

			// Init resets the box before the loop grows it with each curve's bounding box.
			IwExtent3d box = new IwExtent3d();
			box.Init();
			IwExtent3d master = new IwExtent3d();

			foreach (var curveCopyPiece in curves)
			{
				curveCopyPiece.CalculateBoundingBox(ref master);
				box.Union(master, ref box);
			}

			IwVector3d centerOfInputBox = box.Center();
			// The curve parameter nearest the box center anchors the pattern, and its point and
			// tangent are the reference for every copy.
			double centerCurveParameter = curve.ClosestPoint(centerOfInputBox);
			curve.Evaluate1st(centerCurveParameter, true, out IwVector3d pCenter, out IwVector3d tanCenter);

			// Offset from the curve to the inputs, which TranslateWithCurve turns with the
			// tangent.
			IwVector3d startingVector = centerOfInputBox - pCenter;
			IwExtent1d curveRange = curve.NaturalInterval;
			double multiple = CurveUsed / 100.0;

			// For example, range 0 to 10, center parameter 4 and CurveUsed 50 give low 4 - 0.5*4 =
			// 2 and high 4 + 0.5*6 = 7.
			double lowParamCenter = centerCurveParameter - multiple * (centerCurveParameter - curveRange.Min);
			double highParamCenter = centerCurveParameter + multiple * (curveRange.Max - centerCurveParameter);

			IwTArray<double> parameters = new IwTArray<double>();
			// Reversing the low-to-center span puts the center parameter first, so in both
			// directions the copies move away from the inputs.
			if (ReverseCurveDirection)
			{
				curve.EquallySpacedPoints(lowParamCenter, centerCurveParameter, Count - 1, 1e-06, null, parameters);
				parameters.ReverseArray();
			}
			else
			{
				curve.EquallySpacedPoints(centerCurveParameter, highParamCenter, Count - 1, 1e-06, null, parameters);
			}


			IwTArray<IwCurve> dependentCurves = new IwTArray<IwCurve>();
			IwTArray<IwCurve> fullCurveList = new IwTArray<IwCurve>();
			dependentCurves.Append(curves);
			fullCurveList.Append(curves);
			IwTArray<IwVector3d> centerTranslationVectors = new IwTArray<IwVector3d>();
			for (int curvePatternCurveIndex = 1; curvePatternCurveIndex < Count; curvePatternCurveIndex++)
			{
				curve.Evaluate1st(parameters[curvePatternCurveIndex], true, out IwVector3d pNext, out IwVector3d tanNext);
				IwAxis2Placement accumlatedPlacement = new IwAxis2Placement(false);
				IwTArray<IwCurve> nextCurves = new IwTArray<IwCurve>();
				if (curvePatternCurveIndex == 0)
				{
					nextCurves.Append(curves);
				}
				else
				{
					switch (CurvePatternType)
					{
						// Moves the copy by the shift of the curve point, keeping its orientation
						// and its offset from the curve.
						case IwCurvePatternCreationType.TranslateOnly:
							{
								IwVector3d centerTranslationVector = pNext - pCenter;
								accumlatedPlacement = new IwAxis2Placement(centerTranslationVector);
							}
							break;
						// Turns the offset by the tangent change about Z. For example, a 90 degree
						// change turns offset (0,2,0) into (-2,0,0), and the copy is moved,
						// unrotated, to sit at that turned offset from the new point.
						case IwCurvePatternCreationType.TranslateWithCurve:
							{
								double rotationAngle = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(tanCenter, tanNext);
								IwAxis2Placement aboutZ = new IwAxis2Placement(false);
								aboutZ.RotateAboutAxisDegrees(rotationAngle, IwVector3d.UnitZ);
								IwVector3d tranformedStarting = aboutZ.TransformVector(startingVector);
								IwVector3d newPointLocation = pNext + tranformedStarting - centerOfInputBox;
								accumlatedPlacement = new IwAxis2Placement(newPointLocation);
							}
							break;
						case IwCurvePatternCreationType.RotateAndTranslateWithCurve:
							{
								double rotationAngle = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(tanCenter, tanNext);
								IwAxis2Placement aboutZ = new IwAxis2Placement(false);
								aboutZ.RotateAboutAxisDegrees(rotationAngle, IwVector3d.UnitZ);
								IwVector3d tranformedStarting = aboutZ.TransformVector(startingVector);
								IwVector3d newPointLocation = pNext + tranformedStarting - centerOfInputBox;
								IwAxis2Placement translate = new IwAxis2Placement(newPointLocation);
								IwAxis2Placement rotate = new IwAxis2Placement(false);
								rotate.RotateAboutAxisAtPointDegrees(rotationAngle, centerOfInputBox, IwVector3d.UnitZ);
								// The copy is turned about the box center by the same angle as the
								// tangent and then moved, since the result maps p to translate(rotate(p)).
								accumlatedPlacement = rotate.TransformAxis2Placement(translate);
							}
							break;
					}

					// The same placement is applied to a fresh copy of each input curve, leaving
					// the originals untouched.
					foreach (var curveToTransform in curves)
					{
						curveToTransform.Copy(out IwCurve copyCurveObject);
						copyCurveObject.Transform(accumlatedPlacement);
						nextCurves.Add(copyCurveObject);
						dependentCurves.Add(copyCurveObject);
						AddGraphicCurve(copyCurveObject);
					}
				}
			}
			// IDs are assigned once every instance has been added.
			AssignGuidsToGraphicCurves();

			ClearDependentCurves();
			// When dependent curves are wanted, the graphics become sketch curves and are then
			// cleared.
			if (CreateDependentCurves)
			{
				CreateDependentCurvesFromGraphicCurves();
				ClearGraphics();
			}
		}
	}
}
