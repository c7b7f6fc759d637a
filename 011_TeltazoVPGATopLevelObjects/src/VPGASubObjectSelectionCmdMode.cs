/*
 * Runs interactive selection and transformation of edges, faces and vertices on the object being
 * edited. A mouse press is handled by MouseDown, moves by MouseMove and its worker MouseMoveXY,
 * and a release by MouseUp. A press either hands control to a gizmo or picks an element. Moves
 * update the hover highlight, brush painting, continuous picks or the fence rectangle. A release
 * commits a click or a fence, or closes a transform. CreateGizmos builds the transform gizmo, the
 * ring-expansion wheel gizmo and the brush circle; SnapGizmoPlacementToSelection places them, and
 * gizmo drags return through UpdateTransformGizmo and UpdateRingExpGizmo. When platform settings
 * ask for it, BeginMode hides or fades the other objects and EndMode restores them; option sets
 * can be saved on a static stack shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

using Teltazo.Imaging;
using Teltazo.OpenGL;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Performance;
using System.ComponentModel;
using SkiaSharp;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.Input.Platform;
using System.Threading;

namespace Teltazo.VPGATopLevelObjects
{
    public class VPGASubObjectSelectionCmdMode : SelectionCommandMode
    {
        public bool MultEdgesSelected;
        /// <summary>
        /// Last cursor position seen by MouseMove, written after MouseMoveXY has run. Property
        /// setters replay MouseMoveXY at this point to refresh the hover highlight without a real
        /// mouse move, and Render places its cursor text relative to it.
        /// </summary>
        public int LastMouseX;
        public int LastMouseY;
        /// <summary>
        /// Saved and restored with the selection-mode stack; assigning it through
        /// UseNaturalGizmoOrientation re-snaps the gizmo.
        /// </summary>
        [NonSerialized]
        private bool m_naturalGizmoOrientation;
        /// <summary>
        /// Unique id of the last element added during a pick or drag. Continuous selection compares
        /// each new hit with it, so an element hovered across several move events is added only
        /// once; MouseDown also sets it from the clicked element.
        /// </summary>
        public int lastSelectedOrdinal;
        /// <summary>
        /// When true, hovering over the gizmo keeps the elements under the cursor highlighted;
        /// otherwise the gizmo branch of MouseMoveXY clears that hover set.
        /// </summary>
        public bool SnappedOnToInMove;
        /// <summary>
        /// Captured in MouseMoveXY only while the left button is held and some gizmo part is
        /// selected, so these keep the axis choice of the most recent gizmo drag.
        /// </summary>
        public bool xformXSelected;
        public bool xformYSelected;
        public bool xformZSelected;
        /// <summary>
        /// Set when TryToStartQuickMoveMode succeeds during a move. While it is set, Render draws
        /// the gizmo but leaves its node hidden, box selection is switched off, and the next
        /// MouseUp clears the selection and ends the transform.
        /// </summary>
        protected bool InQuickMoveMode;
        /// <summary>
        /// Segment endpoints in node space; entries i and i+1 form one segment and Render draws it
        /// as a hover-coloured symmetry line. MouseMoveXY empties the list at its start, so lines
        /// last only until the next move.
        /// </summary>
        protected IwTArray<IwVector3d> m_TemporaryLines = new IwTArray<IwVector3d>();

        /// <summary>
        /// Field initializers run before this body, so the brush starts at 50 pixels and not at the
        /// 10 given on m_brushSize. The 15-pixel fence distance is the radius a press must leave
        /// before it counts as a drag, and also the radius within which a release counts as a
        /// click.
        /// </summary>
        public VPGASubObjectSelectionCmdMode()
        {
            AdvancedExpansionEnabled = false;
            AdvancedExpansionAngle = 30.0;
            AdvancedExpansionRings = 5;
            MouseDownFenceDistance = 15.0;
            SoftSelectionEnabled = false;
            UsePaintSelection = false;
            m_brushSize = 50;
        }
        /// <summary>
        /// Copies the paint, gizmo, move, expansion and fence options onto the static stack. The
        /// stack is shared by every instance, so a push made in one mode can be popped by another;
        /// pushes and pops must pair up in last-in, first-out order.
        /// </summary>
        public virtual void PushSelectionModeValues()
        {
            SavedSelectionModeValues values = new SavedSelectionModeValues();
            values.m_enableGizmoEditing = m_enableGizmoEditing;
            values.m_usePaintSelection = this.UsePaintSelection;
            values.m_brushSize = m_brushSize;
            values.m_naturalGizmoOrientation = m_naturalGizmoOrientation;
            values.ContinuousSelectionMode = this.ContinuousSelectionMode;
            values.AdditiveMode = this.AdditiveMode;
            values.CopyMode = this.CopyMode;
            values.m_constrainedMove = m_constrainedMove;
            values.m_scaleByGroups = m_scaleByGroups;
            values.m_connectedConstrainedSelection = m_connectedConstrainedSelection;
            values.AdvancedExpansionEnabled = this.AdvancedExpansionEnabled;
            values.AdvancedExpansionAngle = AdvancedExpansionAngle;
            values.AdvancedExpansionRings = AdvancedExpansionRings;
            values.QuickMoveEnabled = QuickMoveEnabled;
            values.MustBeCompletelyInsideSelectionBox = this.MustBeCompletelyInsideSelectionBox;
            values.FrontFacingSelection = this.FrontFacingSelection;
            SelectionModeStack.Push(values);
        }
        // static variables for tracking paint selection settings
        static IwTArray<SavedSelectionModeValues> SelectionModeStack = new IwTArray<SavedSelectionModeValues>();

        /// <summary>
        /// Restores the most recently pushed option set; with an empty stack it returns without
        /// changing anything. Afterwards the transform gizmo's component visibility is refreshed,
        /// because EnableGizmoEditing may have changed.
        /// </summary>
        public virtual void PopSelectionModeValues()
        {
            if (SelectionModeStack.Size == 0)
                return;
            SavedSelectionModeValues values;
            SelectionModeStack.Pop(out values);
            m_enableGizmoEditing = values.m_enableGizmoEditing;
            this.UsePaintSelection = values.m_usePaintSelection;
            m_brushSize = values.m_brushSize;
            m_naturalGizmoOrientation = values.m_naturalGizmoOrientation;
            this.ContinuousSelectionMode = values.ContinuousSelectionMode;
            this.AdditiveMode = values.AdditiveMode;
            this.CopyMode = values.CopyMode;
            m_constrainedMove = values.m_constrainedMove;
            m_scaleByGroups = values.m_scaleByGroups;
            m_connectedConstrainedSelection = values.m_connectedConstrainedSelection;
            this.AdvancedExpansionEnabled = values.AdvancedExpansionEnabled;
            AdvancedExpansionAngle = values.AdvancedExpansionAngle;
            AdvancedExpansionRings = values.AdvancedExpansionRings;
            QuickMoveEnabled = values.QuickMoveEnabled;
            MustBeCompletelyInsideSelectionBox = values.MustBeCompletelyInsideSelectionBox;
            FrontFacingSelection = values.FrontFacingSelection;
            if (XFormGizmo != null)
                XFormGizmo.SetComponentVisibility(false, EnableGizmoEditing);
        }

        /// <summary>
        /// Brush radius in screen pixels. PlaceBrushCircle copies it to the circle's Radius, and
        /// callers multiply Radius by OnePixelSize to get a model-space search radius.
        /// </summary>
        private int m_brushSize = 10; 

        #region Sensitive Transformations
        /// <summary>
        /// Returns true if this object should check for mouse double click
        /// in MouseDown event handler.
        /// </summary>
        public bool MouseDoubleClicking
        { get; set; }
        /// <summary>
        /// Sets or gets the value of the Sensitive Transformation multiplyer
        /// which sets how sensitive the sensitive data should be to the
        /// transform gizmo movements.
        /// </summary>
        public double SensitiveTransformFactor
        {
            get
            {
                // The factor lives on the open context and not on this mode, so every user of that
                // context sees the same value; the null-forgiving operator means an open context
                // is expected here.
                return Global.OpenContext!.SensitiveTransformFactor;
            }
            set
            {
                // Out-of-range values are clamped before they are stored: 0.5 becomes 1.1 and 2000
                // becomes 1000.
                if (value < 1.1)
                    value = 1.1;
                else if (value > 1000)
                    value = 1000;
                Global.OpenContext!.SensitiveTransformFactor = value;
            }
        }
        /// <summary>
        /// Turns on Sensitive Transformation Mode, if True it will hide
        /// applicable display geometry as you transform an object. It
        /// uses bounding boxes to represent a part, and hide the wires
        /// and shades that are deemed slow while you are transforming
        /// a part. This passes the value to Global.OpenContext.UseSensitiveTransforms.
        /// </summary>
        public bool SensitiveTransformMode
        {
            get
            {
                return Global.OpenContext!.UseSensitiveTransforms;
            }
            set
            {
                Global.OpenContext!.UseSensitiveTransforms = value;
            }
        }
        #endregion

        public virtual void StartPaintSelectionNotify()
        {
        }

        #region Selection Parameters
        [Category("Sensitivity")]
        [Description("Line/Arc Selection Sensitibvity")]
        [DisplayName("Section Curve Sensitivity")]
        public int SensitivityForSectionCurveSelection
        {
            get
            {
                return Global.PlatformSettings!.SketchSectionCurveSensitivity;
            }
            set
            {
                // Stores the sensitivity in platform settings, then replays MouseMoveXY at the
                // last cursor point so the hover highlight reflects the new value at once, and
                // repaints.
                Global.PlatformSettings!.SketchSectionCurveSensitivity = value;
                MouseMoveXY(LastMouseX, LastMouseY, false);
                Global.RepaintAllViews();
            }
        }

        [Category("Paint Selection")]
        [Description("Set the Brush ScreenSizeInPixels for Paint Selection")]
        [DisplayName("Brush ScreenSizeInPixels")]
        public int BrushSize
        {
            get
            {
                return m_brushSize;
            }
            set
            {
                // Flags the gizmo for update and re-runs hover processing at the last cursor
                // point. When paint selection is on and something is under the cursor, this
                // re-places the brush circle at its new size.
                m_brushSize = value;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
                MouseMoveXY(LastMouseX, LastMouseY, false);
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Read only for mesh objects (see EnableGizmoEditing), but it is always saved and restored
        /// with the option stack.
        /// </summary>
        private bool m_enableGizmoEditing = true;
        public bool UseNaturalGizmoOrientation
        {
            get
            {
                return m_naturalGizmoOrientation;
            }
            set
            {
                // Re-snaps with a full recomputation (updateOnlyOrientation false) and repaints
                // the main window.
                m_naturalGizmoOrientation = value;
                SnapGizmoPlacementToSelection(false,false);
                GlobalCore.UICallback.RepaintMainWindow();
            }
        }
        public bool EnableGizmoEditing
        {
            get
            {
                // Any object other than a mesh object always reports editing as enabled, whatever
                // the stored flag holds.
                if (GeomObject is VPGAMeshObject)
                    return m_enableGizmoEditing;
                return true;
            }
            set
            {
                m_enableGizmoEditing = value;
            }
        }
        /// <summary>
        /// When on, MouseDown commits the clicked element at once, each element hovered while
        /// dragging with the left button is added or toggled immediately, and no fence rectangle is
        /// armed. EndMode turns it off.
        /// </summary>
        [Category("Mouse Command Options")]
        [Description("Enable Continuous Selection")]
        [DisplayName("Continuous Selection")]
        public bool ContinuousSelectionMode
        { get; set; }
        [Category("Mouse Command Options")]
        [Description("Enable Constrained Mode")]
        [DisplayName("Constrained Move")]
        public bool ConstrainedMove
        {
            get
            {
                return m_constrainedMove;
            }
            set
            {
                m_constrainedMove = value;
            }
        }
        public bool ScaleByGroups
        {
            get
            {
                return m_scaleByGroups;
            }
            set
            {
                m_scaleByGroups = value;
            }
        }
        [Category("Mouse Command Options")]
        [Description("Enable Connected Constrained Selection")]
        [DisplayName("Connected Constrained Selection")]
        public bool ConnectedConstrainedSelection
        {
            get
            {
                return m_connectedConstrainedSelection;
            }
            set
            {
                m_connectedConstrainedSelection = value;
            }
        }
        /// <summary>
        /// Chooses how ExpandSelection grows. With this on it passes AdvancedExpansionRings and
        /// AdvancedExpansionAngle (5 and 30 from the constructor); otherwise it passes one ring and
        /// 90.
        /// </summary>
        public bool AdvancedExpansionEnabled
        {
            get;
            set;
        }
        public double AdvancedExpansionAngle
        {
            get;
            set;
        }
        public int AdvancedExpansionRings
        {
            get;
            set;
        }
        /// <summary>
        /// While true, Render makes vertices visible and replaces any specific filter other than
        /// Edge with Edge, and MouseMoveXY tries to enter quick move on each move.
        /// </summary>
        [Category("Mouse Command Options")]
        [Description("Enable Quick Vertex Moves")]
        [DisplayName("Enable Quick Move")]
        public bool QuickMoveEnabled
        {
            get;
            set;
        }
        /// <summary>
        /// Matters only for fences dragged from right to left; MouseUp always requires complete
        /// containment when the drag goes from left to right.
        /// </summary>
        [Category("Fence Selection")]
        [Description("Fence Select Inside Box")]
        [DisplayName("Completely Inside")]
        public bool MustBeCompletelyInsideSelectionBox
        {
            get;
            set;
        }
        /// <summary>
        /// Passed to FenceSelection together with the view ray of the release point. EndMode turns
        /// it off.
        /// </summary>
        [Category("Fence Selection")]
        [Description("Fence Select Front Facing")]
        [DisplayName("Front Facing Only")]
        public bool FrontFacingSelection
        {
            get;
            set;
        }
        EdgeSelectionFilter edgeFilter;
        [Category("Advanced Selection")]
        [Description("Filter Edge Selection")]
        [DisplayName("Edge Selection Filter")]
        public EdgeSelectionFilter EdgeFilter
        {
            get
            {
                return edgeFilter;
            }
            set
            {
                // Assigning a filter immediately prunes the current selection through the virtual
                // FilterCurrentEdgeSelection, which does nothing in this class.
                edgeFilter = value;
                FilterCurrentEdgeSelection();
            }
        }
        FaceSelectionFilter faceFilter;
        public FaceSelectionFilter FaceFilter
        {
            get
            {
                return faceFilter;
            }
            set
            {
                // Assigning a filter immediately prunes the current selection through the virtual
                // FilterCurrentFaceSelection, which does nothing in this class.
                faceFilter = value;
                FilterCurrentFaceSelection();
                value = FaceSelectionFilter.None;
            }
        }
        #endregion

        #region Gizmo Parameters
        /// <summary>
        /// Computes the dimensionality of the current selection.
        /// </summary>
        /// <remarks></remarks>
        private static int selectionDimensionality = 3;
        /// <summary>
        /// Written, together with selectionDimensionality and selXform, by the last full call to
        /// SnapGizmoPlacementToSelection. All three are static, so they are shared between
        /// instances, and a call with updateOnlyOrientation true reuses whatever the last full call
        /// produced.
        /// </summary>
        private static IwVector3d dimensionVector = new IwVector3d(1, 1, 1);

        public System.Action selectionAction;

        /// <summary>
        /// Prepares the mode each time it is entered. CreateGizmos must run before anything touches
        /// XFormGizmo, including the Orientation assignment near the end, which only takes effect
        /// once a gizmo exists.
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            LeftMouseIsDown = false;
            CreateGizmos();
            // Unknown means no specific filter. Later code then falls back to the existing
            // selection's type, or to Edge when nothing is selected.
            ActiveSelectionFilter = TopologyType.Unknown;
            // Requires Global.CurrentEditingObject to be set, because its ReferenceGeometry is
            // read straight away.
            AbsGeometricObject geomObject = Global.CurrentEditingObject;
            if (geomObject.ReferenceGeometry != null)
            {
                // When the editing object carries a reference mesh, the executive's reference
                // container is pointed at that mesh. If either cast fails, the container is left
                // untouched.
                IwMeshClassReferenceGeometryContainer vContainer = Global.CurrentEditingObject.AbsExecutive.ReferenceGeometry
                    as IwMeshClassReferenceGeometryContainer;
                VPGAMeshObject mesh = geomObject.ReferenceGeometry as VPGAMeshObject;
                if (vContainer != null && mesh != null)
                {
                    vContainer.SetMesh(mesh.Mesh);
                }
            }

            // The saved-id array also marks that objects are already hidden. It is built only
            // while it is null, so entering the mode again before EndMode does not overwrite the
            // saved originals with values that were already faded.
            if (Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects == null)
            {
                if (Global.PlatformSettings.TransparencyOnDuringEdit ||
                    Global.PlatformSettings.HideObjectsDuringEdit)
                {
                    // Three parallel arrays: entry i in each one belongs to the same object, and
                    // EndMode relies on this when it restores by index.
                    Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects = new IwTArray<Guid>();
                    Global.OpenContext!.GraphicObjContainer.SOSOriginalTransparencyOfObjects = new IwTArray<double>();
                    Global.OpenContext!.GraphicObjContainer.SOSOriginalUseTransparencyOfObjects = new IwTArray<bool>();
                    foreach (var node in Global.OpenContext.GraphicObjContainer.GetAllObjects())
                    {
                        var obj = node as AbsGeometricObject;
                        // Skips non-geometric nodes, the edited object, its reference geometry and
                        // anything already hidden, so only objects that were visible are recorded
                        // and later made visible again.
                        if ((obj != null) && (obj != geomObject.ReferenceGeometry) &&
                            (obj.IsNodeVisible == true) && (obj != geomObject)
                            )
                        {
                            Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects.Add(obj.UniqueGUID);
                            Global.OpenContext!.GraphicObjContainer.SOSOriginalTransparencyOfObjects.Add
                                (obj.Transparency);
                            Global.OpenContext!.GraphicObjContainer.SOSOriginalUseTransparencyOfObjects.Add
                                (obj.UseTransparency);
                            // Hiding wins when both settings are on; transparency is applied only
                            // when hiding is off.
                            if (Global.PlatformSettings.HideObjectsDuringEdit)
                                obj.IsNodeVisible = false;
                            else if (Global.PlatformSettings.TransparencyOnDuringEdit)
                            {
                                obj.UseTransparency = true;
                                obj.Transparency = Global.PlatformSettings.TransparencyDuringEdit;
                            }
                        }
                    }
                }
            }
            GlobalCore.UICallback.SetPropertyGridObject(this);
            // A selection that survives from earlier gets the gizmo snapped to it, and the gizmo
            // is shown unless HideGizmo is set.
            if (IsAnythingSelected())
            {
                SnapGizmoPlacementToSelection();
                SetGizmoVisibility(!HideGizmo);
            }
            else
            {
                SetGizmoVisibility(false);
            }
            // Goes through the Orientation setter, which re-snaps only when the value actually
            // changes.
            Orientation = GizmoOrientation.World;
            GlobalCore.LoadAllParametersFromDefaultTable(GeomObject);
        }
        public override string ToString()
        {
            return String.Format("Unknown Object Editing");
        }
        /// <summary>
        /// Resets the interactive options so that the next entry starts without continuous,
        /// additive, constrained, scale-by-group, paint or front-facing behaviour, then undoes any
        /// hiding or fading done by BeginMode.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            ContinuousSelectionMode = false;
            AdditiveMode = false;
            ConstrainedMove = false;
            ScaleByGroups = false;
            UsePaintSelection = false;
            FrontFacingSelection = false;

            AbsGeometricObject geomObject = GeomObject;

            // restore visibility of all the other objects if the user has elected to 
            // hide them during the sketch edit
            if (Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects != null)
            {
                var allObjs = Global.OpenContext.GraphicObjContainer.GetAllObjects();
                // Restores by index from the parallel arrays filled in BeginMode. An id that no
                // longer resolves to a geometric object is skipped together with its saved values.
                for (int oi = 0; oi < Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects.Size; oi++)
                {
                    Guid id = Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects[oi];
                    var geomobj = Global.OpenContext.GraphicObjContainer.GetChildByGuid(id) as AbsGeometricObject;
                    if (geomobj != null)
                    {
                        // Every recorded object is made visible again, because only visible
                        // objects were recorded.
                        geomobj.IsNodeVisible = true;
                        geomobj.UseTransparency = Global.OpenContext!.GraphicObjContainer.SOSOriginalUseTransparencyOfObjects[oi];
                        geomobj.Transparency = Global.OpenContext!.GraphicObjContainer.SOSOriginalTransparencyOfObjects[oi];
                    }
                }
                // The arrays are disposed and then set to null; the null is what lets the next
                // BeginMode record a fresh set.
                Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects?.Dispose();
                Global.OpenContext!.GraphicObjContainer.SOSOriginalTransparencyOfObjects?.Dispose();
                Global.OpenContext!.GraphicObjContainer.SOSOriginalUseTransparencyOfObjects?.Dispose();
                Global.OpenContext!.GraphicObjContainer.SOSIdsOfOtherVisibleObjects = null;
                Global.OpenContext!.GraphicObjContainer.SOSOriginalTransparencyOfObjects = null;
                Global.OpenContext!.GraphicObjContainer.SOSOriginalUseTransparencyOfObjects = null;
            }

            LeftMouseIsDown = false;
            if (IsAnythingSelected())
                SetGizmoVisibility(false);
            // Drops any hover highlight still on the edited object.
            if (geomObject != null)
                geomObject.ClearSubObjectsUnderCursor(false, true);
            // The gizmos are deleted here and built again by the next BeginMode through
            // CreateGizmos.
            DeleteGizmos();
            GlobalCore.UICallback.ClearContextMenu(false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Hides the gizmos and the context menu but keeps the selection, so RestartMode can show
        /// the gizmo again.
        /// </summary>
        public override void PauseMode()
        {
            LeftMouseIsDown = false;
            SetGizmoVisibility(false);
            GlobalCore.UICallback.ClearContextMenu(false);
        }

        public override void RestartMode()
        {
            LeftMouseIsDown = false;
            GlobalCore.UICallback.SetEditingObject(GeomObject, false);
            GlobalCore.UICallback.SetPropertyGridObject(this);
            // The gizmo is shown only if this mode is the current one again; a restart while
            // another mode sits on top keeps it hidden.
            if (IsAnythingSelected() && CmdModeManager.CurrentCommandMode == this)
            {
                SnapGizmoPlacementToSelection();
                SetGizmoVisibility(!HideGizmo);
            }
            else
            {
                SetGizmoVisibility(false);
            }
            GlobalCore.UICallback.FocusKeyboardOnRibbonWindow();
        }

        /// <summary>
        /// Gets and sets the gizmo lock to toggle between dynamic and static gizmo movement
        /// </summary>
        [Category("Gizmos")]
        [Description("Set how you want the gizmo to be placed")]
        [DisplayName("GizmoLockToggle")]
        public GizmoLockToggle LockToggle
        {
            get
            {
                return lockToggle;
            }
            set
            {
                // Only flags the gizmo for update. The new lock behaviour is applied on the next
                // SnapGizmoPlacementToSelection, which compares it with PrevLockToggle.
                lockToggle = value;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }
        GizmoLockToggle lockToggle;

        /// <summary>
        /// Holds whether the gizmo is hidden or not.
        /// </summary>
        /// <remarks></remarks>
        bool hideGizmo = false;
        [Category("Gizmos")]
        [Description("Hide Selection Gizmo")]
        [DisplayName("Hide Gizmo")]
        public bool HideGizmo
        {
            get
            {
                return hideGizmo;
            }
            set
            {
                // Applies at once to the transform gizmo; the paths that show the gizmo also check
                // HideGizmo before they call SetGizmoVisibility(true).
                hideGizmo = value;
                if (XFormGizmo != null)
                    XFormGizmo.IsNodeVisible = (hideGizmo == false);
            }
        }
        /// <summary>
        /// Unlocks the gizmo for switching between object and edge editing
        /// </summary>
        /// <remarks></remarks>
        bool unlockGizmo = false;
        [Category("Gizmos")]
        [Description("Unlock Selection Gizmo for Pivot")]
        [DisplayName("Unlock Gizmo")]
        public bool UnlockGizmo
        {
            get
            {
                return unlockGizmo;
            }
            set
            {
                unlockGizmo = value;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }

        /// <summary>
        /// When set to Screen, UpdateCurrentTransform re-snaps the gizmo with screen orientation
        /// after each transform step.
        /// </summary>
        QuickMoveConstraintType quickMoveConstraint;
        [Category("Gizmos")]
        [Description("Set the Quick Move Constraint")]
        [DisplayName("Q Move Constraint")]
        public QuickMoveConstraintType QuickMoveConstraint
        {
            get
            {
                return quickMoveConstraint;
            }
            set
            {
                quickMoveConstraint = value;
            }
        }
        /// <summary>
        /// Returns the last screen space point where the LMB was held down
        /// and the mouse was moved (move move). This is used in the drag
        /// selection for highlighting the area in which the drag selection
        /// will enclose.
        /// </summary>
        protected IwVector2d LastMouseDragPoint
        {
            get;
            set;
        }
        /// <summary>
        /// Holds the left mouse button status
        /// </summary>        
        protected bool LeftMouseIsDown
        {
            get;
            set;
        }
        /// <summary>
        /// Set once the cursor leaves the fence distance while the left button is down, or whenever
        /// quick move is active. It is cleared on each press and when a release closes a gizmo
        /// interaction.
        /// </summary>
        protected bool DraggingWithLMBDown
        {
            get;
            set;
        }
        /// <summary>
        /// Holds the status of the selection using the drag area
        /// </summary>
        [Category("Box Selection")]
        protected bool BoxSelection
        {
            get;
            set;
        }
        /// <summary>
        /// Holds the status to see if the mouse down and mouse up on the gizmos.
        /// </summary>
        /// <remarks></remarks>
        protected bool MouseButtonHeldOnGizmo
        {
            get;
            set;
        }
        protected bool MouseIsDown
        {
            get;
            set;
        }
        protected double MouseDownFenceDistance
        {
            get;
            set;
        }
        /// <summary>
        /// Set by SnapGizmoPlacementIntoScreen when it had to pull the gizmo back into view; Render
        /// then shows a notice next to the cursor.
        /// </summary>
        public bool XFormGizmoOffScreen
        {
            get;
            set;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Temporary public variable for testing the idea of getting our toolbars set to add geometry
        /// instead of performing a move during the next move.
        /// </summary>
        /// <remarks></remarks>
        public bool AddedGeometryOnMouseDown { get; set; }
        /// <summary>
        /// Returns the currently stored lock position coordinate axis system.
        /// </summary>
        public IwAxis2Placement GizmoLockPosition { get => gizmoLockPosition; set => gizmoLockPosition = value; }
        IwAxis2Placement gizmoLockPosition;
        /// <summary>
        /// Holds the previous state of the lock toggle that occured before the current state.
        /// </summary>
        public GizmoLockToggle PrevLockToggle { get => prevLockToggle; set => prevLockToggle = value; }
        GizmoLockToggle prevLockToggle;
        /// <summary>
        /// Holds the user specified locked orientation used for determining gizmo orientation
        /// when user specifies GizmoOrientation.Locked.
        /// </summary>
        public IwAxis2Placement LockedGizmoOrientation { get => lockedGizmoOrientation; set => lockedGizmoOrientation = value; }
        IwAxis2Placement lockedGizmoOrientation;

        /// <summary>
        /// Returns the active transform gizmo.
        /// </summary>
        /// <remarks></remarks>
        public TransformGizmo XFormGizmo
        {
            get;
            set;
        }
        /// <summary>
        /// Returns the active ring expansion gizmo.
        /// </summary>
        /// <remarks></remarks>
        public MouseWheelGizmo RingExpandSoftSelGizmo
        {
            get;
            set;
        }
        /// <summary>
        /// Holds the 2d circle gizmo for showing the paint brush influence area.
        /// </summary>
        /// <remarks></remarks>
        protected CircleGizmo BrushCircle
        {
            get;
            set;
        }

        /// <summary>
        /// While this is non-null, a left-button release does not commit the hovered elements in
        /// MouseUp.
        /// </summary>
        object m_oldStartEdge = null;
        public object OldStartEdge
        {
            get
            {
                return m_oldStartEdge;
            }
            set
            {
                m_oldStartEdge = value;
            }
        }

        /// <summary>
        /// Holds the tells if the ribbon interface is active and we should apply the
        /// the selected ribbon icons instead of the local selections on the parameter
        /// values.
        /// </summary>
        /// <remarks></remarks>
        public bool ButtonFlag = false;

        /// <summary>
        /// Handles a key down events for keyboard shortcuts.
        /// </summary>
        /// <remarks></remarks>
        public override void KeyDown(object sender, KeyEventArgs e)
        {
            // A null event is ignored before the base handler runs.
            if (e == null)
                return;

            base.KeyDown(sender, e);

            // This method only ever sets CtrlHeld to true and never clears it.
            if (CtrlHeld == false)
                CtrlHeld = e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl;
            if (((e.Key == Key.A) && (CtrlHeld)))
            {
                GlobalCore.UICallback.ExecuteCommand("GeomObjSelectAllCommand");
                return;
            }
            else if (e.Key == Key.I && CtrlHeld)
            {
                GlobalCore.UICallback.ExecuteCommand("GeomObjSelectInvertCommand");
                return;
            }
            if (ShiftHeld == false)
                ShiftHeld = e.Key == Key.LeftShift || e.Key == Key.RightShift;
            // Holding a modifier hides the gizmos, so clicks go to elements for adding or toggling
            // instead of grabbing the gizmo.
            if (CtrlHeld || ShiftHeld)
                SetGizmoVisibility(false);
            // Keys reach the gizmo only while it is visible.
            if ((XFormGizmo != null) && (XFormGizmo.IsNodeVisible == true))
                XFormGizmo.KeyDown(sender, e);
            // A plain A, reached only without Ctrl because Ctrl+A returned above, refreshes the
            // selection filters.
            if (e.Key == Key.A)
            {
                SetSelectionFilters();
            }
        }
        /// <summary>
        /// Lines drawn by Render in the top-left corner when DisplayCommandModeHelp is set; the
        /// empty strings act as spacer lines. Overrides can return their own list.
        /// </summary>
        public virtual String[] GetCommandModeHelp()
        {
            string[] output = {    "",
                "Left Click: Selection",
                "Add To Selection: Hold Ctrl",
                "Toggle Selection: Hold Shift",
                "Select All: Ctrl-A",
                "Select Invert: Ctrl-I",
                "",
                "Right Click: Context Menu"
            };
            return output;
        }
        #endregion

        #region CommandMode Method Overrides

        IwAxis2Placement oldCamera = new IwAxis2Placement();
        public override void Render(Viewport viewport)
        {
            base.Render(viewport);
            bool viewportchanged = false;
            IwAxis2Placement camera = viewport.CameraPlacement;
            // Camera movement is detected by comparing the origin and X axis with the previous
            // frame to within 1e-6, and the current camera is then kept for the next call.
            if (camera.Origin.DistanceBetween(oldCamera.Origin) > 0.000001)
                viewportchanged = true;
            if (camera.XAxis.DistanceBetween(oldCamera.XAxis) > 0.000001)
                viewportchanged = true;
            oldCamera = camera;

            // All overlays are drawn only in the active viewport; other viewports get just the
            // base rendering.
            if (viewport == Global.ActiveViewport)
            {

                // Help text starts at x 5 and y 5 + 18 = 23, one line height below the top margin.
                int x = 5;
                int index = 5;
                int lineHeight = 18;
                int y = index + lineHeight;
                // Set the initial mouse command line
                if (Global.PlatformSettings!.DisplayCommandModeHelp)
                    Viewport.DrawStringsOnScreen(GetCommandModeHelp(), x, y,
                        Global.PlatformSettings!.TextColor,
                        16, ViewportFontStyle.Regular);
                // The fence outline is drawn as four screen-space segments between the press point
                // and the last drag point. It is purple when the press x is greater than the drag
                // x, that is a leftward drag, and red otherwise. This matches MouseUp, where a
                // rightward drag forces complete containment.
                if ((DraggingWithLMBDown) && (BoxSelection))
                {
                    System.Drawing.Color boxColor = System.Drawing.Color.Red;
                    if (MouseDownPt.x > LastMouseDragPoint.x)
                    {
                        boxColor = System.Drawing.Color.Purple;
                    }
                    // Draw the area that is selectable because of the drag movement as the function provides
                    Viewport.DrawScreenSpaceLine(new IwVector2d(MouseDownPt.x, MouseDownPt.y), new IwVector2d(LastMouseDragPoint.x, MouseDownPt.y),
                                                     2, boxColor);
                    Viewport.DrawScreenSpaceLine(new IwVector2d(LastMouseDragPoint.x, MouseDownPt.y), new IwVector2d(LastMouseDragPoint.x, LastMouseDragPoint.y),
                                                     2, boxColor);
                    Viewport.DrawScreenSpaceLine(new IwVector2d(LastMouseDragPoint.x, LastMouseDragPoint.y), new IwVector2d(MouseDownPt.x, LastMouseDragPoint.y),
                                                     2, boxColor);
                    Viewport.DrawScreenSpaceLine(new IwVector2d(MouseDownPt.x, LastMouseDragPoint.y), new IwVector2d(MouseDownPt.x, MouseDownPt.y),
                                                     2, boxColor);
                }
                // Segments come in pairs, so entries i and i+1 are the two ends of one segment;
                // the stored node-space points are converted to world space before drawing.
                if (m_TemporaryLines.Size > 0)
                {
                    for (int i = 0; i < m_TemporaryLines.Size; i += 2)
                    {
                        var ptw1 = GeomObject.PointInWorldSpace(m_TemporaryLines[i]);
                        var ptw2 = GeomObject.PointInWorldSpace(m_TemporaryLines[i + 1]);
                        Global.ActiveViewport.DrawSymmetryLine(GeomObject.GetSymmetryDescription(), ptw1, ptw2,
                            (float)(Global.PlatformSettings!.EdgeThicknessPixels + 1),
                            Global.PlatformSettings!.HoverHighlightColor);
                    }
                }
                // Info text, such as the draft angle set in MouseMoveXY, replaces other on-screen
                // strings and is drawn 10 pixels right of and 25 pixels above the last cursor
                // point.
                if (CommandWithParameters.InfoDisplayNearCursor != null)
                {
                    Viewport.ClearStringsOnScreen();
                    Viewport.DrawStringOnScreen(CommandWithParameters.InfoDisplayNearCursor,
                        10 + LastMouseX, LastMouseY - 25,
                        Global.PlatformSettings!.MouseTextColor, 16, ViewportFontStyle.Regular);
                }


                // Drawn after the info text and clearing strings first, so the off-screen notice
                // wins when both apply.
                if (XFormGizmoOffScreen && (XFormGizmo != null) && (XFormGizmo.IsNodeVisible == true))
                {
                    Viewport.ClearStringsOnScreen();
                    Viewport.DrawStringOnScreen("Selection Center is Off Screen: Repositioning Gizmo",
                        10 + LastMouseX, LastMouseY - 25,
                        Global.PlatformSettings!.MouseTextColor,
                        16, ViewportFontStyle.Regular);
                }
                // Labels of the active modes are concatenated; continuous plus copy gives
                // "Continuous  Copy on Move  ", drawn 20 pixels right of and 5 below the cursor.
                // Nothing is drawn when no mode is on.
                StringBuilder sb = null;
                if (ContinuousSelectionMode)
                {
                    sb = new StringBuilder();
                    sb.Append("Continuous  ");
                }
                if (CopyMode)
                {
                    if (sb == null)
                        sb = new System.Text.StringBuilder();
                    sb.Append("Copy on Move  ");
                }
                if (ConstrainedMove)
                {
                    if (sb == null)
                        sb = new System.Text.StringBuilder();
                    sb.Append("Constrained Move  ");
                }
                if (QuickMoveEnabled)
                {
                    if (sb == null)
                        sb = new System.Text.StringBuilder();
                    sb.Append("Quick Move");
                    // Quick move needs visible vertices, so hidden vertices are switched back on
                    // and the wire graphics and attributes are invalidated.
                    if (GeomObject.HideVertices == true)
                    {
                        GeomObject.HideVertices = false;
                        GeomObject.Invalidate(ValidationTypes.WireGraphics |
                            ValidationTypes.GraphicAttributes |
                            ValidationTypes.GraphicAttributes);
                    }
                    // While quick move is on, any specific filter other than Edge is replaced with
                    // Edge; Unknown is left as it is.
                    if (ActiveSelectionFilter != TopologyType.Unknown && ActiveSelectionFilter != TopologyType.Edge)
                        ActiveSelectionFilter = TopologyType.Edge;
                }
                if (sb != null)
                {
                    Viewport.DrawStringOnScreen(sb.ToString(), 20 + LastMouseX, 5 + LastMouseY,
                        Global.PlatformSettings!.TextColor, 16,
                        ViewportFontStyle.Regular);
                }
                if (XFormGizmo != null)
                {
                    // The gizmo's soft-selection flag is synced every frame.
                    XFormGizmo.softSelectionEnabled = SoftSelectionEnabled;
                    // In quick move the gizmo node stays hidden, so it is made visible only long
                    // enough to render it here and is hidden again afterwards.
                    if (InQuickMoveMode && (XFormGizmo != null))
                    {
                        XFormGizmo.IsNodeVisible = true;
                        XFormGizmo.SetComponentVisibility(MouseIsDown,EnableGizmoEditing);
                        XFormGizmo.Render(Global.ActiveViewport);
                        XFormGizmo.IsNodeVisible = false;
                    }
                    else
                    {
                        if ((XFormGizmo != null) && (XFormGizmo.IsNodeVisible == true))
                            XFormGizmo.SetComponentVisibility(MouseIsDown, EnableGizmoEditing);
                        if ((RingExpandSoftSelGizmo != null) && (RingExpandSoftSelGizmo.IsNodeVisible == true) && (SoftSelectionEnabled))
                            RingExpandSoftSelGizmo.SetComponentVisibility(MouseIsDown);
                    }
                }
            }
        }

        /// <summary>
        /// Clears any element selection and hides the gizmo. If nothing is selected, it turns off
        /// the object's own selection and hover instead. It then leaves the mode.
        /// </summary>
        public override void Accept()
        {
            if (IsAnythingSelected())
            {
                ClearSelection();
                SetGizmoVisibility(false);
            }
            else
            {
                GeomObject.SelectionOff();
                GeomObject.ClearSubObjectsUnderCursor(false, true);
            }
            SetGizmoVisibility(false);
            // Two pops follow: one through Global.CommandModeController and one through
            // CmdModeManager. Between them, whole-object selection is switched back on and its
            // list is cleared first.
            Global.CommandModeController.PopCommandMode(false, false);
            GeomObject.SelectionOn(SelectAction.ClearSelectionListFirst);
            CmdModeManager.PopCommandMode(false);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Right click stays in the mode, because MouseUp uses a near-stationary right click to
        /// open the element context menu.
        /// </summary>
        public override bool RightClickExitsCommandMode()
        {
            return false;
        }

        public override bool HasCommandFocusLocked()
        {
            return true;
        }

        #endregion

        #region Methods
        /// <summary>
        /// Clears the selections and hides the transformation gizmos.
        /// </summary>
        /// <remarks></remarks>
        public override void ClearSelection()
        {
            base.ClearSelection();
            if (XFormGizmo != null)
                XFormGizmo.IsNodeVisible = false;
            if (RingExpandSoftSelGizmo != null)
                RingExpandSoftSelGizmo.IsNodeVisible = false;
        }
        /// <summary>
        /// Checks if the transformation gizmos selected.
        /// </summary>
        /// <remarks></remarks>
        public override bool IsAnyGizmoSelected()
        {
            bool gizmoSelected = false;
            if (XFormGizmo != null)
            {
                if (XFormGizmo.IsAnythingInGizmoSelected())
                    gizmoSelected = true;
            }
            if (RingExpandSoftSelGizmo != null)
            {
                if (RingExpandSoftSelGizmo.IsAnythingInGizmoSelected())
                    gizmoSelected = true;
            }
            return gizmoSelected;
        }
        /// <summary>
        /// Clicks are handled in MouseDown and MouseUp, so this does nothing.
        /// </summary>
        public override void MouseClick(object sender, IwMouseData mData)
        {
        }
        /// <summary>
        /// Forces the selection of an object when double clicked. Also will cause
        /// a transform to be made or apply transform where required.
        /// </summary>
        /// <remarks></remarks>
        public override void MouseDoubleClick(object sender, IwMouseData mData)
        {
            // A double click ends any gizmo interaction and replays a press and a release with
            // MouseDoubleClicking set. MouseDown can clear the flag on its early returns, so it is
            // set again before MouseUp. MouseUp then treats the click as additive and clears the
            // flag, and it is cleared once more here.
            int x = mData.X;
            int y = mData.Y;
            Global.OpenContext!.GizmoObjContainer.OnEnd();
            Global.OpenContext!.GizmoObjContainer.GizmoUnderCursor = false;
            SetGizmoVisibility(false);
            MouseDoubleClicking = true;
            MouseDown(sender, mData);
            MouseDoubleClicking = true;
            MouseUp(sender, mData);
            MouseDoubleClicking = false;
        }
        /// <summary>
        /// The transform gizmo reports drags through UpdateTransformGizmo and the wheel gizmo
        /// reports through UpdateRingExpGizmo. Assigning RotationLockDivide after the transform
        /// gizmo exists pushes the angle-lock divide and tolerance into it. The lock position
        /// starts at the object's placement and the lock history starts at dynamic.
        /// </summary>
        public override void CreateGizmos()
        {
            XFormGizmo = new TransformGizmo("SubObjectMoveGizmo", Global.OpenContext!.GizmoObjContainer,
                                           Global.CurrentEditingObject,
                                           this,
                                           new TransformGizmo.UpdateTransformGizmoCallback(UpdateTransformGizmo),
                                            null
                                           );
            RotationLockDivide = 1d;
            this.GizmoLockPosition = GeomObject.NodePlacement;
            this.PrevLockToggle = GizmoLockToggle.DynamicGizmo;
            this.ButtonFlag = false;
            RingExpandSoftSelGizmo = new MouseWheelGizmo("RingExpansionGizmo", Global.OpenContext!.GizmoObjContainer, 
                                            Global.CurrentEditingObject,                                            
                                            this, 10, new MouseWheelGizmo.UpdatedCallback(UpdateRingExpGizmo), 
                                            false);
            // The wheel gizmo is drawn at 1.5 times its radius and offset along its Z axis by 5
            // gizmo sizes.
            RingExpandSoftSelGizmo.RadiusScale = 1.5;
            RingExpandSoftSelGizmo.OffsetAlongZAxisRelativeToGizmoSize = 5;
            BrushCircle = new CircleGizmo("SubObjectPaintGizmo", Global.OpenContext!.GizmoObjContainer, GeomObject, this);
            // The brush circle stays hidden until PlaceBrushCircle positions it over a hit.
            BrushCircle.IsNodeVisible = false;
        }
        /// <summary>
        /// Sets the visibility of the gizmos.
        /// </summary>
        /// <remarks></remarks>
        public override void SetGizmoVisibility(bool makeVisible)
        {
            // Rules, in order. Hiding always hides both gizmos. A show request still hides them
            // while Ctrl or Shift is held. Otherwise the transform gizmo shows, and the wheel
            // gizmo shows only with soft selection enabled. If the gizmo container reports a gizmo
            // under the cursor, the transform gizmo then just follows makeVisible, whatever the
            // modifiers, and the wheel gizmo follows SoftSelectionEnabled even when hiding was
            // asked for. Without a transform gizmo nothing happens.
            if (XFormGizmo != null)
            {
                if (makeVisible == false)
                {
                    XFormGizmo.IsNodeVisible = false;
                    if (RingExpandSoftSelGizmo != null)
                        RingExpandSoftSelGizmo.IsNodeVisible = false;
                }
                else if (CtrlHeld == true || ShiftHeld == true)
                {
                    XFormGizmo.IsNodeVisible = false;
                    if (RingExpandSoftSelGizmo != null)
                        RingExpandSoftSelGizmo.IsNodeVisible = false;
                }
                else
                {
                    XFormGizmo.IsNodeVisible = true;
                    if (RingExpandSoftSelGizmo != null && SoftSelectionEnabled)
                    {
                        RingExpandSoftSelGizmo.IsNodeVisible = true;
                    }
                    else if (RingExpandSoftSelGizmo != null)
                        RingExpandSoftSelGizmo.IsNodeVisible = false;
                }
                if (Global.OpenContext!.GizmoObjContainer.GizmoUnderCursor == true)
                {
                    XFormGizmo.IsNodeVisible = makeVisible;
                    if (RingExpandSoftSelGizmo != null && SoftSelectionEnabled)
                    {
                        RingExpandSoftSelGizmo.IsNodeVisible = true;
                    }
                    else if (RingExpandSoftSelGizmo != null)
                        RingExpandSoftSelGizmo.IsNodeVisible = false;
                }
            }
        }
        /// <summary>
        /// Default method to dealing with the removal of unwanted edges in a selection.
        /// </summary>
        /// <remarks></remarks>
        public virtual void FilterCurrentEdgeSelection() 
        {
        }
        /// <summary>
        /// Default method to dealing with the removal of unwanted faces in a selection.
        /// </summary>
        /// <remarks></remarks>
        public virtual void FilterCurrentFaceSelection() 
        {
        }
        #endregion

        #region Methods
        public virtual void SetEdgesUnderCursor(Object startEdge, SelectionHit hit,
            bool chooseLoopOrRing, bool chooseRingOnly, bool doNotAddSelf)
        {
        }

        public virtual void SetFacesUnderCursor(Object startface, SelectionHit hit, bool chooseRing)
        {
        }

        /// <summary>
        /// Adds any logic needed for mouse up events when the gizmo is what is
        /// being clicked on.
        /// </summary>
        /// <remarks></remarks>
        public virtual void MouseUpMouseButtonHeldOnGizmo()
        {
        }
        /// <summary>
        /// Handles a press. Right and middle presses only release the gizmo. A left press either
        /// hands control to a gizmo under the cursor or picks an element, sets the hover set and,
        /// in paint or continuous mode, commits the selection at once. Repaints and the object
        /// viewer are suspended for the duration and restored in finally, which also repaints once;
        /// the timer calls mark timing checkpoints.
        /// </summary>
        public override void MouseDown(object sender, IwMouseData mData)
        {
            HiPerfTimer m_hiPerfTimer = new HiPerfTimer();
            m_hiPerfTimer.Start();
            GlobalCore.RepaintAllViewsDisabled = true;
            GlobalCore.UICallback!.ObjectViewerDisable(true);
            try
            {
                MouseIsDown = true;
                // Recorded for every button, so MouseUp can tell a stationary right click from a
                // drag and a click from a fence.
                MouseDownPt = new IwVector2d(mData.X, mData.Y);
                if (mData.RightButton || mData.MiddleButton)
                {
                    // A right or middle press drops any active gizmo part and ends here, so it
                    // never starts a selection.
                    if (XFormGizmo != null && XFormGizmo.IsAnythingInGizmoSelected())
                    {
                        XFormGizmo.ClearSelections();
                        XFormGizmo.IsNodeVisible = false;
                        Global.OpenContext.GizmoObjContainer.GizmoUnderCursor = false;
                    }
                    MouseDoubleClicking = false;
                    return;
                }
                // During a double click, MouseDoubleClick has already closed the gizmo
                // interaction, so the gizmo hit test is skipped.
                if (MouseDoubleClicking == false)
                {
                    MouseButtonHeldOnGizmo = false;
                    // OnBegin hit-tests the gizmos at the press, and SetSelectionFilters runs
                    // before any pick so the pick uses the current filter.
                    Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
                    SetSelectionFilters();
                    if (XFormGizmo != null && XFormGizmo.IsAnythingInGizmoSelected() == false)
                    {
                        SetGizmoVisibility(false);
                    }
                    // A press on a gizmo is left to the gizmo; its drag reaches this mode through
                    // UpdateTransformGizmo.
                    if (Global.OpenContext.GizmoObjContainer.GizmoUnderCursor)
                    {
                        return;
                    }
                }
                // The fence starts as a zero-size box at the press point; MouseMoveXY grows it
                // once the cursor leaves MouseDownFenceDistance.
                LastMouseDragPoint = MouseDownPt;
                DraggingWithLMBDown = false;
                BoxSelection = false;
                // A double click that lands on a gizmo part leaves the selection as it is.
                if (MouseDoubleClicking && XFormGizmo != null && XFormGizmo.IsAnythingInGizmoSelected() == true)
                {
                    MouseDoubleClicking = false;
                    return;
                }
                if (MouseDoubleClicking && RingExpandSoftSelGizmo != null && RingExpandSoftSelGizmo.IsAnythingInGizmoSelected() == true)
                {
                    MouseDoubleClicking = false;
                    return;
                }
                AddedGeometryOnMouseDown = false;
                bool facesUsedInSelec = false;
                // The selection filter drop list sets exactly SelectElement only for Faces,
                // because Edges and Vertices add another flag. So loop-or-ring growth is requested
                // in that case and for double clicks; the value reaches
                // AddMoreSubObjectsUnderCursor as chooseLoopOrRing.
                if (ActiveFilterOptions == SubObjectOptions.SelectElement)
                {
                    facesUsedInSelec = true;
                }
                if (((MouseDoubleClicking == true)) == true)
                {
                    facesUsedInSelec = true;
                }
                // Captured before this press changes anything and passed on as facesWereSelected.
                bool oldFacesSelected = AreFacesSelected();
                int x = mData.X, y = mData.Y;
                Global.ClearSelectionHits();
                TopologyType findThisType = ActiveSelectionFilter;

                // With a modifier held, the pick uses the type of the existing selection, so
                // adding or toggling stays with the same kind of element even when the filter
                // names another kind.
                if (CtrlHeld || ShiftHeld)
                    findThisType = CurrentSelectionType;
                bool found = GeomObject.Pick(findThisType, x, y);
                m_hiPerfTimer.ShowAndReStart("Step5");

                if (found)
                {
                    SelectionHit hit = Global.GetClosestSelectionHit();
                    // The old hover set is cleared before the new hit is used.
                    GeomObject.ClearSubObjectsUnderCursor(false, true);
                    var obj = hit.GetHitSubObject();
                    m_hiPerfTimer.ShowAndReStart("Step 51");
                    if (obj != null)
                    {
                        // Hits on sketch objects map polygon edges and vertices directly; every
                        // other hit asks the executive for the element's topology type.
                        if (hit.hitNode is VPGASketchObject && obj is IwPolyEdge)
                            CurrentSelectionType = TopologyType.Edge;
                        else if (hit.hitNode is VPGASketchObject && obj is IwPolyVertex)
                            CurrentSelectionType = TopologyType.Vertex;
                        else
                            CurrentSelectionType = GeomObject.AbsExecutive.GetSubObjectTypeOfIIdentifiable(obj);
                        m_hiPerfTimer.ShowAndReStart("Step 52");
                        if (UsePaintSelection)
                        {
                            // Paint selection: the brush circle is centred on the hit, and every
                            // element within Radius × OnePixelSize of the circle centre, taken in
                            // node space, becomes the hover set.
                            PlaceBrushCircle(hit);
                            IwVector3d origin3d = GeomObject.NodePlacement.InvertPoint3d(BrushCircle.LocalPlacement.Origin);

                            IwVector3d rayStart, rayVector;
                            Global.ActiveViewport.CreateNodeSpaceRay(x, y, GeomObject, out rayStart, out rayVector);
                            GeomObject.SetSubObjectUnderCursorWithRadius(obj, origin3d, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize, true);

                            var objs = GeomObject.GetSubObjectsUnderCursor<IwAObject>();
                            if (objs != null)
                            {
                                IwTArray<int> usedids = new IwTArray<int>();
                                foreach (var iobj in objs)
                                {
                                    IIdentifiable iid = (IIdentifiable)iobj;
                                    usedids.Add(iid.UniqueId);
                                }
                                // The toggle option removes the brushed ids and the add option
                                // adds them; with neither, they replace the selection.
                                if (ToggleSelectionOption)
                                    RemoveFromSelection(usedids);
                                else if (AddToSelectionOption)
                                    AddToSelection(usedids, true);
                                else
                                {
                                    ClearSelection();
                                    AddToSelection(usedids, false);
                                }
                            }
                            SnapGizmoPlacementToSelection();
                        }
                        else
                        {
                            m_hiPerfTimer.ShowAndReStart("Step 53");
                            // Normal selection: the hit element becomes the hover set,
                            // lastSelectedOrdinal records it for continuous dragging, and the
                            // virtual AddMoreSubObjectsUnderCursor may extend the set; in this
                            // class that method does nothing.
                            GeomObject.SetSubObjectUnderCursor(obj, hit, findThisType);
                            var ordinal = obj.UniqueId;
                            lastSelectedOrdinal = ordinal;

                            m_hiPerfTimer.ShowAndReStart("Step 54");
                            AddMoreSubObjectsUnderCursor(obj, hit, findThisType, facesUsedInSelec, oldFacesSelected, true,
                                1);
                            m_hiPerfTimer.ShowAndReStart("Step 55");

                            // Continuous mode commits the hover set at the press instead of
                            // waiting for the release. The toggle option removes ids in paint mode
                            // and toggles them otherwise; without the add option the selection is
                            // replaced. The hover set is then cleared.
                            if (ContinuousSelectionMode)
                            {
                                var hashIDs = GeomObject.GetSubObjectIdsUnderCursor<IwAObject>();
                                if (hashIDs != null)
                                {
                                    if (ToggleSelectionOption)
                                    {
                                        if (UsePaintSelection)
                                            RemoveFromSelection(hashIDs);
                                        else
                                            ToggleSelection(hashIDs, false);
                                    }
                                    else
                                    {
                                        if (!AddToSelectionOption)
                                        {
                                            ClearSelection();
                                        }
                                        AddToSelection(hashIDs, true);
                                    }
                                    GeomObject.ClearSubObjectsUnderCursor(false, true);
                                }
                            }
                        }
                        // A double click skips this invalidation; the following MouseUp and the
                        // finally blocks repaint.
                        if (MouseDoubleClicking == false)
                            GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                    }
                    m_hiPerfTimer.ShowAndReStart("Step 57");
                    // The gizmo is re-snapped after any hit, even one that returned no element.
                    SnapGizmoPlacementToSelection();

                    // A hit outside continuous and paint modes arms box selection; a fence is
                    // produced only after MouseMoveXY sets DraggingWithLMBDown.
                    if (ContinuousSelectionMode || UsePaintSelection)
                    { }
                    else
                        this.BoxSelection = true;
                }
                else
                {
                    // A press on empty space clears any lingering hover highlight.
                    if (GeomObject.HaveSubObjectsUnderCursor(true) == true)
                    {
                        GeomObject.ClearSubObjectsUnderCursor(false, true);
                        GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                        Global.RepaintAllViews();
                    }
                }
            }
            finally
            {
                GlobalCore.UICallback.ObjectViewerDisable(false);
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
                m_hiPerfTimer.ShowAndReStart("Step7");
            }

            m_hiPerfTimer.ShowAndReStart("MouseDown and Repaint Time");
            return;
        }
        public virtual void AddMoreSubObjectsUnderCursor(IIdentifiable idObj, SelectionHit hit,
            TopologyType selectionFilter, bool chooseLoopOrRing, bool facesWereSelected, bool mouseDown = false, double adjustmentFactor = 1)
        {
        }
        /// <summary>
        /// Finishes a press, in priority order. A stationary right click opens the context menu,
        /// and an active quick move is ended. Otherwise a fence is applied, a gizmo interaction is
        /// closed, or a near-stationary left click commits the hover set. Repaints are suspended
        /// throughout, and finally repaints once.
        /// </summary>
        public override void MouseUp(object sender, IwMouseData mData)
        {
            GlobalCore.RepaintAllViewsDisabled = true;
            GlobalCore.UICallback!.ObjectViewerDisable(true);
            try
            {
                LeftMouseIsDown = false;
                MouseIsDown = false;
                SetSelectionFilters();
                int x = mData.X;
                int y = mData.Y;

                IwVector2d mouseUp = new IwVector2d(x, y);
                // A right release within RightClickMoveTolerance pixels of the press on both axes
                // counts as a click. With a tolerance of 4, a release 3 pixels right and 2 down
                // opens the menu, and one 5 pixels right does not.
                double magicRange = Global.PlatformSettings.RightClickMoveTolerance;
                if (mData.RightButton && Math.Abs(x - MouseDownPt.x) < magicRange &&
                    Math.Abs(y - MouseDownPt.y) < magicRange)
                {
                    GlobalCore.UICallback.ClearContextMenu(false);
                    GlobalCore.UICallback.LoadSubObjectContextMenu(GeomObject, mData.X, mData.Y);
                    return;
                }
                else if (InQuickMoveMode)
                {
                    // Quick move ends by clearing the hover set and the selection, hiding the
                    // gizmos and closing the transform. It returns before any selection logic.
                    InQuickMoveMode = false;
                    GeomObject.ClearSubObjectsUnderCursor(false, true);
                    ClearSelection();
                    if (XFormGizmo != null)
                        XFormGizmo.IsNodeVisible = false;
                    if (SoftSelectionEnabled)
                        RingExpandSoftSelGizmo.IsNodeVisible = false;
                    EndTransform();
                    return;
                }
                else
                {
                    // A fence is applied only when box selection was armed, the cursor really
                    // dragged, and continuous mode is off.
                    if (((BoxSelection) && (DraggingWithLMBDown) && !ContinuousSelectionMode))
                    {
                        // The press and release corners define a node-space pseudo box, and the
                        // ray through the release point gives the view direction for front-facing
                        // filtering.
                        var pseudoBox = GeomObject.CreateNodeSpacePseudoBox((int)MouseDownPt.x, (int)MouseDownPt.y,
                                                                             x, y);
                        IwVector3d rayStart, rayVector;
                        Global.ActiveViewport.CreateNodeSpaceRay(x, y, GeomObject, out rayStart, out rayVector);
                        SetSelectionFilters();
                        bool mustBeCompletelyInSelectionBox = MustBeCompletelyInsideSelectionBox;
                        // A drag from left to right always requires elements to be completely
                        // inside; a drag from right to left uses
                        // MustBeCompletelyInsideSelectionBox. A press at x 100 dragged to x 300
                        // forces containment.
                        if (MouseDownPt.x < LastMouseDragPoint.x)
                        {
                            mustBeCompletelyInSelectionBox = true;
                        }

                        AddToSelection(pseudoBox, mustBeCompletelyInSelectionBox,
                                        FrontFacingSelection, rayVector);
                        SnapGizmoPlacementToSelection();

                        if ((GeomObject.HaveSubObjectsUnderCursor(true) == true))
                        {
                            GeomObject.ClearSubObjectsUnderCursor(false, true);
                        }
                        // Replays a move at the release point, so the hover set and gizmo
                        // visibility reflect the new selection.
                        MouseMove(sender, mData);
                    }
                    // Skipped for a double click, whose MouseDown left the gizmo state alone.
                    if ((MouseDoubleClicking == false))
                    {
                        // Read before OnEnd, so it reflects the gizmo state at the moment of
                        // release.
                        bool gizmoIsSelected = IsAnyGizmoSelected();
                        if (gizmoIsSelected)
                        {
                            Global.OpenContext.GizmoObjContainer.OnEnd();
                        }
                        if (MouseButtonHeldOnGizmo)
                            MouseUpMouseButtonHeldOnGizmo();
                        MouseButtonHeldOnGizmo = false;
                        DraggingWithLMBDown = false;
                        BoxSelection = false;
                        // Any movement between press and release, even one pixel, closes a
                        // transform. The bitwise | evaluates both sides and gives the same result
                        // as || here.
                        if ((Int32)MouseDownPt.x != x | (Int32)MouseDownPt.y != y)
                        {
                            EndTransform();
                        }
                        // When the release finishes a gizmo interaction, the hover set is
                        // refreshed and nothing else runs.
                        if (gizmoIsSelected)
                        {
                            MouseMoveXY(x, y, false);
                            return; // nothing else should have to be done. Gizmo was already picked while frozen
                        }
                    }

                    // A double-click release acts as an additive click.
                    if (MouseDoubleClicking == true)
                    {
                        AddToSelectionOption = true;
                    }
                    MouseDoubleClicking = false;
                    // If geometry was added during the press, the release only invalidates,
                    // repaints and returns.
                    if (AddedGeometryOnMouseDown == true)
                    {
                        AddedGeometryOnMouseDown = false;
                        GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                        Global.RepaintAllViews();
                        return;
                    }
                    IwVector2d pt = new IwVector2d(x, y);
                    // A release within MouseDownFenceDistance of the press, 15 pixels by default,
                    // counts as a click and commits the hover set under the cursor.
                    if (pt.DistanceBetween(MouseDownPt) < MouseDownFenceDistance)
                    {
                        if (mData.LeftButton && OldStartEdge == null)
                        {
                            if ((GeomObject.HaveSubObjectsUnderCursor(true) == true))
                            {
                                var hashIDs = GeomObject.GetSubObjectIdsUnderCursor<IwAObject>();

                                if (hashIDs != null)
                                {
                                    // The toggle option removes the hovered ids in paint mode and
                                    // toggles them otherwise. Otherwise the selection is replaced
                                    // unless the add option is on, and the ids are added with the
                                    // first element's transform.
                                    if (ToggleSelectionOption == true)
                                    {
                                        if (UsePaintSelection)
                                            RemoveFromSelection(hashIDs);
                                        else
                                            ToggleSelection(hashIDs, false);
                                    }
                                    else
                                    {
                                        if (AddToSelectionOption == false)
                                        {
                                            ClearSelection();
                                        }
                                        AddToSelection(hashIDs, true, GeomObject.GetFirstSubobjectTransform());
                                    }
                                }
                                // After a commit that leaves a selection, the gizmo is re-snapped;
                                // it stays hidden while adding or toggling and is shown otherwise
                                // unless HideGizmo is set. An empty result clears the selection
                                // unless the add option is on.
                                if (Executive.GetSelectionCount() > 0)
                                {
                                    if (XFormGizmo != null)
                                    {
                                        SnapGizmoPlacementToSelection();
                                        if (AddToSelectionOption || ToggleSelectionOption)
                                        {
                                            XFormGizmo.IsNodeVisible = false;
                                        }
                                        else if ((!HideGizmo))
                                            XFormGizmo.IsNodeVisible = true;
                                    }
                                }
                                else
                                {
                                    if (!AddToSelectionOption)
                                        ClearSelection();
                                }
                            }
                            else
                            {
                                // A click with no hover set and without the add option clears the
                                // selection.
                                if (!AddToSelectionOption)
                                    ClearSelection();
                            }
                        }
                    }

                    // World orientation and the add-geometry option both re-snap the gizmo after
                    // every release that reaches this point.
                    if ((AddGeometryOption || (Orientation == GizmoOrientation.World)))
                    {
                        SnapGizmoPlacementToSelection();
                    }
                    GeomObject.SetAllMeshesAttributes(true);
                }
                // In temporary edit mode, an empty selection ends editing altogether.
                if (GeomObject.AbsExecutive.IsInTemporaryEditMode == true)
                {
                    if ((AbstractExec.CurrentSelection == null) || (AbstractExec.CurrentSelection.GetSelectionCount() == 0))
                        GlobalCore.UICallback.EndEditing(false);
                }
            }
            finally
            {
                GlobalCore.UICallback.ObjectViewerDisable(false);
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
            return;
        }
        /// <summary>
        /// Adds any logic needed for mouse listeners to handle mouse move events.
        /// </summary>
        /// <remarks></remarks>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            // Repaints are suspended during processing, and finally always repaints once, even
            // when mouse moves are disabled globally and the method returns early.
            GlobalCore.RepaintAllViewsDisabled = true;

            try
            {
                if (Global.MouseMoveDisabled)
                    return;
                int x = mData.X;
                int y = mData.Y;
                // The picking executive runs at the cursor before the mode's own hover logic.
                PickingExecutive.Instance.PerformPickingAt(x, y);
                bool mouseLButtonIsDown = mData.LeftButton;
                bool mouseRButtonIsDown = mData.RightButton;
                bool mouseMButtonIsDown = mData.MiddleButton;
                if (mouseLButtonIsDown || mouseRButtonIsDown || mouseMButtonIsDown)
                    MouseIsDown = true;
                else
                    MouseIsDown = false;
                // Drags with the right button skip hover and selection processing entirely.
                if (!mouseRButtonIsDown)
                    MouseMoveXY(x, y, mouseLButtonIsDown);
                // LeftMouseIsDown and LastMouseX/Y are updated after MouseMoveXY, so during that
                // call they still hold the previous event's values. Because MouseMoveXY's drag
                // test reads LeftMouseIsDown, a drag is recognised only from the second move event
                // with the button down.
                LeftMouseIsDown = mouseLButtonIsDown;
                LastMouseX = x;
                LastMouseY = y;
                if (RingExpandSoftSelGizmo != null)
                {
                    // While the wheel gizmo is turned, the soft-selection preview is invalidated
                    // on every move.
                    if (RingExpandSoftSelGizmo.wheelSelected == true)
                    {
                        GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                        Global.RepaintAllViews();
                    }
                }
            }
            finally
            {
                GlobalCore.RepaintAllViewsDisabled = false;
                Global.RepaintAllViews();
            }
        }
        /// <summary>
        /// Checks if the transformation gizmos selected.
        /// </summary>
        /// <remarks></remarks>
        public virtual bool IsOverGizmo()
        {
            // Same test as IsAnyGizmoSelected, but virtual; MouseMoveXY uses it to choose between
            // the gizmo branch and the selection branch.
            bool gizmoSelected = false;
            if (XFormGizmo != null)
            {
                if (XFormGizmo.IsAnythingInGizmoSelected())
                    gizmoSelected = true;
            }
            if (RingExpandSoftSelGizmo != null)
            {
                if (RingExpandSoftSelGizmo.IsAnythingInGizmoSelected())
                    gizmoSelected = true;
            }
            return gizmoSelected;
        }
        /// <summary>
        /// Returns a triggering bool for if an object is selected and the transform
        /// gizmo will be visible.
        /// </summary>
        /// <remarks></remarks>
        public virtual bool TryToStartQuickMoveMode()
        {
            // Returns false here, so quick move never starts in this class even when
            // QuickMoveEnabled is set.
            return false;
        }
        /// <summary>
        /// Used for quick moving mouse causes the branching to occur inorder to handle laof edge
        /// face and vertex selection events in a quick move event.
        /// </summary>
        /// <param name="x">x location in screen space to do the picking</param>
        /// <param name="y">x location in screen space to do the picking</param>
        /// <remarks></remarks>
        public virtual void QuickMoveSubObjects(AbsGeometricObject geomObj, int x, int y)
        {
        }
        /// <summary>
        /// Returns the selection filter for the current selection.
        /// <param name="geomObj"></param>
        /// </summary>
        /// <remarks></remarks>
        public virtual TopologyType GetSubObjectTypeFromCurrentSelection(AbsGeometricObject geomObj)
        {
            // Maps the current selection type to Edge, Vertex or Face. A missing or empty
            // selection, or any other type, gives Unknown. MouseMoveXY uses this so paint
            // selection with an Unknown filter keeps painting the kind already selected.
            AbstractTopologySelection selection = geomObj.AbsExecutive.CurrentSelection;
            if (selection != null && selection.GetSelectionCount() > 0)
            {
                if (selection.SelectionType == TopologyType.Edge)
                    return TopologyType.Edge;
                else if (selection.SelectionType == TopologyType.Vertex)
                    return TopologyType.Vertex;
                else if (selection.SelectionType == TopologyType.Face)
                    return TopologyType.Face;
                else if (selection.SelectionType == TopologyType.Face)
                    return TopologyType.Face;
            }
            return TopologyType.Unknown;
        }
        /// <summary>
        /// Allows access to the x and y parameter. Used more internally.
        /// NOTE: It is this function that needs to be overridden nearly all of the time
        /// </summary>
        /// <remarks></remarks>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="leftButtonPressed"></param>
        public virtual void MouseMoveXY(int x, int y, bool leftButtonPressed)
        {
            // Hover and drag logic shared by MouseMove and by the property setters. Each call
            // starts clean: no cursor info text and no temporary lines.
            CommandWithParameters.InfoDisplayNearCursor = null;
            m_TemporaryLines.ReSet();
            double maxScreenError = 1.0;

            // The blended value is the screen tolerance handed to the gizmo container's OnMove.
            maxScreenError = 1.0 - IwMath.ComputeBlend(maxScreenError, 2, 1.0, 1.0);
            SetSelectionFilters();

            // The brush circle is hidden on every move, and it shows again only if a paint pick
            // below places it.
            if (((BrushCircle != null) && (BrushCircle.IsNodeVisible == true)))
                BrushCircle.IsNodeVisible = false;

            // Gizmo hover runs when the button is up. With the button down it runs only while a
            // gizmo is being dragged, so a fence drag does not light up gizmo parts.
            if ((leftButtonPressed == false || Global.OpenContext!.GizmoObjContainer.GizmoUnderCursor))
                Global.OpenContext!.GizmoObjContainer.OnMove(x, y, maxScreenError);

            // The non-short-circuit & still evaluates the gizmo test; axis flags are captured only
            // during a left-button gizmo drag.
            if (((XFormGizmo != null) && XFormGizmo.IsAnythingInGizmoSelected())& leftButtonPressed)
            {
                xformXSelected = XFormGizmo.IsXTransformSelected();
                xformYSelected = XFormGizmo.IsYTransformSelected();
                xformZSelected = XFormGizmo.IsZTransformSelected();
            }
            
            bool overTheGizmo = IsOverGizmo();

            // Quick move is tried on every move while it is enabled and not yet active; once it is
            // active, the move counts as a drag.
            if (QuickMoveEnabled && InQuickMoveMode == false)
                InQuickMoveMode = TryToStartQuickMoveMode();

            if (InQuickMoveMode)
                DraggingWithLMBDown = true;

            bool needsRepaint = false;

            // The selection branch runs during quick move or when the cursor is not over a gizmo;
            // the else branch near the end only manages the hover set and the repaint.
            if ((InQuickMoveMode == true || !overTheGizmo))
            {
                IwVector2d oldPt = LastMouseDragPoint;
                IwVector2d currentPt = new IwVector2d(x, y);
                bool objectIsDisplaying = false;
                // Only true when this mode is the current one on the object's manager, so a paused
                // mode does not show its gizmo on hover.
                if ((GeomObject.CommandModeManager.CurrentCommandMode == this))
                    objectIsDisplaying = true;
                if (leftButtonPressed)
                {
                    // With the left button down the gizmo is hidden, except during an active paint
                    // drag.
                    if(!UsePaintSelection || !DraggingWithLMBDown)
                        SetGizmoVisibility(false);
                    // This becomes a drag once the cursor is more than MouseDownFenceDistance from
                    // the press and the previous event already had the left button down. The drag
                    // point then follows the cursor, and a fence is armed unless continuous or
                    // paint mode is on. With the default 15, a press at (100,100) becomes a drag
                    // at (112,110), about 15.6 away.
                    if ((currentPt.DistanceBetween(MouseDownPt) > MouseDownFenceDistance) && LeftMouseIsDown)
                    {
                        this.DraggingWithLMBDown = true;
                        this.LastMouseDragPoint = currentPt;
                        if (ContinuousSelectionMode == false 
                            && UsePaintSelection == false 
                            )
                        {
                            this.BoxSelection = true;
                        }
                    }
                }
                else
                {
                    // With the button up, the gizmo shows for a non-empty selection unless
                    // HideGizmo is set, and hides otherwise. This is skipped during quick move or
                    // when the mode is not current.
                    if ((InQuickMoveMode == false) &&
                        (objectIsDisplaying))
                    {
                        if (this.Executive?.GetSelectionCount() > 0)
                        {
                            SetGizmoVisibility(!HideGizmo);
                        }
                        else
                        {
                            SetGizmoVisibility(false);
                        }

                    }
                }
                if (InQuickMoveMode)
                    BoxSelection = false;
                // While a fence is being dragged no picking is done; the repaint lets Render draw
                // the rectangle.
                if (BoxSelection)
                {
                    needsRepaint = true;
                }
                else
                {
                    // Selection hits are cleared before and after the quick-move hook, so its
                    // picks do not carry into the picks below.
                    Global.ClearSelectionHits();
                    QuickMoveSubObjects(GeomObject, x, y);
                    Global.ClearSelectionHits();

                    // With draft-angle shading, hovering a face reports its draft angle next to
                    // the cursor.
                    switch (GeomObject.ShaderDisplay)
                    {
                        case ShaderDisplayStyle.DraftAngle:
                            {

                                if (GeomObject.Pick(TopologyType.Face, x, y))
                                {

                                    // The face's three vertex normals and positions are read from
                                    // the shaded mesh's vertex buffer; meshes without vertex
                                    // normals produce no readout.
                                    CacheFacePrimitive face = Global.GetClosestSelectionHit().hitSubObject as CacheFacePrimitive;
                                    if (face != null)
                                    {
                                        var mesh = face.SolverBase.graphicsCacheOwner as ShadedGraphicsCacheMesh;
                                        if (mesh != null && (mesh.Mesh.VBMesh.GetNumberOfVertexNormals() > 0))
                                        {
                                            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
                                            IwTArray<IwVector3d> vts = new IwTArray<IwVector3d>();

                                            IwVector3d n1 = mesh.Mesh.VBMesh.GetVertexNormal(face.Indices[0]);
                                            IwVector3d n2 = mesh.Mesh.VBMesh.GetVertexNormal(face.Indices[1]);
                                            IwVector3d n3 = mesh.Mesh.VBMesh.GetVertexNormal(face.Indices[2]);
                                            IwVector3d p1 = mesh.Mesh.VBMesh.GetVertexPosition(face.Indices[0]);
                                            IwVector3d p2 = mesh.Mesh.VBMesh.GetVertexPosition(face.Indices[1]);
                                            IwVector3d p3 = mesh.Mesh.VBMesh.GetVertexPosition(face.Indices[2]);
                                            pts.Add(p1);
                                            pts.Add(p2);
                                            pts.Add(p3);
                                            vts.Add(n1);
                                            vts.Add(n2);
                                            vts.Add(n3);
                                            IwVector3d origin = GeomObject.DraftAnglePlanePoint;
                                            IwVector3d dir = GeomObject.DraftAnglePlaneNormal;
                                            bool flip = GeomObject.DraftAngleFlipDirection;
                                            dir.UnitizeIfNonZero();
                                            // Start at the extremes, so the first cosine replaces
                                            // both bounds.
                                            double max = -1.7976931348623158e+307;
                                            double min = 1.7976931348623158e+307;
                                            for (int i = 0; i < pts.Size; i++)
                                            {

                                                // For each vertex, the plane direction is negated
                                                // whenever the vertex lies on its negative side as
                                                // seen from the plane point. The cosine between the
                                                // unit vertex normal and that direction is then
                                                // tracked as max and min. The negation is applied to
                                                // dir itself, so it carries into the vertices that
                                                // follow.
                                                IwVector3d vec = pts[i] - origin;
                                                vec.UnitizeIfNonZero();
                                                IwVector3d vts2 = vts[i];
                                                vts2.UnitizeIfNonZero();
                                                if ((vec).Dot(dir) < 0)
                                                {
                                                    dir = -dir;
                                                }
                                                double ca = vts2.Dot(dir);
                                                if (ca > max)
                                                    max = ca;
                                                if (ca < min)
                                                    min = ca;
                                            }
                                            // The cosine with the larger magnitude is kept and
                                            // asin turns it into degrees: 0.5 gives 30 and −0.5
                                            // gives −30. The flip setting negates the result.
                                            if (Math.Abs(min) > Math.Abs(max))
                                                max = min;
                                            double angle = IwMath.RadiansToDegrees(Math.Asin(max));
                                            if (flip)
                                                angle = -angle;
                                            StringBuilder sb = new StringBuilder();
                                            sb.AppendFormat("Draft Angle {0:F2} deg", angle);
                                            CommandWithParameters.InfoDisplayNearCursor = sb.ToString();

                                        }
                                    }
                                }
                                Global.ClearSelectionHits();
                            }
                            break;
                    }
                            // Hover pick: with paint selection and no specific filter, the current
                            // selection's type is used instead.
                            TopologyType pickFilter = ActiveSelectionFilter;
                            if (UsePaintSelection && ActiveSelectionFilter == TopologyType.Unknown)
                                pickFilter = GetSubObjectTypeFromCurrentSelection(GeomObject);
                            if (GeomObject.Pick(pickFilter, x, y))
                            {

                                var graphicsCacheTopology = Global.GetClosestSelectionHit();
                                IIdentifiable obj = graphicsCacheTopology.GetHitSubObject();

                                // A hit on a node other than the edited object also gets its own
                                // hover set.
                                if (graphicsCacheTopology.hitNode != GeomObject)
                                {
                                    graphicsCacheTopology.hitNode.SetSubObjectUnderCursor(obj, graphicsCacheTopology, pickFilter);
                                }

                                if (obj != null)
                                {
                                    // The hit element becomes the hover set on the edited object,
                                    // which AddMoreSubObjectsUnderCursor may extend; no loop or
                                    // ring is requested while moving.
                                    GeomObject.SetSubObjectUnderCursor(obj, graphicsCacheTopology, pickFilter);
                                    var oldFacesSelected = AreFacesSelected();
                                    AddMoreSubObjectsUnderCursor(obj, graphicsCacheTopology, pickFilter,
                                                                    false, oldFacesSelected, false, 1);
                                }

                                // Paint hover with the button up: the brush circle is placed at
                                // the hit and every element within the brush radius becomes the
                                // hover set, previewing what a press would paint.
                                if (!leftButtonPressed && UsePaintSelection && (BrushCircle != null))
                                {
                                    PlaceBrushCircle(graphicsCacheTopology);


                                    IwAxis2Placement pl = GeomObject.NodePlacement;
                                    IwVector3d origin3d = pl.InvertPoint3d(BrushCircle.LocalPlacement.Origin);
                                    IIdentifiable iidObj = graphicsCacheTopology.GetHitSubObject();

                                    IwVector3d rayStart, rayVector;
                                    Global.ActiveViewport.CreateNodeSpaceRay(x, y, GeomObject, out rayStart, out rayVector);
                                    GeomObject.SetSubObjectUnderCursorWithRadius(iidObj, origin3d, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize, true);
                                }

                                // Paint with the button down: the brushed elements are committed
                                // on every move. They are removed with the toggle option, added
                                // with the add option, and replace the selection otherwise.
                                if (leftButtonPressed && UsePaintSelection && (BrushCircle != null))
                                {
                                    PlaceBrushCircle(graphicsCacheTopology);

                                    IwAxis2Placement nodeplace =
                                        GeomObject.NodePlacement;
                                    IwVector3d origin3d = nodeplace.InvertPoint3d(BrushCircle.LocalPlacement.Origin);
                                    IIdentifiable iidObj = graphicsCacheTopology.GetHitSubObject();

                                    IwVector3d rayStart, rayVector;
                                    Global.ActiveViewport.CreateNodeSpaceRay(x, y, GeomObject, out rayStart, out rayVector);

                                    GeomObject.SetSubObjectUnderCursorWithRadius(iidObj, origin3d, rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize, true);
                                    var objs = GeomObject.GetSubObjectsUnderCursor<IwAObject>();
                                    if (objs != null)
                                    {
                                        IwTArray<int> usedids = new IwTArray<int>();
                                        foreach (var iobj in objs)
                                        {
                                            IIdentifiable iid = (IIdentifiable)iobj;
                                            usedids.Add(iid.UniqueId);
                                        }
                                        if (ToggleSelectionOption)
                                            RemoveFromSelection(usedids);
                                        else if (AddToSelectionOption)
                                            AddToSelection(usedids, true);
                                        else
                                        {
                                            ClearSelection();
                                            AddToSelection(usedids, false);
                                        }
                                    }
                                }

                                // Drag handling for paint and continuous modes runs only while the
                                // add-geometry option is off.
                                if ((obj == null) || (AddGeometryOption == false))
                                {
                                    if (obj != null)
                                    {
                                        if (DraggingWithLMBDown)
                                        {
                                            int ordinal = obj.UniqueId;
                                            if (UsePaintSelection)
                                            {
                                                // The 3D hit point is rayStart + ScreenSpaceDistance
                                                // × rayVector, converted into node space to serve as
                                                // the centre of the brush-radius search.
                                                IwVector3d location = graphicsCacheTopology.rayStart +
                                                                    graphicsCacheTopology.ScreenSpaceDistance * graphicsCacheTopology.rayVector;
                                                IwAxis2Placement nodeplace =
                                                            GeomObject.NodePlacement;
                                                IwVector3d origin3d = nodeplace.InvertPoint3d(location);
                                                IwVector3d rayStart, rayVector;
                                                Global.ActiveViewport.CreateNodeSpaceRay(x, y, GeomObject, out rayStart, out rayVector);
                                                var objsNearbyCursor = GeomObject.GetObjectsWithinRadius(obj, origin3d, 
                                                    rayVector, BrushCircle.Radius * BrushCircle.OnePixelSize, true);
                                                IwTArray<int> usedids = new IwTArray<int>();
                                                foreach (var nearbyobj in objsNearbyCursor)
                                                {
                                                    usedids.Add(nearbyobj.UniqueId);
                                                }
                                                // A paint drag toggles or adds the elements near the
                                                // hit.
                                                if (ToggleSelectionOption)
                                                    ToggleSelection(usedids, true);
                                                else
                                                    AddToSelection(usedids, true);
                                            }
                                            else if (ContinuousSelectionMode)
                                            {

                                                // Continuous drag: the hit element's type is
                                                // compared with the current selection's type. A
                                                // different type only clears the hover set, so one
                                                // drag never mixes edges with faces. A same-type
                                                // element is added or toggled once, tracked through
                                                // lastSelectedOrdinal.
                                                TopologyType newSelec = TopologyType.Unknown;

                                                TopologyType objType = GeomObject.AbsExecutive.GetSubObjectTypeOfIIdentifiable(obj);
                                                if (objType == TopologyType.Face)
                                                    newSelec = TopologyType.Face;

                                                if (objType == TopologyType.Vertex)
                                                    newSelec = TopologyType.Vertex;

                                                if (objType == TopologyType.Edge)
                                                    newSelec = TopologyType.Edge;

                                                if (objType == TopologyType.Face)
                                                    newSelec = TopologyType.Face;


                                                if (Executive.CurrentSelection != null &&
                                                    Executive.CurrentSelection.SelectionType != newSelec)
                                                {
                                                    GeomObject.ClearSubObjectsUnderCursor(false, true);
                                                }

                                                else if (ordinal != lastSelectedOrdinal)
                                                {
                                                    if (ToggleSelectionOption)
                                                        ToggleSelection(ordinal);
                                                    else
                                                        AddToSelection(ordinal);
                                                    lastSelectedOrdinal = ordinal;
                                                }
                                            }

                                            // Fast moves can jump over elements between events, so
                                            // the segment from the previous drag point to the
                                            // cursor is sampled. Samples are 5 pixels apart, or 20
                                            // for faces, and when painting no farther apart than
                                            // the brush size but never under 3 pixels: a brush of
                                            // 4 gives 4 and a brush of 2 gives 3.
                                            double distanceDelta = currentPt.DistanceBetween(oldPt);
                                            double checkDistance = 5;
                                            if (CurrentSelectionType == TopologyType.Face)
                                                checkDistance = 20;

                                            if (UsePaintSelection)
                                            {
                                                if (checkDistance > BrushSize / 1)
                                                    checkDistance = Math.Max(3, BrushSize / 1);
                                            }

                                            if ((distanceDelta > checkDistance) && DraggingWithLMBDown)
                                            {
                                                // For a 23-pixel move with spacing 5, numberItems is
                                                // 4 and the step is one fifth of the segment.
                                                // Samples fall at 1/5 through 4/5 of the way, and
                                                // the endpoints are not resampled.
                                                int numberItems = (int)(distanceDelta / checkDistance);
                                                var delta = currentPt - oldPt;
                                                delta /= (numberItems + 1);
                                                IwTArray<int> tmpArray = new IwTArray<int>();
                                                for (int i = 0; i < numberItems; i++)
                                                {
                                                    var nextPoint = oldPt + (i + 1d) * delta;
                                                    int useMeX = (Int32)nextPoint.x;
                                                    int useMeY = (Int32)nextPoint.y;
                                                    Global.ClearSelectionHits();
                                                    // Each sample is picked with the current selection
                                                    // type, not with the active filter.
                                                    if (GeomObject.Pick(CurrentSelectionType, useMeX, useMeY))
                                                    {
                                                        graphicsCacheTopology = Global.GetClosestSelectionHit();
                                                        IIdentifiable obj2 = graphicsCacheTopology.GetHitSubObject();
                                                        if (obj2 != null)
                                                        {
                                                            if (UsePaintSelection)
                                                            {
                                                                IwVector3d location = graphicsCacheTopology.rayStart +
                                                                               graphicsCacheTopology.ScreenSpaceDistance *
                                                                               graphicsCacheTopology.rayVector;
                                                                IwAxis2Placement nodeplace = GeomObject.NodePlacement;
                                                                IwVector3d origin3d = nodeplace.InvertPoint3d(location);
                                                                IwVector3d rayStart, rayVector;
                                                                bool isFacePicking = true;
                                                                // The ray is built at the cursor and not at the
                                                                // sample point; only the search centre moves with
                                                                // the sample.
                                                                Global.ActiveViewport.CreateNodeSpaceRay(x, y, GeomObject, out rayStart, out rayVector);
                                                                var objsNearbyCursor = GeomObject.GetObjectsWithinRadius(obj2, origin3d, rayVector,
                                                                                BrushCircle.Radius * BrushCircle.OnePixelSize, isFacePicking);
                                                                IwTArray<int> usedids = new IwTArray<int>();
                                                                foreach (var nearbyobj in objsNearbyCursor)
                                                                {
                                                                    usedids.Add(nearbyobj.UniqueId);
                                                                }
                                                                tmpArray.Append(usedids);
                                                            }
                                                            else if (ContinuousSelectionMode)
                                                            {
                                                                ordinal = obj2.UniqueId;
                                                                if (ordinal != lastSelectedOrdinal)
                                                                {
                                                                    tmpArray.Add(ordinal);
                                                                    lastSelectedOrdinal = ordinal;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                // Sample ids are applied in one batch: toggled, with
                                                // true as the second argument in paint mode and
                                                // false otherwise, or added.
                                                if (tmpArray.Size > 0)
                                                {
                                                    if (ToggleSelectionOption)
                                                    {
                                                        if (UsePaintSelection)
                                                            ToggleSelection(tmpArray, true);
                                                        else
                                                            ToggleSelection(tmpArray, false);
                                                    }
                                                    else
                                                        AddToSelection(tmpArray, true);
                                                }
                                            }
                                        }
                                    }
                                }

                                GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                                needsRepaint = true;
                            }
                            else
                            {

                                if (((BrushCircle != null)) && (BrushCircle.IsNodeVisible == true && DraggingWithLMBDown == false))
                                {
                                    SetGizmoVisibility(false);
                                }
                                // Nothing is under the cursor, so any hover highlight is cleared
                                // and invalidated.
                                if ((GeomObject.HaveSubObjectsUnderCursor(true) == true))
                                {
                                    GeomObject.ClearSubObjectsUnderCursor(false, true);

                                    GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                                }
                                needsRepaint = true;
                            }
                }
            }
            else //the gizmo is selected
            {
                // Gizmo branch: turning the wheel gizmo refreshes the soft-selection preview, and
                // the hover set is cleared unless SnappedOnToInMove is set.
                if ((RingExpandSoftSelGizmo != null) && RingExpandSoftSelGizmo.IsAnythingInGizmoSelected() == true)
                {
                    GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                    needsRepaint = true;
                }

                // over the gizmo and not repositioning
                if (!this.SnappedOnToInMove)
                {
                    if ((GeomObject.HaveSubObjectsUnderCursor(true) == true))
                    {
                        GeomObject.ClearSubObjectsUnderCursor(false, true);
                        GeomObject.Invalidate(ValidationTypes.SubObjectSelection);
                    }
                }
                needsRepaint = true;
            }
            //then look for gizmo
            if (GeomObject.HaveSubObjectsUnderCursor(true) == true)
            {
                needsRepaint = true;
            }
            else if ((XFormGizmo == null || !XFormGizmo.IsAnythingInGizmoSelected()))
            {
                // With no hover set and no gizmo part selected, the default cursor is restored.
                GlobalCore.UICallback.SetDefaultCursor();
                needsRepaint = true;
            }
            if (needsRepaint)
            {
                Global.RepaintAllViews();
            }
            
        }
        #endregion

        #region Gizmos

        double rotationLockDivide = 1.0; // this is used in the setting of AngleLockDivide which is then used
                                         // to calc a delta angle based on this

        /// <summary>
        /// Snaps a gizmo onto the currently selected geometry.
        /// </summary>
        /// <remarks></remarks>
        public virtual void ForceTransformToObject()
        {
        }
        /// <summary>
        /// Sets whether or not the origin is selectable or not.
        /// </summary>
        public void SetOriginVisibility(bool isVisible)
        {
            if (XFormGizmo != null)
                XFormGizmo.ForceOriginVisible = isVisible;
        }
        /// <summary>
        /// Shared across instances like the dimension statics above; calls with
        /// updateOnlyOrientation true reuse the last computed value.
        /// </summary>
        private static IwAxis2Placement selXform;
        /// <summary>
        /// Positions and orients the transform gizmo and the wheel gizmo for the current selection.
        /// Nothing happens without an executive, a non-empty selection and a transform gizmo.
        /// </summary>
        public virtual void SnapGizmoPlacementToSelection(bool forceScreen = false, bool updateOnlyOrientation = false)
        {
            if ((Executive != null) && (Executive.GetSelectionCount() > 0) && (XFormGizmo != null))
            {
                // Case of the first object placement is part of the selection.
                if (updateOnlyOrientation == false)
                {
                    //I added this method because BoundingBoxIsComputed does not reset properlu
                    // because the CurrentObject is not set properly.  this is a hack to fix
                    //what should be handled in the next cycle of code
                    Executive.CurrentSelection.BoundingBoxIsComputed = false;
                    // Recomputes the selection frame relative to the object's placement, along
                    // with its dimensionality, which later decides how many gizmo axes are active.
                    selXform = Executive.CurrentSelection.GetSelectionTransform(
                       GeomObject.NodePlacement, out selectionDimensionality,
                                                                                  out dimensionVector);
                    var zeroxform = Executive.CurrentSelection.FirstObjectTransform;
                }

                IwAxis2Placement identityAxis2Placement = new IwAxis2Placement(true);
                identityAxis2Placement.Scale = new IwVector3d(1, 1, 1);
                IwAxis2Placement staticGizmoOrigin = selXform.TransformAxis2Placement(identityAxis2Placement);

                // Lock state machine. Dynamic follows the selection every time. Static keeps a
                // fixed lock position: coming from Static it reuses it, and coming from
                // ManipStatic it takes the gizmo's current placement unless ButtonFlag asks for
                // the stored one, clearing the flag. ManipStatic applies the same previous-state
                // rules without forcing the stored lock position. Each branch records itself as
                // PrevLockToggle.
                if (LockToggle == GizmoLockToggle.DynamicGizmo)
                {
                    staticGizmoOrigin = selXform.TransformAxis2Placement(identityAxis2Placement);
                    PrevLockToggle = GizmoLockToggle.DynamicGizmo;
                }
                else if (LockToggle == GizmoLockToggle.StaticGizmo)
                {
                    if (PrevLockToggle != GizmoLockToggle.DynamicGizmo)
                    {
                        if (PrevLockToggle == GizmoLockToggle.StaticGizmo)
                        {
                            staticGizmoOrigin = GizmoLockPosition;
                        }
                        else if (PrevLockToggle == GizmoLockToggle.ManipStaticGizmo)
                        {
                            if (ButtonFlag == false)
                            {
                                staticGizmoOrigin = XFormGizmo.LocalPlacement;
                                GizmoLockPosition = XFormGizmo.LocalPlacement;
                            }
                            else
                            {
                                staticGizmoOrigin = GizmoLockPosition;
                                ButtonFlag = false;
                            }
                        }

                    }

                    // A lock position whose origin lies within 1e-12 of the world origin is taken
                    // as unset and replaced by the computed placement; a lock placed exactly at
                    // the world origin is therefore replaced as well.
                    if (GizmoLockPosition.Origin.Length() < 1e-12) //this has not been set yet
                    {
                        GizmoLockPosition = staticGizmoOrigin;
                    }

                    staticGizmoOrigin = GizmoLockPosition;
                    PrevLockToggle = GizmoLockToggle.StaticGizmo;
                }
                else if (LockToggle == GizmoLockToggle.ManipStaticGizmo)
                {
                    if (PrevLockToggle != GizmoLockToggle.DynamicGizmo)
                    {
                        if (PrevLockToggle == GizmoLockToggle.StaticGizmo)
                        {
                            staticGizmoOrigin = GizmoLockPosition;
                        }
                        else if (PrevLockToggle == GizmoLockToggle.ManipStaticGizmo)
                        {
                            if (ButtonFlag == false)
                            {
                                staticGizmoOrigin = XFormGizmo.LocalPlacement;
                                GizmoLockPosition = XFormGizmo.LocalPlacement;
                            }
                            else
                            {
                                staticGizmoOrigin = GizmoLockPosition;
                                ButtonFlag = false;
                            }
                        }

                    }

                    PrevLockToggle = GizmoLockToggle.ManipStaticGizmo;
                }

                int x = 0, y = 0;
                IwVector3d rayStart, rayVector;
                Global.ActiveViewport.CreateWorldSpaceRay64(x, y, out rayStart, out rayVector);

                // Locked takes the axes saved when Locked was chosen, World uses the unit X and Y
                // axes, and Screen or forceScreen uses the screen placement at pixel (0,0). The
                // origin is kept in every case.
                if ((Orientation == GizmoOrientation.Locked) && (forceScreen == false))
                {
                    staticGizmoOrigin.SetCanonical(staticGizmoOrigin.Origin, LockedGizmoOrientation.XAxis,
                                                   LockedGizmoOrientation.YAxis);
                }
                else if ((Orientation == GizmoOrientation.World) && (forceScreen == false))
                {
                    staticGizmoOrigin.SetCanonical(staticGizmoOrigin.Origin, IwVector3d.UnitX, IwVector3d.UnitY);
                }
                else if ((Orientation == GizmoOrientation.Screen) ||
                         (forceScreen == true))
                {
                    IwAxis2Placement screenPlacement = Global.ActiveViewport.CreateScreenSpacePlacement(x, y);
                    staticGizmoOrigin.SetCanonical(staticGizmoOrigin.Origin,
                                                   screenPlacement.XAxis,
                                                   screenPlacement.YAxis);
                }
                // The gizmo's node placement is identity, and its local placement carries the
                // whole frame. The delta placement is reset, so the next drag measures from zero.
                XFormGizmo.NodePlacement = identityAxis2Placement;
                XFormGizmo.LocalPlacement =
                   staticGizmoOrigin.TransformAxis2Placement(identityAxis2Placement.Invert());

                XFormGizmo.DeltaLocalPlacement = new IwAxis2Placement(false);
                XFormGizmo.Invalidate(ValidationTypes.AllGraphics
                                        | ValidationTypes.GraphicAttributes);

                // Static lock modes always show all three axes; the dynamic mode limits them to
                // the selection's dimensionality.
                if (((LockToggle == GizmoLockToggle.StaticGizmo) ||
                     (LockToggle == GizmoLockToggle.ManipStaticGizmo)))
                {
                    XFormGizmo.SetDimension(3, dimensionVector);
                }
                else
                {
                    XFormGizmo.SetDimension(
                        selectionDimensionality, dimensionVector);
                }

                // The wheel gizmo takes the same frame and shows the current ring count.
                if (this.RingExpandSoftSelGizmo != null)
                {
                    RingExpandSoftSelGizmo.NodePlacement = identityAxis2Placement;
                    RingExpandSoftSelGizmo.LocalPlacement = staticGizmoOrigin;
                    RingExpandSoftSelGizmo.EditValue = SoftSelectionRings;
                }

                // Last, the gizmo is pulled back into view if its origin projects outside the
                // viewport margins.
                SnapGizmoPlacementIntoScreen();
            }
        }
        public virtual void SnapGizmoPlacementIntoScreen()
        {
         XFormGizmoOffScreen = false;
         IwVector3d zero = Global.ActiveViewport.ProjectWorldToScreen(
                                                                 IwVector3d.Zero,
                                                                 XFormGizmo.WorldTransformMatrix);
         // The gizmo origin is projected to the screen. If it lies within 40 pixels of any edge,
         // it moves to the view-plane point under the viewport centre: in an 800×600 view, an
         // origin at x 30 or y 570 moves to the point under (400,300).
         int borderBuffer = 40;
         if ((zero.x < borderBuffer) || (zero.x > (Global.ActiveViewport.Width-borderBuffer)) ||
              (zero.y < borderBuffer) || (zero.y > (Global.ActiveViewport.Height - borderBuffer)))
         {
            XFormGizmoOffScreen = true;
            IwVector3d ShaderOrigin = Global.ActiveViewport.GetViewPlaneWorldPoint(
                 (int)(Global.ActiveViewport.Width / 2.0),
                 (int)(Global.ActiveViewport.Height / 2.0));
                // Only the origin changes; the orientation is kept, and the wheel gizmo gets the
                // same placement.
                IwAxis2Placement useMe = XFormGizmo.LocalPlacement;
                useMe.Origin = ShaderOrigin;
                XFormGizmo.LocalPlacement = useMe;
                XFormGizmo.Invalidate(ValidationTypes.AllGraphics
                                      | ValidationTypes.GraphicAttributes);
                if (RingExpandSoftSelGizmo != null)
                {
                    RingExpandSoftSelGizmo.LocalPlacement = useMe;
                    RingExpandSoftSelGizmo.Invalidate(ValidationTypes.AllGraphics
                                          | ValidationTypes.GraphicAttributes);
                }
            }
        }
        #endregion

        #region Selection Parameters and functions

        /// <summary>
        /// Grows the current selection by the elements it reports for growth, passing
        /// AdvancedExpansionRings and AdvancedExpansionAngle when advanced expansion is on and one
        /// ring with 90 otherwise. New ids are added without clearing. A current selection must
        /// exist.
        /// </summary>
        public void ExpandSelection()
        {
           IwTArray<int> selIds = new IwTArray<int>();

          if (AdvancedExpansionEnabled)
          {
              var selectedIIdentifiables = Executive.CurrentSelection.GetTopologyForSelectionGrow(AdvancedExpansionRings, AdvancedExpansionAngle);
              foreach (var iIdenti in selectedIIdentifiables)
              {
                 selIds.Add(iIdenti.UniqueId);
              }
              AddToSelection(selIds, true);
          }
          else
          {
             var newIds = Executive.CurrentSelection.GetTopologyForSelectionGrow(1, 90.0);
             foreach (var iIdenti in newIds)
             {
                selIds.Add(iIdenti.UniqueId);
             }
             AddToSelection(selIds, true);
          }
       }

       /// <summary>
       /// Removes the ids the current selection reports for shrinking; a current selection must
       /// exist.
       /// </summary>
       public void ShrinkSelection()
       {
          IwTArray<int> selIds = new IwTArray<int>();
          var remainderIds = Executive.CurrentSelection.GetTopologyForSelectionShrink();
          foreach (var iIdenti in remainderIds)
          {
             selIds.Add(iIdenti.UniqueId);
          }
          RemoveFromSelection(selIds);
       }
        #endregion

        #region Mouse Commands
        /// <summary>
        /// Adds any logic needed for mouse listeners to perform a zoom and
        /// track of the selected geometry.
        /// </summary>
        /// <remarks></remarks>
        public override void MouseWheel(object sender, IwMouseData mData)
        {
            // The wheel never starts a drag, so the left-button flag is reset.
            LeftMouseIsDown = false;
            int x = mData.X;
            int y = mData.Y;
            int delta = mData.Delta;
            // In paint mode the wheel changes the brush by 1 below 10 pixels and by 10 percent,
            // truncated, from 10 up. Growing 50 gives 55, shrinking 10 gives 9, and shrinking
            // stops at 1. Each change goes through the BrushSize setter, which refreshes the hover
            // set.
            if (UsePaintSelection)
            {
                if (delta > 0)
                {
                    if (BrushSize < 10)
                        BrushSize++;
                    else
                        BrushSize += (int)(BrushSize * 0.1);
                }
                if (delta < 0)
                {
                    if (BrushSize < 10)
                    {
                        if (BrushSize > 1)
                            BrushSize--;

                    }
                    else
                        BrushSize -= (int)(BrushSize * 0.1);
                }
            }
            else if (Executive.CurrentSelection != null)
            {
                // With a selection and Shift held, the wheel changes the soft-selection ring count
                // without going below 0. Without Shift it grows or shrinks the selection and
                // re-snaps the gizmo, hiding it when shrinking empties the selection.
                if (ShiftHeld == true)
                {
                    if (delta > 0)
                    {
                        SoftSelectionRings++;
                    }
                    if (delta < 0)
                    {
                        if (SoftSelectionRings > 0)
                            SoftSelectionRings--;
                    }
                }
                else
                {
                    if (delta > 0)
                    {
                        ExpandSelection();
                    }
                    if (delta < 0)
                    {
                        ShrinkSelection();
                        SetGizmoVisibility((Executive.GetSelectionCount() > 0));
                    }
                    SnapGizmoPlacementToSelection();
                }
                Global.RepaintAllViews();
            }
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Called by the wheel gizmo. Its value becomes the soft-selection ring count; a negative
        /// value is clamped to 0 both here and on the gizmo before the UI is refreshed.
        /// </summary>
        public void UpdateRingExpGizmo(object node, MouseWheelGizmo gizmo)
        {
            if (RingExpandSoftSelGizmo.EditValue >= 0)
            {
                SoftSelectionRings = (Single)RingExpandSoftSelGizmo.EditValue;
            }
            else
            {
                SoftSelectionRings = 0;
                RingExpandSoftSelGizmo.EditValue = 0.0;
            }
            GlobalCore.UICallback.RefreshSoftSelection();
        }
        /// <summary>
        /// Called by the transform gizmo while it is dragged. Without a current selection, or in
        /// ManipStaticGizmo mode, it returns before touching geometry, so in that mode the gizmo
        /// moves alone.
        /// </summary>
        public virtual void UpdateTransformGizmo(object node, TransformGizmo gizmo, bool executeTransform)
        {
            if (Executive.CurrentSelection == null)
                return;
            if (LockToggle == GizmoLockToggle.ManipStaticGizmo)
            {
                return;
            }
            // Transform to the new position.
            if ((MouseButtonHeldOnGizmo == false || (executeTransform == true)))
            {
                // The first callback of a drag begins a geometry transform and sets
                // MouseButtonHeldOnGizmo, so later callbacks only update it; executeTransform
                // forces a new begin.
                if (AddGeometryOption)
                {
                    BeginTransform(ValidationTypes.Geometry);
                }
                else
                    BeginTransform(ValidationTypes.Geometry);
                MouseButtonHeldOnGizmo = true;
            }
            // The gizmo's delta since the drag began, together with its current placement as the
            // scaling origin, drives the update.
            IwAxis2Placement deltaPlacement = gizmo.DeltaLocalPlacement;
            IwAxis2Placement scalingOrigin = gizmo.LocalPlacement;
            UpdateCurrentTransform(deltaPlacement, scalingOrigin);
        }
        #endregion

        /// <summary>
        /// Applies the delta relative to the first selected object's transform, shows the gizmo and
        /// re-snaps it, turning it to screen orientation when QuickMoveConstraint is Screen. Copy
        /// on move is one-shot: after the first step with copying, CopyMode is switched off and the
        /// selection UI is updated.
        /// </summary>
        public virtual void UpdateCurrentTransform(IwAxis2Placement deltaTransform, IwAxis2Placement scalingOrigin)
        {
            UpdateTransform(deltaTransform, scalingOrigin,
                GeomObject.AbsExecutive.CurrentSelection.FirstObjectTransform);
            SetGizmoVisibility(true);
            SnapGizmoPlacementToSelection(QuickMoveConstraint == QuickMoveConstraintType.Screen, false);
            if (CopyGeometryOption == true && CopyMode == true)
            {
                CopyMode = false;
                GlobalCore.UICallback.UpdateSelectionUI(this);
            }
        }
        /// <summary>
        /// Adds any logic needed to reset the gizmo when a mouse up occurs when a
        /// gizmo is selected.
        /// </summary>
        /// <remarks></remarks>
        public void ResetMouseHeld()
        {
            MouseButtonHeldOnGizmo = false;
        }
        bool dualAxisTransform = true;
        bool rotation = true;
        bool translation = true;
        bool scale = true;
        public bool DualAxisTransform
        {
            get
            {
                return dualAxisTransform;
            }
            set
            {
                dualAxisTransform = value;
                if (XFormGizmo != null)
                    XFormGizmo.displayDualAxisTransform = dualAxisTransform;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }

        public bool Rotation
        {
            get
            {
                return rotation;
            }
            set
            {
                rotation = value;
                if (XFormGizmo != null)
                    XFormGizmo.displayRotation = rotation;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }

        public bool Translation
        {
            get
            {
                return translation;
            }
            set
            {
                translation = value;
                if (XFormGizmo != null)
                    XFormGizmo.displayTranslate = translation;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }

        public bool Scale
        {
            get
            {
                return scale;
            }
            set
            {
                scale = value;
                if (XFormGizmo != null)
                    XFormGizmo.displayScale = scale;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }
        GizmoOrientation gizOrientation = GizmoOrientation.World;
        /// <summary>
        /// Returns the value for the gizmo orientation.
        /// </summary>
        /// <remarks></remarks>
        [Category("Gizmos")]
        [Description("Set the Selection Gizmo Orientation")]
        [DisplayName("Orientation")]
        public GizmoOrientation Orientation
        {
            get
            {
                return gizOrientation;
            }
            set
            {
                // A new value takes effect only when it differs from the current one and the
                // transform gizmo exists; with no gizmo, the assignment leaves the old orientation
                // in place. Choosing Locked first captures the gizmo's current placement as the
                // locked axes.
                if (gizOrientation != value)
                {
                    if (XFormGizmo != null)
                    {
                        if (value == GizmoOrientation.Locked)
                        {
                            LockedGizmoOrientation = XFormGizmo.LocalPlacement;
                        }

                        gizOrientation = value;
                        if (XFormGizmo != null)
                        {
                            XFormGizmo.NeedsUpdate = true;
                            SnapGizmoPlacementToSelection();
                        }
                    }
                }
            }
        }

        [Category("Gizmos")]
        [Description("Lock Rotations in the Selection Gizmo at this degree")]
        [DisplayName("Rotation Lock Divide")]
        public double RotationLockDivide
        {
            get
            {
                return rotationLockDivide;
            }
            // Each assignment also sets the gizmo's angle-lock tolerance to 5.
            set
            {
                rotationLockDivide = value;
                if (XFormGizmo != null)
                    XFormGizmo.AngleLockDivide = value;
                if (XFormGizmo != null)
                    XFormGizmo.AngleLockTolerance = 5;
                if (XFormGizmo != null)
                    XFormGizmo.NeedsUpdate = true;
            }
        }

        /// <summary>
        /// Places the paint brush circle at a hit. Its orientation comes from a one-element
        /// selection of the hit element and its origin from the hit point. Returns without change
        /// when the hit has no element.
        /// </summary>
        public void PlaceBrushCircle(SelectionHit hit)
        {

            int numOfData = 0;
            IwVector3d ifcLine;

            IIdentifiable ent = hit.GetHitSubObject();
            if (ent == null)
                return;

            IwAxis2Placement localPlace = AbstractTopologySelection.
                    CreateSelection(this.Executive, hit.GetHitSubObject())!
                    .GetSelectionTransform(GeomObject.NodePlacement, out numOfData, out ifcLine);
            IwMeshFace face = ent as IwMeshFace;
            bool hitFound = false;
            double rayHitParameter = 0;
            IwVector3d closestPointOnObject = default;
            // For a mesh face, the ray is intersected with that face to refine the hit; the
            // parameter and closest point are written into the hit whether or not the intersection
            // reports success. The cast expects the hit node to be a mesh object whenever the
            // element is a mesh face.
            if (face != null)
            {
                ((VPGAMeshObject)hit.hitNode).Mesh.IntersectRayWithFace(face.Index, hit.rayStart, hit.rayVector,
                   out hitFound, out rayHitParameter, out closestPointOnObject);
                if (hitFound)
                {
                    hit.rayHitParameter = rayHitParameter;
                    hit.closestPointOnObject = closestPointOnObject;
                }
                else
                {
                    hit.rayHitParameter = rayHitParameter;
                    hit.closestPointOnObject = closestPointOnObject;
                }
            }
            localPlace.Origin = hit.GetHitPoint();
            BrushCircle.LocalPlacement = localPlace;
            BrushCircle.IsNodeVisible = true;
            // Screen size is validated before the radius is set, so OnePixelSize matches the
            // current view. Callers multiply Radius by OnePixelSize: 50 pixels at 0.02 units per
            // pixel give a search radius of 1 unit.
            BrushCircle.ValidateScreenSize(Global.ActiveViewport);
            BrushCircle.Radius = BrushSize;
            // A zero radius, as from a BrushSize of 0, trips an assertion and falls back to 1e-6.
            if (BrushCircle.Radius < 1e-12)
            {
                IwAssert.Fails();
                BrushCircle.Radius = 1e-06;
            }
        }

        /// <summary>
        /// Applies a fence. It chooses the element type, starts from a copy of the current
        /// selection or from a new one, removes or adds every element that FenceSelection reports,
        /// and sends the result as the new selection.
        /// </summary>
        public void AddToSelection(IwPseudoBox pseudoBox, bool mustBeCompletelyInsideBox,
            bool frontFacingOnly, IwVector3d viewVector)
        {
            var mesh = MeshObject;

            // A specific active filter wins and becomes CurrentSelectionType. With Unknown, a
            // non-empty selection keeps its own type and an empty one defaults to edges.
            TopologyType selSubObjFilter = TopologyType.Edge;
            if (ActiveSelectionFilter == TopologyType.Unknown)
            {
                if (Executive.GetSelectionCount() > 0)
                    selSubObjFilter = Executive.CurrentSelection.SelectionType;
                else
                {
                    CurrentSelectionType = TopologyType.Edge;
                    selSubObjFilter = TopologyType.Edge;
                }

            }
            else
            {
                CurrentSelectionType = ActiveSelectionFilter;
                selSubObjFilter = CurrentSelectionType;
            }
            // A type change starts a fresh selection of the new type; otherwise a copy is edited,
            // so the live selection changes only through SendSelection.
            AbstractTopologySelection? usedSelection = null;
            if ((Executive.CurrentSelection == null) ||
                (Executive.CurrentSelection.SelectionType != CurrentSelectionType))
            {
                usedSelection = AbstractTopologySelection.CreateSelection
                    (Executive, CurrentSelectionType);
            }
            else
                usedSelection = Executive.CurrentSelection.Copy();
            // Without the toggle or add option, the fence replaces the selection.
            if ((ToggleSelectionOption != true) && (AddToSelectionOption != true))
                if (usedSelection != null)
                    usedSelection.Clear();
            IwTArray<int> indicesInScreenSpace = null;
            bool firstObjectWasSelected;
            IwAxis2Placement firstObjectPlacement;
            indicesInScreenSpace = Global.CurrentEditingObject.FenceSelection(selSubObjFilter,
                pseudoBox, mustBeCompletelyInsideBox, frontFacingOnly, viewVector,
                out firstObjectWasSelected, out firstObjectPlacement);
            bool boxSelection = false;

            if (ToggleSelectionOption == true)
            {
                boxSelection = true;
                //REMOVE TOPOLOGIES
                foreach (int index in indicesInScreenSpace)
                {
                    // Indices from FenceSelection are offset by 1 before they are used as
                    // selection ids. Removal and adding both offset only for meshes.
                    if (mesh != null)
                        usedSelection!.Remove(index + 1);
                    else
                        usedSelection!.Remove(index);
                }
            }
            else
            {
                if (usedSelection != null)
                {
                    // Box semantics apply when toggling, or when more than one element is added to
                    // an empty selection; a single fenced element keeps normal first-object
                    // handling.
                    if ((usedSelection.GetSelectionCount() == 0) && (indicesInScreenSpace.Size > 1))
                        boxSelection = true;
                    //ADD TOPOLOGIES
                    foreach (int index in indicesInScreenSpace)
                    {
                        if (mesh != null)
                            usedSelection.Add(index + 1);
                        else
                            usedSelection.Add(index);
                    }
                }
            }
            // For box selections the first and second selected markers are reset. The first one is
            // set again only when FenceSelection reports it and returned at least one index, and
            // its transform then comes from FenceSelection.
            if ((boxSelection == true) && (usedSelection != null))
            {
                usedSelection.FirstObjectSelected = -1;
                usedSelection.SecondObjectSelected = -1;
                if ((firstObjectWasSelected == true) && (indicesInScreenSpace.Size > 0))
                    {
                        usedSelection.FirstObjectSelected =
                           indicesInScreenSpace[0];
                        usedSelection.FirstObjectTransform =
                            firstObjectPlacement;
                    }
            }
            SendSelection(usedSelection!);
            return;
        }

        /// <summary>
        /// Stores the selection frame, applied to the object's placement, as the lock position
        /// without moving the gizmo. Its local dimensionVector hides the static field of that name,
        /// so the shared dimension vector is left alone.
        /// </summary>
        public void SnapStaticGizmoToSelection()
        {
            if (Executive.GetSelectionCount() > 0 && XFormGizmo != null)
            {
                var dimension = 0;
                IwVector3d dimensionVector = new IwVector3d();
                var selectionTransform = Executive.CurrentSelection.GetSelectionTransform(
                                                        GeomObject.NodePlacement,
                                                        out dimension,
                                                        out dimensionVector);
                var origPlace = GeomObject.NodePlacement;
                var staticGizmoOrigin = selectionTransform.TransformAxis2Placement(origPlace);
                GizmoLockPosition = staticGizmoOrigin;
            }
        }
    }
}
