/*
 * Nested helper types for the material viewer window. One is an immutable record that bundles a
 * drop position with its viewport, target geometry, face and transform arrays. Two are small
 * holders: one pairs a material with a variant string, the other groups a material with the
 * visuals that show it. The last is a command that undoes the history node selected in the
 * material tree and then refreshes the window and all views.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using System.Text.Json;
using ActiproSoftware.UI.Avalonia.Controls.Docking;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGATopLevelObjects;
using System.Windows.Input;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Interaction logic for MaterialViewer.xaml
    /// </summary>
    public partial class MaterialViewer : ToolWindow
    {
        /// <summary>
        /// Positional record, so two previews compare equal only when every component matches; for
        /// the arrays this means the same array instances, not equal contents.
        /// </summary>
        private sealed record MaterialDropPreview(
            string Identifier,
            int X,
            int Y,
            TopologyType Filter,
            PlatformContext Context,
            Viewport View,
            AbsGeometricObject Target,
            IIdentifiable Face,
            double[] ViewTransform,
            double[] TargetTransform,
            float[] Projection);

        private sealed class MaterialLibraryChoice
        {
            public IwMaterial Source { get; init; }
            public string Variant { get; init; }
        }

        /// <summary>
        /// Constructor-only, get-only properties keep a material tied to one set of visuals for the
        /// thumbnail's lifetime.
        /// </summary>
        private sealed class MaterialThumbnail
        {
            public MaterialThumbnail(IwMaterial material, Border border, Border previewBorder, Image image, TextBlock label)
            {
                Material = material;
                Border = border;
                PreviewBorder = previewBorder;
                Image = image;
                Label = label;
            }

            public IwMaterial Material { get; }
            public Border Border { get; }
            public Border PreviewBorder { get; }
            public Image Image { get; }
            public TextBlock Label { get; }
        }

        public class DeleteTheCommand : ICommand
        {
            MaterialViewer m_historyCommand;
            public DeleteTheCommand(MaterialViewer command)
            {
                m_historyCommand = command;
            }

            /// <summary>
            /// All three conditions must hold: a controller exists, it is in object-selection mode,
            /// and the tree has a selection.
            /// </summary>
            public bool CanExecute(object? parameter)
            {
                if (Global.CommandModeController == null)
                {
                    return false;
                }
                if (!(Global.CommandModeController.CurrentCommandMode is ObjectSelectionCommandMode))
                {
                    return false;
                }
                if (m_historyCommand.myMaterialTree.SelectedItem == null)
                {
                    return false;
                }
                return true;
            }

            public void Execute(object? parameter)
            {
                // The command runs only when the node mapped from the selected tree item is a
                // top-level command; for any other node it does nothing.
                if (m_historyCommand.GetNodeFromTVItem(m_historyCommand.myMaterialTree.SelectedItem as TreeViewItem) is AbstractTopLevelCommand command)
                {
                    // The command is rolled back before it is disposed, then the container is
                    // rebuilt, and the views are repainted last.
                    command.RollBack();
                    command.Dispose();
                    m_historyCommand.ResetContainer();
                    Global.RepaintAllViews();
                }
            }

            /// <summary>
            /// Add and remove go straight to RequerySuggested, so this command raises no change
            /// events of its own.
            /// </summary>
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
