/*
 * Checks that validating the example workbook refuses a bad setting, a missing required sheet, and
 * the goals method without goals. Each refusal is an InputException whose message names the
 * setting or sheet at fault.
 */
using Xunit;
using MimeNo.Bratedor;

namespace MimeNo.Tests.Bratedor;

public sealed class InputTests
{
    [Theory]
    [InlineData("scenario_generator", "monte_carlo", "scenario_generator")]
    [InlineData("copula_tail_df", "1", "copula_tail_df")]
    [InlineData("enabled_methods", "mean_variance,black_box", "enabled_methods")]
    [InlineData("horizon_months", "130", "horizon_months")]
    [InlineData("run_mode", "parallel", "run_mode")]
    [InlineData("spare_setting", "1", "spare_setting")]
    public void ABadSettingIsRefusedByName(string key, string value, string named)
    {
        // Each bad value is laid over the fast settings, so the named setting is the only
        // difference from a workbook that otherwise validates.
        var error = Assert.Throws<InputException>(() => BratedorExample.Input(BratedorExample.With((key, value))));
        Assert.Contains(named, error.Message);
    }

    [Theory]
    [InlineData("Liabilities")]
    [InlineData("Models")]
    [InlineData("Constraints")]
    public void AMissingRequiredSheetIsRefusedByName(string sheet)
    {
        var draft = BratedorExample.Draft();
        var sheets = draft.SnapshotSheets();
        // The sheet is removed from the snapshot's sheet map and written back. The draft's bytes
        // are then validated, so the error comes from validation and not from loading.
        sheets.Remove(sheet);
        draft.ReplaceSheets(sheets);

        var error = Assert.Throws<InputException>(() => StudyService.ValidateSnapshot(draft.SnapshotBytes()));
        Assert.Contains(sheet, error.Message);
    }

    [Fact]
    public void TheGoalsMethodNeedsGoals()
    {
        var error = Assert.Throws<InputException>(() => BratedorExample.Input(BratedorExample.With(("enabled_methods", "goals"))));
        Assert.Contains("Goals", error.Message);
    }
}
