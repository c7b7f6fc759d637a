/*
 * A long-backed flag set in which each member from WireGraphics to StatusBarString is a distinct
 * bit, so values combine with OR and are tested with AND.
 */
namespace Teltazo.VPGAGraphManager
{
    using System;

    [Flags]
    public enum ValidationTypes : long
    {
        /// <summary>
        /// Equals 0x7FFFF minus 0x20, so it holds every single-bit member except Incremental.
        /// </summary>
        All = 524255L,
        /// <summary>
        /// Removing these bits leaves wire, mesh, crosshatch and the eight bits from 0x200 through
        /// 0x10000, which total 130579.
        /// </summary>
        AllGraphics = All & ~(
            BrepGraphicsCache | 
            StatusBarString | 
            Shader | ForceJoinAndUpdateMesh |
            SubObjectSelection | ForceFullGraphicsUpdate |
            Incremental | Geometry),
        None = 0,
        WireGraphics = 1,
        MeshGraphics = 2,
        Geometry = 4,
        Shader = 8,
        CrosshatchGraphics = 0x10,
        Incremental = 0x20,
        ForceJoinAndUpdateMesh = 0x40,
        SubObjectSelection = 0x80,
        ForceFullGraphicsUpdate = 0x100,
        BrepControlPolygonsGraphics = 0x200,
        NormalsGraphics = 0x400,
        SketchControlPointGraphics = 0x800,
        SketchKnotGraphics = 0x1000,
        PolygonalEdgesGraphics = 0x2000,
        BrepCurveGraphics = 0x4000,
        GraphicAttributes = 0x8000,
        CrossSection = 0x10000,
        BrepGraphicsCache = 0x20000,
        StatusBarString = 0x40000,
    }
}
