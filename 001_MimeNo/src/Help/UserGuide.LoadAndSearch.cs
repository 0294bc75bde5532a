namespace MimeNo.Help;

using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using MimeNo.Localization;

/// <summary>One hit of a search over the user guide.</summary>
/// <param name="Topic">The topic that matched.</param>
/// <param name="Score">How well it matches; higher is better.</param>
/// <param name="Snippet">A short piece of its text showing the match.</param>
public sealed record GuideSearchResult(GuideTopic Topic, double Score, string Snippet)
{
    /// <summary>The heading of the topic.</summary>
    public string Title => Topic.Title;

    /// <summary>The reference of the topic, and its chapter.</summary>
    public string Location => Topic.Reference + "  " + Topic.Chapter.Title;
}

/// <summary>
///   The user guide of the calculator: its chapters and topics, read from one XML file.
/// </summary>
/// <remarks>
///   Adding or changing a topic is editing the XML, and <see cref="Find(string)"/>,
///   <see cref="ForPage(string)"/> and <see cref="ForWindow(string)"/> let any window ask for
///   the topic that documents it.
/// </remarks>
public sealed class UserGuide
{
    /// <summary>The embedded resource of the guide in English, its default language.</summary>
    public const string ResourceName = "MimeNo.Help.UserGuide.xml";

    /// <summary>The guide of each language, read once on first use.</summary>
    private static readonly ConcurrentDictionary<string, Lazy<UserGuide>> Embedded =
        new(StringComparer.Ordinal);

    /// <summary>Runs of whitespace, which a block need not keep.</summary>
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Its topics, by id.</summary>
    private readonly Dictionary<string, GuideTopic> _byId;

    /// <summary>Its topics, by the name of the page they document.</summary>
    private readonly Dictionary<string, GuideTopic> _byPage;

    /// <summary>Its topics, by the name of the window they document.</summary>
    private readonly Dictionary<string, GuideTopic> _byWindow;

    private UserGuide(string version, IReadOnlyList<GuideChapter> chapters, IReadOnlyList<string> problems)
    {
        Version = version;
        Chapters = chapters;
        Topics = [.. chapters.SelectMany(c => c.Topics)];
        Problems = problems;
        _byId = Topics.ToDictionary(t => t.Id, StringComparer.Ordinal);
        _byPage = new Dictionary<string, GuideTopic>(StringComparer.Ordinal);
        _byWindow = new Dictionary<string, GuideTopic>(StringComparer.Ordinal);

        foreach (GuideTopic topic in Topics)
        {
            foreach (string page in topic.Pages)
                _byPage.TryAdd(page, topic);
            foreach (string window in topic.Windows)
                _byWindow.TryAdd(window, topic);
        }
    }

    /// <summary>The version written in the guide's own <c>version</c> attribute.</summary>
    public string Version { get; }

    /// <summary>The chapters, in reading order.</summary>
    public IReadOnlyList<GuideChapter> Chapters { get; }

    /// <summary>Every topic, in reading order across the chapters.</summary>
    public IReadOnlyList<GuideTopic> Topics { get; }

    /// <summary>
    ///   The problems the guide has that this build can notice: a named topic that does not exist,
    ///   or a page or window documented by two topics.
    /// </summary>
    public IReadOnlyList<string> Problems { get; }

    /// <summary>The names of the pages some topic documents.</summary>
    public IReadOnlyCollection<string> PageNames => _byPage.Keys;

    /// <summary>The topic Help opens on when nothing asks for a particular one.</summary>
    public GuideTopic StartTopic => Topics[0];

    /// <summary>The guide of the localization the calculator is using.</summary>
    public static UserGuide Load() => Load(Localizer.Current);

    /// <summary>The guide of one language (English when there is no guide in it).</summary>
    public static UserGuide Load(string language)
    {
        string normalised = Localizer.Normalise(language);

        // The Lazy makes one language's guide parse once even when threads race, since GetOrAdd
        // may run its factory twice but only one Lazy is stored and only its Value is read.
        return Embedded.GetOrAdd(normalised,
                l => new Lazy<UserGuide>(() => LoadEmbedded(l), LazyThreadSafetyMode.ExecutionAndPublication))
            .Value;
    }

    /// <summary>The resource of the guide in one language; a language with no guide has the English one's name.</summary>
    public static string ResourceNameFor(string language)
    {
        string normalised = Localizer.Normalise(language);

        return normalised == "en" ? ResourceName : $"MimeNo.Help.UserGuide.{normalised}.xml";
    }

