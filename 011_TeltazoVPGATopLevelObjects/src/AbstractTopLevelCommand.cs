/*
 * Base class for commands kept in a part's history. Each command is a graph node ordered among a
 * PartHistoryContainer's children; it takes geometry as inputs and owns its result geometry as
 * children. Ordering helpers find a command's neighbours and swap it with one by removing both and
 * reinserting each at the other's index. The stack-walking methods visit the commands after this
 * one and stop at the part's rollback node, either re-executing invalid ones or setting the
 * visibility and transparency of their results. Three external selection lists are copied by
 * StartEditing and restored by CancelEditing, and both Execute and UpdateCommandIfInvalid run the
 * command through PublicExecuteInternal, which records the run in the diagnostic journal.
 */
using Teltazo.SolidsSharp.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects.ObjectLevel;
using Teltazo.VPGATopLevelObjects.Diagnostics;



namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Persisted under a fixed contract id at version 1; the rendering transform field below is
	/// excluded from serialization.
	/// </summary>
	[global::System.Serializable]
	[global::Teltazo.SolidsSharp.Core.Persistence.PersistedContractAttribute("psiw.vpgatoplevelobjects.abstracttoplevelcommand", 1)]
	public abstract class AbstractTopLevelCommand : GraphNode
	{
		/// <summary>
		/// Holds a value only while Render(viewport, parentTransform) is running, and is restored
		/// afterwards; while it is null, EffectiveRenderingParentTransform falls back to the parent
		/// assembly's world matrix and then to identity.
		/// </summary>
		[NonSerialized]
		protected IwMatrix RenderingParentTransform;

		#region Properties

		/// <summary>
		/// True only when the brep definition resolved from GeometryObject exists and is not a
		/// construction plane, a temporary brep or a graphical brep; sketches and other non-brep
		/// results therefore report false.
		/// </summary>
		public bool HasRealBrepGeometry
		{
			get
			{
				var brep = AssemblyTransforms.BrepDefinition(GeometryObject);
				return brep != null && brep is not VPGAConstructionPlane and not VPGATemporaryBrepObject and not VPGAGraphicalBrepObject;
			}
		}

		/// <summary>
		/// Extracting Brep Objects and Graphical Objects
		/// </summary>
		public VPGARealBrepObject RealBrepObject
		{
			get
			{
				return GeometryObject as VPGARealBrepObject;
			}
		}
		/// <summary>
		/// Makes two passes over Children: the first returns the first VPGARealBrepObject that is
		/// not a VPGATemporaryBrepObject, and the second falls back to the first non-temporary
		/// AbsGeometricObject of any kind. Returns null when there are no children or none qualify.
		/// </summary>
		public AbsGeometricObject GeometryObject
		{
			get
			{
				if (Children != null)
				{
					// first search for a solid brep
					foreach (var child in Children)
					{
						if (child is not VPGATemporaryBrepObject)
						{
							if (child is VPGARealBrepObject)
							{
								return child as AbsGeometricObject;
							}
						}
					}

					// if none found, return any other geometric object
					foreach (var child in Children)
					{
						if (child is not VPGATemporaryBrepObject)
						{
							if (child is AbsGeometricObject)
							{
								return child as AbsGeometricObject;
							}
						}
					}
				}

				return null;
			}
		}

		/// <summary>
		/// The setter copies the new visibility onto ResultingGraphicObject, the first child, so
		/// hiding a command also hides its main result; other children are not touched.
		/// </summary>
		public override bool IsNodeVisible
		{
			get { return base.IsNodeVisible; }
			set
			{
				base.IsNodeVisible = value;
				if (ResultingGraphicObject != null)
					ResultingGraphicObject.IsNodeVisible = value;
			}
		}
		/// <summary>
		/// Both transparency properties pass through to ResultingGraphicObject; with no such child
		/// the getters return false and 0.0 and the setters do nothing.
		/// </summary>
		public bool UseTransparency
		{
			get { return ResultingGraphicObject == null ? false : ResultingGraphicObject.UseTransparency; }
			set { if (ResultingGraphicObject != null) ResultingGraphicObject.UseTransparency = value; }
		}

		//set/get transparency of all mentioned objects

		public double Transparency
		{
			get { return ResultingGraphicObject == null ? 0.0 : ResultingGraphicObject.Transparency; }
			set { if (ResultingGraphicObject != null) ResultingGraphicObject.Transparency = value; }
		}

		#endregion // Properties

		public override bool ShouldEditOnSelection()
		{
			return false;
		}

		/// <summary>
		/// Linear scan of the given part's children, comparing by reference. Returns the following
		/// entry only if it is a command, so for children [A, B, C] with this = B it returns C, and
		/// with this = C, or when this is not found, it returns null.
		/// </summary>
		public AbstractTopLevelCommand FindNextCommandInPart(PartHistoryContainer part)
		{
			IwTArray<GraphNode> children = part.Children;
			for (int i = 0; i < children.Size; i++)
			{
				if (children[i] as AbstractTopLevelCommand == this)
				{
					if (i >= children.Size - 1)
						break; //nomore commands after this one

					return children[i + 1] as AbstractTopLevelCommand;
				}
			}
			return null;
		}
		/// <summary>
		/// Returns this command's position in OwningPart.Children; when it is absent,
		/// IwAssert.Throw is called, and -1 is returned only if that call returns.
		/// </summary>
		public int FindCommandIndex()
		{
			IwTArray<GraphNode> children = OwningPart.Children;
			for (int i = 0; i < children.Size; i++)
			{
				if (children[i] as AbstractTopLevelCommand == this)
				{
					return i;
				}
			}

			IwAssert.Throw(IwThrowExceptions.ComputationError);
			return -1;
		}

		/// <summary>
		/// Returns null when this command is first (index 0) or not in the part; otherwise returns
		/// the preceding entry if it is a command.
		/// </summary>
		public AbstractTopLevelCommand FindPreviousCommandInPart()
		{
			IwTArray<GraphNode> children = OwningPart.Children;
			for (int i = 0; i < children.Size; i++)
			{
				if (children[i] as AbstractTopLevelCommand == this && i > 0)
				{
					return children[i - 1] as AbstractTopLevelCommand;
				}
			}
			return null;
		}

		//move current command to one later
		public void MoveCommandToOneLater()
		{
			// Swaps this command with the next one. This command takes over the next command's
			// visibility, and the next one is hidden. The later command is removed first so that
			// the earlier index stays valid: for [A, B, C] with this = A, B is removed from 1
			// giving [A, C], A from 0 giving [C], B is inserted at 0 giving [B, C], and A at 1
			// giving [B, A, C].
			AbstractTopLevelCommand nextCommand = FindNextCommandInPart(OwningPart);
			if (nextCommand != null)
			{
				IsNodeVisible = nextCommand.IsNodeVisible;
				nextCommand.IsNodeVisible = false;

				//remove from command stack, need index first for later insert
				nextCommand.RemoveCommandFromStack(out int indexOfNextCommand);
				RemoveCommandFromStack(out int indexToInsert);

				//insert both back
				nextCommand.InsertToCommandStack(indexToInsert);
				InsertToCommandStack(indexOfNextCommand);

			}
		}

		/// <summary>
		/// Mirror of MoveCommandToOneLater: the earlier command takes this command's visibility and
		/// this one is hidden. Again the later entry (this) is removed first: for [A, B, C] with
		/// this = B, removing B at 1 and A at 0 leaves [C], then B at 0 and A at 1 gives [B, A, C].
		/// </summary>
		public void MoveCommandToOneSooner()
		{
			AbstractTopLevelCommand previousCommand = FindPreviousCommandInPart();
			if (previousCommand != null)
			{
				previousCommand.IsNodeVisible = IsNodeVisible;
				IsNodeVisible = false;

				//remove from command stack, need index first for later insert
				RemoveCommandFromStack(out int indexToInsert);
				previousCommand.RemoveCommandFromStack(out int indexOfPreviousCommand);

				//insert both back
				InsertToCommandStack(indexOfPreviousCommand);
				previousCommand.InsertToCommandStack(indexToInsert);
			}
		}

		/// <summary>
		/// The out value is this command's position before removal, which the move methods pass
		/// back to InsertToCommandStack. A command without a GeometryObject fails the assertion,
		/// reports -1 and stays in place.
		/// </summary>
		public void RemoveCommandFromStack(out int indexOfCommand)
		{
			PartHistoryContainer container;
			if (GeometryObject == null)
			{
				IwAssert.Fails();
				indexOfCommand = -1;
				return;
			}
			container = OwningPart;
			//find this command located in command stack
			container.Children.FindElement(this, out indexOfCommand);

			//remove this command from the Command stack
			container.Children.RemoveAt(indexOfCommand);
		}

		/// <summary>
		/// Resolves OwningPart at call time and inserts this command at the given position in its
		/// children.
		/// </summary>
		public void InsertToCommandStack(int indexToInsert)
		{
			OwningPart.Children.InsertAt(indexToInsert, this);
		}

		/// <summary>
		/// Recursive depth-first collection of nested command children, excluding this command.
		/// Each child's own nested commands are appended before the child itself: a child X holding
		/// Y yields [Y, X].
		/// </summary>
		public IwTArray<AbstractTopLevelCommand> GetEmbeddedCommands()
		{
			IwTArray<AbstractTopLevelCommand> cmds = new IwTArray<AbstractTopLevelCommand>();


			IEnumerable<AbstractTopLevelCommand> childCommands = GetChildren<AbstractTopLevelCommand>();
			foreach (var child in childCommands)
			{
				IwTArray<AbstractTopLevelCommand> childCommands2 = child.GetEmbeddedCommands();
				cmds.Append(childCommands2);
				cmds.Add(child);

			}

			return cmds;
		}

		/// <summary>
		/// Empty hook for subclasses to show a preview; PreviewCommandOff below is its empty
		/// counterpart.
		/// </summary>
		public virtual void PreviewCommandOn()
		{

		}

		public virtual void PreviewCommandOff()
		{

		}

		/// <summary>
		/// Acts only when geometry is invalid. With DisableCommandUpdateMethod set, the command is
		/// left invalid. Otherwise it executes through PublicExecuteInternal and then marks
		/// geometry valid whatever result the execution reported.
		/// </summary>
		public override void UpdateCommandIfInvalid()
		{
			if (!IsValid(ValidationTypes.Geometry))
			{
				if (DisableCommandUpdateMethod)
					return;

				PublicExecuteInternal();
				Validate(ValidationTypes.Geometry);
			}
		}

		public virtual bool IsSelfEditingCommand()
		{
			return false;
		}

		#region Sketching

		/// <summary>
		/// Collects the visible geometry produced by commands earlier in the part than this one. A
		/// command with no owning part (for example one held under a placement object) climbs two
		/// levels, through a non-command parent to that parent's command parent, and uses that
		/// command's position in the history instead. Returns an empty array when no part is found.
		/// </summary>
		public IwTArray<AbsGeometricObject> GetVisibleGeomObjectsAboveMeInPart()
		{
			IwTArray<AbsGeometricObject> structuredSolids = new IwTArray<AbsGeometricObject>();
			//is this getting called on a command within a panel or something? If so, go up to the root command
			AbstractTopLevelCommand rootComd = this;
			PartHistoryContainer thePart;
			if (rootComd.OwningPart == null)
			{
				var parentPlacement = rootComd.Parent;
				if (parentPlacement != null && parentPlacement is not AbstractTopLevelCommand)
				{
					var command = parentPlacement.Parent;
					if (command is AbstractTopLevelCommand)
					{
						rootComd = command as AbstractTopLevelCommand;
					}
				}
			}

			thePart = rootComd.OwningPart;
			if (thePart != null)
			{
				if (thePart.Children != null)
				{
					foreach (var child in thePart.Children)
					{
						// Only commands earlier in the history than this one are scanned; the walk
						// stops when it reaches this command, or the command that holds it.
						if (child == rootComd)
						{
							break;
						}

						foreach (var cmd in child.GetChildren())
						{
							// The exact-type test excludes only plain VPGABrepObject nodes;
							// objects of types derived from it still pass.
							if (cmd is AbsGeometricObject && cmd.GetType() != typeof(VPGABrepObject) && cmd.IsNodeVisible)
							{
								structuredSolids.Add(cmd as AbsGeometricObject);
							}
						}
					}
				}
			}
			return structuredSolids;
		}

		/// <summary>
		/// Tries every child without stopping at the first hit: nested commands are picked
		/// recursively and geometric children are picked directly, so the result is true if any of
		/// them reports a hit.
		/// </summary>
		public bool Pick(int x, int y)
		{
			bool picked = false;
			//is this getting called on a command within a panel or something? If so, go up to the root command
			AbstractTopLevelCommand rootComd = this;
			if (rootComd == null || rootComd.Children == null)
				return false;

			foreach (var child in rootComd.Children)
			{
				if (child is AbstractTopLevelCommand)
				{
					if ((child as AbstractTopLevelCommand).Pick(x, y))
					{
						picked = true;
					}
				}
				AbsGeometricObject geom = child as AbsGeometricObject;
				if (geom != null && geom.Pick(x, y, geom))
				{
					picked = true;
				}
			}

			return picked;
		}
		#endregion

		#region External Selection Management

		public void GetWorldSpaceCurvesAndPointsFromExternalsSelection(int selectionIndex, out IwTArray<Tuple<IwFace, IwSelectionAuxData, Guid>> faces, out IwTArray<Tuple<IwCurve, IwSelectionAuxData, Guid>> curves, out IwTArray<Tuple<IwVector3d, IwSelectionAuxData, Guid>> points)
		{
			// Resolves the selection list at selectionIndex and lets ExternalSelectionTools split
			// it into faces, curves and points, each tagged with its auxiliary data and the owning
			// object's GUID.
			ExternalSelectionTools.GetWorldSpaceCurvesAndPointsFromExternalsSelection(this.GetExternalSelection(selectionIndex), this, out faces, out curves, out points);
		}

		/// <summary>
		/// Draws the tessellation of one selection tag in red, transformed by the placement and
		/// scale of the object that supplies local space: the first geometric input, or else this
		/// command's parent. Does nothing if neither exists or the tag is null. Each polyline is
		/// drawn 2 pixels thicker than the platform edge thickness.
		/// </summary>
		public virtual void SelectionPreview(int listIndex, int selectionIndex)
		{
			//get the parents placement to transform preview tag into local space of the object
			AbsGeometricObject geom = this.GetSingleInputObjectOfType<AbsGeometricObject>();

			if (geom == null)
				geom = this.Parent as AbsGeometricObject;

			if (geom == null)
				return;

			IwAxis2Placement place = geom.NodePlacement;

			IwVector3d scale = geom.NodeScale;
			place.Scale = scale;

			IwSelectionTag tag = GetExternalSelectionTag(listIndex, selectionIndex);

			IwTArray<IwVector3d> mtp = new IwTArray<IwVector3d>();

			if (tag == null)
				return;

			//for object collisions
			if (tag.Tessellation != null)
			{

				foreach (IwTArray<IwVector3d> item in tag.Tessellation)
				{
					// The same point array is reused for every tessellation polyline, so it is
					// cleared before each one is filled.
					mtp.ReSet();
					foreach (IwVector3d pnt in item)
					{
						IwVector3d point = place.TransformPoint(pnt);

						mtp.Add(point);
					}

					Viewport.AddTemporaryGeometry(mtp, Global.PlatformSettings.EdgeThicknessPixels + 2, Color.Red, false);
				}
			}
		}




		public override void SelectionOn(SelectAction action)
		{
			// Selection is handed to the open context's object executive, which is given this
			// command and the requested action.
			Global.OpenContext.ObjectExec.SelectCallbackAddObject(this, action);

		}

		/// <summary>
		/// The base version signals an assertion failure and returns null for both the types and
		/// the filters, so importing commands have to override it.
		/// </summary>
		public virtual IwTArray<Type> GetObjectTypesToImport(out IwTArray<IwSubObjectFilterType> subObjectFilterTypes)
		{
			IwAssert.Fails();
			subObjectFilterTypes = null;
			return null;
		}

		public override bool ShouldShowChildrenInViewer()
		{
			// should all commands show their children, (i.e. their results?) I wonder about this.
			return true;
		}

		#endregion // ExternalSelection Management

		/// <summary>
		/// Returns the first input whose UniqueGUID matches, or null; SetActiveExternalSelection
		/// uses this to map selection groups back to input objects.
		/// </summary>
		public GraphNode GetInputObjectUsingGuid(Guid guid)
		{
			foreach (var obj in Inputs)
			{
				if (obj.UniqueGUID == guid)
					return obj;
			}

			return null;
		}

		public override void Invalidate(ValidationTypes flagsToInvalidate)
		{
			base.Invalidate(flagsToInvalidate);
		}

		/// <summary>
		/// Re-executes the commands after this one, stopping at the part's rollback node without
		/// updating it; nothing happens when this command is itself the rollback node. Nested
		/// command children (other than this) are invalidated for graphics and geometry,
		/// invalidated forward, and updated if they are CommandWithParameters; then the command
		/// itself is invalidated and updated.
		/// </summary>
		public void UpdateBelowMeInCommandStack()
		{
			if (this == this.OwningPart.RollbackNode)
				return;

			var cmds = PartHistoryContainer.GetCommandsBelowMe(this);
			foreach (var cmd in cmds)
			{
				if (cmd == this.OwningPart.RollbackNode)
					return;

				if (cmd.Children != null)
				{
					foreach (var child in cmd.Children)
					{
						if (child is AbstractTopLevelCommand && child != this)
						{
							child.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
							child.InvalidateForward(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);


							var cpm = child as CommandWithParameters;
							if (cpm != null)
							{
								cpm.UpdateCommandIfInvalid();
							}

						}

					}

					// The command is invalidated and updated only inside the Children check, so a
					// command whose Children is null is skipped; the rollback check is repeated
					// after the update has run.
					if (cmd != null)
					{
						cmd.Invalidate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
						cmd.InvalidateForward(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);

						cmd.UpdateCommandIfInvalid();
						if (this.OwningPart.RollbackNode == cmd)
							return;
					}
				}
			}
		}

		/// <summary>
		/// Restores the display for this command and everything after it. Commands named as
		/// temporary rollbacks are disposed first. Unless this command is the rollback node, the
		/// geometric results of later commands, up to but not including the rollback node, are
		/// shown opaque, except real breps that have brep commands below them, which are hidden.
		/// </summary>
		public void TurnOnBelowMeInCommandStack()
		{
			var prev = OwningPart.GetOrderedCommands();
			foreach(var pre in prev)
			{
				if (pre.Name == "------ Temp Rollback ------")
				{
					pre.Dispose();
				}
			}
			bool isLast = true;
			if (OwningPart.RollbackNode != this)
			{
				isLast = false;
				var cmds = PartHistoryContainer.GetCommandsBelowMe(this);
				foreach (var cmd in cmds)
				{
					if (cmd == this.OwningPart.RollbackNode)
						break;

					if (cmd.Children != null)
					{
						foreach (var child in cmd.Children)
						{
							AbsGeometricObject toShow = child as AbsGeometricObject;
							if (toShow != null)
							{
								// A real brep whose chain continues with further brep commands is
								// hidden because a later command's result stands in for it.
								if (toShow.AreBrepCommandsBelowMeInPart() && toShow is VPGARealBrepObject)
								{
									// Don't show if any brep in the chain
									toShow.IsNodeVisible = false;
									toShow.Transparency = 0.0;
									toShow.UseTransparency = false;
								}
								else
								{
									toShow.IsNodeVisible = true;
									toShow.Transparency = 0.0;
									toShow.UseTransparency = false;
								}

							}
						}
					}

				}

			}
			//turn off bound brep of this command if there's no consume objects
			var something = GetResultingGeometryObjects();
			// This command's own results are hidden only when one of them has a "ConsumedObject"
			// output and this command is not the rollback node; otherwise the results and the
			// command are shown.
			bool hasConsumeObjects = false;
			foreach(var something1 in something)
			{
				if (something1.GetNamedOutputs("ConsumedObject").Size > 0)
				{
					hasConsumeObjects = true;
					break;
				}
			}
			//Checking final result case
			if (isLast == true)
			{
				hasConsumeObjects = false;
			}

			if (hasConsumeObjects == false)
			{
				foreach (var bound in something)
				{
					bound.IsNodeVisible = true;
				}
				this.IsNodeVisible = true;
			}
			else
			{
				//if has consume objects, then final result turned off
				this.IsNodeVisible = false;
			}

			//turn off visibility if it's a consumed object
			foreach (var obj in GetNamedInputs("ConsumedObject"))
			{
				var firstElement = obj.Parent;
				firstElement.IsNodeVisible = false;
			}
		}

		/// <summary>
		/// Dims or hides the commands after this one, including the rollback node, which is
		/// processed before the walk returns. Non-sketch objects with brep commands below them are
		/// hidden. Real breps are otherwise shown at 50 transparency unless hideFinalResult is set.
		/// Any other non-sketch object is hidden. A VPGASketchObject is changed only by the
		/// real-brep branch, and only if it is also a VPGARealBrepObject.
		/// </summary>
		public void TurnOffBelowMeInCommandStack(bool hideFinalResult)
		{
			if (this.OwningPart.RollbackNode == this)
				return;

			var cmds = PartHistoryContainer.GetCommandsBelowMe(this);
			foreach (var cmd in cmds)
			{
				if (cmd.Children != null)
				{
					foreach (var child in cmd.Children)
					{
						AbsGeometricObject toShow = child as AbsGeometricObject;
						if (toShow != null)
						{
							bool isSketch = toShow is VPGASketchObject;
							if (toShow.AreBrepCommandsBelowMeInPart() && isSketch == false)
							{
								// Don't show if any brep in the chain
								toShow.IsNodeVisible = false;
								toShow.Transparency = 0.0;
								toShow.UseTransparency = false;
							}
							else if (toShow is VPGARealBrepObject && !hideFinalResult)
							{
								toShow.IsNodeVisible = true;
								toShow.Transparency = 50.0;
								toShow.UseTransparency = true;

							}
							else if (!isSketch)
							{
								//too complex, just hide it

								toShow.IsNodeVisible = false;

							}
						}
					}
				}

				if (this.OwningPart.RollbackNode == cmd)
					return;
			}
		}

		/// <summary>
		/// Only list indices 0 to 2 name one of the three external selection lists; any other value
		/// is still stored as the active index but only refreshes the UI list colouring. For a
		/// valid index, each selection group is matched to an input by GUID and its sub-objects are
		/// reselected on that object.
		/// </summary>
		public virtual void SetActiveExternalSelection(int listIndex, bool onlySetIndex = false)
		{
			ActiveExternalSelectionIndex = listIndex;
			if (listIndex < 0 || listIndex > 2)
			{
				GlobalCore.UICallback.UpdateCommandSelectionListColoring(AttachedUIComponent);
				return;
			}
			ExternalSelectionsList extList = this.GetExternalSelection(listIndex);
			// The groups are iterated from a copy of the list's array rather than from the list
			// itself.
			IwTArray<IwSelectionGroup> list = new IwTArray<IwSelectionGroup>();
			list.Append(extList.SelectionGroups);
			foreach (var mtg in list)
			{
				//a reference is being selected
				GraphNode node = GetInputObjectUsingGuid(mtg.TopLevelObjectUniqueGUID);
				if (node == null)
				{
					//for custom inside panel commands!
					AbsGeometricObject placement = this.Parent as AbsGeometricObject;
					if (placement != null)
					{
						AbstractTopLevelCommand command = placement.Parent as AbstractTopLevelCommand;
						if (command != null)
						{
							node = command.GetInputObjectUsingGuid(mtg.TopLevelObjectUniqueGUID);
						}
					}
				}

				if (node == null)
				{
					// Tags of an unresolved group are marked SelectedObjectNotFound, which
					// SelectionRemoveInvalid later uses to discard them.
					foreach (var tag in mtg.SelectionTags)
					{
						tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
					}

					//node is not found, and the next element in the list needs to be processed
					continue;
				}
				AbsGeometricObject geomObj = node as AbsGeometricObject;
				if (geomObj == null)
				{
					IwAssert.Throw(IwThrowExceptions.ComputationError);
					continue;
				}

				geomObj.SelectSubObjectsUsingSelectionGroup(mtg);
				geomObj.Invalidate(ValidationTypes.AllGraphics);
				GlobalCore.UICallback.RepaintMainWindow();

			}

			GlobalCore.UICallback.UpdateCommandSelectionListColoring(AttachedUIComponent);
		}


		#region Properties

		/// <summary>
		/// The part history whose children this command is ordered among (its owning part).
		/// </summary>
		public PartHistoryContainer HistoryContainer => OwningPart;

		/// <summary>
		/// Resolution order: the direct parent if it is a part, then the nearest
		/// PartHistoryContainer ancestor, then the owning part of the command that produced any
		/// geometric input, found recursively. Returns null when all three fail.
		/// </summary>
		public PartHistoryContainer OwningPart
		{
			get
			{
				//are we our owner a top level?
				var h1 = Parent as PartHistoryContainer;
				if (h1 != null)
					return h1;


				//else go up the tree until we find a command
				GraphNode parent = Parent;
				while (parent != null)
				{
					if (parent is PartHistoryContainer)
						return parent as PartHistoryContainer;

					parent = parent.Parent;
					if (parent == null)
						break;
				}

				//search up the top level geometry objects 
				foreach (var input in GetInputs())
				{
					if (input is AbsGeometricObject)
					{
						AbstractTopLevelCommand cmd = input.Parent as AbstractTopLevelCommand;
						if (cmd != null)
						{
							PartHistoryContainer part = cmd.OwningPart;
							if (part != null)
								return part;
						}
					}
				}

				return null;
			}
		}

		/// <summary>
		/// Outside database operations, a command created under a part is taken out of the child
		/// list and re-added through AddCommandBeforeRollback; a RollbackCommand keeps the position
		/// the base constructor gave it. An unnamed command gets its type name, with a leading
		/// "Create " removed case-insensitively, plus a space, made unique by the open context:
		/// "Create Fillet" becomes the base "Fillet ". Default parameters are loaded last.
		/// </summary>
		public AbstractTopLevelCommand(GraphNode parent) : base(parent)
		{
			AreEditingExistingCommand = false;
			IsNodeNameEditable = true;

			//this sets up a default name system to create some reliability for names
			if (!GlobalCore.InsideDBOperation)
			{
				PartHistoryContainer cont = parent as PartHistoryContainer;
				if (cont != null && !(this is RollbackCommand))
				{
					cont.RemoveChild(this);
					cont.AddCommandBeforeRollback(this);
				}

				if (Name == null)
				{
					string cmdName = GetTypeName();
					if (!string.IsNullOrEmpty(cmdName) && cmdName.StartsWith("Create ", StringComparison.OrdinalIgnoreCase))
					{
						cmdName = cmdName.Substring("Create ".Length);
					}

					Name = Global.OpenContext.GetUniqueName(cmdName + " ");
				}
				GlobalCore.LoadAllParametersFromDefaultTable(this);
			}
		}

		/// <summary>
		/// Unlike the single-argument constructor, this one repositions the command before the
		/// rollback even during database operations and for rollback commands. It does not assign a
		/// default name, starts hidden and registers every base object as an input.
		/// </summary>
		public AbstractTopLevelCommand(GraphNode parent, IwTArray<AbsGeometricObject> baseObjects) : base(parent)
		{
			PartHistoryContainer cont = parent as PartHistoryContainer;
			if (cont != null)
			{
				cont.RemoveChild(this);
				cont.AddCommandBeforeRollback(this);
			}
			IsNodeNameEditable = true;
			IsNodeVisible = false;

			foreach (AbsGeometricObject geom in baseObjects)
			{
				AddInput(geom);
			}
			GlobalCore.LoadAllParametersFromDefaultTable(this);
		}
		#endregion

		/// <summary>
		/// Only marks geometry valid and never executes; UpdateCommandIfInvalid is the path that
		/// recomputes.
		/// </summary>
		public override void Evaluate()
		{
			if (!IsValid(ValidationTypes.Geometry))
			{
				Validate(ValidationTypes.Geometry);
			}
		}

		public override void Notify(IwNotifyOperation theEvent, IwAObject object1, IwAObject object2)
		{
			// On destruction notification the command unlinks its result objects as outputs and
			// its geometric inputs as inputs; other notifications are ignored.
			if (theEvent == IwNotifyOperation.DestructionNotification)
			{
				foreach (var obj in GetResultingGeometryObjects())
				{
					RemoveOutput(obj);
				}
				foreach (var obj in GetInputGeometryObjects())
				{
					RemoveInput(obj);
				}

			}
		}

		/// <summary>
		/// selectionIndex counts tags across all groups of the list in order. With groups of 2 and
		/// 3 tags, index 3 passes group 0 (count reaches 2), then in group 1 skips tag 0 (count 3)
		/// and removes tag 1. An out-of-range index removes nothing.
		/// </summary>
		public virtual void SelectionRemove(int listIndex, int selectionIndex)
		{
			int cnt = 0;
			ExternalSelectionsList externalSelection = this.GetExternalSelection(listIndex);

			IwSelectionGroup selector = null;

			for (int i = 0; i < externalSelection.SelectionGroups.Size; i++)
			{
				IwSelectionGroup grp = externalSelection.SelectionGroups[i];
				int tagIndex = -1;
				for (int j = 0; j < grp.SelectionTags.Size; j++)
				{
					if (selectionIndex == cnt)
					{
						tagIndex = j;
						break;
					}
					cnt++;
				}
				if (tagIndex >= 0)
				{
					grp.SelectionTags.RemoveAt(tagIndex);
					// The viewer is resynchronised only when the tag came from the list's active
					// selection group; for any other group the loop ends with selector still null.
					if (externalSelection.ActiveSelectionGroup != i) break;

					selector = grp;
					break;
				}
			}
			UpdateAllCommandSelectionLists();

			//if the selection list that we are removing from is the active selection group, update the viewer to show this
			if (selector != null)
			{
				// The sub-object selection is reapplied on the single geometric input so the
				// removed tag no longer shows as selected.
				AbsGeometricObject singleInput = GetSingleInput<AbsGeometricObject>();
				if (singleInput != null)
				{
					singleInput.SelectSubObjectsUsingSelectionGroup(selector);
					singleInput.Invalidate(ValidationTypes.AllGraphics);
					Global.RepaintAllViews();
				}
			}
		}

		public virtual void SelectionHoverStart(int listIndex, int selectionIndex)
		{
			//Empty at top command level - send to object
		}

		public virtual void SelectionHoverFinish(int listIndex, int selectionIndex)
		{
			//Empty at top command level - send to object
		}

		/// <summary>
		/// Disposes every tag and group in the list and empties it, then clears the sub-object
		/// selection on the single geometric input, if there is one, before repainting.
		/// </summary>
		public virtual void SelectionRemoveAll(int listIndex)
		{
			ExternalSelectionsList externalSelection = this.GetExternalSelection(listIndex);
			foreach (var grp in externalSelection.SelectionGroups)
			{
				foreach (var tag in grp.SelectionTags)
				{
					tag.Dispose();
				}
				grp.SelectionTags.ReSet();
				grp.Dispose();
			}
			externalSelection.SelectionGroups.ReSet();
			UpdateAllCommandSelectionLists();
			AbsGeometricObject singleInput = GetSingleInput<AbsGeometricObject>();
			if (singleInput != null)
			{
				singleInput.AbsExecutive.ClearSelection();
				singleInput.Invalidate(ValidationTypes.AllGraphics);
			}
			Global.RepaintAllViews();
		}

		/// <summary>
		/// Keeps only tags whose status is SelectionObjectIsFound and disposes the rest; groups are
		/// kept even when this leaves them empty.
		/// </summary>
		public virtual void SelectionRemoveInvalid(int listIndex)
		{
			ExternalSelectionsList externalSelection = this.GetExternalSelection(listIndex);
			foreach (var grp in externalSelection.SelectionGroups)
			{
				IwTArray<IwSelectionTag> keepers = new IwTArray<IwSelectionTag>();
				foreach (var tag in grp.SelectionTags)
				{
					if (tag.TagStatus != IwSelectionTagStatus.SelectionObjectIsFound)
					{
						tag.Dispose();
					}
					else
					{
						keepers.Add(tag);
					}
				}
				grp.SelectionTags.ReSet();
				grp.SelectionTags.Append(keepers);
			}
			UpdateAllCommandSelectionLists();
			Global.RepaintAllViews();
		}



		#region External Serialization

		/// <summary>
		/// A distributor mode does not push a mode: it only clears the mode stack and forwards
		/// editing to the single SubD child, if any. Any other mode clears the stack, sets a
		/// temporary rollback below this command so the history after it is suspended, and pushes
		/// the mode.
		/// </summary>
		public override void Edit(EditOptionsFlags options = 0)
		{
			AbstractTopLevelCommandMode mode = GlobalCore.UICallback.CreateTLCommandMode(this) as AbstractTopLevelCommandMode;

			if (mode == null)
				return;

			if (mode is VPGACommandModeDistributor)
			{
				Global.CommandModeController.ClearCommandStack();
				var subD = GetSingleChild<VPGASubDObject>();
				if (subD != null)
				{
					subD.Edit(0);
					return;
				}
			}
			else
			{
				Global.CommandModeController.ClearCommandStack();
				OwningPart.SetTemporaryRollbackBelowCommand(this);
				Global.CommandModeController.PushCommandMode(mode);
			}

		}

		#endregion

		#region IDisposable

		/// <summary>
		/// Runs once per object. When disposing under a part, the part and everything downstream
		/// are invalidated; then every geometric input and its parent are made visible and
		/// selectable again, and all result geometry is disposed before the base cleanup.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!IsDisposed)
			{
				if (disposing)
				{
					GraphNode parnt = this.Parent;
					if (parnt != null && parnt is PartHistoryContainer)
					{
						(parnt as PartHistoryContainer).Invalidate(ValidationTypes.AllGraphics |
							ValidationTypes.None | ValidationTypes.None |
							ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
						InvalidateForward(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None |
							ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);
					}

					//Show again
					foreach (AbsGeometricObject geo in GetInputGeometryObjects())
					{
						geo.IsNodeVisible = true;
						geo.Parent.IsNodeVisible = true;
						geo.IsNodeSelectable = true;
						geo.Parent.IsNodeSelectable = true;
					}


					foreach (AbsGeometricObject geoOut in GetResultingGeometryObjects())
					{
						geoOut.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}
		#endregion

		#region External Interfaces

		//! \brief External call to execute the command.
		/// This is an external interface - returns the proper execution error based on the sequence where the executable method is entered
		public GeomOperationTypes Send()
		{
			// An autoback save is requested before executing, so the document state before the
			// command is kept.
			GlobalCore.UICallback.AutobackSaveIfNeeded();
			//Execute command - with or without a panel
			return Execute();
		}

		#endregion // External Interfaces

		#region Generalized geometry command execution

		/// <summary>
		/// The base result carries the Error flag; subclasses override this to build their geometry
		/// and report what they did.
		/// </summary>
		protected virtual GeomCommandExecutionResult ExecuteInternal()
		{
			//Include info that execution was called correctly and got to this point just in case
			//no subsequent Validate or Invalidate is called
			return new GeomCommandExecutionResult(GeomOperationTypes.Error
				| GeomOperationTypes.None | GeomOperationTypes.Error
				| GeomOperationTypes.Error);
		}

		public GeomCommandExecutionResult PublicExecuteInternal()
		{
			// The mutation may be null, hence the null-conditional calls. On success the journal
			// is completed, the current diagnostic session, if any, records the command, and the
			// mutation completes with the result flags as an integer. If ExecuteInternal throws,
			// the mutation is disposed without Complete being called.
			using (DiagnosticSessionRecorder.Mutation mutation = DiagnosticTopLevelJournal.Begin(this, "Execute"))
			{
				GeomCommandExecutionResult result = ExecuteInternal();
				DiagnosticTopLevelJournal.CompleteExecution(this);
				DiagnosticSessionRecorder.Current?.CommandExecuted(this);
				mutation?.Complete((int)result.OperationTypes);
				return result;
			}
		}

		/// <summary>
		/// Executes the command and validates it on success.
		/// This method catches IwException and returns GeomExecutionWrong.
		/// </summary>
		internal virtual GeomOperationTypes Execute()
		{
			try
			{
				GeomCommandExecutionResult result = PublicExecuteInternal();

				// Only an exact Error value counts as failure; any other combination of flags
				// falls through and is validated.
				if (result.OperationTypes == GeomOperationTypes.Error)
					return GeomOperationTypes.Error;

				// Graphics and geometry are marked valid only after an execution that did not
				// report Error.
				Validate(ValidationTypes.AllGraphics | ValidationTypes.None | ValidationTypes.None
					| ValidationTypes.None | ValidationTypes.None | ValidationTypes.Geometry);

				return result.OperationTypes;

			}
			catch (IwException)
			{
				return GeomOperationTypes.Error;
			}
		}

		#endregion // Generalized geometry command execution

		#region Referenced Brep and Mesh X3D Shape Ownership

		/// <summary>
		/// Returns the first input that is a VPGABrepObject, or null. Unlike GetInputBrepObjects,
		/// no construction types are filtered out.
		/// </summary>
		public VPGABrepObject OriginalBrepObject
		{
			get
			{
				IwTArray<GraphNode> inputs = new IwTArray<GraphNode>();
				GetInputs(inputs);

				if (inputs.Size == 0)
					return null;

				foreach (var node in inputs)
				{
					VPGABrepObject brep = node as VPGABrepObject;
					if (brep != null)
						return brep;
				}

				return null;
			}
		}
		

		/// <summary>
		/// Looks at the first child only: when it is not geometric the result is null even if later
		/// children are; GeometryObject searches all children instead.
		/// </summary>
		public AbsGeometricObject ResultingGraphicObject
		{
			get
			{
				var children = GetChildren();
				if (children.Size == 0)
					return null;

				return children[0] as AbsGeometricObject;
			}
		}
		public VPGASubDObject ResultingSubDObject
		{
			get
			{
				var children = GetChildren();
				if (children.Size == 0)
					return null;

				return children[0] as VPGASubDObject;
			}
		}
		
		/// <summary>
		/// The getter returns the first SubD input; the setter adds another input rather than
		/// replacing an existing one.
		/// </summary>
		public VPGASubDObject OriginalSubDObject
		{
			get
			{
				IwTArray<VPGASubDObject> subDObjects = GetInputSubDObjects();
				if (subDObjects != null) {
					if (subDObjects.Size > 0) {
						return subDObjects[0];
					}
				}
				return null;
			}
			set
			{
				AddInput(value);
			}
		}

		#endregion // Referenced Brep and Mesh X3D Shape Ownership

		/// <summary>
		/// Preview on shows this command and its geometric children, hides the parents of geometric
		/// inputs and shows the parents of geometric outputs; preview off does the reverse. The
		/// object viewer is refreshed in both cases.
		/// </summary>
		public virtual void SetPreview(bool previewOn)
		{
			var insgs = GetInputs();
			var outsgs = GetOutputs();
			var thisG = GetChildren();

			if (previewOn)
			{
				IsNodeVisible = true;
				foreach (GraphNode insg in insgs)
				{
					//check if it geometric object
					if (insg is AbsGeometricObject)
					{
						insg.Parent.IsNodeVisible = false;
					}
				}
				foreach (GraphNode outsg in outsgs)
				{
					if (outsg is AbsGeometricObject)
					{
						outsg.Parent.IsNodeVisible = true;
					}
				}
				foreach (GraphNode g in thisG)
				{
					AbsGeometricObject abs = g as AbsGeometricObject;
					if (abs != null)
						abs.IsNodeVisible = true;
				}
			}
			else
			{
				IsNodeVisible = false;
				foreach (GraphNode insg in insgs)
				{
					if (insg is AbsGeometricObject)
					{
						insg.Parent.IsNodeVisible = true;
					}
				}
				foreach (GraphNode outsg in outsgs)
				{
					if (outsg is AbsGeometricObject)
					{
						outsg.Parent.IsNodeVisible = false;
					}

				}
				foreach (GraphNode g in thisG)
				{
					AbsGeometricObject abs = g as AbsGeometricObject;
					if (abs != null)
						abs.IsNodeVisible = false;
				}
			}
			GlobalCore.UICallback.RefreshObjectViewer();
		}

		public virtual bool CanBeEdited()
		{
			//base command can always be edited
			return true;
		}

		//! Makes a backup copy of the selections before editing
		/// This means that selections made during editing do not always show up until edit is called again
		public override void StartEditing()
		{
			// Each of the three selection lists is copied through the ExternalSelectionsList copy
			// constructor so edits cannot alter the saved state; a null list is saved as null.
			if (base.ExternalSelection != null)
			{
				this.ExternalSelectionSaved = new ExternalSelectionsList(base.ExternalSelection);
			}
			else
			{
				this.ExternalSelectionSaved = null;
			}
			if (base.ExternalSelection2 != null)
			{
				this.ExternalSelection2Saved = new ExternalSelectionsList(base.ExternalSelection2);
			}
			else
			{
				this.ExternalSelection2Saved = null;
			}
			if (base.ExternalSelection3 != null)
			{
				this.ExternalSelection3Saved = new ExternalSelectionsList(base.ExternalSelection3);
			}
			else
			{
				this.ExternalSelection3Saved = null;
			}
			AreEditingExistingCommand = true;
		}
		//! Restores edit stack back to originalform
		/// This becomes important for edits that require created geometry that can be selected, and the input input selection needs to be retained
		public virtual bool ReexecuteAfterCancel { get { return true; } }
		/// <summary>
		/// Relies on StartEditing having saved the lists: the current lists are disposed and
		/// replaced by the saved copies.
		/// </summary>
		public override void CancelEditing()
		{
			//cleanup selection lists
			AreEditingExistingCommand = false;
			if (ExternalSelection != null)
                ExternalSelection.Dispose();
			if (ExternalSelection2 != null)
                ExternalSelection2.Dispose();
			if (ExternalSelection3 != null)
                ExternalSelection3.Dispose();

			ExternalSelection = ExternalSelectionSaved;
			ExternalSelection2 = ExternalSelection2Saved;
			ExternalSelection3 = ExternalSelection3Saved;
		}

		public override void AcceptEditing()
		{
		}

		public IwTArray<AbsGeometricObject> GetInputGeometryObjects()
		{
			IwTArray<AbsGeometricObject> geometricObjects = new IwTArray<AbsGeometricObject>();
			// Each input getter builds a new array and returns it empty when Inputs is null.
			if (Inputs == null)
				return geometricObjects;
			foreach (var inp in Inputs)
			{
				var obj = inp as AbsGeometricObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}

		public IwTArray<VPGAReferenceObject> GetInputRefObjects()
		{
			IwTArray<VPGAReferenceObject> geometricObjects = new IwTArray<VPGAReferenceObject>();
			if (Inputs == null)
				return geometricObjects;
			foreach (var inp in Inputs)
			{
				var obj = inp as VPGAReferenceObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}

		public IwTArray<VPGABrepObject> GetInputBrepObjects()
		{
			IwTArray<VPGABrepObject> geometricObjects = new IwTArray<VPGABrepObject>();
			if (Inputs == null)
				return geometricObjects;
			foreach (var inp in Inputs)
			{
				var obj = inp as VPGABrepObject;
				// Construction lines and construction planes are excluded from the brep inputs.
				if (!(obj is VPGAConstructionLine) && !(obj is VPGAConstructionPlane) && obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}

		/// <summary>
		/// Matches the exact runtime type, so inputs of derived types are not returned; the generic
		/// overload below uses an is-test and accepts derived types.
		/// </summary>
		public AbsGeometricObject GetSingleInputObjectOfType(Type inputType)
		{
			if (Inputs.Size < 1)
				return null;
			foreach (var node in Inputs)
			{
				if (node.GetType() == inputType)
					return (AbsGeometricObject)node;
			}
			return null;
		}

		public TYPE GetSingleInputObjectOfType<TYPE>() where TYPE : GraphNode
		{
			if (Inputs.Size < 1)
				return default(TYPE);
			foreach (var node in Inputs)
			{
				if (node is TYPE)
					return (TYPE)node;
			}
			return default(TYPE);
		}

		public IwTArray<VPGASubDObject> GetInputSubDObjects()
		{
			IwTArray<VPGASubDObject> geometricObjects = new IwTArray<VPGASubDObject>();
			if (Inputs == null)
				return geometricObjects;
			foreach (var inp in Inputs)
			{
				var obj = inp as VPGASubDObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}
		public IwTArray<VPGAMeshObject> GetInputMeshObjects()
		{
			IwTArray<VPGAMeshObject> geometricObjects = new IwTArray<VPGAMeshObject>();
			if (Inputs == null)
				return geometricObjects;
			foreach (var inp in Inputs)
			{
				var obj = inp as VPGAMeshObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}

		public IwTArray<AbsGeometricObject> GetResultingGeometryObjects()
		{
			IwTArray<AbsGeometricObject> geometricObjects = new IwTArray<AbsGeometricObject>();
			// Results are the geometric objects among the children, in child order; the typed
			// getters below filter the same way.
			if (Children == null)
				return geometricObjects;
			foreach (var child in Children)
			{
				var obj = child as AbsGeometricObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}
		public IwTArray<VPGABrepObject> GetResultingBrepObjects()
		{
			IwTArray<VPGABrepObject> geometricObjects = new IwTArray<VPGABrepObject>();
			if (Children == null)
				return geometricObjects;
			foreach (var child in Children)
			{
				var obj = child as VPGABrepObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}
		public IwTArray<VPGASubDObject> GetOutputSubDObjects()
		{
			IwTArray<VPGASubDObject> geometricObjects = new IwTArray<VPGASubDObject>();
			if (Children == null)
				return geometricObjects;
			foreach (var child in Children)
			{
				var obj = child as VPGASubDObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}
		public IwTArray<VPGAMeshObject> GetOutputMeshObjects()
		{
			IwTArray<VPGAMeshObject> geometricObjects = new IwTArray<VPGAMeshObject>();
			if (Children == null)
				return geometricObjects;
			foreach (var child in Children)
			{
				var obj = child as VPGAMeshObject;
				if (obj != null)
					geometricObjects.Add(obj);
			}
			return geometricObjects;
		}

		/// <summary>
		/// Fallback chain: the transform pushed by the current Render call, then the parent
		/// assembly's world matrix, then identity.
		/// </summary>
		protected IwMatrix EffectiveRenderingParentTransform
		{
			get
			{
				return RenderingParentTransform
					?? AssemblyTransforms.ParentAssembly(this)?.WorldTransformMatrix
					?? AssemblyTransforms.Identity;
			}
		}

		/// <summary>
		/// Stores the parent transform for the duration of the nested Render and restores the
		/// previous value in finally, so the field returns to its earlier state even when rendering
		/// throws.
		/// </summary>
		public virtual void Render(Viewport viewport, IwMatrix parentTransform)
		{
			IwMatrix previousTransform = RenderingParentTransform;
			RenderingParentTransform = parentTransform;

			try
			{
				Render(viewport);
			}
			finally
			{
				RenderingParentTransform = previousTransform;
			}
		}

		/// <summary>
		/// Geometric children and nested commands are rendered with the effective parent transform;
		/// any other child is skipped.
		/// </summary>
		public virtual void Render(Viewport viewport)
		{
			foreach (var child in GetChildren())
			{
				AbsGeometricObject graphic = child as AbsGeometricObject;
				if (graphic != null)
					graphic.Render(viewport, EffectiveRenderingParentTransform);
				else
				{
					AbstractTopLevelCommand command = child as AbstractTopLevelCommand;
					if (command != null)
						command.Render(viewport, EffectiveRenderingParentTransform);
				}
			}
		}

		//This is mainly used for fillet edits which essentially inserts a command into the current edit command and resets all inputs
		public void ReplaceInputs<T>(IwTArray<T> newInputs) where T : AbsGeometricObject
		{
			// Every existing input is removed before the new ones are added, so the list is
			// replaced rather than merged.
			RemoveAllInputs();
			foreach (AbsGeometricObject input in newInputs)
			{
				AddInput(input);
			}
		}

		public override void RefreshAllGuidMaps()
		{
			//Empty since we don't need it for these, see sub commands for instance
		}

		public virtual bool IsEditInPlaceCommand()
		{
			return false;
		}

		public virtual bool IsSuppressInputsCommand()
		{
			return true;
		}

		/// <summary>
		/// A property change only invalidates geometry on this command and downstream;
		/// recomputation happens later through the update methods.
		/// </summary>
		public virtual void OnPropertyChange(object sender, PropertyChangedEventArgs e)
		{
			Invalidate(ValidationTypes.Geometry);			
			InvalidateForward(ValidationTypes.Geometry);
		}

		/// <summary>
		/// Executes first if geometry is invalid. An edit-in-place command then shows and selects
		/// its inputs. Any other command hides its inputs (they stay selectable), clears the
		/// graphic container's edit object, and shows and selects its results.
		/// </summary>
		public virtual void RollForward()
		{
			if (!IsValid(ValidationTypes.Geometry))
			{
				Execute();
			}

			if (IsEditInPlaceCommand())
			{
				Global.OpenContext.ObjectExec.ClearSelection();
				foreach (var input in GetInputGeometryObjects())
				{
					//make visible and select the object in graph
					input.IsNodeVisible = true;
					input.IsNodeSelectable = true;
					Global.OpenContext.ObjectExec.Select(input, SelectAction.AddToSelectionList);
				}

			}
			else
			{
				var inputs = GetInputGeometryObjects();

				IsSuppressInputsCommand();

				//hide
				foreach (var input in inputs)
				{
					input.IsNodeVisible = false;
					input.IsNodeSelectable = true;
				}

				//Reset the edit object since we are out of the command edit-in-place mode
				Global.OpenContext.GraphicObjContainer.EditObject = null;

				Global.OpenContext.ObjectExec.ClearSelection();
				var ouputs = GetResultingGeometryObjects();
				foreach (var output in ouputs)
				{
					//make visible and select the object in graph
					output.IsNodeVisible = true;
					output.IsNodeSelectable = true;
					Global.OpenContext.ObjectExec.Select(output, SelectAction.AddToSelectionList);
				}

			}
		}

		/// <summary>
		/// Inputs are always shown and made selectable. An edit-in-place command reselects them.
		/// Any other command toggles the first input's selection, clears the selection and hides
		/// all its results.
		/// </summary>
		public virtual void RollBack()
		{
			var inputs = GetInputGeometryObjects();

			//Show all inputs and allow selection
			foreach (var input in inputs)
			{
				input.IsNodeVisible = true;
				input.IsNodeSelectable = true;
			}

			// Handle selection for edits in place differently
			if (IsEditInPlaceCommand())
			{
				Global.OpenContext.ObjectExec.ClearSelection();
				foreach (var input in inputs)
				{
					Global.OpenContext.ObjectExec.Select(input, SelectAction.AddToSelectionList);
				}
			}
			else
			{
				//Hide all outputs and deselect all inputs
				if (inputs.Size > 0)
				{
					Global.OpenContext.ObjectExec.Select(inputs[0], SelectAction.ToggleSelection);
				}
				Global.OpenContext.ObjectExec.ClearSelection();
				var outputs = GetResultingGeometryObjects();
				foreach (var output in outputs)
				{
					output.IsNodeVisible = false;
				}
			}

		}

	}
}
