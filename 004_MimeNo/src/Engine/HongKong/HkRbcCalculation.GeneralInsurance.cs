/*
 * Works out the Hong Kong general insurance risk charge. It fills each general block's premium
 * volume, reserve volume and MOCE, then combines premium and reserve risk within each Table 8 line
 * and across the lines of each part. The catastrophe risk is added to the rest of the business,
 * and each part is then paired with the mortgage insurance risk that CalculateMortgage returns per
 * part. That method runs after the general loop so the mortgage detail lines take the shared
 * LineRows order. ModelScale is a separate helper that turns a liability's own outflows into a
 * ratio against a modelled projection.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    /// <summary>
    /// Returns a factor for stresses taken from a modelled projection, with a text saying how it
    /// was found; every path that cannot produce a ratio returns 1.
    /// </summary>
    private (double Scale, string Basis) ModelScale(LiabilityInput l, LicatProjection model, double rate)
    {
        // Liabilities valued on their insurance component terms are left unscaled before any cash
        // flows are read.
        if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
            return (1d, "Valued on its insurance component terms: not scaled.");
        List<Cashflow> cashflows;
        try
        {
            // Only failures that IsRegimeCalculationFailure accepts are caught; any other
            // exception leaves this method.
            cashflows = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l);
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            // The exception message is kept in the basis text so the unscaled result can be traced
            // to its cause.
            return (1d, "The valuation cash flows could not be read (" + ex.Message + "): not scaled.");
        }
        // Only positive amounts count as outflows, so negative cash flows never lower the present
        // value.
        var liabilityPresentValue = cashflows.Sum(x => Math.Max(0d, x.Amount) * CanadaMath.DiscountFactor(rate, x.TimeYears));
        // The negated comparisons also treat NaN as not positive, so a NaN present value falls
        // back to 1 rather than spreading into the scale.
        if (!(liabilityPresentValue > 1e-9) || !(model.OutflowPresentValue > 1e-9)) return (1d, "No positive valuation or modelled outflows: not scaled.");
        // Example: outflows worth 1,200 against modelled outflows worth 1,000 give a scale of 1.2.
        var scale = liabilityPresentValue / model.OutflowPresentValue;
        return (scale, $"Valued on its {(CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource) ? "supplied" : "run-off")} cash flows: the stresses are scaled by {scale:G4} = present value of those outflows ({liabilityPresentValue:N0}) ÷ present value of the modelled outflows ({model.OutflowPresentValue:N0}).");
    }

    /// <summary>
    /// Classes a mortgage row as non-proportional cover when its class or name contains one of four
    /// phrases; any other row is direct or proportional.
    /// </summary>
    private bool MortgageNonProportional(HkRbcLiabilityChargeResult row)
    {
        var l = _liabilityInputs[row.LiabilityId];
        // The text is lower-cased in the invariant culture so the ordinal checks below ignore
        // case.
        var text = $" {l.LiabilityClass} {l.Name} ".ToLowerInvariant();
        return text.Contains("non-proportional", StringComparison.Ordinal) || text.Contains("nonproportional", StringComparison.Ordinal) ||
               text.Contains("excess of loss", StringComparison.Ordinal) || text.Contains("stop loss", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the mortgage insurance risk per part, keyed case-insensitively, and sets the
    /// mortgage totals and source text on S.
    /// </summary>
    private Dictionary<string, double> CalculateMortgage(List<HkRbcLiabilityChargeResult> rows, int order)
    {
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Entered amounts are floored at zero; null means not entered, which is kept apart from an
        // entered zero.
        var catastrophe = _inputs.Item("MortgageCatastrophePremiumRisk") is { } cr ? Math.Max(0d, cr) : (double?)null;
        var entered = _inputs.Item("MortgageInsuranceRiskCapital");
        // Returns an empty map only when there are no mortgage rows and none of the three mortgage
        // inputs is entered.
        if (rows.Count is 0 && catastrophe is null && entered is null && _inputs.Item("MortgageReverseUnsettledRecoveries") is null)
        {
            S.MortgageInsuranceSource = "No mortgage insurance business";
            return values;
        }
        // The entered catastrophe and premium risk belongs to one part: the part whose onshore
        // standard rows have the largest reserve volume, else the rest of the business.
        var dominant = rows.Where(x => x.Line == "Mortgage — onshore standard").GroupBy(x => x.Part, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(x => x.Sum(y => y.ReserveVolume)).Select(x => x.Key).FirstOrDefault() ?? "Rest of business";
        var parts = rows.Select(x => x.Part).ToList();
        // That part is added so the catastrophe amount is charged even when it has no mortgage
        // rows.
        if (catastrophe is not null) parts.Add(dominant);
        parts = parts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var reverseInput = _inputs.Item("MortgageReverseUnsettledRecoveries") is { } ri ? Math.Max(0d, ri) : (double?)null;
        var nextYearOffshorePremium = _inputs.Item("MortgageOffshoreNextYearPremium") is { } np ? Math.Max(0d, np) : (double?)null;
        var onshoreReverse = rows.Where(x => x.Line == "Mortgage — onshore reverse").ToList();
        var offshore = rows.Where(x => x.Line == "Mortgage — offshore").ToList();
        var onshoreReservePositive = onshoreReverse.Sum(x => Math.Max(0d, x.ReserveVolume));
        var offshorePremium = offshore.Sum(x => x.PremiumVolume);
        // Picks the part with the largest onshore reverse reserve volume; with no onshore reverse
        // rows it is the rest of the business.
        var offshoreReserveDominant = onshoreReverse.GroupBy(x => x.Part, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(x => x.Sum(y => y.ReserveVolume)).Select(x => x.Key).FirstOrDefault() ?? "Rest of business";
        // Gives the entered reverse recoveries a part to sit in when no onshore reverse rows
        // exist.
        if (reverseInput is not null && onshoreReverse.Count == 0) parts.Add(offshoreReserveDominant);
        if (nextYearOffshorePremium is not null && offshore.Count == 0)
            Issue("Information", "Mortgage insurance", string.Empty, "MortgageOffshoreNextYearPremium is entered but there are no offshore mortgage insurance rows (HKRBC_Line Mortgage — offshore): it is not used.");
        parts = parts.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The correlations and the reverse factor are read once from the book and used for every
        // part.
        var catMort = HkRbcFactors.MortgageReserveCatastropheCorrelation(_book).Value;
        var onOff = HkRbcFactors.MortgageOnshoreOffshoreCorrelation(_book).Value;
        var offCat = HkRbcFactors.MortgageOffshoreCatastropheCorrelation(_book).Value;
        var offRisk = HkRbcFactors.MortgageOffshorePremiumReserveCorrelation(_book).Value;
        var reverseFactor = HkRbcFactors.MortgageReverseReserveFactor(_book).Value;
        var lines = new LineRows { calculation = this, order = order };
        foreach (var part in parts)
        {
            var detail = new PartLineRows { lineRows = lines, part = part };
            // Part names are matched case-insensitively, in line with the distinct part list.
            var partRows = rows.Where(x => string.Equals(x.Part, part, StringComparison.OrdinalIgnoreCase)).ToList();
            var standard = partRows.Where(x => x.Line == "Mortgage — onshore standard").ToList();
            var standardRisk = MortgageReserveRisk(standard, out var standardOutstanding, out var standardBasis);
            // Only the dominant part gets the catastrophe amount, so it is counted once across all
            // parts.
            var standardCat = string.Equals(part, dominant, StringComparison.OrdinalIgnoreCase) ? catastrophe ?? 0d : 0d;
            // Reserve risk and the catastrophe amount are combined by HkRbcFactors.Pair at the
            // Table 13 correlation.
            var pair = HkRbcFactors.Pair(standardRisk, standardCat, catMort);
            detail.AddLine("Mortgage — onshore standard", 0d, standardOutstanding, 0d, standardOutstanding > 0d ? standardRisk / standardOutstanding : 0d, standardCat, standardRisk, catMort, pair, standard.Count,
                $"r.74 reserve risk ({standardBasis} × net outstanding claims; X of r.74(1)(a) not modelled) with the r.75 catastrophe and premium risk {(catastrophe is null ? "(not entered: MortgageCatastrophePremiumRisk)" : $"{standardCat:N0} from MortgageCatastrophePremiumRisk")}, Sch. 7 Table 13 at {catMort:P0}");
            var reverse = partRows.Where(x => x.Line == "Mortgage — onshore reverse").ToList();
            double reverseValue, reverseFactorValue;
            string reverseExplanation;
            if (reverseInput is not null)
            {
                var share = onshoreReservePositive > 1e-9 ? reverse.Sum(x => Math.Max(0d, x.ReserveVolume)) / onshoreReservePositive
                    : onshoreReverse.Count > 0 ? (double)reverse.Count / onshoreReverse.Count : string.Equals(part, offshoreReserveDominant, StringComparison.OrdinalIgnoreCase) ? 1d : 0d;
                // Example: 1,000 of entered recoveries, where this part holds 300 of 400 positive
                // onshore reverse reserves, gives 750.
                reverseValue = reverseInput.Value * share;
                reverseExplanation = $"r.76(c): {reverseFactor:P0} × the expected recoveries from property disposal not yet settled, net of reinsurance (MortgageReverseUnsettledRecoveries{(share < 0.999999999 ? $", {share:P0} of it in this part)" : ")")}";
            }
            else
            {
                // Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab.
                reverseValue = Math.Max(0d, reverse.Sum(x => x.ReserveVolume));
                reverseExplanation = $"r.76(c): {reverseFactor:P0} × the expected recoveries from property disposal not yet settled, read as the net outstanding claims (enter MortgageReverseUnsettledRecoveries; Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab)";
            }
            // The reverse charge is the factor times the recoveries, with no correlation against
            // the other onshore items.
            reverseFactorValue = reverseFactor * reverseValue;
            detail.AddLine("Mortgage — onshore reverse", 0d, reverseValue, 0d, reverseFactor, 0d, reverseFactorValue, 0d, reverseFactorValue, reverse.Count, reverseExplanation);
            // The onshore reverse charge is added straight onto the paired standard amount.
            var onshore = pair + reverseFactorValue;
            var offshoreRows = partRows.Where(x => x.Line == "Mortgage — offshore").ToList();
            // The offshore reserve base uses the same per-row factors as the onshore standard
            // rows; its basis text is not needed here.
            var offshoreReserveBase = MortgageReserveRisk(offshoreRows, out var offshoreOutstanding, out _);
            var reservePremium = 0d;
            var catastropheOffshore = 0d;
            var offshorePremiumBasis = 0d;
            foreach (var row in offshoreRows)
            {
                var nonProportional = MortgageNonProportional(row);
                offshorePremiumBasis += row.PremiumVolume;
                // The premium factor depends on each row's cover type, so the sum can mix factors.
                reservePremium += row.PremiumVolume * HkRbcFactors.MortgageOffshorePremiumFactor(_book, nonProportional).Value;
                // Next-year premium is shared by premium volume; if total offshore premium is not
                // above 1e-9 it is split evenly. Example: 500 entered, with 200 of 800 premium in
                // this row, gives 125.
                var apportioned = nextYearOffshorePremium is null ? row.PremiumVolume : nextYearOffshorePremium.Value * (offshorePremium > 1e-9 ? row.PremiumVolume / offshorePremium : 1d / offshore.Count);
                catastropheOffshore += apportioned * HkRbcFactors.MortgageOffshoreCatastropheFactor(_book, nonProportional).Value;
            }
            // Reserve and premium risk are paired first (Table 15), then that result is paired
            // with catastrophe risk (Table 14).
            var offshoreValue = HkRbcFactors.Pair(HkRbcFactors.Pair(offshoreReserveBase, reservePremium, offRisk), catastropheOffshore, offCat);
            detail.AddLine("Mortgage — offshore", offshorePremiumBasis, offshoreOutstanding, offshorePremiumBasis > 0d ? reservePremium / offshorePremiumBasis : 0d, offshoreOutstanding > 0d ? offshoreReserveBase / offshoreOutstanding : 0d, reservePremium, offshoreReserveBase, offRisk, offshoreValue, offshoreRows.Count,
                $"r.77–79 reserve and premium risk at {offRisk:P0} (Table 15) with the r.80 catastrophe risk {catastropheOffshore:N0} at {offCat:P0} (Table 14) on {(nextYearOffshorePremium is null ? "the premium base as the next 12 months' net earned premium (enter MortgageOffshoreNextYearPremium; Model assumption — a reading of the rules or a choice the rules leave to the insurer; override on the HKRBC tab)" : "MortgageOffshoreNextYearPremium")}",
                catastropheOffshore, offCat);
            // The part's mortgage risk pairs onshore and offshore at the Table 12 correlation.
            values[part] = HkRbcFactors.Pair(onshore, offshoreValue, onOff);
        }
        // The source text is set before any entered override, which replaces it below.
        S.MortgageInsuranceSource = rows.Count > 0 || catastrophe is not null || reverseInput is not null
            ? $"Onshore and offshore at {onOff:P0} (Sch. 7 Table 12)" + (rows.Any(x => x.Line == "Mortgage — onshore standard") && catastrophe is null ? "; the onshore standard catastrophe and premium risk (r.75) is not entered (MortgageCatastrophePremiumRisk)" : string.Empty)
            : "No mortgage insurance business";
        if (catastrophe is null && entered is null && rows.Any(x => x.Line == "Mortgage — onshore standard"))
            Issue("Information", "Mortgage insurance", string.Empty, "Onshore standard mortgage insurance without MortgageCatastrophePremiumRisk: the catastrophe and premium risk of r.75 (risk-in-force × 2.72% × LTV factor × loss given default, net of reinsurance) is 0.");
        // An entered MortgageInsuranceRiskCapital replaces the modelled total but keeps the
        // modelled split between parts.
        if (entered is { } ient)
        {
            var capital = Math.Max(0d, ient);
            var modelled = values.Values.Sum();
            // Example: 900 entered with modelled parts of 200 and 100 gives 600 and 300; with
            // nothing modelled it all goes to the rest of the business.
            if (modelled > 1e-9) foreach (var part in values.Keys.ToList()) values[part] = capital * values[part] / modelled;
            else { values.Clear(); values["Rest of business"] = capital; }
            S.MortgageInsuranceSource = "HKRBC tab, MortgageInsuranceRiskCapital" + (modelled > 1e-9 && values.Count > 1 ? ", spread over the parts by the modelled amounts" : string.Empty);
        }
        // The total is taken after any override, so it equals the entered capital when one is
        // given.
        S.MortgageInsuranceRisk = values.Values.Sum();
        return values;
    }

    /// <summary>r.74 and r.78: the reserve risk of mortgage insurance rows, each row's net outstanding claims
    /// at the Table 14 / Table 16 factor of its cover (direct and proportional, or non-proportional), not below
    /// zero; <paramref name="outstanding"/> is the rows' net outstanding claims and <paramref name="basis"/> the
    /// factors applied.</summary>
    private double MortgageReserveRisk(List<HkRbcLiabilityChargeResult> rows, out double outstanding, out string basis)
    {
        // The outstanding total is floored as a whole, so negative rows offset positive ones
        // before the floor.
        outstanding = Math.Max(0d, rows.Sum(x => x.ReserveVolume));
        // Factors are kept in row order so the index in the final sum pairs each row with its own
        // factor.
        var factors = rows.Select(x => HkRbcFactors.MortgageReserveFactor(_book, MortgageNonProportional(x), _basis).Value).ToList();
        // With no rows the basis still shows the direct and proportional factor, so the
        // explanation text is never empty.
        basis = factors.Count == 0
            ? HkRbcFactors.MortgageReserveFactor(_book, false, _basis).Value.ToString("P0", System.Globalization.CultureInfo.InvariantCulture)
            : string.Join(" / ", factors.Distinct().Select(f => f.ToString("P0", System.Globalization.CultureInfo.InvariantCulture)));
        // The floor is applied to the weighted total, not row by row.
        return Math.Max(0d, rows.Select((x, i) => x.ReserveVolume * factors[i]).Sum());
    }

    /// <summary>General insurance risk, r.60–80: the premium and reserve volumes and the MOCE of the general
    /// blocks; per part, each Table 8 line's premium risk (Table 10 factor × premium volume) and reserve risk
    /// (Table 9 factor × net outstanding claims, not below zero) combined within the line (Table 7) and across
    /// the lines (Table 8); the catastrophe risk with the rest of the business (Table 6) and the mortgage
    /// insurance risk (Table 5).</summary>
    private void CalculateGeneralInsurance()
    {
        // Only general-business rows that are not "Other liability" take part; their amounts are
        // set on the rows of _out.Liabilities.
        var rows = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Business == "General").ToList();
        var moceRate = _inputs.Item("MoceRate");
        // Counts blocks whose MOCE falls back to 0, so a single issue reports them all.
        var unmodelledMoce = 0;
        foreach (var row in rows)
        {
            _liabilityLines.TryGetValue(row.LiabilityId, out var line);
            var fx = CanadaCommon.Fx(_run, _liabilityInputs[row.LiabilityId].Currency);
            // r.65(2): the premium exposure base entered on the block, else the net current estimate of a
            // premium liability row.
            if (line?.NetPremium is { } premium && double.IsFinite(premium))
            {
                // The entered premium is converted with the block currency's rate, fx.
                row.PremiumVolume = Math.Max(0d, premium) * fx;
                row.PremiumVolumeSource = "Liabilities tab, HKRBC_NetPremium (the r.65(2) exposure base)";
            }
            else if (row.Component == "Premium liability")
            {
                // Without an entered premium, a premium liability row uses its net current
                // estimate, floored at zero, with no fx applied.
                row.PremiumVolume = Math.Max(0d, row.NetCurrentEstimate);
                row.PremiumVolumeSource = "Net current estimate of the premium liability (enter HKRBC_NetPremium for the r.65(2) exposure base)";
            }
            else row.PremiumVolumeSource = "Outstanding claims row: no premium volume (or HKRBC_NetPremium)";
            // r.64(2): the net outstanding claims; the line total is floored at zero below.
            row.ReserveVolume = row.Component == "Outstanding claims" ? row.NetCurrentEstimate : 0d;
            // r.32: the MOCE at a 75% probability of adequacy, net of reinsurance.
            if (line?.Moce is { } moce && double.IsFinite(moce))
            {
                // An entered MOCE takes precedence over MoceRate and is converted with fx.
                row.Moce = Math.Max(0d, moce) * fx;
                row.MoceSource = "Liabilities tab, HKRBC_Moce";
            }
            else if (moceRate is { } rate)
            {
                // Both the estimate and the rate are floored, so the MOCE is never negative.
                row.Moce = Math.Max(0d, row.NetCurrentEstimate) * Math.Max(0d, rate);
                row.MoceSource = $"MoceRate {rate:P2} × the net current estimate";
            }
            else
            {
                // Without either input the MOCE is left at its existing value; the source text
                // reports 0.
                row.MoceSource = "No HKRBC_Moce or MoceRate: 0";
                unmodelledMoce++;
            }
        }
        if (unmodelledMoce > 0)
            Issue("Information", "MOCE", string.Empty, $"{unmodelledMoce} general block(s) without HKRBC_Moce or MoceRate: their MOCE is 0.");
        // The general MOCE is the plain sum of the row MOCEs.
        S.MoceGeneral = rows.Sum(x => x.Moce);

        // Must run before the part loop, which reads S.CatastropheRisk for the rest of the
        // business.
        CalculateCatastrophe();
        // One LineRows object collects the detail lines of the general lines and then, through its
        // order value, the mortgage lines.
        var lines = new LineRows { calculation = this };
        // Mortgage lines are kept apart from the Table 8 lines and are charged in
        // CalculateMortgage.
        var mortgageRows = rows.Where(x => HkRbcItemCatalog.IsMortgageLine(x.Line)).ToList();
        double premiumRisk = 0, reserveRisk = 0, premiumReserve = 0, otherThanMortgage = 0;
        var byPart = new Dictionary<string, (double PremiumReserve, double Other)>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in OrderedParts())
        {
            var detail = new PartLineRows { lineRows = lines, part = part.Name };
            var combined = new List<(string Line, double Amount)>();
            // Lines are grouped within the part and listed in Table 8 order.
            foreach (var group in rows.Where(x => string.Equals(x.Part, part.Name, StringComparison.OrdinalIgnoreCase) && !HkRbcItemCatalog.IsMortgageLine(x.Line))
                         .GroupBy(x => x.Line).OrderBy(x => HkRbcFactors.Table8Number(x.Key)))
            {
                var premiumVolume = group.Sum(x => x.PremiumVolume);
                // The line's reserve volume is floored after summing, so negative outstanding
                // claims offset others in the same line.
                var reserveVolume = Math.Max(0d, group.Sum(x => x.ReserveVolume));
                var premiumFactor = HkRbcFactors.PremiumFactor(_book, group.Key).Value;
                var reserveFactor = HkRbcFactors.ReserveFactor(_book, group.Key, _basis).Value;
                // The premium and reserve correlation is the same for every line.
                var correlation = HkRbcFactors.PremiumReserveCorrelation(_book, _basis).Value;
                var premium = premiumFactor * premiumVolume;
                var reserve = reserveFactor * reserveVolume;
                // Premium risk and reserve risk are undiversified sums over all lines and parts;
                // the paired amount feeds the part aggregation.
                var amount = HkRbcFactors.Pair(reserve, premium, correlation);
                premiumRisk += premium;
                reserveRisk += reserve;
                combined.Add((group.Key, amount));
                detail.AddLine(group.Key, premiumVolume, reserveVolume, premiumFactor, reserveFactor, premium, reserve, correlation, amount, group.Count(),
                    $"Sch. 7 Table 8 line {HkRbcFactors.Table8Number(group.Key)}: Table 10 premium and Table 9 reserve factors, combined at {correlation:P0} (Table 7)");
            }
            // r.63(4): the lines of the part with the Table 8 correlations.
            double variance = 0;
            // The double loop covers every ordered pair, including each line with itself, with
            // amounts floored at zero. Example: at self-correlation 1 and 0.5 between them, lines
            // of 100 and 50 give √17,500 ≈ 132.
            foreach (var a in combined)
                foreach (var b in combined)
                    variance += HkRbcFactors.LineCorrelation(_book, a.Line, b.Line) * Math.Max(0d, a.Amount) * Math.Max(0d, b.Amount);
            // The variance is floored before the square root, so a negative sum from the
            // correlations cannot produce NaN.
            var partPremiumReserve = Math.Sqrt(Math.Max(0d, variance));
            // r.62: the insurer's catastrophe risk sits with the rest of the business.
            var other = part.Name == "Rest of business" && S.CatastropheRisk > 0
                ? HkRbcFactors.Pair(partPremiumReserve, S.CatastropheRisk, HkRbcFactors.CatastropheCorrelation(_book, _basis).Value)
                : partPremiumReserve;
            // The sum over parts is undiversified between parts.
            premiumReserve += partPremiumReserve;
            otherThanMortgage += other;
            byPart[part.Name] = (partPremiumReserve, other);
        }
        // The mortgage charge comes after the general parts, so its detail lines follow theirs.
        var mortgage = CalculateMortgage(mortgageRows, lines.order);
        // A part with no positive mortgage amount keeps its general amount as it stands.
        foreach (var part in OrderedParts().ToList())
        {
            // Parts missing from byPart get 0 as their amount before mortgage.
            var other = byPart.TryGetValue(part.Name, out var value) ? value.Other : 0d;
            // r.61: general insurance risk other than mortgage insurance and the mortgage insurance risk.
            part.General = mortgage.TryGetValue(part.Name, out var m) && m > 0
                ? HkRbcFactors.Pair(other, m, HkRbcFactors.MortgageCorrelation(_book).Value)
                : other;
        }
        // These totals feed S; the premium and reserve totals are undiversified.
        S.PremiumRisk = premiumRisk;
        S.ReserveRisk = reserveRisk;
        S.PremiumReserveRisk = premiumReserve;
        S.GeneralOtherThanMortgage = otherThanMortgage;
        // The total floors each part's general risk at zero before summing.
        S.GeneralInsuranceRisk = _parts.Values.Sum(x => Math.Max(0d, x.General));
    }
}