    /// <summary>
    /// The English resource is tried second for every language, so a language without a guide is
    /// stored under its own key but shares the English content.
    /// </summary>
    private static UserGuide LoadEmbedded(string language)
    {
        // A language with no guide of its own shows the English one.
        Assembly assembly = typeof(UserGuide).Assembly;
        using Stream stream = assembly.GetManifestResourceStream(ResourceNameFor(language))
            ?? assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("The embedded user guide is missing.");

        return Parse(stream);
    }

    /// <summary>Reads a guide from an XML stream.</summary>
    public static UserGuide Parse(Stream stream)
    {
        // DTDs are refused and no resolver is set, so the document cannot pull in external
        // entities or files while it is read.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
        };

        using XmlReader reader = XmlReader.Create(stream, settings);

        return Parse(XDocument.Load(reader));
    }

    /// <summary>Reads a guide from an already loaded XML document.</summary>
    public static UserGuide Parse(XDocument document)
    {
        XElement root = document.Root ?? throw new InvalidDataException("The user guide is empty.");

        if (root.Name.LocalName != "guide")
            throw new InvalidDataException("The user guide's root element must be <guide>.");

        var chapters = new List<GuideChapter>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var links = new List<(string Topic, string Target)>();
        var problems = new List<string>();
        var pages = new Dictionary<string, string>(StringComparer.Ordinal);
        var windows = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (XElement chapterElement in root.Elements("chapter"))
        {
            // Chapter numbers start at 1 and follow the order of the XML, as do topic numbers
            // within a chapter.
            var chapter = new GuideChapter(Required(chapterElement, "id"), Required(chapterElement, "title"),
                chapters.Count + 1);
            var topics = new List<GuideTopic>();

            foreach (XElement topicElement in chapterElement.Elements("topic"))
            {
                string id = Required(topicElement, "id");

                // Duplicate ids stop the load, while a page or window shared by two topics only
                // becomes a problem; lookup by id has to be unambiguous, and the page and window
                // maps keep the first topic.
                if (!ids.Add(id))
                    throw new InvalidDataException("The user guide has two topics with the id '" + id + "'.");

                List<GuideBlock> body = ParseBlocks(topicElement, id, links);
                // References with a missing or empty to attribute are dropped silently, unlike
                // inline links.
                var refersTo = topicElement.Elements("see").Select(e => (string?)e.Attribute("to") ?? "")
                    .Where(t => t.Length > 0)
                    .ToArray();

                links.AddRange(refersTo.Select(t => (Topic: id, Target: t)));

                string[] ownPages = Words(topicElement, "page");
                string[] ownWindows = Words(topicElement, "window");

                // The problem names the topic that got there first, so the message shows which
                // topic a ForPage or ForWindow lookup will actually return.
                foreach (string page in ownPages)
                    if (!pages.TryAdd(page, id))
                        problems.Add($"The page {page} is documented by {pages[page]} and {id}.");

                foreach (string window in ownWindows)
                    if (!windows.TryAdd(window, id))
                        problems.Add($"The window {window} is documented by {windows[window]} and {id}.");

                topics.Add(new GuideTopic(id, Required(topicElement, "title"), chapter, topics.Count + 1,
                    ownPages, ownWindows, Clean((string?)topicElement.Attribute("keywords") ?? ""),
                    body, refersTo));
            }

            // A chapter with no topics is refused, and so is a guide with no chapters, which is
            // what keeps StartTopic's Topics[0] from running off the end.
            if (topics.Count == 0)
                throw new InvalidDataException("The chapter '" + chapter.Id + "' of the user guide has no topics.");

            chapter.Topics = topics;
            chapters.Add(chapter);
        }

        if (chapters.Count == 0)
            throw new InvalidDataException("The user guide has no chapters.");

        // Links are checked only after all chapters are read, because a link may point forward to
        // a topic in a later chapter.
        problems.AddRange(links.Where(l => !ids.Contains(l.Target))
            .Select(l => $"The topic {l.Topic} links to '{l.Target}', which is not a topic."));

        return new UserGuide((string?)root.Attribute("version") ?? "", chapters, problems);
    }

    /// <summary>The topic with one id, or null.</summary>
    public GuideTopic? Find(string? id) =>
        id != null && _byId.TryGetValue(id, out GuideTopic? topic) ? topic : null;

    /// <summary>The topic that documents one page, or null.</summary>
    public GuideTopic? ForPage(string? page) =>
        page != null && _byPage.TryGetValue(page, out GuideTopic? topic) ? topic : null;

    /// <summary>The topic of the first of these pages that any topic documents, or null.</summary>
    public GuideTopic? ForPages(IEnumerable<string> pages) => pages.Select(ForPage).FirstOrDefault(t => t != null);

    /// <summary>The topic that documents the window by this class name, or null.</summary>
    public GuideTopic? ForWindow(string? windowClass) => windowClass != null
        && _byWindow.TryGetValue(windowClass, out GuideTopic? topic)
            ? topic
            : null;

    /// <summary>The topic before this one in reading order, or null.</summary>
    public GuideTopic? Previous(GuideTopic topic) => Neighbour(topic, -1);

    /// <summary>The topic after this one in reading order, or null.</summary>
    public GuideTopic? Next(GuideTopic topic) => Neighbour(topic, 1);

    /// <summary>The words a search is made of: lower-cased, without their punctuation.</summary>
    public static IReadOnlyList<string> SearchWords(string? query)
    {
        return (query ?? "")
            .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim('"', '\'', ',', ';', '(', ')', '?', '!', '“', '”', '‘', '’').ToLowerInvariant())
            .Where(w => w.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>The topics that contain every word of the query, the better matches first.</summary>
    public IReadOnlyList<GuideSearchResult> Search(string? query)
    {
        IReadOnlyList<string> words = SearchWords(query);

        if (words.Count == 0)
            return [];

        string whole = string.Join(' ', words);
        var found = new List<GuideSearchResult>();

        foreach (GuideTopic topic in Topics)
        {
            string searching = topic.SearchText;

            // A topic is a hit only when every word occurs somewhere in its search text, so adding
            // a word can only narrow the results; the words are already lower-cased, so the search
            // text is expected to be lower-cased too for the ordinal test to match.
            if (!words.All(w => searching.Contains(w, StringComparison.Ordinal)))
                continue;

            string title = topic.Title.ToLowerInvariant();
            string keywords = topic.Keywords.ToLowerInvariant();
            string text = topic.PlainText.ToLowerInvariant();

            double score = 0;

            // A query of several words earns 40 when its words appear together in the title and 40
            // more when they are the whole title; a one-word query gets only the second bonus, so
            // "solvency" scores 40 only against a title of exactly "solvency".
            if (words.Count > 1 && title.Contains(whole, StringComparison.Ordinal))
                score += 40;

            if (title == whole)
                score += 40;

            foreach (string word in words)
            {
                // A title hit is worth 16 when the word stands alone and 10 when it is part of a
                // longer word, so "risk" scores 16 in "market risk" but 10 in "risky".
                if (title.Contains(word, StringComparison.Ordinal))
                    score += IsWholeWord(title, word) ? 16 : 10;

                if (keywords.Contains(word, StringComparison.Ordinal))
                    score += IsWholeWord(keywords, word) ? 8 : 5;

                // Each occurrence in the body adds half a point, capped at twelve occurrences, so
                // a long topic that repeats a word gains at most 6 and cannot outrank a title hit
                // of 10.
                score += Math.Min(Occurrences(text, word), 12) * 0.5;
            }

            if (words.Count > 1 && text.Contains(whole, StringComparison.Ordinal))
                score += 6;

            found.Add(new GuideSearchResult(topic, score, Snippet(topic.PlainText, words)));
        }

        // Ties in score keep reading order: the index is taken before sorting and breaks ties, so
        // two equal hits list the earlier topic first.
        return found
            .Select((r, i) => (Result: r, Index: i))
            .OrderByDescending(x => x.Result.Score)
            .ThenBy(x => x.Index)
            .Select(x => x.Result)
            .ToArray();
    }

    /// <summary>A short piece of a piece of text, around the first of these words it contains.</summary>
    public static string Snippet(string text, IReadOnlyList<string> words, int before = 60, int after = 120)
    {
        string flat = Whitespace.Replace(text, " ").Trim();
        int at = -1;

        // The longest word is looked for first, since it is usually the most telling, and a
        // snippet is still made from the start of the text when no word matches.
        foreach (string word in words.OrderByDescending(w => w.Length))
        {
            at = flat.IndexOf(word, StringComparison.OrdinalIgnoreCase);

            if (at >= 0)
                break;
        }

        if (at < 0)
            at = 0;

        // The snippet keeps up to 60 characters before the match and 120 after it; for a match at
        // 100 it runs from about 40 to 220, moved in to the nearest space so that no word is cut.
        int start = Math.Max(0, at - before);

        if (start > 0)
        {
            int cut = flat.IndexOf(' ', start);
            // The start moves only to a space before the match, so the matched word is never
            // trimmed off.
            start = cut >= 0 && cut < at ? cut + 1 : start;
        }

        int end = Math.Min(flat.Length, at + after);

        if (end < flat.Length)
        {
            int cut = flat.LastIndexOf(' ', end);
            // The end moves back only to a space after the match start; when no such space exists
            // the cut falls mid-word rather than dropping the match.
            end = cut > at ? cut : end;
        }

        return (start > 0 ? "…" : "") + flat[start..end] + (end < flat.Length ? "…" : "");
    }

    /// <summary>
    /// This is a linear search by reference, so a topic from another guide instance, even one with
    /// the same id, has no neighbours.
    /// </summary>
    private GuideTopic? Neighbour(GuideTopic topic, int step)
    {
        for (int i = 0; i < Topics.Count; i++)
            if (ReferenceEquals(Topics[i], topic))
            {
                int other = i + step;
                return other < 0 || other >= Topics.Count ? null : Topics[other];
            }

        return null;
    }

    private static bool IsWholeWord(string text, string word)
    {
        // Every occurrence is tried, not only the first, so "risk" is whole in "risky risk" even
        // though the first match runs on into a letter.
        for (int at = text.IndexOf(word, StringComparison.Ordinal); at >= 0;
             at = text.IndexOf(word, at + 1, StringComparison.Ordinal))
        {
            bool beforeOk = at == 0 || !char.IsLetterOrDigit(text[at - 1]);
            bool afterOk = at + word.Length == text.Length || !char.IsLetterOrDigit(text[at + word.Length]);

            if (beforeOk && afterOk)
                return true;
        }

        return false;
    }

    private static int Occurrences(string text, string word)
    {
        int count = 0;

        for (int at = text.IndexOf(word, StringComparison.Ordinal); at >= 0;
             at = text.IndexOf(word, at + word.Length, StringComparison.Ordinal))
            count++;

        return count;
    }

    private static string Required(XElement element, string attribute)
    {
        // Values are trimmed, so an attribute of only spaces counts as missing.
        string value = ((string?)element.Attribute(attribute) ?? "").Trim();

        if (value.Length == 0)
            throw new InvalidDataException("A <" + element.Name.LocalName + "> of the user guide has no " + attribute
                + (element.Attribute("id") is { } id ? " ('" + id.Value + "')." : "."));

        return value;
    }

    private static string[] Words(XElement element, string attribute) =>
        ((string?)element.Attribute(attribute) ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    private static string Clean(string text) => Whitespace.Replace(text, " ").Trim();

    private static List<GuideBlock> ParseBlocks(XElement topic, string topicId,
        List<(string Topic, string Target)> links)
    {
        var blocks = new List<GuideBlock>();
        List<IReadOnlyList<GuideInline>>? list = null;
        GuideBlockKind listKind = GuideBlockKind.Paragraph;

        void FlushList()
        {
            if (list != null)
                blocks.Add(new GuideBlock(listKind, list, []));

            list = null;
        }

        foreach (XElement element in topic.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "text":
                    string kind = (string?)element.Attribute("kind") ?? "p";
                    GuideBlockKind blockKind = kind switch
                    {
                        "p" => GuideBlockKind.Paragraph,
                        "h2" => GuideBlockKind.Heading,
                        "step" => GuideBlockKind.Steps,
                        "bullet" => GuideBlockKind.Bullets,
                        "note" => GuideBlockKind.Note,
                        "code" => GuideBlockKind.Code,
                        _ => throw new InvalidDataException($"The topic '{topicId}' has a text block of unknown kind '{kind}'."),
                    };

                    // Code blocks keep their whitespace as written; every other block folds runs
                    // of whitespace to one space.
                    List<GuideInline> inlines = ParseInlines(element, topicId, links, blockKind == GuideBlockKind.Code);

                    // Consecutive step or bullet texts of the same kind join into one list block;
                    // a change of kind, or any other block, closes the current list.
                    if (blockKind is GuideBlockKind.Steps or GuideBlockKind.Bullets)
                    {
                        if (list == null || listKind != blockKind)
                        {
                            FlushList();
                            list = [];
                            listKind = blockKind;
                        }

                        list.Add(inlines);
                    }
                    else
                    {
                        FlushList();
                        blocks.Add(new GuideBlock(blockKind, [inlines], []));
                    }

                    break;

                case "table":
                    FlushList();

                    GuideTableRow[] rows = element.Elements("row").Select(r => new GuideTableRow(
                        (string?)r.Attribute("header") == "true",
                        r.Elements("cell").Select(c => ParseInlines(c, topicId, links, false)).ToArray())).ToArray();

                    if (rows.Length == 0)
                        throw new InvalidDataException("The topic '" + topicId + "' has a table without rows.");

                    blocks.Add(new GuideBlock(GuideBlockKind.Table, [], rows));
                    break;

                // A see element closes an open list, so bullets before and after it become two
                // lists.
                case "see":
                    // Its target is already among the topic's references, so there is nothing to show here.
                    FlushList();
                    break;

                default:
                    throw new InvalidDataException($"The topic '{topicId}' has an unknown block <{element.Name.LocalName}>.");
            }
        }

        FlushList();

        return blocks;
    }

    private static List<GuideInline> ParseInlines(XElement container, string topicId,
        List<(string Topic, string Target)> links, bool preserveSpace)
    {
        var inlines = new List<GuideInline>();

        foreach (XNode node in container.Nodes())
        {
            if (node is XText text)
            {
                inlines.Add(new GuideInline(GuideInlineKind.Text,
                    preserveSpace ? text.Value : Whitespace.Replace(text.Value, " "), null));
                continue;
            }

            if (node is not XElement element)
                continue;

            string value = Clean(element.Value);

            switch (element.Name.LocalName)
            {
                case "ui":
                    inlines.Add(new GuideInline(GuideInlineKind.Label, value, null));
                    break;

                case "wb":
                    inlines.Add(new GuideInline(GuideInlineKind.Workbook, value, null));
                    break;

                case "key":
                    inlines.Add(new GuideInline(GuideInlineKind.Key, value, null));
                    break;

                case "em":
                    inlines.Add(new GuideInline(GuideInlineKind.Emphasis, value, null));
                    break;

                case "code":
                    inlines.Add(new GuideInline(GuideInlineKind.Code, value, null));
                    break;

                case "link":
                    string target = ((string?)element.Attribute("to") ?? "").Trim();
                    // Every link is recorded even when its target is empty, so an empty to
                    // attribute is reported as a link to a topic that does not exist.
                    links.Add((topicId, target));
                    inlines.Add(new GuideInline(GuideInlineKind.Link, value, target));
                    break;

                default:
                    throw new InvalidDataException($"The topic '{topicId}' has an unknown inline element <{element.Name.LocalName}>.");
            }
        }

        // Only the outer text pieces are trimmed, so the spaces between a label and the text
        // around it stay, and pieces that end up empty are dropped.
        if (!preserveSpace && inlines.Count > 0)
        {
            if (inlines[0].Kind == GuideInlineKind.Text)
                inlines[0] = inlines[0] with { Text = inlines[0].Text.TrimStart() };

            if (inlines[^1].Kind == GuideInlineKind.Text)
                inlines[^1] = inlines[^1] with { Text = inlines[^1].Text.TrimEnd() };

            inlines.RemoveAll(i => i.Kind == GuideInlineKind.Text && i.Text.Length == 0);
        }

        return inlines;
    }

    internal static string PlainText(IReadOnlyList<GuideBlock> blocks)
    {
        var builder = new StringBuilder();

        foreach (GuideBlock block in blocks)
        {
            // A table row becomes one line with its cells joined by " | "; every other block gives
            // one line for each of its items.
            if (block.Kind == GuideBlockKind.Table)
            {
                foreach (GuideTableRow row in block.Rows)
                    builder.AppendLine(string.Join(" | ", row.Cells.Select(Text)));

                continue;
            }

            foreach (IReadOnlyList<GuideInline> line in block.Items)
                builder.AppendLine(Text(line));
        }

        return builder.ToString();
    }

    /// <summary>The text of some inline pieces, without their typography.</summary>
    public static string Text(IReadOnlyList<GuideInline> inlines) => string.Concat(inlines.Select(i => i.Text));
}
