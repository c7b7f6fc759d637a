/*
 * Holds the parameters shared by analytic face-group commands: an origin made of three snapped
 * distances and a definition type, an axis given as draft and rotation angles, and two selection
 * lists. GetSelectionListNames names the two selection lists, and GetObjectTypesToImport sets what
 * each list may import. Subclasses own the actual surface. They call UpdateOriginFromRelatedFG to
 * move the implicit surface origin onto whatever was picked on a related face group, which then
 * pushes the values back through UpdateCommandFromImplicit. SetDraftAndRotationFromAxis turns an
 * axis vector into the two angle parameters, and the concrete geometry work lives in subclass
 * overrides of ExecuteInternal.
 */
using Avalonia;
using Avalonia.Controls;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
	/// <summary>
	/// Persisted under a versioned contract. Only SelectionList0 and SelectionList1 carry
	/// PersistedField indices here (1 and 2); the other parameters are read and written through
	/// GetValue and SetValue.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.commandmodes.abstractcreateanalyticfacegroupcmd", 1)]
	public class AbstractCreateAnalyticFaceGroupCmd : AbstractDeviationFaceGroupCmd
	{
		#region Parameter definitions
		/// <summary>
		/// Flagged as a UI grouping name for the origin parameters. The setter writes only when the
		/// value differs, so assigning the same value never reaches SetValue.
		/// </summary>
		[Param(Title = "Origin Modification", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		[DialogDefaultable()]
		public bool MoreOptions
		{
			get { return GetValue<bool>(nameof(MoreOptions)); }
			set
			{
				if (MoreOptions != value)
				{
					SetValue(nameof(MoreOptions), value);
				}
			}
		}

		[DistanceParam(DistanceUnits.Relative, Title = "Origin X", Default = 100, Inc = 1)]
		[DialogDefaultable()]
		public Distance OriginX
		{
			get { return GetValue<Distance>(nameof(OriginX)); }
			set
			{
				// The incoming distance goes through IwMath.SnapAndTruncate and is rewrapped, so
				// the stored OriginX can differ slightly from what was assigned.
				// UpdateCommandFromImplicit in the spherical subclass goes through this same
				// setter.
				var xInDefs = IwMath.SnapAndTruncate(value.DistanceInUnits);
				var x = new Distance(xInDefs);
				SetValue(nameof(OriginX), x);
			}
		}

		[DistanceParam(DistanceUnits.Relative, Title = "Origin Y", Default = 100, Inc = 1)]
		[DialogDefaultable()]
		public Distance OriginY
		{
			get { return GetValue<Distance>(nameof(OriginY)); }
			set
			{
				// Same snapping as OriginX, so all three coordinates are stored in the same form.
				var yInDefs = IwMath.SnapAndTruncate(value.DistanceInUnits);
				var y = new Distance(yInDefs);
				SetValue(nameof(OriginY), y);
			}
		}

		[DistanceParam(DistanceUnits.Relative, Title = "Origin Z", Default = 100, Inc = 1)]
		[DialogDefaultable()]
		public Distance OriginZ
		{
			get { return GetValue<Distance>(nameof(OriginZ)); }
			set
			{
				// Same snapping as OriginX and OriginY.
				var zInDefs = IwMath.SnapAndTruncate(value.DistanceInUnits);
				var z = new Distance(zInDefs);
				SetValue(nameof(OriginZ), z);
			}
		}

		/// <summary>
		/// UpdateOriginFromRelatedFG acts only when this is ClosestPointTo; any other value leaves
		/// the origin as the parameters give it.
		/// </summary>
		[Param(Title = "Origin Definition Type:", Default = IwOriginDefinitionType.ClosestPointTo)]
		[DialogDefaultable()]
		public IwOriginDefinitionType OriginDefinition
		{
			get { return GetValue<IwOriginDefinitionType>(nameof(OriginDefinition)); }
			set
			{
				SetValue(nameof(OriginDefinition), value);
			}
		}

		/// <summary>
		/// Persisted as field 1; its control flag is SelectionList0, the list named "Pick New
		/// Origin" at index 0 of GetSelectionListNames.
		/// </summary>
		[Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
		[DialogDefaultable()]
		[field: PersistedField(1)]
		public bool SelectionList0 { get; set; }

		/// <summary>
		/// Grouping header for the axis parameters, with the same write-only-on-change setter as
		/// MoreOptions.
		/// </summary>
		[Param(Title = "Axis Modification", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		[DialogDefaultable()]
		public bool MoreOptions2
		{
			get { return GetValue<bool>(nameof(MoreOptions2)); }
			set
			{
				if (MoreOptions2 != value)
				{
					SetValue(nameof(MoreOptions2), value);
				}
			}
		}

		/// <summary>
		/// Degrees in the range [-180, 180]. SetDraftAndRotationFromAxis writes it as 90 minus the
		/// axis angle from Z.
		/// </summary>
		[AngleParam(AngleUnits.Degrees, Title = "Draft", Default = 1, Min = -180, Max = 180, Inc = 1)]
		[DialogDefaultable()]
		public Angle DraftAngle
		{
			get { return GetValue<Angle>(nameof(DraftAngle)); }
			set
			{
				SetValue(nameof(DraftAngle), value);
			}
		}

		[AngleParam(AngleUnits.Degrees, Title = "Rotation From X", Default = 1, Min = -180, Max = 180, Inc = 1)]
		[DialogDefaultable()]
		public Angle RotationAngle
		{
			get { return GetValue<Angle>(nameof(RotationAngle)); }
			set
			{
				SetValue(nameof(RotationAngle), value);
			}
		}

		[Param(Title = "Axis Definition Type:", Default = IwAxisDefinitionType.MatchSurfaceAxis)]
		[DialogDefaultable()]
		public IwAxisDefinitionType AxisDefinition
		{
			get { return GetValue<IwAxisDefinitionType>(nameof(AxisDefinition)); }
			set
			{
				SetValue(nameof(AxisDefinition), value);
			}
		}

		/// <summary>
		/// Persisted as field 2; its flag is SelectionList1, the list named "Pick New Axis".
		/// </summary>
		[Param(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.SelectionList1)]
		[DialogDefaultable()]
		[field: PersistedField(2)]
		public bool SelectionList1 { get; set; }
		#endregion Parameter definitions

		/// <summary>
		/// Index 0 and index 1 line up with selection lists 0 and 1 and with the two entries
		/// GetObjectTypesToImport returns.
		/// </summary>
		public override IwTArray<string> GetSelectionListNames()
		{
			return new IwTArray<string> { "Pick New Origin", "Pick New Axis" };
		}

		/// <summary>
		/// Returns parallel arrays of two entries, one per selection list. Each list imports
		/// VPGARealBrepObject, with vertices and edges as the pickable sub-objects.
		/// </summary>
		public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
		{
			var filter = new IwTArray<Type>();
			filter.Add(typeof(VPGARealBrepObject));
			filter.Add(typeof(VPGARealBrepObject));

			subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
			var vertexOrEdgeFilter = IwSubObjectFilterType.Vertex | IwSubObjectFilterType.Edge | IwSubObjectFilterType.Vertex;
			subObjectFilterTypes.Add(vertexOrEdgeFilter);
			subObjectFilterTypes.Add(vertexOrEdgeFilter);

			return filter;
		}

		public void UpdateAxisFromRelatedFG()
		{
			var myImplicitSurf = ImplicitSurfaceOfMFG;
			var extSelection = GetExternalSelection(0);
		}

		/// <summary>
		/// Draft is 90 minus the angle between the axis and Z. Z itself gives 90, any horizontal
		/// axis gives 0, and an axis 30 degrees off Z gives 60. Rotation is the counter-clockwise
		/// angle about Z from X to the axis projected onto the XY plane.
		/// </summary>
		public void SetDraftAndRotationFromAxis(IwVector3d axis)
		{
			//first the easy one - get the z angle between:
			var defaultRotaionX = axis.AngleBetweenInDegrees(IwVector3d.UnitZ);
			var draft = 90.0 - defaultRotaionX;
			DraftAngle = new Angle(AngleUnits.Degrees, draft);

			//now rotation around z
			var projected = new IwVector3d();
			IwGeometryUtilities.VectorProjectToPlane(axis, IwVector3d.UnitZ, out projected);
			// A vertical axis projects to a near-zero vector, which has no direction to measure.
			// Rotation is pinned to 0 before the angle call could see it.
			if (projected.Length() < 1e-12)
			{
				RotationAngle = new Angle(AngleUnits.Degrees, 0.0);
				return;
			}

			var rotation = IwVector3d.UnitZ.CCWAngleBetweenInDegrees(IwVector3d.UnitX, projected);
			RotationAngle = new Angle(AngleUnits.Degrees, rotation);
		}

		/// <summary>
		/// Moves the implicit surface origin onto what was picked in selection list 0 of a related
		/// face group. It tries a vertex first, then an edge, then the face group's own surface,
		/// and each branch pushes the result into the parameters via UpdateCommandFromImplicit.
		/// Nothing happens when this execution has no external selection groups.
		/// </summary>
		public void UpdateOriginFromRelatedFG()
		{
			var myImplicitSurf = ImplicitSurfaceOfMFG;
			var extSelection = GetExternalSelection(0);

			//the logic here is that the form on selection command will always populate the imported selection, even if the design
			//appears to be populated in configuration. What can occur, however, is that the selection will get transfered to the other
			//selection list. The GetExternalSelection method only returns the external selection for the current execution anway, so
			//we will use this to determine whether there is work to be done or not.
			var numSelGroups = extSelection.SelectionGroups.Size;

			// Candidates are the "Related FG" named inputs. Only the node whose UniqueGUID matches
			// the first selection group's top-level object is used.
			var graphNodes = GetNamedInputs("Related FG");
			if (numSelGroups > 0 && OriginDefinition == IwOriginDefinitionType.ClosestPointTo)
			{
				var selGroup = extSelection.SelectionGroups.FirstElement;
				var tag = selGroup.SelectionTags.FirstElement;
				foreach (var gn in graphNodes)
				{
					if (gn.UniqueGUID == selGroup.TopLevelObjectUniqueGUID)
					{
						if (gn is VPGAMeshFaceGroupObject selVpga)
						{
							// Applying the selection group makes this object's BrepExec report the
							// picked vertices, edges and faces read just below.
							selVpga.SelectSubObjectsUsingSelectionGroup(selGroup);
							var vertexSels = selVpga.BrepExec.GetSelectedVertices();
							var edgeSels = selVpga.BrepExec.GetSelectedEdges();
							var faceSels = selVpga.BrepExec.GetSelectedFaces();
							if (vertexSels != null && vertexSels.Size > 0)
							{
								// A picked vertex wins: the origin becomes exactly the first
								// vertex's point.
								IwVector3d selPt = vertexSels.FirstElement.Point;
								myImplicitSurf.Origin = selPt;
								UpdateCommandFromImplicit();
								return;
							}

							if (edgeSels != null && edgeSels.Size > 0)
							{
								var edge = edgeSels.FirstElement;
								var closestPt = myImplicitSurf.Origin;
								// Finds the parameter on the first edge closest to the current
								// origin, limited to the edge's interval. The new origin therefore
								// stays on the edge's own span.
								var param = edge.Curve.ClosestPointWithInterval(closestPt, edge.Interval);
								var selPt = new IwVector3d();
								edge.Curve.EvaluatePoint(param, out selPt);
								myImplicitSurf.Origin = selPt;
								UpdateCommandFromImplicit();
								return;
							}

							//our dealing with faces is sufficient as dealt with below - be aware here that dynamic edit may be putting in
							//a point that is off the surface. We want it on the surface - always.


							//if vertices or edge is not chosen - then something on a face group was selected, and we should make sure the point
							//is really on the surface.
							if (selVpga.Parent is AbstractDeviationFaceGroupCmd myParent)
							{
								// Snaps the current origin onto the parent command's explicit
								// surface. DropPoint yields a surface parameter for the point, and
								// EvaluatePoint maps that parameter back to a point on the
								// surface.
								var theFaceGroupSurf = myParent.ImplicitSurfaceOfMFG;
								var currentPt = myImplicitSurf.Origin;
								var param = new IwVector2d();
								theFaceGroupSurf.ExplicitSurface.DropPoint(currentPt, out param);
								var selPt = new IwVector3d();
								theFaceGroupSurf.ExplicitSurface.EvaluatePoint(param, out selPt);
								myImplicitSurf.Origin = selPt;
								UpdateCommandFromImplicit();

							}
						}
					}
				}
			}
		}

		public override bool ShouldEditOnSelection()
		{
			return false;
		}

		/// <summary>
		/// Every analytic face-group command starts with an editable node name.
		/// </summary>
		public AbstractCreateAnalyticFaceGroupCmd(GraphNode parent)
			: base(parent)
		{
			IsNodeNameEditable = true;
		}

		/// <summary>
		/// The base version does no geometry work; concrete commands such as the spherical one
		/// supply their own execution.
		/// </summary>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			IwAssert.Fails();
			return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.All | GeomOperationTypes.None);
		}
	}
}
