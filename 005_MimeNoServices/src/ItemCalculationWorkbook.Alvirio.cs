/*
 * Writes the ALVIRIO workings for one item onto its calculation sheet. It writes the discount
 * controls, then optionally a spread-factor workpaper. Method steps follow, then the tables for
 * whichever of Asset, Liability, Derivative or Sft is checked first and is non-null, with
 * discounted Base, Up and Down payment rows. It ends with reconciliation checks. Cell references
 * returned by the sheet are stored in the shared _alvirioLive dictionary under "SpreadFactor",
 * "Base", "Up" and "Down". AlvirioChecks is called last and reads back payment sums through
 * PaymentSum.
 */
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook
{
    /// <summary>
    /// Builds the whole ALVIRIO section in a fixed top-to-bottom order. The item branches are
    /// exclusive, so a row set is written only for the first non-null of Asset, Liability,
    /// Derivative and Sft.
    /// </summary>
    private void WriteAlvirioWorkings(ItemReportSheet p)
    {
        DiscountControls(p, false);
        // The workpaper and its evidence note are skipped entirely when it has no nodes, so
        // SpreadFactor is then never set here.
        if (_snapshot.AlvirioSpreadWorkpaper.Nodes.Count > 0)
        {
            p.Note(_snapshot.AlvirioSpreadEvidenceNote);
            var values = WriteWorkpaper(p, "Solvency II spread-factor derivation", _snapshot.AlvirioSpreadWorkpaper);
            // The spread factor goes live only when the workpaper declares a "Stress" output;
            // otherwise _alvirioLive keeps whatever SpreadFactor it already held.
            if (_snapshot.AlvirioSpreadWorkpaper.Outputs.TryGetValue("Stress", out var output))
                _alvirioLive["SpreadFactor"] = values[output];
        }
        // The ternary is tested in order, so the first match wins. A fund that is also
        // interest-rate sensitive gets the look-through text. A credit derivative is matched
        // before a broader one. When Asset, Liability and Derivative are null and Sft is also
        // null, the currency-leg text is used.
        var cashflowTreatment = Asset != null ? Asset.Input.IsFund ? "Look through the selected wrapper; scale underlying values and charges to owned exposure." :
            Asset.Input.IsSecuritisation ? "Project the selected collateral pool and waterfall; take the invested tranche cashflows." :
            Asset.Input.IsStructuredOptionalFixedIncome ? "Generate contractual payments and apply the option-exercise / structured payoff model under each rate scenario." :
            MimeNo.Engine.DirectLoanMortgageEngine.IsDirectLoanMortgage(Asset.Input) ? "Generate repayment, prepayment, default, recovery, fee and PIK cashflows from the loan terms." :
            Asset.Input.IsAlternativeIls ? "Generate coupon/principal cashflows with the selected catastrophe-trigger model." :
            MimeNo.Engine.InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(Asset.Input) ? "Project index-linked payments using the selected index, lag and rounding conventions." :
            Asset.Input.InterestRateSensitive ? "Resolve explicit cashflows or the model's fixed/floating coupon schedule." :
            "Use the current value and the applicable direct equity/property/cash exposure treatment; no coupon cashflow model is implied." :
            Liability != null ? "Resolve the ALVIRIO explicit schedule or generic runoff. The common ALVIRIO generated route uses a fixed Base-BEL scale, not the independent ICS component projection." :
            Derivative?.Input?.IsCreditDerivative == true ? "Project premium, accrued-premium-on-default and protection payments by reference name and survival/default probability." :
            Derivative?.Input?.IsBroaderDerivative == true ? "Use the futures/FRA/option/swaption/TRS contract model. Option prices and Greeks are model outputs." :
            Sft == null ? "Project each currency leg's fixed/floating/inflation payments and contractual principal exchanges." :
            "Project financing interest, fees, cash-collateral rebates, margin movements and principal/return events.";
        // Each tuple pairs a method step with where its evidence sits. The loss sign flips for
        // liabilities. An asset valued 100 Base and 96 stressed loses 4. A liability with Base BEL
        // 100 and stressed BEL 104 also loses 4.
        p.Steps(
            (cashflowTreatment, "Shared terms on Overview; actual retained rows below."),
            (Liability != null ? "Discount on the selected ALVIRIO RFR or RFRVA Base/Up/Down curve; retain the fixed Base cashflow scale." : "Use the selected ALVIRIO curve variant. Excel recalculates discount factors and PVs from point-rate inputs; scenario-dependent cashflow generation remains fixed.", "S2Parameters and captured discounted payments below."),
            ("Translate local amounts using the captured reporting FX. Derivatives/SFTs retain one disclosed Base MtM reconciliation residual across stresses.", "S2Values model price / reconciliation; S2Parameters spot translation."),
            (Liability == null ? "Signed NAV loss = Base value - stressed value; negative is a gain." : "Signed NAV loss = stressed BEL - Base BEL; negative is a gain.", "S2Values. Per-item floored losses are separate from signed portfolio movements."),
            ("Apply the recorded risk factors/treatments and the selected ALVIRIO market correlation matrix to the applicable item components.", "Risk-factor calculation inputs below and S2Parameters. The standalone diagnostic is not a diversified portfolio allocation."));
        // The Coverage component is left out of the table and shown only as its note below.
        p.Objects("Risk-factor calculation inputs and results", Components.Where(x => x.Key != "Coverage"),
            new[] { "Component", "BaseExposure", "UpLoss", "DownLoss", "Stress", "Capital" }, MoneyUnit, "Note");
        var coverage = Components.FirstOrDefault(x => x.Key == "Coverage");
        if (coverage != null)
            p.Note(coverage.Note);
        if (Asset != null)
        {
            // Look-through rows are written as two tables over the same rows: values first, then
            // risk components.
            if (Asset.FundLookThroughRows.Count > 0)
            {
                p.Objects("Owned underlying values — ALVIRIO", Asset.FundLookThroughRows, new[] { "ReferenceId", "ReferenceName", "Currency", "Weight", "BaseValue", "InterestUpValue", "InterestDownValue" }, MoneyUnit, "Note");
                p.Objects("Owned underlying risk components — ALVIRIO", Asset.FundLookThroughRows, new[] { "ReferenceId", "SpreadScr", "EquityScr", "PropertyScr", "FxScrGross", "CatastropheStressLoss", "StandaloneMarketScr" }, MoneyUnit, "Note");
                p.Note("Underlying rows are owned exposures, not additional direct portfolio assets. The sum of underlying standalone SCRs is not the wrapper's prescribed aggregate SCR.");
            }
            if (Asset.Rows.Count > 0)
            {
                p.Objects("Base coupons / principal — local amounts", Asset.Rows, new[] { "Period", "PaymentDate", "TimeYears", "CouponRate", "CouponCashflow", "PrincipalCashflow", "TotalCashflow" }, _currency, "Note");
                // Each tuple names an optional table and the candidate columns it may show. The
                // tables share Asset.Rows but show different fields.
                foreach (var fx in new[] {
                    ("Principal runoff", new[] { "OpeningPrincipal", "ScheduledAmortisation", "Prepayment", "ClosingPrincipal" }),
                    ("Credit losses, fees and PIK", new[] { "DefaultPrincipal", "RecoveryCashflow", "UnrecoveredLoss", "PikAccrual", "ServicingFee", "CommitmentFee", "PrepaymentPenalty" }),
                    ("Optional and contingent payoff", new[] { "OptionExercise", "OptionRedemptionCashflow", "EmbeddedOptionCashflow", "ReferenceCreditLoss", "CatastropheTriggerLoss" }),
                    ("Inflation indexation", new[] { "ReferenceIndex", "BaseReferenceIndex", "IndexRatio", "ProjectedInflationRate" }) })
                {
                    // AssetCashflowFields always returns Period and TimeYears, so a length above 2
                    // means at least one candidate column holds data. If every row has zero
                    // DefaultPrincipal, RecoveryCashflow and the other credit fields, the credit
                    // table is not written.
                    var fields = AssetCashflowFields(Asset.Rows, fx.Item2);
                    if (fields.Length > 2) p.Objects($"{fx.Item1} — Base local amounts", Asset.Rows, fields, _currency, "Note");
                }
                DiscountedAssetRows(p, Asset);
            }
            else if (!Asset.Input.IsFund)
                p.Note("No payment-level valuation rows exist for this item. The direct value/factor result is reported on S2Values.");
            p.Objects("Base collateral pool projection — structural context", Asset.SecuritisationPoolRows,
                new[] { "Period", "PaymentDate", "OpeningBalance", "Interest", "ServicingFees", "ScheduledPrincipal", "Prepayments", "Defaults", "Recoveries", "ClosingBalance", "Distributions", "CapitalCalls", "CallsFundedByHolders", "Reinvested", "PrincipalDeficiency", "InterestDiverted", "PrepaymentPremiums", "DefeasedBalance", "CumulativeLoss", "PrincipalAllocation", "SeniorPercentage", "SeniorPrepaymentPercentage" }, _currency, "Note");
            p.Objects("Base waterfall — structural context, not extra holdings", Asset.SecuritisationWaterfallRows,
                new[] { "Period", "TrancheId", "OpeningBalance", "InterestDue", "InterestPaid", "InterestShortfall", "PrincipalPaid", "PrincipalWriteDown", "ClosingBalance", "PrepaymentPremiumPaid", "Drawn" }, _currency, "Note");
        }
        else if (Liability != null)
        {
            // Shows how the raw base PV was scaled to the model Base BEL before the per-period
            // rows.
            p.Parameters("ALVIRIO independent cashflow valuation", Liability, new[] { "RawBasePv", "CalibrationFactor", "ModelBaseBel", "CalibrationDifference" }, _currency);
            p.Objects("Independent cashflow shape — ALVIRIO only", Liability.Rows, new[] { "Period", "TimeYears", "UnscaledCashflow", "CalibrationFactor", "CalibratedCashflow", "EscalationFactor", "RunoffFactor", "RampFactor" }, _currency, "Note");
            PaymentHeader(p, "Discounted cashflows — local currency");
            foreach (var row in Liability.Rows)
            {
                // Base uses the calibrated cashflow, while Up and Down use their own scenario
                // cashflows. All three use the item's single liability FX rate.
                Payment(p, "Base", row.TimeYears, row.CalibratedCashflow, row.BaseDiscountRate, row.BaseDiscountFactor, row.BasePv, _currency, Liability.Result.FxRateToBase);
                Payment(p, "Up", row.TimeYears, row.UpCashflow, row.UpDiscountRate, row.UpDiscountFactor, row.UpPv, _currency, Liability.Result.FxRateToBase);
                Payment(p, "Down", row.TimeYears, row.DownCashflow, row.DownDiscountRate, row.DownDiscountFactor, row.DownPv, _currency, Liability.Result.FxRateToBase);
            }
            p.Gap();
        }
        else if (Derivative != null)
        {
            if (Derivative.Input.IsCreditDerivative)
            {
                p.Objects("Credit reference survival/default calculation", Derivative.Rows, new[] { "LegNumber", "Period", "ReferenceName", "ReferenceWeight", "TimeYears", "HazardRate", "RecoveryRate", "SurvivalStart", "SurvivalEnd", "DefaultProbability" }, Derivative.Input.CdsCurrency, "Note");
                p.Objects("Expected premium / protection construction — local currency", Derivative.Rows, new[] { "LegNumber", "Period", "ReferenceName", "ExpectedScheduledPremium", "ExpectedAccruedPremiumOnDefault", "ExpectedProtectionPayment" }, Derivative.Input.CdsCurrency, "Note");
                p.Objects("Credit derivative payments / PVs — reporting currency", Derivative.Rows, new[] { "LegNumber", "Period", "ReferenceName", "BaseCashflow", "BasePv", "CreditSpreadWideningPv", "CreditSpreadTighteningPv" }, MoneyUnit, "Note");
            }
            else if (Derivative.Input.IsBroaderDerivative)
                p.Objects("Contract events and option calculations", Derivative.Rows, new[] { "EventType", "TimeYears", "UnderlyingName", "BaseUnderlyingPrice", "ContractPrice", "StrikePrice", "OptionValue", "OptionDelta", "OptionGamma", "OptionVega" }, MoneyUnit, "ValuationNote");
            else
            {
                p.Objects("Currency-leg cashflow construction", Derivative.Rows, new[] { "LegNumber", "Period", "Direction", "Currency", "RateType", "Notional", "AccrualYears", "BaseProjectedRate", "BaseCouponCashflow", "PrincipalCashflow" }, "leg currency", "Note");
                p.Objects("Inflation legs — reference index at the start and end of each period", Derivative.Rows.Where(x => x.StartInflationIndex.HasValue), new[] { "LegNumber", "Period", "PaymentDate", "Notional", "StartInflationIndex", "EndInflationIndex", "BaseCouponCashflow" }, "leg currency", "Note");
            }
            PaymentHeader(p, "Discounted contract payments — local and reporting currency");
            foreach (var row in Derivative.Rows)
            {
                // A row's own FX and currency are used only when the rate is finite and positive
                // and a currency is named. Otherwise the row falls back to rate 1.0 in the
                // reporting unit, and dividing by 1.0 leaves the amounts as they are.
                var valid = double.IsFinite(row.FxRateToBase) && row.FxRateToBase > 0.0 && !string.IsNullOrWhiteSpace(row.Currency);
                var fx = valid ? row.FxRateToBase : 1.0;
                var currency = valid ? row.Currency : MoneyUnit;
                // Cashflow and PV are divided by the FX rate before being written with the leg
                // currency. With a rate of 1.2, a BaseCashflow of 120 is shown as 100.
                Payment(p, $"Base / {row.LegNumber}", row.TimeYears, row.BaseCashflow / fx, row.BaseDiscountRate, row.BaseDiscountFactor, row.BasePv / fx, currency, fx);
                Payment(p, $"Up / {row.LegNumber}", row.TimeYears, row.UpCashflow / fx, row.UpDiscountRate, row.UpDiscountFactor, row.UpPv / fx, currency, fx);
                Payment(p, $"Down / {row.LegNumber}", row.TimeYears, row.DownCashflow / fx, row.DownDiscountRate, row.DownDiscountFactor, row.DownPv / fx, currency, fx);
            }
            p.Gap();
        }
        else if (Sft != null)
        {
            // Both explanations are joined into one note, separated by a space.
            p.Note(Sft.AccountingExplanation + " " + Sft.RegulatoryExplanation);
            p.Objects("Financing, fee and collateral cashflows — local currency", Sft.Rows, new[] { "Period", "EventType", "PaymentDate", "BaseFinancingInterest", "BaseLendingFee", "BaseCashCollateralRebate", "CollateralTransfer", "BaseCashMarginCashflow", "PrincipalOrCollateralReturn", "BaseLocalCashflow" }, _currency, "Note");
            PaymentHeader(p, "Discounted financing cashflows — reporting PV");
            foreach (var row in Sft.Rows)
            {
                // Local cashflows are passed unchanged, but the PV is divided by the row's FX
                // rate. A zero, negative or NaN rate fails the test and writes NaN rather than
                // dividing by it.
                Payment(p, "Base", row.TimeYears, row.BaseLocalCashflow, row.BaseDiscountRate, row.BaseDiscountFactor, row.FxRateToBase > 0.0 ? row.BasePv / row.FxRateToBase : double.NaN, _currency, row.FxRateToBase);
                Payment(p, "Up", row.TimeYears, row.UpLocalCashflow, row.UpDiscountRate, row.UpDiscountFactor, row.FxRateToBase > 0.0 ? row.UpPv / row.FxRateToBase : double.NaN, _currency, row.FxRateToBase);
                Payment(p, "Down", row.TimeYears, row.DownLocalCashflow, row.DownDiscountRate, row.DownDiscountFactor, row.FxRateToBase > 0.0 ? row.DownPv / row.FxRateToBase : double.NaN, _currency, row.FxRateToBase);
            }
            p.Gap();
        }
        AlvirioChecks(p);
    }

    /// <summary>
    /// Picks the candidate columns worth showing. A column is kept when at least one row has a
    /// non-blank string or a non-zero double in it. Properties of any other type never qualify.
    /// Every candidate must name a property of AssetValuationRow.
    /// </summary>
    private static string[] AssetCashflowFields(IReadOnlyList<AssetValuationRow> rows, IEnumerable<string> candidates)
    {
        var fields = new List<string> { "Period", "TimeYears" };
        foreach (var candidate in candidates)
        {
            // The null-forgiving operator means an unknown candidate name fails at GetValue
            // instead of being skipped.
            var prop = typeof(AssetValuationRow).GetProperty(candidate)!;
            if (rows.Any(r => prop.GetValue(r) is string text ? !string.IsNullOrWhiteSpace(text) : prop.GetValue(r) is double value && value != 0.0))
                fields.Add(candidate);
        }
        return fields.ToArray();
    }

    /// <summary>
    /// Passes straight through to LivePayment with the same arguments.
    /// </summary>
    private void Payment(ItemReportSheet p, string scenario, double t, double cf, double rate, double df, double pv, string currency, double fx) =>
        LivePayment(p, scenario, t, cf, rate, df, pv, currency, fx);

    /// <summary>
    /// Writes one Base, Up and Down payment line per asset row in the asset's own currency, using
    /// the item-level FX rate. Base uses TotalCashflow.
    /// </summary>
    private void DiscountedAssetRows(ItemReportSheet p, AssetInvestigation a)
    {
        PaymentHeader(p, "Discounted cashflows — local currency");
        foreach (var row in a.Rows)
        {
            Payment(p, "Base", row.TimeYears, row.TotalCashflow, row.BaseDiscountRate, row.BaseDiscountFactor, row.BasePv, a.Input.Currency, a.Result.FxRateToBase);
            Payment(p, "Up", row.TimeYears, row.UpCashflow, row.UpDiscountRate, row.UpDiscountFactor, row.UpPv, a.Input.Currency, a.Result.FxRateToBase);
            Payment(p, "Down", row.TimeYears, row.DownCashflow, row.DownDiscountRate, row.DownDiscountFactor, row.DownPv, a.Input.Currency, a.Result.FxRateToBase);
        }
        p.Gap();
    }

    /// <summary>
    /// Writes the fixed adjustment and the Base, Up and Down reconciliation checks. Each check's
    /// returned reference is published to _alvirioLive.
    /// </summary>
    private void AlvirioChecks(ItemReportSheet p)
    {
        p.Section("Fixed valuation adjustments", new[] { "Parameter", "Value", "Unit" });
        // The adjustment comes from the derivative result, then the SFT result, and otherwise 0.0.
        // The returned reference is reused in the payment-sum formulas below, so the same cell is
        // added to every scenario.
        var adjustment = p.Input("Fixed base price adjustment", Derivative?.Result.CalibrationAdjustmentBase ?? Sft?.Result.CalibrationAdjustmentBase ?? 0.0, MoneyUnit,
            "Additive adjustment from the model, held constant in all scenarios. Not fitted to the Excel difference and not recalibrated after an input edit.", "#,##0.00;[Red](#,##0.00);0.00");
        p.Gap();
        // Used only for a fund with no payment rows but with look-through rows. In that case the
        // check sums the owned underlying values instead of payment PVs.
        if (Asset is { Rows.Count: 0, FundLookThroughRows.Count: > 0 })
        {
            // The first data row is taken as two rows after the row number Section returns, and
            // the look-through rows then follow one per line.
            var start = p.Section("Owned underlying prices — underlying models held fixed",
                new[] { "Underlying", "Base input", "Up input", "Down input" }) + 2;
            foreach (var row in Asset.FundLookThroughRows)
            {
                var r = p.Row(row.ReferenceId, row.BaseValue, row.InterestUpValue, row.InterestDownValue);
                // Columns 2 to 4 hold the Base, Up and Down inputs, matching the B, C and D
                // letters used in the ranges below.
                for (int col = 2; col <= 4; col++)
                    p.MarkInput(r, col, "Owned value from the model, held fixed. The wrapper total recalculates; the underlying pricing model is not run by Excel.");
            }
            // The last data row follows from the row count. A start of 10 with 3 underlying rows
            // gives an end of 12 and ranges such as B10:B12.
            var end = start + Asset.FundLookThroughRows.Count - 1;
            p.Gap();
            p.Section("Valuation reconciliation — no automatic balancing", new[] { "Measure", "Engine value", "Evidence value", "Difference" });
            foreach (var s in new[] { ("Base", "B", AlvirioBase), ("Up", "C", AlvirioUp), ("Down", "D", AlvirioDown) })
            {
                var range = $"{s.Item2}{start}:{s.Item2}{end}";
                // The sum is shown only when every cell in the range is numeric. With 3 rows and
                // one blank, COUNT returns 2, not 3, so the formula yields "n/a".
                _alvirioLive[s.Item1] = p.Check(s.Item1, s.Item3, s.Item3, MoneyUnit, "Sum of the owned price inputs; underlying models remain fixed.",
                    $"IF(COUNT({range})={end - start + 1},SUM({range}),\"n/a\")");
            }
        }
        else
        {
            p.Section("Valuation reconciliation — no automatic balancing", new[] { "Measure", "Engine value", "Evidence value", "Difference" });
            foreach (var s in new[] { ("Base", AlvirioBase), ("Up", AlvirioUp), ("Down", AlvirioDown) })
            {
                // PaymentSum returns null when there is nothing to sum for the scenario. The check
                // then gets no evidence value and no formula.
                var sum = PaymentSum(p, s.Item1, true);
                // The formula adds the fixed adjustment to the summed reporting PVs. If either is
                // not a number it shows "n/a", so a text cell cannot produce a misleading total.
                var live = p.Check(s.Item1, s.Item2, sum != null ? s.Item2 : null, MoneyUnit,
                    "SUMIF of Excel reporting PVs plus the fixed adjustment. No balancing to the application value.",
                    sum == null ? null : $"IF(AND(ISNUMBER({adjustment}),ISNUMBER({sum})),({sum})+{adjustment},\"n/a\")");
                // Scenarios without payment-level evidence are not published to _alvirioLive, so
                // S2Values keeps no live link for them.
                if (sum != null)
                    _alvirioLive[s.Item1] = live;
            }
        }
        p.Gap();
        // Closes the section with a note that scenario totals are compared on S2Values without any
        // balancing.
        p.Note("The Excel scenario totals feed S2Values directly, where they are compared with the application values. No difference is balanced away. Cashflow schedules, calibration and unsupported event conventions stay fixed.");
    }
}
