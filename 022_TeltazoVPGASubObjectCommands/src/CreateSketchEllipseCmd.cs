/*
 * Records a sketch ellipse as an undoable command from three vertices: a center, a primary-radius
 * vertex and a secondary-radius vertex, each as an ID and a 3D point. The two radius lengths are
 * held separately as dialog parameters and are snapped when set. ExecuteInternal builds a new
 * IwCreateSketchEllipseSKO from the stored IDs and points and runs it on the executive's sketch.
 * UndoInternal reverses that object and discards it. Copy rebuilds the command from the same six
 * values and then applies the base state.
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
	public class CreateSketchEllipseCmd : AbstractSketchingCmd
	{
		#region privateData
		
		/// <summary>
		/// Registers the PrimaryRadius parameter for this command type with two inch distances; the
		/// PrimaryRadius property goes through it.
		/// </summary>
		public static readonly ParameterTemplate<Distance> PrimaryRadiusTemplate
			= ParameterTemplate.Register<Distance>("PrimaryRadius", typeof(CreateSketchEllipseCmd), 1.0.Inches(), 1.0e-5.Inches());

		/// <summary>
		/// Same registration shape as the primary template, under the SecondaryRadius key.
		/// </summary>
		public static readonly ParameterTemplate<Distance> SecondaryRadiusTemplate
			= ParameterTemplate.Register<Distance>("SecondaryRadius", typeof(CreateSketchEllipseCmd), 1.0.Inches(), 1.0e-5.Inches());

		/// <summary>
		/// All three IDs start at -1, but the only constructor overwrites each of them.
		/// </summary>
		int m_centerVertexID		= (int) -1L;
		int m_primaryRadiusVertexID = (int) -1L;
		int m_secondaryRadiusVertexID= (int) -1L;
		Teltazo.SolidsSharp.Core.IwVector3d m_centerPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_primaryRadiusPoint;
		Teltazo.SolidsSharp.Core.IwVector3d m_secondaryRadiusPoint;
 		IwSKCClassType		ourEdgeClassType;

		/// <summary>
		/// Set by ExecuteInternal and reset to null by UndoInternal.
		/// </summary>
		IwCreateSketchEllipseSKO m_createSketchEllipseSKO;
	
		#endregion //privateData
		
		#region publicInterface
		
		public int CenterVertexID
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
		public int PrimaryRadiusVertexID
		{
			get	
			{
				return m_primaryRadiusVertexID;
			}
			set 
			{
				m_primaryRadiusVertexID = value;
			}
		}				
		public int SecondaryRadiusVertexID
		{
			get	
			{
				return m_secondaryRadiusVertexID;
			}
			set 
			{
				m_secondaryRadiusVertexID = value;
			}
		}		
		public Teltazo.SolidsSharp.Core.IwVector3d CenterPoint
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
		public Teltazo.SolidsSharp.Core.IwVector3d PrimaryRadiusPoint
		{
			get 
			{
				return m_primaryRadiusPoint;
			}
			set
			{
				m_primaryRadiusPoint = value;
			}
		}
		public Teltazo.SolidsSharp.Core.IwVector3d SecondaryRadiusPoint
		{
			get 
			{
				return m_secondaryRadiusPoint;
			}
			set
			{
				m_secondaryRadiusPoint = value;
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
		public Distance PrimaryRadius
		{
			get
			{
				return GetValue(PrimaryRadiusTemplate);
			}
			set
			{
				// Values are snapped and truncated by the UI callback before being stored.
				SetValue(PrimaryRadiusTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
			}
		}
	

		[DialogDefaultable]
		public Distance SecondaryRadius
		{
			get
			{
				return GetValue(SecondaryRadiusTemplate);
			}
			set
			{
				// The secondary radius goes through the same snapping as the primary.
				SetValue(SecondaryRadiusTemplate, GlobalFramework.UICallback.SnapAndTruncate(value));
			}
		}	
	
		#endregion //publicInteface
		
		#region ctor&dtor
		
		//******************************************
		//CTOR for this command
		//******************************************
		public CreateSketchEllipseCmd(SketchExecutive executive
		,int startVertexID
		,int xRadiusVertexID
		,int yRadiusVertexID
		,Teltazo.SolidsSharp.Core.IwVector3d startPoint
		,Teltazo.SolidsSharp.Core.IwVector3d xRadiusPoint
		,Teltazo.SolidsSharp.Core.IwVector3d yRadiusPoint)
			: base(executive)									
		{
			// Constructor names map onto fields: start becomes the center, the x radius becomes
			// the primary and the y radius becomes the secondary.
			m_centerVertexID	 = startVertexID;
			m_primaryRadiusVertexID= xRadiusVertexID;
			m_secondaryRadiusVertexID= yRadiusVertexID;
			m_centerPoint=startPoint;
			m_primaryRadiusPoint=xRadiusPoint;
			m_secondaryRadiusPoint=yRadiusPoint;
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
			// Passes the fields in the constructor's order: center, primary, secondary IDs, then
			// the points.
			CreateSketchEllipseCmd clone = new CreateSketchEllipseCmd(SketchExec
			,m_centerVertexID
			,m_primaryRadiusVertexID
			,m_secondaryRadiusVertexID
			,m_centerPoint
			,m_primaryRadiusPoint
			,m_secondaryRadiusPoint);
			// Applied after construction, so base state written here overrides the constructor's
			// settings; the clone has no operation object yet.
			CopyTo(clone);
			return clone;
		}

		#endregion //ctor
 		
		#region CommandPattern
		
		/// <summary>
		/// Always false; this command is never updated in place.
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
			
			// Each execute builds the operation object from the current fields, in the order
			// center, primary, secondary.
			m_createSketchEllipseSKO = new IwCreateSketchEllipseSKO(
				m_centerVertexID 
				,m_primaryRadiusVertexID
				,m_secondaryRadiusVertexID
				,m_centerPoint
				,m_primaryRadiusPoint
				,m_secondaryRadiusPoint);
			
			
			m_createSketchEllipseSKO.ExecuteCommand(sketch);
			
			// Execute reports all operation types changed.
			return new GeomCommandExecutionResult(GeomOperationTypes.All);
		}
		
		
		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			// Undo has to follow an execute, since it reverses the object that execute stored.
			m_createSketchEllipseSKO.Undo(SketchExec.Sketch);
			m_createSketchEllipseSKO = null;
			return GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
		}
				
		#endregion //commandPattern
	}
}
