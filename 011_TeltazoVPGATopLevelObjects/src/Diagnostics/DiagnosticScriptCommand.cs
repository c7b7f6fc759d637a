namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Semantic command boundary in a diagnostic session.</summary>
public sealed record DiagnosticScriptCommand(int Number, string Description, long FirstSequence, long LastSequence)
{ public override string ToString() => Number + ". " + Description; }
