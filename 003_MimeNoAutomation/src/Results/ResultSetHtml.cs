using System.Globalization;
using System.Net;
using System.Text;

namespace MimeNo.Automation.Results;

/// <summary>
/// A print-ready report of a result set, as plain HTML — no template, no bundled
/// CSS framework, no external reference of any kind (so it produces the same bytes
/// on every machine and in tests).
///
/// It is a <i>presentation</i> of a finished <see cref="ResultSet"/> and nothing
/// more: it calls no model, recomputes nothing, and reads nothing back. The same
/// tables the user took the values from are the ones the numbers below are read from.
/// </summary>
public static class ResultSetHtml
{
    /// <summary>Everything the report needs, and nothing that needs the network.</summary>
    private const string Css =
        ":root { color-scheme: light dark; --bg: #ffffff; --fg: #1d1d1f; --muted: #5f6368; --line: #dadce0; --head: #f4f5f7; --accent: #1a73e8; --warn: #b06000; --err: #c5221f; --demo-bg: #fff4e5; }\n" +
        "@media (prefers-color-scheme: dark) { :root { --bg: #1b1c1e; --fg: #e8eaed; --muted: #9aa0a6; --line: #3c4043; --head: #26282b; --accent: #8ab4f8; --warn: #fdd663; --err: #f28b82; --demo-bg: #3a2e14; } }\n" +
        "* { box-sizing: border-box; }\n" +
        "body { margin: 0; background: var(--bg); color: var(--fg); font: 15px/1.45 \"Segoe UI\", system-ui, -apple-system, sans-serif; }\n" +
        "main { max-width: 1100px; margin: 0 auto; padding: 24px 16px 48px; }\n" +
        ".eyebrow { margin: 0; color: var(--muted); font-size: 13px; text-transform: uppercase; letter-spacing: .06em; }\n" +
        "h1 { margin: 4px 0 16px; font-size: 26px; }\n" +
        "h2 { margin: 32px 0 8px; font-size: 18px; }\n" +
        ".identity { display: grid; grid-template-columns: repeat(auto-fill, minmax(230px, 1fr)); gap: 8px 24px; margin: 0; }\n" +
        ".identity div { min-width: 0; }\n" +
        "dt { color: var(--muted); font-size: 12px; }\n" +
        "dd { margin: 0; overflow-wrap: anywhere; }\n" +
        "code { font: 12px ui-monospace, Consolas, monospace; }\n" +
        ".demo { background: var(--demo-bg); border-left: 4px solid var(--warn); padding: 8px 12px; font-weight: 600; }\n" +
        ".licence-stamp { margin: 0 0 16px; background: var(--demo-bg); border-left: 4px solid var(--warn); padding: 8px 12px; font-weight: 600; }\n" +
        "table { width: 100%; border-collapse: collapse; }\n" +
        "th, td { text-align: left; padding: 6px 8px; border-bottom: 1px solid var(--line); vertical-align: top; }\n" +
        "thead th { background: var(--head); font-size: 13px; color: var(--muted); }\n" +
        ".n { text-align: right; font-variant-numeric: tabular-nums; white-space: nowrap; }\n" +
        ".sub { display: block; color: var(--muted); font-size: 12px; font-weight: normal; white-space: normal; }\n" +
        ".id { display: block; color: var(--muted); font: 12px ui-monospace, Consolas, monospace; font-weight: normal; }\n" +
        ".regimes th[scope=row] { min-width: 10em; }\n" +
        ".bar { display: block; height: 4px; margin-top: 4px; background: var(--line); border-radius: 2px; }\n" +
        ".bar span { display: block; height: 4px; background: var(--accent); border-radius: 2px; }\n" +
        ".blank { color: var(--muted); }\n" +
        ".breakdown { max-width: 640px; }\n" +
        ".note { color: var(--muted); font-size: 13px; }\n" +
        "tr.error td:first-child { color: var(--err); font-weight: 600; }\n" +
        "tr.warning td:first-child { color: var(--warn); font-weight: 600; }\n" +
        "footer { margin-top: 40px; color: var(--muted); font-size: 12px; }\n" +
        "@media (max-width: 640px) { .regimes thead { display: none; } .regimes tr { display: block; padding: 8px 0; border-bottom: 1px solid var(--line); } .regimes th, .regimes td { display: block; border: 0; padding: 2px 0; text-align: left; } }\n" +
        "@media print { body { background: #fff; color: #000; } main { max-width: none; } }\n";

