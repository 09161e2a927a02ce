/*
 * Carries one grid's summary values as an immutable positional record, with no behaviour of its
 * own.
 */
namespace RadioAutomation.Data.MidiaScheduler;

/// <summary>
/// Each positional parameter becomes an init-only property, and equality compares all nine values.
/// </summary>
public record MsGridSummary(
    int         Id,
    DateOnly    Date,
    string      Status,
    string      TemplateName,
    int         Items,
    int         Musicas,
    long        TotalMs,
    DateTime    GeneratedAt,
    int         Warnings);
