/*
 * Builds a primitive solid from a brep that subclasses supply through GetPrimitiveBrep, and keeps
 * its placement, fillet and post-creation settings as dialog parameters. GetPrimitivePlacement
 * copies three external selection lists into the Origin, Axis and Start parameters and builds a
 * local frame from the stored values. PostProcessPrimitiveFillets rounds the brep's non-seam edges
 * at FilletRadius. ExecuteInternal and GetBrepAfterMirrorAndFIlletInLocalSpace both rebuild a
 * fresh primitive if rounding fails. ExecuteInternal then runs the post-creation operation and
 * gives the outcome to the part's result brep, while SetActiveExternalSelection moves the part's
 * temporary rollback around this command during picking.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.ObjectLevel;

namespace Teltazo.CommandModes
{
	/// <summary>
	/// AbstractPrimitiveCmd - abstract parent of used to create new primitive and sketch commands
	/// </summary>
	[PersistedContract("psiw.commandmodes.abstractprimitivecmd", 1)]
	public abstract class AbstractPrimitiveCmd : AbstractInteractiveBrepCommand
	{
		/// <summary>
		/// Callers dispose a failed brep and call this again for a replacement, so each call must
		/// return a new object. A null result makes GetBrepAfterMirrorAndFIlletInLocalSpace return
		/// null.
		/// </summary>
		public abstract IwBrep GetPrimitiveBrep();

		#region Command Param properties
		[Param(Title = "Operation:", Default = IwPostCreationOperation.NoOperations)]
		[DialogDefaultable]
		public override IwPostCreationOperation PostCreationOperation
		{
			get
			{
				return GetValue<IwPostCreationOperation>("PostCreationOperation");
			}
			set
			{
				SetValue("PostCreationOperation", value);
				GlobalCore.UICallback.RefreshObjectViewer(); // so the objects selection list can be update, if it's currently being shown
			}
		}



		[Param(Title = "Capture Constraints (U)", Default = false)]
		[DialogDefaultable]
		public bool CaptureConstraints
		{
			get
			{
				return GetValue<bool>("CaptureConstraints");
			}
			set
			{
				// Acts only on a real change, so setting the current value again does not clear
				// any selections.
				if (CaptureConstraints != value)
				{
					SetValue("CaptureConstraints", value); // external selection list enabling/disabling needs this first

					if (!value) // Assume first is active UNLESS constraints are captured
					{
						// Turning capture off empties every external selection list and then
						// refreshes the command's lists, so picked origin, axis and start
						// references are discarded.
						ClearAllExternalSelectionLists();
						UpdateAllCommandSelectionLists();
					}
				}
			}
		}

		/// <summary>
		/// Unlike the other parameters, the three SelectionList flags are auto-properties backed by
		/// persisted fields 1 to 3. Their control flags bind them to selection list controls 0, 1
		/// and 2.
		/// </summary>
		[Param(Title = "SelectionList0", Default = false, ControlFlags = ParameterControlTypes.SelectionList0)]
		[DialogDefaultable]
		[field: PersistedField(1)]
		public bool SelectionList0 { get; set; }

		[Param(Title = "SelectionList1", Default = false, ControlFlags = ParameterControlTypes.SelectionList1)]
		[DialogDefaultable]
		[field: PersistedField(2)]
		public bool SelectionList1 { get; set; }

		[Param(Title = "SelectionList2", Default = false, ControlFlags = ParameterControlTypes.SelectionList2)]
		[DialogDefaultable]
		[field: PersistedField(3)]
		public bool SelectionList2 { get; set; }

		#region Origin Modification Params

		/// <summary>
		/// The NameOfUIGrouping flag makes this the heading of the origin group in the dialog. The
		/// setter writes only when the value changes.
		/// </summary>
		[Param(Title = "Origin Modification", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		[DialogDefaultable]
		public bool MoreOptions
		{
			get
			{
				return GetValue<bool>("MoreOptions");
			}
			set
			{
				if (MoreOptions != value)
				{
					SetValue("MoreOptions", value);
				}
			}
		}

		/// <summary>
		/// Origin coordinates are written by SetOrigin from a picked point and read back by
		/// GetPrimitivePlacement as the frame origin.
		/// </summary>
		[DistanceParam(DistanceUnits.Inches, Title = "Origin X", Default = 0.0, Inc = 1.0)]
		[DialogDefaultable]
		public Distance OriginX
		{
			get
			{
				return GetValue<Distance>("OriginX");
			}
			set
			{
				// The value passes through IwMath.SnapAndTruncate before storage, so a later get
				// may differ from what was set. Every distance setter in this class follows the
				// same pattern.
				double d = value.DistanceInUnits;
				SetValue("OriginX", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[DistanceParam(DistanceUnits.Inches, Title = "Origin Y", Default = 0.0, Inc = 1.0)]
		[DialogDefaultable]
		public Distance OriginY
		{
			get
			{
				return GetValue<Distance>("OriginY");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("OriginY", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[DistanceParam(DistanceUnits.Inches, Title = "Origin Z", Default = 0.0, Inc = 1.0)]
		[DialogDefaultable]
		public Distance OriginZ
		{
			get
			{
				return GetValue<Distance>("OriginZ");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("OriginZ", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[Param(Title = "Origin Definition Type:", Default = IwOriginDefinitionType.ClosestPointTo)]
		[DialogDefaultable]
		public IwOriginDefinitionType OriginDefinition
		{
			get
			{
				return GetValue<IwOriginDefinitionType>("OriginDefinition");
			}
			set
			{
				SetValue("OriginDefinition", value);
			}
		}

		#endregion

		#region Axis Modification Params

		[Param(Title = "Axis Modification", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		[DialogDefaultable]
		public bool AxisOptions
		{
			get
			{
				return GetValue<bool>("AxisOptions");
			}
			set
			{
				if (AxisOptions != value)
				{
					SetValue("AxisOptions", value);
				}
			}
		}

		/// <summary>
		/// Axis components are read-only in the dialog and default to (0,0,1). Only the second
		/// selection list changes them, through SetAxis. GetPrimitivePlacement unitizes the vector,
		/// so only its direction affects the frame.
		/// </summary>
		[DistanceParam(DistanceUnits.Inches, Title = "Axis X", Default = 0.0, Inc = 1.0, ControlFlags = ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance AxisX
		{
			get
			{
				return GetValue<Distance>("AxisX");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("AxisX", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[DistanceParam(DistanceUnits.Inches, Title = "Axis Y", Default = 0.0, Inc = 1.0, ControlFlags = ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance AxisY
		{
			get
			{
				return GetValue<Distance>("AxisY");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("AxisY", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[DistanceParam(DistanceUnits.Inches, Title = "Axis Z", Default = 1.0, Inc = 1.0, ControlFlags = ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance AxisZ
		{
			get
			{
				return GetValue<Distance>("AxisZ");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("AxisZ", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[Param(Title = "Axis Definition Type:", Default = IwAxisDefinitionType.ParallelToEdge)]
		[DialogDefaultable]
		public IwAxisDefinitionType AxisDefinition
		{
			get
			{
				return GetValue<IwAxisDefinitionType>("AxisDefinition");
			}
			set
			{
				SetValue("AxisDefinition", value);
			}
		}

		#endregion

		#region Start Direction Modification Params

		[Param(Title = "Start Direction Modification", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		[DialogDefaultable]
		public bool StartDirectionOptions
		{
			get
			{
				return GetValue<bool>("StartDirectionOptions");
			}
			set
			{
				if (StartDirectionOptions != value)
				{
					SetValue("StartDirectionOptions", value);
				}
			}
		}

		/// <summary>
		/// The start direction defaults to (1,0,0) and is read-only in the dialog. The second or
		/// third selection list writes it. GetPrimitivePlacement removes its component along the
		/// axis, so a start vector parallel to the axis projects to zero.
		/// </summary>
		[DistanceParam(DistanceUnits.Inches, Title = "Start X", Default = 1.0, Inc = 1.0, ControlFlags = ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance StartX
		{
			get
			{
				return GetValue<Distance>("StartX");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("StartX", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[DistanceParam(DistanceUnits.Inches, Title = "Start Y", Default = 0.0, Inc = 1.0, ControlFlags = ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance StartY
		{
			get
			{
				return GetValue<Distance>("StartY");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("StartY", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[DistanceParam(DistanceUnits.Inches, Title = "Start Z", Default = 0.0, Inc = 1.0, ControlFlags = ParameterControlTypes.ReadOnly)]
		[DialogDefaultable]
		public Distance StartZ
		{
			get
			{
				return GetValue<Distance>("StartZ");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("StartZ", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		[Param(Title = "Start Definition Type:", Default = IwAxisDefinitionType.ParallelToEdge)]
		[DialogDefaultable]
		public IwAxisDefinitionType StartDefinition
		{
			get
			{
				return GetValue<IwAxisDefinitionType>("StartDefinition");
			}
			set
			{
				SetValue("StartDefinition", value);
			}
		}

		#endregion

		#region Fillet Parameters

		[Param(Title = "Filleting Options", Default = false, ControlFlags = ParameterControlTypes.NameOfUIGrouping)]
		[DialogDefaultable]
		public bool FilletOptions
		{
			get
			{
				return GetValue<bool>("FilletOptions");
			}
			set
			{
				if (FilletOptions != value)
				{
					SetValue("FilletOptions", value);
				}
			}
		}

		/// <summary>
		/// The default of zero, or any value that is not positive, makes
		/// PostProcessPrimitiveFillets leave the brep unrounded.
		/// </summary>
		[DistanceParam(DistanceUnits.Inches, Title = "Fillet Radius", Default = 0.0, Inc = 1.0)]
		[DialogDefaultable]
		public Distance FilletRadius
		{
			get
			{
				return GetValue<Distance>("FilletRadius");
			}
			set
			{
				double d = value.DistanceInUnits;
				SetValue("FilletRadius", new Distance(IwMath.SnapAndTruncate(d)));
			}
		}

		/// <summary>
		/// Copied into the fillet group's CrossSectionType when edges are rounded.
		/// </summary>
		[Param(Title = "Fillet Profile Type:", Default = default(FilletCrossSectionType))]
		[DialogDefaultable]
		public FilletCrossSectionType FilletProfileType
		{
			get { return GetValue<FilletCrossSectionType>("FilletProfileType"); }
			set { SetValue("FilletProfileType", value); }
		}

		#endregion

		#endregion

		#region DynamicCommand Overrides

		/// <summary>
		/// A non-negative index starts picking into that list. It turns on dynamic placement,
		/// discards the list's earlier pick, sets the temporary rollback above this command and
		/// hides the result brep. A negative index sets the rollback below this command and shows
		/// both nodes. In both cases the existing rollback is removed first, and the base call
		/// comes last.
		/// </summary>
		public override void SetActiveExternalSelection(int listIndex, bool onlySetIndex = false)
		{
			if (listIndex >= 0)
			{
				DynamicPlacementMode = true;
				GetExternalSelection(listIndex).Clear();

				OwningPart.RollBackRemove();
				OwningPart.SetTemporaryRollbackAboveCommand(this);

				IsNodeVisible = true;
				ResultingPartBrep.IsNodeVisible = false;
			}
			else
			{
				OwningPart.RollBackRemove();
				OwningPart.SetTemporaryRollbackBelowCommand(this);

				IsNodeVisible = true;
				ResultingPartBrep.IsNodeVisible = true;
			}

			base.SetActiveExternalSelection(listIndex, onlySetIndex);
		}

		/// <summary>
		/// Rounds the brep in place using one constant-radius group built from FilletRadius and
		/// FilletProfileType and tagged with this command's GUID. It returns IW_SUCCESS untouched
		/// when the radius is not positive, and returns Error when RoundBrepEdges fails. On failure
		/// the IDs have already been regenerated, so callers dispose the brep and rebuild it.
		/// </summary>
		public IwStatus PostProcessPrimitiveFillets(IwBrep brep)
		{
			if (FilletRadius.DistanceInUnits > 0.0)
			{
				IwVector3d edgeMidpoint = default(IwVector3d);

				// ensure the brep has unique ids before calling Unique ID functions.
				brep.IDMappersGenerateUniqueIDs();

				// There is only one group. filletGroupIndex reads the size before Add, so it is 0,
				// and it is passed by ref to each AddEdgeUniqueNew call.
				IwTArray<CFilletGroup> filletGroupArray = new IwTArray<CFilletGroup>();
				CFilletGroup filletGroup = new CFilletGroup();
				filletGroup.TopLevelCommandGuid = UniqueGUID;
				int filletGroupIndex = filletGroupArray.Size;
				filletGroupArray.Add(filletGroup);

				filletGroup.CrossSectionType = FilletProfileType;
				filletGroup.Radii = new IwTArray<double>();
				filletGroup.Radii.Add(FilletRadius.DistanceInUnits);
				filletGroup.SolverType = FilletShapeType.ConstantRadius;
				filletGroup.Active = true;

				IwTArray<IwEdge> edgesToFillet = brep.GetEdges();

				IwTArray<IwEdge> edgesToFillet2 = new IwTArray<IwEdge>();
				foreach (IwEdge edge in edgesToFillet)
				{
					// Seam edges are skipped. Each other edge is registered using its unique id as
					// both id arguments, with Forward orientation, and with the point at parameter
					// 0.5 as its reference point.
					if (!edge.IsSeamEdge())
					{
						edgesToFillet2.Add(edge);
						edge.EvaluatePoint(0.5, out edgeMidpoint);
						IwFilletInterface.AddEdgeUniqueNew(brep, edge.UniqueId, edge.UniqueId, IwOrientationType.Forward,
																filletGroupArray, ref filletGroupIndex, 0, 1.0, edgeMidpoint);
					}
				}

				// Perform face rounding/fillet operation
				if (IwFilletInterface.RoundBrepEdges(brep, false, false, filletGroupArray, 0, filletGroupArray.Size,
								3, false, false, null) != IwStatus.IW_SUCCESS)
				{
					// Rounding failure is reported through IwAssert, and the brep is not restored
					// here.
					IwAssert.Message("Unknown Fillet Error");
					return IwStatus.Error;
				}

				// Regenerated again so that faces and edges created by rounding also get unique
				// ids.
				brep.IDMappersGenerateUniqueIDs();
			}
			return IwStatus.IW_SUCCESS;
		}

		/// <summary>
		/// Gets the axis.
		/// </summary>
		/// <returns>IwVector3d.</returns>
		public IwVector3d GetAxis()
		{
			// Returns the raw stored components without unitizing them, unlike the axis used in
			// GetPrimitivePlacement.
			return new IwVector3d(AxisX.DistanceInUnits, AxisY.DistanceInUnits, AxisZ.DistanceInUnits);
		}
		/// <summary>
		/// Gets the x axis.
		/// </summary>
		/// <returns>IwVector3d.</returns>
		public IwVector3d GetXAxis()
		{
			// Returns the stored start direction as is, without the projection that
			// GetPrimitivePlacement applies.
			return new IwVector3d(StartX.DistanceInUnits, StartY.DistanceInUnits, StartZ.DistanceInUnits);
		}

		/// <summary>
		/// Sets the start direction.
		/// </summary>
		/// <param name="xAxis">The x axis.</param>
		public void SetStartDirection(IwVector3d xAxis)
		{
			// Each component goes through its property setter, so it is snapped and truncated
			// before storage.
			StartX = new Distance(xAxis.x);
			StartY = new Distance(xAxis.y);
			StartZ = new Distance(xAxis.z);
		}
		/// <summary>
		/// Sets the axis.
		/// </summary>
		/// <param name="xAxis">The x axis.</param>
		public void SetAxis(IwVector3d xAxis)
		{
			AxisX = new Distance(xAxis.x);
			AxisY = new Distance(xAxis.y);
			AxisZ = new Distance(xAxis.z);
		}

		/// <summary>
		/// Sets the origin.
		/// </summary>
		/// <param name="xAxis">The x axis.</param>
		public void SetOrigin(IwVector3d xAxis)
		{
			// The same setter snapping applies to each origin coordinate.
			OriginX = new Distance(xAxis.x);
			OriginY = new Distance(xAxis.y);
			OriginZ = new Distance(xAxis.z);
		}

		/// <summary>
		/// Gets the origin.
		/// </summary>
		/// <returns>IwVector3d.</returns>
		public IwVector3d GetOrigin()
		{
			return new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="AbstractPrimitiveCmd" /> class.
		/// </summary>
		/// <param name="parent">The parent.</param>
		public AbstractPrimitiveCmd(GraphNode parent) : base(parent)
		{
			// Creates any of the three selection lists the base left null, so
			// GetPrimitivePlacement can read them directly. The node starts collapsed in the tree.
			if (ExternalSelection == null)
			{
				ExternalSelection = new ExternalSelectionsList();
			}

			if (ExternalSelection2 == null)
			{
				ExternalSelection2 = new ExternalSelectionsList();
			}

			if (ExternalSelection3 == null)
			{
				ExternalSelection3 = new ExternalSelectionsList();
			}

			base.IsCollapsedInTree = true;
		}

		/// <summary>
		/// The order matches how GetPrimitivePlacement reads the lists: ExternalSelection gives the
		/// origin, ExternalSelection2 the axis and ExternalSelection3 the start direction.
		/// </summary>
		public override IwTArray<string> GetSelectionListNames()
		{
			return new IwTArray<string>
			{
				"Pick New Origin",
				"Pick New Axis",
				"Pick New Start Direction"
			};
		}

		/// <summary>
		/// Adds one filter entry for each of the three selection lists, and each entry allows
		/// vertex, edge or face picks on brep, sketch or construction-plane objects.
		/// </summary>
		public override IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
		{
			var ret = new IwTArray<Type>();
			ret.Add(typeof(VPGARealBrepObject));
			ret.Add(typeof(VPGASketchObject));
			ret.Add(typeof(VPGAConstructionPlane));

			subObjectFilterTypes = new IwTArray<IwSubObjectFilterType>();
			var filterTypes = IwSubObjectFilterType.Vertex | IwSubObjectFilterType.Edge | IwSubObjectFilterType.Face;
			subObjectFilterTypes.Add(filterTypes);
			subObjectFilterTypes.Add(filterTypes);
			subObjectFilterTypes.Add(filterTypes);

			return ret;
		}

		/// <summary>
		/// The dynamic preview uses the bare primitive, with no fillets or post-creation
		/// operations.
		/// </summary>
		public override IwBrep GetDynamicBrepInLocalSpace()
		{
			return GetPrimitiveBrep();
		}

		/// <summary>
		/// Property change notification stays off while picked selections are written into the
		/// parameters. It is turned back on before the frame is built from the stored values.
		/// </summary>
		public virtual IwAxis2Placement GetPrimitivePlacement()
		{
			DisablePropertyChangeNotification = true;
			IwTArray<IIdentifiable> resultList = new IwTArray<IIdentifiable>();

			IwVector3d origin = default(IwVector3d);
			AbsGeometricObject neighbor = null;
			// The origin changes only if the first list converts to a point; otherwise the stored
			// origin is kept.
			if (ExternalSelectionTools.CanConvertExternalSelectionToPoint(ExternalSelection, out origin, out neighbor, resultList))
			{
				SetOrigin(origin);
			}

			IwVector3d axis = default(IwVector3d);
			IwVector3d startDirection = default(IwVector3d);
			string statusText = null;
			// The second list supplies both the axis and a start direction. Its status text is
			// stored even when conversion fails.
			if (ExternalSelectionTools.CanConvertExternalSelectionToVectors(ExternalSelection2, out axis, out startDirection, out statusText))
			{
				SetAxis(axis);
				SetStartDirection(startDirection);
			}

			ExternalSelection2Status = statusText;

			IwVector3d x = default(IwVector3d);
			IwVector3d secondDirection = default(IwVector3d);
			string failureReason = null;
			// The third list runs after the second, so a start direction picked here overrides the
			// one derived from the axis pick.
			if (ExternalSelectionTools.CanConvertExternalSelectionToVectors(ExternalSelection3, out x, out secondDirection, out failureReason))
				SetStartDirection(x);
			ExternalSelection3Status = failureReason;

			DisablePropertyChangeNotification = false;

			//reference axis
			var origin2 = new IwVector3d(OriginX.DistanceInUnits, OriginY.DistanceInUnits, OriginZ.DistanceInUnits);
			// Only the axis is unitized before use, and the start vector is normalized after
			// projection.
			var axis2 = new IwVector3d(AxisX.DistanceInUnits, AxisY.DistanceInUnits, AxisZ.DistanceInUnits);
			axis2.Unitize();
			var start2 = new IwVector3d(StartX.DistanceInUnits, StartY.DistanceInUnits, StartZ.DistanceInUnits);

			var y = axis2 * start2;
			y.Unitize();

			var x2 = default(IwVector3d);
			// Projects the start vector into the plane normal to the axis. For example, axis
			// (0,0,2) unitizes to (0,0,1), and start (1,0,1) projects to (1,0,0), which becomes
			// x2.
			IwGeometryUtilities.VectorProjectToPlane(start2, axis2, out x2);
			x2.Unitize();

			// The frame is built from the origin, the projected start direction and y. The axis
			// vector itself is not passed in.
			var localTransform = new IwAxis2Placement(origin2, x2, y);

			return localTransform;
		}
		/// <summary>
		/// By default this recomputes the same placement.
		/// </summary>
		public virtual IwAxis2Placement GetPrimitivePlacementAfterPositioning()
		{
			return GetPrimitivePlacement();
		}

		/// <summary>
		/// Identity, which matches the identity world transform that ExecuteInternal sets on the
		/// result brep.
		/// </summary>
		public override IwMatrix BooleanOperandToWorldTransform => AssemblyTransforms.Identity;
		#endregion
		/// <summary>
		/// Returns the filleted primitive, or a fresh unfilleted one if rounding fails, or null if
		/// no primitive could be built.
		/// </summary>
		public override IwBrep GetBrepAfterMirrorAndFIlletInLocalSpace()
		{
			IwBrep b1 = GetPrimitiveBrep();

			// if we failed to get a brep above, give up and return null
			if (b1 == null)
			{
				return null;
			}

			try
			{
				// fillet the brep before mirroring/boolean operations...
				if (PostProcessPrimitiveFillets(b1) != IwStatus.IW_SUCCESS)
				{
					b1.Dispose();
					b1 = GetPrimitiveBrep();
				}

				return b1;
			}
			catch
			{
				// On any exception the brep this method holds is disposed before the rethrow.
				b1?.Dispose();
				throw;
			}
		}

		#region GeometricCommand Members

		/// <summary>
		/// Executes the internal.
		/// </summary>
		/// <returns>GeomCommandExecutionResult.</returns>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			// Stays null in dynamic mode, so the temporary object below then gets a freshly built
			// unfilleted primitive.
			IwBrep unfilletedBrep = null;

			// don't update the brep in dynamic mode
			if (!Global.DynamicModeActive)
			{
				var cp = OwningPart;

				// Get the untransformed brep in local space, and apply fillet and mirroring if required
				IwBrep mf = GetPrimitiveBrep();
				// If rounding fails, the changed brep is discarded and rebuilt without fillets.
				if (PostProcessPrimitiveFillets(mf) != IwStatus.IW_SUCCESS)
				{
					mf.Dispose();
					mf = GetPrimitiveBrep();
				}

				if (TemporaryBrepObject != null)
				{
					// Copies mf before the post-creation and boolean operations, because mf may be
					// disposed below. The copy includes fillets when rounding succeeded.
					unfilletedBrep = new IwBrep(mf);
				}

				var result = DoPostCreationAndBooleanOperations(mf, out VPGABrepObject postCreationTargetBrep);

				// mf is disposed only when the operations returned a different brep; otherwise mf
				// itself goes to the result object.
				if (result != mf)
					mf.Dispose();

				// ensure the new brep has unique ID's (needed by IGES import)
				result?.IDMappersGenerateUniqueIDs();

				// An existing result brep is reused. Only a new one copies attributes from the
				// post-creation target.
				var resultBrep = ResultingPartBrep;
				if (resultBrep == null)
				{
					resultBrep = new VPGARealBrepObject(this);
					resultBrep.SetWorldTransformMatrix(AssemblyTransforms.Identity);

					if (postCreationTargetBrep != null)
					{
						CopyPostCreationTargetAttributesTo(resultBrep, postCreationTargetBrep);
					}
				}

				// Object is always dumped in world space when finished
				resultBrep.SetWorldTransformMatrix(AssemblyTransforms.Identity);

				// Hands the combined brep to the result object together with the target used by
				// the post-creation operation.
				SetPostCreationResultBrep(resultBrep, result, postCreationTargetBrep);

				// Particular to commands that create new breps, invalidate the graphic cache
				// so that it will be created with proper options (tessellation).
				resultBrep.Validate(ValidationTypes.MeshGraphics);
				resultBrep.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry);
				resultBrep.IsNodeVisible = true;
			}

			// Runs in dynamic mode too, so the temporary preview object is refreshed on every
			// execution with its faces hidden.
			if (TemporaryBrepObject != null)
			{
				TemporaryBrepObject.IsNodeVisible = true;
				TemporaryBrepObject.HideFaces = true;

				if (unfilletedBrep == null)
				{
					unfilletedBrep = GetPrimitiveBrep();
				}

				TemporaryBrepObject.Brep = unfilletedBrep;
				TemporaryBrepObject.Brep.IDMappersGenerateUniqueIDs();

				// Have to do more than just dirty the graphic cache to get it recreated
				TemporaryBrepObject.Validate(ValidationTypes.MeshGraphics);
				TemporaryBrepObject.Invalidate(ValidationTypes.Geometry);
				TemporaryBrepObject.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.Geometry);
				TemporaryBrepObject.UpdateGraphicCache();
			}
			// Reports both a geometry change and a graphical change to the caller.
			return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.GraphicalChangeOnly);
		}
		#endregion
	}
}
