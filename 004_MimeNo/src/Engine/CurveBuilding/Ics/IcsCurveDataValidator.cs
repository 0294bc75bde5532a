/*
 * Checks a materialised ICS curve-data table set and returns every problem found as an Error
 * issue, rather than stopping at the first one. Each group of rules runs inside the local Check
 * wrapper, which turns a thrown exception into an issue tagged with a location, so later groups
 * still run. The order is: manifest schema, run and policy settings, currencies, market quotes and
 * rate-process rows, then portfolio, asset, cash-flow and FX rules unless the capability is
 * RiskFreeCurves, and Controlled-mode approvals last. Later groups reread run values such as
 * maxTenor, valuationDate and reportingCurrency, so one bad run field can raise issues in several
 * groups.
 */
namespace MimeNo.Engine.CurveBuilding.Ics;

/// <summary>Full ICS input eligibility and consistency validation.</summary>
public static class IcsCurveDataValidator
{
    /// <summary>
    /// The step is compared by exact double equality, so only these three values pass (0.25 passes,
    /// 0.2 does not).
    /// </summary>
    private static readonly double[] AllowedSteps = [1, 0.5, 0.25];
    private static readonly string[] AssetFlags =
        ["irSensitive", "spreadSensitive", "capitalExcluded", "callable", "replicationBacking"];
    private static readonly string[] CashflowAmounts = ["benefit", "expense", "premium"];

