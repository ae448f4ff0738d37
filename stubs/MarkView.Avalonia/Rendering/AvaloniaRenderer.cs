// Replacement for the MarkView.Avalonia package (not served here), written from GarbeNex's callers
// (Markdown/LocalImageExtension uses ImageLoaders): turns a Markdig document into Avalonia controls.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Markdig.Extensions.Alerts;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using MarkView.Avalonia.Extensions;
using MdInline = Markdig.Syntax.Inlines.Inline;

namespace MarkView.Avalonia.Rendering;

/// <summary>
/// One renderer per render: headings, paragraphs (emphasis, code, links, images), lists, task
/// lists, code blocks, quotes and alerts, tables, rules and footnotes.
/// </summary>
public sealed class AvaloniaRenderer
{
    private static readonly double[] HeadingScale = [2.0, 1.5, 1.25, 1.1, 1.0, 0.9];
    private static readonly IBrush ShadeBrush = new SolidColorBrush(Color.Parse("#22808080"));
    private static readonly IBrush RuleBrush = new SolidColorBrush(Color.Parse("#66808080"));
    private static readonly IBrush LinkBrush = new SolidColorBrush(Color.Parse("#FF2F81F7"));
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, DejaVu Sans Mono, Liberation Mono");

    private readonly Uri? _baseUri;
    private readonly double _fontSize;
    private readonly CancellationToken _cancellation;

    public AvaloniaRenderer(Uri? baseUri, double fontSize, CancellationToken cancellation)
    {
        _baseUri = baseUri;
        _fontSize = fontSize;
        _cancellation = cancellation;
    }

    /// <summary>Asked in order for each image; extensions insert their own loaders here.</summary>
    public IList<IImageLoader> ImageLoaders { get; } = new List<IImageLoader>();

    public Control Render(MarkdownDocument document) => Blocks(document);

    private StackPanel Blocks(ContainerBlock container)
    {
        var panel = new StackPanel { Spacing = _fontSize * 0.6 };
        foreach (var block in container)
        {
            if (Block(block) is { } control)
                panel.Children.Add(control);
        }
        return panel;
    }

    private Control? Block(Block block) => block switch
    {
        HeadingBlock h => Text(h.Inline, _fontSize * HeadingScale[Math.Clamp(h.Level, 1, 6) - 1], FontWeight.Bold),
        ParagraphBlock p when SingleImage(p) is { } image => BlockImage(image),
        ParagraphBlock p => Text(p.Inline),
        Table t => TableGrid(t),
        ListBlock l => Marked(l.OfType<ListItemBlock>().Select((item, i) => (ListMarker(l, i), (ContainerBlock)item))),
        AlertBlock a => Quote(a, Title(a.Kind.ToString())),
        QuoteBlock q => Quote(q, null),
        FootnoteGroup f => new StackPanel
        {
            Spacing = _fontSize * 0.4,
            Children = { Rule(), Marked(f.OfType<Footnote>().Select(n => ($"[{n.Order}]", (ContainerBlock)n))) },
        },
        CodeBlock or HtmlBlock => Code((LeafBlock)block),
        ThematicBreakBlock => Rule(),
        LinkReferenceDefinitionGroup or LinkReferenceDefinition => null,
        ContainerBlock c => Blocks(c),
        LeafBlock leaf => Text(leaf.Inline),
        _ => null,
    };

