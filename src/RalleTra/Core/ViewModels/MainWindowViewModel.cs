/*
 * View model for a WPF window that wraps a pointer to a native MainDataModel. Native
 * collection-changed callbacks keep AllFiles index-aligned with the native file vector. Changes to
 * AllFiles then fan out into three groupings: PersonalFiles, ReferenceFiles and People. The three
 * selection properties follow one another and push the chosen file to the native model. Playback
 * and trim positions pass straight through to Module1 calls, scaled by 10000. Commands drive
 * playback, trimming, the recorder and the personal-id editor, and key presses are routed by
 * State. On window close, user settings are saved.
 */
using Gazette.ComponentModel;
using Gazette.Windows.Input;
using Gazette.Windows.Interactivity;
using RalleTra.Core.DataModels;
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Runtime.ExceptionServices;

namespace RalleTra.Core.ViewModels
{
	public partial class MainWindowViewModel : BindableBase, IDisposable
	{
		private DependencyObject _dummyObject;

		/// <summary>
		/// Native model behind every playback, trim and personal-id property. Every Module1 call in
		/// this class receives it through MainDataModel.
		/// </summary>
		private unsafe MainDataModel* _mainDataModel;

		/// <summary>
		/// Used to queue asynchronous file additions onto the dispatcher instead of touching
		/// AllFiles on the calling thread.
		/// </summary>
		private System.Windows.Threading.Dispatcher _dispatcher;

		private bool _isInDebugMode;

		private MainWindowState _state;

		private string _dataFolderPath;

		/// <summary>
		/// Mirror of the native file vector, kept at the same indexes by
		/// MainDataModelFilesOnCollectionChanged. Its own CollectionChanged event feeds OnFileAdded
		/// and OnFileRemoved.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<FileViewModel> _allFiles;

		private FileViewModel _selectedFile;

		/// <summary>
		/// Subset of AllFiles whose IsReference is true, maintained by OnFileAdded, OnFileRemoved
		/// and FileOnPropertyChanged.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<FileViewModel> _referenceFiles;

		private FileViewModel _selectedReferenceFile;

		/// <summary>
		/// One PersonViewModel per PersonalId found among AllFiles. An entry is removed and
		/// disposed once its last file leaves.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<PersonViewModel> _people;

		private PersonalIdEditorViewModel _personalIdEditor;

		private bool _isInPrivacyMode;

		/// <summary>
		/// Files whose PersonalId matched the current PersonalId at the moment they were added to
		/// AllFiles.
		/// </summary>
		private System.Collections.ObjectModel.ObservableCollection<FileViewModel> _personalFiles;

		private FileViewModel _selectedPersonalFile;

		private RecorderViewModel _recorder;

		private bool _textEditing;

		private WriteableBitmap _frame;

		/// <summary>
		/// Cached delegate so each async add queues the same action; the index and the file it
		/// needs travel with each queued call.
		/// </summary>
		private Action<int, std.FileHandle> _mainDataModelOnFileAddedAction;

		private Action _mainDataModelOnFrameAction;

		private RelayCommand _selectDataFolderCommand;

		private RelayCommand _selectPersonalIdCommand;

		private RelayCommand _recorderCommand;

		private RelayCommand _exitCommand;

		private RelayCommand _startPlayCommand;

		private RelayCommand _stopPlayCommand;

		private RelayCommand _startTrimCommand;

		private RelayCommand _cancelTrimCommand;

		private RelayCommand<System.Windows.Input.KeyEventArgs> _keyDownCommand;

		private RelayCommand<RoutedEventArgs> _initializeCommand;

		private RelayCommand<CancelEventArgs> _finalizeCommand;

