using System;
using System.Runtime.InteropServices;

namespace RalleTra.Core.DataModels
{
	/// <summary>
	/// The native model: the data folder and its recordings, the player of the selected one, the
	/// recorder and the trimming worker. Module1 reads it at the offsets of a 32-bit process; each
	/// pointer-sized field has room for 8 bytes as well.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 328)]
	internal unsafe struct MainDataModel
	{
		/// <summary>
		/// The view model's slot for file-list and property changes; its handle is at 52.
		/// </summary>
		[FieldOffset(16)] internal std.ModelChangedCallback Changed;
		/// <summary>
		/// The frame slot; its handle at 92 is a NativeValue.
		/// </summary>
		[FieldOffset(56)] internal std.FrameConnection FrameChanged;
		[FieldOffset(112)] internal std.wstring Name;
		[FieldOffset(136)] internal std.wstring Path;
		[FieldOffset(160)] internal std.FileVector Files;
		[FieldOffset(176)] internal MediaPlayer* Player;
		[FieldOffset(184)] internal long PlayBegin;
		[FieldOffset(192)] internal long PlayEnd;
		[FieldOffset(200)] internal File* SelectedFile;
		[FieldOffset(208)] internal Recorder* ModelRecorder;
		/// <summary>
		/// The trimming worker thread while one runs.
		/// </summary>
		[FieldOffset(216)] internal IntPtr Trimming;
		/// <summary>
		/// The frame on show, from the player or the camera.
		/// </summary>
		[FieldOffset(224)] internal cv.Mat Frame;
		[FieldOffset(260)] internal byte RepeatPlay;
		[FieldOffset(261)] internal byte IsLocked;
		[FieldOffset(262)] internal byte IsPending;
		[FieldOffset(263)] internal byte CancelTrimming;
		[FieldOffset(304)] internal double TrimmingProgress;
		[FieldOffset(312)] internal int PersonalId;
		[FieldOffset(316)] internal std.SharedItems Items;

		internal enum CollectionChangedAction
		{
			Add,
			Remove,
			Reset
		}

		/// <summary>
		/// A recording; its id, time and reference mark come from its name.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 152)]
		internal struct File
		{
			[FieldOffset(0)] internal std.FileChangedCallback Changed;
			[FieldOffset(44)] internal std.wstring Name;
			[FieldOffset(68)] internal int Size;
			[FieldOffset(72)] internal _SYSTEMTIME Time;
			[FieldOffset(88)] internal std.wstring Path;
			[FieldOffset(112)] internal byte IsSaved;
			[FieldOffset(116)] internal std.wstring Extension;
			[FieldOffset(140)] internal int PersonalId;
			[FieldOffset(144)] internal byte IsReference;
		}

		[StructLayout(LayoutKind.Explicit, Size = 512)]
		internal struct Recorder
		{
			[FieldOffset(0)] internal std.RecorderChangedCallback Changed;
			/// <summary>
			/// The capture device.
			/// </summary>
			[FieldOffset(44)] internal std.SharedSource Source;
			[FieldOffset(56)] internal MainDataModel* Model;
			/// <summary>
			/// A capture device is open.
			/// </summary>
			[FieldOffset(64)] internal byte IsActive;
			[FieldOffset(68)] internal int FrameCount;
			/// <summary>
			/// Outside the recorder state the camera's frames are not shown.
			/// </summary>
			[FieldOffset(72)] internal byte IsPaused;
			/// <summary>
			/// The capture thread.
			/// </summary>
			[FieldOffset(80)] internal IntPtr Thread;
			/// <summary>
			/// The file of the recording being written.
			/// </summary>
			[FieldOffset(88)] internal std.wstring Path;
			[FieldOffset(112)] internal MVUSBCAM_GYRO_INFO GyroInfo;
			[FieldOffset(296)] internal Gazelle.Core.VideoWriter Writer;
			[FieldOffset(448)] internal byte IsRecording;
			[FieldOffset(449)] internal byte RecordingFlag449;
			[FieldOffset(450)] internal byte RecordingFlag450;
			/// <summary>
			/// Seconds recorded, shown as the time stamp.
			/// </summary>
			[FieldOffset(480)] internal double Time;
			[FieldOffset(504)] internal double TimeB;
		}
	}

	/// <summary>
	/// What the model's change slot holds: the view model's handlers of file-list and property changes.
	/// </summary>
	internal sealed class ModelChangedHandlers
	{
		internal FilesChangedHandler FilesChanged;

		internal Action<string> PropertyChanged;
	}

	internal unsafe delegate void FilesChangedHandler(MainDataModel* sender, MainDataModel.CollectionChangedAction action, int oldIndex, int newIndex, bool async);
}