    private SelectableTextBlock Text(ContainerInline? inlines, double? fontSize = null, FontWeight? weight = null)
    {
        var text = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, FontSize = fontSize ?? _fontSize };
        if (weight is { } w)
            text.FontWeight = w;
        var target = new InlineCollection();
        if (inlines is not null)
            AddInlines(target, inlines);
        text.Inlines = target;
        return text;
    }

    private void AddInlines(InlineCollection target, ContainerInline container)
    {
        foreach (var inline in container)
            target.Add(Convert(inline));
    }

    private global::Avalonia.Controls.Documents.Inline Convert(MdInline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                return new Run(literal.Content.ToString());
            case CodeInline code:
                return new Run(code.Content) { FontFamily = Mono, Background = ShadeBrush };
            case TaskList task:
                return new Run(task.Checked ? "\u2611 " : "\u2610 ");
            case LineBreakInline lineBreak:
                return lineBreak.IsHard ? new LineBreak() : new Run(" ");
            case HtmlEntityInline entity:
                return new Run(entity.Transcoded.ToString());
            case HtmlInline html:
                return new Run(html.Tag);
            case AutolinkInline auto:
                return new Run(auto.Url) { Foreground = LinkBrush, TextDecorations = TextDecorations.Underline };
            case FootnoteLink note:
                return new Run(note.IsBackLink ? " \u21a9" : $"[{note.Footnote.Order}]")
                {
                    Foreground = LinkBrush, FontSize = _fontSize * 0.8, BaselineAlignment = BaselineAlignment.Superscript,
                };
            case LinkInline { IsImage: true } image:
                return InlineImage(image);
        }

        var span = new Span();
        switch (inline)
        {
            case LinkInline:
                span.Foreground = LinkBrush;
                span.TextDecorations = TextDecorations.Underline;
                break;
            case EmphasisInline { DelimiterChar: '~', DelimiterCount: 2 }:
                span.TextDecorations = TextDecorations.Strikethrough;
                break;
            case EmphasisInline { DelimiterChar: '~' }:
                span.BaselineAlignment = BaselineAlignment.Subscript;
                break;
            case EmphasisInline { DelimiterChar: '^' }:
                span.BaselineAlignment = BaselineAlignment.Superscript;
                break;
            case EmphasisInline { DelimiterChar: '+' }:
                span.TextDecorations = TextDecorations.Underline;
                break;
            case EmphasisInline { DelimiterChar: '=' }:
                span.Background = ShadeBrush;
                break;
            case EmphasisInline { DelimiterCount: >= 2 }:
                span.FontWeight = FontWeight.Bold;
                break;
            case EmphasisInline:
                span.FontStyle = FontStyle.Italic;
                break;
        }
        if (inline is ContainerInline children)
            AddInlines(span.Inlines, children);
        return span;
    }

    /// <summary>A paragraph made of one image alone shows it as a block that fits the width.</summary>
    private static LinkInline? SingleImage(ParagraphBlock paragraph)
    {
        var parts = paragraph.Inline?
            .Where(i => !(i is LiteralInline l && l.Content.IsEmptyOrWhitespace()) && i is not LineBreakInline)
            .ToList();
        return parts is [LinkInline { IsImage: true } image] ? image : null;
    }

    private Control BlockImage(LinkInline link)
    {
        var image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left };
        return StartLoad(image, link) ? image : Text(link);
    }

    private global::Avalonia.Controls.Documents.Inline InlineImage(LinkInline link)
    {
        var image = new Image { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly };
        if (StartLoad(image, link))
            return new InlineUIContainer(image);
        var alt = new Span();
        AddInlines(alt.Inlines, link);
        return alt;
    }

    /// <summary>
    /// Picks the first loader that can load the URL as written or, for a relative URL, resolved
    /// against the base URI; false when none can (the alt text is shown instead).
    /// </summary>
    private bool StartLoad(Image image, LinkInline link)
    {
        var url = link.Url ?? string.Empty;
        var candidates = new List<string> { url };
        if (_baseUri is not null && Uri.TryCreate(url, UriKind.Relative, out var relative) && Uri.TryCreate(_baseUri, relative, out var resolved))
            candidates.Add(resolved.AbsoluteUri);
        foreach (var candidate in candidates)
        {
            var loader = ImageLoaders.FirstOrDefault(l => l.CanLoad(candidate));
            if (loader is null)
                continue;
            _ = LoadAsync(image, loader, candidate);
            return true;
        }
        return false;
    }

    private async Task LoadAsync(Image image, IImageLoader loader, string url)
    {
        IImage? source;
        try
        {
            source = await loader.LoadAsync(url, _cancellation);
        }
        catch (Exception)
        {
            // A failed or cancelled load leaves the image empty.
            return;
        }
        if (source is null || _cancellation.IsCancellationRequested)
            return;
        if (Dispatcher.UIThread.CheckAccess())
            image.Source = source;
        else
            Dispatcher.UIThread.Post(() => image.Source = source);
    }

    /// <summary>Marker column ("•", "3.", "[1]") beside each item's blocks.</summary>
    private Grid Marked(IEnumerable<(string Marker, ContainerBlock Body)> items)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), Margin = new Thickness(_fontSize * 0.5, 0, 0, 0) };
        foreach (var (marker, body) in items)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var markerText = new TextBlock { Text = marker, FontSize = _fontSize, Margin = new Thickness(0, 0, 6, 4), HorizontalAlignment = HorizontalAlignment.Right };
            var content = Blocks(body);
            content.Margin = new Thickness(0, 0, 0, 4);
            Grid.SetRow(markerText, row);
            Grid.SetRow(content, row);
            Grid.SetColumn(content, 1);
            grid.Children.Add(markerText);
            grid.Children.Add(content);
        }
        return grid;
    }

    private static string ListMarker(ListBlock list, int index)
    {
        if (!list.IsOrdered)
            return "\u2022";
        int start = int.TryParse(list.OrderedStart, out var s) ? s : 1;
        return $"{start + index}{list.OrderedDelimiter}";
    }

    private static string Title(string kind) =>
        kind.Length == 0 ? kind : kind[..1].ToUpperInvariant() + kind[1..].ToLowerInvariant();

    private Border Quote(QuoteBlock quote, string? title)
    {
        var body = Blocks(quote);
        if (title is not null)
            body.Children.Insert(0, new TextBlock { Text = title, FontSize = _fontSize, FontWeight = FontWeight.Bold });
        return new Border
        {
            BorderBrush = title is null ? RuleBrush : LinkBrush,
            BorderThickness = new Thickness(4, 0, 0, 0),
            Padding = new Thickness(10, 2, 0, 2),
            Child = body,
        };
    }

    private Control Code(LeafBlock block) => new Border
    {
        Background = ShadeBrush,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8),
        Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = new SelectableTextBlock { Text = block.Lines.ToString().TrimEnd('\r', '\n'), FontFamily = Mono, FontSize = _fontSize },
        },
    };

    private static Border Rule() => new() { Height = 1, Background = RuleBrush, Margin = new Thickness(0, 4) };

    private Control TableGrid(Table table)
    {
        var rows = table.OfType<TableRow>().ToList();
        int columns = Math.Max(table.ColumnDefinitions.Count,
            rows.Select(r => r.OfType<TableCell>().Sum(c => Math.Max(1, c.ColumnSpan))).DefaultIfEmpty(0).Max());
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
        for (int i = 0; i < columns; i++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        for (int r = 0; r < rows.Count; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            int column = 0;
            foreach (var cell in rows[r].OfType<TableCell>())
            {
                if (cell.ColumnIndex >= 0)
                    column = cell.ColumnIndex;
                var content = Blocks(cell);
                content.HorizontalAlignment = column < table.ColumnDefinitions.Count
                    ? table.ColumnDefinitions[column].Alignment switch
                    {
                        TableColumnAlign.Center => HorizontalAlignment.Center,
                        TableColumnAlign.Right => HorizontalAlignment.Right,
                        _ => HorizontalAlignment.Left,
                    }
                    : HorizontalAlignment.Left;
                var border = new Border
                {
                    BorderBrush = RuleBrush,
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 3),
                    Background = rows[r].IsHeader ? ShadeBrush : null,
                    Child = content,
                };
                if (rows[r].IsHeader)
                    border.SetValue(TextElement.FontWeightProperty, FontWeight.Bold);
                Grid.SetRow(border, r);
                Grid.SetColumn(border, Math.Min(column, columns - 1));
                Grid.SetColumnSpan(border, Math.Max(1, cell.ColumnSpan));
                grid.Children.Add(border);
                column += Math.Max(1, cell.ColumnSpan);
            }
        }
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = global::Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = grid,
        };
    }
}
