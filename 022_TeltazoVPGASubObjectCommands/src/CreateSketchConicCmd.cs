/*
 * Records a sketch conic as an undoable command, defined by four vertices: start, end, top vertex
 * and shoulder, each given as an ID and a 3D point. The constructor stores all eight values and
 * Copy passes them back through the constructor in the same order. ExecuteInternal wraps them in a
 * new IwCreateSketchConicSKO and runs it on the executive's sketch. UndoInternal reverses that
 * same object and then discards it. Execute and undo therefore have to alternate, starting with
 * execute.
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
	public class CreateSketchConicCmd : AbstractSketchingCmd
	{
		#region privateData
		
		/// <summary>
		/// All four IDs start at -1, but the only constructor overwrites each of them.
		/// </summary>
		int m_startID		= (int) -1L;
		int m_endID			= (int) -1L;
		int m_topVertID= (int) -1L;
		int m_shoulderID= (int) -1L;
		Teltazo.SolidsSharp.Core.IwVector3d m_startPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_endPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_topVertPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_shoulderPoint;
 		IwSKCClassType		ourEdgeClassType;

		/// <summary>
		/// Holds the operation object made by the last execute; it is null before any execute and
		/// after each undo.
		/// </summary>
		IwCreateSketchConicSKO m_createSketchConicSKO;
	
		#endregion //privateData
		
		#region publicInterface
		
		/// <summary>
		/// The properties below only read and write the backing fields, and ExecuteInternal reads
		/// those fields when it builds the next operation object.
		/// </summary>
		public int StartID
		{
			get	
			{
				return m_startID;
			}
			set 
			{
				m_startID = value;
			}
		}				
		public int EndID
		{
			get	
			{
				return m_endID;
			}
			set 
			{
				m_endID = value;
			}
		}				
		public int TopVertID
		{
			get	
			{
				return m_topVertID;
			}
			set 
			{
				m_topVertID = value;
			}
		}				
		public int ShoulderID
		{
			get	
			{
				return m_shoulderID;
			}
			set 
			{
				m_shoulderID = value;
			}
		}		
		public Teltazo.SolidsSharp.Core.IwVector3d StartPoint
		{
			get 
			{
				return m_startPoint;
			}
			set
			{
				m_startPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d EndPoint
		{
			get 
			{
				return m_endPoint;
			}
			set
			{
				m_endPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d TopVertPoint
		{
			get 
			{
				return m_topVertPoint;
			}
			set
			{
				m_topVertPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d ShoulderPoint
		{
			get 
			{
				return m_shoulderPoint;
			}
			set
			{
				m_shoulderPoint = value;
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
	
		
		#endregion //publicInteface
		
		#region ctor&dtor
		
		//******************************************
		//CTOR for this command
		//******************************************
		public CreateSketchConicCmd(SketchExecutive executive
		,int startID
		,int endID
		,int topVertID
		,int shoulderID
		,Teltazo.SolidsSharp.Core.IwVector3d startPoint
		,Teltazo.SolidsSharp.Core.IwVector3d endPoint
		,Teltazo.SolidsSharp.Core.IwVector3d topVertPoint
		,Teltazo.SolidsSharp.Core.IwVector3d shoulderPoint)
			: base(executive)									
		{
			// The constructor takes the four IDs first and then the four points in the same vertex
			// order, and ExecuteInternal keeps that order.
			m_startID	 = startID;
			m_endID= endID;
			m_topVertID= topVertID;
			m_shoulderID= shoulderID;
			m_startPoint=startPoint;
			m_endPoint=endPoint;
			m_topVertPoint=topVertPoint;
			m_shoulderPoint=shoulderPoint;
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
			// The clone gets the same executive and the same eight values; it has no operation
			// object until it executes.
			CreateSketchConicCmd clone = new CreateSketchConicCmd(SketchExec
			,m_startID
			,m_endID
			,m_topVertID
			,m_shoulderID
			,m_startPoint
			,m_endPoint
			,m_topVertPoint
			,m_shoulderPoint);
			// Applied after construction, so whatever the base class copies takes precedence over
			// the defaults set in the constructor.
			CopyTo(clone);
			return clone;
		}

		#endregion //ctor
 		
		#region CommandPattern
		
		/// <summary>
		/// Always false, so UpdateInPlace is never chosen for this command.
		/// </summary>
		protected override bool CanUpdateInPlace()
		{
			return false;
		}
		
		/// <summary>
		/// Returns Geometry as the in-place change kind, although CanUpdateInPlace always declines.
		/// </summary>
		protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.Geometry;
		}
		
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwSketch sketch = SketchExec.Sketch;
			
			// Rebuilt on every execute from the current fields, so a redo uses any values changed
			// since the last undo.
			m_createSketchConicSKO = new IwCreateSketchConicSKO(
				m_startID 
				,m_endID
				,m_topVertID
				,m_shoulderID
				,m_startPoint
				,m_endPoint
				,m_topVertPoint
				,m_shoulderPoint);
			
			
			m_createSketchConicSKO.ExecuteCommand(sketch);
			
			// Execute reports every operation type as changed.
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}
		
		
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// The undo goes through the object that the matching execute stored, so execute must
			// run first.
			m_createSketchConicSKO.Undo(SketchExec.Sketch);
			m_createSketchConicSKO = null;
			// Clearing the reference first means the next execute starts from a fresh operation
			// object.
			return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
		}
				
		#endregion //commandPattern
	}
}
