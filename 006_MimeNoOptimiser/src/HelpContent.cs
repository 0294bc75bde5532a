/*
 * Loads an embedded XML user guide as help topics and filters them by search words. Load chooses a
 * language-specific resource or the default guide and passes its stream to Parse, which validates
 * the topics. Search keeps the topics whose title and text contain every word.
 */
using System.Reflection;
using System.Xml.Linq;

namespace MimeNo.Optimiser;

public sealed record HelpTopic(string Id, string Title, XElement Content)
{
    /// <summary>
    /// Rebuilt on each access from the title and all text nodes under the topic element.
    /// </summary>
    public string SearchText => Title + " " + string.Join(" ",
        Content.DescendantNodes().OfType<XText>().Select(t => t.Value));
}

public static class HelpContent
{
    public static IReadOnlyList<HelpTopic> Load(string? language = null)
    {
        var assembly = typeof(HelpContent).Assembly;
        // A null, empty or "en" language skips the localized lookup; "de" tries UserGuide.de.xml,
        // then the default guide, and otherwise throws.
        using var stream =
            (string.IsNullOrEmpty(language) || language == "en"
                ? null
                : assembly.GetManifestResourceStream(
                    $"MimeNo.Optimiser.Help.UserGuide.{language}.xml"))
            ?? assembly.GetManifestResourceStream(
                   "MimeNo.Optimiser.Help.UserGuide.xml")
            ?? throw new InvalidDataException("The embedded user guide is missing.");
        return Parse(stream);
    }

    public static IReadOnlyList<HelpTopic> Parse(Stream stream)
    {
        var root = XDocument.Load(stream).Root;
        var topics = root?.Elements("topic").Select(t => new HelpTopic(
            (string?)t.Attribute("id") ?? "",
            (string?)t.Attribute("title") ?? "",
            t)).ToArray()
            ?? throw new InvalidDataException("The user guide has no topics.");
        // Rejects an empty guide, any id or title that is missing (defaulted to "" above), and
        // duplicate ids.
        if (topics.Length == 0 || topics.Any(t => t.Id == "" || t.Title == "") ||
            topics.Select(t => t.Id).Distinct().Count() != topics.Length)
        {
            throw new InvalidDataException("User guide topics require unique IDs and titles.");
        }
        return topics;
    }

    public static IEnumerable<HelpTopic> Search(
        IEnumerable<HelpTopic> topics, string search)
    {
        // An all-blank search leaves no words, so All is true and every topic matches.
        var words = search.Split(' ',
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return topics.Where(t => words.All(
            w => t.SearchText.Contains(w, StringComparison.OrdinalIgnoreCase)));
    }
}
