/*
 * Opens a capture device and runs a background thread that waits for each sample, copies it into
 * the model's shared frame under NativeLock and announces the frame; while recording, the same
 * frame is written to the recorder's VideoWriter and the recorded time is updated. StartRecording
 * picks a free file name and opens the writer, and StopRecording releases the writer and then
 * either adds the file to the model's list or deletes it. CloseRecorder ends any recording
 * unsaved, clears IsActive and joins the capture thread before dropping the device's handle.
 */
using System;
using System.IO;
using System.Threading;
using RalleTra.Core.DataModels;

internal unsafe partial class Module1
{
    /// <summary>
    /// Opens the capture device named in Settings, or the first one, and starts taking its frames;
    /// they are shown while the recorder is not paused.
    /// </summary>
    internal static void OpenRecorder(MainDataModel.Recorder* recorder, string symbolicLink, string frameFormatName)
    {
        // The device is kept in the source slot, where the capture thread and StartRecording read
        // it back.
        SetHandle(GetRecorderSource(recorder), MFCaptureDevice.Open(symbolicLink, frameFormatName));
        recorder->IsActive = 1;
        // The recorder starts paused, so no frame is shown or written until SetRecorderPaused
        // clears the flag.
        recorder->IsPaused = 1;
        Thread thread = new Thread(() => Capture(recorder));
        thread.IsBackground = true;
        SetHandle(&recorder->Thread, thread);
        thread.Start();
        RaiseRecorderPropertyChanged(recorder, "IsValid");
    }

    private static void CloseRecorder(MainDataModel.Recorder* recorder)
    {
        if (IsRecording(recorder))
        {
            // Stopping without saving deletes the file being written.
            StopRecording(recorder, false);
        }
        recorder->IsActive = 0;
        ((Thread)HandleTarget(&recorder->Thread))?.Join();
        SetHandle(&recorder->Thread, null);
        SetHandle(GetRecorderSource(recorder), null);
        recorder->Path.Free();
        ReleaseSlot(recorder);
    }

    internal static void SetRecorderPaused(MainDataModel.Recorder* recorder, bool paused)
    {
        recorder->IsPaused = (byte)(paused ? 1 : 0);
    }

    private static void Capture(MainDataModel.Recorder* recorder)
    {
        MFCaptureDevice device = (MFCaptureDevice)HandleTarget(GetRecorderSource(recorder));
        // The device is read from the slot once, when the thread starts.
        while (IsRecorderActiveFlag(recorder))
        {
            long time = device.WaitForSample();
            lock (NativeLock)
            {
                // While paused, each sample is waited for but neither read, shown nor written,
                // even during a recording.
                if (IsRecorderPausedFlag(recorder))
                {
                    continue;
                }
                cv.Mat* frame = GetModelFrame(recorder->Model);
                // The frame is sized to the device each time, with 4 channels per pixel.
                frame->create(device.Height, device.Width, 4);
                device.ReadSample(time, frame->data);
                RaiseFrameChanged(recorder->Model);
                if (IsRecording(recorder))
                {
                    recorder->Writer.Write(frame);
                    recorder->FrameCount++;
                    // FrameDuration is divided by 1e7 to give seconds: 300 frames of 333333 each
                    // give 99999900 / 1e7, about 10.0 seconds.
                    recorder->Time = GetRecorderFrameCount(recorder) * device.FrameDuration / 1e7;
                    RaiseRecorderPropertyChanged(recorder, "Time");
                }
            }
        }
    }

    /// <summary>
    /// Starts writing the camera's frames into a new recording of the current id.
    /// </summary>
    internal static void StartRecording(MainDataModel.Recorder* recorder)
    {
        MFCaptureDevice device = (MFCaptureDevice)HandleTarget(GetRecorderSource(recorder));
        DateTime now = DateTime.Now;
        _SYSTEMTIME time = default(_SYSTEMTIME);
        time.wYear = (ushort)now.Year;
        time.wMonth = (ushort)now.Month;
        time.wDay = (ushort)now.Day;
        time.wHour = (ushort)now.Hour;
        time.wMinute = (ushort)now.Minute;
        time.wSecond = (ushort)now.Second;
        // The name uses the model's current id and the local time to the second, never the
        // reference mark, and moves on by a second while the name is taken.
        string path = FreeRecordingPath(GetModelPathField(recorder->Model)->ToString(), GetPersonalId(recorder->Model), &time, false);
        lock (NativeLock)
        {
            // All of the recording's state is set under the lock, so the capture thread never sees
            // IsRecording before the writer is open and the count reset.
            recorder->Writer.Open(path, device.Width, device.Height, device.FrameDuration);
            recorder->Path.Assign(path);
            recorder->FrameCount = 0;
            recorder->Time = 0.0;
            recorder->IsRecording = 1;
        }
        RaiseRecorderPropertyChanged(recorder, "IsRecording");
    }

    /// <summary>
    /// Ends the recording. Saved, once the writer has finished, it joins the files; discarded, or
    /// without a frame, its file is removed.
    /// </summary>
    internal static void StopRecording(MainDataModel.Recorder* recorder, bool save)
    {
        string path = recorder->Path.ToString();
        lock (NativeLock)
        {
            recorder->IsRecording = 0;
            recorder->Writer.Release();
            // A recording stopped before its first frame has a count of 0, so it is deleted even
            // when save was asked for.
            save = save && GetRecorderFrameCount(recorder) > 0 && IsWriterFinished(recorder);
            if (save)
            {
                // The saved file is added under the lock and announced with async true.
                AddFile(recorder->Model, path, true);
            }
        }
        if (!save)
        {
            // File.Delete does not fail when the file does not exist.
            File.Delete(path);
        }
        RaiseRecorderPropertyChanged(recorder, "IsRecording");
    }

    /// <summary>
    /// The recorder keeps the latest report of the camera's gyro sensor.
    /// </summary>
    internal static void HandleGyroInfo(MainDataModel.Recorder* recorder, MVUSBCAM_GYRO_INFO* gyroInfo)
    {
        // The report is copied by value, replacing the one kept before.
        recorder->GyroInfo = *gyroInfo;
    }
}
