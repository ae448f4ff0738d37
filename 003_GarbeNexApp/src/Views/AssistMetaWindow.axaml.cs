/*
 * Hosts the code-behind for a window driven by AssistMetaViewModel. Once a view model is attached
 * as DataContext, the window subscribes to its close and help requests. When the window loads, it
 * applies the view model's monospace font to whichever help and recipe editors exist.
 * Double-tapping the recipe list runs the apply-recipe command, and help requests open a help page
 * chosen from the active tab or pattern mode.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using GarbeNex.App.Localization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Metadata;
using GarbeNex.App.ViewModels;
using GarbeNex.Core.Constants;
using GarbeNex.Core.Models;

namespace GarbeNex.App.Views;

public partial class AssistMetaWindow : Window
{
    public AssistMetaWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is AssistMetaViewModel vm)
            {
                // Removing each handler before adding it keeps a repeat assignment of the same
                // view model from subscribing twice, which would close or open help twice per
                // request.
                vm.CloseRequested -= OnCloseRequested;
                vm.CloseRequested += OnCloseRequested;
                vm.HelpRequested -= OnHelpRequested;
                vm.HelpRequested += OnHelpRequested;
            }
        };
        Loaded += OnLoaded;
    }

    private void OnCloseRequested()
    {
        Close();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not AssistMetaViewModel vm) return;

        // A null or empty font name falls back to the default font rather than constructing a
        // FontFamily from an empty name.
        var fontFamily = !string.IsNullOrEmpty(vm.MonoFontFamily)
            ? new FontFamily(vm.MonoFontFamily)
            : FontFamily.Default;
        if (HelpEditor != null)
            HelpEditor.FontFamily = fontFamily;
        if (HelpEditorTab != null)
            HelpEditorTab.FontFamily = fontFamily;
        if (RecipeDetailEditor != null)
            RecipeDetailEditor.FontFamily = fontFamily;
    }

    private void OnRecipeListDoubleTapped(object? sender, TappedEventArgs e)
    {
        // The command runs only when a recipe is selected, so a double-tap on empty list space
        // does nothing.
        if (DataContext is AssistMetaViewModel vm && vm.SelectedRecipe != null)
        {
            vm.ApplyRecipeCommand.Execute(null);
        }
    }

    private void OnHelpRequested()
    {
        var vm = DataContext as AssistMetaViewModel;

        // When the recipes tab is shown and tab index 0 is selected, the regex recipes page opens
        // and the mode-based page is skipped.
        if (vm is { ShowRecipesTab: true, SelectedTabIndex: 0 })
        {
            AppServices.Platform?.OpenUrl(HelpUrls.RegexRecipes);
            return;
        }

        // A null view model or any other mode falls back to the line-mode (Grep) help page.
        var type = vm?.Mode switch
            {
                AssistMetaViewModel.MetaMode.WildcardSearch or AssistMetaViewModel.MetaMode.WildcardReplace => PatternType.Wildcard,
                AssistMetaViewModel.MetaMode.RegexSearch or AssistMetaViewModel.MetaMode.RegexReplace => PatternType.Regex,
                _ => PatternType.Grep
            };
        AppServices.Platform?.OpenUrl(HelpUrls.ReplaceMethod(type));
    }
}
