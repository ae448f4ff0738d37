namespace GarbeNex.Core.Engine.Media
{
    /// <summary>
    /// Container-level protection / DRM status. Provider implementations honour
    /// <see cref="Engine.MediaApplyStatus.SkippedProtected"/> when this is non-None and the user
    /// has not enabled their explicit opt-in.
    /// </summary>
    public enum MediaProtectionStatus
    {
        /// <summary>
        /// Only None lets a provider write without the user's opt-in; Unknown counts as protected,
        /// like Encrypted and Signed.
        /// </summary>
        None,
        Encrypted,
        Signed,
        Unknown,
        /// <summary>コンテナに保護方式 (DRM) の印がある。</summary>
        Protected,
    }
}
