/*
 * Code-behind for a WPF options panel that edits the alignment settings of an AlignObjectsCmdMode
 * held in the DataContext. Each axis (X, Y, Z) has one set of three check boxes for the aligned
 * objects and one for the reference. Each set has Center, Min and Max boxes, and its click handler
 * makes them act like radio buttons while writing the chosen AlignmentPositionType back to the
 * command. A further set of three size boxes selects at most one MatchSizeType, and that set can
 * also be cleared. When the panel loads, the handler clears every box and then checks the ones
 * that match the command's current values, so the panel reflects the state the command already
 * holds.
 */
using System.Windows;
using System.Windows.Controls;
using Teltazo.WPFCommon;
using Teltazo.VPGATopLevelObjects;


namespace Teltazo.WPFTopLevel
{
    /// <summary>
    /// Interaction logic for WpfAlignObjectsGroup.xaml
    /// </summary>
    public partial class WpfAlignObjectsGroup : WpfGroup
    {

        /// <summary>
        /// InitializeComponent builds the XAML-defined check boxes, so the named box fields used by
        /// every handler below are only usable after this call.
        /// </summary>
        public WpfAlignObjectsGroup() : base()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Handles clicks on the three object-X boxes: it stores the clicked position in
        /// cmd.ObjXAlignment and sets all three boxes so that only the clicked one is checked.
        /// </summary>
        private void ObjXCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext is read as the same AlignObjectsCmdMode that WpfGroup_Loaded reads,
            // so changes made here are what the panel shows on its next load.
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            // A WPF CheckBox toggles IsChecked before raising Click, so clicking the box that is
            // already selected would leave it unchecked; setting it back to true keeps exactly one
            // box in the set checked. For example, if Min is selected and the user clicks Min
            // again, Min goes false, then this block is skipped and the Min block restores true.
            if (sender == ObjXCenter)
            {
                cmd.ObjXAlignment = AlignmentPositionType.Position_Centered; 
                ObjXCenter.IsChecked = true;
                ObjXMin.IsChecked = false;
                ObjXMax.IsChecked = false;
            }
            if (sender == ObjXMin)
            {
                cmd.ObjXAlignment = AlignmentPositionType.Position_Min; 
                ObjXCenter.IsChecked = false;
                ObjXMin.IsChecked = true;
                ObjXMax.IsChecked = false;
            }
            if (sender == ObjXMax)
            {
                cmd.ObjXAlignment = AlignmentPositionType.Position_Max; 
                ObjXCenter.IsChecked = false;
                ObjXMin.IsChecked = false;
                ObjXMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Same one-of-three pattern as the object-X handler, applied to the object-Y boxes and
        /// cmd.ObjYAlignment.
        /// </summary>
        private void ObjYCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            if (sender == ObjYCenter)
            {
                cmd.ObjYAlignment = AlignmentPositionType.Position_Centered; 
                ObjYCenter.IsChecked = true;
                ObjYMin.IsChecked = false;
                ObjYMax.IsChecked = false;
            }
            if (sender == ObjYMin)
            {
                cmd.ObjYAlignment = AlignmentPositionType.Position_Min; 
                ObjYCenter.IsChecked = false;
                ObjYMin.IsChecked = true;
                ObjYMax.IsChecked = false;
            }
            if (sender == ObjYMax)
            {
                cmd.ObjYAlignment = AlignmentPositionType.Position_Max; 
                ObjYCenter.IsChecked = false;
                ObjYMin.IsChecked = false;
                ObjYMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Same one-of-three pattern, applied to the object-Z boxes and cmd.ObjZAlignment.
        /// </summary>
        private void ObjZCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            if (sender == ObjZCenter)
            {
                cmd.ObjZAlignment = AlignmentPositionType.Position_Centered; 
                ObjZCenter.IsChecked = true;
                ObjZMin.IsChecked = false;
                ObjZMax.IsChecked = false;
            }
            if (sender == ObjZMin)
            {
                cmd.ObjZAlignment = AlignmentPositionType.Position_Min; 
                ObjZCenter.IsChecked = false;
                ObjZMin.IsChecked = true;
                ObjZMax.IsChecked = false;
            }
            if (sender == ObjZMax)
            {
                cmd.ObjZAlignment = AlignmentPositionType.Position_Max; 
                ObjZCenter.IsChecked = false;
                ObjZMin.IsChecked = false;
                ObjZMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Same one-of-three pattern for the reference-X boxes, writing cmd.RefXAlignment rather
        /// than an object alignment.
        /// </summary>
        private void RefXCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            if (sender == RefXCenter)
            {
                cmd.RefXAlignment = AlignmentPositionType.Position_Centered; 
                RefXCenter.IsChecked = true;
                RefXMin.IsChecked = false;
                RefXMax.IsChecked = false;
            }
            if (sender == RefXMin)
            {
                cmd.RefXAlignment = AlignmentPositionType.Position_Min; 
                RefXCenter.IsChecked = false;
                RefXMin.IsChecked = true;
                RefXMax.IsChecked = false;
            }
            if (sender == RefXMax)
            {
                cmd.RefXAlignment = AlignmentPositionType.Position_Max; 
                RefXCenter.IsChecked = false;
                RefXMin.IsChecked = false;
                RefXMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Same one-of-three pattern for the reference-Y boxes and cmd.RefYAlignment.
        /// </summary>
        private void RefYCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            if (sender == RefYCenter)
            {
                cmd.RefYAlignment = AlignmentPositionType.Position_Centered; 
                RefYCenter.IsChecked = true;
                RefYMin.IsChecked = false;
                RefYMax.IsChecked = false;
            }
            if (sender == RefYMin)
            {
                cmd.RefYAlignment = AlignmentPositionType.Position_Min; 
                RefYCenter.IsChecked = false;
                RefYMin.IsChecked = true;
                RefYMax.IsChecked = false;
            }
            if (sender == RefYMax)
            {
                cmd.RefYAlignment = AlignmentPositionType.Position_Max; 
                RefYCenter.IsChecked = false;
                RefYMin.IsChecked = false;
                RefYMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Same one-of-three pattern for the reference-Z boxes and cmd.RefZAlignment.
        /// </summary>
        private void RefZCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            if (sender == RefZCenter)
            {
                cmd.RefZAlignment = AlignmentPositionType.Position_Centered; 
                RefZCenter.IsChecked = true;
                RefZMin.IsChecked = false;
                RefZMax.IsChecked = false;
            }
            if (sender == RefZMin)
            {
                cmd.RefZAlignment = AlignmentPositionType.Position_Min; 
                RefZCenter.IsChecked = false;
                RefZMin.IsChecked = true;
                RefZMax.IsChecked = false;
            }
            if (sender == RefZMax)
            {
                cmd.RefZAlignment = AlignmentPositionType.Position_Max; 
                RefZCenter.IsChecked = false;
                RefZMin.IsChecked = false;
                RefZMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Handles the three size boxes. Unlike the alignment sets, this set may end up with no box
        /// checked, which maps to MatchSizeType.NoSizeMatching. At most one box stays checked.
        /// </summary>
        private void ObjSizeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            if (sender == ObjXSize)
            {
                // The other two size boxes are cleared whatever the clicked box's new state is, so
                // a second selection never coexists with the first.
                ObjYSize.IsChecked = false;
                ObjZSize.IsChecked = false;
                // IsChecked already holds the post-toggle state here. For example, with X
                // selected, clicking Y turns Y on, clears X and Z, and sets MatchSize to Y_Size.
                // Clicking Y again turns it off and sets NoSizeMatching.
                if (ObjXSize.IsChecked.Value)
                {
                    ObjXSize.IsChecked = true;
                    cmd.MatchSize = MatchSizeType.X_Size;
                }
                else
                {
                    cmd.MatchSize = MatchSizeType.NoSizeMatching;
                }
            }
            // The Y branch mirrors the X branch, with Y_Size as the selected value.
            if (sender == ObjYSize)
            {
                ObjXSize.IsChecked = false;
                ObjZSize.IsChecked = false;
                if (ObjYSize.IsChecked.Value)
                {
                    ObjYSize.IsChecked = true;
                    cmd.MatchSize = MatchSizeType.Y_Size;
                }
                else
                {
                    cmd.MatchSize = MatchSizeType.NoSizeMatching;
                }
            }
            // The Z branch mirrors the X branch, with Z_Size as the selected value.
            if (sender == ObjZSize)
            {
                ObjYSize.IsChecked = false;
                ObjXSize.IsChecked = false;
                if (ObjZSize.IsChecked.Value)
                {
                    ObjZSize.IsChecked = true;
                    cmd.MatchSize = MatchSizeType.Z_Size;
                }
                else
                {
                    cmd.MatchSize = MatchSizeType.NoSizeMatching;
                }
            }   
        }

        /// <summary>
        /// Runs when the panel is loaded and brings all 21 check boxes in line with the values
        /// already stored in the DataContext command.
        /// </summary>
        private void WpfGroup_Loaded(object sender, RoutedEventArgs e)
        {
            // All boxes are cleared first so that each switch below only has to check one box.
            // Without this, a box checked earlier could stay checked beside the one matching the
            // command.
            RefXCenter.IsChecked = false;
            RefXMin.IsChecked = false;
            RefXMax.IsChecked = false;
            RefYCenter.IsChecked = false;
            RefYMin.IsChecked = false;
            RefYMax.IsChecked = false;
            RefZCenter.IsChecked = false;
            RefZMin.IsChecked = false;
            RefZMax.IsChecked = false;
            ObjXCenter.IsChecked = false;
            ObjXMin.IsChecked = false;
            ObjXMax.IsChecked = false;
            ObjYCenter.IsChecked = false;
            ObjYMin.IsChecked = false;
            ObjYMax.IsChecked = false;
            ObjZCenter.IsChecked = false;
            ObjZMin.IsChecked = false;
            ObjZMax.IsChecked = false;
            ObjXSize.IsChecked = false;  
            ObjYSize.IsChecked = false;
            ObjZSize.IsChecked = false;
            // The command is read only after the clearing, so its values decide the final checked
            // state.
            AlignObjectsCmdMode cmd = DataContext as AlignObjectsCmdMode;
            // Each of the next six switches maps one AlignmentPositionType to one box of its set.
            // A value other than Centered, Min or Max takes the default branch and leaves that set
            // with no box checked.
            switch(cmd.RefXAlignment)
            {
                case AlignmentPositionType.Position_Centered:
                    {
                        RefXCenter.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Min:
                    {
                        RefXMin.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Max:
                    {
                        RefXMax.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
            switch (cmd.RefYAlignment)
            {
                case AlignmentPositionType.Position_Centered:
                    {
                        RefYCenter.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Min:
                    {
                        RefYMin.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Max:
                    {
                        RefYMax.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
            switch (cmd.RefZAlignment)
            {
                case AlignmentPositionType.Position_Centered:
                    {
                        RefZCenter.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Min:
                    {
                        RefZMin.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Max:
                    {
                        RefZMax.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
            // The object-axis switches follow the same mapping as the reference ones, each writing
            // to the object box set for its axis.
            switch (cmd.ObjXAlignment)
            {
                case AlignmentPositionType.Position_Centered:
                    {
                        ObjXCenter.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Min:
                    {
                        ObjXMin.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Max:
                    {
                        ObjXMax.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
            switch (cmd.ObjYAlignment)
            {
                case AlignmentPositionType.Position_Centered:
                    {
                        ObjYCenter.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Min:
                    {
                        ObjYMin.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Max:
                    {
                        ObjYMax.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
            switch (cmd.ObjZAlignment)
            {
                case AlignmentPositionType.Position_Centered:
                    {
                        ObjZCenter.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Min:
                    {
                        ObjZMin.IsChecked = true;
                        break;
                    }
                case AlignmentPositionType.Position_Max:
                    {
                        ObjZMax.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
            // MatchSize maps X_Size, Y_Size and Z_Size to their boxes. NoSizeMatching, or any
            // other value, falls to the default branch and leaves all three size boxes unchecked,
            // matching what ObjSizeCheckBox_Click produces when a box is unticked.
            switch (cmd.MatchSize)
            {
                case MatchSizeType.X_Size:
                    {
                        ObjXSize.IsChecked = true;
                        break;
                    }
                case MatchSizeType.Y_Size:
                    {
                        ObjYSize.IsChecked = true;
                        break;
                    }
                case MatchSizeType.Z_Size:
                    {
                        ObjZSize.IsChecked = true;
                        break;
                    }
                default:
                    break;
            };
        }
    }
}
