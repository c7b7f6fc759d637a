/*
 * Shows the axis ranges of the vertices selected in the currently edited subdivision object, and
 * lets the user move every selected vertex to one coordinate on one axis. The constructor hooks
 * UpdateSelection and UpdateGeometry to that object's selection and mesh events. It keeps the
 * object in a field so the closing handler unhooks from the same object even if the current
 * editing object changes later. UpdateSelection refills the range labels and seeds the input
 * boxes. Each apply button builds per-vertex offsets, sends them as one move command, then
 * re-places the gizmo and repaints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfVertexEditorWindow : ApplicationWindow
    {
        public WpfVertexEditorWindow()
        {
            InitializeComponent();

            // Kept so VertexEditor_Closing detaches from this instance rather than from whatever
            // SubD returns at close time.
            m_subscribedSubD = SubD;
            SubD.SubDExec.SelectionChanged += UpdateSelection;
            // Fills the labels and boxes with the selection that exists when the window opens.
            UpdateSelection();

            SubD.SubDExec.MeshModified += UpdateGeometry;

            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
        }

        /// <summary>
        /// Re-read on every access; it is null when the current editing object is not a
        /// VPGASubDObject.
        /// </summary>
        VPGASubDObject SubD => Global.CurrentEditingObject as VPGASubDObject;

        private readonly VPGASubDObject m_subscribedSubD;

        public void UpdateGeometry(GeomOperationTypes opType)
        {
            // Either flag means vertex positions or the vertex set may have changed; other
            // operation types leave the display untouched.
            if ((opType & GeomOperationTypes.Geometry) > 0 ||
                                (opType & GeomOperationTypes.Topology) > 0)
            {
                UpdateSelection();
            }
        }

        private void VertexEditor_Closing(object sender, WindowClosingEventArgs e)
        {
            m_subscribedSubD.SubDExec.SelectionChanged -= UpdateSelection;
            m_subscribedSubD.SubDExec.MeshModified -= UpdateGeometry;
        }

        /// <summary>
        /// Rebuilt from the current selection on every read, including each loop pass in
        /// MoveVertices; it is an empty array when nothing is selected.
        /// </summary>
        private IwTArray<IwPolyVertex> m_selection
        {
            get
            {
                var sel = SubD.SubDExec.CurrentSelection;
                if (sel != null)
                    return sel.GetPolyVertices();
                else
                    return new IwTArray<IwPolyVertex>();
            }
        }

        private string CreateRangeString(double min, double max)
        {
            string str;
            // Values within 1e-12 count as one. For example, min and max both 1.004 give "[ 1 ]",
            // while 0.5 and 2.346 give "[ 0.5 to 2.35 ]".
            if (Math.Abs(min - max) > 1e-12)
                str = "[ " + Math.Round(min, 2) + " to " + Math.Round(max, 2) + " ]";
            else
                str = "[ " + Math.Round(min, 2) + " ]";
            return str;
        }

        public void UpdateSelection()
        {
            // With no selection the labels read zero and the boxes keep their previous values.
            if (m_selection.Size == 0)
            {
                XRangeLabel.Content = "[ 0 ]";
                YRangeLabel.Content = "[ 0 ]";
                ZRangeLabel.Content = "[ 0 ]";
                return;
            }
            var extents = new IwExtent3d();
            // Resets the extent so min and max come only from the points added below.
            extents.Init();
            foreach (var v in m_selection)
            {
                extents.AddPoint3d(v.Point);
            }

            XRangeLabel.Content = CreateRangeString(extents.Min.x, extents.Max.x);
            YRangeLabel.Content = CreateRangeString(extents.Min.y, extents.Max.y);
            ZRangeLabel.Content = CreateRangeString(extents.Min.z, extents.Max.z);
            // The boxes start at each axis minimum, so applying without editing moves every vertex
            // to the lowest one on that axis.
            XBox.Value = extents.Min.x;
            YBox.Value = extents.Min.y;
            ZBox.Value = extents.Min.z;
        }

        private void OnApplyXClick(object sender, RoutedEventArgs e)
        {
            MoveVertices(XBox.Value.Value, Teltazo.SolidsSharp.Core.IwAxisType.XAxis);
        }

        private void OnApplyYClick(object sender, RoutedEventArgs e)
        {
            MoveVertices(YBox.Value.Value, Teltazo.SolidsSharp.Core.IwAxisType.YAxis);
        }

        private void OnApplyZClick(object sender, RoutedEventArgs e)
        {
            MoveVertices(ZBox.Value.Value, Teltazo.SolidsSharp.Core.IwAxisType.ZAxis);
        }

        private void MoveVertices(double location, IwAxisType axis)
        {
            var subDObj = Global.CurrentEditingObject as VPGASubDObject;
            if (subDObj == null)
                return;
            var subDExec = subDObj.SubDExec;
            if (subDExec == null)
                return;
            // Maps each vertex's UniqueId to its own offset, so vertices starting at different
            // positions all land on location. For example, location 5 with x values 2 and 7 gives
            // offsets +3 and -2. Dictionary.Add throws on a repeated id.
            var moves = new Dictionary<int, IwVector3d>();
            for (int i = 0; i < m_selection.Size; i++)
            {
                var v = m_selection[i];
                IwVector3d offset;
                if (axis == Teltazo.SolidsSharp.Core.IwAxisType.XAxis)
                {
                    offset = new IwVector3d(location - v.Point.x, 0.0, 0.0);
                }
                else if (axis == Teltazo.SolidsSharp.Core.IwAxisType.YAxis)
                {
                    offset = new IwVector3d(0.0, location - v.Point.y, 0.0);
                }
                else
                {
                    offset = new IwVector3d(0.0, 0.0, location - v.Point.z);
                }
                moves.Add(v.UniqueId, offset);
            }
            // All offsets go out in one command rather than one per vertex.
            var cmd = new TopoMoveVerticesCmd(subDExec, moves);
            cmd.Send();

            // Only in sub-object selection mode is the gizmo re-placed on the moved selection;
            // other modes skip this.
            var subObjMode = subDObj.CommandModeManager.CurrentCommandMode as VPGASubObjectSelectionCmdMode;
            if (subObjMode != null)
                subObjMode.SnapGizmoPlacementToSelection(false, false);

            // Redraws every view so the moved vertices appear.
            Global.RepaintAllViews();
        }
    }
}
