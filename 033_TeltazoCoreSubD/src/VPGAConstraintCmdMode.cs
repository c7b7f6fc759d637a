using System;

using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.RenderStyle;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;
using Teltazo.VPGATopLevelObjects.PartCommands;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.SubDCommands;

namespace Teltazo.CoreSubD
{
    public partial class SubDCommandModes
    {        
	/// <summary>	<para>
	///   The base class for editing modes that edit surface constraints. It 
	///   provides gizmo handling, and mapping mouse events to the related 
	///   TCommand's edit properties (ConeBottomRadius, etc)</para>
	/// </summary>

    public abstract class VPGAConstraintCmdMode<TCommand> : VPGAEditableCommandCmdMode<TCommand> where TCommand : InteractiveCommand
    {
        /// <summary>
        /// Per-drag mouse state, reset on every MouseDown.
        /// </summary>
        private IwVector2d lastMouseMove = new IwVector2d();
        private double lastX = 0;

		/// <summary>	<para>
		///   Initialize data members. </para>
		/// </summary>
		
        protected VPGAConstraintCmdMode()
            : base()
        {
        }
        /// <summary>
        /// Built by the derived mode; entries may be null before CreateGizmos or after
        /// DeleteGizmos, so the loops below must allow for that.
        /// </summary>
        protected abstract IwTArray<Gizmo> Gizmos { get; } 

        protected BrepConstraintAttribute m_constraintToEdit;

        /// <summary><para>
        /// Snap the main placement gizmo to the edited constraint.
        /// </para></summary>

        public abstract void SnapGizmoPlacementToSelection();

        /// <summary><para>
        /// Snap the scaling gizmos to the edited constraint.
        /// </para></summary>

        public abstract void SnapScaleGizmoPlacementToSelection();

		/// <summary>	<para>
		///   Snap gizmo placements to references (ex: the selected cone)</para>
		/// </summary>
		
        public override void SnapGizmoPlacements()
        {
            // The main gizmo is snapped first because derived modes place the scaling gizmos
            // relative to it.
            this.SnapGizmoPlacementToSelection();
            this.SnapScaleGizmoPlacementToSelection();
        }

        /// <summary>
        /// Derived modes raise this while they load the command themselves, so the prop-change
        /// handler does not push half-loaded values back.
        /// </summary>
        protected bool PropChangeNotificationDisabled = false;

        /// <summary><para>
        /// Get/set the 2D position of the mouse when the command mode begins.
        /// </para></summary>

        public IwVector2d MouseDownPt
        {
            get;
            private set;
        }

        protected IwAxis2Placement LastTransform
        {
            get;
            set;
        }

        public bool MouseButtonHeld
        {
            get;
            set;
        }
		/// <summary><para>
		/// Event handler passed to Global.Context.MouseDown when this command mode 
		/// starts. Implementing derived classes use this method to respond to a 
		/// mouse-down event. They must save enough state information in the mode 
		/// instance that the corresponding MouseUp call can produce a document change 
		/// story. </para>
		/// </summary><param name="sender">The object that sent the Mouse Down 
		/// event, usually a UpdateContext instance.</param><param name="mData">
		/// An IwMouseEvent with the current mouse position in pixels when the 
		/// button was depressed, and other state information.</param>

public override void MouseDown(Object sender, IwMouseData mData)
{
    Global.OpenContext.GizmoObjContainer.OnBegin(mData.X, mData.Y);
    MouseDownPt = new IwVector2d((double)mData.X, (double)mData.Y);
    lastX = mData.X;
    lastMouseMove = new IwVector2d((double)mData.X, (double)mData.Y);
}


		/// <summary><para>
		/// Event handler passed to Global.Context.MouseUp when this command mode 
		/// starts. Implementing derived classes use this method to respond to a 
		/// mouse-up event. It snaps the gizmos to the constraint and ends the 
		/// gizmo drag.
		/// </para></summary><param name="sender">The object that sent the Mouse Up 
		/// event, usually a UpdateContext instance.</param><param name="mData">
		/// An IwMouseEvent with the current mouse position in pixels when the 
		/// button was released, and other state information.</param>

public override void MouseUp(Object sender, IwMouseData mData)
{
    if (Global.PlatformSettings.CommandGizmoEnabled)
        SnapGizmoPlacements();

    Global.OpenContext.GizmoObjContainer.OnEnd();
    // Ends the drag; the next callback starts a new one by recording LastTransform again.
    MouseButtonHeld = false;
}
		/// <summary><para>
		/// Event handler passed to Global.Context.MouseMove when this mode is 
		/// executing. It passes the mouse movement to the gizmos, and shows or 
		/// hides them according to the platform settings.
		/// </para></summary><param name="sender">The object that sent the Mouse Move 
		/// event, usually a UpdateContext instance.</param><param name="mData">
		/// An IwMouseEvent with the current mouse position in pixels, and other 
		/// state information.</param>
public override void MouseMove(object sender, IwMouseData mData)
{
    int x = mData.X;
    int y = mData.Y;

    double rotFactor = 1;
    rotFactor = 1.0 - IwMath.ComputeBlend(rotFactor, 2, 1.0, 1.0);
    Global.OpenContext.GizmoObjContainer.OnMove(x, y, rotFactor);

    lastMouseMove.Set((double)x, (double)y);
    if (!Global.PlatformSettings.CommandGizmoEnabled)
        this.HideGizmos();
    else
        ShowGizmos();
}

        /// <summary><para>
		/// Method required by the IwCommandMode base class. Returns true if a 
		/// gizmo selection test returned true (we got a hit). </para>
		/// </summary>
		
public override bool IsAnyGizmoSelected()
{
    // Like HideGizmos and ShowGizmos, this loop skips null entries.
    foreach (Gizmo g in Gizmos)
    {
        if (g != null && g.AnythingSelected())
            return true;
    }

    return false;
}
		/// <summary><para>
		///  Method required by the IwCommandMode base class. Hide all gizmos. </para>
		/// </summary>
		
public override void HideGizmos()
{
    foreach (Gizmo g in Gizmos)
    {
        if (g != null)
            g.IsVisible = false;
    }
}
		/// <summary><para>
		/// Method required by the IwCommandMode base class. Show all gizmos. </para>
		/// </summary>
		
public override void ShowGizmos()
{
    foreach (Gizmo g in Gizmos)
    {
        if (g != null)
            g.IsVisible = true;
    }
}
    }
    }
}
