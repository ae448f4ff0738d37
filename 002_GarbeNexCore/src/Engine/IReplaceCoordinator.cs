using GarbeNex.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarbeNex.Core.Engine
{
    public interface IReplaceCoordinator
    {
        /// <summary>
        /// Progress, cancellation and pause are all optional; a null pause token means the run
        /// never pauses.
        /// </summary>
        Task<ReplaceResult> RunAsync(
            IReadOnlyList<string> files,
            IReadOnlyList<PatternEntry> patterns,
            ReplaceOptions options,
            IProgress<ReplaceProgress> progress = null,
            CancellationToken ct = default,
            PauseToken pauseToken = null);

        /// <summary>v6.2: like <see cref="RunAsync"/> but routes the whole batch through an <see cref="IInquiryHandler"/>
        /// (file-modified / wildcard-binary dialogs). Yes / AllReplace write; No skips; FileCancel skips the file;
        /// AllCancel stops the batch. GarbeNex.exe batch mode supplies a fixed (non-modal) handler.</summary>
        Task<ReplaceResult> RunInteractiveAsync(
            IReadOnlyList<string> files,
            IReadOnlyList<PatternEntry> patterns,
            ReplaceOptions options,
            IInquiryHandler handler,
            IProgress<ReplaceProgress> progress = null,
            CancellationToken ct = default,
            PauseToken pauseToken = null);
    }
}
