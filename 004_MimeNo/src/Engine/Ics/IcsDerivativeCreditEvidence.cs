using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsDerivativeCreditEvidence
{
    /// <summary>
    /// Records the derivative's ICS credit calculation as workpaper steps: replacement cost,
    /// effective notional × add-on = PFE, gross exposure, recognised collateral, credit-equivalent
    /// amount and factor × exposure = charge (or the reference notional for sold protection). The
    /// steps are written only when every one reproduces the calculated credit row.
    /// </summary>
    internal static void Capture(DerivativeInvestigation detail)
    {
        var snapshot = detail.CalculationSnapshot;
        if (snapshot is null || !SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(snapshot.Run)) return;
        var row = snapshot.Results.InsuranceCapitalStandard.Derivatives.FirstOrDefault(x =>
            x.DerivativeId.Equals(detail.Input.Id, StringComparison.OrdinalIgnoreCase));
        var a = row?.CreditAudit;
        if (row is null || a is null || !a.Available || a.Factor is not { } factor || a.CreditEquivalentAmount is not { } cea)
        {
            snapshot.IcsCreditEvidenceNote = "No ICS derivative credit calculation is available for this item.";
            return;
        }
        var soldProtection = a.Method.StartsWith("Sold credit protection", StringComparison.Ordinal);
        var collateral = a is { RecognisedCollateral: not null, CollateralValue: not null, CollateralHaircut: not null };
        // The current exposure method needs every step; sold protection needs the notional only.
        if (!soldProtection && (a.ReplacementCost is not { } rc || a.AddOnFactor is not { } add || a.EffectiveNotionalBase is not { } n
                || a.PotentialFutureExposure is not { } p || a.GrossCreditEquivalentAmount is not { } gross
                || !Same(rc, Math.Max(0, row.BaseValue)) || !Same(p, n * add) || !Same(gross, rc + p)
                || !Same(cea, collateral ? Math.Max(0, gross - a.CollateralValue!.Value * (1 - a.CollateralHaircut!.Value)) : gross))
            || soldProtection && !Same(cea, a.EffectiveNotionalBase)
            || !Same(a.Charge, cea * factor))
        {
            snapshot.IcsCreditEvidenceNote = "The credit steps do not reproduce the calculated credit row, so the calculated exposure and charge are shown as they are.";
            return;
        }
        var w = snapshot.IcsCreditWorkpaper;
        string equivalent;
        if (soldProtection)
            equivalent = w.Input("Reference notional (credit-equivalent amount)", cea, "money", "Protection notional in the reporting currency");
        else
        {
            var mtm = w.Input("Base market value", row.BaseValue, "money", "ICS Base derivative valuation");
            var replacement = w.Step("Replacement cost", a.ReplacementCost, "MAX(0,{0})", [mtm], "money");
            var notional = w.Input("Effective notional", a.EffectiveNotionalBase, "money", "Contract notional in the reporting currency");
            var addOn = w.Input("Add-on factor", a.AddOnFactor, "fraction", $"Add-on table: {a.AddOnCategory}");
            var pfe = w.Step("Potential future exposure", a.PotentialFutureExposure, "{0}*{1}", [notional, addOn], "money");
            equivalent = w.Step(collateral ? "Gross credit-equivalent amount" : "Credit-equivalent amount", a.GrossCreditEquivalentAmount, "{0}+{1}", [replacement, pfe], "money");
            if (collateral)
            {
                var value = w.Input("Collateral value", a.CollateralValue, "money", "Eligible collateral");
                var haircut = w.Input("Collateral haircut", a.CollateralHaircut, "fraction", "Supervisory haircut");
                var recognised = w.Step("Recognised collateral", a.RecognisedCollateral, "{0}*(1-{1})", [value, haircut], "money");
                equivalent = w.Step("Credit-equivalent amount", cea, "MAX(0,{0}-{1})", [equivalent, recognised], "money");
            }
        }
        var selected = w.Input("Credit factor", factor, "fraction", $"{a.FactorReference}; {a.ExposureClass}, {(a.RatingCategory is { } r ? $"RC{r}" : "unrated")}, {a.MaturityBand}");
        w.Outputs["Equivalent"] = equivalent;
        w.Outputs["Charge"] = w.Step("Credit charge", a.Charge, "{0}*{1}", [equivalent, selected], "money");
        snapshot.IcsCreditEvidenceNote = $"{a.Method}. Every step reproduces the calculated credit-equivalent amount and charge.";
    }

    /// <summary>
    /// Nulls and non-finite values never match. The tolerance is absolute 1e-6 or relative 1e-9 of
    /// b, whichever is larger.
    /// </summary>
    private static bool Same(double? a, double? b) => a is not null && b is not null && double.IsFinite(a.Value) && double.IsFinite(b.Value) && Math.Abs(a.Value - b.Value) <= Math.Max(1e-6, Math.Abs(b.Value) * 1e-9);
}
