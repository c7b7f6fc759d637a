/*
 * Routes commands to handlers registered through per-owner CommandBindingCollections. Adding a
 * binding stamps it with the collection's owner and appends it to its RoutedCommand's list.
 * CanExecute and Execute first offer the command to the open context's command mode controller,
 * and otherwise walk that list from the newest binding back. Availability changes are signalled
 * through the shared CommandManager requery event, and commands named Open or OpenFileCommand
 * write diagnostic entries along the route.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Teltazo.AvaloniaUI;

public class RoutedCommand : ICommand
{
    private string lastDocumentAvailability;

    internal bool IsDocumentOpenCommand => Name is "Open" or "OpenFileCommand";

    /// <summary>
    /// Only document-open commands log; the path comes from a document reference, Uri or string
    /// parameter, and is null for any other parameter.
    /// </summary>
    internal void LogDocumentRoute(string stage, object parameter = null, string detail = null, Exception error = null)
    {
        if (!IsDocumentOpenCommand)
        {
            return;
        }
        string path = parameter switch
        {
            IDocumentReference reference => reference.Location?.OriginalString,
            Uri uri => uri.OriginalString,
            string value => value,
            _ => null
        };
        global::Teltazo.VPGATopLevelObjects.DocumentFileDiagnostics.Write(
            stage, path,
            $"command={Name} bindings={Bindings.Count} parameter={parameter?.GetType().FullName ?? "null"} {detail}",
            error);
    }

    /// <summary>
    /// CanExecute is polled repeatedly, so an entry is written only when the allowed, reason and
    /// binding-count text differs from the last one; the result passes through unchanged.
    /// </summary>
    private bool DocumentAvailability(bool allowed, string reason, object parameter)
    {
        if (IsDocumentOpenCommand)
        {
            string state = $"allowed={allowed} reason={reason} bindings={Bindings.Count}";
            if (state != lastDocumentAvailability)
            {
                lastDocumentAvailability = state;
                LogDocumentRoute("command-availability", parameter, state);
            }
        }
        return allowed;
    }

    public string Name { get; }
    public Type OwnerType { get; }
    public InputGestureCollection InputGestures { get; }
    public RoutedCommand() : this("", typeof(RoutedCommand)) { }
    /// <summary>
    /// Kept in registration order by CommandBindingCollection; routing walks it in reverse, so the
    /// most recently added binding is asked first.
    /// </summary>
    internal readonly List<CommandBinding> Bindings = [];
    public RoutedCommand(string name, Type ownerType, InputGestureCollection gestures = null)
    {
        Name = name;
        OwnerType = ownerType;
        InputGestures = gestures ?? [];
    }
    public bool CanExecute(object parameter) => CanExecute(parameter, null);
    /// <summary>
    /// A true return from RouteScopedCommand decides the answer outright. Otherwise, with bindings
    /// added by a main window and then a dialog, the dialog's is queried first: it wins if it
    /// enables the command, ends the search with false if it marks the query handled, and else
    /// hands on to the main window's. The event target is the explicit target, else a checkable
    /// parameter, else the binding's owner.
    /// </summary>
    public bool CanExecute(object parameter, object target)
    {
        if (global::Teltazo.VPGATopLevelObjects.Global.OpenContext?.ExistingCommandModeController
            ?.RouteScopedCommand(Name, false, out bool enabled) == true) return enabled;
        foreach (CommandBinding binding in Bindings.AsEnumerable().Reverse())
        {
            var args = new CanExecuteRoutedEventArgs(this, parameter,
                target ?? (parameter is ICheckableCommandParameter ? parameter : binding.Owner));
            try { binding.Query(args); }
            catch (Exception ex)
            {
                LogDocumentRoute("command-query-failed", parameter, error: ex);
                throw;
            }
            if (args.CanExecute) return DocumentAvailability(true, "handler-enabled", parameter);
            if (args.Handled) return DocumentAvailability(false, "handler-rejected", parameter);
        }
        return DocumentAvailability(false, "no-enabled-handler", parameter);
    }
    public void Execute(object parameter) => Execute(parameter, null);
    /// <summary>
    /// Uses the same order as CanExecute: the first binding that enables the command runs, a
    /// handled rejection stops without running, and requery is signalled even if the handler
    /// throws. Failures are logged and rethrown.
    /// </summary>
    public void Execute(object parameter, object target)
    {
        if (global::Teltazo.VPGATopLevelObjects.Global.OpenContext?.ExistingCommandModeController
            ?.RouteScopedCommand(Name, true, out _) == true)
            return;
        LogDocumentRoute("command-dispatch", parameter, $"target={target?.GetType().FullName}");
        try
        {
            foreach (CommandBinding binding in Bindings.AsEnumerable().Reverse())
            {
                var args = new CanExecuteRoutedEventArgs(this, parameter,
                    target ?? (parameter is ICheckableCommandParameter ? parameter : binding.Owner));
                binding.Query(args);
                LogDocumentRoute("command-handler-query", parameter,
                    $"owner={binding.Owner?.GetType().FullName} allowed={args.CanExecute} handled={args.Handled}");
                if (args.CanExecute)
                {
                    try
                    { binding.Run(new ExecutedRoutedEventArgs(this, parameter,
                        target ?? (parameter is ICheckableCommandParameter ? parameter : binding.Owner))); }
                    finally { global::Teltazo.VPGATopLevelObjects.CommandManager.InvalidateRequerySuggested(); }
                    LogDocumentRoute("command-handler-returned", parameter);
                    return;
                }
                if (args.Handled)
                {
                    LogDocumentRoute("command-not-executed", parameter, "reason=handler-rejected");
                    return;
                }
            }
            LogDocumentRoute("command-not-executed", parameter, "reason=no-enabled-handler");
        }
        catch (Exception ex)
        {
            LogDocumentRoute("command-dispatch-failed", parameter, error: ex);
            throw;
        }
    }
    /// <summary>
    /// Subscribers join the global RequerySuggested event, so they hear every invalidation, not
    /// just this command's.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add => global::Teltazo.VPGATopLevelObjects.CommandManager.RequerySuggested += value;
        remove => global::Teltazo.VPGATopLevelObjects.CommandManager.RequerySuggested -= value;
    }
}
public class RoutedUICommand : RoutedCommand
{
    public string Text { get; set; }
    public RoutedUICommand(string text, string name, Type ownerType, InputGestureCollection gestures = null) : base(name, ownerType, gestures) => Text = text;
}

public sealed class CommandBinding
{
    public ICommand Command { get; }
    internal object Owner { get; set; }
    public event ExecutedRoutedEventHandler Executed;
    public event CanExecuteRoutedEventHandler CanExecute;
    public CommandBinding(ICommand command, ExecutedRoutedEventHandler executed = null, CanExecuteRoutedEventHandler canExecute = null)
    {
        Command = command;
        Executed += executed;
        CanExecute += canExecute;
    }
    internal void Query(CanExecuteRoutedEventArgs args)
    {
        // With no CanExecute handler, a binding counts as enabled exactly when it has an Executed
        // handler.
        if (CanExecute == null) args.CanExecute = Executed != null;
        else CanExecute(Owner, args);
    }
    internal void Run(ExecutedRoutedEventArgs args) => Executed?.Invoke(Owner, args);
}

/// <summary>
/// Disposing clears the collection, which unregisters every binding from its command.
/// </summary>
public sealed class CommandBindingCollection(object owner = null) : Collection<CommandBinding>, IDisposable
{
    protected override void InsertItem(int index, CommandBinding item)
    {
        base.InsertItem(index, item);
        // The owner becomes the sender passed to the binding's handlers and the default event
        // target.
        item.Owner = owner;
        if (item.Command is RoutedCommand command)
        {
            command.Bindings.Add(item);
            command.LogDocumentRoute("command-binding-added", detail: "owner=" + owner?.GetType().FullName);
        }
    }
    protected override void RemoveItem(int index)
    {
        CommandBinding binding = this[index];
        if (binding.Command is RoutedCommand command)
        {
            command.Bindings.Remove(binding);
            command.LogDocumentRoute("command-binding-removed");
        }
        base.RemoveItem(index);
    }
    protected override void ClearItems()
    {
        foreach (CommandBinding binding in this)
        {
            if (binding.Command is RoutedCommand command)
            {
                command.Bindings.Remove(binding);
                command.LogDocumentRoute("command-bindings-cleared");
            }
        }
        base.ClearItems();
    }
    /// <summary>
    /// Each item must be a CommandBinding; any other item makes the foreach cast throw.
    /// </summary>
    public void AddRange(System.Collections.IEnumerable items) { foreach (CommandBinding binding in items) Add(binding); }
    public void Dispose() => Clear();
}

public static class ApplicationCommands
{
    /// <summary>
    /// Named Open, so it writes the document-route diagnostics; its gesture is Ctrl+O.
    /// </summary>
    public static RoutedUICommand Open { get; } = new(
        "Open", "Open", typeof(ApplicationCommands),
        [new Avalonia.Input.KeyGesture(Avalonia.Input.Key.O, Avalonia.Input.KeyModifiers.Control)]);
}
