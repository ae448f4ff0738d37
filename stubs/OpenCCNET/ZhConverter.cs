// Replacement for the OpenCCNET package (not served by any registry here): only what GarbeNex calls.
// The conversion itself is handed on to the system OpenCC library (Debian libopencc1.1 with
// libopencc-data) through P/Invoke, using its s2t and t2s configurations.
using System.Runtime.InteropServices;
using System.Text;

namespace OpenCCNET;

/// <summary>Simplified ⇔ Traditional Chinese conversion.</summary>
public static class ZhConverter
{
    private const string LibOpenCc = "libopencc.so.1.1";

    [DllImport(LibOpenCc, EntryPoint = "opencc_open")]
    private static extern IntPtr OpenCcOpen([MarshalAs(UnmanagedType.LPUTF8Str)] string configFileName);

    [DllImport(LibOpenCc, EntryPoint = "opencc_convert_utf8")]
    private static extern IntPtr OpenCcConvertUtf8(IntPtr opencc, byte[] input, nuint length);

    [DllImport(LibOpenCc, EntryPoint = "opencc_convert_utf8_free")]
    private static extern void OpenCcConvertUtf8Free(IntPtr str);

    [DllImport(LibOpenCc, EntryPoint = "opencc_close")]
    private static extern int OpenCcClose(IntPtr opencc);

    // opencc_open reports failure as (opencc_t)-1.
    private static readonly IntPtr InvalidHandle = new(-1);

    private static readonly object Gate = new();
    private static IntPtr _hansToHant = IntPtr.Zero;
    private static IntPtr _hantToHans = IntPtr.Zero;
    private static bool _closeRegistered;

    /// <summary>
    /// Opens the Simplified→Traditional (s2t) and Traditional→Simplified (t2s) converters.
    /// A configuration file placed in <paramref name="dictionaryDir"/> is used when present;
    /// otherwise OpenCC resolves the configuration name in its installed data directory.
    /// The jieba resource folder, the flag and the segment mode have no counterpart in OpenCC,
    /// which segments with its own phrase dictionaries.
    /// </summary>
    public static void Initialize(string dictionaryDir, string jiebaResourceDir, bool flag, SegmentMode mode)
    {
        lock (Gate)
        {
            if (_hansToHant == IntPtr.Zero)
                _hansToHant = Open(dictionaryDir, "s2t.json");
            if (_hantToHans == IntPtr.Zero)
                _hantToHans = Open(dictionaryDir, "t2s.json");
            if (!_closeRegistered)
            {
                AppDomain.CurrentDomain.ProcessExit += (_, _) => CloseAll();
                _closeRegistered = true;
            }
        }
    }

    /// <summary>Simplified Chinese → Traditional Chinese.</summary>
    public static string HansToHant(string text) => Convert(_hansToHant, text);

    /// <summary>Traditional Chinese → Simplified Chinese.</summary>
    public static string HantToHans(string text) => Convert(_hantToHans, text);

    private static IntPtr Open(string dictionaryDir, string configName)
    {
        string local = string.IsNullOrEmpty(dictionaryDir) ? string.Empty : Path.Combine(dictionaryDir, configName);
        string config = local.Length > 0 && File.Exists(local) ? local : configName;
        IntPtr handle = OpenCcOpen(config);
        if (handle == InvalidHandle || handle == IntPtr.Zero)
            throw new InvalidOperationException($"OpenCC could not open the configuration '{config}'.");
        return handle;
    }

    /// <summary>Releases both converters when the process ends.</summary>
    private static void CloseAll()
    {
        lock (Gate)
        {
            if (_hansToHant != IntPtr.Zero) OpenCcClose(_hansToHant);
            if (_hantToHans != IntPtr.Zero) OpenCcClose(_hantToHans);
            _hansToHant = IntPtr.Zero;
            _hantToHans = IntPtr.Zero;
        }
    }

    private static string Convert(IntPtr handle, string text)
    {
        if (handle == IntPtr.Zero)
            throw new InvalidOperationException("ZhConverter.Initialize must be called before converting.");
        if (string.IsNullOrEmpty(text))
            return text;

        byte[] input = Encoding.UTF8.GetBytes(text);
        IntPtr output = OpenCcConvertUtf8(handle, input, (nuint)input.Length);
        if (output == IntPtr.Zero)
            throw new InvalidOperationException("OpenCC conversion failed.");
        try
        {
            return Marshal.PtrToStringUTF8(output) ?? string.Empty;
        }
        finally
        {
            OpenCcConvertUtf8Free(output);
        }
    }
}
