using Teltazo.SolidsSharp.Brep;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Different types of problems that can be found on a brep describing a SubD Cage
/// </summary>
[TypeConverter(typeof(EnumTypeConverter))]
[PersistedEnum("psiw.solidsharp.applications.subdcageproblem")]
public enum SubDCageProblem
{   // these all are explicit because this type is persisted to a file.
    /// <summary>
    /// Checking everything.
    /// </summary>
    [Description("Check Everything")]
    CheckEveryThing = 0x0,
    /// <summary>
    /// More than 5 sided faces
    /// </summary>
    [Description("More than 5 Sided Faces")]
    MoreThan5SidedFaces = 0x01,
    /// <summary>
    /// non-planar faces
    /// </summary>
    [Description("Concave Faces")]
    ConcaveFaces = 0x02,
    /// <summary>
    /// Overlapping Faces
    /// </summary>
    [Description("Overlapping Faces")]
    OverlappingFaces = 0x03,
    /// <summary>
    /// zero length edges
    /// </summary>
    [Description("Zero Length Edges")]
    ZeroLengthEdges = 0x04,
    /// <summary>
    /// very short edges
    /// </summary>
    [Description("Very Short Edges")]
    VeryShortEdges = 0x05,
    /// <summary>
    /// twisted faces
    /// </summary>
    [Description("Twisted Faces")]
    TwistedFaces = 0x06,
    /// <summary>
    /// Very small faces
    /// </summary>
    [Description("Very Small Faces")]
    VerySmallFaces = 0x07,
    /// <summary>
    /// Triangles
    /// </summary>
    [Description("Triangles")]
    Triangles = 0x08,
    /// <summary>
    /// Open edges
    /// </summary>
    [Description("Open Edges")]
    OpenEdges = 0x09,
    /// <summary>
    /// Sharp edges
    /// </summary>
    [Description("Sharp Edges")]
    SharpEdges = 0x0A,
    /// <summary>
    /// High Valence Vertices
    /// </summary>
    [Description("High Valence Vertices")]
    HighValenceVertices = 0x0B,
    /// <summary>
    /// No geometry
    /// </summary>
    [Description("No Geometry")]
    NoGeometry = 0x0C
};
