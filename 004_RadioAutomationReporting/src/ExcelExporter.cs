/*
 * Builds an in-memory .xlsx workbook with one sheet. Row 1 holds bold headers, and from row 2
 * there is one row per entry in the order given. Column widths are then fitted and the workbook is
 * saved to the path. The using declaration disposes the workbook after SaveAs.
 */
using ClosedXML.Excel;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Reporting;

/// <summary>Exporta o comprovante de veiculacao para .xlsx (planilha abrivel no Excel/LibreOffice).</summary>
public static class ExcelExporter
{
    public static void Export(string filePath, IReadOnlyList<PlayLogEntry> entries)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add("Comprovante");

        string[] headers = ["Data/Hora", "Título", "Artista", "Cliente", "Campanha", "Duração (s)", "Origem", "Status"];
        // ClosedXML cells are 1-based, hence col + 1.
        for (var col = 0; col < headers.Length; col++)
        {
            sheet.Cell(1, col + 1).Value = headers[col];
            sheet.Cell(1, col + 1).Style.Font.Bold = true;
        }

        var row = 2;
        foreach (var entry in entries)
        {
            // Stored as a real date value, so it sorts and filters as a date. The next line only
            // sets how it is shown.
            sheet.Cell(row, 1).SetValue(entry.PlayedAt);
            sheet.Cell(row, 1).Style.DateFormat.Format = "dd/mm/yyyy hh:mm:ss";
            sheet.Cell(row, 2).SetValue(entry.TitleSnapshot);
            sheet.Cell(row, 3).SetValue(entry.ArtistSnapshot ?? "");
            sheet.Cell(row, 4).SetValue(entry.ClientName ?? "");
            sheet.Cell(row, 5).SetValue(entry.CampaignName ?? "");
            // A missing duration shows 0 here, where the CSV leaves the field blank. Integer
            // division truncates, so 95900 ms gives 95.
            sheet.Cell(row, 6).SetValue(entry.DurationMs is int ms ? ms / 1000 : 0);
            sheet.Cell(row, 7).SetValue(entry.Source);
            sheet.Cell(row, 8).SetValue(entry.Status);
            row++;
        }

        // Runs after all rows are written, so the widths fit the data as well as the headers.
        sheet.Columns().AdjustToContents();
        workbook.SaveAs(filePath);
    }
}
