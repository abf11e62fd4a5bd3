namespace Fenrivio2.Model
{
    using System;
    using System.Windows.Input;

    /// <summary>
    /// A reusable command which invokes supplied delegates to service a command.
    /// In MVVM the ViewModels may expose implementations of ICommand to support 'data binding' to UI command settable
    /// events such as 'Button.Click' and 'TextBox.KeyEnter'.
    /// </summary>
    /// <remarks>
    /// A little weird that the command doesn't take care of calling CanExecute prior to calling Execute, that is
    /// where 'data binding' comes in. The UI elements when rendering will evaluate any binding expressions.
    /// For CanExecute we need to threead through a predicate, but we sometimes dont really know it has changed.
    /// For example if you're going to base the predicate on the enabled state of another control and the DataContext has multiple
    /// states which might alter the enabled state. 
    /// </remarks>
    public class ActionCommand : ICommand
    {
        /// <summary>
        /// Neither delegate is checked for null; CanExecute and Execute throw if the matching
        /// delegate was not supplied.
        /// </summary>
        private Predicate<object> onCanExecute;
        private Action<object> onExecute;

        public ActionCommand(Predicate<object> onCanExecute, Action<object> onExecute)
        {
            this.onCanExecute = onCanExecute;
            this.onExecute = onExecute;
        }

        /// <summary>
        /// This is merely surfacing the predicate supplied during construction.
        /// It's up to the consumer to call Refresh() to invoke CanExecuteChanged which will establish a change of
        /// the CanExecute state and cascade new binding and also command enablement as the UI sees fit.
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            return this.onCanExecute(parameter);
        }

        /// <summary>
        /// Invokes the supplied execute as a delegate.
        /// </summary>
        /// <param name="parameter"></param>
        public void Execute(object parameter)
        {
            this.onExecute(parameter);
        }


        /// <summary>
        /// Never raised by WPF's CommandManager, only through Refresh, so enablement goes stale
        /// unless the owner calls Refresh when the predicate's inputs change.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Evoke the change even to make reassure WPF UI elements execute the supplied predicate ... TRIGGERED the re-evaluation of any data bindings
        /// and any visible enabled state.
        /// </summary>
        public void Refresh()
        {
            // Copy the handler first, so a subscriber removed between the check and the call
            // cannot cause a null call.
            var handler = this.CanExecuteChanged; if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
