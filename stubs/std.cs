// Stand-in for the pieces of the C++ standard library that the native objects are built from:
// std::wstring, the vector of the model's files with its 8-byte element, the shared pointers and
// the std::function slots through which the native objects call their view models. Memory comes
// from Marshal.AllocHGlobal; a slot's handle is a GCHandle of its target at the slot's offset 36.
using System;
using System.Runtime.InteropServices;
using RalleTra.Core.DataModels;

namespace std
{
	[StructLayout(LayoutKind.Explicit, Size = 24)]
	internal struct wstring
	{
		[FieldOffset(0)] private IntPtr _chars;
		[FieldOffset(8)] private int _length;

		internal wstring(string value)
		{
			this._chars = Marshal.StringToHGlobalUni(value);
			this._length = value.Length;
		}

		internal void Assign(string value)
		{
			this.Free();
			this = new wstring(value);
		}

		internal void Free()
		{
			Marshal.FreeHGlobal(this._chars);
			this._chars = IntPtr.Zero;
			this._length = 0;
		}

		public override string ToString()
		{
			return this._chars == IntPtr.Zero ? string.Empty : Marshal.PtrToStringUni(this._chars, this._length);
		}
	}

	/// <summary>
	/// A shared pointer to a File; the view model reads the elements 8 bytes apart.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 8)]
	internal unsafe struct FileHandle
	{
		[FieldOffset(0)] internal MainDataModel.File* File;
	}

	[StructLayout(LayoutKind.Explicit, Size = 16)]
	internal unsafe struct FileVector
	{
		[FieldOffset(0)] internal FileHandle* First;
		[FieldOffset(8)] internal int Count;
		[FieldOffset(12)] internal int Capacity;

		internal void Insert(int index, MainDataModel.File* file)
		{
			if (this.Count == this.Capacity)
			{
				this.Capacity = Math.Max(8, this.Capacity * 2);
				IntPtr size = (IntPtr)(this.Capacity * sizeof(FileHandle));
				this.First = (FileHandle*)(this.First == null ? Marshal.AllocHGlobal(size) : Marshal.ReAllocHGlobal((IntPtr)this.First, size));
			}
			for (int i = this.Count; i > index; i--)
			{
				this.First[i] = this.First[i - 1];
			}
			this.First[index].File = file;
			this.Count++;
		}

		internal void Clear()
		{
			Marshal.FreeHGlobal((IntPtr)this.First);
			this = default(FileVector);
		}
	}

	/// <summary>
	/// The recorder's shared pointer to its capture device.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 8)]
	internal struct SharedSource
	{
		[FieldOffset(0)] internal IntPtr Handle;
	}

	[StructLayout(LayoutKind.Explicit, Size = 8)]
	internal struct SharedItems
	{
		[FieldOffset(0)] internal IntPtr Handle;
	}

	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal struct ModelChangedCallback
	{
		[FieldOffset(36)] internal IntPtr Handle;
	}

	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal struct FrameConnection
	{
		[FieldOffset(36)] internal IntPtr Handle;
	}

	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal struct FileChangedCallback
	{
		[FieldOffset(36)] internal IntPtr Handle;
	}

	[StructLayout(LayoutKind.Explicit, Size = 40)]
	internal struct RecorderChangedCallback
	{
		[FieldOffset(36)] internal IntPtr Handle;
	}
}
