/*
 * Turns an imported portfolio into editable GUI tables and rebuilds a scenario input from the
 * edited tables. The constructor clones the import and keeps a separate list of constraint rules.
 * It then creates the pages in a fixed order: settings, constraints, positions, sector risk,
 * swaps, future rules, FX hedges, cash and bound schedules. Every row carries an Index into the
 * list it came from, and Build writes each row's cells back through that Index into a new clone.
 * Constraint rules can be added, removed and restored between builds; removed rules stay in the
 * list and are only skipped, so indices never shift.
 */
using System.Globalization;
using System.IO;

namespace MimeNo.Optimiser;

/// <summary>Table-based scenario workspace used by the GUI.</summary>
public sealed class ScenarioWorkspace
{
    /// <summary>
    /// Callback handed to every row and called after a rule is added, removed or restored.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Working list of rules whose positions are the Index of the constraint rows. Entries are only
    /// ever appended, never deleted, so an index stays valid for the life of the workspace.
    /// </summary>
    private readonly List<ConstraintRule> _constraintDefinitions;

    /// <summary>Input imported from the workbook.</summary>
    public PortfolioInput Imported { get; }

    /// <summary>Editable pages: settings, constraints, positions and the other limit tables.</summary>
    public List<EditorPage> Pages { get; } = new();
    /// <summary>
    /// Indices into _constraintDefinitions of removed rules; Build skips them and drops custom
    /// terms that reference their IDs.
    /// </summary>
    private readonly HashSet<int> _removedConstraints = new();
    /// <summary>
    /// One entry per removal, holding the removed rows with their page positions in ascending page
    /// order; undo pops the most recent removal first.
    /// </summary>
    private readonly Stack<List<(EditorRow Row, int Index)>> _constraintUndo = new();
    public bool CanUndoConstraintRemoval => _constraintUndo.Count > 0;
    /// <summary>
    /// Includes removed rules as well as live ones.
    /// </summary>
    public IEnumerable<string> ConstraintIds => _constraintDefinitions.Select(c => c.Id);
 /// <summary>
 /// Rows for every page except Constraints, with the bucket defaulting to "ALL".
 /// </summary>
 private EditorRow Row(int index, string id, string group, string bucket = "ALL") => new(index, id, group, _changed, bucket);
    /// <summary>
    /// Registers the page in Pages as it is created, so the call order fixes the page order and the
    /// order Build visits rows. Pages are later found by key with Single, so keys must be unique.
    /// </summary>
    private EditorPage Page(string key, string title, string help, params EditorColumn[] columns)
    {
        var page = new EditorPage(key, title, help, columns);
        Pages.Add(page);
        return page;
    }

    /// <summary>
    /// _changed is assigned before any page is built because Row and AddConstraintRows capture the
    /// field when each row is created.
    /// </summary>
    public ScenarioWorkspace(PortfolioInput imported, Action changed)
    {
        Imported = ScenarioInputs.Clone(imported);
        _changed = changed;
        _constraintDefinitions = ScenarioInputs.Clone(Imported.Constraints);
        Settings();
        Rules(); Positions(); OtherLimits();
    }

