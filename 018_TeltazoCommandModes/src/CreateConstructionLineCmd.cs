/*
 * Builds or updates one construction line (an axis) as the child of this command, from an origin
 * point and a direction. Origin, axis and size are stored through GetValue/SetValue, and each
 * write is snapped by IwMath.SnapAndTruncate. ExecuteInternal reads the origin from the first
 * selection list and the direction from the second. If the picked sub-object is an arc edge, a
 * face of revolution, or a sketch circle or vertex, ModifyIfCircleCone replaces the direction, and
 * in most of those cases the origin too, with that geometry's placement. The values are written
 * back, read back snapped, and used to place the line; a line created for the first time is sized
 * from DisplaySize and named.
 */
#nullable disable
using System;
using Avalonia.Controls;
using Avalonia.Data;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

namespace Teltazo.CommandModes;

[Serializable]
[PersistedContract("psiw.commandmodes.createconstructionlinecmd", 1)]

public class CreateConstructionLineCmd : AbstractInteractiveBrepCommand
{
	
		[DistanceParam(DistanceUnits.Relative, TabOrder=1, Title = "Origin X", Default = 0.0, Inc=1.0)]
		[DialogDefaultable]
		public Distance	OriginX { 
		     get { return GetValue<Distance>("OriginX"); }
		     // The setter snaps the value, so what is read back can differ from what was assigned;
		     // GetOrigin therefore returns snapped coordinates.
		     set { SetValue("OriginX", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		[DistanceParam(DistanceUnits.Relative, TabOrder=2, Title = "Origin Y", Default = 0.0, Inc=1.0)]
		[DialogDefaultable]
		public Distance	OriginY { 
		     get { return GetValue<Distance>("OriginY"); }
		     set { SetValue("OriginY", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		[DistanceParam(DistanceUnits.Relative, TabOrder=3, Title = "Origin Z", Default = 0.0, Inc=1.0)]
		[DialogDefaultable]
		public Distance	OriginZ { 
		     get { return GetValue<Distance>("OriginZ"); }
		     set { SetValue("OriginZ", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		/// <summary>
		/// Used only when the line is first created, so changing it later does not resize an
		/// existing line.
		/// </summary>
		[DistanceParam(DistanceUnits.Relative, TabOrder=3, Title = "Display Size", Default = 100.0, Inc=1.0)]
		[DialogDefaultable]
		public Distance	DisplaySize { 
		     get { return GetValue<Distance>("DisplaySize"); }
		     set { SetValue("DisplaySize", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		[Param(Title = "Origin Definition Type:", Default = IwOriginDefinitionType.ClosestPointTo)]
		[DialogDefaultable]
		public IwOriginDefinitionType OriginDefinition { 
		     get { return GetValue<IwOriginDefinitionType>("OriginDefinition"); }
		     set { SetValue("OriginDefinition", value); }
		}

		/// <summary>
		/// Unlike the distance parameters, this flag is a plain auto-property persisted as field 1,
		/// not stored through SetValue.
		/// </summary>
		[Param(Title = "SelectionList0", ControlFlags = ParameterControlTypes.SelectionList0, Default = false)]
		[DialogDefaultable]
		[field: PersistedField(1)] public bool SelectionList0  { get; set;}
	
		/// <summary>
		/// The axis components are read-only in the dialog and are filled by SetAxis during
		/// execution; the defaults give the direction (0, 0, 1).
		/// </summary>
		[DistanceParam(DistanceUnits.Relative, Title = "Axis X", Default = 0.0, Inc=1.0, ControlFlags=ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance	AxisX { 
		     get { return GetValue<Distance>("AxisX"); }
		     set { SetValue("AxisX", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		[DistanceParam(DistanceUnits.Relative, Title = "Axis Y", Default = 0.0, Inc=1.0, ControlFlags=ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance	AxisY { 
		     get { return GetValue<Distance>("AxisY"); }
		     set { SetValue("AxisY", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		[DistanceParam(DistanceUnits.Relative, Title = "Axis Z", Default = 1.0, Inc=1.0, ControlFlags=ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance	AxisZ { 
		     get { return GetValue<Distance>("AxisZ"); }
		     set { SetValue("AxisZ", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
		}
	
		[Param(Title = "Axis Definition Type:", Default = IwAxisDefinitionType.ParallelToEdge)]
		[DialogDefaultable]
		public IwAxisDefinitionType AxisDefinition { 
		     get { return GetValue<IwAxisDefinitionType>("AxisDefinition"); }
		     set { SetValue("AxisDefinition", value); }
		}

		[Param(Title = "SelectionList1", ControlFlags = ParameterControlTypes.SelectionList2, Default = false)]
		[DialogDefaultable]
		[field: PersistedField(2)] public bool SelectionList1  { get; set;}

	public static string GetToolTip()
	{
		return "Create a Construction Axis";
	}

	public static string GetCommandName()
	{
		return "Create Axis";
	}

	public static string GetURI24Resource()
	{
		return "avares://PowerSurfacingStudio/Resources/Brep/Axis_24.png";
	}

	public static string GetURI32Resource()
	{
		return "avares://PowerSurfacingStudio/Resources/Brep/Axis_32.png";
	}

	public override string GetTypeName()
	{
		return GetCommandName();
	}

	public override Uri GetURI()
	{
		return new(GetURI24Resource());
	}

	public CreateConstructionLineCmd(GraphNode parent) : base(parent)
	{
		ExternalSelection ??= new ExternalSelectionsList();
		ExternalSelection2 ??= new ExternalSelectionsList();
		IsCollapsedInTree = true;
	}

	public override IwTArray<string> GetSelectionListNames()
	{
		return
		[
			"Pick New Origin",
			"Pick New Axis"
		];
	}

	/// <summary>
	/// Each of the three importable types gets its own filter in the same order, and every filter
	/// allows faces, edges and vertices to be picked.
	/// </summary>
	public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
	{
		var extractTypes = new IwTArray<Type>
		{
			typeof(VPGARealBrepObject),
			typeof(VPGASketchObject),
			typeof(VPGAConstructionPlane)
		};
		subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
		var sfArrow = IwSubObjectFilterType.Face | IwSubObjectFilterType.Edge | IwSubObjectFilterType.Vertex;
		subObjectFilterTypes.Add(sfArrow);
		subObjectFilterTypes.Add(sfArrow);
		subObjectFilterTypes.Add(sfArrow);
		return extractTypes;
			
	}

	/// <summary>
	/// The vector is returned as stored, not normalized; ExecuteInternal unitizes its own copy.
	/// </summary>
	public IwVector3d GetAxis() { return new IwVector3d(AxisX.DistanceInUnits, AxisY.DistanceInUnits, AxisZ.DistanceInUnits); }
	public void SetAxis(IwVector3d xAxis) 
	{ 
		AxisX = new Distance(xAxis.x);
		AxisY = new Distance(xAxis.y);
		AxisZ = new Distance(xAxis.z);
	}		
	public void SetOrigin(IwVector3d xAxis) 
	{ 
		OriginX = new Distance(xAxis.x);
		OriginY = new Distance(xAxis.y);
		OriginZ = new Distance(xAxis.z);
	}		
	public IwVector3d GetOrigin() { return new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits); }
	
	/// <summary>
	/// Each ref value is overwritten only when the object and sub-object match a case below;
	/// otherwise, and when geomObject is null, the caller's values stay unchanged.
	/// </summary>
	public static void ModifyIfCircleCone(GraphNode geomObject, IIdentifiable subObject, ref IwVector3d point, ref IwVector3d axis, ref IwVector3d xaxis)
	{
		if (geomObject == null)
		{
			return;
		}
		if (geomObject is VPGABrepObject brepObject)
		{
			if (subObject is IwEdge edge)
			{
				var c3 = new IwAxis2Placement(true);
				// IsArc fills c3 with the arc's placement; origin, normal and X direction are then
				// mapped to world space through the Brep's NodePlacement.
				if (edge.Curve.IsArc(10, edge.Tolerance, ref c3, out _, out _, out _))
				{
					point = brepObject.NodePlacement.TransformPoint(c3.Origin);
					axis = brepObject.NodePlacement.TransformVector(c3.ZAxis);
					axis.Unitize();
					xaxis = brepObject.NodePlacement.TransformVector(c3.XAxis);
					xaxis.Unitize();
				}
			}
			if (subObject is IwFace face)
			{
				// A surface of revolution contributes its own placement, so the axis becomes the
				// revolution axis.
				if (face.Surface is IwBSSurfOfRevolution revSurface)
				{
					point = brepObject.NodePlacement.TransformPoint(revSurface.Position.Origin);
					axis = brepObject.NodePlacement.TransformVector(revSurface.Position.ZAxis);
					axis.Unitize();
					xaxis = brepObject.NodePlacement.TransformVector(revSurface.Position.XAxis);
					xaxis.Unitize();
				}
			}
		}
		if (geomObject is VPGASketchObject sketchObject)
		{
			if (subObject is IwSketchEdge edge && edge.IsCircleOrArc)
			{
				var pCenter = edge.CenterOfCircleOrArc; 
				var curve = edge.Curve;

				var placement = new IwAxis2Placement(true);
				// Sketch geometry is local to the sketch, so the arc placement is mapped through
				// the sketch plane rather than a node placement.
				if (curve.IsArc(10, IwMath.ZeroTolerance, ref placement, out _, out _, out _))
				{
					point = sketchObject.Sketch.SketchPlane.TransformPoint(placement.Origin);
					axis = sketchObject.Sketch.SketchPlane.TransformVector(placement.ZAxis);
					axis.Unitize();
					xaxis = sketchObject.Sketch.SketchPlane.TransformVector(placement.XAxis);
					xaxis.Unitize();
				}
			}
			// For a vertex only the directions change, taken from the sketch plane's Z and X axes;
			// point keeps its incoming value.
			if (subObject is IwSketchVertex vertex)
			{
				var pCenter = vertex.Point;
				axis = sketchObject.Sketch.SketchPlane.ZAxis; 
				axis.Unitize();
				xaxis = sketchObject.Sketch.SketchPlane.XAxis;
				xaxis.Unitize();
			}
		}
	}

	protected override GeomCommandExecutionResult ExecuteInternal()
	{
		// Property change notifications stay off while SetOrigin and SetAxis rewrite parameters,
		// and are turned back on after the final writes.
		DisablePropertyChangeNotification = true;
		AbsGeometricObject? updateObject = null;
		var retrieveSubObjects = new IwTArray<IIdentifiable>();
		var origin = IwVector3d.Zero;
		// Besides the point, this fills updateObject and retrieveSubObjects with what was picked;
		// those feed the circle and cone refinement below.
		if (ExternalSelectionTools.CanConvertExternalSelectionToPoint(ExternalSelection, out origin, out updateObject, retrieveSubObjects))
		{
			SetOrigin(origin);
		}
		else
		{
			IwAssert.Fails();
		}
		// When the second list gives no vectors, the stored axis parameters are kept and used as
		// the direction; errMsg is written to the status in both cases.
		if (ExternalSelectionTools.CanConvertExternalSelectionToVectors(ExternalSelection2, out var newZVector, out var newXVector, out var errMsg))
		{
			SetAxis(newZVector);
		}
		else
		{
			newZVector = GetAxis();
		}
		ExternalSelection2Status = errMsg;
	
		// Refinement uses only the first picked sub-object, and its result overrides both the
		// origin and the axis set above.
		if (retrieveSubObjects.Size > 0)
		{
			ModifyIfCircleCone(updateObject, retrieveSubObjects.FirstElement, ref origin, ref newZVector, ref newXVector);
			SetOrigin(origin);
			SetAxis(newZVector);
		}
		DisablePropertyChangeNotification = false;
		// Reading the parameters back places the line with the same snapped numbers the parameters
		// hold.
		var buildOrigin = GetOrigin();
		var zAxis = GetAxis(); 
		zAxis.Unitize();

		var constructionPlane = new IwAxis2Placement(buildOrigin, zAxis);
		// When updates are disabled, the parameters are still recomputed above but the child line
		// is left untouched.
		if (!DisableCommandUpdateMethod)
		{
			// At most one line child is expected; an existing one is reused so its identity
			// persists across runs.
			var constructionLine = GetSingleChild<VPGAConstructionLine>();
			var isNewLine = constructionLine == null;
			if (constructionLine == null)
			{
				// The range is centered on the origin, for example the default size 100 gives -50
				// to 50 along the axis.
				var range = new IwExtent1d((-DisplaySize.DistanceInUnits/2), (DisplaySize.DistanceInUnits / 2));
				constructionLine = new VPGAConstructionLine(this, "Con Line", constructionPlane, range);				
			}
			// Placement is reapplied on every run, so an existing line follows new origin or axis
			// values.
			constructionLine.NodePlacement = constructionPlane;
			// The command and its line share one name, assigned when the line is first created.
			if (isNewLine)
			{
				Name = Global.OpenContext.GetUniqueName("Axis");
				constructionLine.Name = Name;
			}
			// The line is not moveable on its own; its position comes only from this command's
			// parameters.
			constructionLine.IsMoveable = false;
			IsNodeVisible = true;
			IsNodeNameEditable = true;
			constructionLine.IsNodeNameEditable = true;
			constructionLine.IsNodeVisible = true;
			constructionLine.Invalidate(ValidationTypes.None | ValidationTypes.None);
			constructionLine.Invalidate(ValidationTypes.None);
		}
		return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.None | GeomOperationTypes.None);
	}
}
