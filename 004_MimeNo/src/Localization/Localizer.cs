using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MimeNo.Localization;

/// <summary>One selectable interface language.</summary>
/// <param name="Code">
/// The IETF language tag (<c>zh-Hans</c>, <c>ja</c>, <c>en</c>, …). This is what
/// the embedded resource is named after.
/// </param>
/// <param name="NativeName">The language's own name for itself.</param>
/// <param name="EnglishName">The name in English, for anyone working in English.</param>
public sealed record AppLanguage(string Code, string NativeName, string EnglishName)
{
    /// <summary>True for the languages whose glyphs need a CJK font.</summary>
    public bool IsCjk => Code is "zh-Hans" or "ja";
}

/// <summary>
/// The application's single notion of "the current language", and nothing else.
///
/// Three properties keep this module safe to call from anywhere:
/// <list type="number">
/// <item>it has no reference to any UI type;</item>
/// <item>every call is a dictionary lookup and returns the English string unchanged when no translation exists;</item>
/// <item>the current language is a <c>volatile string</c>, read with no lock.</item>
/// </list>
/// </summary>
public static class Localizer
{
    /// <summary>The built-in language; every string's canonical form.</summary>
    public const string English = "en";

    /// <summary>
    /// Every switchable language, in the order the picker shows them.
    ///
    /// Hard-coded rather than discovered from the embedded resources, so the
    /// list keeps its shape between builds.
    /// </summary>
    public static IReadOnlyList<AppLanguage> Languages { get; } =
    [
        new AppLanguage(English, "English", "English"),
        new AppLanguage("zh-Hans", "简体中文", "Chinese (Simplified)"),
        new AppLanguage("ja", "日本語", "Japanese"),
        new AppLanguage("es", "Español", "Spanish"),
        new AppLanguage("fr", "Français", "French"),
        new AppLanguage("de", "Deutsch", "German"),
    ];

    /// <summary>
    /// Raised, on the calling thread, once the language changes.
    ///
    /// The event fires exactly once per genuine change and not at all when the
    /// value is set to what it already is.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// The active language's code.
    ///
    /// Backed by a <see langword="volatile"/> field so it can be read lock-free
    /// from any thread.
    /// </summary>
    public static string Current
    {
        get => current;
        set
        {
            string code = Normalise(value);
            // Comparing the normalised code means setting "ja-JP" while Japanese is active raises
            // no event; unknown input becomes English.
            if (string.Equals(code, current, StringComparison.Ordinal))
            {
                return;
            }

            current = code;
            // Handlers run synchronously on the setter's thread with a null sender; a throwing
            // handler propagates to the caller after the value has already changed.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>True when the active language is English, so no catalog need be loaded.</summary>
    public static bool IsEnglish => ReferenceEquals(current, English) || current == English;

    /// <summary>The active <see cref="AppLanguage"/>.</summary>
    public static AppLanguage CurrentLanguage => Find(current) ?? Languages[0];

    /// <summary>
    /// Looks a language up by code, tolerating the spellings people actually write.
    /// </summary>
    /// <returns>The language, or <see langword="null"/> when the input names none we know.</returns>
    public static AppLanguage? Find(string? codeOrName)
    {
        if (string.IsNullOrWhiteSpace(codeOrName))
        {
            return null;
        }

        string probe = codeOrName.Trim();
        foreach (AppLanguage language in Languages)
        {
            if (string.Equals(language.Code, probe, StringComparison.OrdinalIgnoreCase)
                || string.Equals(language.NativeName, probe, StringComparison.OrdinalIgnoreCase)
                || string.Equals(language.EnglishName, probe, StringComparison.OrdinalIgnoreCase))
            {
                return language;
            }
        }

        // A bare "zh" or "zh-CN" still means the one Chinese we ship; "ja-JP" the Japanese.
        string primary = probe.Split('-', '_')[0].ToLowerInvariant();
        // These indices follow the order of Languages; reordering that list requires updating
        // them.
        return primary switch
        {
            "zh" => Languages[1],
            "ja" or "jp" => Languages[2],
            "es" => Languages[3],
            "fr" => Languages[4],
            "de" => Languages[5],
            "en" => Languages[0],
            _ => null,
        };
    }

    /// <summary>Normalises a code or a name to one of <see cref="Languages"/>; English otherwise.</summary>
    public static string Normalise(string? codeOrName) => Find(codeOrName)?.Code ?? English;

    /// <summary>Translates <paramref name="text"/>, or returns it unchanged.</summary>
    public static string Translate(string text) => Translate(text, current);

    /// <summary>
    /// Translates <paramref name="text"/> into <paramref name="language"/>; a
    /// <see langword="null"/> language means the current one.
    /// </summary>
    public static string Translate(string? text, string? language)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // A null language uses the current code as stored, which the setter has already
        // normalised; any other value is normalised here, so an unknown one falls back to English.
        string code = language is null ? current : Normalise(language);
        if (ReferenceEquals(code, English) || code == English)
        {
            return text;
        }

        // A missing catalog and a missing entry both yield the original English text.
        return Catalog(code)?.Translate(text) ?? text;
    }

    /// <summary>
    /// Translates a <c>{0}</c>-style template, then formats it.
    ///
    /// The template is translated <i>as a whole</i>, not piecewise, so a sentence
    /// keeps its word order in the language it is going to.
    /// </summary>
    public static string Format(string template, params object?[] values)
    {
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, TranslateTemplate(template), values);
    }

    /// <summary>Translates a template without formatting it — for callers that format later.</summary>
    public static string TranslateTemplate(string template)
    {
        // Null and empty templates are returned unchanged; the null check comes before IsEnglish
        // so it holds in every language.
        if (ReferenceEquals(template, null) || IsEnglish || template.Length == 0)
        {
            return template!;
        }

        return Catalog(current)?.TranslateTemplate(template) ?? template;
    }

