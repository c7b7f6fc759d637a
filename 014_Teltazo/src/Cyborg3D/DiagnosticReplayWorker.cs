/*
 * Command-line entry point for headless diagnostic replay. It checks the arguments and initializes
 * Avalonia without starting an application loop. It then installs the replay callbacks, builds a
 * platform context with default materials and runs one of three replay modes. The replay's status
 * string becomes the process exit code. Bad arguments and any exception both give exit code 2.
 */
using System;
using System.Globalization;
using System.Runtime.ExceptionServices;
using Teltazo.CommandModes;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.Cyborg3D;

internal static class DiagnosticReplayWorker
{
    internal const string Argument = "--replay-diagnostic-session";
    internal const string ModelRegressionArgument = "--regress-script-model";
    internal const string CompareModelsArgument = "--compare-script-models";

    /// <summary>
    /// Any unlisted status maps to 1; for example, "IncompleteRecording" returns 4.
    /// </summary>
    internal static int ExitCodeFor(string status) => status switch
    {
        "CoveredStateVerified" or "ReplayCompleted" => 0,
        "StoppedBeforeOperation" => 3,
        "IncompleteRecording" => 4,
        "UnsupportedOperation" or "UnverifiedGeometry" => 5,
        _ => 1,
    };

    internal static int Run(string[] args)
    {
        // The mode comes from args[0]. Any other first argument means a session replay.
        bool modelRegression = args.Length > 0 && args[0] == ModelRegressionArgument;
        bool compareModels = args.Length > 0 && args[0] == CompareModelsArgument;

        // Accepted shapes are: model regression with exactly 3 arguments, comparison with exactly
        // 4, and session replay with 3 or 4. For example, "--compare-script-models a b" has 3
        // arguments and returns 2.
        if (args.Length is not (3 or 4) ||
            (modelRegression && args.Length != 3) ||
            (compareModels && args.Length != 4))
        {
            return 2;
        }

        // When the fourth argument is left out, long.MaxValue leaves the checkpoint count
        // effectively unbounded.
        long checkpointBudget = long.MaxValue;
        // NumberStyles.None accepts digits only, so "+5", "-5" and " 5" fail, and "0" parses but
        // is rejected. In compare mode the fourth argument is a path passed to CompareSavedModels,
        // so it is not parsed here.
        if (!compareModels &&
            args.Length == 4 &&
            (!long.TryParse(args[3], NumberStyles.None, CultureInfo.InvariantCulture, out checkpointBudget) || checkpointBudget <= 0))
        {
            return 2;
        }

        try
        {
            // Sets up Avalonia's platform services without opening a window.
            Program.BuildAvaloniaApp().SetupWithoutStarting();
            // Must be installed before any replay work, so that prompts throw instead of waiting
            // for a user.
            GlobalCore.UICallback = new DiagnosticReplayCallbacks();
            GlobalCore.RepaintAllViewsDisabled = true;
            // At the end of the method the using declarations dispose the context first, then the
            // root, in reverse order of declaration.
            using var platformRoot = new PlatformContextContainer("Diagnostic replay bootstrap");
            using var context = new PlatformContext();
            platformRoot.AddChild(context);
            // Set before materials are created and before replay, because
            // DiagnosticReplayCallbacks.SetEditingObject reads Global.OpenContext.
            Global.OpenContext = context;
            InitializeBootstrapMaterials(context);
            DiagnosticReplayResult result = compareModels
                ? DiagnosticSessionReplay.CompareSavedModels(
                    args[1],
                    args[2],
                    args[3])
                : modelRegression
                    ? DiagnosticSessionReplay.RunModel(
                        args[1],
                        args[2],
                        DiagnosticPrimitiveCommands.Replay)
                    : DiagnosticSessionReplay.Run(
                        args[1],
                        args[2],
                        checkpointBudget,
                        DiagnosticPrimitiveCommands.Replay);
            return ExitCodeFor(result.Status);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(exception);
            return 2;
        }
    }

    /// <summary>
    /// Builds a "Basic" material container holding SubD, Brep and Mesh defaults, coloured from the
    /// platform settings.
    /// </summary>
    internal static void InitializeBootstrapMaterials(PlatformContext context)
    {
        GraphNode materials = new(new IwMaterialContainer(context))
        {
            Name = "Basic",
        };
        PlatformSettings settings = Global.PlatformSettings;
        IwMaterialDefinition[] definitions =
        [
            new IwMaterialDefinition("SubD Default", settings.SubDDefaultColor, settings.SubDDefaultBackFaceColor),
            new IwMaterialDefinition("Brep Default", settings.BrepDefaultColor, settings.BrepDefaultBackFaceColor),
            new IwMaterialDefinition("Mesh Default", settings.MeshDefaultColor, settings.MeshDefaultBackFaceColor),
        ];
        foreach (IwMaterialDefinition definition in definitions)
        {
            // Each material is a separate instance of the HighlightedTextured template, so each
            // can carry its own name and definition.
            IwMaterial material = context.MaterialTemlateContainer[BuiltinMaterialType.HighlightedTextured].Instantiate();
            material.Name = definition.MaterialName;
            material.MaterialDef = definition;
            materials.AddChild(material);
        }
    }
}
