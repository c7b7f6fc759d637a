using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Defines a bend command for a subdivision model
	/// This bend command deforms a subdiv model as if it were being wrapped
	/// around a circle.  The arc of the circle is defined by three points.
	/// </summary>
	[Serializable]
	public class BendSelectedCmd : InteractiveCommand
	{
		#region Members...
		// data for Bend deforming
		private IwBendDeformer m_bendDeformer;

		private double m_snapAngleDegTolerance;

		protected IwMoveVerticesPMO BendOperation { get; set; }

		/// <summary>
		/// set bend deform
		/// </summary>
		public IwBendDeformer BendDeform
		{
			get => m_bendDeformer;
			set => m_bendDeformer = value;
		}

		/// <summary>
		/// bend angle
		/// </summary>
		[AngleParam(AngleUnits.Radians, Title = "Bend Angle", Default = 0, Min = 0, Max = 180.0, Inc = 3)]
		public Angle BendAngle
		{
			get => GetValue<Angle>(nameof(BendAngle));	
			set
			{
				m_bendDeformer.m_angleDeg = value.InDegrees();
				SetValue(nameof(BendAngle), value);
			}
		}

		/// <summary>
		/// The radius of the circle.
		/// </summary>
		[Param(Title = "Bend Radius", Default = 0, Min = 0, Max = 1000.0, Inc = 3)]
		[DialogDefaultable]
		public double Radius
		{
			get => m_bendDeformer.m_radius;
			private set
			{
				m_bendDeformer.m_radius = value;
				SetValue(nameof(Radius), value);
			}
		}

		[Param(Title = "Snap Angle Degrees", Default = 45, Min = 0, Max = 1000, Inc = 3)]
		[DialogDefaultable]
		public double SnapAngleDeg
		{
			get => GetValue<double>(nameof(SnapAngleDeg));
			set => SetValue(nameof(SnapAngleDeg), value);
		}

		[Param(Title = "Snap Angle Degree Tolerance", Default = 1, Min = 1, Max = 1000, Inc = 3)]
		[DialogDefaultable]
		public double SnapAngleDegTolerance
		{
			get => m_snapAngleDegTolerance;
			set => m_snapAngleDegTolerance = value;
		}
		#endregion

		#region Constructors...
		public BendSelectedCmd(AbstractExecutive executive) : base(executive)
		{
			SnapAngleDeg = 45;
			BendDeform = new IwBendDeformer();
		}
		#endregion

		/// <summary>
		/// OnCommandPropChange()
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="propChangeArg"></param>
		public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (BendOperation != null)
						BendOperation.Dispose();
				}
				base.Dispose(disposing);
			}
		}
		
		/// <summary>
		/// updates the param values based on the given points
		/// Instead of actually defining the radius and angle
		/// by three points, we take the points and use them
		/// to define a circular arc
		/// </summary>
		/// <param name="chosenPoints">vertices to set bend</param>
		public void SetBend(IwTArray<IwVector3d> chosenPoints)
		{
			// Requires at least three points; indices 0, 1 and 2 are read with no count check.
			BendDeform.m_basePoint = chosenPoints[0]; // only used for line vector calculation -> chosenPoint[1] - chosenPoints[0]

			BendDeform.m_tangentPoint = chosenPoints[1];

			BendDeform.m_arcPoint = chosenPoints[2];

			BendDeform.m_refLineVector = BendDeform.m_tangentPoint - BendDeform.m_basePoint; // used for bending calc with deformer -> chosenPoint[1] - chosenPoints[0]

			int snapFlag = 0;

			// create the circular arc
			double angle = 0;

			double angInRadians = 0.0F, radius = 0.0F;

			bool isok = false;

			IwAxis2Placement circlePlace = new IwAxis2Placement();

			// On success the out angle is compared below against degree snap values and later
			// passed to DegreesToRadians, so despite its name it is handled as degrees.
			IwGeometryUtilities.CircleArcFromPointsAndTangent(chosenPoints, ref circlePlace, ref radius, ref angInRadians, ref isok);

			// A failed arc fit leaves m_arc null, and ExecuteInternal then returns
			// GeomOperationTypes.None without moving anything.
			if (!isok)
			{
				BendDeform.m_arc = null;
				return;
			}

			double bendLimit = 360;

			double snapWalkAngle = 0;

			var listSnap = new IwTArray<double>();

			// Snapping is skipped unless both the tolerance and the snap step exceed one degree;
			// the tolerance's minimum of 1 therefore disables snapping.
			if (SnapAngleDegTolerance > 1 && SnapAngleDeg > 1)
			{
				// The list runs one step past 360: with a 45 degree step it holds 45, 90, ..., 360
				// and 405.
				while (snapWalkAngle <= bendLimit)
				{
					snapWalkAngle += SnapAngleDeg;

					listSnap.Add(snapWalkAngle);
				}
			}
			
			// Every entry is tested, so if two snap angles fall within the tolerance the last one
			// wins.
			foreach (var snapAngle in listSnap)
			{
				if (snapAngle + SnapAngleDegTolerance > angInRadians &&
				    snapAngle - SnapAngleDegTolerance < angInRadians)
				{
					angInRadians = snapAngle;
					snapFlag = 1;
				}
			}
			
			Radius = radius;
			
			// An arc point that coincides with the tangent point gives no usable arc, so the arc
			// is cleared after Radius has already been updated.
			if (BendDeform.m_arcPoint.DistanceBetween(BendDeform.m_tangentPoint) < 1e-12)
			{
				isok = false;
				BendDeform.m_arc = null;
				return;
			}

			angle = angInRadians;

			if (isok)
			{
				BendDeform.m_circlePlace = circlePlace;

				BendDeform.m_arc = new IwCircle(circlePlace.Origin, circlePlace.XAxis, circlePlace.YAxis, new IwPeriodicExtent1d(0, angInRadians), radius, 3);

				// After snapping, the arc point is moved onto the arc at the snapped angle so the
				// handle matches the rounded bend.
				if (snapFlag == 1)
				{
					IwVector3d pnt;

					pnt = default;

					angle = angInRadians;
					
					BendDeform.m_arc.EvaluatePoint(angle, ref pnt);
					BendDeform.m_arcPoint = pnt;
				}
			}
			
			var tempVect = BendDeform.m_refLineVector;

			// temporary vectors created to circumvent compiler error for pass by reference
			IwVector3d rotPnt = default, outVector = default;

			// The tangent at the arc end, scaled to the reference line's length, gives the
			// straight continuation past the arc.
			BendDeform.m_arc.Evaluate1st(BendDeform.m_arc.NaturalInterval.Max, true, ref rotPnt, ref outVector);

			outVector.Unitize();

			outVector = BendDeform.m_refLineVector.Length() * outVector;

			// extend line in the direction from arc start to actual end for correct length comparison
			BendDeform.m_extendedLineVector = outVector;

			// Arc length is angle times radius: 90 degrees at radius 2 gives about 3.1416.
			var arcLength = IwMath.DegreesToRadians(angInRadians) * radius;

			BendDeform.m_arcLength = arcLength;

			tempVect.Unitize();

			// The reference line keeps its direction but is rescaled to the arc length, so
			// deformed points are measured along the same length as the arc.
			BendDeform.m_refLineVector = tempVect;
			BendDeform.m_refLineVector *= BendDeform.m_arcLength;

			BendDeform.m_extendedLinePt = BendDeform.m_arcPoint;
			// The extended line vector is stored here as an end point (arc point plus offset), not
			// as a direction.
			BendDeform.m_extendedLineVector = BendDeform.m_arcPoint + BendDeform.m_extendedLineVector;

			BendAngle = angle.Degrees();
		}

		/// <summary>
		/// TessellateArc() this creates the arc data for tessellation
		/// </summary>
		/// <param name="circlePoints">reference to generated arc points</param>
		public void TessellateArc(IwTArray<IwVector3d> circlePoints)
		{
			// Nothing is added when the last SetBend failed to produce an arc.
			if (m_bendDeformer.m_arc != null)
				m_bendDeformer.m_arc.Tessellate(m_bendDeformer.m_arc.NaturalInterval, 0, 5, 4, null, circlePoints);
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			if (SubDExec != null)
			{
				if (BendDeform.m_arc is null)
					return new GeomCommandExecutionResult(GeomOperationTypes.None);

				// clear soft selection state information
				SubDExec.ClearSoftSelection();

				// run the deformer
				var moves = new Dictionary<IwPolyEdge, IwVector3d>();

				var verts = SubDExec.CurrentSelection.GetPolyVertices();
				var faces = new IwTArray<IwPolyFace>();

				foreach (var vert in verts)
				{
					faces.Clear();

					var pt = BendDeform.DeformPoint(vert.Point);

					var deltaPt = pt - vert.Point;

					// Each move is keyed by the vertex's first edge, so the dictionary holds one
					// entry per selected vertex; a vertex listed twice would make Add throw.
					moves.Add(vert.FirstPolyEdge, deltaPt);
				}
				
				BendOperation = new IwMoveVerticesPMO(moves, false);
				BendOperation.ExecuteCommand(SubDExec.ControlMesh);

				// Snapping runs after the move so vertices on a reference or symmetry plane stay
				// on it.
				SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moves);

				// normals need to be updated		
				SubDExec.ControlMesh.UpdateNormalInformation();
			}
			return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry);
		}

		/// <summary>
		/// The original positions are restored, and normals are recomputed to match.
		/// </summary>
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			if (BendOperation != null)
			{
				BendOperation.Undo(SubDExec.ControlMesh);
				SubDExec.ControlMesh.UpdateNormalInformation();
			}

			return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
		}

		protected override bool CanUpdateInPlace()
		{
			return true;
		}

		protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry;
		}
		
		/// <summary>
		/// The copy keeps no bend geometry; SetBend must be called again before it can run.
		/// </summary>
		public override AbstractSubObjectCommand Copy()
		{
			if (SubDExec != null)
				return new BendSelectedCmd(SubDExec);
			return null;
		}

		/// <summary>
		/// GetName()
		/// </summary>
		/// <returns></returns>
		public override string GetName()
		{
			return Resources.Strings.CommandLabels.Bend;
		}
	}
}
