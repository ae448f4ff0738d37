using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// Start-up title window: holds the wordmark, the tagline and the copyright line, and
/// publishes a single <see cref="CompleteRequested"/> callback that fires after the
/// <see cref="DisplayDurationMs"/>-ms splash has elapsed.
/// </summary>
/// <remarks>
/// The clock is held behind a delay function so the test suite can exercise the timing
/// path without sleeping for real and without driving the Dispatcher.
/// </remarks>
public sealed partial class TitleViewModel : ObservableObject
{
    /// <summary>
    /// Any awaitable with this shape works; the default constructor passes Task.Delay.
    /// </summary>
    private readonly Func<int, CancellationToken, Task> _delay;

    /// <summary>Initialises the view-model with the real-time clock.</summary>
    public TitleViewModel()
        : this(Task.Delay)
    {
    }

    /// <summary>Initialises the view-model with an injectable delay function.</summary>
    /// <param name="delay">Awaitable timer; receives the requested ms and a cancellation token.</param>
    public TitleViewModel(Func<int, CancellationToken, Task> delay)
    {
        // Not null-checked here; a null delay fails only inside StartAsync when DisplayDurationMs
        // is positive.
        _delay = delay;
    }

    /// <summary>Wordmark, taken from the localised resources.</summary>
    [ObservableProperty]
    private string _title1 = GarbeNex.App.Localization.Loc.Instance["TitleWindow.Title1.Text"];

    /// <summary>Tagline — literal ASCII, not localised.</summary>
    [ObservableProperty]
    private string _title2 = "Cross-platform Applications";

    /// <summary>
    /// Copyright line; the range ends with the current calendar year.
    /// </summary>
    [ObservableProperty]
    private string _copyright = BuildCopyright(DateTime.Now.Year);

    /// <summary>Splash duration in milliseconds — bound by the view's splash timer.</summary>
    [ObservableProperty]
    private int _displayDurationMs = 1500;

    /// <summary>
    /// Raised once after the splash has elapsed.
    /// </summary>
    public event Action? CompleteRequested;

    /// <summary>
    /// Begins the timed splash. Awaits <see cref="DisplayDurationMs"/> through the injected
    /// clock, then raises <see cref="CompleteRequested"/> once. Propagates cancellation
    /// without raising the completion event so a window-close during the splash does not
    /// also schedule a re-entrant close.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A zero or negative duration skips the wait, so completion fires at once unless the
            // token is already cancelled.
            if (DisplayDurationMs > 0)
            {
                // ConfigureAwait(true) resumes on the captured context, so handlers run on the UI
                // thread when StartAsync was started from it.
                await _delay(DisplayDurationMs, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait ends quietly: no exception reaches the caller and no completion is
            // raised.
            return;
        }

        // The injected delay may ignore the token, so cancellation is checked again after a wait
        // that finished normally.
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Raised at most once per StartAsync call; calling StartAsync again raises it again.
        CompleteRequested?.Invoke();
    }

    /// <summary>
    /// Builds the copyright line for a given calendar year. The entry year is fixed at
    /// <c>1998</c>; the suffix tracks the given year and never falls below it.
    /// </summary>
    private static string BuildCopyright(int currentYear)
    {
        // The end year is clamped so the range never runs backwards: 2025 gives "1998-2025", and a
        // clock reading 1990 gives "1998-1998".
        int end = currentYear < 1998 ? 1998 : currentYear;
        return $"Copyright 1998-{end} By Zenrorex-Y";
    }
}
