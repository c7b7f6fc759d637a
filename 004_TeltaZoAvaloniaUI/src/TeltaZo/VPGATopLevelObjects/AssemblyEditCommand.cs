/*
 * Gathers the settings for one assembly edit and applies it when Commit is called. The constructor
 * copies the selection into an array and sets the defaults. Operation, AssemblyName, Destination
 * and Message are read and written through GetValue and SetValue. Destinations offers the scene
 * root plus every nested assembly, each keyed by its occurrence path. Commit turns the chosen key
 * back into a node and hands everything to AssemblyEditing.Execute.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.AvaloniaUI;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Teltazo.VPGATopLevelObjects;

public sealed class AssemblyEditCommand : AbstractTopLevelCommand
{
    private readonly PlatformContext context;
    private readonly GraphNode[] selected;

    public AssemblyEditCommand(
        PlatformContext context,
        IEnumerable<GraphNode> selected,
        AssemblyEditOperation operation) : base(null)
    {
        this.context = context;
        // Copying to an array fixes the selection now, so later changes to the caller's sequence
        // cannot alter what Commit acts on.
        this.selected = selected.ToArray();
        Operation = operation;
        AssemblyName = "Assembly";
        Destination = "";
        Message = "Accept applies the assembly edit. World placements are preserved; copies share independent definitions.";
    }

    [Param(Title = "Operation", Default = AssemblyEditOperation.Create)]
    public AssemblyEditOperation Operation
    {
        get => GetValue<AssemblyEditOperation>(nameof(Operation));
        set => SetValue(nameof(Operation), value, true);
    }

    [Param(Title = "New assembly name", Default = "Assembly")]
    public string AssemblyName
    {
        get => GetValue<string>(nameof(AssemblyName));
        set => SetValue(nameof(AssemblyName), value ?? "");
    }

    [Param(Title = "Destination", Default = "",
            ToolTip = "Used by Create, Reparent and Copy Instance. Other operations act on the selected rows.")]
    [ParameterChoices(nameof(Destinations))]
    public string Destination
    {
        get => GetValue<string>(nameof(Destination));
        // Null becomes empty, so the Length test in Commit never sees null.
        set => SetValue(nameof(Destination), value ?? "");
    }

    [Param(Title = "Status", Default = "", ControlFlags = ParameterControlTypes.ReadOnly)]
    public string Message
    {
        get => GetValue<string>(nameof(Message));
        set => SetValue(nameof(Message), value ?? "");
    }

    public IReadOnlyList<ParameterChoice> Destinations
        => new[] { new ParameterChoice("", "Scene root") }.Concat(
            context.GraphicObjContainer.GetChildrenRecursive<VPGAAssemblyObject>()
                .Select(a => new ParameterChoice(a.OccurrencePath.ToString(), PathName(a))))
            .ToArray();

    private static string PathName(GraphNode node)
    {
        // The node is expected to have a parent, because the null-forgiving access would throw on
        // a root node.
        var siblings = node.Parent!.GetChildren()
            .OfType<VPGAAssemblyObject>().Where(n => n.Name == node.Name).ToList();
        // Repeated sibling names get a 1-based index. For example, two assemblies named "Arm" show
        // as "Arm (1)" and "Arm (2)". Recursion then prefixes ancestor assemblies, as in "Base /
        // Arm (2)".
        var name = siblings.Count > 1 ? node.Name + " (" + (siblings.IndexOf((VPGAAssemblyObject)node) + 1) + ")" : node.Name;
        return node.Parent is VPGAAssemblyObject a ? PathName(a) + " / " + name : name;
    }

    public VPGAAssemblyObject Commit()
    {
        GraphNode destination = context.GraphicObjContainer;
        // An empty Destination keeps the scene container. Any other key must resolve to an
        // existing node, or Commit throws before editing.
        if (Destination.Length > 0)
        {
            destination = AssemblyObjectPath.Parse(Destination).Resolve(context)
                ?? throw new InvalidOperationException("Choose an existing destination.");
        }

        return AssemblyEditing.Execute(context, Operation, selected, destination, AssemblyName);
    }

    public override string GetTypeName() => "Edit Assembly";
    public override Uri GetURI() => new("avares://PowerSurfacingStudio/Resources/S_TransformObjects_32.png");
    /// <summary>
    /// Returns NoChange because the actual edit happens only through Commit.
    /// </summary>
    protected override GeomCommandExecutionResult ExecuteInternal() => GeomCommandExecutionResult.NoChange;
}
