using ClosedXML.Excel;
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Tests.Core;
using Xunit;

namespace MimeNo.Tests.Licensing;

/// <summary>The Learning licence's limits, through the core's calculation gate.</summary>
public class LicenceGateTests
{
    [Fact]
    public void UnderLearningARunOverOneHundredPositionsIsRefusedByTheCalculationGate()
    {
        LicenceContext.Set(Licence.Learning);
        var run = new RunModel();
        for (int i = 0; i <= Licence.LearningMaxPositions; i++)
            run.Assets.Add(new AssetInput { Id = $"A{i}", MarketValue = 100 });

        var refused = Assert.Throws<CalculationRefusedException>(() => new SolvencyCalculationEngine().Calculate(run));

        Assert.Contains($"at most {Licence.LearningMaxPositions} positions", refused.Message);
    }

    [Fact]
    public void UnderLearningARunWithinTheLimitCalculatesWithTheStampOnItsResultsAndWorkbook()
    {
        LicenceContext.Set(Licence.Learning);
        var run = SmallRun.Build(_ => { });
        var session = CalculationSession.FromRun(run);

        session.Calculate();

        Assert.Equal(Licence.LearningStamp, session.ResultSet().Licence.Stamp);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            session.ExportResultsWorkbook(path);
            using var book = new XLWorkbook(path);
            Assert.Equal(Licence.LearningStamp, book.CustomProperty(OutputStamp.PropertyName).GetValue<string>());
        }
        finally
        {
            File.Delete(path);
        }
    }
}
