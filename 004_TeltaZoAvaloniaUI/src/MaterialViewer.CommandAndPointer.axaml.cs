/*
 * Builds this viewer's delete command on first use, keeps the docking tool window style, clears a
 * tree item's highlight when the pointer leaves, finds the graph node behind a tree item and
 * routes thumbnail presses by mouse button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using System;
using Brushes = Avalonia.Media.Brushes;

namespace Teltazo.AvaloniaUI
{
    public partial class MaterialViewer : ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow
    {
        /// <summary>
        /// Built on first access and then reused, so every caller gets the same command bound to
        /// this viewer.
        /// </summary>
        public DeleteTheCommand DeleteCommand
        {
            get
            {
                if (m_deleteCommand == null)
                    m_deleteCommand = new DeleteTheCommand(this);
                return m_deleteCommand;
            }
        }

        /// <summary>
        /// Returns the base ToolWindow type so this control uses the docking tool window style.
        /// </summary>
        protected override Type StyleKeyOverride
        {
            get { return typeof(ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow); }
        }

        private void tvItem_MouseMove(object sender, PointerEventArgs e)
        {
            TreeViewItem tvItem = (TreeViewItem)sender;
            if (tvItem == null)
                return;

            GraphNode node = GetNodeFromTVItem(tvItem);
        }


        private void tvItem_MouseLeave(object sender, PointerEventArgs e)
        {
            TreeViewItem tvItem = (TreeViewItem)sender;
            if (tvItem == null)
                return;

            GraphNode node = GetNodeFromTVItem(tvItem);
            // Only items that map to a graph node get their background reset to white.
            if (node != null)
                tvItem.Background = Brushes.White;
        }

        GraphNode GetNodeFromTVItem(TreeViewItem itm)
        {
            if (itm == null)
                return null;

            // The node is read from the first entry of the item's resource dictionary, which the
            // code expects to hold a GraphNode.
            var enumr = itm.Resources.GetEnumerator();
            enumr.MoveNext();
            return (GraphNode)enumr.Current.Value;
        }

        private void OnThumbnailPointerPressedRight(object s, PointerPressedEventArgs e)
        {
            // Reads the button state at press time, so only right-button presses reach the
            // right-button handler.
            if (e.GetCurrentPoint(null).Properties.IsRightButtonPressed)
                MaterialThumbnail_PreviewMouseRightButtonDown(s, e);
        }

        private void OnThumbnailPointerPressedLeft(object s, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                MaterialThumbnail_PreviewMouseLeftButtonDown(s, e);
        }
    }
}
