/*
 * Records from the camera into the fixture's folder under personal id 5, then either keeps the
 * recording, which must then appear in the file list, or discards it, which must leave nothing
 * behind.
 */
using RalleTra.Core.DataModels;
using System.IO;
using Xunit;

namespace RalleTra.Tests
{
	public unsafe class RecorderTests
	{
		private static MainDataModel.Recorder* StartRecording(ModelFixture fixture)
		{
			Module1.SetDataFolder(fixture.Model, fixture.Folder);
			Module1.SetPersonalId(fixture.Model, 5);
			fixture.Take(fixture.FileEvents);
			MainDataModel.Recorder* recorder = Module1.GetModelRecorder(fixture.Model);
			Module1.OpenRecorder(recorder, "", "320x240");
			Assert.True(Module1.IsRecorderActiveFlag(recorder));
			Module1.SetRecorderPaused(recorder, false);
			Module1.StartRecording(recorder);
			Assert.True(Module1.IsRecording(recorder));
			// Waits for at least three recorded frames, so the stop has content to keep or
			// discard.
			ModelFixture.WaitUntil(() => Module1.GetRecorderFrameCount(recorder) >= 3);
			return recorder;
		}

		[Fact]
		public void ARecordingOfTheCameraJoinsTheFilesUnderTheCurrentId()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				MainDataModel.Recorder* recorder = StartRecording(fixture);
				Module1.StopRecording(recorder, true);
				Module1.SetRecorderPaused(recorder, true);
				Assert.True(fixture.Frames >= 3);
				// A kept recording is one asynchronous Add at index 0, with -1 as the old index.
				Assert.Equal(new[] { "Add -1 0 async" }, fixture.Take(fixture.FileEvents));
				Assert.Equal(5, Module1.GetFilePersonalId(fixture.File(0)));
				Module1.SetSelectedFile(fixture.Model, fixture.File(0));
				// The length follows from the frame count at 333333 per frame, so 3 frames give
				// 999999.
				Assert.Equal(Module1.GetRecorderFrameCount(recorder) * 333333L, Module1.GetFileLength(fixture.Model));
				Assert.Equal(320, Module1.GetPlayerWidth(fixture.Model->Player));
			}
		}

		[Fact]
		public void ADiscardedRecordingLeavesNoFileAndNoAdd()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				MainDataModel.Recorder* recorder = StartRecording(fixture);
				Module1.StopRecording(recorder, false);
				Assert.False(Module1.IsRecording(recorder));
				Assert.Empty(fixture.Take(fixture.FileEvents));
				// Stopping with false must also remove any partly written file, leaving the folder
				// empty.
				Assert.Empty(Directory.GetFiles(fixture.Folder));
			}
		}
	}
}
