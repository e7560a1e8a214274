/*
 * Builds the main view model: its collections, commands, native model and child view models.
 * Outside the designer, it also connects the native model's callbacks, loads the saved settings
 * into the recorder, and opens the camera and the data folder. Frames are handled in two steps:
 * the frame callback only queues MainDataModelOnFrame on the dispatcher, which then copies the
 * native frame into Frame under Module1.NativeLock. ReleaseUnmanaged destroys the native model and
 * nulls its pointer, and MainDataModelOnFrame checks that pointer.
 * SelectDataFolderCommandOnExecute asks the window for a folder through a service request.
 */
using Gazette.Windows.Input;
using Gazette.Windows.Interactivity;
using RalleTra.Core.DataModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RalleTra.Core.ViewModels
{
	public partial class MainWindowViewModel
	{
		public unsafe MainWindowViewModel()
		{
			this._dummyObject = new DependencyObject();
			// Captured on the thread that builds the view model, so that callbacks arriving on
			// other threads can be queued back onto it.
			this._dispatcher = Dispatcher.CurrentDispatcher;
			this._allFiles = new ObservableCollection<FileViewModel>();
			this._referenceFiles = new ObservableCollection<FileViewModel>();
			this._people = new ObservableCollection<PersonViewModel>();
			this._personalFiles = new ObservableCollection<FileViewModel>();
			this._allFiles.CollectionChanged += this.AllFilesOnCollectionChanged;
			this._mainDataModelOnFileAddedAction = this.MainDataModelOnFileAdded;
			// Kept in a field so every queued frame reuses one delegate instead of creating a new
			// one per frame.
			this._mainDataModelOnFrameAction = this.MainDataModelOnFrame;
			this._selectDataFolderCommand = new RelayCommand(this.SelectDataFolderCommandOnExecute);
			this._selectPersonalIdCommand = new RelayCommand(this.SelectPersonalIdCommandOnExecute);
			this._recorderCommand = new RelayCommand(this.RecorderCommandOnExecute, this.RecorderCommandOnCanExecute);
			this._exitCommand = new RelayCommand(this.ExitCommandOnExecute);
			this._startPlayCommand = new RelayCommand(this.StartPlayCommandOnExecute);
			this._stopPlayCommand = new RelayCommand(this.StopPlayCommandOnExecute);
			this._startTrimCommand = new RelayCommand(this.StartTrimCommandOnExecute, this.StartTrimCommandOnCanExecute);
			this._cancelTrimCommand = new RelayCommand(this.CancelTrimCommandOnExecute);
			this._keyDownCommand = new RelayCommand<System.Windows.Input.KeyEventArgs>(this.KeyDownCommandOnExecute);
			this._initializeCommand = new RelayCommand<RoutedEventArgs>(this.InitializeCommandOnExecute);
			this._finalizeCommand = new RelayCommand<CancelEventArgs>(this.FinalizeCommandOnExecute);
			// The native model is created before the recorder view model, which is built from the
			// model's recorder pointer.
			this._mainDataModel = Module1.CreateMainDataModel();
			this._personalIdEditor = new PersonalIdEditorViewModel(this);
			this._recorder = new RecorderViewModel(Module1.GetModelRecorder(this.MainDataModel), this);
			// The designer gets an empty model: no connections, settings, folder or camera.
			if (!DesignerProperties.GetIsInDesignMode(this._dummyObject))
			{
				ModelChangedHandlers handlers = new ModelChangedHandlers();
				handlers.FilesChanged = this.MainDataModelFilesOnCollectionChanged;
				handlers.PropertyChanged = base.RaisePropertyChanged;
				Module1.ConnectSlot((byte*)this.MainDataModel + 16, handlers);
				Module1.ConnectSlot((byte*)this.MainDataModel + 56, new Action(this.MainDataModelOnFrameChanged));
				// The recorder's display flags are copied in before OpenRecorder, which opens the
				// camera with the saved device link and frame format.
				Settings settings = new Settings();
				this.Recorder.IsTimeStampVisible = settings.IsTimeStampVisible;
				this.Recorder.Smile = settings.Smile;
				Module1.OpenRecorder(Module1.GetModelRecorder(this.MainDataModel), settings.CaptureDeviceSymbolicLink, settings.CaptureFrameFormatName);
				this.DataFolderPath = settings.DataFolderPath;
				Module1.SetDataFolder(this.MainDataModel, this.DataFolderPath);
			}
		}

		private unsafe void ReleaseUnmanaged()
		{
			Module1.DestroyMainDataModel(this._mainDataModel);
			this._mainDataModel = null;
		}

		private unsafe void SelectDataFolderCommandOnExecute()
		{
			FolderBrowserServiceRequest request = new FolderBrowserServiceRequest();
			request.SelectedPath = this.DataFolderPath;
			// SelectedPath comes back null when no folder was chosen, which leaves the selection
			// and the folder unchanged.
			string path = ((FolderBrowserServiceResponse)base.RaiseServiceRequested(request)).SelectedPath;
			if (path != null)
			{
				// Clearing the selection first means no file of the old folder stays selected once
				// the new folder is loaded.
				this.SelectedFile = null;
				this.DataFolderPath = path;
				Module1.SetDataFolder(this.MainDataModel, path);
			}
		}

		/// <summary>
		/// Called by the native model on its own thread, as the frame slot's target.
		/// </summary>
		private void MainDataModelOnFrameChanged()
		{
			this._dispatcher.InvokeAsync(this._mainDataModelOnFrameAction);
		}

		private unsafe void MainDataModelOnFrame()
		{
			// A frame queued before Dispose may run after it.
			if (this._mainDataModel == null)
			{
				return;
			}
			lock (Module1.NativeLock)
			{
				cv.Mat* frame = Module1.GetModelFrame(this.MainDataModel);
				// A new bitmap is made only when none exists or the frame size changed; otherwise
				// the same bitmap is overwritten in place.
				if (this.Frame == null || this.Frame.PixelWidth != frame->cols || this.Frame.PixelHeight != frame->rows)
				{
					this.Frame = new WriteableBitmap(frame->cols, frame->rows, 96.0, 96.0, PixelFormats.Bgra32, null);
				}
				// Copies rows * step bytes with stride step: a 640x480 BGRA frame with a step of
				// 2560 copies 1,228,800 bytes. At 96 dpi, one pixel is one device-independent
				// unit.
				this.Frame.WritePixels(new Int32Rect(0, 0, frame->cols, frame->rows), (IntPtr)frame->data, frame->rows * frame->step, frame->step);
			}
		}
	}
}