 /// <summary>
 /// Only settings present both in helpText and in the imported settings get a row. Any other
 /// imported setting passes through Build unchanged from the clone.
 /// </summary>
 private void Settings()
    {
        // Keys listed here become text cells limited to these choices. CapitalCostMeasure offers
        // CAPITAL followed by the measure of each coefficient definition.
        var choices = new Dictionary<string, string[]>
        {
            ["RoundLots"] = new[] { "TRUE", "FALSE" },
            ["LiabilityCurrencyMode"] = new[] { "POOLED_BASE", "MATCH_CURRENCY", "LEGACY" },
            ["FxProjectionMode"] = new[] { "STATIC", "FORECAST", "FORWARD_CIP" },
            ["CashCarryMode"] = new[] { "CURVE", "ZERO" },
            ["AllowFxConversion"] = new[] { "TRUE", "FALSE" },
            ["CreditCostHaircuts"] = new[] { "ON", "OFF" },
            ["CapitalCostMeasure"] = new[] { "CAPITAL" }.Concat(Imported.CoefficientDefinitions.Select(d => d.Measure)).ToArray(),
        };
        // Besides giving the Meaning column, these keys decide which settings appear at all.
        var helpText = new Dictionary<string, string>
        {
            ["FundingCash"] = "Settlement funding in base currency",
            ["NormalizationValue"] = "Conditioning scale; fixed-risk objectives use this as their target value",
            ["MinimumPortfolioValue"] = "Positive market-value floor; prevents an empty solution",
            ["MaximumInitialFunding"] = "Upper funding bound for MIN_INITIAL_FUNDING",
            ["MaximumSwapGrossBase"] = "Aggregate swap anchor-notional cap in base currency",
            ["TimeLimitSeconds"] = "Maximum solve time in seconds",
            ["Threads"] = "Solver threads",
            ["MipRelativeGap"] = "Relative mixed-integer optimality gap",
            ["RoundLots"] = "Enforce minimum pieces and lot increments",
            ["MinimumHoldingBasePar"] = "Minimum counted holding in base-currency par",
            ["MinimumTradeBasePar"] = "Minimum counted trade in base-currency par",
            ["CvarAlpha"] = "Confidence for scenario CVaR",
            ["RiskAversion"] = "Penalty multiplier for mean-variance objectives",
            ["RiskFreeRate"] = "Risk-free rate for return/risk objectives",
            ["LiabilityCurrencyMode"] = "Pooled base cash or separate local-currency solvency",
            ["FxProjectionMode"] = "STATIC / supplied FORECAST / forward interest parity",
            ["CashCarryMode"] = "CURVE carry or ZERO interest",
            ["AllowFxConversion"] = "Automatic FX conversion in LEGACY cash mode",
            ["CreditCostHaircuts"] = "ON applies the default-and-downgrade cost tables to the bonds' cash flows in the cash ledger",
            ["CostOfCapitalRate"] = "Hurdle rate of MIN_FUNDING_AND_CAPITAL_COST",
            ["CapitalCostMeasure"] = "Capital charged by MIN_FUNDING_AND_CAPITAL_COST (CAPITAL or a coefficient measure)",
            ["LiquidityMaxShareOfOutstanding"] = "Purchases of an issue at most this share of its amount outstanding (0 = off)",
            ["LiquidityAdvMultiple"] = "Purchases of an issue at most this multiple of its average daily volume (0 = off)",
            ["LiquidityMinimumOutstanding"] = "Issues smaller than this (base currency) are not bought (0 = off)",
        };
        var page = Page("Settings", "Portfolio and solver settings",
            "Percentages accept 20% or the decimal fraction 0.20. Structural dates, currencies and calendars remain in the imported workbook.",
            new("Setting", "Setting", false, 220), new("Value", "Current value", true, 190),
            new("Imported", "Imported value", false, 160), new("Meaning", "Meaning", false, 480));

        foreach (var item in helpText.Where(h => Imported.Settings.ContainsKey(h.Key)))
        {
            var imported = Imported.Settings[item.Key];
            // Choice keys are text, the five named rate and share keys are fractions, and
            // everything else is a number.
            var kind = choices.ContainsKey(item.Key) ? CellKind.Text : item.Key is "MipRelativeGap" or "CvarAlpha" or "RiskFreeRate" or "CostOfCapitalRate" or "LiquidityMaxShareOfOutstanding" ? CellKind.Fraction : CellKind.Number;
            // Numeric settings are parsed with the invariant culture. If parsing fails, the raw
            // text is kept instead, so "0.25" becomes 0.25 while an unparsable value stays a
            // string.
            object value = kind == CellKind.Text || !double.TryParse(imported, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? imported : n;
            // The tests run in order and the first match wins. For example, AllowFxConversion
            // contains "Fx" and goes to "Currency and cash", while MaximumSwapGrossBase matches
            // nothing and falls through to "Portfolio".
            var group = item.Key is "TimeLimitSeconds" or "Threads" or "MipRelativeGap" ? "Solver" :
                item.Key.Contains("Currency") || item.Key.Contains("Fx") || item.Key.Contains("CashCarry") ? "Currency and cash" :
                item.Key.StartsWith("Liquidity", StringComparison.Ordinal) ? "Liquidity screens" :
                item.Key is "CreditCostHaircuts" or "CostOfCapitalRate" or "CapitalCostMeasure" ? "Liability matching and capital" : "Portfolio";
            // Every settings row uses index 0, because Build writes settings back by row.Id rather
            // than by index.
            page.Rows.Add(Row(0, item.Key, group).Add("Setting", item.Key).Add("Value", value, kind, choices.GetValueOrDefault(item.Key))
                .Add("Imported", imported).Add("Meaning", item.Value));
        }
    }

    /// <summary>
    /// Picks a display group for a rule; the first test that matches wins. Cash-flow and risk types
    /// come first, then a run-off basis, then FUTURE_NOTIONAL, then attribute tokens, then
    /// type-based fallbacks.
    /// </summary>
    public static string Category(ConstraintRule c)
    {
        if (c.Type is "CASHFLOW" or "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW") return "Cashflow and running surplus";
        if (c.Type is "CVAR" or "SCENARIO_LOSS" or "KEY_RATE_DV01" or "COLLATERAL") return "Risk and stress";
        if (Schema.IsRunoff(c.Basis)) return "Run-off portfolio";
        if (c.Type == "FUTURE_NOTIONAL") return "Future trades and swaps";
        // Tokens are searched in GroupBy and Filter together, case-insensitively and in list
        // order. A GroupBy of "ISSUER" with a filter mentioning "CRNCY" gives "Currency", because
        // CRNCY comes earlier in the list than ISSUER.
        var grouping = c.GroupBy + ";" + c.Filter;
        foreach (var (token, label) in new[] { ("INDUSTRY_SECTOR", "Industry sector"), ("RISK_SECTOR", "Industry sector"), ("CRNCY", "Currency"), ("CNTRY", "Country"), ("COUNTRY", "Country"), ("RTG_", "Rating"), ("RATING", "Rating"), ("REGION", "Region"), ("ISSUER", "Issuer"), ("PARENT", "Parent"), ("SECURITY_TYP", "Security type"), ("LIQUIDITY", "Liquidity") })
            if (grouping.Contains(token, StringComparison.OrdinalIgnoreCase)) return label;
        // Only reached when no token matched.
        return c.Type is "TURNOVER" or "TRADE_COUNT" or "HOLDINGS_COUNT" ? "Trading and holding counts" :
               c.Type is "CUSTOM" or "FIELD_SUM" or "COEFFICIENT_SUM" ? "Custom measures" : "Portfolio totals and averages";
    }
    /// <summary>
    /// Decides both the bound cell kind and the Units text of constraint rows.
    /// </summary>
    private static bool Fraction(ConstraintRule c) => ConstraintBuilder.IsFraction(c);

    private void Rules()
    {
 var page = Page("Constraints", "Constraints by attribute",
 "Add constraint opens a guided builder. Click Enabled once (or press Space) to include a rule or bucket. Blank bounds mean no limit. Remove selected rules removes the whole rule, including its buckets; Undo removal restores it. Schedule values override fallback bounds: edit Bound schedules when a schedule is assigned.",
            new("Enabled", "Enabled", true, 78), new("Id", "Rule", false, 125), new("Bucket", "Bucket", false, 145),
            new("Description", "Description", false, 310), new("Lower", "Lower", true, 115), new("Upper", "Upper", true, 115),
            new("Units", "Units", false, 130), new("Type", "Type", false, 180), new("Metric", "Metric", false, 170),
            new("Basis", "Basis", false, 135), new("Scope", "Bond filter", false, 280), new("HardSoft", "Hard / soft",
                true, 100), new("Penalty", "Soft penalty", true, 105), new("Start", "Start date", true, 120),
            new("End", "End date", true, 120), new("Frequency", "Check frequency", true, 135),
            new("Currency", "Cash currency", false, 110), new("Schedule", "Bound schedule", true, 170),
            new("Imported", "Imported bounds", false, 230));
 // Passing i ties every bucket row of a rule to its position in _constraintDefinitions.
 for (var i = 0; i < _constraintDefinitions.Count; i++) AddConstraintRows(page, _constraintDefinitions[i], i);
    }

    /// <summary>
    /// Adds one row per bucket of the rule. isNew changes only the Imported column text.
    /// </summary>
    private void AddConstraintRows(EditorPage page, ConstraintRule c, int index, bool isNew = false)
    {
    string[] groups;
// If ScenarioInputs.Groups throws, the rule still gets one row under a single "ALL" bucket.
try { groups = ScenarioInputs.Groups(Imported, c).ToArray(); } catch { groups = ["ALL"]; }
 // A rule matching no bonds still gets a placeholder row, so it stays visible and can be removed.
 if (groups.Length == 0) groups = ["(no matching bonds)"];
 foreach (var group in groups)
 {
 // Bucket override for this group, matched case-insensitively; null means the rule-level values
 // apply.
 var bucket = c.GroupOverrides.FirstOrDefault(choice => choice.Group.Equals(group, StringComparison.OrdinalIgnoreCase));
 var boundKind = Fraction(c) ? CellKind.OptionalFraction : CellKind.OptionalNumber;
 // Money-type rules show their own currency. When the currency is "", they show the BaseCurrency
 // setting, or "Base" if that setting is absent.
 var units = Fraction(c) ? "% or decimal fraction" : c.Type is "HOLDINGS_COUNT" or "TRADE_COUNT" ? "Count"
     : c.Type == "AVERAGE" ? c.Metric : c.Type is "TOTAL" or "CASHFLOW" or "TURNOVER" or "CASH_BALANCE" or "CUMULATIVE_NET_CASHFLOW" or "SCENARIO_LOSS" or "CVAR" or "COLLATERAL" ? c.Currency == "" ? Imported.Settings.GetValueOrDefault("BaseCurrency", "Base") : c.Currency : "Workbook metric units";
        // A row is ticked only if both the rule and its bucket override are enabled; a missing
        // override counts as enabled. An ungrouped rule shows "Portfolio" or its filter text as
        // the bucket, while a grouped rule shows the group name.
        page.Rows.Add(new EditorRow(index, c.Id, Category(c), _changed, group, isNew).Add("Enabled", c.Enabled && (bucket?.Enabled ?? true), CellKind.Boolean)
            .Add("Id", c.Id).Add("Bucket", c.GroupBy == "" ? c.Filter == "" ? "Portfolio" : c.Filter : group).Add("Description", c.Description)
            .Add("Lower", bucket == null ? c.Lower : bucket.Lower, boundKind).Add("Upper", bucket == null ? c.Upper : bucket.Upper, boundKind)
            .Add("Units", units, CellKind.Text)
            .Add("Type", c.Type, CellKind.Text).Add("Metric", c.Metric, CellKind.Text).Add("Basis", c.Basis, CellKind.Text)
            .Add("Scope", c.Filter, CellKind.Text).Add("HardSoft", c.HardSoft, CellKind.Text, new[] { "HARD", "SOFT" })
            .Add("Penalty", c.Penalty, CellKind.Number).Add("Start", c.Start, CellKind.Date)
            .Add("End", c.End, CellKind.Date).Add("Frequency", c.CheckFrequency, CellKind.Text, new[] { "CALENDAR", "EVENT", "ANNUAL", "QUARTERLY", "MONTHLY" }).Add("Currency", c.Currency, CellKind.Text)
            .Add("Schedule", c.BoundSchedule, CellKind.Text).Add("Imported", isNew ? "Added in this scenario" : "Lower " + ScenarioInputs.Value(c.Lower) + "; upper " + ScenarioInputs.Value(c.Upper)));
        // For grouped rules these cells are read-only, because Build takes these fields only from
        // ungrouped rules.
        if (c.GroupBy != "")
            foreach (var unsupported in new[] { "HardSoft", "Penalty", "Start", "End", "Frequency", "Schedule" })
                page.Rows[^1].Cells[unsupported].Editable = false;
        }
    }
    /// <summary>
    /// Returns the smallest unused GUI_ number padded to three digits, compared case-insensitively.
    /// With GUI_001 and GUI_002 taken it returns GUI_003. Past 999 the padding no longer applies,
    /// so the next ID is GUI_1000.
    /// </summary>
    public string NextConstraintId()
    {
        var existing = _constraintDefinitions.Select(c => c.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var number = 1;
        while (existing.Contains("GUI_" + number.ToString("D3", CultureInfo.InvariantCulture))) number++;
        return "GUI_" + number.ToString("D3", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Rejects duplicate IDs, validates the rule against the import, stores a clone of it and shows
    /// it as new rows at the end of the Constraints page.
    /// </summary>
    public void AddConstraint(ConstraintRule rule)
    {
        // Removed rules are still in the list, so their IDs stay taken.
        if (_constraintDefinitions.Any(c => c.Id.Equals(rule.Id, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("A rule with this ID already exists. Choose a different ID.");
        ConstraintBuilder.ValidateRule(Imported, rule);
        var added = ScenarioInputs.Clone(rule);
 _constraintDefinitions.Add(added);
 // After the Add, Count - 1 is the new rule's index, which matches the Index its rows will carry.
 AddConstraintRows(Pages.Single(p => p.Key == "Constraints"), added, _constraintDefinitions.Count - 1, isNew: true);
        _changed();
    }

 /// <summary>
 /// Removes every row of each selected rule, not just the selected bucket rows. Selected rows that
 /// are not on the Constraints page are ignored.
 /// </summary>
 public int RemoveConstraints(IEnumerable<EditorRow> selectedRows)
    {
 var page = Pages.Single(p => p.Key == "Constraints");
 // Selecting a single bucket row therefore removes all buckets of that rule.
 var indices = selectedRows.Where(page.Rows.Contains).Select(r => r.Index).ToHashSet();
// Records each row with its current page position, in ascending page order, so undo can put it
// back.
var removalRecord = page.Rows.Select((r, i) => (Row: r, Index: i)).Where(v => indices.Contains(v.Row.Index)).ToList();
// Nothing is pushed when no row matches, so the undo stack only holds real removals.
if (removalRecord.Count == 0) return 0;
 _constraintUndo.Push(removalRecord);
foreach (var removed in removalRecord)
{
    _removedConstraints.Add(removed.Row.Index);
    page.Rows.Remove(removed.Row);
}
        _changed();
 // Counts rules, not rows: three bucket rows of one rule give 1.
 return indices.Count;
    }

    public int UndoConstraintRemoval()
    {
        // Returns 0 and changes nothing when there is nothing to undo.
        if (!_constraintUndo.TryPop(out var removed)) return 0;
var page = Pages.Single(p => p.Key == "Constraints");
foreach (var item in removed)
{
    _removedConstraints.Remove(item.Row.Index);
    // Inserting in ascending recorded order rebuilds the original layout. If rows 2 and 3 of a
    // five-row page were removed, 2 is inserted into three rows and then 3 into four. Math.Min
    // appends a row at the end when the page is now shorter than its recorded position.
    page.Rows.Insert(Math.Min(item.Index, page.Rows.Count), item.Row);
}
        _changed();
// Reports distinct rules restored, matching what RemoveConstraints returned.
return removed.Select(r => r.Row.Index).Distinct().Count();
    }

 /// <summary>
 /// One row per imported bond, with Index equal to the bond's position in Imported.Bonds.
 /// </summary>
 private void Positions()
    {
 var page = Page("Positions", "Bond selection and position caps",
 "Clear Selected to require zero final holding. Existing positions must be sold within their sale caps; clear Locked and tick Can sell first. Benchmark weights remain intact. Selected also restores workbook-excluded candidates. Caps are nominal in each bond's currency. Select several rows to apply a cap in bulk.",
            new("Selected", "Selected", true, 75), new("Id", "Lot", false, 130), new("Name", "Bond", false, 280), new("Sector", "Sector", false, 135),
            new("Country", "Country", false, 85), new("Currency", "Currency", false, 85), new("Existing", "Existing nominal", false, 140),
            new("WorkbookInclude", "Imported include", false, 110), new("Locked", "Locked", true, 65), new("Buy", "Can buy", true, 70),
            new("Sell", "Can sell", true, 70), new("Min", "Minimum nominal", true, 135), new("Max", "Maximum nominal", true, 135),
            new("BuyCap", "Buy cap nominal", true, 135), new("SellCap", "Sell cap nominal", true, 135));
        for (var i = 0; i < Imported.Bonds.Count; i++)
        {
            var b = Imported.Bonds[i];
 // Selected starts ticked only when the bond is both INCLUDE and ELIGIBLE. Rows are grouped by
 // industry sector.
 page.Rows.Add(Row(i, b.Id, b.T("INDUSTRY_SECTOR")).Add("Selected", b.B("INCLUDE") && b.B("ELIGIBLE"), CellKind.Boolean).Add("Id", b.Id).Add("Name", b.T("SECURITY_NAME")).Add("Sector", b.T("INDUSTRY_SECTOR"))
                .Add("Country", b.T("CNTRY_OF_RISK")).Add("Currency", b.T("CRNCY")).Add("Existing", b.N("EXISTING_NOMINAL"))
                .Add("WorkbookInclude", b.B("INCLUDE"), CellKind.Boolean).Add("Locked", b.B("LOCKED"), CellKind.Boolean).Add("Buy", b.B("ALLOW_BUY"), CellKind.Boolean).Add("Sell", b.B("ALLOW_SELL"), CellKind.Boolean)
                .Add("Min", b.N("MIN_NOMINAL"), CellKind.Number).Add("Max", b.N("MAX_NOMINAL"), CellKind.Number).Add("BuyCap", b.N("BUY_CAP_NOMINAL"), CellKind.Number).Add("SellCap", b.N("SELL_CAP_NOMINAL"), CellKind.Number));
        }
    }

    /// <summary>
    /// Builds the remaining limit pages. In each one, row Index is the item's position in its
    /// imported list, and Build writes the edited cells back into that same position.
    /// </summary>
    private void OtherLimits()
    {
 var sector = Page("SectorRisk", "Sector VaR / CVaR limits", "The threshold is a loss amount in base currency. Confidence accepts 95% or 0.95; the time horizon is in days.",
            new("Enabled", "Use", true, 55), new("Id", "Limit", false, 135), new("Metric", "Measure", true, 135), new("Alpha", "Confidence", true, 135), new("Days", "Horizon days", true, 135), new("Upper", "Maximum loss", true, 135), new("Description", "Description", false, 400));
        for (var i = 0; i < Imported.SectorRiskLimits.Count; i++)
        {
            var item = Imported.SectorRiskLimits[i];
            sector.Rows.Add(Row(i, item.Id, "Sector risk").Add("Enabled", item.Enabled, CellKind.Boolean).Add("Id", item.Id).Add("Metric", item.Metric, CellKind.Text, new[] { "VAR", "CVAR" })
                .Add("Alpha", item.Alpha, CellKind.Fraction).Add("Days", item.HorizonDays, CellKind.Number).Add("Upper", item.UpperBase, CellKind.Number).Add("Description", item.Description));
        }

 var swaps = Page("Swaps", "Swap selection and notional caps", "Notional caps are in the anchor currency shown. Aggregate gross caps can be edited under Portfolio settings or Constraints.",
            new("Enabled", "Use", true, 55), new("Id", "Contract", false, 240), new("Type", "Type", false, 185), new("Currency", "Anchor currency", false, 135),
            new("Min", "Minimum notional", true, 135), new("Max", "Maximum notional", true, 135), new("Description", "Description", false, 340));
        for (var i = 0; i < Imported.Swaps.Count; i++)
        {
            var item = Imported.Swaps[i];
 swaps.Rows.Add(Row(i, item.Id, item.Type).Add("Enabled", item.Enabled, CellKind.Boolean).Add("Id", item.Id).Add("Type", item.Type).Add("Currency", item.NotionalCurrency)
                .Add("Min", item.MinimumNotional, CellKind.Number).Add("Max", item.MaximumNotional, CellKind.Number).Add("Description", item.Description));
        }

 var future = Page("Future", "Reinvestment and transfer limits", "Maximum notionals are local-currency amounts. The total cap applies to all trades generated by that rule.", new("Enabled", "Use", true, 55), new("Id", "Rule", false, 200), new("Kind", "Kind", false, 210), new("Currency", "Currency", false, 135), new("Max", "Per-trade maximum", true, 135), new("Total", "Rule total maximum", true, 135));
        for (var i = 0; i < Imported.FutureRules.Count; i++)
        {
            var item = Imported.FutureRules[i];
 future.Rows.Add(Row(i, item.Id, item.Kind).Add("Enabled", item.Enabled, CellKind.Boolean).Add("Id", item.Id).Add("Kind", item.Kind).Add("Currency", item.Currency).Add("Max", item.MaxNotional, CellKind.Number).Add("Total", item.MaxTotalNotional, CellKind.Number));
        }

 var fx = Page("FXHedges", "FX hedge selection and caps", "Notionals are in the source currency; the locked exchange rate and dates are imported inputs.", new("Enabled", "Use", true, 55), new("Id", "Hedge", false, 135), new("From", "Source currency", false, 135), new("To", "Target currency", false, 135), new("Date", "Settlement", false, 135), new("Min", "Minimum notional", true, 135), new("Max", "Maximum notional", true, 135));
        for (var i = 0; i < Imported.FxHedges.Count; i++)
        {
            var item = Imported.FxHedges[i];
 fx.Rows.Add(Row(i, item.Id, item.FromCurrency + " / " + item.ToCurrency).Add("Enabled", item.Enabled, CellKind.Boolean).Add("Id", item.Id).Add("From", item.FromCurrency).Add("To", item.ToCurrency).Add("Date", item.Date).Add("Min", item.MinimumNotional, CellKind.Number).Add("Max", item.MaximumNotional, CellKind.Number));
        }

 var cash = Page("Cash", "Cash accounts and reserves", "Opening and minimum cash are in the account's currency. The margin is in basis points.", new("Currency", "Currency", false, 135), new("Curve", "Curve", false, 135), new("Opening", "Opening cash", true, 135), new("Min", "Minimum cash", true, 135), new("Margin", "Carry margin (bp)", true, 135));
        for (var i = 0; i < Imported.CashAccounts.Count; i++)
        {
            var item = Imported.CashAccounts[i];
 // Cash rows use the currency as their ID, which is what error messages from Build report.
 cash.Rows.Add(Row(i, item.Currency, "Cash accounts").Add("Currency", item.Currency).Add("Curve", item.CurveId)
                .Add("Opening", item.OpeningCash, CellKind.Number).Add("Min", item.MinimumCash, CellKind.Number).Add("Margin", item.MarginBp, CellKind.Number));
        }

 var bounds = Page("Bounds", "Bound schedules", "These dated values take precedence over a rule's fallback lower and upper bounds. Enter workbook units; for a concentration use 0.20 for 20%.", new("Id", "Schedule", false, 200), new("Date", "Effective date", false, 140), new("Lower", "Lower", true, 135), new("Upper", "Upper", true, 135));
        for (var i = 0; i < Imported.BoundSchedules.Count; i++)
        {
            var item = Imported.BoundSchedules[i];
 bounds.Rows.Add(Row(i, item.ScheduleId, item.ScheduleId).Add("Id", item.ScheduleId)
                .Add("Date", item.Date).Add("Lower", item.Lower, CellKind.OptionalNumber)
                .Add("Upper", item.Upper, CellKind.OptionalNumber));
        }
    }

    /// <summary>Applies all table edits to a clone of the imported portfolio.</summary>
    public PortfolioInput Build(string objective, string name)
    {
        // The unedited import is still needed for the bonds' original INCLUDE and ELIGIBLE flags
        // and for the change list at the end.
        var imported = Imported;
        // Each call starts from a new clone of the import, not from an earlier result.
        var p = ScenarioInputs.Clone(imported);
        p.Settings["Objective"] = objective;
        // A blank or whitespace-only name becomes "Scenario"; any other name is trimmed.
        p.ScenarioName = string.IsNullOrWhiteSpace(name) ? "Scenario" : name.Trim();
       // Clones of the live rules, keyed by their original index so constraint rows can find them
       // by row.Index. These same objects are placed in p.Constraints, so writes through editable
       // land in the output.
       var editable = _constraintDefinitions
    .Select((c, i) => (Definition: c, OriginalIndex: i))
    .Where(r => !_removedConstraints.Contains(r.OriginalIndex))
    .ToDictionary(r => r.OriginalIndex, r => ScenarioInputs.Clone(r.Definition));
        // Ordering by index keeps the rules in definition order, with added rules last.
        p.Constraints = editable.OrderBy(r => r.Key).Select(r => r.Value).ToList();
        // Custom terms tied to a removed rule's ID are dropped; the ID match is case-insensitive.
        var removedIds = _removedConstraints.Select(i => _constraintDefinitions[i].Id)
    .ToHashSet(StringComparer.OrdinalIgnoreCase);
p.CustomTerms.RemoveAll(t => removedIds.Contains(t.ConstraintId));
        // Overrides are rebuilt only from the bucket rows below, so an override for a bucket that
        // no longer has a row is dropped.
        foreach (var constraint in p.Constraints) constraint.GroupOverrides.Clear();
        foreach (var page in Pages)
            foreach (var row in page.Rows)
            {
                // Any failure is rethrown with the page title, row ID and bucket, so the message
                // points at the offending cell.
                try {
                switch (page.Key)
                {
                    case "Settings":
                        // Numbers are written with the round-trip "R" format and the invariant
                        // culture.
                        p.Settings[row.Id] = row.Cells["Value"].Kind == CellKind.Text ? row.T("Value") : row.N("Value").ToString("R", CultureInfo.InvariantCulture);
                        break;
                    case "Constraints":
                        // Rows of removed rules are no longer on the page, so every lookup here
                        // finds a live rule.
                        var constraint = editable[row.Index];
                        if (constraint.GroupBy == "")
                        {
                            // An ungrouped rule takes its enabled flag and bounds straight from
                            // its row.
                            constraint.Enabled = row.B("Enabled"); constraint.Lower = row.Optional("Lower"); constraint.Upper = row.Optional("Upper");
                        }
                        else
                            constraint.GroupOverrides.Add(new(row.Bucket, row.B("Enabled"), row.Optional("Lower"), row.Optional("Upper")));
                        // A grouped constraint has one row per bucket; its rule-level fields are not
                        // taken from these rows, so no bucket row overwrites them.
                        if (constraint.GroupBy != "") break;
                        // Rule-level fields, reached only for ungrouped rules.
                        constraint.HardSoft = row.T("HardSoft");
                        constraint.Penalty = row.N("Penalty");
                        constraint.Start = row.Cells["Start"].Date(); constraint.End = row.Cells["End"].Date();
                        constraint.CheckFrequency = row.T("Frequency");
                        constraint.BoundSchedule = row.T("Schedule");
                        break;
                    case "Positions":
                        // Bond rows map to the same position in the cloned bond list.
                        var bond = p.Bonds[row.Index];
                        var selected = row.B("Selected");
                        // INCLUDE becomes 1 if the workbook included the bond or the row is
                        // selected. ELIGIBLE keeps its imported value only when neither holds;
                        // otherwise it follows Selected. So deselecting an included bond keeps
                        // INCLUDE at 1 with ELIGIBLE at 0, while selecting an excluded bond sets
                        // both to 1.
                        bond.Numbers["INCLUDE"] = imported.Bonds[row.Index].B("INCLUDE") || selected ? 1 : 0;
                        bond.Numbers["ELIGIBLE"] = !imported.Bonds[row.Index].B("INCLUDE") && !selected
                            ? imported.Bonds[row.Index].N("ELIGIBLE") : selected ? 1 : 0;
                        // Tick boxes are stored as 1 or 0.
                        foreach (var (column, field) in new[] { ("Locked", "LOCKED"), ("Buy", "ALLOW_BUY"), ("Sell", "ALLOW_SELL") }) bond.Numbers[field] = row.B(column) ? 1 : 0;
                        foreach (var (column, field) in new[] { ("Min", "MIN_NOMINAL"), ("Max", "MAX_NOMINAL"), ("BuyCap", "BUY_CAP_NOMINAL"), ("SellCap", "SELL_CAP_NOMINAL") }) bond.Numbers[field] = row.N(column);
                        break;
                    case "SectorRisk":
                        // The item is replaced by a with-copy that holds the edited fields.
                        p.SectorRiskLimits[row.Index] = p.SectorRiskLimits[row.Index] with
                        {
                            Enabled = row.B("Enabled"), Metric = row.T("Metric"), Alpha = row.N("Alpha"), HorizonDays = row.N("Days"), UpperBase = row.N("Upper")
                        };
                        break;
                    case "Swaps":
                        p.Swaps[row.Index] = p.Swaps[row.Index] with { Enabled = row.B("Enabled"), MinimumNotional = row.N("Min"), MaximumNotional = row.N("Max") };
                        break;
                    case "Future":
                        p.FutureRules[row.Index] = p.FutureRules[row.Index] with { Enabled = row.B("Enabled"), MaxNotional = row.N("Max"), MaxTotalNotional = row.N("Total") };
                        break;
                    case "FXHedges":
                        p.FxHedges[row.Index] = p.FxHedges[row.Index] with { Enabled = row.B("Enabled"), MinimumNotional = row.N("Min"), MaximumNotional = row.N("Max") };
                        break;
                    case "Cash":
                        p.CashAccounts[row.Index] = p.CashAccounts[row.Index] with { OpeningCash = row.N("Opening"), MinimumCash = row.N("Min"), MarginBp = row.N("Margin") };
                        break;
                    case "Bounds":
                        p.BoundSchedules[row.Index] = p.BoundSchedules[row.Index] with { Lower = row.Optional("Lower"), Upper = row.Optional("Upper") };
                        break;
                }
                }
                catch (Exception ex) { throw new InvalidDataException($"{page.Title} / {row.Id} / {row.Bucket}: {ex.Message}", ex); }
            }
        // A grouped constraint is enabled once all its bucket rows are read if any bucket is enabled.
        foreach (var constraint in p.Constraints.Where(c => c.GroupBy != ""))
            constraint.Enabled = constraint.GroupOverrides.Any(g => g.Enabled);
        // Recorded by comparing the result with the unedited import.
        p.ScenarioChanges = ScenarioInputs.Changes(imported, p);
        return p;
    }
}
