/*
 * Adapts a typed execute delegate and an optional predicate to ICommand, casting the untyped
 * parameter to T on each call. CanExecuteChanged subscriptions are forwarded to
 * CommandManager.RequerySuggested, so a requery signal reaches every RelayCommand subscriber at
 * once.
 */
using System;
using System.Windows.Input;

namespace Teltazo.AvaloniaUI;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Predicate<T> _canExecute;

    public RelayCommand(Action<T> execute)
        : this(execute, null) {}

    public RelayCommand(Action<T> execute, Predicate<T> canExecute)
    {
        if(execute == null)
            throw new ArgumentNullException("execute");
        _execute   = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// A null predicate makes the command always executable. The parameter must be castable to T,
    /// or the cast throws.
    /// </summary>
    public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);

    public event EventHandler CanExecuteChanged
    {
        add    { Teltazo.VPGATopLevelObjects.CommandManager.RequerySuggested += value; }
        remove { Teltazo.VPGATopLevelObjects.CommandManager.RequerySuggested -= value; }
    }

    public void Execute(object parameter) => _execute((T)parameter);
}
