/*
 * Lets the user record animation by dragging objects with the transform gizmo. On begin or restart
 * it takes the document's active animation, or creates one when there is none, and shows it in the
 * property grid. It reattaches every stored path to its graphic object by unique id and installs a
 * gizmo helper mode. A left click selects the picked object, or the object that owns a picked
 * reference geometry, and hooks the gizmo events. Gizmo translations then append timed points and
 * refit a B-spline path, while rotations add delta rotations keyed at the current frame. EndMode
 * puts every object back at its original placement and unhooks the gizmo.
 */
using Teltazo.VPGASubObjectCommands.Interface;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using Teltazo.VPGAGraphManager.WindowsInterface;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;

namespace Teltazo.VPGATopLevelObjects
{
    public class AnimateObjectsCommandMode : ObjectSelectionCommandMode
    {
        /// <summary>
        /// Set by BeginMode, RestartMode or the constructor and cleared by EndMode. EndMode unhooks
        /// the gizmo handlers before clearing it, since UpdateNodeTranslation and
        /// UpdateNodeRotation use it without a null check.
        /// </summary>
        public VPGAAnimationObject AnimationObject { get; set; }

        /// <summary>
        /// Draws only the hint text, only in the active viewport, and only when the platform
        /// setting asks for mode names; the base rendering is not called.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (viewport == Global.ActiveViewport)
            {
                var sys = Global.PlatformSettings;
                if (sys.DisplayCommandModeName)
                {
                    Viewport.DrawStringOnScreen("Animation Mode:\n    Left Click To Select\n   Space for Viewing Mode", 5, 5, sys.TextColor);
                }
            }
        }

        public IwTArray<IwVector3d> originPoints = new IwTArray<IwVector3d>();

        /// <summary>
        /// Restarted when each gizmo drag begins; every recorded point's time is measured from that
        /// start.
        /// </summary>
        protected HiPerfTimer timer = new HiPerfTimer();

        public AnimateObjectsCommandMode() : base(false, null)
        {

        }
        public AnimateObjectsCommandMode(VPGAAnimationObject animationObj) : base(false, null)
        {
            AnimationObject = animationObj;
        }

        /// <summary>
        /// Resolves each path's node id to a live graphic object and puts that object back at the
        /// path's original placement. UpdateTransformsToCurrentFrame then reapplies the animation.
        /// A path whose node is not found asserts and keeps whatever active object it had.
        /// </summary>
        public void ReAttachPathsToGraphicObjects()
        {
            if (AnimationObject != null)
            {
                foreach (AnimationPath path in AnimationObject.m_animationPaths)
                {
                    GraphicObject obj = Global.OpenContext.GraphicObjContainer.GetChildById(path.m_nodeUniqueId) as GraphicObject;
                    if (obj != null)
                    {
                        path.m_activeGraphicObject = obj;
                        path.m_activeGraphicObject.NodePlacement = path.m_originalNodePlacement;
                    }
                    else
                    {
                        IwAssert.Fails();
                    }

                }

                AnimationObject.UpdateTransformsToCurrentFrame();
            }

        }

        public override void BeginMode()
        {
            // Unconditionally clear the selection list.  This is important for the case
            // where a shortcut key has been used to shift away to a different editing command
            // and then back to the Animate command. In this case we don't want to carry a
            // potentially populated selection list from one command to another (possibly
            // containing graphic objects that are not even in the current document -
            // which we have done when rolling forward and back the command history)
            // while also having an empty Animation document tree.
            Global.OpenContext.ObjectExec.Select(null, SelectAction.ClearSelectionListFirst);


            // The auxiliary modes are replaced by a single gizmo mode, so dragging selected
            // objects goes through a TransformGizmo.
            if (Global.CommandModeController != null)
            {
                Global.CommandModeController.ClearAuxillaryCommandModes();
                Global.CommandModeController.AddAuxillaryCommandMode(new GizmoCommandMode());
            }


            AnimationObject = Global.OpenContext.AnimationContainer.ActiveAnimation;


            // If this document has no animation, create one now
            if (AnimationObject == null)
            {
                AnimationObject = new VPGAAnimationObject(Global.OpenContext.AnimationContainer);
                // A newly created animation becomes the only selected animation in the container.
                Global.OpenContext.AnimationContainer.Select(AnimationObject, SelectAction.ClearSelectionListFirst);
            }

            GlobalFramework.UICallback.SetPropertyGridObject(AnimationObject);

            ReAttachPathsToGraphicObjects();
        }

