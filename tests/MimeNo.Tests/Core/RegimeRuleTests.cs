using MimeNo.Engine;
using MimeNo.Models;
using Xunit;

namespace MimeNo.Tests.Core;

/// <summary>
/// The rules the regime results rest on: a regime that is switched off gives no result, and an
/// input error in one regime is reported on that regime while the others still calculate.
/// </summary>
public class RegimeRuleTests
{
    [Fact]
    public void ARegimeThatIsOffGivesNoResult()
    {
        var run = SmallRun.Build(x => x.CanadaLicat = true);

        var package = SmallRun.Calculate(run);

        Assert.True(package.Licat.Summary.Calculated);
        Assert.False(package.Summary.SolvencyIiCalculated);
        Assert.Equal(0, package.Summary.TotalScr);
        Assert.Null(package.Summary.EffectiveSolvencyRatio);
        Assert.All(new[] { package.InsuranceCapitalStandard, package.JapanEsr, package.KoreaKics, package.TaiwanIcs }, x => Assert.False(x.Summary.Calculated));
        Assert.Equal(BermudaCalculationStatus.NotCalculated, package.BermudaBscr.Summary.Status);
        Assert.False(package.NaicRiskBasedCapital.Summary.Calculated);
        Assert.False(package.Mct.Summary.Calculated);
        Assert.False(package.Cross.Summary.Calculated);
        Assert.False(package.Lagic.Summary.Calculated);
        Assert.False(package.HkRbc.Summary.Calculated);
        Assert.False(package.SgRbc.Summary.Calculated);
        Assert.False(package.Sst.Summary.Calculated);
        Assert.False(package.Sam.Summary.Calculated);
        Assert.False(package.SandP.Summary.Calculated);
        // The S&P supplement reads a domicile's ratio only from a regime that is on.
        Assert.Equal(package.Licat.Summary.TotalRatio, SolvencyCalculationEngine.DomicileRegulatoryRatio(run, package, "CA")!.Ratio);
        Assert.Null(SolvencyCalculationEngine.DomicileRegulatoryRatio(run, package, "CN"));
        Assert.Null(SolvencyCalculationEngine.DomicileRegulatoryRatio(run, package, "GB"));
    }

    [Fact]
    public void AnInputErrorInOneRegimeIsReportedOnItAndTheOthersStillCalculate()
    {
        var run = SmallRun.Build(x => x.SwissSst = x.CanadaLicat = x.SouthAfricaSam = true);
        run.Sst.Settings.SstCurrency = "XYZ";

        var package = SmallRun.Calculate(run);

        Assert.False(package.Sst.Summary.Calculated);
        Assert.Equal(CanadaCalculationStatus.Failed, package.Sst.Summary.Status);
        Assert.Contains(package.Sst.CoverageIssues, x => x.Severity == "Error" && x.Message.Contains("XYZ", StringComparison.Ordinal));
        Assert.True(package.Licat.Summary.Calculated);
        Assert.True(package.Sam.Summary.Calculated);
    }
}
