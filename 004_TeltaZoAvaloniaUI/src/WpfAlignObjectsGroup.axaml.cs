/*
 * Links an Avalonia panel of check boxes to an AlignObjectsCmdMode taken from the DataContext, so
 * the user can pick how objects line up against a reference and which size to match. For each of
 * the six settings (object and reference, X, Y and Z), a group of three boxes acts like radio
 * buttons: a click stores Center, Minimum or Maximum and leaves only the clicked box checked. The
 * three size boxes are an optional single choice, where unchecking the selected one gives
 * MatchNone. On Loaded, every box is cleared and then checked again from the values the command
 * mode already holds, so the panel shows state set before it appeared. The handlers keep no fields
 * of their own and fetch the DataContext again on each call.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.CommandModes;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfAlignObjectsGroup : WpfGroup
    {
        /// <summary>
        /// InitializeComponent must run first, because it loads the markup and creates the named
        /// boxes that every handler below reads and writes.
        /// </summary>
        public WpfAlignObjectsGroup()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Shared Click handler for the three object X boxes; it finds the clicked box by comparing
        /// sender by reference, and a sender that matches none of them changes nothing.
        /// </summary>
        private void ObjXCheckBox_Click(object sender, RoutedEventArgs e)
        {
            // The DataContext must already be an AlignObjectsCmdMode, since the as cast gives null
            // for any other type and the property write below would then throw.
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.ObjXCenter)
            {
                a.ObjXAlignment = AlignmentPositionType.Center;
                // Setting the clicked box back to true keeps one choice selected even when the
                // user clicks the box that is already on. For example, with ObjXCenter checked, a
                // click toggles it off, and this line turns it on again while Center is stored
                // once more.
                this.ObjXCenter.IsChecked = true;
                this.ObjXMin.IsChecked = false;
                this.ObjXMax.IsChecked = false;
            }
            if (sender == this.ObjXMin)
            {
                a.ObjXAlignment = AlignmentPositionType.Minimum;
                this.ObjXCenter.IsChecked = false;
                this.ObjXMin.IsChecked = true;
                this.ObjXMax.IsChecked = false;
            }
            if (sender == this.ObjXMax)
            {
                a.ObjXAlignment = AlignmentPositionType.Maximum;
                this.ObjXCenter.IsChecked = false;
                this.ObjXMin.IsChecked = false;
                this.ObjXMax.IsChecked = true;
            }
        }
        /// <summary>
        /// Same three-way rule as the X handler, applied to the object Y boxes and ObjYAlignment.
        /// </summary>
        private void ObjYCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.ObjYCenter)
            {
                a.ObjYAlignment = AlignmentPositionType.Center;
                this.ObjYCenter.IsChecked = true;
                this.ObjYMin.IsChecked = false;
                this.ObjYMax.IsChecked = false;
            }
            if (sender == this.ObjYMin)
            {
                a.ObjYAlignment = AlignmentPositionType.Minimum;
                this.ObjYCenter.IsChecked = false;
                this.ObjYMin.IsChecked = true;
                this.ObjYMax.IsChecked = false;
            }
            if (sender == this.ObjYMax)
            {
                a.ObjYAlignment = AlignmentPositionType.Maximum;
                this.ObjYCenter.IsChecked = false;
                this.ObjYMin.IsChecked = false;
                this.ObjYMax.IsChecked = true;
            }
        }
        /// <summary>
        /// Same three-way rule, for the object Z boxes and ObjZAlignment.
        /// </summary>
        private void ObjZCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.ObjZCenter)
            {
                a.ObjZAlignment = AlignmentPositionType.Center;
                this.ObjZCenter.IsChecked = true;
                this.ObjZMin.IsChecked = false;
                this.ObjZMax.IsChecked = false;
            }
            if (sender == this.ObjZMin)
            {
                a.ObjZAlignment = AlignmentPositionType.Minimum;
                this.ObjZCenter.IsChecked = false;
                this.ObjZMin.IsChecked = true;
                this.ObjZMax.IsChecked = false;
            }
            if (sender == this.ObjZMax)
            {
                a.ObjZAlignment = AlignmentPositionType.Maximum;
                this.ObjZCenter.IsChecked = false;
                this.ObjZMin.IsChecked = false;
                this.ObjZMax.IsChecked = true;
            }
        }
        /// <summary>
        /// Reference X group. It writes RefXAlignment on the same command mode, so object and
        /// reference settings sit side by side in one DataContext.
        /// </summary>
        private void RefXCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.RefXCenter)
            {
                a.RefXAlignment = AlignmentPositionType.Center;
                this.RefXCenter.IsChecked = true;
                this.RefXMin.IsChecked = false;
                this.RefXMax.IsChecked = false;
            }
            if (sender == this.RefXMin)
            {
                a.RefXAlignment = AlignmentPositionType.Minimum;
                this.RefXCenter.IsChecked = false;
                this.RefXMin.IsChecked = true;
                this.RefXMax.IsChecked = false;
            }
            if (sender == this.RefXMax)
            {
                a.RefXAlignment = AlignmentPositionType.Maximum;
                this.RefXCenter.IsChecked = false;
                this.RefXMin.IsChecked = false;
                this.RefXMax.IsChecked = true;
            }
        }
        /// <summary>
        /// Reference Y group; it updates only RefYAlignment and the three RefY boxes, leaving every
        /// other group as it was.
        /// </summary>
        private void RefYCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.RefYCenter)
            {
                a.RefYAlignment = AlignmentPositionType.Center;
                this.RefYCenter.IsChecked = true;
                this.RefYMin.IsChecked = false;
                this.RefYMax.IsChecked = false;
            }
            if (sender == this.RefYMin)
            {
                a.RefYAlignment = AlignmentPositionType.Minimum;
                this.RefYCenter.IsChecked = false;
                this.RefYMin.IsChecked = true;
                this.RefYMax.IsChecked = false;
            }
            if (sender == this.RefYMax)
            {
                a.RefYAlignment = AlignmentPositionType.Maximum;
                this.RefYCenter.IsChecked = false;
                this.RefYMin.IsChecked = false;
                this.RefYMax.IsChecked = true;
            }
        }
        /// <summary>
        /// Reference Z group, with the same selection rule as the other five axis handlers.
        /// </summary>
        private void RefZCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.RefZCenter)
            {
                a.RefZAlignment = AlignmentPositionType.Center;
                this.RefZCenter.IsChecked = true;
                this.RefZMin.IsChecked = false;
                this.RefZMax.IsChecked = false;
            }
            if (sender == this.RefZMin)
            {
                a.RefZAlignment = AlignmentPositionType.Minimum;
                this.RefZCenter.IsChecked = false;
                this.RefZMin.IsChecked = true;
                this.RefZMax.IsChecked = false;
            }
            if (sender == this.RefZMax)
            {
                a.RefZAlignment = AlignmentPositionType.Maximum;
                this.RefZCenter.IsChecked = false;
                this.RefZMin.IsChecked = false;
                this.RefZMax.IsChecked = true;
            }
        }

        /// <summary>
        /// Unlike the axis handlers, this one reads the state the click has just toggled, so a size
        /// box can be switched off and no choice stays selected. For example, with ObjXSize on, a
        /// click on ObjYSize clears X and Z, finds Y checked and stores MatchY. A second click on
        /// ObjYSize unchecks it and stores MatchNone.
        /// </summary>
        private void ObjSizeCheckBox_Click(object sender, RoutedEventArgs e)
        {
            AlignObjectsCmdMode a = this.DataContext as AlignObjectsCmdMode;
            if (sender == this.ObjXSize)
            {
                // Clearing the other two boxes first means at most one size box is checked, which
                // matches MatchSize holding a single axis.
                this.ObjYSize.IsChecked = false;
                this.ObjZSize.IsChecked = false;
                // The cast needs IsChecked to hold a value, so these boxes are expected to use
                // only the checked and unchecked states.
                if ((bool)this.ObjXSize.IsChecked)
                {
                    this.ObjXSize.IsChecked = true;
                    a.MatchSize = MatchSizeType.MatchX;
                }
                else
                    a.MatchSize = MatchSizeType.MatchNone;
            }
            // Y version of the size rule; the clicked box's own new state decides between MatchY
            // and MatchNone.
            if (sender == this.ObjYSize)
            {
                this.ObjXSize.IsChecked = false;
                this.ObjZSize.IsChecked = false;
                if ((bool)this.ObjYSize.IsChecked)
                {
                    this.ObjYSize.IsChecked = true;
                    a.MatchSize = MatchSizeType.MatchY;
                }
                else
                    a.MatchSize = MatchSizeType.MatchNone;
            }
            // Z version; only the order in which the other two boxes are cleared differs, which
            // does not change the result.
            if (sender == this.ObjZSize)
            {
                this.ObjYSize.IsChecked = false;
                this.ObjXSize.IsChecked = false;
                if ((bool)this.ObjZSize.IsChecked)
                {
                    this.ObjZSize.IsChecked = true;
                    a.MatchSize = MatchSizeType.MatchZ;
                }
                else
                    a.MatchSize = MatchSizeType.MatchNone;
            }

        }
        /// <summary>
        /// Syncs the boxes to the command mode each time the panel loads, so the choices made in an
        /// earlier showing come back.
        /// </summary>
        private void WpfGroup_Loaded(object sender, RoutedEventArgs e)
        {
            // All boxes are cleared before any is set. If the command mode holds a value that none
            // of the switch cases covers, its group then shows nothing checked rather than a stale
            // box.
            this.RefXCenter.IsChecked = false;
            this.RefXMin.IsChecked = false;
            this.RefXMax.IsChecked = false;

            this.RefYCenter.IsChecked = false;
            this.RefYMin.IsChecked = false;
            this.RefYMax.IsChecked = false;

            this.RefZCenter.IsChecked = false;
            this.RefZMin.IsChecked = false;
            this.RefZMax.IsChecked = false;

            this.ObjXCenter.IsChecked = false;
            this.ObjXMin.IsChecked = false;
            this.ObjXMax.IsChecked = false;

            this.ObjYCenter.IsChecked = false;
            this.ObjYMin.IsChecked = false;
            this.ObjYMax.IsChecked = false;

            this.ObjZCenter.IsChecked = false;
            this.ObjZMin.IsChecked = false;
            this.ObjZMax.IsChecked = false;

            this.ObjXSize.IsChecked = false;
            this.ObjYSize.IsChecked = false;
            this.ObjZSize.IsChecked = false;

            // Read once and used by all seven switches below. As in the click handlers, it must be
            // an AlignObjectsCmdMode or the first switch throws.
            AlignObjectsCmdMode objectAlignmentObj = this.DataContext as AlignObjectsCmdMode;
            // Each switch checks at most one box per group, so after loading each axis group has
            // either its one matching box checked or none at all.
            switch (objectAlignmentObj.RefXAlignment)
            {
                case AlignmentPositionType.Center:
                    this.RefXCenter.IsChecked = true;
                    break;
                case AlignmentPositionType.Minimum:
                    this.RefXMin.IsChecked = true;
                    break;
                case AlignmentPositionType.Maximum:
                    this.RefXMax.IsChecked = true;
                    break;
            }
            switch (objectAlignmentObj.RefYAlignment)
            {
                case AlignmentPositionType.Center:
                    this.RefYCenter.IsChecked = true;
                    break;
                case AlignmentPositionType.Minimum:
                    this.RefYMin.IsChecked = true;
                    break;
                case AlignmentPositionType.Maximum:
                    this.RefYMax.IsChecked = true;
                    break;
            }
            switch (objectAlignmentObj.RefZAlignment)
            {
                case AlignmentPositionType.Center:
                    this.RefZCenter.IsChecked = true;
                    break;
                case AlignmentPositionType.Minimum:
                    this.RefZMin.IsChecked = true;
                    break;
                case AlignmentPositionType.Maximum:
                    this.RefZMax.IsChecked = true;
                    break;
            }

            // Object alignment groups are restored in the same way as the reference groups above.
            switch (objectAlignmentObj.ObjXAlignment)
            {
                case AlignmentPositionType.Center:
                    this.ObjXCenter.IsChecked = true;
                    break;
                case AlignmentPositionType.Minimum:
                    this.ObjXMin.IsChecked = true;
                    break;
                case AlignmentPositionType.Maximum:
                    this.ObjXMax.IsChecked = true;
                    break;
            }
            switch (objectAlignmentObj.ObjYAlignment)
            {
                case AlignmentPositionType.Center:
                    this.ObjYCenter.IsChecked = true;
                    break;
                case AlignmentPositionType.Minimum:
                    this.ObjYMin.IsChecked = true;
                    break;
                case AlignmentPositionType.Maximum:
                    this.ObjYMax.IsChecked = true;
                    break;
            }
            switch (objectAlignmentObj.ObjZAlignment)
            {
                case AlignmentPositionType.Center:
                    this.ObjZCenter.IsChecked = true;
                    break;
                case AlignmentPositionType.Minimum:
                    this.ObjZMin.IsChecked = true;
                    break;
                case AlignmentPositionType.Maximum:
                    this.ObjZMax.IsChecked = true;
                    break;
            }

            // Only MatchX, MatchY and MatchZ check a box, so MatchNone, or any other value, leaves
            // all three size boxes unchecked after the clearing above.
            switch (objectAlignmentObj.MatchSize)
            {
                case MatchSizeType.MatchX:
                    this.ObjXSize.IsChecked = true;
                    break;
                case MatchSizeType.MatchY:
                    this.ObjYSize.IsChecked = true;
                    break;
                case MatchSizeType.MatchZ:
                    this.ObjZSize.IsChecked = true;
                    break;
            }
        }
    }
}
