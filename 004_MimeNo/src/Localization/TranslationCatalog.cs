/*
 * Translates English interface strings at runtime using a catalogue of exact strings and of
 * templates whose {n} holes take variable fills. The constructor parses each entry once. It stores
 * hole-free pairs for direct lookup and files each usable template in an index under its rarest
 * literal word. Translate trims whitespace, then tries an exact match, then the longest matching
 * template, whose fills are translated recursively. Failing those, it splits by lines, then by
 * sentences, then at separators such as colons and parentheses; each level adds one to a depth
 * capped at MaxDepth. TranslateTemplate renumbers composite format items, looks the result up
 * among the raw template sources and puts the caller's own format items back into the translation.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace MimeNo.Localization;

/// <summary>
/// Immutable language catalogue for runtime interface translation.
/// Keys are curated English source strings.
/// </summary>
internal sealed class TranslationCatalog
{
    /// <summary>
    /// The target language; its IsCjk flag and its Code ("de", "ja") control first-letter casing,
    /// sentence joining and separator punctuation.
    /// </summary>
    private readonly AppLanguage language;
    /// <summary>
    /// A template fill that matches an entry here once trimmed is copied into the translation
    /// unchanged instead of being translated.
    /// </summary>
    private readonly HashSet<string> keep;
    /// <summary>
    /// Hole-free entries, keyed by the English text after Parse has turned "{{" and "}}" into
    /// single braces.
    /// </summary>
    private readonly Dictionary<string, string> exact = new(StringComparer.Ordinal);
    // Maps each English template to its translated template.
    private readonly Dictionary<string, string> templateKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a lowercase literal word to the templates routed to it, ordered by descending
    /// LiteralLength so that the longest candidates in a bucket are tried first.
    /// </summary>
    private readonly Dictionary<string, Template[]> index = new(StringComparer.Ordinal);
    /// <summary>
    /// Stores Translate results by input text; it is a concurrent dictionary, so lookups from
    /// several threads can share it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> cache = new(StringComparer.Ordinal);
    /// <summary>
    /// Bounds the recursion. Each split into lines, sentences, separated segments or template fills
    /// adds one level, and from MaxDepth on, fills stay as they are and no further splitting
    /// happens.
    /// </summary>
    private const int MaxDepth = 4;
    /// <summary>
    /// Once the cache holds more than this many entries it is emptied completely rather than
    /// trimmed.
    /// </summary>
    private const int MaxCache = 200_000;

    /// <summary>
    /// Builds the catalogue.
    /// </summary>
    /// <param name="language">
    /// Target language.
    /// </param>
    /// <param name="entries">
    /// English source strings and their translations into the target language.
    /// </param>
    /// <param name="keep">
    /// Strings that stay untranslated when they fill a template hole.
    /// </param>
    public TranslationCatalog(AppLanguage language, IReadOnlyDictionary<string, string> entries, IEnumerable<string>? keep = null)
    {
        this.language = language;
        this.keep = new HashSet<string>(keep ?? [], StringComparer.Ordinal);
        List<Template> templates = [];
        foreach (var (source, target) in entries)
        {
            // Entries with an empty or whitespace-only source or target are skipped.
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target)) continue;
            Parsed key = Parse(source);
            Parsed translation = Parse(target);
            // Parse returns one more literal than holes, so a hole-free string is exactly
            // Literals[0]. A hole-free key whose translation has holes fits neither branch and is
            // dropped.
            if (key.Holes.Length == 0)
            {
                if (translation.Holes.Length == 0) exact[key.Literals[0]] = translation.Literals[0];
            }
            else if (SameHoles(key.Holes, translation.Holes))
            {
                // The raw source is stored even when the template is not usable, so
                // TranslateTemplate can still find it although MatchTemplate cannot.
                templateKeys[source] = target;
                Template template = new(key, translation);
                if (template.Usable) templates.Add(template);
            }
        }
        // Unusable templates are counted as well, because the count comes from templateKeys and
        // not from the index.
        Count = exact.Count + templateKeys.Count;
        BuildIndex(templates);
    }

    /// <summary>
    /// Gets the number of exact and template entries in the catalogue.
    /// </summary>
    public int Count { get; }

    /// <summary>
    /// Translates one complete user-visible string.
    /// </summary>
    /// <param name="text">
    /// Complete English user-visible text.
    /// </param>
    /// <returns>
    /// Translated string, including unchanged text when the catalogue has no safe complete equivalent.
    /// </returns>
    public string Translate(string text)
    {
        // Text without letters, such as numbers, punctuation or blanks, is returned as it is and
        // never cached.
        if (!HasLetter(text)) return text;
        if (cache.TryGetValue(text, out string? hit)) return hit;
        string result = Part(text, 0, true);
        // Clearing happens before the insert, so the current result is kept.
        if (cache.Count > MaxCache) cache.Clear();
        cache[text] = result;
        return result;
    }

    /// <summary>
    /// Translates a composite format string, keeping its format items and their order in the translation.
    /// </summary>
    /// <param name="template">
    /// English composite format string.
    /// </param>
    /// <returns>
    /// Translated format string, or the unchanged template when the catalogue has no matching template.
    /// </returns>
    public string TranslateTemplate(string template)
    {
        List<string> order = [];
        List<string> numbers = [];
        List<List<string>> uses = [];
        // Each distinct item number gets a position in order of first appearance, and every
        // occurrence becomes a plain "{position}" with its alignment and format spec dropped.
        // Example: "{2,5} of {1:N0}" becomes the key "{0} of {1}", with uses[0] = ["{2,5}"] and
        // uses[1] = ["{1:N0}"].
        string key = FormatItem.Replace(template, m =>
        {
            string number = m.Groups[1].Value;
            int position = numbers.IndexOf(number);
            if (position < 0)
            {
                numbers.Add(number);
                order.Add(m.Value);
                uses.Add([]);
                position = numbers.Count - 1;
            }
            uses[position].Add(m.Value);
            return "{" + position.ToString(CultureInfo.InvariantCulture) + "}";
        }).Trim();
        // Without format items, escaped braces are undone before Translate and every brace in the
        // result is doubled again, so the output is a valid format string with no items.
        if (numbers.Count == 0)
            return Translate(template.Replace("{{", "{", StringComparison.Ordinal).Replace("}}", "}", StringComparison.Ordinal))
                .Replace("{", "{{", StringComparison.Ordinal).Replace("}", "}}", StringComparison.Ordinal);
        // The lookup is against raw English sources, so only a source written exactly like the
        // renumbered key matches; otherwise the template is returned untranslated.
        if (!templateKeys.TryGetValue(key, out string? translated)) return template;
        // The whitespace trimmed from the key is copied back around the translation.
        string leading = template[..^template.TrimStart().Length];
        string trailing = template[template.TrimEnd().Length..];
        // Counts how often each position has been emitted, so repeated uses of one item get its
        // nth original spelling.
        int[] seen = new int[order.Count];
        // Each "{p}" in the translation becomes the caller's original item text: the nth
        // occurrence takes uses[p][n], and any extra occurrences reuse the last spelling.
        // Continuing the example, a translation "{1} von {0}" yields "{1:N0} von {2,5}". Items
        // beyond the known positions stay as written.
        return leading + FormatItem.Replace(translated, m =>
            int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int position) && position < order.Count
                ? uses[position][Math.Min(seen[position]++, uses[position].Count - 1)]
                : m.Value) + trailing;
    }

    /// <summary>
    /// Translates the core without its outer whitespace, then puts the original leading and
    /// trailing whitespace back.
    /// </summary>
    private string Part(string text, int depth, bool allowSeparators)
    {
        if (!text.Any(char.IsLetter)) return text;
        int left = 0;
        while (left < text.Length && char.IsWhiteSpace(text[left])) left++;
        int right = text.Length;
        while (right > left && char.IsWhiteSpace(text[right - 1])) right--;
        string core = text[left..right];
        string translated = Core(core, depth, allowSeparators);
        // Core signals "nothing matched" by returning the same core instance, so the input is
        // returned as is without rebuilding it.
        if (ReferenceEquals(translated, core)) return text;
        return text[..left] + translated + text[right..];
    }

    /// <summary>
    /// Tries each strategy from most to least specific: exact entry, template, then (below
    /// MaxDepth) line split, sentence split and, if allowed, separator split.
    /// </summary>
    private string Core(string core, int depth, bool allowSeparators)
    {
        if (Exact(core) is { } exactTranslation) return exactTranslation;
        string? matched0 = MatchTemplate(core, depth);
        if (matched0 is not null) return matched0;
        if (depth >= MaxDepth) return core;
        if (core.Contains('\n', StringComparison.Ordinal)) return Lines(core, depth, allowSeparators);
        // A split needs terminal punctuation, whitespace and then a capital, quote or opening
        // bracket. So "Saved. Close it?" splits in two, while "v1.2 ready" does not.
        string[] sentences = SentenceBreak.Split(core);
        if (sentences.Length > 1) return JoinSentences(sentences.Select(s => Part(s, depth + 1, allowSeparators)));
        // Template fills arrive with allowSeparators false, so a fill is never broken at commas,
        // colons or brackets.
        if (!allowSeparators) return core;
        return Separated(core, depth) ?? core;
    }

    /// <summary>
    /// Falls back to the entry whose first letter has the opposite case, then adapts the first
    /// letter of the translation to the case of the input.
    /// </summary>
    private string? Exact(string core)
    {
        if (exact.TryGetValue(core, out string? hit)) return hit;
        if (core.Length < 2 || !char.IsLetter(core[0])) return null;
        bool lower = char.IsLower(core[0]);
        if (!lower && core.Length > 1 && char.IsUpper(core[1])) return null; // preserve acronyms such as ALVIRIO
        // Example: "save file" looks up "Save file"; a French translation "Enregistrer le fichier"
        // comes back as "enregistrer le fichier".
        string sibling = (lower ? char.ToUpperInvariant(core[0]) : char.ToLowerInvariant(core[0])) + core[1..];
        if (!exact.TryGetValue(sibling, out hit) || hit.Length == 0) return null;
        // CJK scripts have no letter case, and a translation that starts with a non-letter cannot
        // be recased, so both are returned as found.
        if (language.IsCjk || !char.IsLetter(hit[0])) return hit;
        // For lowercase input, German keeps the capital, and a translation whose second letter is
        // uppercase is kept as an acronym. Uppercase input always capitalises the first letter of
        // the translation.
        return lower
            ? (language.Code == "de" || hit.Length > 1 && char.IsUpper(hit[1]) ? hit : char.ToLowerInvariant(hit[0]) + hit[1..])
            : char.ToUpper(hit[0], CultureInfo.InvariantCulture) + hit[1..];
    }

    private string? MatchTemplate(string core, int depth)
    {
        // Only templates indexed under a word of the text are candidates. The ordinal Contains
        // check runs before the anchored regex.
        HashSet<Template>? visited = null;
        Template? best = null;
        Match? bestMatch = null;
        foreach (string word in Words(core))
            if (index.TryGetValue(word, out Template[]? candidates))
                // Use every candidate longer than the current best; each template is tried only once.
                foreach (Template candidate in candidates) if (best is null || candidate.LiteralLength > best.LiteralLength)
                {
                    // The strict greater-than means that among matches of equal LiteralLength the
                    // first one found wins.
                    if ((visited ??= []).Add(candidate) && candidate.Contains(core) && candidate.Pattern.Match(core) is { Success: true } match) (best, bestMatch) = (candidate, match);
                }
        if (best is null || bestMatch is null) return null;
        string[] values = new string[best.Key.Holes.Length];
        for (int i = 0; i < values.Length; i++)
        {
            string value = bestMatch.Groups[i + 1].Value;
            // A fill is translated at depth+1 without separator splitting, unless its hole is
            // quoted, the depth limit is reached or the trimmed fill is in keep.
            values[i] = best.Quoted[i] || depth >= MaxDepth || keep.Contains(value.Trim()) ? value : Part(value, depth + 1, false);
        }
        // Values are placed by hole number, so the translation may reorder them.
        return best.Fill(values);
    }

    /// <summary>
    /// Keeps "\r\n" line endings by detaching the "\r" before translating each line and reattaching
    /// it afterwards.
    /// </summary>
    private string Lines(string core, int depth, bool allowSeparators)
    {
        string[] lines = core.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            bool carriage = lines[i].EndsWith('\r');
            string line = carriage ? lines[i][..^1] : lines[i];
            lines[i] = Part(line, depth + 1, allowSeparators) + (carriage ? "\r" : string.Empty);
        }
        return string.Join('\n', lines);
    }

    private string JoinSentences(IEnumerable<string> sentences)
    {
        StringBuilder builder = new();
        foreach (string sentence in sentences)
        {
            // In a CJK language, no space is added where either side of the join is a CJK
            // character; elsewhere exactly one space is added, so longer whitespace between
            // sentences shrinks to one.
            if (builder.Length > 0 && !(language.IsCjk && (IsCjk(builder[^1]) || sentence.Length > 0 && IsCjk(sentence[0])))) builder.Append(' ');
            builder.Append(sentence);
        }
        return builder.ToString();
    }

    // Parenthetical segments and separated clauses are part of one user-visible sentence; translate each segment separately.
    private string? Separated(string core, int depth)
    {
        // The capturing group makes Split keep each separator at an odd index between segments.
        // Example: "Format: PNG" gives ["Format", ": ", "PNG"].
        string[] pieces = Separator.Split(core);
        // At least two cores: ["name", ":", "value"].
        if (pieces.Length < 3) return null;

        bool changed = false;
        StringBuilder builder = new();
        for (int i = 0; i < pieces.Length; i++)
        {
            string piece = pieces[i];
            if (i % 2 == 1)
            {
                builder.Append(piece);
                continue;
            }

            // Segments are looked up trimmed, and only exact entries and templates apply here,
            // with no further splitting. In the example, "Format" is found, while "PNG" is not
            // prose and stays as it is.
            string? translated = HasLetter(piece) ? Exact(piece.Trim()) ?? MatchTemplate(piece.Trim(), depth + 1) : null;
            if (translated is null)
            {
                // Product data, parameters and proper names remain unchanged; an untranslated prose segment rejects the whole split.
                if (IsProse(piece)) return null;
                builder.Append(piece);
            }
            else
            {
                changed = true;
                // Preserve spaces around a protected token (for example " = "); trimming would merge the following value.
                string left = piece[..^piece.TrimStart().Length];
                string right = piece[piece.TrimEnd().Length..];
                builder.Append(left).Append(translated).Append(right);
            }
        }

        // If no segment was translated, the split is discarded and the caller keeps the core.
        if (!changed) return null;
        if (!language.IsCjk) return builder.ToString();

        StringBuilder result = new();
        // The translated text is split again, so separators inside translated segments are
        // converted too. Parentheses, colons, semicolons and commas become full-width forms
        // without their surrounding spaces; other separators keep their spacing.
        string[] glued = Separator.Split(builder.ToString());
        for (int i = 0; i < glued.Length; i++) result.Append(i % 2 == 1 ? CjkSeparator(glued[i]) : glued[i]);
        return result.ToString();
    }

    /// <summary>
    /// Called only for CJK languages: Japanese gets the ideographic comma and the other languages
    /// the full-width comma.
    /// </summary>
    private string CjkSeparator(string separator) => separator.Trim() switch
    {
        "(" => "（",
        ")" => "）",
        ":" => "：",
        ";" => "；",
        "," => language.Code == "ja" ? "、" : "，",
        _ => separator
    };

    /// <summary>
    /// The lookarounds keep the punctuation with its sentence and the next capital with the next
    /// one; only the whitespace between them is consumed.
    /// </summary>
    private static readonly Regex SentenceBreak = new(@"(?<=[.!?])\s+(?=[A-Z""'‘“(\[])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits user-visible strings at the separators that delimit independently translated segments.
    /// </summary>
    private static readonly Regex Separator = new(@"(\s*[:;]\s+|\s+[—–-]\s+|\s+\|\s+|\s+/\s+|,\s+|\s*\(\s*|\s*\)\s*|\s*\[\s*|\s*\]\s*|\s+=\s+|\s*→\s*)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches "{n}", "{n,align}" and "{n:format}" items; the lookarounds reject an item wrapped in
    /// doubled braces such as "{{0}}".
    /// </summary>
    private static readonly Regex FormatItem = new(@"(?<!\{)\{(\d+)(,[-+]?\d+)?(:[^{}]*)?\}(?!\})", RegexOptions.CultureInvariant);

    private void BuildIndex(List<Template> templates)
    {
        Dictionary<string, int> frequency = new(StringComparer.Ordinal);
        // Counts how many templates contain each complete word, counting each template once per
        // word.
        foreach (Template template in templates) foreach (string word in template.CompleteWords.Distinct(StringComparer.Ordinal)) frequency[word] = frequency.GetValueOrDefault(word) + 1;
        Dictionary<string, List<Template>> buckets = new(StringComparer.Ordinal);
        // Route every template by only its rarest word.
        foreach (Template template in templates)
        {
            // Ties on frequency go to the longer word, then to the earlier one. A template without
            // complete words is never indexed, so it can never match.
            string? rarest = template.CompleteWords.OrderBy(w => frequency[w]).ThenByDescending(w => w.Length).FirstOrDefault();
            if (rarest is null) continue;
            if (!buckets.TryGetValue(rarest, out List<Template>? bucket)) buckets[rarest] = bucket = [];
            bucket.Add(template);
        }
        foreach (var (word, ordered) in buckets) index[word] = ordered.OrderByDescending(t => t.LiteralLength).ToArray();
    }

    /// <summary>
    /// Yields each distinct run of letters once, lowercased to match the index keys; digits and
    /// other non-letters separate words.
    /// </summary>
    private static IEnumerable<string> Words(string text)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int i = 0; i < text.Length;)
        {
            if (!char.IsLetter(text[i])) { i++; continue; }
            int end = i;
            while (end < text.Length && char.IsLetter(text[end])) end++;
            string word = text[i..end].ToLowerInvariant();
            if (seen.Add(word)) yield return word;
            i = end;
        }
    }

    // A segment counts as prose when it holds at least two all-lowercase words of two or more letters.
    private static bool IsProse(string text)
    {
        int prose = 0;
        for (int i = 0; i < text.Length;)
        {
            if (!char.IsLetter(text[i])) { i++; continue; }
            int end = i;
            bool lower = true;
            while (end < text.Length && char.IsLetter(text[end])) { lower &= char.IsLower(text[end]); end++; }
            // Example: "not found" has two such words and is prose; "PNG" and "Apply" have none.
            if (lower && end - i >= 2 && ++prose >= 2) return true;
            i = end;
        }
        return false;
    }

    private static bool HasLetter(string text) => text.Any(char.IsLetter);
    /// <summary>
    /// Covers CJK Symbols and Punctuation through Katakana, CJK Extension A, CJK Unified
    /// Ideographs, and Halfwidth and Fullwidth Forms.
    /// </summary>
    private static bool IsCjk(char c) => c is >= '\u3000' and <= '\u30FF' or >= '\u3400' and <= '\u4DBF' or >= '\u4E00' and <= '\u9FFF' or >= '\uFF00' and <= '\uFFEF';
    /// <summary>
    /// Every hole number used in the translation must appear as often in the key; key holes that
    /// the translation leaves out are allowed. Key "{0} of {1}" passes with "{1}: {0}" and fails
    /// with "{0} {0}".
    /// </summary>
    private static bool SameHoles(int[] key, int[] translation) => translation.All(h => translation.Count(x => x == h) == key.Count(x => x == h));

    /// <summary>
    /// Splits text into literals around holes of the form "{digits}" and unescapes "{{" and "}}".
    /// Example: "Copy {0} to {1}" gives literals ["Copy ", " to ", ""] and holes [0, 1]. Braces
    /// that do not form a plain numeric item, such as "{0:N}", stay literal text.
    /// </summary>
    internal static Parsed Parse(string text)
    {
        List<string> literals = [];
        List<int> holes = [];
        StringBuilder literal = new();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '{' && i + 1 < text.Length && text[i + 1] == '{') { literal.Append('{'); i++; continue; }
            if (c == '}' && i + 1 < text.Length && text[i + 1] == '}') { literal.Append('}'); i++; continue; }
            if (c == '{')
            {
                int j = i + 1;
                while (j < text.Length && char.IsAsciiDigit(text[j])) j++;
                if (j > i + 1 && j < text.Length && text[j] == '}' && int.TryParse(text.AsSpan(i + 1, j - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int hole))
                {
                    literals.Add(literal.ToString()); literal.Clear(); holes.Add(hole); i = j; continue;
                }
            }
            literal.Append(c);
        }
        literals.Add(literal.ToString());
        return new(literals.ToArray(), holes.ToArray());
    }

    internal sealed record Parsed(string[] Literals, int[] Holes);

    private sealed class Template
    {
        private Regex? pattern;

        public Template(Parsed key, Parsed translation)
        {
            Key = key;
            Translation = translation;
            // Ranks candidate matches: the template with the most fixed text wins.
            LiteralLength = key.Literals.Sum(l => l.Length);
            Quoted = new bool[key.Holes.Length];
            for (int i = 0; i < key.Holes.Length; i++)
            {
                string before = key.Literals[i];
                string after = key.Literals[i + 1];
                Quoted[i] = before.Length > 0 && after.Length > 0 &&
                            before[^1] is '"' or '\'' or '`' or '‘' or '“' &&
                            after[0] is '"' or '\'' or '`' or '’' or '”';
            }
            CompleteWords = CompleteWordsOf(key);
            // Example: the only word of "Add {0}" is short, but its first literal starts with
            // three letters and then a space, so it is still usable; "Go {0}" is not.
            Usable = CompleteWords.Any(w => w.Length >= 4) || StartsOrEndsWithWord(key);
        }

        public Parsed Key { get; }
        public Parsed Translation { get; }
        public int LiteralLength { get; }
        /// <summary>Records whether each hole is directly surrounded by quotes; quoted fills stay untranslated.</summary>
        public bool[] Quoted { get; }
        public List<string> CompleteWords { get; }
        /// <summary>Whether the template has literal words distinctive enough to be indexed.</summary>
        public bool Usable { get; }

        /// <summary>
        /// Regex for the template, built on first use.
        /// </summary>
        public Regex Pattern => pattern ??= Build();
        /// <summary>
        /// Checks that the template's literals occur in order in the text, the first at its start and the last at its end.
        /// </summary>
        public bool Contains(string text)
        {
            // Example: "Open {0} now" has literals ["Open ", " now"]. For "Open file now", the
            // start match sets minimum to 5, and " now" ends at offset 9 ≥ 5, so the check passes.
            // The minimum test stops the last literal from overlapping earlier ones.
            int minimum = 0;
            for (int i = 0; i < Key.Literals.Length; i++)
            {
                string literal = Key.Literals[i];
                if (literal.Length == 0) continue;
                int found;
                if (i == 0)
                {
                    if (!text.StartsWith(literal, StringComparison.Ordinal)) return false;
                    minimum = literal.Length;
                    continue;
                }
                found = i == Key.Literals.Length - 1
                    ? text.EndsWith(literal, StringComparison.Ordinal) && text.Length - literal.Length >= minimum ? text.Length - literal.Length : -1
                    : text.IndexOf(literal, minimum, StringComparison.Ordinal);
                minimum = found >= 0 ? found + literal.Length : -1;
                if (minimum < 0) return false;
            }
            return true;
        }
        /// <summary>
        /// Replaces translated hole markers with one actual fill per distinct key operand.
        /// </summary>
        /// <param name="values">Fill for each key hole.</param>
        /// <returns>Translation value.</returns>
        public string Fill(string[] values)
        {
            StringBuilder builder = new(Translation.Literals[0]);
            for (int i = 0; i < Translation.Holes.Length; i++)
            {
                int hole = Translation.Holes[i];
                // A translation hole takes the fill of the first key hole with the same number, so
                // for a repeated key hole only the first capture is used.
                int filled = Array.IndexOf(Key.Holes, hole);
                builder.Append(filled >= 0 ? values[filled] : string.Empty).Append(Translation.Literals[i + 1]);
            }
            return builder.ToString();
        }
        private Regex Build()
        {
            // Escaped literals with one lazy group per hole, anchored at both ends; Singleline
            // lets a fill span newlines. "Open {0} now" becomes "^Open\ (.*?)\ now$".
            StringBuilder pattern = new("^");
            for (int i = 0; i < Key.Literals.Length; i++)
            {
                pattern.Append(Regex.Escape(Key.Literals[i]));
                if (i < Key.Holes.Length) pattern.Append("(.*?)");
            }
            pattern.Append('$');
            return new(pattern.ToString(), RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Collects lowercase runs of letters from the literals, leaving out runs that touch a
        /// hole. Example: "{0}s remaining" yields only "remaining", because "s" directly follows
        /// the hole.
        /// </summary>
        private static List<string> CompleteWordsOf(Parsed key)
        {
            List<string> words = [];
            for (int literal = 0; literal < key.Literals.Length; literal++)
            {
                string text = key.Literals[literal];
                int i = 0;
                while (i < text.Length)
                {
                    if (!char.IsLetter(text[i])) { i++; continue; }
                    int end = i;
                    while (end < text.Length && char.IsLetter(text[end])) end++;
                    // A word touching a hole may run on into the fill, so it is not a complete word.
                    if (i == 0 && literal > 0 || end == text.Length && literal < key.Literals.Length - 1) i = end;
                    else { words.Add(text[i..end].ToLowerInvariant()); i = end; }
                }
            }
            return words;
        }

        private static bool StartsOrEndsWithWord(Parsed key)
        {
            int Letters(string s, bool fromStart)
            {
                int i = 0;
                while (i < s.Length && char.IsLetter(fromStart ? s[i] : s[^(i + 1)])) i++;
                return i;
            }
            string start = key.Literals[0];
            string end = key.Literals[^1];
            // True when the first literal begins with at least three letters followed by a
            // non-letter, or when the last literal ends with at least three letters preceded by
            // one.
            return start.Length > 0 && Letters(start, true) >= 3 && Letters(start, true) < start.Length ||
                   end.Length > 0 && Letters(end, false) >= 3 && Letters(end, false) < end.Length;
        }

    }
}
