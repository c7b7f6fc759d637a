namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>
/// Names of the material operations a diagnostic session records; each member's name is the
/// operation string written to the session and looked up by the replay adapters.
/// </summary>
public enum DiagnosticOperation
{
    MaterialEdit,
    CreateMaterial,
    DeleteMaterials
}
