using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.sketchbasedcommands", 1)]
    //
    // This command is entered with a sketch object as the input.  A 3D body will be created from the input sketch.
    // This in addition to the sketch input also includes when it is entered the current isoview direction.  This is
    // for default information about how to extend the sketch object to form the new body (26DEC06).
    // 
    // SketchEntryData
    //		Defines the additional information that gets passed from the UI to the command for entry into a 3D
    //		sketch based command.  Examples of such 3D commands are SketchedBossProtrusion, SketchedPockeCutCmd, 
    //      SketchedRevolvedCommand
    //
    public abstract class SketchBasedCommands : FilletPostProcessCommands
    {
		#region SketchBasedCommand parameters

        [Param(Title = "Sketch is Visible (S)", Default = false), DialogDefaultable]
        public bool SketchIsVisible
        {
            get
            {
                VPGASketchObject sketchObject = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
                // With no sketch input the getter reports visible and the setter does nothing.
                if (sketchObject == null)
                    return true;
                return sketchObject.Parent.IsNodeVisible;
            }
            set
            {
                VPGASketchObject sketchObject = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
                if (sketchObject != null)
                {
                    sketchObject.Parent.IsNodeVisible = value;
                    GlobalCore.UICallback.RefreshObjectViewer();
                    Teltazo.VPGATopLevelObjects.Global.RepaintAllViews();
                }
            }
        }

        [Param(Title="Sketch Offsets", Default=false, ControlFlags = ParameterControlTypes.None), DialogDefaultable]
        public bool MoreOptions
        {
            get { return GetValue<bool>("MoreOptions"); }

            set
            {
                // This writes only on change, so setting the same value triggers no SetValue side
                // effects.
                if (MoreOptions != value)
                    SetValue("MoreOptions", value);
                
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title="Sketch Offset", Min = 0.0, Inc = 1.0, Default = 0.0), DialogDefaultable]
        public Distance SketchOffset
        {
            get { return GetValue<Distance>("SketchOffset"); }

            set 
            {
                // The offset is snapped and truncated before it is stored, so reads can differ
                // slightly from the value assigned.
                SetValue("SketchOffset", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits)));
            }
        }

        [DistanceParam(DistanceUnits.Millimeters, Title = "Sketch Inset", Min = 0.0, Inc = 1.0, Default = 0.0), DialogDefaultable]
        public Distance SketchInset
        {
            get { return GetValue<Distance>("SketchInset"); }

            set { SetValue("SketchInset", new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits))); }
        }

        [Param(Title = "Corner Type:", Default = IwOffsetCornerType.FilletCorner), DialogDefaultable]
        public IwOffsetCornerType OffsetCorner
        {
            get { return GetValue<IwOffsetCornerType>("OffsetCorner"); }

            set { SetValue("OffsetCorner", value); }
        }

        [Param(Title = "Force Curve Offset", Default = true), DialogDefaultable]
        public bool ForceCurveOffset
        {
            get { return GetValue<bool>("ForceCurveOffset"); }

            set
            {
                if (ForceCurveOffset != value)
                    SetValue("ForceCurveOffset", value);
            }
        }

        [Param(Title="Make Hollow", Default=false), DialogDefaultable]
        public bool MakeHollow
        {
            get { return GetValue<bool>("MakeHollow"); }

            set
            {
                if (MakeHollow != value)
                    SetValue("MakeHollow", value);
            }
        }
 
        #endregion

        public override IwMatrix BooleanOperandToWorldTransform
        {
            get 
            {
                VPGASketchObject sketchObject = GetSingleInput<VPGASketchObject>();
                IwMatrix worldTransformMatrix = sketchObject?.AuthoredGeometryTransformMatrix;
                // This throws rather than returning null, so callers can rely on a non-null
                // transform.
                if (worldTransformMatrix == null)
                    throw new InvalidOperationException("The operation's input sketch is missing.");
                return worldTransformMatrix;
            }
        }

        [NonSerialized]
        private bool placeNewBooleanInHistory = !GlobalCore.InsideDBOperation;

        public SketchBasedCommands(GraphNode parent)
            : base(parent)
        {
        }

        public override void AcceptEditing()
        {
            GraphNode container = HistoryContainer;
            PartHistoryContainer history = container as PartHistoryContainer;
            if (history != null)
            {
                // Repositioning applies only to a new command with no explicitly selected boolean
                // targets, a captured post-creation target and a real post-creation boolean.
                if (placeNewBooleanInHistory &&
                    !HasSelectedBooleanTargets &&
                    PostCreationTargetCaptured &&
                    PostCreationOperation != IwPostCreationOperation.NoOperations)
                {
                    // After a brep-changing post creation operation the command may no
                    // longer be the last step in the history. A later no-input command
                    // would then be resolved against the part brep by an anchorless topo
                    // reference. Since no-input downstream commands follow default result
                    // edge semantics, move this command immediately after its newest actual
                    // input so later edges bind to the selected command state rather than a
                    // random part-level topology. Keep its result before downstream
                    // consumers and keep any old command input before this command.
                    if (ResultingPartBrep != null && ResultingPartBrep.Brep != null)
                    {
                        AbstractTopLevelCommand previousCommand1 = FindPreviousBrepOperandInPart(OwningPart);
                        if (previousCommand1 != null && Parent == history)
                        {
                            int currentIndex;
                            int previousCommandIndex1;
                            if (history.Children.FindElement(this, out currentIndex) &&
                                history.Children.FindElement(previousCommand1, out previousCommandIndex1))
                            {
                                // The anchor starts at the previous brep operand. It can only move
                                // later, towards this command, because Math.Max never lowers it.
                                int anchorIndex = previousCommandIndex1;
                                var visited = new HashSet<GraphNode>();

                                // This walks inputs, dependent selections and children
                                // recursively. For each node it finds its top-level ancestor
                                // directly under the history. The anchor becomes the highest
                                // history index of any such ancestor other than this command. The
                                // visited set stops cycles and shared nodes from being walked
                                // twice.
                                void Visit(GraphNode node)
                                {
                                    if (node == null || !visited.Add(node))
                                        return;

                                    GraphNode ancestor = node;
                                    // This climbs to the ancestor that is a direct child of the
                                    // history. If the node lies outside the history, the climb
                                    // reaches the root and FindElement fails, so that node does
                                    // not move the anchor.
                                    while (ancestor.Parent != null && ancestor.Parent != history)
                                        ancestor = ancestor.Parent;

                                    int ancestorIndex;
                                    if (!ReferenceEquals(ancestor, this) &&
                                        history.Children.FindElement(ancestor, out ancestorIndex))
                                    {
                                        anchorIndex = Math.Max(anchorIndex, ancestorIndex);
                                    }

                                    foreach (GraphNode input in node.GetInputs())
                                        Visit(input);

                                    if (node is AbstractTopLevelCommand command)
                                    {
                                        foreach (GraphNode dependent in command.GetDependentSelectionObjects())
                                            Visit(dependent);
                                    }

                                    foreach (GraphNode child in node.GetChildren())
                                        Visit(child);
                                }

                                Visit(this);

                                // The command only moves when its furthest input sits at least two
                                // slots above it. If the anchor is directly above it, or below it,
                                // no move is made.
                                if (anchorIndex < currentIndex - 1)
                                {
                                    // This removes the command and then inserts it after the
                                    // anchor node. The anchor is looked up by index before the
                                    // removal, because removal shifts later indices.
                                    GraphNode anchorParent = history.Children[anchorIndex];
                                    history.RemoveChild(this);
                                    history.InsertChildAfter(this, anchorParent);
                                }
                            }
                        }
                    }
                }
            }

            // This is cleared after the first accept, so the history reordering runs at most once
            // per command instance. Because the flag is NonSerialized, it is not restored from
            // storage.
            placeNewBooleanInHistory = false;

            base.AcceptEditing();
        }


        /// <summary>
        /// A sketch taken from a part history is moved under this command, so it is no longer a
        /// history step of its own.
        /// </summary>
        public SketchBasedCommands(GraphNode parent, VPGASketchObject sketchObj)
            : base(parent)
        {
            if (sketchObj != null)
            {
                AddInput(sketchObj);
                if (sketchObj.Parent is PartHistoryContainer)
                {
                    // remove from history in new part
                    sketchObj.Parent.RemoveChild(sketchObj);
                    this.AddChild(sketchObj);
                }
            }
            // The command starts collapsed in the tree, which hides the sketch moved under it.
            this.IsCollapsedInTree = true;
        }

        protected override void Dispose(bool disposing)
        {
            // see if any subcommands were built (like draft and fillet face)
            // find these child commands and if there are any then
            // reparent them to be the same level as the covered command
            // this needs to fix problem of being able to input on extruded hole command
            // sub commands
            IwTArray<GraphNode> children = GetChildren();
            IwTArray<GraphNode> subCommands = new IwTArray<GraphNode>();
            foreach (GraphNode child in children)
            {
                if (child is AbstractTopLevelCommand)
                    subCommands.Add(child);
            }
            if (subCommands.Size > 0)
            {
                // new parent and place on same level as this one (special case so that selection
                // on boolean sub commands will work - otherwise they are children of the input
                // sketch object
                GraphNode parent = HistoryContainer;
                // Sub-commands are inserted starting at this command's own stack index. They keep
                // their child order, so the first lands at coveringIdx and the rest follow it. If
                // this command is not in the stack, they stay where they are.
                int coveringIdx = PartHistoryContainer.GetCommandIndexInStack(this);
                if (coveringIdx >= 0)
                {
                    for (int i = 0; i < subCommands.Size; i++)
                    {
                        subCommands[i].Parent.RemoveChild(subCommands[i]);
                        parent.InsertChild(subCommands[i], coveringIdx + i);
                        // After the move the parent is the history container, so this sets the
                        // container's visibility rather than the sub-command's.
                        subCommands[i].Parent.IsNodeVisible = true;
                    }
                }
            }
            // The sub-commands must be reparented before base disposal so they are not disposed
            // along with this command's children.
            base.Dispose(disposing);
        }

        public virtual bool DoesCommandModifyExistingObjects()
        {
            return false;
        }

        public override void InvalidateForward(ValidationTypes invalidateType)
        {
            // With no outputs, the children are not invalidated either.
            if (Outputs == null) 
                return;

            foreach (var output in Outputs)
            {
                if (output == null)
                    continue;
                output.Invalidate(invalidateType);
                output.InvalidateForward(invalidateType);
            }

            if (Children != null)
            {
                foreach (var child in this.Children)
                {
                    // We never want to invalidate SketchContainerCmd here.
                    // If we are, it's a sign we have a problem elsewhere.
                    if (child is SketchContainerCmd)
                        continue;
                    
                    child.Invalidate(invalidateType);
                    child.InvalidateForward(invalidateType);
                }
            }
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwAssert.Message("SketchBasedCommands = ExecuteInternal");

            VPGASketchObject sketchObj = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
            if (sketchObj == null)
            {
                // Need to complain that this operation failed somehow!
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }

            // Only the command currently being edited builds the temporary preview brep. Other
            // calls just rebuild the part brep.
            if (Global.CurrentEditCommand == this)
            {
                // If we are not dynamic, then we want to take care of creating
                // the resulting part brep for the operation as soon as we are
                // able to here.
                if (!Global.DynamicModeActive)
                {
                    IwBrep resultBrep = GetBrepAfterOperationsInWorldSpace(out VPGABrepObject targetBrepObj);
                    VPGARealBrepObject partBrepObj = ResultingPartBrep;
                    if (partBrepObj == null)
                    {
                        partBrepObj = new VPGARealBrepObject(this);
                        partBrepObj.HideVertices = true;
                        partBrepObj.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                        if (targetBrepObj != null)
                            CopyPostCreationTargetAttributesTo(partBrepObj, targetBrepObj);

                    }
                    partBrepObj.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                    
                    SetPostCreationResultBrep(partBrepObj, resultBrep, targetBrepObj);
                    
                    partBrepObj.Validate(ValidationTypes.None);
                    // Every refresh flag except RefreshParable is invalidated on the new part
                    // brep.
                    partBrepObj.Invalidate(ValidationTypes.All & ~(ValidationTypes.AllGraphics));

                    var sketchContainer = sketchObj.Parent as SketchContainerCmd;
                    var partContainer = partBrepObj.Parent;
                    // The sketch container is moved under the part brep's parent unless it already
                    // sits under a sketch-based command. If the sketch's parent is not a
                    // SketchContainerCmd, nothing is moved.
                    if (sketchContainer != null && !(sketchContainer.Parent is SketchBasedCommands))
                    {
                        sketchContainer.Parent.RemoveChild(sketchContainer);
                        partContainer.AddChild(sketchContainer);
                    }

                    // In this update mode the command hides itself and pushes the validated brep
                    // downstream before the lower commands are turned back on.
                    if (Global.OpenContext.UpdatingModeForEditing == EditingUpdateMode.UpdateOnEndEditing)
                    {
                        IsNodeVisible = false;
                        partBrepObj.NotifyForward(Notification.InvalidateAll);
                        partBrepObj.InvalidateForward(ValidationTypes.None);
                        TurnOnBelowMeInCommandStack();
                    }
                }

                // now do the the temporary part brep (needed for showing models as they are edited)
                if (TemporaryBrepObject != null)
                {
                    TemporaryBrepObject.HideFaces = true;
                    TemporaryBrepObject.IsNodeVisible = true;
                    TemporaryBrepObject.SetWorldTransformMatrix(sketchObj.AuthoredGeometryTransformMatrix);
                    TemporaryBrepObject.Brep = GetDynamicBrepInLocalSpace();
                    // Unique IDs are regenerated on each preview brep, so the IDs from one preview
                    // to the next are not stable.
                    TemporaryBrepObject.Brep.IDMappersGenerateUniqueIDs();
                    TemporaryBrepObject.Invalidate(ValidationTypes.None);
                    TemporaryBrepObject.UpdateGraphicCache();
                }
            }
            else
            {
                // We are doing cleanup in advance of accepting being called such as during a reset.
                IwBrep resultBrep = GetBrepAfterOperationsInWorldSpace(out VPGABrepObject targetBrepObj);
                VPGARealBrepObject partBrepObj = ResultingPartBrep;
                if (partBrepObj == null)
                {
                    partBrepObj = new VPGARealBrepObject(this);
                    partBrepObj.HideVertices = true;
                    partBrepObj.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                    if (targetBrepObj != null)
                        CopyPostCreationTargetAttributesTo(partBrepObj, targetBrepObj);
                }
                // The identity transform is set again even when the brep already existed, so a
                // brep reused from an earlier run always ends up with an identity world transform
                // before its result is set.
                partBrepObj.SetWorldTransformMatrix(AssemblyTransforms.Identity);
                
                SetPostCreationResultBrep(partBrepObj, resultBrep, targetBrepObj);
                
                partBrepObj.Validate(ValidationTypes.None);
                partBrepObj.Invalidate(ValidationTypes.All & ~(ValidationTypes.AllGraphics));
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.Geometry |
                GeomOperationTypes.Topology |
                GeomOperationTypes.Topology |
                GeomOperationTypes.Topology);
        }

        /// <summary>
        /// capture the last hover list point
        /// </summary>
        public override void SelectionHoverFinish(int listIndex, int selectionIndex)
        {
            // weldment lists are different -- so handle them by the parent
            if (listIndex == 3)
            {
                base.SelectionHoverFinish(listIndex, selectionIndex);
            }
            // all others are data in the sketch internal coordinates
            else
            {
                VPGASketchObject sketchObj = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
                if (sketchObj != null)
                {
                    ExternalSelectionsList list = GetExternalSelection(listIndex);
                    IwSelectionGroup sel = list.SelectionGroups.FirstElement;
                    sketchObj.UnHoverObjectsUsingSelectionGroup(sel, selectionIndex);
                }
            }
        }

        /// <summary>
        /// Applies offset and/or inset to the sketch profile and returns the resulting curves.
        /// This is designed to be called AFTER an operation has been executed so that we can
        /// account for any edge draft angle modifications when calculating the correct offset
        /// distance.
        /// </summary>
        /// <param name="draftAngle">The effective draft angle in degrees (positive for inward, negative for outward)</param>
        /// <param name="distanceDown">The feature depth in world units</param>
        /// <returns>The processed curves ready for the next operand in the chain</returns>
        public IwTArray<IwCurve> ProcessProfileWithOffsetInset(double draftAngle, double distanceDown)
        {
            IwTArray<IwCurve> outputCurves = new IwTArray<IwCurve>();
            
            // Calculate how much to adjust for draft angle using trigonometry
            // We use sine because the draft angle is measured from the vertical axis.
            // If we have a 5-degree inward draft over 10mm of depth, the horizontal 
            // extent at the deepest point is only (sin(5) * 10) = 0.87mm less than at the top.
            // Positive draft = inward draft = needs MORE offset to stay at top size.
            // Negative draft = outward draft = gets MORE inset to shrink at bottom.
            double draftOffsetAdjustment = 0.0;
            
            // For example, a 5 degree draft over 10 mm gives sin(5°)·10 ≈ 0.87 mm, and that amount
            // is added to both the offset and the inset. A negative angle gives a negative
            // adjustment.
            if (distanceDown != 0.0 && draftAngle != 0.0)
            {
                // We use the sine of the payload to find we adjust the value
                // 5 Degrees for instance and it is 10mm deep
                draftOffsetAdjustment = draftAngle != 0.0 ? Math.Sin( IwMath.DegreesToRadians(draftAngle)) * distanceDown : 0.0;
            }

            // This is the orig sketch that was used for this feature
            IwSketch sketch = (GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject).Sketch;
            
            // Convert the sketch profile to a brep for 2D offset operations
            IwBrep bodyIn = Get2DBrepOfSelectedSketchEntities();
            double sketchTol = bodyIn.Tolerance;

            // Apply the draft angle adjustment to the sketch offset settings show to the user.
            // IMPORTANT: This modifies the local sketch offset values.
            // It does NOT change the user's offset settings.
            // They'll see their original offset value, but the actual geometry
            // will account for draft.
            bool makeHollow = MakeHollow;
            IwOffsetCornerType offsetCorner = OffsetCorner;
            
            // The draft is added even when the user offset is 0, so a positive draft alone can
            // make outputOffset positive and trigger an offset.
            double outputOffset = SketchOffset.DistanceInUnits + draftOffsetAdjustment;

            // We account for this draft so the resulting geo is in fact what 
            // a pure offset or inset WOULD have produced.
            // Cases where SketchInset is > 0 double check the draft here
            if (SketchOffset.DistanceInUnits == 0 && SketchInset.DistanceInUnits == 0)
            {
                offsetCorner = IwOffsetCornerType.LinearExtension;
                makeHollow = false;
            }

            double outputInset = 0.0;
            // We account for this draft so the resulting geo is in fact what 
            // a pure offset or inset WOULD have produced.
            if (SketchInset.DistanceInUnits > 0)
            {
                outputInset = SketchInset.DistanceInUnits + draftOffsetAdjustment;
            }
            
            // Now we do some special offset/inset cases
            if (outputOffset > 0 || outputInset > 0)
            {
                // Create arrays to hold offset and inset curves
                IwTArray<IwBSplineCurve> offsetCurves = new IwTArray<IwBSplineCurve>();
                IwTArray<IwBSplineCurve> insetCurves = new IwTArray<IwBSplineCurve>();
                
                // Get edges from the sketch and build composite curves
                IwTArray<IwCompositeCurve> bodyCurves = new IwTArray<IwCompositeCurve>();
                IwTArray<IwCurve> ccurveLinks = new IwTArray<IwCurve>();
                
                // We need to get the naked edges (edges not adjacent to faces)
                // First, get ccurveLinks from edges, then group them into composite curves
                IwTArray<IwFace> bodyFaces;
                bool fillRequired = false;
                
                // Gather curves from edges
                foreach (IwEdge edge in bodyIn.GetEdges())
                {
                    edge.Curve.Copy(out var newCurve);
                    var repInterval = edge.Interval;
                    newCurve.Trim(ref repInterval);
                    ccurveLinks.Add(newCurve);
                }

                // Gather curves from faces (loops)
                bodyFaces = bodyIn.GetFaces();
                // A sketch that produced faces uses its loops as closed composites. A sketch with
                // no faces chains the edge curves into composites, and fillRequired is then set.
                if (bodyFaces.Size > 0)
                {
                    foreach (IwFace face in bodyFaces)
                    {
                        foreach (IwLoopuse loopUse in face.GetUpwardLoopuses())
                        {
                            IwTArray<IwCurve> loopComponentCurves = new IwTArray<IwCurve>();
                            IwTArray<bool> dirs = new IwTArray<bool>();
                            IwCompositeCurve compositeCurve;

                            if (!loopUse.IsVertexLoopuse())
                            {
                                foreach (IwEdgeuse edgeUse in loopUse.GetEdgeuses())
                                {

                                    edgeUse.Edge.Curve.Copy(out var newCurve);
                                    var repInterval = edgeUse.Edge.Interval;
                                    newCurve.Trim(ref repInterval);
                                    loopComponentCurves.Add(newCurve);

                                    if (edgeUse.Orientation == IwOrientationType.SameOrientation)
                                    {
                                        dirs.Add(true);
                                    }
                                    else
                                    {
                                        dirs.Add(false);
                                    }
                                }
                            }
                            // Vertex loops add an empty composite curve, because the composite is
                            // built even when no edge curves were collected.
                            compositeCurve = new IwCompositeCurve(3,
                                loopComponentCurves, true, dirs, null);
                            bodyCurves.Add(compositeCurve);
                        }
                    }
                }
                else
                {
                    fillRequired = true;
                    // The 1e-12 value and the repeated sketch tolerance control how loose ends are
                    // joined while chaining curves.
                    IwCompositeCurve.BuildCompositesFromCurves(ccurveLinks, false, 1e-12,
                        sketchTol, sketchTol, sketchTol, sketchTol, sketchTol,
                        bodyCurves);
                }

                if ( fillRequired )
                {
                    // Apply both offset and inset creation
                    IwTArray<int> numInOutOrHollow = new IwTArray<int>();
                    
                    // Mode 3 produces both sides in one call. That call receives only the inset
                    // distance, so the offset distance is ignored whenever both are requested.
                    if (outputOffset > 0 && outputInset > 0)
                    {
                        for (int i = 0; i < bodyCurves.Size; i++)
                        {
                            numInOutOrHollow.Add(3); // Hollow - both inside and outside
                        }
                    }
                    else if (outputOffset > 0)
                    {
                        for (int i = 0; i < bodyCurves.Size; i++)
                        {
                            numInOutOrHollow.Add(2); // Outside only
                        }
                    }
                    else if (outputInset > 0)
                    {
                        for (int i = 0; i < bodyCurves.Size; i++)
                        {
                            numInOutOrHollow.Add(1); // Inside only
                        }
                    }
                    
                    // Create offsets
                    IwCompositeCurve.CreateOffsetsOfManyCurves(
                        bodyCurves,
                        numInOutOrHollow,
                        1e-06,
                        IwVector3d.UnitZ,
                        offsetCorner,
                        ForceCurveOffset,
                        (outputInset > 0) ? outputInset: outputOffset,
                        offsetCurves
                    );
                }
                else
                { 
                    // Fill required in case of open curves or concave profile.
                    // CreateOffsetCurves does not deal with this properly - the
                    // inset is flopped
                    if ( outputOffset > 0)
                    {
                        // Prepare for only outset
                        IwTArray<int> numOut = new IwTArray<int>();
                        for (int i = 0; i < bodyCurves.Size; i++)
                        {
                            numOut.Add(2); // Outside only
                        }
                        
                        // Create offsets
                        IwCompositeCurve.CreateOffsetsOfManyCurves(
                            bodyCurves,
                            numOut,
                            1e-06,
                            IwVector3d.UnitZ,
                            offsetCorner,
                            ForceCurveOffset,
                            outputOffset,
                            offsetCurves
                        );

                    }

                    if ( outputInset > 0)
                    {
                        // Prepare for only inset
                        IwTArray<int> numIn = new IwTArray<int>();
                        for (int i = 0; i < bodyCurves.Size; i++)
                        {
                            numIn.Add(1); // Inside only
                        }
                        
                        // Create offsets
                        IwCompositeCurve.CreateOffsetsOfManyCurves(
                            bodyCurves,
                            numIn,
                            1e-06,
                            IwVector3d.UnitZ,
                            offsetCorner,
                            ForceCurveOffset,
                            outputInset,
                            insetCurves
                        );
                    }
                }
                
                // Get the original visible curves (in case MakeHollow is true)
                ccurveLinks = sketch.GetVisibleCurves();
                
                // Build the output curve array based on offset/inset results
                if (offsetCurves.Size > 0 && insetCurves.Size > 0)
                {
                    // Both offset and inset created
                    foreach (var offsetCurve in offsetCurves)
                    {
                        outputCurves.Add(offsetCurve);
                    }
                    foreach (var insetCurve in insetCurves)
                    {
                        outputCurves.Add(insetCurve);
                    }
                }
                else if (offsetCurves.Size > 0)
                {
                    // Offset only
                    foreach (var offsetCurve in offsetCurves)
                    {
                        outputCurves.Add(offsetCurve);
                    }
                    // The original sketch curves are added only for closed-face profiles, never
                    // for profiles that needed fill.
                    if (makeHollow && !fillRequired)
                    {
                        // Add another curve that matches the fillet
                        //
                        // Quite interesting - AssembleCurvesAndPerformTopologyModifications uses this array to tell us if it needs to 
                        // account for the sketch itself.  That seems bogus to me - I am adding it back in.
                        outputCurves.Append(ccurveLinks);
                    }
                }
                else if (insetCurves.Size > 0)
                {
                    // Inset only
                    foreach (var insetCurve in insetCurves)
                    {
                        outputCurves.Add(insetCurve);
                    }
                    if (makeHollow && !fillRequired)
                    {
                        // Add another curve that matches the fillet
                        outputCurves.Append(ccurveLinks);
                    }
                }
            }
            else
            {
                // No offset or inset - get edge curves from the sketch
                // Note: If the result is a face (like a circle), we need the edge curves,
                // not the face. Check if brep has edges first.
                IwTArray<IwEdge> bodyEdges = bodyIn.GetEdges();
                if (bodyEdges.Size > 0)
                {
                    IwTArray<IwCurve> ccurveLinks = new IwTArray<IwCurve>();
                    foreach (IwEdge edge in bodyEdges)
                    {
                        edge.Curve.Copy(out var newCurve);
                        var repInterval = edge.Interval;
                        newCurve.Trim(ref repInterval);
                        ccurveLinks.Add(newCurve);
                    }
                    // In the no-offset path the 2D brep is disposed here. The offset path never
                    // disposes it.
                    bodyIn.Dispose();
                    outputCurves = ccurveLinks;
                }
                else
                {
                    // Empty body - get curves from sketch directly
                    // We are doing a make hollow or inset
                    IwTArray<IwCurve> ccurveLinks = sketch.GetVisibleCurves();    
                    bodyIn.Dispose();
                    outputCurves = ccurveLinks;
                }
            }
            
            return outputCurves;
        }
    }
}
