/*
 * Tests the native data model through Module1, using a ModelFixture that writes recordings into a
 * folder and collects the model's file events as strings such as "Add -1 0". The tests cover how
 * names of the form id_date_time, with an optional _R mark, are parsed and ordered, and how
 * choosing a personal id announces the files again. They also check that changing a file's id or
 * reference mark renames it on disk.
 */
using RalleTra.Core.DataModels;
using System.IO;
using System.Linq;
using Xunit;

namespace RalleTra.Tests
{
	public unsafe class DataModelTests
	{
		[Fact]
		public void TheDataFolderListsItsRecordingsInTimeOrder()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				fixture.Write("12_20261213_101500_R.mp4", 1);
				fixture.Write("7_20261213_093000.mp4", 1);
				// This date has only seven digits, so the name is skipped like the .txt file; only
				// two of the four files become entries.
				fixture.Write("7_2026121_093000.mp4", 1);
				File.WriteAllText(Path.Combine(fixture.Folder, "7_20261213_093000.txt"), "");
				Module1.SetDataFolder(fixture.Model, fixture.Folder);
				string[] events = fixture.Take(fixture.FileEvents);
				// Loading a folder first announces a reset, then one add for each recognised file.
				Assert.Equal("Reset -1 -1", events[0]);
				Assert.Equal(new[] { "Add", "Add" }, events.Skip(1).Select(e => e.Split(' ')[0]));
				Assert.Equal(2, Module1.GetModelFilesField(fixture.Model)->Count);
				// Index 0 is the 09:30 recording of id 7, although id 12's file was written first,
				// so entries are ordered by the time in the name, not by id or write order.
				MainDataModel.File* first = fixture.File(0);
				_SYSTEMTIME* time = Module1.GetFileTimeField(first);
				Assert.Equal(7, Module1.GetFilePersonalId(first));
				Assert.False(Module1.IsFileReference(first));
				Assert.Equal(new[] { 2026, 12, 13, 9, 30, 0 }, new int[] { time->wYear, time->wMonth, time->wDay, time->wHour, time->wMinute, time->wSecond });
				MainDataModel.File* second = fixture.File(1);
				Assert.Equal(12, Module1.GetFilePersonalId(second));
				Assert.True(Module1.IsFileReference(second));
				Assert.Equal("12_20261213_101500_R.mp4", Module1.GetFileNameField(second)->ToString());
				Assert.Equal(Path.Combine(fixture.Folder, "12_20261213_101500_R.mp4"), Module1.GetFilePathField(second)->ToString());
			}
		}

		[Fact]
		public void ChoosingThePersonAnnouncesTheFilesAgain()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				fixture.Write("7_20261213_093000.mp4", 1);
				fixture.Write("8_20261213_093500.mp4", 1);
				Module1.SetDataFolder(fixture.Model, fixture.Folder);
				fixture.Take(fixture.FileEvents);
				Module1.SetPersonalId(fixture.Model, 8);
				Assert.Equal(8, Module1.GetPersonalId(fixture.Model));
				// Setting the id replays the reset and both adds, including the file of the other
				// id.
				Assert.Equal(new[] { "Reset -1 -1", "Add -1 0", "Add -1 1" }, fixture.Take(fixture.FileEvents));
			}
		}

		[Fact]
		public void AnIdOrReferenceMarkIsKeptInTheNameAndATakenNameMovesOnBySecond()
		{
			using (ModelFixture fixture = new ModelFixture())
			{
				fixture.Write("7_20261213_093000.mp4", 1);
				fixture.Write("8_20261213_093000.mp4", 1);
				Module1.SetDataFolder(fixture.Model, fixture.Folder);
				fixture.Take(fixture.FileEvents);
				// Both files share a time, so their order is not fixed; the test finds the id-7
				// file either way.
				int index = Module1.GetFilePersonalId(fixture.File(0)) == 7 ? 0 : 1;
				MainDataModel.File* file = fixture.File(index);
				Module1.SetFilePersonalId(fixture.Model, file, 8);
				// Changing the id is announced as a remove and a re-add at the same index.
				Assert.Equal(new[] { "Remove " + index + " -1", "Add -1 " + index }, fixture.Take(fixture.FileEvents));
				Module1.SetFileReference(file, true);
				// Id 8 would give 8_20261213_093000.mp4, which the other file already holds, so
				// the time moves on by one second; the reference mark then adds _R.
				Assert.Equal("8_20261213_093001_R.mp4", Module1.GetFileNameField(file)->ToString());
				Module1.SetDataFolder(fixture.Model, fixture.Folder);
				// After the folder is loaded again, the renamed file's new second puts it after
				// the 09:30:00 file, at index 1.
				file = fixture.File(1);
				Assert.Equal(8, Module1.GetFilePersonalId(file));
				Assert.True(Module1.IsFileReference(file));
				Assert.Equal(1, Module1.GetFileTimeField(file)->wSecond);
				// Only two files remain, so the rename moved the file rather than copying it.
				Assert.Equal(2, Directory.GetFiles(fixture.Folder).Length);
			}
		}
	}
}
