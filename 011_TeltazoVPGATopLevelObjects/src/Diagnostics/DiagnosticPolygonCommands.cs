using System;
using System.Linq;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

/// <summary>Public adapter for recording and replaying polygon subobject commands.</summary>
public static class DiagnosticPolygonCommands
{
    /// <summary>Registers a polygon command for replay.</summary>
    public static void Register<T>(Func<AbstractExecutive, T> create) where T : AbstractSubObjectCommand
        => DiagnosticSubDCodec.Register(create);

    /// <summary>Captures the active polygon selection as prerequisite data.</summary>
    public static DiagnosticSubDData CaptureSelection(AbstractExecutive exec)
    {
        // With no active selection every field falls back to empty: type 0, no ids, soft selection
        // off, zero rings, objects 0 and the identity transform.
        var selection = exec.CurrentSelection;
        // The transform goes through the sketch codec's JSON text and back into a plain double
        // array, so it is stored in the same numeric form the codec writes.
        return new DiagnosticSubDData
        {
            Inputs = new DiagnosticSketchData
            {
                SelectionType = (int?)selection?.SelectionType ?? 0,
                Selection = selection?.GetSelectedIds().ToArray() ?? Array.Empty<int>()
            },
            SoftSelection = selection?.SoftSelectionEnabled ?? false,
            SoftSelectionRings = selection?.SoftSelectionRings ?? 0,
            FirstSelected = selection?.FirstObjectSelected ?? 0,
            SecondSelected = selection?.SecondObjectSelected ?? 0,
            SelectionTransform = System.Text.Json.JsonSerializer.Deserialize<double[]>(DiagnosticSketchCodec.Encode(selection?.FirstObjectTransform ?? IwAxis2Placement.Identity))
        };
    }
    /// <summary>Installs a captured polygon selection as a replay prerequisite.</summary>
    public static void RestoreSelection(AbstractExecutive exec, DiagnosticSubDData selection) => DiagnosticSubDCodec.RestoreSelection(exec, selection);
}
