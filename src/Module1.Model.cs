/*
 * Builds and frees the native model in zero-filled unmanaged memory, ties its callback slots to
 * managed targets through GCHandles kept in native memory, and keeps the time-ordered vector of
 * recordings found in the data folder. Each slot holds its handle 36 bytes in, and that handle is
 * written and read only through SetHandle and HandleTarget under NativeLock. The Raise and Invoke
 * helpers look up a slot's target and call the view model's property or file-list handlers. A
 * recording's name carries its id, time and reference mark: SetFileName parses it,
 * FreeRecordingPath builds one, and RenameFile moves the file on disk and parses the new name back
 * into the record.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using RalleTra.Core.DataModels;

internal unsafe partial class Module1
{
    /// <summary>
    /// Compared without regard to case when a name is parsed, and appended as it stands when a name
    /// is built.
    /// </summary>
    internal const string RecordingExtension = ".mp4";

    /// <summary>
    /// Guards what the worker threads share with the caller's thread: the slots, the frame, the
    /// player's position and the file vector. Nothing waits for another thread while holding it;
    /// the file-list handlers, which may stop playback, are called outside it.
    /// </summary>
    internal static readonly object NativeLock = new object();

    /// <summary>
    /// Model and recorder both come from Alloc, so every handle, count and flag starts at zero,
    /// which SetHandle and HandleTarget read as no target.
    /// </summary>
    internal static MainDataModel* CreateMainDataModel()
    {
        MainDataModel* model = (MainDataModel*)Alloc(sizeof(MainDataModel));
        model->ModelRecorder = (MainDataModel.Recorder*)Alloc(sizeof(MainDataModel.Recorder));
        // The back pointer lets the capture thread reach the model's frame and data folder through
        // the recorder alone.
        model->ModelRecorder->Model = model;
        return model;
    }

    internal static void DestroyMainDataModel(MainDataModel* model)
    {
        // A null model is ignored, so destroying a model that was never created does nothing.
        if (model == null)
        {
            return;
        }
        // The trimming worker, the player and the capture thread are stopped, joined where they
        // run on a thread, before any memory they touch is freed; a trim that finishes here may
        // still add its file, which FreeFiles then frees.
        CancelTrimming(model);
        SetSelectedFile(model, null);
        CloseRecorder(model->ModelRecorder);
        Marshal.FreeHGlobal((IntPtr)model->ModelRecorder);
        FreeFiles(model);
        GetModelNameField(model)->Free();
        GetModelPathField(model)->Free();
        GetModelFrame(model)->release();
        // Offsets 16 and 56 are the Changed and FrameChanged slots; releasing them frees their
        // GCHandles, which freeing the model's memory would not do.
        ReleaseSlot((byte*)model + 16);
        ReleaseSlot((byte*)model + 56);
        Marshal.FreeHGlobal((IntPtr)model);
    }

    private static void* Alloc(int size)
    {
        IntPtr memory = Marshal.AllocHGlobal(size);
        // AllocHGlobal leaves memory uninitialised, so a zeroed array of the same size is copied
        // over it.
        Marshal.Copy(new byte[size], 0, memory, size);
        return (void*)memory;
    }

    internal static MainDataModel.Recorder* GetModelRecorder(MainDataModel* model)
    {
        return model->ModelRecorder;
    }

    internal static cv.Mat* GetModelFrame(MainDataModel* model)
    {
        return &model->Frame;
    }

    internal static int GetFilePersonalId(MainDataModel.File* file)
    {
        return file->PersonalId;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsFileReference(MainDataModel.File* file)
    {
        return file->IsReference != 0;
    }

    /// <summary>
    /// Frees the GCHandle at the address, if any, and stores one of the target (none for null).
    /// </summary>
    private static void SetHandle(void* handle, object target)
    {
        lock (NativeLock)
        {
            // The address holds a GCHandle as an IntPtr, with zero meaning no target.
            IntPtr* value = (IntPtr*)handle;
            if (*value != IntPtr.Zero)
            {
                // The old handle is freed before it is overwritten; otherwise it would stay
                // allocated and keep its target alive.
                GCHandle.FromIntPtr(*value).Free();
            }
            *value = target != null ? GCHandle.ToIntPtr(GCHandle.Alloc(target)) : IntPtr.Zero;
        }
    }

    private static object HandleTarget(void* handle)
    {
        lock (NativeLock)
        {
            IntPtr value = *(IntPtr*)handle;
            return value != IntPtr.Zero ? GCHandle.FromIntPtr(value).Target : null;
        }
    }

    internal static void AssignFrameChangedHandle(NativeValue* target, NativeValue* source)
    {
        // A new handle to the same object is stored, so each slot owns its own handle and freeing
        // one leaves the other working.
        SetHandle(target, HandleTarget(source));
    }

    internal static void FreeFrameChangedHandle(NativeValue* target)
    {
        SetHandle(target, null);
    }

    /// <summary>
    /// Connects a 40-byte callback slot to its target: a ModelChangedHandlers for the model's slot,
    /// an Action for the frame slot, an Action&lt;string&gt; for a file's or the recorder's.
    /// </summary>
    internal static void ConnectSlot(void* slot, object target)
    {
        // Every slot keeps its handle at byte 36, the same offset ReleaseSlot and InvokeChanged
        // read.
        SetHandle((byte*)slot + 36, target);
    }

    internal static void ReleaseSlot(void* slot)
    {
        FreeFrameChangedHandle((NativeValue*)((byte*)slot + 36));
    }

    internal static void ReleaseFrameConnection(std.FrameConnection* connection)
    {
        ReleaseSlot(connection);
    }

    internal static void ReleaseFilesConnection(std.ModelChangedCallback* connection)
    {
        ReleaseSlot(connection);
    }

    internal static void InvokeModelChanged(std.ModelChangedCallback* callback, MainDataModel* model, std.wstring* propertyName)
    {
        InvokeChanged(callback, propertyName);
    }

    internal static void InvokeFileChanged(std.FileChangedCallback* callback, MainDataModel.File* file, std.wstring* propertyName)
    {
        InvokeChanged(callback, propertyName);
    }

    internal static void InvokeRecorderChanged(std.RecorderChangedCallback* callback, MainDataModel.Recorder* recorder, std.wstring* propertyName)
    {
        InvokeChanged(callback, propertyName);
    }

    private static void InvokeChanged(void* callback, std.wstring* propertyName)
    {
        // A null target makes the call below do nothing.
        object target = HandleTarget((byte*)callback + 36);
        // The model's slot holds a ModelChangedHandlers; a file's or the recorder's holds the
        // Action<string> itself.
        ModelChangedHandlers handlers = target as ModelChangedHandlers;
        (handlers != null ? handlers.PropertyChanged : (Action<string>)target)?.Invoke(propertyName->ToString());
    }

    /// <summary>
    /// The handle at model + 52 is the one in the Changed slot at 16 (16 + 36); with no view model
    /// connected nothing is called.
    /// </summary>
    private static void InvokeFilesChanged(MainDataModel* model, MainDataModel.CollectionChangedAction action, int oldIndex, int newIndex, bool async)
    {
        ((ModelChangedHandlers)HandleTarget((byte*)model + 52))?.FilesChanged(model, action, oldIndex, newIndex, async);
    }

    /// <summary>
    /// Under the lock, so that no frame reaches a released slot's target; the target only queues.
    /// </summary>
    private static void RaiseFrameChanged(MainDataModel* model)
    {
        // Holding the lock while invoking means a concurrent ReleaseSlot, which also takes it,
        // cannot free the handle while the target runs.
        lock (NativeLock)
        {
            ((Action)HandleTarget((byte*)model + 92))?.Invoke();
        }
    }

    private static void RaiseModelPropertyChanged(MainDataModel* model, string propertyName)
    {
        // The native string lives only for this call and is freed afterwards, so handlers receive
        // it as a managed string.
        std.wstring name = new std.wstring(propertyName);
        RaiseModelPropertyChanged(model, &name);
        name.Free();
    }

    private static void RaiseFilePropertyChanged(MainDataModel.File* file, string propertyName)
    {
        std.wstring name = new std.wstring(propertyName);
        RaiseFilePropertyChanged(file, &name);
        name.Free();
    }

    private static void RaiseRecorderPropertyChanged(MainDataModel.Recorder* recorder, string propertyName)
    {
        std.wstring name = new std.wstring(propertyName);
        RaiseRecorderPropertyChanged(recorder, &name);
        name.Free();
    }

    /// <summary>
    /// Lists the folder's recordings: Reset, then an Add for each, on the caller's thread.
    /// </summary>
    internal static void SetDataFolder(MainDataModel* model, string path)
    {
        // The player is closed first, because it refers to a file record that FreeFiles is about
        // to free.
        SetSelectedFile(model, null);
        // The Reset goes out while the old records still exist and before the vector is emptied.
        InvokeFilesChanged(model, MainDataModel.CollectionChangedAction.Reset, -1, -1, false);
        FreeFiles(model);
        GetModelPathField(model)->Assign(path);
        // The folder is created if it is missing, so that GetFiles finds an empty folder instead
        // of failing.
        Directory.CreateDirectory(path);
        foreach (string file in Directory.GetFiles(path))
        {
            // Names that are not recordings are skipped by AddFile; each kept file is announced
            // with its sorted index.
            AddFile(model, file, false);
        }
    }

    private static void FreeFiles(MainDataModel* model)
    {
        // Worker threads add files under the same lock, so none can insert while the vector is
        // being freed and cleared.
        lock (NativeLock)
        {
            std.FileVector* files = GetModelFilesField(model);
            for (int i = 0; i < files->Count; i++)
            {
                MainDataModel.File* file = files->First[i].File;
                // A file's callback handle, its three strings and its record are all freed here;
                // the vector owns every record it holds.
                ReleaseSlot(file);
                GetFileNameField(file)->Free();
                GetFilePathField(file)->Free();
                GetFileExtensionField(file)->Free();
                Marshal.FreeHGlobal((IntPtr)file);
            }
            files->Clear();
        }
    }

    /// <summary>
    /// Keeps a recording in the file vector in time order and announces it; false, and nothing
    /// kept, for a file whose name is not a recording's.
    /// </summary>
    private static bool AddFile(MainDataModel* model, string path, bool async)
    {
        MainDataModel.File* file = (MainDataModel.File*)Alloc(sizeof(MainDataModel.File));
        // On a rejected name the zeroed record is freed before any string in it was assigned.
        if (!SetFileName(file, path))
        {
            Marshal.FreeHGlobal((IntPtr)file);
            return false;
        }
        int index = 0;
        lock (NativeLock)
        {
            std.FileVector* files = GetModelFilesField(model);
            // Insertion sort by TimeKey: the new file goes after every file with an earlier or
            // equal time, so files with the same second keep the order they were added in.
            while (index < files->Count && TimeKey(GetFileTimeField(files->First[index].File)) <= TimeKey(GetFileTimeField(file)))
            {
                index++;
            }
            // Searching and inserting under one lock keeps the index valid against adds from the
            // recorder or trimming threads.
            files->Insert(index, file);
        }
        // The index announced is the one the file was inserted at.
        InvokeFilesChanged(model, MainDataModel.CollectionChangedAction.Add, -1, index, async);
        return true;
    }

    private static long TimeKey(_SYSTEMTIME* time)
    {
        // Each field below the year takes two decimal digits, so the key reads as yyyyMMddHHmmss
        // and compares in time order; a time of 09:30:15 adds 093015 at the end.
        return ((((time->wYear * 100L + time->wMonth) * 100L + time->wDay) * 100L + time->wHour) * 100L + time->wMinute) * 100L + time->wSecond;
    }

    /// <summary>
    /// Reads the name ID_yyyyMMdd_HHmmss[_R].mp4 into the record: id, time and reference mark.
    /// </summary>
    private static bool SetFileName(MainDataModel.File* file, string path)
    {
        // For a name like 12_yyyyMMdd_093015_R.mp4 the parts are the id, the date, the time and R.
        string[] parts = Path.GetFileNameWithoutExtension(path).Split('_');
        int personalId, date, time;
        // NumberStyles.None allows digits only, with no sign or spaces, and an id too large for an
        // int fails to parse, so such names are rejected too.
        if (!string.Equals(Path.GetExtension(path), RecordingExtension, StringComparison.OrdinalIgnoreCase)
            || parts.Length < 3 || parts.Length > 4 || (parts.Length == 4 && parts[3] != "R")
            || parts[1].Length != 8 || parts[2].Length != 6
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out personalId)
            || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out date)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out time))
        {
            return false;
        }
        // The record is written only after every check has passed, so a false result leaves it as
        // it was.
        _SYSTEMTIME* fileTime = GetFileTimeField(file);
        fileTime->wYear = (ushort)(date / 10000);
        fileTime->wMonth = (ushort)(date / 100 % 100);
        fileTime->wDay = (ushort)(date % 100);
        fileTime->wHour = (ushort)(time / 10000);
        fileTime->wMinute = (ushort)(time / 100 % 100);
        fileTime->wSecond = (ushort)(time % 100);
        file->PersonalId = personalId;
        // A fourth part can only be R here, since any other fourth part was rejected above.
        file->IsReference = (byte)(parts.Length == 4 ? 1 : 0);
        GetFileNameField(file)->Assign(Path.GetFileName(path));
        GetFilePathField(file)->Assign(path);
        GetFileExtensionField(file)->Assign(Path.GetExtension(path));
        return true;
    }

    /// <summary>
    /// The path of a new recording; a name that is taken moves on by a second.
    /// </summary>
    private static string FreeRecordingPath(string folder, int personalId, _SYSTEMTIME* time, bool isReference)
    {
        string path;
        // Id 7 at 09:30:15, not a reference, gives 7_yyyyMMdd_093015.mp4; a reference adds _R
        // before the extension.
        while (File.Exists(path = Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "{0}_{1:D4}{2:D2}{3:D2}_{4:D2}{5:D2}{6:D2}{7}{8}",
            personalId, time->wYear, time->wMonth, time->wDay, time->wHour, time->wMinute, time->wSecond, isReference ? "_R" : "", RecordingExtension))))
        {
            // The time is changed through the pointer, so the caller's copy ends up holding the
            // time of the name returned.
            AddOneSecond(time);
        }
        return path;
    }

    private static void RenameFile(MainDataModel.File* file, int personalId, bool isReference)
    {
        string path = GetFilePathField(file)->ToString();
        // The time is copied so that moving past names already taken cannot change the record's
        // own time before the rename.
        _SYSTEMTIME time = *GetFileTimeField(file);
        string newPath = FreeRecordingPath(Path.GetDirectoryName(path), personalId, &time, isReference);
        File.Move(path, newPath);
        // Parsing the new name brings id, time and reference mark in line with the file now on
        // disk.
        SetFileName(file, newPath);
        RaiseFilePropertyChanged(file, "Name");
    }

    internal static void SetFileReference(MainDataModel.File* file, [MarshalAs(UnmanagedType.U1)] bool isReference)
    {
        // Nothing is renamed or raised when the mark is already set as asked.
        if (IsFileReference(file) != isReference)
        {
            RenameFile(file, GetFilePersonalId(file), isReference);
            RaiseFilePropertyChanged(file, "IsReference");
        }
    }

    /// <summary>
    /// The file's view model is removed before the id changes and added again after it, so that
    /// People regroups it.
    /// </summary>
    internal static void SetFilePersonalId(MainDataModel* model, MainDataModel.File* file, int personalId)
    {
        if (GetFilePersonalId(file) == personalId)
        {
            return;
        }
        int index = 0;
        // The file must be in this model's vector; the search stops only when it finds the record.
        while (GetModelFilesField(model)->First[index].File != file)
        {
            index++;
        }
        // The Remove goes out while the file still has its old id, and the record keeps its place
        // in the vector, so the Add reuses the same index.
        InvokeFilesChanged(model, MainDataModel.CollectionChangedAction.Remove, index, -1, false);
        RenameFile(file, personalId, IsFileReference(file));
        InvokeFilesChanged(model, MainDataModel.CollectionChangedAction.Add, -1, index, false);
    }

    /// <summary>
    /// The files are announced again, Reset and then an Add for each, for the view model to sort
    /// them by the new id.
    /// </summary>
    internal static void SetPersonalId(MainDataModel* model, int personalId)
    {
        model->PersonalId = personalId;
        RaiseModelPropertyChanged(model, "PersonalId");
        // All handlers run on the caller's thread, with async false.
        InvokeFilesChanged(model, MainDataModel.CollectionChangedAction.Reset, -1, -1, false);
        for (int i = 0; i < GetModelFilesField(model)->Count; i++)
        {
            InvokeFilesChanged(model, MainDataModel.CollectionChangedAction.Add, -1, i, false);
        }
    }
}
