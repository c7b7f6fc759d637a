/*
 * Moves a subdivision object so that the center of its current selection, or of its local bounding
 * box when nothing is selected, lands on the X/Y/Z target coordinates entered in the window.
 * UpdateCurrentValues reads that center into CurrentX/Y/Z, and the constructor hooks it to
 * selection changes so the readout follows the selection. Apply_Click re-reads the center, sends a
 * ResizeAllCmd whose transform is a pure translation of target minus center, invalidates the
 * object, re-snaps the gizmo when something is selected, repaints and reads the center again.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;
using System.Windows;

namespace Teltazo.WPFSubD
{
    /// <summary>
    /// Interaction logic for RepositionObjectControl.xaml
    /// </summary>
    public partial class RepositionObjectControl : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The object being moved; assigned once in the constructor and read by every other method.
        /// </summary>
        VPGASubDObject m_subdivObject = null;

        IwExtent3d m_localBoundingBox;

        double m_CurrentX = 0.0;
        double m_CurrentY = 0.0;
        double m_CurrentZ = 0.0;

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

        public string CurrentXString = null;
        public string CurrentYString = null;
        public string CurrentZString = null;

        /// <summary>
        /// Target coordinates for the center, starting at zero inches; Apply_Click treats their
        /// DistanceInUnits as absolute destinations, not offsets.
        /// </summary>
        public Distance XAlignment { get; set; }
        public Distance YAlignment { get; set; }
        public Distance ZAlignment { get; set; }

        public RepositionObjectControl(VPGASubDObject subDObject)
        {
            // Keeps CurrentX/Y/Z tracking the selection center whenever the selection changes
            // while this window exists.
            subDObject.AbsExecutive.SelectionChanged += UpdateCurrentValues;
            XAlignment = new Distance(DistanceUnits.Inches, 0.0);
            YAlignment = new Distance(DistanceUnits.Inches, 0.0);
            ZAlignment = new Distance(DistanceUnits.Inches, 0.0);
            m_subdivObject = subDObject;
            UpdateCurrentValues();
            InitializeComponent();
            this.Owner = UICallback.GetMainWindow() as Window;
            this.Left = UICallback.MainWindowLeft() + 20;
            this.Top = UICallback.NewWindowTop();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                // An empty property name signals that every property changed, so each setter
                // refreshes all bindings at once.
                PropertyChanged(this, new PropertyChangedEventArgs(""));
            }
        }

        private void UpdateCurrentValues()
        {
            IwVector3d v = new IwVector3d();

            // Needs both the selection flag and a positive count; otherwise the bounding box
            // center is used.
            if (m_subdivObject.SubDExec.HasAnySelection &&
                (m_subdivObject.SubDExec.GetSelectionCount() > 0))
            {
                int searchStatus;
                IwBBox3d nodePlacement;
                v = m_subdivObject.SubDExec.CurrentSelection.GetSelectionCenter(m_subdivObject.NodePlacement, out searchStatus, out nodePlacement);
            }
            else
            {
                m_localBoundingBox = m_subdivObject.LocalBoundingBox;
                v = m_localBoundingBox.Center();
            }

            CurrentX = v.x;
            CurrentY = v.y;
            CurrentZ = v.z;
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Re-read so the move is measured from the center as it is right now.
            UpdateCurrentValues();

            ResizeAllCmd resizeAllCmd = new ResizeAllCmd(m_subdivObject.SubDExec);
            // Example: target X 5 with current center X 2 gives +3 along X; each axis is handled
            // the same way, so the center ends exactly on the targets.
            IwVector3d moveVector = new IwVector3d(XAlignment.DistanceInUnits - CurrentX, YAlignment.DistanceInUnits - CurrentY, ZAlignment.DistanceInUnits - CurrentZ);
            // The frame axes (1,0,0) and (0,1,0) add no rotation, so the placement carries only
            // the translation.
            IwAxis2Placement transform = new IwAxis2Placement(moveVector, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            resizeAllCmd.Transform = transform;
            resizeAllCmd.Send();
            m_subdivObject.Invalidate((ValidationTypes)0x7FFDF);
            if (m_subdivObject.SubDExec.HasAnySelection)
            {
                (m_subdivObject.CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode).SnapGizmoPlacementToSelection(false, false);
            }
            Global.RepaintAllViews();
            // Refreshes the readout to the center after the move.
            UpdateCurrentValues();
        }

    }
}
