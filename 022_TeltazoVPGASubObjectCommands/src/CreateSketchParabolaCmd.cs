/*
 * Records a sketch parabola as an undoable command from four vertices: focus, vertex, left and
 * right, each given as an ID and a 3D point. The focal length is stored separately as a dialog
 * parameter and snapped when set. ExecuteInternal passes the eight stored values, in that order,
 * to a new IwCreateSketchParabolaSKO and runs it on the executive's sketch. UndoInternal reverses
 * that object and then drops it. Copy rebuilds the command from the same values.
 */
using System;
using System.Linq;

using Teltazo.VPGAGraphManager;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Topology;
using Teltazo.SolidsSharp.Geometry;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.VPGASubObjectCommands
{
	[Serializable] 
	public class CreateSketchParabolaCmd : AbstractSketchingCmd
	{
		#region privateData
		
		/// <summary>
		/// The parameter key contains a space, so any lookup by name has to use "Focal Length"
		/// exactly.
		/// </summary>
		public static readonly ParameterTemplate<Distance> FocalLengthTemplate
			= ParameterTemplate.Register<Distance>("Focal Length", typeof(CreateSketchParabolaCmd), 1.0.Inches(), 1.0e-5.Inches());

		/// <summary>
		/// Every ID starts at -1, but the only constructor overwrites all four.
		/// </summary>
		int m_focusID		= (int) -1L;
		int m_vertexID			= (int) -1L;
		int m_leftID= (int) -1L;
		int m_rightID= (int) -1L;
		Teltazo.SolidsSharp.Core.IwVector3d m_focusPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_vertexPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_leftPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_rightPoint;
 		IwSKCClassType		ourEdgeClassType;

		/// <summary>
		/// Created on execute and cleared on undo; null in between those.
		/// </summary>
		IwCreateSketchParabolaSKO m_createSketchParabolaSKO;
	
		#endregion //privateData
		
		#region publicInterface
		
		/// <summary>
		/// The property names follow the fields, while the constructor calls the focus "origin".
		/// </summary>
		public int FocusID
		{
			get	
			{
				return m_focusID;
			}
			set 
			{
				m_focusID = value;
			}
		}				
		public int VertexID
		{
			get	
			{
				return m_vertexID;
			}
			set 
			{
				m_vertexID = value;
			}
		}				
		public int LeftID
		{
			get	
			{
				return m_leftID;
			}
			set 
			{
				m_leftID = value;
			}
		}				
		public int RightID
		{
			get	
			{
				return m_rightID;
			}
			set 
			{
				m_rightID = value;
			}
		}		
		public Teltazo.SolidsSharp.Core.IwVector3d FocusPoint
		{
			get 
			{
				return m_focusPoint;
			}
			set
			{
				m_focusPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d VertexPoint
		{
			get 
			{
				return m_vertexPoint;
			}
			set
			{
				m_vertexPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d LeftPoint
		{
			get 
			{
				return m_leftPoint;
			}
			set
			{
				m_leftPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d RightPoint
		{
			get 
			{
				return m_rightPoint;
			}
			set
			{
				m_rightPoint = value;
			}
		}
		public IwSKCClassType EdgeClassType
		{
			get
			{
				return ourEdgeClassType;
			}
			set
			{
				ourEdgeClassType = value;
			}
		}
	
		[DialogDefaultable]
		public Distance FocalLength
		{
			get
			{
				return GetValue(FocalLengthTemplate);
			}
			set
			{
				// Incoming lengths are snapped and truncated by the UI callback before storage.
				SetValue(FocalLengthTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
			}
		}	
	
		#endregion //publicInteface
		
		#region ctor&dtor
		
		//******************************************
		//CTOR for this command
		//******************************************
		public CreateSketchParabolaCmd(SketchExecutive executive
		,int originID
		,int vertexID
		,int leftID
		,int rightID
		,Teltazo.SolidsSharp.Core.IwVector3d originPoint
		,Teltazo.SolidsSharp.Core.IwVector3d vertexPoint
		,Teltazo.SolidsSharp.Core.IwVector3d leftPoint
		,Teltazo.SolidsSharp.Core.IwVector3d rightPoint)
			: base(executive)									
		{
			// The constructor's origin arguments fill the focus fields; the other three vertices
			// keep their names.
			m_focusID	 = originID;
			m_vertexID= vertexID;
			m_leftID= leftID;
			m_rightID= rightID;
			m_focusPoint=originPoint;
			m_vertexPoint=vertexPoint;
			m_leftPoint=leftPoint;
			m_rightPoint=rightPoint;
			//*******************************
			// inititialize with snapping flags
			//*******************************
			AxisSnapping = true;
			ViewportVertexAlignmentSnapping = true;
			VertexSnapping = true;
			EdgeSnapping = true;
			FaceSnapping = true;	
			SketchInViewPlane = false;
			SketchInConstructionPlane = true;
		}
		//******************************************	
		// make a copy of ourselves.  Add any variables 
		// that we have added to our class here
		//******************************************
		override public AbstractSubObjectCommand Copy()		
		{
			// Copy passes the focus values where the constructor expects origin, so the clone's
			// fields match this command's.
			CreateSketchParabolaCmd clone = new CreateSketchParabolaCmd(SketchExec
			,m_focusID
			,m_vertexID
			,m_leftID
			,m_rightID
			,m_focusPoint
			,m_vertexPoint
			,m_leftPoint
			,m_rightPoint);
			// Runs after construction so base-class state overrides the constructor defaults; the
			// clone has no operation object.
			CopyTo(clone);
			return clone;
		}

		#endregion //ctor
 		
		#region CommandPattern
		
		/// <summary>
		/// Always false, so the in-place path is never taken.
		/// </summary>
		protected override bool CanUpdateInPlace()
		{
			return false;
		}
		
		/// <summary>
		/// Returns Geometry as the in-place change kind, although CanUpdateInPlace rules that path
		/// out.
		/// </summary>
		protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.Geometry;
		}
		
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwSketch sketch = SketchExec.Sketch;
			
			// The argument order is focus, vertex, left, right for both IDs and points, matching
			// the constructor.
			m_createSketchParabolaSKO = new IwCreateSketchParabolaSKO(
				m_focusID 
				,m_vertexID
				,m_leftID
				,m_rightID
				,m_focusPoint
				,m_vertexPoint
				,m_leftPoint
				,m_rightPoint);
			
			
			m_createSketchParabolaSKO.ExecuteCommand(sketch);
			
			// Execute reports all operation types changed; undo reports only geometry and
			// topology.
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}
		
		
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Requires the object stored by the preceding execute.
			m_createSketchParabolaSKO.Undo(SketchExec.Sketch);
			m_createSketchParabolaSKO = null;
			return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
		}
				
		#endregion //commandPattern
	}
}
