/*
 * Adapts a parameterless action and an optional predicate to ICommand so buttons can bind to them.
 * The command parameter is ignored.
 */
using BRAVANIA;
using System;
using System.Windows.Input;

namespace TorraTra.ViewModel
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;
        public DelegateCommand(Action execute)
            : this(execute, null) { }
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }
        public bool CanExecute(object parameter)
        {
            // Without a predicate, the command is always enabled.
            if (this.canExecuteMethod == null)
                return true;
            else
                return this.canExecuteMethod();
        }
        public void Execute(object parameter)
        {
            this.executeMethod();
        }
        /// <summary>
        /// This event is raised only by RaiseCanExecuteChanged, so callers must call it whenever
        /// the predicate's inputs change.
        /// </summary>
        public event EventHandler? CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;

            // With no application dispatcher, or when already on the UI thread, the event fires in
            // place. Otherwise Invoke marshals it synchronously to the UI thread, where bound
            // controls re-query CanExecute.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                dispatcher.Invoke(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
            }
        }

    }
}
