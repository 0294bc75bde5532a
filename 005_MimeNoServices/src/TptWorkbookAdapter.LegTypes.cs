/*
 * Derives a derivative group's notional and collateral from its TPT lines, and declares the
 * records that describe derivative legs, inflation index choices and per-currency leg candidates.
 * Notional falls back through several line fields, and collateral sums distinct values while
 * noting when more than one appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    private sealed partial class TptDerivativeGroup
    {
        public double Notional
        {
            get
            {
                // Tries nominal, then market exposure, then quantity times contract size; each
                // stage ignores values at or below 1e-12 and takes the largest absolute value.
                var values = Lines.Select(x => Math.Abs(TptWorkbookAdapter.Number(x.Get("nominal")))).Where(x => x > 1e-12).ToList();
                if (values.Count > 0)
                {
                    return values.Max();
                }
                values = Lines.Select(x => Math.Abs(TptWorkbookAdapter.Number(x.Get("market_exposure_reporting")))).Where(x => x > 1e-12).ToList();
                if (values.Count > 0)
                {
                    return values.Max();
                }
                values = Lines.Select(x => Math.Abs(TptWorkbookAdapter.Number(x.Get("quantity")) * TptWorkbookAdapter.Number(x.Get("contract_size"), 1))).Where(x => x > 1e-12).ToList();
                // With no usable line value, the absolute reporting MTM is used, floored at 1; for
                // example, -0.4 gives 1.
                return values.Count > 0 ? values.Max() : Math.Max(1, Math.Abs(ReportingMtm));
            }
        }

        public double Collateral
        {
            get
            {
                // Rounding to 8 decimals before Distinct makes repeated line values count once, so
                // 100, 100 and 50 sum to 150.
                var values = Lines.Select(x => Math.Abs(TptWorkbookAdapter.Number(x.Get("collateral_value")))).Where(x => x > 1e-12).Select(x => Math.Round(x, 8)).Distinct().ToList();
                // The prefix check keeps the note from being added again on later reads.
                if (values.Count > 1 && Notes.All(x => !x.StartsWith("Multiple distinct collateral", StringComparison.Ordinal)))
                {
                    Notes.Add("Multiple distinct collateral values were summed without netting them against fair value.");
                }
                return values.Sum();
            }
        }
    }

    private sealed record InflationIndexSelection(string IndexType, string Note);

    internal sealed record DerivativeLeg(
        string Direction,
        string Currency,
        double Notional,
        string RateType,
        double FixedRate,
        double FloatingMargin,
        int PaymentFrequency,
        bool ExchangeNotionalAtMaturity,
        string InflationIndexType = "RPI",
        string IndexName = "");

    private sealed record CurrencyLegCandidate(string Currency, double Notional, string Direction, List<TptLine> Lines);
}
