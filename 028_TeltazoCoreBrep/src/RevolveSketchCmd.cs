/*
 * Builds a solid by revolving the non-construction curves of the input sketch about an axis,
 * through an angle clamped to plus or minus 360 degrees, with optional end caps. Parameter setters
 * clamp or translate their values: the axis choice sets revolveAxis, and the offset cannot be
 * negative. ExecuteInternal shifts the revolve point by AxisOffset, or takes the axis from the
 * first construction curve when the sketch has one. It then runs the revolve operation on a fresh
 * brep. Update and Evaluate follow the same dispose-then-rebuild sequence as the extrude command,
 * and ResumeUpdates rebuilds at once.
 */
using Teltazo.BrepModeler;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using System;
using System.Drawing;
using System.Linq;

namespace Teltazo.CoreBrep
{
	using Teltazo.VPGATopLevelObjects;
	using Teltazo.VPGASubObjectCommands;

	[Serializable]
	public class RevolveSketchCmd : AbstractBrepFromConversion
	{
		/// <summary>
		/// Set by AxisOfRevolution for the x or y axis. It is replaced by the start tangent of the
		/// first construction curve when the sketch has construction curves.
		/// </summary>
		public IwVector3d revolveAxis;
		private IwVector3d revolvePoint;

		[NonSerialized]
		private bool m_skipUpdate = false;

		private IwRevolveSketchNMO m_revolveSketchOperation = null;

		//Parameters displayed in the gui as a dropdown box, IwCoordinateAxis is an enum
		[ParamAttribute]
		public IwCoordinateAxis AxisOfRevolution
		{
			set
			{
				// Only xAxis and yAxis change revolveAxis; any other value is stored but leaves
				// the previous axis in place.
				if (value == IwCoordinateAxis.xAxis)
				{
					this.revolveAxis = new IwVector3d(1, 0, 0);
				}
				else if (value == IwCoordinateAxis.yAxis)
				{
					this.revolveAxis = new IwVector3d(0, 1, 0);
				}
				SetValue("AxisOfRevolution", value);
			}
			get
			{
				return GetValue<IwCoordinateAxis>("AxisOfRevolution");
			}
		}

		//The distance of the sketch plane from the axis of revolution
		[ParamAttribute]
		public double AxisOffset
		{
			set
			{
				// Negative offsets are clamped to 0; the side of the offset comes from
				// PositiveAxis instead.
				if (value < 0)
				{
					value = 0;
				}

				SetValue("AxisOffset", value);
			}
			get
			{
				return GetValue<double>("AxisOffset");
			}
		}

		[ParamAttribute]
		public bool PositiveAxis
		{
			set
			{
				SetValue("PositiveAxis", value);
			}
			get
			{
				return GetValue<Boolean>("PositiveAxis");
			}
		}

		[ParamAttribute]
		public double RevolveAngleDegrees
		{
			set
			{
				// The angle is clamped to [-360, 360], so 400 is stored as 360 and -720 as -360.
				if (value > 360.0)
				{
					value = 360;
				}
				if (value < -360.0)
				{
					value = -360;
				}
				SetValue("RevolveAngleDegrees", value);
			}
			get
			{
				return GetValue<double>("RevolveAngleDegrees");
			}
		}

		public IwVector3d PointOfRevolution
		{
			get { return revolvePoint; }
			set { revolvePoint = value; }
		}

		public IwExtent3d SketchExtent { set; get; }

		public void SkipUpdates()
		{
			m_skipUpdate = true;
		}

		public void ResumeUpdates()
		{
			// The flag must be cleared first, because Update returns early while it is set.
			m_skipUpdate = false;

			Update();
		}

		[ParamAttribute]
		public Boolean CapEnds
		{
			set { SetValue("CapEnds", value); }
			get { return GetValue<Boolean>("CapEnds"); }
		}

		public override string GetName()
		{
			return "RevolveSketch";
		}

		public override void Evaluate()
		{
			Update();
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			VPGASketchObject inputSketch = GetSingleSketchInput();

			ResultingBrepObject.BrepExec.Brep = new IwBrep();

			IwBrep resultingBrep = ResultingBrepObject.BrepExec.Brep;

			int positive;
			// The sign of the offset comes from this flag. About the x axis, PositiveAxis false
			// with AxisOffset 2 moves the point by (0, -2, 0).
			if (PositiveAxis)
			{
				positive = 1;
			}
			else
			{
				positive = -1;
			}

			IwVector3d axisOffsetVec;
			// The offset runs perpendicular to the chosen axis: along Y for the x axis and along X
			// otherwise.
			if (AxisOfRevolution == IwCoordinateAxis.xAxis)
			{
				axisOffsetVec = new IwVector3d(0, 1, 0);
			}
			else
			{
				axisOffsetVec = new IwVector3d(1, 0, 0);
			}
			// The offset is applied to a copy of revolvePoint, so repeated runs use the same
			// point.
			IwVector3d offsetRevolvePoint = revolvePoint + positive * AxisOffset * axisOffsetVec;

			IwTArray<IwCurve> outputCurves = inputSketch.Sketch.GetCopiesOfNonConstructionCurves();
			IwTArray<IwCurve> constCurves = inputSketch.Sketch.GetCopiesOfConstructionCurves();

			// When construction curves exist, the first one defines the axis. Its start point and
			// first derivative at the interval minimum replace the offset point and revolveAxis,
			// so AxisOffset and PositiveAxis have no effect. Both values stay in the fields after
			// the call.
			if (constCurves.Size > 0)
			{
				IwCurve lastConstCurve = constCurves[0];
				IwExtent1d curveExtent = lastConstCurve.NaturalInterval;

				IwVector3d point = new IwVector3d();
				IwVector3d derivative = new IwVector3d();
				lastConstCurve.Evaluate1st(curveExtent.Min, true, ref point, ref derivative);

				revolvePoint = point;
				offsetRevolvePoint = point;
				revolveAxis = derivative;
			}

			m_revolveSketchOperation = new IwRevolveSketchNMO(outputCurves, 
				revolveAxis,
				offsetRevolvePoint,
				RevolveAngleDegrees, CapEnds);

			m_revolveSketchOperation.ExecuteCommand(resultingBrep);
			resultingBrep.PopulateIDMappers();
			Validate(ValidationTypes.Intersection);
			return new GeomCommandExecutionResult(GeomOperationTypes.GeomModification);
		}

		public void Update()
		{
			if (m_skipUpdate)
			{
				return;
			}

			BrepExecutive thisExec = ResultingBrepObject.BrepExec;

			if (thisExec != null)
			{
				// As in the extrude command, the previous brep is disposed before ExecuteInternal
				// assigns a new one.
				if (ResultingBrepObject.BrepExec.Brep != null)
				{
					ResultingBrepObject.BrepExec.Brep.Dispose();
					ResultingBrepObject.BrepExec.Brep = null;
				}

				//Function execution
				ExecuteInternal();

				//The tessellation needs to be affected as well
				thisExec.OnMeshModified(GeomOperationTypes.GeomModification);
			}
		}
	}
}
