using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RadioAutomation.Scheduler;

/// <summary>
/// Uma fonte de notícias RSS. A emissora pode acrescentar fontes publicando um catálogo em JSON,
/// sem recompilar o programa a cada emissora nova.
/// </summary>
public sealed record NewsFeed(string Id, string Category, string Name, string Url)
{
    public string Display => $"{Category} · {Name}";
}

/// <summary>Uma notícia lida de um feed.</summary>
public sealed record NewsItem(string Title, string Summary, string Link, DateTime? Published, string Source)
{
    /// <summary>O que o locutor ouve/lê — título, pausa, resumo.</summary>
    public string ToReadingText()
        => Title + Environment.NewLine + Environment.NewLine + (Summary.Length > 0 ? Summary : "(sem resumo — veja a matéria completa no site)");
}

/// <summary>
/// Busca e lê feeds RSS/Atom.
/// </summary>
public static class NewsFeedService
{
    // O que vem embutido sempre: evita a tela vazia quando o catálogo da emissora está fora do ar.
    // Qualquer emissora acrescenta os seus via o catálogo online.
    public static readonly IReadOnlyList<NewsFeed> DefaultCatalog =
    [
        new NewsFeed("gospel-gospelmais", "Gospel", "Gospel Mais", "https://noticias.gospelmais.com.br/feed"),
        new NewsFeed("g1-geral", "Brasil", "G1 · Últimas notícias", "https://g1.globo.com/rss/g1/"),
        new NewsFeed("g1-politica", "Política", "G1 · Política", "https://g1.globo.com/rss/g1/politica/"),
        new NewsFeed("g1-economia", "Economia", "G1 · Economia", "https://g1.globo.com/rss/g1/economia/"),
        new NewsFeed("g1-mundo", "Mundo", "G1 · Mundo", "https://g1.globo.com/rss/g1/mundo/"),
        new NewsFeed("ge-esportes", "Esportes", "Globo Esporte", "https://ge.globo.com/rss/ge/"),
        new NewsFeed("agenciabrasil", "Brasil", "Agência Brasil", "https://agenciabrasil.ebc.com.br/rss/ultimasnoticias/feed.xml"),
        new NewsFeed("cnnbrasil", "Brasil", "CNN Brasil", "https://www.cnnbrasil.com.br/feed/"),
        new NewsFeed("folha", "Brasil", "Folha · Em cima da hora", "https://feeds.folha.uol.com.br/emcimadahora/rss091.xml")
    ];

    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All })
        {
            Timeout = TimeSpan.FromSeconds(20)
        };
        // Alguns jornais recusam o “user-agent” padrão do .NET com erro 403 — identifica-se.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (compatible; ObriTec/1.0)");
        return client;
    }

    /// <summary>Junta o catálogo embutido com o da emissora (se houver URL configurada).</summary>
    public static async Task<List<NewsFeed>> LoadCatalogAsync(string? catalogUrl, CancellationToken ct = default)
    {
        // Built-in feeds always come first, so a catalog entry with the same id (case-insensitive)
        // never replaces one of them.
        var all = DefaultCatalog.ToList();
        if (string.IsNullOrWhiteSpace(catalogUrl)) return all;
        try
        {
            var json = await Http.GetStringAsync(catalogUrl, ct);
            // Duplicates are checked against the growing list, so a repeated id inside the catalog
            // is also kept only once.
            all.AddRange(ParseCatalog(json).Where(f => all.All(x => !x.Id.Equals(f.Id, StringComparison.OrdinalIgnoreCase))));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // catálogo indisponível: ficam os feeds embutidos
        }
        return all;
    }

    /// <summary>Catálogo em JSON: uma lista direta, ou um objeto com "feeds".</summary>
    public static List<NewsFeed> ParseCatalog(string json)
    {
        var list = new List<NewsFeed>();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // The catalog may be a bare array or an object with a "feeds" array; anything else yields
        // an empty list, not an error.
        var array = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && root.TryGetProperty("feeds", out var feeds)
                ? feeds
                : default;
        if (array.ValueKind != JsonValueKind.Array) return list;

        foreach (var e in array.EnumerateArray())
        {
            // A missing or non-string property reads as "", so the fallbacks below apply.
            string Get(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            var url = Get("url");
            // Entries without an absolute http or https URL are skipped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
                continue;
            var name = Get("name");
            // Without an id the URL serves as id; without a category "Painel" is used; without a
            // name the URL host is shown.
            list.Add(new NewsFeed(Get("id") is { Length: > 0 } id ? id : url,
                                  Get("category") is { Length: > 0 } cat ? cat : "Painel",
                                  name.Length > 0 ? name : u.Host, url));
        }
        return list;
    }

    /// <summary>Baixa o feed e devolve as notícias normalizadas.</summary>
    public static async Task<List<NewsItem>> FetchAsync(NewsFeed feed, int max = 60, CancellationToken ct = default)
        => ParseRss(await Http.GetStringAsync(feed.Url, ct), feed.Name, max);

    /// <summary>RSS 2.0 e Atom. Volta as mais recentes, no máximo "max".</summary>
    public static List<NewsItem> ParseRss(string xml, string source, int max = 60)
    {
        // A leading BOM or whitespace before the XML declaration would make XDocument.Parse throw.
        var doc = XDocument.Parse(xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t'));
        var items = new List<NewsItem>();
        // Matching on LocalName reads RSS "item" and Atom "entry" in any namespace.
        foreach (var node in doc.Descendants().Where(x => x.Name.LocalName is "item" or "entry"))
        {
            // Returns the first named element with non-blank text, in the order given, or "".
            string First(params string[] names) => names
                .Select(n => node.Elements().FirstOrDefault(x => x.Name.LocalName == n)?.Value)
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";

            var title = PlainText(First("title"));
            // Items with no readable title are dropped.
            if (title.Length == 0) continue;

            // RSS: o link é o texto do elemento. Atom: vem num atributo href.
            var link = First("link");
            if (link.Length == 0)
                link = node.Elements().FirstOrDefault(x => x.Name.LocalName == "link")?.Attribute("href")?.Value ?? "";

            var summary = PlainText(First("description", "summary", "encoded", "content"));
            // Alguns feeds repetem o título dentro da descrição — isso vira tripa quando se "lê".
            if (summary.Equals(title, StringComparison.OrdinalIgnoreCase)) summary = "";

            // A missing or unparseable date leaves Published null.
            DateTime? published = DateTimeOffset.TryParse(First("pubDate", "published", "updated", "date"),
                                                          CultureInfo.InvariantCulture,
                                                          DateTimeStyles.None, out var dt)
                ? dt.LocalDateTime
                : null;

            items.Add(new NewsItem(title, summary, link.Trim(), published, source));
        }
        // Undated items sort as DateTime.MinValue, so they end up last and are the first cut by
        // max.
        return items.OrderByDescending(i => i.Published ?? DateTime.MinValue).Take(max).ToList();
    }

    private static readonly Regex Tags = new Regex("<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex Blocks = new Regex("<(script|style)[^>]*>.*?</\\1>", RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnoreCase);
    private static readonly Regex Breaks = new Regex("<(br|/p|/div|/li)[^>]*>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Spaces = new Regex("[ \\t\\u00A0]+", RegexOptions.Compiled);
    private static readonly Regex Lines = new Regex("(\\s*\\n\\s*){3,}", RegexOptions.Compiled);

    /// <summary>HTML do feed → texto de locução (sem tags, com entidades resolvidas).</summary>
    public static string PlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return "";
        // Script and style blocks go with their content before other tags are stripped, or their
        // code would be read aloud.
        var t = Blocks.Replace(html, " ");
        // Breaks and closing block tags become newlines so paragraphs survive tag removal.
        t = Breaks.Replace(t, "\n");
        t = Tags.Replace(t, " ");
        // Decoding comes after tag removal, so an encoded "&lt;b&gt;" stays as visible text
        // instead of being stripped as a tag.
        t = WebUtility.HtmlDecode(t);
        t = Spaces.Replace(t, " ");
        // Trims the spaces left around each newline by tag replacement.
        t = Regex.Replace(t, " ?\\n ?", "\n");
        // Three or more line breaks collapse to one blank line, e.g. "a\n \n\n\nb" becomes
        // "a\n\nb".
        t = Lines.Replace(t, "\n\n");
        return t.Trim();
    }
}
