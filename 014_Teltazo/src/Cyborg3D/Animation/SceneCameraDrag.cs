/*
 * Lets a scene camera be dragged as a link. Start releases pointer capture and runs an Avalonia
 * drag-drop carrying a string built by Data. Resolve turns that string back into a live camera,
 * but only if it belongs to the currently open context.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Animation;

namespace Teltazo.Cyborg3D.Animation;

internal static class SceneCameraDrag
{
    internal static readonly DataFormat<string> Format = DataFormat.CreateStringApplicationFormat("PowerSurfacing.SceneCamera");
    internal static double Distance(Avalonia.Point a, Avalonia.Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
    internal static DataTransfer Data(SceneCamera camera)
    {
        var data = new DataTransfer();
        // The payload is the owner and camera GUIDs in D form, joined by a slash, where the owner
        // is the camera's grandparent. A missing parent leaves the owner part empty, and Resolve
        // rejects that.
        data.Add(DataTransferItem.Create(Format, $"{camera.Parent?.Parent?.UniqueGUID:D}/{camera.UniqueGUID:D}"));
        return data;
    }

    internal static SceneCamera? Resolve(IDataTransfer? data)
    {
        // Drops from another context, malformed text, and disposed or missing cameras all resolve
        // to null.
        var parts = data?.TryGetValue(Format)?.Split('/');
        if (Global.OpenContext is not { IsDisposed: false } context || parts is not { Length: 2 }
            || !Guid.TryParse(parts[0], out var owner) || owner != context.UniqueGUID || !Guid.TryParse(parts[1], out var id))
            return null;
        return context.CameraContainer.Cameras.FirstOrDefault(c => c.UniqueGUID == id && !c.IsDisposed);
    }

    internal static async Task Start(PointerPressedEventArgs press, SceneCamera? camera)
    {
        if (camera is null || camera.IsDisposed)
            return;
        press.Pointer.Capture(null);
        // The transfer is disposed when the awaited drag finishes or throws.
        using var data = Data(camera);
        await DragDrop.DoDragDropAsync(press, data, DragDropEffects.Link);
    }
}
