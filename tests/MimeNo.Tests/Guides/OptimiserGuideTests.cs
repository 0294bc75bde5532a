/*
 * Loads the embedded English help topics and checks that a known topic is present, that a search
 * finds a topic, and that a search for nonsense finds nothing.
 */
using Xunit;
using MimeNo.Optimiser;

namespace MimeNo.Tests.Guides;

public sealed class OptimiserGuideTests
{
    [Fact]
    public void TheEmbeddedGuideLoadsWithTheTopicTheDesktopOpensAndSearchFindsATopic()
    {
        var topics = HelpContent.Load("en");

        Assert.Contains(topics, t => t.Id == "constraint-builder");
        // Searching for "fill-matrices" must find the "worker" topic.
        Assert.Contains(HelpContent.Search(topics, "fill-matrices"), t => t.Id == "worker");
        Assert.Empty(HelpContent.Search(topics, "zzyzx"));
    }
}
