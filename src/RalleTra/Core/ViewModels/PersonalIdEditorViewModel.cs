/*
 * Builds a personal id from key presses: digits append, Backspace drops the last digit, Enter
 * stores the id and Escape leaves without storing. Enter writes the id to TargetFile through the
 * native model when a target is set, and otherwise to the owner's PersonalId. Leave then clears
 * the target and returns the owner to Main.
 */
using Gazette.ComponentModel;
using System;
using System.Windows.Input;

namespace RalleTra.Core.ViewModels
{
	/// <summary>
	/// Types a personal id: the main view model's, or that of TargetFile when one is set.
	/// </summary>
	public sealed class PersonalIdEditorViewModel : BindableBase, IDisposable
	{
		private MainWindowViewModel _owner;

		private int _personalId;

		private FileViewModel _targetFile;

		public PersonalIdEditorViewModel(MainWindowViewModel owner)
		{
			this._owner = owner;
		}

		public int PersonalId
		{
			get { return this._personalId; }
			set { base.SetProperty<int>(ref this._personalId, value, "PersonalId"); }
		}

		public FileViewModel TargetFile
		{
			get { return this._targetFile; }
			set { base.SetProperty<FileViewModel>(ref this._targetFile, value, "TargetFile"); }
		}

		public unsafe void OnKeyDown(KeyEventArgs e)
		{
			Key key = e.Key;
			if (key >= Key.NumPad0 && key <= Key.NumPad9)
			{
				// Maps keypad digits onto the top-row digit keys, relying on both ranges being
				// consecutive in Key; for example, NumPad7 becomes D7.
				key = Key.D0 + (key - Key.NumPad0);
			}
			if (key >= Key.D0 && key <= Key.D9)
			{
				// Nine digits at most, so the id stays a positive int.
				if (this.PersonalId < 100000000)
				{
					// For example, 12345678 followed by 9 gives 123456789; from there the check
					// fails and further digits are ignored.
					this.PersonalId = this.PersonalId * 10 + (key - Key.D0);
				}
			}
			else if (key == Key.Back)
			{
				// Integer division drops the last digit: 123 becomes 12, and 0 stays 0.
				this.PersonalId /= 10;
			}
			else if (key == Key.Return)
			{
				if (this.TargetFile != null)
				{
					Module1.SetFilePersonalId(this._owner.MainDataModel, this.TargetFile.File, this.PersonalId);
				}
				else
				{
					this._owner.PersonalId = this.PersonalId;
				}
				this.Leave();
			}
			else if (key == Key.Escape)
			{
				this.Leave();
			}
			else
			{
				// Any other key returns before Handled is set, so the event keeps routing.
				return;
			}
			e.Handled = true;
		}

		private void Leave()
		{
			this.TargetFile = null;
			this._owner.State = MainWindowState.Main;
		}

		public void Dispose()
		{
			this._targetFile = null;
			this._owner = null;
		}
	}
}
