using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.Core.Tss;

namespace GarbeNex.App.ViewModels;

/// <summary>
/// One row of the migration dialog: one reference editor file, with the yes/no choice the
/// user makes before <c>[OK]</c>.
/// </summary>
public sealed partial class TssNetMigrationItem : ObservableObject
{
    /// <param name="candidate">The reference editor file this row represents.</param>
    public TssNetMigrationItem(TssNetMigrationCandidate candidate)
    {
        // Values are copied once; later changes to the candidate do not reach the row.
        Name = candidate.Name;
        SourcePath = candidate.SourcePath;
        Exists = candidate.ExistsInTarget;
    }

    /// <summary>The editor's name as the user knows it (file name without extension).</summary>
    public string Name { get; }

    /// <summary>The reference file being offered for import.</summary>
    public string SourcePath { get; }

    /// <summary>Whether the user has included this editor in the import (uncheck to skip).</summary>
    [ObservableProperty]
    private bool _isSelected = true;

    /// <summary>Whether the user has asked to replace an existing prebuilt file of the same name.</summary>
    [ObservableProperty]
    private bool _overwrite;

    /// <summary><c>true</c> when the prebuilt folder already has a file of this name.</summary>
    public bool Exists { get; }

    /// <summary>
    /// Drives the Overwrite checkbox's <c>IsVisible</c>. A plain property (no change
    /// notification) is enough — it only takes effect as each row is created, before the
    /// list is shown; nothing depends on it changing afterwards.
    /// </summary>
    public bool ShowOverwrite => Exists;
}

/// <summary>
/// view-model backing the yes/no dialog the editor shows when Settings still carries
/// the v1.20 reference editors and the prebuilt folder does not.
/// </summary>
public sealed partial class TssNetMigrationViewModel : ObservableObject
{
    private readonly TssNetMigrationService _service;

    /// <param name="candidates">
    /// The reference editors found. Only called when there is at least one.
    /// </param>
    /// <param name="service">The worker that performs the import and the Settings rewrite.</param>
    public TssNetMigrationViewModel(
        System.Collections.Generic.IEnumerable<TssNetMigrationCandidate> candidates,
        TssNetMigrationService service)
    {
        // Only the service is required; every callback below may stay unset.
        _service = service ?? throw new ArgumentNullException(nameof(service));
        // A null candidate sequence gives an empty list instead of throwing.
        foreach (TssNetMigrationCandidate candidate in candidates ?? Enumerable.Empty<TssNetMigrationCandidate>())
        {
            Items.Add(new TssNetMigrationItem(candidate));
        }
    }

    /// <summary>The editors being offered, in the order the candidates were supplied.</summary>
    public ObservableCollection<TssNetMigrationItem> Items { get; } = new();

    /// <summary>
    /// Shows the OverwriteConfirm dialog. Takes the number of selected-but-already-existing
    /// editors and resolves <c>true</c> when the user accepted overwriting all of them.
    /// The code-behind owns the dialog itself.
    /// </summary>
    public Func<int, Task<bool>>? RequestConfirmOverwrite { get; set; }

    /// <summary>
    /// Called once the import and the Settings rewrite have finished. Takes
    /// the outcome; the code-behind shows its message box from there. Set by the code-behind.
    /// </summary>
    public Func<TssNetMigrationOutcome, Task>? NotifyCompleted { get; set; }

    /// <summary>Closes the dialog. Set by the code-behind.</summary>
    public Action? CloseRequested { get; set; }

    /// <summary>
    /// Shows NothingToMigrate. Takes a not-implemented flag for what to
    /// say (false → "이전할 것이 없습니다."; true → the "구현되어 있지 않음" message).
    /// </summary>
    public Func<bool, Task>? RequestNothingToMigrate { get; set; }

    /// <summary>
    /// The editors the user has agreed to migrate. <see cref="TssNetMigrationItem.IsSelected"/> unchecked rows are skipped;
    /// <see cref="TssNetMigrationItem.Overwrite"/> controls whether the copy may replace a file that is already in place.
    /// </summary>
    private System.Collections.Generic.List<TssNetMigrationItem> GetMigrationTargets()
    {
        // A row that already exists but is not marked Overwrite is dropped rather than failing.
        // For example, with three selected rows, one existing without Overwrite, two targets
        // remain.
        return Items.Where(i => i.IsSelected && (!i.Exists || i.Overwrite)).ToList();
    }

    /// <summary>[OK].</summary>
    [RelayCommand]
    private async Task Migrate()
    {
        var targets = GetMigrationTargets();

        // Returns without closing, so the dialog stays open for the user to change the choices.
        if (targets.Count == 0)
        {
            if (RequestNothingToMigrate is not null)
            {
                // Nothing selected at all (or every selection was overwrite-declined) reaches
                // the same NothingToMigrate path; notImplemented tells the two apart.
                bool hadSelection = Items.Any(i => i.IsSelected && i.Exists && !i.Overwrite);
                await RequestNothingToMigrate(hadSelection);
            }

            return;
        }

        // Only rows replacing an existing file are counted. New files never need confirmation.
        int overwriteCount = targets.Count(i => i.Exists && i.Overwrite);
        // If no confirmation handler is set, the overwrite goes ahead without asking.
        if (overwriteCount > 0 && RequestConfirmOverwrite is not null)
        {
            // Declining copies nothing and leaves the dialog open.
            if (!await RequestConfirmOverwrite(overwriteCount))
            {
                return;
            }
        }

        // Runs synchronously on the calling thread. Each target passes its own Overwrite flag,
        // which is false for rows that do not yet exist unless the user set it.
        var outcome = _service.Migrate(
            targets.Select(i => (Source: i.SourcePath, Name: i.Name, Overwrite: i.Overwrite)));

        if (NotifyCompleted is not null)
        {
            // Awaited, so the result message is finished before the dialog closes.
            await NotifyCompleted(outcome);
        }

        // Closes only after a migration has run; every early return above keeps the dialog open.
        CloseRequested?.Invoke();
    }

    /// <summary>[Cancel]: close without touching Settings.</summary>
    [RelayCommand]
    private void Cancel()
    {
        // No service call is made here, so nothing is imported.
        CloseRequested?.Invoke();
    }
}
