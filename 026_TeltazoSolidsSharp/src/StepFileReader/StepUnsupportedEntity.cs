namespace Teltazo.SolidsSharp.StepFileReader;

/// <summary>A supported STEP entity whose geometric representation can be preserved without implementing its exact geometry yet.</summary>
/// <param name="EntityType">Canonical upper-case STEP entity name.</param>
/// <param name="EntityId">STEP entity identifier.</param>
/// <param name="IsComplexComponent">Whether this component belonged to a complex instance.</param>
public sealed record StepUnsupportedEntity(string EntityType, long EntityId, bool IsComplexComponent);
