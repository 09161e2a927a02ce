// Stand-in for the QuestPDF package (see Settings.cs): the layout types AffidavitPdfGenerator uses.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community
}

public enum Unit
{
    Centimetre
}

/// <summary>A slot in the layout that receives exactly one element.</summary>
public interface IContainer
{
}

public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

public sealed record TextStyle
{
    public static TextStyle Default { get; } = new();

    internal float? Size { get; init; }
    internal bool? IsBold { get; init; }
    internal bool? IsItalic { get; init; }

    public TextStyle FontSize(float value) => this with { Size = value };

    /// <summary>Values set here win; the unset ones come from <paramref name="parent"/>.</summary>
    internal TextStyle Over(TextStyle parent) => new()
    {
        Size = Size ?? parent.Size,
        IsBold = IsBold ?? parent.IsBold,
        IsItalic = IsItalic ?? parent.IsItalic
    };
}
