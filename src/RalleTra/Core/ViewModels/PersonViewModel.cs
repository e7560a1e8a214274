/*
 * Holds the files of one personal id. IsEmpty is computed from the count on each read and raises
 * no change notice, so it has to be read again after each removal. Dispose only empties the list;
 * it does not dispose the file view models it held.
 */
using System;
using System.Collections.ObjectModel;

namespace RalleTra.Core.ViewModels
{
	/// <summary>
	/// A group of the People list: the files of one personal id.
	/// </summary>
	public sealed class PersonViewModel : IDisposable
	{
		private readonly int _id;

		private ObservableCollection<FileViewModel> _files = new ObservableCollection<FileViewModel>();

		public PersonViewModel(int id)
		{
			this._id = id;
		}

		public int Id
		{
			get { return this._id; }
		}

		public ObservableCollection<FileViewModel> Files
		{
			get { return this._files; }
		}

		public bool IsEmpty
		{
			get { return this._files.Count == 0; }
		}

		public void AddFile(FileViewModel file)
		{
			this._files.Add(file);
		}

		public void RemoveFile(FileViewModel file)
		{
			this._files.Remove(file);
		}

		public void Dispose()
		{
			this._files.Clear();
		}
	}
}
