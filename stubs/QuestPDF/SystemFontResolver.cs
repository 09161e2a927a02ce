// Stand-in for the QuestPDF package (see Settings.cs): PDFsharp finds no fonts by itself on Linux, so this
// resolver hands it TrueType files: DejaVu Sans (Debian fonts-dejavu-core) or, on Windows, Arial.
using PdfSharp.Fonts;

namespace QuestPDF.Rendering;

internal sealed class SystemFontResolver : IFontResolver
{
    public const string FamilyName = "Sans";

    private static readonly object Gate = new();

    // Regular, bold, italic, bold italic.
    private static readonly (string Folder, string[] Files)[] Faces =
    [
        ("/usr/share/fonts/truetype/dejavu", ["DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf"]),
        (Environment.GetFolderPath(Environment.SpecialFolder.Fonts), ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"])
    ];

    public static void EnsureInstalled()
    {
        lock (Gate)
        {
            GlobalFontSettings.FontResolver ??= new SystemFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        foreach (var (folder, files) in Faces)
        {
            if (string.IsNullOrEmpty(folder) || !File.Exists(Path.Combine(folder, files[0])))
                continue;

            var wanted = Path.Combine(folder, files[(isBold ? 1 : 0) + (isItalic ? 2 : 0)]);
            if (File.Exists(wanted))
                return new FontResolverInfo(wanted);

            // fonts-dejavu-core ships no oblique faces: PDFsharp slants (or emboldens) what there is.
            var bold = Path.Combine(folder, files[1]);
            return isBold && File.Exists(bold)
                ? new FontResolverInfo(bold, false, isItalic)
                : new FontResolverInfo(Path.Combine(folder, files[0]), isBold, isItalic);
        }

        return null;
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
}
