/*
 * Trims a fixture recording between play begin and play end into a new file, and checks that
 * cancelling straight after the start leaves only the source.
 */
using System.IO;
using Xunit;

namespace RalleTra.Tests
{
	public unsafe class TrimmingTests
	{
		[Fact]
		public void ATrimIsANewRecordingOfTheFramesFromPlayBeginToPlayEnd()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				fixture.Write("3_20261213_100000.mp4", 6);
				Module1.SetDataFolder(fixture.Model, fixture.Folder);
				Module1.SetSelectedFile(fixture.Model, fixture.File(0));
				Module1.SetPlayBeginPosition(fixture.Model, 150000L, false);
				Module1.SetPlayEndPosition(fixture.Model, 400000L, false);
				fixture.Take(fixture.FileEvents);
				Module1.StartTrimming(fixture.Model);
				ModelFixture.WaitUntil(() => fixture.FileEvents.Count != 0);
				// The trimmed file joins the list asynchronously at index 1, after its source, and
				// its name differs only in its last digit group, one higher.
				Assert.Equal(new[] { "Add -1 1 async" }, fixture.Take(fixture.FileEvents));
				Assert.Equal(1.0, Module1.GetTrimmingProgress(fixture.Model));
				Assert.Equal("3_20261213_100001.mp4", Module1.GetFileNameField(fixture.File(1))->ToString());
				Module1.SetSelectedFile(fixture.Model, fixture.File(1));
				// Frames 1 to 3 overlap 150000 to 400000, so the trim keeps three frames, length
				// 300000, starting with byte 1; at 200000 it shows its third frame, byte 3.
				Assert.Equal(300000L, Module1.GetFileLength(fixture.Model));
				Assert.Equal(1, fixture.FrameByte);
				Module1.SetPlayPosition(fixture.Model, 200000L);
				Assert.Equal(3, fixture.FrameByte);
			}
		}

		[Fact]
		public void ACancelledTrimLeavesNoFileAndNoAdd()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				// A hundred 160x120 frames give the trim far more work than the six-frame case
				// before the cancel.
				fixture.Write("3_20261213_100000.mp4", 100, 160, 120);
				Module1.SetDataFolder(fixture.Model, fixture.Folder);
				Module1.SetSelectedFile(fixture.Model, fixture.File(0));
				fixture.Take(fixture.FileEvents);
				Module1.StartTrimming(fixture.Model);
				Module1.CancelTrimming(fixture.Model);
				Assert.Empty(fixture.Take(fixture.FileEvents));
				Assert.Single(Directory.GetFiles(fixture.Folder));
				Assert.Equal(0.0, Module1.GetTrimmingProgress(fixture.Model));
			}
		}
	}
}
