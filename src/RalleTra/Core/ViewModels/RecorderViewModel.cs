/*
 * Exposes the native recorder to the view. IsValid, IsRecording and Time are read through Module1
 * on every get, and the constructor connects the recorder's slot to RaisePropertyChanged so
 * changes are announced by name. The two display flags live only here; the owner fills them from
 * the settings. The recorder is paused whenever the owner's State is not Recorder, which it learns
 * by watching the owner's PropertyChanged. Enter and Space toggle recording, and cancelling goes
 * through a confirmation message box while a recording runs.
 */
using Gazette.ComponentModel;
using Gazette.Windows.Input;
using RalleTra.Core.DataModels;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace RalleTra.Core.ViewModels
{
	/// <summary>
	/// The recorder state: the camera, and the recording of the current id.
	/// </summary>
	public sealed class RecorderViewModel : BindableBase, IDisposable
	{
		private unsafe MainDataModel.Recorder* _recorder;

		private MainWindowViewModel _owner;

		private bool _isTimeStampVisible;

		private bool _smile;

		private RelayCommand _cancelCommand;

		internal unsafe RecorderViewModel(MainDataModel.Recorder* recorder, MainWindowViewModel owner)
		{
			this._recorder = recorder;
			this._owner = owner;
			this._cancelCommand = new RelayCommand(this.CancelCommandOnExecute);
			Module1.ConnectSlot(recorder, new Action<string>(base.RaisePropertyChanged));
			// The camera's frames are shown only in the recorder state.
			owner.PropertyChanged += this.OwnerOnPropertyChanged;
		}

		public unsafe bool IsValid
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return Module1.IsRecorderActiveFlag(this._recorder); }
		}

		public unsafe bool IsRecording
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return Module1.IsRecording(this._recorder); }
		}

		/// <summary>
		/// The time stamp: seconds recorded.
		/// </summary>
		public unsafe double Time
		{
			get { return Module1.GetRecorderTime(this._recorder); }
		}

		public bool IsTimeStampVisible
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return this._isTimeStampVisible; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { base.SetProperty<bool>(ref this._isTimeStampVisible, value, "IsTimeStampVisible"); }
		}

		public bool Smile
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return this._smile; }
			[param: MarshalAs(UnmanagedType.U1)]
			set { base.SetProperty<bool>(ref this._smile, value, "Smile"); }
		}

		public ICommand CancelCommand
		{
			get { return this._cancelCommand; }
		}

		/// <summary>
		/// Enter or Space starts a recording, or stops and saves it; Escape cancels.
		/// </summary>
		public unsafe void OnKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Return || e.Key == Key.Space)
			{
				if (this.IsRecording)
				{
					// true saves the recording; the cancel path passes false to discard it.
					Module1.StopRecording(this._recorder, true);
				}
				else
				{
					Module1.StartRecording(this._recorder);
				}
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				// Going through the command keeps Escape and the cancel button on one path.
				this.CancelCommand.Execute(null);
				e.Handled = true;
			}
		}

		/// <summary>
		/// While recording, asks whether to discard it (No keeps recording); otherwise back to Main.
		/// </summary>
		private unsafe void CancelCommandOnExecute()
		{
			if (!this.IsRecording)
			{
				this._owner.State = MainWindowState.Main;
			}
			else if (this._owner.ShowMessageBox("Discard this recording?", "RalleTra"))
			{
				// A No answer leaves the recording running. A Yes stops it without saving, but the
				// state stays Recorder.
				Module1.StopRecording(this._recorder, false);
			}
		}

		private unsafe void OwnerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "State")
			{
				// Runs only when State changes. Moving to PersonalIdEditor or Main pauses the
				// recorder, and moving back to Recorder resumes it.
				Module1.SetRecorderPaused(this._recorder, this._owner.State != MainWindowState.Recorder);
			}
		}

		public unsafe void Dispose()
		{
			// _owner doubles as the disposed flag, so the unsubscribe and the slot release run
			// only on the first call.
			if (this._owner != null)
			{
				this._owner.PropertyChanged -= this.OwnerOnPropertyChanged;
				Module1.ReleaseSlot(this._recorder);
			}
			this._recorder = null;
			this._owner = null;
			this._cancelCommand = null;
		}
	}
}
