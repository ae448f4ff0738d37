/*
 * Once the window has loaded, it fills callback properties on its view model, if the DataContext
 * is one. These let the model close the window, ask the user to confirm overwrites, explain why
 * nothing ran and report the final counts, all through localized message dialogs shown over this
 * window.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GarbeNex.App.Localization;
using GarbeNex.App.ViewModels;

namespace GarbeNex.App.Views;

public partial class TssNetMigrationWindow : Window
{
    public TssNetMigrationWindow()
    {
        InitializeComponent();
        // Callbacks are attached on Loaded, so a DataContext set after the constructor runs is
        // still picked up.
        Loaded += OnLoaded;
    }
    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Any other or missing DataContext leaves every callback unset.
        if (this.DataContext is not TssNetMigrationViewModel vm) return;

        vm.CloseRequested = () => Close();

        vm.RequestConfirmOverwrite = async count =>
        {
            // The localized format receives the overwrite count as its first argument.
            string text = string.Format(Loc.Instance["Migration.Confirm.Overwrite.Format"], count);
            return await MessageDialog.ConfirmAsync(this, text);
        };

        vm.RequestNothingToMigrate = async selectedButNeedsOverwrite =>
        {
            // 由于“覆盖已有 TSS 数据”复选框尚未勾选而无法执行——
            // 给出针对性文案，避免误以为是“列表为空”。
            string key = selectedButNeedsOverwrite
                ? "Migration.Info.AllExistNeedOverwrite.Text"
                : "Migration.Info.NothingSelected.Text";
            await MessageDialog.ShowAsync(this, Loc.Instance[key], icon: MessageDialogIcon.Information);
        };

        vm.NotifyCompleted = async outcome =>
        {
            // For example, Migrated 5 and Failed 2 uses the failure format with both counts, while
            // Failed 0 uses the plain format with only Migrated.
            string message = outcome.Failed > 0
                ? string.Format(
                    Loc.Instance["Migration.Done.WithFailure.Format"],
                    outcome.Migrated,
                    outcome.Failed)
                : string.Format(
                    Loc.Instance["Migration.Done.Format"],
                    outcome.Migrated);
            // The success icon is used even when some items failed.
            await MessageDialog.ShowAsync(this, message, icon: MessageDialogIcon.Success);
        };
    }
}
