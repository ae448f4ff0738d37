// Replacement for the ExifLibNet package (namespace ExifLibrary), which no registry here serves.
// Written from GarbeNex's callers (ImageMetadataProvider): only the members it uses.

namespace ExifLibrary;

/// <summary>The metadata properties of one image, at most one per tag, in file order.</summary>
public sealed class ExifPropertyCollection<T> : IEnumerable<T> where T : ExifProperty
{
    private readonly List<T> _items = [];

    public int Count => _items.Count;

    /// <summary>The property with this tag, or null.</summary>
    public T? Get(ExifTag tag) => _items.Find(p => p.Tag == tag);

    /// <summary>Adds the property, replacing one with the same tag in place.</summary>
    public void Set(T property)
    {
        int i = _items.FindIndex(p => p.Tag == property.Tag);
        if (i >= 0) _items[i] = property;
        else _items.Add(property);
    }

    public void Set(ExifTag tag, GPSLatitudeRef value) => Set((T)(ExifProperty)new ExifEnumProperty<GPSLatitudeRef>(tag, value));

    public void Set(ExifTag tag, GPSLongitudeRef value) => Set((T)(ExifProperty)new ExifEnumProperty<GPSLongitudeRef>(tag, value));

    public void Remove(ExifTag tag) => _items.RemoveAll(p => p.Tag == tag);

    /// <summary>Removes every property of the directory, including tags this library does not name.</summary>
    public void Remove(IFD ifd) => _items.RemoveAll(p => TagMap.TryGetIfd(p.Tag, out var d) && d == ifd);

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
