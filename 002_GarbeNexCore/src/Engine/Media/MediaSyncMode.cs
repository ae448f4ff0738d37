namespace GarbeNex.Core.Engine.Media
{
    /// <summary>
    /// How <c>AUD_sync</c> propagates the metadata edited for one format to the others
    /// during the apply phase. Image group is deliberately excluded — image metadata is
    /// restricted to their native format (user decision).
    /// </summary>
    public enum MediaSyncMode
    {
        /// <summary>
        /// Audio: ID3v2 (mp3 / wav) → RIFF INFO (wav) fan-out happens automatically inside
        /// <see cref="Providers.IMediaMetadataProvider.Write"/> (both providers must keep
        /// their native chunks aligned); no extra passes run. Video: no extra passes either.
        /// This is the default and the cheapest mode.
        /// </summary>
        PrimaryOnly,

        /// <summary>
        /// Audio: after the primary container is written, the canonical metadata is projected
        /// onto every other supported audio format (mp3 ↔ wav ↔ m4a ↔ flac ↔ ogg) with that
        /// format's lossy-field warnings. Video: after the primary container is written, the
        /// canonical metadata is projected onto every other supported video format on disk with
        /// the same path stem (e.g. song.mp4 → song.mkv). Image group is kept primary-only.
        /// </summary>
        AllApplicable,
    }
}
