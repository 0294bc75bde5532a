using System.Globalization;
using MimeNo.Automation;
using MimeNo.Models;
using MimeNo.Services;

// A script over the Automation library: open a workbook or a saved run, read each switched-on
// regime's ratio and requirement, explain one item, and write the results folder, the results
// workbook and the run beside the input.
//   dotnet run --project examples/AutomationExample -- <workbook or saved run>
// Without an argument it writes the all-regimes example workbook to the temporary folder and uses that.
try
{
    string input = args.Length > 0
        ? args[0]
        : ExampleWorkbooks.Write(ExampleWorkbooks.All.First(w => w.Id == "AllRegimes"),
            Path.Combine(Path.GetTempPath(), "MimeNo-AutomationExample"), overwrite: true);
    Console.WriteLine($"Input: {input}");

    // Opening calculates: the workbook's regimes, or the saved run's, as they stand.
    var session = CalculationSession.Open(input);
    foreach (string note in session.Notes)
        Console.WriteLine($"Note: {note}");

    var results = session.ResultSet();
    Console.WriteLine($"{results.Identity.RunName}, {results.Identity.ValuationDate}, {results.Identity.ReportingCurrency}, scenario {results.Identity.Scenario}");
    foreach (var regime in results.Regimes.Where(r => r.On))
    {
        string figures = regime.Calculated
            ? $"ratio {Show(regime.Ratio, "P1")}, requirement {Show(regime.Requirement, "N0")} ({regime.RequirementName})"
            : $"not calculated{(regime.Failure is null ? "" : ": " + regime.Failure)}";
        Console.WriteLine($"  {regime.Name,-28} {figures}");
    }

    // One item explained: the first asset, or the first liability of a book without assets.
    var (kind, ids) = session.ItemIds(LineItemKind.Asset) is { Count: > 0 } assets
        ? (LineItemKind.Asset, assets)
        : (LineItemKind.Liability, session.ItemIds(LineItemKind.Liability));
    if (ids.Count > 0)
    {
        Console.WriteLine();
        Console.WriteLine(session.ExplainText(kind, ids[0]));
    }

    string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(input))!, Path.GetFileNameWithoutExtension(input) + "-results");
    IReadOnlyList<string> written = session.WriteResults(folder);
    string workbook = Path.Combine(folder, "results.xlsx");
    session.ExportResultsWorkbook(workbook);
    string saved = Path.Combine(folder, "run.json");
    session.SaveRun(saved);
    Console.WriteLine();
    Console.WriteLine($"Results folder: {folder} ({written.Count} files)");
    Console.WriteLine($"Results workbook: {workbook}");
    Console.WriteLine($"Saved run: {saved}");
    return 0;
}
catch (WorkbookCheckException ex)
{
    Console.Error.WriteLine(ex.Message);
    return 2;
}
catch (Exception ex) when (ex is IOException or InvalidOperationException or InvalidDataException or ArgumentException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(ex.Message);
    return 1;
}

static string Show(double? value, string format) =>
    value?.ToString(format, CultureInfo.InvariantCulture) ?? "—";
