/*
 * Builds the per-row breakdown of market risk for the Swiss calculation and defines the private
 * data shapes its other parts share. MarketRows walks, in a fixed order, asset prices,
 * fixed-income rows, insurance cash flows grouped by currency, FX forwards, non-zero delta terms
 * and, if present, the participation, appending one result row each. For rows backed by
 * simulations it sums the pooled scenario values under the row's keys and reports the negated tail
 * mean over both the market tail and the target tail. The nested classes carry positions together
 * with their liability, fixed-income and credit data.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    private static readonly string[] LifeFactorNames = ["Mortality", "Longevity", "Disability", "Reactivation", "Costs", "Lapses", "Capital option", "Cost BVG", "Lapses BVG"];
    /// <summary>
    /// Maturity bands with an id, a label and a lower and upper bound; the bounds meet end to end
    /// (0 to 5.5, 5.5 to 19.5, 19.5 upward), so every non-negative value falls in a band.
    /// </summary>
    private static readonly (string Id, string Label, double Low, double High)[] Bands =
    [("k", "2Y", 0, 5.5), ("m", "10Y", 5.5, 19.5), ("l", "30Y", 19.5, double.PositiveInfinity)];

    /// <summary>
    /// `index` maps a scenario number to its slot in the arrays of `sourceValues`, which all have
    /// `rows.Length` entries; `tail` and `marketTail` hold scenario numbers, not slots.
    /// </summary>
    private void MarketRows(Dictionary<string, double[]> sourceValues, int[] rows, Dictionary<int, int> index, int[] tail, int[] marketTail, double[] participation)
    {
        // One counter runs across every section, so the order numbers stay continuous from assets
        // through to participation.
        int order = 0;
        foreach (var (row, position) in _assetRows)
        {
            // An asset row with no simulated values sums to all zeros, so both of its tail
            // contributions come out as zero.
            var values = Kum([$"AP|{row.RowNumber}"]);
            _out.MarketRows.Add(new SstMarketRowResult
            {
                Order = ++order,
                Kind = "Asset price",
                Currency = row.Text("currency"),
                Class = row.Text("label"),
                Positions = 1,
                Value = Rep(row.Num("value", double.NaN) * ModelFx(row.Text("currency"), _sst)),
                TailContributionMarket = Rep(Kul(values, marketTail)),
                TailContributionTarget = Rep(Kul(values, tail)),
                Note = $"{position.Kind} {position.OwnerId}"
            });
        }
        foreach (var row in _fiRows.Values.OrderBy(x => x.Row))
        {
            // Fixed-income values are pooled per time bucket 1 to 50, so the row's contribution is
            // the sum over all 50 bucket keys.
            var values = Kum(Enumerable.Range(1, 50).Select(t => $"FI|{row.Row}|{t}"));
            _out.MarketRows.Add(new SstMarketRowResult
            {
                Order = ++order,
                Kind = "Fixed income",
                Currency = row.Currency,
                Class = row.Class,
                Positions = row.Members.Select(x => x.Position).Distinct().Count(),
                Value = Rep(row.MarketValue * ModelFx(row.Currency, _sst)),
                ImpliedSpread = _result.Market.FixedIncomeSpreads.TryGetValue(row.Row, out var spread) ? spread : null,
                TailContributionMarket = Rep(Kul(values, marketTail)),
                TailContributionTarget = Rep(Kul(values, tail))
            });
        }
        // Each currency gets one row, whatever the business lines and cash-flow types within it.
        foreach (var group in _liabilityCf.GroupBy(x => x.Key.Currency))
        {
            var values = Kum(Enumerable.Range(1, 50).Select(t => $"LI|{group.Key}|{t}"));
            var currency = group.Key;
            // The cash flows of each type are discounted on the currency's curve and summed, then
            // converted to the model currency.
            double netPv = group.Sum(x => PresentValue(currency, x.Value)) * ModelFx(currency, _sst);
            // The value is negated so that liabilities appear with the opposite sign to assets;
            // the class lists each business in the group once, and positions are counted once even
            // if they feed several businesses.
            _out.MarketRows.Add(new SstMarketRowResult
            {
                Order = ++order,
                Kind = "Insurance cash flows",
                Currency = group.Key,
                Class = string.Join(", ", group.Select(x => x.Key.Business).Distinct()),
                Positions = _liabilityMembers.Where(x => x.Key.Currency == group.Key).SelectMany(x => x.Value.Select(y => y.Position)).Distinct().Count(),
                Value = -Rep(netPv),
                TailContributionMarket = Rep(Kul(values, marketTail)),
                TailContributionTarget = Rep(Kul(values, tail))
            });
        }
        // Forwards report only tail contributions, so their value stays at the result's default.
        foreach (var (row, position) in _fxForwardRows)
        {
            var values = Kum([$"FX|{row.RowNumber}"]);
            _out.MarketRows.Add(new SstMarketRowResult
            {
                Order = ++order,
                Kind = "Forward",
                Currency = row.Text("foreign"),
                Class = $"FX forward, year {row.Num("time", double.NaN):0}",
                Positions = 1,
                TailContributionMarket = Rep(Kul(values, marketTail)),
                TailContributionTarget = Rep(Kul(values, tail)),
                Note = $"Derivative {position.OwnerId}"
            });
        }
        // Zero exposures are skipped, and the exposure is reported as it is, without the
        // conversion that `Rep` applies to the other rows.
        foreach (var row in _out.DeltaTerms.Where(x => x.Exposure != 0))
        {
            var positions = _positions.Where(p => p.Delta.ContainsKey(row.Factor)).ToList();
            _out.MarketRows.Add(new SstMarketRowResult
            {
                Order = ++order,
                Kind = "Delta term",
                Currency = _sst,
                Class = row.Factor,
                Positions = positions.Count,
                Value = row.Exposure,
                Note = "Value: change in RTK per unit change of the factor"
            });
        }
        // The participation row appears only when the model reports a non-zero participation
        // value, and it uses the caller's participation vector instead of pooled keys.
        if (_model.Num("participationValue") != 0)
        {
            var values = participation;
            _out.MarketRows.Add(new SstMarketRowResult
            {
                Order = ++order,
                Kind = "Participation",
                Currency = _sst,
                Class = "participation",
                Positions = _positions.Count(p => p.Participation != 0),
                Value = Rep(_model.Num("participationValue")),
                TailContributionMarket = Rep(Kul(values, marketTail)),
                TailContributionTarget = Rep(Kul(values, tail))
            });
        }

        // The summed simulated values of the pooled rows under the given keys.
        double[] Kum(IEnumerable<string> keys)
        {
            // Keys absent from `sourceValues` add nothing, so a row whose keys are all missing
            // yields zeros.
            var sum = new double[rows.Length];
            foreach (var key in keys)
                if (sourceValues.TryGetValue(key, out var values))
                    for (int k = 0; k < sum.Length; k++) sum[k] += values[k];
            return sum;
        }

        // The tail contribution: the negated mean of the values over the rows of the tail.
        double Kul(double[] values, int[] set) => -TailMean(k => values[index[k]], set);
    }

    /// <summary>
    /// An empty tail gives 0 instead of dividing by zero; for a tail of two scenarios valued 10 and
    /// 20 the mean is 15, which `Kul` reports as -15.
    /// </summary>
    internal static double TailMean(Func<int, double> value, int[] set) => set.Length == 0 ? 0 : set.Sum(value) / set.Length;

    private void AddComponent(string id, string group, string text, double amount, string note = "")
    {
        // The order is the list size plus one, so components are numbered in the order they are
        // added.
        _out.Components.Add(new CanadaComponentResult { Order = _out.Components.Count + 1, ComponentId = id, Group = group, Component = text, Amount = amount, Note = note });
    }

    /// <summary>
    /// Per-liability working data: the present values are settable and filled after construction,
    /// while the cash-flow arrays have 51 entries, indices 0 to 50.
    /// </summary>
    private sealed class LiabilityProfile
    {
        public LiabilityInput Input { get; init; } = new();
        public double SharedBel { get; init; }
        public double Ceded { get; init; }
        public double NetPv { get; set; }
        public double CededPv { get; set; }
        public SstLiabilityResult Row { get; init; } = new();
        public Position Position { get; init; } = new();
        public string Business { get; init; } = string.Empty;
        public string RowCurrency { get; init; } = "CHF";
        public double[] NetCf { get; init; } = new double[51];
        public double[] CededCf { get; init; } = new double[51];
        public double[] NominalNet { get; init; } = new double[51];
        public double[] NominalGross { get; init; } = new double[51];
    }

    /// <summary>
    /// `Pieces` splits a position across currencies by weight; the tail fields are settable so they
    /// can be filled in once the position exists.
    /// </summary>
    private sealed class Position
    {
        public string Kind { get; init; } = string.Empty;
        public string OwnerId { get; init; } = string.Empty;
        public List<(string Currency, double Weight)> Pieces { get; } = [];
        public double Participation { get; set; }
        public double TailMarket { get; set; }
        public double TailTarget { get; set; }
        public double TailCredit { get; set; }
        /// <summary>
        /// Delta and gamma are keyed by factor name with ordinal comparison, so factor names must
        /// match exactly, including case; the delta-term rows above count positions by these keys.
        /// </summary>
        public Dictionary<string, double> Delta { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, double> Gamma { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// `Members` records each position's share of the row, and several entries may point to the
    /// same position, which is why the market rows count distinct positions.
    /// </summary>
    private sealed class FixedIncomeRow
    {
        public int Row { get; init; }
        public string Currency { get; init; } = string.Empty;
        public string Class { get; init; } = string.Empty;
        public double MarketValue { get; set; }
        public double[] Cf { get; } = new double[51];
        public List<(Position Position, double[] Cf, double Amount)> Members { get; } = [];
    }

    /// <summary>
    /// `Row` is the only settable field, so it can be assigned after the position is created.
    /// </summary>
    private sealed class MertonPosition
    {
        public Position Position { get; init; } = new();
        public int ExposureClass { get; init; }
        public string Counterparty { get; init; } = string.Empty;
        public string PositionClass { get; init; } = string.Empty;
        public string Currency { get; init; } = string.Empty;
        public bool Migration { get; init; }
        public double MarketValue { get; init; }
        public int Row { get; set; }
        public double[] Cf { get; init; } = new double[51];
    }

    /// <summary>
    /// An immutable record of one position's exposure and risk weight, with a flag for mortgages.
    /// </summary>
    private sealed record BaselPosition(Position Position, string Description, string PositionClass, double Exposure, double RiskWeight, bool Mortgage, string Note);
}
