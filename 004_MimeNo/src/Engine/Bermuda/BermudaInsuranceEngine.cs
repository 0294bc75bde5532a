/*
 * Computes Bermuda insurance-risk capital charges for one run: long-term life modules, the lapse
 * and expense shocks, variable annuities, catastrophe and P&C premium and reserve risk. Calculate
 * registers each module on a private Context in a fixed order. Later modules read earlier results
 * through Context.Value, so that order matters: a module that fails cannot feed the aggregates
 * built on it. Input problems become per-module notes and run-level issues instead of exceptions.
 * Correlated modules are combined with Quadratic. Currency conversion is cached on the Context,
 * and discounted BMA cashflows are loaded there once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

public sealed class BermudaInsuranceEngine
{
    /// <summary>
    /// Basis label attached to every long-term module, the two LT aggregates included.
    /// </summary>
    private const string LtBasis = "YE2025 Class E: D23-D31 / LT Insurance Risk / Correlation Matrix";

    /// <summary>
    /// Returns an empty result when the settings are disabled; otherwise every module appears in
    /// Charges, whether calculated, not applicable or failed with a note.
    /// </summary>
    public BermudaInsuranceCalculationResult Calculate(RunModel run, BermudaCurveContext? curves = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A run with no settings object gets default settings, so the Enabled check below decides
        // whether anything is computed.
        var settings = run.BermudaInsuranceSettings ?? new();
        if (!settings.Enabled) return new BermudaInsuranceCalculationResult();
        // When no curve context is passed, one is built from the run's own curve points, or from
        // an empty collection if it has none.
        var context = new Context(run, curves ?? new BermudaCurveContext(run.BermudaCurves ?? new ObservableCollection<BermudaCurvePoint>(), 100_000));
        // These warnings only add issues and never stop the calculation; any issue later
        // downgrades the overall status to partial.
        if (settings.FinancialYear < 2024) context.Result.Issues.Add("Only the 2024-onward insurance structure is supported.");
        if (settings.FinancialYear != 2025) context.Result.Issues.Add("LT factors are pinned to YE2025; the selected year changes transition weights only.");
        if (!settings.ExposuresComplete) context.Result.Issues.Add("Exposure coverage has not been confirmed complete.");
        if (settings.TestData) context.Result.Issues.Add("TEST DATA: the exposures and stress values are marked as test data.");
        foreach (var e in run.BermudaLifeExposures.Where(x => !x.Confirmed)) context.Result.Issues.Add($"Life {e.Id}: BMA input not confirmed.");
        foreach (var e in run.BermudaInsuranceShocks.Where(x => !x.Confirmed || !x.StressSpecificationConfirmed))
            context.Result.Issues.Add($"Shock {e.Id}: EBS values and/or prescribed stress specification not confirmed.");
        foreach (var e in run.BermudaVaExposures.Where(x => !x.Confirmed)) context.Result.Issues.Add($"VA {e.Id}: BMA input not confirmed.");
        foreach (var e in run.BermudaNonLifeExposures.Where(x => !x.Confirmed)) context.Result.Issues.Add($"Non-life {e.Id}: BMA input not confirmed.");
        foreach (var e in run.BermudaCatastrophes.Where(x => !x.Confirmed)) context.Result.Issues.Add($"Catastrophe {e.Id}: model result not confirmed.");

        // Life aggregate and Schedule VII modules (D23:D31).
        var life = run.BermudaLifeExposures;
        // Group life has no morbidity factor in YE2025 — make the omission visible rather than silent.
        foreach (var unsupported in new[] { BermudaLifeProduct.GroupDisability, BermudaLifeProduct.GroupHealth })
            if (life.Any(x => x.Product == unsupported))
                context.Result.Issues.Add($"{unsupported}: no 2024-basis group morbidity factor is built in, so " +
                    "these exposures carry no charge in the 2024 LT aggregate (they appear only in the 2019 " +
                    "'Other insurance' line). Add the charge through an override or map the exposures to a " +
                    "supported morbidity product.");
        // Accidental death, group life and ordinary mortality are pooled into one tiered mortality
        // charge. Every life module is skipped as not applicable only when its scope says so;
        // hasRows then guards against a scope that contradicts populated inputs.
        context.Add("Mortality", settings.LifeScope, life.Count > 0, () => Pair(Tiered(context, life.Where(x => x.Product is BermudaLifeProduct.Mortality or BermudaLifeProduct.AccidentalDeath or BermudaLifeProduct.GroupLife).ToArray(), false)), LtBasis);
        // Stop loss uses 50% of retained annual earned premium, and riders below use 25%.
        context.Add("Stop loss", settings.LifeScope, life.Count > 0, () => Pair(PremiumCharge(context, life.Where(x => x.Product == BermudaLifeProduct.StopLoss), .5, "Stop loss")), LtBasis);
        context.Add("Riders", settings.LifeScope, life.Count > 0, () => Pair(PremiumCharge(context, life.Where(x => x.Product == BermudaLifeProduct.Rider), .25, "Riders")), LtBasis);
        context.Add("Morbidity / disability", settings.LifeScope, life.Count > 0, () => Pair(MorbidityCharge(context)), LtBasis);
        context.Add("Longevity", settings.LifeScope, life.Count > 0, () => Pair(LongevityCharge(context)), LtBasis);
        context.Add("Other insurance (2019)", settings.LifeScope, life.Count > 0, () => Pair(OtherCharge(context)), LtBasis);
        context.Add("Variable annuity", settings.VaScope, run.BermudaVaExposures.Count > 0, () => Pair(VaCharge(context)), LtBasis);
        // Any shock row that is not an expense scenario counts as lapse input for the scope
        // conflict check.
        context.Add("Lapse", settings.LapseScope, run.BermudaInsuranceShocks.Any(x => x.Scenario != BermudaShockScenario.Expense), () => ShockCharge(context, false), LtBasis);
        context.Add("Expense", settings.ExpenseScope, run.BermudaInsuranceShocks.Any(x => x.Scenario == BermudaShockScenario.Expense), () => ShockCharge(context, true), LtBasis);
        // The 2019 aggregate combines all seven LifeKeys with the 7x7 OldCorrelation, so it fails
        // whenever any of those modules, Other insurance included, is unavailable.
        context.Aggregate("LT insurance — 2019 basis", LifeKeys, OldCorrelation, LtBasis);
        // The 2024 aggregate takes the first six LifeKeys (Mortality through Variable annuity),
        // drops Other insurance and appends Lapse and Expense, giving the eight rows that
        // NewCorrelation expects.
        context.Aggregate("LT insurance — 2024 basis", LifeKeys.Take(6).Concat(new[] { "Lapse", "Expense" }).ToArray(), NewCorrelation, LtBasis);
        // Runs under LifeScope but counts VA, lapse or expense inclusion as populated input, so
        // NotApplicable life scope conflicts with any of them.
        context.Add("LT insurance — transitioned", settings.LifeScope,
            life.Count > 0 || settings.VaScope == BermudaInsuranceScope.Included || settings.LapseScope == BermudaInsuranceScope.Included || settings.ExpenseScope == BermudaInsuranceScope.Included,
            () =>
            {
                // These throws are input errors, so Add records them as a note on this module
                // rather than aborting the run.
                if (settings.FinancialYear < 2024) throw new InvalidOperationException("Unsupported transition year.");
                if (settings.UseFullNewLifeBasis && !settings.FullNewLifeBasisApproved) throw new InvalidOperationException("Full new LT basis requires recorded BMA approval.");
                // Weight rises by a tenth per year after 2023: for 2025 it is (2025-2023)/10 =
                // 0.2. A weight of 1 is reached in 2033, or at once when the approved full new
                // basis is used.
                var weight = settings.UseFullNewLifeBasis ? 1d : Math.Clamp((settings.FinancialYear - 2023) / 10d, 0d, 1d);
                context.Result.LongTermTransitionWeight = weight;
                var b = context.Value("LT insurance — 2024 basis");
                // At full weight the 2019 aggregate is not read, so its failure cannot block the
                // result.
                if (weight == 1d) return b;
                var a = context.Value("LT insurance — 2019 basis");
                // Linear blend per side: with weight 0.2, an old gross of 100 and a new gross of
                // 120 give 0.8*100 + 0.2*120 = 104.
                return ((1 - weight) * a.Gross + weight * b.Gross, (1 - weight) * a.Net + weight * b.Net);
            }, "LT transition only; NOT the separate 2018-to-2019 whole-BSCR transition.");
        // P&C has no explicit YE2025 schedule in this model; the governed calibration is deliberately configurable and must be date verified by the user.
        var pcBasis = settings.NonLifeCalibration + "; verify applicability to licence / financial year";
        // Only recorded as an issue; P&C modules still compute with the configured calibration.
        if (settings.NonLifeScope != BermudaInsuranceScope.NotApplicable && !settings.NonLifeCalibrationConfirmedForYear) context.Result.Issues.Add("P&C calibration / licence / financial-year applicability not confirmed.");
        context.Add("Natural catastrophe", settings.NaturalCatScope, run.BermudaCatastrophes.Any(x => Eq(x.Type, "Natural")), () => Pair(NaturalCat(context)), pcBasis);
        context.Add("Man-made catastrophe", settings.ManMadeCatScope, run.BermudaCatastrophes.Any(x => Eq(x.Type, "ManMade")), () =>
        {
            var rows = run.BermudaCatastrophes.Where(x => Eq(x.Type, "ManMade")).ToArray();
            // Exactly one man-made row is accepted, so several peril rows are rejected rather than
            // summed.
            if (rows.Length != 1) throw new InvalidOperationException("Provide exactly one entity-level Schedule XA man-made charge before transition, not a sum of stand-alone peril PMLs.");
            var row = rows[0]; Context.ValidateIdentity(rows.Select(x => x.Id)); RequireSource(row.Source, row.Id);
            // The man-made transition weight rises by a third per year after 2023: 2025 gives 2/3,
            // and 2026 onward gives 1.
            var v = Required(row.ManMadeCharge, $"{row.Id} ManMadeCharge", true) * context.Fx(row.Currency); var weight = Math.Clamp((settings.FinancialYear - 2023) / 3d, 0d, 1d);
            context.Detail("Man-made catastrophe", row.Id, v, weight, v * weight, v * weight, "External Schedule XA aggregate; transition applied once."); return Pair(v * weight);
        }, pcBasis);
        // The identity matrix makes the catastrophe charge the square root of the sum of squares:
        // natural 3 and man-made 4 give 5.
        context.Aggregate("Catastrophe", new[] { "Natural catastrophe", "Man-made catastrophe" }, new double[,] { { 1, 0 }, { 0, 1 } }, pcBasis);
        // The P&C line calculation runs once and is shared by three modules. Its input error is
        // kept instead of thrown so that each dependent module reports it through Sel.
        PcValues? pc = null; Exception? pcError = null;
        if (settings.NonLifeScope == BermudaInsuranceScope.Included)
            try { pc = NonLife(context); } catch (Exception ex) when (IsInputError(ex)) { pcError = ex; }
        context.Add("Premium before cat adjustment", settings.NonLifeScope, run.BermudaNonLifeExposures.Count > 0, () => Pair(Sel(context, pcError, pc, x => x.Premium)), pcBasis);
        context.Add("Premium cat adjustment", settings.NonLifeScope, run.BermudaNonLifeExposures.Count > 0, () =>
        {
            // Uses the correlated base premium per unit of non-property-cat base premium that
            // NonLife computes.
            var p = Sel(context, pcError, pc, x => x.BaseFactor);
            // Read only for its side effect: it throws when the natural catastrophe module is
            // unavailable, so the adjustment fails with it.
            context.Value("Natural catastrophe");
            var otherCatAal = run.BermudaCatastrophes.Where(x => Eq(x.Type, "Natural")).Sum(x => Required(x.OtherCatAal, $"{x.Id} OtherCatAal", true) * context.Fx(x.Currency));
            // The adjustment scales the natural-cat rows' other-cat AAL in reporting currency: a
            // ratio of 0.3 and an AAL of 8 give 0.3*8/.4 = 6.
            return Pair(p * otherCatAal / .4);
        }, pcBasis);
        // Only the gross side is used because both upstream modules return equal gross and net;
        // the result is floored at zero when the adjustment exceeds the premium charge.
        context.Add("Premium", settings.NonLifeScope, run.BermudaNonLifeExposures.Count > 0, () => Pair(Math.Max(0, context.Value("Premium before cat adjustment").Item1 - context.Value("Premium cat adjustment").Item1)), pcBasis);
        context.Add("Reserve", settings.NonLifeScope, run.BermudaNonLifeExposures.Count > 0, () => Pair(Sel(context, pcError, pc, x => x.Reserve)), pcBasis);
        // Combines Premium, Reserve and Catastrophe in that order, matching the rows of
        // PcCorrelation.
        context.Add("P&C insurance", settings.NonLifeScope, run.BermudaNonLifeExposures.Count > 0 || run.BermudaCatastrophes.Count > 0, () =>
        {
            var values = new[] { context.Value("Premium"), context.Value("Reserve"), context.Value("Catastrophe") };
            return (Quadratic(values.Select(x => x.Gross).ToArray(), PcCorrelation), Quadratic(values.Select(x => x.Net).ToArray(), PcCorrelation));
        }, pcBasis);
        // Added after every module has run; OtherCharge has already failed on such rows, and these
        // issues name each one.
        foreach (var exposure in life.Where(x => !Enum.IsDefined(x.Product))) context.Result.Issues.Add($"Life {exposure.Id}: unknown product.");
        foreach (var cat in run.BermudaCatastrophes.Where(x => !Eq(x.Type, "Natural") && !Eq(x.Type, "ManMade"))) context.Result.Issues.Add($"Cat {cat.Id}: unknown Type '{cat.Type}'.");
        var result = context.Result;
        // Test data always wins; otherwise full status needs both no issues and a gross charge on
        // every module, and not-applicable modules count because they carry zero.
        result.Status = settings.TestData ? "TEST / indicative" : result.Issues.Count == 0 && result.Charges.All(x => x.GrossCharge.HasValue) ? "Calculated insurance modules" : "Partial / unconfirmed";
        // Relabels only successful modules, so failed and not-applicable ones keep their status.
        foreach (var c in result.Charges.Where(x => x.Status == "Calculated")) c.Status = settings.TestData ? "TEST" : context.Result.Status.StartsWith("Partial", StringComparison.Ordinal) ? "Indicative" : "Calculated";
        result.DiscountFactorRequests = context.Curves.Requests;
        result.DiscountFactorCalculations = context.Curves.Calculations;
        return result;
    }
    /// <summary>
    /// Applies the rate schedule slice by slice, each limit being the width of one slice rather
    /// than a cumulative bound. For a NAR of 1.5bn, the first 1bn is charged at .00397 (3,970,000)
    /// and the remaining 0.5bn at .0018 (900,000), giving 4,870,000. Zero NAR gives zero, and a
    /// negative NAR throws.
    /// </summary>
    public static double MortalityTierCharge(double narUsd)
    {
        Required(narUsd, nameof(narUsd), true);
        double[] limits = { 1_000_000_000d, 4_000_000_000d, 5_000_000_000d, 40_000_000_000d, double.PositiveInfinity };
        double[] rates = { .00397, .0018, .00144, .00129, .00113 }; double charge = 0;
        for (var i = 0; i < limits.Length && narUsd > 0; i++) { var part = Math.Min(narUsd, limits[i]); charge += part * rates[i]; narUsd -= part; }
        return charge;
    }
    /// <summary>
    /// Converts each row to USD, tiers the pooled USD amounts, then converts the charge to
    /// reporting currency. With no rows the final multiplier is 1, so no USD rate is requested.
    /// </summary>
    private static double Tiered(Context c, BermudaLifeExposureInput[] rows, bool criticalIllness)
    {
        // Ordinary and reduced-mortality NAR are pooled separately before applying the tiers; the
        // tier schedule does not restart for each policyholder.
        Context.ValidateIdentity(c.Run.BermudaLifeExposures.Select(x => x.Id));
        double ordinary = 0, reduced = 0;
        foreach (var r in rows)
        {
            RequireSource(r.Source, r.Id); var f = c.Fx(r.Currency, "USD");
            var normal = Required(r.NarAdjustable, $"{r.Id} NarAdjustable", true) * f;
            var extra = Required(r.NarNonAdjustable, $"{r.Id} NarNonAdjustable", true) * f;
            // Accidental death puts all its NAR in the reduced bucket. Other products put
            // adjustable NAR in reduced and non-adjustable NAR in ordinary; the reduced bucket is
            // charged at half the tiered amount.
            if (r.Product == BermudaLifeProduct.AccidentalDeath) reduced += normal + extra; else { reduced += normal; ordinary += extra; }
        }
        // Critical illness triples the tiered charge.
        var factor = criticalIllness ? 3 : 1; var mult = rows.Length == 0 ? 1d : c.Fx("USD", null);
        var amount = (MortalityTierCharge(ordinary) + .5 * MortalityTierCharge(reduced)) * factor * mult;
        // The detail factor is the effective rate on pooled NAR, and it is zero when there is no
        // NAR, which avoids division by zero.
        c.Detail(criticalIllness ? "Morbidity / disability" : "Mortality", criticalIllness ? "Critical illness: pooled NAR" : "Mortality: pooled NAR", (ordinary + reduced) * mult, (ordinary + reduced) > 0 ? amount / ((ordinary + reduced) * mult) : 0, amount, amount, $"USD NAR before tiers: ordinary {ordinary:R}; reduced {reduced:R}. Separate bucket tiers; no per-policy tier restart.");
        return amount;
    }
    /// <summary>
    /// Converts each row's premium to reporting currency and records one detail per row; an empty
    /// sequence returns zero.
    /// </summary>
    private static double PremiumCharge(Context c, IEnumerable<BermudaLifeExposureInput> rows, double factor, string module)
    {
        double total = 0;
        foreach (var r in rows)
        {
            RequireSource(r.Source, r.Id); var premium = Required(r.NetAnnualEarnedPremium, $"{r.Id} NetAnnualEarnedPremium", true) * c.Fx(r.Currency); var charge = premium * factor; total += charge;
            c.Detail(module, r.Id, premium, factor, charge, charge, "Retained annual earned premiums, not BEL."); }
        return total;
    }
    private static double MorbidityCharge(Context c)
    {
        // Critical illness reuses the mortality tiers with the tripling flag.
        var cci = Tiered(c, c.Run.BermudaLifeExposures.Where(x => x.Product == BermudaLifeProduct.CriticalIllness).ToArray(), true); double total = cci;
        foreach (var g in c.Run.BermudaLifeExposures.Where(x => x.Product is BermudaLifeProduct.DisabilityClaimsLtc or BermudaLifeProduct.DisabilityClaimsOther).GroupBy(x => x.Product))
        {
            // Reserves are summed per claims product and floored at zero before the 7% (LTC) or
            // 10% (other) factor, so negative BELs offset positive ones only within a product
            // line.
            var reserves = Math.Max(0, g.Sum(x => Required(x.NetBmaBel, x.Id + " NetBmaBel") * c.Fx(x.Currency))); var f = g.Key == BermudaLifeProduct.DisabilityClaimsLtc ? .07 : .10;
            total += reserves * f; c.Detail("Morbidity / disability", g.Key.ToString(), reserves, f, reserves * f, reserves * f, "Reserve floor applied at Schedule VII product line.");
        }
        total += PremiumCharge(c, c.Run.BermudaLifeExposures.Where(x => x.Product == BermudaLifeProduct.DisabilityActiveOther), .12, "Morbidity / disability");
        foreach (var r in c.Run.BermudaLifeExposures.Where(x => x.Product == BermudaLifeProduct.DisabilityActiveLtc))
        {
            var guarantee = Required(r.PremiumGuaranteeYears, $"{r.Id} PremiumGuaranteeYears", true); var benefit = Required(r.BenefitYears, $"{r.Id} BenefitYears", true);
            // The factor depends on guaranteed years and benefit years: a 3-year guarantee and 2
            // benefit years give .20*.75 = .15, and 10 years with 5 benefit years give .30.
            var factor = (guarantee <= 1 ? .12 : guarantee <= 5 ? .20 : .30) * (benefit <= 2 ? .75 : 1);
            total += PremiumCharge(c, new[] { r }, factor, "Morbidity / disability");
        }
        return total;
    }
    /// <summary>
    /// Age bands are inclusive at their upper bound: an immediate annuitant aged 67 gets .04 and a
    /// deferred one gets .05. Negative or non-finite ages and ages above 130 throw.
    /// </summary>
    public static double LongevityFactor(bool deferred, double age)
    {
        Required(age, nameof(age), true); if (age > 130d) throw new InvalidOperationException("Longevity age exceeds 130.");
        if (!deferred) return age <= 55 ? .02 : age <= 65 ? .03 : age <= 70 ? .04 : age <= 80 ? .05 : .06;
        return age <= 55 ? .02 : age <= 60 ? .03 : age <= 65 ? .04 : age <= 70 ? .05 : age <= 75 ? .06 : .07;
    }
    private static double LongevityCharge(Context c)
    {
        // Any longevity swap fails the whole longevity module; no factor is substituted.
        if (c.Run.BermudaLifeExposures.Any(x => x.Product == BermudaLifeProduct.LongevitySwap)) throw new InvalidOperationException("Longevity swaps require a Section 6D adjustment; no standard-factor proxy applied.");
        var rows = c.Run.BermudaLifeExposures.Where(x => x.Product is BermudaLifeProduct.ImmediateAnnuity or BermudaLifeProduct.DeferredPayoutAnnuity)
            .GroupBy(x => (x.Product, LongevityFactor(x.Product == BermudaLifeProduct.DeferredPayoutAnnuity, Required(x.Age, $"{x.Id} Age", true))));
        double total = 0; foreach (var g in rows)
        {
            var reserve = Math.Max(0, g.Sum(x => Required(x.NetBmaBel, x.Id + " NetBmaBel") * c.Fx(x.Currency))); var charge = reserve * g.Key.Item2; total += charge;
            c.Detail("Longevity", $"{g.Key.Item1}/{g.Key.Item2:P0}", reserve, g.Key.Item2, charge, charge, "Reserve floor at prescribed age band; joint-life uses youngest age supplied by user.");
        } return total;
    }
    private static double OtherCharge(Context c)
    {
        // Any undefined product fails this module, and therefore the 2019 aggregate.
        if (c.Run.BermudaLifeExposures.Any(x => !Enum.IsDefined(x.Product))) throw new InvalidOperationException("Unknown life product.");
        // Accidental death is grouped under Mortality; variable annuities and longevity swaps are
        // excluded because other modules cover them.
        var rows = c.Run.BermudaLifeExposures.Where(x => x.Product is not BermudaLifeProduct.VariableAnnuity and not BermudaLifeProduct.LongevitySwap).GroupBy(x => x.Product == BermudaLifeProduct.AccidentalDeath ? BermudaLifeProduct.Mortality : x.Product); double total=0;
        foreach (var g in rows)
        {
            foreach (var r in g) RequireSource(r.Source, r.Id);
            // The listed mortality and morbidity products get 2% of floored reserve; every other
            // included product gets 0.5%.
            var factor = g.Key is BermudaLifeProduct.Mortality or BermudaLifeProduct.AccidentalDeath or BermudaLifeProduct.GroupLife or BermudaLifeProduct.CriticalIllness or BermudaLifeProduct.DisabilityActiveOther or BermudaLifeProduct.DisabilityActiveLtc or BermudaLifeProduct.GroupDisability or BermudaLifeProduct.GroupHealth ? .02 : .005;
            var reserve = Math.Max(0, g.Sum(x => Required(x.NetBmaBel, x.Id + " NetBmaBel") * c.Fx(x.Currency))); var charge = reserve * factor; total += charge; c.Detail("Other insurance (2019)", g.Key.ToString(), reserve, factor, charge, charge, "2019 LT aggregate only; excluded from 2024 aggregate."); }
        return total;
    }
    private static (double Gross, double Net) ShockCharge(Context c, bool expense)
    {
        // Selects lapse rows (any non-expense scenario) or expense rows. Zero rows throw, so an
        // included scope needs explicit zero-loss rows.
        var rows = c.Run.BermudaInsuranceShocks.Where(x => (x.Scenario == BermudaShockScenario.Expense) == expense).ToArray(); if (rows.Length == 0) throw new InvalidOperationException("Scope Included requires explicit shock rows, including explicit zeros where appropriate.");
        Context.ValidateIdentity(rows.Select(x => x.Id));
        var losses = new List<(BermudaInsuranceShockInput r, double g, double n)>();
        foreach (var group in rows.GroupBy(x => Norm(x.GroupId)))
        {
            if (group.Key.Length == 0) throw new InvalidOperationException("Shock GroupId is required.");
            // Each scenario may appear once per group, and a lapse group needs exactly three rows:
            // LapseUp, LapseDown and MassLapse.
            if (group.Select(x => x.Scenario).Distinct().Count() != group.Count()) throw new InvalidOperationException("Duplicate shock scenario for " + group.Key + ".");
            if (!expense && group.Count() != 3) throw new InvalidOperationException(group.Key + " requires LapseUp, LapseDown AND MassLapse rows.");
            // All rows in a group share one currency and one lapse region, so their losses can be
            // netted within a region later.
            if (group.Select(x => Norm(x.Currency)).Distinct().Count() != 1 || group.Select(x => x.LapseRegion).Distinct().Count() != 1) throw new InvalidOperationException(group.Key + ": inconsistent currency / region across shocks.");
            (double Bel, double Assets)? common = null;
            foreach (var r in group)
            {
                RequireSource(r.Source, r.Id);
                if (!Enum.IsDefined(r.Scenario) || !Enum.IsDefined(r.LapseRegion) || !Enum.IsDefined(r.ExpenseRegion)) throw new InvalidOperationException(r.Id + ": invalid region / scenario.");
                // Every scenario in a group must report the same base BEL and base assets, within
                // a relative tolerance of 1e-10 on magnitudes above 1. The first row sets the
                // reference.
                var bel = c.Bels(r); var before = Required(r.AssetsBefore, $"{r.Id} AssetsBefore"); if (common is { } existing && (Math.Abs(existing.Bel - bel.Before) > 1e-10 * Math.Max(1, Math.Abs(existing.Bel)) || Math.Abs(existing.Assets - before) > 1e-10 * Math.Max(1, Math.Abs(existing.Assets)))) throw new InvalidOperationException(r.GroupId + ": base assets / BEL differ across scenarios."); common = (bel.Before, before);
                var change = before - Required(r.AssetsAfter, $"{r.Id} AssetsAfter");
                // Loss is the fall in assets plus the rise in BEL, in reporting currency. Assets
                // moving from 100 to 95 and BEL from 80 to 83 give 5 + 3 = 8. Net uses the BEL
                // after management actions. Losses stay signed here.
                var f = c.Fx(r.Currency); var g = (change + bel.After - bel.Before) * f; var n = (change + bel.Net - bel.Before) * f;
                losses.Add((r, g, n));
                c.Detail(expense ? "Expense" : "Lapse", r.Id, bel.Before * f, 0, g, n, "Signed pre-aggregation NAV loss; gross/net refer to management actions, not reinsurance.");
            }
        }
        // Expense losses are summed per aggregation region, with OtherEmerging folded into China.
        // Each region is floored at zero and the regions are added, so a gain in one region cannot
        // offset a loss in another.
        if (expense)
            return (losses.GroupBy(x => ExpenseAggregationRegion(x.r.ExpenseRegion)).Sum(region => Math.Max(0, region.Sum(x => x.g))),
                losses.GroupBy(x => ExpenseAggregationRegion(x.r.ExpenseRegion)).Sum(region => Math.Max(0, region.Sum(x => x.n))));
        return (LapseCharge(false), LapseCharge(true));
        // The lapse charge is the largest of the summed positive LapseUp losses, the summed
        // positive LapseDown losses and the mass-lapse amount.
        double LapseCharge(bool net)
        {
            double Loss((BermudaInsuranceShockInput r, double g, double n) x) => net ? x.n : x.g;
            double mass = 0;
            foreach (var region in losses.Where(x => x.r.Scenario == BermudaShockScenario.MassLapse).GroupBy(x => x.r.LapseRegion))
            {
                var positive = region.Sum(x => Math.Max(0, Loss(x))); var offset = Math.Max(0, region.Sum(Loss));
                // For the default region, mass lapse takes only positive losses. Otherwise it
                // averages the positive sum with the floored signed sum: losses +10 and -4 give
                // (10 + 6)/2 = 8.
                mass += region.Key == default ? positive : (positive + offset) / 2;
            }
            double Scenario(BermudaShockScenario s) => losses.Where(x => x.r.Scenario == s).Sum(x => Math.Max(0, Loss(x)));
            return Math.Max(Scenario(BermudaShockScenario.LapseUp), Math.Max(Scenario(BermudaShockScenario.LapseDown), mass));
        }
    }
    /// <summary>
    /// Used only to merge regions when aggregating expense losses; each row's own region is left
    /// unchanged.
    /// </summary>
    private static BermudaExpenseRegion ExpenseAggregationRegion(BermudaExpenseRegion region) => region == BermudaExpenseRegion.OtherEmerging ? BermudaExpenseRegion.China : region;
    /// <summary>
    /// Returns the increase and decrease stress for a region and projection year. OtherDeveloped in
    /// year 12 gives (.08, .01), China in year 15 gives (.08, .02), and any other defined region
    /// gives (.06, .01). A year below 1 or an undefined region throws.
    /// </summary>
    public static (double Increase, double Decrease) ExpenseStress(BermudaExpenseRegion region, int projectionYear)
    {
        if (projectionYear < 1 || !Enum.IsDefined(region)) throw new ArgumentOutOfRangeException(nameof(projectionYear));
        return region switch
        {
            BermudaExpenseRegion.OtherDeveloped => (.08, projectionYear <= 10 ? .02 : .01),
            BermudaExpenseRegion.China or BermudaExpenseRegion.OtherEmerging => (.08, projectionYear <= 10 ? .03 : projectionYear <= 20 ? .02 : .01),
            _ => (.06, .01)
        };
    }
    /// <summary>
    /// GMAB factors indexed by maturity band 0 to 9, each row holding the low, medium and high
    /// scenario values.
    /// </summary>
    private static readonly double[][] GmabNar = { new[]{.9,1.3,2.5}, new[]{.8,1.15,2d}, new[]{.7,1.05,1.6}, new[]{.6,.95,1.35}, new[]{.55,.85,1.15}, new[]{.5,.75,1d}, new[]{.45,.65,.9}, new[]{.4,.55,.8}, new[]{.35,.5,.7}, new[]{.3,.45,.6} };
    private static readonly double[][] GmabGv = { new[]{.032,.05,.09}, new[]{.03,.05,.089}, new[]{.03,.05,.089}, new[]{.028,.05,.088}, new[]{.024,.043,.08}, new[]{.02,.035,.068}, new[]{.017,.028,.059}, new[]{.014,.021,.049}, new[]{.011,.017,.043}, new[]{.01,.014,.039} };
    /// <summary>
    /// Every guarantee except GMAB ignores the band. Each pair holds guaranteed-value and NAR
    /// factors for the low, medium and high columns.
    /// </summary>
    private static (double[] GV, double[] NAR) VaFactors(BermudaVaGuarantee type, int band) => type switch
    {
        BermudaVaGuarantee.GmdbReturnOfPremium => (new[]{.0025,.005,.0075}, new[]{.04,.085,.13}),
        BermudaVaGuarantee.GmdbRollUp => (new[]{.0075,.01,.0125}, new[]{.12,.165,.21}),
        BermudaVaGuarantee.Gmib => (new[]{.05,.065,.08}, new[]{1d,1.3,1.6}), BermudaVaGuarantee.Gmwb => (new[]{.0325,.0425,.05}, new[]{.6,.75,.9}),
        BermudaVaGuarantee.Geeb => (new[]{0d,.005,.01}, new[]{.01,.09,.17}), BermudaVaGuarantee.Gmab => (GmabGv[band], GmabNar[band]), _ => throw new InvalidOperationException("Unknown VA guarantee.") };
    private static double VaCharge(Context c)
    {
        var exposures = c.Run.BermudaVaExposures; if (exposures.Count == 0) throw new InvalidOperationException("VA scope Included requires Schedule VIII exposures."); Context.ValidateIdentity(exposures.Select(x => x.Id));
        // The multiple-guarantee proportion must be between 0 and 1; Required rejects negatives
        // and this line rejects values above 1.
        var proportion = Required(c.Settings.VaMultipleGuaranteeProportion, nameof(c.Settings.VaMultipleGuaranteeProportion), true); if (proportion > 1) throw new InvalidOperationException("VA multiple guarantee proportion must be in [0,1].");
        // The schedule has one ITM or OTM row per guarantee type, so this limited grouping is legitimately within the row.
        double total = 0, multiple = 0;
        // Rows are pooled by guarantee, moneyness and, for GMAB only, a maturity band: 0.5 years
        // gives band 0, 2.3 years band 2, and 15 years is capped at 10 and gives band 9. Zero
        // years would give -1 and is clamped to 0.
        foreach (var g in exposures.GroupBy(x => (x.Guarantee, x.InTheMoney, Band: x.Guarantee == BermudaVaGuarantee.Gmab ? Math.Clamp((int)Math.Ceiling(Math.Min(10, Required(x.YearsToMaturity, $"{x.Id} YearsToMaturity", true))) - 1, 0, 9) : 0)))
        {
            var f = VaFactors(g.Key.Guarantee, g.Key.Band); double gv = 0, nar = 0;
            foreach (var r in g)
            {
                RequireSource(r.Source, r.Id); var m = c.Fx(r.Currency); var gvv = new[] { r.GuaranteedValueLow, r.GuaranteedValueMedium, r.GuaranteedValueHigh };
                var av = new[] { r.AccountValueLow, r.AccountValueMedium, r.AccountValueHigh }; var narv = new[] { r.NarLow, r.NarMedium, r.NarHigh };
                for (var i = 0; i < 3; i++)
                {
                    // For out-of-the-money rows, the guaranteed value is floored at account value,
                    // and their NAR must be zero.
                    var g0 = Required(gvv[i], $"{r.Id} guaranteed value", true); if (!r.InTheMoney) g0 = Math.Max(g0, Required(av[i], $"{r.Id} retained account value for OTM floor", true));
                    var n = Required(narv[i], $"{r.Id} NAR", true); if (!r.InTheMoney && n != 0) throw new InvalidOperationException(r.Id + ": OTM NAR must be zero; split ITM / OTM schedule rows.");
                    gv += g0 * f.GV[i] * m; nar += n * f.NAR[i] * m;
                }
            }
            // The larger of the GV and NAR charges is taken per group, after summing all rows and
            // all three columns. GMDB charges are also collected so part of them can be credited
            // for multiple guarantees.
            var charge = Math.Max(gv, nar); total += charge; if (g.Key.Guarantee is BermudaVaGuarantee.GmdbReturnOfPremium or BermudaVaGuarantee.GmdbRollUp) multiple += charge;
            c.Detail("Variable annuity", g.Key.ToString(), gv, 0, charge, charge, $"max(GV charge {gv:R}, NAR charge {nar:R}); grouped at Schedule VIII row before maximum.");
        }
        var reserve = Required(c.Settings.VaReserveReportingCurrency, nameof(c.Settings.VaReserveReportingCurrency), true);
        // Total less the GMDB credit and the VA reserve, floored at zero: total 100, GMDB 40,
        // proportion 0.5 and reserve 30 give 100 - 20 - 30 = 50.
        return Math.Max(0d, total - multiple * proportion - reserve);
    }
    private static double NaturalCat(Context c)
    {
        // Exactly one natural-cat row is accepted; several peril rows are rejected rather than
        // added.
        var rows = c.Run.BermudaCatastrophes.Where(x => Eq(x.Type, "Natural")).ToArray(); if (rows.Length != 1) throw new InvalidOperationException("Provide exactly one entity-level annual-aggregate 99% TVaR natural CAT result; do not add standalone peril PMLs.");
        var x = rows[0]; RequireSource(x.Source, x.Id);
        var gross = Required(x.GrossPml, $"{x.Id} GrossPml", true); var net = Required(x.NetPml, $"{x.Id} NetPml", true); if (net > gross) throw new InvalidOperationException("Natural CAT NetPml exceeds GrossPml; reconcile reinsurance / reinstatement treatment.");
        var collateral = Required(x.Collateral, $"{x.Id} Collateral", true);
        var imputed = Required(x.PropertyCatPremium, $"{x.Id} PropertyCatPremium", true) + Required(x.OtherCatAal, $"{x.Id} OtherCatAal", true) / .4;
        // Credit stress is 10% of reinsurance recoverable beyond 98% of collateral. Gross 100, net
        // 60, collateral 20, premium 5 and AAL 2 give imputed 5 + 2/.4 = 10, stressed .10*(40 -
        // 19.6) = 2.04, and charge 60 - 10 + 2.04 = 52.04.
        var stressed = .10 * Math.Max(0, gross - net - .98 * collateral);
        var factor = c.Fx(x.Currency); var v = Math.Max(0, net - imputed + stressed) * factor;
        c.Detail("Natural catastrophe", x.Id, net * factor, 0, v, v, $"Imputed CAT premium {imputed * factor:R}; stressed reinsurance credit {stressed * factor:R}; collateral haircut 2%.");
        return v;
    }
    private static PcValues NonLife(Context c)
    {
        // Both the exposure rows and the factor table must be non-empty with unique normalized
        // keys, so the dictionary below cannot receive a duplicate key.
        var exposures = c.Run.BermudaNonLifeExposures; if (exposures.Count == 0) throw new InvalidOperationException("Non-life scope Included requires LoB exposure rows."); Context.ValidateIdentity(exposures.Select(x => x.Id));
        var factorRows = c.Run.BermudaNonLifeFactors; if (factorRows.Count == 0) throw new InvalidOperationException("Explicit versioned P&C factor table is required."); Context.ValidateIdentity(factorRows.Select(x => x.LineOfBusiness));
        var factors = factorRows.ToDictionary(x => Norm(x.LineOfBusiness));
        // Lines are sorted by normalized name, so the arrays and the correlation matrix share one
        // fixed order.
        var lines = exposures.GroupBy(x => Norm(x.LineOfBusiness)).OrderBy(g => g.Key).ToArray(); var prem = new double[lines.Length]; var baseFactor = new double[lines.Length]; var rb = new double[lines.Length]; double effectiveNonCat = 0; var keys = new string[lines.Length];
        for (var i = 0; i < lines.Length; i++)
        {
            var g = lines[i]; if (!factors.TryGetValue(g.Key, out var sets)) throw new InvalidOperationException($"No P&C factors for {g.Key}."); RequireSource(sets.Source, sets.LineOfBusiness);
            // Factors must be decimals in [0,1]; a percentage such as 25 is rejected.
            foreach (var x in new[] { sets.PremiumFactor, sets.FutureExistingFactor, sets.FutureFutureFactor, sets.ReserveFactor }) if (!double.IsFinite(x) || x < 0 || x > 1) throw new InvalidOperationException("Invalid P&C factor for " + g.Key + "; use decimal factors.");
            foreach (var x in g) RequireSource(x.Source, x.Id);
            double s(Func<BermudaNonLifeExposureInput, double?> get, string name) => g.Sum(x => Required(get(x), $"{x.Id} {name}", true) * c.Fx(x.Currency));
            // Base premium is the larger of written and next-year earned premium, each summed
            // across the line in reporting currency.
            var base_ = Math.Max(s(x => x.NetWrittenPremium, "NetWrittenPremium"), s(x => x.NextYearNetEarnedPremium, "NextYearNetEarnedPremium"));
            var existing = s(x => x.FuturePremiumExisting, "FuturePremiumExisting"); var future = s(x => x.FuturePremiumFuture, "FuturePremiumFuture");
            var loss = s(x => x.NetLossExpenseProvision, "NetLossExpenseProvision");
            var geo = g.Select(x => x.UseGeographicDiversification).Distinct().ToArray(); if (geo.Length != 1) throw new InvalidOperationException($"{g.Key}: inconsistent geographic option.");
            // User may enter the already-cell-validated scalar per line; governed interpretation of conflicting Schedule IIIA/IVE formulas remains user-reviewed.
            double effective(Func<BermudaNonLifeExposureInput, double?> get)
            {
                // Without geographic diversification the scalar is 1. With it, all rows of the
                // line must carry one identical scalar between .75 and 1.
                if (!geo[0]) return 1;
                var v = g.Select(x => Required(get(x), $"{x.Id} geographic scalar", true)).Distinct().ToArray(); if (v.Length != 1 || v[0] < .75 || v[0] > 1) throw new InvalidOperationException($"{g.Key}: a single validated Schedule IIIA/IVE geographic scalar in [.75,1] is required per LoB. No automatic interpretation of conflicting source formulas."); return v[0];
            }
            var premiumDiv = effective(x => x.GeographicPremiumScalar); var reserveDiv = effective(x => x.GeographicReserveScalar);
            // Property-catastrophe lines add to the premium charge but contribute nothing to the
            // base-factor vector or to effectiveNonCat.
            prem[i] = ((base_ * sets.PremiumFactor + existing * sets.FutureExistingFactor + future * sets.FutureFutureFactor) * premiumDiv); baseFactor[i] = sets.PropertyCatastrophe ? 0 : base_ * sets.PremiumFactor * premiumDiv;
            rb[i] = loss * sets.ReserveFactor * reserveDiv;
            if (!sets.PropertyCatastrophe) effectiveNonCat += base_;
            keys[i] = Norm(sets.CorrelationGroup); if (keys[i].Length == 0) throw new InvalidOperationException($"{g.Key}: missing correlation key.");
            c.Detail("Premium before cat adjustment", g.Key, base_ + existing + future, 0, prem[i], prem[i], $"Base max at LoB (not zone/policy) {base_:R}; future existing {existing:R}, future new {future:R}; geographic scalar {premiumDiv:R}.");
            c.Detail("Reserve", g.Key, loss, sets.ReserveFactor * reserveDiv, rb[i], rb[i], "EBS net loss/expense provision; not premium provision or ALVIRIO volume measure.");
        }
        // Two lines sharing a correlation group would make the matrix singular-looking and
        // ambiguous, so each line needs its own group.
        if (keys.Distinct().Count() != keys.Length) throw new InvalidOperationException("Each active P&C LoB needs a distinct correlation key.");
        var matrix = BuildMatrix(keys, c.Run.BermudaNonLifeCorrelations, false); var reserveMatrix = BuildMatrix(keys, c.Run.BermudaNonLifeCorrelations, true);
        // BaseFactor is the correlated base premium charge per unit of non-property-cat base
        // premium, and it is zero when that base is zero.
        return new PcValues(Quadratic(prem, matrix), effectiveNonCat > 0 ? Quadratic(baseFactor, matrix) / effectiveNonCat : 0, Quadratic(rb, reserveMatrix));
    }
    private static double[,] BuildMatrix(string[] keys, List<BermudaNonLifeCorrelationInput> rows, bool reserve)
    {
        var defined = new Dictionary<(string A, string B), double>();
        foreach (var row in rows)
        {
            var left = Norm(row.Group1); var right = Norm(row.Group2);
            // Pairs are stored in ordinal order, so A-B and B-A collide and are rejected as
            // duplicates.
            var key = string.CompareOrdinal(left, right) <= 0 ? (left, right) : (right, left);
            var correlation = reserve ? row.ReserveCorrelation : row.PremiumCorrelation;
            if (!double.IsFinite(correlation) || correlation < -1 || correlation > 1) throw new InvalidOperationException("P&C correlations must be finite and in [-1,1].");
            if (!defined.TryAdd(key, correlation)) throw new InvalidOperationException($"Duplicate/symmetric duplicate P&C correlation {key}.");
        }
        var n = keys.Length; var m = new double[n, n];
        for (var i = 0; i < n; i++) for (var j = 0; j < n; j++)
        {
            var pair = string.CompareOrdinal(keys[i], keys[j]) <= 0 ? (keys[i], keys[j]) : (keys[j], keys[i]);
            // Every pair, diagonal included, must be given explicitly; a missing pair fails
            // instead of defaulting to zero.
            if (!defined.TryGetValue(pair, out var value)) throw new InvalidOperationException($"Missing P&C correlation {pair}; blanks are not zero.");
            m[i, j] = value;
            if (i == j && Math.Abs(value - 1) > 1e-12) throw new InvalidOperationException("P&C correlation diagonal must be 1.");
        }
        var c = new double[n,n];
        // A Cholesky factorisation with small tolerances serves only to prove the matrix positive
        // semidefinite. A zero pivot is accepted when the remaining entry is also zero. The factor
        // c is discarded, and m is returned.
        for(var i=0;i<n;i++)for(var j=0;j<=i;j++){var sum=m[i,j];for(var k=0;k<j;k++)sum-=c[i,k]*c[j,k];if(i==j){if(sum<-1e-10)throw new InvalidOperationException("P&C correlation matrix is not positive semidefinite.");c[i,j]=Math.Sqrt(Math.Max(0,sum));}
            else if(c[j,j]>1e-10)c[i,j]=sum/c[j,j]; else if(Math.Abs(sum)>1e-10)throw new InvalidOperationException("P&C correlation matrix is not positive semidefinite.");}
        return m;
    }
    /// <summary>
    /// Returns the square root of the correlated sum of products. Values 3 and 4 give 5 at
    /// correlation 0 and 7 at correlation 1. A small negative sum from rounding is clamped, but a
    /// sum below -1e-8 or a non-finite one throws.
    /// </summary>
    public static double Quadratic(IReadOnlyList<double> values, double[,] correlation)
    {
        if (correlation.GetLength(0) != values.Count || correlation.GetLength(1) != values.Count) throw new ArgumentException("Correlation dimensions do not match charges.");
        double sum = 0; for (var i = 0; i < values.Count; i++) for (var j = 0; j < values.Count; j++) sum += values[i] * values[j] * correlation[i, j];
        if (!double.IsFinite(sum) || sum < -1e-08) throw new InvalidOperationException("Invalid correlated capital result.");
        return Math.Sqrt(Math.Max(0, sum));
    }
    private static (double, double) Pair(double value) => (value, value);
    /// <summary>
    /// Re-raises the shared P&amp;C error so that each dependent module records its own note; a
    /// null result without an error means NonLife never ran.
    /// </summary>
    private static double Sel(Context c, Exception? err, PcValues? values, Func<PcValues, double> sel)
    {
        if (err != null) throw new InvalidOperationException(err.Message, err);
        if (values == null) throw new InvalidOperationException("No P&C exposure calculation.");
        return sel(values);
    }
    /// <summary>
    /// Null becomes an empty string, and comparison ignores surrounding spaces and case.
    /// </summary>
    private static string Norm(string? s) => (s ?? "").Trim().ToUpperInvariant(); private static bool Eq(string? a,string? b)=>Norm(a)==Norm(b);
    /// <summary>
    /// Rejects null, NaN and infinities, and negatives when nonnegative is set; otherwise returns
    /// the value unwrapped.
    /// </summary>
    private static double Required(double? value, string label, bool nonnegative = false) { if (value is not { } v || !double.IsFinite(v) || (nonnegative && v < 0)) throw new InvalidOperationException(label + " is missing, non-finite or has an invalid sign."); return v; }
    private static void RequireSource(string? source, string id) { if (string.IsNullOrWhiteSpace(source)) throw new InvalidOperationException(id + ": Source / evidence is required."); }
    /// <summary>
    /// Only these exception types are turned into module notes; any other exception escapes
    /// Calculate.
    /// </summary>
    private static bool IsInputError(Exception ex) => ex is InvalidOperationException or ArgumentException or OverflowException;
    private sealed class Context
    {
        public RunModel Run { get; }
        public BermudaInsuranceSettingsInput Settings => Run.BermudaInsuranceSettings;
        public BermudaCurveContext Curves { get; }
        public BermudaInsuranceCalculationResult Result { get; } = new();
        /// <summary>
        /// Cache of FX rates keyed by the normalized from and to currencies.
        /// </summary>
        private readonly Dictionary<(string, string), double> _fx = new();
        private readonly Dictionary<string, BermudaInsuranceChargeResult> _charges = new();
        private HashSet<string> _cashflowGroups = new();
        /// <summary>
        /// Discounted cashflow sums per group and scenario, loaded on the first Bels call and
        /// reused afterwards.
        /// </summary>
        private Dictionary<(string GroupId, string Scenario), (string Currency, double Guaranteed, double FutureDiscretionary)>? _pv;
        public Context(RunModel run, BermudaCurveContext curves) { Run = run; Curves = curves; }
        public double Fx(string? from, string? to = null)
        {
            // The target defaults to the run's reporting currency; rates must be finite and
            // positive before they are cached.
            var key = (Norm(from), Norm(to ?? Run.ReportingCurrency));
            if (_fx.TryGetValue(key, out var value)) return value;
            value = FxConverter.Rate(Run, key.Item1, key.Item2);
            if (!double.IsFinite(value) || value <= 0) throw new InvalidOperationException($"Invalid FX rate {key}.");
            return _fx[key] = value;
        }
        public static void ValidateIdentity(IEnumerable<string?> ids)
        {
            var seen = new HashSet<string>();
            // A blank id or a repeat after normalization throws, so "a1" and " A1 " count as the
            // same key.
            foreach (var id in ids) if (Norm(id).Length == 0 || !seen.Add(Norm(id))) throw new InvalidOperationException("Blank / duplicate input key '" + id + "'.");
        }
        public void Add(string module, BermudaInsuranceScope scope, bool hasRows, Func<(double Gross, double Net)> calculate, string basis)
        {
            // The result is registered before the try block, so a failing module is still listed.
            // A duplicate module name makes Dictionary.Add throw outside the try and escape
            // Calculate.
            var result = new BermudaInsuranceChargeResult { Module = module, Basis = basis }; _charges.Add(module, result); Result.Charges.Add(result);
            try
            {
                if (!Enum.IsDefined(scope)) throw new InvalidOperationException("Unknown insurance scope.");
                if (scope == BermudaInsuranceScope.NotApplicable)
                {
                    if (hasRows) throw new InvalidOperationException("Scope NotApplicable conflicts with populated inputs.");
                    result.GrossCharge = 0; result.NetCharge = 0; result.Status = "Not applicable"; return;
                }
                if (scope == BermudaInsuranceScope.Unknown) throw new InvalidOperationException("Scope is Unknown; explicitly choose Included or NotApplicable.");
                // Every LifeKeys module except Variable annuity needs at least one life exposure
                // once it is in scope.
                if (BermudaInsuranceEngine.LifeKeys.Contains(module) && module != "Variable annuity" && Run.BermudaLifeExposures.Count == 0)
                    throw new InvalidOperationException("Life scope Included requires an exposure schedule.");
                // Negative or non-finite module capital becomes a module failure instead of a
                // stored value.
                var value = calculate(); if (!double.IsFinite(value.Gross) || !double.IsFinite(value.Net) || value.Gross < 0 || value.Net < 0) throw new InvalidOperationException("Non-finite or negative module capital.");
                result.GrossCharge = value.Gross; result.NetCharge = value.Net; result.Status = "Calculated";
            }
            catch (Exception ex) when (IsInputError(ex)) { result.Note = ex.Message; Result.Issues.Add($"{module}: {ex.Message}"); }
        }
        public (double Gross, double Net) Value(string module)
        {
            var result = _charges[module];
            // A module that failed, or has not run yet, has no charge; reading it throws an input
            // error, which marks the dependent module as failed.
            if (!result.GrossCharge.HasValue || !result.NetCharge.HasValue) throw new InvalidOperationException("Required module '" + module + "' is unavailable.");
            return (result.GrossCharge.Value, result.NetCharge.Value);
        }
        /// <summary>
        /// Aggregates are always in scope; their inputs' own scopes decide the values, because
        /// not-applicable modules contribute zero.
        /// </summary>
        public void Aggregate(string module, string[] keys, double[,] matrix, string basis) => Add(module, BermudaInsuranceScope.Included, false, () =>
        {
            var values = keys.Select(Value).ToArray(); return (Quadratic(values.Select(x => x.Gross).ToArray(), matrix), Quadratic(values.Select(x => x.Net).ToArray(), matrix));
        }, basis);
        public void Detail(string module, string id, double exposure, double factor, double gross, double net, string note) => Result.Details.Add(new BermudaInsuranceDetailResult { Module = module, InputId = id, Exposure = exposure, Factor = factor, GrossCharge = gross, NetCharge = net, Note = note });
        public (double Before, double After, double Net) Bels(BermudaInsuranceShockInput x)
        {
            if (_pv == null)
            {
                var loaded = new Dictionary<(string GroupId, string Scenario), (string Currency, double Guaranteed, double FutureDiscretionary)>();
                foreach (var group in Run.BermudaInsuranceCashflows.GroupBy(q => (GroupId: Norm(q.GroupId), Scenario: Norm(q.Scenario))))
                {
                    var currencies = group.Select(r => Norm(r.Currency)).Distinct().ToArray(); if (currencies.Length != 1) throw new InvalidOperationException("A BMA cashflow group/scenario must have one currency.");
                    // A cashflow scenario must be BASE or the name of a defined shock scenario,
                    // compared after upper-casing, and a group id is required.
                    if (group.Key.GroupId.Length == 0 || (group.Key.Scenario != "BASE" && (!Enum.TryParse<BermudaShockScenario>(group.Key.Scenario, true, out var validScenario) || !Enum.IsDefined(validScenario)))) throw new InvalidOperationException("Invalid BMA cashflow group / scenario.");
                    // Both the guaranteed and the discretionary cashflows are discounted on the
                    // Base curve at each row's time. Guaranteed flows may be negative;
                    // discretionary flows may not.
                    double g = 0, d = 0; foreach (var r in group) { var df = Curves.DiscountFactor(r.Currency, "Base", r.TimeYears); g += Required(r.GuaranteedNetCashflow, "GuaranteedNetCashflow") * df; d += Required(r.FutureDiscretionaryBenefits, "FutureDiscretionaryBenefits", true) * df; }
                    loaded.Add(group.Key, (currencies[0], g, d));
                }
                _cashflowGroups = loaded.Keys.Select(k => k.GroupId).ToHashSet(); _pv = loaded;
            }
            var key = Norm(x.GroupId);
            if (_cashflowGroups.Contains(key))
            {
                // A group that has cashflows cannot also supply direct BEL values.
                if (x.BelBefore.HasValue || x.BelAfterGross.HasValue || x.BelAfterNet.HasValue) throw new InvalidOperationException(x.Id + ": use cashflows OR direct BELs, not both.");
                if (!_pv.TryGetValue((key, "BASE"), out var b) || !_pv.TryGetValue((key, Norm(x.Scenario.ToString())), out var scenario)) throw new InvalidOperationException(x.Id + ": missing Base / stressed BMA cashflow set.");
                if (b.Currency != Norm(x.Currency) || scenario.Currency != b.Currency) throw new InvalidOperationException(x.Id + ": cashflow currency mismatch.");
                // Before is the base guaranteed plus base discretionary value. Gross-after
                // stresses only the guaranteed part and keeps the base discretionary value.
                // Net-after stresses both, which lets discretionary benefits absorb part of the
                // shock.
                return (b.Guaranteed + b.FutureDiscretionary, scenario.Guaranteed + b.FutureDiscretionary, scenario.Guaranteed + scenario.FutureDiscretionary);
            }
            // Groups without cashflows must supply all three BELs directly; signs are not
            // restricted.
            return (Required(x.BelBefore, $"{x.Id} BelBefore"), Required(x.BelAfterGross, $"{x.Id} BelAfterGross"), Required(x.BelAfterNet, $"{x.Id} BelAfterNet"));
        }
    }
    /// <summary>
    /// The order must match the rows of OldCorrelation; the first six entries also match the first
    /// six rows of NewCorrelation.
    /// </summary>
    private static readonly string[] LifeKeys = { "Mortality", "Stop loss", "Riders", "Morbidity / disability", "Longevity", "Variable annuity", "Other insurance (2019)" };
    private sealed record PcValues(double Premium, double BaseFactor, double Reserve);
    /// <summary>
    /// Seven-by-seven matrix in LifeKeys order, with Other insurance last.
    /// </summary>
    private static readonly double[,] OldCorrelation = { { 1, .75, .75, .25, -.5, 0, .125 }, { .75, 1, .75, 0, -.5, 0, .25 }, { .75, .75, 1, 0, -.5, 0, .25 }, { .25, 0, 0, 1, 0, 0, .25 }, { -.5, -.5, -.5, 0, 1, 0, .25 }, { 0, 0, 0, 0, 0, 1, .25 }, { .125, .25, .25, .25, .25, .25, 1 } };
    /// <summary>
    /// Eight-by-eight matrix in the 2024 aggregate order, ending with Lapse and Expense.
    /// </summary>
    private static readonly double[,] NewCorrelation = { { 1, .75, .75, .25, -.5, 0, 0, .25 }, { .75, 1, .75, 0, -.5, 0, 0, .5 }, { .75, .75, 1, 0, -.5, 0, 0, .5 }, { .25, 0, 0, 1, 0, 0, 0, .5 }, { -.5, -.5, -.5, 0, 1, 0, .25, .25 }, { 0, 0, 0, 0, 0, 1, 0, .5 }, { 0, 0, 0, 0, .25, 0, 1, .5 }, { .25, .5, .5, .5, .25, .5, .5, 1 } };
    /// <summary>
    /// Rows are in the order premium, reserve, catastrophe.
    /// </summary>
    private static readonly double[,] PcCorrelation = { { 1d, .25, .125 }, { .25, 1d, 0 }, { .125, 0, 1d } };
}
