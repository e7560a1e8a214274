using System.IO;
using System.Threading;
using RalleTra.Core.DataModels;

internal unsafe partial class Module1
{
    /// <summary>
    /// Writes the selected recording's frames from PlayBegin to PlayEnd as a new recording with the
    /// same id, on a worker thread; nothing while a trim runs.
    /// </summary>
    internal static void StartTrimming(MainDataModel* model)
    {
        MainDataModel.File* source = model->SelectedFile;
        if (source == null || HandleTarget(&model->Trimming) != null)
        {
            return;
        }
        string sourcePath = GetFilePathField(source)->ToString();
        _SYSTEMTIME time = *GetFileTimeField(source);
        string path = FreeRecordingPath(GetModelPathField(model)->ToString(), GetFilePersonalId(source), &time, false);
        long begin = GetPlayBeginPosition(model);
        long end = GetPlayEndPosition(model);
        model->CancelTrimming = 0;
        SetTrimmingProgress(model, 0.0);
        Thread thread = new Thread(() => Trim(model, sourcePath, path, begin, end));
        thread.IsBackground = true;
        SetHandle(&model->Trimming, thread);
        thread.Start();
    }

    /// <summary>
    /// Stops the trim that runs and waits for it; its file is removed. Nothing when none runs.
    /// </summary>
    internal static void CancelTrimming(MainDataModel* model)
    {
        Thread thread = (Thread)HandleTarget(&model->Trimming);
        if (thread != null)
        {
            model->CancelTrimming = 1;
            thread.Join();
        }
    }

    private static void SetTrimmingProgress(MainDataModel* model, double progress)
    {
        model->TrimmingProgress = progress;
        RaiseModelPropertyChanged(model, "TrimmingProgress");
    }

    /// <summary>
    /// The frames on show from begin up to end: the one at begin, to the last one before end.
    /// </summary>
    private static void Trim(MainDataModel* model, string sourcePath, string path, long begin, long end)
    {
        Gazelle.Core.VideoWriter writer = default(Gazelle.Core.VideoWriter);
        cv.Mat frame = default(cv.Mat);
        using (MFSourceReader reader = new MFSourceReader(sourcePath))
        {
            long duration = reader.FrameDuration;
            long first = begin / duration;
            long last = (end + duration - 1) / duration;
            frame.create(reader.Height, reader.Width, 4);
            writer.Open(path, reader.Width, reader.Height, duration);
            for (long i = first; i < last && model->CancelTrimming == 0; i++)
            {
                reader.ReadSample(i * duration, frame.data);
                writer.Write(&frame);
                SetTrimmingProgress(model, (double)(i - first + 1) / (last - first));
            }
            writer.Release();
            frame.release();
        }
        lock (NativeLock)
        {
            SetHandle(&model->Trimming, null);
            if (model->CancelTrimming == 0)
            {
                AddFile(model, path, true);
                return;
            }
        }
        File.Delete(path);
        SetTrimmingProgress(model, 0.0);
    }
}
