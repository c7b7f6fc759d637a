/*
 * Edits which whole objects belong to an animation track through one external selection list,
 * along with the track's center and orientation box sources. The constructors seed the list from
 * the track's current members. User picks arrive through SelectObject and list edits through the
 * SelectionRemove overrides, and each change calls Changed to rebuild the displayed entries and
 * notify listeners. ExecuteInternal changes nothing. Membership is committed by Apply, which runs
 * a MembershipEdit through the editor, or by ApplyDuringEdit inside an active edit. The static
 * Execute adds ids to a track directly and returns how many were new.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using static Teltazo.SolidsSharp.Core.GlobalCore;
namespace Teltazo.Cyborg3D.Animation {
    internal class AddToTrackAnimationCmd : AbstractTopLevelCommand {
        readonly PlatformContext context;
        readonly AnimationEditor editor;
        readonly Guid trackId;
        public static string GetCommandName() => "Add To Track";
        public static string GetToolTip() => "Edit the track's whole-object membership in the External Selection list. Accept applies the list; Cancel preserves the track and all keyframes.";
        public static string GetURI24Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddToTrack_24.png";
        public static string GetURI32Resource() => "avares://PowerSurfacingStudio/Resources/Animation/AddToTrack_32.png";
        internal event Action SelectionEdited;
        /// <summary>
        /// Track is looked up by id on every read, so it yields null once the track is no longer
        /// among the sequence's object tracks; callers use null-conditional access or validate
        /// before dereferencing it.
        /// </summary>
        internal IwAnimationTrack Track => editor.Sequence.ObjectTracks.FirstOrDefault(t => t.Id == trackId);
        /// <summary>
        /// Only groups holding at least one selection tag count, and repeated object ids collapse
        /// to their first position; e.g. tagged groups for A, B, A give [A, B].
        /// </summary>
        internal Guid[] MemberIds => ExternalSelection.SelectionGroups.Where(g => g.SelectionTags.Count > 0)
                                                                     .Select(g => g.TopLevelObjectUniqueGUID).Distinct().ToArray();
        /// <summary>
        /// Chains to the protected constructor with the track's current ids, then replaces the
        /// default name and copies the saved box sources, falling back to FirstSelected center and
        /// Combined orientation when the track has no transform settings.
        /// </summary>
        internal AddToTrackAnimationCmd(PlatformContext context, AnimationEditor editor, IwAnimationTrack track)
            : this(context, editor, track.ObjectIds) {
            trackId = track.Id;
            SetValue("TrackName", track.Name);
            CenterSource = track.ObjectTransformSettings?.CenterSource ?? IwAnimationBoxSource.FirstSelected;
            OrientationSource = track.ObjectTransformSettings?.OrientationSource ?? IwAnimationBoxSource.Combined;
        }
        /// <summary>
        /// Duplicate ids are collapsed before each gets its own group; list 0 is then made active
        /// and its display strings built, so the list is populated before any UI attaches.
        /// </summary>
        protected AddToTrackAnimationCmd(PlatformContext context, AnimationEditor editor, IEnumerable<Guid> members) : base(null) {
            this.context = context; this.editor = editor; ExternalSelection = new ExternalSelectionsList();
            DisableCommandUpdateMethod = true; SetValue("TrackName", "Explode");
            foreach(var id in members.Distinct()) AddMember(id);
            SetActiveExternalSelection(0); UpdateAllCommandSelectionLists();
        }
        public override string GetTypeName() => GetCommandName();
        public override Uri GetURI() => new(GetURI32Resource());
        public override IwTArray<string> GetSelectionListNames() => new() { "Objects in track" };
        /// <summary>
        /// Executing the command itself makes no change; membership is written only by Apply or
        /// ApplyDuringEdit.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal() => GeomCommandExecutionResult.NoChange;
        [Param(Title = "Track", Default = "", ControlFlags = ParameterControlTypes.None)]
        public string TrackName { get => GetValue<string>("TrackName"); set => SetValue("TrackName", value); }
        [Param(Title = "Objects", Default = false, ControlFlags = ParameterControlTypes.SelectionList0, ToolTip = "Existing track members are included. Pick whole objects to add them, or remove entries here. Accept applies this list; Cancel leaves the track unchanged.")]
        public bool SelectionList0 { get; set; }
        [Param(Title = "Center", Default = IwAnimationBoxSource.FirstSelected, ToolTip = "Choose the first selected object's bounding-box center or the combined bounding-box center of every object in this track. This sets the rotation and scale pivot; keyframe values are unchanged.")]
        public IwAnimationBoxSource CenterSource { get => GetValue<IwAnimationBoxSource>("CenterSource"); set => SetValue("CenterSource", value); }
        [Param(Title = "Orientation", Default = IwAnimationBoxSource.Combined, ToolTip = "Orient the gizmo from the first selected object's box, or from the combined world-aligned box (world X/Y/Z axes). This changes the editing reference frame, not the saved object placements or rotation keyframes.")]
        public IwAnimationBoxSource OrientationSource { get => GetValue<IwAnimationBoxSource>("OrientationSource"); set => SetValue("OrientationSource", value); }
        /// <summary>
        /// Finds the rows named after the two box-source properties in a parameter panel. When
        /// hidden, the rows are removed. Otherwise each combo box is widened and its tagged items
        /// relabeled. Items without an IwAnimationBoxSource tag keep their content, and any tagged
        /// value other than FirstSelected shows the combined label.
        /// </summary>
        internal void FormatBoxSourceControls(StackPanel panel, bool visible = true) {
            foreach(var property in new[] { "CenterSource", "OrientationSource" }) {
                var row = panel.Children.FirstOrDefault(child => child.Name == property);
                if(!visible) { if(row != null) panel.Children.Remove(row); continue; }
                if(row is not StackPanel stack) continue;
                foreach(var box in stack.Children.OfType<ComboBox>()) {
                    box.MinWidth = 185;    // expose the full Box-source label
                    foreach(var item in box.Items.OfType<ComboBoxItem>()) {
                        var source = item.Tag is IwAnimationBoxSource value ? value : default(IwAnimationBoxSource);
                        if(item.Tag is IwAnimationBoxSource)
                            item.Content = source == IwAnimationBoxSource.FirstSelected ? "First selected object" : "Combined bounding box";
                    }
                }
            }
        }
        /// <summary>
        /// Also true when the track or its transform settings are missing, so Apply then issues an
        /// edit even if membership is unchanged.
        /// </summary>
        bool BoxSourcesChanged {
            get { var settings = Track?.ObjectTransformSettings; return settings == null || settings.CenterSource != CenterSource || settings.OrientationSource != OrientationSource; }
        }
        /// <summary>
        /// A live object adds its own tags. An unresolved or disposed id instead gets one
        /// EntireObject tag marked not found, so the entry stays visible and removable.
        /// </summary>
        void AddMember(Guid id) {
            var group = new IwSelectionGroup(id);
            if(context.GetChildByGuid(id) is AbsGeometricObject obj && !obj.IsDisposed) obj.AddTopLevelObjectToSelectionGroup(group);
            else group.SelectionTags.Add(new() { SelectionTagType=IwSelectionTagType.EntireObject, SelectedObjectName="Missing object "+id, TagStatus=IwSelectionTagStatus.SelectedObjectNotFound });
            ExternalSelection.SelectionGroups.Add(group);
        }
        /// <summary>
        /// Null fails the type test. The context lookup by the node's GUID must return this same
        /// instance, which rejects nodes that are not top-level children of the context.
        /// </summary>
        internal bool CanSelect(GraphNode node) => node is AbsGeometricObject obj && !obj.IsDisposed && obj.IsMoveable && obj is not VPGAMeshFaceGroupObject && context.GetChildByGuid(node.UniqueGUID) == obj;
        /// <summary>
        /// Picking an existing member removes it only when toggle is set; otherwise the pick is
        /// ignored, so duplicates never enter the list.
        /// </summary>
        internal void SelectObject(GraphNode node, bool toggle = false) {
            if(!CanSelect(node)) return;
            int index = Array.IndexOf(MemberIds, node.UniqueGUID);
            if(index >= 0) { if(toggle) SelectionRemove(0, index); return; }
            AddMember(node.UniqueGUID); Changed();
        }
        /// <summary>
        /// The list strings are rebuilt before SelectionEdited fires, so handlers see the current
        /// entries. Command availability is then requeried.
        /// </summary>
        void Changed() { UpdateAllCommandSelectionLists(); SelectionEdited?.Invoke(); CommandManager.InvalidateRequerySuggested(); }
        protected override IwStatus UpdateCommandSelectionList(int externalSelectionIndex) {
            // Only list 0 exists; other indexes succeed without work. Each tag's status and name
            // are refreshed from the scene and numbered from 1, e.g. "2) Box (NOT FOUND!)". Any
            // unresolved entry makes the result Error.
            if(externalSelectionIndex != 0) return IwStatus.IW_SUCCESS; CommandSelectionList.Clear(); bool missing=false;
            foreach(var group in ExternalSelection.SelectionGroups) { var obj=context.GetChildByGuid(group.TopLevelObjectUniqueGUID);
                foreach(var tag in group.SelectionTags) { bool found=obj!=null && !obj.IsDisposed; tag.TagStatus=found?IwSelectionTagStatus.SelectionObjectIsFound:IwSelectionTagStatus.SelectedObjectNotFound; if(found) tag.SelectedObjectName=obj.Name; CommandSelectionList.Add($"{CommandSelectionList.Count+1}) {tag.SelectedObjectName}{(found?"":" (NOT FOUND!)")}"); missing|=!found; } }
            return missing ? IwStatus.Error : IwStatus.IW_SUCCESS;
        }
        /// <summary>
        /// Any index other than 0 sets the active index to -1, so no list is active.
        /// </summary>
        public override void SetActiveExternalSelection(int listIndex, bool onlySetIndex = false) { ActiveExternalSelectionIndex = listIndex==0?0:-1; if(AttachedUIComponent!=null) GlobalCore.UICallback.UpdateCommandSelectionListColoring(AttachedUIComponent); }
        public override void SelectionRemove(int listIndex, int selectionIndex) {
            // Out-of-range or foreign-list requests are ignored. The group is disposed only after
            // it leaves the list.
            if(listIndex!=0 || selectionIndex<0 || selectionIndex>=ExternalSelection.SelectionGroups.Count) return; var item=ExternalSelection.SelectionGroups[selectionIndex]; ExternalSelection.SelectionGroups.RemoveAt(selectionIndex); item.Dispose(); Changed(); }
        public override void SelectionRemoveAll(int listIndex) { if(listIndex==0) { ExternalSelection.Clear(); Changed(); } }
        /// <summary>
        /// Walks backwards so each removal does not shift indexes still to be checked.
        /// </summary>
        public override void SelectionRemoveInvalid(int listIndex) { if(listIndex==0) for(int i=ExternalSelection.SelectionGroups.Count-1;i>=0;i--) if(!CanSelect(context.GetChildByGuid(ExternalSelection.SelectionGroups[i].TopLevelObjectUniqueGUID))) SelectionRemove(0,i); }
        public override void SelectionPreview(int listIndex, int selectionIndex) => SelectionHoverStart(listIndex, selectionIndex);
        public override void SelectionHoverStart(int listIndex, int selectionIndex) {
            var ids=MemberIds;
            // Highlights the member at that MemberIds position if it resolves to a node. The views
            // repaint even when nothing is highlighted.
            if(listIndex==0 && selectionIndex>=0 && selectionIndex<ids.Length && context.GetChildByGuid(ids[selectionIndex]) is GraphNode node) Global.SetAnimationHoveredNodes([node]);
            Global.RepaintAllViews();
        }
        public override void SelectionHoverFinish(int listIndex, int selectionIndex) { Global.SetAnimationHoveredNodes([]); Global.RepaintAllViews(); }
        /// <summary>
        /// Checks run in order and only the first failure's message is kept: the track is
        /// targetable, both enum values are defined, and every member is selectable. The
        /// replacement rule is consulted only when the list differs from the track's ids.
        /// SequenceEqual is order-sensitive, so a reordered list counts as a change.
        /// </summary>
        internal virtual bool ValidateMembers(out string error) {
            error = null;
            if(!MembershipAnimationCommand.CanTarget(editor, Track)) error = "The track is unavailable or another edit is active.";
            else if(!Enum.IsDefined(typeof(IwAnimationBoxSource), CenterSource) || !Enum.IsDefined(typeof(IwAnimationBoxSource), OrientationSource)) error = "Choose a valid center and orientation source.";
            else if(MemberIds.Any(id => !CanSelect(context.GetChildByGuid(id)))) error = "Remove missing or non-movable objects from the list.";
            else if(!MemberIds.SequenceEqual(Track.ObjectIds) && !MembershipEdit.CanReplace(editor, Track, MemberIds))
                error = "Mirror Explode requires its original driver and at least two objects. Delayed followers must fit within 24 hours.";
            return error == null;
        }
        /// <summary>
        /// Errors go to the editor status. An unchanged list in the same order with unchanged box
        /// sources returns true without running a command. Otherwise a MembershipEdit with add set
        /// to null is executed.
        /// </summary>
        internal virtual bool Apply() {
            if(!ValidateMembers(out string error)) { editor.SetStatus(error); return false; }
            if(MemberIds.SequenceEqual(Track.ObjectIds) && !BoxSourcesChanged) return true;
            return editor.ExecuteCommand(new MembershipEdit(editor, Track, MemberIds, null, CenterSource, OrientationSource));
        }
        /// <summary>
        /// The track must still be undisposed and parented to the editor's sequence. Unlike
        /// ValidateMembers, the replacement check always runs, even for an unchanged list.
        /// </summary>
        internal bool ValidateMembersDuringEdit(out string error) {
            error = null;
            var track = Track;
            if(track == null || track.IsDisposed || track.Parent != editor.Sequence) error = "The animation track is unavailable.";
            else if(!Enum.IsDefined(typeof(IwAnimationBoxSource), CenterSource) || !Enum.IsDefined(typeof(IwAnimationBoxSource), OrientationSource)) error = "Choose a valid center and orientation source.";
            else if(MemberIds.Any(id => !CanSelect(context.GetChildByGuid(id)))) error = "Remove missing or non-movable objects from the list.";
            else if(!MembershipAnimationCommand.CanReplaceDuringEdit(editor, track, MemberIds)) error = "This object list is invalid for the track. Mirror Explode needs at least two objects; radial motion needs one.";
            return error == null;
        }
        /// <summary>
        /// Applies the replacement through MembershipAnimationCommand.ReplaceDuringEdit rather than
        /// through editor.ExecuteCommand.
        /// </summary>
        internal bool ApplyDuringEdit() {
            if(!ValidateMembersDuringEdit(out string error)) { editor.SetStatus(error); return false; }
            return MembershipAnimationCommand.ReplaceDuringEdit(editor, Track, MemberIds, CenterSource, OrientationSource);
        }
        internal static bool CanExecute(AnimationEditor editor, IwAnimationTrack track, IEnumerable<Guid> ids) => MembershipEdit.CanAdd(editor, track, ids);
        /// <summary>
        /// A null ids argument becomes empty and duplicates are removed. The added count is taken
        /// before the command runs, e.g. track {A} with ids [A, B, B] gives members [A, B] and
        /// added 1. Returns 0 when the add is rejected or the command fails.
        /// </summary>
        internal static int Execute(AnimationEditor editor, IwAnimationTrack track, IEnumerable<Guid> ids) {
            var members = (ids ?? []).Distinct().ToArray();
            if(!CanExecute(editor, track, members)) return 0;
            int added = members.Except(track.ObjectIds).Count();
            return editor.ExecuteCommand(new MembershipEdit(editor, track, members, true)) ? added : 0;
        }
        /// <summary>
        /// Wraps CanChange with add set to true for adding and null for replacing; the new modifier
        /// hides the base CanReplace.
        /// </summary>
        sealed class MembershipEdit : MembershipAnimationCommand {
            internal MembershipEdit(AnimationEditor editor, IwAnimationTrack track, Guid[] ids, bool? add, IwAnimationBoxSource? centerSource = null, IwAnimationBoxSource? orientationSource = null) : base(editor, track, ids, add, centerSource, orientationSource) { }
            internal static bool CanAdd(AnimationEditor editor, IwAnimationTrack track, IEnumerable<Guid> ids) => CanChange(editor, track, ids, true);
            internal static new bool CanReplace(AnimationEditor editor, IwAnimationTrack track, IEnumerable<Guid> ids) => CanChange(editor, track, ids, null);
        }
    }
}