    /// <summary>
    /// How many entries the catalog for <paramref name="language"/> carries — 0
    /// for English and for a language whose catalog is absent.
    ///
    /// A coverage check, and a diagnostic: it never substitutes a translation.
    /// </summary>
    public static int CatalogSize(string? language)
    {
        string code = Normalise(language);
        return code == English ? 0 : Catalog(code)?.Count ?? 0;
    }

    /// <summary>The catalog for <paramref name="code"/>, loaded on first use and then cached.</summary>
    internal static TranslationCatalog? Catalog(string code)
    {
        // Lazy with ExecutionAndPublication ensures that concurrent first calls run Load once;
        // GetOrAdd alone may run its factory more than once. A null result is cached too, so a
        // missing resource is not probed again.
        return Catalogs.GetOrAdd(code, c => new Lazy<TranslationCatalog?>(() => Load(c), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }

    /// <summary>
    /// Warms the catalog for <paramref name="language"/> on a thread pool thread,
    /// so its first use does not pay for loading it.
    /// </summary>
    public static void Preload(string? language)
    {
        string code = Normalise(language);
        if (code != English)
        {
            // The result is discarded; the call only forces the Lazy so later lookups find it
            // built.
            ThreadPool.QueueUserWorkItem(_ => Catalog(code));
        }
    }

    /// <summary>
    /// Wholesale replaces the in-memory catalog for <paramref name="language"/>,
    /// or drops it when <paramref name="entries"/> is <see langword="null"/>.
    ///
    /// Feeds a deterministic English → native table without needing the
    /// embedded resource; <c>keep</c> is the set of English strings that must
    /// stay verbatim.
    /// </summary>
    public static void UseCatalog(string? language, IReadOnlyDictionary<string, string>? entries, IEnumerable<string>? keep = null)
    {
        string code = Normalise(language);
        if (entries is null)
        {
            // Removing the entry lets the next lookup reload from the embedded resource.
            Catalogs.TryRemove(code, out _);
            return;
        }

        // Find on a normalised code always succeeds. Passing English stores a catalog that
        // Translate never consults, since English returns early.
        Catalogs[code] = new Lazy<TranslationCatalog?>(new TranslationCatalog(Find(code)!, entries, keep));
    }

    /// <summary>File name of the embedded resource that holds a language's catalog.</summary>
    public static string ResourceName(string code) => "MimeNo.Localization." + code + ".json.gz";

    /// <summary>
    /// Loads one language's embedded, compressed catalog.
    ///
    /// A missing or unreadable resource degrades to "no translation" rather
    /// than failing the screen.
    /// </summary>
    private static TranslationCatalog? Load(string code)
    {
        AppLanguage? language = Find(code);
        // Guards direct calls with unnormalised or English codes; no resource is embedded for
        // English.
        if (language is null || code == English)
        {
            return null;
        }

        try
        {
            using Stream? compressed = Assembly.GetManifestResourceStream(ResourceName(code));
            if (compressed is null)
            {
                // A language listed in Languages but not embedded yields null, which callers treat
                // as no translation.
                return null;
            }

            using GZipStream gzip = new GZipStream(compressed, CompressionMode.Decompress);
            // The whole document is parsed inside the try, so malformed gzip or JSON falls into
            // the filtered catch below; other exception types still propagate.
            var (entries, keep) = Read(gzip);
            return new TranslationCatalog(language, entries, keep);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses a decompressed catalog document into its entries and its keep-list.
    ///
    /// Works over any stream, so the document's shape can be pinned down
    /// without touching the embedded resources.
    /// </summary>
    public static (Dictionary<string, string> Entries, List<string> Keep) Read(Stream stream)
    {
        using JsonDocument document = JsonDocument.Parse(stream);
        // Keys are matched ordinally, so lookups are case- and culture-sensitive exactly as
        // written.
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        var keep = new List<string>();

        if (document.RootElement.TryGetProperty("entries", out JsonElement table) && table.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty property in table.EnumerateObject())
            {
                if (property.Value.ValueKind == JsonValueKind.String)
                {
                    string? translation = property.Value.GetString();
                    // Empty translations are dropped, so such an entry shows the English text
                    // instead of a blank.
                    if (translation is { Length: > 0 })
                    {
                        // On duplicate keys the last one in the document wins.
                        entries[property.Name] = translation;
                    }
                }
            }
        }

        if (document.RootElement.TryGetProperty("keep", out JsonElement verbatim) && verbatim.ValueKind == JsonValueKind.Array)
        {
            // Non-string array items are skipped; a missing or non-array "keep" leaves the list
            // empty.
            keep.AddRange(verbatim.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString())!);
        }

        return (entries, keep);
    }

    /// <summary>
    /// Every non-English language whose catalog resource is embedded in this
    /// assembly.
    /// </summary>
    public static IReadOnlyList<string> EmbeddedLanguages()
    {
        string[] names = Assembly.GetManifestResourceNames();
        // Result follows the order of Languages, not the resource order, and never includes
        // English.
        return Languages.Where(l => l.Code != English && names.Contains(ResourceName(l.Code), StringComparer.Ordinal)).Select(l => l.Code).ToList();
    }

    internal static Assembly Assembly => typeof(Localizer).Assembly;
    private static readonly ConcurrentDictionary<string, Lazy<TranslationCatalog?>> Catalogs = new ConcurrentDictionary<string, Lazy<TranslationCatalog?>>(StringComparer.Ordinal);
    private static volatile string current = English;
}
