/*
 * Replaces the executive's symmetry plane with a placement built from optional rotations about the
 * world X, Y and Z axes followed by a translation, and passes every control-mesh vertex flagged as
 * on a symmetry plane to the snap step. ExecuteInternal saves the current plane, records a
 * zero-offset move of those vertices, assigns the new plane and then snaps them. UndoInternal
 * reads both saved fields, so it only works after ExecuteInternal has run. Parameters are stored
 * by name through GetValue and SetValue, and Copy carries all seven across.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Modeling;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Utilities;
using Teltazo.SolidsSharp.GroupingAlgorithm;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// This command moves the symmetry plane and snaps the vertices lying on it to the new plane.
	/// </summary>
	[Serializable]
	public class EditSymmetryPlaneCmd : InteractiveCommand
	{
		#region Parameters
		/// <summary>
		/// Origin components are in centimetres; ExecuteInternal and GetTransform read them through
		/// DistanceInUnits to build the translation applied after the rotations.
		/// </summary>
		[DistanceParam(DistanceUnits.CM, Title = "Origin X", Default = 0, Inc = 1)]
		[DialogDefaultableAttribute]
		public Distance XOrigin
		{
			get
			{
				return GetValue<Distance>("XOrigin");
			}
			set
			{
				SetValue("XOrigin", value);
			}
		}
		[DistanceParam(DistanceUnits.CM, Title = "Origin Y", Default = 0, Inc = 1)]
		[DialogDefaultableAttribute]
		public Distance YOrigin
		{
			get
			{
				return GetValue<Distance>("YOrigin");
			}
			set
			{
				SetValue("YOrigin", value);
			}
		}
		[DistanceParam(DistanceUnits.CM, Title = "Origin Z", Default = 0, Inc = 1)]
		[DialogDefaultableAttribute]
		public Distance ZOrigin
		{
			get
			{
				return GetValue<Distance>("ZOrigin");
			}
			set
			{
				SetValue("ZOrigin", value);
			}
		}
		/// <summary>
		/// Rotations are in degrees, limited by the attribute to -360..360; a value of exactly zero
		/// skips that axis's rotation step.
		/// </summary>
		[AngleParamAttribute(AngleUnits.DEG, Title = "X Axis Rotation angle", Default = 0, Min = -360, Max = 360, Inc = 1)]
		[DialogDefaultable]
		public Angle XRotate
		{
			get
			{
				return GetValue<Angle>("XRotate");
			}
			set
			{
				SetValue("XRotate", value);
			}
		}
		[AngleParamAttribute(AngleUnits.DEG, Title = "Y Axis Rotation angle", Default = 0, Min = -360, Max = 360, Inc = 1)]
		[DialogDefaultable]
		public Angle YRotate
		{
			get
			{
				return GetValue<Angle>("YRotate");
			}
			set
			{
				SetValue("YRotate", value);
			}
		}
		[AngleParamAttribute(AngleUnits.DEG, Title = "Z Axis Rotation angle", Default = 0, Min = -360, Max = 360, Inc = 1)]
		[DialogDefaultable]
		public Angle ZRotate
		{
			get
			{
				return GetValue<Angle>("ZRotate");
			}
			set
			{
				SetValue("ZRotate", value);
			}
		}
		/// <summary>
		/// Dialog parameter defaulting to None; Copy passes it to the new command.
		/// </summary>
		[ParamAttribute( Title = "Symmetry Plane Pick Type", Default = SymmetryPlanePickType.None )]
		[DialogDefaultable]
		public SymmetryPlanePickType PickType
		{
			get
			{
				return GetValue<SymmetryPlanePickType>( "PickType" );
			}
			set
			{
				SetValue( "PickType", value );
			}
		}
		#endregion

		/// <summary>
		/// Plane in effect before ExecuteInternal changed it; UndoInternal assigns it back.
		/// </summary>
		IwAxis2Placement m_originalPlane;
		/// <summary>
		/// Zero-offset move created in ExecuteInternal; UndoInternal calls its Undo on the control
		/// mesh before restoring the plane.
		/// </summary>
		IwMoveVerticesPMO m_moveVerticesCMD;
		public EditSymmetryPlaneCmd(SubDExecutive executive)
			: base(executive)
		{
			// With all six values zero, every rotation is skipped and the translation is (0,0,0).
			XOrigin = new Distance(0);
			YOrigin = new Distance(0);
			ZOrigin = new Distance(0);
			XRotate = new Angle(AngleUnits.DEG, 0);
			YRotate = new Angle(AngleUnits.DEG, 0);
			ZRotate = new Angle(AngleUnits.DEG, 0);
		}

		protected override void Dispose(bool disposing)
		{
            if (!this.disposed)
            {
                base.Dispose(disposing);
            }
		}

		/// <summary>
		/// Only the parameters are copied, not the saved plane or move operation, so the copy must
		/// execute before it can be undone.
		/// </summary>
		public override AbstractSubObjectCommand Copy()
		{
			var newCmd = new EditSymmetryPlaneCmd(SubDExec);
			newCmd.XOrigin = XOrigin;
			newCmd.YOrigin = YOrigin;
			newCmd.ZOrigin = ZOrigin;
			newCmd.XRotate = XRotate;
			newCmd.YRotate = YRotate;
			newCmd.ZRotate = ZRotate;
			newCmd.PickType = PickType;
			return newCmd;
		}

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Narrower than the All reported by ExecuteInternal: topology, positions and the plane
			// are what the undo touches.
			GeomOperationTypes computeType = GeomOperationTypes.Topology | GeomOperationTypes.Position | GeomOperationTypes.SymmetryPlane;
			m_moveVerticesCMD.Undo( SubDExec.ControlMesh );
			SubDExec.SymmetryPlane = m_originalPlane;
			return computeType;
		}

		/// <summary>
		/// Builds the same placement as ExecuteInternal without touching the mesh. For example,
		/// XRotate 90 and ZOrigin 5 rotate 90 degrees about the X axis through the origin, then
		/// translate by (0,0,5).
		/// </summary>
		public IwAxis2Placement GetTransform()
		{
			IwAxis2Placement xform = new IwAxis2Placement();
			//Rotation
			if ( XRotate.AngleInUnits != 0 )
			{
				xform.RotateAboutAxisAtPointDegrees( XRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d( 1, 0, 0 ) );
			}
			if ( YRotate.AngleInUnits != 0 )
			{
				xform.RotateAboutAxisAtPointDegrees( YRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d( 0, 1, 0 ) );
			}
			if ( ZRotate.AngleInUnits != 0 )
			{
				xform.RotateAboutAxisAtPointDegrees( ZRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d( 0, 0, 1 ) );
			}
			//Translation
			IwVector3d moveVector = new IwVector3d( XOrigin.DistanceInUnits, YOrigin.DistanceInUnits, ZOrigin.DistanceInUnits );
			xform.Translate( moveVector );
			return xform;
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Saved before anything changes so undo can put the plane back.
			m_originalPlane = SubDExec.SymmetryPlane;
			IwAxis2Placement xform = new IwAxis2Placement();
			//Rotation
			if ( XRotate.AngleInUnits != 0 )
			{
				xform.RotateAboutAxisAtPointDegrees( XRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d( 1, 0, 0 ) );
			}
			if ( YRotate.AngleInUnits != 0 )
			{
				xform.RotateAboutAxisAtPointDegrees( YRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d( 0, 1, 0 ) );
			}
			if ( ZRotate.AngleInUnits != 0 )
			{
				xform.RotateAboutAxisAtPointDegrees( ZRotate.AngleInUnits, IwVector3d.Zero, new IwVector3d( 0, 0, 1 ) );
			}
			//Translation
			IwVector3d moveVector = new IwVector3d( XOrigin.DistanceInUnits, YOrigin.DistanceInUnits, ZOrigin.DistanceInUnits );
			xform.Translate( moveVector );

			//snap on symmetry plane verts
			var moveVerts = new Dictionary<IwPolyVertex, IwVector3d>();
			var verts = SubDExec.ControlMesh.GetPolyVertices();
			var offsetVec = IwVector3d.Zero;
			foreach ( var vert in verts )
			{
				if ( vert.IsOnAnySymmetryPlane )
				{
					moveVerts.Add( vert, offsetVec );
				}
			}

			m_moveVerticesCMD = new IwMoveVerticesPMO( moveVerts, false );
			m_moveVerticesCMD.ExecuteCommand( SubDExec.ControlMesh );

			// The new plane is assigned before the snap call, which then works against it rather
			// than the saved plane.
			SubDExec.SymmetryPlane = xform;
			SubDExec.SnapVerticesToReferenceOrSymmetryPlane(moveVerts);
			// Reports All so every dependent result is recomputed after the plane change.
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}

		public override string GetName()
		{
			return CommandLabels.EditMirrorPlane;
		}
	}
}
