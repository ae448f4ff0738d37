namespace GarbeNex.App.ViewModels;

/// <summary>
/// Which editor a file in the list opens in: none, the text viewer, the binary (hex) editor,
/// or the media tag editor (Image is another name for Media: an image opens there).
/// </summary>
public enum EditTargetKind
{
    None,
    Text,
    Binary,
    Media,
    Image = Media,
}
