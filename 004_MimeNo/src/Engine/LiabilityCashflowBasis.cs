using System.Text.Json;
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// The cashflows a liability is actually valued on. An explicit schedule is valued as supplied; otherwise the cashflows
/// are projected from the insurance component terms where the liability is held on them, and generated as the standard
/// run-off cashflows from the basics in every other case.
/// <para>
/// This is the single definition of the liability's cashflow basis. The valuation and the report both resolve it here, so
/// the figure of the BEL report and the figure of the solvency report always come from the same cashflows, and the basis
/// footer names what was used. A product type with no component model falls back to the run-off cashflows, with the
/// reason kept in the note.
/// </para>
/// </summary>
internal static class LiabilityCashflowBasis
{
    /// <summary>Standard actuarial run-off, generated from the basics.</summary>
    internal const string Runoff = "Run-off cashflows";

    /// <summary>Projected from the life or annuity component terms (<c>IcsLiabilityCashflowProjection</c>).</summary>
    internal const string Component = "Insurance component projection";

    /// <summary>An explicit cashflow schedule is valued as supplied.</summary>
    internal const string Supplied = "Supplied cashflows";

    /// <summary>True where the liability is held on the insurance component terms — the basics do not override that.</summary>
    internal static bool UsesComponentTerms(LiabilityInput liability) =>
        !CashflowSpecificationTypes.IsExplicit(liability.ValuationCashflowSource)
        && string.Equals(liability.InsuranceTerms?.ProjectionMode?.Trim(), Component, StringComparison.OrdinalIgnoreCase);

    /// <summary>True where the valuation actually used the component projection — a type with no model falls back to run-off.</summary>
    internal static bool ValuedOnComponentTerms(RunModel run, LiabilityInput liability) =>
        UsesComponentTerms(liability) && Resolve(run, liability, CurveScenario.Base).Basis == Component;

    /// <summary>
    /// True where the cashflow rows have to be materialised: the liability is held on the insurance component terms, or
    /// it carries a dynamic lapse sensitivity, whose multiplier is applied where the rows are projected.
    /// </summary>
    internal static bool NeedsListRows(LiabilityInput liability) =>
        UsesComponentTerms(liability)
        || Math.Abs(liability.DynamicLapseSensitivity) > 1e-12;

