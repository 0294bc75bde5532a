namespace MimeNo.Services.Optimiser;

using MimeNo.Engine;
using MimeNo.Models;

/// <summary>
/// One regime's capital measure of an asset: the per-asset sum of the regime's own charge components on the holding, as the calculation package reports them.
/// </summary>
public sealed record RegimeCapitalMeasure(string Measure, string Regime, string Description, IReadOnlyDictionary<string, double> ChargeByAsset)
{
    public string Measure { get; init; } = Measure;

    public string Regime { get; init; } = Regime;

    public string Description { get; init; } = Description;

    /// <summary>
    /// The measure per asset, keyed by the asset identifier. An asset the regime holds no exposure of is absent (read as zero at the caller): the keys are the
    /// assets the regime gave a finite measure to, so reading the dictionary over a trial never invents an entry. When two holdings share an identifier their
    /// measures are added.
    /// </summary>
    public IReadOnlyDictionary<string, double> ChargeByAsset { get; init; } = ChargeByAsset;
}

/// <summary>
/// The per-asset capital measures of each regime the run has calculated. Each measure is read from that regime's own per-asset charges in the calculation
/// package, so a coefficient is the engine's own intermediate rather than a hand-written approximation of it.
/// </summary>
public static class OptimiserCapitalCoefficients
{
    /// <summary>
    /// Returns one measure per regime that is enabled for the run and reports a calculated summary,
    /// in a fixed order with Solvency II first. A regime that produced no usable rows adds nothing,
    /// so the list can be empty, and callers must not rely on its position.
    /// </summary>
    public static IReadOnlyList<RegimeCapitalMeasure> Measures(RunModel run, CalculationPackage package)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(package);

        var measures = new List<RegimeCapitalMeasure>();

        // The Solvency II measure is the spread and concentration SCR of the holding, plus the standalone equity and property charges where they apply.
        // Interest-rate and currency risk are left out, and the figure is taken before diversification.
        AddMeasure(
            package.Summary.SolvencyIiCalculated,
            "CAP_ALVIRIO",
            "Solvency II",
            "Solvency II spread and concentration risk SCR of the holding (plus equity and property where they apply), before diversification. Interest-rate and currency risk are excluded.",
            package.Assets,
            a => a.Id,
            a => a.SpreadScr + a.ConcentrationScr + a.EquityScr + a.PropertyScr,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(run) && package.InsuranceCapitalStandard.Summary.Calculated,
            "CAP_ICS",
            "ICS",
            CreditRegimeDescription("ICS"),
            package.InsuranceCapitalStandard.Assets,
            a => a.AssetId,
            a => a.CreditCharge + a.ConcentrationCharge + a.EquityCharge + a.RealEstateCharge,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsJapanEsrEnabled(run) && package.JapanEsr.Summary.Calculated,
            "CAP_ESR",
            "Japan ESR",
            CreditRegimeDescription("Japan ESR"),
            package.JapanEsr.Assets,
            a => a.AssetId,
            a => a.CreditCharge + a.ConcentrationCharge + a.EquityCharge + a.RealEstateCharge,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsKoreaKicsEnabled(run) && package.KoreaKics.Summary.Calculated,
            "CAP_KICS",
            "Korea K-ICS",
            CreditRegimeDescription("Korea K-ICS"),
            package.KoreaKics.Assets,
            a => a.AssetId,
            a => a.CreditCharge + a.ConcentrationCharge + a.EquityCharge + a.RealEstateCharge,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsTaiwanIcsEnabled(run) && package.TaiwanIcs.Summary.Calculated,
            "CAP_TWICS",
            "Taiwan TW-ICS",
            CreditRegimeDescription("Taiwan TW-ICS"),
            package.TaiwanIcs.Assets,
            a => a.AssetId,
            a => a.CreditCharge + a.ConcentrationCharge + a.EquityCharge + a.RealEstateCharge,
            ref measures);

        // Bermuda is the only regime gated on its status not being NotCalculated rather than a
        // Calculated flag. Its charges are nullable, so a missing component counts as zero instead
        // of dropping the whole row.
        AddMeasure(
            SolvencyCalculationEngine.IsBermudaBscrEnabled(run) && package.BermudaBscr.Summary.Status != BermudaCalculationStatus.NotCalculated,
            "CAP_BSCR",
            "Bermuda BSCR",
            "Bermuda BSCR fixed income, equity and concentration charges of the holding, before the BSCR covariance. Interest-rate and currency charges are excluded.",
            package.BermudaBscr.Assets,
            a => a.AssetId,
            a => (a.FixedIncomeCharge ?? 0d) + (a.EquityCharge ?? 0d) + (a.ConcentrationCharge ?? 0d),
            ref measures);

