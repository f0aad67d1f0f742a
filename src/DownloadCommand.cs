/*
 * Wraps two delegates as a WPF command. Without a CanExecuteDelegate it is always enabled, and
 * without an ExecuteDelegate executing it does nothing.
 */
namespace ItemsControlTest
{
    using System;
    using System.Windows.Input;

    public class DownloadCommand : ICommand
    {
        public Predicate<object> CanExecuteDelegate { get; set; }

        public Action<object> ExecuteDelegate { get; set; }

        /// <summary>
        /// Handlers are attached to CommandManager's requery event instead of being kept here, so
        /// WPF decides when CanExecute is checked again.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        public bool CanExecute(object parameter)
        {
            return this.CanExecuteDelegate == null || this.CanExecuteDelegate(parameter);
        }

        public void Execute(object parameter)
        {
            if (this.ExecuteDelegate != null)
            {
                this.ExecuteDelegate(parameter);
            }
        }
    }
}
