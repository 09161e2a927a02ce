// Stand-in for the QuestPDF package (see Settings.cs): page sizes, in points (1/72 inch).
namespace QuestPDF.Helpers;

public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}
