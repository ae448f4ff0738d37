namespace GarbeNex.Tests;

/// <summary>
/// A fresh platform config folder (XDG_CONFIG_HOME) for one test: the settings and pattern lists
/// go there; on Dispose the old value comes back and the folder is removed.
/// </summary>
internal sealed class TempConfigHome : IDisposable
{
    private readonly string? _old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public string Path { get; } = Directory.CreateTempSubdirectory("garbenex-config-").FullName;

    public TempConfigHome() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _old);
        Directory.Delete(Path, recursive: true);
    }
}
