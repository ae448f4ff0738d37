namespace GarbeNex.Core.Models.Settings
{
    /// <summary>
    /// Sets the priority between an in-file meta declaration and the GarbeNex detection result when
    /// the two disagree.
    /// </summary>
    public enum MetaConflictResolution
    {
        MetaThenGarbeNex,
        MetaOnly,
        GarbeNexThenMeta,
        GarbeNexOnly,
        MetaEqualsGarbeNex,
    }
}
