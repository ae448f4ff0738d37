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
        // 別名 (画面側の呼び名)。値は同じで、settings.json には先に宣言した名前で書かれる。
        MetaFirst = MetaThenGarbeNex,
        GarbeNexFirst = GarbeNexThenMeta,
    }
}
