using System;
using System.Runtime.InteropServices;
using System.Threading;
using RalleTra.Core.DataModels;

internal unsafe partial class Module1
{
    /// <summary>
    /// Opens the recording in a new player, or closes the player for null: PlayBegin is 0, PlayEnd
    /// the length, and the first frame is shown.
    /// </summary>
    internal static void SetSelectedFile(MainDataModel* model, MainDataModel.File* file)
    {
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        if (player != null)
        {
            MediaPlayerStop(player);
            ((MFSourceReader)HandleTarget(&player->Reader)).Dispose();
            SetHandle(&player->Reader, null);
            model->Player = null;
            Marshal.FreeHGlobal((IntPtr)player);
        }
        model->SelectedFile = file;
        if (file != null)
        {
            MFSourceReader reader = new MFSourceReader(GetFilePathField(file)->ToString());
            player = (MediaPlayer*)Alloc(sizeof(MediaPlayer));
            player->Sink.Player = player;
            player->Session.Player = player;
            player->Model = model;
            SetHandle(&player->Reader, reader);
            player->FrameDuration = reader.FrameDuration;
            player->Width = reader.Width;
            player->Height = reader.Height;
            player->Length = reader.Duration;
            model->Player = player;
        }
        // The length first, so that a slider's maximum is right before its values change.
        RaiseModelPropertyChanged(model, "FileLength");
        SetPlayBeginPosition(model, 0L, false);
        SetPlayEndPosition(model, long.MaxValue, false);
        SetPlayPosition(model, 0L);
        RaiseModelPropertyChanged(model, "IsPlaying");
    }

    /// <summary>
    /// Kept between 0 and PlayEnd; with seek the frame at the new PlayBegin is shown.
    /// </summary>
    internal static void SetPlayBeginPosition(MainDataModel* model, long time, [MarshalAs(UnmanagedType.U1)] bool seek)
    {
        model->PlayBegin = Math.Max(0L, Math.Min(time, GetPlayEndPosition(model)));
        RaiseModelPropertyChanged(model, "PlayBeginPosition");
        if (seek)
        {
            SetPlayPosition(model, GetPlayBeginPosition(model));
        }
    }

    /// <summary>
    /// Kept between PlayBegin and the length; with seek the frame at the new PlayEnd is shown.
    /// </summary>
    internal static void SetPlayEndPosition(MainDataModel* model, long time, [MarshalAs(UnmanagedType.U1)] bool seek)
    {
        model->PlayEnd = Math.Max(GetPlayBeginPosition(model), Math.Min(time, GetFileLength(model)));
        RaiseModelPropertyChanged(model, "PlayEndPosition");
        if (seek)
        {
            SetPlayPosition(model, GetPlayEndPosition(model));
        }
    }

    /// <summary>
    /// Seeks: the frame at that time, kept within the recording, is shown.
    /// </summary>
    internal static void SetPlayPosition(MainDataModel* model, long time)
    {
        MediaPlayer* player = *(MediaPlayer**)((byte*)model + 176);
        if (player != null)
        {
            OnProcessSample(&player->Sink, Math.Max(0L, Math.Min(time, GetPlayerLength(player))));
        }
        else
        {
            RaiseModelPropertyChanged(model, "PlayPosition");
        }
    }

    internal static void SetRepeatPlay(MainDataModel* model, [MarshalAs(UnmanagedType.U1)] bool repeatPlay)
    {
        model->RepeatPlay = (byte)(repeatPlay ? 1 : 0);
        RaiseModelPropertyChanged(model, "RepeatPlay");
    }

    internal static void MediaPlayerPlay(MediaPlayer* player)
    {
        lock (NativeLock)
        {
            if (IsPlayerPlaying(player))
            {
                return;
            }
            player->IsPlaying = 1;
            Thread thread = new Thread(() => RunSession(&player->Session));
            thread.IsBackground = true;
            SetHandle(&player->Thread, thread);
            thread.Start();
        }
        RaiseModelPropertyChanged(player->Model, "IsPlaying");
    }

    internal static void MediaPlayerStop(MediaPlayer* player)
    {
        Thread thread;
        lock (NativeLock)
        {
            player->IsPlaying = 0;
            thread = (Thread)HandleTarget(&player->Thread);
            SetHandle(&player->Thread, null);
        }
        if (thread != null && thread != Thread.CurrentThread)
        {
            thread.Join();
        }
        RaiseModelPropertyChanged(player->Model, "IsPlaying");
    }

    /// <summary>
    /// The sample of the given time goes into the model's frame, and the position moves there.
    /// </summary>
    internal static void OnProcessSample(MediaPlayer.SampleGrabberSinkCallback* callbackPtr, long sampleTime)
    {
        MediaPlayer* player = callbackPtr->Player;
        lock (NativeLock)
        {
            cv.Mat* frame = GetModelFrame(player->Model);
            frame->create(GetPlayerHeight(player), GetPlayerWidth(player), 4);
            ((MFSourceReader)HandleTarget(&player->Reader)).ReadSample(sampleTime, frame->data);
            player->Position = sampleTime;
            RaiseFrameChanged(player->Model);
            RaiseModelPropertyChanged(player->Model, "PlayPosition");
        }
    }

    /// <summary>
    /// The session's thread: a sample each frame duration until PlayEnd, where it stops, or goes on
    /// from PlayBegin with RepeatPlay.
    /// </summary>
    private static void RunSession(MediaPlayer.MediaSessionCallback* callbackPtr)
    {
        MediaPlayer* player = callbackPtr->Player;
        MainDataModel* model = player->Model;
        while (true)
        {
            Thread.Sleep(TimeSpan.FromTicks(player->FrameDuration));
            lock (NativeLock)
            {
                if (!IsPlayerPlaying(player))
                {
                    return;
                }
                long time = GetPlayerPosition(player) + player->FrameDuration;
                if (time < GetPlayEndPosition(model) || IsRepeatPlay(model))
                {
                    OnProcessSample(&player->Sink, time < GetPlayEndPosition(model) ? time : GetPlayBeginPosition(model));
                    continue;
                }
                player->Position = GetPlayEndPosition(model);
                player->IsPlaying = 0;
                RaiseModelPropertyChanged(model, "PlayPosition");
                RaiseModelPropertyChanged(model, "IsPlaying");
                return;
            }
        }
    }
}
