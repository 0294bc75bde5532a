/*
 * Turns one group of TPT derivative rows into zero, one or several two-leg derivative models.
 * Currency futures or options with no second currency are marked Excluded and yield nothing. Swaps
 * with more than two rows, and FX forwards or cross-currency swaps spanning more than two
 * currencies, are first split into per-row or per-currency leg plans. Those plans are then merged
 * and paired, and each pair becomes its own contract. Every other group goes straight to a single
 * model. Warnings and notes are written onto the group and its lines along the way.
 */
using System.IO.Compression;
using ClosedXML.Excel;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    private static List<DerivativeModel> BuildDerivativeModels(TptDerivativeGroup group, TptReport report, Dictionary<string, double> fxRates)
    {
        var type = DerivativeType(group);

        // The category check also catches rows in categories B3 or C3 whose group type is not FX
        // Future.
        if (type == "FX Future" || group.Lines.Any(l => l.Category is "B3" or "C3"))
        {
            if (!HasSecondCurrency(group, report))
            {
                foreach (var line in group.Lines)
                {
                    line.Action = "Excluded";
                    line.Warnings.Add("A currency future or option without its second currency (fields 21 and 71), in a report with no other currency: it cannot be valued and was left out, so field 11 (Complete SCR delivery) is N. Enter the currency of its underlying (field 71).");
                }
                return [];
            }
        }

        List<LegPlan>? plans = null;
        var matchCurrencies = true;

        // `is` binds tighter than `&&`, so only swaps with three or more rows take this path;
        // two-row swaps fall through to the single-model path.
        if (type is "Interest Rate Swap" or "Interest Rate Basis Swap" or "Breakeven Inflation Swap" && group.Lines.Count > 2)
        {
            var positionCurrency = Currency(Text(group.Lines[0].Get("position_currency")), report.ReportingCurrency);
            // Only breakeven swaps infer their index; every other swap type passes RPI.
            var inflation = type == "Breakeven Inflation Swap" ? InferInflationIndex(group).IndexType : "RPI";
            // Each row becomes its own leg plan, flagged true only when its absolute nominal
            // exceeds 1e-12.
            plans = group.Lines
                .Select(line => new LegPlan(
                    RateLegFromLine(line, type, group.Notional, inflation, positionCurrency),
                    (IReadOnlyList<int>)[line.Row],
                    Math.Abs(Number(line.Get("nominal"), 0d)) > 1e-12))
                .ToList();
        }
        else if (type is "FX Forward" or "Cross-Currency Swap"
                 && group.Lines
                     .Select(x => Currency(Text(x.Get("position_currency")), report.ReportingCurrency))
                     .Distinct(StringComparer.OrdinalIgnoreCase)
                     .Count() > 2)
        {
            // The legs here are deliberately in different currencies, so pairing must not require
            // them to match.
            matchCurrencies = false;
            plans = CurrencyCandidates(group, report.ReportingCurrency)
                .Select(c => new LegPlan(
                    CurrencyLeg(c, c.Direction, type == "FX Forward"),
                    c.Lines.Select(x => x.Row).ToList(),
                    true))
                .ToList();
        }

        if (plans == null)
        {
            // Family F groups and compressed family groups are folded into two legs without this
            // warning.
            if (group.Lines.Count > 2 && group.Family != 'F' && !IsCompressedFamilyGroup(group.Lines))
            {
                group.Warnings.Add($"{group.Lines.Count} TPT rows are compressed into the model's two-leg derivative representation; fair value still sums every source row once.");
            }
            return [BuildDerivativeModel(group, report, fxRates, null)];
        }

        // Legs are weighted by notional converted at the FX rate, with a missing or non-positive
        // rate falling back to 1. For example, a notional of 100 at rate 1.2 weighs 120, and with
        // an unknown currency it weighs 100.
        var pairs = MergeAndPairLegs(plans, matchCurrencies, leg =>
            leg.Notional * (fxRates.TryGetValue(leg.Currency, out var rate) && rate > 0d ? rate : 1d));

        var models = new List<DerivativeModel>();
        for (var index = 0; index < pairs.Count; index++)
        {
            var (first, second) = pairs[index];
            // The set gathers both legs' source rows so the contract keeps only the group lines
            // behind this pair.
            var rows = first.SourceRows.Concat(second.SourceRows).ToHashSet();
            // The first contract keeps the group key and later ones are suffixed. For example, key
            // X with three pairs gives X, X-2 and X-3.
            var contract = new ContractPlan(
                index == 0 ? group.Key : $"{group.Key}-{index + 1}",
                PairType(type, first.Leg, second.Leg),
                first.Leg,
                second.Leg,
                group.Lines.Where(x => rows.Contains(x.Row)).ToList(),
                index == 0);
            models.Add(BuildDerivativeModel(group, report, fxRates, contract));
        }

        if (pairs.Count > 1)
        {
            group.Notes.Add($"{group.Lines.Count} TPT rows were merged into {plans.Count} distinct legs and converted into {pairs.Count} two-leg contracts ({string.Join(", ", models.Select(x => x.Id))}); each carries the market value of its own rows, and a leg without a counterpart has a zero-notional counter leg.");
        }
        else
        {
            group.Notes.Add($"{group.Lines.Count} TPT rows were merged into one receive and one pay leg (same currency, rate type, frequency and index).");
        }

        return models;
    }
}