    /// <summary>Validate the complete materialised curve-data table set.</summary>
    public static List<CurveBuildIssue> Validate(IcsCurveData input)
    {
        List<CurveBuildIssue> issues = [];
        ModelRow run = input.Run;
        ModelRow policies = input.Policies;
        // A single check stops at its first failing rule, so each call adds at most one issue.
        // ModelException keeps its own code, and any other exception is recorded under the generic
        // "INPUT" code. The location is stored in the issue, and the last field is left empty.
        void Check(Action check, string where)
        {
            try { check(); }
            catch (ModelException ex) { issues.Add(new(CurveBuildSeverity.Error, ex.Code, ex.Message, where, "")); }
            catch (Exception ex) { issues.Add(new(CurveBuildSeverity.Error, "INPUT", ex.Message, where, "")); }
        }
        Check(() => Guard.Require(input.SchemaVersion == "ICS-APP-1.0", "SCHEMA", "The ICS curve data workbook must have schema ICS-APP-1.0 on its Manifest sheet."), "Manifest");
        Check(() =>
        {
            run.Text("id"); run.Text("reportingCurrency");
            Guard.Require(DateTime.TryParseExact(run.S("valuationDate"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out _), "DATE", "Valuation date must be YYYY-MM-DD.");
            run.Choice("capability", "RiskFreeCurves", "PortfolioCurves", "InterestRateCapital");
            run.Choice("mode", "Illustrative", "Controlled");
            run.I("maxTenor", 60, 240);
            Guard.Require(AllowedSteps.Contains(run.N("step")), "OUTPUT_STEP", "Step must be 1, 0.5 or 0.25 years.");
            run.Boolean("includeNdsr");
            policies.Choice("longTermTarget", "LTFR_PLUS_LTS");
            policies.Choice("capitalJointModel", "Gaussian");
        }, "Run/Policies");
        List<ModelRow> currencies = input.Rows("currencies"), market = input.Rows("market"),
            assets = input.Rows("assets"), portfolios = input.Rows("portfolios");
        Check(() =>
        {
            int count = currencies.Count;
            // The number of currency rows must be from 1 to 60, inclusive at both ends.
            Guard.Require((count > 0) && !(count > 60), "CURRENCIES", "Supply 1 to 60 currency controls.");
            Guard.Unique(currencies.Select(c => c.Text("currency")), "Currencies");
        }, "Currencies");
        foreach (ModelRow c in currencies) Check(() =>
        {
            c.Text("currency"); c.Choice("referenceType", "Government", "Swap");
            c.I("lot", 1, 100); c.I("area", 1, 3); c.Text("spreadBucket");
            // The CRA must lie in 0..10 bp and must match the risk-free flag exactly. For example,
            // instrumentRiskFree=TRUE with craBps=10 fails, and FALSE with craBps=5 also fails.
            bool risk = c.Boolean("instrumentRiskFree"); Guard.Require(c.N("craBps", 0, 10) == (risk ? 0 : 10), "CRA_RULE", "CRA must be 0 bp for risk-free instruments, otherwise 10 bp.");
            c.Choice("ltfrMode", "Approved", "Components");
            // Approved mode needs only the approved LTFR. Any other mode, which the Choice above
            // limits to Components, needs the previous LTFR plus real-rate history for the
            // currency's area.
            if (c.S("ltfrMode") == "Approved") { c.N("ltfr", 0, .50); }
            else
            {
                c.N("previousLtfr", 0, .50); if (c.Boolean("inflationTargetAnnounced")) c.N("inflationTarget");
                // History rows are matched by numeric area, so several currencies that share an
                // area share the same history rows.
                ModelRow[] history = [.. input.Rows("realHistory").Where(h => h.N("area") == c.N("area"))];
                Guard.Require(history.Length > 0, "REAL_HISTORY", "LTFR Components mode needs area real-rate history.");
                // Each year may appear only once within an area. Duplicate years in different
                // areas are allowed.
                Guard.Unique(history.Select(h => h.I("year")), "Real-rate years");
                foreach (ModelRow h in history) { h.N("shortNominal"); h.N("inflation", -.999999); }
            }
            // The horizon must reach the later of lot+30 and 60 years. For example, lot 20 gives
            // max(50, 60) = 60, while lot 50 gives 80, which needs maxTenor of at least 80.
            Guard.Require(run.N("maxTenor") >= Math.Max(c.N("lot") + 30, 60), "HORIZON_CP", "Output horizon must cover the convergence point.");
        }, "Currencies/" + c.S("currency"));
        Check(() => Guard.Unique(market.Select(q => q.Text("id")), "Market instrument IDs"), "MarketQuotes");
        foreach (ModelRow q in market) Check(() =>
        {
            // Tenor must be strictly positive, because double.Epsilon is the smallest positive
            // double.
            q.Boolean("dlt"); q.N("tenor", double.Epsilon);
            Guard.Require(currencies.Any(c => c.S("currency") == q.S("currency")), "MARKET_CURRENCY", "Quote currency has no controls.");
            q.Choice("quoteType", "ZeroAnnual", "ZeroContinuous", "ParSwap", "ParBond", "CashflowPrice");
        }, "MarketQuotes/" + q.S("id"));
        Check(() => Guard.Unique(input.Rows("process").Select(r => r.S("currency")), "IR process currencies"), "IRProcess");
        foreach (ModelRow p in input.Rows("process")) Check(() =>
        {
            p.Choice("mode", "Process", "Derived"); p.N("lambda", double.Epsilon);
            // The process date is compared as text with the valuation date, so both must use the
            // same yyyy-MM-dd spelling.
            p.Text("source"); Guard.Require(p.S("asOf") == run.S("valuationDate"), "STALE_PROCESS", "Interest-rate process/calibration date must match valuation date.");
        }, "IRProcess/" + p.S("currency"));
        // Portfolio, asset, cash-flow and FX rules apply only to the PortfolioCurves and
        // InterestRateCapital capabilities.
        if (run.S("capability") != "RiskFreeCurves")
        {
            Check(() =>
            {
                Guard.Require(portfolios.Count > 0, "PORTFOLIOS", "At least one liability portfolio is required.");
                Guard.Unique(portfolios.Select(p => p.Text("id")), "Portfolio IDs");
                Guard.Unique(assets.Select(a => a.Text("id")), "Asset IDs");
                policies.Choice("matchingDenominator", "TotalToLOT", "CumulativeLiabilities");
                policies.Choice("irAdjustmentPolicy", "FreezeInputsRebuild", "RecomputeModulation");
                policies.Choice("bucketFailure", "Reject", "FallbackGeneral");
                policies.Choice("topAverage", "MarketValueWeighted");
                policies.Choice("middlePhaseOut", "LinearExcessToCP", "ImportedSpotCurve", "NotRequired");
                // The key joins portfolio id and year, so each portfolio may list each year once.
                Guard.Unique(input.Rows("portfolioHistory").Select(h => h.S("portfolioId") + "|" + h.I("year")), "Portfolio history years");
            }, "Portfolios/Policies");
            foreach (ModelRow a in assets) Check(() =>
            {
                a.N("marketValue", 0); a.Choice("side", "Asset", "Liability");
                a.Choice("valuationModel", "FixedCashflows", "Constant", "External");
                Guard.Require(currencies.Any(c => c.S("currency") == a.S("currency")), "ASSET_CURRENCY", "Asset currency has no controls.");
                // A missing portfolioId is allowed. A portfolioId that is present must name an
                // existing portfolio row.
                Guard.Require(!a.Has("portfolioId") || portfolios.Any(p => p.S("id") == a.S("portfolioId")), "ASSET_PORTFOLIO", "Unknown backing portfolio.");
                foreach (string flag in AssetFlags) a.Boolean(flag);
                Guard.Require(BucketRules.Types.Any(t => t.Code == a.S("type")), "INVESTMENT_TYPE", "Unknown investment type.");
                if (a.B("capitalExcluded")) a.Text("exclusionReason");
                if (a.S("valuationModel") == "Constant") { Guard.Require(!a.B("irSensitive"), "CONSTANT_IR", "Rate-sensitive positions cannot use Constant valuation."); }
                if (a.B("callable")) a.N("firstCall", double.Epsilon);
                if (a.S("valuationModel") == "FixedCashflows")
                {
                    // Positions count as optional when they are callable, when their type code
                    // starts with "Variable", or when they are Convertible, Structured, RMBS or
                    // CMBS.
                    bool optionality = a.B("callable") || a.S("type").StartsWith("Variable", StringComparison.Ordinal) || a.S("type") is "Convertible" or "Structured" or "RMBS" or "CMBS";
                    Guard.Require(!optionality, "OPTIONALITY_MODEL", "Floating, callable, convertible and structured positions require External pricing, not frozen cash flows.");
                }
                // Single finds the type row that was required to exist a few lines above. The
                // rating group is read only for Table 2 eligible types.
                if (BucketRules.Types.Single(t => t.Code == a.S("type")).Table2Eligible) BucketRules.RatingGroup(a);
                if (BucketRules.IsGovernment(a))
                {
                    a.Text("jurisdiction");
                    Guard.Require(a.B("centralGovernment"), "SOVEREIGN_CLASS", "Government bonds require central-government issuer/guarantee.");
                }
            }, "Assets/" + a.S("id"));
            foreach (ModelRow p in portfolios) Check(() =>
            {
                Guard.Require(currencies.Any(c => c.S("currency") == p.S("currency")), "PORTFOLIO_CURRENCY", "Liability currency has no controls.");
                p.Choice("bucket", "General", "Middle", "Top"); p.Choice("premiumMode", "None", "Fixed", "Discretionary", "Policyholder");
                p.Choice("modulationMode", "Calculated", "ImportedPV");
                p.Boolean("dynamicCashflows");
                // Dynamic cash flows are allowed only with ImportedPV modulation. Calculated
                // modulation with dynamicCashflows=TRUE is rejected.
                if (p.B("dynamicCashflows")) Guard.Require(p.S("modulationMode") == "ImportedPV", "DYNAMIC_PVBPU", "Material cash-flow responses require imported, reprojected sensitivity valuations.");
                // Each portfolio needs at least one liability cash-flow row. The reverse link,
                // from cash-flow row to portfolio, is checked in the next loop.
                Guard.Require(input.Rows("liabilityCashflows").Any(f => f.S("portfolioId") == p.S("id")), "LIABILITY_CF", "Liability cash flows are missing.");
            }, "Portfolios/" + p.S("id"));
            foreach (ModelRow f in input.Rows("liabilityCashflows")) Check(() =>
            {
                Guard.Require(portfolios.Any(p => p.S("id") == f.S("portfolioId")), "ORPHAN_CF", "Unknown liability portfolio.");
                // The cash-flow time must fall within 0..maxTenor, and the benefit, expense and
                // premium amounts must be non-negative.
                f.N("time", 0, run.N("maxTenor")); foreach (string amount in CashflowAmounts) f.N(amount, 0);
            }, "LiabilityCashflows/" + f.S("portfolioId"));
            foreach (ModelRow f in input.Rows("assetCashflows")) Check(() =>
            {
                Guard.Require(assets.Any(a => a.S("id") == f.S("assetId")), "ORPHAN_CF", "Unknown cash-flow asset.");
                // An asset amount may be negative, but the hedge cost may not.
                f.N("time", 0, run.N("maxTenor")); f.N("amount"); f.N("hedgeCost", 0);
            }, "AssetCashflows/" + f.S("assetId"));
            Check(() =>
            {
                List<ModelRow> rows = input.Rows("fx");
                Guard.Unique(rows.Select(r => r.S("currency")), "FX currencies");
                foreach (ModelRow f in rows) f.N("toReporting", double.Epsilon);
                // The reporting currency's rate must be present and exactly 1. A rate such as
                // 0.9999 fails.
                Guard.Require(rows.Any(f => f.S("currency") == run.S("reportingCurrency") && f.N("toReporting") == 1), "FX_REPORTING", "Reporting-currency FX must explicitly equal 1.");
                // FX rates are required only for currencies used by at least one portfolio or
                // asset. Currencies that have controls but no positions need no rate.
                foreach (ModelRow c in currencies.Where(c => portfolios.Any(p => p.S("currency") == c.S("currency")) || assets.Any(a => a.S("currency") == c.S("currency"))))
                    Guard.Require(rows.Any(r => r.S("currency") == c.S("currency")), "FX_MISSING", "Missing reporting-currency units per 1 " + c.S("currency") + ".");
            }, "FX");
        }
        if (run.S("mode") == "Controlled")
        {
            Check(() =>
            {
                // Controlled mode needs the approval flag set to true and a non-empty approval
                // reference.
                Guard.Require(run.B("dataApproved"), "DATA_APPROVAL", "Controlled mode requires dataApproved=TRUE."); run.Text("dataApprovalRef");
                policies.Text("targetApproval"); policies.Text("jointModelApproval");
            }, "Controlled approvals");
            // Portfolio-level approvals are needed only when portfolio rules apply, which follows
            // the same capability test used above.
            if (run.S("capability") != "RiskFreeCurves")
                Check(() =>
                {
                    policies.Text("matchingApproval"); policies.Text("irPolicyApproval"); policies.Text("topAverageApproval");
                }, "Controlled portfolio approvals");
            // Every row in these tables needs a non-empty source. Each row is checked on its own,
            // so one issue is added per row that fails.
            foreach (string table in new[] { "currencies", "market", "process", "spreads", "assets" })
                foreach (ModelRow row in input.Rows(table)) Check(() => row.Text("source"), table + "/Source");
        }
        return issues;
    }
}