        // A null NAIC charge becomes zero, so the asset still gets an entry with the value zero
        // rather than being left out.
        AddMeasure(
            SolvencyCalculationEngine.IsNaicRbcEnabled(run) && package.NaicRiskBasedCapital.Summary.Calculated,
            "CAP_NAIC",
            "US NAIC RBC",
            "US NAIC RBC asset charge of the holding (factor times statutory value), before the covariance and tax.",
            package.NaicRiskBasedCapital.Assets,
            a => a.AssetId,
            a => a.Charge ?? 0d,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsLicatEnabled(run) && package.Licat.Summary.Calculated,
            "CAP_LICAT",
            "Canada LICAT",
            "Canada LICAT credit and market (equity, real estate) charge of the holding, before diversification and scalars.",
            package.Licat.Assets,
            a => a.AssetId,
            a => a.TotalCharge,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsMctEnabled(run) && package.Mct.Summary.Calculated,
            "CAP_MCT",
            "Canada MCT",
            "Canada MCT credit and market charge of the holding, before diversification.",
            package.Mct.Assets,
            a => a.AssetId,
            a => a.TotalCharge,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsCrossEnabled(run) && package.Cross.Summary.Calculated,
            "CAP_CROSS",
            "China C-ROSS",
            "China C-ROSS market, spread, default and concentration charges of the holding, before the correlation. The interest-rate charge is excluded.",
            package.Cross.Assets,
            a => a.AssetId,
            a => a.MarketCharge + a.SpreadCharge + a.DefaultCharge + a.ConcentrationCharge,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsLagicEnabled(run) && package.Lagic.Summary.Calculated,
            "CAP_LAGIC",
            "Australia LAGIC",
            "Australia LAGIC asset stress loss of the holding (credit spread, default, equity, property), before aggregation.",
            package.Lagic.Assets,
            a => a.AssetId,
            a => a.TotalStressLoss,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsHkRbcEnabled(run) && package.HkRbc.Summary.Calculated,
            "CAP_HKRBC",
            "Hong Kong RBC",
            "Hong Kong RBC asset stress loss of the holding (credit spread, default, equity, property, other), before aggregation.",
            package.HkRbc.Assets,
            a => a.AssetId,
            a => a.TotalStressLoss,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsSgRbcEnabled(run) && package.SgRbc.Summary.Calculated,
            "CAP_SGRBC",
            "Singapore RBC 2",
            "Singapore RBC 2 C2 asset stress loss of the holding (credit spread, default, equity, property, miscellaneous), before aggregation.",
            package.SgRbc.Assets,
            a => a.AssetId,
            a => a.TotalStressLoss,
            ref measures);

        // SST contributions are summed as they come, so negative values can cancel positive ones,
        // and an asset's total can come out negative or zero.
        AddMeasure(
            SolvencyCalculationEngine.IsSstEnabled(run) && package.Sst.Summary.Calculated,
            "CAP_SST",
            "Swiss SST",
            "Swiss SST contribution of the holding to the target capital (expected-shortfall allocation, market and credit). It can be negative.",
            package.Sst.Assets,
            a => a.AssetId,
            a => a.TailContributionTarget,
            ref measures);

        AddMeasure(
            SolvencyCalculationEngine.IsSamEnabled(run) && package.Sam.Summary.Calculated,
            "CAP_SAM",
            "South Africa SAM",
            "South Africa SAM spread, default and concentration requirement of the holding (plus equity and property), before diversification. Interest-rate risk is excluded.",
            package.Sam.Assets,
            a => a.AssetId,
            a => a.SpreadLoss + a.DefaultLoss + a.ConcentrationRequirement + a.EquityLoss + a.PropertyLoss,
            ref measures);

        // S&P charges are taken from the holding and look-through lines only, so a fund contributes through its look-through lines rather than as itself.
        AddMeasure(
            SolvencyCalculationEngine.IsSandPEnabled(run) && package.SandP.Summary.Calculated,
            "CAP_SANDP",
            "S&P capital model",
            "S&P capital model credit, equity, real estate and other asset charge of the holding at 99.5% (its look-through lines for a fund), before diversification. Interest-rate risk is excluded.",
            package.SandP.Charges
                .Where(c => c.Kind == "Holding" || c.Kind == "Look-through line"),
            c => c.Id,
            c => c.Requirement.Moderate,
            ref measures);

        return measures;
    }

    /// <summary>
    /// The ref on measures is not needed because the list is only appended to. When calculated is
    /// false, rows is never enumerated, so the rows of a regime that was not calculated are never
    /// read.
    /// </summary>
    private static void AddMeasure<T>(bool calculated, string measure, string regime, string description, IEnumerable<T> rows, Func<T, string> id, Func<T, double> charge, ref List<RegimeCapitalMeasure> measures)
    {
        if (!calculated)
        {
            return;
        }

        // Identifiers are matched ignoring case, so "ab1" and "AB1" add into one entry, and the
        // key kept is the casing seen first.
        var byAsset = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var key = id(row);
            var value = charge(row);
            // A row with a blank identifier, or with a NaN or infinite charge, is skipped on its
            // own. The rest of that asset's rows still count, so a single bad line never poisons
            // the sum.
            if (string.IsNullOrWhiteSpace(key) || !double.IsFinite(value))
            {
                continue;
            }

            // GetValueOrDefault starts a new key at zero, so two holdings of 100 and 50 under one
            // identifier give 150.
            byAsset[key] = byAsset.GetValueOrDefault(key) + value;
        }

        // A regime whose rows were all skipped or empty is left out rather than added with an
        // empty dictionary, so every measure returned has at least one asset.
        if (byAsset.Count > 0)
        {
            measures.Add(new RegimeCapitalMeasure(measure, regime, description, byAsset));
        }
    }

    /// <summary>
    /// The shared wording for the ICS-style regimes, whose charge is always credit plus
    /// concentration plus equity plus real estate.
    /// </summary>
    internal static string CreditRegimeDescription(string name)
        => name + " credit and concentration charge of the holding (plus equity and real estate where they apply), undiversified. Interest-rate and currency risk are excluded.";
}
