/*
 * Builds the cash-flow schedules that the solvency engine values for assets and liabilities, and
 * works out the risk-margin and operational-risk figures. Each asset is routed to one specialised
 * engine or to the generic CashflowGenerator. The routing uses type checks taken in a fixed order,
 * so an asset that matches several checks takes the first branch. Items with an explicit cash-flow
 * source read their rows from run.Cashflows instead, matched by owner, scenario and key-rate
 * bucket, and fall back to Base rows when none match. The shock and revaluation paths either
 * re-project the schedule under a rate shift or hand back the unchanged schedule, so that only the
 * discount curve moves. The risk margin projects SCR run-off year by year with tapers and discount
 * factors. All inputs come from the RunModel and the CurveSet.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Picks the order of branches checked, and so which engine re-projects an asset under a
    /// parallel shift. Each lambda ignores its time argument, so the shift is flat across
    /// maturities. solvedSpread reaches only the structured optional engine.
    /// </summary>
    internal static List<Cashflow> AnalyticsShockCashflows(RunModel run, AssetInput asset, CurveSet curves, List<Cashflow> baseCashflows, double solvedSpread, double shift)
    {
        // Once a starting SCR pipeline operates on the explicit schedule, interest-rate shifts
        // move the discount curve under fixed cash flows.
        if (UsesExplicitCashflows(asset.ValuationCashflowSource))
        {
            // Returns the caller's baseCashflows list itself rather than a new list, so only the
            // discount curve reflects the shift.
            return baseCashflows;
        }

        if (SecuritisationValuation.IsSecuritisation(asset))
        {
            // Keeps only detail rows whose total exceeds 1e-12 in magnitude, so periods that pay
            // nothing are dropped. Each kept row is collapsed to a time and total pair.
            return SecuritisationValuation.Project(run, asset, curves, CurveScenario.Base, _ => shift)
                .InvestedCashflows
                .Where(x => Math.Abs(x.TotalCashflow) > 1e-12)
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
                .ToList();
        }

        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset))
        {
            return StructuredOptionalFixedIncomeEngine.Cashflows(run, asset, curves, CurveScenario.Base, solvedSpread, _ => shift);
        }

        if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset))
        {
            return DirectLoanMortgageEngine.Cashflows(run, asset, curves, CurveScenario.Base, _ => shift);
        }

        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
        {
            return AlternativeInvestmentEngine.Cashflows(run, asset, curves, CurveScenario.Base, _ => shift);
        }

        if (NominalGiltEngine.IsNominalGovernmentBond(asset) ||
            InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
        {
            // Dedicated gilt cashflows carry their own fixed/index-linked schedule adjustments;
            // their pricing curve shifts, not the schedule.
            return baseCashflows;
        }

        if (ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset))
        {
            // Exact-date schedules are treated like the gilts: the schedule is fixed and the shift
            // applies through discounting alone.
            return baseCashflows;
        }

        // The generic generator re-projects floating or curve-dependent coupons under the same
        // constant shift.
        return CashflowGenerator.AssetCashflows(asset, curves, run.Regime, CurveScenario.Base, _ => shift, run.ValuationDate);
    }

    /// <summary>
    /// Checks Generated before Explicit. Any mode neither helper recognises throws, so every
    /// resolve path fails at once on an unrecognised source instead of silently choosing one.
    /// </summary>
    internal static bool UsesExplicitCashflows(string? mode)
    {
        if (CashflowSpecificationTypes.IsGenerated(mode))
        {
            return false;
        }

        if (CashflowSpecificationTypes.IsExplicit(mode))
        {
            return true;
        }

        throw new InvalidDataException($"Unknown valuation cashflow source '{mode}'. Expected 'Generated' or 'Explicit schedule'.");
    }

    /// <summary>
    /// Resolves one asset schedule for FxVa or SPVA/dynamic revaluation. Explicit mode returns a
    /// date-accurate schedule prepared by the cashflow builder; generated mode retains the native
    /// asset schedule and applies the current revaluation dates/rates.
    /// </summary>
    internal static List<Cashflow> AssetCashflowsForRevaluation(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        double pricingSpread,
        Func<double, double>? interestRateAdjustment = null)
    {
        // Explicit items return their Base rows and ignore both pricingSpread and
        // interestRateAdjustment.
        if (UsesExplicitCashflows(asset.ValuationCashflowSource))
        {
            return ResolveAssetCashflows(run, asset, "Base", string.Empty, curves);
        }

        // Structured optional assets are checked before the null-adjustment test. They are
        // therefore always re-projected with pricingSpread, and may receive a null adjustment.
        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset))
        {
            return StructuredOptionalFixedIncomeEngine.Cashflows(
                run,
                asset,
                curves,
                CurveScenario.Base,
                pricingSpread,
                interestRateAdjustment);
        }

        // Starting SCR interest-rate shifts move the revaluation discount curve under the
        // existing schedule. Without an adjustment the normal asset-specific schedule is used.
        if (interestRateAdjustment is null)
        {
            // The asset is known to be generated here, so this reaches
            // ResolveGeneratedAssetCashflows with scenario Base and no key-rate bucket.
            return ResolveAssetCashflows(run, asset, "Base", string.Empty, curves);
        }

        // The type checks run in a different order from AnalyticsShockCashflows:
        // catastrophe-linked, then direct loan, then securitisation. An asset matching more than
        // one check can be routed differently by the two methods.
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
        {
            return AlternativeInvestmentEngine.Cashflows(run, asset, curves, CurveScenario.Base, interestRateAdjustment);
        }

        if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset))
        {
            return DirectLoanMortgageEngine.Cashflows(run, asset, curves, CurveScenario.Base, interestRateAdjustment);
        }

        if (SecuritisationValuation.IsSecuritisation(asset))
        {
            return SecuritisationValuation.Project(run, asset, curves, CurveScenario.Base, interestRateAdjustment)
                .InvestedCashflows
                .Where(x => Math.Abs(x.TotalCashflow) > 1e-12)
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
                .ToList();
        }

        // Dedicated government-bond engines are the authoritative schedules. Their valuation is
        // scenario-independent; ordinary interest-rate shifts apply only to their discount curve.
        if (NominalGiltEngine.IsNominalGovernmentBond(asset) ||
            InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset) ||
            ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset))
        {
            // Returns the engine's own Base schedule and never passes interestRateAdjustment to
            // it.
            return ResolveAssetCashflows(run, asset, "Base", string.Empty, curves);
        }

        // Remaining assets are re-projected with the caller's time-dependent adjustment.
        return CashflowGenerator.AssetCashflows(asset, curves, run.Regime, CurveScenario.Base, interestRateAdjustment, run.ValuationDate);
    }

    /// <summary>
    /// A single switch on the asset's source decides between explicit input rows and a generated
    /// schedule for the named scenario and bucket.
    /// </summary>
    private static List<Cashflow> ResolveAssetCashflows(RunModel run, AssetInput asset, string scenario, string keyRateBucket, CurveSet curves)
    {
        return UsesExplicitCashflows(asset.ValuationCashflowSource)
            ? ResolveExplicitCashflows(run, "Asset", asset.Id, scenario, keyRateBucket)
            : ResolveGeneratedAssetCashflows(run, asset, scenario, keyRateBucket, curves);
    }

    /// <summary>
    /// Maps scenario names to curve scenarios in each branch. "InterestUp" and "InterestDown"
    /// become Up and Down, compared without case, and every other name becomes Base. Key-rate
    /// buckets are found by name; an empty or unknown name gives a null bucket.
    /// </summary>
    private static List<Cashflow> ResolveGeneratedAssetCashflows(RunModel run, AssetInput asset, string scenario, string keyRateBucket, CurveSet curves)
    {
        if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
        {
            var alternativeScenario = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Up
                : scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Down
                : CurveScenario.Base;
            return AlternativeInvestmentEngine.Cashflows(run, asset, curves, alternativeScenario);
        }

        if (StructuredOptionalFixedIncomeEngine.IsStructuredOptionalFixedIncome(asset))
        {
            var structuredScenario = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Up
                : scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Down
                : CurveScenario.Base;
            var structuredKeyRateBucket = run.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(keyRateBucket, StringComparison.OrdinalIgnoreCase));
            // An extra time-dependent RFR shift comes from ScenarioShift only when the curve
            // scenario is Base, for example a key-rate scenario. For Up and Down the curve
            // scenario alone carries the move. This applies whether or not the asset floats.
            Func<double, double>? structuredAdditionalCurveShift = structuredScenario == CurveScenario.Base
                ? t => ScenarioShift(curves, run.Regime, asset.Currency, CurveType.RFR, scenario, structuredKeyRateBucket, t)
                : null;
            return StructuredOptionalFixedIncomeEngine.Cashflows(
                run,
                asset,
                curves,
                structuredScenario,
                asset.ValuationSpread,
                structuredAdditionalCurveShift);
        }

        if (DirectLoanMortgageEngine.IsDirectLoanMortgage(asset))
        {
            var loanScenario = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Up
                : scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Down
                : CurveScenario.Base;
            var loanKeyRateBucket = run.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(keyRateBucket, StringComparison.OrdinalIgnoreCase));
            // Unlike the structured branch, loans get the extra shift only when they are floating.
            // Fixed loans in non-interest scenarios keep the Base projection.
            Func<double, double>? loanAdditionalCurveShift = loanScenario == CurveScenario.Base && asset.IsFloating
                ? t => ScenarioShift(curves, run.Regime, asset.Currency, CurveType.RFR, scenario, loanKeyRateBucket, t)
                : null;
            return DirectLoanMortgageEngine.Cashflows(
                run,
                asset,
                curves,
                loanScenario,
                loanAdditionalCurveShift);
        }

        if (SecuritisationValuation.IsSecuritisation(asset))
        {
            var curveScenario = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Up
                : scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Down
                : CurveScenario.Base;
            // Securitisations receive only the mapped curve scenario. The key-rate bucket is not
            // used.
            return SecuritisationValuation.Cashflows(run, asset, curves, curveScenario);
        }

        if (NominalGiltEngine.IsNominalGovernmentBond(asset))
        {
            // Nominal gilts produce the same schedule for every scenario, because neither the
            // scenario nor the curves are passed in.
            return new NominalGiltEngine(run.ValuationDate).Generate(asset)
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
                .ToList();
        }

        if (InflationLinkedGiltEngine.IsInflationLinkedGovernmentBond(asset))
        {
            // Inflation-linked gilts receive the raw scenario name, so the index projection can
            // differ by scenario.
            return new InflationLinkedGiltEngine(run).Generate(asset, scenario)
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
                .ToList();
        }

        if (ExactDateFixedIncomeScheduleEngine.CanUseAsGeneratedCashflowSchedule(asset))
        {
            // Exact-date schedules depend only on the asset and the valuation date, so every
            // scenario yields the same list.
            return ExactDateFixedIncomeScheduleEngine.GenerateAssetCashflowDetails(asset, run.ValuationDate)
                .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
                .ToList();
        }

        var curveScenarioNonExplicit = scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Up
            : scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? CurveScenario.Down
            : CurveScenario.Base;
        var nonExplicitKeyRateBucket = run.KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(keyRateBucket, StringComparison.OrdinalIgnoreCase));
        // This follows the same rule as loans: the additional scenario shift is built only for
        // floating assets in the Base curve scenario.
        Func<double, double>? nonExplicitAdditionalCurveShift = curveScenarioNonExplicit == CurveScenario.Base && asset.IsFloating
            ? t => ScenarioShift(curves, run.Regime, asset.Currency, CurveType.RFR, scenario, nonExplicitKeyRateBucket, t)
            : null;

        return CashflowGenerator.AssetCashflows(
            asset,
            curves,
            run.Regime,
            curveScenarioNonExplicit,
            nonExplicitAdditionalCurveShift,
            run.ValuationDate);
    }

    /// <summary>
    /// Public entry point that validates both arguments before resolving the Base liability
    /// schedule.
    /// </summary>
    public static IReadOnlyList<Cashflow> BaseLiabilityValuationCashflows(RunModel run, LiabilityInput liability)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(liability);
        return BaseLiabilityCashflows(run, liability);
    }

    internal static List<Cashflow> BaseLiabilityCashflows(RunModel run, LiabilityInput liability)
    {
        return ResolveLiabilityCashflows(run, liability, "Base", string.Empty);
    }

    /// <summary>
    /// Generated liabilities ignore keyRateBucket. The scenario name is translated by
    /// LiabilityCashflowBasis.ScenarioOf.
    /// </summary>
    private static List<Cashflow> ResolveLiabilityCashflows(RunModel run, LiabilityInput liability, string scenario, string keyRateBucket = "")
    {
        return UsesExplicitCashflows(liability.ValuationCashflowSource)
            ? ResolveExplicitCashflows(run, "Liability", liability.Id, scenario, keyRateBucket)
            : LiabilityCashflowBasis.Resolve(run, liability, LiabilityCashflowBasis.ScenarioOf(scenario)).Cashflows;
    }

    /// <summary>
    /// Matches owner type, owner id and scenario without regard to case. A blank keyRateBucket
    /// accepts rows from every bucket.
    /// </summary>
    private static List<Cashflow> ResolveExplicitCashflows(RunModel run, string ownerType, string ownerId, string scenario, string keyRateBucket)
    {
        var source = run.Cashflows
            .Where(x => x.OwnerType.Equals(ownerType, StringComparison.OrdinalIgnoreCase)
                        && x.OwnerId.Equals(ownerId, StringComparison.OrdinalIgnoreCase)
                        && x.Scenario.Equals(scenario, StringComparison.OrdinalIgnoreCase)
                        && (string.IsNullOrWhiteSpace(keyRateBucket) || x.KeyRateBucket.Equals(keyRateBucket, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // If a non-Base scenario has no rows, all Base rows for the owner are used and the bucket
        // filter is dropped. For example, "InterestUp" with bucket "10Y" and no matching rows
        // takes every Base row. When Base itself has no rows the result is an empty list.
        if (source.Count == 0 && !scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
        {
            source = run.Cashflows
                .Where(x => x.OwnerType.Equals(ownerType, StringComparison.OrdinalIgnoreCase)
                            && x.OwnerId.Equals(ownerId, StringComparison.OrdinalIgnoreCase)
                            && x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Converts each row to a year fraction and sorts ascending. OrderBy is stable, so rows at
        // equal times keep their input order.
        return source
            .Select(x => new Cashflow(ResolveTimeYears(run.ValuationDate, x), x.Amount))
            .Where(x => x.TimeYears >= 0)
            .OrderBy(x => x.TimeYears)
            .ToList();
    }

    /// <summary>
    /// A positive TimeYears takes precedence over PaymentDate. Otherwise the day difference is
    /// divided by 365.25, so 730.5 days gives 2.0. Past dates are floored to 0, and a row with
    /// neither value is placed at time 0.
    /// </summary>
    internal static double ResolveTimeYears(DateTime valuationDate, ExplicitCashflowInput input)
    {
        if (input.TimeYears > 0)
        {
            return input.TimeYears;
        }

        if (input.PaymentDate.HasValue)
        {
            return Math.Max(0d, (input.PaymentDate.Value.Date - valuationDate.Date).TotalDays / 365.25);
        }

        return 0d;
    }

    /// <summary>
    /// Cost-of-capital rate, taper parameters and run-off rates default per regime unless supplied
    /// as scalars. A supplied projection horizon is rounded and floored at 0; without one the
    /// default is 100 years.
    /// </summary>
    private static RiskMarginInvestigation CalculateRiskMargin(RunModel run, CurveSet curves, CalculationSummary? calculated = null, OperationalRiskInvestigation? operational = null)
    {
        var suppliedProjectionYears = SolvencyIiCapitalRules.OptionalScalar(run, "RiskMarginProjectionYears");
        var result = new RiskMarginInvestigation
        {
            CostOfCapitalRate = Scalar(run, "RiskMarginCostOfCapitalRate", run.Regime == Regime.UK ? 0.04 : 0.0475),
            LifeScr0 = Scalar(run, "RiskMarginLifeScr0", 0),
            NonLifeScr0 = Scalar(run, "RiskMarginNonLifeScr0", 0),
            LifeRunoffRate = Scalar(run, "RiskMarginLifeScrRunoffRate", 0.10),
            NonLifeRunoffRate = Scalar(run, "RiskMarginNonLifeScrRunoffRate", 0.20),
            ProjectionYears = suppliedProjectionYears is { } y ? Math.Max(0, (int)Math.Round(y)) : 100,
            ProjectionYearsSupplied = suppliedProjectionYears.HasValue
        };

        // When a calculated SCR is requested and both inputs are given, the reference SCR replaces
        // the supplied starting SCRs. It is split by life share: Scr 1000 with LifeShare 0.6 gives
        // 600 life and 400 non-life.
        if (calculated is not null && operational is not null && SolvencyIiCapitalRules.RiskMarginUsesCalculatedScr(run))
        {
            var reference = SolvencyIiCapitalRules.ReferenceUndertakingScr(run, calculated, operational);
            result.UsesCalculatedScr = true;
            result.ReferenceCounterpartyShare = reference.CounterpartyShare;
            result.ReferenceCounterpartyScr = reference.Counterparty;
            result.ReferenceLifeScr = reference.Life;
            result.ReferenceHealthScr = reference.Health;
            result.ReferenceNonLifeScr = reference.NonLife;
            result.ReferenceBasicScr = reference.BasicScr;
            result.ReferenceOperationalBase = reference.OperationalBase;
            result.ReferenceUnitLinkedAddOn = reference.UnitLinkedAddOn;
            result.ReferenceOperationalRisk = reference.OperationalRisk;
            result.ReferenceLacTp = reference.LacTp;
            result.ReferenceScr = reference.Scr;
            result.ReferenceLifeShare = reference.LifeShare;
            result.LifeScr0 = reference.Scr * reference.LifeShare;
            result.NonLifeScr0 = reference.Scr * (1 - reference.LifeShare);
        }

        var lifeTaperRate = Scalar(run, "RiskMarginLifeTaperRate", run.Regime == Regime.UK ? 0.90 : 0.96);
        var lifeTaperFloor = Scalar(run, "RiskMarginLifeTaperFloor", run.Regime == Regime.UK ? 0.25 : 0.50);
        var nonLifeTaperRate = Scalar(run, "RiskMarginNonLifeTaperRate", run.Regime == Regime.UK ? 1.00 : 0.96);
        var nonLifeTaperFloor = Scalar(run, "RiskMarginNonLifeTaperFloor", run.Regime == Regime.UK ? 1.00 : 0.50);
        result.LifeTaperRate = lifeTaperRate;
        result.LifeTaperFloor = lifeTaperFloor;
        result.NonLifeTaperRate = nonLifeTaperRate;
        result.NonLifeTaperFloor = nonLifeTaperFloor;
        // Captured after any reference override, so the residual share below is measured against
        // the SCR actually projected.
        var initialScr = result.LifeScr0 + result.NonLifeScr0;

        // The loop includes ProjectionYears itself, so the default horizon yields up to 101 rows.
        // Run-off is geometric, for example 600 × 0.9² = 486 in year 2. The base is clamped at 0,
        // so run-off rates of 1 or more give zero from year 1.
        for (var year = 0; year <= result.ProjectionYears; year++)
        {
            var lifeScr = result.LifeScr0 * Math.Pow(Math.Max(0, 1 - result.LifeRunoffRate), year);
            var nonLifeScr = result.NonLifeScr0 * Math.Pow(Math.Max(0, 1 - result.NonLifeRunoffRate), year);
            // Early stopping applies only when the horizon was not supplied. Once both SCRs vanish
            // after year 0, the horizon is trimmed to the last non-zero year and no zero row is
            // added.
            if (!result.ProjectionYearsSupplied && year > 0 && Math.Abs(lifeScr) + Math.Abs(nonLifeScr) <= 1e-12)
            {
                result.ProjectionYears = year - 1;
                break;
            }
            // Year t is discounted over t + 1 years, so year 0 uses a one-year discount factor.
            var curveTimeYears = Math.Max(1, year + 1);
            var discountRate = curves.Rate(run.Regime, run.ReportingCurrency, CurveType.RFR, CurveScenario.Base, curveTimeYears);
            var upRate = curves.Rate(run.Regime, run.ReportingCurrency, CurveType.RFR, CurveScenario.Up, curveTimeYears);
            var downRate = curves.Rate(run.Regime, run.ReportingCurrency, CurveType.RFR, CurveScenario.Down, curveTimeYears);
            // Each taper is rate^year, floored. For example, 0.96^10 ≈ 0.665 stays above a 0.50
            // floor. The UK non-life defaults of rate 1 and floor 1 leave non-life SCR untapered.
            var lifeTaper = Math.Max(lifeTaperFloor, Math.Pow(lifeTaperRate, year));
            var nonLifeTaper = Math.Max(nonLifeTaperFloor, Math.Pow(nonLifeTaperRate, year));
            var df = DiscountFactor(discountRate, curveTimeYears);
            var upDf = DiscountFactor(upRate, curveTimeYears);
            var downDf = DiscountFactor(downRate, curveTimeYears);
            // Base contributions are split into life and non-life. Up and Down contributions use
            // the combined tapered SCR discounted on the shocked curves.
            var tapered = lifeScr * lifeTaper + nonLifeScr * nonLifeTaper;
            result.Rows.Add(new RiskMarginRow
            {
                Year = year,
                ProjectedLifeScr = lifeScr,
                ProjectedNonLifeScr = nonLifeScr,
                DiscountRate = discountRate,
                UpDiscountRate = upRate,
                DownDiscountRate = downRate,
                LifeTaper = lifeTaper,
                NonLifeTaper = nonLifeTaper,
                LifeContribution = result.CostOfCapitalRate * lifeScr * lifeTaper * df,
                NonLifeContribution = result.CostOfCapitalRate * nonLifeScr * nonLifeTaper * df,
                UpContribution = result.CostOfCapitalRate * tapered * upDf,
                DownContribution = result.CostOfCapitalRate * tapered * downDf
            });
        }

        // Residual share is the run-off SCR one year past the horizon divided by the initial SCR.
        // With 600 life, 400 non-life, default rates and horizon 2, year 3 gives (437.4 + 204.8) /
        // 1000 = 0.6422. It is 0 when the initial SCR is within 1e-12 of zero.
        var residualYear = result.ProjectionYears + 1;
        result.ResidualScrShareAfterHorizon = Math.Abs(initialScr) <= 1e-12
            ? 0
            : (result.LifeScr0 * Math.Pow(Math.Max(0, 1 - result.LifeRunoffRate), residualYear)
               + result.NonLifeScr0 * Math.Pow(Math.Max(0, 1 - result.NonLifeRunoffRate), residualYear)) / initialScr;
        return result;
    }

    /// <summary>
    /// Takes the first parameter for the run's regime whose name matches without regard to case. It
    /// returns null when none exists, so an absent value can be told apart from a supplied zero.
    /// </summary>
    internal static double? SuppliedScalar(RunModel run, string name)
    {
        return run.ScalarParameters
            .FirstOrDefault(p => p.Regime == run.Regime && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            ?.Value;
    }

    /// <summary>
    /// A supplied LacTp overrides calculatedLacTp even when it is 0. TaxRate, LacTp and LacDt
    /// capacity are floored at 0, and LacDtCapacity falls back to a "LacDt" scalar.
    /// </summary>
    private static OperationalRiskInvestigation CalculateOperationalRisk(RunModel run, double bscr, double calculatedLacTp = 0)
    {
        var result = new OperationalRiskInvestigation
        {
            LifePremiumCurrent = Scalar(run, "LifeEarnedPremiumCurrent", 0),
            LifePremiumPrior = Scalar(run, "LifeEarnedPremiumPrior", 0),
            NonLifePremiumCurrent = Scalar(run, "NonLifeEarnedPremiumCurrent", 0),
            NonLifePremiumPrior = Scalar(run, "NonLifeEarnedPremiumPrior", 0),
            LifeTechnicalProvisions = Scalar(run, "LifeTechnicalProvisions", 0),
            NonLifeTechnicalProvisions = Scalar(run, "NonLifeTechnicalProvisions", 0),
            UnitLinkedAnnualExpenses = Scalar(run, "UnitLinkedAnnualExpenses", 0),
            LacTp = Math.Max(0, SuppliedScalar(run, "LacTp") ?? calculatedLacTp),
            TaxRate = Math.Max(0, Scalar(run, "TaxRate", 0.25)),
            LacDtCapacity = Math.Max(0, Scalar(run, "LacDtCapacity", Scalar(run, "LacDt", 0)))
        };

        var unitEarned = Scalar(run, "UnitLinkedEarnedPremiumCurrent", 0);
        var unitPrior = Scalar(run, "UnitLinkedEarnedPremiumPrior", 0);
        var unitTp = Scalar(run, "UnitLinkedTechnicalProvisions", 0);
        // Takes 4% of current life premium net of unit-linked premium, plus 4% of growth above
        // 120% of the prior year, also net of unit-linked. With current 1000, prior 700 and no
        // unit-linked: 40 + 0.04 × (1000 − 840) = 46.4.
        var lifePremium = 0.04 * Math.Max(0, result.LifePremiumCurrent - unitEarned)
                          + Math.Max(0, 0.04 * (result.LifePremiumCurrent - 1.20 * result.LifePremiumPrior - (unitEarned - 1.20 * unitPrior)));
        // Non-life uses 3% with the same 120% growth test. The current-premium term here is not
        // floored at zero.
        var nonLifePremium = 0.03 * result.NonLifePremiumCurrent
                             + Math.Max(0, 0.03 * (result.NonLifePremiumCurrent - 1.20 * result.NonLifePremiumPrior));
        result.PremiumBasedAmount = lifePremium + nonLifePremium;
        // Life provisions exclude unit-linked provisions and each term is floored at 0 before the
        // factors are applied.
        result.ProvisionBasedAmount = 0.0045 * Math.Max(0, result.LifeTechnicalProvisions - unitTp)
                                      + 0.03 * Math.Max(0, result.NonLifeTechnicalProvisions);
        result.BaseOperationalAmount = Math.Max(result.PremiumBasedAmount, result.ProvisionBasedAmount);
        result.BscrCap = 0.30 * bscr;
        result.UnitLinkedExpenseAddOn = 0.25 * result.UnitLinkedAnnualExpenses;
        // The base amount is capped at 30% of BSCR before the unit-linked expense add-on. With
        // BSCR 100, base 40 and expenses 8, the result is 30 + 2 = 32.
        result.OperationalScr = Math.Min(result.BaseOperationalAmount, result.BscrCap) + result.UnitLinkedExpenseAddOn;
        result.GrossTaxEffect = result.TaxRate * Math.Max(0, bscr + result.OperationalScr - result.LacTp);
        // Deferred-tax absorption is limited by capacity, and also by the recoverability cap when
        // one is supplied. A negative cap is clamped to 0.
        result.LacDt = Math.Min(result.GrossTaxEffect, result.LacDtCapacity);
        var recoverabilityCap = SolvencyIiCapitalRules.OptionalScalar(run, "LacDtRecoverabilityCap");
        if (recoverabilityCap.HasValue)
        {
            result.LacDtRecoverabilityCap = Math.Max(0, recoverabilityCap.Value);
            result.LacDt = Math.Min(result.LacDt, result.LacDtRecoverabilityCap.Value);
        }
        // LacTp is applied first and LacDt takes only what remains, so the total never exceeds
        // BSCR plus operational SCR. With base 130, LacTp 100 and LacDt 50, the applied amounts
        // are 100 and 30.
        var lossAbsorptionBase = Math.Max(0, bscr + result.OperationalScr);
        result.AppliedLacTp = Math.Min(result.LacTp, lossAbsorptionBase);
        result.AppliedLacDt = Math.Min(result.LacDt, Math.Max(0, lossAbsorptionBase - result.AppliedLacTp));
        result.TotalAdjustment = result.AppliedLacTp + result.AppliedLacDt;
        return result;
    }

    /// <summary>
    /// Annual compounding, for example rate 0.03 over 2 years gives 1 / 1.0609 ≈ 0.9426. The base
    /// is clamped at 1e-6 so rates at or below −100% still give a positive power.
    /// </summary>
    private static double DiscountFactor(double rate, double timeYears) => 1d / Math.Pow(Math.Max(1e-6, 1 + rate), timeYears);

    /// <summary>
    /// Computes sqrt(vᵀMv) over the vector's length, so the matrix must be at least that size in
    /// both dimensions. With v = (3, 4) and off-diagonal 0.5, the sum is 9 + 16 + 12 = 37, giving
    /// about 6.08. A negative quadratic form is clamped to 0.
    /// </summary>
    private static double Aggregate(double[] vector, double[,] matrix)
    {
        var value = 0d;
        for (var i = 0; i < vector.Length; i++)
        for (var j = 0; j < vector.Length; j++)
            value += vector[i] * vector[j] * matrix[i, j];
        return Math.Sqrt(Math.Max(0, value));
    }
}