		public bool IsInDebugMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this._isInDebugMode;
			}
		}

		public MainWindowState State
		{
			get
			{
				return this._state;
			}
			set
			{
				// Privacy mode is recomputed only when State actually changes. It is on just while
				// the personal-id editor is open with no target file, as SelectPersonalIdCommand
				// arranges.
				if (base.SetProperty(ref this._state, value, "State"))
				{
					this.IsInPrivacyMode = this.State == MainWindowState.PersonalIdEditor && this.PersonalIdEditor.TargetFile == null;
				}
			}
		}

		public string DataFolderPath
		{
			get
			{
				return this._dataFolderPath;
			}
			private set
			{
				base.SetProperty<string>(ref this._dataFolderPath, value, "DataFolderPath");
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<FileViewModel> AllFiles
		{
			get
			{
				return this._allFiles;
			}
		}

		public unsafe FileViewModel SelectedFile
		{
			get
			{
				return this._selectedFile;
			}
			set
			{
				// On a real change, playback stops first. The other two selections then follow
				// only if the new file is in their list, and the native model receives the file or
				// null.
				if (base.SetProperty<FileViewModel>(ref this._selectedFile, value, "SelectedFile"))
				{
					if (this.StopPlayCommand.CanExecute(null))
					{
						this.StopPlayCommand.Execute(null);
					}
					// Assigning these selections re-enters this setter with the same file. The
					// recursion ends because SetProperty then reports no change.
					this.SelectedReferenceFile = this.ReferenceFiles.Contains(this.SelectedFile) ? this.SelectedFile : null;
					this.SelectedPersonalFile = this.PersonalFiles.Contains(this.SelectedFile) ? this.SelectedFile : null;
					Module1.SetSelectedFile(this.MainDataModel, this.SelectedFile != null ? this.SelectedFile.File : null);
					// StartTrimCommand's CanExecute depends on SelectedFile, so bound controls
					// must be told to re-query it.
					this._startTrimCommand.RaiseCanExecuteChanged();
				}
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<FileViewModel> ReferenceFiles
		{
			get
			{
				return this._referenceFiles;
			}
		}

		public FileViewModel SelectedReferenceFile
		{
			get
			{
				return this._selectedReferenceFile;
			}
			set
			{
				if (base.SetProperty<FileViewModel>(ref this._selectedReferenceFile, value, "SelectedReferenceFile"))
				{
					// Setting the reference selection to null leaves SelectedFile alone. Only a
					// non-null pick drives the main selection.
					if (this.SelectedReferenceFile != null)
					{
						this.SelectedFile = this.SelectedReferenceFile;
						this.SelectedPersonalFile = this.PersonalFiles.Contains(this.SelectedReferenceFile) ? this.SelectedReferenceFile : null;
					}
				}
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<PersonViewModel> People
		{
			get
			{
				return this._people;
			}
		}

		public PersonalIdEditorViewModel PersonalIdEditor
		{
			get
			{
				return this._personalIdEditor;
			}
		}

		public bool IsInPrivacyMode
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this._isInPrivacyMode;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			private set
			{
				base.SetProperty<bool>(ref this._isInPrivacyMode, value, "IsInPrivacyMode");
			}
		}

		/// <summary>
		/// Reads and writes the native model directly. The setter itself does not regroup
		/// PersonalFiles, which are filled as files are added.
		/// </summary>
		public unsafe int PersonalId
		{
			get
			{
				return Module1.GetPersonalId(this.MainDataModel);
			}
			set
			{
				Module1.SetPersonalId(this.MainDataModel, value);
			}
		}

		public System.Collections.ObjectModel.ObservableCollection<FileViewModel> PersonalFiles
		{
			get
			{
				return this._personalFiles;
			}
		}

		public FileViewModel SelectedPersonalFile
		{
			get
			{
				return this._selectedPersonalFile;
			}
			set
			{
				if (base.SetProperty<FileViewModel>(ref this._selectedPersonalFile, value, "SelectedPersonalFile"))
				{
					if (this.SelectedPersonalFile != null)
					{
						this.SelectedFile = this.SelectedPersonalFile;
						this.SelectedReferenceFile = this.ReferenceFiles.Contains(this.SelectedPersonalFile) ? this.SelectedPersonalFile : null;
					}
				}
			}
		}

		public RecorderViewModel Recorder
		{
			get
			{
				return this._recorder;
			}
		}

		public bool TextEditing
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return this._textEditing;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				base.SetProperty<bool>(ref this._textEditing, value, "TextEditing");
			}
		}

		public WriteableBitmap Frame
		{
			get
			{
				return this._frame;
			}
			private set
			{
				base.SetProperty<WriteableBitmap>(ref this._frame, value, "Frame");
			}
		}

		public unsafe int FileLength
		{
			get
			{
				// The native value is divided by 10000 and truncated to int; for example,
				// 25,000,000 becomes 2500.
				return (int)(Module1.GetFileLength(this.MainDataModel) / 10000L);
			}
		}

		public unsafe int PlayBeginPosition
		{
			get
			{
				return (int)(Module1.GetPlayBeginPosition(this.MainDataModel) / 10000L);
			}
			set
			{
				// The int is widened to long before multiplying, so 300,000 becomes 3,000,000,000
				// without wrapping in 32 bits.
				Module1.SetPlayBeginPosition(this.MainDataModel, (long)value * 10000L, true);
			}
		}

		public unsafe int PlayEndPosition
		{
			get
			{
				return (int)(Module1.GetPlayEndPosition(this.MainDataModel) / 10000L);
			}
			set
			{
				Module1.SetPlayEndPosition(this.MainDataModel, (long)value * 10000L, true);
			}
		}

		public unsafe int PlayPosition
		{
			get
			{
				return (int)(Module1.GetPlayPosition(this.MainDataModel) / 10000L);
			}
			set
			{
				Module1.SetPlayPosition(this.MainDataModel, (long)value * 10000L);
			}
		}

		public unsafe bool IsPlaying
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return Module1.IsPlaying(this.MainDataModel);
			}
		}

		public unsafe bool RepeatPlay
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return Module1.IsRepeatPlay(this.MainDataModel);
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				Module1.SetRepeatPlay(this.MainDataModel, value);
			}
		}

		public unsafe double TrimmingProgress
		{
			get
			{
				return Module1.GetTrimmingProgress(this.MainDataModel);
			}
		}

		public ICommand SelectDataFolderCommand
		{
			get
			{
				return this._selectDataFolderCommand;
			}
		}

		public ICommand SelectPersonalIdCommand
		{
			get
			{
				return this._selectPersonalIdCommand;
			}
		}

		public ICommand RecorderCommand
		{
			get
			{
				return this._recorderCommand;
			}
		}

		public ICommand ExitCommand
		{
			get
			{
				return this._exitCommand;
			}
		}

		public ICommand StartPlayCommand
		{
			get
			{
				return this._startPlayCommand;
			}
		}

		public ICommand StopPlayCommand
		{
			get
			{
				return this._stopPlayCommand;
			}
		}

		public ICommand StartTrimCommand
		{
			get
			{
				return this._startTrimCommand;
			}
		}

		public ICommand CancelTrimCommand
		{
			get
			{
				return this._cancelTrimCommand;
			}
		}

		public ICommand KeyDownCommand
		{
			get
			{
				return this._keyDownCommand;
			}
		}

		public ICommand InitializeCommand
		{
			get
			{
				return this._initializeCommand;
			}
		}

		public ICommand FinalizeCommand
		{
			get
			{
				return this._finalizeCommand;
			}
		}

		/// <summary>
		/// Outside design mode, the native frame and files connections inside the model are
		/// released first. After that, commands, child view models and collections are disposed and
		/// nulled, and ReleaseUnmanaged runs last.
		/// </summary>
		private unsafe void DisposeManaged()
		{
			if (!DesignerProperties.GetIsInDesignMode(Application.Current.MainWindow))
			{
				// Unsubscribing first means nulling the AllFiles slots below raises Replace events
				// that nobody handles. Otherwise each old file would reach OnFileRemoved again
				// after PersonalFiles and People had already been set to null.
				this.AllFiles.CollectionChanged -= this.AllFilesOnCollectionChanged;
				Module1.ReleaseFrameConnection((std.FrameConnection*)((byte*)this.MainDataModel + 56));
				Module1.ReleaseFilesConnection((std.ModelChangedCallback*)((byte*)this.MainDataModel + 16));
			}
			(this._finalizeCommand as IDisposable)?.Dispose();
			this._finalizeCommand = null;
			(this._initializeCommand as IDisposable)?.Dispose();
			this._initializeCommand = null;
			(this._keyDownCommand as IDisposable)?.Dispose();
			this._keyDownCommand = null;
			(this._cancelTrimCommand as IDisposable)?.Dispose();
			this._cancelTrimCommand = null;
			(this._startTrimCommand as IDisposable)?.Dispose();
			this._startTrimCommand = null;
			(this._stopPlayCommand as IDisposable)?.Dispose();
			this._stopPlayCommand = null;
			(this._startPlayCommand as IDisposable)?.Dispose();
			this._startPlayCommand = null;
			(this._exitCommand as IDisposable)?.Dispose();
			this._exitCommand = null;
			(this._recorderCommand as IDisposable)?.Dispose();
			this._recorderCommand = null;
			(this._selectPersonalIdCommand as IDisposable)?.Dispose();
			this._selectPersonalIdCommand = null;
			(this._selectDataFolderCommand as IDisposable)?.Dispose();
			this._selectDataFolderCommand = null;
			this._mainDataModelOnFrameAction = null;
			this._mainDataModelOnFileAddedAction = null;
			this._recorder?.Dispose();
			this._recorder = null;
			this._selectedPersonalFile = null;
			(this._personalFiles as IDisposable)?.Dispose();
			this._personalFiles = null;
			this._frame = null;
			this._personalIdEditor?.Dispose();
			this._personalIdEditor = null;
			// Each person is disposed and its slot nulled before the collection itself is dropped.
			for (int i = 0; i < this._people.Count; i++)
			{
				this._people[i]?.Dispose();
				this._people[i] = null;
			}
			(this._people as IDisposable)?.Dispose();
			this._people = null;
			this._selectedReferenceFile = null;
			(this._referenceFiles as IDisposable)?.Dispose();
			this._referenceFiles = null;
			this._selectedFile = null;
			for (int i = 0; i < this._allFiles.Count; i++)
			{
				this._allFiles[i]?.Dispose();
				this._allFiles[i] = null;
			}
			this._allFiles.Clear();
			(this._allFiles as IDisposable)?.Dispose();
			this._allFiles = null;
			this._dataFolderPath = null;
			this._dispatcher = null;
			(this._dummyObject as IDisposable)?.Dispose();
			this._dummyObject = null;
			// Runs after every managed wrapper is gone, since FileViewModel instances were built
			// over pointers into the native file vector.
			this.ReleaseUnmanaged();
		}

		/// <summary>
		/// With disposing true, DisposeManaged does all the work, including ReleaseUnmanaged. From
		/// the finalizer only the native side is released, because other managed objects may
		/// already be finalized.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			if (disposing)
			{
				this.DisposeManaged();
				return;
			}
			this.ReleaseUnmanaged();
		}

		~MainWindowViewModel()
		{
			this.Dispose(false);
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Asks the view layer for a Yes/No warning box through a service request. The response is
		/// cast to MessageBoxServiceResponse, and the method returns true only for Yes.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		internal bool ShowMessageBox(string message, string caption)
		{
			MessageBoxServiceRequest request = new MessageBoxServiceRequest();
			request.Message = message;
			request.Caption = caption;
			request.Button = MessageBoxButton.YesNo;
			request.Icon = MessageBoxImage.Exclamation;
			return ((MessageBoxServiceResponse)base.RaiseServiceRequested(request)).Result == MessageBoxResult.Yes;
		}

		internal unsafe MainDataModel* MainDataModel
		{
			get
			{
				return this._mainDataModel;
			}
		}

		/// <summary>
		/// Native callback for changes to the file vector. Add inserts at newIndex, Remove deletes
		/// at oldIndex, Reset empties the list, and any other action value is ignored.
		/// </summary>
		private unsafe void MainDataModelFilesOnCollectionChanged(MainDataModel* sender, MainDataModel.CollectionChangedAction action, int oldIndex, int newIndex, [MarshalAs(UnmanagedType.U1)] bool async)
		{
			switch (action)
			{
			case DataModels.MainDataModel.CollectionChangedAction.Add:
				// When async, the view model is built on the dispatcher thread, because AllFiles
				// is bound to the UI. The file is read when the add is announced, because later adds
				// move the vector's elements before the handler runs.
				if (async)
				{
					// Each vector element is 8 bytes from the data start, so index 3 is read 24
					// bytes in. The handle is dereferenced into a local so that it can travel with
					// the queued call.
					std.FileHandle handle = *(std.FileHandle*)(newIndex * 8 + *(int*)Module1.GetModelFilesField(this.MainDataModel));
					this._dispatcher.BeginInvoke(this._mainDataModelOnFileAddedAction, newIndex, handle);
				}
				else
				{
					std.FileVector* files = Module1.GetModelFilesField(this.MainDataModel);
					// Synchronous adds give FileViewModel a pointer into the vector element
					// itself, not a local copy.
					std.FileHandle* ptr = (std.FileHandle*)(newIndex * 8 + *(int*)files);
					this.AllFiles.Insert(newIndex, new FileViewModel(ptr, this));
				}
				break;
			case DataModels.MainDataModel.CollectionChangedAction.Remove:
				// Only Add looks at the async flag. Remove and Reset always apply to AllFiles on
				// the calling thread.
				this.AllFiles.RemoveAt(oldIndex);
				break;
			case DataModels.MainDataModel.CollectionChangedAction.Reset:
				// Removing from the end one item at a time raises a Remove event for each file, so
				// OnFileRemoved ungroups and disposes it. Clear would raise Reset, which
				// AllFilesOnCollectionChanged ignores.
				while (this.AllFiles.Count != 0)
				{
					this.AllFiles.RemoveAt(this.AllFiles.Count - 1);
				}
				break;
			}
		}

		/// <summary>
		/// Sends each file entering AllFiles through OnFileAdded and each file leaving through
		/// OnFileRemoved. Replace does both, old items first. Null items are skipped, and Move and
		/// Reset do nothing.
		/// </summary>
		private void AllFilesOnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
			case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
				for (int i = 0; i < e.NewItems.Count; i++)
				{
					FileViewModel added = (FileViewModel)e.NewItems[i];
					if (added != null)
					{
						this.OnFileAdded(added);
					}
				}
				break;
			case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
				for (int i = 0; i < e.OldItems.Count; i++)
				{
					FileViewModel removed = (FileViewModel)e.OldItems[i];
					if (removed != null)
					{
						this.OnFileRemoved(removed);
					}
				}
				break;
			case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
				for (int i = 0; i < e.OldItems.Count; i++)
				{
					FileViewModel removed = (FileViewModel)e.OldItems[i];
					if (removed != null)
					{
						this.OnFileRemoved(removed);
					}
				}
				for (int i = 0; i < e.NewItems.Count; i++)
				{
					FileViewModel added = (FileViewModel)e.NewItems[i];
					if (added != null)
					{
						this.OnFileAdded(added);
					}
				}
				break;
			}
		}

		/// <summary>
		/// Subscribes to the file and sorts it into the groupings: PersonalFiles when its id
		/// matches PersonalId, ReferenceFiles when flagged, and the person with its id. For
		/// example, the first file with id 7 creates person 7, and a second file with id 7 joins
		/// that person.
		/// </summary>
		private void OnFileAdded(FileViewModel file)
		{
			file.PropertyChanged += this.FileOnPropertyChanged;
			if (this.PersonalId == file.PersonalId)
			{
				this.PersonalFiles.Add(file);
			}
			if (file.IsReference)
			{
				this.ReferenceFiles.Add(file);
			}
			PersonViewModel person = null;
			for (int num = 0; num < this.People.Count; num++)
			{
				if (this.People[num].Id == file.PersonalId)
				{
					person = this.People[num];
					break;
				}
			}
			if (person != null)
			{
				person.AddFile(file);
				return;
			}
			person = new PersonViewModel(file.PersonalId);
			person.AddFile(file);
			this.People.Add(person);
		}

		/// <summary>
		/// Undoes OnFileAdded and then disposes the file. The person is looked up by the file's
		/// current PersonalId, and a person left with no files is removed and disposed.
		/// </summary>
		private void OnFileRemoved(FileViewModel file)
		{
			if (this.PersonalFiles.Contains(file))
			{
				this.PersonalFiles.Remove(file);
			}
			if (this.ReferenceFiles.Contains(file))
			{
				this.ReferenceFiles.Remove(file);
			}
			PersonViewModel person = null;
			for (int num = 0; num < this.People.Count; num++)
			{
				if (this.People[num].Id == file.PersonalId)
				{
					person = this.People[num];
					break;
				}
			}
			if (person != null)
			{
				person.RemoveFile(file);
				if (person.IsEmpty)
				{
					this.People.Remove(person);
					person.Dispose();
				}
			}
			file.PropertyChanged -= this.FileOnPropertyChanged;
			file.Dispose();
		}

		/// <summary>
		/// Only IsReference changes matter here. They keep ReferenceFiles in step when a file is
		/// flagged or unflagged after it was added, and the Contains checks stop repeated
		/// notifications from adding duplicates.
		/// </summary>
		private void FileOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			FileViewModel file = sender as FileViewModel;
			if (file != null && e.PropertyName == "IsReference")
			{
				if (file.IsReference)
				{
					if (!this.ReferenceFiles.Contains(file))
					{
						this.ReferenceFiles.Add(file);
					}
				}
				else if (this.ReferenceFiles.Contains(file))
				{
					this.ReferenceFiles.Remove(file);
				}
			}
		}

		/// <summary>
		/// Dispatcher-side half of an async add, which inserts at the index captured when the add
		/// was announced. The address given to FileViewModel is that of this call's own copy of the
		/// handle.
		/// </summary>
		private unsafe void MainDataModelOnFileAdded(int mainDataModelOnFileAddedIndex, std.FileHandle handle)
		{
			this.AllFiles.Insert(mainDataModelOnFileAddedIndex, new FileViewModel(&handle, this));
		}

		/// <summary>
		/// TargetFile is cleared before State is set, so the State setter sees no target and turns
		/// privacy mode on.
		/// </summary>
		private void SelectPersonalIdCommandOnExecute()
		{
			if (this.StopPlayCommand.CanExecute(null))
			{
				this.StopPlayCommand.Execute(null);
			}
			this.PersonalIdEditor.PersonalId = 0;
			this.PersonalIdEditor.TargetFile = null;
			this.State = MainWindowState.PersonalIdEditor;
		}

		/// <summary>
		/// Playback is stopped before the window switches to the recorder state.
		/// </summary>
		private void RecorderCommandOnExecute()
		{
			if (this.StopPlayCommand.CanExecute(null))
			{
				this.StopPlayCommand.Execute(null);
			}
			this.State = MainWindowState.Recorder;
		}

		[return: MarshalAs(UnmanagedType.U1)]
		private bool RecorderCommandOnCanExecute()
		{
			return this.Recorder.IsValid;
		}

		private void ExitCommandOnExecute()
		{
			WindowManagementServiceRequest request = new WindowManagementServiceRequest();
			request.Action = WindowManagementAction.Close;
			base.RaiseServiceRequested(request);
		}

		private unsafe void StartPlayCommandOnExecute()
		{
			// When the position is at or past the end marker, playback rewinds to 0 first. For
			// example, end 5000 and position 5000 restart from 0, not from PlayBeginPosition.
			if (this.PlayEndPosition <= this.PlayPosition)
			{
				this.PlayPosition = 0;
			}
			Module1.StartPlayback(this.MainDataModel);
		}

		private unsafe void StopPlayCommandOnExecute()
		{
			Module1.StopPlayback(this.MainDataModel);
		}

		private unsafe void StartTrimCommandOnExecute()
		{
			Module1.StartTrimming(this.MainDataModel);
		}

		/// <summary>
		/// Depends only on SelectedFile, which is why the SelectedFile setter raises
		/// CanExecuteChanged on this command.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		private bool StartTrimCommandOnCanExecute()
		{
			return this.SelectedFile != null;
		}

		private unsafe void CancelTrimCommandOnExecute()
		{
			Module1.CancelTrimming(this.MainDataModel);
		}

		/// <summary>
		/// In Main state, and only while no text is being edited, Space toggles playback for a
		/// selected file and Return opens the recorder. Return is marked handled even when the
		/// recorder cannot start. Other states pass the raw event to their child view model.
		/// </summary>
		private void KeyDownCommandOnExecute(System.Windows.Input.KeyEventArgs e)
		{
			System.Windows.Input.Key key = e.Key;
			switch (this.State)
			{
			case MainWindowState.Main:
				if (!this.TextEditing)
				{
					if (key != System.Windows.Input.Key.Space)
					{
						if (key == System.Windows.Input.Key.Return)
						{
							if (this.RecorderCommand.CanExecute(null))
							{
								this.RecorderCommand.Execute(null);
							}
							e.Handled = true;
						}
					}
					else if (this.SelectedFile != null)
					{
						if (this.IsPlaying)
						{
							if (this.StopPlayCommand.CanExecute(null))
							{
								this.StopPlayCommand.Execute(null);
							}
						}
						else if (this.StartPlayCommand.CanExecute(null))
						{
							this.StartPlayCommand.Execute(null);
						}
						e.Handled = true;
					}
				}
				break;
			case MainWindowState.Recorder:
				this.Recorder.OnKeyDown(e);
				break;
			case MainWindowState.PersonalIdEditor:
				this.PersonalIdEditor.OnKeyDown(e);
				break;
			}
		}

		/// <summary>
		/// Clears the selection and the editor's id, then opens the personal-id editor when that
		/// command can execute.
		/// </summary>
		private void InitializeCommandOnExecute(System.Windows.RoutedEventArgs e)
		{
			this.SelectedFile = null;
			this.PersonalIdEditor.PersonalId = 0;
			if (this.SelectPersonalIdCommand.CanExecute(null))
			{
				this.SelectPersonalIdCommand.Execute(null);
			}
		}

		/// <summary>
		/// Handles window closing and tries to cancel recording first. If recording continues, the
		/// close is vetoed and nothing is saved. Otherwise playback and trimming are stopped and
		/// three user settings are saved.
		/// </summary>
		private void FinalizeCommandOnExecute(CancelEventArgs e)
		{
			if (this.Recorder.CancelCommand.CanExecute(null))
			{
				this.Recorder.CancelCommand.Execute(null);
				// Checked right after the cancel; if recording is still running, the window stays
				// open.
				if (this.Recorder.IsRecording)
				{
					e.Cancel = true;
					return;
				}
			}
			if (this.StopPlayCommand.CanExecute(null))
			{
				this.StopPlayCommand.Execute(null);
			}
			if (this.CancelTrimCommand.CanExecute(null))
			{
				this.CancelTrimCommand.Execute(null);
			}
			// Only the data folder, timestamp visibility and Smile are written. The capture
			// device, frame format and gyro sensor entries keep their stored values.
			Settings settings = new Settings();
			settings.DataFolderPath = this.DataFolderPath;
			settings.IsTimeStampVisible = this.Recorder.IsTimeStampVisible;
			settings.Smile = this.Recorder.Smile;
			settings.Save();
		}
	}
}

