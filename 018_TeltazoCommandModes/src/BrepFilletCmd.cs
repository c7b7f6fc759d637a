/*
 * Runs a part-history command that rounds or chamfers Brep edges by turning the external selection
 * into fillet targets and passing a copy of the original geometry to the fillet kernel. Selection
 * group i feeds fillet group i. UpdateAllFilletSetsFromExternalSelection rebuilds each group's
 * targets from its selection and trims the lists so the selections never outnumber the groups.
 * UpdateCommandIfInvalid, reached through Evaluate, rebuilds the targets, executes, refreshes the
 * result's caches and then updates the commands fed by its children. StartEditing snapshots the
 * fillet groups, CancelEditing restores that snapshot and AcceptEditing discards it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Fillet;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.CommandModes
{
    [Serializable]
    [PersistedContract("psiw.commandmodes.brepfilletcmd", 1)]
    public partial class BrepFilletCmd : AbstractTopLevelBrepCommand
    {
        // These methods are present in this and all commands so that the SubCommandLibrary can find this command and
        // create a button for it. The SubCommandLibrary contains the code for this.
        public static string GetToolTip()
        {
            return "Fillet or chamfer the edges of a Brep";
        }

        public static string GetCommandName()
        {
            return "Fillet";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Fillet_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Brep/Fillet_32.png";
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            // Return the name of this type.
            return GetCommandName();
        }

        //////////////////////////////////////////////////
        // Persisted member variables.

        [PersistedField(1)]
        private IwTArray<CFilletGroup> m_filletGroups;

        /// <summary>
        /// Holds the copies of the fillet groups made by StartEditing. CancelEditing moves them
        /// back into FilletGroups and AcceptEditing disposes them. No constructor sets it, so
        /// outside an edit session it may be null.
        /// </summary>
        [PersistedField(3)] 
        private IwTArray<CFilletGroup> m_savedFilletSets;

        /// <summary>
        /// Index i pairs with ExternalSelection.SelectionGroups[i]. A group whose paired selection
        /// names the original operand has its targets rebuilt from that selection at each update.
        /// </summary>
        public IwTArray<CFilletGroup> FilletGroups
        {
            get => m_filletGroups;
            set => m_filletGroups = value;
        }

        [field: PersistedField(2)] 
        public int ActiveFilletGroup { get; set; }

        //////////////////////////////////////////////////
        // Construction
        public BrepFilletCmd(PartHistoryContainer parent)
            : base(parent)
        {
            FilletGroups = new IwTArray<CFilletGroup>();
        }

        /// <summary>
        /// Starts with one fillet group and one selection group holding the object's current
        /// selection, so FilletGroups and SelectionGroups stay index-aligned.
        /// </summary>
        public BrepFilletCmd(PartHistoryContainer parent, AbsGeometricObject originalObject)
            : this(parent)
        {
            BrepOperandTools.InitializeResult(this, originalObject, true);
            FilletGroups.Add(new CFilletGroup());
            ExternalSelection = new ExternalSelectionsList();
            ExternalSelection.SelectionGroups.Add(BrepOperandTools.CreateSelectionGroup(originalObject));
        }

        public BrepFilletCmd(PartHistoryContainer parent, VPGABrepObject originalObject) 
            : this(parent, (AbsGeometricObject)originalObject) 
        {
        }

        /// <summary>
        /// The fillet groups are disposed, emptied and the reference dropped, and the saved
        /// snapshot from an unfinished edit is disposed too. Base disposal runs last, and the
        /// IsDisposed guard makes it run only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (FilletGroups != null)
                    {
                        FilletGroups.DisposeContents();
                        FilletGroups.ReSet();
                        FilletGroups = null;
                    }
                    
                    if (m_savedFilletSets != null)
                    {
                        m_savedFilletSets.DisposeContents();
                        m_savedFilletSets.ReSet();
                        m_savedFilletSets.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Swaps which of the two Breps is shown and pickable. With preview on, the fillet result
        /// is shown and the original operand is hidden; with preview off, the reverse holds.
        /// </summary>
        public override void SetPreview(bool previewOn)
        {
            IsNodeVisible = true; // lets always see this object in the tree.

            if (previewOn) // show the result of the command being previewed in dialog
            {
                ResultingPartBrep.IsNodeVisible = true;
                ResultingPartBrep.IsNodeSelectable = true;

                OriginalBrepOperand.IsNodeVisible = false;
                OriginalBrepOperand.IsNodeSelectable = false;
            }
            else
            {
                OriginalBrepOperand.IsNodeVisible = true;
                OriginalBrepOperand.IsNodeSelectable = true;

                ResultingPartBrep.IsNodeVisible = false;
                ResultingPartBrep.IsNodeSelectable = false;
            }
        }

        public override void Invalidate(ValidationTypes flagsToInvalidate)
        {
            base.Invalidate(flagsToInvalidate);
        }

        public override void Validate(ValidationTypes flagsToValidate)
        {
            base.Validate(flagsToValidate);
        }

        public override bool IsValid(ValidationTypes flagsToTest)
        {
            return base.IsValid(flagsToTest);
        }

        /// <summary>
        /// Evaluation rests entirely on the validity check, so calling this on a command that is
        /// already valid does nothing.
        /// </summary>
        public override void Evaluate()
        {
            this.UpdateCommandIfInvalid();
        }

        /// <summary>
        /// The targets are rebuilt after the base removes the selection, so the removed entity
        /// drops out of the next execution, and the views are repainted straight away.
        /// </summary>
        public override void SelectionRemove(int listIndex, int selectionIndex)
        {
            base.SelectionRemove(listIndex, selectionIndex);
            UpdateAllFilletSetsFromExternalSelection();
            Global.RepaintAllViews();
        }

        public override void UpdateCommandIfInvalid()
        {
            if (!IsValid(Global.EvaluateFlags))
            {
                // With updates disabled the command is left invalid, so a later call will try
                // again.
                if (DisableCommandUpdateMethod)
                {
                    return; // LETS NOT UPDATE THE COMMAND!!
                }

                // Without a BrepExec on the result, execution is skipped, but downstream commands
                // are still updated and this command is still marked valid.
                if (ResultingPartBrep.BrepExec != null)
                {
                    UpdateAllFilletSetsFromExternalSelection();
                    PublicExecuteInternal();

                    // Invalidates the render-style flags, except the Brep graphics cache, on the
                    // result and on everything after it, then revalidates against the evaluate
                    // flags.
                    ResultingPartBrep.Invalidate((Global.RenderStyleFlags & ~ValidationTypes.BrepGraphicsCache));
                    ResultingPartBrep.InvalidateForward((Global.RenderStyleFlags & ~ValidationTypes.BrepGraphicsCache));
                    ResultingPartBrep.Validate(Global.EvaluateFlags);
                    ResultingPartBrep.Invalidate(ValidationTypes.None);
                    ResultingPartBrep.IsValid(ValidationTypes.None);
                   
                    // the model needs to update it's graphic cache. (A model is a TopLevelObject that doesn't have a brep,
                    // but has a graph of objects.
                    ResultingPartBrep.UpdateGraphicCache();
                }

                // Updates downstream commands. Every output of each child must be a
                // CommandWithParameters for this cast to succeed.
                foreach (GraphNode node in GetChildren())
                {
                    foreach (GraphNode outputNode in node.GetOutputs())
                    {
                        var command = (CommandWithParameters)outputNode;
                        command.UpdateCommandIfInvalid();
                    }
                }

                // Marking the command valid last means later calls do nothing until it is
                // invalidated again.
                Validate(Global.EvaluateFlags);
            }
        }

        /// <summary>
        /// Pairs selection groups with fillet groups index by index, up to the shorter list, and
        /// skips any pair whose selection belongs to another top-level object. Example: 3 selection
        /// groups and 2 fillet groups rebuild pairs 0 and 1, then selection group 2 is disposed and
        /// removed. With 1 selection group and 3 fillet groups, pair 0 is rebuilt and groups 1 and
        /// 2 are emptied.
        /// </summary>
        public void UpdateAllFilletSetsFromExternalSelection()
        {
            var selectionGroups = ExternalSelection;
            if (selectionGroups == null) return;

            // Process fillet groups that have valid external selection
            var minCount = Math.Min(selectionGroups.SelectionGroups.Size, FilletGroups.Size);
            for (var i = 0; i < minCount; i++)
            {
                var selectionGroup = selectionGroups.SelectionGroups[i];
                var filletGroup = FilletGroups[i];

                if (selectionGroup.TopLevelObjectUniqueGUID != OriginalBrepOperand.UniqueGUID)
                {
                    continue;
                }

                // Either list may be null. When edges were selected, they are used and the faces
                // are ignored.
                var faces = OriginalBrepGeometry.GetFacesInSelectionGroup(selectionGroup);
                var edges = OriginalBrepGeometry.GetEdgesInSelectionGroup(selectionGroup);

                // If only faces are provided, collect adjacent edges from faces
                if (faces != null && edges == null)
                {
                    // Faces selection: derive edges
                    edges = new IwTArray<Tuple<IwEdge, IwSelectionTag>>();
                    // Each face adds all of its edges with a null selection tag, so picking a face
                    // fillets its whole boundary.
                    foreach (var faceTag in faces)
                    {
                        var face = faceTag.Item1;
                        foreach (var edge in face.GetEdges())
                        {
                            edges.Add(new Tuple<IwEdge, IwSelectionTag>(edge, null));
                        }
                    }
                }

                // Clear targets and rebuild from selection
                filletGroup.Targets.Clear();

                if (edges != null)
                {
                    foreach (var targetItem in edges)
                    {
                        // The edge is evaluated at parameter 0.5, and that point is stored as the
                        // target's selection point.
                        var ignore = new IwVector3d();
                        targetItem.Item1.EvaluatePoint(0.5, out ignore);

                        // Edge target
                        var target = new CFilletTarget
                        {
                            m_objectType = FilletObjectType.Edge,  // used for edges,
                            m_edgeOrFaceID  = targetItem.Item1.UniqueId,
                            m_vertexID = 0,
                            m_selectionPoint = ignore, // we don't need this at this point.
                            m_eEdgeOrientationInString = IwOrientationType.SameOrientation,
                            m_startLaw = 0,
                            m_endLaw = 1,
                        };
                        filletGroup.Targets.Add(target);
                    }
                }
                else if (faces != null)
                {
                    // Face targets by id (faces can be described by id as well)
                    foreach (var targetFace in faces)
                    {
                        var facePoint = new IwVector3d();
                        // The selection point is the surface point at the middle of the face's UV
                        // domain, (0.5, 0.5).
                        targetFace.Item1.Surface.EvaluatePoint(targetFace.Item1.UVDomain.Evaluate(0.5, 0.5), out facePoint);

                        var target = new CFilletTarget
                        {
                            m_objectType = FilletObjectType.Face, // used for faces
                            m_edgeOrFaceID = targetFace.Item1.UniqueId,
                            m_vertexID = 0,
                            m_selectionPoint = facePoint,
                            m_eEdgeOrientationInString = IwOrientationType.SameOrientation,
                            m_startLaw = 0,
                            m_endLaw = 1
                        };
                        filletGroup.Targets.Add(target);
                    }
                }
            }

            // Clean up fillet groups that no longer have selection events
            for (var i = selectionGroups.SelectionGroups.Size; i < FilletGroups.Size; i++)
            {
                // Fillet groups beyond the last selection group have their targets disposed and
                // cleared, so they hold no targets.
                var filletGroup = FilletGroups[i];
                foreach (var t in filletGroup.Targets)
                {
                    t.Dispose();
                }
                filletGroup.Targets.Clear();
            }

            // Remove surplus selection groups not represented by fillet groups
            while (selectionGroups.SelectionGroups.Size > FilletGroups.Size)
            {
                // Each surplus selection group is disposed before it is removed, which leaves
                // SelectionGroups no longer than FilletGroups.
                selectionGroups.SelectionGroups.LastElement.Dispose();
                selectionGroups.SelectionGroups.RemoveLast();
            }

            // The command selection lists are refreshed only after both lists have their final
            // sizes.
            UpdateAllCommandSelectionLists();
        }

        public override void StartEditing()
        {
            // Builds a fresh snapshot holding one new CFilletGroup made from each current group.
            m_savedFilletSets = new IwTArray<CFilletGroup>();

            foreach (var filletSet in FilletGroups)
            {
                m_savedFilletSets.Add(new CFilletGroup(filletSet));
            }

            base.StartEditing(); // do this last.
        }

        public override void CancelEditing()
        {
            // Only an edit of an existing command restores state. Cancelling a new command skips
            // both the restore and the base cancel.
            if (AreEditingExistingCommand)
            {
                // Restore the fillet sets saved when editing started.
                FilletGroups.DisposeContents();
                FilletGroups.ReSet();
                // The saved groups move back and the saved list is emptied, so the restored groups
                // are held only through FilletGroups and are not disposed along with the snapshot.
                FilletGroups.Append(m_savedFilletSets);
                m_savedFilletSets.ReSet();

                base.CancelEditing();
            }
        }

        public override void AcceptEditing()
        {
            // As with cancel, only an edit of an existing command discards the snapshot and calls
            // the base.
            if (AreEditingExistingCommand)
            {
                // remove the no-longer-needed saved fillet sets.
                m_savedFilletSets.DisposeContents();

                base.AcceptEditing();
            }
        }

        public override IwTArray<string> GetSelectionListNames()
        {
            IwTArray<string> names = new IwTArray<string> { "Selections" };
            return names;
        }

        /// <summary>
        /// Fillets a copy of OriginalBrepGeometry with every fillet group and installs the copy in
        /// ResultingPartBrep when the kernel reports error code 0. Any other code disposes the copy
        /// and returns Error. An exception disposes the copy and is rethrown.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // make sure we have something to work with
            IwAssert.Message("BrepFilletCommand = ExecuteInternal");
            
            var resultantBrep = ResultingPartBrep; // we are going to place the new brep over this brep.
            var srcModelObj = OriginalBrepOperand;
            
            if (resultantBrep == null || OriginalBrepGeometry == null)
            {
                return new GeomCommandExecutionResult(GeomOperationTypes.Error);
            }
            
            UpdateAllFilletSetsFromExternalSelection();
            
            var filletErrorInfo = new IwFilletErrorInfo();

            // The kernel edits a copy, so the operand's own geometry is left as it was. Its ID
            // mappers are built from the existing unique ids, the same UniqueIds the targets used
            // to name edges and faces.
            var resultBrep = new IwBrep(OriginalBrepGeometry);
            resultBrep.EditingEnabled = true;
            resultBrep.IDMappersGenerateUsingExistingUniqueIDs();
            
            
            try
            {
                // The first group carries this command's GUID. With no groups, the kernel is still
                // called, with a count of zero.
                if (FilletGroups.Size > 0)
                {
                    // used to help with selection highlighting after selection groups are built.
                    FilletGroups.FirstElement.TopLevelCommandGuid = UniqueGUID;
                }

                // All groups are passed, starting at index 0 with a count of FilletGroups.Size,
                // and the outcome is read afterwards from filletErrorInfo.
                IwFilletInterface.RoundBrepEdges(
                    resultBrep,
                    false,
                    false,
                    FilletGroups,
                    0,
                    FilletGroups.Size,
                    1,
                    false,
                    false,
                    filletErrorInfo);

                // Fresh unique IDs are generated after rounding, whether or not it succeeded.
                resultBrep.IDMappersGenerateUniqueIDs();
                
                // On success the copy goes to the result, which takes the source's appearance and
                // local transform, and the source is hidden. The copy is not disposed on this
                // path.
                if (filletErrorInfo.m_lErrorCode == 0)
                {
                    resultantBrep.CopyBooleanAppearanceFrom(srcModelObj);
                    resultantBrep.LocalTransformMatrix = srcModelObj.LocalTransformMatrix;
                    resultantBrep.SetBrepPreservingMaterials(resultBrep);
                    srcModelObj.IsNodeVisible = false;
                    return new GeomCommandExecutionResult(
                        GeomOperationTypes.None | GeomOperationTypes.All);
                }
            }
            catch
            {
                resultBrep.Dispose();
                throw;
            }

            resultBrep.Dispose();
            return new GeomCommandExecutionResult(GeomOperationTypes.Error);
        }
    }
}
