namespace GarbeNex.App.Services;

/// <summary>
/// The OS the program runs on, chosen by Program.Main together with the platform service
/// (Windows, macOS or Linux); AppServices keeps it.
/// </summary>
public interface IPlatformInfo
{
}
