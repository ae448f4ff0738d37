namespace GarbeNex.App.Services;

/// <summary>
/// Level of the notice lines shown at the top of a preview (see PreviewNoticeColorizer):
/// None shows no notice, Warning colours them as a warning, Error as an error.
/// </summary>
public enum PreviewNoticeLevel
{
    None,
    Warning,
    Error,
}
