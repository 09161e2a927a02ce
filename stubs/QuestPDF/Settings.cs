// Stand-in for the QuestPDF package, which the package registry here does not serve. It holds only the
// members RadioAutomation.Reporting's AffidavitPdfGenerator calls and draws the PDF through PDFsharp.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
