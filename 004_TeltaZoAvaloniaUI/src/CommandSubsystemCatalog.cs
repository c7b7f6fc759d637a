/*
 * Keeps a process-wide map from command name to a set of CommandSubsystem flags.
 * RegisterAddedBindings fills it as bindings are appended to a collection, and Matches reads it.
 * Registering a name again ORs the new flags into the stored ones, so a command's membership only
 * grows.
 */
using System;
using System.Collections.Generic;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using PowerSurfacing.Automation;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// Application-level command subsystem registry.
/// </summary>
public static class CommandSubsystemCatalog
{
    /// <summary>
    /// Keyed by command name alone, so two UiCommand instances with the same name share one flag
    /// set.
    /// </summary>
    private static readonly Dictionary<string, CommandSubsystem> subsystemByCommandName = new();

    /// <summary>Registers command subsystems for bindings added to a loaded command collection.</summary>
    public static void RegisterAddedBindings(
        CommandBindingCollection bindings,
        int firstAddedIndex,
        CommandSubsystem subsystems)
    {
        // Registering under All is skipped because Matches already treats All as matching every
        // command.
        if (bindings == null || subsystems == CommandSubsystem.All)
            return;
        // A negative start is clamped to 0. With firstAddedIndex 3 and Count 5, only indices 3 and
        // 4 are registered.
        for (int i = Math.Max(0, firstAddedIndex); i < bindings.Count; i++)
        {
            if (bindings[i].Command is not UiCommand command || string.IsNullOrWhiteSpace(command.Name))
                continue;
            if (subsystemByCommandName.TryGetValue(command.Name, out var existing))
                subsystemByCommandName[command.Name] = existing | subsystems;
            else
                subsystemByCommandName.Add(command.Name, subsystems);
        }
    }

    /// <summary>Returns whether the bound UI command belongs to the requested subsystem.</summary>
    public static bool Matches(UiCommand command, CommandSubsystem subsystem)
    {
        if (subsystem == CommandSubsystem.All)
            return true;
        // A null command, or a name never registered, yields false for any subsystem other than
        // All.
        return command != null &&
               subsystemByCommandName.TryGetValue(command.Name, out CommandSubsystem subsystems) &&
               (subsystems & subsystem) != 0;
    }
}
