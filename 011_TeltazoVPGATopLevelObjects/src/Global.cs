/*
 * Manages the on-screen manipulator handles in each viewport. GizmoContainer sends mouse move,
 * press and release to its Gizmo children, and the abstract Gizmo supplies picking, drawing, angle
 * snapping, typed numeric input and line-mesh builders. When no drag is in progress, OnMove picks
 * visible gizmos to find a hover gizmo. OnBegin picks on press and makes the closest hit the
 * active child, later moves go only to that gizmo, and OnEnd finishes it. The static DraggingGizmo
 * flag is copied into Global.DynamicModeActive and read by every Render, and Pick fills the global
 * selection hit list that the container reads and clears.
 */
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.Imaging;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGATopLevelObjects;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Gizmos are held as graph children. The active child is the gizmo being dragged, while the
    /// hover gizmo is tracked on its own and reset on every move.
    /// </summary>
    public class GizmoContainer : GraphNode
    {
        /// <summary>
        /// Set after a move finds a gizmo under the cursor, so OnMove restores the arrow cursor and
        /// repaints once when the cursor leaves, not on every move.
        /// </summary>
        private bool gizmoUnderCursor = false;
        /// <summary>
        /// Gizmo that received a hover OnBegin during the last move; it is excluded from
        /// serialization.
        /// </summary>
        [NonSerialized] public Gizmo m_hoverGizmo = null;
        /// <summary>
        /// Static, so it is shared by every container; it is only stored and returned here.
        /// </summary>
        private static double acceleration = 1;
        /// <summary>
        /// Static drag flag. Write it through DraggingGizmo so Global.DynamicModeActive stays in
        /// step with it.
        /// </summary>
        private static bool draggingGizmo = false;
        private static bool editOffset = false;

        /// <summary>
        /// Writing this also writes Global.DynamicModeActive, which Gizmo.OnBegin checks before
        /// firing GizmoOnBeginEvent. So the begin callback fires for a press that starts a drag,
        /// but not for a hover begin.
        /// </summary>
        public static bool DraggingGizmo
        {
            get => draggingGizmo;
            set
            {
                draggingGizmo = value;
                Global.DynamicModeActive = draggingGizmo;
            }
        }
        public static double Acceleration
        {
            get => acceleration;
            set
            {
                acceleration = value;
            }
        }
        public static bool EditOffset
        {
            get => editOffset;
            set
            {
                editOffset = value;
            }
        }
        public bool GizmoUnderCursor
        {
            get { return gizmoUnderCursor; }
            set { gizmoUnderCursor = value; }
        }
        /// <summary>
        /// The active child is cleared first so a disposed gizmo does not stay active. Every child
        /// is cast to Gizmo, so a non-gizmo child would throw InvalidCastException.
        /// </summary>
        public void Clear()
        {
            this.ActiveChild = null;
            var children = new IwTArray<GraphNode>();
            GetArrayOfChildren(children);
            foreach (var gizmo in children)
            {
                ((Gizmo)gizmo).Dispose();
            }
        }
        public GizmoContainer(GraphNode parent)
            : base(parent)
        {
            this.Name = "Gizmo Container";
        }
        public Gizmo HoverGizmo
        {
            get
            {
                return m_hoverGizmo;
            }
            set
            {
                m_hoverGizmo = value;
            }
        }

        public Gizmo ActiveGizmo
        {
            get
            {
                return (Gizmo)ActiveChild;
            }
        }

        /// <summary>
        /// Nothing is drawn when GizmoCommandMode.DisplayActiveGizmos is off. The active gizmo is
        /// drawn first in every viewport, without a visibility check, and then each other visible
        /// child is drawn.
        /// </summary>
        public void Render(Viewport viewport)
        {
            if (!GizmoCommandMode.DisplayActiveGizmos)
            {
                return;
            }

            if (viewport == Global.OpenContext.ViewportContainer.ActiveViewport)
            {
                if (ActiveGizmo != null)
                {
                    ActiveGizmo.Render(viewport);
                }
            }
            else
            {
                if (ActiveGizmo != null)
                {
                    ActiveGizmo.Render(viewport);
                }
            }

            var children = Children;
            if (children != null)
            {
                // The foreach casts each child to Gizmo.
                foreach (Gizmo child in children)
                {
                    if (child != ActiveGizmo && child.IsNodeVisible)
                    {
                        child.Render(viewport);
                    }
                }
            }
        }
        /// <summary>
        /// Reads the open context's GizmoObjContainer, not this instance's own children. Returns a
        /// new array, which is empty when there are no children.
        /// </summary>
        public IwTArray<Gizmo> GetAllGizmos()
        {
            IwTArray<Gizmo> gizmoList = new IwTArray<Gizmo>();

            if (Global.OpenContext.GizmoObjContainer.Children == null)
            {
                return gizmoList;
            }

            foreach (Gizmo gizmo in Global.OpenContext.GizmoObjContainer.Children)
            {
                gizmoList.Add(gizmo);
            }

            return gizmoList;
        }
        /// <summary>
        /// Compares BaseEditingNode by reference, so a gizmo matches only the exact instance it was
        /// built with.
        /// </summary>
        public IwTArray<Gizmo> GetGizmosOfNode(object nodeUsingGizmo)
        {
            IwTArray<Gizmo> gizmoList = new IwTArray<Gizmo>();

            if (Global.OpenContext.GizmoObjContainer.Children == null)
            {
                return gizmoList;
            }

            foreach (Gizmo gizmo in Global.OpenContext.GizmoObjContainer.Children)
            {
                if (nodeUsingGizmo == gizmo.BaseEditingNode)
                {
                    gizmoList.Add(gizmo);
                }
            }

            return gizmoList;
        }
        /// <summary>
        /// Compares OwningCommandMode by reference, the same way GetGizmosOfNode compares editing
        /// nodes.
        /// </summary>
        public IwTArray<Gizmo> GetGizmosOfCommandMode(object commandModeUsingGizmo)
        {
            IwTArray<Gizmo> gizmoList = new IwTArray<Gizmo>();

            if (Global.OpenContext.GizmoObjContainer.Children == null)
            {
                return gizmoList;
            }

            foreach (Gizmo gizmo in Global.OpenContext.GizmoObjContainer.Children)
            {
                if (commandModeUsingGizmo == gizmo.OwningCommandMode)
                {
                    gizmoList.Add(gizmo);
                }
            }

            return gizmoList;
        }

        /// <summary>
        /// Returns true at the first gizmo in the open context's container that reports a
        /// selection, and false when there are no children.
        /// </summary>
        public bool AnythingSelected()
        {
            if (Global.OpenContext.GizmoObjContainer.Children != null)
            {
                foreach (Gizmo child in Global.OpenContext.GizmoObjContainer.Children)
                {
                    if (child.IsAnythingInGizmoSelected())
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// The previous hover ends unless it is disposed or is the active gizmo, and HoverGizmo is
        /// always reset before anything else runs.
        /// </summary>
        public void OnMove(int x, int y, double t)
        {
            if (HoverGizmo != null && !HoverGizmo.IsDisposed && HoverGizmo != ActiveGizmo)
            {
                HoverGizmo.OnEnd();
            }

            HoverGizmo = null;
            // While dragging, no picking happens. The active gizmo gets the current coordinates
            // before its OnMove, so it can compare them with OriginalX/OriginalY.
            if (DraggingGizmo)
            {
                if (ActiveGizmo == null)
                {
                    return;
                }
                ActiveGizmo.CurrentX = x;
                ActiveGizmo.CurrentY = y;
                ActiveGizmo.OnMove(x, y, t);
                return;
            }

            if (Global.OpenContext.GizmoObjContainer.Children != null)
            {
                var pickedItem = false;
                // Emptying the hit list means only hits from this pass compete for the closest.
                Global.ClearSelectionHits();
                foreach (Gizmo child in Global.OpenContext.GizmoObjContainer.Children)
                {
                    if (child.IsNodeVisible)
                    {
                        // Pick runs under the gizmo's world transform, and the finally block
                        // restores the transform even if Pick throws.
                        Global.SetCurrentWorldTransform(child.GetWorldPlacement().GetIwMatrix());
                        try
                        {
                            if (child.Pick(x, y, null))
                            {
                                pickedItem = true;
                                // A picked gizmo keeps its selections; each visible gizmo that is
                                // not picked has its selections cleared.
                                continue;
                            }

                            child.ClearSelections();
                        }
                        finally
                        {
                            Global.ReSetCurrentWorldTransform();
                        }
                    }
                }

                if (pickedItem)
                {
                    // The closest hit wins across all gizmos. If two overlapping gizmos both add
                    // hits, only the nearer one becomes the hover gizmo.
                    var hit = Global.GetClosestSelectionHit();
                    var gizmo = hit.hitNode as Gizmo;
                    if (HoverGizmo != null && !HoverGizmo.IsDisposed && gizmo != HoverGizmo)
                    {
                        HoverGizmo.OnEnd();
                    }
                    if (gizmo != null)
                    {
                        HoverGizmo = gizmo;
                        HoverGizmo.CurrentX = x;
                        HoverGizmo.CurrentY = y;
                        // DraggingGizmo is false here, so Gizmo.OnBegin marks the gizmo as begun
                        // but does not fire its begin callback.
                        HoverGizmo.OnBegin(x, y, hit);
                    }
                }

                // The cursor is reset and views repainted only when leaving a gizmo. While the
                // cursor stays over a gizmo, every move repaints.
                if (!pickedItem && GizmoUnderCursor)
                {
                    GizmoUnderCursor = false;
                    GlobalCore.UICallback.SetActiveViewportCursor(Cursors.Arrow);
                    Global.RepaintAllViews();
                }
                else if (pickedItem)
                {
                    GizmoUnderCursor = true;
                    Global.RepaintAllViews();
                }
            }

            // Hits are cleared again so the next caller starts with an empty list.
            Global.ClearSelectionHits();
        }

        /// <summary>
        /// Press handler. The drag flag is cleared first, and if no gizmo is picked the method
        /// returns with dragging off.
        /// </summary>
        public void OnBegin(int x, int y)
        {
            DraggingGizmo = false;
            Global.ClearSelectionHits();
            bool pickedItem = false;
            if (Global.OpenContext.GizmoObjContainer.Children != null)
            {
                foreach (Gizmo child in Global.OpenContext.GizmoObjContainer.Children)
                {
                    if (child.IsNodeVisible)
                    {
                        Global.SetCurrentWorldTransform(child.GetWorldPlacement().GetIwMatrix());
                        try
                        {
                            if (child.Pick(x, y, null))
                            {
                                pickedItem = true;
                            }
                        }
                        finally
                        {
                            Global.ReSetCurrentWorldTransform();
                        }
                    }
                }
            }
            if (!pickedItem)
            {
                return;
            }

            // The drag flag is set before the hit is resolved, so the chosen gizmo's OnBegin sees
            // DynamicModeActive true and fires GizmoOnBeginEvent.
            DraggingGizmo = true;

            var hit = Global.GetClosestSelectionHit();
            var gizmo = hit.hitNode as Gizmo;
            if (gizmo == null)
            {
                return;
            }

            // Original and current coordinates both start at the press point, so a drag begins
            // with zero displacement.
            ActiveChild = gizmo;
            ActiveGizmo.OriginalX = x;
            ActiveGizmo.OriginalY = y;
            ActiveGizmo.CurrentX = x;
            ActiveGizmo.CurrentY = y;
            ActiveGizmo.OnBegin(x, y, hit);
        }

        /// <summary>
        /// Wheel input is accepted but ignored.
        /// </summary>
        public void MouseWheel(int clicks, int x, int y)
        {
        }

        /// <summary>
        /// Release handler. The drag flag is cleared before the active gizmo's OnEnd runs, then the
        /// active child is released. All views repaint even when no gizmo was active.
        /// </summary>
        public void OnEnd()
        {
            Global.ClearSelectionHits();
            DraggingGizmo = false;
            if (ActiveGizmo != null)
            {
                ActiveGizmo.OnEnd();
                ActiveChild = null;
            }
            Global.RepaintAllViews();
        }
    }


    /// <summary>
    /// Base for a manipulator drawn in screen space. Subclasses override SetValue, QueryAndUpdate
    /// and the selection methods, and owning code hooks the four callback fields.
    /// </summary>
    public abstract class Gizmo : ScreenSpaceGraphicNode
    {
        public delegate void GizmoOnBeginCallback(Gizmo gizmo, int x, int y);
        public delegate void GizmoOnEndCallback(Gizmo gizmo);
        public delegate void GizmoOnMoveCallback(Gizmo gizmo, int x, int y, double t);
        public delegate void GizmoUpdateGraphicsCallback();


        /// <summary>
        /// Each callback field is called only when it is non-null.
        /// </summary>
        public GizmoUpdateGraphicsCallback GizmoGizmoUpdateGraphicsEvent;
        public GizmoOnBeginCallback GizmoOnBeginEvent;
        public GizmoOnEndCallback GizmoOnEndEvent;
        public GizmoOnMoveCallback GizmoOnMoveEvent;


        /// <summary>
        /// Visibility is stored inverted in the hide flag, and the setter writes the flag only when
        /// the value changes.
        /// </summary>
        public override bool IsNodeVisible
        {
            get
            {
                return !TestFlag2(ListNodeBitFlags2.HideNodeBitFlag);
            }
            set
            {
                if (this.IsNodeVisible != value)
                {
                    SetFlag2(ListNodeBitFlags2.HideNodeBitFlag, !value);
                }
            }
        }

        public override ObjectOffsetType ObjectOffset
        {
            get
            {
                return base.ObjectOffset;
            }
        }

        /// <summary>
        /// Set to true by OnBegin; nothing here sets it back.
        /// </summary>
        protected bool m_hasBegun = false;
        private int originalX;
        private int originalY;
        private int currentX;
        private int currentY;
        /// <summary>
        /// World-space size of one screen pixel at the gizmo origin, kept current by
        /// ValidateScreenSize; it starts at 1.0.
        /// </summary>
        private double onePixelSize = 1.0;

        protected IwAxis2Placement m_originalPlacement;


        protected IwAxis2Placement m_deltaLocalPlacement = new IwAxis2Placement(false);
        protected IwAxis2Placement m_localPlacement = new IwAxis2Placement(false);
        private object m_baseEditingNode;

        /// <summary>
        /// A value above 1e6 calls IwAssert.Fails before the store is attempted. Values at or below
        /// 1e-12 are ignored and the previous size is kept, so the size stays positive for the
        /// division in ValidateScreenSize.
        /// </summary>
        public double OnePixelSize
        {
            get { return onePixelSize; }
            set
            {
                if (value > 1.0e6)
                {
                    IwAssert.Fails();
                }

                if (value > 1.0e-12)
                {
                    onePixelSize = value;
                }
            }
        }

        public IwAxis2Placement DeltaLocalPlacement
        {
            get { return m_deltaLocalPlacement; }
            set { m_deltaLocalPlacement = value; }
        }
        /// <summary>
        /// Recomputed from GetWorldPlacement on each read, so a subclass that overrides
        /// GetWorldPlacement changes this matrix too.
        /// </summary>
        public override IwMatrix WorldTransformMatrix
        {
            get
            {
                return GetWorldPlacement().GetIwMatrix();
            }
        }

        public AngleLock AngleLockType { get; set; }
        /// <summary>
        /// Stored with the other lock settings, but SnapAngle takes its divide angle from
        /// AngleLockType, not from this value.
        /// </summary>
        public double AngleLockDivide { get; set; }
        /// <summary>
        /// Snapping window, in the same units as the angles passed to SnapAngle.
        /// </summary>
        public double AngleLockTolerance { get; set; }
        /// <summary>
        /// Text built up by KeyDown and parsed when Enter is pressed.
        /// </summary>
        public String KeyboardInput { get; set; }
        /// <summary>
        /// Snaps the angle to a multiple of the divide angle depending on the AngleLock setting
        /// </summary>
        public double SnapAngle(double origAngle)
        {
            if (AngleLockType == AngleLock.None)
            {
                return origAngle;
            }

            // The 90 default also covers any lock type not matched below.
            double divideAngle = 90.0;
            if (AngleLockType == AngleLock.Every90Deg)
            {
                divideAngle = 90.0;
            }
            if (AngleLockType == AngleLock.Every45Deg)
            {
                divideAngle = 45.0;
            }
            else if (AngleLockType == AngleLock.Every30Deg)
            {
                divideAngle = 30.0;
            }
            else if (AngleLockType == AngleLock.Every15Deg)
            {
                divideAngle = 15.0;
            }
            else if (AngleLockType == AngleLock.Every10Deg)
            {
                divideAngle = 10.0;
            }
            else if (AngleLockType == AngleLock.Every5Deg)
            {
                divideAngle = 5.0;
            }
            else if (AngleLockType == AngleLock.Every1Deg)
            {
                divideAngle = 1.0;
            }

            return SnapAngle(origAngle, divideAngle);
        }
        /// <summary>
        /// A divide angle at or below 1e-12 leaves the angle unchanged. C# % keeps the sign of the
        /// dividend, so negative angles give negative remainders.
        /// </summary>
        public double SnapAngle(double origAngle, double divideAngle)
        {
            if (divideAngle <= 1.0e-12)
            {
                return origAngle;
            }

            // Snaps down when just past a multiple. With divide 45 and tolerance 5, 47 gives
            // remainder 2, which is under 5, so the result is 45.
            var divRemainder = origAngle % divideAngle;
            if (Math.Abs(divRemainder) < AngleLockTolerance)
            {
                return origAngle - divRemainder;
            }

            // Direction in which to look ahead for the next multiple: away from zero.
            var value = 1.0;
            if (origAngle < 0.0)
            {
                value = -1.0;
            }

            // Within tolerance
            var nextDivideRemainder = (origAngle + value * AngleLockTolerance) % divideAngle;
            // Snaps up when just short of a multiple. For 43: (43+5)%45 = 3, which is under 5, so
            // the result is 43+5-3 = 45. For -43 the result is -45, and 30 is returned unchanged.
            if (Math.Abs(nextDivideRemainder) < AngleLockTolerance)
            {
                return origAngle + value * AngleLockTolerance - nextDivideRemainder;
            }

            return origAngle;
        }

        public object BaseEditingNode
        {
            get { return m_baseEditingNode; }
            set { m_baseEditingNode = value; }
        }

        public object OwningCommandMode { get; set; }
        public IwAxis2Placement OriginalDisplayNodePlacement { get; set; }

        /// <summary>
        /// If the editing node is an AbsGeometricObject, its placement is captured before anything
        /// else is set. The defaults are: z-buffer off, 45-degree lock with a tolerance of 5, and
        /// length units.
        /// </summary>
        public Gizmo(string gizmoName, GraphNode owner, object baseEditingNode, object commandMode)
            : base(owner)
        {
            OwningCommandMode = commandMode;

            if (null != baseEditingNode)
            {
                AbsGeometricObject displayNode = baseEditingNode as AbsGeometricObject;
                if (null != displayNode)
                {
                    OriginalDisplayNodePlacement = displayNode.NodePlacement;
                }
            }

            GizmoName = gizmoName;
            BaseEditingNode = baseEditingNode;
            ZBufferEnabled = false;

            AngleLockTolerance = 5.0;
            AngleLockType = AngleLock.Every45Deg;
            AngleLockDivide = 45.0;
            GizmoUnits = UICallbackClass.UnitType.Length;
        }
        /// <summary>
        /// Returns true for the text "-", for top-row and numpad digit keys, and for Backspace, and
        /// false for any other key.
        /// </summary>
        private bool IsNumeric(string num, KeyEventArgs e)
        {
            if (num == "-")
                return true;

            bool IsNum = false;
            if ((e.Key < Key.D0 || e.Key > Key.D9) && (e.Key < Key.NumPad0 || e.Key > Key.NumPad9) && e.Key != Key.Back)
            {
                IsNum = true;
            }
            else
            {
                return true;
            }

            if (IsNum )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Base disposal runs only once, even if Dispose is called again.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                base.Dispose(disposing);
            }
        }

        public virtual void ClearSelections()
        {
        }

        /// <summary>
        /// Default cursor for subclasses that do not supply their own.
        /// </summary>
        public virtual Cursor GetGizmoCursor()
        {
            return Cursors.Hand;
        }

        public virtual bool IsAnythingInGizmoSelected()
        {
            return false;
        }


        /// <summary>
        /// Measures the pixel size at the world origin of the gizmo. The cached graphics are
        /// rebuilt only when it changes by more than 10%. For example, going from 1.0 to 1.15 is a
        /// 0.15 change and triggers a rebuild, while 1.05 does not.
        /// </summary>
        public override void ValidateScreenSize(Viewport viewport)
        {
            var position = this.GetWorldPlacement().Origin;
            var onePixelSizeInWorldSpace = viewport.GetOnePixelSizeInWorldSpace(position);

            if (Math.Abs(onePixelSizeInWorldSpace - OnePixelSize) / OnePixelSize > 0.1)
            {
                Invalidate(ValidationTypes.Shader | ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry);
                OnePixelSize = onePixelSizeInWorldSpace;
            }
        }
        public void SetDeltaPlacement(IwAxis2Placement delta)
        {
            m_deltaLocalPlacement = delta;
        }

        public virtual void SetValue(double val)
        {
        }
        /// <summary>
        /// Invalidates the cached graphics before notifying the update-graphics callback.
        /// </summary>
        public virtual void UIEventHandlerForGizmo(object sender, EventArgs e)
        {
            Invalidate(ValidationTypes.MeshGraphics | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Geometry | ValidationTypes.Shader | ValidationTypes.Shader | ValidationTypes.GraphicAttributes);

            if (GizmoGizmoUpdateGraphicsEvent != null)
            {
                GizmoGizmoUpdateGraphicsEvent();
            }
        }
        public virtual void OnEnd()
        {
            if (GizmoOnEndEvent != null)
            {
                GizmoOnEndEvent(this);
            }
        }

        /// <summary>
        /// The begin callback fires only while Global.DynamicModeActive is true, which means a drag
        /// started by the container's OnBegin.
        /// </summary>
        public virtual void OnBegin(int x, int y, SelectionHit hit)
        {
            m_hasBegun = true;

            if (GizmoOnBeginEvent != null && Global.DynamicModeActive)
            {
                GizmoOnBeginEvent(this, x, y);
            }
        }
        public virtual void OnMove(int x, int y, double t)
        {
            if (GizmoOnMoveEvent != null)
            {
                GizmoOnMoveEvent(this, x, y, t);
            }
        }
        /// <summary>
        /// While a drag is in progress, only the active gizmo draws. QueryAndUpdate still runs
        /// first for every gizmo.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            QueryAndUpdate();
            if (GizmoContainer.DraggingGizmo && this != Global.OpenContext.GizmoObjContainer.ActiveGizmo)
            {
                return;
            }
            base.Render(viewport);
        }
        /// <summary>
        /// The screen coordinates are not used here. PickingExecutive finds the closest gizmo mesh,
        /// and the hit records its sub-index, distance and cache type so the container can pick the
        /// nearest gizmo.
        /// </summary>
        public override bool Pick(int screenX, int screenY, AbsGeometricObject objectToHilight = null)
        {
            var hitMesh = PickingExecutive.Instance.FindClosestGizmoMesh(this, out var distance);
            if (hitMesh != null)
            {
                Global.AddSelectionHit(new SelectionHit(hitMesh.SubIndex, 0, distance, this, hitMesh.CacheType));
                return true;
            }
            return false;
        }
        /// <summary>
        /// Splits on spaces and commas and keeps every token that parses, skipping empty ones. For
        /// example, "45, 3" gives [45, 3]. Null input gives an empty array.
        /// </summary>
        public IwTArray<double> ParseKeyboardDoubleString(String doubleString)
        {
            var values = new IwTArray<double>();
            if (null == doubleString) return values;

            try
            {
                char[] delimiterChars = { ' ', ',' };
                string[] words = doubleString.Split(delimiterChars);
                foreach (var word in words)
                {
                    double result;
                    if (double.TryParse(word, out result))
                    {
                        values.Add(result);
                    }
                }
            }
            catch
            {
                // An exception yields null rather than a partial list. KeyDown's Enter branch then
                // throws on value.Size, its catch handles that, and the input is cleared.
                values = null;
            }
            return values;
        }

        /// <summary>
        /// Keys are collected only while something in the gizmo is selected. Minus, period and
        /// comma are added as characters, Backspace deletes the last character, and Enter applies
        /// the parsed text.
        /// </summary>
        public void KeyDown(object sender, KeyEventArgs e)
        {
            if (null == e)
            {
                return;
            }

            if (IsAnythingInGizmoSelected())
            {
                var kc = new KeyConverter();
                var key = kc.ConvertToString(e.Key);
                if (e.Key == Key.OemMinus)
                {
                    KeyboardInput += "-";
                }
                else if (e.Key == Key.Enter)
                {
                    try
                    {
                        var value = ParseKeyboardDoubleString(KeyboardInput);
                        if (value.Size > 0)
                        {
                            if (value.Size == 1)
                            {
                                SetValue(value[0]);
                            }
                            else
                            {
                                // A second number is used as a repeat count. For example, "10,3"
                                // calls SetValue(10) three times, and the count is truncated
                                // toward zero.
                                var count = (int)value[1];
                                for (int i = 0; i < count; i++)
                                {
                                    SetValue(value[0]);
                                }
                            }
                        }
                        // The input is cleared after Enter whether or not any number parsed.
                        KeyboardInput = "";
                    }
                    catch
                    {
                        KeyboardInput = "";
                    }
                }
                else if (e.Key == Key.Back)
                {
                    if (!string.IsNullOrEmpty(KeyboardInput))
                    {
                        // Removes only the last character; an empty or null input is left as it
                        // is.
                        var lenTmp = KeyboardInput.Length - 1;
                        KeyboardInput = KeyboardInput.Remove(lenTmp, 1);
                    }
                }
                else if (e.Key == Key.OemPeriod)
                {
                    KeyboardInput += ".";
                }
                else if (e.Key == Key.OemComma)
                {
                    KeyboardInput += ",";
                }
                else if (e.Key != Key.System && e.Key != Key.LeftCtrl && e.Key != Key.RightCtrl && e.Key != Key.LeftAlt && e.Key != Key.RightAlt)
                {
                    // Appends the key converter's text for the key, but only for keys that
                    // IsNumeric accepts.
                    if (IsNumeric(key, e))
                    {
                        KeyboardInput += key;
                    }
                }
            }
        }

        /// <summary>
        /// The local placement is expressed in the frame of the node placement to give the world
        /// placement.
        /// </summary>
        public virtual IwAxis2Placement GetWorldPlacement()
        {
            return LocalPlacement.TransformAxis2Placement(NodePlacement);
        }
        public IwAxis2Placement OriginalLocalPlacement
        {
            get { return m_originalPlacement; }
            set { m_originalPlacement = value; }
        }

        public IwAxis2Placement LocalPlacement
        {
            get { return m_localPlacement; }
            set { m_localPlacement = value; }
        }

        public int OriginalX
        {
            get { return originalX; }
            set { originalX = value; }
        }

        public int OriginalY
        {
            get { return originalY; }
            set { originalY = value; }
        }

        public int CurrentX
        {
            get { return currentX; }
            set { currentX = value; }
        }

        public int CurrentY
        {
            get { return currentY; }
            set { currentY = value; }
        }
        public virtual void QueryAndUpdate()
        {
            return;
        }

        public virtual void SetKeyboardDouble(double doubleValue)
        {
            return;
        }

        #region GIZMO SPECIFIC CODE ============================================================

        /// <summary>
        /// Builds a line list. The circle is tessellated and each pair of neighbouring points is
        /// added as its own segment, with every vertex carrying the platform gizmo thickness. So n
        /// points give 2(n-1) vertices; for example, 9 points give 16.
        /// </summary>
        public void GetCircleMesh(ScreenSpaceEdgeGCM mesh, IwBSCircle circle, double angleTolDeg = 8.0)
        {
            using (var points = new IwTArray<IwVector3d>(64))
            {
                circle.Tessellate(circle.NaturalInterval, 0.0, angleTolDeg, 1, null, points);
                float thickness = Global.PlatformSettings.GizmoThickness;
                for (int i = 1; i < points.Size; i++)
                {
                    mesh.Mesh.VBMesh.Vertices.Add(points[i - 1]);
                    mesh.Mesh.VBMesh.AuxData1f.Add(thickness);

                    mesh.Mesh.VBMesh.Vertices.Add(points[i]);
                    mesh.Mesh.VBMesh.AuxData1f.Add(thickness);
                }
            }
        }
        public void GetRotationMesh(ScreenSpaceEdgeGCM mesh, IwBSCircle circle)
        {
            using (var points = new IwTArray<IwVector3d>(64))
            {
                circle.Tessellate(circle.NaturalInterval, 0.0, 8.0, 1, null, points);
                var thickness = Global.PlatformSettings.GizmoThickness / 1.2f;
                if (mesh.Mesh.Subsets.Size > 0)
                {
                    mesh.Mesh.Subsets[0].Effect = BuiltInVulkanEffects.RoundedLine;
                }
                // Each segment's end is pushed 3% past points[i] along the segment, so
                // neighbouring segments overlap slightly.
                var multiplier = 0.03;
                for (int i = 1; i < points.Size; i++)
                {
                    var unapproxVector = points[i] - points[i - 1];
                    mesh.Mesh.VBMesh.Vertices.Add(points[i - 1]);
                    mesh.Mesh.VBMesh.AuxData1f.Add(thickness);

                    mesh.Mesh.VBMesh.Vertices.Add(points[i] + (multiplier * unapproxVector));
                    mesh.Mesh.VBMesh.AuxData1f.Add(thickness);
                }
                // Applied only when there are more than four points and more than four thickness
                // entries. A short segment is added at the start, running from zero to double
                // thickness, and the first segment starts at double thickness.
                if (mesh.Mesh.VBMesh.AuxData1f.Size > 4 && points.Size > 4)
                {
                    var thicknessMultiplier = 2;

                    mesh.Mesh.VBMesh.AuxData1f[0] = thickness * thicknessMultiplier;
                    mesh.Mesh.VBMesh.AuxData1f.InsertAt(0, 0);
                    mesh.Mesh.VBMesh.Vertices.InsertAt(0, points[0]);
                    mesh.Mesh.VBMesh.AuxData1f.InsertAt(1, thickness * thicknessMultiplier);
                    mesh.Mesh.VBMesh.Vertices.InsertAt(1, points[0] + (0.01 * (points[1] - points[0])));

                    // meshCount indexes the last segment's start vertex. That segment now runs
                    // from double thickness to zero, and a short segment is inserted before it,
                    // starting 5% back toward the third-last point and rising from normal to
                    // double thickness.
                    int meshCount = mesh.Mesh.VBMesh.AuxData1f.Size - 2;
                    mesh.Mesh.VBMesh.AuxData1f[meshCount + 1] = 0;
                    mesh.Mesh.VBMesh.AuxData1f[meshCount] = thickness * thicknessMultiplier;
                    mesh.Mesh.VBMesh.AuxData1f.InsertAt(meshCount, thickness * thicknessMultiplier);
                    mesh.Mesh.VBMesh.AuxData1f.InsertAt(meshCount, thickness);

                    int lastidx = points.Size - 2;
                    int secondLastIdx = points.Size - 3;
                    mesh.Mesh.VBMesh.Vertices.InsertAt(meshCount, points[lastidx]);
                    mesh.Mesh.VBMesh.Vertices.InsertAt(meshCount, points[lastidx] + (0.05 * (points[secondLastIdx] - points[lastidx])));
                }
            }
        }

        #endregion GIZMO SPECIFIC CODE

        /// <summary>
        /// Gives the gizmo name and runtime type, for diagnostics.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Gizmo = {0} - Type = {1}", GizmoName, this.GetType());
            return sb.ToString();
        }

        public string GizmoName { get; set; }
        /// <summary>
        /// Set to length units by the constructor.
        /// </summary>
        public UICallbackClass.UnitType GizmoUnits { get; set; }
    }

    /// <summary>
    /// Gizmo placed from its own node placement, drawn in the platform gizmo colour.
    /// </summary>
    public class NodeSpaceGizmo : Gizmo
    {
        protected NodeSpaceGizmo(string gizmoName, GraphNode owner, AbsGeometricObject displayNode, object commandMode)
            : base(gizmoName, owner, displayNode, commandMode)
        {
            ObjectColor = Global.PlatformSettings.GizmoColor;
        }

        public override IwAxis2Placement GetWorldPlacement()
        {
            IwAxis2Placement placement = NodePlacement;
            return LocalPlacement.TransformAxis2Placement(placement);
        }

        /// <summary>
        /// Validates the screen size and sets the world transform before drawing, and the finally
        /// block restores the transform. The graphic cache is updated even when another gizmo is
        /// being dragged and this one skips drawing.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            QueryAndUpdate();
            ValidateScreenSize(viewport);

            Global.SetCurrentWorldTransform(WorldTransformMatrix);
            try
            {
                UpdateGraphicCache();
                if (GizmoContainer.DraggingGizmo && Global.OpenContext.GizmoObjContainer.ActiveGizmo != this)
                {
                    return;
                }
                GraphicCache.Draw(viewport, this);
            }
            finally
            {
                Global.ReSetCurrentWorldTransform();
            }
        }
    }
}
