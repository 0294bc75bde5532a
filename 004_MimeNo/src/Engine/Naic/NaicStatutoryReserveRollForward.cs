/*
 * Rolls the interest maintenance reserve (IMR) and asset valuation reserve (AVR) forward across
 * projection steps. A NaicStatutoryReserveState is built from factor overrides, and Roll is then
 * called once per step, in order. The first call seeds the IMR layers and the AVR default/equity
 * split from the opening snapshot. Later calls use the opening snapshot only for its tax rate.
 * Each call amortises the IMR, defers after-tax interest gains as a new layer, and applies
 * after-tax credit results and capped contributions to the AVR. It writes the closing reserves
 * onto the projected snapshot and returns the step's movements.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// Holds one step's figures. ImrClosing equals ImrOpening - ImrAmortisation + ImrDeferredGains.
/// AvrClosing equals AvrOpening - AvrCreditLosses + AvrContribution. ImrAmortisationYears is the
/// period used for this step's new layer.
/// </summary>
internal sealed class NaicReserveRollForward
{
    public double Years { get; init; }
    public double TaxRate { get; init; }
    public double InterestGainsBeforeTax { get; init; }
    public double CreditLossesBeforeTax { get; init; }
    public double ImrOpening { get; init; }
    public double ImrDeferredGains { get; init; }
    public double ImrAmortisation { get; init; }
    public double ImrClosing { get; init; }
    public double ImrAmortisationYears { get; init; }
    public double AvrOpening { get; init; }
    public double AvrContribution { get; init; }
    public double AvrCreditLosses { get; init; }
    public double AvrClosing { get; init; }
    public double AvrMaximumReserve { get; init; }
}

internal sealed class NaicStatutoryReserveState
{
    /// <summary>
    /// Each layer amortises straight-line by Annual per year. Remaining may be negative when the
    /// deferred amount was negative.
    /// </summary>
    private sealed class ImrLayer { public double Remaining { get; set; } public double Annual { get; set; } }

    private readonly List<ImrLayer> _imr = [];
    private readonly Dictionary<string, double> _factors;
    private double _avrDefault;
    private double _avrEquity;
    private double _openingAvr;
    private double _openingAvrUsed;
    /// <summary>
    /// Stays at 1.0 only until the first Roll replaces it. It is then the fallback period for later
    /// layers.
    /// </summary>
    private double _openingImrPeriod = 1.0;
    private bool _started;

    public NaicStatutoryReserveState(IEnumerable<NaicFactorOverrideInput> overrides)
    {
        _factors = NaicLineItemFactors2025.StatutoryReserveFactors(overrides);
    }

    public NaicReserveRollForward Roll(NaicLineItemSnapshot opening, NaicLineItemSnapshot projected, NaicProjectedState state)
    {
        ArgumentNullException.ThrowIfNull(opening); ArgumentNullException.ThrowIfNull(projected); ArgumentNullException.ThrowIfNull(state);
        // A non-finite tax rate falls back to 0.21, and other values are clamped to [0, 1]. For
        // example, 1.3 becomes 1.0.
        double taxRate = double.IsFinite(opening.Entity.FederalTaxRate) ? Math.Clamp(opening.Entity.FederalTaxRate, 0.0, 1.0) : 0.21;
        double amortisationYears = Factor("L-IMR-AMORTISATION-YEARS");
        if (!_started)
        {
            _started = true;
            // A positive amortisation-years factor wins. Otherwise the opening bond remaining life
            // is used, or 1.0 when it is missing or invalid, and the result is floored at 0.25.
            // For example, a factor of 0 and a life of 0.1 give 0.25.
            _openingImrPeriod = amortisationYears > 0.0 ? amortisationYears : Math.Max(0.25, state.OpeningBondRemainingLifeYears is { } openingLife && double.IsFinite(openingLife) && openingLife > 0.0 ? openingLife : 1.0);
            double openingLayer = R(opening.Entity.InterestMaintenanceReserve);
            // A zero opening IMR creates no layer, while a negative one creates a negative layer.
            if (openingLayer != 0.0) _imr.Add(new() { Remaining = openingLayer, Annual = openingLayer / _openingImrPeriod });
            _openingAvr = R(Math.Max(0.0, opening.Entity.AssetValuationReserve));
            _openingAvrUsed = Math.Max(0.0, opening.Entity.AvrUsedInAssetAdequacy);
            var openingMaximum = MaximumReserves(opening);
            // The opening AVR is split in proportion to the opening maximum reserves. For example,
            // AVR 100 with default max 300 and equity max 100 gives equity 25 and default 75. If
            // both maxima are near zero, the whole AVR is treated as default.
            _avrEquity = openingMaximum.Item1 + openingMaximum.Item2 > 1e-9 ? R(_openingAvr * openingMaximum.Item2 / (openingMaximum.Item1 + openingMaximum.Item2)) : 0.0;
            _avrDefault = _openingAvr - _avrEquity;
        }

        // A negative or non-finite step length becomes zero, which stops amortisation and
        // contributions for the step.
        double years = double.IsFinite(state.StepYears) ? Math.Max(0.0, state.StepYears) : 0.0;
        double openingImr = _imr.Sum(x => x.Remaining);
        double amortisation = 0.0;
        foreach (ImrLayer layer in _imr)
        {
            // The change keeps the sign of Remaining and never exceeds its size. For example,
            // Remaining 100 with Annual 40 over 1-year steps runs 100 → 60 → 20 → 0.
            double scheduled = R(Math.Abs(layer.Annual) * years);
            double change = Math.Sign(layer.Remaining) * Math.Min(Math.Abs(layer.Remaining), scheduled);
            layer.Remaining -= change;
            amortisation += change;
        }
        // Layers smaller than 0.5 in magnitude are removed from the list.
        _imr.RemoveAll(x => Math.Abs(x.Remaining) < 0.5);
        double realisedGains = double.IsFinite(state.RealisedInterestGains) ? state.RealisedInterestGains : 0.0;
        double deferred = R(realisedGains * (1.0 - taxRate));
        // A positive factor overrides the sold bonds' life. That life is floored at 0.25, and the
        // opening period is the last fallback.
        double soldPeriod = amortisationYears > 0.0 ? amortisationYears : state.SoldBondRemainingLifeYears is { } sold && double.IsFinite(sold) && sold > 0.0 ? Math.Max(0.25, sold) : _openingImrPeriod;
        if (deferred != 0.0) _imr.Add(new() { Remaining = deferred, Annual = deferred / soldPeriod });
        double closingImr = openingImr - amortisation + deferred;

        double realisedLoss = double.IsFinite(state.RealisedCreditLosses) ? state.RealisedCreditLosses : 0.0;
        // A positive after-tax amount reduces the default component, not below zero. A negative
        // one is added to the default contribution. For example, 100 at a 0.21 tax rate nets to
        // 79, and against a default component of 50 it records 50 of credit losses.
        double netLoss = R(realisedLoss * (1.0 - taxRate));
        double gains = Math.Max(0.0, netLoss);
        double losses = Math.Max(0.0, -netLoss);
        var contributions = Contributions(projected, years);
        var maximum = MaximumReserves(projected);
        double openingAvrTotal = _avrDefault + _avrEquity;
        double defaultAfterLosses = Math.Max(0.0, _avrDefault - gains);
        double defaultCreditLosses = _avrDefault - defaultAfterLosses;
        // The contribution is capped at the headroom to the default maximum and is never negative.
        // For example, max 200, 150 after losses and 80 requested gives 50.
        double defaultContribution = Math.Min(contributions.Item1 + losses, Math.Max(0.0, maximum.Item1 - defaultAfterLosses));
        _avrDefault = defaultAfterLosses + defaultContribution;
        // The equity component takes no credit results, only its capped contribution.
        double equityContribution = Math.Min(contributions.Item2, Math.Max(0.0, maximum.Item2 - _avrEquity));
        _avrEquity += equityContribution;
        double closingAvr = _avrDefault + _avrEquity;

        projected.Entity.InterestMaintenanceReserve = closingImr;
        projected.Entity.AssetValuationReserve = closingAvr;
        // The amount used is scaled by closing AVR over the first call's opening AVR, not this
        // step's opening, and is capped at closing AVR. For example, 50 used with AVR moving from
        // 200 to 100 gives 25.
        projected.Entity.AvrUsedInAssetAdequacy = _openingAvr > 0.0 ? Math.Min(R(_openingAvrUsed * closingAvr / _openingAvr), closingAvr) : 0.0;

        return new()
        {
            Years = years, TaxRate = taxRate, InterestGainsBeforeTax = realisedGains, CreditLossesBeforeTax = realisedLoss,
            ImrOpening = openingImr, ImrDeferredGains = deferred, ImrAmortisation = amortisation, ImrClosing = closingImr, ImrAmortisationYears = soldPeriod,
            AvrOpening = openingAvrTotal, AvrContribution = defaultContribution + equityContribution, AvrCreditLosses = defaultCreditLosses, AvrClosing = closingAvr,
            AvrMaximumReserve = maximum.Item1 + maximum.Item2
        };
    }

    /// <summary>
    /// A missing factor reads as 0. That removes a group's contribution and maximum, and lets the
    /// IMR period fall back to remaining lives.
    /// </summary>
    private double Factor(string key) => _factors.TryGetValue(key, out double value) ? value : 0.0;

    /// <summary>
    /// Sums factor × non-negative statutory value × step years per AVR group. Groups flagged as
    /// equity-type are routed into the equity total.
    /// </summary>
    private (double DefaultRate, double EquityRate) Contributions(NaicLineItemSnapshot snapshot, double years)
    {
        double defaultSum = 0.0, equitySum = 0.0;
        foreach (NaicSnapshotAsset asset in snapshot.Assets)
        {
            var group = AvrGroup(asset); if (group is null) continue;
            double contribution = Factor("L-AVR-BASIC-" + group.Value.Item1) * Math.Max(0.0, asset.StatutoryValue) * years;
            if (group.Value.Item2) equitySum += contribution; else defaultSum += contribution;
        }
        return (R(defaultSum), R(equitySum));
    }

    /// <summary>
    /// Uses the same grouping as Contributions, with no time scaling.
    /// </summary>
    private (double Default, double Equity) MaximumReserves(NaicLineItemSnapshot snapshot)
    {
        double defaultMax = 0.0, equityMax = 0.0;
        foreach (NaicSnapshotAsset asset in snapshot.Assets)
        {
            var group = AvrGroup(asset); if (group is null) continue;
            double maximum = Factor("L-AVR-MAX-" + group.Value.Item1) * Math.Max(0.0, asset.StatutoryValue);
            if (group.Value.Item2) equityMax += maximum; else defaultMax += maximum;
        }
        return (R(defaultMax), R(equityMax));
    }

    /// <summary>
    /// Assets whose type or designation maps to no group return null and are left out of AVR
    /// contributions and maxima.
    /// </summary>
    internal static (string Group, bool EquityType)? AvrGroup(NaicSnapshotAsset asset)
    {
        switch (asset.Type)
        {
            case NaicAssetType.BondUsGovernmentExempt: return ("EXEMPT", false);
            case NaicAssetType.Bond or NaicAssetType.PreferredStock or NaicAssetType.OtherInvestedFixedIncome:
                // A null designation is treated as empty. The "CM" prefix is tested before the
                // digit rule, and only a first character from 1 to 6 qualifies. For example, "2.B"
                // maps to NAIC-2, while "7" or "" map to null.
                string designation = (asset.Designation ?? string.Empty).Trim();
                if (designation.StartsWith("CM", StringComparison.OrdinalIgnoreCase)) return ("MORTGAGE", false);
                if (designation.Length == 0 || designation[0] is < '1' or > '6') return null;
                return ("NAIC-" + designation[0], false);
            case NaicAssetType.MortgageCommercial or NaicAssetType.MortgageResidential or NaicAssetType.MortgageInsured: return ("MORTGAGE", false);
            case NaicAssetType.CommonStockPublic or NaicAssetType.CommonStockPrivate or NaicAssetType.OtherInvestedEquity or NaicAssetType.ResidualTranche: return ("COMMON-STOCK", true);
            case NaicAssetType.RealEstate or NaicAssetType.RealEstateScheduleBa: return ("REAL-ESTATE", true);
            default: return null;
        }
    }

    /// <summary>
    /// Derived amounts pass through the same R helper as line-item derivation, so reserve figures
    /// get the same treatment as derived line items.
    /// </summary>
    private static double R(double value) => NaicLineItemDerivation.R(value);
}
