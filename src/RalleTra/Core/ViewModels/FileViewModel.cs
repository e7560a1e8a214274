/*
 * Wraps one native file record for binding, reading every property from the record through Module1
 * on each get, so nothing is cached here. The constructor connects the record's slot to
 * RaisePropertyChanged, so bindings hear of the changes the native side reports by property name.
 * Dispose releases that slot at most once and drops the owner. EditPersonalIdCommand opens the
 * owner's personal id editor aimed at this record.
 */
using Gazette.ComponentModel;
using Gazette.Windows.Input;
using RalleTra.Core.DataModels;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace RalleTra.Core.ViewModels
{
	/// <summary>
	/// A recording in the lists; the native file raises its changes through the file's slot.
	/// </summary>
	public sealed class FileViewModel : BindableBase, IDisposable
	{
		/// <summary>
		/// Set to null by Dispose, which checks it so that a second call does not release the slot
		/// again.
		/// </summary>
		private unsafe MainDataModel.File* _file;

		private MainWindowViewModel _owner;

		private RelayCommand _editPersonalIdCommand;

		internal unsafe FileViewModel(std.FileHandle* handle, MainWindowViewModel owner)
		{
			this._file = handle->File;
			this._owner = owner;
			this._editPersonalIdCommand = new RelayCommand(this.EditPersonalIdCommandOnExecute);
			Module1.ConnectSlot(this._file, new Action<string>(base.RaisePropertyChanged));
		}

		internal unsafe MainDataModel.File* File
		{
			get { return this._file; }
		}

		public unsafe string Name
		{
			get { return Module1.GetFileNameField(this._file)->ToString(); }
		}

		public unsafe string Time
		{
			get
			{
				_SYSTEMTIME* time = Module1.GetFileTimeField(this._file);
				// Every field is zero-padded to a fixed width: year 2026, month 12, day 13,
				// 9:30:00 gives "2026/12/13 09:30:00".
				return string.Format(CultureInfo.CurrentCulture, "{0:D4}/{1:D2}/{2:D2} {3:D2}:{4:D2}:{5:D2}", time->wYear, time->wMonth, time->wDay, time->wHour, time->wMinute, time->wSecond);
			}
		}

		public unsafe int PersonalId
		{
			get { return Module1.GetFilePersonalId(this._file); }
		}

		public unsafe bool IsReference
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get { return Module1.IsFileReference(this._file); }
			[param: MarshalAs(UnmanagedType.U1)]
			set { Module1.SetFileReference(this._file, value); }
		}

		public ICommand EditPersonalIdCommand
		{
			get { return this._editPersonalIdCommand; }
		}

		private void EditPersonalIdCommandOnExecute()
		{
			// As SelectPersonalIdCommandOnExecute, but with this file as the target, so privacy mode
			// stays off.
			this._owner.PersonalIdEditor.PersonalId = 0;
			// The id is reset to 0 so typing starts from an empty id. State is set last, so the
			// view switches only once the editor holds its id and target.
			this._owner.PersonalIdEditor.TargetFile = this;
			this._owner.State = MainWindowState.PersonalIdEditor;
		}

		public unsafe void Dispose()
		{
			if (this._file != null)
			{
				Module1.ReleaseSlot(this._file);
				this._file = null;
			}
			this._editPersonalIdCommand = null;
			this._owner = null;
		}
	}
}
