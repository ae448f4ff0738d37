/*
 * Stores paths to external programs and an audio file. Through ObservableObject, each change
 * raises a property-change notification, so bound views update when a path is edited.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GarbeNex.Core.Models.Settings;

public sealed class ExternalAppsSettings : ObservableObject
{
    private string _customApp1Path = "";
    private string _customApp2Path = "";
    private string _finalBgmPath = "";
    private string _fileCompareToolPath = "";

    /// <summary>
    /// SetProperty raises the notification only when the new value differs, so assigning the same
    /// path again has no effect.
    /// </summary>
    public string CustomApp1Path { get => _customApp1Path; set => SetProperty(ref _customApp1Path, value); }
    public string CustomApp2Path { get => _customApp2Path; set => SetProperty(ref _customApp2Path, value); }
    public string FinalBgmPath { get => _finalBgmPath; set => SetProperty(ref _finalBgmPath, value); }
    public string FileCompareToolPath { get => _fileCompareToolPath; set => SetProperty(ref _fileCompareToolPath, value); }
}
