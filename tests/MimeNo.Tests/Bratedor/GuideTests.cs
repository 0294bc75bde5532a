/*
 * Checks the English guide topics: their ids are unique, each method topic has content, and help
 * search finds topics by text. Also checks that the example workbook's Guide sheet lists every
 * topic title and the market data legend.
 */
using Xunit;
using MimeNo.Bratedor;
using MimeNo.Optimiser;

namespace MimeNo.Tests.Bratedor;

public sealed class GuideTests
{
    [Fact]
    public void TheGuideHasTheTopicsTheDesktopOpensAndSearchFindsThem()
    {
        var topics = BratedorResources.GuideTopics("en").Select(t => new HelpTopic(t.Id, t.Title, t.Content)).ToArray();

        // Counting distinct ids against all topics fails on any duplicate id.
        Assert.Equal(topics.Length, topics.Select(t => t.Id).Distinct().Count());
        foreach (var id in new[] { "methods", "method-simulation", "method-mean-variance", "method-mean-cvar", "method-utility-goals",
                     "method-robust", "method-diversification", "method-lifecycle", "method-adaptive", "method-rl" })
            Assert.Contains(topics, t => t.Id == id && t.Content.Elements().Any());
        // A multi-word query and a setting name each find their topic, while a query matching
        // nothing gives an empty result.
        Assert.Contains(HelpContent.Search(topics, "glidepath stage"), t => t.Id == "method-lifecycle");
        Assert.Contains(HelpContent.Search(topics, "copula_tail_df"), t => t.Id == "scenarios");
        Assert.Empty(HelpContent.Search(topics, "zzyzx"));
    }

    [Fact]
    public void TheExampleGuideSheetCarriesTheGuide()
    {
        var guide = InputWorkbookDraft.Load(BratedorExample.FilePath).Sheet("Guide").Rows;

        foreach (var topic in BratedorResources.GuideTopics("en"))
            Assert.Contains(guide, row => Equals(row[0], topic.Title));
        Assert.Contains(guide, row => Equals(row[0], BratedorMarketData.LegendLabel));
    }
}
