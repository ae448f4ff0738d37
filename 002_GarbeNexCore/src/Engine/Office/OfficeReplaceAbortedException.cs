/*
 * Marks an Office text replacement that was stopped before the file was touched, with an optional
 * inner cause.
 */
using System;

namespace GarbeNex.Core.Engine.Office
{
    public sealed class OfficeReplaceAbortedException : Exception
    {
        public OfficeReplaceAbortedException(string message)
            : base(message)
        {
        }

        public OfficeReplaceAbortedException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
