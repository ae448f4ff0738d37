namespace GarbeNex.Core.Engine
{
    /// <summary>v6.2: reactive dialogs (file modified, wildcard >4096 bytes).</summary>
    public enum InquiryAction { Yes, No, AllReplace, FileCancel, AllCancel }
}
