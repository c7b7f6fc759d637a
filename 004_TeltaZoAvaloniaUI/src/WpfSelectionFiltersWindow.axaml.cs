/*
 * A tool window whose buttons set the edge or face selection filter on the global selection
 * command mode, and which can grow a face selection to every face sharing a material. Each handler
 * reads the mode through SelectionMode at click time and does nothing when it is null. On closing,
 * the window clears its registration in GlobalCore.UICallback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;

using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for WpfSelectionOptionsWindow.axaml
    /// </summary>
    public partial class WpfSelectionFiltersWindow : ApplicationWindow
    {
        /// <summary>
        /// This is not cached: each access asks Global again, so a handler always acts on the mode
        /// that is active when the button is clicked.
        /// </summary>
        private VPGASubObjectSelectionCmdMode SelectionMode
        {
            get { return Global.GetSelectionCmdMode(); }
        }
        
        public WpfSelectionFiltersWindow()
        {
            InitializeComponent();

            // The start position comes from the UI callback rather than from the window's own
            // layout.
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
        }

        /// <summary>
        /// The edge handlers down to KeepPartial each overwrite the single EdgeFilter value, so
        /// only the most recently clicked edge filter stays in effect.
        /// </summary>
        void KeepCoplanar(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.EdgeFilter = EdgeSelectionFilter.KeepCoplanarEdges;
        }

        void RemoveCoplanar(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.EdgeFilter = EdgeSelectionFilter.RemoveCoplanarEdges;
        }

        void KeepAll(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.EdgeFilter = EdgeSelectionFilter.KeepAllCreaseEdges;
        }

        void KeepFull(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.EdgeFilter = EdgeSelectionFilter.KeepFullCreaseEdges;
        }

        void KeepPartial(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.EdgeFilter = EdgeSelectionFilter.KeepPartialCreaseEdges;
        }

        /// <summary>
        /// The face handlers share one FaceFilter value the same way, and the last one clicked
        /// wins.
        /// </summary>
        void KeepQuads(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.FaceFilter = FaceSelectionFilter.KeepQuads;
        }

        void KeepNonQuads(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.FaceFilter = FaceSelectionFilter.KeepNonQuads;
        }

        void KeepMoreThan5Sided(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.FaceFilter = FaceSelectionFilter.KeepMoreThan5Sided;
        }

        void KeepWithOpenEdges(object sender, RoutedEventArgs e)
        {
            if (null != SelectionMode)
                SelectionMode.FaceFilter = FaceSelectionFilter.KeepWithOpenEdges;
        }

        void SelectWithinBoundary(object sender, RoutedEventArgs e)
        {
            // Only subdivision objects are handled; with any other editing object, or none, the
            // click is ignored.
            VPGASubDObject subD = Global.CurrentEditingObject as VPGASubDObject;

            if (subD == null)
                return;

            // The cast expects the current selection to be a face selection; any other selection type
            // makes it null and the click does nothing. An empty selection leaves the set empty, so
            // every face ends up deselected.
            var faceSelection = subD.SubDExec.CurrentSelection as PolyFaceSelection;
            if (faceSelection == null)
                return;
            var faces = faceSelection.GetSelectedFaces();

            // For example, selected faces with material IDs 2, 2 and 5 give the set {2, 5}. Every
            // control-mesh face with ID 2 or 5 is then selected.
            HashSet<int> materialIds = new HashSet<int>();

            foreach (var face in faces)
            {
                int mtId = face.MaterialID;
                if (!materialIds.Contains(mtId))
                    materialIds.Add(mtId);
            } // foreach

            // The material IDs are gathered before this call, so the original selection has
            // already been read when it is cleared.
            subD.SubDExec.ClearSelection();
            // New faces are added by UniqueId through SubDExec.CurrentSelection, read again after
            // the clear, not through the earlier faceSelection variable.
            foreach (var face in subD.SubDExec.ControlMesh.GetPolyFaces())
            {
                int mtId = face.MaterialID;
                if (materialIds.Contains(mtId))
                    subD.SubDExec.CurrentSelection.Add(face.UniqueId);
            } // foreach

            // Invalidating the sub-object selection before repainting lets the views draw the new
            // selection.
            subD.Invalidate(ValidationTypes.SubObjectSelection);
            Global.RepaintAllViews();
        }

        void OnClosing(object sender, WindowClosingEventArgs e)
        {
            GlobalCore.UICallback.SelectionFiltersWindow = null;
        }
    }
}
