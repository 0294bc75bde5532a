/*
 * Runs the example study and checks its validated input, its policies and its results workbook.
 * The ExampleStudy class fixture runs one fast study, which the StudyTests tests share; the
 * minimum variance test runs its own single-method study. Each policy's weights must sum to 1 and
 * stay within the asset and group limits, with finite validation metrics for each model. The saved
 * workbook must read back with the expected sheets and a formula cell.
 */
using Xunit;
using MimeNo.Bratedor;

namespace MimeNo.Tests.Bratedor;

/// <summary>One small study on the example workbook, shared by the tests that read its result.</summary>
public sealed class ExampleStudy
{
    /// <summary>
    /// The study runs when xUnit builds the fixture, before the first test in the class that uses
    /// it.
    /// </summary>
    public StudyResult Result { get; } = StudyService.Run(BratedorExample.Input(BratedorExample.Fast));
}

public sealed class StudyTests(ExampleStudy study) : IClassFixture<ExampleStudy>
{
    [Fact]
    public void TheExampleWorkbookValidates()
    {
        var input = StudyService.Validate(BratedorExample.FilePath);

        Assert.Equal(["cash", "government", "credit", "equity"], input.Assets.Select(a => a.Id));
        Assert.Equal(2, input.Models.Length);
        Assert.True(input.Factors.GetLength(0) >= 60);
    }

    [Fact]
    public void AStudyReturnsFeasibleAllocationsWithinTheMandate()
    {
        var result = study.Result;
        var assets = result.Input.Assets;
        // Single also asserts that the example has exactly one group limit.
        var group = result.Input.GroupLimits.Single();

        Assert.Contains(result.Policies, p => p.Policy.Method == "static_policy_search");
        foreach (var policy in result.Policies)
        {
            var w = policy.Policy.Weights;
            Assert.Equal(1, w.Sum(), 7);
            Assert.True(policy.Policy.TrainingFeasible, policy.Policy.Name);
            for (int a = 0; a < assets.Length; a++)
                Assert.InRange(w[a], assets[a].Minimum - 1e-6, assets[a].Maximum + 1e-6);
            Assert.InRange(Maths.Dot(group.Coefficients, w), group.Minimum - 1e-6, group.Maximum + 1e-6);
            Assert.Equal(result.Input.Models.Length, policy.Validation.Metrics.Length);
            foreach (var metric in policy.Validation.Metrics)
            {
                Assert.True(double.IsFinite(metric.MeanRealSurplus) && double.IsFinite(metric.PeakDeficitCvar), policy.Policy.Name);
                // The ! asserts that every model's metric carries a funding probability.
                Assert.InRange(metric.FundingProbability!.Value, 0, 1);
            }
        }
        // The one-year proxies are solved by HiGHS, loaded through the library's own resolver.
        var proxies = result.Policies.Where(p => p.Policy.Method is "mean_variance" or "mean_cvar").ToArray();
        Assert.NotEmpty(proxies);
        Assert.All(proxies, p => Assert.Contains("exact solution", p.Policy.Status));
    }

    [Fact]
    public void AMinimumVarianceStudyIsSolvedExactly()
    {
        var result = StudyService.Run(BratedorExample.Input(BratedorExample.With(("run_mode", "single"), ("selected_method", "minimum_variance"))));

        // HiGHS comes with the Bratedor project's own output; without it the method falls back to a projected search.
        Assert.Contains("exact solution", result.Policies.Single(p => p.Policy.Method == "minimum_variance").Policy.Status);
    }

    [Fact]
    public void TheResultsWorkbookReadsBack()
    {
        // A fresh GUID name keeps concurrent runs from clashing, and the finally deletes the file
        // even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), $"bratedor-results-{Guid.NewGuid():N}.xlsx");
        try
        {
            StudyService.Save(study.Result, path, BratedorExample.FilePath, "Learning licence");
            var sheets = ExcelWorkbook.ReadBytes(File.ReadAllBytes(path), validateProvenance: false);

            Assert.Equal(StudyService.OutputSheets(study.Result).Select(s => s.Name), sheets.Keys);
            // One header row plus one row per policy and asset: 5 policies over 4 assets give 21
            // rows.
            Assert.Equal(study.Result.Policies.Length * study.Result.Input.Assets.Length + 1, sheets["Allocations"].Rows.Count);
            var ratio = Assert.IsType<FormulaCell>(sheets["Summary"].Rows.Single(r => Equals(r[0], "Initial funding ratio"))[1]);
            // The ratio is saved as a formula over Summary cells B7 and B8, not as a fixed number.
            Assert.Equal("B7/B8", ratio.Formula);
            Assert.Equal(sheets["Input_Assets"].Rows.Count, study.Result.Input.SourceSheets["Assets"].Rows.Count);
            // Saving the results over the input workbook's own path is refused.
            Assert.Throws<InputException>(() => StudyService.Save(study.Result, BratedorExample.FilePath, BratedorExample.FilePath));
        }
        finally { File.Delete(path); }
    }
}
