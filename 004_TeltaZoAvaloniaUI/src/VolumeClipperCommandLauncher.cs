using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Starts the Volume Clipper command: a new clipper in the active part, aimed at the selected
    /// objects, edited in its own command mode. Cancelling the mode drops the new clipper.
    /// </summary>
    public static class VolumeClipperCommandLauncher
    {
        /// <summary>
        /// A clipper needs an open document with an active part to hold it.
        /// </summary>
        public static bool CanStart =>
            Global.OpenContext is { IsDisposed: false } context && context.ActivePart != null;

        public static void Start()
        {
            if (!CanStart)
                return;
            PlatformContext context = Global.OpenContext;
            // Any mode in progress ends first, so the clipper mode sits on the base mode.
            Global.CommandModeController.ClearCommandStack();
            using (IwTArray<AbsGeometricObject> selected = context.ObjectExec.GetSelectedGeometryObjects())
            {
                var command = (CreateVolumeClipperCmd)context.VolumeClippers.CreateClipper().Parent;
                // The selected objects become the targets, and the clipper is sized to their bounds.
                command.InitializeTargets(selected);
                Global.CommandModeController.PushCommandMode(new VolumeClipperCommandMode(command, false));
            }
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }
    }
}
