namespace MimeNo.Engine;

using MimeNo.Models;

public static class FixedIncomeDurations
{
    public const string SpreadOverrideSource = "Assets tab, SpreadDuration_Override";
    public const string ModifiedOverrideSource = "Assets tab, ModifiedDurationOverride";

    public const string FloatingCashflowSource = "Duration of the cash flows to maturity (floating rate: the modified duration override is its rate duration)";

    /// the same rule `CashflowDuration` applies (the asset pays floating coupons, or its
    /// investment slice invests in a floating-rate tranche): for such an asset the modified
    /// override is its rate duration -- the expected time to its next coupon reset -- and never
    /// the instrument's duration to maturity
    public static bool PaysFloatingCoupons(RunModel run, AssetInput asset)
    {
        // A floating flag on the asset decides alone; tranche lookup applies only to
        // securitisations with a run.
        if (asset.IsFloating) return true;
        if (run is null || !asset.IsSecuritisation) return false;
        // Structure and tranche ids match case-insensitively; with no matching tranche the asset
        // counts as fixed.
        var tranche = run.SecuritisationTranches.FirstOrDefault(x =>
            x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase) &&
            x.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
        return tranche is not null && tranche.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase);
    }

    /// An analyst input is reported verbatim: the spread duration override first, then the modified duration override --
    /// but only for an asset paying fixed coupons, because for a floating-rate asset the modified
    /// override is its rate duration (why the CSV labels it "FloatingRateDuration").
    public static (double Value, string Source)? Entered(RunModel run, AssetInput asset)
    {
        // The spread override wins even for a floating asset; negative or non-finite overrides are
        // ignored.
        if (asset.SpreadDurationOverride is { } s && double.IsFinite(s) && s >= 0)
            return (s, SpreadOverrideSource);
        // For a floating asset the modified override is a reset duration, not a maturity measure,
        // so it is skipped here.
        if (asset.ModifiedDurationOverride is { } m && double.IsFinite(m) && m >= 0
            && !PaysFloatingCoupons(run, asset))
            return (m, ModifiedOverrideSource);
        return null;
    }

    public static (double Value, string Source)? ForRegime(RunModel run, AssetInput asset, AssetResult result)
    {
        var entered = Entered(run, asset);
        if (entered is not null) return entered;
        // A floating asset with a modified override falls back to the model's spread duration to
        // maturity, only when that is finite and positive.
        if (asset.ModifiedDurationOverride is not null && PaysFloatingCoupons(run, asset)
            && result is not null && double.IsFinite(result.SpreadDuration) && result.SpreadDuration > 0)
            return (result.SpreadDuration, FloatingCashflowSource);
        return null;
    }

    /// For a floating-rate debt position the relevant sensitivity is to the reference rate, and what a modified override
    /// means there is the asset's rate duration (the expected time to its next coupon reset): the effective-duration
    /// override is the calibrated rate duration already and the modified override is the equivalent conversion
    /// (Assets tab). Absent a calibration, an override is reported verbatim as an analyst input, with its
    /// own source sentence; and absent one, the model's own sensitivity of the floater's value to its
    /// reference rate stands in -- the asset is floating, so its duration to the next coupon reset is
    /// small and its own to maturity is not the measure. Null for a fixed-coupon asset, whose own measures
    /// belong in the durations table.
    public static (double Value, string Source)? FloatingRateDuration(RunModel run, AssetInput asset, AssetResult result)
    {
        // Fixed-coupon assets return null so their own measures are reported elsewhere.
        if (!PaysFloatingCoupons(run, asset)) return null;
        // Precedence: effective override, then modified override, then the model's effective
        // duration.
        if (asset.EffectiveDurationOverride is { } eff && double.IsFinite(eff) && eff >= 0)
            return (eff, "Assets tab, EffectiveDurationOverride");
        if (asset.ModifiedDurationOverride is { } mod && double.IsFinite(mod) && mod >= 0)
            return (mod, "Assets tab, ModifiedDurationOverride (floating rate: the duration to the next reset)");
        // A zero base value makes the effective duration meaningless, so it is not reported.
        if (result is not null && double.IsFinite(result.EffectiveDuration) && result.EffectiveDuration >= 0 && result.BaseValue != 0)
            return (result.EffectiveDuration,
                "Effective duration of the shared valuation (floating rate: the coupons re-fixed under the rate move)");
        return null;
    }
}