        /// <summary>
        /// Does the same setup as BeginMode except that it keeps the current object selection, and
        /// it also hooks the gizmo handlers when a gizmo already exists.
        /// </summary>
        public override void RestartMode()
        {
            if (Global.CommandModeController != null)
            {
                Global.CommandModeController.ClearAuxillaryCommandModes();
                Global.CommandModeController.AddAuxillaryCommandMode(new GizmoCommandMode());
            }

            AnimationObject = Global.OpenContext.AnimationContainer.ActiveAnimation;

            // If this document has no animation, create one now
            if (AnimationObject == null)
            {
                AnimationObject = new VPGAAnimationObject(Global.OpenContext.AnimationContainer);
                Global.OpenContext.AnimationContainer.Select(AnimationObject, SelectAction.ClearSelectionListFirst);
            }

            GlobalFramework.UICallback.SetPropertyGridObject(AnimationObject);
            ReAttachPathsToGraphicObjects();
            SetGizmoEventsHooked(true);
        }

        /// <summary>
        /// Always removes the four handlers first; removing a handler that is not attached does
        /// nothing, so each handler ends up attached at most once. Returns without change when
        /// there is no open document, no gizmo, or the gizmo named ObjectGizmo is not a
        /// TransformGizmo.
        /// </summary>
        private void SetGizmoEventsHooked(bool hooked)
        {
            if (Global.OpenContext == null || Global.OpenContext.ObjectExec.GizmoCount <= 0)
                return;
            TransformGizmo trfmgizmo = Global.OpenContext.ObjectExec.GetGizmo("ObjectGizmo") as TransformGizmo;
            if (trfmgizmo == null)
                return;
            trfmgizmo.UpdateGizmoRotationEvent -= UpdateNodeRotation;
            trfmgizmo.UpdateGizmoTranslationEvent -= UpdateNodeTranslation;
            trfmgizmo.GizmoOnEndEvent -= FinishedGizmoMovement;
            trfmgizmo.GizmoOnBeginEvent -= StartGizmoMovement;
            if (hooked)
            {
                trfmgizmo.UpdateGizmoRotationEvent += UpdateNodeRotation;
                trfmgizmo.UpdateGizmoTranslationEvent += UpdateNodeTranslation;
                trfmgizmo.GizmoOnEndEvent += FinishedGizmoMovement;
                trfmgizmo.GizmoOnBeginEvent += StartGizmoMovement;
            }
        }

        /// <summary>
        /// Restores every attached object to its original placement and detaches it from its path.
        /// It then unhooks the gizmo, clears the animation reference and the auxiliary modes, and
        /// empties the property grid.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            if (AnimationObject != null)
            {
                foreach (AnimationPath path in AnimationObject.m_animationPaths)
                {
                    if (path.m_activeGraphicObject != null)
                    {
                        // Put back the orignal placement..
                        path.m_activeGraphicObject.NodePlacement = path.m_originalNodePlacement;
                        path.m_activeGraphicObject = null;
                    }
                }

            }

            SetGizmoEventsHooked(false);
            AnimationObject = null;

            if (Global.CommandModeController != null)
            {
                Global.CommandModeController.ClearAuxillaryCommandModes();
            }
            
