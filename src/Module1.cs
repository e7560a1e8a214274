/*
 * Reads and writes fields of native objects (media player, file records, recorder, main data
 * model) at fixed byte offsets from their base pointers. It also holds small math helpers for 3D
 * rotation, quaternion sign flips and stepping a timestamp. Model-level accessors load the player
 * pointer from offset 176 and return 0, false or do nothing when it is null; otherwise they pass
 * the pointer to the player-level readers. Property-change raisers call their handler only when a
 * callback slot is non-null. The sink clock callbacks return 0 without acting, and the rotation
 * helpers overwrite their coordinates in place through pointers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using RalleTra.Core.DataModels;

internal unsafe partial class Module1
{
    [SuppressUnmanagedCodeSecurity]
    internal static float* GetMatFloat(cv.Mat* mat, int row, int col)
    {
        // The row offset uses the matrix's step as its stride and the column offset uses 4 bytes
        // per float. With step 12, element (1,2) is at data + 12 + 8 = data + 20. There is no
        // bounds or type check, so the matrix must hold single floats and the indices must be in
        // range.
        return (float*)(mat->data + row * mat->step + col * sizeof(float));
    }

    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsVideoWriterFinished(Gazelle.Core.VideoWriter* writer)
    {
        return writer->IsFinished;
    }

    internal static int GetPlayerWidth(MediaPlayer* player)
    {
        // The caller must pass a non-null player, because the field at offset 52 is read directly.
        // The model-level wrappers below check for null before calling the length, position and
        // playing readers.
        return *(int*)((byte*)player + 52);
    }

    internal static int GetPlayerHeight(MediaPlayer* player)
    {
        return *(int*)((byte*)player + 56);
    }

    internal static long GetPlayerLength(MediaPlayer* player)
    {
        return *(long*)((byte*)player + 72);
    }

    internal static long GetPlayerPosition(MediaPlayer* player)
    {
        return *(long*)((byte*)player + 80);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsPlayerPlaying(MediaPlayer* player)
    {
        // Any nonzero byte counts as true, not only 1.
        return *((byte*)player + 88) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsPlayerFlag89(MediaPlayer* player)
    {
        return *((byte*)player + 89) != 0;
    }

    /// <summary>
    /// Returning 0 (S_OK) accepts the clock event and ignores the time values. The other sink
    /// callbacks below do the same.
    /// </summary>
    internal static int OnClockStart(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, long systemTime, long clockStartOffset)
    {
        return 0;
    }

    internal static int OnClockStop(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, long systemTime)
    {
        return 0;
    }

    internal static int OnClockPause(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, long systemTime)
    {
        return 0;
    }

    internal static int OnClockRestart(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, long systemTime)
    {
        return 0;
    }

    internal static int OnClockSetRate(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, long systemTime, float rate)
    {
        return 0;
    }

    internal static int OnSetPresentationClock(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, IMFPresentationClock* clock)
    {
        return 0;
    }

    internal static int OnShutdown(MediaPlayer.SampleGrabberSinkCallback* callbackPtr)
    {
        return 0;
    }

    // E_NOTIMPL
    internal static int GetParameters(MediaPlayer.MediaSessionCallback* callbackPtr, uint* flags, uint* queue)
    {
        // Neither flags nor queue is written, so callers must not read them after this result.
        return -2147467263;
    }

    internal static void Conjugate(Quaternion* quaternion)
    {
        // The quaternion is read as four consecutive floats. Indices 1 to 3 are negated and index
        // 0 is kept, so (1, 2, 3, 4) becomes (1, -2, -3, -4).
        float* components = (float*)quaternion;
        components[1] = components[1] * -1f;
        components[2] = components[2] * -1f;
        components[3] = components[3] * -1f;
    }

    internal static std.wstring* GetFileNameField(MainDataModel.File* file)
    {
        return (std.wstring*)((byte*)file + 44);
    }

    internal static int GetFileSizeField(MainDataModel.File* file)
    {
        return *(int*)((byte*)file + 68);
    }

    internal static _SYSTEMTIME* GetFileTimeField(MainDataModel.File* file)
    {
        return (_SYSTEMTIME*)((byte*)file + 72);
    }

    internal static std.wstring* GetFilePathField(MainDataModel.File* file)
    {
        return (std.wstring*)((byte*)file + 88);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsFileSavedFlag(MainDataModel.File* file)
    {
        return *((byte*)file + 112) != 0;
    }

    internal static std.wstring* GetFileExtensionField(MainDataModel.File* file)
    {
        return (std.wstring*)((byte*)file + 116);
    }

    internal static void RaiseFilePropertyChanged(MainDataModel.File* file, std.wstring* propertyName)
    {
        // The handler runs only when the pointer slot at offset 36 is set, so a file with no
        // registered callback raises nothing.
        if (*(void**)((byte*)file + 36) != null)
        {
            // The file pointer is passed both as the callback object and as the sender.
            InvokeFileChanged((std.FileChangedCallback*)file, file, propertyName);
        }
    }

    internal static std.SharedSource* GetRecorderSource(MainDataModel.Recorder* recorder)
    {
        return (std.SharedSource*)((byte*)recorder + 44);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRecorderActiveFlag(MainDataModel.Recorder* recorder)
    {
        return *((byte*)recorder + 64) != 0;
    }

    internal static int GetRecorderFrameCount(MainDataModel.Recorder* recorder)
    {
        return *(int*)((byte*)recorder + 68);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRecorderPausedFlag(MainDataModel.Recorder* recorder)
    {
        return *((byte*)recorder + 72) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsWriterFinished(MainDataModel.Recorder* recorder)
    {
        // The writer is embedded in the recorder at offset 296. Its address is computed here and
        // only read inside IsVideoWriterFinished.
        return IsVideoWriterFinished((Gazelle.Core.VideoWriter*)((byte*)recorder + 296));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRecording(MainDataModel.Recorder* recorder)
    {
        return *((byte*)recorder + 448) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRecordingFlag449(MainDataModel.Recorder* recorder)
    {
        return *((byte*)recorder + 449) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRecordingFlag450(MainDataModel.Recorder* recorder)
    {
        return *((byte*)recorder + 450) != 0;
    }

    internal static double GetRecorderTime(MainDataModel.Recorder* recorder)
    {
        return *(double*)((byte*)recorder + 480);
    }

    internal static double GetRecorderTimeB(MainDataModel.Recorder* recorder)
    {
        return *(double*)((byte*)recorder + 504);
    }

    internal static void OnGyroInfoReceived(MVUSBCAM_GYRO_INFO* gyroInfo, MainDataModel.Recorder* recorder, void* reserved)
    {
        // The arguments are passed to HandleGyroInfo in the opposite order, and reserved is not
        // used.
        HandleGyroInfo(recorder, gyroInfo);
    }

    internal static void RaiseRecorderPropertyChanged(MainDataModel.Recorder* recorder, std.wstring* propertyName)
    {
        // This uses the same offset-36 null check as the file version, with the recorder as both
        // callback object and sender.
        if (*(void**)((byte*)recorder + 36) != null)
        {
            InvokeRecorderChanged((std.RecorderChangedCallback*)recorder, recorder, propertyName);
        }
    }

    internal static void RotateX(float* x, float* y, float* z, float rad)
    {
        // This rotates (y, z) about the X axis and leaves x alone. Both old values are saved
        // first, so the second assignment still uses the original y. With y=1, z=0 and rad=π/2,
        // the result is y≈0, z=1. The math runs in double and is narrowed back to float.
        float cos = (float)Math.Cos((double)rad);
        float sin = (float)Math.Sin((double)rad);
        float oldY = *y;
        float oldZ = *z;
        *y = (float)((double)oldY * (double)cos - (double)oldZ * (double)sin);
        *z = (float)((double)oldY * (double)sin + (double)oldZ * (double)cos);
    }

    internal static void RotateY(float* x, float* y, float* z, float rad)
    {
        // This rotates about the Y axis: x' = x·cos + z·sin and z' = z·cos − x·sin, with y
        // unchanged. With x=1, z=0 and rad=π/2, the result is x≈0, z=-1.
        float cos = (float)Math.Cos((double)rad);
        float sin = (float)Math.Sin((double)rad);
        float oldZ = *z;
        float oldX = *x;
        *x = (float)((double)oldX * (double)cos + (double)oldZ * (double)sin);
        *z = (float)((double)oldZ * (double)cos - (double)oldX * (double)sin);
    }

    internal static void RotateZ(float* x, float* y, float* z, float rad)
    {
        // This rotates (x, y) about the Z axis and leaves z unchanged. With x=1, y=0 and rad=π/2,
        // the result is x≈0, y=1.
        float cos = (float)Math.Cos((double)rad);
        float sin = (float)Math.Sin((double)rad);
        float oldX = *x;
        float oldY = *y;
        *x = (float)((double)oldX * (double)cos - (double)oldY * (double)sin);
        *y = (float)((double)oldX * (double)sin + (double)oldY * (double)cos);
    }

    internal static void Rotate(float* x, float* y, float* z, cv.Mat* rotationMatrix)
    {
        // This multiplies a row-major 3×3 float matrix by the column vector (x, y, z). The results
        // go into temporaries before any write, so rows 1 and 2 still read the original
        // coordinates. The matrix must have at least 3×3 float elements.
        float newX = (float)((double)(*x) * (double)(*GetMatFloat(rotationMatrix, 0, 0))
            + (double)(*y) * (double)(*GetMatFloat(rotationMatrix, 0, 1))
            + (double)(*z) * (double)(*GetMatFloat(rotationMatrix, 0, 2)));
        float newY = (float)((double)(*x) * (double)(*GetMatFloat(rotationMatrix, 1, 0))
            + (double)(*y) * (double)(*GetMatFloat(rotationMatrix, 1, 1))
            + (double)(*z) * (double)(*GetMatFloat(rotationMatrix, 1, 2)));
        float newZ = (float)((double)(*x) * (double)(*GetMatFloat(rotationMatrix, 2, 0))
            + (double)(*y) * (double)(*GetMatFloat(rotationMatrix, 2, 1))
            + (double)(*z) * (double)(*GetMatFloat(rotationMatrix, 2, 2)));
        *x = newX;
        *y = newY;
        *z = newZ;
    }

    internal static std.wstring* GetModelNameField(MainDataModel* model)
    {
        return (std.wstring*)((byte*)model + 112);
    }

    internal static std.wstring* GetModelPathField(MainDataModel* model)
    {
        return (std.wstring*)((byte*)model + 136);
    }

    internal static std.FileVector* GetModelFilesField(MainDataModel* model)
    {
        return (std.FileVector*)((byte*)model + 160);
    }

    /// <summary>
    /// Returns 0 when no player is attached, so callers cannot tell "no player" apart from a length
    /// of 0.
    /// </summary>
    internal static long GetFileLength(MainDataModel* model)
    {
        // Offset 176 holds the attached player pointer, and null means no player is attached.
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        return player != null ? GetPlayerLength(player) : 0L;
    }

    internal static long GetPlayBeginPosition(MainDataModel* model)
    {
        // The begin and end positions are stored in the model itself, so unlike the length and
        // position they are readable without a player.
        return *(long*)((byte*)model + 184);
    }

    internal static long GetPlayEndPosition(MainDataModel* model)
    {
        return *(long*)((byte*)model + 192);
    }

    /// <summary>
    /// Returns 0 when no player is attached, like the length.
    /// </summary>
    internal static long GetPlayPosition(MainDataModel* model)
    {
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        return player != null ? GetPlayerPosition(player) : 0L;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsPlaying(MainDataModel* model)
    {
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        // Short-circuit evaluation stops the null player from being dereferenced.
        return player != null && IsPlayerPlaying(player);
    }

    internal static void StartPlayback(MainDataModel* model)
    {
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        if (player != null)
        {
            // With no player attached, both StartPlayback and StopPlayback do nothing.
            MediaPlayerPlay(player);
        }
    }

    internal static void StopPlayback(MainDataModel* model)
    {
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        if (player != null)
        {
            MediaPlayerStop(player);
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsRepeatPlay(MainDataModel* model)
    {
        return *((byte*)model + 260) != 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsModelLockedFlag(MainDataModel* model)
    {
        return *((byte*)model + 261) != 0;
    }

    internal static void MarkPendingIfLocked(MainDataModel* model)
    {
        // Byte 262 is set to 1 only while the lock byte at 261 is nonzero. The method never clears
        // byte 262, so once set it stays set until other code resets it.
        if (*((byte*)model + 261) != 0)
        {
            *((byte*)model + 262) = 1;
        }
    }

    internal static double GetTrimmingProgress(MainDataModel* model)
    {
        return *(double*)((byte*)model + 304);
    }

    internal static int GetPersonalId(MainDataModel* model)
    {
        return *(int*)((byte*)model + 312);
    }

    internal static std.SharedItems* GetModelItems(MainDataModel* model)
    {
        return (std.SharedItems*)((byte*)model + 316);
    }

    internal static void AddOneSecond(_SYSTEMTIME* systemTime)
    {
        // The _SYSTEMTIME is read as eight ushorts in the Windows field order: year, month, day of
        // week, day, hour, minute, second, milliseconds. Milliseconds are cleared, the second is
        // incremented, and carries move upward. For example, 23:59:59.500 becomes 00:00:00.000
        // with the day increased by one. The carry stops at the day field, and month, year and day
        // of week are left as they are.
        ushort* fields = (ushort*)systemTime;
        fields[7] = 0;
        ushort second = (ushort)(fields[6] + 1);
        fields[6] = second;
        if (second >= 60)
        {
            fields[6] = (ushort)(second - 60);
            ushort minute = (ushort)(fields[5] + 1);
            fields[5] = minute;
            if (minute >= 60)
            {
                fields[5] = (ushort)(minute - 60);
                ushort hour = (ushort)(fields[4] + 1);
                fields[4] = hour;
                if (hour >= 24)
                {
                    fields[4] = (ushort)(hour - 24);
                    fields[3] = (ushort)(fields[3] + 1);
                }
            }
        }
    }

    internal static void RaiseModelPropertyChanged(MainDataModel* model, std.wstring* propertyName)
    {
        // Unlike the file and recorder versions, the slot checked is at offset 52 and the callback
        // object starts at offset 16 inside the model, not at its base.
        if (*(void**)((byte*)model + 52) != null)
        {
            InvokeModelChanged((std.ModelChangedCallback*)((byte*)model + 16), model, propertyName);
        }
    }

    [SecuritySafeCritical]
    internal static Guid ToSystemGuid(_GUID* guid)
    {
        // The 16 bytes are read as a uint, two ushorts and eight single bytes, in machine byte
        // order, matching the Windows GUID layout. The returned Guid is a managed value separate
        // from the native struct.
        byte* bytes = (byte*)guid;
        return new Guid(*(uint*)bytes, *(ushort*)(bytes + 4), *(ushort*)(bytes + 6),
            bytes[8], bytes[9], bytes[10], bytes[11], bytes[12], bytes[13], bytes[14], bytes[15]);
    }
}
