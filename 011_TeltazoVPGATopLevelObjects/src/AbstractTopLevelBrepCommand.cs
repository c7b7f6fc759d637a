/*
 * Provides a base for top-level part-history commands that build a B-rep body and can combine it
 * with an earlier body in the part or its assembly. A new command inserts itself before the part's
 * rollback point. At build time DoPostCreationBooleanInFrame finds the previous operand by walking
 * earlier commands nearest first, runs PostCreationBoolean between a copy of that operand's brep
 * and the new brep, and hides the operand's command when the boolean succeeds. The operand can be
 * pinned once through the PostCreationBooleanTarget named input, guarded by the persisted
 * PostCreationTargetCaptured flag. Explicit targets are kept separately under the BooleanTarget
 * relation. The editing, preview, render and dispose overrides switch the visibility of result and
 * operand bodies.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Sketch;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// The contract name and version key this type in persisted data.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.vpgatoplevelobjects.abstracttoplevelbrepcommand", 1)]
	public class AbstractTopLevelBrepCommand : BrepContainerCmd
	{
        /// <summary>
        /// Named-input relation holding the single earlier command pinned as the post-creation
        /// operand. BooleanTargetRelation holds the explicit targets and is kept apart from it.
        /// </summary>
        public const string PostCreationBooleanTargetRelation = "PostCreationBooleanTarget";
        public const string BooleanTargetRelation = "BooleanTarget";

        /// <summary>
        /// Not serialized and created lazily, so it is rebuilt on first access after loading.
        /// SetBooleanTargets refreshes it only if it already exists.
        /// </summary>
        [NonSerialized]
        private BooleanTargetSelection? m_booleanTargetSelector;

        /// <summary>
        /// Picks the explicit boolean targets; its Items feed the command's selection list.
        /// </summary>
        public BooleanTargetSelection BooleanTargetSelector => m_booleanTargetSelector ??= new BooleanTargetSelection(this);

        /// <summary>
        /// The commands chosen as boolean targets, in the order they were chosen.
        /// </summary>
        public IwTArray<AbstractTopLevelCommand> SelectedBooleanTargets
        {
            get
            {
                var targets = new IwTArray<AbstractTopLevelCommand>();
                // Inputs are read in stored order, and non-command or disposed inputs are dropped,
                // so the result can be shorter than the relation.
                foreach (GraphNode input in GetNamedInputs(BooleanTargetRelation))
                {
                    if (input is AbstractTopLevelCommand command && !command.IsDisposed)
                        targets.Add(command);
                }
                return targets;
            }
        }

        /// <summary>
        /// Builds the full target list on each call.
        /// </summary>
        public bool HasSelectedBooleanTargets => SelectedBooleanTargets.Size > 0;

        /// <summary>
        /// Replaces the explicit boolean targets and marks the result for rebuilding.
        /// </summary>
        public void SetBooleanTargets(IwTArray<AbstractTopLevelCommand> targets)
        {
            // The old relation is cleared first, so the call replaces rather than appends, and an
            // empty array removes every target.
            RemoveNamedInputs(BooleanTargetRelation);
            foreach (AbstractTopLevelCommand target in targets)
            {
                // A command is never stored as its own target.
                if (!ReferenceEquals(target, this))
                    AddNamedInputUnique(target, BooleanTargetRelation);
            }
            m_booleanTargetSelector?.Refresh();
            // Invalidating geometry makes the result rebuild against the new targets.
            Invalidate(ValidationTypes.Geometry);
        }

        /// <summary>
        /// The bodies of the explicit boolean targets.
        /// </summary>
        public IwTArray<AbsGeometricObject> GetBooleanReferenceTargets()
        {
            var bodies = new IwTArray<AbsGeometricObject>();
            // Targets with no GeometryObject are skipped, so the result can hold fewer bodies than
            // there are targets.
            foreach (AbstractTopLevelCommand target in SelectedBooleanTargets)
            {
                if (target.GeometryObject is not null)
                    bodies.Add(target.GeometryObject);
            }
            return bodies;
        }

        /// <summary>
        /// Pins the nearest visible earlier operand once per command. It does nothing during a
        /// database operation, with no owning part, or once captured. The flag is set even when no
        /// target was found, so later calls do not search again, and
        /// FindPreviousBrepOperandInPart(part) then yields null.
        /// </summary>
        protected void CaptureVisiblePostCreationTarget()
        {
            if (GlobalCore.InsideDBOperation || OwningPart is null || PostCreationTargetCaptured) return;

            var target = FindPreviousBrepOperandInPart(OwningPart, visibleOnly: true);

            if (target is not null)
                AddNamedInput(target, PostCreationBooleanTargetRelation);

            PostCreationTargetCaptured = true;
        }

        /// <summary>
        /// Second chance for a part directly under an assembly: only after capture ran and with no
        /// stored target, it searches visible operands again, stores the match and returns it;
        /// otherwise it returns null.
        /// </summary>
        public AbstractTopLevelCommand? RetryMissingAssemblyPostCreationTarget()
        {
            if (GlobalCore.InsideDBOperation
                || !PostCreationTargetCaptured
                || OwningPart?.Parent is not VPGAAssemblyObject
                || GetNamedInput(PostCreationBooleanTargetRelation) is not null)
            {
                return null;
            }

            var target = FindPreviousBrepOperandInPart(OwningPart, visibleOnly: true);

            if (target is null) return null;

            AddNamedInput(target, PostCreationBooleanTargetRelation);

            return target;
        }

        /// <summary>
        /// Persisted and hidden from the UI. Once true, operand lookup uses only the stored target
        /// instead of searching.
        /// </summary>
        [Param(ControlFlags = ParameterControlTypes.NotInUserInterface, Default = false)]
        public bool PostCreationTargetCaptured
        {
            get { return GetValue<bool>(nameof(PostCreationTargetCaptured)); }
            set { SetValue(nameof(PostCreationTargetCaptured), value, false); }
        }

        /// <summary>
        /// The getter always returns false and the setter ignores its value; derived types may
        /// override both.
        /// </summary>
        public virtual bool PreviewCommand
        {
            get => false;
            set
            {
            }
        }
        /// <summary>
        /// Graphics are invalidated and the command re-executed before preview is switched on, so
        /// the preview shows current geometry.
        /// </summary>
        public override void PreviewCommandOn()
        {
            Invalidate(ValidationTypes.AllGraphics);
            PublicExecuteInternal();
            base.SetPreview(true);
            Global.RepaintAllViews();
        }
        public override void PreviewCommandOff()
        {
            base.SetPreview(false);
            Global.RepaintAllViews();
        }
        public VPGARealBrepObject? ResultingPartBrep => GetSingleChild<VPGARealBrepObject>();
        /// <summary>
        /// The first input whose brep definition resolves, or null when none does.
        /// </summary>
        public AbsGeometricObject? OriginalBrepOperand =>
            GetInputGeometryObjects()
                .FirstOrDefault(input => input.BrepDefinition() is not null);
        public IwBrep? OriginalBrepGeometry => OriginalBrepOperand?.BrepDefinition()?.Brep;
        public VPGAGraphicalBrepObject? GraphicalBrepObject => GetSingleChild<VPGAGraphicalBrepObject>();
		public AbstractTopLevelBrepCommand() : base(null)
		{
		}
		/// <summary>
		/// Outside a database operation, a command created under a part is detached and re-added
		/// through AddCommandBeforeRollback, so it sits at the rollback point rather than wherever
		/// RemoveChild found it.
		/// </summary>
		public AbstractTopLevelBrepCommand(GraphNode parent) : base(parent)
		{
			if (!GlobalCore.InsideDBOperation && parent is not null)
			{
				var part = parent as PartHistoryContainer;
				if (part is not null)
				{
					part.RemoveChild(this);
					part.AddCommandBeforeRollback(this);
				}
			}
		}
		/// <summary>
		/// A null base object trips the assertion and adds no input. Otherwise the base object
		/// becomes an input and hands its attributes to the new real-brep result.
		/// </summary>
		public AbstractTopLevelBrepCommand(PartHistoryContainer? parentPart, VPGABrepObject? baseObject) : base(parentPart)
		{
			if (baseObject is null)
				IwAssert.Fails();
			else
				AddInput(baseObject);
			var resultingObj = new VPGARealBrepObject(this);
			baseObject?.MoveAttributesTo(resultingObj);
			if (parentPart is not null)
			{
				parentPart.RemoveChild(this);
				parentPart.AddCommandBeforeRollback(this);
			}
		}
		/// <summary>
		/// Attributes come from baseObjects[0], so the array must hold at least one element. Every
		/// base object becomes a ConsumedObject named input, and no plain input is added.
		/// </summary>
		public AbstractTopLevelBrepCommand(PartHistoryContainer? parentPart, IwTArray<VPGABrepObject> baseObjects) : base(parentPart)
		{
			var resultingObj = new VPGARealBrepObject(this);
			baseObjects[0].MoveAttributesTo(resultingObj);
			foreach (var obj in baseObjects)
				AddNamedInput(obj, "ConsumedObject");
			if (parentPart is not null)
			{
				parentPart.RemoveChild(this);
				parentPart.AddCommandBeforeRollback(this);
			}
		}
		public override bool ShouldEditOnSelection() { return true; }
		/// <summary>
		/// Builds a planar brep from the sketch input. Within the first external selection group it
		/// checks selected primitives, then faces, then edges, and otherwise falls back to all
		/// visible sketch curves.
		/// </summary>
		public IwBrep Get2DBrepOfSelectedSketchEntities()
		{
			var sketchObj = GetSingleInputObjectOfType(typeof(VPGASketchObject)) as VPGASketchObject;
			var sketch = sketchObj.Sketch;
			var faceCopies2 = sketchObj.Sketch.GetSketchFacesInSelectionGroup(ExternalSelection.SelectionGroups.FirstElement);
			var edgeCopies2 = sketchObj.Sketch.GetSketchEdgesInSelectionGroup(ExternalSelection.SelectionGroups.FirstElement);
			var curveCopies2 = sketchObj.Sketch.GetSketchPrimitivesInSelectionGroup(ExternalSelection.SelectionGroups.FirstElement);
			IwBrep returnBrep = new IwBrep();
			IwTArray<IwCurve> visCurves = sketch.GetVisibleCurves();
			// The tolerance grows with the largest MaxDimension among visible curve end points.
			// For example, 500 gives 1e-6 × 501 ≈ 5.01e-4, and no curves gives 1e-6.
			double modelSize = 0.0;
			for (int ii = 0; ii < visCurves.Size; ii++)
			{
				IwVector3d start_point = new IwVector3d(), end_point = new IwVector3d();
				visCurves[ii].GetEnds(out start_point, out end_point);
				modelSize = Math.Max(modelSize, start_point.MaxDimension);
				modelSize = Math.Max(modelSize, end_point.MaxDimension);
			}
			double tolerance = 1e-6 * (1 + modelSize);
			if (curveCopies2 is not null)
			{
				// visCurves is emptied and refilled with copies of the selected primitives only,
				// so faces are built from the selection alone.
				visCurves.ReSet();
				foreach (Tuple<IwSketchPrimitive, IwSelectionTag> item in curveCopies2)
				{
					var newCopies = item.Item1.GetCopiesOfCurves();
					if (newCopies is not null)
						visCurves.Append(newCopies);
				}
				IwTArray<IwFace> faces = new IwTArray<IwFace>();
				returnBrep.CreateOrientedPlanarFacesWith3DCurves(returnBrep.InfiniteRegion, sketch.SketchPlane.ZAxis, visCurves, tolerance, faces, false, false, false);
			}
			else if (faceCopies2 is not null)
			{
				int ii;
				IwBrep retBrep2 = null!;
				var brepsToBoolean2 = new IwTArray<IwBrep>();
				// Each selected face gets its own brep, and breps that produced no faces are
				// dropped.
				foreach (var (item, _) in faceCopies2)
				{
					var curves2 = item.GetCopiesOfCurves();
					var brep2 = new IwBrep();
					brep2.SetTolerance(tolerance, false);
					var faces = new IwTArray<IwFace>();
					brep2.CreateOrientedPlanarFacesWith3DCurves(brep2.InfiniteRegion, sketch.SketchPlane.ZAxis, curves2, brep2.Tolerance, faces, false, false, false);
					if (brep2.GetFaces().Size > 0)
						brepsToBoolean2.Add(brep2);
				}
				if (brepsToBoolean2.Size > 0)
					returnBrep = brepsToBoolean2.FirstElement;
				// With one brep the loop does not run. With none, returnBrep stays the empty brep
				// created above.
				for (ii = 1; ii < brepsToBoolean2.Size; ii++)
				{
					// Each union result replaces the accumulator, so breps [A, B, C] give (A ∪ B)
					// ∪ C.
					IwPrimitiveCreation.Boolean2D(returnBrep, brepsToBoolean2[ii], Iw2DBooleanOperationType.Union2D, out retBrep2);
					returnBrep = retBrep2;
				}
			}
			else if (edgeCopies2 is not null)
			{
				var wireCurves = new IwTArray<IwCurve>();
				visCurves.ReSet();
				// Each edge's curves first become wire edges in returnBrep. Face building uses a
				// fresh copy of the tagged curves rather than wire2, which already went into the
				// wires and visCurves.
				foreach (var (item, _) in edgeCopies2)
				{
					var wire2 = item.GetCopiesOfTaggedCurves();
					foreach (var cur in wire2)
					{
						returnBrep.CreateWireEdgeFromCurve(cur, cur.NaturalInterval, out var newEdge);
					}
					visCurves.Append(wire2);
					var iCurves2 = item.GetCopiesOfTaggedCurves();
					wireCurves.Append(iCurves2);
				}
				IwBrep newBrep = new IwBrep();
				newBrep.SetTolerance(returnBrep.Tolerance, false);
				IwTArray<IwFace> faces2 = new IwTArray<IwFace>();
				newBrep.CreateOrientedPlanarFacesWith3DCurves(newBrep.InfiniteRegion, sketch.SketchPlane.ZAxis, wireCurves, tolerance, faces2, false, false, false);
				// The face brep replaces the wire brep only when at least one face came out;
				// otherwise the wire brep is returned.
				if (faces2.Size > 0)
				{
					returnBrep.Dispose();
					returnBrep = newBrep;
				}
			}
			else if (visCurves.Size > 0 && faceCopies2 is null && edgeCopies2 is null && curveCopies2 is null)
			{
				IwTArray<IwFace> faces = new IwTArray<IwFace>();
				returnBrep.CreateOrientedPlanarFacesWith3DCurves(returnBrep.InfiniteRegion, sketch.SketchPlane.ZAxis, visCurves, tolerance, faces, false, false, false);
			}
			return returnBrep;
		}
		/// <summary>
		/// Sew trims and sews operand into prevBrep and returns prevBrep itself. Every other
		/// operation runs a manifold boolean through IwMerge, using prevBrep's tolerance and a 15°
		/// angle, and returns the new brep, or null on failure.
		/// </summary>
		public IwBrep? PostCreationBoolean(IwPostCreationOperation operation, IwBrep prevBrep, IwBrep operand)
		{
			if (operation == IwPostCreationOperation.Sew)
			{
				IwTArray<IwBrep> breps1 = new IwTArray<IwBrep>();
				IwTArray<IwBrep> breps2 = new IwTArray<IwBrep>();
				breps1.Add(prevBrep);
				breps2.Add(operand);
				IwBrep.TrimAndSewBreps(breps1, breps2);
				return prevBrep;
			}
			IwMerge mergeBrep = new IwMerge(prevBrep, operand, prevBrep.Tolerance, IwMath.DegreesToRadians(15.0));
			// Union is the result for Combine and for any operation that none of the checks below
			// match.
			IwBooleanOperationType booleanType = IwBooleanOperationType.Union;
			if (operation == IwPostCreationOperation.Combine)
				booleanType = IwBooleanOperationType.Union;
			if (operation == IwPostCreationOperation.Cutting)
				booleanType = IwBooleanOperationType.Difference;
			if (operation == IwPostCreationOperation.Intersection)
				booleanType = IwBooleanOperationType.Intersection;
			if (operation == IwPostCreationOperation.InverseCutting)
			{
				// InverseCutting sets the intersector's m_otherBrep to prevBrep and m_brep to
				// operand before the Difference runs.
				booleanType = IwBooleanOperationType.Difference;
				mergeBrep.TopologyIntersector.m_otherBrep = prevBrep;
				mergeBrep.TopologyIntersector.m_brep = operand;
			}
			if (operation == IwPostCreationOperation.Merge)
				booleanType = IwBooleanOperationType.Merge;
			// Split and Imprint both run Merge, with cookie cutting or imprinting switched on.
			if (operation == IwPostCreationOperation.Split)
			{
				booleanType = IwBooleanOperationType.Merge;
				mergeBrep.SetCookieCutter(true);
			}
			if (operation == IwPostCreationOperation.Imprint)
			{
				booleanType = IwBooleanOperationType.Merge;
				mergeBrep.SetImprinting(true);
			}
			// Any exception from the boolean is caught and reported as null, so callers must treat
			// null as failure.
			try
			{
				mergeBrep.ManifoldBoolean(booleanType, out var resultBrep);
				if (resultBrep is not null)
					return resultBrep;
			}
			catch
			{
			}
			return null;
		}
		/// <summary>
		/// If this command is not among the children, myIndex stays 0 and the search starts at
		/// index 1.
		/// </summary>
		public AbstractTopLevelBrepCommand? FindNextBrepCommandInPart(PartHistoryContainer part)
		{
			IwTArray<GraphNode> childNodes = part.Children;
			int myIndex = 0;
			for (int ii = 0; ii < childNodes.Size; ii++)
			{
				if (childNodes[ii] as AbstractTopLevelBrepCommand == this)
				{
					myIndex = ii;
					break;
				}
			}
			for (int ii = myIndex+1; ii < childNodes.Size; ii++)
			{
				if (childNodes[ii] is AbstractTopLevelBrepCommand command)
					return command;
			}
			return null;
		}

		public AbstractTopLevelBrepCommand? FindPreviousBrepCommandInPart(PartHistoryContainer part)
		{
			return FindPreviousBrepOperandInPart(part) as AbstractTopLevelBrepCommand;
		}

		/// <summary>
		/// Once capture has run, only the stored target counts, and only while it is undisposed and
		/// still among this command's preceding operands. Otherwise null is returned with no
		/// fallback search.
		/// </summary>
		public AbstractTopLevelCommand? FindPreviousBrepOperandInPart(PartHistoryContainer part)
		{
			if (part is null)
				return null;

			if (PostCreationTargetCaptured)
			{
				var target = GetNamedInput(PostCreationBooleanTargetRelation) as AbstractTopLevelCommand;

				return target is not null
					&& !target.IsDisposed
					&& PreviousOperandCommands(part).Contains(target)
						? target
						: null;
			}

			return FindPreviousBrepOperandInPart(part, visibleOnly: false);
		}

		/// <summary>
		/// Walks earlier commands nearest first. It skips commands whose objects are already inputs
		/// here, in turn those whose objects are inputs of their commands (a Boolean's operand and
		/// tools), and commands booleaned above them. Construction planes, temporary breps and
		/// graphical breps are skipped too.
		/// </summary>
		AbstractTopLevelCommand? FindPreviousBrepOperandInPart(PartHistoryContainer part, bool visibleOnly)
		{
			// inputObjs grows while being walked: each newly seen input command appends its own
			// brep inputs, so the chain is followed transitively. The HashSet keeps a command from
			// being expanded twice, which also ends cycles.
			var inputObjs = GetInputBrepObjects();
			var booleanedCommands = new HashSet<AbstractTopLevelCommand>();
			for (int ii = 0; ii < inputObjs.Size; ii++)
			{
				var inputObj = inputObjs[ii];
				if (inputObj.Parent is not AbstractTopLevelCommand inputCmd)
				{
					// An input owned by something other than a top-level command trips the
					// assertion and is skipped.
					IwAssert.Fails();
					continue;
				}
				if (booleanedCommands.Add(inputCmd))
					inputObjs.Append(inputCmd.GetInputBrepObjects());
				var owningPart = inputCmd.OwningPart;
				if (owningPart is not null)
				{
					foreach (var sibCmd in owningPart.FindBooleanedObjectCommandsAboveMe(inputCmd))
						booleanedCommands.Add(sibCmd);
				}
			}
            foreach (var command in PreviousOperandCommands(part))
            {
                // && binds tighter than ||, so a command is skipped when it is neither container
                // type, or when it is already booleaned.
                if (command is not BrepContainerCmd && command is not ReferenceContainerCmd || booleanedCommands.Contains(command))
					continue;

                var candidate = command.GeometryObject;
                var brepObj = candidate.BrepDefinition();

                if (brepObj is null
                    || brepObj is VPGAConstructionPlane or VPGATemporaryBrepObject or VPGAGraphicalBrepObject)
                {
                    continue;
                }
                // Visible-only mode also rejects bodies with no brep or no faces, rolled-back
                // bodies, and any body with a hidden node on its parent chain.
                if (visibleOnly)
                {
                    if (brepObj.Brep is null
                        || brepObj.Brep.GetFaces().Size == 0
                        || candidate.IsRolledBack())
                    {
                        continue;
                    }
                    bool fullyVisible = true;
                    // Walks from the body up through every parent to the root.
                    for (var node = (GraphNode)candidate; node is not null; node = node.Parent)
                    {
                        if (!node.IsNodeVisible)
                        {
                            fullyVisible = false;
                            break;
                        }
                    }
                    if (!fullyVisible)
                        continue;
                }

                return command;
            }

            return null;
        }

        /// <summary>
        /// Lazily yields earlier commands nearest first. It starts with this part's preceding
        /// siblings, excluding nested parts. If the part sits in an assembly, it then yields every
        /// earlier assembly child walked last to first. It yields nothing when this command is not
        /// a child of part.
        /// </summary>
        IEnumerable<AbstractTopLevelCommand> PreviousOperandCommands(PartHistoryContainer part)
        {
            if (!part.Children.FindElement(this, out int myIndex))
                yield break;

            for (int ii = myIndex - 1; ii >= 0; ii--)
                if (part.Children[ii] is AbstractTopLevelCommand command and not PartHistoryContainer)
                    yield return command;

            GraphNode? parentNode = part.Parent;
            if (parentNode is VPGAAssemblyObject assembly)
            {
                if (!assembly.Children.FindElement(part, out int partIndex))
                    yield break;

                for (int ii = partIndex - 1; ii >= 0; ii--)
				{
                    foreach (var command in OperandCommandsInReverse(assembly.Children[ii]))
                        yield return command;
				}
			}
        }

        /// <summary>
        /// Containers are walked last child first and are not yielded themselves. For example,
        /// children [P1[c1, c2], c3] yield c3, c2, c1.
        /// </summary>
        static IEnumerable<AbstractTopLevelCommand> OperandCommandsInReverse(GraphNode node)
        {
            if (node is PartHistoryContainer or VPGAAssemblyObject)
            {
                for (int ii = node.Children.Size - 1; ii >= 0; ii--)
                {
                    foreach (var command in OperandCommandsInReverse(node.Children[ii]))
                        yield return command;
                }
            }
            else if (node is AbstractTopLevelCommand command)
                yield return command;
        }
        /// <summary>
        /// Resolves the operand as DoPostCreationBooleanInFrame does. It outputs the operand
        /// command and its brep definition, and returns CopyBrep of the occurrence, optionally
        /// relative to coordinateFrame.
        /// </summary>
        protected IwBrep? CopyPostCreationTarget(out AbstractTopLevelCommand? target,
            out VPGABrepObject? definition, AbsGeometricObject? coordinateFrame = null)
        {
            target = FindPreviousBrepOperandInPart(OwningPart);
            var occurrence = target?.GeometryObject;
            definition = occurrence.BrepDefinition();
            return occurrence.CopyBrep(coordinateFrame);
        }

        protected void CopyPostCreationTargetAttributesTo(
            AbsGeometricObject destination,
            VPGABrepObject? fallback)
        {
            // The fallback is used only when no operand is found.
            var occurrence = FindPreviousBrepOperandInPart(OwningPart)?.GeometryObject
                ?? fallback;

            CopyBrepOperandAttributesTo(occurrence, destination);
        }

        /// <summary>
        /// For a brep destination, the definition's attributes are applied first. The occurrence's
        /// own attributes follow when it is a distinct object from its definition, and boolean
        /// appearance comes last. Any other destination receives only the occurrence's attributes.
        /// </summary>
        protected static void CopyBrepOperandAttributesTo(
            AbsGeometricObject? occurrence,
            AbsGeometricObject destination)
        {
            if (destination is VPGABrepObject destinationBrep
                && occurrence.BrepDefinition() is { } definition)
            {
                definition.CopyAttributesTo(destinationBrep);

                if (!ReferenceEquals(definition, occurrence))
                    occurrence?.CopyAttributesTo(destination);

                destinationBrep.CopyBooleanAppearanceFrom(occurrence);
                return;
            }

            occurrence?.CopyAttributesTo(destination);
        }

        /// <summary>
        /// With a target, appearance comes from the current operand, or from target when none is
        /// found, and materials are preserved. Without one, materials are preserved only if the
        /// destination already has material instances.
        /// </summary>
        protected void SetPostCreationResultBrep(VPGABrepObject destination,
            IwBrep brep, VPGABrepObject? target)
        {
            if (target is not null)
            {
                var preservedApperance = FindPreviousBrepOperandInPart(OwningPart)?.GeometryObject
                    ?? target;

                destination.CopyBooleanAppearanceFrom(preservedApperance);
                destination.SetBrepPreservingMaterials(brep);
                return;
            }
            if (destination.MaterialInstances?.Children.Size > 0)
                destination.SetBrepPreservingMaterials(brep);
            else
                destination.Brep = brep;
        }

        /// <summary>
        /// Uses the command's own PostCreationOperation and no coordinate frame.
        /// </summary>
        public virtual IwBrep? DoPostCreationAndBooleanOperations(IwBrep brep, out VPGABrepObject? previousBrepObj)
		{
			return DoPostCreationBooleanInFrame(brep, PostCreationOperation, null, out previousBrepObj);
		}

		protected IwBrep? DoPostCreationBooleanInFrame(IwBrep brep, IwPostCreationOperation operation,
            AbsGeometricObject? coordinateFrame, out VPGABrepObject? previousBrepObj)
        {
            // With NoOperations, brep passes through untouched except for the frame transform at
            // the end.
            previousBrepObj = null;
            IwBrep? returnBrep = brep;
            if (operation != IwPostCreationOperation.NoOperations)
            {
                // A command not yet in a part is first inserted into the active part so an operand
                // can be searched. This needs an open context with an active part.
                if (OwningPart is null)
                {
                    Global.OpenContext!.ActivePart!.AddCommandBeforeRollback(this);
                }

				AbstractTopLevelCommand? targetCommand = FindPreviousBrepOperandInPart(OwningPart);
				var occurrence = targetCommand?.GeometryObject;
				previousBrepObj = occurrence.BrepDefinition();

				var occurrenceCopy = occurrence.CopyBrep(coordinateFrame);
				// When occurrenceCopy is null, returnBrep stays brep.
				if (occurrenceCopy is not null)
				{
					try
					{
						returnBrep = PostCreationBoolean(operation, occurrenceCopy, brep);
						if (returnBrep is not null)
						{
							// After a successful boolean the operand's command is hidden, because
							// the result now includes its body.
							targetCommand!.IsNodeVisible = false;
						}
					}
					finally
					{
						// The copy is disposed unless it is itself the result. That happens for
						// Sew, where PostCreationBoolean returns prevBrep.
						if (!ReferenceEquals(occurrenceCopy, returnBrep))
							occurrenceCopy.Dispose();
					}
				}
			}
			// The transform applies whenever a frame is given, including with NoOperations.
			if (returnBrep is not null && coordinateFrame is not null)
				AssemblyTransforms.TransformBrep(returnBrep, coordinateFrame.AuthoredGeometryTransformMatrix);
            return returnBrep;
        }
        public virtual IwBrep? GetBrepAfterOperationsInWorldSpace(out VPGABrepObject? prevBrepObj)
        {
            // Reports ResultingPartBrep as prevBrepObj and returns CopyBrep of it.
            prevBrepObj = this.ResultingPartBrep;
			return prevBrepObj.CopyBrep();
        }
        public override void StartEditing()
        {
			base.StartEditing();
            // Only real-brep results are hidden while editing; other results stay visible.
            foreach (var geomObj in GetResultingGeometryObjects())
            {
                if (geomObj is VPGARealBrepObject)
                    geomObj.IsNodeVisible = false;
            }
        }
        public override void CancelEditing()
        {
            // The temporary editing brep is disposed on cancel and also on accept.
            if (TemporaryBrepObject is not null)
                TemporaryBrepObject.Dispose();
            base.CancelEditing();
        }
        public override void OnPropertyChange(object? sender, PropertyChangedEventArgs e)
        {
            // Every property change invalidates all graphics and rebuilds if needed, whichever
            // property changed.
            Invalidate(ValidationTypes.AllGraphics);
            UpdateCommandIfInvalid();
            Global.RepaintAllViews();
        }
        public override void AcceptEditing()
        {
            if (TemporaryBrepObject is not null)
                TemporaryBrepObject.Dispose();
            if (this.AreEditingExistingCommand)
            {
                IwTArray<VPGABrepObject> resObjs = this.GetResultingBrepObjects();
                base.AcceptEditing();
            }
        }
        protected override void Dispose(bool disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    // When this is the last brep command in its part, the operand it may have
                    // hidden is shown again. This reverses the hiding done after a successful
                    // post-creation boolean.
                    if (OwningPart is not null && FindNextBrepCommandInPart(OwningPart) is null)
                    {
                        var command = FindPreviousBrepOperandInPart(OwningPart);
                        if (command is not null)
                            command.IsNodeVisible = true;
                    }

                    // Results invalidate everything downstream and drop their outputs before base
                    // disposal.
                    foreach (var brepRes in GetResultingBrepObjects())
                    {
                        brepRes.InvalidateForward(ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.AllGraphics);
                        brepRes.RemoveAllOutputs();
                    }

                    base.Dispose(disposing);
                }
            }
        }
        public override void Render(Viewport viewport)
        {
            // Child sketches render even when this command is hidden.
            foreach (SketchContainerCmd sketchCountainerCommand in GetChildren<SketchContainerCmd>())
                sketchCountainerCommand.Render(viewport);
            if (!IsNodeVisible)
                return;
            if (ResultingPartBrep is not null && ResultingPartBrep.IsNodeVisible)
            {
                ResultingPartBrep.UpdateGraphicCache();
                ResultingPartBrep.Render(viewport);
            }
            if (GraphicalBrepObject is not null && GraphicalBrepObject.IsNodeVisible)
            {
                GraphicalBrepObject.UpdateGraphicCache();
                GraphicalBrepObject.Render(viewport);
            }
        }
        /// <summary>
        /// The first temporary-brep child, or null when there is none.
        /// </summary>
        public VPGABrepObject? TemporaryBrepObject
        {
            get
            {
                if (Children is not null)
                {
                    foreach (var child in Children)
                    {
                        if (child is VPGATemporaryBrepObject)
                            return child as VPGABrepObject;
                    }
                }
                return null;
            }
        }
    }
}