    /// <summary>
    /// The sum-of-the-components breakdown shown under the Solvency II regime, in its
    /// order of presentation.
    /// </summary>
    private static readonly (string Label, string Column)[] SolvencyIiBreakdown =
        [
            ("Market risk",                            "MarketScr"),
            ("Counterparty default risk",              "CounterpartyScr"),
            ("Life underwriting risk",                 "LifeUwScr"),
            ("Health underwriting risk",               "HealthUwScr"),
            ("Non-life underwriting risk",             "NonLifeUwScr"),
            ("Basic SCR",                              "BasicScr"),
            ("Operational risk",                       "OperationalRisk"),
            ("Loss absorbency of technical provisions", "LacTp"),
            ("Loss absorbency of deferred taxes",      "LacDt"),
            ("SCR",                                    "TotalScr"),
        ];

    /// <summary>
    /// Every figure on the page is formatted with the invariant culture, so the report reads the
    /// same whatever the machine's regional settings are.
    /// </summary>
    private static readonly CultureInfo Display = CultureInfo.InvariantCulture;

    /// <summary>
    /// The long-table columns a breakdown is read from, in order of preference. They
    /// are one line per component, one amount per line — which is what makes this a
    /// presentation of a table rather than a second calculation.
    /// </summary>
    private static readonly string[] LabelColumns = ["Label", "Component", "Module", "Key", "ComponentId"];
    /// <summary>
    /// Only the first matching name is used. For example, a table with both Label and Key columns
    /// takes Label, and one with both Amount and ExpectedShortfall takes Amount.
    /// </summary>
    private static readonly string[] AmountColumns = ["Amount", "ExpectedShortfall"];

    /// <summary>Writes the report to <paramref name="path"/>.</summary>
    public static void Write(ResultSet results, string path)
    {
        // A blank path is rejected before any folder is created.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var full = Path.GetFullPath(path);
        var folder = Path.GetDirectoryName(full);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // UTF-8 without a byte-order mark, so the file's bytes match what Render returns once they
        // are encoded.
        File.WriteAllText(path, Render(results), new UTF8Encoding(false));
    }

    /// <summary>Renders the report to a string (the same bytes <see cref="Write"/> writes).</summary>
    public static string Render(ResultSet results)
    {
        ArgumentNullException.ThrowIfNull(results);
        var identity = results.Identity;
        var html = new StringBuilder(32 * 1024);
        // A blank run name falls back to a fixed title, so the page always has a title and a
        // heading.
        var title = string.IsNullOrWhiteSpace(identity.RunName) ? "SCR Calculator results" : identity.RunName;

        html.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n<meta charset=\"utf-8\">\n")
            .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n")
            .Append("<title>").Append(E(title)).Append(" — results</title>\n<style>\n")
            .Append(Css).Append("</style>\n</head>\n<body>\n<main>\n");

        // Outside the <header> so a stamped preview is the first thing the screen
        // reader announces, and the first thing the page shows.
        html.Append(Licensing.LicenceStamp.HtmlBanner(results.Licence?.Stamp));

        // The format version goes into the eyebrow line so a printed page says which results
        // format it came from.
        html.Append("<header>\n<p class=\"eyebrow\">SCR Calculator · results format ").Append(E(results.FormatVersion)).Append("</p>\n")
            .Append("<h1>").Append(E(title)).Append("</h1>\n<dl class=\"identity\">\n");
        Field(html, "Valuation date", identity.ValuationDate);
        Field(html, "Reporting currency", identity.ReportingCurrency);
        // When a key-rate bucket is set it is joined to the scenario, for example "Up / 10".
        Field(html, "Scenario", identity.KeyRateBucket == null ? identity.Scenario : identity.Scenario + " / " + identity.KeyRateBucket);
        // Only the Input field is always written, because its value is never blank. Every other
        // field is dropped by Field when it is blank.
        Field(html, "Input", identity.Source.File == null ? "Built in code" : identity.Source.File + (identity.Source.Edited ? " (edited after it was opened)" : string.Empty));
        if (identity.Source.Sha256 != null)
        {
            Field(html, "SHA-256", identity.Source.Sha256, code: true);
        }
        // The duration is shown in seconds to one decimal, so 12345 ms reads as "12.3 s".
        Field(html, "Calculated", identity.CalculatedAtUtc.ToString("yyyy-MM-dd HH:mm 'UTC'", Display)
            + " in " + (identity.DurationMs / 1000.0).ToString("0.0", Display) + " s");
        Field(html, "App", identity.App + " " + identity.AppVersion);
        if (identity.Seeds.Count > 0)
        {
            // Seeds are listed in dictionary order as "name value" pairs separated by commas.
            Field(html, "Seeds", string.Join(", ", identity.Seeds.Select(s => s.Key + " " + s.Value.ToString(Display))));
        }
        html.Append("</dl>\n");
        html.Append("</header>\n");

