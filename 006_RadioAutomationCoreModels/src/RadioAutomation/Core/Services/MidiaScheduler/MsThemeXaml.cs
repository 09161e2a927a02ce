using System.Globalization;
using System.Text.RegularExpressions;
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Core.Services.MidiaScheduler;

/// <summary>
/// Transforma o XAML escuro do Mídia Scheduler ao tema selecionado. O XAML escuro é a fonte
/// canônica (todas as chaves em <c>&lt;Color x:Key="Color…"&gt;#hex&lt;/Color&gt;</c>); cores fora
/// dessas chaves (badges semânticos de tipo de regra, rolagem) são remapeadas por luminância.
/// </summary>
public static class MsThemeXaml
{
    /// <summary>
    /// Captures the opening tag and the closing tag as groups 1 and 2, so a replacement can rebuild
    /// the element around a new value; only keys starting with "Color" match.
    /// </summary>
    private static readonly Regex NamedColor = new(
        @"(<Color\s+x:Key=""(?<key>Color\w+)"">)\s*#(?<hex>[0-9A-Fa-f]{6,8})\s*(</Color>)",
        RegexOptions.Compiled);

    /// <summary>
    /// The negative lookahead keeps a longer hex run from matching on its first 6 or 8 digits, and
    /// the 8-digit branch is tried first so AARRGGBB is taken whole.
    /// </summary>
    private static readonly Regex AnyColor = new(
        @"#(?<hex>[0-9A-Fa-f]{8}|[0-9A-Fa-f]{6})(?![0-9A-Fa-f])",
        RegexOptions.Compiled);

    private static readonly Dictionary<MsTheme, Dictionary<string, string>> Palettes = new()
    {
        [MsTheme.Claro] = new Dictionary<string, string>
        {
            ["ColorWindowBg"] = "EEF0F3",
            ["ColorSurface"] = "FFFFFF",
            ["ColorSurfaceElevated"] = "E2E5EA",
            ["ColorBorder"] = "B9BEC7",
            ["ColorTextPrimary"] = "15171A",
            ["ColorTextSecondary"] = "4F5560",
            ["ColorAccent"] = "5B2C91",
            ["ColorAccentHover"] = "7A45C2",
            ["ColorLive"] = "B00018",
            ["ColorWarning"] = "9A5B00",
            ["ColorSuccess"] = "1D7A1A",
        },
        [MsTheme.AltoContraste] = new Dictionary<string, string>
        {
            ["ColorWindowBg"] = "000000",
            ["ColorSurface"] = "000000",
            ["ColorSurfaceElevated"] = "1A1A1A",
            ["ColorBorder"] = "FFFFFF",
            ["ColorTextPrimary"] = "FFFFFF",
            ["ColorTextSecondary"] = "FFFF00",
            ["ColorAccent"] = "0037DA",
            ["ColorAccentHover"] = "1A5FFF",
            ["ColorLive"] = "FF4040",
            ["ColorWarning"] = "FFD000",
            ["ColorSuccess"] = "3DFF3D",
        },
    };

    /// <param name="converterAssembly">
    /// Quando definido, acrescenta <c>;assembly=…</c> a cada declaração <c>clr-namespace</c>, para
    /// resolver tipos (como conversores) que vivem em outro assembly.
    /// </param>
    public static string Transform(string darkXaml, MsTheme theme, string? converterAssembly = null)
    {
        // Only leading BOM characters are removed; one in the middle of the text is kept.
        var xaml = darkXaml.TrimStart('\uFEFF'); // remove o BOM, se houver

        if (!string.IsNullOrEmpty(converterAssembly))
        {
            // Every clr-namespace declaration gets the assembly suffix, including ones that
            // already name an assembly, since the pattern stops at the closing quote.
            xaml = Regex.Replace(
                xaml,
                @"xmlns:(\w+)=""clr-namespace:([\w.]+)""",
                "xmlns:$1=\"clr-namespace:$2;assembly=" + converterAssembly + "\"");
        }

        // The dark theme and any theme without a palette come back unchanged, but still carry the
        // assembly rewrite.
        if (theme == MsTheme.Escuro || !Palettes.TryGetValue(theme, out var palette))
        {
            return xaml;
        }

        // 1) chaves nomeadas: valor fixo do tema (chaves fora da palette são remapeadas como cores soltas)
        var afterNamed = NamedColor.Replace(
            xaml,
            m => m.Groups[1].Value
                 + "@@"
                 + (palette.TryGetValue(m.Groups["key"].Value, out var themed)
                     ? themed
                     : MapLoose(m.Groups["hex"].Value, theme))
                 + "@@</Color>");

        // 2) cores soltas (semânticas/rolagem): remapeamento por luminância/tonalidade
        var remapped = AnyColor.Replace(afterNamed, m => "#" + MapLoose(m.Groups["hex"].Value, theme));
        // Named values were wrapped in @@ markers instead of '#' so the loose-colour pass would
        // skip them; this puts the '#' back. Order matters, because running the loose pass last
        // would remap palette colours too.
        return Regex.Replace(remapped, @"@@([0-9A-Fa-f]{6,8})@@", "#$1");
    }

