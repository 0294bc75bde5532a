/*
 * Holds the guide as data: chapters own numbered topics, and each topic carries blocks made of
 * inline runs or of table rows whose cells are inline runs. A chapter is built first and gets its
 * topic list afterwards, because each topic is built with a reference to its chapter. A topic
 * derives its plain text and its lower-case search text on first read and caches both strings.
 */
using System.IO.Compression;
using System.Security;

namespace MimeNo.Help;
#pragma warning disable IDE1006

public sealed record GuideInline(GuideInlineKind Kind, string Text, string? Target = null);

public sealed record GuideTableRow(bool IsHeader, IReadOnlyList<IReadOnlyList<GuideInline>> Cells);
public sealed record GuideBlock(GuideBlockKind Kind, IReadOnlyList<IReadOnlyList<GuideInline>>? Items, IReadOnlyList<GuideTableRow>? Rows);

public sealed class GuideChapter
{
    internal GuideChapter(string id, string title, int number) { Id = id; Title = title; Number = number; }
    public string Id { get; }
    public string Title { get; }
    public int Number { get; }
    /// <summary>
    /// Two spaces separate number and title, so chapter 3 titled "Rates" gives "3  Rates".
    /// </summary>
    public string Heading => $"{Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}  {Title}";
    /// <summary>
    /// Internal setter, so topics are attached after the chapter they point back to exists.
    /// </summary>
    public IReadOnlyList<GuideTopic> Topics { get; internal set; } = [];
}

public sealed class GuideTopic
{
    string? _plainText, _searchText;
    internal GuideTopic(string id, string title, GuideChapter chapter, int number, IReadOnlyList<string> pages,
        IReadOnlyList<string> windows, string keywords, IReadOnlyList<GuideBlock> blocks, IReadOnlyList<string> seeAlso)
    { Id = id; Title = title; Chapter = chapter; Number = number; Pages = pages; Windows = windows; Keywords = keywords; Blocks = blocks; SeeAlso = seeAlso; }
    public string Id { get; }
    public string Title { get; }
    public GuideChapter Chapter { get; }
    public int Number { get; }
    /// <summary>
    /// Chapter number, a dot, then topic number: topic 4 in chapter 2 gives "2.4".
    /// </summary>
    public string Reference => $"{Chapter.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}.{Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    public IReadOnlyList<string> Pages { get; }
    public IReadOnlyList<string> Windows { get; }
    public string Keywords { get; }
    public IReadOnlyList<GuideBlock> Blocks { get; }
    public IReadOnlyList<string> SeeAlso { get; }
    public string PlainText => _plainText ??= UserGuide.PlainText(Blocks);
    /// <summary>
    /// Title, keywords, chapter title and body are joined with newlines and lower-cased once, so
    /// searches can match any of them without regard to case.
    /// </summary>
    internal string SearchText => _searchText ??= (Title + "\n" + Keywords + "\n" + Chapter.Title + "\n" + PlainText)
        .ToLowerInvariant();
    public override string ToString() => $"{Reference} {Title}";
}
#pragma warning restore IDE1006
