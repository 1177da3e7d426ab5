using System;
using System.Windows.Input;

namespace BrivoLin.Utils
{
  /// <summary>
  /// Command that runs the given delegates; a null canExecute means it can always run.
  /// Nobody raises CanExecuteChanged by hand, so it follows CommandManager.RequerySuggested.
  /// </summary>
  public class RelayCommand : ICommand
  {
    private readonly Action<object> execute;
    private readonly Predicate<object> canExecute;

    public RelayCommand(Action<object> execute)
      : this(execute, null)
    { }

    public RelayCommand(Action<object> execute, Predicate<object> canExecute)
    {
      this.execute = execute;
      this.canExecute = canExecute;
    }

    public event EventHandler CanExecuteChanged
    {
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
    }

    public bool CanExecute(object parameter)
    {
      return canExecute == null || canExecute(parameter);
    }

    public void Execute(object parameter)
    {
      execute(parameter);
    }
  }
}
