/*
 * Gives each test its own folder under the temp directory, writes named files into it, and deletes
 * it with everything inside on Dispose.
 */
using System.Text;

namespace GarbeNex.Tests.Core;

/// <summary>A scratch folder per test, removed afterwards (read-only backups included).</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// Runs once, before the first folder is made, so encodings such as code page 932 can be used
    /// by tests.
    /// </summary>
    static TempDir() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public string Path { get; } = Directory.CreateTempSubdirectory("garbenex-core-").FullName;

    public string File(string name, byte[] content)
    {
        var p = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllBytes(p, content);
        return p;
    }

    public void Dispose()
    {
        // Read-only files would stop the recursive delete, so their attributes are reset first.
        foreach (var f in Directory.EnumerateFiles(Path, "*", SearchOption.AllDirectories))
            System.IO.File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(Path, recursive: true);
    }
}
