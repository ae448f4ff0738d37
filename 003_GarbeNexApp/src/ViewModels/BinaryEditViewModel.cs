/*
 * Backs a hex editor that views a file through a window of at most 4096 bytes, starting on a
 * 16-byte boundary, read fresh from disk alongside an untouched copy. The view edits WindowBytes
 * directly, and SyncOverlayFromWindow must run before the window moves so that changed bytes are
 * recorded by absolute offset in Overlay. LoadWindow reapplies those recorded bytes over each
 * newly read window. Saving hands a copy of the overlay to the patch writer through
 * MediaReplacer.RunSerialized, and OnSaved then clears the edits and rereads the file. The
 * selected code page drives the text column that BuildTextMap produces.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using GarbeNex.App.Services;
using GarbeNex.Core.Engine;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.IO;

namespace GarbeNex.App.ViewModels;

public sealed partial class BinaryEditViewModel : ObservableObject
{
    public string FilePath { get; }
    public long FileLength { get; private set; }
    public long WindowStart { get; private set; }
    public byte[] WindowBytes { get; private set; } = Array.Empty<byte>();

    // 窗口加载时的只读快照，用于 SyncOverlayFromWindow 比较找出本次真正被用户改过的字节
    private byte[] _originalWindow = Array.Empty<byte>();

    /// <summary>
    /// Pending edits keyed by absolute file offset. They survive window moves and are cleared only
    /// by OnSaved.
    /// </summary>
    public Dictionary<long, byte> Overlay { get; } = new();

    public string WindowTitle =>
        string.Format(global::GarbeNex.App.Localization.Loc.Instance["BinaryEditWindow.Title.Format"], Path.GetFileName(FilePath));

    public bool HasChanges => Overlay.Count > 0;

    public IReadOnlyList<string> EncodingLabels { get; }

    private readonly IReadOnlyList<EncodingCatalogItem> _encodingItems;

    /// <summary>当前选中编码项对应的代码页；非法索引时退回 UTF-8。</summary>
    public int SelectedCodePage =>
        EncodingIndex >= 0 && EncodingIndex < _encodingItems.Count
            ? _encodingItems[EncodingIndex].CodePage
            : 65001;

    /// <summary>按代码页同步选中项；不在目录中则找不到，保持当前选中不变。</summary>
    public void TrySelectCodePage(int codePage)
    {
        for (int i = 0; i < _encodingItems.Count; i++)
        {
            if (_encodingItems[i].CodePage == codePage)
            {
                EncodingIndex = i;
                return;
            }
        }
    }

    /// <summary>返回目标代码页在 _encodingItems 中的索引；找不到时退回 0。</summary>
    private int IndexOfCodePage(int codePage)
    {
        for (int i = 0; i < _encodingItems.Count; i++)
        {
            if (_encodingItems[i].CodePage == codePage)
            {
                return i;
            }
        }
        // Falling back to 0 picks the first catalog entry, for example when UTF-8 is not among the
        // selected code pages.
        return 0;
    }

    public string RangeInfoText
    {
        get
        {
            // For an empty window the end is reported equal to the start instead of one before it.
            long end = Math.Max(WindowStart, WindowStart + WindowBytes.Length - 1);
            return string.Format(
                global::GarbeNex.App.Localization.Loc.Instance["BinaryEditWindow.RangeInfo.Format"],
                WindowStart.ToString("X8"), end.ToString("X8"), FileLength.ToString("N0") + " B");
        }
    }

    public string ModifiedCountText =>
        Overlay.Count == 0
            ? string.Empty
            : string.Format(global::GarbeNex.App.Localization.Loc.Instance["BinaryEditWindow.ModifiedCount.Format"], Overlay.Count);

    [ObservableProperty]
    private int _encodingIndex;

    [ObservableProperty]
    private string _addressText = "0";

    // 窗口加载完成或切换编码时触发，供视图刷新显示。
    public event Action? WindowReloaded;

    public BinaryEditViewModel(string filePath)
    {
        FilePath = filePath;
        FileLength = new FileInfo(filePath).Length;
        _encodingItems = EncodingCatalog.GetSelected(AppServices.SelectedCodePages);
        EncodingLabels = _encodingItems.Select(EncodingCatalog.FormatLabel).ToArray();

        // 默认 UTF-8
        EncodingIndex = IndexOfCodePage(65001);

        LoadWindow(0);
    }

    partial void OnEncodingIndexChanged(int value) => WindowReloaded?.Invoke();

    public void LoadWindow(long start)
    {
        // Clamp to the last byte, then align down to a row, so 0x1234 becomes 0x1230. For an empty
        // file maxStart is 0.
        long maxStart = Math.Max(0L, FileLength - 1);
        start = Math.Clamp(start, 0L, maxStart);
        start -= start % 16;

        // For example, a 5000-byte file loaded at 4096 gives a window of 904 bytes.
        int length = (int)Math.Min(4096L, FileLength - start);
        if (length < 0)
        {
            length = 0;
        }

        byte[] buf = new byte[length];
        if (length > 0)
        {
            // FileShare.ReadWrite lets the read succeed even while another handle has the file
            // open for writing.
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Position = start;
            int readTotal = 0;
            // Read may return fewer bytes than requested, so the loop keeps reading. If the file
            // ends early, the rest of the buffer stays zero.
            while (readTotal < length)
            {
                int n = stream.Read(buf, readTotal, length - readTotal);
                if (n <= 0)
                {
                    break;
                }
                readTotal += n;
            }
        }

        // The copy is taken before any edits are applied, so later comparisons are against disk
        // content. A byte edited back to its disk value then drops out of the overlay.
        _originalWindow = (byte[])buf.Clone();

        // 叠加已缓存的修改
        foreach (var kv in Overlay)
        {
            // Only edits inside this window are written into the buffer. The others stay in
            // Overlay untouched.
            long rel = kv.Key - start;
            if (rel >= 0 && rel < length)
            {
                buf[rel] = kv.Value;
            }
        }

        WindowStart = start;
        WindowBytes = buf;

        // The address box shows the aligned start, so going to 0x1234 leaves it reading 0x1230.
        AddressText = "0x" + start.ToString("X");

        OnPropertyChanged(nameof(WindowStart));
        OnPropertyChanged(nameof(WindowBytes));
        OnPropertyChanged(nameof(RangeInfoText));

        WindowReloaded?.Invoke();
    }

    public void SyncOverlayFromWindow()
    {
        // Relies on WindowBytes still being the same length as _originalWindow, which holds as
        // long as the view edits in place.
        for (int i = 0; i < WindowBytes.Length; i++)
        {
            long absolute = WindowStart + i;
            byte current = WindowBytes[i];
            if (current != _originalWindow[i])
            {
                Overlay[absolute] = current;
            }
            else
            {
                Overlay.Remove(absolute);
            }
        }

        OnPropertyChanged(nameof(ModifiedCountText));
        OnPropertyChanged(nameof(HasChanges));
    }

    public string[] BuildTextMap() => EncodedTextMapBuilder.Build(WindowBytes, SelectedCodePage);

    public bool IsModifiedAt(ulong windowByteIndex)
    {
        long absolute = WindowStart + (long)windowByteIndex;
        return Overlay.ContainsKey(absolute);
    }

    public bool TryGoToAddress()
    {
        // An optional 0x prefix in either case is accepted, and the rest is parsed as hex. For
        // example, "0x1F4" becomes 500, which LoadWindow aligns to 0x1F0. Empty, malformed or
        // negative input leaves the window unchanged and returns false.
        string s = (AddressText ?? string.Empty).Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            s = s[2..];
        }

        if (s.Length == 0 || !long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long addr) || addr < 0)
        {
            return false;
        }

        LoadWindow(addr);
        return true;
    }

    public void PrevWindow() => LoadWindow(Math.Max(0L, WindowStart - 4096L));

    /// <summary>
    /// Going past the end is clamped by LoadWindow. For a 5000-byte file, stepping from 4096 lands
    /// on 4992, the row that holds the last byte.
    /// </summary>
    public void NextWindow() => LoadWindow(WindowStart + 4096L);

    public void SaveCore(ReplaceOptions options)
    {
        // The copy gives the writer a fixed set of edits even if Overlay changes while the save
        // runs.
        var snapshot = Overlay.ToDictionary(kv => kv.Key, kv => kv.Value);
        MediaReplacer.RunSerialized(() => BinaryPatchWriter.Save(FilePath, snapshot, options));
    }

    public void OnSaved()
    {
        Overlay.Clear();
        OnPropertyChanged(nameof(ModifiedCountText));
        OnPropertyChanged(nameof(HasChanges));
        // The file length is reread because saving may change it. LoadWindow then clamps the
        // current start to the new length.
        FileLength = new FileInfo(FilePath).Length;
        LoadWindow(WindowStart);
    }
}
