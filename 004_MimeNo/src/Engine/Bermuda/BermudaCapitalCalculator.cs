/*
 * Computes the Bermuda capital figures for one run and writes them into a
 * BermudaCalculationSummary and the BermudaCapitalResult it holds. Apply is the entry point and
 * runs the steps in a fixed order: credit risk, the BSCR covariance, the ECR, the coverage ECR and
 * target capital, the economic balance sheet, tiering, and finally the choice of eligible capital
 * and the coverage ratios. Each step reads what earlier steps left on the shared result. Ecr needs
 * result.Bscr, the risk margin prefers the BSCR or ECR figures, and tiering needs the coverage ECR
 * and the EBS available capital. A step that is switched off or lacks inputs leaves its fields
 * null, and later steps fall back to another source or add a note.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

/// <summary>
/// The Bermuda capital results: the BSCR aggregation, the enhanced capital requirement and the
/// economic balance sheet eligible capital.
///
/// The prescribed correlations are those of <c>Insurance (Prudential Standards) (Insurance Group
/// Solvency Requirement) Amendment Rules 2024</c>, Table A; the Class C/D/E rules give the same market,
/// credit and long-term values:
///
/// <code>
///   Basic BSCR = √( Σ_i Σ_j Co_ij · Charge_i · Charge_j ),  with the BMA Basic BSCR correlation matrix
///   ECR        = max(BSCR, minimum solvency margin)
/// </code>
///
/// The correlations: market–credit <b>25%</b>, market–(P&amp;C) 12.5%, market–(long-term)
/// 12.5%, credit–(P&amp;C) <b>50%</b>, credit–(long-term) <b>25%</b>, (P&amp;C)–(long-term) <b>0%</b>, with
/// matching rows, columns and 1 on the diagonal. A run's BSCR settings may supply a different value for
/// any pair; pairs it does not state take the prescribed value.
/// An entered LCAT charge is uncorrelated with the others (none is prescribed).
///
/// <para>The BSCR covariance computes the square root of the sum of the products of two risk component capital
/// requirements, with each product multiplied by the appropriate correlation factor from the BSCR
/// correlation matrix. The components are market risk, credit risk, LT insurance risk and P&amp;C
/// insurance risk. The total covariance amount is the basic solvency capital requirement ("BSCR"), which
/// is used in the ECR calculation.</para>
///
/// LT insurance risk is the net charge of the transitioned LT insurance module; P&amp;C insurance risk is
/// the net P&amp;C insurance charge. LCAT risk is an entered charge, combined as a separate component.
///
/// <para>The operational risk charge is the operational risk percentage (the handbook range is 1% to 10%)
/// multiplied by the basic BSCR. An entered BSCR adjustment is added to the BSCR.</para>
///
/// <para>The target capital level is the TCL multiplier (1.2 unless entered) times the ECR.</para>
///
/// <para>Eligible capital is the BSCR economic balance sheet: eligible assets less the sum of (1) the
/// best estimate liability of the insurer plus (2) the risk margin plus (3) the economic value of other
/// liabilities.</para>
/// </summary>
internal static partial class BermudaCapitalCalculator
{
    /// <summary>The Bermuda BSCR components, in the order of the correlation matrix (Basic BSCR rules).</summary>
    internal static readonly string[] Components = ["Market", "Credit", "Long-term", "Property and casualty", "LCAT"];

    /// <summary>
    /// Number formatting in the notes uses the invariant culture, so the report text does not
    /// change with the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// These names match the entries of Components. The BSCR step adds its component rows in
    /// exactly this order, so each row's position lines up with the row and column of the
    /// correlation matrix.
    /// </summary>
    internal const string MarketComponent = "Market";
    internal const string CreditComponent = "Credit";
    internal const string LongTermComponent = "Long-term";
    internal const string PropertyCasualtyComponent = "Property and casualty";
    internal const string LcatComponent = "LCAT";

    /// <summary>Projection horizon of the risk margin, in years.</summary>
    internal const int RiskMarginYears = 100;

    // ===================================================================== entry point

    internal static void Apply(RunModel run, CalculationPackage shared, BermudaCalculationSummary summary, BermudaBscrCalculationPackage? bermuda)
    {
        // The Bermuda package may be null; only the credit and equity-note paths read it, and both
        // handle null.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        ArgumentNullException.ThrowIfNull(summary);

        // Missing settings objects are replaced by defaults, so every later step can read cfg and
        // settings without null checks.
        var settings = run.BermudaBscrSettings ?? new BermudaBscrSettingsInput();
        var cfg = settings.Capital ?? new BermudaCapitalSettingsInput();
        var result = new BermudaCapitalResult();
        // The result is attached first and the EBS flag is reset. This way a run whose steps all
        // stay off still reports an empty result, not a stale one.
        summary.Capital = result;
        summary.EligibleCapitalFromEbs = false;
        // An entered LCAT charge counts as an enabled module even if every calculation flag is
        // off. This decides, at the end of Apply, whether the notes are kept.
        result.AnyModuleEnabled = cfg.CalculateCreditRisk || cfg.CalculateOperationalRisk || cfg.CalculateEcr || cfg.CalculateEbs || cfg.ApplyTiering || cfg.LcatCharge != null;
        // A negative LCAT charge becomes 0. A NaN or infinite value is treated as not entered
        // (null), so the BSCR step reports "No LCAT charge entered".
        result.LcatCharge = cfg.LcatCharge is { } lcat && double.IsFinite(lcat) ? Math.Max(0d, lcat) : null;

        // Credit risk must run before Bscr, because the credit component of the covariance reads
        // result.CreditRisk.
        if (cfg.CalculateCreditRisk)
        {
            CreditRisk(run, shared, settings, cfg, bermuda, result);
        }

        // Operational risk is a percentage of the basic BSCR, so the covariance is needed when
        // either the ECR or operational risk is requested.
        if (cfg.CalculateEcr || cfg.CalculateOperationalRisk) Bscr(run, summary, settings, cfg, result);

        // Equity risk of the liabilities takes no charge: the liability charges are the illiquidity
        // premium and currency risk, and the assets and any guarantees inside the run carry the equity
        // charge. The liabilities with equity-sensitive cash flows but no market sensitivity entered
        // are listed so they can be checked for variable annuity guarantees, which the BSCR would need
        // (a first-order capture would not represent them). It is a validation note, not a replacement
        // of the equity charge.
        var equityNotCharged = bermuda == null ? [] : bermuda.Liabilities
            .Where(x => x.EquityGuaranteeNotCharged).Select(x => x.LiabilityId)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The note is only added when a BSCR is requested, because it concerns what the BSCR does
        // not charge. At most ten liability ids are listed, followed by "and others".
        if (equityNotCharged.Count > 0 && (cfg.CalculateEcr || cfg.CalculateOperationalRisk))
        {
            result.ValidationNotes.Add("equity risk of liabilities — " + string.Join(", ", equityNotCharged.Take(10))
                + (equityNotCharged.Count > 10 ? " and others" : string.Empty)
                + " are equity-sensitive only through guarantees or discretionary benefits (no market sensitivity entered) and take no equity charge: the BSCR charges equity on the assets and variable annuity guarantees in the long-term module; confirm they hold no variable annuity guarantee");
        }

        // Ecr reads result.Bscr, which is only set when Bscr ran and found every required
        // component.
        if (cfg.CalculateEcr) Ecr(shared, cfg, result);

        // A complete ECR from the summary (entered or constructed) takes precedence over the ECR
        // calculated here for the coverage ratios and the target capital level.
        double? coverageEcr = summary.UsesCompleteEcr
            ? summary.FullEcr
            : result.CalculatedEcr;
        // A zero, negative or non-finite ECR sets no coverage ECR. The TCL and the coverage ratios
        // then stay null, and tiering adds the tiers without limits.
        if (coverageEcr is { } ecrForCoverage && double.IsFinite(ecrForCoverage) && ecrForCoverage > 0)
        {
            result.EcrForCoverage = ecrForCoverage;
            result.EcrForCoverageBasis = summary.UsesCompleteEcr
                ? summary.FullEcrIsConstructed ? "Constructed ECR" : "Entered ECR"
                : "Calculated ECR";
            // The multiplier must lie strictly between 0 and 10, otherwise 1.2 is used. For
            // example, with an ECR of 40 and no valid multiplier, the TCL is 1.2 × 40 = 48.
            result.TclMultiplier = cfg.TclMultiplier is > 0 and < 10 ? cfg.TclMultiplier : 1.2d;
            result.TargetCapitalLevel = result.TclMultiplier * ecrForCoverage;
        }

        // The EBS runs after the ECR because its risk margin can be projected from the ECR or BSCR
        // set above.
        if (cfg.CalculateEbs) Ebs(run, shared, summary, cfg, result);

        // Tiering must follow both the EBS and the coverage ECR. It derives Tier 1 from the EBS
        // available capital and caps the tiers by shares of the coverage ECR.
        if (cfg.ApplyTiering) Tiering(summary, cfg, result);

        // Which capital metrics report. User-supplied eligible capital is never overwritten; the
        // remaining priority is the tiered eligible capital, then the EBS available capital. The
        // coverage ratios follow the eligible capital and the requirements, both of which can appear
        // after the earlier metrics.
        if (!summary.EligibleCapitalIsUserSupplied)
        {
            // Tiered capital wins over the EBS figure only when tiering actually ran and produced
            // an amount.
            if (result.TieringApplied && result.TieredEligibleCapital is { } eligible)
            {
                summary.EligibleCapital = eligible;
                // Marked as EBS-based only when Tier 1 was not entered and an EBS existed, because
                // Tiering then derives Tier 1 from the EBS available capital.
                summary.EligibleCapitalFromEbs = result.EbsAvailableCapital != null && cfg.Tier1Capital == null;
                summary.EligibleCapitalBasis = "Eligible capital after the tier limits (the BMA tier limits are inputs to validate).";
            }
            else if (result.EbsAvailableCapital is { } available)
            {
                // Used only when tiering is off or could not run; the EBS figure is taken as the
                // eligible capital unchanged.
                summary.EligibleCapital = available;
                summary.EligibleCapitalFromEbs = true;
                summary.EligibleCapitalBasis = "Economic balance sheet available capital: assets − (best estimate + risk margin + other liabilities).";
            }
        }

        // The ratios use whatever eligible capital the summary ends with, whether supplied by the
        // user or chosen above. For example, eligible capital 60 against an ECR of 40 gives an ECR
        // coverage ratio of 1.5.
        if (summary.EligibleCapital is { } eligibleNow && double.IsFinite(eligibleNow))
        {
            if (result.EcrForCoverage is { } forCoverage && forCoverage > 0)
            {
                result.EcrCoverageRatio = eligibleNow / forCoverage;
            }

            if (result.TargetCapitalLevel is { } tcl && tcl > 0)
            {
                result.TclCoverageRatio = eligibleNow / tcl;
            }
        }

        // Only Notes is cleared. A run with no module enabled but a TCL from a complete ECR keeps
        // its notes.
        if (!result.AnyModuleEnabled && result.TargetCapitalLevel == null)
        {
            // Nothing is to be reported — the notes must not enter the report.
            result.Notes.Clear();
        }
    }

    // =================================================================== 1 — credit risk

    private static void CreditRisk(
        RunModel run,
        CalculationPackage shared,
        BermudaBscrSettingsInput settings,
        BermudaCapitalSettingsInput cfg,
        BermudaBscrCalculationPackage? bermuda,
        BermudaCapitalResult result)
    {
        // Entered factor rows drive CreditFactor; an empty table makes every exposure use the
        // default corporate bond factor.
        var factors = settings.CreditFactors ?? [];
        // An override with Include == false removes an item. The key is the normalised type and
        // id, e.g. "DERIVATIVE|SWAP1", matched against the "DERIVATIVE|" and "SFT|" prefixes used
        // below.
        var excluded = (run.BermudaItemOverrides ?? [])
            .Where(x => x.Include == false)
            .Select(x => Norm(x.ItemType) + "|" + Norm(x.ItemId))
            .ToHashSet(StringComparer.Ordinal);
        // Calculated derivatives are looked up by id without regard to case. If ids repeat, the
        // first calculated result is used.
        var derivativeResults = shared.Derivatives
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Derivatives and securities financing — counterparty exposure with the rating resolved in
        // BermudaBscrEngine.
        foreach (var input in run.Derivatives)
        {
            // A derivative with no calculated result is skipped, because its exposure is derived
            // from the calculated base value.
            if (excluded.Contains("DERIVATIVE|" + Norm(input.Id)) || !derivativeResults.TryGetValue(input.Id, out var calculated)) continue;
            var exposure = BermudaBscrEngine.DerivativeCounterpartyExposure(run, input, calculated.BaseValue);
            // Exposures of zero, negative or below 1e-12 produce no row. The derivative row is
            // charged on PositiveExposure, not on Exposure.
            if (exposure.Exposure <= 1e-12) continue;
            Add(result, factors, input.Id, "Derivative", "Derivative counterparty",
                FirstNonBlank(exposure.Counterparty, input.Name, input.Id), exposure.Rating, exposure.PositiveExposure, exposure.Collateral);
        }

        // The same first-wins, case-insensitive lookup as for derivatives, applied to the
        // calculated financing transactions.
        var financingById = shared.SecuritiesFinancingTransactions
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var input in run.SecuritiesFinancingTransactions)
        {
            if (excluded.Contains("SFT|" + Norm(input.Id)) || !financingById.TryGetValue(input.Id, out var calculated)) continue;
            var exposure = BermudaBscrEngine.FinancingCounterpartyExposure(run, input, calculated);
            // Financing rows pass Exposure itself as the gross amount, and the collateral is then
            // deducted in Add.
            if (exposure.Exposure <= 1e-12) continue;
            Add(result, factors, input.Id, "Securities financing", "Securities financing counterparty",
                FirstNonBlank(exposure.Counterparty, input.Name, input.Id), exposure.Rating, exposure.Exposure, exposure.Collateral);
        }

        // Entered exposures to a named counterparty, other than a derivative (whose exposure the
        // derivative value gives, and whose entered row only sets the rating).
        foreach (var entered in (settings.CounterpartyExposures ?? []).Where(x => string.IsNullOrWhiteSpace(x.DerivativeId)))
        {
            // A missing, non-finite, zero or negative entered exposure is ignored. A negative or
            // non-finite collateral counts as 0.
            if (entered.Exposure is not { } exposure || !double.IsFinite(exposure) || exposure <= 0) continue;
            var collateral = entered.Collateral is { } c && double.IsFinite(c) ? Math.Max(0d, c) : 0d;
            // The counterparty name and the id fall back on each other. A blank category becomes
            // "Other receivable", which is then used to match the factor table.
            Add(result, factors, FirstNonBlank(entered.Id, entered.Counterparty), "Entered exposure",
                FirstNonBlank(entered.Category, "Other receivable"), FirstNonBlank(entered.Counterparty, entered.Id),
                rating: Math.Clamp(entered.BscrRating ?? 8, 0, 8), exposure, collateral);
        }

        // Other Bermuda assets without a BSCR market classification carry no market charge, so they
        // take the counterparty factor (as an other receivable) here.
        if (cfg.CreditRiskIncludesUnclassifiedAssets && bermuda != null)
        {
            // Input assets and calculated assets are each indexed by id (case-insensitive, first
            // wins); both are needed to resolve a rating.
            var assets = run.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var assetResults = shared.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Only assets whose category string matches this text exactly, and whose base value is
            // above 1e-12, are charged here.
            foreach (var charge in bermuda.Assets.Where(x => x.BmaCategory == "Unclassified — no BSCR market charge" && x.BaseValue > 1e-12))
            {
                // When either the input or the calculated asset cannot be found, the asset counts
                // as unrated (8).
                var rating = assets.TryGetValue(charge.AssetId, out var asset) && assetResults.TryGetValue(charge.AssetId, out var calculated)
                    ? BermudaBscrEngine.ResolveRating(asset, calculated)
                    : 8;
                // Unclassified assets carry no collateral, so the full base value is charged. The
                // counterparty is the first non-blank of the issuer group, issuer, asset name and
                // id.
                Add(result, factors, charge.AssetId, "Asset without a BSCR market classification", "Other receivable",
                    FirstNonBlank(asset?.IssuerGroup, asset?.Issuer, charge.AssetName, charge.AssetId), rating, charge.BaseValue, 0);
            }
        }

        // The flag is set even when no exposure is found, so the BSCR uses a credit component of 0
        // as a calculated figure.
        result.CreditRiskCalculated = true;
        result.CreditRisk = result.CreditExposures.Sum(x => x.Charge);
        result.CreditFactorsUseDefaults = result.CreditExposures.Any(x => x.FactorIsDefault);

        result.Notes.Add(result.CreditExposures.Count == 0
            ? "Credit risk: no counterparty exposure (no derivative with a positive value, no financing transaction with a net exposure, no entered exposure, no unclassified asset)."
            : "Credit risk: " + result.CreditExposures.Count.ToString("N0", Inv) + " exposure(s) × factor by BSCR rating; a blank counterparty rating counts as unrated (8).");
        if (result.CreditFactorsUseDefaults)
        {
            result.ValidationNotes.Add("credit risk factors — where no factor is entered, the fixed income corporate bond factors by BSCR rating are used");
        }
    }

    /// <summary>
    /// Records one exposure row and its charge. The charge is the net exposure times the factor,
    /// with collateral able to reduce the net only down to 0. For example, an exposure of 100 with
    /// collateral 30 and factor 0.05 gives a net of 70 and a charge of 3.5.
    /// </summary>
    private static void Add(BermudaCapitalResult result, IReadOnlyList<BermudaCreditFactorInput> factors,
        string id, string origin, string category, string counterparty, int rating, double exposure, double collateral)
    {
        var (factor, isDefault) = CreditFactor(factors, category, rating);
        var net = Math.Max(0d, exposure - collateral);
        result.CreditExposures.Add(new BermudaCreditExposureResult
        {
            Id = id,
            Origin = origin,
            Category = category,
            Counterparty = counterparty,
            BscrRating = rating,
            Exposure = exposure,
            Collateral = collateral,
            NetExposure = net,
            Factor = factor,
            FactorIsDefault = isDefault,
            Charge = net * factor
        });
    }

    /// <summary>The charge factor on the input credit risk factors: an exact category-and-rating row, else a
    /// blank-category (or "*") row of the rating, else the fixed income corporate bond factor by BSCR
    /// rating.</summary>
    internal static (double Factor, bool IsDefault) CreditFactor(IReadOnlyList<BermudaCreditFactorInput> table, string category, int rating)
    {
        // Rows with a factor outside 0 to 1, or a non-finite factor, are ignored as if they were
        // not entered.
        static bool valid(BermudaCreditFactorInput x) => double.IsFinite(x.Factor) && x.Factor >= 0 && x.Factor <= 1;
        // LastOrDefault means a later row overrides an earlier duplicate. Categories are compared
        // after trimming and upper-casing, so "other receivable" matches "Other receivable".
        var exact = table.LastOrDefault(x => valid(x) && x.BscrRating == rating && Norm(x.Category) == Norm(category));
        var anyCategory = table.LastOrDefault(x => valid(x) && x.BscrRating == rating && (string.IsNullOrWhiteSpace(x.Category) || x.Category.Trim() == "*"));
        // Example: rows ("*", 3, 0.02) and ("Derivative counterparty", 3, 0.03) give 0.03 for a
        // derivative rated 3, and 0.02 for any other category rated 3.
        var chosen = exact ?? anyCategory;
        // Only the fallback to the corporate bond factor is flagged as a default; this flag drives
        // the credit validation note.
        return chosen == null ? (BermudaBscrEngine.CorporateFactor(rating), true) : (chosen.Factor, false);
    }

    // ================================================================ 2 — BSCR covariance

    private static void Bscr(
        RunModel run,
        BermudaCalculationSummary summary,
        BermudaBscrSettingsInput settings,
        BermudaCapitalSettingsInput cfg,
        BermudaCapitalResult result)
    {
        // Each required component that is unavailable adds an entry here. Any entry stops the
        // covariance after the component rows and correlations are recorded.
        var missing = new List<string>();
        // Module names are matched exactly and case-sensitively; the first match is used.
        var longTerm = summary.Insurance.Charges.FirstOrDefault(x => x.Module.Equals("LT insurance — transitioned", StringComparison.Ordinal));
        var propertyCasualty = summary.Insurance.Charges.FirstOrDefault(x => x.Module.Equals("P&C insurance", StringComparison.Ordinal));

        // Adds one component row. A null or non-finite amount is stored as 0 and marked not
        // calculated, so the amounts array always has one entry per component.
        void Component(string name, double? amount, bool calculated, string note)
        {
            if (amount is { } value && double.IsFinite(value))
            {
                result.Components.Add(new BermudaBscrComponentResult { Name = name, Amount = value, Calculated = calculated, Note = note });
                return;
            }

            result.Components.Add(new BermudaBscrComponentResult { Name = name, Amount = 0d, Calculated = false, Note = note });
        }

        // Insurance counts as on when the settings enable it or either insurance charge exists.
        // Only then does a missing LT or P&C charge block the BSCR.
        var insuranceOn = (run.BermudaInsuranceSettings?.Enabled ?? false) || longTerm != null || propertyCasualty != null;

        // Without a complete market risk the BSCR is not calculated, whatever the other components
        // are.
        if (summary.MarketRiskAvailable && double.IsFinite(summary.MarketRisk))
        {
            Component(MarketComponent, summary.MarketRisk, true, "Calculated market risk");
        }
        else
        {
            Component(MarketComponent, null, false, "Market risk is incomplete");
            missing.Add("complete market risk");
        }

        // A credit module that is off contributes 0 without blocking the BSCR. Market risk, by
        // contrast, is always required.
        if (cfg.CalculateCreditRisk && result.CreditRisk is { } credit)
        {
            Component(CreditComponent, credit, true, "Counterparty credit risk module");
        }
        else
        {
            Component(CreditComponent, 0d, false, "Credit risk module off: not included");
        }

        if (!insuranceOn)
        {
            Component(LongTermComponent, 0d, false, "Bermuda insurance inputs are off");
            Component(PropertyCasualtyComponent, 0d, false, "Bermuda insurance inputs are off");
        }
        else
        {
            // The net charge of the transitioned module is used; a missing module or non-finite
            // charge blocks the BSCR.
            if (longTerm?.NetCharge is { } longTermCharge && double.IsFinite(longTermCharge))
            {
                Component(LongTermComponent, longTermCharge, true, "LT insurance — transitioned, net");
            }
            else
            {
                Component(LongTermComponent, null, false, "LT insurance charge not available");
                missing.Add("the final LT insurance charge");
            }

            if (propertyCasualty?.NetCharge is { } propertyCasualtyCharge && double.IsFinite(propertyCasualtyCharge))
            {
                Component(PropertyCasualtyComponent, propertyCasualtyCharge, true, "P&C insurance, net");
            }
            else
            {
                Component(PropertyCasualtyComponent, null, false, "P&C insurance charge not available");
                missing.Add("the final P&C insurance charge");
            }
        }

        // LCAT is optional: when absent it enters as 0, so it adds nothing to the covariance.
        if (result.LcatCharge is { } lcat)
        {
            Component(LcatComponent, lcat, true, "Entered LCAT charge (not calculated by the application)");
        }
        else
        {
            Component(LcatComponent, 0d, false, "No LCAT charge entered");
        }

        int n = Components.Length;
        // A fresh matrix is built on each call, so entered correlations never change the
        // prescribed values for another run.
        var correlation = PrescribedCorrelation();
        int entered = 0;
        foreach (var input in settings.BscrCorrelations ?? [])
        {
            int first = ComponentIndex(input.First);
            int second = ComponentIndex(input.Second);
            // Pairs naming an unknown component, the same component twice, or a non-finite value
            // are skipped. Any other pair, including LCAT, can be entered.
            if (first < 0 || second < 0 || first == second || !double.IsFinite(input.Correlation)) continue;
            var rho = Math.Clamp(input.Correlation, -1d, 1d);
            // Both cells are set to keep the matrix symmetric. A later entry for the same pair
            // replaces an earlier one, but both are counted in entered.
            correlation[first, second] = correlation[second, first] = rho;
            entered++;
        }

        // Only off-diagonal pairs with a non-zero correlation are listed. The zero P&C–long-term
        // pair and every default LCAT pair therefore do not appear.
        for (int i = 0; i < n; i++)
        {
            for (int j = i + 1; j < n; j++)
            {
                if (correlation[i, j] != 0d)
                {
                    result.CorrelationTerms.Add(new BermudaBscrCorrelationTerm { First = Components[i], Second = Components[j], Correlation = correlation[i, j] });
                }
            }
        }

        result.ValidationNotes.Add(entered == 0
            ? "BSCR covariance — the prescribed Basic BSCR correlations (market–credit 0.25, market–P&C 0.125, market–long-term 0.125, credit–P&C 0.50, credit–long-term 0.25, P&C–long-term 0; Insurance (Prudential Standards) (Insurance Group Solvency Requirement) Amendment Rules 2024, Table A; the Class C/D/E rules give the same market, credit and long-term values); an entered LCAT charge is uncorrelated"
            : "BSCR covariance — the prescribed Basic BSCR correlations with " + entered.ToString("N0", Inv) + " entered correlation(s) replacing the prescribed value of their pair");

        // The component rows and correlation terms stay in the result even when the BSCR is not
        // calculated, so the report can show what was missing.
        if (missing.Count > 0)
        {
            result.Notes.Add("BSCR not calculated: " + string.Join("; ", missing) + " needed.");
            return;
        }

        // The amounts follow the row order of Components because the component rows were added in
        // that order.
        var amounts = result.Components.Select(x => x.Amount).ToArray();
        double variance = 0d;
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                // Example with market 100, credit 50 and the rest 0: 100² + 50² + 2 × 0.25 × 100 ×
                // 50 = 15,000, so the basic BSCR is √15,000 ≈ 122.47.
                variance += amounts[i] * amounts[j] * correlation[i, j];
            }
        }

        // Negative entered correlations can make the sum negative; it is floored at 0 before the
        // square root.
        result.BasicBscr = Math.Sqrt(Math.Max(0d, variance));
        result.BscrCalculated = true;

        if (cfg.CalculateOperationalRisk)
        {
            // The percentage is clamped to 0 to 1; a non-finite value becomes 10%. Continuing the
            // example, 10% gives 12.25 of operational risk.
            var percentage = double.IsFinite(cfg.OperationalRiskPercentage) ? Math.Clamp(cfg.OperationalRiskPercentage, 0d, 1d) : 0.1d;
            result.OperationalRiskCalculated = true;
            result.OperationalRiskPercentage = percentage;
            result.OperationalRisk = percentage * result.BasicBscr.Value;
            result.ValidationNotes.Add("operational risk percentage " + percentage.ToString("0.##%", Inv)
                + " of the BSCR (the handbook range is 1% to 10%, set by the operational risk management assessment)"
                + (percentage < 0.01 || percentage > 0.1 ? " — outside that range" : string.Empty));
        }

        result.BscrAdjustment = cfg.BscrAdjustment is { } adjustment && double.IsFinite(adjustment) ? adjustment : null;
        // The BSCR is the basic BSCR plus operational risk plus the adjustment. In the example
        // with no adjustment: 122.47 + 12.25 = 134.72.
        result.Bscr = result.BasicBscr.Value + (result.OperationalRisk ?? 0d) + (result.BscrAdjustment ?? 0d);

        // A copy with market set to 0 repeats the covariance; this relies on market being at index
        // 0.
        var withoutMarket = (double[])amounts.Clone();
        withoutMarket[0] = 0d;
        double varianceWithoutMarket = 0d;
        for (int i = 0; i < n; i++)
        {
            for (int j = 0; j < n; j++)
            {
                varianceWithoutMarket += withoutMarket[i] * withoutMarket[j] * correlation[i, j];
            }
        }

        // The same operational risk percentage is applied on top, but the BSCR adjustment is not.
        // In the example: 50 × 1.1 = 55.
        result.BscrExcludingMarketRisk = Math.Sqrt(Math.Max(0d, varianceWithoutMarket))
            * (1d + (result.OperationalRiskCalculated ? result.OperationalRiskPercentage : 0d));

        result.Notes.Add("BSCR: covariance of "
            + string.Join(", ", result.Components.Where(x => x.Calculated).Select(x => x.Name))
            + (result.OperationalRiskCalculated ? ", plus operational risk" : string.Empty)
            + (result.BscrAdjustment != null ? ", plus the entered adjustment" : string.Empty)
            + ".");

        // The note is added only once the BSCR itself is calculated.
        if (result.LcatCharge != null)
        {
            result.ValidationNotes.Add("LCAT — the entered charge enters the covariance as a separate component; confirm what it covers and how the return aggregates it");
        }
    }

    /// <summary>The BSCR correlation matrix: the prescribed Basic BSCR correlations
    /// (market–credit 0.25, market–P&amp;C 0.125, market–long-term 0.125, credit–P&amp;C 0.5,
    /// credit–long-term 0.25, P&amp;C–long-term 0).</summary>
    internal static double[,] PrescribedCorrelation()
    {
        // The matrix is sized from Components, so LCAT, at index 4, keeps 1 on the diagonal and 0
        // against every other component.
        int n = Components.Length;
        var m = new double[n, n];
        for (int k = 0; k < n; k++) m[k, k] = 1d;
        void Set(int i, int j, double rho) { m[i, j] = rho; m[j, i] = rho; }
        Set(0, 1, 0.25d);  // market–credit
        Set(0, 2, 0.125d); // market–(long-term)
        Set(0, 3, 0.125d); // market–(P&C)
        Set(1, 2, 0.25d);  // credit–(long-term)
        Set(1, 3, 0.5d);   // credit–(P&C)
        Set(2, 3, 0.0d);   // (P&C)–(long-term)
        return m;
    }

    /// <summary>The index of a Bermuda component in the correlation order, else -1. LCAT risk has no
    /// prescribed correlation, so an LCAT component enters the covariance uncorrelated.</summary>
    internal static int ComponentIndex(string name)
    {
        // Names are trimmed, upper-cased and stripped of spaces. For example, "Property and
        // casualty" becomes PROPERTYANDCASUALTY, so every name in Components maps back to its own
        // index.
        switch (Norm(name).Replace(" ", string.Empty, StringComparison.Ordinal))
        {
            case "MARKET":
            case "MARKETRISK": return 0;
            case "CREDIT":
            case "CREDITRISK":
            case "COUNTERPARTY": return 1;
            case "LONG-TERM":
            case "LONGTERM":
            case "LT":
            case "LTINSURANCE": return 2;
            case "P&CINSURANCE":
            case "PC":
            case "PROPERTYANDCASUALTY":
            case "P&C":
            case "GENERAL": return 3;
            case "LCAT": return 4;
            default: return -1;
        }
    }

    // ======================================================================== 3 — ECR

    private static void Ecr(CalculationPackage shared, BermudaCapitalSettingsInput cfg, BermudaCapitalResult result)
    {
        // The floor defaults to 0 and the ECR share to 25%; the share is clamped to 0 to 1.
        result.MsmFloor = double.IsFinite(cfg.MsmFloor) ? Math.Max(0d, cfg.MsmFloor) : 0d;
        result.MsmEcrShare = double.IsFinite(cfg.MsmEcrShare) ? Math.Clamp(cfg.MsmEcrShare, 0d, 1d) : 0.25d;

        // An entered margin of 0 or more is used as it stands and skips the asset formula and its
        // validation note.
        if (cfg.MinimumSolvencyMargin is { } enteredMsm && double.IsFinite(enteredMsm) && enteredMsm >= 0)
        {
            result.MsmSupplied = true;
            result.MsmBeforeEcrShare = enteredMsm;
        }
        else
        {
            // Entered total assets take precedence over the run's summary total; a negative or
            // non-finite total counts as 0.
            var totalAssets = cfg.MsmTotalAssets is { } enteredAssets && double.IsFinite(enteredAssets)
                ? enteredAssets
                : shared.Summary.TotalAssets;
            totalAssets = Math.Max(0d, double.IsFinite(totalAssets) ? totalAssets : 0d);
            var rate = double.IsFinite(cfg.MsmAssetRate) ? Math.Max(0d, cfg.MsmAssetRate) : 0d;
            var threshold = double.IsFinite(cfg.MsmAssetThreshold) ? Math.Max(0d, cfg.MsmAssetThreshold) : 0d;
            var rateAbove = double.IsFinite(cfg.MsmAssetRateAboveThreshold) ? Math.Max(0d, cfg.MsmAssetRateAboveThreshold) : 0d;
            result.MsmTotalAssets = totalAssets;
            // A tiered asset term. For example, assets 500, threshold 100, rate 1% and rate above
            // 0.5% give 1 + 2 = 3. With a floor of 2, the margin before the ECR share is 3.
            result.MsmAssetTerm = rate * Math.Min(totalAssets, threshold) + rateAbove * Math.Max(0d, totalAssets - threshold);
            result.MsmBeforeEcrShare = Math.Max(result.MsmFloor, result.MsmAssetTerm.Value);
            result.ValidationNotes.Add(string.Create(Inv,
                $"minimum solvency margin — floor {result.MsmFloor:N0}, {rate:0.##%} of assets up to {threshold:N0} and {rateAbove:0.##%} above, {result.MsmEcrShare:0.##%} of the ECR (Class E values; the amounts are in the reporting currency)"));
        }

        // The margin inputs are stored before this check, so they still appear in the result when
        // the ECR cannot be calculated.
        if (result.Bscr is not { } bscr)
        {
            result.Notes.Add("ECR not calculated: the BSCR is not available.");
            return;
        }

        // The ECR is the larger of the BSCR and the margin before the ECR share. Since the share
        // is at most 1, share × ECR never exceeds the ECR, so the share leg cannot change it.
        result.CalculatedEcr = Math.Max(bscr, result.MsmBeforeEcrShare.Value);
        // Continuing the example with a BSCR of 40: the ECR is 40 and the MSM is max(3, 0.25 × 40)
        // = 10. An entered margin is reported as it stands.
        result.MinimumSolvencyMargin = result.MsmSupplied
            ? result.MsmBeforeEcrShare
            : Math.Max(result.MsmBeforeEcrShare.Value, result.MsmEcrShare * result.CalculatedEcr.Value);
        result.EcrCalculated = true;
        result.Notes.Add("ECR = larger of the BSCR and the minimum solvency margin.");
    }

    // ====================================================== 4 — economic balance sheet

    private static void Ebs(
        RunModel run,
        CalculationPackage shared,
        BermudaCalculationSummary summary,
        BermudaCapitalSettingsInput cfg,
        BermudaCapitalResult result)
    {
        var totals = shared.Summary;
        result.EbsAssets = totals.TotalAssets;
        result.StandardBel = totals.BestEstimateLiabilities;
        // Other liabilities add the other, derivative and financing liabilities from the run
        // summary.
        result.EbsOtherLiabilities = totals.OtherLiabilities + totals.DerivativeLiabilities + totals.FinancingLiabilities;

        var sba = summary.SbaLink;
        // The SBA best estimate is used only when requested, when the SBA link was applied, and
        // when a required-asset amount exists.
        if (cfg.UseSbaBel && sba.Applied && summary.SbaRequiredAssets is { } sbaBel)
        {
            // Ids are trimmed and compared without regard to case; blank ids are dropped.
            var ids = sba.LiabilityIds
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var sbaLiabilities = shared.Liabilities.Where(x => ids.Contains(x.Id.Trim())).ToList();
            if (sbaLiabilities.Count > 0)
            {
                // Replaces only the standard best estimate of the matched liabilities. For
                // example, a total of 1,000 with 400 for the SBA liabilities and an SBA figure of
                // 380 gives 980.
                result.SbaLiabilitiesStandardBel = sbaLiabilities.Sum(x => x.BaseBel);
                result.SbaBel = sbaBel;
                result.SbaBelApplied = true;
                result.Notes.Add($"EBS: the SBA best estimate replaces the standard best estimate of {sbaLiabilities.Count.ToString("N0", Inv)} SBA liabilit{(sbaLiabilities.Count == 1 ? "y" : "ies")}.");
                if (sbaLiabilities.Count < ids.Count)
                {
                    var absent = ids.Count - sbaLiabilities.Count;
                    result.Notes.Add($"EBS: {absent.ToString("N0", Inv)} SBA liabilit{(absent == 1 ? "y is" : "ies are")} not in this run's liabilities.");
                }
            }
            else
            {
                result.Notes.Add("EBS: none of the SBA liabilities is in this run's liabilities, so the standard best estimate is kept.");
            }
        }
        else if (cfg.UseSbaBel)
        {
            result.Notes.Add("EBS: the standard best estimate is kept (" + (sba.Applied ? "no SBA worst-scenario result" : sba.Note.TrimEnd('.')) + ").");
        }

        result.EbsBestEstimate = result.SbaBelApplied
            ? result.StandardBel.Value - result.SbaLiabilitiesStandardBel.Value + result.SbaBel.Value
            : result.StandardBel;

        // Asking to exclude market risk has no effect unless Bscr produced the excluded figure;
        // the note records that fallback.
        if (cfg.RiskMarginExcludesMarketRisk && result.BscrExcludingMarketRisk == null)
        {
            result.ValidationNotes.Add("risk margin basis — RiskMarginExcludesMarketRisk is set but the BSCR is not calculated, so the risk margin uses the basis below, which includes market risk");
        }

        double? capital;
        string basis;
        // The capital for the risk margin is taken from the first available source in this order:
        // BSCR without market risk (if chosen), the BSCR (if chosen), the complete ECR, the
        // calculated ECR, the calculated BSCR, then the supported-scope requirement.
        if (cfg.RiskMarginExcludesMarketRisk && result.BscrExcludingMarketRisk is { } withoutMarket)
        {
            capital = withoutMarket;
            basis = "BSCR excluding market risk (credit, insurance and operational risk)";
            result.ValidationNotes.Add("risk margin basis — the BSCR without market risk (the market risk of the assets is treated as hedgeable by a transferee); confirm against the economic balance sheet rules for the licence");
        }
        else if (cfg.RiskMarginOnBscr && result.Bscr is { } bscr)
        {
            capital = bscr;
            basis = "calculated BSCR";
        }
        else if (summary.UsesCompleteEcr)
        {
            capital = summary.FullEcr;
            basis = summary.FullEcrIsConstructed ? "constructed ECR" : "entered ECR";
        }
        else if (result.CalculatedEcr is { } ecr)
        {
            capital = ecr;
            basis = "calculated ECR";
        }
        else if (result.Bscr is { } calculatedBscr)
        {
            capital = calculatedBscr;
            basis = "calculated BSCR";
        }
        else if (!summary.UsesAssetProxyDenominator && summary.SupportedScopeCapitalRequirement is { } requirement)
        {
            capital = requirement;
            basis = summary.UsesMarketOnlyDenominator ? "calculated market risk" : "calculated requirement (market + LT + P&C)";
        }
        else
        {
            capital = null;
            basis = string.Empty;
        }

        // The cost of capital defaults to 6% and the run-off rate to 10% a year; both are clamped
        // to 0 to 1.
        result.RiskMarginCostOfCapital = double.IsFinite(cfg.RiskMarginCostOfCapital) ? Math.Clamp(cfg.RiskMarginCostOfCapital, 0d, 1d) : 0.06d;
        result.RiskMarginRunoffRate = double.IsFinite(cfg.RiskMarginRunoffRate) ? Math.Clamp(cfg.RiskMarginRunoffRate, 0d, 1d) : 0.1d;
        result.ValidationNotes.Add(string.Create(Inv,
            $"risk margin — {result.RiskMarginCostOfCapital:0.##%} cost of capital on a projected capital running off by {result.RiskMarginRunoffRate:0.##%} a year over {RiskMarginYears} years"));

        // A null, non-finite or negative starting capital stops the EBS. EbsAvailableCapital stays
        // null, so Apply and Tiering fall back to the summary's eligible capital.
        if (capital is not { } start || !double.IsFinite(start) || start < 0)
        {
            result.Notes.Add("EBS not calculated: no ECR, BSCR or calculated requirement is available for the risk margin (the 10% of assets proxy is not used).");
            return;
        }

        result.RiskMarginCapital = start;
        result.RiskMarginCapitalBasis = basis;
        // The curve is chosen once, before the projection loop, so every year is discounted on the
        // same curve.
        var rate = DiscountRates(run, out var curveName);
        result.RiskMarginDiscountCurve = curveName;

        double presentValue = 0d;
        for (int year = 0; year < RiskMarginYears; year++)
        {
            // Capital runs off geometrically: year y holds start × (1 − run-off)^y. Year 0 is
            // always kept; the loop stops at the first later year that reaches 0, for example from
            // year 1 when the run-off is 100%.
            double projected = start * Math.Pow(1d - result.RiskMarginRunoffRate, year);
            if (year > 0 && projected <= 0) break;
            // Year y is discounted at tenor y + 1, so the first year's capital is discounted for
            // one full year.
            double tenor = year + 1d;
            double discountRate = rate(tenor);
            double discountFactor = Math.Pow(1d + discountRate, -tenor);
            double contribution = result.RiskMarginCostOfCapital * projected * discountFactor;
            // The present value accumulates the discounted capital. The cost of capital is applied
            // once to the total, which equals the sum of the row contributions.
            presentValue += projected * discountFactor;
            result.RiskMarginRows.Add(new BermudaRiskMarginRow
            {
                Year = year,
                ProjectedCapital = projected,
                DiscountRate = discountRate,
                DiscountFactor = discountFactor,
                Contribution = contribution
            });
        }

        result.RiskMarginPresentValue = presentValue;
        // Example: start 100, run-off 10%, zero rate. The sum of 100 × 0.9^y over 100 years is
        // about 999.97, so at 6% the risk margin is about 60.0.
        result.RiskMargin = result.RiskMarginCostOfCapital * presentValue;
        result.EbsLiabilities = result.EbsBestEstimate.Value + result.RiskMargin.Value + result.EbsOtherLiabilities.Value;
        // Available capital is assets less the best estimate (SBA-adjusted if applied), the risk
        // margin and the other liabilities; it can be negative.
        result.EbsAvailableCapital = result.EbsAssets.Value - result.EbsLiabilities.Value;
        result.EbsCalculated = true;
        result.Notes.Add($"EBS: risk margin on the projected {basis}, discounted on the {curveName}.");
    }

    // ====================================================================== 5 — tiering

    /// <summary>Eligible capital after the tier limits: Tier 3 is capped at its share of the ECR, then Tier 2
    /// plus eligible Tier 3 at their share; Tier 1 (entered, else the EBS available capital, else the eligible
    /// capital, less Tier 2 and Tier 3) counts in full, and its minimum share of the ECR is a check only.
    /// Without an ECR the tiers are added unlimited.</summary>
    private static void Tiering(BermudaCalculationSummary summary, BermudaCapitalSettingsInput cfg, BermudaCapitalResult result)
    {
        // Entered Tier 2 and Tier 3 amounts are floored at 0 and default to 0. Shares fall back to
        // their defaults when not finite.
        static double? Entered(double? value) => value is { } v && double.IsFinite(v) ? Math.Max(0d, v) : null;
        static double Share(double value, double fallback) => double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : fallback;
        var tier2 = Entered(cfg.Tier2Capital) ?? 0d;
        var tier3 = Entered(cfg.Tier3Capital) ?? 0d;
        double tier1;
        // An entered Tier 1 is taken as it stands, negative values included; only a derived Tier 1
        // is computed as the remainder.
        if (cfg.Tier1Capital is { } t1 && double.IsFinite(t1))
        {
            tier1 = t1;
            result.Tier1Supplied = true;
        }
        else if ((result.EbsAvailableCapital ?? summary.EligibleCapital) is { } available && double.IsFinite(available))
        {
            // Tier 1 is the available capital less Tier 2 and Tier 3. When neither was entered,
            // all the capital is assumed to be Tier 1.
            tier1 = available - tier2 - tier3;
            result.TiersAssumed = cfg.Tier2Capital == null && cfg.Tier3Capital == null;
        }
        else
        {
            result.Notes.Add("Tiering not applied: no Tier 1 capital entered and no economic balance sheet or eligible capital to derive it from.");
            return;
        }

        result.Tier1 = tier1;
        result.Tier2 = tier2;
        result.Tier3 = tier3;
        // The defaults are a 60% Tier 1 minimum, a 15% Tier 3 maximum and a 40% Tier 2 + Tier 3
        // maximum.
        result.Tier1MinimumShare = Share(cfg.Tier1MinimumShare, 0.60d);
        result.Tier3MaximumShare = Share(cfg.Tier3MaximumShare, 0.15d);
        result.Tier2And3MaximumShare = Share(cfg.Tier2And3MaximumShare, 0.40d);
        result.TieringApplied = true;
        // This uses the coverage ECR that Apply set before calling Tiering, so a complete ECR
        // takes precedence over the calculated one here too.
        if (result.EcrForCoverage is { } ecr)
        {
            result.Tier3Eligible = Math.Min(tier3, result.Tier3MaximumShare * ecr);
            // Example with an ECR of 100, Tier 1 80, Tier 2 30 and Tier 3 20: Tier 3 is capped at
            // 15, Tier 2 + Tier 3 at min(45, 40) = 40, so the eligible capital is 120.
            result.Tier2And3Eligible = Math.Min(tier2 + result.Tier3Eligible.Value, result.Tier2And3MaximumShare * ecr);
            result.TieredEligibleCapital = tier1 + result.Tier2And3Eligible.Value;
            // The Tier 1 minimum is a check only and does not cap anything. The 1e-9 tolerance
            // keeps rounding from failing an exact match, e.g. 60 against 60% of 100.
            result.Tier1MinimumMet = tier1 >= result.Tier1MinimumShare * ecr - 1e-9;
            result.Notes.Add("Tiering: Tier 1 + Tier 2 and Tier 3 within their shares of the ECR"
                + (result.Tier1MinimumMet == true ? "." : "; Tier 1 is below its minimum share of the ECR."));
        }
        else
        {
            result.TieredEligibleCapital = tier1 + tier2 + tier3;
            result.Notes.Add("Tiering: no ECR is available, so Tier 1, Tier 2 and Tier 3 are added without the tier limits.");
        }

        result.ValidationNotes.Add(string.Create(Inv,
            $"tier limits — Tier 1 at least {result.Tier1MinimumShare:0.##%}, Tier 3 at most {result.Tier3MaximumShare:0.##%} and Tier 2 + Tier 3 at most {result.Tier2And3MaximumShare:0.##%} of the ECR; confirm them against the eligible capital rules for the licence"));
    }

    /// <summary>The discount rate by tenor for the risk margin: the BMA base curve of the reporting
    /// currency where it has two or more tenors, else the risk-free base curve, else a zero rate.</summary>
    private static Func<double, double> DiscountRates(RunModel run, out string curveName)
    {
        // Curve points are filtered to the reporting currency, the "Base" scenario, positive
        // tenors and finite rates.
        var currency = Norm(run.ReportingCurrency);
        var points = (run.BermudaCurves ?? [])
            .Where(x => Norm(x.Currency) == currency
                && BermudaCurveScenarios.Normalize(x.Scenario) == "Base"
                && x.TenorYears > 0
                && double.IsFinite(x.Rate))
            .ToList();

        // A single tenor is not enough to use the BMA curve, so fewer than two distinct tenors go
        // straight to the risk-free curve.
        if (points.Select(x => x.TenorYears).Distinct().Count() >= 2)
        {
            var context = new BermudaCurveContext(points, 100000);
            try
            {
                // Probing one tenor makes a curve that cannot produce a rate fail here, inside the
                // try, rather than later in the risk margin loop.
                context.Rate(currency, "Base", 1d);
                curveName = "BMA base curve (" + currency + ")";
                return t => context.Rate(currency, "Base", t);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                // Fall back to the risk-free curve.
            }
        }

        // The fallback curve is the run's risk-free base curve for the regime and currency; it is
        // probed the same way.
        var curves = new CurveSet(run.Curves ?? [], false);
        try
        {
            curves.Rate(run.Regime, currency, CurveType.RFR, CurveScenario.Base, 1d);
            curveName = "risk-free base curve (" + currency + ")";
            return t => curves.Rate(run.Regime, currency, CurveType.RFR, CurveScenario.Base, t);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // Only invalid-operation and argument exceptions lead to a zero rate; the note names
            // this basis so the report shows no discounting.
            curveName = "zero rate (no curve for the reporting currency)";
            return _ => 0d;
        }
    }

    // ========================================================================= helpers

    private static string Norm(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Returns the first value that is not null or blank, trimmed, or an empty string when all
    /// values are blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;
}
