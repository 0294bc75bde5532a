using MimeNo.Models;

// Counterparty credit exposure: derivatives and securities financing. The factors, add-ons and netting parameters come from the
// Factors record the caller supplies; the build itself, getting the notional, the maturity and the rating, stays here.
namespace MimeNo.Engine.Canada;

/// <summary>Counterparty credit charges for derivatives and securities financing transactions.</summary>
public static class CanadaCounterpartyCredit
{
    /// <summary>Separators between the asset ids a derivative is designated to hedge.</summary>
    private static readonly char[] SplitCharacters = [',', ';', '|'];

    /// <summary>The credit equivalent amount of each derivative, at the standardized approach (CV4 derivatives, steps 1 and 2).</summary>
    public static List<CanadaDerivativeChargeResult> Derivatives(
        RunModel run,
        CalculationPackage shared,
        IReadOnlyDictionary<string, CanadaTradeLineInput> lines,
        IReadOnlyDictionary<string, double> heldEquityCharges,
        Factors f,
        IDictionary<string, double>? reliefByAsset = null)
    {
        // Held equity charges not yet offset by a designated short hedge, so no held charge is offset twice.
        var unhedged = new Dictionary<string, double>(heldEquityCharges, StringComparer.OrdinalIgnoreCase);

        // Derivatives are looked up by id, so a shared row whose id has no run derivative is
        // skipped and produces no result.
        var derivatives = CanadaCommon.ById(run.Derivatives, x => x.Id);
        var results = new List<CanadaDerivativeChargeResult>();

        // Results follow the order of the shared derivatives; the netting pass below relies on
        // every derivative being added before any set is netted.
        foreach (var shared_derivative in shared.Derivatives)
        {
            if (!derivatives.TryGetValue(shared_derivative.Id, out var derivative))
                continue;

            lines.TryGetValue(derivative.Id, out var line);
            var (regulatory_rating, regulatory_rating_source) = CanadaCommon.TradeRating(line, derivative.IcsCredit?.RatingCategory, null, f.Column + "CounterpartyRating");
            var maturity_years = CanadaCommon.ExposureMaturityYears(run, derivative);
            var category = CanadaCommon.AddOnCategory(derivative);
            var look_through = CanadaCommon.AddOnExemption(derivative);
            // An add-on exemption zeroes the add-on factor and carries its text into the note
            // instead of a looked-up factor.
            var add_on = look_through is null
                ? f.AddOn(category, maturity_years)
                : new("DerivativeAddOn", 0d, 0d, false, look_through, string.Empty);
            var notional = CanadaCommon.Notional(run, derivative);
            // A derivative with no counterparty forms its own netting set under its id, so it is
            // never netted with another trade.
            var result_row = new CanadaDerivativeChargeResult
            {
                DerivativeId            = derivative.Id,
                Name                    = derivative.Name,
                DerivativeType          = derivative.DerivativeType,
                Counterparty            = derivative.Counterparty,
                NettingSet              = string.IsNullOrWhiteSpace(derivative.Counterparty) ? derivative.Id : derivative.Counterparty.Trim(),
                CounterpartyRating      = regulatory_rating,
                RatingSource            = regulatory_rating_source,
                MarketValue             = shared_derivative.BaseValue,
                ReplacementCost         = Math.Max(0d, shared_derivative.BaseValue),
                Notional                = notional,
                MaturityYears           = maturity_years,
                AddOnCategory           = category,
                AddOnFactor             = add_on.Value,
                PotentialFutureExposure = category == "Credit" ? 0d : notional * add_on.Value,
                Note                    = look_through ?? string.Empty
            };
            // Credit equivalent amount before netting and collateral, e.g. replacement cost 50
            // plus add-on 10,000,000 x 0.5% = 50,050.
            result_row.CreditEquivalentAmount = result_row.ReplacementCost + result_row.PotentialFutureExposure;

            // Collateral: the line's own amount when given, otherwise eligible posted collateral after its haircut.
            result_row.Collateral = line?.Collateral is { } collateral && double.IsFinite(collateral)
                ? Math.Max(0d, collateral)
                : derivative.IcsCredit?.CollateralEligible == true && derivative.IcsCredit.CollateralValueBase is { } posted_collateral
                    ? Math.Max(0d, posted_collateral * (1d - Math.Clamp(derivative.IcsCredit.CollateralHaircut ?? 0d, 0d, 1d)))
                    : 0d;

            // A cleared trade still gets its credit equivalent and netting computed; only its
            // factor is zero, so its charge comes out zero.
            if (CanadaCommon.CentrallyCleared(derivative))
            {
                result_row.CreditFactor = 0d;
                result_row.Note = $"Exchange-traded or centrally cleared: qualifying central counterparty, 0% ({f.Chapter}). {result_row.Note}".Trim();
            }
            else
                result_row.CreditFactor = f.Counterparty(regulatory_rating, maturity_years);

            // An equity derivative is charged as an equity position on its delta-equivalent amount.
            if (CanadaCommon.IsEquityDerivative(derivative))
            {
                // The sign of the delta-equivalent decides long or short; the factor applies to
                // its absolute value.
                var delta_equivalent = shared_derivative.UnderlyingDeltaExposureBase;
                result_row.EquityFactor = f.EquityFactor;
                // The line's hedged assets win over the derivative's own list; only ids with a
                // held equity charge are kept, once each, whatever their case.
                var hedged_ids = (string.IsNullOrWhiteSpace(line?.HedgedAssets) ? derivative.HedgedExposureIds ?? string.Empty : line.HedgedAssets)
                    .Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(unhedged.ContainsKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                result_row.EquityExposure = delta_equivalent;

                var full_charge = result_row.EquityFactor * Math.Abs(delta_equivalent);

                // A short position designated as a hedge of held equities offsets their remaining charge, shared in proportion to each holding.
                if (delta_equivalent < 0d && hedged_ids.Count > 0)
                {
                    // Capacity is what remains of the held charges after earlier hedges in this
                    // loop, so the order of derivatives decides which hedge gets relief first.
                    var held_capacity = hedged_ids.Sum(x => Math.Max(0d, unhedged[x]));
                    // Relief is capped by both sides, e.g. full charge 300 against held 200 gives
                    // relief 200.
                    var relief = Math.Min(full_charge, held_capacity);

                    foreach (var id in hedged_ids)
                    {
                        // Each holding's share is in proportion to its remaining charge, e.g.
                        // relief 200 over holdings 150 and 50 gives 150 and 50; the guard avoids
                        // dividing by zero.
                        var share = held_capacity > 1e-12 ? relief * Math.Max(0d, unhedged[id]) / held_capacity : 0d;
                        // Reducing the remaining charge stops a later hedge from offsetting the
                        // same held charge again.
                        unhedged[id] -= share;

                        // Relief accumulates per asset across derivatives, since several hedges
                        // can name the same holding.
                        if (reliefByAsset is not null)
                            reliefByAsset[id] = reliefByAsset.TryGetValue(id, out var existing_relief) ? existing_relief + share : share;
                    }

                    result_row.HedgedHoldingsRelief = relief;

                    // The relief comes off both the short leg's charge and the held equities' charge.
                    result_row.EquityCharge = full_charge - 2d * relief;
                    result_row.Note = result_row.Note
                        + $" Short hedge of held equities ({string.Join(", ", hedged_ids)}): offsets {relief:N0} of their charge; "
                        + (full_charge > relief + 0.000001d
                            ? $"the unmatched short position is charged {full_charge - relief:N0}."
                            : "the hedge is fully matched.");
                    result_row.Note = result_row.Note.Trim();
                }
                else
                {
                    result_row.EquityCharge = full_charge;
                    // A short position not designated as a hedge of held equities is charged on its absolute delta-equivalent amount
                    // and offsets no other equity.
                    result_row.Note = result_row.Note + (delta_equivalent < 0d
                        ? $" Short equity position not designated as a hedge of held equities ({f.Column}HedgedAssets): charged on its absolute delta-equivalent amount."
                        : " Equity derivative: the delta-equivalent position is charged like a long holding.");
                    result_row.Note = result_row.Note.Trim();
                }
            }

            results.Add(result_row);
        }

        // Netting within each netting set: the net replacement cost plus the add-ons weighted by NettingGross and by NettingNet times
        // the net-to-gross ratio. Each member's credit equivalent amount is scaled by the set's ratio of netted to gross amount.
        foreach (var group in results.GroupBy(x => x.NettingSet, StringComparer.OrdinalIgnoreCase))
        {
            var members = group.ToList();
            var replacement_cost  = members.Sum(x => x.ReplacementCost);
            // Net replacement cost floors the summed market values at zero, e.g. +80 and -30 give
            // 50 against a gross of 80.
            var gross_net_replacement = Math.Max(0d, members.Sum(x => x.MarketValue));
            var gross_pfe = members.Sum(x => x.PotentialFutureExposure);
            // Net-to-gross ratio, e.g. 50 / 80 = 0.625; with no positive replacement cost it is
            // zero, so only the gross weight applies to the add-ons.
            var net_to_gross = replacement_cost > 1e-12 ? gross_net_replacement / replacement_cost : 0d;
            // A single-member set keeps its own credit equivalent amount; only sets of two or more
            // use the netting formula.
            var effective_pfe = members.Count > 1
                ? gross_net_replacement + f.NettingGross * gross_pfe + f.NettingNet * net_to_gross * gross_pfe
                : members.Sum(x => x.CreditEquivalentAmount);
            var gross_ce = members.Sum(x => x.CreditEquivalentAmount);
            // The ratio never exceeds one, so netting can only lower a member's amount; with no
            // gross amount it stays one.
            var ratio = gross_ce > 1e-12 ? Math.Min(1d, effective_pfe / gross_ce) : 1d;

            foreach (var r in members)
            {
                r.NettingFactor = members.Count > 1 ? ratio : 1d;
                // Collateral is taken after netting and floored at zero per member, so excess
                // collateral never offsets another trade.
                r.NetExposure = Math.Max(0d, r.CreditEquivalentAmount * r.NettingFactor - r.Collateral);
                r.CreditCharge = r.NetExposure * r.CreditFactor;

                if (members.Count > 1)
                    r.Note = $"Netted with {members.Count - 1} other derivative(s) of {group.Key}: net-to-gross ratio {net_to_gross:P0}, credit equivalent scaled by {ratio:P1}. {r.Note}".Trim();
            }
        }

        return results;
    }

    /// <summary>
    /// The credit equivalent of each securities financing transaction: exposure net of collateral
    /// times the counterparty factor.
    /// </summary>
    public static List<CanadaSftChargeResult> Financing(RunModel run, CalculationPackage shared, IReadOnlyDictionary<string, CanadaTradeLineInput> lines, Factors f)
    {
        var transactions = CanadaCommon.ById(run.SecuritiesFinancingTransactions, x => x.Id);
        var results = new List<CanadaSftChargeResult>();

        foreach (var shared_sft in shared.SecuritiesFinancingTransactions)
        {
            if (!transactions.TryGetValue(shared_sft.Id, out var sft))
                continue;

            lines.TryGetValue(sft.Id, out var line);
            var (regulatory_rating, regulatory_rating_source) = CanadaCommon.TradeRating(line, sft.IcsCredit?.RatingCategory, sft.CounterpartyCqs, f.Column + "CounterpartyRating");
            // An open-term trade uses its notice period, at least one day, e.g. 30 days gives
            // 30/365 = 0.082 years.
            var maturity_years = sft.OpenTerm
                ? Math.Max(1d / 365d, sft.NoticePeriodDays / 365d)
                : CanadaCommon.MaturityYears(run, sft.MaturityDate, 0.25d);
            var gross_exposure = Math.Max(0d, shared_sft.GrossCounterpartyExposure);

            // The line's collateral, when given, is passed to the engine that fixes both the
            // collateral and the net exposure.
            var (collateral, net_exposure) = SecuritiesFinancingTransactionEngine.RegimeExposure(shared_sft, line?.Collateral);

            var result_row = new CanadaSftChargeResult
            {
                TransactionId      = sft.Id,
                Name               = sft.Name,
                TransactionType    = sft.TransactionType,
                Counterparty       = sft.Counterparty,
                CounterpartyRating = regulatory_rating,
                RatingSource       = regulatory_rating_source,
                AssetValue         = shared_sft.AssetValue,
                LiabilityValue     = shared_sft.LiabilityValue,
                GrossExposure      = gross_exposure,
                Collateral         = collateral,
                NetExposure        = net_exposure,
                MaturityYears      = maturity_years,
                CreditFactor       = f.Counterparty(regulatory_rating, maturity_years),
                Note               = SecuritiesFinancingTransactionEngine.RegimeExposureNote(shared_sft, line?.Collateral) + " The securities lent or held stay on the balance sheet and are charged on their own rows."
            };
            result_row.CreditCharge = result_row.NetExposure * result_row.CreditFactor;
            results.Add(result_row);
        }

        return results;
    }

    /// <summary>
    /// The factors the counterparty credit build uses: the add-ons, the counterparty factors, the derivative netting parameters and the equity factor.
    /// </summary>
    public sealed record Factors(
        Func<string, double, CanadaFactor> AddOn,
        Func<string, double, double>       Counterparty,
        double                             NettingGross,
        double                             NettingNet,
        double                             EquityFactor,
        string                             Column,
        string                             Chapter);
}
