namespace GarbeNex.App.ViewModels;

/// <summary>
/// Which editor a file in the list opens in: none, the text editor, the binary (hex) editor,
/// the media tag editor, or as an image.
/// </summary>
public enum EditTargetKind
{
    None,
    Text,
    Binary,
    Media,
    Image,
}
