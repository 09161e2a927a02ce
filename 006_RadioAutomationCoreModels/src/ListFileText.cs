using System.Text;

namespace RadioAutomation.Core.Models;

/// <summary>
/// Texto de arquivos de lista (.m3u/.m3u8/.pls/.lst/.seq): gravados em UTF-8 ou em ANSI (1252), com ou sem BOM.
/// </summary>
public static class ListFileText
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static IEnumerable<string> ReadAllLines(string path)
    {
        var bytes = File.ReadAllBytes(path);
        string text;
        using (var reader = new StreamReader(new MemoryStream(bytes), StrictUtf8, detectEncodingFromByteOrderMarks: true))
        {
            try
            {
                text = reader.ReadToEnd();
            }
            catch (DecoderFallbackException)
            {
                // Não é UTF-8 válido: lista gravada em ANSI.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                text = Encoding.GetEncoding(1252).GetString(bytes);
            }
        }
        var lines = new List<string>();
        using var lineReader = new StringReader(text);
        while (lineReader.ReadLine() is { } line)
        {
            lines.Add(line);
        }
        return lines;
    }
}
