// Stand-in for the maker's MVVM library Gazette, which no registry serves: the bindable base, the
// relay commands and the service requests that a view model raises and its window answers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Gazette.ComponentModel
{
	public abstract class BindableBase : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public event EventHandler<ServiceRequestedEventArgs> ServiceRequested;

		/// <summary>
		/// Stores the value and raises PropertyChanged; false, and nothing raised, when it is unchanged.
		/// </summary>
		protected bool SetProperty<T>(ref T storage, T value, string propertyName)
		{
			if (EqualityComparer<T>.Default.Equals(storage, value))
			{
				return false;
			}
			storage = value;
			this.RaisePropertyChanged(propertyName);
			return true;
		}

		protected void RaisePropertyChanged(string propertyName)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Asks the handler of ServiceRequested, usually the window, and returns its response.
		/// </summary>
		protected object RaiseServiceRequested(object request)
		{
			ServiceRequestedEventArgs e = new ServiceRequestedEventArgs(request);
			this.ServiceRequested?.Invoke(this, e);
			return e.Response;
		}
	}

	public class ServiceRequestedEventArgs : EventArgs
	{
		public ServiceRequestedEventArgs(object request)
		{
			this.Request = request;
		}

		public object Request { get; private set; }

		public object Response { get; set; }
	}
}

namespace Gazette.Windows.Input
{
	public class RelayCommand<T> : ICommand
	{
		private readonly Action<T> _execute;

		private readonly Func<T, bool> _canExecute;

		public RelayCommand(Action<T> execute, Func<T, bool> canExecute = null)
		{
			this._execute = execute;
			this._canExecute = canExecute;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return this._canExecute == null || this._canExecute((T)parameter);
		}

		public void Execute(object parameter)
		{
			this._execute((T)parameter);
		}

		public void RaiseCanExecuteChanged()
		{
			this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public class RelayCommand : RelayCommand<object>
	{
		public RelayCommand(Action execute, Func<bool> canExecute = null)
			: base(parameter => execute(), canExecute == null ? null : new Func<object, bool>(parameter => canExecute()))
		{
		}
	}
}

namespace Gazette.Windows.Interactivity
{
	public class MessageBoxServiceRequest
	{
		public string Message { get; set; }

		public string Caption { get; set; }

		public MessageBoxButton Button { get; set; }

		public MessageBoxImage Icon { get; set; }
	}

	public class MessageBoxServiceResponse
	{
		public MessageBoxResult Result { get; set; }
	}

	public enum WindowManagementAction
	{
		Close
	}

	public class WindowManagementServiceRequest
	{
		public WindowManagementAction Action { get; set; }
	}

	public class WindowManagementServiceResponse
	{
	}

	/// <summary>
	/// Asks for a folder; the response's SelectedPath is null when none was chosen.
	/// </summary>
	public class FolderBrowserServiceRequest
	{
		public string SelectedPath { get; set; }
	}

	public class FolderBrowserServiceResponse
	{
		public string SelectedPath { get; set; }
	}
}
