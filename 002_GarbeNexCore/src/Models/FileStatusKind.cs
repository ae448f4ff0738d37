/*
 * Status values for a file; an unset value reads as Pending.
 */
namespace GarbeNex.Core.Models

{

	public enum FileStatusKind
	{

		Pending,

		SavedReplaced,

		UnsavedReplaced,

		Warning,

		Error,

		Restored,

		RestoreFailed,

		RestoreCancelled,
	}
}
