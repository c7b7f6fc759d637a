/*
 * Records a sketch circle as an undoable command. The center vertex and the radius vertex each
 * come with an ID and a 3D point; the constructor stores them and every execute hands them to a
 * new IwCreateSketchCircleSKO. ExecuteInternal builds that operation object and runs it on the
 * executive's sketch. UndoInternal asks the same object to undo itself and then drops it, so an
 * undo has to follow an execute. The radius length is kept apart as a dialog parameter, and Copy
 * rebuilds the command from the stored IDs and points.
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
	public class CreateSketchCircleCmd : AbstractSketchingCmd
	{
		#region privateData
		
		/// <summary>
		/// Registers the CircleRadius parameter for this command type with two inch distances; the
		/// CircleRadius property reads and writes its value through this template.
		/// </summary>
		public static readonly ParameterTemplate<Distance> CircleRadiusTemplate
			= ParameterTemplate.Register<Distance>("CircleRadius", typeof(CreateSketchCircleCmd), 1.0.Inches(), 1.0e-5.Inches());

		/// <summary>
		/// The only constructor overwrites this -1, and the one below, with the caller's IDs.
		/// </summary>
		int m_centerVertexID		= (int) -1L;
		int m_radiusVertexID			= (int) -1L;
		Teltazo.SolidsSharp.Core.IwVector3d m_centerPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_radiusPoint;
 		IwSKCClassType		ourEdgeClassType;

		/// <summary>
		/// Created by ExecuteInternal and cleared by UndoInternal, so it is null before the first
		/// execute and after each undo.
		/// </summary>
		IwCreateSketchCircleSKO m_createSketchCircleSKO;
	
		#endregion //privateData
		
		#region publicInterface
		
		/// <summary>
		/// Exposes the center vertex ID under the Start name that the constructor parameters also
		/// use.
		/// </summary>
		public int StartVertexID
		{
			get	
			{
				return m_centerVertexID;
			}
			set 
			{
				m_centerVertexID = value;
			}
		}				
		/// <summary>
		/// Exposes the radius vertex ID, the circle's second vertex, under the End name.
		/// </summary>
		public int EndVertexID
		{
			get	
			{
				return m_radiusVertexID;
			}
			set 
			{
				m_radiusVertexID = value;
			}
		}		
		public Teltazo.SolidsSharp.Core.IwVector3d StartPoint
		{
			get 
			{
				return m_centerPoint;
			}
			set
			{
				m_centerPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d EndPoint
		{
			get 
			{
				return m_radiusPoint;
			}
			set
			{
				m_radiusPoint = value;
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
		public Distance CircleRadius
		{
			get
			{
				return GetValue(CircleRadiusTemplate);
			}
			set
			{
				// Each value passes through the UI callback's SnapAndTruncate before it is stored,
				// so a read can differ from what was written.
				SetValue(CircleRadiusTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
			}
		}	
	
		#endregion //publicInteface
		
		#region ctor&dtor
		
		//******************************************
		//CTOR for this command
		//******************************************
		public CreateSketchCircleCmd(SketchExecutive executive
		,int startVertexID
		,int endVertexID
		,Teltazo.SolidsSharp.Core.IwVector3d startPoint
		,Teltazo.SolidsSharp.Core.IwVector3d endPoint)
			: base(executive)									
		{
			m_centerVertexID	 = startVertexID;
			m_radiusVertexID= endVertexID;
			m_centerPoint=startPoint;
			m_radiusPoint=endPoint;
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
			CreateSketchCircleCmd clone = new CreateSketchCircleCmd(SketchExec
			,m_centerVertexID
			,m_radiusVertexID
			,m_centerPoint
			,m_radiusPoint);
			// Runs after construction, so anything it writes wins over the snapping and plane
			// settings the constructor applied; the clone starts with no operation object.
			CopyTo(clone);
			return clone;
		}

		#endregion //ctor
 		
		#region CommandPattern
		
		/// <summary>
		/// Always false: this command declines in-place updates.
		/// </summary>
		protected override bool CanUpdateInPlace()
		{
			return false;
		}
		
		protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.Geometry;
		}
		
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwSketch sketch = SketchExec.Sketch;
			
			// Each execute builds a new operation object from the current fields, so IDs or points
			// changed between an undo and a redo are picked up.
			m_createSketchCircleSKO = new IwCreateSketchCircleSKO(
				m_centerVertexID 
				,m_radiusVertexID
				,m_centerPoint
				,m_radiusPoint);
			
			
			m_createSketchCircleSKO.ExecuteCommand(sketch);
			
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}
		
		
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Needs a preceding execute, because it undoes the exact object that execute stored.
			m_createSketchCircleSKO.Undo(SketchExec.Sketch);
			m_createSketchCircleSKO = null;
			// Undo reports only geometry and topology changes, a narrower set than the All that
			// execute reports.
			return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
		}
				
		#endregion //commandPattern
	}
}
