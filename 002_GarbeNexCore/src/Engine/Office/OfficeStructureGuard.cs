/*
 * Stops a Word or PowerPoint replacement when the number of text atoms found differs from the
 * expected length. It throws a localized OfficeReplaceAbortedException stating that the file was
 * not modified.
 */
using System.Threading;
using GarbeNex.Core.Localization;

namespace GarbeNex.Core.Engine.Office
{
    public static class OfficeStructureGuard
    {
        /// <summary>
        /// Incremented on every call, passing or failing, with Interlocked so concurrent checks are
        /// all counted.
        /// </summary>
        public static int CheckCountForTest;

        public static void EnsureAtomCountMatches(int actualAtomCount, int expectedLength, bool isPowerPoint)
        {
            Interlocked.Increment(ref CheckCountForTest);
            if (actualAtomCount == expectedLength)
            {
                return;
            }

            throw new OfficeReplaceAbortedException(isPowerPoint
                ? UiLocaleHelper.Pick(
                    "PowerPoint の段落構造が想定外のため、置換を中止しました (ファイルは変更していません)。",
                    "Replacement was aborted because the PowerPoint paragraph structure was unexpected (the file was not modified).")
                : UiLocaleHelper.Pick(
                    "Word 文書の段落構造が想定外のため、置換を中止しました (ファイルは変更していません)。",
                    "Replacement was aborted because the Word paragraph structure was unexpected (the file was not modified)."));
        }
    }
}
