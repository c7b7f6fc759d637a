/*
 * Sets up the sketching component: it registers one command mode object per sketch tool, attaches
 * a UIComponentSketch, and routes requests to edit an existing sketch item to the command mode
 * that can reopen it. EditSubObject tests the object against the dimension, constraint, primitive
 * and edge interfaces in that order. It hands the object to a mode looked up by type with
 * FindCommandMode, so every mode it names must already have been registered by CreateCommandModes.
 * Sketch edges that list input primitives are redirected to their first primitive, so editing such
 * an edge goes through the primitive's mode.
 */
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
	public class ComponentSketch : AbstractComponent
	{
		/// <summary>
		/// Command modes are registered before the UI component is created and added to
		/// UIComponents, so the modes exist by the time the component is attached.
		/// </summary>
		public ComponentSketch()
		{
			CreateCommandModes();
			//
			// Create the UIComponent which will manage the UI Fragments
			//
			UIComponentSketch uiComponentSketch = new UIComponentSketch();
			UIComponents.Add(uiComponentSketch);
		}

		/// <summary>
		/// Each tool gets one instance registered here. EditSubObject later finds modes by exact
		/// type, so the edit targets it names rely on being in this list: fillet, angle and
		/// distance dimension edits, point-on, text, the pattern and offset modes, and the four
		/// curve modes.
		/// </summary>
		public void CreateCommandModes()
		{
			RegisterCommandMode(new CreateGeometryFromSectionCmdMode());
			RegisterCommandMode(new VPGACreateSketchCircleCmdMode());
			RegisterCommandMode(new VPGACreateSketchCenterPointRectangleCmdMode());
			RegisterCommandMode(new VPGACreateSketchCornerRectangleCmdMode());
			RegisterCommandMode(new VPGASketchFilletCmdMode());
			RegisterCommandMode(new VPGASketchFitNurbCmdMode());
			RegisterCommandMode(new VPGATrimEdgesCmdMode());
			RegisterCommandMode(new VPGACreateSketchCenterpointArcCmdMode());
			RegisterCommandMode(new VPGACreateSketchThreePointArcCmdMode());
			RegisterCommandMode(new VPGACreateSketchStraightSlotCmdMode());
			RegisterCommandMode(new VPGACreateSketchPolygonCmdMode());
			RegisterCommandMode(new VPGACreateSketchPolyLineCmdMode());
			RegisterCommandMode(new VPGACreateSketchLineCmdMode());
			RegisterCommandMode(new VPGACreateSketchConstructionLineCmdMode());
			RegisterCommandMode(new VPGACreateSketchControlNurbsCmdMode());
			RegisterCommandMode(new VPGACreateSketchInterpolatingNurbsCmdMode());
			RegisterCommandMode(new VPGACreateMeshInterpolatingNurbsCmdMode());
			RegisterCommandMode(new VPGACreateSketchBezierCmdMode());
			RegisterCommandMode(new VPGACreateSketchPointCmdMode());
			RegisterCommandMode(new VPGACreateSketchMirrorVerticesCmdMode());
			RegisterCommandMode(new VPGACreateSketchMirrorEdgesCmdMode());
			RegisterCommandMode(new VPGACreateSketchEllipseCmdMode());
			RegisterCommandMode(new VPGACreateSketchParabolaCmdMode());
			RegisterCommandMode(new VPGACreateSketchConicCmdMode());
			RegisterCommandMode(new VPGACreateSketchLengthConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchDimensionConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchRadiusConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchDiameterConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchLineAngleConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchArcAngleDimensionCmdMode());
			RegisterCommandMode(new VPGACreateSketchPointsOntoEdgeConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchMidPointConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchFixPointConstraintCmdMode());
			RegisterCommandMode(new VPGACreateSketchHorizontalDimensionCmdMode());
			RegisterCommandMode(new VPGACreateSketchVerticalDimensionCmdMode());
			RegisterCommandMode(new VPGAEditSketchAngleDimensionCmdMode());
			RegisterCommandMode(new VPGAEditSketchDistanceDimensionCmdMode());
			RegisterCommandMode(new VPGAEditPointOnCmdMode());
			RegisterCommandMode(new VPGAInsertVerticesIntoEdgeCmdMode());
            RegisterCommandMode(new VPGACreateTextCmdMode());
            RegisterCommandMode(new VPGAEditTextCmdMode());
			RegisterCommandMode(new VPGACreateLinearPatternCmdMode());
			RegisterCommandMode(new VPGACreateCircularPatternCmdMode());
			RegisterCommandMode(new VPGACreateCurvePatternCmdMode());
			RegisterCommandMode(new VPGACreateOffsetCurveCmdMode());
			RegisterCommandMode(new CreateAutoFitCurvesCmdMode());
			RegisterCommandMode(new CreateFitLineCmdMode());
			RegisterCommandMode(new CreateFitArcCmdMode());
			RegisterCommandMode(new CreateFitCircleCmdMode());
		}

		/// <summary>
		/// Dispatches by the interfaces the object implements at run time. An object that matches
		/// none of the cases, or matches an interface but has an unhandled kind, falls through the
		/// later checks and may end with nothing started. A dimension that is neither radial, angle
		/// nor distance is one example.
		/// </summary>
		public override void EditSubObject(object objectToEdit)
		{
			AbsGeometricObject currEditingTransaction = Teltazo.VPGATopLevelObjects.Global.CurrentEditingObject;

			IwSketchDimension dimension = objectToEdit as IwSketchDimension;
			if (dimension != null)
			{
				if (dimension.ConstraintType == IwConstraintType.RadialDimension)
				{
					// There is no UI currently that will create Radius Dimensions (other than fillets). For now, this handles editing a fillet
					FindCommandMode(typeof(VPGASketchFilletCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
				else if (dimension.IsAngleDimension())
				{
					FindCommandMode(typeof(VPGAEditSketchAngleDimensionCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
				else if (dimension.IsDistanceDimension())
				{
					FindCommandMode(typeof(VPGAEditSketchDistanceDimensionCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
			}

			// Only PointOn and PointsCoincident constraints open an edit mode. Unlike the other
			// branches this one has no return, so the primitive and edge checks below still run on
			// the same object.
			IwSketchConstraint constraint = objectToEdit as IwSketchConstraint;
			if (constraint != null)
			{
				if (constraint.ConstraintType == IwConstraintType.PointOn || 
					constraint.ConstraintType == IwConstraintType.PointsCoincident)
				{
					FindCommandMode(typeof(VPGAEditPointOnCmdMode)).StartCommandModeWithSubObject(constraint);
				}
			}

			// Text strings use a dedicated edit mode. Linear, circular and curve pattern
			// primitives and offset primitives reopen the same Create modes that are registered
			// for making them. Any other primitive kind starts nothing here.
			IwSketchPrimitive sketchPrimitive = objectToEdit as IwSketchPrimitive;
            if (sketchPrimitive != null)
            {
				if (sketchPrimitive.PrimitiveType == IwSketchPrimitiveType.TextStringPrimitive)
				{
					FindCommandMode(typeof(VPGAEditTextCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
				else if (sketchPrimitive.PrimitiveType == IwSketchPrimitiveType.LinearPatternPrimitive)
				{
					FindCommandMode(typeof(VPGACreateLinearPatternCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
				else if (sketchPrimitive.PrimitiveType == IwSketchPrimitiveType.CircularPatternPrimitive)
				{
					FindCommandMode(typeof(VPGACreateCircularPatternCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
				else if (sketchPrimitive.PrimitiveType == IwSketchPrimitiveType.CurvePatternPrimitive)
				{
					FindCommandMode(typeof(VPGACreateCurvePatternCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
				else if (sketchPrimitive.PrimitiveType == IwSketchPrimitiveType.OffsetCurvePrimitive)
				{
					FindCommandMode(typeof(VPGACreateOffsetCurveCmdMode)).StartCommandModeWithSubObject(objectToEdit as IwListNode);
					return;
				}
			}
			IwSketchEdge edge = objectToEdit as IwSketchEdge;
			if (edge != null)
			{
				// An edge that lists input reference primitives is routed through the recursive
				// call on its first primitive, which reaches the primitive branch above. For
				// example, if that primitive is a LinearPatternPrimitive,
				// VPGACreateLinearPatternCmdMode is started. Any further primitives in the list
				// are ignored.
				IwTArray<IwSketchPrimitive> primitives = edge.GetInputReferenceObjects<IwSketchPrimitive>();

				// A null or empty list falls through to the edge-type checks below.
				if (primitives != null && primitives.Size > 0)
				{
					EditSubObject(primitives[0]);
					return;
				}
				else if (edge.EdgeType == IwSketchEdgeType.ControlNurbs)
				{
					FindCommandMode(typeof(VPGACreateSketchControlNurbsCmdMode)).StartCommandModeWithSubObject(edge);
				}
				
				// These are separate ifs outside the else chain, but they are reached only when
				// the edge had no input primitives, because that branch returns. An edge has a
				// single EdgeType, so at most one of the four curve modes starts, and other edge
				// types start nothing.
				if (edge.EdgeType == IwSketchEdgeType.Interpolate)
				{
					FindCommandMode(typeof(VPGACreateSketchInterpolatingNurbsCmdMode)).StartCommandModeWithSubObject(edge);
				}
				if (edge.EdgeType == IwSketchEdgeType.MeshInterpolate)
				{
					FindCommandMode(typeof(VPGACreateMeshInterpolatingNurbsCmdMode)).StartCommandModeWithSubObject(edge);
				}
				if (edge.EdgeType == IwSketchEdgeType.Bezier)
				{
					FindCommandMode(typeof(VPGACreateSketchBezierCmdMode)).StartCommandModeWithSubObject(edge);
				}
			}
		}
	}
}
