/*
 * Builds the explanation steps for the Bermuda BSCR capital calculation: credit risk, BSCR, ECR
 * and minimum solvency margin, plus links to the eligible-capital figure. Each group method adds
 * its steps to the shared ExplanationBuilder and returns the id of its final step. That id is
 * passed on as a precursor to the next group, so the groups must run in the order CapitalModules
 * calls them. A group that does not apply records not-applicable steps and returns null, and later
 * groups check for that null before linking to it.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the Bermuda BSCR calculation.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    private const string ModulesOff = "Off: the module is not switched on (capital modules section on the BMA sheet).";
    private const string ToValidate = "An input parameter: check it against the BMA rules and handbook.";
    private const string Regime = "BSCR";
    private const string SummaryPrefix = "BermudaBscrSummary.";
    private const int MaxDetailSteps = 30;
    private const int MaxFragmentSteps = 25;
    private const int MaxComponentSteps = 12;
    private const string FixedIncomeModule = "Fixed income charge";
    private const string EquityModule = "Equity charge";
    private const int MaxCurrencySteps = 60;
    /// <summary>
    /// Squares the five charges {0} to {4} and adds their pairwise cross terms. The {0}/{1} pair
    /// has a fixed correlation of 0.5, the pairs of {0} and {1} with {2} use the supplied
    /// correlation {5}, and each pair with {3} uses 0.25. {4} has no cross term.
    /// </summary>
    private const string MarketExpression =
        "SQRT({0}^2+{1}^2+{2}^2+{3}^2+{4}^2+2*0.5*{0}*{1}+2*{5}*{0}*{2}+2*{5}*{1}*{2}+2*0.25*{0}*{3}+2*0.25*{1}*{3}+2*0.25*{2}*{3})";

    // Credit risk feeds the BSCR group, which feeds the ECR group (minimum solvency margin
    // and ECR).
    private static CapitalKeys CapitalModules(ExplanationBuilder b, BermudaCalculationSummary s, ExplanationContext ctx, string market)
    {
        // The groups run in dependency order: the credit step id goes into BSCR, BSCR into ECR,
        // and EBS into tiering. Reordering them would pass a precursor id before its step exists.
        var a = s.Capital;
        var credit = CreditRiskGroup(b, a);
        var bscr = BscrGroup(b, a, market, credit);
        var ecr = EcrGroup(b, a, ctx, bscr);
        var ebs = EbsGroup(b, s, a);
        var tiering = TieringGroup(b, a, ctx, ebs);
        // Stays null unless the eligible capital was calculated and matches a resource step
        // exactly. For example, if tiering applied but the tiered amount differs from
        // EligibleCapital, the EBS amount is tried next. If neither matches, nothing is linked.
        string? eligible = null;
        // Only link the resource to the output when it is the same number.
        if (!s.EligibleCapitalIsUserSupplied && s.EligibleCapital != null)
        {
            if (a.TieringApplied && a.TieredEligibleCapital == s.EligibleCapital)
            {
                eligible = tiering;
            }
            else if (a.EbsAvailableCapital == s.EligibleCapital)
            {
                eligible = ebs;
            }
        }

        // Returns the ECR id, the matched eligible-capital id (or null) and the BSCR id. Either
        // step id may be null when its group did not apply.
        return new(ecr, eligible, bscr);
    }

    private static string CreditRiskGroup(ExplanationBuilder b, BermudaCapitalResult c)
    {
        var source = Regulation.Bscr.Credit;
        b.Group(
            "Counterparty credit risk (C_credit)",
            "Each exposure less its collateral × the factor for the counterparty's BSCR rating, added over the counterparties.");
        // When the module is off, returns null. BscrGroup then falls back to a fresh input for the
        // Credit component.
        if (!c.CreditRiskCalculated)
        {
            b.NotApplicable("bscr.credit", "Credit risk", ModulesOff, ExplanationFormat.Amount, source, ["CreditRisk"]);
            return null!;
        }

        var rows = c.CreditExposures;
        string pre;
        // Picks the level of detail by row count. No rows gives one input step. Up to
        // MaxComponentSteps (12) rows gives one step chain per exposure summed into the total.
        // Thirteen or more rows gives one input step that only states the count, so the graph
        // stays small.
        if (rows.Count == 0)
        {
            pre = b.Input("bscr.credit", "Credit risk", c.CreditRisk, ExplanationFormat.Amount, "No counterparty exposure", source, cells: ["CreditRisk"]);
        }
        else if (rows.Count <= MaxComponentSteps)
        {
            var charges = new List<string>();
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // The 1-based position keeps step ids unique even when exposure ids repeat, e.g.
                // bscr.credit.1.exposure, bscr.credit.2.exposure.
                var n = (i + 1).ToString(CultureInfo.InvariantCulture);
                var name = Clip(r.Id, 24);
                var exposure = b.Input($"bscr.credit.{n}.exposure", $"Exposure — {name}", r.Exposure, ExplanationFormat.Amount, $"{r.Origin}; counterparty {Clip(r.Counterparty, 40)}");
                var collateral = b.Input($"bscr.credit.{n}.collateral", $"Collateral — {name}", r.Collateral, ExplanationFormat.Amount, "Counterparty exposure table on the BMA sheet (blank = 0)");
                var factor = b.Input($"bscr.credit.{n}.factor", $"Factor — {name}", r.Factor, ExplanationFormat.Percent, r.FactorIsDefault
                    ? $"Fixed income corporate bond factor for BSCR rating {r.BscrRating.ToString(CultureInfo.InvariantCulture)} (no credit factor entered)"
                    : $"Credit factor table on the BMA sheet: {r.Category}, BSCR rating {r.BscrRating.ToString(CultureInfo.InvariantCulture)}", source);
                // The charge value is r.Charge from the result, not recomputed here; the
                // expression only documents it. For example, exposure 1,000, collateral 1,200 and
                // factor 2% give MAX(0,−200)×0.02 = 0.
                charges.Add(b.Calc(
                    $"bscr.credit.{n}", $"Charge — {name}", r.Charge,
                    "MAX(0,{0}-{1})*{2}", [exposure, collateral, factor],
                    ExplanationFormat.Amount, "(Exposure − collateral, not below zero) × factor", source));
            }

            // The validation note is attached when any factor fell back to the default corporate
            // bond factor.
            pre = b.Sum("bscr.credit", "Credit risk", c.CreditRisk, charges, ExplanationFormat.Amount, "Sum over the exposures", source, c.CreditFactorsUseDefaults ? ToValidate : string.Empty, cells: ["CreditRisk"]);
        }
        else
        {
            pre = b.Input("bscr.credit", "Credit risk", c.CreditRisk, ExplanationFormat.Amount, $"Sum of the {BermudaExplanationSupport.Count(rows.Count)} charges in the table", source, note: c.CreditFactorsUseDefaults ? ToValidate : string.Empty, cells: ["CreditRisk"]);
        }

        // The table is shown for any non-empty set of rows, including the large case where no
        // per-row steps exist. Row values follow the column order, and the rating is cast to
        // double for the Count column.
        if (rows.Count > 0)
        {
            b.Table(BermudaExplanationSupport.Table("Counterparty exposures", [
                new("Exposure", ExplanationFormat.Text), new("Origin", ExplanationFormat.Text), new("Counterparty", ExplanationFormat.Text),
                new("BSCR rating", ExplanationFormat.Count), new("Exposure amount", ExplanationFormat.Amount, b.Currency),
                new("Collateral", ExplanationFormat.Amount, b.Currency), new("Factor", ExplanationFormat.Percent), new("Charge", ExplanationFormat.Amount, b.Currency)],
                rows.Select(r => (object[])[r.Id, r.Origin, r.Counterparty, (double)r.BscrRating, r.Exposure, r.Collateral, r.Factor, r.Charge]).ToList(), rows.Count, "A blank counterparty rating counts as unrated (8)."));
        }

        return pre;
    }

    private static string BscrGroup(ExplanationBuilder b, BermudaCapitalResult c, string? market, string credit)
    {
        var source = Regulation.Bscr.Covariance;
        b.Group("BSCR covariance and operational risk", "Market, credit, long-term, P&C and LCAT charges combined with their correlations (none unless entered), plus operational risk and any entered adjustment.");
        if (!c.BscrCalculated)
        {
            // The first note that starts with the BSCR-not-calculated text becomes the reason.
            // Without such a note, the module-off text is used.
            var reason = c.Notes.FirstOrDefault(x => x.StartsWith("BSCR not calculated", StringComparison.Ordinal)) ?? ModulesOff;
            b.NotApplicable("bscr.op", "Operational risk", reason, ExplanationFormat.Amount, Regulation.Bscr.Operational, ["OperationalRisk"]);
            b.NotApplicable("bscr.total", "BSCR (calculated)", reason, ExplanationFormat.Amount, source, ["CalculatedBscr"]);
            return null!;
        }

        var precursors = new List<string>();
        for (var i = 0; i < c.Components.Count; i++)
        {
            var component = c.Components[i];
            var n = (i + 1).ToString(CultureInfo.InvariantCulture);
            // Reuses the market or credit step only when its stored value equals the component
            // amount exactly. This joins the earlier group into the BSCR graph; otherwise a
            // separate input step is added, so two different numbers are never linked.
            if (component.Name == "Market" && market != null && component.Calculated && b.Get(market)?.Value is { } m && m == component.Amount)
            {
                precursors.Add(market);
                continue;
            }

            if (component.Name == "Credit" && credit != null && component.Calculated && b.Get(credit)?.Value is { } cr && cr == component.Amount)
            {
                precursors.Add(credit);
                continue;
            }

            // Uncalculated components are still added, marked as counted as zero. This keeps the
            // precursor list aligned index for index with c.Components and the matrix below.
            precursors.Add(b.Input($"bscr.component.{n}", $"{component.Name} charge", component.Amount, ExplanationFormat.Amount, component.Calculated ? component.Note : $"{component.Note} (counted as zero)", source));
        }

        // Correlation matrix: ones on the diagonal plus the entered correlations.
        var size = c.Components.Count;
        // The matrix is indexed in the same order as c.Components and precursors. The quadratic
        // expression relies on that alignment.
        var coefficients = new double[size, size];
        for (var i = 0; i < size; i++)
        {
            coefficients[i, i] = 1;
        }

        foreach (var term in c.CorrelationTerms)
        {
            var i = c.Components.FindIndex(x => x.Name == term.First);
            var j = c.Components.FindIndex(x => x.Name == term.Second);
            // Terms naming an unknown component, or pairing a component with itself, are skipped.
            // A repeated pair is overwritten by the later term, and both mirror cells are set so
            // the matrix stays symmetric.
            if (i >= 0 && j >= 0 && i != j)
            {
                coefficients[i, j] = coefficients[j, i] = term.Correlation;
            }
        }

        // With no correlations the matrix is the identity. For example, charges of 300 and 400
        // combine to √(300² + 400²) = 500.
        var basic = b.Calc(
            "bscr.basic", "BSCR before operational risk", c.BasicBscr,
            BermudaExplanationSupport.Quadratic(coefficients, 0), precursors,
            ExplanationFormat.Amount, c.CorrelationTerms.Count == 0 ? "Square root of the sum of the squared charges (no correlation entered)" : "Charges combined with the entered correlations", source, note: ToValidate);
        if (c.CorrelationTerms.Count > 0)
        {
            b.Table(BermudaExplanationSupport.Table("Entered correlations", [
                new("First", ExplanationFormat.Text), new("Second", ExplanationFormat.Text), new("Correlation", ExplanationFormat.Percent)],
                c.CorrelationTerms.Select(t => (object[])[t.First, t.Second, t.Correlation]).ToList(), c.CorrelationTerms.Count, string.Empty));
        }

        var totalParts = new List<string> { basic };
        string op;
        // Both the calculated flag and a non-null amount are needed before operational risk is
        // shown as percentage × basic BSCR. For example, 5% × 500 gives 25.
        if (c.OperationalRiskCalculated && c.OperationalRisk != null)
        {
            var percent = b.Input("bscr.op.pct", "Operational risk percentage", c.OperationalRiskPercentage, ExplanationFormat.Percent, "Capital modules section on the BMA sheet (the handbook range is 1% to 10%)", Regulation.Bscr.Operational, note: ToValidate);
            totalParts.Add(b.Calc("bscr.op", "Operational risk", c.OperationalRisk, "{0}*{1}", [percent, basic], ExplanationFormat.Amount, "Percentage × BSCR before operational risk", Regulation.Bscr.Operational, cells: ["OperationalRisk"]));
        }
        else
        {
            b.NotApplicable("bscr.op", "Operational risk", ModulesOff, ExplanationFormat.Amount, Regulation.Bscr.Operational, ["OperationalRisk"]);
        }

        if (c.BscrAdjustment != null)
        {
            // Added only when an adjustment was entered. The total expression then gains a third
            // placeholder, since Placeholders is sized from totalParts.Count.
            totalParts.Add(b.Input("bscr.adj", "Entered BSCR adjustment", c.BscrAdjustment, ExplanationFormat.Amount, "Capital modules section on the BMA sheet (signed amount)", source));
        }

        return b.Calc("bscr.total", "BSCR (calculated)", c.Bscr, BermudaExplanationSupport.Placeholders(totalParts.Count), totalParts, ExplanationFormat.Amount, "BSCR before operational risk + operational risk + adjustment", source, cells: ["CalculatedBscr"]);
    }

    private static string EcrGroup(ExplanationBuilder b, BermudaCapitalResult c, ExplanationContext ctx, string bscr)
    {
        var source = Regulation.Bscr.Ecr;
        b.Group("Minimum solvency margin and ECR", "ECR = larger of the BSCR and the minimum solvency margin (MSM).");
        // A null BSCR id also blocks the ECR steps, because the ECR expression needs the BSCR step
        // as a precursor.
        if (!c.EcrCalculated || bscr == null)
        {
            var reason = c.Notes.FirstOrDefault(x => x.StartsWith("ECR not calculated", StringComparison.Ordinal)) ?? ModulesOff;
            b.NotApplicable("bscr.msm", "Minimum solvency margin", reason, ExplanationFormat.Amount, Regulation.Bscr.MinimumMargin, ["MinimumSolvencyMargin"]);
            b.NotApplicable("bscr.ecr", "Calculated ECR", reason, ExplanationFormat.Amount, source, ["CalculatedEcr"]);
            return null!;
        }

        string msmBefore, ecrShare;
        if (c.MsmSupplied)
        {
            msmBefore = b.Input("bscr.msm.before", "Entered minimum solvency margin", c.MsmBeforeEcrShare, ExplanationFormat.Amount, "Capital modules section on the BMA sheet", Regulation.Bscr.MinimumMargin);
        }
        else
        {
            // Uses empty capital settings when the run has none, so the rate and threshold inputs
            // can still be read.
            var inputs = ctx.Run.BermudaBscrSettings?.Capital ?? new();
            var floor = b.Input("bscr.msm.floor", "MSM floor", c.MsmFloor, ExplanationFormat.Amount, "Capital modules section on the BMA sheet (Class E value)", Regulation.Bscr.MinimumMargin, note: ToValidate);
            var assets = b.Input("bscr.msm.assets", "Total assets for the MSM", c.MsmTotalAssets, ExplanationFormat.Amount, inputs.MsmTotalAssets.HasValue ? "Capital modules section on the BMA sheet" : "Solvency II results: total assets (shared valuation)");
            var rate = b.Input("bscr.msm.rate", "Asset rate up to the threshold", inputs.MsmAssetRate, ExplanationFormat.Percent, "Capital modules section on the BMA sheet", note: ToValidate);
            var threshold = b.Input("bscr.msm.threshold", "Asset threshold", inputs.MsmAssetThreshold, ExplanationFormat.Amount, "Capital modules section on the BMA sheet", note: ToValidate);
            var rateAbove = b.Input("bscr.msm.rate.above", "Asset rate above the threshold", inputs.MsmAssetRateAboveThreshold, ExplanationFormat.Percent, "Capital modules section on the BMA sheet", note: ToValidate);
            // Worked example: assets 200, threshold 100, rate 1% and rate above 0.5% give 1% × 100
            // + 0.5% × 100 = 1.5.
            var assetTerm = BermudaExplanationSupport.CalcOrInput(b, "bscr.msm.assetterm", "Asset-based amount", c.MsmAssetTerm,
                "{0}*MIN({1},{2})+{3}*MAX(0,{1}-{2})", [rate, assets, threshold, rateAbove],
                ExplanationFormat.Amount, "Rate × assets up to the threshold + rate above × the excess", "Asset-based amount", Regulation.Bscr.MinimumMargin);
            msmBefore = b.Calc("bscr.msm.before", "MSM before the ECR share", c.MsmBeforeEcrShare, "MAX({0},{1})", [floor, assetTerm], ExplanationFormat.Amount, "Larger of the floor and the asset-based amount", Regulation.Bscr.MinimumMargin);
        }

        // The ECR is built from the MSM before its share is applied. This ordering keeps the
        // dependency one-way: the final MSM step below depends on the ECR.
        var ecr = b.Calc("bscr.ecr", "Calculated ECR", c.CalculatedEcr, "MAX({0},{1})", [bscr, msmBefore], ExplanationFormat.Amount, "Larger of the BSCR and the minimum solvency margin", source, cells: ["CalculatedEcr"]);
        if (c.MsmSupplied)
        {
            // An entered margin is taken as it stands, without the ECR share.
            b.Calc("bscr.msm", "Minimum solvency margin", c.MinimumSolvencyMargin, "{0}", [msmBefore], ExplanationFormat.Amount, "Entered amount", Regulation.Bscr.MinimumMargin, cells: ["MinimumSolvencyMargin"]);
        }
        else
        {
            var share = b.Input("bscr.msm.share", "MSM share of the ECR", c.MsmEcrShare, ExplanationFormat.Percent, "Capital modules section on the BMA sheet (Class E value)", note: ToValidate);
            // For example, an MSM before share of 80, a share of 25% and an ECR of 500 give
            // MAX(80, 125) = 125.
            b.Calc("bscr.msm", "Minimum solvency margin", c.MinimumSolvencyMargin, "MAX({0},{1}*{2})", [msmBefore, share, ecr], ExplanationFormat.Amount, "Larger of the amount above and the share of the ECR (the share cannot raise the ECR)", Regulation.Bscr.MinimumMargin, cells: ["MinimumSolvencyMargin"]);
        }

        // Only the ECR id is returned. The MSM steps are reachable through their own ids and
        // cells.
        return ecr;
    }
}