            GlobalFramework.UICallback.SetPropertyGridObject(null);
        }


        /// <summary>
        /// Keys are ignored at this level while the mode is active.
        /// </summary>
        public override void KeyDownTopLevel(object sender, KeyEventArgs e)
        {
        }



        public override void MouseDownTopLevel(object sender, IwMouseData e)
        {
            if (null == Global.OpenContext)
                return;

            // Only left clicks run the pick and selection logic here.
            if (!e.LeftButton)
                return;


            Global.ClearSelectionHits();

            //make sure child objects that are selected pick up the gizmos
            System.Collections.ArrayList children = Global.OpenContext.GraphicObjContainer.Children.Clone() as System.Collections.ArrayList;
            // Maps a picked object's reference geometry to that object, so a hit on the reference
            // geometry selects its owner instead.
            Dictionary<GraphicObject, GraphicObject> pairs = new Dictionary<GraphicObject, GraphicObject>();
            //pairs of [child, root node]

            bool pickedSomething = false;
            foreach (GraphicObject p_go in children)
            {
                if (p_go.Pick(e.X, e.Y))
                {

                    pickedSomething = true;

                    System.Console.WriteLine("Hit Something = true");
                    if (p_go.ReferenceGeometry != null)
                    {
                        pairs.Add(p_go.ReferenceGeometry, p_go);
                    }
                }
            }

            if (pickedSomething)
            {

                // If no modifier key is pressed, clear the selection list first. Otherwise append to it.
                SelectAction action = SelectAction.ClearSelectionListFirst;
                if (NativeMethods.IsKeyDown(WindowsKey.ControlKey)) //only one key at this time
                {
                    action = SelectAction.AddToSelectionList;
                }

                // Get the closest hit. This also sorts the hit list!
                GraphicObject p_closestSubNode = Global.GetClosestSelectionHit().hitNode;


                // A closest hit that is not a reference geometry is selected as it is.
                if (pairs.ContainsKey(p_closestSubNode))
                {
                    p_closestSubNode = pairs[p_closestSubNode];
                }

                Global.OpenContext.ObjectExec.Select(p_closestSubNode, action);
                GlobalFramework.UICallback.SetPropertyGridObject(AnimationObject);

                //Hook control gizmos to NodeTransform
                if (Global.OpenContext.ObjectExec.GizmoCount > 0)
                {
                    TransformGizmo trfmgizmo = Global.OpenContext.ObjectExec.GetGizmo("ObjectGizmo") as TransformGizmo;
                    // Only a TransformGizmo raises the events recorded here; any other gizmo type
                    // is left unhooked.
                    if (trfmgizmo != null)
                    {
                        // Handlers are added on every click that selects something; they are
                        // removed first so a gizmo kept between clicks holds each handler once.
                        trfmgizmo.UpdateGizmoRotationEvent -= UpdateNodeRotation;
                        trfmgizmo.UpdateGizmoTranslationEvent -= UpdateNodeTranslation;
                        trfmgizmo.GizmoOnEndEvent -= FinishedGizmoMovement;
                        trfmgizmo.GizmoOnBeginEvent -= StartGizmoMovement;
                        trfmgizmo.UpdateGizmoRotationEvent += UpdateNodeRotation;
                        trfmgizmo.UpdateGizmoTranslationEvent += UpdateNodeTranslation;
                        trfmgizmo.GizmoOnEndEvent += FinishedGizmoMovement;
                        trfmgizmo.GizmoOnBeginEvent += StartGizmoMovement;
                    }
                }

                // Clears the hover highlight and invalidates the newly selected node so that it
                // redraws.
                Global.ObjectUnderMouse = null;
                p_closestSubNode.Invalidate(ValidationTypes.Node);
                Global.RepaintAllViews();

            }
            else
            {
                // A click on empty space clears the selection and shows this mode's own properties
                // instead of the animation.
                Global.OpenContext.ObjectExec.Select(null, SelectAction.ClearSelectionListFirst);
                GlobalFramework.UICallback.SetPropertyGridObject(this);
                Global.RepaintAllViews();
            }
        }


        /// <summary>
        /// Set true only when UpdateNodeTranslation creates a new path, and set false when a gizmo
        /// drag ends; translation points are recorded only while it is true.
        /// </summary>
        bool CapturingPath { get; set; }


        public void StartGizmoMovement(Gizmo gizmo, int x, int y)
        {
            timer.Start();
        }
        public void FinishedGizmoMovement(Gizmo gizmo)
        {
            CapturingPath = false;
        }

        /// <summary>
        /// Finds the node's path by unique id, creating one over the clip's frame range if none
        /// exists. A new path first gets the pivot origin at time 0. Each movement is turned into a
        /// world vector by the pivot placement and added to the last point, with the elapsed time.
        /// For example, an identity pivot at the origin and two moves of (1,0,0) give points
        /// (0,0,0), (1,0,0) and (2,0,0). The curve is fitted once there are more than three points,
        /// which is from the third movement on.
        /// </summary>
        public void UpdateNodeTranslation(IwObjectInWorld node, IwVector3d  movement)
        {
            AnimationPath path = null;

            foreach (AnimationPath check in AnimationObject.m_animationPaths)
            {
                if (node.UniqueId == check.m_nodeUniqueId)
                {
                    path = check;
                    break;
                }
            }

            // New paths are the only place capture is switched on. In a later drag, after
            // FinishedGizmoMovement has cleared the flag, moving a node that already has a path
            // records nothing.
            if (path == null)
            {
                CapturingPath = true;
                path = new AnimationPath(node, AnimationObject.StartFrameOfClip, AnimationObject.NumberClipFrames);
                AnimationObject.m_animationPaths.Add(path);
            }

            if (!CapturingPath) return;

            if (path.m_digitizePoints == null)
                path.m_digitizePoints = new IwTArray<IwVector3d>();

            if (path.m_digitizePoints.Size == 0)
            {
                path.m_digitizePoints.Add(node.NodePivotPlacement.Origin);
                path.m_time.Add(0);
            }

            IwVector3d workingMovement = node.NodePivotPlacement.TransformVector(movement);

            IwVector3d cp = path.m_digitizePoints.LastElement;

            path.m_digitizePoints.Add(cp + workingMovement);
            path.m_time.Add(timer.TimeSinceStart());

            if (path.m_digitizePoints.Size > 3)
            {
                // The previous curve is disposed and cleared before the fit writes a new one
                // through the ref argument.
                if (path.m_animationPath != null)
                {
                    path.m_animationPath.Dispose();
                    path.m_animationPath = null;
                }

                // Refits the whole path from all digitized points with chord-length
                // parameterization, using AnimationCurvePoints as the first argument.
                IwBSplineCurve.CreateApproximatingCurve(AnimationObject.AnimationCurvePoints, IwCurveParameterizationType.Chordlength, 3, 3, path.m_digitizePoints, null, null, null,ref path.m_animationPath);
            }
        }


        /// <summary>
        /// Ignores rotations made at the clip's start frame. On any other frame it finds or creates
        /// the node's path and adds the delta rotation keyed at the current frame. Unlike
        /// translation, this does not depend on CapturingPath.
        /// </summary>
        public void UpdateNodeRotation(IwObjectInWorld node, IwVector3d pnt, IwVector3d axis, double rotationAngleDeg)
        {
            AnimationPath path = null;

            foreach (AnimationPath check in AnimationObject.m_animationPaths)
            {
                if (node.UniqueId == check.m_nodeUniqueId)
                {
                    path = check;
                    break;
                }
            }

            if (AnimationObject.CurrentFrame == AnimationObject.StartFrameOfClip) return;

            if (path == null && AnimationObject.CurrentFrame != AnimationObject.StartFrameOfClip)
            {
                path = new AnimationPath(node, AnimationObject.StartFrameOfClip, AnimationObject.NumberClipFrames);
                AnimationObject.m_animationPaths.Add(path);
            }

            path.AddNodeDeltaRotation(AnimationObject.CurrentFrame, pnt, axis, rotationAngleDeg);

        }


        static void SwapArrayElements(ArrayList array, int index1, int index2)
        {
            object objswap1 = array[index1];
            array[index1] = array[index2];
            array[index2] = objswap1;
        }

        /// <summary>
        /// Hover feedback: sets a cross cursor while over an object and makes the closest hit the
        /// object under the mouse. Otherwise it sets an arrow cursor and clears the hovered object.
        /// </summary>
        public override void MouseMoveTopLevel(object sender, IwMouseData e)
        {
            if (null == Global.OpenContext)
                return;

            //Pre processing
            bool pickedSomething = false;
            Global.ClearSelectionHits();

            foreach (GraphicObject p_go in Global.OpenContext.GraphicObjContainer.Children.Clone() as System.Collections.ArrayList)
            {
                if (p_go.Pick(e.X, e.Y))
                {
                    pickedSomething = true;
                    GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.Cross);
                }
            }

            if (pickedSomething == false)
            {
                // Views are repainted only when a hovered object was actually cleared, so plain
                // mouse moves over empty space cause no repaint.
                if (Global.ObjectUnderMouse != null)
                {
                    Global.ObjectUnderMouse = null;
                    Global.RepaintAllViews();
                }

                GlobalFramework.UICallback.SetActiveViewportCursor(Cursors.Arrow);
                return;
            }


            SelectionHit sel = Global.GetClosestSelectionHit();

            if (Global.ObjectUnderMouse != null && Global.ObjectUnderMouse != sel.hitNode)
            {
                Global.ObjectUnderMouse = null;
            }

            Global.ObjectUnderMouse = sel.hitNode;
            Global.RepaintAllViews();
        }
    }
}
