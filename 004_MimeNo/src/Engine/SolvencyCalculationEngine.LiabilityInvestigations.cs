/*
 * Builds inspection models that explain how single items were valued: one other-liability record,
 * one gross liability, the risk margin, plus sensitivity-run overloads. Both item methods resolve
 * the active scenario and, only for key-rate scenarios, a key-rate bucket. They then work on the
 * run returned by DeepClone (Base) or PrepareScenarioRun (any other scenario), find the item again
 * in that run by case-insensitive Id, and call CalculateCore once so the item's figures come from
 * the same package as the portfolio. The other-liability path appends labelled metric rows for
 * each enabled regime. The liability path has InvestigateLiabilityCore build per-time discounting
 * rows and an SCR breakdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>A solvency calculation engine.</summary>
public sealed partial class SolvencyCalculationEngine
{
    /// <summary>Values one other-liability record with the run's shared valuation code path and returns a typed inspection model.</summary>
    public OtherLiabilityInvestigation InvestigateOtherLiability(RunModel run, OtherLiabilityInput liability)
    {
        // The normalised name drives both the key-rate check and the Base test below, and it is
        // stored on the result, so every later step sees the same spelling.
        string scenario = NormalizeScenario(run, run.ActiveScenario);
        // Outside key-rate scenarios the bucket is the empty string and PrepareScenarioRun
        // receives that empty value.
        string bucket = IsKeyRateScenario(scenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        // Base is matched case-insensitively, so "base" also takes the DeepClone path. Every other
        // scenario goes through PrepareScenarioRun, so the item must be looked up again in
        // scenarioRun rather than used as passed in.
        RunModel scenarioRun = scenario.Equals("Base", StringComparison.OrdinalIgnoreCase) ? DeepClone(run) : PrepareScenarioRun(run, scenario, bucket);
        // SingleOrDefault throws if two records share an Id ignoring case. If none match, the
        // ArgumentException names the Id the caller supplied.
        OtherLiabilityInput prepared = scenarioRun.OtherLiabilities.SingleOrDefault(x => x.Id.Equals(liability.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Other liability '{liability.Id}' is not in the run.");

        // Full shared package; this path is scalar.
        CalculationPackage package = CalculateCore(scenarioRun);

        // The FX rate converts from the record's own currency to the scenario run's reporting
        // currency, so a scenario that moves FX is reflected here.
        OtherLiabilityInvestigation investigation = new(
            new ItemCalculationSnapshot(scenarioRun, package),
            prepared,
            FxConverter.Rate(scenarioRun, prepared.Currency, scenarioRun.ReportingCurrency),
            scenario);
        // Every money row below is labelled with this reporting currency. The MCT duration row is
        // the one exception and uses "years".
        string reporting = scenarioRun.ReportingCurrency;
        // This row is added whatever regimes are switched on, so every investigation has at least
        // one metric.
        investigation.Metrics.Add(new("Shared valuation", "Balance-sheet amount", investigation.BaseCurrencyAmount, reporting,
            "Captured local Amount × reporting FX. This is a liability value, not a capital charge."));
        // Rendering retained earnings or ordinary payables as "zero solvency
        // charge" would make a genuine zero indistinguishable from an
        // uncalculated field, so such rows carry no value.
        if (IsSolvencyIiEnabled(scenarioRun))
        {
            // No package lookup is made for Solvency II. The row is added with a null value
            // whenever the regime is on.
            investigation.Metrics.Add(new("Solvency II", "Standalone other-liability capital", null, reporting,
                "No standalone capital result is exposed for this other-liability record. Its balance-sheet value is not an insurance BEL; no insurance-risk charge is inferred."));
        }

        if (IsInsuranceCapitalStandardEnabled(scenarioRun))
        {
            // ICS follows the same rule as Solvency II: a fixed null-valued row, with no lookup in
            // the package.
            investigation.Metrics.Add(new("ICS", "Standalone other-liability capital", null, reporting,
                "No individual other-liability capital allocation is exposed. Portfolio balance-sheet and currency calculations remain separate; no zero charge is inferred."));
        }

        if (IsBermudaBscrEnabled(scenarioRun))
        {
            // Bermuda rows are picked by the IsOtherLiability flag, while the other regimes below
            // filter on the LiabilityKind text. SingleOrDefault throws if two rows match.
            BermudaLiabilityChargeResult? charge = package.BermudaBscr.Liabilities
                .SingleOrDefault(x => x.IsOtherLiability && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            // When no row matches, one null-valued "Item result" row stands in for all seven
            // detail rows.
            if (charge is null)
            {
                investigation.Metrics.Add(new("Bermuda", "Item result", null, reporting,
                    "No calculated Bermuda row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                // The seven Bermuda values are copied from the package row as calculated. None is
                // recomputed here, so the notes describe the package's results.
                investigation.Metrics.Add(new("Bermuda", "Base liability value", charge.BaseValue, reporting, "Captured Bermuda liability value."));
                investigation.Metrics.Add(new("Bermuda", "Interest-up value", charge.InterestUpValue, reporting, "Scenario revaluation, held fixed; no fitted exposure factor."));
                investigation.Metrics.Add(new("Bermuda", "Interest-down value", charge.InterestDownValue, reporting, "Scenario revaluation, held fixed; no fitted exposure factor."));
                // The loss rows are signed. With the note's rule, Base 100 and Up 95 gives an Up
                // loss of −5, which a later maximum with zero would ignore.
                investigation.Metrics.Add(new("Bermuda", "Interest-up loss", charge.InterestUpLoss, reporting, "Up value minus Base value; signed before the adverse maximum."));
                investigation.Metrics.Add(new("Bermuda", "Interest-down loss", charge.InterestDownLoss, reporting, "Down value minus Base value; signed before the adverse maximum."));
                // Continuing the example, Down 108 gives a Down loss of 8, so the diagnostic the
                // note describes is max(0, −5, 8) = 8.
                investigation.Metrics.Add(new("Bermuda", "Interest / liquidity diagnostic", charge.InterestRateCharge, reporting,
                    "Maximum of zero, Up loss and Down loss. A line diagnostic, not diversified portfolio capital."));
                investigation.Metrics.Add(new("Bermuda", "Gross FX sensitivity", charge.CurrencyCharge, reporting, "Absolute Base value × currency shock. Not the net portfolio currency charge."));
            }
        }

        if (IsLicatEnabled(scenarioRun))
        {
            // LiabilityKind is compared with ==, which is ordinal and case-sensitive, while the Id
            // comparison ignores case.
            LicatLiabilityChargeResult? licat = package.Licat.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            // As with Bermuda, a missing LICAT row becomes a single null-valued row instead of the
            // five detail rows.
            if (licat is null)
            {
                investigation.Metrics.Add(new("LICAT", "Item result", null, reporting,
                    "No calculated LICAT row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("LICAT", "Balance-sheet value", licat.BestEstimate, reporting,
                    "Other liability in the LICAT balance sheet; no insurance risk (LICAT 6)."));
                // The four LICAT scenario changes are added in scenario order 1 to 4: Down,
                // Flattener, Up, Steepener.
                investigation.Metrics.Add(new("LICAT", "Down scenario change", licat.InterestDownChange, reporting,
                    "Change in value in interest rate scenario 1 (Down), LICAT 5.2.4. Blank when it has no contractual cash flows."));
                investigation.Metrics.Add(new("LICAT", "Flattener scenario change", licat.InterestFlattenerChange, reporting,
                    "Change in value in scenario 2 (Flattener)."));
                investigation.Metrics.Add(new("LICAT", "Up scenario change", licat.InterestUpChange, reporting,
                    "Change in value in scenario 3 (Up)."));
                investigation.Metrics.Add(new("LICAT", "Steepener scenario change", licat.InterestSteepenerChange, reporting,
                    "Change in value in scenario 4 (Steepener). The requirement is set on the whole region, not by item."));
            }
        }

        if (IsMctEnabled(scenarioRun))
        {
            // The MCT row is matched the same way as LICAT: the exact kind text plus the Id
            // ignoring case.
            MctLiabilityChargeResult? mct = package.Mct.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (mct is null)
            {
                investigation.Metrics.Add(new("MCT", "Item result", null, reporting,
                    "No calculated MCT row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("MCT", "Balance-sheet value", mct.BestEstimate, reporting,
                    "Other liability in the MCT balance sheet; no insurance risk margin."));
                investigation.Metrics.Add(new("MCT", "Rates up change", mct.InterestUpChange, reporting,
                    "Change in value when rates rise by the MCT shock (MCT 5.1). Blank when it has no contractual cash flows."));
                investigation.Metrics.Add(new("MCT", "Rates down change", mct.InterestDownChange, reporting,
                    "Change in value when rates fall by the MCT shock. The margin is set on the whole balance sheet, not by item."));
                // This row's unit is years, not currency. By the note's formula, Down 104, Up 96,
                // value 100 and shock 0.01 give 8 ÷ 2 = 4 years.
                investigation.Metrics.Add(new("MCT", "Effective duration", mct.EffectiveDuration, "years",
                    "(Down value − Up value) ÷ (2 × value × shock)."));
            }
        }

        if (IsCrossEnabled(scenarioRun))
        {
            // The C-ROSS lookup uses the same kind-and-Id match, and the missing-row case adds one
            // null row.
            CrossLiabilityChargeResult? cross = package.Cross.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (cross is null)
            {
                investigation.Metrics.Add(new("CROSS", "Item result", null, reporting,
                    "No calculated C-ROSS row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("CROSS", "Balance-sheet value", cross.BestEstimate, reporting,
                    "Other liability in the C-ROSS balance sheet; no insurance risk."));
                investigation.Metrics.Add(new("CROSS", "Adverse rising-rate change", cross.InterestUpChange, reporting,
                    "Change in value on the adverse rising-rate discount curve (life insurers, Rule 8). Blank when not revalued."));
                investigation.Metrics.Add(new("CROSS", "Adverse falling-rate change", cross.InterestDownChange, reporting,
                    "Change in value on the adverse falling-rate discount curve. The requirement is set on the net cash flows, not by item."));
            }
        }

        if (IsLagicEnabled(scenarioRun))
        {
            // The LAGIC lookup follows the same pattern. The matched row's Fund is written into
            // the note text.
            LagicLiabilityChargeResult? lagic = package.Lagic.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (lagic is null)
            {
                investigation.Metrics.Add(new("LAGIC", "Item result", null, reporting,
                    "No calculated LAGIC row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("LAGIC", "Balance-sheet value", lagic.BestEstimate, reporting,
                    $"Other liability in {lagic.Fund}; no insurance risk."));
                // For illustration of the note's rule, r = 4% gives max(3%, 4%) × 25% = 1 point up
                // and × 20% = 0.8 point down.
                investigation.Metrics.Add(new("LAGIC", "Real interest rates up change", lagic.RealInterestUpChange, reporting,
                    "Change in value when the nominal and real risk-free rates rise by max(3%, r) × 25% (GPS 114 / LPS 114). Blank when not revalued."));
                investigation.Metrics.Add(new("LAGIC", "Real interest rates down change", lagic.RealInterestDownChange, reporting,
                    "Change in value when they fall by max(3%, r) × 20%. The charge is set on the fund's net change, not by item."));
            }
        }

        if (IsHkRbcEnabled(scenarioRun))
        {
            // The HK RBC row's Part is written into the balance-sheet note, so the note names the
            // part the item belongs to.
            HkRbcLiabilityChargeResult? hk = package.HkRbc.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (hk is null)
            {
                investigation.Metrics.Add(new("HKRBC", "Item result", null, reporting,
                    "No calculated HK RBC row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("HKRBC", "Balance-sheet value", hk.BestEstimate, reporting,
                    $"Other liability in {hk.Part}; no insurance risk."));
                investigation.Metrics.Add(new("HKRBC", "Interest rate up change", hk.InterestUpChange, reporting,
                    "Change in value on the specified risk-free curve with the r.47 upward shocks (at most 200 bp). Blank when not revalued."));
                investigation.Metrics.Add(new("HKRBC", "Interest rate down change", hk.InterestDownChange, reporting,
                    "Change in value with the downward shocks. The interest rate risk is set on the part's net change, not by item."));
            }
        }

        if (IsSgRbcEnabled(scenarioRun))
        {
            // The SG RBC lookup is the same, with InsuranceFund used in the note text.
            SgRbcLiabilityChargeResult? sg = package.SgRbc.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (sg is null)
            {
                investigation.Metrics.Add(new("SGRBC", "Item result", null, reporting,
                    "No calculated SG RBC 2 row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("SGRBC", "Balance-sheet value", sg.BestEstimate, reporting,
                    $"Other liability in {sg.InsuranceFund}; no insurance risk."));
                investigation.Metrics.Add(new("SGRBC", "Interest rate up change", sg.InterestUpChange, reporting,
                    "Change in value with the Table 4E upward adjustments (at most 200 bp). Blank when not revalued."));
                investigation.Metrics.Add(new("SGRBC", "Interest rate down change", sg.InterestDownChange, reporting,
                    "Change in value with the downward adjustments. The interest rate mismatch risk is set on the portfolio's net change, not by item."));
            }
        }

        if (IsSstEnabled(scenarioRun))
        {
            // SST gives two values: a balance-sheet figure and a tail contribution. Its note adds
            // the row's Business line and CoverageNote.
            SstLiabilityResult? sst = package.Sst.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (sst is null)
            {
                investigation.Metrics.Add(new("SST", "Item result", null, reporting,
                    "No calculated SST row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                investigation.Metrics.Add(new("SST", "SST balance-sheet value", sst.SstBestEstimate, reporting,
                    $"Other liability on the SST balance sheet line {sst.Business}; {sst.CoverageNote}"));
                // Per the note, contributions add up to the target capital, so summing this row
                // across items should give the portfolio figure.
                investigation.Metrics.Add(new("SST", "Tail contribution to the target capital", sst.TailContributionTarget, reporting,
                    "Mean change in the risk-bearing capital from this item over the 1% worst simulations, sign flipped (Euler allocation; the contributions sum to the target capital)."));
            }
        }

        if (IsSamEnabled(scenarioRun))
        {
            // The SAM lookup follows the shared kind-and-Id pattern.
            SamLiabilityChargeResult? sam = package.Sam.Liabilities
                .SingleOrDefault(x => x.LiabilityKind == "Other liability" && x.LiabilityId.Equals(prepared.Id, StringComparison.OrdinalIgnoreCase));
            if (sam is null)
            {
                investigation.Metrics.Add(new("SAM", "Item result", null, reporting,
                    "No calculated SAM row in this run (zero amount, excluded or unavailable)."));
            }
            else
            {
                // A non-empty OwnFundsTier selects the subordinated-liability wording. An empty
                // tier gives the ordinary other-liability note.
                investigation.Metrics.Add(new("SAM", "Balance-sheet value", sam.BestEstimate, reporting,
                    sam.OwnFundsTier.Length > 0
                        ? $"Subordinated liability counted as {sam.OwnFundsTier} own funds."
                        : "Other liability; no insurance risk."));
                investigation.Metrics.Add(new("SAM", "Nominal rates up change", sam.NominalUpChange, reporting,
                    "Change in value with the FSI 4.1 upward nominal shocks (at least +1 point). Blank when not revalued."));
                investigation.Metrics.Add(new("SAM", "Nominal rates down change", sam.NominalDownChange, reporting,
                    "Change in value with the downward nominal shocks. The interest rate risk is set on the net change of own funds, not by item."));
            }
        }

        if (IsSandPEnabled(scenarioRun))
        {
            // Other liabilities reduce net assets; they cannot generate an
            // S&P charge. State that rather than blank or zero.
            investigation.Metrics.Add(new("SANDP", "Item result", null, reporting,
                "Other liabilities carry no S&P charge: total adjusted capital starts from the net assets, which they reduce."));
        }

        // Rows come out in the fixed order of the regime blocks above. A disabled regime adds no
        // rows at all.
        return investigation;
    }

    /// <summary>Values one sign-blind gross liability with the engine's standard path and returns a typed inspection model.</summary>
    public LiabilityInvestigation InvestigateLiability(RunModel run, LiabilityInput liability)
    {
        // Scenario, bucket and run preparation repeat the other-liability path exactly, so both
        // item kinds are valued on the same prepared run.
        string scenario = NormalizeScenario(run, run.ActiveScenario);
        string bucket = IsKeyRateScenario(scenario) ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        RunModel scenarioRun = scenario.Equals("Base", StringComparison.OrdinalIgnoreCase) ? DeepClone(run) : PrepareScenarioRun(run, scenario, bucket);
        // Here FirstOrDefault takes the first case-insensitive Id match rather than throwing on
        // duplicates.
        LiabilityInput preparedLiability = scenarioRun.Liabilities.FirstOrDefault(x => x.Id.Equals(liability.Id, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Liability '{liability.Id}' is not in the run.");
        // Shared valuation pass (no curve output needed at item level)
        CalculationPackage package = CalculateCore(scenarioRun);
        // The package result can be null. InvestigateLiabilityCore then falls back to
        // CalculateLiability on the same prepared run.
        LiabilityResult? scenarioResult = package.Liabilities.FirstOrDefault(x => x.Id.Equals(preparedLiability.Id, StringComparison.OrdinalIgnoreCase));
        // Passing the package makes the core attach a calculation snapshot. Without it,
        // CalculationSnapshot would be null.
        LiabilityInvestigation investigation = InvestigateLiabilityCore(scenarioRun, preparedLiability, scenarioResult, package);
        // The core does not receive the scenario or bucket, so they are written onto the result
        // afterwards.
        investigation.ActiveScenario = scenario;
        investigation.ActiveKeyRateBucket = bucket;
        // The evidence captures run last, after scenario, bucket and snapshot are filled in. The
        // Bermuda capture is handed the snapshot, which is non-null on this path.
        Ics.IcsItemCalculationEvidence.CaptureLiability(investigation);
        Bermuda.BermudaItemCalculationEvidence.Capture(investigation.CalculationSnapshot, "Liability", preparedLiability.Id);
        return investigation;
    }

    /// <summary>
    /// Builds the itemised valuation table. It uses precomputedResult when given, otherwise
    /// computes the result, and adds a snapshot only when a package is supplied.
    /// </summary>
    private LiabilityInvestigation InvestigateLiabilityCore(RunModel run, LiabilityInput liability, LiabilityResult? precomputedResult = null, CalculationPackage? calculationPackage = null)
    {
        // The curve set is built from the prepared run, so scenario-adjusted curves are used for
        // every rate below.
        CurveSet curves = new(run.Curves);
        bool solvencyEnabled = IsSolvencyIiEnabled(run);
        // A supplied result is used as is. Otherwise CalculateLiability runs on the same curves
        // that feed the rows.
        LiabilityResult result = precomputedResult ?? CalculateLiability(run, liability, curves);

        // Resolved once so the itemised valuation rows below use the same rule
        // as the PV itself. Matching-adjusted liabilities are valued without
        // the VA even when it is switched on; non-Solvency-II runs never use
        // it (their VA switch stays dormant).
        double matchingAdjustment = SolvencyIiCapitalRules.MatchingAdjustmentRate(run, liability);
        // Example: a matching adjustment of 0.004 forces useVa false even when UseVa is on. A null
        // liability.UseVa falls back to the run-level switch.
        bool useVa = matchingAdjustment == 0 && solvencyEnabled && (liability.UseVa ?? run.UseVa);
        // The chosen curve type applies to Base, Up and Down rates alike, and to both branches
        // below.
        CurveType curveType = useVa ? CurveType.RFRVA : CurveType.RFR;
        List<LiabilityValuationRow> valuationRows = [];
        double rawPv;
        // Explicit or list-based cash flows take this branch, with separate Base, InterestUp and
        // InterestDown lists. Otherwise flows are generated from the liability's own parameters.
        if (UsesExplicitCashflows(liability.ValuationCashflowSource) || LiabilityCashflowBasis.NeedsListRows(liability))
        {
            List<Cashflow> cashflows = ResolveLiabilityCashflows(run, liability, "Base");
            // Without Solvency II the shocked lists are the Base list itself, so the Up and Down
            // amounts equal Base on every row.
            List<Cashflow> upCashflows = solvencyEnabled ? ResolveLiabilityCashflows(run, liability, "InterestUp") : cashflows;
            List<Cashflow> downCashflows = solvencyEnabled ? ResolveLiabilityCashflows(run, liability, "InterestDown") : cashflows;
            // rawPv comes from PresentValue.LiabilityPv on the Base flows, not from summing BasePv
            // over the rows built below.
            rawPv = PresentValue.LiabilityPv(cashflows, curves, run.Regime, liability.Currency, useVa, CurveScenario.Base, matchingAdjustment);
            const double activeCalibrationFactor = 1.0;
            // Times are merged across all three lists, so a time present only in a shocked list
            // still gets a row. Example: Base at 1 and 2 and Up at 1, 2 and 3 give rows at 1, 2
            // and 3, with a Base amount of 0 at 3.
            List<double> times = [.. cashflows.Select(x => x.TimeYears).Concat(upCashflows.Select(x => x.TimeYears)).Concat(downCashflows.Select(x => x.TimeYears)).Distinct().OrderBy(x => x)];
            for (int index = 0; index < times.Count; index++)
            {
                double t = times[index];
                double baseAmount = AmountAt(cashflows, t);
                double upAmount = AmountAt(upCashflows, t);
                double downAmount = AmountAt(downCashflows, t);
                // At or before time zero, no curve is looked up: every rate is set to 0 for that
                // row.
                bool zeroTime = t <= 0;
                double baseRate = zeroTime ? 0 : curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Base, t) + matchingAdjustment;
                // Without Solvency II the Up and Down rates copy the Base rate, so Up and Down PVs
                // differ from Base only through the amounts.
                double upRate = zeroTime ? 0 : solvencyEnabled ? curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Up, t) + matchingAdjustment : baseRate;
                double downRate = zeroTime ? 0 : solvencyEnabled ? curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Down, t) + matchingAdjustment : baseRate;
                double baseDf = DiscountFactor(baseRate, t);
                double upDf = DiscountFactor(upRate, t);
                double downDf = DiscountFactor(downRate, t);
                // Period numbers are 1-based and follow the sorted time order, not any period
                // field on the cash flows.
                valuationRows.Add(new LiabilityValuationRow
                {
                    Period = index + 1,
                    TimeYears = t,
                    UnscaledCashflow = baseAmount,
                    CalibrationFactor = activeCalibrationFactor,
                    CalibratedCashflow = baseAmount,
                    UpCashflow = upAmount,
                    DownCashflow = downAmount,
                    BaseDiscountRate = baseRate,
                    UpDiscountRate = upRate,
                    DownDiscountRate = downRate,
                    BaseDiscountFactor = baseDf,
                    UpDiscountFactor = upDf,
                    DownDiscountFactor = downDf,
                    BasePv = baseAmount * baseDf,
                    UpPv = upAmount * upDf,
                    DownPv = downAmount * downDf
                });
            }

            // Labelling runs once, after every row exists, and only in the explicit-cash-flow
            // branch.
            LiabilityProductModel.LabelRows(run, liability, valuationRows);
        }
        else
        {
            // Details are generated with a factor of 1.0, matching the fixed calibration factor
            // used for the rows.
            List<LiabilityCashflowDetail> details = CashflowGenerator.LiabilityCashflowDetails(liability, 1.0);
            // In this branch rawPv is the Base-curve sum over the generated details, discounted
            // with the same rate rule as the rows. There is no zero-time guard here.
            rawPv = details.Sum(x => x.UnscaledCashflow * DiscountFactor(
                curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Base, x.TimeYears) + matchingAdjustment, x.TimeYears));
            const double activeCalibrationFactor = 1.0;
            foreach (LiabilityCashflowDetail row in details)
            {
                double baseRate = curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Base, row.TimeYears) + matchingAdjustment;
                double upRate = solvencyEnabled ? curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Up, row.TimeYears) + matchingAdjustment : baseRate;
                double downRate = solvencyEnabled ? curves.Rate(run.Regime, liability.Currency, curveType, CurveScenario.Down, row.TimeYears) + matchingAdjustment : baseRate;
                // With a factor of 1 the calibrated flow equals the unscaled flow, for example 250
                // × 1 = 250.
                double calibratedCashflow = row.UnscaledCashflow * activeCalibrationFactor;
                double baseDf = DiscountFactor(baseRate, row.TimeYears);
                double upDf = DiscountFactor(upRate, row.TimeYears);
                double downDf = DiscountFactor(downRate, row.TimeYears);
                valuationRows.Add(new LiabilityValuationRow
                {
                    Period = row.Period,
                    TimeYears = row.TimeYears,
                    EscalationFactor = row.EscalationFactor,
                    RunoffFactor = row.RunoffFactor,
                    RampFactor = row.RampFactor,
                    UnscaledCashflow = row.UnscaledCashflow,
                    CalibrationFactor = activeCalibrationFactor,
                    CalibratedCashflow = calibratedCashflow,
                    UpCashflow = calibratedCashflow,
                    DownCashflow = calibratedCashflow,
                    BaseDiscountRate = baseRate,
                    UpDiscountRate = upRate,
                    DownDiscountRate = downRate,
                    BaseDiscountFactor = baseDf,
                    UpDiscountFactor = upDf,
                    DownDiscountFactor = downDf,
                    BasePv = calibratedCashflow * baseDf,
                    UpPv = calibratedCashflow * upDf,
                    DownPv = calibratedCashflow * downDf
                });
            }
        }

        // The TVOG and scenario-units rows are appended after all cash-flow rows, in that order,
        // for both branches.
        LiabilityCashflowBasis.AddTvogRow(valuationRows, liability);
        LiabilityCashflowBasis.AddScenarioUnitsRow(valuationRows, liability);
        // The SCR breakdown is built from the result in use, whether it was precomputed or
        // calculated here.
        List<ItemScrComponentRow> components = LiabilityScrBreakdown(run, liability, result);
        // The standalone market SCR depends on the result's binding direction as well as on the
        // components.
        double standaloneMarketScr = StandaloneMarketScr(run, components, result.BindingDirection);
        // CalibrationFactor is 1 on the model, matching the 1.0 used on every row.
        return new LiabilityInvestigation
        {
            Input = liability,
            Result = result,
            UseVa = useVa,
            RawBasePv = rawPv,
            CalibrationFactor = 1,
            Rows = valuationRows,
            ScrComponents = components,
            StandaloneMarketScr = standaloneMarketScr,
            CalculationSnapshot = calculationPackage is null ? null : new ItemCalculationSnapshot(run, calculationPackage)
        };
    }

    /// <summary>
    /// Sums every flow within 1e-8 years of the given time and returns 0 when none match. Example:
    /// flows of 40 and 60 at 2.0 give 100.
    /// </summary>
    private static double AmountAt(IEnumerable<Cashflow> cashflows, double timeYears) => cashflows.Where(x => Math.Abs(x.TimeYears - timeYears) < 1e-8).Sum(x => x.Amount);

    /// <summary>Explains the reported risk-margin result and returns a typed inspection model.</summary>
    public RiskMarginInvestigation InvestigateRiskMargin(RunModel run)
    {
        // The risk margin exists only under Solvency II, so the method throws instead of returning
        // an empty result.
        if (!IsSolvencyIiEnabled(run))
        {
            throw new InvalidOperationException("Solvency II risk-margin calculation is disabled. Switch on 'Calculate Solvency II' on the Overview page (or set CalculateSolvencyII to TRUE on the workbook's Solvency II tab) to run it.");
        }

        // Runs the full Calculate on the run as given, with no scenario preparation, and returns
        // only its risk-margin part.
        return Calculate(run).RiskMargin;
    }

    /// <summary>Runs one-factor sensitivity defaults.</summary>
    public SensitivityPackage CalculateSensitivity(RunModel run) => CalculateSensitivity(run, SensitivityRunOptions.CreateDefault(run));

    /// <summary>Runs one-factor and configured multi-factor stress scenarios.</summary>
    public SensitivityPackage CalculateSensitivity(RunModel run, SensitivityRunOptions options) =>
        CalculateSensitivity(run, options, progress: null, System.Threading.CancellationToken.None);
}
