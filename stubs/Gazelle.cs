// Stand-in for the maker's Gazelle.Core.VideoWriter, which no registry serves. It writes frames into
// the plain recording that stubs/MediaFoundation.cs reads: a header (width, height, frame duration
// in 100-ns units, frame count), then each frame as raw BGRA rows.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Gazelle.Core
{
	[StructLayout(LayoutKind.Explicit, Size = 16)]
	internal unsafe struct VideoWriter
	{
		internal const int HeaderSize = 20;

		[FieldOffset(0)] private IntPtr _stream;
		[FieldOffset(8)] private int _frameCount;
		[FieldOffset(12)] private byte _isFinished;

		internal bool IsFinished
		{
			get { return this._isFinished != 0; }
		}

		internal void Open(string path, int width, int height, long frameDuration)
		{
			FileStream stream = new FileStream(path, FileMode.CreateNew);
			BinaryWriter header = new BinaryWriter(stream);
			header.Write(width);
			header.Write(height);
			header.Write(frameDuration);
			header.Write(0);
			header.Flush();
			this._stream = GCHandle.ToIntPtr(GCHandle.Alloc(stream));
			this._frameCount = 0;
			this._isFinished = 0;
		}

		internal void Write(cv.Mat* frame)
		{
			Stream stream = (Stream)GCHandle.FromIntPtr(this._stream).Target;
			byte[] row = new byte[frame->cols * 4];
			for (int y = 0; y < frame->rows; y++)
			{
				Marshal.Copy((IntPtr)(frame->data + y * frame->step), row, 0, row.Length);
				stream.Write(row, 0, row.Length);
			}
			this._frameCount++;
		}

		/// <summary>
		/// Writes the frame count into the header and closes the file; the writer has then finished.
		/// </summary>
		internal void Release()
		{
			GCHandle handle = GCHandle.FromIntPtr(this._stream);
			Stream stream = (Stream)handle.Target;
			stream.Position = HeaderSize - 4;
			new BinaryWriter(stream).Write(this._frameCount);
			stream.Dispose();
			handle.Free();
			this._stream = IntPtr.Zero;
			this._isFinished = 1;
		}
	}
}
