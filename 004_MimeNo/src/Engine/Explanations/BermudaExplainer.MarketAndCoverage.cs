/*
 * Builds the explanation rows for the Bermuda concentration risk, market risk, gross currency
 * sensitivity and capital coverage sections. Each method opens a group on the shared
 * ExplanationBuilder and adds input, calculated or not-applicable rows keyed by "bscr."
 * identifiers. Methods that return a string return the key of their headline row, or null when no
 * usable row exists, so a later expression can cite it as an operand: MarketRisk takes a
 * concentration key like the one ConcentrationRisk returns, and Coverage takes market, currency
 * and capital module keys. Displayed values are read from BermudaCalculationSummary, while the
 * formulas only record how each figure is composed.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explanations for the optional Bermuda BSCR overlay (Bermuda_BSCR.xlsx semantics).
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Explains concentration risk at one of three depths: not applicable, a single input when no
    /// BMA package is supplied, or a calculated row that splits the total into asset and derivative
    /// parts and then adds the counterparty group ranking. It returns the key of the headline row
    /// so market risk can cite it.
    /// </summary>
    private static string ConcentrationRisk(
        ExplanationBuilder b, BermudaCalculationSummary s, BermudaBscrCalculationPackage? bma)
    {
        RegulationReference reference = Regulation.Bscr.Concentration;
        b.Group("Concentration risk (C_conc)",
            "Charges on the ten largest counterparty groups, added across assets and derivatives (no diversification with the other market components).");

        // A null display value means the classification step produced nothing usable, which is a
        // different case from a partial result flagged by ConcentrationRiskAvailable below.
        if (s.DisplayConcentrationRisk is null)
        {
            b.NotApplicable("bscr.conc", "Concentration risk",
                "Not calculated: the BMA classification of the eligible items is unresolved.",
                ExplanationFormat.Amount, reference, [nameof(BermudaCalculationSummary.DisplayConcentrationRisk)]);
            // No row key exists in this case, so null is returned through the null-forgiving
            // operator and callers see the concentration operand as absent.
            return null!;
        }

        // A partial result is still shown, but every headline row below carries this warning; a
        // complete result gets an empty note.
        string note = s.ConcentrationRiskAvailable
            ? string.Empty
            : "Partial: at least one eligible item could not be classified.";

        // Without the package there are no per-table rows to sum, so the summary total is shown
        // directly as an input.
        if (bma is null)
        {
            return b.Input("bscr.conc", "Concentration risk", s.ConcentrationRisk, ExplanationFormat.Amount,
                "Calculated concentration risk", reference, note: note,
                cells: [nameof(BermudaCalculationSummary.DisplayConcentrationRisk)]);
        }

        // Rows whose concentration charge is null count as zero, so assets with charges 100, null
        // and 40 give 140.
        string assets = b.Input("bscr.conc.assets", "Asset concentration charges",
            bma.Assets.Sum(x => x.ConcentrationCharge ?? 0), ExplanationFormat.Amount,
            "Sum of the BMA | Concentration column over the asset tables", reference);
        string derivatives = b.Input("bscr.conc.derivatives", "Derivative concentration charges",
            bma.Derivatives.Sum(x => x.ConcentrationCharge ?? 0), ExplanationFormat.Amount,
            "Sum of the BMA | Concentration column on the derivative table", reference);

        // The displayed figure is s.ConcentrationRisk, not a recomputed sum; the expression only
        // links the two part rows as operands {0} and {1}.
        string result = b.Calc("bscr.conc", "Concentration risk", s.ConcentrationRisk, "{0}+{1}",
            [assets, derivatives], ExplanationFormat.Amount,
            "Asset + derivative concentration charges", reference, note: note,
            cells: [nameof(BermudaCalculationSummary.DisplayConcentrationRisk)]);

        // Counterparty group ranking.
        AddGroupRanking(b, bma, []);
        return result;
    }

    /// <summary>
    /// Combines the five market component keys with the interest correlation row. It returns the
    /// full market risk key only when every component is present and the summary marks market risk
    /// available; in every other path it returns null, even when a subtotal row is written.
    /// </summary>
    private static string? MarketRisk(ExplanationBuilder b, BermudaCalculationSummary s,
        string? fi, string? eq, string? ir, string? fx, string? conc)
    {
        RegulationReference reference = Regulation.Bscr.MarketRisk;
        b.Group("Market risk",
            "The five components combined with the BMA market correlation matrix: fixed income–equity 50%; currency 25% with fixed income, equity and interest; interest 25% with fixed income and equity when the downward shock binds and 0% when the upward shock binds; concentration uncorrelated.");

        // The comparison ignores case, so "Up" and "up" both give 0%, while "Down", an empty value
        // or any other text gives 25%.
        bool upwardInterestShockBinds = s.InterestBindingDirection.Equals("Up", StringComparison.OrdinalIgnoreCase);
        // The correlation is added as an input row so the market expression can cite it as its
        // sixth operand.
        string correlation = b.Input("bscr.mkt.corr", "Interest correlation with fixed income and equity",
            upwardInterestShockBinds ? 0 : 0.25, ExplanationFormat.Percent,
            upwardInterestShockBinds
                ? "0% because the upward interest shock binds"
                : "25% because the downward interest shock binds (or neither shock gives a loss)",
            reference);

        // Both the summary flag and all five keys are required; a missing key with the flag set
        // still falls through to the subtotal path.
        if (s.MarketRiskAvailable && fi is not null && eq is not null && ir is not null && fx is not null && conc is not null)
        {
            return b.Calc("bscr.mkt", "Market risk", s.MarketRisk, MarketExpression,
                [fi, eq, ir, fx, conc, correlation], ExplanationFormat.Amount,
                "Components combined with the market correlation matrix", reference,
                cells: new[]
                {
                    nameof(BermudaCalculationSummary.DisplayDashboardMarketRisk),
                    nameof(BermudaCalculationSummary.DisplayMarketRisk)
                });
        }

        // This not-applicable row is written before the subtotal check, so an incomplete market
        // risk is always reported as such, whether or not a subtotal follows.
        b.NotApplicable("bscr.mkt.complete", "Market risk", "Not all market components are complete, so only the subtotal of the calculated components is shown.",
            ExplanationFormat.Amount, reference, [nameof(BermudaCalculationSummary.DisplayMarketRisk)]);

        // Without any calculated component the dashboard market cell is also marked not applicable
        // and no subtotal rows are written.
        if (!s.MarketRiskSubtotalAvailable)
        {
            b.NotApplicable("bscr.mkt.subtotal", "Market risk subtotal", "No market component could be calculated.",
                ExplanationFormat.Amount, reference,
                [nameof(BermudaCalculationSummary.DisplayDashboardMarketRisk)]);
            return null;
        }

        // Each missing key is replaced by its own zero input row keyed bscr.mkt.{part}.none, so
        // the subtotal expression keeps all six operands in the same positions as the full
        // formula.
        string fiValue = Dry(fi, "Fixed income risk", "fi");
        string eqValue = Dry(eq, "Equity risk", "eq");
        string irValue = Dry(ir, "Interest rate risk", "int");
        string fxValue = Dry(fx, "Currency risk", "fx");
        string concValue = Dry(conc, "Concentration risk", "conc");
        // A component without calculated rows enters the subtotal as zero, as in the engine.
        string Dry(string? key, string label, string part) => key ?? b.Input($"bscr.mkt.{part}.none", label, 0, ExplanationFormat.Amount,
            "No calculated rows: counted as zero in the subtotal", reference);

        // The subtotal uses the same expression as the full market risk but targets only the
        // dashboard cell, and its key is discarded because null is returned next.
        b.Calc("bscr.mkt.subtotal", "Market risk subtotal", s.MarketRiskSubtotal, MarketExpression,
            [fiValue, eqValue, irValue, fxValue, concValue, correlation], ExplanationFormat.Amount,
            "Calculated components combined with the market correlation matrix", reference,
            note: "Supported line items only: this is not the complete market risk.",
            cells: [nameof(BermudaCalculationSummary.DisplayDashboardMarketRisk)]);
        return null;
    }

    /// <summary>
    /// Explains the gross FX sensitivity, which is informational only and returns no key. It writes
    /// one of three forms: not applicable, a single input without the package, or a sum of four
    /// per-table parts.
    /// </summary>
    private static void GrossSensitivity(
        ExplanationBuilder b, BermudaCalculationSummary s, BermudaBscrCalculationPackage? bma)
    {
        RegulationReference reference = Regulation.Bscr.Currency;
        b.Group("Gross currency sensitivity (not capital)",
            "Sum of the item FX sensitivities (|value| × shock) before any netting; not used in market risk.");

        // The label alone signals whether some items are missing from the total; the row structure
        // is the same either way.
        string label = s.GrossCurrencySensitivityIsPartial
            ? "Available line FX sensitivities"
            : "Gross line FX sensitivities";
        if (s.GrossCurrencySensitivity is null)
        {
            b.NotApplicable("bscr.gross", label,
                "Not available: the FX sensitivity of the foreign-currency items could not be calculated.",
                ExplanationFormat.Amount, reference, [nameof(BermudaCalculationSummary.GrossCurrencySensitivity)]);
        }
        else if (bma is null)
        {
            // Without the package the section total is an input.
            b.Input("bscr.gross", label, s.GrossCurrencySensitivity, ExplanationFormat.Amount,
                "Sum of the item FX sensitivities", reference,
                note: "Not capital: currency capital nets assets, liabilities and hedges per currency.",
                cells: [nameof(BermudaCalculationSummary.GrossCurrencySensitivity)]);
        }
        else
        {
            // Keeps only finite, non-null sensitivities and floors negatives at zero, so the
            // values 5, −2, null and NaN give 5.
            static double Part(IEnumerable<double?> values)
                => values.Where(v => v is { } x && double.IsFinite(x)).Sum(v => Math.Max(0, v!.Value));

            // Only rows flagged CurrencyApplicable contribute, in each of the four tables.
            string assets = b.Input("bscr.gross.assets", "Assets",
                Part(bma.Assets.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge)),
                ExplanationFormat.Amount, "Sum of the BMA | FX sensitivity column over the asset tables (foreign-currency items)", reference);
            string liabilities = b.Input("bscr.gross.liabilities", "Liabilities",
                Part(bma.Liabilities.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge)),
                ExplanationFormat.Amount, "Sum of the BMA | FX sensitivity column on the liability table (foreign-currency items)", reference);
            string derivatives = b.Input("bscr.gross.derivatives", "Derivatives",
                Part(bma.Derivatives.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge)),
                ExplanationFormat.Amount, "Sum of the BMA | FX sensitivity column on the derivative table", reference);
            string financing = b.Input("bscr.gross.financing", "Financing transactions",
                Part(bma.SecuritiesFinancingTransactions.Where(x => x.CurrencyApplicable).Select(x => x.CurrencyCharge)),
                ExplanationFormat.Amount, "Sum of the BMA | FX sensitivity column on the financing table", reference);
            // The same key bscr.gross as in the other branches, with both a formula description
            // and an input description passed to the shared helper.
            BermudaExplanationSupport.CalcOrInput(b, "bscr.gross", label, s.GrossCurrencySensitivity,
                "{0}+{1}+{2}+{3}", [assets, liabilities, derivatives, financing], ExplanationFormat.Amount,
                "Assets + liabilities + derivatives + financing transactions", "Sum of the item FX sensitivities",
                reference, [nameof(BermudaCalculationSummary.GrossCurrencySensitivity)], null,
                "Not capital: currency capital nets assets, liabilities and hedges per currency.");
        }
    }

    /// <summary>
    /// Explains the numerator, two denominators, the headline and supported-scope ratios, then
    /// delegates the SBA uplift and target capital. It returns the headline ratio key, or null when
    /// that ratio is not available.
    /// </summary>
    private static string? Coverage(ExplanationBuilder b, BermudaCalculationSummary s,
        ExplanationContext ctx, string? market, string? fxFinal, CapitalKeys modules)
    {
        RegulationReference reference = Regulation.Bscr.Coverage;
        b.Group("Capital coverage", "Eligible capital divided by the capital requirement; the SBA uplift is deducted from capital for the SBA-adjusted ratio.");

        // Numerator: `EligibleCapitalIsUserSupplied` decides the source.
        string? capital = null;
        // A calculated row is used only when capital is not user supplied and the eligible-capital
        // module key exists; otherwise a present value falls through to an input row.
        if (s.EligibleCapital is not null && !s.EligibleCapitalIsUserSupplied && modules.Eligible is not null)
        {
            capital = b.Calc("bscr.cov.capital", "Eligible capital (calculated)",
                s.EligibleCapital, "{0}", [modules.Eligible], ExplanationFormat.Amount,
                s.Capital.TieringApplied
                    ? "Eligible capital after the tier limits"
                    : "Economic balance sheet available capital",
                reference, note: "Used because eligible capital is not entered.",
                cells: [nameof(BermudaCalculationSummary.EligibleCapital)]);
        }
        else if (s.EligibleCapital is not null)
        {
            // The label and description separate entered capital from the net assets figure used
            // when the entry is blank.
            capital = b.Input("bscr.cov.capital",
                s.EligibleCapitalIsUserSupplied ? "Eligible capital" : "Eligible capital (net assets proxy)",
                s.EligibleCapital, ExplanationFormat.Amount,
                s.EligibleCapitalIsUserSupplied
                    ? "Entered eligible capital (capital-ratio inputs on the dashboard)"
                    : "Valuation net assets (total assets − valuation liabilities), used because eligible capital is blank",
                reference, cells: [nameof(BermudaCalculationSummary.EligibleCapital)]);
        }
        else
        {
            // Capital stays null here, which forces both coverage ratios below into their
            // not-applicable rows.
            b.NotApplicable("bscr.cov.capital", "Eligible capital", "No eligible capital is available.",
                ExplanationFormat.Amount, reference, [nameof(BermudaCalculationSummary.EligibleCapital)]);
        }

        // Denominator: the asset proxy, market risk alone, or the calculated BSCR requirement.
        string? requirement = null;
        // The supported-scope requirement is chosen from three forms in priority order: the asset
        // proxy, market risk alone, then the module sum or a plain input.
        if (s.SupportedScopeCapitalRequirement is { } denominator)
        {
            if (s.UsesAssetProxyDenominator)
            {
                string assetsValue = b.Input("bscr.cov.assets", "Total valuation assets",
                    ctx.Results.Summary.TotalAssets, ExplanationFormat.Amount,
                    "Solvency II results: total assets (shared valuation)");
                // The 10% share is a fixed input, so total assets of 5,000,000 give a proxy
                // requirement of 500,000; the ABS in the expression makes −5,000,000 give the
                // same.
                string share = b.Input("bscr.cov.assets.share", "Proxy share of assets",
                    0.1, ExplanationFormat.Percent,
                    "Used while calculated BSCR modules are incomplete");
                requirement = BermudaExplanationSupport.CalcOrInput(b, "bscr.cov.supported",
                    "Proxy requirement (10% of assets)", denominator, "ABS({0})*{1}", [assetsValue, share],
                    ExplanationFormat.Amount, "10% of total valuation assets", "Proxy requirement", reference,
                    [nameof(BermudaCalculationSummary.SupportedScopeCapitalRequirement)], null,
                    "Not a BSCR: calculated BSCR modules are incomplete. Enter the complete ECR or complete the missing modules.");
            }
            else if (s.UsesMarketOnlyDenominator && market is not null)
            {
                // Reached only when the market key exists; a market-only summary without a market
                // key falls to the insurance branch below.
                requirement = b.Calc("bscr.cov.supported", "Calculated market risk (insurance off)", denominator, "{0}",
                    [market], ExplanationFormat.Amount,
                    "Market risk alone, because Bermuda insurance inputs are switched off", reference,
                    note: "Not a BSCR or ECR.",
                    cells: [nameof(BermudaCalculationSummary.SupportedScopeCapitalRequirement)]);
            }
            else
            {
                // Modules are matched by exact ordinal text and the first match wins, so any
                // change to these module names breaks the lookup.
                BermudaInsuranceChargeResult? lt = s.Insurance.Charges
                    .FirstOrDefault(x => x.Module.Equals("LT insurance — transitioned", StringComparison.Ordinal));
                BermudaInsuranceChargeResult? pc = s.Insurance.Charges
                    .FirstOrDefault(x => x.Module.Equals("P&C insurance", StringComparison.Ordinal));
                // The three-part formula needs the market key and both net charges; if any is
                // missing, the requirement is shown as a plain input.
                if (market is not null && lt?.NetCharge is { } ltCharge && pc?.NetCharge is { } pcCharge)
                {
                    string ltValue = b.Input("bscr.cov.lt", "Long-term insurance (transitioned), net",
                        ltCharge, ExplanationFormat.Amount, "Insurance risk table: LT insurance — transitioned",
                        Regulation.Bscr.LongTermTransition);
                    string pcValue = b.Input("bscr.cov.pc", "P&C insurance, net", pcCharge, ExplanationFormat.Amount,
                        "Insurance risk table: P&C insurance", Regulation.Bscr.PropertyCasualty);
                    requirement = BermudaExplanationSupport.CalcOrInput(b, "bscr.cov.supported",
                        "Calculated BSCR requirement (market + LT + P&C)", denominator, "{0}+({1}+{2})",
                        [market, ltValue, pcValue], ExplanationFormat.Amount,
                        "Market risk + LT insurance + P&C insurance (simple sum, no covariance, operational or credit risk)",
                        "Calculated requirement", reference,
                        [nameof(BermudaCalculationSummary.SupportedScopeCapitalRequirement)]);
                }
                else
                {
                    requirement = b.Input("bscr.cov.supported", "Calculated capital requirement", denominator, ExplanationFormat.Amount,
                        "Calculated BSCR requirement", reference,
                        cells: [nameof(BermudaCalculationSummary.SupportedScopeCapitalRequirement)]);
                }
            }
        }
        else
        {
            // Requirement stays null here, so the supported-scope coverage below cannot be
            // written.
            b.NotApplicable("bscr.cov.supported", "Calculated capital requirement",
                "Not available: calculated BSCR modules are incomplete and no positive valuation asset base is available.",
                ExplanationFormat.Amount, reference,
                [nameof(BermudaCalculationSummary.SupportedScopeCapitalRequirement)]);
        }

        // The headline requirement is the complete ECR when there is one (else the calculated ECR, else the calculated requirement).
        string? effective = null;
        string[] requirementAffects = [nameof(BermudaCalculationSummary.EffectiveCapitalRequirement)];
        // The headline requirement checks the complete ECR first, then the calculated ECR key,
        // then the supported-scope requirement row.
        if (s.UsesCompleteEcr)
        {
            // Constructed ECR = the first-submission complete ECR excluding currency risk PLUS the
            // calculated currency capital, added without the BSCR covariance.
            if (s.FullEcrIsConstructed && fxFinal is not null
                && ctx.Run.BermudaBscrSettings?.FirstSubmissionEcrExcludingCurrencyRisk is { } firstEcrExcludingFx)
            {
                // The first-submission figure comes from the run settings, not from the summary.
                string exclFx = b.Input("bscr.cov.ecr.first", "First-submission ECR excluding currency risk",
                    firstEcrExcludingFx, ExplanationFormat.Amount,
                    "FX capital allocation section: first-submission full ECR excluding FX",
                    reference);
                // For example, a first-submission ECR of 900 excluding currency plus calculated
                // currency capital of 100 gives a constructed ECR of 1,000.
                effective = BermudaExplanationSupport.CalcOrInput(b, "bscr.cov.requirement", "Constructed ECR",
                    s.EffectiveCapitalRequirement, "{0}+{1}", [exclFx, fxFinal], ExplanationFormat.Amount,
                    "First-submission ECR excluding currency + calculated currency capital (added without the BSCR covariance)",
                    "Constructed ECR", reference, requirementAffects);
            }
            else
            {
                // Used when the ECR is entered directly, or when a constructed ECR lacks the
                // currency key or the settings value.
                effective = b.Input("bscr.cov.requirement", s.FullEcrIsConstructed ? "Constructed ECR" : "Complete ECR",
                    s.EffectiveCapitalRequirement, ExplanationFormat.Amount,
                    s.FullEcrIsConstructed
                        ? "First-submission ECR excluding currency + calculated currency capital"
                        : "Entered complete ECR (capital-ratio inputs on the dashboard, or FullEcr on the BMA sheet)",
                    reference, cells: requirementAffects);
            }
        }
        else if (s.UsesCalculatedEcr && modules.Ecr is not null)
        {
            // Requires the ECR module key; without it the branch below falls back to the
            // supported-scope requirement.
            effective = b.Calc("bscr.cov.requirement", "Calculated ECR", s.EffectiveCapitalRequirement, "{0}",
                [modules.Ecr], ExplanationFormat.Amount,
                "No complete ECR is entered, so the calculated ECR is used", Regulation.Bscr.Ecr,
                cells: requirementAffects);
        }
        else if (s.EffectiveCapitalRequirement is not null && requirement is not null)
        {
            // This repeats the supported-scope requirement as the headline requirement, labelled
            // by RequirementLabel.
            effective = b.Calc("bscr.cov.requirement", RequirementLabel(s), s.EffectiveCapitalRequirement, "{0}",
                [requirement], ExplanationFormat.Amount,
                "No complete ECR is entered, so the calculated requirement is used", reference,
                cells: requirementAffects);
        }
        else
        {
            b.NotApplicable("bscr.cov.requirement", "Capital requirement",
                "No positive capital requirement is available: enter the complete ECR or complete the missing BSCR modules.",
                ExplanationFormat.Amount, reference, requirementAffects);
        }

        // Headline coverage.
        string? ratio = null;
        // The ratio value comes from the summary; the expression only cites capital over
        // requirement, so capital 150 and requirement 100 display as 1.5.
        if (s.SolvencyRatio is { } ratioValue && capital is not null && effective is not null)
        {
            ratio = b.Calc("bscr.cov.ratio",
                s.UsesExploratoryCapitalAssumptions ? "BMA coverage (indicative)" : "BMA solvency ratio",
                ratioValue, "{0}/{1}", [capital, effective], ExplanationFormat.Ratio,
                "Eligible capital ÷ capital requirement", reference,
                note: s.UsesExploratoryCapitalAssumptions ? IndicativeNote(s) : string.Empty,
                cells: [nameof(BermudaCalculationSummary.SolvencyRatio)]);
        }
        else
        {
            b.NotApplicable("bscr.cov.ratio", "BMA coverage",
                "Not available: eligible capital or a positive capital requirement is missing.",
                ExplanationFormat.Ratio, reference, [nameof(BermudaCalculationSummary.SolvencyRatio)]);
        }

        // This ratio uses the supported-scope requirement, not the headline requirement, so the
        // two ratios can differ whenever a complete or calculated ECR is used.
        if (s.SupportedScopeCoverage is { } scopeCoverage && capital is not null && requirement is not null)
        {
            b.Calc("bscr.cov.scope", "Indicative supported-scope coverage",
                scopeCoverage, "{0}/{1}", [capital, requirement], ExplanationFormat.Ratio,
                "Eligible capital ÷ calculated capital requirement", reference,
                note: "Not comparable with Solvency II or ICS ratios.",
                cells: [nameof(BermudaCalculationSummary.SupportedScopeCoverage)]);
        }
        else
        {
            b.NotApplicable("bscr.cov.scope", "Indicative supported-scope coverage",
                "Not available: the calculated capital requirement is missing.",
                ExplanationFormat.Ratio, reference, [nameof(BermudaCalculationSummary.SupportedScopeCoverage)]);
        }

        // Both helpers receive keys that may be null, reflecting the branches above.
        SbaUplift(b, s, capital, effective);
        // Target capital cites the headline requirement only when it is the complete ECR;
        // otherwise it uses the calculated ECR module key.
        TargetCapital(b, s, capital, s.UsesCompleteEcr ? effective : modules.Ecr);
        return ratio;
    }
}
