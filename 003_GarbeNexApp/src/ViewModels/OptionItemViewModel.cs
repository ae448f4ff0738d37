/*
 * Backs an options window by wrapping settings and localized resources in bindable rows.
 * MediaOptionFormatRow wraps one container format's settings node and builds one
 * MediaOptionFieldRow per entry in MediaFieldMap.AllFields. Each field row is given the same
 * settings object, so its checkbox reads and writes that node directly. A null settings node marks
 * the MPEG helper row: its toggle is disabled, it reads as off, and all of its field rows are
 * unavailable. Localized texts are fetched from Loc.Instance on every read, and
 * OptionItemViewModel also raises change notifications when the culture switches.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using GarbeNex.App.Localization;
using GarbeNex.Core.Engine.Media;
using GarbeNex.Core.Models.Settings;
namespace GarbeNex.App.ViewModels;

/// <summary>
/// 媒体格式页每张卡片的视图模型 —— <c>KindLabel</c> / <c>FieldCardTitle</c> /
/// <c>Note</c> 是供 <c>OptionWindow.axaml</c> 绑定的本地化派生文本，每次读取都从
/// 本地化资源重新取值。
/// </summary>
public sealed class MediaOptionFormatRow
{
    /// <summary>格式的简短键（"Mpeg"、"Mp4"、…），用于拼接本地化资源键。</summary>
    public string Key { get; }

    /// <summary>本行所属的容器类型。</summary>
    private readonly MediaContainerType _container;

    /// <summary>该格式自己的设置节点；MPEG 辅行为 null。</summary>
    public MediaFormatSettings Settings { get; }

    /// <summary>此行是不是 MPEG 辅行（没有设置节点）。</summary>
    public bool IsMpeg => Settings is null;

    /// <summary>开启开关本身是否可交互 —— MPEG 辅行不可。</summary>
    public bool IsToggleEnabled => !IsMpeg;

    /// <summary>整行压暗时所用的不透明度。</summary>
    public double RowOpacity => IsMpeg ? 0.55 : 1;

    /// <summary>本格式全部属性字段行（MPEG 辅行没有设置节点，因而无一可用）。</summary>
    public IReadOnlyList<MediaOptionFieldRow> Fields { get; }

    public MediaOptionFormatRow(string key, MediaContainerType container, MediaFormatSettings settings)
    {
        Key = key;
        _container = container;
        Settings = settings;
        // Every field in the map gets a row, in map order, including fields this container cannot
        // hold; those rows are greyed out rather than omitted.
        var rows = new List<MediaOptionFieldRow>(MediaFieldMap.AllFields.Count);
        foreach (var field in MediaFieldMap.AllFields)
        {
            rows.Add(new MediaOptionFieldRow(container, field, settings));
        }
        Fields = rows;
    }

    public bool Enabled
    {
        // With no settings node the helper row always reads as off, and the setter drops writes
        // instead of failing.
        get => Settings?.Enabled ?? false;
        set
        {
            if (Settings is not null)
            {
                Settings.Enabled = value;
            }
        }
    }

    /// <summary>本地化显示名 —— 取自 <c>OptionWindow.TabMediaExt&lt;Key&gt;.Content</c> 资源。</summary>
    public string DisplayName => Loc.Instance["OptionWindow.TabMediaExt" + Key + ".Content"];

    /// <summary>短显示名 —— <see cref="DisplayName"/> 去掉其后跟的「 (.扩展名)」后缀
    /// （如 "WebM (.webm)" 仅取 "WebM"）；没有这种后缀时原样沿用。用于字段组卡片的标题。</summary>
    public string ShortName
    {
        get
        {
            var display = DisplayName;
            // For "WebM (.webm)" the index is 4, giving "WebM". The test is greater than zero, so
            // a name that begins with " (" is returned whole. Ordinal search keeps the match
            // independent of culture.
            var spaceParen = display.IndexOf(" (", StringComparison.Ordinal);
            return spaceParen > 0 ? display[..spaceParen] : display;
        }
    }

    /// <summary>本格式对应的属性组类别 —— 本地化文本，取自
    /// <c>OptionWindow.TabMediaKind&lt;Key&gt;.Text</c> 资源。</summary>
    public string KindLabel => Loc.Instance["OptionWindow.TabMediaKind" + Key + ".Text"];

    /// <summary>字段组卡片的标题 —— 以 <see cref="ShortName"/> 填入本地化格式串。</summary>
    public string FieldCardTitle =>
        string.Format(Loc.Instance["OptionWindow.TabMediaCardFieldTitle.Format"], ShortName);

    /// <summary>本格式的存储差异说明 —— 本地化文本，取自
    /// <c>OptionWindow.TabMediaNote&lt;Key&gt;.Text</c> 资源。</summary>
    public string Note => Loc.Instance["OptionWindow.TabMediaNote" + Key + ".Text"];
}

/// <summary>媒体格式页单个属性字段的视图模型 —— 某一格式名下、某一个
/// <see cref="MediaField"/> 字段的状态与其勾选。直接读写该格式的
/// <see cref="MediaFormatSettings"/> 对象：<see cref="IsChecked"/> 的 getter 读
/// <see cref="MediaFieldMap.IsEnabled"/>，setter 写 <see cref="MediaFieldMap.SetEnabled"/>；
/// 不可用的字段一律显示为不勾。</summary>
public sealed class MediaOptionFieldRow
{
    /// <summary>该格式的设置节点（MPEG 辅行为 null）。</summary>
    private readonly MediaFormatSettings? _settings;

    public MediaField Field { get; }

    /// <summary>本字段在本格式下是否可用（勾选框层的真值，图源见
    /// <see cref="MediaFieldMap.IsAvailable"/>）。界面据此压暗并禁用不可用行。</summary>
    public bool IsAvailable { get; }

    /// <summary>不可用时的原因备注文案（空串表示无需备注）。</summary>
    public string NaNote { get; }

    public bool HasNaNote => NaNote.Length > 0;

    /// <summary>整行压暗时所用的不透明度（仅变暗、保留可读性）。</summary>
    public double RowOpacity => IsAvailable ? 1.0 : 0.55;

    public MediaOptionFieldRow(MediaContainerType container, MediaField field, MediaFormatSettings? settings)
    {
        _settings = settings;
        Field = field;
        // Availability is fixed here, once per row; a null settings node forces every field
        // unavailable whatever the map says.
        IsAvailable = settings is not null && MediaFieldMap.IsAvailable(container, field);
        if (IsAvailable)
        {
            NaNote = string.Empty;
        }
        else
        {
            // Matroska has no place for the location field, which gets its own note.
            var isMkvLocation = field == MediaField.Location && container is MediaContainerType.Mkv;
            // The note is looked up once, in the language current at construction, and only
            // Location under Mkv gets the dedicated text.
            NaNote = isMkvLocation
                ? Loc.Instance["OptionWindow.TabMediaFieldNaMkvLocation.Text"]
                : Loc.Instance["OptionWindow.TabMediaFieldNaDefault.Text"];
        }
    }

    /// <summary>本地化勾选框显示名 —— 取自
    /// <c>OptionWindow.TabMediaField&lt;MediaField&gt;.Content</c> 资源。</summary>
    public string Label => Loc.Instance[$"OptionWindow.TabMediaField{Field}.Content"];

    /// <summary>勾选状态 —— 直接桥接到该格式设置对象对应的那个属性字段；
    /// 仅在「有设置节点且可用」时读写，否则恒为 false、写入被忽略。</summary>
    public bool IsChecked
    {
        // The null check comes first, so MediaFieldMap.IsEnabled never receives a null settings
        // object; unavailable fields report unchecked even if the underlying flag is set.
        get => _settings is not null && IsAvailable && MediaFieldMap.IsEnabled(_settings, Field);
        set
        {
            if (_settings is not null && IsAvailable)
            {
                // Writes to unavailable or helper rows are silently ignored, so the stored flag
                // for those fields keeps whatever value it already had.
                MediaFieldMap.SetEnabled(_settings, Field, value);
            }
        }
    }
}

/// <summary>文本子命令页的单个可勾选项 —— 显示名与提示文本可按本地化键取值，
/// 语言切换时通知界面刷新。</summary>
public sealed partial class OptionItemViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public IsChecked property from this field that raises
    /// PropertyChanged on each change.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    private string _rawDisplayName = "";

    public OptionItemViewModel()
    {
        // Subscribing to the shared localization instance lets bound display and tooltip texts
        // refresh when the language changes.
        Loc.Instance.PropertyChanged += OnLocPropertyChanged;
    }

    /// <summary>显示名的本地化键；为空时使用直接给定的显示名。</summary>
    public string? LocKey { get; init; }

    public string DisplayName
    {
        // When LocKey is set, the value given at initialization is ignored and the text is re-read
        // from resources on every access.
        get => string.IsNullOrEmpty(LocKey) ? _rawDisplayName : Loc.Instance[LocKey];
        init => _rawDisplayName = value;
    }

    /// <summary>提示文本的本地化键；为空时不显示提示。</summary>
    public string? ToolTipKey { get; init; }

    public string? ToolTipText => string.IsNullOrEmpty(ToolTipKey) ? null : Loc.Instance[ToolTipKey];

    public required string Tag { get; init; }

    public bool IsHeader { get; init; }

    public bool IsNotHeader => !IsHeader;

    private void OnLocPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a CurrentCulture change matters; the two computed properties have no backing
        // fields, so bindings must be told to re-read them.
        if (e.PropertyName == "CurrentCulture")
        {
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(ToolTipText));
        }
    }
}
