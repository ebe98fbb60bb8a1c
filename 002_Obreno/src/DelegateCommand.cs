/*
 * Adapts two settable delegates to WPF's ICommand, so a command's action and its enablement test
 * can be supplied as lambdas instead of a dedicated class.
 */
using System;
using System.Windows.Input;

namespace Obreno
{
    public class DelegateCommand : ICommand
    {
        public Action<object> ExecuteHandler { get; set; }
        public Func<object, bool> CanExecuteHandler { get; set; }
        public bool CanExecute(object i_parameter)
        {
            // With no test set, the command counts as always executable.
            return CanExecuteHandler == null || CanExecuteHandler(i_parameter);
        }

        public void Execute(object i_parameter)
        {
            var cmd = this.ExecuteHandler;
            if (cmd != null)
            {
                cmd(i_parameter);
            }
        }

        public event EventHandler CanExecuteChanged;
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, null);
            }
        }
    }
}
