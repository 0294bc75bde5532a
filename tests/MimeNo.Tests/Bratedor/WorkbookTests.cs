/*
 * Checks the workbook reader and writer and the input draft. Cells of each kind must read back as
 * written, with dates as OLE automation numbers and NaN as "#N/A". The default read refuses a
 * formula and names its cell. A draft with a changed setting, once saved and reloaded, must keep
 * the value and the dropdown choices and still pass validation.
 */
using Xunit;
using MimeNo.Bratedor;

namespace MimeNo.Tests.Bratedor;

public sealed class WorkbookTests
{
    [Fact]
    public void CellsRoundTripAndInputFormulasAreRefused()
    {
        var day = new DateTime(2024, 12, 31);
        var bytes = ExcelWorkbook.WriteBytes([
            new SheetData("Data", [["text", "number", "flag", "date", "formula", "missing"], ["a & <b>", 0.1 + 0.2, true, day, new FormulaCell("B2*2", 0.6), double.NaN]]),
            new SheetData("Sparse", [["x"], [], [null!, 3.0]])]);

        // validateProvenance: false lets the formula through here, and the default read below
        // refuses it.
        var sheets = ExcelWorkbook.ReadBytes(bytes, validateProvenance: false);

        Assert.Equal(["Data", "Sparse"], sheets.Keys);
        // Text with & and < comes back unchanged, and 0.1 + 0.2 must match exactly.
        Assert.Equal(new object[] { "a & <b>", 0.1 + 0.2, true, day.ToOADate(), new FormulaCell("B2*2", 0.6), "#N/A" }, sheets["Data"].Rows[1]);
        Assert.Equal(new object?[] { null, 3.0 }, sheets["Sparse"].Rows[2]);
        // An empty row is kept rather than dropped, so later row indexes hold, and a leading null
        // keeps its place.
        Assert.Empty(sheets["Sparse"].Rows[1]);
        var error = Assert.Throws<InputException>(() => ExcelWorkbook.ReadBytes(bytes));
        Assert.Contains("Data!E2", error.Message);
        // Indexes are zero-based: 25 is Z, 26 starts AA, 701 is ZZ and 702 starts the three-letter
        // names.
        Assert.Equal(["A", "Z", "AA", "AZ", "BA", "ZZ", "AAA"], new[] { 0, 25, 26, 51, 52, 701, 702 }.Select(ExcelWorkbook.ColumnName));
    }

    [Fact]
    public void AnEditedDraftSavesWithItsListsAndReloads()
    {
        var path = Path.Combine(Path.GetTempPath(), $"bratedor-draft-{Guid.NewGuid():N}.xlsx");
        try
        {
            var draft = BratedorExample.Draft(new Dictionary<string, string> { ["scenario_generator"] = "student_copula" });
            var snapshot = draft.SnapshotBytes();
            draft.SaveSnapshot(path, snapshot);

            var reloaded = InputWorkbookDraft.Load(path);
            // A freshly loaded draft is not dirty, even though it was saved from an edited one.
            Assert.False(reloaded.Dirty);
            var settings = reloaded.Sheet("Settings").Rows;
            Assert.Equal("student_copula", settings.Single(r => Equals(r[0], "scenario_generator"))[1]);
            // Choices reads the allowed values for column 1 of that Settings row, so the saved
            // file must keep its list.
            Assert.Contains("neural_vae", reloaded.Choices("Settings", settings.FindIndex(r => Equals(r[0], "scenario_generator")), 1));
            Assert.Equal("student_copula", StudyService.ValidateSnapshot(File.ReadAllBytes(path)).Settings.Text("scenario_generator"));
        }
        finally { File.Delete(path); }
    }
}
