/*
 * Declares three public enums that name apps to open with, settings window tabs, and special
 * operation tabs.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarbeNex.App;
using GarbeNex.Core;
using System.Collections.Concurrent;
using GarbeNex.App.Controls;
using GarbeNex.App.Services;
using GarbeNex.App.Views;

namespace GarbeNex.App.ViewModels;

public enum OpenAppKind
{
    /// <summary>
    /// GarbeNex is zero, the default OpenAppKind.
    /// </summary>
    GarbeNex,
    GarbeNexCompare,
    Notepad,
    Browser,
    CustomApp1,
    CustomApp2
}

public enum SettingsTab
{
    /// <summary>
    /// General is zero, the default SettingsTab.
    /// </summary>
    General,
    Advanced,
    Design,
    Color,
    SyntaxColor,
    Office,
    Media,
    Exclusion,
    Encoding,
    EncodingList
}

public enum SpecialOperationTab
{
    /// <summary>
    /// ExtensionReplace is zero, the default SpecialOperationTab.
    /// </summary>
    ExtensionReplace,
    BackupDelete
}
