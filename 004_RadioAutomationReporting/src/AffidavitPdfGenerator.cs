/*
 * Renders play log entries as an A4 PDF and writes it to the given path. The page has a title
 * header with the generation time and an optional filter line, then a six-column table with one
 * row per entry in the order given, then a footer with page numbers. The static constructor sets
 * the QuestPDF license before Generate first runs. QuestPDF continues the table onto further pages
 * as needed.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Reporting;

/// <summary>
/// Gera o comprovante de veiculacao em PDF (um relatorio do que tocou, quando, de que campanha/cliente/musica)
/// -- o que a FM exibe ao anunciante / auditoria. QuestPDF Community: <see cref="LicenseType.Community"/>.
/// </summary>
public static class AffidavitPdfGenerator
{
    /// <summary>
    /// QuestPDF needs a license setting before it builds a document. The runtime runs this
    /// constructor before the class's first use, so Generate never runs without it.
    /// </summary>
    static AffidavitPdfGenerator()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static void Generate(string filePath, IReadOnlyList<PlayLogEntry> entries, string? filterDescription = null)
    {
        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(2, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(9));

                page.Header().Column(column =>
                {
                    column.Item().Text("Comprovante de Veiculação").FontSize(16).Bold();
                    // DateTime.Now is the machine's local time when the PDF is built, not a time
                    // taken from the entries.
                    column.Item().Text($"Gerado em {DateTime.Now:dd/MM/yyyy HH:mm}");
                    // A null, empty or whitespace-only description adds no line.
                    if (!string.IsNullOrWhiteSpace(filterDescription))
                        column.Item().Text(filterDescription).FontSize(9).Italic();
                });

                page.Content().PaddingTop(10).Table(table =>
                {
                    // The relative widths sum to 11, so the title column gets 3/11 of the table
                    // width.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);  // Data/Hora
                        columns.RelativeColumn(3);  // Titulo
                        columns.RelativeColumn(2);  // Artista
                        columns.RelativeColumn(2);  // Cliente/Campanha
                        columns.RelativeColumn(1);  // Duracao
                        columns.RelativeColumn(1);  // Status
                    });

                    table.Header(header =>
                    {
                        header.Cell().Text("Data/Hora").Bold();
                        header.Cell().Text("Título").Bold();
                        header.Cell().Text("Artista").Bold();
                        header.Cell().Text("Cliente / Campanha").Bold();
                        header.Cell().Text("Duração").Bold();
                        header.Cell().Text("Status").Bold();
                    });

                    // Cells fill row by row, six to a row. Each entry must add exactly six cells
                    // or later rows shift out of their columns.
                    foreach (var entry in entries)
                    {
                        table.Cell().Text(entry.PlayedAt.ToString("dd/MM/yyyy HH:mm:ss"));
                        table.Cell().Text(entry.TitleSnapshot);
                        table.Cell().Text(entry.ArtistSnapshot ?? "");
                        // With no client the cell is blank. With a client but no campaign it
                        // prints "Client / ".
                        table.Cell().Text(entry.ClientName is null ? "" : $"{entry.ClientName} / {entry.CampaignName}");
                        // Prints only the minutes and seconds parts, so 95000 ms becomes "01:35".
                        // A null duration gives an empty cell.
                        table.Cell().Text(entry.DurationMs is int ms ? TimeSpan.FromMilliseconds(ms).ToString(@"mm\:ss") : "");
                        table.Cell().Text(entry.Status);
                    }
                });

                // Prints "current / total", such as "3 / 7".
                page.Footer().AlignCenter().Text(text =>
                {
                    text.CurrentPageNumber();
                    text.Span(" / ");
                    text.TotalPages();
                });
            });
        }).GeneratePdf(filePath);
    }
}
