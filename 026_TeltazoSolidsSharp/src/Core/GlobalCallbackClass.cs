using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Sketch;
using System;
using System.IO;

namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// Callback used by lower layer to call all classes needing, but lower level can't know
/// </summary>
public abstract class GlobalCallbackClass
{
    /// <summary>
    /// These members are implemented by the user interface layer, and lower layers call them
    /// through GlobalLibrary.GlobalCallback.
    /// </summary>
    public abstract void AddTextureFromHDRI(object hdriImage, bool recomputeDiffuseMap, bool recomputeSpecularMape);
    /// <summary>
    /// The IDisposable that is returned belongs to the caller; width and height are the texture's
    /// size.
    /// </summary>
    public abstract IDisposable AddTextureFromStream(
        MemoryStream memStream,
        out int width,
        out int height);
    public abstract IwCamera GetCopyOfActiveViewportCamera();
    public abstract Object GetDisplayStateOfActiveObject();
    public abstract IwBrep GetWorldSpaceGeometryCopyFromUniqueID(Guid uniqueIdOfObject);
    public abstract IwTArray<Object> CreateGraphicalObjects(IwTArray<Object> baseLevelObjects);
    public abstract SolverResultFlag SketchLoadConstraintsAndSolve(IwSketch sketch);
}

/// <summary>
/// Globals Library
/// </summary>
[CLSCompliant(false)]
public static class GlobalLibrary
{
    /// <summary>
    /// This stays null until the user interface layer assigns it, so calls made before then fail.
    /// </summary>
    static public GlobalCallbackClass GlobalCallback { get; set; }
}
