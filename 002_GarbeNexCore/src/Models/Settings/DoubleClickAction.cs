/*
 * Actions a double-click can trigger on a file or its backup; values are positional, so reordering
 * members renumbers them, and OpenInGarbeNex (0) is the default.
 */
namespace GarbeNex.Core.Models.Settings
{
	public enum DoubleClickAction
	{

		OpenInGarbeNex,

		OpenWithNotepad,

		OpenWithAssociatedApp,

		OpenWithCustomApp1,

		OpenWithCustomApp2,

		OpenContainingFolder,

		OpenBackupInGarbeNex,

		OpenBackupWithNotepad,

		OpenBackupWithAssociatedApp,

		OpenBackupWithCustomApp1,

		OpenBackupWithCustomApp2,

		CompareWithBackupByWinMerge,

		BackupSelectedFile,

		RestoreSelectedFile,

		RemoveSelectedFromList,

		EditBinaryMedia,

        CompareWithBackupInGarbeNex,
    }
}
