/*
 * Builds the user guide as standalone HTML text, either the whole guide on one page (Write) or one
 * manual's chapters on a page of their own (WriteManual), and the Save methods write that text to
 * disk as UTF-8. Both writers emit a head with embedded CSS, a contents list, and one section per
 * chapter whose topics go through AppendTopic, which renders blocks and hands inline runs to
 * AppendInlines and AppendCode. A private Page record carries what differs between the two
 * outputs: how a topic is numbered, whether the page holds a topic, and which manual it is.
 * Cross-references to topics the page holds become in-page anchors built by Anchor; any other
 * topic is named along with the place Page.Where finds for it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace MimeNo.Help;

/// <summary>
/// Renders the user guide as one standalone HTML page.
///
/// The page is self-contained - no scripts, no stylesheet on disk - so it can
/// be handed on as it is; it prints cleanly ("Ctrl+P, Save as PDF").
/// A cross-reference to a topic that a manual does not hold says which manual
/// holds it, rather than pointing at an internal topic number.
/// In a manual's page, tables scroll horizontally, code blocks keep their
/// layout, and panels narrower than 600 px keep the type readable.
/// </summary>
public static class UserGuideHtml
{
    /// <summary>
    /// The page's styling, which is spelled out in the page itself: nothing is
    /// fetched from the network, so the page looks the same where there is no
    /// network.
    /// </summary>
    private const string Css = """
        :root { color-scheme: light; --text: #1b1b1b; --muted: #5d5d5d; --line: #d6d6d6; --head: #f3f3f3; --accent: #005fb8; --note: #fff4ce; --note-line: #9d5d00; }
        body { font-family: "Segoe UI", system-ui, sans-serif; font-size: 15px; line-height: 1.55; color: var(--text); margin: 0 auto; max-width: 980px; padding: 24px 32px 64px; }
        h1 { font-size: 30px; margin: 0 0 4px; font-weight: 600; }
        h2 { font-size: 24px; font-weight: 600; margin: 40px 0 12px; border-bottom: 1px solid var(--line); padding-bottom: 6px; }
        h3 { font-size: 19px; font-weight: 600; margin: 32px 0 10px; }
        h4 { font-size: 16px; font-weight: 600; margin: 20px 0 6px; }
        .release, .number { color: var(--muted); }
        .number { font-weight: 400; margin-right: 6px; }
        a { color: var(--accent); text-decoration: none; }
        a:hover { text-decoration: underline; }
        nav ol { padding-left: 22px; }
        nav ol ol { columns: 2; column-gap: 32px; margin: 4px 0 12px; }
        nav li { break-inside: avoid; }
        b.ui { font-weight: 600; }
        code, kbd, pre { font-family: Consolas, "Cascadia Mono", monospace; font-size: 13.5px; }
        code { background: var(--head); padding: 0 4px; border-radius: 3px; }
        .nw { white-space: nowrap; }
        kbd { border: 1px solid var(--line); border-bottom-width: 2px; padding: 0 5px; border-radius: 4px; background: #fff; }
        pre { background: var(--head); padding: 10px 12px; border-radius: 4px; white-space: pre-wrap; }
        .note { background: var(--note); border-left: 4px solid var(--note-line); padding: 2px 14px; margin: 12px 0; border-radius: 3px; }
        table { border-collapse: collapse; margin: 10px 0 18px; width: 100%; font-size: 14px; }
        th, td { border: 1px solid var(--line); padding: 6px 9px; text-align: left; vertical-align: top; }
        th { background: var(--head); font-weight: 600; }
        .see { color: var(--muted); border-top: 1px solid var(--line); padding-top: 8px; margin-top: 18px; }
        .see span { font-weight: 600; color: var(--text); }
        @media print {
          body { max-width: none; padding: 0; font-size: 11pt; }
          a { color: var(--text); }
          section.chapter { break-before: page; }
          tr, .note, pre { break-inside: avoid-page; }
          h2, h3, h4 { break-after: avoid; }
        }

        """;

    /// <summary>
    /// The styling of a manual page: a cover, a contents list and reading
    /// type. Colours are custom properties, with dark values under
    /// <c>prefers-color-scheme</c>; the print stylesheet sets A4, turns the
    /// colours back to black on white and puts the contents on a page of
    /// their own.
    /// </summary>
    private const string ManualCss = """
        :root {
          --bg: #ffffff; --text: #1b1b1f; --muted: #5b5f66; --line: #d9dce1; --soft: #f4f5f7; --code: #f1f3f5;
          --accent: #0b5cad; --note: #fff6d6; --note-line: #a86a00; --cover: #0b5cad;
        }
        @media (prefers-color-scheme: dark) {
          :root {
            --bg: #16181c; --text: #e6e8eb; --muted: #a2a8b1; --line: #343841; --soft: #1e2127; --code: #22262d;
            --accent: #7cb7ff; --note: #2e2816; --note-line: #d9a640; --cover: #7cb7ff;
          }
        }
        * { box-sizing: border-box; }
        html { background: var(--bg); }
        body { background: var(--bg); color: var(--text); font-family: "Segoe UI", system-ui, -apple-system, "Helvetica Neue", Arial, sans-serif;
          font-size: 16px; line-height: 1.6; margin: 0 auto; max-width: 920px; padding: 32px 24px 64px; overflow-wrap: break-word; }
        .cover { border-bottom: 3px solid var(--cover); padding-bottom: 20px; margin-bottom: 8px; }
        .product { margin: 0; color: var(--cover); font-weight: 600; letter-spacing: .04em; text-transform: uppercase; font-size: 13px; }
        h1 { font-size: 34px; line-height: 1.2; margin: 6px 0 4px; font-weight: 650; }
        .release { color: var(--muted); margin: 0 0 16px; }
        .intro { font-size: 17px; margin: 0 0 10px; }
        .source { color: var(--muted); font-size: 14px; margin: 0; }
        h2 { font-size: 27px; line-height: 1.25; font-weight: 650; margin: 56px 0 16px; padding-bottom: 8px; border-bottom: 1px solid var(--line); }
        h3 { font-size: 21px; line-height: 1.3; font-weight: 620; margin: 40px 0 10px; }
        h4 { font-size: 17px; font-weight: 620; margin: 24px 0 6px; }
        .number { color: var(--muted); font-weight: 450; margin-right: 6px; font-variant-numeric: tabular-nums; }
        a { color: var(--accent); text-decoration: none; }
        a:hover { text-decoration: underline; }
        .contents h2 { margin-top: 32px; }
        .contents ol { list-style: none; padding-left: 0; margin: 0; }
        .contents > ol > li { margin: 0 0 14px; }
        .contents > ol > li > a { font-weight: 620; font-size: 18px; }
        .contents ol ol { padding-left: 22px; margin-top: 6px; columns: 2 280px; column-gap: 28px; }
        .contents ol ol li { break-inside: avoid; margin: 0 0 4px; font-size: 15px; }
        p { margin: 0 0 12px; }
        ul, ol { padding-left: 26px; margin: 0 0 12px; }
        li { margin: 0 0 4px; }
        b.ui { font-weight: 620; }
        code, kbd, pre { font-family: "Cascadia Mono", Consolas, "SFMono-Regular", Menlo, monospace; font-size: 14px; }
        code { background: var(--code); padding: 1px 5px; border-radius: 4px; }
        .nw { white-space: nowrap; }
        kbd { border: 1px solid var(--line); border-bottom-width: 2px; padding: 0 5px; border-radius: 4px; background: var(--soft); }
        pre { background: var(--code); border: 1px solid var(--line); padding: 12px 14px; border-radius: 6px; margin: 0 0 14px;
          white-space: pre; overflow-x: auto; line-height: 1.45; }
        .note { background: var(--note); border-left: 4px solid var(--note-line); padding: 10px 14px 2px; margin: 14px 0; border-radius: 4px; }
        .table { overflow-x: auto; margin: 10px 0 18px; }
        table { border-collapse: collapse; width: 100%; font-size: 15px; }
        th, td { border: 1px solid var(--line); padding: 7px 10px; text-align: left; vertical-align: top; }
        th { background: var(--soft); font-weight: 620; }
        td code { overflow-wrap: break-word; }
        .where { color: var(--muted); font-size: .92em; }
        .see { color: var(--muted); border-top: 1px solid var(--line); padding-top: 8px; margin-top: 20px; font-size: 15px; }
        .see > span:first-child { font-weight: 620; color: var(--text); }
        footer { margin-top: 56px; padding-top: 12px; border-top: 1px solid var(--line); color: var(--muted); font-size: 14px; }
        @media (max-width: 600px) {
          body { padding: 20px 16px 48px; font-size: 15.5px; }
          h1 { font-size: 28px; }
          h2 { font-size: 23px; }
          h3 { font-size: 19px; }
        }
        @media print {
          @page { size: A4; margin: 18mm 16mm 20mm; }
          :root { --bg: #ffffff; --text: #000000; --muted: #4a4f57; --line: #c9ccd1; --soft: #f2f3f5; --code: #f2f3f5; --accent: #000000; --note: #fbf3d9; --note-line: #a86a00; --cover: #0b5cad; }
          body { max-width: none; padding: 0; font-size: 10.5pt; line-height: 1.5; }
          .cover { border-bottom-width: 2px; padding-bottom: 10pt; }
          h1 { font-size: 22pt; }
          .intro { font-size: 10.5pt; }
          .source { font-size: 8.5pt; }
          .contents { break-after: page; }
          .contents h2 { font-size: 14pt; margin: 14pt 0 8pt; padding-bottom: 4pt; }
          .contents > ol > li { margin: 0 0 8pt; }
          .contents > ol > li > a { font-size: 11pt; }
          .contents ol ol { columns: 2; margin-top: 3pt; }
          .contents ol ol li { font-size: 9pt; line-height: 1.35; margin: 0 0 2pt; }
          section.chapter { break-before: page; }
          h2 { font-size: 18pt; margin-top: 0; }
          h3 { font-size: 13.5pt; margin-top: 22pt; }
          h4 { font-size: 11.5pt; }
          h2, h3, h4 { break-after: avoid; }
          tr, .note, pre, li { break-inside: avoid-page; }
          .see { break-before: avoid-page; }
          code, kbd, pre { font-size: 9pt; }
          pre { white-space: pre-wrap; overflow-wrap: anywhere; overflow: visible; }
          table { font-size: 9.5pt; }
          .table { overflow: visible; }
          a { color: inherit; }
          footer { display: none; }
        }

        """;

    /// <summary>
    /// The anchor each topic answers to, so cross-references within a page
    /// link to it.
    /// </summary>
    public static string Anchor(GuideTopic topic) => "topic-" + topic.Id;

    /// <summary>As <see cref="Anchor(GuideTopic)" />, on a chapter heading.</summary>
    public static string Anchor(GuideChapter chapter) => "chapter-" + chapter.Id;

    /// <summary>The whole guide as one standalone HTML page.</summary>
    public static string Write(UserGuide guide, string release)
    {
        // An initial capacity of 1 << 20 characters avoids repeated regrowth for a large guide;
        // the builder still grows past it if the text is longer.
        var html = new StringBuilder(1 << 20);
        // The lang attribute is pinned to en-GB when the localizer reports English, and otherwise
        // takes the localizer's current value.
        string language = Localization.Localizer.IsEnglish ? "en-GB" : Localization.Localizer.Current;
        // The title is encoded once and reused for both the title element and the h1 below.
        string title = Encode(Localization.Localizer.Translate("SCR Calculator user guide"));
        html.Append("<!DOCTYPE html>\n<html lang=\"").Append(language).Append("\">\n<head>\n")
            .Append("<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<title>").Append(title).Append("</title>\n<style>\n").Append(Css).Append("</style>\n</head>\n<body>\n");
        html.Append("<header>\n<h1>").Append(title).Append("</h1>\n")
            .Append("<p class=\"release\">")
            .Append(Encode(Localization.Localizer.Translate(
                "Release " + release + " · saved from the app's User guide (F1). The Portfolio optimiser and Strategic asset allocation pages have guides of their own, on their pages.")))
            .Append("</p>\n</header>\n");
        // The contents list nests each chapter's topics in an inner ol, and its hrefs use the same
        // Anchor values that the sections and articles below carry as ids, so every entry resolves
        // within the page.
        html.Append("<nav>\n<h2>").Append(Encode(Localization.Localizer.Translate("Contents"))).Append("</h2>\n<ol class=\"contents\">\n");
        foreach (GuideChapter chapter in guide.Chapters)
        {
            html.Append("<li><a href=\"#").Append(Anchor(chapter)).Append("\">")
                .Append(Encode(chapter.Title)).Append("</a>\n<ol>\n");
            foreach (GuideTopic topic in chapter.Topics)
            {
                html.Append("<li><a href=\"#").Append(Anchor(topic)).Append("\">")
                    .Append(Encode(topic.Title)).Append("</a></li>\n");
            }
            html.Append("</ol></li>\n");
        }
        html.Append("</ol>\n</nav>\n<main>\n");
        // For the whole guide, topics are numbered by their own Reference, and Holds is always
        // true because every topic is on this page, so Where is never reached. A null Manual also
        // leaves tables unwrapped in AppendTopic.
        var page = new Page(guide, static t => t.Reference, static _ => true, null);
        foreach (GuideChapter chapter in guide.Chapters)
        {
            // Chapters are numbered here by their own Number, formatted with the invariant culture
            // so the digits do not depend on the user's locale.
            html.Append("<section class=\"chapter\" id=\"").Append(Anchor(chapter)).Append("\">\n<h2>")
                .Append(chapter.Number.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(Encode(chapter.Title)).Append("</h2>\n");
            foreach (GuideTopic topic in chapter.Topics)
            {
                AppendTopic(html, page, topic);
            }
            html.Append("</section>\n");
        }
        // A single trailing newline closes the document; nothing is flushed elsewhere, so the
        // returned string is the whole page.
        html.Append("</main>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>Writes <see cref="Write(UserGuide, string)" /> as UTF-8.</summary>
    public static void Save(UserGuide guide, string release, string path)
        => File.WriteAllText(path, Write(guide, release), new UTF8Encoding(false));

    /// <summary>
    /// One manual to a page of its own: what it is for on the cover, its
    /// chapters and topics as its contents, numbered chapter by chapter, and
    /// every chapter's text under a heading with that number. A cross-reference
    /// to a topic the manual does not hold names the manual that holds it, or
    /// the app's user guide. The source's hash, when given, is written in a
    /// meta element.
    /// </summary>
    public static string WriteManual(
        UserGuide guide, GuideManual manual, string release, string? sourceHash = null)
    {
        // Both arguments are dereferenced straight away below, so a null fails here with the
        // parameter's name rather than later.
        ArgumentNullException.ThrowIfNull(guide);
        ArgumentNullException.ThrowIfNull(manual);
        // Chapter ids are resolved in the manual's own order, which decides the numbering; an id
        // that matches no chapter in the guide throws InvalidDataException naming the id and the
        // manual, so no partial page is produced.
        List<GuideChapter> chapters = manual.Chapters
            .Select(id => guide.Chapters.FirstOrDefault(c => c.Id == id)
                ?? throw new InvalidDataException($"The user guide has no chapter '{id}' for the {manual.Title}."))
            .ToList();
        // Maps each held topic to its number on this page. The map serves both as the numbering
        // and, through ContainsKey, as the test of whether the page holds a topic.
        var numbers = new Dictionary<GuideTopic, string>();
        for (int chapterNumber = 0; chapterNumber < chapters.Count; chapterNumber++)
        {
            foreach (GuideTopic topic in chapters[chapterNumber].Topics)
            {
                // The number joins the chapter's position in this manual, counted from 1, with the
                // topic's own Number: for example, a topic numbered 3 in the manual's second
                // chapter (index 1) becomes "2.3", whatever number that chapter has in the whole
                // guide.
                numbers[topic] = (chapterNumber + 1).ToString(CultureInfo.InvariantCulture)
                    + "." + topic.Number.ToString(CultureInfo.InvariantCulture);
            }
        }
        // Half the whole guide's initial capacity, 1 << 19 characters, since a manual holds only
        // some of the chapters.
        var html = new StringBuilder(1 << 19);
        html.Append("<!DOCTYPE html>\n<html lang=\"en-GB\">\n<head>\n")
            .Append("<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<meta name=\"color-scheme\" content=\"light dark\">\n")
            .Append("<meta name=\"scrcalc-manual\" content=\"").Append(Encode(manual.Id)).Append("\">\n")
            .Append("<meta name=\"scrcalc-release\" content=\"").Append(Encode(release)).Append("\">\n");
        // The source hash meta element is written only when a hash is passed; a non-null value,
        // even an empty one, is written as given.
        if (sourceHash != null)
        {
            html.Append("<meta name=\"scrcalc-guide-source\" content=\"").Append(Encode(sourceHash)).Append("\">\n");
        }
        html.Append("<title>").Append(Encode(manual.Title)).Append("</title>\n<style>\n")
            .Append(ManualCss).Append("</style>\n</head>\n<body>\n");
        // The cover takes the manual's title, release and introduction, each HTML-encoded, and the
        // fixed sentence about topics that are marked with where to find them.
        html.Append("<header class=\"cover\">\n<p class=\"product\">SCR Calculator</p>\n<h1>")
            .Append(Encode(manual.Title)).Append("</h1>\n")
            .Append("<p class=\"release\">Release ").Append(Encode(release)).Append("</p>\n")
            .Append("<p class=\"intro\">").Append(Encode(manual.Introduction)).Append("</p>\n")
            .Append("<p class=\"source\">The same text is in the app: choose User guide in the header, or press F1. ")
            .Append("Topics that this manual mentions but does not hold are marked with where to find them.</p>\n</header>\n");
        html.Append("<nav class=\"contents\">\n<h2>Contents</h2>\n<ol>\n");
        for (int i = 0; i < chapters.Count; i++)
        {
            // In the contents the chapter number is this manual's position plus one, matching the
            // section headings below rather than the chapter's number in the whole guide.
            html.Append("<li><a href=\"#").Append(Anchor(chapters[i])).Append("\"><span class=\"number\">")
                .Append((i + 1).ToString(CultureInfo.InvariantCulture)).Append("</span> ")
                .Append(Encode(chapters[i].Title)).Append("</a>\n<ol>\n");
            foreach (GuideTopic topic in chapters[i].Topics)
            {
                // The topic numbers come from the map built above, so contents, headings and
                // cross-references all show the same number.
                html.Append("<li><a href=\"#").Append(Anchor(topic)).Append("\"><span class=\"number\">")
                    .Append(numbers[topic]).Append("</span> ").Append(Encode(topic.Title))
                    .Append("</a></li>\n");
            }
            html.Append("</ol></li>\n");
        }
        html.Append("</ol>\n</nav>\n<main>\n");
        // Number indexes the map directly, which is only reached for topics of these chapters;
        // Holds sends every other topic to Where, which names the manual holding it.
        var page = new Page(guide, t => numbers[t], numbers.ContainsKey, manual);
        for (int chapterNumber = 0; chapterNumber < chapters.Count; chapterNumber++)
        {
            html.Append("<section class=\"chapter\" id=\"").Append(Anchor(chapters[chapterNumber])).Append("\">\n<h2><span class=\"number\">")
                .Append((chapterNumber + 1).ToString(CultureInfo.InvariantCulture))
                .Append("</span> ").Append(Encode(chapters[chapterNumber].Title)).Append("</h2>\n");
            foreach (GuideTopic topic in chapters[chapterNumber].Topics)
            {
                AppendTopic(html, page, topic);
            }
            html.Append("</section>\n");
        }
        // The footer repeats title and release; the print styles in ManualCss hide it.
        html.Append("</main>\n<footer>\n<p>").Append(Encode(manual.Title))
            .Append(" · release ").Append(Encode(release))
            .Append(" · written from the SCR Calculator user guide.</p>\n</footer>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>Writes <see cref="WriteManual" /> as UTF-8.</summary>
    public static void SaveManual(UserGuide guide, GuideManual manual, string release, string path,
        string? sourceHash = null)
        => File.WriteAllText(path, WriteManual(guide, manual, release, sourceHash), new UTF8Encoding(false));

    /// <summary>
    /// Writes one topic as an article whose id is its anchor, so links and contents entries land on
    /// it. Its heading shows the number the page gives it, then each block, then any see-also line.
    /// </summary>
    private static void AppendTopic(StringBuilder html, Page page, GuideTopic topic)
    {
        html.Append("<article id=\"").Append(Anchor(topic)).Append("\">\n<h3><span class=\"number\">")
            .Append(page.Number(topic)).Append("</span> ").Append(Encode(topic.Title)).Append("</h3>\n");
        foreach (GuideBlock block in topic.Blocks)
        {
            switch (block.Kind)
            {
                // Paragraph, heading and note blocks render only their first item; the other kinds
                // iterate their items or rows.
                case GuideBlockKind.Paragraph:
                    html.Append("<p>");
                    AppendInlines(html, page, block.Items[0]);
                    html.Append("</p>\n");
                    break;
                case GuideBlockKind.Heading:
                    html.Append("<h4>");
                    AppendInlines(html, page, block.Items[0]);
                    html.Append("</h4>\n");
                    break;
                case GuideBlockKind.Note:
                    html.Append("<div class=\"note\"><p>");
                    AppendInlines(html, page, block.Items[0]);
                    html.Append("</p></div>\n");
                    break;
                case GuideBlockKind.Code:
                    // Code text is taken as plain text and encoded whole, without inline markup,
                    // and leading and trailing line breaks are trimmed so the pre block neither
                    // opens nor ends on an empty line.
                    html.Append("<pre>").Append(Encode(UserGuide.Text(block.Items[0]).Trim('\r', '\n')))
                        .Append("</pre>\n");
                    break;
                case GuideBlockKind.Steps:
                case GuideBlockKind.Bullets:
                {
                    // Steps and bullets share one path; only the list tag differs, ol for numbered
                    // steps and ul for bullets.
                    string tag = block.Kind == GuideBlockKind.Steps ? "ol" : "ul";
                    html.Append('<').Append(tag).Append(">\n");
                    foreach (IReadOnlyList<GuideInline> item in block.Items)
                    {
                        html.Append("<li>");
                        AppendInlines(html, page, item);
                        html.Append("</li>\n");
                    }
                    html.Append("</").Append(tag).Append(">\n");
                    break;
                }
                case GuideBlockKind.Table:
                    // On a manual's page the table is wrapped in a div with the table class, which
                    // ManualCss lets scroll sideways on a narrow screen; the whole-guide page
                    // writes a bare table.
                    html.Append(page.Manual == null ? "<table>\n" : "<div class=\"table\"><table>\n");
                    foreach (GuideTableRow row in block.Rows)
                    {
                        html.Append("<tr>");
                        // A row's IsHeader flag sets the tag for all its cells, so a row is
                        // entirely header cells or entirely data cells.
                        string cell = row.IsHeader ? "th" : "td";
                        foreach (IReadOnlyList<GuideInline> content in row.Cells)
                        {
                            html.Append('<').Append(cell).Append('>');
                            AppendInlines(html, page, content);
                            html.Append("</").Append(cell).Append('>');
                        }
                        html.Append("</tr>\n");
                    }
                    html.Append(page.Manual == null ? "</table>\n" : "</table></div>\n");
                    break;
            }
        }
        // See-also ids are resolved through the guide, and any id that Find does not resolve is
        // dropped by OfType, so an unknown id leaves no trace and an all-unknown list writes no
        // see-also line.
        GuideTopic[] seeAlso = topic.SeeAlso.Select(page.Guide.Find).OfType<GuideTopic>().ToArray();
        if (seeAlso.Length > 0)
        {
            html.Append("<p class=\"see\"><span>")
                .Append(Encode(Localization.Localizer.Translate("See also:"))).Append("</span> ");
            // Entries are separated by a middle dot, written before every entry except the first.
            for (int i = 0; i < seeAlso.Length; i++)
            {
                if (i > 0)
                {
                    html.Append(" · ");
                }
                // A held topic links to its anchor; any other is written as plain text followed by
                // where Where says it can be found, since an in-page link would lead nowhere.
                if (page.Holds(seeAlso[i]))
                {
                    html.Append("<a href=\"#").Append(Anchor(seeAlso[i])).Append("\">")
                        .Append(Encode(seeAlso[i].Title)).Append("</a>");
                }
                else
                {
                    html.Append("<span class=\"away\">").Append(Encode(seeAlso[i].Title))
                        .Append(" <span class=\"where\">(")
                        .Append(Encode(page.Where(seeAlso[i])))
                        .Append(")</span></span>");
                }
            }
            html.Append("</p>\n");
        }
        html.Append("</article>\n");
    }

    /// <summary>
    /// Renders a run of inline pieces, each HTML-encoded, wrapping each in the element for its
    /// kind; kinds without a case are written as bare text.
    /// </summary>
    private static void AppendInlines(StringBuilder html, Page page, IReadOnlyList<GuideInline> inlines)
    {
        foreach (GuideInline inline in inlines)
        {
            // The encoded text serves every kind except workbook and code, which go through
            // AppendCode with the raw text, so that text is encoded there, token by token.
            string text = Encode(inline.Text);
            switch (inline.Kind)
            {
                case GuideInlineKind.Label:
                    html.Append("<b class=\"ui\">").Append(text).Append("</b>");
                    break;
                case GuideInlineKind.Workbook:
                case GuideInlineKind.Code:
                    html.Append("<code>");
                    AppendCode(html, inline.Text);
                    html.Append("</code>");
                    break;
                case GuideInlineKind.Key:
                    html.Append("<kbd>").Append(text).Append("</kbd>");
                    break;
                case GuideInlineKind.Emphasis:
                    html.Append("<em>").Append(text).Append("</em>");
                    break;
                case GuideInlineKind.Link:
                    // The link target is resolved through the whole guide, not the page, so a link
                    // can name a topic the page does not hold.
                    GuideTopic? target = page.Guide.Find(inline.Target);
                    // An unresolvable target keeps the link's text but drops the link itself.
                    if (target == null)
                    {
                        html.Append(text);
                    }
                    else if (page.Holds(target))
                    {
                        html.Append("<a href=\"#").Append(Anchor(target)).Append("\">").Append(text)
                            .Append("</a>");
                    }
                    else
                    {
                        // For example, link text "Scenarios" pointing at a topic titled
                        // "Scenarios" that another manual holds gives "Scenarios (in the <that
                        // manual>)"; with link text "this setting" it gives "this setting
                        // (“Scenarios” in the <that manual>)".
                        string where = page.Where(target);
                        // The topic's title is added only when the link's own text does not already name it.
                        bool named = string.Equals(
                            inline.Text.Trim(), target.Title, StringComparison.OrdinalIgnoreCase);
                        html.Append("<span class=\"away\">").Append(text)
                            .Append(" <span class=\"where\">(")
                            .Append(named ? "in " + Encode(where) : "“" + Encode(target.Title) + "” in " + Encode(where))
                            .Append(")</span></span>");
                    }
                    break;
                default:
                    html.Append(text);
                    break;
            }
        }
    }

    /// <summary>
    /// Code is written word by word; a word that holds a hyphen and is at
    /// most 40 characters long is kept from breaking at its hyphens, so a
    /// line break lands between words rather than inside one.
    /// </summary>
    private static void AppendCode(StringBuilder html, string text)
    {
        // Splitting on single spaces keeps empty tokens for runs of spaces, and the join below
        // puts one space back before each token after the first, so the spacing comes out
        // unchanged.
        string[] tokens = text.Split(' ');
        for (int i = 0; i < tokens.Length; i++)
        {
            if (i > 0)
            {
                html.Append(' ');
            }
            // For example, "--max-rows 10" puts "--max-rows" inside a nowrap span and leaves "10"
            // bare; a hyphenated token longer than 40 characters is left free to wrap so it cannot
            // push past the page width.
            if (tokens[i].Contains('-', StringComparison.Ordinal) && tokens[i].Length <= 40)
            {
                html.Append("<span class=\"nw\">").Append(Encode(tokens[i])).Append("</span>");
            }
            else
            {
                html.Append(Encode(tokens[i]));
            }
        }
    }

    /// <summary>
    /// All text passes through WebUtility.HtmlEncode, so characters such as angle brackets and
    /// ampersands in guide content cannot break the markup.
    /// </summary>
    private static string Encode(string text) => WebUtility.HtmlEncode(text);

    /// <param name="Number">the display number a page gives a topic: its
    /// reference in the whole guide, its chapter-and-topic number in a
    /// manual's page</param>
    /// <param name="Holds">whether this page holds a topic, and so links to
    /// it; topics it does not hold are pointed at, by where
    /// <see cref="Where" /> says</param>
    private sealed record Page(UserGuide Guide, Func<GuideTopic, string> Number, Func<GuideTopic, bool> Holds,
        GuideManual? Manual)
    {
        /// <summary>
        /// Where a topic this page does not hold can be found: another manual
        /// that holds its chapter, else the app's user guide.
        /// </summary>
        public string Where(GuideTopic topic)
        {
            // Takes the first manual in UserGuideManuals.All, other than this page's own, that
            // lists the topic's chapter id, compared ordinally; when several do, the order of All
            // decides.
            GuideManual? other = UserGuideManuals.All.FirstOrDefault(
                m => !ReferenceEquals(m, Manual) && m.Chapters.Contains(topic.Chapter.Id, StringComparer.Ordinal));
            if (other != null)
            {
                // The result fits into running text as "the <title>" or "in the <title>", with the
                // title shortened by Short.
                return "the " + Short(other.Title);
            }
            return "the app's user guide";
        }

        private static string Short(string title)
        {
            // Only titles that begin with this exact prefix, trailing space included, are
            // shortened; any other title is returned whole.
            if (!title.StartsWith("SCR Calculator ", StringComparison.Ordinal))
            {
                return title;
            }
            // Drops the prefix and its trailing space, keeping the rest of the title unchanged.
            return title.Substring("SCR Calculator ".Length);
        }
    }
}