namespace RalleTra.Core.DataModels
{
	/// <summary>
	/// User-scoped application settings stored through the base indexer under each property's name.
	/// DefaultSettingValue strings apply until a value is saved and are converted to the property
	/// type, so "True" becomes true.
	/// </summary>
	[System.Reflection.DefaultMember("Item")]
	public class Settings : System.Configuration.ApplicationSettingsBase
	{
		[System.Configuration.UserScopedSetting]
		[System.Configuration.DefaultSettingValue(".\\Data\\")]
		public string DataFolderPath
		{
			get
			{
				return (string)this["DataFolderPath"];
			}
			set
			{
				this["DataFolderPath"] = value;
			}
		}

		[System.Configuration.UserScopedSetting]
		[System.Configuration.DefaultSettingValue("")]
		public string CaptureDeviceSymbolicLink
		{
			get
			{
				return (string)this["CaptureDeviceSymbolicLink"];
			}
			set
			{
				this["CaptureDeviceSymbolicLink"] = value;
			}
		}

		[System.Configuration.DefaultSettingValue("")]
		[System.Configuration.UserScopedSetting]
		public string CaptureFrameFormatName
		{
			get
			{
				return (string)this["CaptureFrameFormatName"];
			}
			set
			{
				this["CaptureFrameFormatName"] = value;
			}
		}

		[System.Configuration.DefaultSettingValue("")]
		[System.Configuration.UserScopedSetting]
		public string GyroSensorName
		{
			get
			{
				return (string)this["GyroSensorName"];
			}
			set
			{
				this["GyroSensorName"] = value;
			}
		}

		[System.Configuration.DefaultSettingValue("True")]
		[System.Configuration.UserScopedSetting]
		public bool IsTimeStampVisible
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return (bool)this["IsTimeStampVisible"];
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set
			{
				this["IsTimeStampVisible"] = value;
			}
		}

		[System.Configuration.UserScopedSetting]
		[System.Configuration.DefaultSettingValue("False")]
		public bool Smile
		{
			[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			get
			{
				return (bool)this["Smile"];
			}
			[param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
			set
			{
				this["Smile"] = value;
			}
		}
	}
}
