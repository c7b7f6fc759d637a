/*
 * Registers factories for Brep-based script commands with DiagnosticTopLevelJournal, each factory
 * building a command from its parent GraphNode. A module initializer runs this registration, along
 * with the mesh and object registrations, before the assembly's code is first used. A flag makes
 * repeated Initialize calls do nothing. Most Brep operations go through RegisterOperation, which
 * makes sure the factory's command has a ResultingPartBrep and attaches PrepareOperation as the
 * second callback. Trailing strings passed to Register name execution caches of the command type.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes;

public static class DiagnosticBrepCommands
{
    private static bool initialized;

    public static void Initialize()
    {
        if (initialized)
            return;

        // The flag is set before the registrations run, so a call made while registering returns
        // at once.
        initialized = true;

        DiagnosticTopLevelJournal.Register<CreateBrepBoxCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<CreateBrepSphereCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<CreateBrepCylinderCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<CreateBrepConeCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<CreateBrepTorusCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<ExtrudeSketchCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<ExtrudeCutCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<RevolveSketchCmd>(
            p => new(p),
            "RevolveSketchCmd.m_revolveSketchOperation");
        DiagnosticTopLevelJournal.Register<LoftCurvesCmd>(
            p => WithResult(new LoftCurvesCmd(p)),
            "LoftCurvesCmd.m_loftCurvesOperation");
        RegisterOperation<BrepBooleanCmd>(
            p => new BrepBooleanCmd(Part(p)),
            "BrepBooleanCmd.m_savedBooleanHistory");
        RegisterOperation<BrepCutterCmd>(p => new BrepCutterCmd(Part(p)));
        // Fillet is registered directly so its callback can do more after PrepareOperation. When
        // the external selection holds at least one group, the fillet sets are rebuilt from it. A
        // null ExternalSelection makes the comparison false and skips this step.
        DiagnosticTopLevelJournal.Register<BrepFilletCmd>(
            p => WithResult(new BrepFilletCmd(Part(p))),
            (BrepFilletCmd command, bool isNew) =>
            {
                PrepareOperation(command, isNew);
                if (command.ExternalSelection?.SelectionGroups.Size > 0)
                    command.UpdateAllFilletSetsFromExternalSelection();
            },
            "BrepFilletCmd.m_savedFilletSets");
        RegisterOperation<BrepShellCmd>(p => new BrepShellCmd(Part(p)));
        RegisterOperation<BrepThickenCmd>(p => new BrepThickenCmd(Part(p)));
        RegisterOperation<PowerShellCmd>(
            p => new PowerShellCmd(Part(p)),
            "PowerShellCmd.LastRunResults");
        RegisterOperation<PowerThickenCmd>(
            p => new PowerThickenCmd(Part(p)),
            "PowerThickenCmd.LastRunResults");
        RegisterOperation<ExtractFacesOfBrepCmd>(p => new ExtractFacesOfBrepCmd(Part(p)));
        RegisterOperation<DeleteFacesOfBrepCmd>(p => new DeleteFacesOfBrepCmd(Part(p)));
        RegisterOperation<BrepTrimAndSewCmd>(p => new BrepTrimAndSewCmd(Part(p)));
        DiagnosticTopLevelJournal.Register<ExtractBrepCurvesCmd>(p => new(p));
        RegisterOperation<LinearPatternCmd>(p => new LinearPatternCmd(Part(p)));
        RegisterOperation<RotationalPatternCmd>(p => new RotationalPatternCmd(Part(p)));
        RegisterOperation<CurvePatternCmd>(p => new CurvePatternCmd(Part(p)));
        DiagnosticTopLevelJournal.Register<CreateConstructionLineCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<EditableConstructionPlaneCmd>(p => new(p));
        DiagnosticTopLevelJournal.Register<TextureMappingCmd>(p => new TextureMappingCmd(Part(p)));
    }

    /// <summary>
    /// Because `as` yields null for a null parent or any other node type, both cases throw
    /// InvalidDataException.
    /// </summary>
    private static PartHistoryContainer Part(GraphNode parent)
    {
        return parent as PartHistoryContainer
            ?? throw new InvalidDataException(
                "A Brep script command requires a Part History container.");
    }

    /// <summary>
    /// Combines the given factory with WithResult and PrepareOperation, passing on any cache names.
    /// The constraint limits this to AbstractTopLevelBrepCommand types.
    /// </summary>
    private static void RegisterOperation<T>(
        Func<GraphNode, T> create,params string[] executionCaches)
        where T : AbstractTopLevelBrepCommand
    {
        DiagnosticTopLevelJournal.Register<T>(
            parent => WithResult(create(parent)),
            PrepareOperation,
            executionCaches);
    }

    /// <summary>
    /// Only new commands take over attributes, and only from the first input geometry object. With
    /// no inputs, FirstOrDefault gives null and nothing moves.
    /// </summary>
    private static void PrepareOperation(
        AbstractTopLevelBrepCommand command, bool isNew)
    {
        if (isNew)
        {
            command.GetInputGeometryObjects().FirstOrDefault()
                ?.MoveAttributesTo(command.ResultingPartBrep);
        }
    }

    /// <summary>
    /// Constructs a VPGARealBrepObject from the command only when ResultingPartBrep is null, so an
    /// existing result is left as it is. The object is not stored here, and the same command is
    /// returned.
    /// </summary>
    private static T WithResult<T>(T command) where T : AbstractTopLevelBrepCommand
    {
        if (command.ResultingPartBrep is null)
            new VPGARealBrepObject(command);
        return command;
    }
}

internal static class DiagnosticCommandRegistration
{
    /// <summary>
    /// ModuleInitializer makes the runtime call this method once, before other code in the module
    /// runs.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        DiagnosticBrepCommands.Initialize();
        DiagnosticMeshCommands.Initialize();
        DiagnosticObjectCommands.Initialize();
    }
}
