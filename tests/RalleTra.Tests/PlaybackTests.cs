/*
 * Plays a five-frame recording written by ModelFixture, where each frame spans 100000 position
 * units, checking selection, seeking, stopping at the play end and repeat play.
 */
using System.Linq;
using Xunit;

namespace RalleTra.Tests
{
	public unsafe class PlaybackTests
	{
		private static ModelFixture Open(int frames)
		{
			ModelFixture fixture = new ModelFixture();
			// After the data folder is set, this file is read back as entry 0 of the model's list.
			fixture.Write("1_20261213_100000.mp4", frames);
			Module1.SetDataFolder(fixture.Model, fixture.Folder);
			Module1.SetSelectedFile(fixture.Model, fixture.File(0));
			return fixture;
		}

		[Fact]
		public void ASelectedRecordingShowsItsFirstFrameAndASeekTheFrameAtThatTime()
		{
			using (ModelFixture fixture = Open(5))
			{
				Assert.Equal(500000L, Module1.GetFileLength(fixture.Model));
				Assert.Equal(0L, Module1.GetPlayBeginPosition(fixture.Model));
				Assert.Equal(500000L, Module1.GetPlayEndPosition(fixture.Model));
				Assert.Equal(1, fixture.Frames);
				Assert.Equal(0, fixture.FrameByte);
				Module1.SetPlayPosition(fixture.Model, 250000L);
				Assert.Equal(250000L, Module1.GetPlayPosition(fixture.Model));
				// 250000 falls inside the third frame, which starts at 200000 and holds byte 2.
				Assert.Equal(2, fixture.FrameByte);
				Module1.SetSelectedFile(fixture.Model, null);
				Assert.Equal(0L, Module1.GetFileLength(fixture.Model));
			}
		}

		[Fact]
		public void PlayStopsAtPlayEnd()
		{
			using (ModelFixture fixture = Open(5))
			{
				Module1.SetPlayEndPosition(fixture.Model, 300000L, false);
				// Clears positions noted during setup, so only playback steps are compared.
				fixture.Take(fixture.Positions);
				Module1.StartPlayback(fixture.Model);
				Assert.True(Module1.IsPlaying(fixture.Model));
				ModelFixture.WaitUntil(() => !Module1.IsPlaying(fixture.Model));
				Assert.Equal(new[] { 100000L, 200000L, 300000L }, fixture.Take(fixture.Positions));
				// Playback announces 300000 but still shows frame 2, the last frame before the
				// end.
				Assert.Equal(2, fixture.FrameByte);
			}
		}

		[Fact]
		public void RepeatPlayGoesOnFromPlayBegin()
		{
			using (ModelFixture fixture = Open(5))
			{
				Module1.SetPlayBeginPosition(fixture.Model, 200000L, true);
				Module1.SetPlayEndPosition(fixture.Model, 400000L, false);
				Module1.SetRepeatPlay(fixture.Model, true);
				Assert.True(Module1.IsRepeatPlay(fixture.Model));
				fixture.Take(fixture.Positions);
				Module1.StartPlayback(fixture.Model);
				ModelFixture.WaitUntil(() => fixture.Positions.Count >= 3);
				Module1.StopPlayback(fixture.Model);
				Assert.False(Module1.IsPlaying(fixture.Model));
				// Reaching the end 400000 wraps straight back to the begin 200000; only three
				// positions are compared, since more may arrive before the stop takes effect.
				Assert.Equal(new[] { 300000L, 200000L, 300000L }, fixture.Take(fixture.Positions).Take(3));
			}
		}
	}
}
