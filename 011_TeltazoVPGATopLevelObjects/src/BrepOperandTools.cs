/*
 * Lets a BRep command take an existing geometric object as its operand, and saves or restores the
 * face or edge selection on that operand. InitializeResult checks that the input has a BRep and
 * belongs to the command's part, then registers it as input. It builds a hidden result that
 * inherits the input's attributes, appearance and transform, and moves the command right after the
 * input's command. CreateSelectionGroup stores the current selection in a group keyed by the
 * input's GUID, which RestoreSelection later reads back into the executive.
 */
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects;

public static class BrepOperandTools
{
    public static void InitializeResult(
        AbstractTopLevelBrepCommand command,
        AbsGeometricObject input,
        bool consume)
    {
        VPGABrepObject? inputDefinition = AssemblyTransforms.BrepDefinition(input);
        // Rejects inputs with no BRep, inputs whose parent is not a top-level command, and inputs
        // from a different part.
        if (inputDefinition?.Brep == null || input.Parent is not AbstractTopLevelCommand inputCommand
            || inputCommand.OwningPart != command.OwningPart)
            throw new ArgumentException("Select a BRep in the operation's part history.", nameof(input));

        if (consume)
            command.AddNamedInput(input, "ConsumedObject");
        else
            command.AddInput(input);

        VPGARealBrepObject result = new(command);
        inputDefinition.CopyAttributesTo(result);
        // When the input is not its own definition, its own attributes are copied after the
        // definition's.
        if (!ReferenceEquals(inputDefinition, input))
            input.CopyAttributesTo(result);
        result.CopyBooleanAppearanceFrom(input);
        result.LocalTransformMatrix = input.LocalTransformMatrix;
        result.IsNodeVisible = false;

        PartHistoryContainer owningPart = command.OwningPart;
        // Reordering happens only when the input's command sits directly under the owning part;
        // removing and reinserting places this command immediately after it.
        if (ReferenceEquals(inputCommand.Parent, owningPart))
        {
            owningPart.RemoveChild(command);
            owningPart.InsertChildAfter(command, inputCommand);
        }
    }

    public static IwSelectionGroup CreateSelectionGroup(
        AbsGeometricObject input,
        bool facesOnly = false)
    {
        IwSelectionGroup group = new(input.UniqueGUID);
        var brep = AssemblyTransforms.BrepDefinition(input)?.Brep;
        var selection = input.AbsExecutive?.CurrentSelection;
        if (brep == null)
            return group;

        // A face selection is used first; an edge selection is used only when facesOnly is false.
        if (selection is SubCommands.FaceSelection facesSelection)
        {
            using var faces = facesSelection.GetSelectedFaces();
            if (faces?.Size > 0)
                brep.AddFacesToSelectionGroup(group, faces);
        }
        else if (!facesOnly && selection is SubCommands.EdgeSelection edgesSelection)
        {
            using var edges = edgesSelection.GetSelectedEdges();
            if (edges?.Size > 0)
                brep.AddEdgesToSelectionGroup(group, edges);
        }
        return group;
    }

    public static void RestoreSelection(AbsGeometricObject input, IwSelectionGroup group)
    {
        var executive = input?.AbsExecutive;
        var brep = AssemblyTransforms.BrepDefinition(input)?.Brep;
        // A group keyed to another object leaves the current selection untouched.
        if (executive == null || brep == null || group?.TopLevelObjectUniqueGUID != input.UniqueGUID)
            return;

        executive.ClearSelection();
        using var faces = brep.GetFacesInSelectionGroup(group);
        using var edges = brep.GetEdgesInSelectionGroup(group);
        // Faces are restored in preference to edges.
        if (faces?.Size > 0)
        {
            var faceSelection = executive.CreateSelection(TopologyType.Face);
            foreach (var (face, _) in faces)
                faceSelection.Add(face.UniqueId, null);
            executive.CurrentSelection = faceSelection;
        }
        else if (edges?.Size > 0)
        {
            var edgeSelection = executive.CreateSelection(TopologyType.Edge);
            foreach (var (edge, _) in edges)
                edgeSelection.Add(edge.UniqueId, null);
            executive.CurrentSelection = edgeSelection;
        }
    }
}
