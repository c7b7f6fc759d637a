/*
 * A window that moves a subdivision object, or its current selection, so that its center lands on
 * target X, Y and Z values. UpdateCurrentValues takes the center of the selection if there is one,
 * or else of the object's local bounding box, and stores it in CurrentX/Y/Z. Apply_Click subtracts
 * that center from the alignment targets, sends the difference as a ResizeAllCmd transform, then
 * invalidates, repaints and reads the center again. The current values are also refreshed whenever
 * the model's selection changes.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class RepositionObjectControl : ApplicationWindow, INotifyPropertyChanged
    {
        private Teltazo.VPGATopLevelObjects.VPGASubDObject m_subdivObject = null;
        private Teltazo.SolidsSharp.Core.IwExtent3d m_localBoundingBox;
        private double m_CurrentX = 0.0;
        private double m_CurrentY = 0.0;
        private double m_CurrentZ = 0.0;
        public string CurrentXString;
        public string CurrentYString;
        public string CurrentZString;
        /// <summary>
        /// Each setter raises PropertyChanged so that bound fields in the window update when the
        /// center is recomputed.
        /// </summary>
        public double CurrentX
        {
            get { return m_CurrentX; }
            set
            {
                m_CurrentX = value;
                NotifyPropertyChanged();
            }
        }
        public double CurrentY
        {
            get { return m_CurrentY; }
            set
            {
                m_CurrentY = value;
                NotifyPropertyChanged();
            }
        }
        public double CurrentZ
        {
            get { return m_CurrentZ; }
            set
            {
                m_CurrentZ = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// These are the target coordinates for the center. They start at zero millimeters, so
        /// applying without editing them moves the center to the origin.
        /// </summary>
        public Teltazo.SolidsSharp.Core.Distance XAlignment { get; set; }
        public Teltazo.SolidsSharp.Core.Distance YAlignment { get; set; }
        public Teltazo.SolidsSharp.Core.Distance ZAlignment { get; set; }

        /// <summary>
        /// Forwards a routed event from the markup to Apply_Click.
        /// </summary>
        private void AvaloniaEvent1(object sender, RoutedEventArgs e) { Apply_Click(sender, e); }
        /// <summary>
        /// The current values are computed before InitializeComponent, so bindings created by the
        /// markup read the real center rather than zeros.
        /// </summary>
        public RepositionObjectControl(Teltazo.VPGATopLevelObjects.VPGASubDObject subDObject)
        {
            //each time the selection changes in the model space viewport,
            //just make sure that the control window updates its values to match that instantly
            subDObject.AbsExecutive.SelectionChanged += UpdateCurrentValues;

            XAlignment = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.DistanceUnits.Millimeters, 0.0);
            YAlignment = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.DistanceUnits.Millimeters, 0.0);
            ZAlignment = new Teltazo.SolidsSharp.Core.Distance(Teltazo.SolidsSharp.Core.DistanceUnits.Millimeters, 0.0);

            m_subdivObject = subDObject;
            UpdateCurrentValues();

            InitializeComponent(); //Runs all the xaml code
            Owner = GlobalCore.UICallback.GetMainWindow() as Avalonia.Controls.Window;
            this.Left = GlobalCore.UICallback.NewWindowLeft();
            this.Top = GlobalCore.UICallback.NewWindowTop();
        }
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                // An empty property name tells listeners that every property may have changed, so
                // all bindings refresh, not only the one that was set.
                PropertyChanged(this, new PropertyChangedEventArgs(""));
            }
        }

        private void UpdateCurrentValues()
        {
            // Holds the chosen center, either from the selection or from the bounding box.
            Teltazo.SolidsSharp.Core.IwVector3d point = new();

            //if there is a selection, then use the selection's center, and don't bother with object's bounding box
            if (m_subdivObject.SubDExec.HasAnySelection && m_subdivObject.SubDExec.GetSelectionCount() > 0)
            {
                // The item count and normal returned by GetSelectionCenter are not used here. Only
                // the center point is kept.
                int selectedItemCount = 0;
                Teltazo.SolidsSharp.Core.IwVector3d normal = new();
                point = m_subdivObject.SubDExec.CurrentSelection.GetSelectionCenter(m_subdivObject.NodePlacement, out selectedItemCount, out normal);
            }
            else
            {
                //if no selection, use the object as it exists before transformation is applied
                m_localBoundingBox = m_subdivObject.LocalBoundingBox;
                // This is the local box, before the object's placement is applied, so the center
                // is in object-local coordinates.
                point = m_localBoundingBox.Center();
            }

            CurrentX = point.x;
            CurrentY = point.y;
            CurrentZ = point.z;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Recomputes first, so the offset comes from the current selection or bounding box and
            // not from stale values.
            UpdateCurrentValues();

            //transformation command object
            ResizeAllCmd transformCmd = new ResizeAllCmd(m_subdivObject.SubDExec);
            // The offset is the target minus the current center. For example, a target X of 10
            // with CurrentX of 4 gives 6, and a center of (4, 2, -1) with zero targets gives (-4,
            // -2, 1).
            Teltazo.SolidsSharp.Core.IwVector3d axis = new
                (
                    XAlignment.DistanceInUnits - CurrentX,
                    YAlignment.DistanceInUnits - CurrentY,
                    ZAlignment.DistanceInUnits - CurrentZ
                );
            Teltazo.SolidsSharp.Core.IwVector3d xAxis = new(1.0, 0.0, 0.0);
            Teltazo.SolidsSharp.Core.IwVector3d yAxis = new(0.0, 1.0, 0.0);
            // The offset is combined with the unit X and Y directions to form the placement that
            // the command applies.
            Teltazo.SolidsSharp.Core.IwAxis2Placement axis2Placement = new(axis, xAxis, yAxis);

            transformCmd.Transform = axis2Placement;
            transformCmd.Send();

            // Marks geometry and graphics as out of date so the moved object is rebuilt and
            // redrawn.
            m_subdivObject.Invalidate(Teltazo.SolidsSharp.Core.ValidationTypes.None
                            | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry
                            | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry
                            | Teltazo.SolidsSharp.Core.ValidationTypes.MeshGraphics
                            | Teltazo.SolidsSharp.Core.ValidationTypes.AllGraphics 
                            | Teltazo.SolidsSharp.Core.ValidationTypes.Geometry);

            // With a selection active, the gizmo is moved to follow the selection's new position.
            if (m_subdivObject.SubDExec.HasAnySelection)
            {
                (m_subdivObject.CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode).SnapGizmoPlacementToSelection(false, false);
            }

            VPGATopLevelObjects.Global.RepaintAllViews();
            // Reads the center again after the move, so the window shows the new position, which
            // should match the targets.
            UpdateCurrentValues();
        }
    }
}
