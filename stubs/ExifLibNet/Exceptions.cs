// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

namespace ExifLibrary;

/// <summary>The buffer is not an image this library can open.</summary>
public class NotValidImageFileException : Exception
{
    public NotValidImageFileException(string message) : base(message) { }
    public NotValidImageFileException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The buffer starts like a JPEG but its segment structure is broken.</summary>
public class NotValidJPEGFileException : NotValidImageFileException
{
    public NotValidJPEGFileException(string message) : base(message) { }
}

/// <summary>The buffer starts like a PNG but its chunk structure is broken.</summary>
public class NotValidPNGFileException : NotValidImageFileException
{
    public NotValidPNGFileException(string message) : base(message) { }
}

/// <summary>A TIFF structure could not be read.</summary>
public class NotValidTIFFileException : NotValidImageFileException
{
    public NotValidTIFFileException(string message) : base(message) { }
}

/// <summary>A GIF structure could not be read.</summary>
public class NotValidGIFFileException : NotValidImageFileException
{
    public NotValidGIFFileException(string message) : base(message) { }
}
