// Stand-in for Windows Media Foundation, which exists only on Windows: a source reader that reads a
// recording frame by frame (the plain format that stubs/Gazelle.cs writes), a capture device that
// makes its frames from the clock, and the presentation clock type that a sample grabber sink is
// handed.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal struct IMFPresentationClock
{
}

internal sealed unsafe class MFSourceReader : IDisposable
{
	private readonly FileStream _stream;

	private readonly byte[] _sample;

	internal readonly int Width;

	internal readonly int Height;

	internal readonly long FrameDuration;

	internal readonly int FrameCount;

	internal MFSourceReader(string path)
	{
		// Delete sharing lets the program rename a recording while it is open.
		this._stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		BinaryReader header = new BinaryReader(this._stream);
		this.Width = header.ReadInt32();
		this.Height = header.ReadInt32();
		this.FrameDuration = header.ReadInt64();
		this.FrameCount = header.ReadInt32();
		this._sample = new byte[this.Width * this.Height * 4];
	}

	internal long Duration
	{
		get { return this.FrameDuration * this.FrameCount; }
	}

	/// <summary>
	/// Reads the frame on show at the given time (100-ns units) into Width * Height * 4 bytes.
	/// </summary>
	internal void ReadSample(long time, byte* buffer)
	{
		long index = Math.Max(0L, Math.Min(time / this.FrameDuration, this.FrameCount - 1L));
		this._stream.Position = Gazelle.Core.VideoWriter.HeaderSize + index * this._sample.Length;
		for (int read = 0; read < this._sample.Length;)
		{
			int count = this._stream.Read(this._sample, read, this._sample.Length - read);
			if (count == 0)
			{
				throw new EndOfStreamException();
			}
			read += count;
		}
		Marshal.Copy(this._sample, 0, (IntPtr)buffer, this._sample.Length);
	}

	public void Dispose()
	{
		this._stream.Dispose();
	}
}

/// <summary>
/// The one capture device of this stand-in, with its frame formats by name.
/// </summary>
internal sealed unsafe class MFCaptureDevice
{
	private static readonly string[] FrameFormatNames = { "640x480", "320x240" };

	private readonly Stopwatch _clock = Stopwatch.StartNew();

	private long _next;

	internal readonly int Width;

	internal readonly int Height;

	internal readonly long FrameDuration = 333333;

	private MFCaptureDevice(string frameFormatName)
	{
		string[] size = frameFormatName.Split('x');
		this.Width = int.Parse(size[0]);
		this.Height = int.Parse(size[1]);
	}

	/// <summary>
	/// Opens the device and frame format named; the first of each where a name is empty or unknown.
	/// </summary>
	internal static MFCaptureDevice Open(string symbolicLink, string frameFormatName)
	{
		return new MFCaptureDevice(FrameFormatNames[Math.Max(0, Array.IndexOf(FrameFormatNames, frameFormatName))]);
	}

	/// <summary>
	/// Waits for the clock to reach the next frame and returns its time (100-ns units).
	/// </summary>
	internal long WaitForSample()
	{
		long now = this._clock.Elapsed.Ticks;
		this._next = Math.Max(this._next + this.FrameDuration, now);
		Thread.Sleep(TimeSpan.FromTicks(this._next - now));
		return this._next;
	}

	/// <summary>
	/// Makes the frame of the given time: grey bands that move on by a pixel each frame.
	/// </summary>
	internal void ReadSample(long time, byte* buffer)
	{
		int shift = (int)(time / this.FrameDuration);
		for (int y = 0; y < this.Height; y++)
		{
			for (int x = 0; x < this.Width; x++)
			{
				byte* pixel = buffer + (y * this.Width + x) * 4;
				pixel[0] = pixel[1] = pixel[2] = (byte)(x + y + shift);
				pixel[3] = 255;
			}
		}
	}
}
