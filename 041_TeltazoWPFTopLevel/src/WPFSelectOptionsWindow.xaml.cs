/*
 * Holds the selection-filter dialog's handlers. Each button sets the edge filter or the face
 * filter on the current selection command mode, which is looked up from global state on every use.
 * SelectWithinBoundary grows the current face selection of the object being edited to every face
 * that shares a material ID with a selected face. On closing, the framework's reference to this
 * window is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ActiproSoftware.Windows.Controls.Ribbon;
using ActiproSoftware.Windows.Controls.Ribbon.Input;
using ActiproSoftware.Windows.Controls.Ribbon.Implementation;
using System.ComponentModel;

namespace Teltazo.WPFTopLevel
{
    public partial class WpfSelectionFiltersWindow : Window
    {
        VPGATopLevelObjects.VPGASubObjectSelectionCmdMode SelectionMode
        {
            get
            {
                // Not cached: every access asks the global state again, so a handler's null check
                // and its assignment each make a separate lookup.
                return VPGATopLevelObjects.Global.GetSelectionCmdMode();
            }
        }

        public WpfSelectionFiltersWindow()
        {
            // The configured background must be a string BrushConverter can parse, such as a color
            // name or a # hex value.
            this.Background = (Brush)new BrushConverter().ConvertFrom(VPGATopLevelObjects.Global.PlatformSettings.BackgroundColorOfDialogs);
            InitializeComponent();
            this.Left = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowLeft();
            this.Top = VPGASubObjectCommands.GlobalFramework.UICallback.NewWindowTop();
        }

        #region Edge Selection Filter
        
        // applies highlight coplanar edges filter
        private void KeepCoplanar(object sender, RoutedEventArgs e)
        {
            // Each edge handler replaces the single EdgeFilter value, so the last button used
            // wins; with no selection mode, the click does nothing.
            if (this.SelectionMode != null)
            {
                this.SelectionMode.EdgeFilter = VPGATopLevelObjects.EdgeSelectionFilter.HighlightCoplanarEdges;
            }
        }

        // applies remove coplanar filter
        private void RemoveCoplanar(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.EdgeFilter = VPGATopLevelObjects.EdgeSelectionFilter.RemoveCoplanarEdges;
            }
        }

        // applies select all edges filter
        private void KeepAll(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.EdgeFilter = VPGATopLevelObjects.EdgeSelectionFilter.SelectAllEdges;
            }
        }

        // applies remove partial edges filter
        private void KeepFull(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.EdgeFilter = VPGATopLevelObjects.EdgeSelectionFilter.RemovePartialEdges;
            }
        }

        // applies remove full edges filter
        private void KeepPartial(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.EdgeFilter = VPGATopLevelObjects.EdgeSelectionFilter.RemoveFullEdges;
            }
        }
#endregion
        #region Face Selection filter

        // applies remove non-quads filter
        private void KeepQuads(object sender, RoutedEventArgs e)
        {
            // Face handlers work the same way on FaceFilter, which is separate from EdgeFilter, so
            // one edge filter and one face filter can be active together.
            if (this.SelectionMode != null)
            {
                this.SelectionMode.FaceFilter = VPGATopLevelObjects.FaceSelectionFilter.RemoveNonQuads;
            }
        }

        // applies remove quads filter
        private void KeepNonQuads(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.FaceFilter = VPGATopLevelObjects.FaceSelectionFilter.RemoveQuads;
            }
        }

        // applies n-sided faces filter
        private void KeepMoreThan5Sided(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.FaceFilter = VPGATopLevelObjects.FaceSelectionFilter.SelectOnlyNSided;
            }
        }

        // applies keep faces that contain boundary edges filter
        private void KeepWithOpenEdges(object sender, RoutedEventArgs e)
        {
            if (this.SelectionMode != null)
            {
                this.SelectionMode.FaceFilter = VPGATopLevelObjects.FaceSelectionFilter.SelectOpenFaces;
            }
        }

        private void SelectWithinBoundary(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a SubD object is being edited and its current selection is a
            // face selection.
            VPGATopLevelObjects.VPGASubDObject subD= VPGATopLevelObjects.Global.CurrentEditingObject as VPGATopLevelObjects.VPGASubDObject;
            if (subD == null)
                return;

            VPGASubObjectCommands.PolyFaceSelection faceSel = subD.SubDExec.CurrentSelection as VPGASubObjectCommands.PolyFaceSelection;
            if (faceSel == null)
                return;

            SolidsSharp.Core.IwTArray<SolidsSharp.Polygon.IwPolyFace> tempFaces=faceSel.GetSelectedFaces();
            HashSet<int> hSet=new HashSet<int>() ;
            // Collects the distinct material IDs of the selected faces before the selection is
            // cleared below.
            foreach (SolidsSharp.Polygon.IwPolyFace pf in tempFaces)
            {
                int mtlID=pf.MaterialID;
                if (!hSet.Contains(pf.MaterialID))
                    hSet.Add(mtlID);
            }

            // The selection is rebuilt from the whole control mesh. Example: if the selected faces
            // carry material IDs 2 and 5, every face with ID 2 or 5 ends up selected. An empty
            // selection gives an empty set, so the selection is cleared and nothing is added.
            subD.SubDExec.ClearSelection();
            foreach (SolidsSharp.Polygon.IwPolyFace pf in subD.SubDExec.ControlMesh.GetPolyFaces())
            {
                int mtlID  = pf.MaterialID;
                if (hSet.Contains(mtlID))
                    subD.SubDExec.CurrentSelection.Add(pf.UniqueId);
            }

            // The display list is invalidated and all views repainted, so the new selection is
            // drawn.
            subD.Invalidate(VPGAGraphManager.ValidationTypes.DisplayList);
            VPGATopLevelObjects.Global.RepaintAllViews();
            return;
        }


        #endregion
      

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Clears the framework's reference so it no longer points at this window once it has
            // closed.
            VPGASubObjectCommands.GlobalFramework.UICallback.SelectionFiltersWindow = null;
        }
    }

}
