/*
 * Adapts two delegates to ICommand. The owner must call NotifyCanExecuteChanged itself, because
 * nothing here raises CanExecuteChanged automatically.
 */
using System;
using System.Windows.Input;

namespace ValvoVia.Util
{
	public class IChRelayCommand : ICommand
	{
		private readonly Action<object> m_FUNC_Execute;
		private readonly Predicate<object> m_FUNC_CanExecute;

		public event EventHandler CanExecuteChanged;

		public IChRelayCommand(Action<object> ExecuteFunc, Predicate<object> CanExecuteFunc = null)
		{
			m_FUNC_Execute = ExecuteFunc;
			m_FUNC_CanExecute = CanExecuteFunc;
		}

		/// <summary>
		/// With no predicate, the command is always enabled.
		/// </summary>
		public bool CanExecute(object parameter) => m_FUNC_CanExecute == null || m_FUNC_CanExecute(parameter);

		public void Execute(object parameter) => m_FUNC_Execute?.Invoke(parameter);

		public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
}
