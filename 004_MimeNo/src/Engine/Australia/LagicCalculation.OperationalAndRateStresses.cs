/*
 * Computes three parts of the LAGIC capital calculation: the operational risk charge, the real
 * interest rate and inflation stresses, and the illiquidity premium stress for life annuities.
 * Each method reads the liability, asset, derivative and securities financing rows already in
 * `_out`, together with the matching inputs and liability lines. It writes results back onto those
 * rows and onto fund records, and reports problems through `Issue`. `CalculateOperational` first
 * sets the current and prior-year premiums on each insurance row, then totals them, either once
 * for the company (general) or per fund and business type (life). `CalculateRateStresses` runs two
 * revaluations and stores each item's change as the stressed value minus the base value. It marks
 * the result Partial when part of the work fails.
 */
namespace MimeNo.Engine.Australia;

using MimeNo.Models;

/// <summary>The LAGIC (LPS 160 / LPS 3.04) methodology — life and general.</summary>
internal sealed partial class LagicCalculation
{
    // ================================================================== 5) operational risk

    private void CalculateOperational()
    {
        // One growth threshold is used by both the premium-based and the liability-based formulas
        // below.
        var threshold = LagicFactors.GrowthThreshold(_book, IsLife).Value;
        int missing = 0;
        // Other liabilities and rows classed as excluded get no premium at all, so their premium
        // fields keep whatever they already held.
        foreach (var l in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Class != "Excluded — no insurance risk"))
        {
            // The indexer requires an input for every output liability id; a missing id throws
            // rather than skipping the row.
            var input = _liabilityInputs[l.LiabilityId];
            // `line` may be null, so every read from it below goes through `?.` and falls back to
            // another source.
            _liabilityLines.TryGetValue(input.Id, out var line);
            double fx = MimeNo.Engine.Canada.CanadaCommon.Fx(_run, input.Currency);

            // GP1: the explicit figure wins; otherwise PolicyCount × PremiumPerPolicy.
            double? gp = line?.GrossPremium12m;
            // NaN and infinite figures are treated as absent and fall through to the policy terms.
            if (gp.HasValue && double.IsFinite(gp.Value))
            {
                // Negative figures count as zero before conversion: -500 gives 0, while 1,000 with
                // fx 0.7 gives 700.
                l.GrossPremium12m = Math.Max(0, gp.Value) * fx;
                l.PremiumSource = "Liabilities tab, LAGIC_GrossPremium12m";
            }
            else if (input.InsuranceTerms is { } terms && (IsLife || l.Component != "Outstanding claims"))
            {
                // Used for life rows, and for general rows other than outstanding claims; for
                // example 200 policies × 50 = 10,000, times fx. A zero product is kept and the
                // source asks for an explicit figure.
                l.GrossPremium12m = Math.Max(0, terms.PolicyCount * terms.PremiumPerPolicy) * fx;
                l.PremiumSource = l.GrossPremium12m > 0 ? "PolicyCount × PremiumPerPolicy (gross)" : "No premium (enter LAGIC_GrossPremium12m)";
            }
            else
                l.PremiumSource = "Outstanding claims row: premium on the premiums liability rows (or LAGIC_GrossPremium12m)";

            // The same `gp` variable is reused for the prior-year figure, which follows the same
            // finite-and-clamp rule.
            gp = line?.GrossPremiumPrior12m;
            if (gp.HasValue && double.IsFinite(gp.Value)) l.GrossPremiumPrior12m = Math.Max(0, gp.Value) * fx;
            else
            {
                l.GrossPremiumPrior12m = l.GrossPremium12m; // no prior-year information: no growth
                // Only rows with a positive current premium count as missing, so rows with no
                // premium raise no notice.
                if (l.GrossPremium12m > 0) missing++;
            }

            // The first item of the classifier result becomes the ORC business type that groups
            // the life charge below.
            if (IsLife && LagicItemCatalog.IsLifeClass(l.Class))
                l.OrcBusiness = LagicClassifier.OrcBusiness(l.Class, line).Item1;
        }
        // A single information issue gives the count, rather than one issue per row.
        if (missing > 0)
            Issue("Information", "Operational risk", string.Empty,
                $"{missing} block(s) without LAGIC_GrossPremiumPrior12m: the prior-year premium is taken equal to the current one (no growth term).");

