/*
 * The modes that the main view model's State moves between: the lists, the recorder and the
 * personal id editor.
 */
namespace RalleTra.Core.ViewModels
{
	public enum MainWindowState
	{
		Main,
		Recorder,
		PersonalIdEditor
	}
}
