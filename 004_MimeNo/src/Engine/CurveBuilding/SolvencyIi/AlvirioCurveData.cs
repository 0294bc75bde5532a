/*
 * Holds the in-memory input set for curve calibration: bucket definitions, per-run model bond
 * inputs, and the AlvirioCurveData container with one list per input table. Every list starts
 * empty, so a fresh instance never has null collections. Callers pick a run with FindRun.
 * WithMarketCurves returns a copy in which the market curve rows and the rows derived from them
 * for one dataset/currency pair are swapped out, while every other list is left as it was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi
{
    /// <summary>Solvency II bucket definition (value object for KRD calculations).</summary>
    public sealed class KeyRateBucketDefinition
    {
        /// <summary>
        /// Defaults to "Default" and not to an empty string, so a definition built without a set
        /// name still carries a non-blank set.
        /// </summary>
        public string BucketSet { get; set; } = "Default";
        public string ScenarioName { get; set; } = string.Empty;
        public double? LowerYear { get; set; }
        public double? UpperYear { get; set; }
        public bool IsBase { get; set; }
        public bool IsTotal { get; set; }
        public int SortOrder { get; set; }
        public bool HalfOpen { get; set; }
    }

    public sealed class ModelBondInput
    {
        public string RunId { get; set; } = string.Empty;
        public ScopeType Scope { get; set; }
        public BondType BondType { get; set; }
        public double Composition { get; set; }
        public double DurationYears { get; set; }
        public string Name { get; set; } = string.Empty;
        public string IssuerCountry { get; set; }
        public string Sector { get; set; }
        public int? Cqs { get; set; }
        public string RfrCurrencyOverride { get; set; }
        public string YieldKeyOverride { get; set; }
        public string LtasKeyOverride { get; set; }
        public bool? IsEeaGovernmentOverride { get; set; }
        public double? MarketYield { get; set; }
        public double? RfrYield { get; set; }
        public double? RiskCorrection { get; set; }
        public double? RiskCorrectedYield { get; set; }
        public double? FrozenMarketCashFlow { get; set; }
        public double? FrozenRfrCashFlow { get; set; }
        public double? FrozenRcCashFlow { get; set; }
    }

    /// <summary>
    /// Complete Solvency II curve-calibration dataset.
    /// </summary>
    public sealed class AlvirioCurveData
    {
        public string TemplateVersion { get; set; } = "2.0";
        public string SourcePath { get; set; } = string.Empty;
        public string SourceSha256 { get; set; } = string.Empty;
        /// <summary>
        /// The first entry doubles as the fallback run that FindRun returns when no id is given.
        /// </summary>
        public List<AlvirioCurveSettings> Runs { get; set; } = new();
        public List<MarketCurvePoint> MarketCurves { get; set; } = new();
        public List<LlfrMarketPoint> LlfrMarketInputs { get; set; } = new();
        public List<CurrencyParameterInput> CurrencyParameters { get; set; } = new();
        public List<ConvergenceParameterInput> ConvergenceParameters { get; set; } = new();
        public List<LlfrComponentInput> LlfrComponents { get; set; } = new();
        public List<CountryParameterInput> CountryParameters { get; set; } = new();
        public List<InterestRateShockInput> InterestRateShocks { get; set; } = new();
        public List<CashflowInput> Cashflows { get; set; } = new();
        public List<ModelBondInput> ModelBonds { get; set; } = new();
        public List<YieldCurvePoint> GovernmentRates { get; set; } = new();
        public List<YieldCurvePoint> CorporateRates { get; set; } = new();
        public List<YieldCurvePoint> Ltas { get; set; } = new();
        public List<PortfolioMixInput> PortfolioMixes { get; set; } = new();

        /// <summary>
        /// IsEmpty is computed, so the attribute keeps it out of JSON output. It checks only runs,
        /// market curves and currency parameters: a dataset holding just cashflows or model bonds
        /// still counts as empty.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Runs.Count == 0 && MarketCurves.Count == 0 && CurrencyParameters.Count == 0;

        /// <summary>
        /// A null or blank id returns the first run, or null if there are no runs. Otherwise the id
        /// is trimmed and compared ignoring case, so " base " finds a run with id "BASE". The first
        /// match wins, and null means no match.
        /// </summary>
        public AlvirioCurveSettings FindRun(string runId)
            => string.IsNullOrWhiteSpace(runId) ? Runs.FirstOrDefault()
                : Runs.FirstOrDefault(r => r.RunId.Equals(runId.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Creates a copy with market curves for one dataset and currency replaced.</summary>
        public AlvirioCurveData WithMarketCurves(
            string dataSetId,
            string currency,
            IEnumerable<MarketCurvePoint> points,
            IEnumerable<LlfrMarketPoint> llfrPoints = null)
        {
            // The sequence is read once into a list, because the rows are used twice: once for the
            // market curves and again as the fallback source for the second list.
            var rows = points.ToList();
            // MemberwiseClone is shallow. Only the two lists replaced below are new, and Runs,
            // Cashflows and every other list are the same objects in both the copy and the
            // original.
            var copy = (AlvirioCurveData)MemberwiseClone();
            // A row survives if its dataset or its currency differs, compared ignoring case.
            // Replacing dataset A / EUR keeps A / USD and B / EUR and drops only A / EUR.
            copy.MarketCurves = MarketCurves
                .Where(x => !x.DataSetId.Equals(dataSetId, StringComparison.OrdinalIgnoreCase) || !x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase))
                .Concat(rows)
                .ToList();
            // When no LLFR points are passed, each new market row becomes one LLFR point taken
            // from its BasicZeroRate. Passing an empty sequence instead removes that pair's LLFR
            // rows and adds none.
            copy.LlfrMarketInputs = LlfrMarketInputs
                .Where(x => !x.DataSetId.Equals(dataSetId, StringComparison.OrdinalIgnoreCase) || !x.Currency.Equals(currency, StringComparison.OrdinalIgnoreCase))
                .Concat(llfrPoints ?? rows.Select(p => new LlfrMarketPoint(p.DataSetId, p.Currency, p.MaturityYears, p.BasicZeroRate)))
                .ToList();
            return copy;
        }
    }
}
