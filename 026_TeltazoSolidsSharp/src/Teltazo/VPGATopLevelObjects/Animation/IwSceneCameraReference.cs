using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;

namespace Teltazo.VPGATopLevelObjects.Animation;

/// <summary>
/// Serializable association between a scene camera keyframe and its source armature camera path.
/// </summary>
[Serializable]
[PersistedContract("psiw.scene-camera-reference", 1)]
public sealed class IwSceneCameraReference : GraphNode
{
    /// <summary>
    /// Initializes an empty scene camera reference.
    /// </summary>
    public IwSceneCameraReference() : this(null!) { }

    /// <summary>
    /// Initializes a scene camera reference attached to a parent graph node.
    /// </summary>
    /// <param name="parent">Owning graph node.</param>
    public IwSceneCameraReference(GraphNode parent) : base(parent)
    { Name = "Source scene camera"; }

    /// <summary>
    /// Gets or sets the source scene identifier.
    /// </summary>
    [field: PersistedField(1, "\"00000000-0000-0000-0000-000000000000\"")]
    public Guid DocumentId { get; set; }

    /// <summary>
    /// Gets or sets the source camera identifier.
    /// </summary>
    [field: PersistedField(2, "\"00000000-0000-0000-0000-000000000000\"")]
    public Guid CameraId { get; set; }
}