        // General insurance ends here: the whole charge goes to the "Company" fund and the life
        // path is not run.
        if (!IsLife)
        {
            // Rows are chosen by general class, not by the filter of the first loop.
            var general = _out.Liabilities.Where(x => LagicItemCatalog.IsGeneralClass(x.Class)).ToList();
            var parts = new List<string>();
            double total = 0;
            // False means direct business; any `Business` value other than "Direct" is counted as
            // inwards reinsurance.
            foreach (bool inwards in new[] { false, true })
            {
                var rows = general.Where(x => (x.Business != "Direct") == inwards).ToList();
                // A side with no rows adds no charge and no part to the note.
                if (rows.Count == 0) continue;
                // Each negative net central estimate is floored at zero before summing, so it
                // cannot reduce NL.
                double gp1 = rows.Sum(x => x.GrossPremium12m), gp0 = rows.Sum(x => x.GrossPremiumPrior12m), nl = rows.Sum(x => Math.Max(0, x.NetCentralEstimate));
                double kappa = LagicFactors.GeneralOperational(_book, inwards).Value;
                // The threshold is handed on to the helper; the note text records the charge as
                // kappa × (max(GP1, NL) + growth).
                double charge = LagicFactors.OperationalPremiumBased(kappa, gp1, gp0, nl, threshold);
                total += charge;
                parts.Add($"{(inwards ? "inwards reinsurance" : "direct")}: {kappa:P0} × (max(GP1 {gp1:N0}, NL {nl:N0}) + growth) = {charge:N0}");
            }
            // When there are no general rows, the total is 0 and the note says there is no charge.
            var fund = Fund("Company");
            fund.OperationalRiskCharge = total;
            fund.Note = parts.Count > 0 ? "Operational risk: " + string.Join("; ", parts) + "." : "No general insurance business: no operational risk charge.";
            return;
        }

