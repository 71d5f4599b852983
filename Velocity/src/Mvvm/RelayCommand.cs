using System;
using System.Windows.Input;

namespace Velocity.Mvvm;

/// <summary>
/// Lightweight <see cref="ICommand"/> wrapper used by all ViewModels.
/// Two delegate-shape variants:
///   <list type="bullet">
///     <item><description><see cref="RelayCommand"/>       — non-generic, takes <c>Action&lt;object?&gt;</c> + optional <c>Predicate</c></description></item>
///     <item><description><see cref="RelayCommand{T}"/>    — typed, casts the parameter</description></item>
///   </list>
/// Both hook into <see cref="CommandManager.RequerySuggested"/> for
/// automatic <c>CanExecute</c> re-evaluation. The non-generic one also exposes an
/// explicit <see cref="RaiseCanExecuteChanged"/> for when state changes outside
/// the WPF input loop (e.g. an async operation finishes, or a
/// dependent property flips).
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?>      _execute;
    private readonly Predicate<object?>?  _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        // The action must not be null; the predicate may be, and null means always executable.
        _execute    = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    /// <summary>Convenience overload for parameterless commands with optional guard.</summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        ArgumentNullException.ThrowIfNull(execute);
        _execute    = _ => execute();
        // A null guard stays null, so CanExecute falls back to true.
        _canExecute = canExecute is null ? null : _ => canExecute();
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter)    => _execute(parameter);

    public event EventHandler? CanExecuteChanged
    {
        // CommandManager holds these handlers weakly; a subscriber that drops its handler
        // reference can stop receiving requeries.
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>Re-evaluate <see cref="CanExecute"/> outside WPF's normal requery loop.</summary>
    public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

/// <summary>
/// Strongly-typed relay command. The XAML <c>CommandParameter</c> is automatically
/// projected into <typeparamref name="T"/>; passing a non-conforming value is a safe
/// no-op rather than a cast-exception.
/// </summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T>      _execute;
    private readonly Predicate<T>?  _canExecute;

    public RelayCommand(Action<T> execute, Predicate<T>? canExecute = null)
    {
        _execute    = execute    ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter)
        => _canExecute?.Invoke(parameter is T t ? t : default!) ?? true;

    public void Execute(object? parameter)
        => _execute(parameter is T t ? t : default!);

    public event EventHandler? CanExecuteChanged
    {
        add    => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
