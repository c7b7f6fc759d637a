/*
 * Resizes a subdivision object to new X/Y/Z extents entered by the user. UpdateCurrentValues takes
 * the diagonal of the object's local bounding box, rounds each component to three decimals, stores
 * it in CurrentX/Y/Z and resets the new lengths to those sizes. While uniform scaling is checked,
 * setting one new length rescales the other two by the same ratio of new to current size.
 * Apply_Click turns the per-axis ratios into a scale-only transform sent through ResizeAllCmd,
 * invalidates and repaints, then re-reads the sizes so the next edit starts from the resized
 * object.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System;
using System.ComponentModel;
using System.Windows;
using VPGASubDWPFCommon;
using System.Windows.Media;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

namespace Teltazo.WPFSubD
{
    /// <summary>
    /// Interaction logic for ResizeObjectControl.xaml
    /// </summary>
    public partial class ResizeObjectControl : Window, INotifyPropertyChanged
    {
        VPGASubDObject m_subdivObject = null;

        IwExtent3d m_localBoundingBox;

        double m_CurrentX = 0.0;
        double m_CurrentY = 0.0;
        double m_CurrentZ = 0.0;

        /// <summary>
        /// Three-decimal text of the box dimensions, written by UpdateCurrentValues and parsed back
        /// into CurrentX/Y/Z.
        /// </summary>
        public string CurrentXString = null;
        public string CurrentYString = null;
        public string CurrentZString = null;
        private Distance m_newXLength;
        private Distance m_newYLength;
        private Distance m_newZLength;
        public Distance NewXLength
        {
            get { return m_newXLength; }
            set
            {
                m_newXLength = value;
                // Example: current sizes X 2, Y 4, Z 1 and new X 3 give a factor of 1.5, so with
                // uniform scale Y becomes 6 and Z 1.5.
                double scaleFactor = (m_newXLength.DistanceInUnits / m_CurrentX);

                if (uniformScale.IsChecked == true)
                {
                    // Writes the backing fields rather than the properties, so the other setters
                    // do not run and recompute from each other.
                    m_newYLength = new Distance(scaleFactor * m_CurrentY);
                    m_newZLength = new Distance(scaleFactor * m_CurrentZ);
                }

                NotifyPropertyChanged();
            }
        }

        public Distance NewYLength
        {
            get { return m_newYLength; }
            set
            {
                m_newYLength = value;
                double scaleFactor = (m_newYLength.DistanceInUnits / m_CurrentY);

                if (uniformScale.IsChecked == true)
                {
                    m_newXLength = new Distance(scaleFactor * m_CurrentX);
                    m_newZLength = new Distance(scaleFactor * m_CurrentZ);
                }

                NotifyPropertyChanged();
            }
        }
        public Distance NewZLength
        {
            get { return m_newZLength; }
            set
            {
                m_newZLength = value;
                double scaleFactor = (m_newZLength.DistanceInUnits / m_CurrentZ);

                if (uniformScale.IsChecked == true)
                {
                    m_newXLength = new Distance(scaleFactor * m_CurrentX);
                    m_newYLength = new Distance(scaleFactor * m_CurrentY);
                }

                NotifyPropertyChanged();
            }
        }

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

        public ResizeObjectControl(VPGASubDObject subDObject)
        {
            m_subdivObject = subDObject;
            // The window binds to its own properties.
            this.DataContext = this;
            // UpdateCurrentValues assigns the m_new fields directly, so the setters that read
            // uniformScale, not created until InitializeComponent, are not run here.
            UpdateCurrentValues();

            InitializeComponent();
            this.Left = UICallback.MainWindowLeft() + 20;
            this.Top = UICallback.NewWindowTop();
            this.Owner = UICallback.GetMainWindow() as Window;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(""));
            }
        }

        private void UpdateCurrentValues()
        {
            m_localBoundingBox = m_subdivObject.LocalBoundingBox;

            // Formatting with "0.000" and converting back makes CurrentX/Y/Z equal the
            // three-decimal values shown, e.g. 2.12345 becomes 2.123.
            CurrentXString = string.Format("{0:0.000}", m_localBoundingBox.DiagonalVector.x);
            CurrentYString = string.Format("{0:0.000}", m_localBoundingBox.DiagonalVector.y);
            CurrentZString = string.Format("{0:0.000}", m_localBoundingBox.DiagonalVector.z);

            CurrentX = Convert.ToDouble(CurrentXString);
            CurrentY = Convert.ToDouble(CurrentYString);
            CurrentZ = Convert.ToDouble(CurrentZString);

            // Resetting the targets to the current size means Apply with no edit scales every axis
            // by 1.
            m_newXLength = CurrentX.Inches();
            m_newYLength = CurrentY.Inches();
            m_newZLength = CurrentZ.Inches();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ResizeAllCmd resizTreeCmd = new ResizeAllCmd(m_subdivObject.SubDExec);
            IwVector3d changeVector = new IwVector3d();
            // Starts as a zero translation with no rotation; only Scale is filled in below.
            IwAxis2Placement transform = new IwAxis2Placement(IwVector3d.Zero, new IwVector3d(1, 0, 0), new IwVector3d(0, 1, 0));
            // A zero-size axis keeps scale 1 rather than dividing by zero, so a flat object with Z
            // 0 stays unchanged in Z; otherwise current X 2 and new X 3 give 1.5.
            double x_scale = CurrentX != 0.0 ? m_newXLength.DistanceInUnits / CurrentX : 1.0;
            double y_scale = CurrentY != 0.0 ? m_newYLength.DistanceInUnits / CurrentY : 1.0;
            double z_scale = CurrentZ != 0.0 ? m_newZLength.DistanceInUnits / CurrentZ : 1.0;
            changeVector = new IwVector3d(x_scale, y_scale, z_scale);
            transform.Scale = changeVector;
            resizTreeCmd.Transform = transform;
            resizTreeCmd.Send();
            m_subdivObject.Invalidate((ValidationTypes)0x7FFDF);
            Global.RepaintAllViews();
            // Re-reads the resized extents, which also resets the new lengths to them.
            UpdateCurrentValues();
        }
    }
}
