// Stand-in for the QuestPDF package (see Settings.cs): the fluent calls AffidavitPdfGenerator makes.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Rendering;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    private readonly List<PageDescriptor> _pages = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }

    /// <summary>
    /// Settings.License is never read before drawing, whereas QuestPDF refuses to generate a
    /// document while no licence is set.
    /// </summary>
    public void GeneratePdf(string filePath) => PdfRenderer.Render(_pages, filePath);
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
    internal Container HeaderSlot { get; } = new();
    internal Container ContentSlot { get; } = new();
    internal Container FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    /// <summary>
    /// Only centimetres are converted here, 2 cm giving 2 × 72 / 2.54 ≈ 56.7 points, and any other
    /// unit value is taken as points as it stands, whereas QuestPDF converts each of its units.
    /// </summary>
    public void Margin(float value, Unit unit) => MarginPoints = unit switch
    {
        Unit.Centimetre => value * 72f / 2.54f,
        _ => value
    };

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle.Default);

    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal List<Container> Items { get; } = new();

    public IContainer Item()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> Weights { get; } = new();

    public void RelativeColumn(float size = 1) => Weights.Add(size);
}

public sealed class TableCellDescriptor
{
    internal List<Container> Cells { get; } = new();

    public IContainer Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();
    internal TableCellDescriptor BodyCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

    /// <summary>Cells declared here are repeated at the top of every page the table reaches.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

    /// <summary>Cells fill the rows left to right, one row per column count.</summary>
    public IContainer Cell() => BodyCells.Cell();
}

public sealed class TextDescriptor
{
    internal List<TextPart> Parts { get; } = new();

    public void Span(string text) => Parts.Add(new TextPart(TextPartKind.Literal, text));
    public void CurrentPageNumber() => Parts.Add(new TextPart(TextPartKind.CurrentPage, null));
    public void TotalPages() => Parts.Add(new TextPart(TextPartKind.TotalPages, null));
}

public sealed class TextBlockDescriptor
{
    private readonly TextElement _element;

    internal TextBlockDescriptor(TextElement element) => _element = element;

    public TextBlockDescriptor FontSize(float value)
    {
        _element.Style = _element.Style with { Size = value };
        return this;
    }

    public TextBlockDescriptor Bold()
    {
        _element.Style = _element.Style with { IsBold = true };
        return this;
    }

    public TextBlockDescriptor Italic()
    {
        _element.Style = _element.Style with { IsItalic = true };
        return this;
    }
}

public static class ContainerExtensions
{
    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var element = new TextElement([new TextPart(TextPartKind.Literal, text ?? "")]);
        Slot(container).Child = element;
        return new TextBlockDescriptor(element);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        Slot(container).Child = new TextElement(descriptor.Parts);
    }

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        Slot(container).Child = new ColumnElement(descriptor.Items);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        Slot(container).Child = new TableElement(descriptor.Columns.Weights, descriptor.HeaderCells.Cells,
            descriptor.BodyCells.Cells);
    }

    public static IContainer PaddingTop(this IContainer container, float value)
    {
        var inner = new Container();
        Slot(container).Child = new PaddingTopElement(value, inner);
        return inner;
    }

    public static IContainer AlignCenter(this IContainer container)
    {
        var inner = new Container();
        Slot(container).Child = new AlignCenterElement(inner);
        return inner;
    }

    /// <summary>
    /// The cast fails for any IContainer not made by this stub, and a slot given a second element
    /// silently loses the first one, whereas QuestPDF throws when a single-child container is
    /// filled twice.
    /// </summary>
    private static Container Slot(IContainer container) => (Container)container;
}