        // The regimes the user asked for, one line each
        var regimes = results.Regimes.Where(r => r.On).ToList();
        html.Append("<section>\n<h2>Regimes</h2>\n");
        // An empty regime list still gets its section and a sentence, so the page never omits the
        // heading.
        if (regimes.Count == 0)
        {
            html.Append("<p>No regime is switched on.</p>\n");
        }
        else
        {
            html.Append("<table class=\"regimes\">\n<thead><tr><th>Regime</th><th class=\"n\">Requirement</th><th class=\"n\">Capital</th><th class=\"n\">Ratio</th><th>Level</th><th>Status</th></tr></thead>\n<tbody>\n");
            foreach (var r in regimes)
            {
                // Each figure comes with the name of the column it was read from.
                html.Append("<tr><th scope=\"row\">").Append(E(r.Name)).Append("<span class=\"id\">").Append(E(r.Id)).Append("</span></th>");
                html.Append("<td class=\"n\">").Append(Amount(r.Requirement)).Append("<span class=\"sub\">").Append(E(r.RequirementName)).Append("</span></td>");
                html.Append("<td class=\"n\">").Append(Amount(r.Capital)).Append("<span class=\"sub\">").Append(E(r.CapitalName)).Append("</span></td>");
                // Capital over requirement, drawn as a bar against a fixed maximum of 3.0.
                html.Append("<td class=\"n\">").Append(Ratio(r.Ratio));
                // No bar is drawn for a missing ratio. The cell keeps only the blank dash, so a
                // blank ratio never looks like zero.
                if (r.Ratio is { } cover)
                {
                    // The width is clamped to 0–100%. A ratio of 1.5 draws 50%, and anything at
                    // 3.0 or above draws a full bar.
                    html.Append("<span class=\"bar\"><span style=\"width:")
                        .Append(Math.Clamp(cover / 3.0 * 100.0, 0, 100).ToString("0.#", Display))
                        .Append("%\"></span></span>");
                }
                // A regime with no level shows "Not calculated" only when it failed, and a failure
                // message replaces the status.
                html.Append("</td><td>").Append(E(r.Level ?? (r.Failure == null ? string.Empty : "Not calculated")))
                    .Append("</td><td>").Append(E(r.Failure ?? r.Status ?? string.Empty)).Append("</td></tr>\n");
            }
            html.Append("</tbody>\n</table>\n<p class=\"note\">A blank figure was not calculated; it is never zero. Ratios are capital ÷ requirement.</p>\n");
        }
        html.Append("</section>\n");

        // Each calculated regime's own breakdown — the same components results.json has
        foreach (var r in regimes.Where(r => r.Calculated))
        {
            // Only regimes that are both switched on and calculated get a breakdown. Failed ones
            // appear only in the regimes table.
            var components = Breakdown(results, r.Id);
            var notes = r.Notes;
            // A regime that ran and produced nothing to break down, and had nothing to say
            // about it, stays absent from the section.
            if (components.Count == 0 && notes.Count == 0)
            {
                continue;
            }
            html.Append("<section>\n<h2>").Append(E(r.Name)).Append("</h2>\n");
            if (components.Count > 0)
            {
                html.Append("<table class=\"breakdown\">\n<tbody>\n");
                foreach (var (label, amount) in components)
                {
                    html.Append("<tr><th scope=\"row\">").Append(E(label)).Append("</th><td class=\"n\">").Append(Amount(amount)).Append("</td></tr>\n");
                }
                html.Append("</tbody>\n</table>\n");
            }
            foreach (var note in notes)
            {
                html.Append("<p class=\"note\">").Append(E(note)).Append("</p>\n");
            }
            html.Append("</section>\n");
        }

        // Checks — counted in full, but a report of thousands of rows is not a report
        var errors = results.Checks.Count(c => c.Severity == "Error");
        // Any severity other than Error or Warning is counted as a note.
        var warnings = results.Checks.Count(c => c.Severity == "Warning");
        html.Append("<section>\n<h2>Checks</h2>\n<p>")
            .Append(errors.ToString(Display)).Append(errors == 1 ? " error, " : " errors, ")
            .Append(warnings.ToString(Display)).Append(warnings == 1 ? " warning, " : " warnings, ")
            .Append((results.Checks.Count - errors - warnings).ToString(Display)).Append(" notes.</p>\n");
        // The table is capped at 200 rows, but the counts above always cover every check.
        const int Max = 200;
        // Errors and warnings are listed in their original order, not sorted by severity.
        var shown = results.Checks.Where(c => c.Severity is "Error" or "Warning").Take(Max).ToList();
        if (shown.Count > 0)
        {
            html.Append("<table class=\"checks\">\n<thead><tr><th>Severity</th><th>Where</th><th>Message</th></tr></thead>\n<tbody>\n");
            foreach (var c in shown)
            {
                // Sheet and location are joined with a space, and blank parts are skipped, so a
                // check with neither shows an empty cell.
                var where = string.Join(" ", new[] { c.Sheet, c.Location }.Where(x => !string.IsNullOrWhiteSpace(x)));
                html.Append("<tr class=\"").Append(c.Severity == "Error" ? "error" : "warning").Append("\"><td>").Append(E(c.Severity))
                    .Append("</td><td>").Append(E(where)).Append("</td><td>").Append(E(c.Message));
                if (!string.IsNullOrWhiteSpace(c.SuggestedAction))
                {
                    html.Append("<span class=\"sub\">").Append(E(c.SuggestedAction)).Append("</span>");
                }
                html.Append("</td></tr>\n");
            }
            html.Append("</tbody>\n</table>\n");
            // The truncation note appears only when errors and warnings together exceed what was
            // listed, that is, when more than 200 exist.
            if (errors + warnings > shown.Count)
            {
                html.Append("<p class=\"note\">The first ").Append(Max).Append(" are listed; checks.csv has them all.</p>\n");
            }
        }
        html.Append("</section>\n");

