using MimeNo.Localization;
using Xunit;

namespace MimeNo.Tests.Core;

/// <summary>
/// The interface languages' catalogs embedded in the core, read through the localizer as the
/// desktop reads them once a language is chosen. Alone in its collection, since the current
/// language is shared by the workbook exports of the other tests.
/// </summary>
[CollectionDefinition(nameof(LocalizationTests), DisableParallelization = true)]
[Collection(nameof(LocalizationTests))]
public class LocalizationTests
{
    [Fact]
    public void AChosenLanguageTranslatesTheMainWindowAndKeepsATemplatesHole()
    {
        Assert.Equal(Localizer.Languages.Skip(1).Select(x => x.Code), Localizer.EmbeddedLanguages());
        try
        {
            Localizer.Current = "de";

            // The first tab's header in MainWindow.xaml, and the main window's dialog title made
            // from the template "Run and save {0} enabled projection scenario(s)".
            Assert.Equal("Übersicht", Localizer.Translate("Overview"));
            Assert.Equal("3 aktivierte(s) Projektionsszenario(s) ausführen und speichern", Localizer.Translate("Run and save 3 enabled projection scenario(s)"));
        }
        finally
        {
            Localizer.Current = Localizer.English;
        }
    }
}
