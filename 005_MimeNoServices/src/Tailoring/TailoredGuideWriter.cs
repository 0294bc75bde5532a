/*
 * Builds the Guide tab of a tailored workbook in two steps. Rows first gathers a list of (kind,
 * column 1, column 2) tuples from the manifest, the reader's choices, the build facts and the kept
 * predicate, and Write then lays that list onto the sheet. Write clears the old rows and merges,
 * places each tuple at a running row number, styles it from the master's GuideStyles by kind, sets
 * a height estimated from the text length, and merges A:B for subtitle and paragraph rows. Blank
 * tuples only move the row number on.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MimeNo.Services.Tailoring;

/// <summary>
/// What a tailored workbook's Guide tab says: what was built, the balance sheet, how to use it, the
/// cell colours, the tabs and the exercises. The rows are returned apart from the writing.
/// </summary>
internal static class TailoredGuideWriter
{
    /// <summary>
    /// Heading of the colour legend; the two legends below fill the rows under it.
    /// </summary>
    internal const string CellColoursHeading = "Cell colours";

    /// <summary>
    /// Shown in column B beside the "input" row, whose label takes the "input" guide style when the
    /// master defines one.
    /// </summary>
    internal const string InputLegend =
        "Inputs of the example company: replace them with your own portfolio, business and settings.";

    internal const string MarketDataLegend =
        "Market data at the valuation date: the valuation date itself, curves, the inflation index " +
        "history, exchange rates, prices and market values, spreads, index levels and fixings, " +
        "volatilities and the figures regulators publish for the date. Update them for your own " +
        "valuation date (the Curve builder can build the regulatory curves from market rates).";

    /// <summary>
    /// Dates and numbers are formatted the same on any machine, so "N1" always gives a dot as the
    /// decimal separator and a comma between thousands.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// GuideStyles must hold "label", "text", "headingB" and every other kind Rows emits ("title",
    /// "subtitle", "heading", "paragraph"), or the dictionary indexer throws.
    /// </summary>
    public static void Write(XlsxSheet guide, TailoredWorkbookManifest manifest, ManifestMaster master,
        TailoredWorkbookChoice choice, TailoredBuildFacts facts, string version, DateTime builtOn,
        Func<string, bool> kept)
    {
        List<(string Kind, string Column1, string Column2)> rows =
            Rows(manifest, master, choice, facts, version, builtOn, kept);
        // ToList takes a snapshot so the rows can be removed without disturbing the sequence being
        // enumerated.
        foreach (XElement row in guide.SheetData.Elements(XlsxNs.Main + "row").ToList())
            row.Remove();
        // Old merges would otherwise span the rewritten rows; a fresh mergeCells element is added
        // at the end only when needed.
        guide.Root.Element(XlsxNs.Main + "mergeCells")?.Remove();
        guide.InvalidateRows();
        Dictionary<string, int> styles = master.GuideStyles;
        var merges = new List<int>();
        // Sheet rows are 1-based, so the guide starts in row 1.
        int number = 1;
        foreach ((string kind, string column1, string column2) in rows)
        {
            // A blank tuple leaves its row empty and unstyled.
            if (kind == "blank") { number++; continue; }
            double height;
            if (kind == "row" || kind == "input" || kind == "market")
            {
                // Plain rows always take the label style; "input" and "market" take their own
                // style when GuideStyles has one and fall back to the label style otherwise.
                AddCell(guide, 1, number, column1, kind == "row" ? styles["label"] : styles.GetValueOrDefault(kind, styles["label"]));
                AddCell(guide, 2, number, column2, styles["text"]);
                // The line estimate is the largest of three counts: about 100 characters per line
                // in B, 24 per line in A, and B's newlines plus one. For example, a 250-character
                // B and a 10-character A give max(3, 1, 1) = 3 lines, so the height is 14 * 3 + 2
                // = 44.
                int lines = Math.Max(
                    Math.Max((int)Math.Ceiling(column2.Length / 100d), (int)Math.Ceiling(column1.Length / 24d)),
                    column2.Count(c => c == '\n') + 1);
                height = 14 * Math.Max(1, lines) + 2;
            }
            else
            {
                // Any other kind is styled by its own key; a kind with no style throws.
                AddCell(guide, 1, number, column1, styles[kind]);
                if (kind == "heading")
                    AddCell(guide, 2, number, null, styles["headingB"]);
                height = kind switch
                {
                    "title" => 26,
                    "heading" => 20,
                    _ => 14 * Math.Max(1, (int)Math.Ceiling(column1.Length / 125d))
                };
                // Only these two kinds are merged across A:B.
                if (kind == "subtitle" || kind == "paragraph") merges.Add(number);
            }
            XElement element = guide.Rows[number];
            // The height is written in invariant culture because OOXML expects a dot decimal.
            // customHeight="1" makes Excel keep this height instead of fitting the row itself.
            element.SetAttributeValue("ht", height.ToString(Invariant));
            element.SetAttributeValue("customHeight", "1");
            number++;
        }
        if (merges.Count > 0)
        {
            // One mergeCell is written per merged row, such as A2:B2, and count must equal the
            // number of children.
            XElement merged = new(XlsxNs.Main + "mergeCells",
                new XAttribute("count", merges.Count),
                from row in merges
                select new XElement(XlsxNs.Main + "mergeCell", new XAttribute("ref", $"A{row}:B{row}")));
            guide.SheetData.AddAfterSelf(merged);
        }
    }

    /// <summary>
    /// With null text only the style is set, so the cell stays empty.
    /// </summary>
    private static void AddCell(XlsxSheet sheet, int column, int row, string? text, int style)
    {
        sheet.SetStyle(column, row, style);
        if (text != null) sheet.Set(column, row, CellValue.Of(text));
    }

    /// <summary>
    /// 12,345,678 gives "12.3". 1,234,567,890 gives "1,234.6".
    /// </summary>
    private static string Million(double amount) => (amount / 1_000_000).ToString("N1", Invariant);

    /// <summary>
    /// ["A", "B", "C"] gives "A, B and C". A single item is returned as it is, and an empty list
    /// gives "".
    /// </summary>
    private static string Join(IEnumerable<string> items)
    {
        List<string> list = items.ToList();
        return list.Count > 1
            ? string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1]
            : string.Concat(list);
    }

    /// <summary>
    /// The tuples are listed in sheet order. "blank" tuples separate the sections, and Write gives
    /// each one its own empty row.
    /// </summary>
    internal static List<(string Kind, string Column1, string Column2)> Rows(
        TailoredWorkbookManifest manifest, ManifestMaster master, TailoredWorkbookChoice choice,
        TailoredBuildFacts facts, string version, DateTime builtOn, Func<string, bool> kept)
    {
        string currency = manifest.ReportingCurrency;
        // The selected items follow the manifest's order, not the order of the choice. Ids the
        // choice holds but the manifest lacks are dropped.
        var groups = manifest.AssetGroups.Where(x => choice.AssetGroups.Contains(x.Id)).ToList();
        var kinds = manifest.LiabilityKinds.Where(x => choice.LiabilityKinds.Contains(x.Id)).ToList();
        var regimes = manifest.Regimes.Where(x => choice.Regimes.Contains(x.Id)).ToList();
        var rows = new List<(string, string, string)>
        {
            ("title", "Tailored example workbook", ""),
            ("subtitle",
                $"Built by the SCR Calculator {version} on {builtOn.ToString("d MMMM yyyy", Invariant)} from the example company, for the asset classes, " +
                "kinds of business and regimes below.", ""),
            ("blank", "", ""),
            ("heading", "What this workbook holds", ""),
            ("row", "Asset classes", string.Join("; ", groups.Select(x => x.Title)) + "."),
            ("row", "Kinds of business", string.Join("; ", kinds.Select(x => x.Title)) + "."),
            ("row", "Regimes", string.Join("; ", regimes.Select(x => x.Title)) + ".")
        };
        // One "Switched off" row is added for each chosen regime that the build switched off.
        foreach (ManifestRegime regime in regimes.Where(x => facts.SwitchedOff.Contains(x.Id)))
            rows.Add(("row", "Switched off", TailoredWorkbookBuilder.SwitchedOffNote(regime.Id, regime.Title)));
        // The set is case-insensitive, so an asset line that sits under two ticked groups is
        // listed only once. Add returns false on a repeat, and the Kept test runs first, so only
        // kept lines are recorded.
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var holdings = new List<(string, string, string)>();
        foreach (ManifestChoice group in groups)
        foreach (string kind in group.Lines.Where(k => Kept(k) && listed.Add(k)))
        {
            // When a line has no name in the manifest, its id is used as the name.
            string name = manifest.AssetNames.TryGetValue(kind, out string? n) ? n : kind;
            holdings.Add(("row", kind,
                manifest.AssetTexts.TryGetValue(kind, out string? text) ? name + ". " + text : name + "."));
        }
        // The holdings section appears only when at least one line is kept.
        if (holdings.Count > 0)
        {
            rows.Add(("blank", "", ""));
            rows.Add(("heading", "The holdings", ""));
            rows.AddRange(holdings);
        }
        rows.Add(("blank", "", ""));
        rows.Add(("heading", "The balance sheet", ""));
        // If the manifest's date does not parse, the valuation date row is left out.
        if (DateTime.TryParse(manifest.ValuationDate, Invariant, System.Globalization.DateTimeStyles.None, out DateTime valuation))
            rows.Add(("row", "Valuation date",
                valuation.ToString("d MMMM yyyy", Invariant) + "; reporting currency " + currency + "."));
        // With Holdings = 1, AssetValue = 2,500,000 and EUR, the text is "1 holding, about EUR 2.5
        // million".
        string holdingsText =
            $"{facts.Holdings} holding{(facts.Holdings == 1 ? "" : "s")}, about {currency} {Million(facts.AssetValue)} million";
        if (facts.LookThroughHoldings > 0)
            holdingsText += $", and {facts.LookThroughHoldings} held inside the funds (looked through to)";
        rows.Add(("row", "Assets", holdingsText + ". " + string.Join(" ", groups.Select(x => x.Title + ": " + x.Summary))));
        // A liability block is listed when its "L:" token is kept, shown as "key (name)".
        List<string> blockList = manifest.LiabilityNames.Where(x => kept("L:" + x.Key)).Select(x => x.Key + " (" + x.Value + ")").ToList();
        rows.Add(("row", "Liabilities", $"{facts.Liabilities} block{(facts.Liabilities == 1 ? "" : "s")} with a best estimate of about {currency} {Million(facts.BestEstimate)} million: {Join(blockList)}."));
        // When both counts are zero, the row tells the reader which option adds derivatives and
        // financing trades.
        rows.Add(("row", "Derivatives and financing", facts.Derivatives + facts.FinancingTrades == 0
            ? "None. Tick “Derivatives and financing trades” to add every derivative and financing trade, with the holdings they hedge, lend or reinvest in."
            : $"{facts.Derivatives} derivatives and {facts.FinancingTrades} financing trades, with the holdings they hedge, lend or reinvest in."));
        // These totals cover the whole example company and are not filtered. With AssetFactor =
        // 0.25 the row says "25%" and "scaled by 0.25".
        double totalAssets = manifest.AssetValues.Values.Sum();
        double totalLiabilities = manifest.LiabilityValues.Values.Sum();
        rows.Add(("row", "Amounts",
            $"The example company holds about {currency} {Million(totalAssets)} million of assets and {currency} {Million(totalLiabilities)} million " +
            $"of best estimate. This workbook keeps {(facts.AssetFactor * 100d).ToString("0", Invariant)}% of the assets: the " +
            $"company-level amounts are scaled by {facts.AssetFactor.ToString("0.####", Invariant)} and the liability blocks by {facts.LiabilityFactor.ToString("0.####", Invariant)}, so the liabilities keep the proportion to the assets they have " +
            "in the example company. The inputs that belong to one kind of business (the Solvency II life, health and non-life inputs, the operational-risk premiums, the catastrophe and reinsurance inputs) keep the share of the kinds ticked."));
        // Only the regimes in this list get the Company type row.
        List<string> regulators = regimes.Where(x => x.Id is "CROSS" or "LAGIC" or "HKRBC" or "SGRBC" or "SANDP" or "SST" or "SAM" or "BMA" or "NAIC")
            .Select(x => x.Title).ToList();
        if (regulators.Count > 0)
        {
            // Any profile other than "life" or "general" is described as composite.
            string profileName = facts.Profile switch
            {
                "life" => "A life insurer",
                "general" => "A general (property and casualty) insurer",
                _ => "A composite insurer (life and general business)"
            };
            rows.Add(("row", "Company type",
                profileName + ": the company type, branch, insurer type, formula and insurance scopes of " + Join(regulators) + " are set to match." +
                (facts.Profile == "composite" && choice.Regimes.Contains("LAGIC")
                    ? " LAGIC tests it as a life company, so the general blocks are outside its insurance risk charge."
                    : "") +
                (facts.Profile == "composite" && choice.Regimes.Contains("SAM")
                    ? " SAM licenses an insurer for life or non-life business, so its InsurerType is left blank: the application treats the company as a life insurer and says so."
                    : "")));
        }
        rows.Add(("blank", "", ""));
        rows.Add(("heading", "How to use it", ""));
        rows.Add(("row", "1. Open", "In the application choose Open workbook and pick this file. The import checks every tab and lists anything to correct."));
        rows.Add(("row", "2. Results", "The Overview shows the valuation and one card per regime, with its ratio; the pages under Results give each regime in detail."));
        rows.Add(("row", "3. Make it yours", "Replace the example rows with your own: every position on the Assets list (one row each, derivatives and financing transactions included, with their details in the tables below the list, keyed by the AssetId), the blocks of business on Liabilities and the company inputs on the regime tabs. Keep the headers and the section titles: the note on each header and the drop-downs say what a column takes."));
        rows.Add(("row", "4. More rows", "Insert new rows inside a table (above its last row) so the drop-downs and the formulas that sum the table cover them."));
        rows.Add(("blank", "", ""));
        rows.Add(("heading", CellColoursHeading, ""));
        rows.Add(("input", "Input", InputLegend));
        rows.Add(("market", "Market data", MarketDataLegend));
        rows.Add(("blank", "", ""));
        rows.Add(("heading", "Tabs", ""));
        // The Guide tab is not described inside itself.
        List<string> tabs = facts.Tabs.Where(x => x != "Guide").ToList();
        foreach (string tab in tabs)
        {
            // For the "plain" master, the Market tab takes the description written for the market
            // tab without Solvency II, when the manifest has one. Tabs with no description get no
            // row.
            string tabName = tab == "Market" && facts.Master == "plain" && manifest.Tabs.ContainsKey("Market (without Solvency II)")
                ? "Market (without Solvency II)"
                : tab;
            if (manifest.Tabs.TryGetValue(tabName, out string? what))
                rows.Add(("row", tab, what));
        }
        if (facts.HiddenPrefixes.Count > 0)
            rows.Add(("row", "Hidden columns",
                "The columns of the regimes not ticked (" + string.Join(", ", facts.HiddenPrefixes) +
                ") are hidden on the Assets and Liabilities lists. Unhide them to add one of those regimes later."));
        // An exercise is offered only when its regime was chosen and not switched off, and every
        // token it names is kept.
        List<ManifestExercise> exercises = manifest.Exercises.Where(x =>
            choice.Regimes.Contains(x.Regime) && !facts.SwitchedOff.Contains(x.Regime) && x.Tokens.All(kept)).ToList();
        if (exercises.Count > 0)
        {
            rows.Add(("blank", "", ""));
            rows.Add(("heading", "Try this", ""));
            foreach (ManifestExercise exercise in exercises)
                rows.Add(("row", manifest.Regime(exercise.Regime).Title + ": " + exercise.Label, exercise.Text));
            rows.Add(("row", "Note", "The exercises were written for the full example company: the figures they quote can differ in this workbook."));
        }
        rows.Add(("blank", "", ""));
        rows.Add(("paragraph",
            "Build another combination at any time from Generate sample workbooks, Build your own. The ready-made example workbooks (all regimes, one regime, one asset class, one kind of liability) are on the same page.", ""));
        return rows;

        // An asset line counts as kept when its "A:" or "T:" form is a manifest token that the
        // kept predicate accepts.
        bool Kept(string id) =>
            new[] { "A:" + id, "T:" + id }.Any(x => manifest.Tokens.ContainsKey(x) && kept(x));
    }
}
