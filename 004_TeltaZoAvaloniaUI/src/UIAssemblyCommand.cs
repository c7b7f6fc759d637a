/*
 * Defines the assembly-editing commands for the Avalonia UI, binds them to handlers, and
 * implements the interactive mode they open. It also holds a small text window whose button copies
 * its contents. Register pairs seven commands with AssemblyEditOperation values by array index.
 * Running one clears the command-mode stack down to one entry and pushes an
 * AssemblyEditCommandMode built from the open context's selected nodes. That mode creates an
 * AssemblyEditCommand in BeginMode and commits it when accepted or ended without cancelling; it
 * then disposes it and refreshes the object viewer and views. Undo and Redo act directly on the
 * open context's AssemblyEdits history and then refresh.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.IO;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class MassPropertiesTextBox : ApplicationWindow
    {
        public MassPropertiesTextBox() { InitializeComponent(true); }
        /// <summary>
        /// Selecting everything first makes Copy put the whole text on the clipboard rather than
        /// just the current selection.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e) { text.SelectAll(); text.Copy(); }
        public void SetText(string s) => text.Text = s;
    }

    public static class UIAssemblyCommands
    {
        /// <summary>
        /// Command("Create", "Create Assembly") yields the id "AssemblyCreate", with both icon URIs
        /// pointing at the same resource; the label is passed as both the second and the last
        /// argument.
        /// </summary>
        static UiCommand Command(string id, string label, string icon = "S_TransformObjects_32.png") =>
            new("Assembly" + id, typeof(UIAssemblyCommands), label,
                "avares://PowerSurfacingStudio/Resources/" + icon,
                "avares://PowerSurfacingStudio/Resources/" + icon, label);

        /// <summary>
        /// Lists Undo and Redo too, though Register binds those two separately from the
        /// operation-based commands.
        /// </summary>
        public static UiCommand[] All => new[] { Create, Reparent, Dissolve, Copy, Delete,
            Hierarchical, Flatten, Undo, Redo };

        public static void Register(CommandBindingCollection bindings)
        {
            // commands and operations are parallel arrays: the command at index i starts the
            // operation at index i, so both must change together.
            var commands = new[] { Create, Reparent, Dissolve, Copy, Delete, Hierarchical, Flatten };
            var operations = new[] {
                AssemblyEditOperation.Create, AssemblyEditOperation.Reparent,
                AssemblyEditOperation.Dissolve, AssemblyEditOperation.CopyInstance,
                AssemblyEditOperation.Delete, AssemblyEditOperation.HierarchicalTransforms,
                AssemblyEditOperation.FlattenTransforms };
            for (var i = 0; i < commands.Length; i++)
            {
                // Copying into a local gives each lambda its own operation; capturing the shared
                // loop variable i would make every handler read i after the loop, equal to
                // commands.Length.
                var operation = operations[i];
                // Enabled only while a context is open; Create needs no selection, and every other
                // operation needs at least one selected node.
                bindings.Add(new CommandBinding(commands[i],
                    (_, e) => { e.Handled = true; Start(operation); },
                    (_, e) => { e.CanExecute = Global.OpenContext != null &&
                        (operation == AssemblyEditOperation.Create ||
                         Global.OpenContext.ObjectExec.GetSelectedNodes().Size > 0);
                        e.Handled = true; }));
            }
            // Refresh redraws the object viewer and all views after the history moves.
            bindings.Add(new CommandBinding(Undo, (_, e) => { Global.OpenContext.AssemblyEdits.Undo();
                    Refresh(); e.Handled = true; }, (_, e) => { e.CanExecute =
                    Global.OpenContext?.AssemblyEdits.CanUndo ?? false; e.Handled = true; }));
            bindings.Add(new CommandBinding(Redo, (_, e) => { Global.OpenContext.AssemblyEdits.Redo();
                    Refresh(); e.Handled = true; }, (_, e) => { e.CanExecute =
                    Global.OpenContext?.AssemblyEdits.CanRedo ?? false; e.Handled = true; }));
        }

        public static void Start(AssemblyEditOperation operation)
        {
            // Pops every mode above the bottom one, so the new edit mode always sits directly
            // above the base mode.
            while (Global.CommandModeController.CommandStackCount > 1)
                Global.CommandModeController.PopCommandMode(false, false);
            var context = Global.OpenContext;
            Global.CommandModeController.PushCommandMode(
                new AssemblyEditCommandMode(context, context.ObjectExec.GetSelectedNodes(), operation));
        }

        static void Refresh()
        {
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }

        public static UiCommand Create { get; } =
            Command("Create", "Create Assembly");
        public static UiCommand Reparent { get; } =
            Command("Reparent", "Move to Assembly");
        public static UiCommand Dissolve { get; } =
            Command("Dissolve", "Dissolve Assembly");
        public static UiCommand Copy { get; } =
            Command("Copy", "Copy Assembly Instance");
        public static UiCommand Delete { get; } =
            Command("Delete", "Delete Assembly", "delete_32.png");
        public static UiCommand Hierarchical { get; } =
            Command("Hierarchical", "Use Hierarchical Transforms");
        public static UiCommand Flatten { get; } =
            Command("Flatten", "Flatten Transforms");
        public static UiCommand Undo { get; } =
            Command("Undo", "Undo Assembly Edit", "S_Undo_32.png");
        public static UiCommand Redo { get; } =
            Command("Redo", "Redo Assembly Edit", "S_Redo_32.png");
    }

    public sealed class AssemblyEditCommandMode : AbstractTopLevelInteractiveCommandMode
    {
        readonly PlatformContext context;
        readonly GraphNode[] selection;
        readonly AssemblyEditOperation operation;
        /// <summary>
        /// ended stops EndMode from running its cleanup twice; committed stops the edit from being
        /// applied twice.
        /// </summary>
        bool ended, committed;
        public AssemblyEditCommand Parameters { get; private set; }

        public AssemblyEditCommandMode(PlatformContext context, System.Collections.Generic.IEnumerable<GraphNode> selection,
            AssemblyEditOperation operation) : base(null)
        { this.context = context; this.selection = selection.ToArray(); this.operation = operation; }

        public override void BeginMode()
        {
            // Parameters and CurrentCommand are the same object, and the property grid shows this
            // mode.
            CurrentCommand = Parameters = new AssemblyEditCommand(context, selection, operation);
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(true, true);
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }
        public override bool DoesCommandModifyExistingObjects() => false;
        /// <summary>
        /// Refuses once the mode has ended, or when its context is disposed or is no longer the
        /// open one.
        /// </summary>
        public override bool CanExecuteCommand() => !ended && !context.IsDisposed &&
            ReferenceEquals(context, Global.OpenContext);
        /// <summary>
        /// Returns true at once if already committed. On the four listed exception types it stores
        /// the message for display and returns false; any other exception propagates.
        /// </summary>
        bool Commit()
        {
            if (committed) return true;
            if (!CanExecuteCommand()) return false;
            try
            {
                var selected = Parameters.Commit();
                committed = true;
                // A node returned by the commit is added to the current selection.
                if (selected != null) context.ObjectExec.CurrentObjectSelection.AddObject(selected);
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or
                InvalidDataException or FormatException)
            { Parameters.Message = ex.Message; return false; }
        }
        public override void AcceptAndPopCommandMode()
        { if (Commit()) base.AcceptAndPopCommandMode(); }
        public override void EndMode(bool cancelCommand = false)
        {
            if (ended) return;
            // The Commit result is not checked here, so the mode ends whether or not the edit
            // applied.
            if (!cancelCommand) Commit();
            // The null-conditional covers an EndMode that runs before BeginMode has created
            // Parameters.
            ended = true; Parameters?.Dispose(); CurrentCommand = null;
            GlobalCore.UICallback.SetGraphicsToolbarWindowCommands(false, false);
            GlobalCore.UICallback.SetPropertyGridObject(null);
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
        }
        public override void RestartMode()
        { if (!ended) GlobalCore.UICallback.SetPropertyGridObject(this); }
        /// <summary>
        /// Marks undo as handled without acting, so an undo request during this mode changes
        /// nothing.
        /// </summary>
        public override void Undo(out bool handled) { handled = true; }
    }
}
