/*
 * Records a sketch polyline as an undoable command from an array of vertex IDs, an array of points
 * and integer and double data arrays. Each execute builds a new IwCreateSketchPolyLineSKO from
 * these. When the caller has set an edge class type, it is applied before the object runs on the
 * sketch. Undo reverses that object and drops it. Because the edge class type is held on the
 * command, a value set before execute, or before a redo, still reaches the operation object.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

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
	public class CreateSketchPolyLineCmd : AbstractSketchingCmd  
	{		
		#region privateData

		IwTArray<int> m_vertexIDs   = new IwTArray<int>();
		IwTArray<IwVector3d> m_vertexPoints = new IwTArray<IwVector3d>();

 		IwTArray<int> m_intData;
		IwTArray<double> m_doubleData;

		IwCreateSketchPolyLineSKO m_createSketchPolyLineSKO;

		/// <summary>
		/// Edge class type set by the caller, applied to each new operation on execute.
		/// </summary>
		[OptionalField]
		IwSKCClassType m_edgeClassType;
		/// <summary>
		/// Tells an explicit edge class type apart from the field's default. A stream without this
		/// optional field deserializes it as false, so the operation object then keeps its own edge
		/// class.
		/// </summary>
		[OptionalField]
		bool m_edgeClassTypeSet;
		
		#endregion

		#region publicInterface
		
		public IwTArray<int> VertexIDs
		{
			get 
			{
				return m_vertexIDs;
			}
			set
			{
				m_vertexIDs = value;
			}
		}	
		public IwTArray<IwVector3d> VertexPoints
		{
			get 
			{
				return m_vertexPoints;
			}
			set
			{
				m_vertexPoints = value;
			}
		}
		/// <summary>
		/// Kept on the command and applied to the sketch operation on each execute, so it may be
		/// set before execute and survives undo and redo.
		/// </summary>
		public IwSKCClassType EdgeClassType
		{
			get
			{
				// While an operation object exists its value is reported, which can differ from
				// the stored one if it was never overridden.
				if (m_createSketchPolyLineSKO != null)
					return m_createSketchPolyLineSKO.edgeClassType;
				return m_edgeClassType;
			}
			set
			{
				m_edgeClassType = value;
				// Setting the flag makes every later execute apply this value.
				m_edgeClassTypeSet = true;
				// Also updates the live operation object so the current state matches at once.
				if (m_createSketchPolyLineSKO != null)
					m_createSketchPolyLineSKO.edgeClassType = value;
			}
		}
	
		public IwTArray<int> IntData
		{
			get 
			{
				return m_intData;
			}			
			set 
			{
				m_intData = value;
			}
		}

		public IwTArray<double> DoubleData
		{
			get 
			{
				return m_doubleData;
			}			
			set 
			{
				m_doubleData = value;
			}
		}	
	
		
		#endregion
		
		#region ctor&dtor
		
		//******************************************
		//CTOR for this command
		//******************************************
		public CreateSketchPolyLineCmd(SketchExecutive executive
		,IwTArray<int> vertexIDs
		,IwTArray<IwVector3d> vertexPoints
		,IwTArray<int> intData
		,IwTArray<double> doubleData)
			: base(executive)									
		{
			// These setters only store the arrays; nothing is validated.
			VertexIDs = vertexIDs;
			VertexPoints = vertexPoints;
			VertexSnapping = true;
			AxisSnapping = true;
			ViewportVertexAlignmentSnapping = true;
			EdgeSnapping = true;
			FaceSnapping = true;
			IntData = intData;
			DoubleData = doubleData;
			SketchInViewPlane = false;
			SketchInConstructionPlane = true;

		}
		//******************************************	
		// make a copy of ourselves.  Add any variables 
		// that we have added to our class here
		//******************************************
		override public AbstractSubObjectCommand Copy()		
		{
			// The clone gets the same arrays and executive; it has no operation object until it
			// executes.
			CreateSketchPolyLineCmd clone = new CreateSketchPolyLineCmd(SketchExec
			,VertexIDs
			,VertexPoints
			,IntData
			,DoubleData);
			CopyTo(clone);
			return clone;
		}

		#endregion //ctor
 		
		#region CommandPattern
		
		protected override bool CanUpdateInPlace()
		{
			// Always false: this command is never updated in place.
			return false;
		}
		
		protected override GeomOperationTypes UpdateInPlace()
		{
			return GeomOperationTypes.Geometry;
		}
		
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwSketch sketch = SketchExec.Sketch;
			
			m_createSketchPolyLineSKO = new IwCreateSketchPolyLineSKO(VertexIDs, VertexPoints, IntData, DoubleData);
			// The edge class is applied only when it was set, so otherwise the operation object's
			// own value stays.
			if (m_edgeClassTypeSet)
				m_createSketchPolyLineSKO.edgeClassType = m_edgeClassType;
			
			
			m_createSketchPolyLineSKO.ExecuteCommand(sketch);
			
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}
		
		
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Undo relies on the object stored by the last execute, so execute must come first.
			m_createSketchPolyLineSKO.Undo(SketchExec.Sketch);
			// Clearing it makes the getter fall back to the stored edge class until the next
			// execute.
			m_createSketchPolyLineSKO = null;
			return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
		}
				
		#endregion //commandPattern
	}
}
