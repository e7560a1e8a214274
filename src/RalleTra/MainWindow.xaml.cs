/*
 * Forwards the window's Loaded, Closing and PreviewKeyDown events to the view model's commands,
 * and answers the message box, close and folder requests the view model raises. The view model is
 * taken from DataContext, which must already be set when InitializeComponent returns, since the
 * constructor subscribes to it right after. On Closed the window unsubscribes and disposes the
 * view model.
 */
using Gazette.ComponentModel;
using Gazette.Windows.Interactivity;
using RalleTra.Core.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace RalleTra
{
	/// <summary>
	/// Joins the window's events to the view model's commands and answers its service requests.
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			this.InitializeComponent();
			this.ViewModel.ServiceRequested += this.ViewModelOnServiceRequested;
		}

		private MainWindowViewModel ViewModel
		{
			get { return (MainWindowViewModel)base.DataContext; }
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			this.ViewModel.InitializeCommand.Execute(e);
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			this.ViewModel.FinalizeCommand.Execute(e);
		}

		private void OnClosed(object sender, EventArgs e)
		{
			this.ViewModel.ServiceRequested -= this.ViewModelOnServiceRequested;
			this.ViewModel.Dispose();
		}

		private void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			// PreviewKeyDown tunnels from the window down, so the view model sees each key before
			// the focused control does.
			this.ViewModel.KeyDownCommand.Execute(e);
		}

		private void ViewModelOnServiceRequested(object sender, ServiceRequestedEventArgs e)
		{
			MessageBoxServiceRequest message = e.Request as MessageBoxServiceRequest;
			// At most one of these casts succeeds. An unknown request, or a window action other
			// than Close, is left without a response.
			WindowManagementServiceRequest window = e.Request as WindowManagementServiceRequest;
			FolderBrowserServiceRequest folder = e.Request as FolderBrowserServiceRequest;
			if (message != null)
			{
				e.Response = new MessageBoxServiceResponse { Result = MessageBox.Show(this, message.Message, message.Caption, message.Button, message.Icon) };
			}
			else if (window != null && window.Action == WindowManagementAction.Close)
			{
				e.Response = new WindowManagementServiceResponse();
				// The response is set before Close, because Close raises Closing and Closed, which
				// dispose the view model.
				this.Close();
			}
			else if (folder != null)
			{
				using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
				{
					dialog.SelectedPath = folder.SelectedPath;
					bool chosen = dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
					// A cancelled dialog answers null, which SelectDataFolderCommandOnExecute
					// treats as no change.
					e.Response = new FolderBrowserServiceResponse { SelectedPath = chosen ? dialog.SelectedPath : null };
				}
			}
		}
	}
}
