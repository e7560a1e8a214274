using System;
using System.Runtime.InteropServices;
using RalleTra.Core.DataModels;

/// <summary>
/// Plays the selected recording through Media Foundation: the session runs on its own thread and
/// hands each sample to the sample grabber sink, which puts it into the model's frame.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 96)]
internal unsafe struct MediaPlayer
{
	[FieldOffset(0)] internal SampleGrabberSinkCallback Sink;
	[FieldOffset(8)] internal MediaSessionCallback Session;
	[FieldOffset(16)] internal MainDataModel* Model;
	/// <summary>
	/// The MFSourceReader of the recording.
	/// </summary>
	[FieldOffset(24)] internal IntPtr Reader;
	/// <summary>
	/// The session thread while playing.
	/// </summary>
	[FieldOffset(32)] internal IntPtr Thread;
	[FieldOffset(40)] internal long FrameDuration;
	[FieldOffset(52)] internal int Width;
	[FieldOffset(56)] internal int Height;
	[FieldOffset(72)] internal long Length;
	[FieldOffset(80)] internal long Position;
	[FieldOffset(88)] internal byte IsPlaying;
	[FieldOffset(89)] internal byte Flag89;

	[StructLayout(LayoutKind.Explicit, Size = 8)]
	internal struct SampleGrabberSinkCallback
	{
		[FieldOffset(0)] internal MediaPlayer* Player;
	}

	[StructLayout(LayoutKind.Explicit, Size = 8)]
	internal struct MediaSessionCallback
	{
		[FieldOffset(0)] internal MediaPlayer* Player;
	}
}
