namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration that defines the bit field for marking validation
//   flags on a node.
//   IW_VALIDATE_WIRE_GRAPHICS is used to indicate that object's wireframe
//     images are out of date and should be updated.
//   IW_VALIDATE_MESH_GRAPHICS is used to indicate that object's mesh
//     images are out of date and should be regenerated and the mesh rendered.
//   IW_VALIDATE_GEOMETRY is used to indicate that object's compressed data are out
//     of date and should be updated.
//   IW_VALIDATE_SHADER_PARAMETERS is used to indicate that the parameters passed to
//     the visualization shaders need to be updated.
//   IW_VALIDATE_CROSSHATCH_GRAPHICS is used to indicate that the parameters passed to
//     the visualization shaders need to be updated.
//   IW_VALIDATE_INCREMENTAL
//   IW_VALIDATE_JOIN_AND_UPDATE_MESH is used to indicate that the Join mode is
//     enabled but the edges should be rejoined.  This occurs when moving the
//     top level object with the Edit Control Point after an explicit op of one surface.
//   IW_VALIDATE_SUB_OBJECT_SELECTION is used to indicate that the subobject
//     selection tags need to be updated because a node has had new input parameters
//     installed.
//   IW_VALIDATE_FORCE_FULL_GRAPHICS_UPDATE is used to force a full update without
//     evaluation.
//   IW_VALIDATE_ALL_GRAPHICS is used to update all the graphics."
[Flags]
[PersistedEnum("psiw.solidsharp.core.validationtypes")]
public enum ValidationTypes : long
{
    /// <summary>
    /// Stored as a long; bits 0 to 21 are defined.
    /// </summary>
    None = 0,
    WireGraphics = 1L << 0,
    MeshGraphics = 1L << 1,
    Geometry = 1L << 2,
    Shader = 1L << 3,
    CrosshatchGraphics = 1L << 4,
    /// <summary>
    /// Incremental is in neither AllGraphics nor All, so it must be set on its own.
    /// </summary>
    Incremental = 1L << 5,
    ForceJoinAndUpdateMesh = 1L << 6,
    SubObjectSelection = 1L << 7,
    ForceFullGraphicsUpdate = 1L << 8,
    BrepControlPolygonsGraphics = 1L << 9,
    NormalsGraphics = 1L << 10,
    SketchControlPointGraphics = 1L << 11,
    SketchKnotGraphics = 1L << 12,
    PolygonalEdgesGraphics = 1L << 13,
    BrepCurveGraphics = 1L << 14,
    GraphicAttributes = 1L << 15,
    CrossSection = 1L << 16,
    BrepGraphicsCache = 1L << 17,
    /// <summary>
    /// StatusBarString is in All but not in AllGraphics.
    /// </summary>
    StatusBarString = 1L << 18,
    /// <summary>
    /// SketchConstraints is in neither AllGraphics nor All, so validating All does not cover it.
    /// </summary>
    SketchConstraints = 1L << 19,
    SilhouetteCurvesGraphics = 1L << 20,
    CommandTagCache = 1L << 21,
    /// <summary>
    /// AllGraphics holds the graphics bits only; it has no Geometry, Shader, join, selection or
    /// full-update bits. A new graphics bit must be added here too.
    /// </summary>
    AllGraphics = WireGraphics | MeshGraphics | CrosshatchGraphics | GraphicAttributes
                  | BrepControlPolygonsGraphics | NormalsGraphics
                  | SketchControlPointGraphics | SketchKnotGraphics | PolygonalEdgesGraphics
                  | BrepCurveGraphics | CrossSection | BrepGraphicsCache | SilhouetteCurvesGraphics,
    /// <summary>
    /// All adds the non-graphics bits, but leaves out Incremental and SketchConstraints.
    /// </summary>
    All = AllGraphics | Geometry | Shader | ForceJoinAndUpdateMesh | SubObjectSelection
          | ForceFullGraphicsUpdate | StatusBarString
}
