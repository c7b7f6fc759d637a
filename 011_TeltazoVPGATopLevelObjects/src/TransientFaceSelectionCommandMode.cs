/*
 * Runs a viewport mode for picking faces on brep objects. Mouse moves highlight the face under the
 * cursor on the nearest pickable object and make that object the editing object. Left clicks
 * toggle the face in the object's face selection and record it in two parallel lists, and a click
 * on empty space clears everything. A right-button release pops the mode. EndMode then passes both
 * lists to the static insert callback and restores the editing object that BeginMode saved, so
 * BeginMode must run before picking starts.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;

using Teltazo.SubCommands;

namespace Teltazo.VPGATopLevelObjects
{
    public class TransientFaceSelectionCommandMode : ObjectSelectionCommandMode
    {
		#region Members
        /// <summary>
        /// The brep currently highlighted by hovering; when the cursor leaves it or moves to
        /// another node, its highlight is cleared and its graphics cache invalidated.
        /// </summary>
        VPGABrepObject ObjectUnderCursor { get; set; }
        /// <summary>
        /// Captured in BeginMode and restored in EndMode, so hovering can change the editing object
        /// freely while the mode is active.
        /// </summary>
        object oldEditObject;
        /// <summary>
        /// Parallel to facesPicked: entry i of each list forms one picked object/face pair, so both
        /// lists are always added to and removed from together.
        /// </summary>
        IwTArray<VPGABrepObject> brepsPicked = new IwTArray<VPGABrepObject>();
        IwTArray<IwFace> facesPicked = new IwTArray<IwFace>();

        object m_Sender;
        /// <summary>
        /// The last mouse position seen on a move; Render uses it to place hint text beside the
        /// cursor.
        /// </summary>
        IwMouseData m_e;

        public bool donePicking;
        public delegate void UpdateInsertedFacesCallback(IwTArray<VPGABrepObject> brepObjects, IwTArray<IwFace> faces);
        /// <summary>
        /// Static, so it is shared by every instance; the two-argument constructor overwrites it,
        /// while the parameterless one keeps whatever was set before.
        /// </summary>
        public static UpdateInsertedFacesCallback UpdateInsertedFacesEvent;
        public delegate bool CanPickObjectsCallback(AbsGeometricObject Object);
        /// <summary>
        /// When set, any root it rejects is skipped by both hover picking and click picking.
        /// </summary>
        public static CanPickObjectsCallback CanPickObjectsEvent;

		#endregion Members
		public TransientFaceSelectionCommandMode()
			: base(false, null)
		{
			
		}
        public TransientFaceSelectionCommandMode(UpdateInsertedFacesCallback InsertCallBack, CanPickObjectsCallback CanPickCallBack)
            : base(false, null)
        {
            UpdateInsertedFacesEvent = InsertCallBack;
            CanPickObjectsEvent = CanPickCallBack;

        }
        #region Implementation of abstract methods
        // rendering
        public override void Render(Viewport viewport)
        {
            // Hints are drawn only in the active viewport, and only when the platform setting to
            // show mode names is on.
            if (viewport == Global.ActiveViewport && Global.PlatformSettings.DisplayCommandModeName)
            {
                Viewport.DrawStringOnScreen("Insertion Command Mode:\n Click Right Button To Exit Mode\n Click Left Button To Pick Face(s)", 5, 5, Global.PlatformSettings.TextColor, 16, 0);
                if (m_e != null)
                {
                    // Offset from the cursor: with the cursor at (100, 40), the text starts at
                    // (115, 45).
                    Viewport.DrawStringOnScreen("Pick Faces To Insert", 15 + m_e.X, 5 + m_e.Y, Global.PlatformSettings.TextColor, 16, 0);
                }
            }
        }
        #endregion Implementation of abstract methods

        /// <summary>
        /// Starts a new face selection when the object has none or has a non-face one; otherwise it
        /// works on a copy, so the change reaches the object only through the SelectionCmd sent at
        /// the end. deselected is true when the face is no longer selected after the toggle.
        /// </summary>
        public void ToggleSelection(VPGABrepObject bo, IwFace face, out bool deselected)
        {
            AbstractTopologySelection selection;
            if (bo.BrepExec.CurrentSelection == null || bo.BrepExec.CurrentSelection.SelectionType != TopologyType.Face)
            {
                selection = AbstractTopologySelection.CreateSelection(bo.BrepExec, TopologyType.Face);
            }
            else
            {
                selection = bo.BrepExec.CurrentSelection.Copy();
            }
            selection.ToggleIndex(face.UniqueId);
            deselected = false;
            if(!selection.IsSelected(face.UniqueId))
                deselected = true;
            SendSelection(bo,selection);
        }
        public void ClearSelection(VPGABrepObject bo)
        {
            bo.Invalidate(ValidationTypes.BrepGraphicsCache);
            bo.BrepExec.ClearSelection();
        }
        protected void SendSelection(VPGABrepObject bo, AbstractTopologySelection selection)
        {
            // Invalidates the global current editing object, which hovering has already set to the
            // object under the cursor.
            Global.CurrentEditingObject.Invalidate(ValidationTypes.BrepGraphicsCache);
            SelectionCmd selectionCmd = new SelectionCmd(bo.BrepExec, selection);
            selectionCmd.Send();
        }

        #region Implementation of virtual methods

        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            m_Sender = sender;
            m_e = e;
            IwTArray<AbsGeometricObject> Roots = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            bool CursorHit= false;
            foreach (var root in Roots)
            {
                if (!root.IsNodeSelectable)
                    continue;
                if (CanPickObjectsEvent != null)
                {
                    if (!CanPickObjectsEvent(root))
                        continue;
                }
                    // Hover picking is restricted to faces, so any sub-object recorded for the hit
                    // is a face.
                    TopologyType type = TopologyType.Face;
                    // Pick results are not used here directly; they are read back below through
                    // Global.GetClosestSelectionHit.
                    if (root.Pick(type, e.X, e.Y))
                    {
                        CursorHit = true;
                    }
            }

            // Nothing under the cursor: drop the previous highlight and restore the arrow cursor.
            if (CursorHit == false)
            {
                if (ObjectUnderCursor!=null)
                {
                    VPGABrepObject NewObject = ObjectUnderCursor;
                    ObjectUnderCursor = null;
                    NewObject.ClearSubObjectsUnderCursor();
                    NewObject.Invalidate(ValidationTypes.BrepGraphicsCache);

                }
                GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
            }
            else
            {
                SelectionHit closest = Global.GetClosestSelectionHit();
                // The hovered node changed, so the old object is unhighlighted and the editing
                // object is cleared before the new one is set.
                if (ObjectUnderCursor != null && ObjectUnderCursor != closest.hitNode )
                {
                    VPGABrepObject NewObject = ObjectUnderCursor;
                    ObjectUnderCursor = null;
                    NewObject.ClearSubObjectsUnderCursor();
                    NewObject.Invalidate(ValidationTypes.BrepGraphicsCache);
                    GlobalCore.UICallback.SetEditingObject(null, false);
                }
                
                // The as-cast yields null for a non-brep hit, so no highlight is set and the
                // editing object becomes null.
                ObjectUnderCursor = closest.hitNode as VPGABrepObject;
                GlobalCore.UICallback.SetEditingObject(ObjectUnderCursor);

                if (ObjectUnderCursor != null)
                {
                    IIdentifiable subObject = closest.GetHitSubObject();
                    ObjectUnderCursor.SetSubObjectUnderCursor(subObject, closest, TopologyType.Face);
                    ObjectUnderCursor.Invalidate(ValidationTypes.BrepGraphicsCache);
                }
            }
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Reports the picked pairs whether or not cancelCommand is set, because the parameter is
        /// not consulted.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            UpdateInsertedFacesEvent(brepsPicked, facesPicked);
            

            if (GlobalCore.UICallback != null)
                GlobalCore.UICallback.ClearContextMenu();
            if (Global.CommandModeController != null)
				Global.CommandModeController.ClearAuxillaryCommandModes();
            GlobalCore.UICallback.SetEditingObject(oldEditObject);
        }

        public override void BeginMode()
        {
            // Both lists are emptied before the base mode starts, so each session reports only its
            // own picks.
            facesPicked.ReSet();
            brepsPicked.ReSet();
            oldEditObject = GlobalCore.UICallback.GetEditingObject();
			base.BeginMode();
        }
      
        /// <summary>
        /// Replaces every auxiliary mode with a single GizmoCommandMode, then refreshes the object
        /// viewer.
        /// </summary>
        public override void RestartMode()
        {
			if (Global.CommandModeController != null)
			{
                Global.CommandModeController.ClearAuxillaryCommandModes();
                Global.CommandModeController.AddAuxillaryCommandMode(new GizmoCommandMode());
                
			}
			if (GlobalCore.UICallback != null)
				GlobalCore.UICallback.RefreshObjectViewer();
        }

        public override void MouseUpTopLevel(object sender, IwMouseData mData)
        {
        
            // Only the right button is handled on release; face picking happens on mouse down.
            if (mData.RightButton)
            {
                
                Global.CommandModeController.PopCommandMode();
                Global.RepaintAllViews();
                return;
            }  
        }

        /// <summary>
        /// Toggles the face, then keeps the lists in step with the result. For lists [A, B] and
        /// [f1, f2], deselecting B/f2 removes index 1. Re-selecting a face appends the pair again
        /// at the end.
        /// </summary>
        public void AddBrepFacePair(VPGABrepObject nodeSelected, IwFace face)
        {
            bool deselected;

            ToggleSelection(nodeSelected, face, out deselected);
            if (deselected)
            {
                for (int i = 0; i < brepsPicked.Size; i++)
                {
                    if (nodeSelected == brepsPicked[i] && face == facesPicked[i])
                    {
                        brepsPicked.RemoveAt(i);
                        facesPicked.RemoveAt(i);
                        return;
                    }
                }

                return;
            }
            brepsPicked.Add(nodeSelected);
            facesPicked.Add(face);
        }
        
        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            // Right and middle presses are ignored here; a right press leaves the mode on mouse
            // up.
            if (e.RightButton || e.MiddleButton) return;

            // Stale hits are cleared first, so the closest hit comes only from this click.
            Global.ClearSelectionHits();
            IwTArray<AbsGeometricObject> Roots = Global.OpenContext.GraphicObjContainer.GetVisibleGeomObjectsInTree(false);
            // Collected but never read in this method; a later root sharing a reference geometry
            // replaces the earlier entry.
            Dictionary<AbsGeometricObject, AbsGeometricObject> LookupFromReferenceGeom = new Dictionary<AbsGeometricObject, AbsGeometricObject>();
            foreach (var root in Roots)
            {
                if (root == null || !root.IsNodeSelectable)
                    continue;
                if (CanPickObjectsEvent != null)
                {
                    if (!CanPickObjectsEvent(root))
                        continue;
                }
                if(root.Pick(e.X, e.Y, root) )
                {
                    if(root.ReferenceGeometry!=null)
                    LookupFromReferenceGeom[root.ReferenceGeometry] = root;
                }
            }
            SelectionHit closest = Global.GetClosestSelectionHit();

            // A click on empty space clears the selection on every picked brep and empties both
            // lists.
            if (closest.hitNode == null)
			{
                foreach(var brep in brepsPicked)
                    ClearSelection(brep);
                brepsPicked.ReSet();
                facesPicked.ReSet();
                Global.RepaintAllViews();
                return;
			}
			
			// Null when the hit node is not a brep object.
			VPGABrepObject nodeToToggle = closest.hitNode as VPGABrepObject;

			IIdentifiable subObject = closest.GetHitSubObject();
       
                // Only face hits are recorded; a hit on any other sub-object, or no sub-object,
                // leaves the selection unchanged.
                if (subObject==null||!(subObject is IwFace) ) return;

                AddBrepFacePair(nodeToToggle, subObject as IwFace);

             Global.RepaintAllViews();
        }
		#endregion Implementation of virtual methods
	}
}
