// Stand-in for the QuestPDF package (see Settings.cs): lays the elements out and draws them with PDFsharp.
// Header and footer go on every page, the content flows from page to page, and a table's header row is
// repeated at the top of each page it reaches.
using System.Collections.Concurrent;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Rendering;

internal sealed class RenderContext
{
    private const float DefaultFontSize = 12;
    private static readonly ConcurrentDictionary<(float Size, bool Bold, bool Italic), XFont> Fonts = new();

    public RenderContext(XGraphics graphics, TextStyle pageStyle)
    {
        Graphics = graphics;
        PageStyle = pageStyle;
    }

    public XGraphics Graphics { get; }
    public TextStyle PageStyle { get; }

    /// <summary>0 while measuring, before the page count is known.</summary>
    public int CurrentPage { get; init; }
    public int TotalPages { get; init; }

    public XFont Font(TextStyle style)
    {
        var resolved = style.Over(PageStyle);
        var key = (resolved.Size ?? DefaultFontSize, resolved.IsBold ?? false, resolved.IsItalic ?? false);
        return Fonts.GetOrAdd(key, k => new XFont(SystemFontResolver.FamilyName, k.Size,
            (k.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (k.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular),
            new XPdfFontOptions(PdfFontEncoding.Automatic)));
    }
}

/// <summary>A piece of flowing content that is never split across pages.</summary>
internal sealed record Block(double Height, Action<RenderContext, double, double> Draw)
{
    /// <summary>Placed first when this block opens a new page: padding above it, its table's header row.</summary>
    public IReadOnlyList<Block> Repeated { get; init; } = [];
    public bool KeepWithNext { get; init; }
}

internal abstract class Element
{
    public abstract double Measure(RenderContext ctx, double width);

    public virtual double NaturalWidth(RenderContext ctx, double width) => width;

    public abstract void Draw(RenderContext ctx, double x, double y, double width);

    public virtual IEnumerable<Block> Flow(RenderContext ctx, double width)
    {
        yield return new Block(Measure(ctx, width), (c, x, y) => Draw(c, x, y, width));
    }
}

internal sealed class Container : Element, IContainer
{
    public Element? Child { get; set; }

    public override double Measure(RenderContext ctx, double width) => Child?.Measure(ctx, width) ?? 0;

    public override double NaturalWidth(RenderContext ctx, double width) => Child?.NaturalWidth(ctx, width) ?? 0;

    public override void Draw(RenderContext ctx, double x, double y, double width) => Child?.Draw(ctx, x, y, width);

    public override IEnumerable<Block> Flow(RenderContext ctx, double width) => Child?.Flow(ctx, width) ?? [];
}

internal enum TextPartKind
{
    Literal,
    CurrentPage,
    TotalPages
}

internal sealed record TextPart(TextPartKind Kind, string? Text);

internal sealed class TextElement(IReadOnlyList<TextPart> parts) : Element
{
    public TextStyle Style { get; set; } = TextStyle.Default;

    public override double Measure(RenderContext ctx, double width)
        => Lines(ctx, width).Count * ctx.Font(Style).GetHeight();

    public override double NaturalWidth(RenderContext ctx, double width)
    {
        var font = ctx.Font(Style);
        // A hair over the widest line, so wrapping again at this width gives the same lines.
        return Lines(ctx, width).Max(l => ctx.Graphics.MeasureString(l, font).Width) + 0.5;
    }

    public override void Draw(RenderContext ctx, double x, double y, double width)
    {
        var font = ctx.Font(Style);
        var lineHeight = font.GetHeight();
        foreach (var line in Lines(ctx, width))
        {
            ctx.Graphics.DrawString(line, font, XBrushes.Black, new XRect(x, y, width, lineHeight), XStringFormats.TopLeft);
            y += lineHeight;
        }
    }

