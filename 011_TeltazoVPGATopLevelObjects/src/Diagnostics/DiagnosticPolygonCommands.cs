using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Teltazo.SolidsSharp.Polygon;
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

    /// <summary>The built-in Sub-D command catalog, by exact type name.</summary>
    public static IReadOnlyDictionary<string, Type> SubDCommands => DiagnosticSubDCodec.Commands;

    /// <summary>Creates a cataloged command on the executive without sending it.</summary>
    public static AbstractSubObjectCommand CreateSubDCommand(string name, AbstractExecutive exec) => DiagnosticSubDCodec.Create(name, exec);

    /// <summary>A command's parameters and input fields, read from its type.</summary>
    public static object DescribeSubDCommand(string commandId) => DiagnosticSubDCodec.Describe(commandId);

    /// <summary>A command's current input fields, in the form <see cref="SetSubDInputs"/> takes back.</summary>
    public static JsonElement CaptureSubDInputFields(AbstractSubObjectCommand command) => DiagnosticSubDCodec.CaptureFields(command);

    /// <summary>Sets the named parameters and input fields; absent objects change nothing.</summary>
    public static void SetSubDInputs(AbstractSubObjectCommand command, JsonElement parameters, JsonElement fields) => DiagnosticSubDCodec.SetInputs(command, parameters, fields);

    /// <summary>
    /// Only an unknown command is refused here; a selection the command cannot use makes the
    /// command itself report an error when it runs.
    /// </summary>
    public static void ValidateSubDSelection(string commandId, AbstractTopologySelection selection)
    {
        if (!DiagnosticSubDCodec.Commands.ContainsKey(commandId)) throw new ArgumentException("Unknown Sub-D command: " + commandId);
    }

    /// <summary>The Sub-D crease and style attributes on the control mesh's faces, edges and vertices, by element id.</summary>
    public static object CaptureSubDAttributes(VPGASubDObject body)
    {
        var mesh = body.SubDExec.ControlMesh;
        using var faces = mesh.GetPolyFaces();
        using var edges = mesh.GetPolyEdges();
        using var vertices = mesh.GetPolyVertices();
        return new
        {
            faces = faces.Select(f => (Id: f.UniqueId, Attr: f.GetSubDAttribute())).Where(f => f.Attr != null)
                .Select(f => new { id = f.Id, style = f.Attr.Style.ToString(), cutOutLevel = f.Attr.CutOutLevel, filletMagnitudeType = f.Attr.FilletMagnitudeType.ToString(), filletOffsetDistance = f.Attr.FilletOffsetDistance }).ToArray(),
            edges = edges.Select(e => (Id: e.UniqueId, Attr: e.GetSubDAttribute())).Where(e => e.Attr != null)
                .Select(e => new { id = e.Id, style = e.Attr.Style.ToString(), cutOutLevel = e.Attr.CutOutLevel, creaseStrength = e.Attr.CreaseStrength }).ToArray(),
            vertices = vertices.Select(v => (Id: v.UniqueId, Attr: v.GetSubDAttribute())).Where(v => v.Attr != null)
                .Select(v => new { id = v.Id, creaseStrength = v.Attr.CreaseStrength }).ToArray()
        };
    }
}
