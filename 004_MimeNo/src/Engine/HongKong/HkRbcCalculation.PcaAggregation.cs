/*
 * Turns each part's risk modules into a prescribed capital amount (PCA) and then into capital
 * adequacy results. AggregatePca aggregates every part's modules with the top correlation matrix
 * and the operational risk cap. It then applies the transitional market risk reduction, the
 * per-part loss absorbing capacity caps from LacCaps and the tax adjustment. It writes part rows
 * into _out.Parts and totals onto S. Finish reads the PCA and MCA that AggregatePca leaves on S to
 * set the ratios, the pass flags, the intervention text, the reconciliation and the status, so it
 * has to run after AggregatePca.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    // ==== the assemble ===================================================================================
    /// <summary>
    /// Aggregates each part's modules with the correlations and the operational risk, applies the transitional
    /// reduction of the market risk, the cap on the loss absorbing capacity and the tax adjustment, and sets the
    /// PCA, the PCA before the transitional reduction and the minimum capital amounts.
    /// </summary>
    private void AggregatePca()
    {
        // The correlation matrix and the operational cap share are read once and shared by every
        // part's aggregation, both the plain one and the scaled one.
        double[,] top = HkRbcFactors.TopCorrelation(_book, _basis);
        double capShare = HkRbcFactors.OperationalCap(_book).Value;

        // The parts are materialised once so that both aggregations, the row loop and the Order
        // numbers all follow the same sequence.
        List<PartState> parts = OrderedParts().ToList();
        // Parts are keyed case-insensitively, so two part names that differ only in case make
        // ToDictionary throw.
        var untransitioned = parts.ToDictionary(p => p.Name, p => HkRbcEngine.AggregatePart(p.Modules, top, capShare),
            StringComparer.OrdinalIgnoreCase);
        // The sum of the unreduced PCAs is kept so that the PCA before the transitional reduction
        // can be rebuilt later if a reduction applies.
        double pcaBeforeTransitional = untransitioned.Values.Sum(x => x.Pca);
        // Each part's market risk is floored at zero before summing, so a negative part cannot
        // offset the others or reduce the base the reduction is measured against.
        double basisMarketRisk = parts.Sum(p => Math.Max(0, p.MarketWithLac));

        // The transitional reduction applies to the market risk only: an entered amount, or the Table 21
        // percentage under the transitional arrangement, carried to each part's market risk in proportion to its
        // own. Where the market risk is zero there is nothing to reduce.
        double reduction = 0d;
        double scale = 1d;
        // The arrangement counts as on only when the input is a number of at least 0.5, so blank
        // and 0 both leave it off.
        bool arrangement = _inputs.Item("TransitionalArrangement") is double t && t >= 0.5;
        double entered = _inputs.Item("TransitionalMarketRiskReduction") ?? 0;
        // An entered amount takes precedence, and the Table 21 percentage is then not used even if
        // the arrangement is also on.
        if (entered > 0)
        {
            // Near-zero market risk is treated as zero, which also keeps the division below from
            // dividing by zero.
            if (basisMarketRisk <= 1e-9)
                Issue("Information", "Transitional", string.Empty,
                    "TransitionalMarketRiskReduction is entered but the market risk capital amount is zero: no reduction.");
            else
            {
                if (entered > basisMarketRisk)
                    Issue("Information", "Transitional", string.Empty,
                        $"TransitionalMarketRiskReduction {entered:N0} is above the market risk capital amount "
                        + $"{basisMarketRisk:N0}: the reduction is limited to it.");
                // For example, a market risk of 1,000 with 300 entered gives a reduction of 300
                // and a scale of 0.7, and 1,500 entered is limited to 1,000, which gives a scale
                // of 0.
                reduction = Math.Min(entered, basisMarketRisk);
                scale = 1d - reduction / basisMarketRisk;
                S.TransitionalPercentage = scale;
                S.TransitionalSource = "HKRBC tab, TransitionalMarketRiskReduction (an amount, in place of the "
                    + "Table 21 percentage)";
            }
            // This warning is issued whenever the valuation date is at least three years after
            // Commencement, and the entered reduction is still applied.
            if (_run.ValuationDate.Date >= HkRbcFactors.Commencement.AddYears(3))
                Issue("Warning", "Transitional", string.Empty,
                    "TransitionalMarketRiskReduction is entered but the transitional period of r.88 ended on "
                    + "30 June 2027.");
        }
        else if (arrangement)
        {
            // The factor is stored even when it does not reduce anything, so the summary shows the
            // percentage that applied.
            double factor = HkRbcFactors.TransitionalPercentage(_book, _run.ValuationDate).Value;
            S.TransitionalPercentage = factor;
            // A factor of 1 or more means no reduction. Otherwise, with a market risk of 1,000 and
            // a factor of 0.6, the scale is 0.6 and the reduction is 400.
            if (factor < 1d && basisMarketRisk > 1e-9)
            {
                scale = Math.Clamp(factor, 0d, 1d);
                reduction = basisMarketRisk * (1d - scale);
                S.TransitionalSource = $"TransitionalArrangement: {factor:P0} of the market risk capital amount for "
                    + $"{_run.ValuationDate:d MMM yyyy} (r.88(2) Table 21)";
            }
            else
                S.TransitionalSource = factor >= 1d
                    ? "TransitionalArrangement: the transitional period of r.88 ended on 30 June 2027 (100%)"
                    : "TransitionalArrangement: no market risk capital amount to reduce";
        }
        else S.TransitionalSource = "No transitional arrangement (TransitionalArrangement blank or 0)";

        // The modules are re-aggregated with the scale only when there is a reduction, and
        // otherwise the unreduced results are reused as they are.
        var aggregated = reduction > 0
            ? parts.ToDictionary(p => p.Name,
                p => HkRbcEngine.AggregatePart(p.Modules, top, capShare, scale),
                StringComparer.OrdinalIgnoreCase)
            : untransitioned;

        int order = 0;
        foreach (PartState part in parts)
        {
            // The lookup cannot miss, because both dictionaries are built from this same list of
            // parts.
            HkRbcPartPca agg = aggregated[part.Name];
            var row = new HkRbcPartResult
            {
                Order = ++order,
                Part = part.Name,
                IsRestricted = HkRbcItemCatalog.IsRestricted(part.Name),
                MarketRisk = Math.Max(0d, part.MarketWithLac) * scale,
                LifeRisk = Math.Max(0d, part.LifeWithLac),
                GeneralInsuranceRisk = Math.Max(0d, part.General),
                CounterpartyDefaultRisk = Math.Max(0d, part.Counterparty),
                Undiversified = agg.Undiversified,
                Diversification = agg.Diversified - agg.Undiversified,
                Diversified = agg.Diversified,
                OperationalRisk = agg.Operational,
                OperationalRiskCapped = agg.OperationalCapped,
                OtherRisk = Math.Max(0d, part.OtherRisk),
                Pca = agg.Pca,
                PcaWithoutLac = agg.PcaWithoutLac,
                Note = part.OperationalNote
            };
            // The cap note is appended to any operational note, and Trim drops the leading space
            // when there was none.
            if (agg.OperationalCapped)
                row.Note = (row.Note + $" Operational risk capped at {capShare:P0} of the PCA before operational "
                           + "risk (r.86(1)(b)).").Trim();
            _out.Parts.Add(row);
        }

        // Carry the per-part asset and liability figures onto the part rows.
        foreach (HkRbcPartResult row in _out.Parts)
        {
            // Negative asset values are floored at zero here, while liability current estimates
            // are summed as they stand.
            row.Assets = _out.Assets.Where(x => x.Part == row.Part).Sum(x => Math.Max(0d, x.BalanceSheetValue));
            row.Liabilities = _out.Liabilities.Where(x => x.Part == row.Part).Sum(x => x.CurrentEstimate);
        }

        S.PartCount = _out.Parts.Count;
        S.MarketRiskBeforeTransitional = basisMarketRisk;
        S.TransitionalReduction = reduction;
        // Each total is summed from the part rows, so the summary always agrees with the part
        // table, market risk scale included.
        S.MarketRisk = _out.Parts.Sum(x => x.MarketRisk);
        S.LifeRisk = _out.Parts.Sum(x => x.LifeRisk);
        S.GeneralInsuranceRisk = _out.Parts.Sum(x => x.GeneralInsuranceRisk);
        S.CounterpartyDefaultRisk = _out.Parts.Sum(x => x.CounterpartyDefaultRisk);
        S.OtherRisk = _out.Parts.Sum(x => x.OtherRisk);
        S.ModulesUndiversified = _out.Parts.Sum(x => x.Undiversified);
        S.DiversifiedRiskCapital = _out.Parts.Sum(x => x.Diversified);
        S.Diversification = S.DiversifiedRiskCapital - S.ModulesUndiversified;
        S.OperationalRisk = _out.Parts.Sum(x => x.OperationalRisk);
        S.OperationalRiskCapped = _out.Parts.Any(x => x.OperationalRiskCapped);
        S.PcaWithLac = _out.Parts.Sum(x => x.Pca);
        S.PcaWithoutLac = _out.Parts.Sum(x => x.PcaWithoutLac);
        // This is a provisional total measured across all parts, and it is replaced further down
        // by the sum of the floored per-part figures.
        S.LossAbsorbingCapacity = Math.Max(0d, S.PcaWithoutLac - S.PcaWithLac);

        // Each part's LAC is floored on its own, so a part whose PCA with LAC exceeds its PCA
        // without LAC contributes zero rather than a negative amount.
        foreach (HkRbcPartResult row in _out.Parts)
            row.LossAbsorbingCapacity = Math.Max(0d, row.PcaWithoutLac - row.Pca);

        // The LAC cap (r.43(5)): a cap for each part, from the future discretionary benefits less their minimum.
        Dictionary<string, double> caps = LacCaps(_out.Parts.Select(x => x.Part).ToList(),
            _out.Parts.ToDictionary(x => x.Part, x => x.LossAbsorbingCapacity, StringComparer.OrdinalIgnoreCase),
            out string capSource);
        S.LacCapSource = capSource;
        foreach (HkRbcPartResult row in _out.Parts)
        {
            // A part gets no cap when LacCaps returned null or did not include it.
            row.LacCap = caps != null && caps.TryGetValue(row.Part, out double cap) ? cap : null;
            row.LacCapAdjustment = HkRbcEngine.LacCapAdjustment(row.PcaWithoutLac, row.Pca, row.LacCap);
        }
        // This sum of the per-part floored values can exceed the provisional total set above when
        // one part's difference is negative.
        S.LossAbsorbingCapacity = _out.Parts.Sum(x => x.LossAbsorbingCapacity);
        S.LacCap = caps != null ? caps.Values.Sum() : (double?)null;
        S.LacCapAdjustment = _out.Parts.Sum(x => x.LacCapAdjustment);

        // The note appears only when there is no basis for a cap at all and some LAC exists to be
        // capped.
        if (caps is null && S.LossAbsorbingCapacity > 0)
            Issue("Information", "Loss absorbing capacity", string.Empty,
                $"The loss absorbing capacity of future discretionary benefits ({S.LossAbsorbingCapacity:N0}) is "
                + "not capped: enter FutureDiscretionaryBenefits and MinimumFutureDiscretionaryBenefits (r.43(5)).");

        // The PCA before tax is the PCA with LAC plus the LAC cap adjustment, summed over the
        // parts.
        S.PcaBeforeTax = S.PcaWithLac + S.LacCapAdjustment;

        // The tax adjustment: the effective rate, capped (r.44), applied to the PCA before tax.
        double taxCap = HkRbcFactors.TaxRateCap(_book).Value;
        // A blank rate means no tax adjustment at all, as opposed to a zero rate.
        if (_inputs.Item("EffectiveTaxRate") is double rate)
        {
            // The stored rate is capped and then clamped to 0 to 1. For example, a rate of 0.25
            // against a cap of 0.2 stores 0.2.
            S.EffectiveTaxRate = Math.Clamp(Math.Min(rate, taxCap), 0d, 1d);
            if (rate > taxCap)
                Issue("Information", "Tax", string.Empty,
                    $"EffectiveTaxRate {rate:P1} is above the {taxCap:P1} cap: {taxCap:P1} is used (r.44).");
            S.TaxAdjustment = HkRbcEngine.TaxAdjustment(S.PcaBeforeTax, rate, taxCap,
                _inputs.Item("TaxAdjustmentLimit"));
        }
        else
        {
            S.TaxAdjustment = 0;
            if (S.PcaBeforeTax > 0)
                Issue("Information", "Tax", string.Empty,
                    "No EffectiveTaxRate on the HKRBC tab: no adjustment for tax effect (r.44).");
        }

        // The other PCA adjustment is added with its own sign, so a negative entry lowers the PCA.
        S.OtherPcaAdjustment = Item("OtherPcaAdjustment");

        // The PCA is floored at zero, so adjustments cannot turn it negative.
        S.PrescribedCapitalAmount = Math.Max(0d, S.PcaBeforeTax - S.TaxAdjustment + S.OtherPcaAdjustment);

        // The PCA before the transitional reduction: the untransitioned parts with their LAC cap adjustments,
        // then the tax adjustment and the other PCA adjustment.
        if (reduction > 0)
        {
            // The cap adjustments are recomputed on the unreduced parts using the same per-part
            // caps that were derived above from the reduced rows.
            double unreducedCapAdjustment = untransitioned.Sum(x =>
            {
                double? cap = caps != null && caps.TryGetValue(x.Key, out double c) ? c : null;
                return HkRbcEngine.LacCapAdjustment(x.Value.PcaWithoutLac, x.Value.Pca, cap);
            });
            double rawPre = pcaBeforeTransitional + unreducedCapAdjustment;
            // Tax on the unreduced figure uses the stored capped rate, and when no rate was
            // entered the tax is zero.
            double taxAtRaw = S.EffectiveTaxRate is double rr
                ? HkRbcEngine.TaxAdjustment(rawPre, rr, taxCap, _inputs.Item("TaxAdjustmentLimit"))
                : 0d;
            S.PcaBeforeTransitional = Math.Max(0d, rawPre - taxAtRaw + S.OtherPcaAdjustment);
        }
        else S.PcaBeforeTransitional = S.PrescribedCapitalAmount;

        // The MCA: a share of the PCA before transitional reductions; and the minimum capital in HKD.
        S.MinimumCapitalAmount = HkRbcFactors.MinimumCapitalShare(_book).Value * S.PcaBeforeTransitional;
        // The MCA depends on the PCA before the transitional reduction, so a transitional
        // reduction lowers the PCA but not the MCA.
        S.MinimumCapitalFloor = HkRbcFactors.MinimumCapitalHkd(_book).Value * _hkd;
    }

    /// <summary>
    /// The per-part cap on the future discretionary benefits (r.43(5)). The figure and the minimum are the
    /// control account's — or, where the parts do not sum to it, the spread of the headroom is a model assumption.
    /// Returns null where there is no basis for a cap: no FDB figure and no modelled participating dividends.
    /// </summary>
    private Dictionary<string, double> LacCaps(List<string> parts, IReadOnlyDictionary<string, double> lac,
        out string source)
    {
        // A negative minimum is treated as zero.
        double fdbMin = Math.Max(0d, Item("MinimumFutureDiscretionaryBenefits"));
        string minNote = fdbMin > 0
            ? $" less MinimumFutureDiscretionaryBenefits {fdbMin:N0}"
            : " (MinimumFutureDiscretionaryBenefits blank: PV FDB min 0)";
        // Each part's modelled participating dividends are summed from the liabilities with
        // case-insensitive part matching, and negative values are floored at zero.
        var modelled = parts.ToDictionary(
            p => p,
            p => _out.Liabilities.Where(x => string.Equals(x.Part, p, StringComparison.OrdinalIgnoreCase))
                .Sum(x => Math.Max(0d, x.FutureDiscretionaryBenefits)),
            StringComparer.OrdinalIgnoreCase);
        double totalModelled = modelled.Values.Sum();
        double totalLac = lac.Values.Sum();
        double? supplied = _inputs.Item("FutureDiscretionaryBenefits");
        // With no entered figure and no modelled dividends there is nothing to cap from, and
        // callers treat the null result as meaning uncapped.
        if (supplied is null && totalModelled <= 0)
        {
            source = totalLac > 0
                ? "No value of future discretionary benefits: the LAC is not capped (enter FutureDiscretionaryBenefits)"
                : "No loss absorbing capacity";
            return null;
        }
        Dictionary<string, double> weights;
        string basis;
        // The weights are chosen in order: modelled dividends first, then each part's share of the
        // LAC, then everything to the rest of the business.
        if (totalModelled > 0)
        {
            weights = modelled.ToDictionary(x => x.Key, x => x.Value / totalModelled, StringComparer.OrdinalIgnoreCase);
            basis = "by the parts' modelled participating dividends";
        }
        else if (totalLac > 0)
        {
            weights = parts.ToDictionary(p => p,
                p => lac.TryGetValue(p, out double l) ? l / totalLac : 0d,
                StringComparer.OrdinalIgnoreCase);
            basis = "by the parts' loss absorbing capacity";
        }
        else
        {
            // If no part is named Rest of business, every weight is zero, so every cap comes out
            // as zero.
            weights = parts.ToDictionary(p => p,
                p => string.Equals(p, "Rest of business", StringComparison.OrdinalIgnoreCase) ? 1d : 0d,
                StringComparer.OrdinalIgnoreCase);
            basis = "to the rest of the business";
        }
        // For example, with 500 entered, a minimum of 100 and weights of 0.75 and 0.25, the caps
        // are 375 − 75 = 300 and 125 − 25 = 100. Without an entered figure, modelled amounts of
        // 300 and 100 give 300 − 75 = 225 and 100 − 25 = 75.
        var caps = parts.ToDictionary(
            p => p,
            p => Math.Max(0d, (supplied.HasValue ? Math.Max(0d, supplied.Value) * weights[p] : modelled[p])
                               - fdbMin * weights[p]),
            StringComparer.OrdinalIgnoreCase);
        // The spreading is flagged as an assumption only when entered amounts were spread across
        // the parts, and the wording appears only when there is more than one part.
        bool assumed = supplied.HasValue || fdbMin > 0;
        source = (supplied.HasValue
                    ? "r.43(5): HKRBC tab, FutureDiscretionaryBenefits"
                    : "r.43(5): present value of the modelled participating dividends (enter FutureDiscretionaryBenefits "
                      + "to replace it)")
                 + minNote + (parts.Count > 1
                    ? "; a cap for each part (r.37(5))"
                      + (assumed ? ", the entered amounts spread " + basis + " (model assumption)" : string.Empty)
                    : string.Empty);
        return caps;
    }

    private void Finish()
    {
        double pca = S.PrescribedCapitalAmount;
        // When the PCA is effectively zero the ratio is left unset, and the compliance text
        // further down then reads Not available.
        if (pca > 1e-09)
            S.SolvencyRatio = S.CapitalBase / pca;
        else
            Issue("Warning", "Ratio", string.Empty,
                "The PCA is zero: the ratio of the capital base to the PCA is not calculated.");

        if (S.MinimumCapitalAmount > 1e-09)
            S.MinimumCapitalRatio = S.CapitalBase / S.MinimumCapitalAmount;

        S.Surplus = S.CapitalBase - pca;
        // The 1e-9 tolerance stops rounding noise from failing a test that is met exactly.
        S.MeetsPca = S.CapitalBase >= pca - 1e-9;
        S.MeetsMca = S.CapitalBase >= S.MinimumCapitalAmount - 1e-9;
        S.MeetsMinimumCapital = S.CapitalBase >= S.MinimumCapitalFloor - 1e-9;

        // The first failing test in the order MCA, PCA, minimum capital sets the text, so a breach
        // of the MCA is reported ahead of a breach of the PCA.
        S.InterventionLevel = !S.MeetsMca
            ? "Below the MCA: the IA may require a short-term financial scheme within 7 days (Insurance Ordinance s.35AA(4))"
            : !S.MeetsPca
                ? "Below the PCA: the IA may require a plan for the restoration of a sound financial position within 30 days (s.35AA(2))"
                : !S.MeetsMinimumCapital
                    ? "Below the HK$20 million minimum capital base (r.5(1)(c))"
                    : "At or above the PCA";

        // r.5(1)(a): the capital base must be at least the PCA.
        var assessment = new List<string>();
        if (!S.MeetsPca) assessment.Add($"capital base {S.CapitalBase:N0} below the PCA {pca:N0}");
        if (!S.MeetsMca) assessment.Add($"below the MCA {S.MinimumCapitalAmount:N0}");
        if (!S.MeetsMinimumCapital) assessment.Add($"below the minimum {S.MinimumCapitalFloor:N0} (HK$20 million)");
        // The compliance text depends on the solvency ratio being set, so a zero PCA gives Not
        // available even when some tests failed.
        S.ComplianceAssessment = S.SolvencyRatio is double c0
            ? (assessment.Count > 0
                ? "Does not meet the capital requirements of r.5: " + string.Join("; ", assessment)
                : $"Meets the capital requirements of r.5 (capital base {c0:P1} of the PCA, at least the MCA and HK$20 million)")
            : "Not available";
        if (!S.MeetsPca)
            Issue("Information", "Capital adequacy", string.Empty,
                S.InterventionLevel + ". The insurer must notify the IA immediately (r.6).");

        // Reconciliation against the insurer's own calculation, where those figures are on the HKRBC tab.
        S.ExpectedPca = _inputs.Item("ExpectedPca");
        S.ExpectedCapitalBase = _inputs.Item("ExpectedCapitalBase");
        S.ExpectedSolvencyRatio = _inputs.Item("ExpectedSolvencyRatio");
        var recon = new List<string>();
        // The tolerance is the larger of 1 and one millionth of the filed figure. For example, a
        // filed PCA of 5,000,000 agrees within 5, and a filed PCA of 100 agrees within 1.
        if (S.ExpectedPca is double ep)
            recon.Add(Math.Abs(pca - ep) <= Math.Max(1d, 1e-6 * Math.Abs(ep)) ? "PCA agrees" : $"PCA differs by {pca - ep:N0}");
        if (S.ExpectedCapitalBase is double ec)
            recon.Add(Math.Abs(S.CapitalBase - ec) <= Math.Max(1d, 1e-6 * Math.Abs(ec)) ? "Capital base agrees" : $"Capital base differs by {S.CapitalBase - ec:N0}");
        // Ratios agree within an absolute 0.001, which is 0.1 percentage points, and the check
        // runs only when both ratios exist.
        if (S.ExpectedSolvencyRatio is double er && S.SolvencyRatio is double cs)
            recon.Add(Math.Abs(cs - er) <= 0.001 ? "Solvency ratio agrees" : $"Solvency ratio differs by {cs - er:P2}");
        S.ReconciliationStatus = recon.Count > 0 ? string.Join("; ", recon) : "No filed figures supplied";

        // Overrides that point at nothing in this calculation: say so rather than leaving the row in the
        // Overrides used table looking as if it applied.
        foreach (string key in _book.UnusedOverrides)
        {
            // Interest rate keys get specific reasons, because such an override can go unused for
            // reasons other than a wrong key.
            if (key.StartsWith("Market.InterestRate.", StringComparison.OrdinalIgnoreCase))
            {
                var reasons = new List<string>();
                if (_stressedCurveCurrencies.Count > 0)
                    reasons.Add("the supplied or built AdverseUp / AdverseDown curves of "
                                + string.Join(", ", _stressedCurveCurrencies)
                                + " replace the r.47 shocks (remove them from RegimeCurves, or build without "
                                + "stressed curves, to apply it)");
                reasons.Add("the shocks of a specified currency apply up to its last liquid point, and beyond it "
                            + "the curve follows the UFR × (1 ± 10%), so a node beyond the last liquid point is not "
                            + "read");
                Issue("Information", "Factor overrides", key,
                      $"Factor override '{key}' is not used: {string.Join("; ", reasons)}. Check the key if neither applies.");
            }
            else
                Issue("Information", "Factor overrides", key,
                    "Factor override '" + key + "' is not used by this run (check the key).");
        }

        // Judgements that went ahead without the reason their assumption rests on.
        foreach (string issue in _book.UsedWithoutReason)
            Issue("Information", "Factor overrides", issue, CanadaFactorBook.NoReasonMessage(issue));

        // The components are built only after every figure and message above has been set.
        BuildComponents();

        // A Complete status is downgraded to Partial when any coverage issue has Warning severity,
        // and every other status is left as it is.
        if (S.Status == CanadaCalculationStatus.Complete &&
            _out.CoverageIssues.Any(x => x.Severity == "Warning")) S.Status = CanadaCalculationStatus.Partial;

        // Any type other than General or Composite is described as a long-term insurer.
        string type = _type switch { "General" => "general insurer", "Composite" => "composite insurer", _ => "long-term insurer" };
        string basis = Amended ? "2026 rules" : "2024 rules";
        // Statuses other than Complete and Partial keep the status text that was already set.
        S.StatusText = S.Status == CanadaCalculationStatus.Complete
            ? $"HK RBC calculated ({type}, {basis}): PCA {pca:N0}, solvency ratio {S.SolvencyRatioDisplay}."
            : S.Status == CanadaCalculationStatus.Partial
                ? $"HK RBC calculated ({type}, {basis}) with coverage notes (see Checks): PCA {pca:N0}, solvency ratio {S.SolvencyRatioDisplay}."
                : S.StatusText;
    }
}
