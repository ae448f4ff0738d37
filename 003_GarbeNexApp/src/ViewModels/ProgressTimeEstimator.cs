using System.Diagnostics;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// Estimates the time left for a run of files from the time spent so far per completed file.
/// Time between MarkPaused and MarkResumed (a confirmation dialog) is not counted. The text is
/// Japanese ("計算中", "約1時間5分", "約3分", "約20秒"); WaitViewModel localises it.
/// </summary>
public sealed class ProgressTimeEstimator
{
    private readonly Stopwatch _watch = new();
    private int _pauseDepth;

    /// <summary>Starts timing a new run.</summary>
    public void Start()
    {
        _pauseDepth = 0;
        _watch.Restart();
    }

    /// <summary>Stops the clock until the matching MarkResumed.</summary>
    public void MarkPaused()
    {
        if (_pauseDepth++ == 0)
            _watch.Stop();
    }

    /// <summary>Restarts the clock stopped by MarkPaused.</summary>
    public void MarkResumed()
    {
        if (_pauseDepth == 0)
            return;
        if (--_pauseDepth == 0)
            _watch.Start();
    }

    /// <summary>
    /// The remaining-time text for <paramref name="completed"/> of <paramref name="total"/> files:
    /// "計算中" until a file is done, else the elapsed time per file times the files left.
    /// Null when nothing can be said (no total, or all done), so the caller keeps its text.
    /// </summary>
    public string? CalculateRemainingTimeText(int completed, int total)
    {
        if (total <= 0 || completed >= total)
            return null;
        if (completed <= 0)
            return "計算中";

        var elapsed = _watch.Elapsed.TotalSeconds;
        var remaining = TimeSpan.FromSeconds(elapsed / completed * (total - completed));
        if (remaining.TotalHours >= 1)
            return $"約{(int)remaining.TotalHours}時間{remaining.Minutes}分";
        if (remaining.TotalMinutes >= 1)
            return $"約{(int)remaining.TotalMinutes}分";
        return $"約{Math.Max(1, (int)Math.Ceiling(remaining.TotalSeconds))}秒";
    }
}
