/*
 * Keeps a WPF options panel in step with the editor's state, in both directions. The constructor
 * subscribes UpdateSelectionChange to the static selection-changed event, so the face and edge
 * filter combo boxes follow the selection of the subdivision object being edited.
 * SetDefaultCheckboxValues clears the local toggles and reloads the rest from the selection
 * command mode and the edit object. The checkbox handlers write changes back to those same
 * sources. Each call fetches the edit object and command mode from Global again rather than
 * caching them.
 */
using System.Windows;
using System.Windows.Controls;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Teltazo.WPFCommon;

namespace Teltazo.WPFSubD
{
    public partial class WpfAdvancedGroup : WpfGroup
	{
        /// <summary>
        /// Initializes a new instance of the WpfAdvancedGroup class.
        /// </summary>
        public WpfAdvancedGroup()
        {
            InitializeComponent();
            // The subscription is made on a static event, so every instance's handler runs on each
            // selection change.
            AbstractExecutive.StaticSelectionChanged += UpdateSelectionChange;
        }

        /// <summary>
        /// Collapses both combos first, so exactly one ends up visible. For example, an edge
        /// selection with zero items fails both count tests, and the fallback shows the face combo
        /// disabled.
        /// </summary>
        public void UpdateSelectionChange()
        {
            FaceFilterComboBox.Visibility = System.Windows.Visibility.Collapsed;
            EdgeFilterComboBox.Visibility = System.Windows.Visibility.Collapsed;

            VPGASubDObject subd = Global.OpenContext.GraphicObjContainer.EditObject as VPGASubDObject;
            if (subd != null && subd.SubDExec.CurrentSelection != null)
            {
                PolyFaceSelection face = subd.SubDExec.CurrentSelection as PolyFaceSelection;
                PolyEdgeSelection edge = subd.SubDExec.CurrentSelection as PolyEdgeSelection;

                if (face != null && face.GetSelectionCount() > 0)
                {
                    FaceFilterComboBox.Visibility = System.Windows.Visibility.Visible;         
                    FaceFilterComboBox.IsEnabled = true;
                }   
                else if (edge != null && edge.GetSelectionCount() > 0)
                {
                    // Only Visibility is set here, so the edge combo keeps whatever IsEnabled
                    // value it already had.
                    EdgeFilterComboBox.Visibility = System.Windows.Visibility.Visible;     
                }
            }

            if (EdgeFilterComboBox.Visibility == System.Windows.Visibility.Collapsed &&
                FaceFilterComboBox.Visibility == System.Windows.Visibility.Collapsed)
            {
                // This is the fallback when there is no subdivision object, no selection, or an
                // empty one: the face combo stays in the layout but cannot be used.
                FaceFilterComboBox.Visibility = System.Windows.Visibility.Visible;
                FaceFilterComboBox.IsEnabled = false;
            }
        }

        public void SetDefaultCheckboxValues()
        {
            // These five toggles are always reset to false, whatever the editor state.
            UsePaintCheck.IsChecked = false;
            FrontFacingCheck.IsChecked = false;
            CopyModeCheck.IsChecked = false;
            ConstrainedMoveCheck.IsChecked = false;
            ScaleByGroupsCheck.IsChecked = false;

            VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();
            // When no command mode exists, SelectConstrainedCheckBox and AdvancedExpansionPanel
            // keep their previous state.
            if (cmdMode != null)
            {
                bool connectedConstrained = cmdMode.ConnectedConstrainedSelection;
                SelectConstrainedCheckBox.IsChecked = connectedConstrained;

                if (cmdMode.AdvancedExpansionEnabled)
                {
                    AdvancedExpansionPanel.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    AdvancedExpansionPanel.Visibility = System.Windows.Visibility.Collapsed;
                }
            }

            // Hidden by default and shown again only for a subdivision object that has reference
            // geometry.
            RevEngCheckboxes.Visibility = System.Windows.Visibility.Collapsed;

            // Soft selection shows as off unless the edit object is an AbstractGeomObject whose
            // executive has it enabled.
            bool isSoft = false;
            GraphicObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
            if (editObject is AbstractGeomObject)
            {
                isSoft = (editObject as AbstractGeomObject).AbsExecutive.SoftSelectionEnabled;
            }

            if (editObject is VPGASubDObject)
            {
                VPGASubDObject subd = editObject as VPGASubDObject;
                this.ConstrainedCheckBox.IsChecked = subd.SubDExec.IsConstrainedToReferenceGeometry;
                if (subd.ReferenceGeometry != null)
                {
                    RevEngCheckboxes.Visibility = System.Windows.Visibility.Visible;
                }
            }

            SoftCheck.IsChecked = isSoft;
        }

        private void OnConstrainedToRefChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            GraphicObject editObject = Global.OpenContext.GraphicObjContainer.EditObject;
            if (editObject is VPGASubDObject)
            {
                VPGASubDObject subd = editObject as VPGASubDObject;
                // The checkbox state is written back only when a subdivision object is being
                // edited; otherwise the change is ignored.
                subd.SubDExec.IsConstrainedToReferenceGeometry = cb.IsChecked.Value;
            }
        }

        private void OnConnectedConstrainedChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            VPGASubObjectSelectionCmdMode cmdMode = Global.GetSelectionCmdMode();
            if (cmdMode != null)
            {
                // The change is dropped when there is no selection command mode.
                cmdMode.ConnectedConstrainedSelection = cb.IsChecked.Value;
            }
        }

        private void OnQuickMoveChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            VPGASubObjectSelectionCmdMode cmd = Global.GetSelectionCmdMode();
            if (cb == null || cmd == null)
                return;

            cmd.QuickMoveEnabled = cb.IsChecked.Value;
        }

        private void OnWeightCheckboxChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if ((bool)cb.IsChecked)
                WeightOptionsPanel.Visibility = System.Windows.Visibility.Visible;
            else
                WeightOptionsPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void OnAdvancedExpansionCheckboxChanged(object sender, RoutedEventArgs e)
        {
            CheckBox cb = sender as CheckBox;
            if ((bool)cb.IsChecked)
                AdvancedExpansionPanel.Visibility = System.Windows.Visibility.Visible;
            else
                AdvancedExpansionPanel.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void openFloater(Window floater)
        {
            // Makes the main window the owner so the floater stays tied to it, then shows it
            // without blocking. If the main window is not a Window, the cast gives null and the
            // floater has no owner.
            floater.Owner = GlobalFramework.UICallback.GetMainWindow() as Window;
            floater.Show();
        }

        private void UsePaintCheck_Click(object sender, RoutedEventArgs e)
        {
            // This reads the named field rather than sender, so the brush size panel tracks
            // UsePaintCheck whichever control raised the click.
            if (UsePaintCheck.IsChecked.Value == true)
            {
                BrushSizePanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BrushSizePanel.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }
}