    /// <summary>
    /// Remapeia um hex solto (RRGGBB ou AARRGGBB): acromáticos invertem no Claro e
    /// viram preto, cinza-escuro ou branco no Alto Contraste; coloridos conservam a tonalidade com
    /// brilho ajustado para o fundo do tema.
    /// </summary>
    public static string MapLoose(string hex, MsTheme theme)
    {
        // An 8-digit value is read as AARRGGBB; the alpha is kept as it is and put back in front
        // of the result.
        var alpha = hex.Length == 8 ? hex[..2] : string.Empty;
        var rgb = hex.Length == 8 ? hex[2..] : hex;
        // Expects 6 or 8 hex digits, as the regexes guarantee; shorter input throws here.
        var r = int.Parse(rgb[..2], NumberStyles.HexNumber);
        var g = int.Parse(rgb[2..4], NumberStyles.HexNumber);
        var b = int.Parse(rgb[4..6], NumberStyles.HexNumber);

        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        // A spread of 24 or less between the highest and lowest channel counts as grey. For
        // example, 30/40/50 gives 20, so it is grey.
        var achromatic = max - min <= 24;

        // Preservado: preto com canal alfa (sombras/sobreposições) fica como está.
        if (alpha.Length > 0 && r == 0 && g == 0 && b == 0)
        {
            // Only black that has an alpha channel is kept; opaque 000000 is still inverted or
            // mapped below.
            return hex.ToUpperInvariant();
        }

        string remapped;
        if (theme == MsTheme.Claro)
        {
            if (achromatic)
            {
                // Acromáticos invertem por complemento, com leve viés azulado no canal B.
                var luma = (r + g + b) / 3;
                // Dark greys get a little brighter after inversion and light greys a little
                // darker. Luma 30 gives 255-30-6=219 (DB), and luma 200 gives 255-200+10=65 (41).
                var v = Math.Clamp(255 - luma + (luma < 128 ? -6 : 10), 0, 255);
                // The blue channel is raised by 3 and capped at 255, which tints the grey toward
                // blue.
                remapped = $"{v:X2}{v:X2}{Math.Min(255, v + 3):X2}";
            }
            else
            {
                // colorido claro escurece para contrastar com o fundo claro; colorido escuro mantém
                var luma = 0.299 * r + 0.587 * g + 0.114 * b;
                // Only bright colours (weighted luma above 150) are scaled to 60%, so hue stays
                // the same; darker ones already contrast with a light background.
                var factor = luma > 150 ? 0.6 : 1.0;
                remapped = $"{(int)(r * factor):X2}{(int)(g * factor):X2}{(int)(b * factor):X2}";
            }
        }
        else
        {
            if (achromatic)
            {
                var luma = (r + g + b) / 3;
                // Greys fall into three bands: below 40 become black, 40 to 99 become 1A, and 100
                // and above become white.
                var v = luma < 100 ? (luma < 40 ? 0 : 0x1A) : 0xFF;
                remapped = $"{v:X2}{v:X2}{v:X2}";
            }
            else
            {
                // Scales the strongest channel up to 255 while keeping the channel ratios. For
                // example, 80/40/20 scales by 3.19 to FF/7F/3F. Math.Max(1, …) is a guard against
                // dividing by zero, though a colourful value never has a max of 0.
                var scale = 255d / Math.Max(1, max);
                var cr = (int)Math.Min(255, r * scale);
                var cg = (int)Math.Min(255, g * scale);
                var cb = (int)Math.Min(255, b * scale);
                remapped = $"{cr:X2}{cg:X2}{cb:X2}";
            }
        }

        // Alpha is an empty string for 6-digit input, so the output length matches the input
        // length.
        return alpha + remapped;
    }
}
