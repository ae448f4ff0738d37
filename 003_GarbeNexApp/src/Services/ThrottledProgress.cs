using System;
using System.Threading;
using GarbeNex.Core.Engine;

namespace GarbeNex.App.Services;

/// <summary>
/// Wraps a progress callback, dispatching to the UI and dropping reports that
/// arrive faster than the throttle interval. The final report
/// (CompletedFiles &gt;= TotalFiles) always passes; while the suppress predicate
/// returns true every report is dropped.
/// </summary>
public sealed class ThrottledProgress : IProgress<ReplaceProgress>
{
    /// <summary>
    /// Reports are forwarded here only after the throttle and suppress checks pass.
    /// </summary>
    private readonly IProgress<ReplaceProgress> _inner;
    private readonly long _throttleTicks;
    private readonly Func<bool>? _suppressWhen;
    private long _lastReportTicks;

    public ThrottledProgress(
        Action<ReplaceProgress> uiHandler,
        int throttleMs = 100,
        Func<bool>? suppressWhen = null)
        : this(CreateInner(uiHandler), throttleMs, suppressWhen)
    {
    }

    internal ThrottledProgress(
        IProgress<ReplaceProgress> inner,
        int throttleMs = 100,
        Func<bool>? suppressWhen = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
        // Ticks are 100 ns units, so the default 100 ms gives a window of 1,000,000 ticks.
        _throttleTicks = throttleMs * TimeSpan.TicksPerMillisecond;
        _suppressWhen = suppressWhen;
    }

    private static IProgress<ReplaceProgress> CreateInner(Action<ReplaceProgress> uiHandler)
    {
        ArgumentNullException.ThrowIfNull(uiHandler);
        // Progress<T> captures the synchronization context of the constructing thread, so the
        // handler runs on the UI thread when this object is created there.
        return new Progress<ReplaceProgress>(uiHandler);
    }

    public void Report(ReplaceProgress value)
    {
        if (_suppressWhen is not null && _suppressWhen())
            return;

        // A report with TotalFiles of zero never counts as final, so it is throttled like any
        // other.
        var isFinal = value.TotalFiles > 0 && value.CompletedFiles >= value.TotalFiles;
        if (!isFinal)
        {
            var now = DateTime.UtcNow.Ticks;
            var last = Interlocked.Read(ref _lastReportTicks);
            if (now - last < _throttleTicks)
                return;
            // Only the thread whose swap succeeds reports; a racing caller that lost the swap
            // drops its report instead of retrying.
            if (Interlocked.CompareExchange(ref _lastReportTicks, now, last) != last)
                return;
        }
        _inner.Report(value);
    }
}