        html.Append("<footer>Written by ").Append(E(identity.App)).Append(' ').Append(E(identity.AppVersion))
            .Append(" from the same results as results.json and the CSV tables.</footer>\n");
        html.Append("</main>\n</body>\n</html>\n");
        return html.ToString();
    }

    /// <summary>
    /// A regime's own components and their amounts, read from a table the regime wrote
    /// — one line per component, one amount per line — so the page shows what the run
    /// produced rather than rearranging it. Empty for a regime whose result is the one
    /// headline figure alone.
    /// </summary>
    internal static List<(string Label, double? Amount)> Breakdown(ResultSet results, string regime)
    {
        // Unknown regimes and regimes without a usable table return an empty list, so the caller
        // leaves the section out.
        var rows = new List<(string, double?)>();
        if (regime == "alvirio")
        {
            // Its rollup table is one line: every figure is a column.
            var summary = results.Table("alvirio.summary");
            // The breakdown is read from the first row only, since the summary table is one line.
            if (summary == null || summary.Rows.Count == 0)
            {
                return rows;
            }
            foreach (var (label, column) in SolvencyIiBreakdown)
            {
                // Components whose column is absent are left out entirely, while a present column
                // with a non-numeric cell shows as blank.
                if (summary.ColumnIndex(column) >= 0)
                {
                    // The as-cast turns any non-double cell into null, so it renders as a dash
                    // rather than a number.
                    rows.Add((label, summary.Cell(0, column) as double?));
                }
            }
            return rows;
        }

        // A regime's own table, read the one way the write path writes it.
        foreach (var name in new[] { regime + ".modules", regime + ".components" })
        {
            var table = results.Table(name);
            if (table is null || table.Rows.Count == 0)
            {
                continue;
            }
            // The result is -1 when no preferred column exists. The table is then skipped and the
            // next candidate is tried.
            var label = LabelColumns.Select(table.ColumnIndex).FirstOrDefault(i => i >= 0, -1);
            var amount = AmountColumns.Select(table.ColumnIndex).FirstOrDefault(i => i >= 0, -1);
            // A table missing either a label or an amount column is skipped, not partly shown.
            if (label < 0 || amount < 0)
            {
                continue;
            }
            foreach (var row in table.Rows)
            {
                // A null label becomes an empty string so the row still renders. A non-double
                // amount renders blank.
                rows.Add((Convert.ToString(row[label], Display) ?? string.Empty, row[amount] as double?));
            }
            // The modules table wins over components. Once one table yields rows the other is
            // never read.
            return rows;
        }
        return rows;
    }

    /// <summary>
    /// Blank values are dropped, so optional identity fields never leave an empty entry.
    /// </summary>
    private static void Field(StringBuilder html, string name, string value, bool code = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        html.Append("<div><dt>").Append(E(name)).Append("</dt><dd>")
            .Append(code ? "<code>" : string.Empty).Append(E(value)).Append(code ? "</code>" : string.Empty)
            .Append("</dd></div>\n");
    }

    /// <summary>A reported figure, thousands separated; a blank cell stays blank.</summary>
    private static string Amount(double? value) =>
        value is { } a ? E(a.ToString("#,##0", Display)) : "<span class=\"blank\">—</span>";

    /// <summary>
    /// The value is a fraction, so 1.5 prints as "150.0%".
    /// </summary>
    private static string Ratio(double? value) =>
        value is { } a ? E(a.ToString("0.0%", Display)) : "<span class=\"blank\">—</span>";

    /// <summary>
    /// Every piece of text from the result set passes through here, so no value can inject markup
    /// into the page. Null becomes empty.
    /// </summary>
    private static string E(string? text) => WebUtility.HtmlEncode(text ?? string.Empty);
}
