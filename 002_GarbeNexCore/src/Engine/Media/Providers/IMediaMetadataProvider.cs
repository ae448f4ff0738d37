using GarbeNex.Core.Engine.Media;
using System.Collections.Generic;
using System.IO;

namespace GarbeNex.Core.Engine.Media.Providers
{
    /// <summary>
    /// Read / write / detect contract for one container family. The provider is stateless
    /// and operates on forward streams: input is consumed once, output is written forward.
    /// Implementations live under <c>Engine/Media/</c> (native parsers / writers) and
    /// <c>Platform/&lt;Os&gt;/</c> (Windows.Media.* runs in the Platform layer).
    /// </summary>
    public interface IMediaMetadataProvider
    {
        /// <summary>
        /// Callers pick a provider by checking this set; a container listed by two providers would
        /// make that choice ambiguous.
        /// </summary>
        IReadOnlyCollection<MediaContainerType> Supported { get; }

        /// <summary>
        /// Read a <see cref="MediaMetadata"/> view from the stream. The caller is responsible
        /// for opening / disposing the stream; the provider must not consume past
        /// <c>input.Length</c>.
        /// </summary>
        MediaMetadata Read(Stream input, MediaContainerType container);

        /// <summary>
        /// Forward-write a new container to <paramref name="output"/> with the patterns
        /// derived from <paramref name="metadata"/> applied per the <paramref name="options"/>
        /// output policy. The caller validates <see cref="MediaMetadata.Destination"/>; combos
        /// outside the <see cref="Engine.MediaDestinationCapabilities"/> table must already
        /// have been rejected (the method is allowed to throw if it sees one).
        /// </summary>
        void Write(Stream input,
                   Stream output,
                   MediaMetadata metadata,
                   MediaContainerType container,
                   MediaWriteOptions options);
    }
}