        // Life: per fund and per ORC business type. The risk business is premium based;
        // the other business is liability based. No operational risk charge in the
        // shareholders' fund.
        foreach (var fundGroup in _out.Liabilities.Where(x => LagicItemCatalog.IsLifeClass(x.Class)).GroupBy(x => x.Fund, StringComparer.OrdinalIgnoreCase))
        {
            // Funds are grouped case-insensitively, so "Main" and "MAIN" share one fund record.
            var fund = Fund(fundGroup.Key);
            if (fund.IsShareholdersFund)
            {
                // The shareholders' fund keeps any charge it already had; `Trim` drops the leading
                // space when its note was empty.
                fund.Note = (fund.Note + " No operational risk charge for the shareholders' fund (LPS 118).").Trim();
                continue;
            }
            var parts = new List<string>();
            double total = 0;
            // The key "Risk" uses the premium-based formula; every other key uses the
            // liability-based one.
            foreach (var ob in fundGroup.GroupBy(x => x.OrcBusiness))
            {
                double gp1 = ob.Sum(x => x.GrossPremium12m), gp0 = ob.Sum(x => x.GrossPremiumPrior12m), nl1 = ob.Sum(x => Math.Max(0, x.NetCentralEstimate));
                double charge;
                if (ob.Key == "Risk")
                {
                    // Alpha depends on the book and on whether the company is a reinsurer.
                    double alpha = LagicFactors.LifeRiskAlpha(_book, _reinsurer).Value;
                    charge = LagicFactors.OperationalPremiumBased(alpha, gp1, gp0, nl1, threshold);
                    parts.Add($"risk business: {alpha:P1} × (max(GP1 {gp1:N0}, NL1 {nl1:N0}) + growth) = {charge:N0}");
                }
                else
                {
                    double beta = LagicFactors.LifeOtherBeta(_book, _reinsurer).Value;
                    double prior = 0; // L0: the prior year's liabilities
                    double current = 0; // C1: payments of the coming year
                    foreach (var l in ob)
                    {
                        _liabilityLines.TryGetValue(l.LiabilityId, out var line);
                        double fx = MimeNo.Engine.Canada.CanadaCommon.Fx(_run, l.Currency);
                        // The prior liability falls back to the best estimate floored at zero when
                        // the line gives no finite figure. A supplied figure is not floored.
                        prior += line?.PriorLiability is { } pr && double.IsFinite(pr) ? pr * fx : Math.Max(0, l.BestEstimate);
                        // Payments are floored at zero and converted; an absent or non-finite
                        // figure adds nothing.
                        current += line?.Payments12m is { } pay && double.IsFinite(pay) ? Math.Max(0, pay) * fx : 0;
                    }
                    // The order of the arguments matters: beta, NL1, GP1, L0, C1 and the
                    // threshold.
                    charge = LagicFactors.OperationalLiabilityBased(beta, nl1, gp1, prior, current, threshold);
                    parts.Add($"{ob.Key.ToLowerInvariant()} business: {beta:P2} × (NL1 {nl1:N0} + max(0, GP1 − 20% GL0) + max(0, C1 {current:N0} − 20% GL0 {prior:N0})) = {charge:N0}");
                }
                total += charge;
            }
            fund.OperationalRiskCharge = total;
            // The text is added to any note the fund already holds.
            fund.Note = (fund.Note + " Operational risk: " + string.Join("; ", parts) + ".").Trim();
        }
    }

    // ================================================================== 6) asset risk — market / rate

    /// <summary>Revalues assets, derivatives, securities financing transactions and
    /// liabilities under the real interest rate and inflation stresses. Inflation-indexed
    /// assets, equity and property carry no inflation stress.</summary>
    private void CalculateRateStresses()
    {
        var curves = new MimeNo.Models.RegimeCurveSet(_run.RegimeCurves);
        // The curve description is written before revaluing, so it is present even when the
        // revaluation fails.
        DescribeCurves(curves);
        MimeNo.Engine.Canada.CanadaRevaluation real, inflation;
        // Each currency's base curve: its LAGIC risk-free curve where supplied, else the run's.
        Func<double, double> Base(string currency, Func<double, double> market) => curves.Curve("LAGIC", currency, "RiskFree") ?? market;
        // `Own` tells the revaluation which currencies have their own LAGIC curve.
        bool Own(string currency) => curves.Has("LAGIC", currency, "RiskFree");
        try
        {
            // The real-rate shock is max(3%, r) × 25% up and max(3%, r) × 20% down, each at most
            // 200 bp. For example, a rate of 4% gives +100 bp and −80 bp.
            real = MimeNo.Engine.Canada.CanadaInterestRevaluation.Revalue(
                _run, _shared, (currency, term, market) =>
                {
                    // The 3% floor and the 200 bp caps act here: at 2% the shocks are +75 bp and
                    // −60 bp, and the up cap binds above 8% while the down cap binds above 10%.
                    double rate = Base(currency, market)(term);
                    return (rate, rate + Math.Min(0.0200d, Math.Max(0.03d, rate) * 0.25d), rate - Math.Min(0.0200d, Math.Max(0.03d, rate) * 0.20d));
                }, null, Own);
            // Only the home currency's expected inflation is stressed, with its nominal rates: +125 bp,
            // and −100 bp when its 2-year rate is below 2%, otherwise −50 bp. Every other currency
            // keeps its rates; the inflation curves move with the nominal ones.
            double? homeFall = null;
            // `homeFall` is set once, from the first home-currency call, and then used for every
            // term. The inflation delegate falls back to 50 bp if it reads the value before that
            // call.
            inflation = MimeNo.Engine.Canada.CanadaInterestRevaluation.Revalue(
                _run, _shared, (currency, term, market) =>
                {
                    var curve = Base(currency, market);
                    double rate = curve(term);
                    if (!currency.Equals(_home, StringComparison.OrdinalIgnoreCase)) return (rate, rate, rate);
                    // The 2-year point of the home curve picks the fall: 1.5% gives 100 bp and
                    // 2.5% gives 50 bp.
                    homeFall ??= curve(2) < 0.02 ? 0.0100d : 0.0050d;
                    return (rate, rate + 0.0125d, rate - homeFall.Value);
                }, null, Own,
                inflation: (currency, _) => currency.Equals(_home, StringComparison.OrdinalIgnoreCase) ? (0.0125d, -(homeFall ?? 0.0050d)) : (0d, 0d));
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            // Only regime calculation failures are caught; other exceptions propagate. On failure
            // no item gets any stress change.
            Issue("Warning", "Asset risk charge", string.Empty,
                $"The real interest rate and inflation stresses could not be revalued: {ex.Message}. They are not included.");
            S.Status = CanadaCalculationStatus.Partial;
            return;
        }
        // Uncovered currencies are taken from the real-rate run only.
        foreach (string currency in real.UncoveredCurrencies)
            Issue("Warning", "Asset risk charge", currency,
                "No risk-free curve for " + currency + ": its items are left out of the real interest rate and inflation stresses.");
        // `Distinct` stops a failure reported by both runs from giving two warnings.
        foreach (string failure in real.Failures.Concat(inflation.Failures).Distinct())
            Issue("Warning", "Asset risk charge", string.Empty, "Not revalued: " + failure);

        foreach (var a in _out.Assets)
        {
            if (real.Assets.TryGetValue(a.AssetId, out var r))
            {
                // Each change is the stressed value minus the base, so a positive figure means the
                // item gained value.
                a.RealInterestUpChange = r.Up - r.Base;
                a.RealInterestDownChange = r.Down - r.Base;
            }
            if (inflation.Assets.TryGetValue(a.AssetId, out var i))
            {
                // Inflation-linked assets are zeroed only when the inflation run revalued them.
                if (a.InflationLinked)
                {
                    a.InflationUpChange = 0;
                    a.InflationDownChange = 0;
                    Note(a, "Inflation-indexed: no expected inflation stress.");
                }
                else
                {
                    a.InflationUpChange = i.Up - i.Base;
                    a.InflationDownChange = i.Down - i.Base;
                }
            }
            // Equity and property carry no inflation stress; the real interest rate stress is unchanged.
            if ((LagicItemCatalog.IsEquity(a.Category) || LagicItemCatalog.IsProperty(a.Category)) && a.InflationUpChange is not null) a.InflationUpChange = 0;
            // Only values already set are zeroed, so an equity item that was not revalued stays
            // null.
            if ((LagicItemCatalog.IsEquity(a.Category) || LagicItemCatalog.IsProperty(a.Category)) && a.InflationDownChange is not null) a.InflationDownChange = 0;
        }
        foreach (var d in _out.Derivatives)
        {
            // Derivatives and securities financing transactions take both changes as revalued,
            // with no inflation-linked exemption.
            if (real.Derivatives.TryGetValue(d.DerivativeId, out var r)) { d.RealInterestUpChange = r.Up - r.Base; d.RealInterestDownChange = r.Down - r.Base; }
            if (inflation.Derivatives.TryGetValue(d.DerivativeId, out var i)) { d.InflationUpChange = i.Up - i.Base; d.InflationDownChange = i.Down - i.Base; }
        }
        foreach (var s in _out.SecuritiesFinancingTransactions)
        {
            if (real.Sfts.TryGetValue(s.TransactionId, out var r)) { s.RealInterestUpChange = r.Up - r.Base; s.RealInterestDownChange = r.Down - r.Base; }
            if (inflation.Sfts.TryGetValue(s.TransactionId, out var i)) { s.InflationUpChange = i.Up - i.Base; s.InflationDownChange = i.Down - i.Base; }
        }
        // Liabilities: net of the reinsurers' share; other liabilities in full.
        var shares = ReinsuranceAsset.Shares(_run);
        // Insurance changes are scaled by the retained share; for example, 30% ceded gives 0.7 ×
        // the change.
        foreach (var l in _out.Liabilities)
        {
            // Other liabilities are looked up in separate result dictionaries and keep the full
            // change.
            bool other = l.LiabilityKind == "Other liability";
            double share = other ? 1d : 1d - ReinsuranceAsset.ShareOf(shares, l.LiabilityId);
            if ((other ? real.OtherLiabilities : real.Liabilities).TryGetValue(l.LiabilityId, out var r)) { l.RealInterestUpChange = (r.Up - r.Base) * share; l.RealInterestDownChange = (r.Down - r.Base) * share; }
            // Inflation-linked liabilities get zero inflation change, but they keep their
            // real-rate change.
            if ((other ? inflation.OtherLiabilities : inflation.Liabilities).TryGetValue(l.LiabilityId, out var i)) { l.InflationUpChange = l.InflationLinked ? 0 : (i.Up - i.Base) * share; l.InflationDownChange = l.InflationLinked ? 0 : (i.Down - i.Base) * share; }
        }
        // Any uncovered currency or failure marks the result Partial, even though the other items
        // were stressed.
        if (real.UncoveredCurrencies.Count > 0 || real.Failures.Count > 0 || inflation.Failures.Count > 0)
            S.Status = CanadaCalculationStatus.Partial;
    }

    /// <summary>Which risk-free curve revalues each currency's items: the LAGIC risk-free
    /// curve where the package supplies one, otherwise the run's own.</summary>
    private void DescribeCurves(MimeNo.Models.RegimeCurveSet curves)
    {
        var perCurrency = new List<string>();
        // Codes are trimmed, upper-cased, blanks dropped, de-duplicated and sorted ordinally, so
        // the description is stable.
        foreach (string currency in MimeNo.Engine.Canada.CanadaInterestRevaluation.Currencies(_run).Select(c => (c ?? string.Empty).Trim().ToUpperInvariant()).Where(c => c.Length > 0).Distinct().OrderBy(c => c, StringComparer.Ordinal))
            perCurrency.Add($"{currency}: {(curves.Has("LAGIC", currency, "RiskFree") ? "LAGIC risk-free curve" : "the run's risk-free curve")}");
        // With no currencies the description is an empty string, not a header with nothing after
        // it.
        S.InterestRateCurves = perCurrency.Count == 0
            ? string.Empty
            : "Nominal risk-free rates: " + string.Join("; ", perCurrency) + ". Real rates ± max(3%, r) × 25% / 20% (at most 200 bp); inflation +125 bp / −50 to −100 bp.";
    }

    // ================================================================== 6b) asset risk — illiquidity premium

    /// <summary>For life annuity rows: the gain is the net central estimate times the
    /// lower of the stress and the cap less the illiquidity premium, times the duration
    /// capped at the number of projected years. Rows without a positive premium get none.</summary>
    private void CalculateIlliquidityPremiumStress()
    {
        // General insurers get no illiquidity premium stress.
        if (!IsLife) return;
        double stress = LagicFactors.IlliquidityPremiumStress(_book).Value, cap = LagicFactors.IlliquidityPremiumCap(_book).Value, years = LagicFactors.IlliquidityPremiumYears(_book).Value;
        foreach (var row in _out.Liabilities.Where(x => x.Class == "Life — annuity"))
        {
            // The first shared liability with a case-insensitively equal id gives the duration;
            // with no match it is 0.
            double duration = _shared.Liabilities.FirstOrDefault(x => x.Id.Equals(row.LiabilityId, StringComparison.OrdinalIgnoreCase))?.PvWeightedDuration ?? 0;
            // `!(duration > 0)` also catches NaN, so zero, negative and non-finite durations all
            // become 10.
            if (!(duration > 0) || !double.IsFinite(duration)) duration = 10; // duration unknown: 10 years
            double premium = IlliquidityPremium(row.Currency, duration, out string source);
            if (premium <= 0) continue; // no premium information: nothing added in either direction
            // For example, with a stress of 0.5%, a cap of 1.2% and a premium of 0.9%, the rate is
            // min(0.5%, 0.3%) = 0.3%. A premium at or above the cap gives 0.
            double rate = Math.Min(stress, Math.Max(0, cap - premium));
            // For example, 1,000,000 × 0.003 × min(12, 10) = 30,000; a negative central estimate
            // gives no gain.
            row.IlliquidityPremiumGain = Math.Max(0, row.NetCentralEstimate) * rate * Math.Min(duration, years);
            // The note is added only for a positive gain, with the rate shown in basis points.
            if (row.IlliquidityPremiumGain > 0)
                row.CoverageNote = (row.CoverageNote + $" Illiquidity premium stress: +{rate * 1e4:0} bp for {Math.Min(duration, years):0.0} years of duration offsets {row.IlliquidityPremiumGain:N0} of the credit spread stress.").Trim();
        }
    }
}
