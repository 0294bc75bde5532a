/*
 * Builds step-by-step explanation trees for four BSCR module charges: fixed income, equity,
 * interest rate and liquidity, and currency. Every builder appends nodes to the shared
 * ExplanationBuilder in call order and returns the string it hands back for the module's top node,
 * which later Calc or Sum steps take as an input. When the summary's display value is null, the
 * module gets a NotApplicable node and null is returned. When no BMA calculation package is given,
 * the module is shown as one leaf; with a package it is broken into summed inputs. The currency
 * builder instead works from the summary's per-currency workpaper and adds a bridge table.
 */
using System.Globalization;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// The explainer for the Bermuda BSCR capital results.
/// </summary>
public sealed partial class BermudaExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Explains C_fi. With a package, the asset fixed income charges are summed and the credit
    /// derivative charge is MAX(0, widening, narrowing). For example, assets 500, widening loss 120
    /// and narrowing loss −30 give a charge of 120 and a total of 620. The Calc nodes show the
    /// summary's values; the formula text only describes how they combine.
    /// </summary>
    private static string? FixedIncomeRisk(
        ExplanationBuilder b,
        BermudaCalculationSummary s,
        BermudaBscrCalculationPackage? bma)
    {
        var reference = Regulation.Bscr.FixedIncome;
        b.Group(
            "Fixed income investment risk (C_fi)",
            "Sum of the asset fixed income charges plus the credit derivative spread charge.");
        // A null display value stops the module here; returning null tells the caller there is no
        // node to reference.
        if (s.DisplayFixedIncomeRisk is null)
        {
            b.NotApplicable(
                "bscr.fi",
                "Fixed income risk",
                "Not calculated: no fixed income item could be classified or valued.",
                ExplanationFormat.Amount,
                reference,
                ["DisplayFixedIncomeRisk"]);
            return null;
        }

        // The partial note is empty when the charge is complete and is attached only to the top
        // node, never to the leaves.
        var partial = s.FixedIncomeRiskAvailable
            ? string.Empty
            : "Partial: some fixed income items could not be classified or valued and carry no charge yet.";
        // Without a package there are no per-item columns to sum, so the summary figure is shown
        // as one leaf.
        if (bma is null)
        {
            return b.Input(
                "bscr.fi",
                "Fixed income risk",
                s.FixedIncomeRisk,
                ExplanationFormat.Amount,
                "Calculated fixed income risk",
                reference,
                note: partial,
                cells: ["DisplayFixedIncomeRisk"]);
        }

        // Items whose fixed income charge is null count as zero in this sum.
        var assets = b.Input(
            "bscr.fi.assets",
            "Asset fixed income charges",
            bma.Assets.Sum(x => x.FixedIncomeCharge ?? 0d),
            ExplanationFormat.Amount,
            "Sum of the BMA | Fixed income column over the asset tables",
            reference);
        var up = b.Input(
            "bscr.fi.cds.up",
            "Credit derivatives: loss under spread widening",
            bma.Derivatives.Sum(x => x.CreditSpreadUpContribution ?? 0d),
            ExplanationFormat.Amount,
            "Sum over the credit derivatives (Derivatives tab)",
            Regulation.Bscr.CreditDerivatives);
        var down = b.Input(
            "bscr.fi.cds.down",
            "Credit derivatives: loss under spread narrowing",
            bma.Derivatives.Sum(x => x.CreditSpreadDownContribution ?? 0d),
            ExplanationFormat.Amount,
            "Sum over the credit derivatives (Derivatives tab)",
            Regulation.Bscr.CreditDerivatives);
        // The {0} and {1} placeholders refer to the inputs array by position, so up and down must
        // stay in this order to match the formula text.
        var cds = b.Calc(
            "bscr.fi.cds",
            "Credit derivative spread charge",
            s.CreditDerivativeSpreadRisk,
            "MAX(0,{0},{1})",
            new[] { up, down },
            ExplanationFormat.Amount,
            "Larger of the portfolio widening and narrowing losses, not below zero",
            Regulation.Bscr.CreditDerivatives);
        return b.Calc(
            "bscr.fi",
            "Fixed income risk",
            s.FixedIncomeRisk,
            "{0}+{1}",
            new[] { assets, cds },
            ExplanationFormat.Amount,
            "Asset charges + credit derivative spread charge",
            reference,
            note: partial,
            cells: ["DisplayFixedIncomeRisk"]);
    }

    /// <summary>
    /// Explains C_eq. The four type totals are each floored at zero, then combined through the
    /// equity correlation matrix. The top node carries the summary's EquityRisk value, not one
    /// recomputed here.
    /// </summary>
    private static string? EquityRisk(
        ExplanationBuilder b,
        BermudaCalculationSummary s,
        BermudaBscrCalculationPackage? bma)
    {
        var reference = Regulation.Bscr.Equity;
        b.Group(
            "Equity investment risk (C_eq)",
            "Type 1 to 4 equity charges, each not below zero, combined with the BMA equity correlation matrix " +
            "(75% between types 1 to 3, 50% with type 4).");
        if (s.DisplayEquityRisk is null)
        {
            b.NotApplicable(
                "bscr.eq",
                "Equity risk",
                "Not calculated: no equity charge could be calculated.",
                ExplanationFormat.Amount,
                reference,
                ["DisplayEquityRisk"]);
            return null;
        }

        var partial = s.EquityRiskAvailable
            ? string.Empty
            : "Partial: the equity charge of at least one equity-sensitive item is not available.";
        if (bma is null)
        {
            return b.Input(
                "bscr.eq",
                "Equity risk",
                s.EquityRisk,
                ExplanationFormat.Amount,
                "Calculated equity risk",
                reference,
                note: partial,
                cells: ["DisplayEquityRisk"]);
        }

        // Each type total adds asset and derivative charges, so a negative derivative charge can
        // pull a type below zero.
        var sums = new[]
        {
            bma.Assets.Sum(x => x.EquityType1Charge) + bma.Derivatives.Sum(x => x.EquityType1Charge),
            bma.Assets.Sum(x => x.EquityType2Charge) + bma.Derivatives.Sum(x => x.EquityType2Charge),
            bma.Assets.Sum(x => x.EquityType3Charge) + bma.Derivatives.Sum(x => x.EquityType3Charge),
            bma.Assets.Sum(x => x.EquityType4Charge) + bma.Derivatives.Sum(x => x.EquityType4Charge),
        };
        var inputs = new List<string>();
        // Index i runs from 0 to 3 and produces the keys type1 to type4. The order of the inputs
        // list therefore follows the type order the correlation formula expects.
        for (var i = 0; i < sums.Length; i++)
        {
            // The invariant culture keeps the digit text stable in keys and labels whatever the
            // current culture is.
            var type = (i + 1).ToString(CultureInfo.InvariantCulture);
            var raw = b.Input(
                $"bscr.eq.type{type}",
                $"Type {type} equity charges",
                sums[i],
                ExplanationFormat.Amount,
                $"Sum of the type {type} equity charges of all assets and derivatives",
                reference);
            // A floor step is added only for a negative sum. For example, a type 2 total of −40
            // gets a child node showing MAX(0,−40) = 0, while a positive total goes straight into
            // the formula as its leaf.
            if (sums[i] < 0)
            {
                raw = b.Calc(
                    $"bscr.eq.type{type}.floor",
                    $"Type {type} equity charges (not below zero)",
                    Math.Max(0d, sums[i]),
                    "MAX(0,{0})",
                    new[] { raw },
                    ExplanationFormat.Amount,
                    "Not below zero",
                    reference);
            }

            // The floor node, when one was made, replaces the raw leaf as this type's input.
            inputs.Add(raw);
        }

        // The formula text comes from BermudaExplanationSupport.Quadratic over EquityCorrelation,
        // and the inputs list supplies its placeholders in type order.
        return b.Calc(
            "bscr.eq",
            "Equity risk",
            s.EquityRisk,
            BermudaExplanationSupport.Quadratic(EquityCorrelation, 0),
            inputs,
            ExplanationFormat.Amount,
            "Type charges combined with the equity correlation matrix",
            reference,
            note: partial,
            cells: ["DisplayEquityRisk"]);
    }

    /// <summary>
    /// Explains C_int. Unlike the other modules, this one does not return early: the
    /// binding-direction text is added whether or not the charge could be calculated.
    /// </summary>
    private static string? InterestRisk(
        ExplanationBuilder b,
        BermudaCalculationSummary s,
        BermudaBscrCalculationPackage? bma)
    {
        var reference = Regulation.Bscr.Interest;
        b.Group(
            "Interest rate and liquidity risk (C_int)",
            "Item losses under each BMA interest shock are added across the portfolio; the charge is the larger " +
            "total loss, not below zero. A derivative gain counts only when the derivative is recognised as " +
            "risk-mitigating.");
        // Stays null on the not-applicable path, so callers get null after the direction text has
        // still been recorded.
        string? result = null;
        if (s.DisplayInterestRateLiquidityRisk is null)
        {
            b.NotApplicable(
                "bscr.int",
                "Interest rate and liquidity risk",
                "Not calculated: complete BMA base, down and up curves are needed for the interest-sensitive " +
                "items (BMA curves on the BMA sheet).",
                ExplanationFormat.Amount,
                reference,
                ["DisplayInterestRateLiquidityRisk"]);
        }
        else
        {
            var partial = s.InterestRateLiquidityRiskAvailable
                ? string.Empty
                : "Partial: at least one interest-sensitive item could not be revalued.";
            if (bma is null)
            {
                result = b.Input(
                    "bscr.int",
                    "Interest rate and liquidity risk",
                    s.InterestRateLiquidityRisk,
                    ExplanationFormat.Amount,
                    "Calculated interest rate and liquidity risk",
                    reference,
                    note: partial,
                    cells: ["DisplayInterestRateLiquidityRisk"]);
            }
            else
            {
                // A risk-mitigating derivative keeps its signed result, so a gain of −50 lowers
                // the total. Any other derivative is floored at zero, so the same gain counts as 0
                // and only losses are added.
                var down = Losses(
                    b,
                    "down",
                    "downward",
                    bma.Assets.Sum(x => x.InterestDownLoss ?? 0d),
                    bma.Liabilities.Sum(x => x.InterestDownLoss ?? 0d),
                    bma.SecuritiesFinancingTransactions.Sum(x => x.InterestDownLoss ?? 0d),
                    bma.Derivatives.Sum(x => x.RiskMitigating
                        ? x.InterestDownLoss ?? 0d
                        : Math.Max(0d, x.InterestDownLoss ?? 0d)));
                var up = Losses(
                    b,
                    "up",
                    "upward",
                    bma.Assets.Sum(x => x.InterestUpLoss ?? 0d),
                    bma.Liabilities.Sum(x => x.InterestUpLoss ?? 0d),
                    bma.SecuritiesFinancingTransactions.Sum(x => x.InterestUpLoss ?? 0d),
                    bma.Derivatives.Sum(x => x.RiskMitigating
                        ? x.InterestUpLoss ?? 0d
                        : Math.Max(0d, x.InterestUpLoss ?? 0d)));
                // With a total down loss of 85 and a total up loss of −10, this node reads
                // MAX(0,85,−10) = 85, taken from the summary's InterestRateLiquidityRisk.
                result = b.Calc(
                    "bscr.int",
                    "Interest rate and liquidity risk",
                    s.InterestRateLiquidityRisk,
                    "MAX(0,{0},{1})",
                    new[] { down, up },
                    ExplanationFormat.Amount,
                    "Larger of the two total losses, not below zero",
                    reference,
                    note: partial,
                    cells: ["DisplayInterestRateLiquidityRisk"]);
            }
        }

        // Always emitted, even when the charge is not applicable, so the InterestBindingDirection
        // cell always has an explanation.
        b.Text(
            "bscr.int.direction",
            "Binding interest shock",
            BermudaExplanationSupport.Direction(s.InterestBindingDirection),
            "The shock with the larger total loss",
            cells: ["InterestBindingDirection"]);
        return result;
    }

    /// <summary>
    /// Adds the four portfolio leaves for one shock, keyed bscr.int.{id}.*, and a Sum node over
    /// them. The id is used in keys and column names, and the word is used in labels. Unlike the
    /// Calc nodes, the sum value is computed here from the arguments. For example, assets 100,
    /// liabilities −20, financing 5 and derivatives 0 give 85.
    /// </summary>
    private static string Losses(
        ExplanationBuilder b,
        string id,
        string word,
        double assets,
        double liabilities,
        double financing,
        double derivatives)
    {
        var reference = Regulation.Bscr.Interest;
        var asset = b.Input(
            $"bscr.int.{id}.assets",
            $"Assets: loss under the {word} shock",
            assets,
            ExplanationFormat.Amount,
            $"Sum of the BMA | IR {id} column over the asset tables",
            reference);
        var liability = b.Input(
            $"bscr.int.{id}.liabilities",
            $"Liabilities: loss under the {word} shock",
            liabilities,
            ExplanationFormat.Amount,
            $"Sum of the BMA | IR {id} column on the liability table",
            reference);
        var financingRef = b.Input(
            $"bscr.int.{id}.financing",
            $"Financing transactions: loss under the {word} shock",
            financing,
            ExplanationFormat.Amount,
            $"Sum of the BMA | IR {id} column on the financing table",
            reference);
        var derivativeRef = b.Input(
            $"bscr.int.{id}.derivatives",
            $"Derivatives: loss under the {word} shock",
            derivatives,
            ExplanationFormat.Amount,
            $"Sum of the BMA | IR {id} column on the derivative table; a gain counts only for risk-mitigating " +
            "derivatives",
            reference);
        return b.Sum(
            $"bscr.int.{id}",
            $"Total loss under the {word} shock",
            assets + liabilities + financing + derivatives,
            new[] { asset, liability, financingRef, derivativeRef },
            ExplanationFormat.Amount,
            "Assets + liabilities + financing transactions + derivatives",
            reference);
    }

    /// <summary>
    /// Explains the currency charge from the summary's workpaper. It records the factor, the net
    /// stress, the allocation adjustment and the final capital, then adds a bridge table. It
    /// returns the final node only when the currency risk is available.
    /// </summary>
    private static string? CurrencyRisk(ExplanationBuilder b, BermudaCalculationSummary s)
    {
        var reference = Regulation.Bscr.Currency;
        var workpaper = s.CurrencyRiskDetails;
        var currencies = workpaper.Currencies;
        // Above MaxCurrencySteps currencies, the totals are shown as single leaves rather than one
        // step per currency.
        var perCurrency = currencies.Count <= MaxCurrencySteps;
        b.Group(
            "Currency risk (C_currency)",
            "Per currency: shock × (liabilities − assets) plus recognised derivative losses, not below zero; " +
            "then the shock on the capital allocated to that currency. A surplus in one currency never offsets " +
            "another.");
        // The factor leaf is added only when a factor was actually applied; a null factor leaves
        // no node here.
        if (workpaper.Proxy.AppliedFactor is { } factor)
        {
            b.Input(
                "bscr.fx.factor",
                "Capital-allocation factor",
                factor,
                ExplanationFormat.Percent,
                ProxySource(workpaper.Proxy),
                Regulation.Bscr.CurrencyAllocation);
        }

        // When the final figure is unavailable, the dashboard cell is linked to the
        // net-before-allocation node instead, so the cell still points at the last figure that
        // could be computed.
        var unavailableCells = s.CurrencyRiskAvailable
            ? new[] { "NetFxStressBeforeProxy" }
            : new[] { "NetFxStressBeforeProxy", "DisplayCurrencyDashboardAmount" };
        var finalCells = s.CurrencyRiskAvailable
            ? new[] { "DisplayCurrencyRisk", "DisplayCurrencyDashboardAmount" }
            : new[] { "DisplayCurrencyRisk" };
        // The net stress always uses the missing-valuation reason, because it is the first figure
        // in the chain.
        CurrencyTotal(
            b,
            "bscr.fx.net",
            "Net FX stress before allocation",
            workpaper.NetStressBeforeProxy,
            currencies,
            perCurrency,
            r => r.NetStressBeforeProxy,
            "net stress before allocation",
            reference,
            unavailableCells,
            "Not calculated: a line valuation or currency mapping is missing, so no complete currency total is inferred.");
        // The adjustment and the final capital take their reason from UnavailableFinal, which
        // names the first missing step.
        CurrencyTotal(
            b,
            "bscr.fx.adjustment",
            "Capital-allocation adjustment",
            workpaper.CapitalAllocationAdjustment,
            currencies,
            perCurrency,
            r => r.CapitalAllocationAdjustment,
            "allocation adjustment",
            Regulation.Bscr.CurrencyAllocation,
            ["FxCapitalAllocationAdjustment"],
            UnavailableFinal(workpaper));
        var final = CurrencyTotal(
            b,
            "bscr.fx.final",
            s.CurrencyRiskAvailable ? "Currency risk — final capital" : "Final currency capital",
            workpaper.FinalCapital,
            currencies,
            perCurrency,
            r => r.FinalCapital,
            "final FX capital",
            reference,
            finalCells,
            UnavailableFinal(workpaper));

        // With no currency rows the table is skipped entirely; the row count passed in matches the
        // number of rows projected.
        if (currencies.Count > 0)
        {
            b.Table(BermudaExplanationSupport.Table(
                "Currency bridge",
                new[]
                {
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Shock", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Assets", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Liabilities", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Derivative losses", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Signed net stress", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Net before allocation", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Allocated capital", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Allocation stress", ExplanationFormat.Amount, b.Currency),
                    new ExplanationTableColumn("Final FX capital", ExplanationFormat.Amount, b.Currency),
                },
                currencies.Select(r => new object?[]
                {
                    BermudaExplanationSupport.Code(r.Currency),
                    r.Shock,
                    r.Assets,
                    r.Liabilities,
                    r.DerivativeLoss,
                    r.SignedLossBeforeProxy,
                    r.NetStressBeforeProxy,
                    r.AllocatedCapital,
                    r.AllocatedCapitalStress,
                    r.FinalCapital,
                }),
                currencies.Count,
                "Blank amounts are not available, not zero."));
        }

        // When the risk is unavailable, the nodes above stay recorded, but null is returned so the
        // charge is not fed into later aggregation.
        return s.CurrencyRiskAvailable ? final : null;
    }

    /// <summary>
    /// Shows one currency total. A null total gives NotApplicable and null. Too many rows, or any
    /// row whose picked value is null, gives a single leaf. Otherwise there is one leaf per row and
    /// a Sum node. The Sum shows the workpaper's total rather than re-adding the rows.
    /// </summary>
    private static string? CurrencyTotal(
        ExplanationBuilder b,
        string key,
        string label,
        double? total,
        IReadOnlyList<BermudaFxCurrencyWorkpaper> rows,
        bool perCurrency,
        Func<BermudaFxCurrencyWorkpaper, double?> pick,
        string what,
        RegulationReference reference,
        IReadOnlyList<string> cells,
        string unavailableReason)
    {
        if (total is null)
        {
            b.NotApplicable(key, label, unavailableReason, ExplanationFormat.Amount, reference, cells);
            return null;
        }

        if (!perCurrency || rows.Any(r => pick(r) is null))
        {
            // Too many currencies to draw one step each, or a blank line value: a honest leaf
            // (with the per-currency bridge alongside) instead of a misleading sum.
            return b.Input(
                key,
                label,
                total.Value,
                ExplanationFormat.Amount,
                $"Sum of the {what} per currency (currency bridge table)",
                reference,
                cells: cells);
        }

        var inputs = new List<string>();
        // Row keys are numbered from 1, for example bscr.fx.net.1 and bscr.fx.net.2, following the
        // workpaper's row order.
        for (var i = 0; i < rows.Count; i++)
        {
            inputs.Add(b.Input(
                $"{key}.{(i + 1).ToString(CultureInfo.InvariantCulture)}",
                $"{BermudaExplanationSupport.Code(rows[i].Currency)} {what}",
                pick(rows[i]),
                ExplanationFormat.Amount,
                "Currency bridge row (FX capital allocation section)",
                reference));
        }

        return b.Sum(key, label, total, inputs, ExplanationFormat.Amount, $"Sum of the {what} per currency", reference, cells: cells);
    }

    /// <summary>
    /// Picks the first missing step in the order net stress, then factor. When both are present,
    /// the remaining cause is a non-finite aggregation.
    /// </summary>
    private static string UnavailableFinal(BermudaCurrencyRiskResult d)
    {
        if (d.NetStressBeforeProxy is null)
        {
            return "Not calculated: a line valuation or currency mapping is missing, so no complete currency total is inferred.";
        }

        if (d.Proxy.AppliedFactor is null)
        {
            return "Not calculated: a capital-allocation factor is needed (FX capital allocation section: historical ECR and total EBS liabilities, a manual factor or a first-submission basis). A blank factor is not zero.";
        }

        return "Not calculated: the currency or capital aggregation is not finite.";
    }

    /// <summary>The plain-English source of the capital-allocation factor.</summary>
    private static string ProxySource(BermudaBscrProxyResult p)
    {
        // The fallback flag is checked before the method, so it wins whatever method is set.
        if (p.UsesFallbackFactor)
        {
            return "Fallback factor of 10%, used because no historical ECR and no factor are entered (FX capital allocation section); to be replaced by the insurer's figures";
        }

        // The arms are tested in order. The historical wording is used only when a derived factor
        // exists and equals the applied one; any other case falls through to the manual-factor
        // wording.
        return p.Method switch
        {
            BermudaBscrProxyMethod.FirstSubmission
                => "First submission: full ECR excluding currency risk ÷ total EBS liabilities (FX capital allocation section)",
            BermudaBscrProxyMethod.ManualOverride
                => "Manual factor entered in the FX capital allocation section",
            _ when p.DerivedFactor is not null && p.AppliedFactor is not null &&
                   p.DerivedFactor == p.AppliedFactor
                => "Larger of the prior-year ratio and the average of the historical ECR ÷ total EBS liabilities ratios (FX capital allocation section)",
            _ => "Manual factor from the FX capital allocation section, used because no historical ECR is entered",
        };
    }
}