    private string Compose(RenderContext ctx) => string.Concat(parts.Select(p => p.Kind switch
    {
        TextPartKind.CurrentPage => ctx.CurrentPage > 0 ? ctx.CurrentPage.ToString() : "999",
        TextPartKind.TotalPages => ctx.TotalPages > 0 ? ctx.TotalPages.ToString() : "999",
        _ => p.Text
    }));

    /// <summary>Wraps at spaces; a word wider than the line is broken between characters.</summary>
    private List<string> Lines(RenderContext ctx, double width)
    {
        var font = ctx.Font(Style);
        double Width(string s) => ctx.Graphics.MeasureString(s, font).Width;

        var lines = new List<string>();
        foreach (var paragraph in Compose(ctx).Replace("\r", "").Split('\n'))
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (Width(candidate) <= width)
                {
                    line = candidate;
                    continue;
                }

                if (line.Length > 0)
                    lines.Add(line);
                line = word;
                while (line.Length > 1 && Width(line) > width)
                {
                    var n = line.Length - 1;
                    while (n > 1 && Width(line[..n]) > width) n--;
                    lines.Add(line[..n]);
                    line = line[n..];
                }
            }

            lines.Add(line);
        }

        return lines;
    }
}

internal sealed class ColumnElement(IReadOnlyList<Container> items) : Element
{
    public override double Measure(RenderContext ctx, double width) => items.Sum(i => i.Measure(ctx, width));

    public override void Draw(RenderContext ctx, double x, double y, double width)
    {
        foreach (var item in items)
        {
            item.Draw(ctx, x, y, width);
            y += item.Measure(ctx, width);
        }
    }

    public override IEnumerable<Block> Flow(RenderContext ctx, double width) => items.SelectMany(i => i.Flow(ctx, width));
}

internal sealed class PaddingTopElement(float top, Container inner) : Element
{
    public override double Measure(RenderContext ctx, double width) => top + inner.Measure(ctx, width);

    public override void Draw(RenderContext ctx, double x, double y, double width) => inner.Draw(ctx, x, y + top, width);

    public override IEnumerable<Block> Flow(RenderContext ctx, double width)
    {
        var spacer = new Block(top, (_, _, _) => { });
        yield return spacer;
        foreach (var block in inner.Flow(ctx, width))
            yield return block with { Repeated = [spacer, .. block.Repeated] };
    }
}

internal sealed class AlignCenterElement(Container inner) : Element
{
    public override double Measure(RenderContext ctx, double width) => inner.Measure(ctx, width);

    public override void Draw(RenderContext ctx, double x, double y, double width)
    {
        var natural = Math.Min(width, inner.NaturalWidth(ctx, width));
        inner.Draw(ctx, x + (width - natural) / 2, y, natural);
    }
}

internal sealed class TableElement(IReadOnlyList<float> weights, IReadOnlyList<Container> headerCells,
    IReadOnlyList<Container> bodyCells) : Element
{
    /// <summary>
    /// Every table cell gets 2 points of padding on each side in this stub, whereas QuestPDF adds
    /// no padding to a cell unless the cell asks for it.
    /// </summary>
    private const double CellPadding = 2;

    public override double Measure(RenderContext ctx, double width) => Flow(ctx, width).Sum(b => b.Height);

    public override void Draw(RenderContext ctx, double x, double y, double width)
    {
        foreach (var block in Flow(ctx, width))
        {
            block.Draw(ctx, x, y);
            y += block.Height;
        }
    }

    public override IEnumerable<Block> Flow(RenderContext ctx, double width)
    {
        var columns = Math.Max(1, weights.Count);
        var total = weights.Count > 0 ? weights.Sum() : 1f;
        var widths = weights.Count > 0 ? weights.Select(w => width * w / total).ToArray() : [width];

        Block? header = null;
        if (headerCells.Count > 0)
        {
            header = RowBlock(ctx, headerCells, widths) with { KeepWithNext = true };
            yield return header;
        }

        for (var start = 0; start < bodyCells.Count; start += columns)
        {
            var row = bodyCells.Skip(start).Take(columns).ToList();
            yield return RowBlock(ctx, row, widths) with { Repeated = header is null ? [] : [header] };
        }
    }

    private static Block RowBlock(RenderContext ctx, IReadOnlyList<Container> cells, double[] widths)
    {
        var height = cells.Select((c, i) => c.Measure(ctx, widths[i] - 2 * CellPadding)).DefaultIfEmpty(0).Max()
                     + 2 * CellPadding;
        return new Block(height, (c, x, y) =>
        {
            for (var i = 0; i < cells.Count; i++)
            {
                cells[i].Draw(c, x + CellPadding, y + CellPadding, widths[i] - 2 * CellPadding);
                x += widths[i];
            }
        });
    }
}

