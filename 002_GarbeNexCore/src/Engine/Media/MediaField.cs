namespace GarbeNex.Core.Engine.Media
{
    /// <summary>
    /// Cross-format canonical metadata fields shared by every <see cref="Providers.IMediaMetadataProvider"/>.
    /// Providers map their container's native representation (EXIF / IPTC / ID3v2 / RIFF INFO /
    /// ffmpeg keys) onto this vocabulary so the UI dialog and the command-line filter-mode args
    /// can address "comment" / "date-taken" / "track" uniformly.
    /// </summary>
    public enum MediaField
    {
        /// <summary>
        /// Providers map native tags onto these names; a field with no native counterpart in a
        /// container has nowhere to be stored.
        /// </summary>
        Title,
        Comment,
        Author,
        DateTaken,
        Copyright,
        Description,
        Keywords,
        Location,
        Album,
        AlbumArtist,
        Genre,
        Composer,
        Track,
        Disc,
        CameraMake,
        CameraModel,
        CameraSerial,
        Software,
        PlaceCity,
        PlaceCountry
    }
}