    /// <summary>The risk-free scenario the dynamic lapse responds to.</summary>
    internal static CurveScenario ScenarioOf(string cashflowScenario) =>
        string.Equals(cashflowScenario, "InterestUp", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Up
        : string.Equals(cashflowScenario, "InterestDown", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Down
        : CurveScenario.Base;

    /// <summary>
    /// The lapse-scale factor the dynamic lapse contributes to the scenario. Under the EIOPA standard formula the
    /// rate-sensitive lapse is part of a rate scenario, so the liability’s cashflows respond to it: the lapse is raised or
    /// lowered by the sensitivity per unit of the scenario’s change in the risk-free rate. The change is the scenario’s
    /// own drift (the liability’s <c>ScenarioRiskFreeChange</c>, 0 by default) plus the scenario’s movement in the
    /// ten-year rate of the liability’s currency. The base scenario responds to no more than its drift.
    /// </summary>
    internal static double DynamicLapseMultiplier(RunModel run, LiabilityInput liability, CurveScenario scenario)
    {
        // A non-finite drift counts as zero, so NaN or infinity never reaches the multiplier.
        double drift = double.IsFinite(liability.ScenarioRiskFreeChange) ? liability.ScenarioRiskFreeChange : 0.0;
        // Base with no drift has no rate change, so it returns before the curves are built.
        if (scenario == CurveScenario.Base && Math.Abs(drift) <= 1e-15)
        {
            return 1.0;
        }

        // A sensitivity within 1e-12 of zero, or a run without Solvency II enabled, leaves the
        // lapse unscaled in every scenario.
        if (Math.Abs(liability.DynamicLapseSensitivity) <= 1e-12 || !SolvencyCalculationEngine.IsSolvencyIiEnabled(run))
        {
            return 1.0;
        }

        try
        {
            double change = drift;
            if (scenario != CurveScenario.Base)
            {
                var curves = new CurveSet(run.Curves, false);
                const double TenYears = 10.0;
                // The change is the ten-year risk-free rate of the liability's currency in the
                // scenario, minus the same rate in the base scenario, plus the drift.
                change += curves.Rate(run.Regime, liability.Currency, CurveType.RFR, scenario, TenYears)
                    - curves.Rate(run.Regime, liability.Currency, CurveType.RFR, CurveScenario.Base, TenYears);
            }

            // The sensitivity applies per unit of rate change. For example, a sensitivity of -5
            // with a rise of 0.01 gives 0.95. A result below zero is floored at 0, and a
            // non-finite result falls back to 1.
            double multiplier = 1.0 + (liability.DynamicLapseSensitivity * change);
            return double.IsFinite(multiplier) ? Math.Max(0.0, multiplier) : 1.0;
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
        {
            return 1.0;
        }
    }

    /// <summary>
    /// Generates the liability cashflows for <paramref name="scenario"/> and records what generated them. The insurance
    /// component terms (with the dynamic lapse applied) and the generated basics are the bases, in that order; a
    /// component projection that cannot run falls back to the basics with the reason kept.
    /// </summary>
    internal static Generated Resolve(RunModel run, LiabilityInput liability, CurveScenario scenario)
    {
        double multiplier = DynamicLapseMultiplier(run, liability, scenario);
        if (!UsesComponentTerms(liability))
        {
            // Run-off still gets the multiplier, so the dynamic lapse applies whether or not
            // component terms are used.
            return new Generated(CashflowGenerator.LiabilityCashflows(liability, multiplier), Runoff, string.Empty);
        }

        try
        {
            // A multiplier within 1e-12 of one keeps the original liability, so no copy is made
            // for the base scenario or a zero sensitivity.
            LiabilityInput projected = Math.Abs(multiplier - 1.0) <= 1e-12 ? liability : WithLapseMultiplier(liability, multiplier);
            var result = IcsLiabilityCashflowProjection.Prepare(run, projected, scenario);
            // An empty projection means the product type has no component model. This falls back
            // to run-off with a note, and that fallback is what ValuedOnComponentTerms detects.
            if (result.Points.Count > 0)
            {
                string note = LiabilityProductModel.KindOf(liability.InsuranceTerms) switch
                {
                    LiabilityProductModel.Kind.Participating =>
                        "Expected cashflows of participating savings: the account carried at time 0, the guarantee and participation, expenses and premiums, on the curve of the scenario.",
                    LiabilityProductModel.Kind.UnitLinked =>
                        "Expected cashflows of unit-linked business: the units carried at time 0 (net of the charges they pay), expenses, premiums and any death benefit above the units.",
                    LiabilityProductModel.Kind.IndexedAnnuity =>
                        "Expected cashflows of an indexed annuity: the pension rising with the index between its floor and cap.",
                    _ => "Expected cashflows from the insurance component terms (the same gross projection as the Insurance Capital Standard).",
                };
                return new Generated(result.Cashflows.ToList(), Component, note);
            }

            return new Generated(
                CashflowGenerator.LiabilityCashflows(liability, multiplier),
                Runoff,
                "The product type of the insurance component terms has no component model, so the run-off cashflows are used.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or OverflowException)
        {
            return new Generated(
                CashflowGenerator.LiabilityCashflows(liability, multiplier),
                Runoff,
                $"The insurance component terms could not be projected (\"{exception.Message.Replace('"', '\'').Trim()}\"), so the run-off cashflows are used.");
        }
    }

    /// <summary>How a liability's cashflows relate to its insurance component terms.</summary>
    internal static Description Describe(RunModel run, LiabilityInput liability, bool explicitCashflows)
    {
        if (explicitCashflows)
        {
            // Supplied schedules are valued as given, so no dynamic lapse is reported and both
            // multipliers are 1.
            return new Description(Supplied, string.Empty, 1.0, 1.0);
        }

        // The basis and note come from the base scenario only. The up and down multipliers are
        // reported alongside so the footer can show the lapse response.
        Generated basis = Resolve(run, liability, CurveScenario.Base);
        return new Description(
            basis.Basis,
            basis.Note,
            DynamicLapseMultiplier(run, liability, CurveScenario.Up),
            DynamicLapseMultiplier(run, liability, CurveScenario.Down));
    }

    /// <summary>
    /// The supplied time value of options and guarantees, added to the run-off best estimate; zero where the supplied
    /// value is not finite.
    /// </summary>
    internal static double TvogAddOn(LiabilityInput liability) =>
        double.IsFinite(liability.TvogAddOn) ? liability.TvogAddOn : 0.0;

    /// <summary>
    /// The scenario's change with the cashflows that move with the backing unit funds; zero where the supplied value is
    /// not finite.
    /// </summary>
    internal static double ScenarioUnitsChange(LiabilityInput liability) =>
        double.IsFinite(liability.ScenarioUnitsChange) ? liability.ScenarioUnitsChange : 0.0;

    /// <summary>
    /// Adds a row for the units the scenario changed, timed now with a discount factor of one, so the change enters the
    /// undiscounted value, the discounted total and an exported list of the liability cashflows alike.
    /// </summary>
    internal static void AddScenarioUnitsRow(List<LiabilityValuationRow> rows, LiabilityInput liability)
    {
        double change = ScenarioUnitsChange(liability);
        // A change within 1e-12 of zero adds no row, so the list stays free of zero rows.
        if (Math.Abs(change) <= 1e-12)
        {
            return;
        }

        // Period continues the existing numbering, so this row must be added after the projected
        // rows. A time of zero and discount factors of one make the base, up and down values all
        // equal to the change.
        rows.Add(new LiabilityValuationRow
        {
            Period = rows.Count + 1,
            TimeYears = 0.0,
            UnscaledCashflow = change,
            CalibrationFactor = 1.0,
            CalibratedCashflow = change,
            UpCashflow = change,
            DownCashflow = change,
            BaseDiscountFactor = 1.0,
            UpDiscountFactor = 1.0,
            DownDiscountFactor = 1.0,
            BasePv = change,
            UpPv = change,
            DownPv = change,
            EventType = "Change with the backing units",
            ValuationNote = "The block is linked to its units (ALVIRIO_MarketSensitivity): its best estimate moves with the change in the units that back it in this scenario.",
        });
    }

    /// <summary>
    /// Adds a row for the supplied time value of options and guarantees, timed now with a discount factor of one, so the
    /// add-on enters the undiscounted value, the discounted total and an exported cashflow list alike.
    /// </summary>
    internal static void AddTvogRow(List<LiabilityValuationRow> rows, LiabilityInput liability)
    {
        double tvog = TvogAddOn(liability);
        // An add-on within 1e-12 of zero, or a non-finite one (treated as zero), adds no row.
        if (Math.Abs(tvog) <= 1e-12)
        {
            return;
        }

        // Period follows the rows already present. The add-on is identical in every scenario, so
        // it does not contribute to the rate stress difference.
        rows.Add(new LiabilityValuationRow
        {
            Period = rows.Count + 1,
            TimeYears = 0.0,
            UnscaledCashflow = tvog,
            CalibrationFactor = 1.0,
            CalibratedCashflow = tvog,
            UpCashflow = tvog,
            DownCashflow = tvog,
            BaseDiscountFactor = 1.0,
            UpDiscountFactor = 1.0,
            DownDiscountFactor = 1.0,
            BasePv = tvog,
            UpPv = tvog,
            DownPv = tvog,
            EventType = "Time value of options and guarantees",
            ValuationNote = "Supplied time value of options and guarantees, added to the best estimate (no stochastic model).",
        });
    }

    /// <summary>A copy of the liability with the lapse rate of its insurance terms scaled and kept within [0, 1].</summary>
    private static LiabilityInput WithLapseMultiplier(LiabilityInput liability, double multiplier)
    {
        LiabilityInput copy = JsonSerializer.Deserialize<LiabilityInput>(JsonSerializer.Serialize(liability))
            ?? throw new InvalidOperationException("The liability could not be copied for the dynamic lapse.");
        // The scaled lapse rate is clamped to [0, 1], so a multiplier of 1.5 on a lapse rate of
        // 0.8 gives 1.0, not 1.2. The copy is a JSON round trip, so the liability passed in is
        // never changed.
        copy.InsuranceTerms!.LapseRate = Math.Clamp(liability.InsuranceTerms!.LapseRate * multiplier, 0.0, 1.0);
        return copy;
    }

    internal sealed record Generated(
        List<Cashflow> Cashflows,
        string Basis,
        string Note);

    internal sealed record Description(
        string Basis,
        string Note,
        double UpMultiplier,
        double DownMultiplier);
}