internal static class PdfRenderer
{
    public static void Render(IReadOnlyList<PageDescriptor> descriptors, string filePath)
    {
        SystemFontResolver.EnsureInstalled();

        var layouts = descriptors.Select(Layout).ToList();
        var totalPages = layouts.Sum(l => l.Pages.Count);
        var pageNumber = 0;

        using var document = new PdfDocument();
        foreach (var layout in layouts)
        {
            var d = layout.Descriptor;
            var margin = d.MarginPoints;
            var width = d.PageSize.Width - 2 * margin;

            foreach (var blocks in layout.Pages)
            {
                pageNumber++;
                var page = document.AddPage();
                page.Width = XUnit.FromPoint(d.PageSize.Width);
                page.Height = XUnit.FromPoint(d.PageSize.Height);
                using var gfx = XGraphics.FromPdfPage(page);
                var ctx = new RenderContext(gfx, d.TextStyle) { CurrentPage = pageNumber, TotalPages = totalPages };

                d.HeaderSlot.Draw(ctx, margin, margin, width);
                foreach (var (block, y) in blocks)
                    block.Draw(ctx, margin, y);
                d.FooterSlot.Draw(ctx, margin, d.PageSize.Height - margin - layout.FooterHeight, width);
            }
        }

        document.Save(filePath);
    }

    private sealed record PageLayout(PageDescriptor Descriptor, double FooterHeight, List<List<(Block Block, double Y)>> Pages);

    private static PageLayout Layout(PageDescriptor d)
    {
        var size = d.PageSize;
        var margin = d.MarginPoints;
        var width = size.Width - 2 * margin;
        using var gfx = XGraphics.CreateMeasureContext(new XSize(size.Width, size.Height), XGraphicsUnit.Point,
            XPageDirection.Downwards);
        var ctx = new RenderContext(gfx, d.TextStyle);

        var top = margin + d.HeaderSlot.Measure(ctx, width);
        var footerHeight = d.FooterSlot.Measure(ctx, width);
        var bottom = size.Height - margin - footerHeight;

        var blocks = d.ContentSlot.Flow(ctx, width).ToList();
        var pages = new List<List<(Block, double)>> { new() };
        var y = top;
        // A page always takes at least one block beyond the repeated ones, so a block taller than the
        // page still moves on instead of looping.
        var pageHasContent = false;
        // Blocks move to the next page whole, so a paragraph or table row is never split, and one
        // taller than the space between header and footer is drawn past the bottom margin, whereas
        // QuestPDF splits text line by line and throws a layout exception for content that fits on
        // no page.
        for (var i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            var needed = block.Height + (block.KeepWithNext && i + 1 < blocks.Count ? blocks[i + 1].Height : 0);
            if (pageHasContent && y + needed > bottom)
            {
                pages.Add(new());
                y = top;
                pageHasContent = false;
                foreach (var repeated in block.Repeated)
                {
                    pages[^1].Add((repeated, y));
                    y += repeated.Height;
                }
            }

            pages[^1].Add((block, y));
            y += block.Height;
            pageHasContent = true;
        }

        return new PageLayout(d, footerHeight, pages);
    }
}
