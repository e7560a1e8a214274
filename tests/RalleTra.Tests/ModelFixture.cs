/*
 * Wraps a native main data model and a fresh temporary folder for tests, wiring the model's
 * file-list, property and frame notifications into lists and a counter. The handlers may run off
 * the test thread, as the async flag and Interlocked show, so Note and Take lock each list. Write
 * creates recordings whose bytes name the frame, which FrameByte reads back; Dispose destroys the
 * model, then deletes the folder.
 */
using RalleTra.Core.DataModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace RalleTra.Tests
{
	/// <summary>
	/// A native model on a temporary data folder, its slots connected as MainWindowViewModel
	/// connects them, noting what the model announces.
	/// </summary>
	internal sealed unsafe class ModelFixture : IDisposable
	{
		internal readonly MainDataModel* Model = Module1.CreateMainDataModel();

		internal readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		internal readonly List<string> FileEvents = new List<string>();

		internal readonly List<long> Positions = new List<long>();

		internal int Frames;

		internal ModelFixture()
		{
			ModelChangedHandlers handlers = new ModelChangedHandlers();
			// Each file change is noted as text such as "Add -1 0 async", which the tests compare
			// against.
			handlers.FilesChanged = (sender, action, oldIndex, newIndex, async) => this.Note(this.FileEvents, action + " " + oldIndex + " " + newIndex + (async ? " async" : ""));
			handlers.PropertyChanged = name =>
			{
				if (name == "PlayPosition")
				{
					this.Note(this.Positions, Module1.GetPlayPosition(this.Model));
				}
			};
			// The two handler sets go to fixed byte offsets inside the native model, so these
			// offsets depend on its layout.
			Module1.ConnectSlot((byte*)this.Model + 16, handlers);
			Module1.ConnectSlot((byte*)this.Model + 56, new Action(() => Interlocked.Increment(ref this.Frames)));
			Directory.CreateDirectory(this.Folder);
		}

		private void Note<T>(List<T> list, T value)
		{
			lock (list)
			{
				list.Add(value);
			}
		}

		/// <summary>
		/// Returns a snapshot and empties the list in one locked step, so events noted between Take
		/// calls are never lost or counted twice.
		/// </summary>
		internal T[] Take<T>(List<T> list)
		{
			lock (list)
			{
				T[] taken = list.ToArray();
				list.Clear();
				return taken;
			}
		}

		/// <summary>
		/// Writes a recording in which every byte of frame i is i.
		/// </summary>
		internal void Write(string name, int frames, int width = 4, int height = 2)
		{
			Gazelle.Core.VideoWriter writer = default(Gazelle.Core.VideoWriter);
			cv.Mat frame = default(cv.Mat);
			frame.create(height, width, 4);
			writer.Open(Path.Combine(this.Folder, name), width, height, 100000L);
			for (int i = 0; i < frames; i++)
			{
				// Fills height times step bytes, so row padding also holds i.
				for (int b = 0; b < height * frame.step; b++)
				{
					frame.data[b] = (byte)i;
				}
				writer.Write(&frame);
			}
			writer.Release();
			frame.release();
		}

		internal MainDataModel.File* File(int index)
		{
			return Module1.GetModelFilesField(this.Model)->First[index].File;
		}

		internal byte FrameByte
		{
			get { return *Module1.GetModelFrame(this.Model)->data; }
		}

		/// <summary>
		/// Polls every 10 ms for at most 500 tries, about five seconds, then checks once more so a
		/// timeout fails the test.
		/// </summary>
		internal static void WaitUntil(Func<bool> condition)
		{
			for (int i = 0; i < 500 && !condition(); i++)
			{
				Thread.Sleep(10);
			}
			Assert.True(condition());
		}

		public void Dispose()
		{
			Module1.DestroyMainDataModel(this.Model);
			Directory.Delete(this.Folder, true);
		}
	}
}
