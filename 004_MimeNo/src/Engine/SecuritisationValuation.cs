/*
 * Values a holding in one tranche of a securitisation by projecting its collateral pool month by
 * month and running the structure's payment waterfall over the result. The lookup helpers find the
 * invested tranche, pool rows, tranche rows and optional deal terms by structure id, ignoring
 * case, and throw InvalidDataException when rows the projection needs are missing.
 * RegulatoryClassification combines tranche flags, pool sub-categories and the credit quality from
 * TrancheCreditQuality into a label, a CQS and a reason. Project moves interest and principal from
 * the pool buckets into two cash accounts, pays the tranches by priority under pro rata,
 * shifting-interest or sequential allocation, and writes notes down once the pool is spent.
 * Cashflows scales the invested tranche's payments by HoldingShare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine;

public static class SecuritisationValuation
{
    public static bool IsSecuritisation(AssetInput asset) => asset.IsSecuritisation;

    /// <summary>
    /// Finds the first tranche row whose structure id and tranche id both match the asset, ignoring
    /// case. If none matches, it throws and names the asset and the missing structure/tranche pair.
    /// HoldingShare, TrancheCreditQuality, RegulatoryClassification and Project all resolve the
    /// tranche here, so a bad reference stops the run before any projection starts.
    /// </summary>
    public static SecuritisationTrancheInput InvestedTranche(RunModel run, AssetInput asset)
        => run.SecuritisationTranches.FirstOrDefault(x =>
               x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)
               && x.TrancheId.Equals(asset.InvestedTrancheId, StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidDataException(
               $"Securitisation asset '{asset.Id}' references missing tranche '{asset.SecuritisationStructureId}/{asset.InvestedTrancheId}'.");

    /// <summary>
    /// Gives the fraction of the tranche that the asset holds, capped at one. For example, a
    /// notional of 25 against a balance of 100 gives 0.25, and a notional of 150 gives 1. A
    /// notional or balance that is zero or negative also gives 1, so the whole tranche's cashflows
    /// are attributed to the asset.
    /// </summary>
    public static double HoldingShare(RunModel run, AssetInput asset)
    {
        var tranche = InvestedTranche(run, asset);
        var balance = Math.Max(0d, tranche.CurrentBalance);
        return asset.Notional <= 0d || balance <= 0d ? 1d : Math.Min(1d, asset.Notional / balance);
    }

    /// <summary>
    /// Collects every collateral row of the asset's structure and throws if there are none. Project
    /// relies on this, because it takes Max and Min over the pool and would fail on an empty
    /// sequence.
    /// </summary>
    public static IReadOnlyList<SecuritisationPoolInput> Pool(RunModel run, AssetInput asset)
    {
        var result = run.SecuritisationPools
            .Where(x => x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return result.Count > 0 ? result : throw new InvalidDataException(
            $"Securitisation asset '{asset.Id}' references structure '{asset.SecuritisationStructureId}' with no collateral pool rows.");
    }

    /// <summary>
    /// The structure's deal terms, or null when none are supplied and the generic rules apply.
    /// </summary>
    public static SecuritisationDealInput? Deal(RunModel run, AssetInput asset)
        => run.SecuritisationDeals.FirstOrDefault(x =>
            x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Collects every tranche row of the asset's structure, including residual classes, and throws
    /// when the structure has none.
    /// </summary>
    public static IReadOnlyList<SecuritisationTrancheInput> Tranches(RunModel run, AssetInput asset)
    {
        var result = run.SecuritisationTranches
            .Where(x => x.StructureId.Equals(asset.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return result.Count > 0 ? result : throw new InvalidDataException(
            $"Securitisation asset '{asset.Id}' references structure '{asset.SecuritisationStructureId}' with no tranche rows.");
    }

    /// <summary>
    /// Credit quality of the securitisation position: the asset's effective CQS when it is rated or overridden,
    /// failing that an external assessment of the invested tranche. Anything else is the unrated case.
    /// </summary>
    public static (bool Rated, int Cqs, string Source) TrancheCreditQuality(RunModel run, AssetInput asset)
    {
        // The asset's CQS is used only when it lies in 0..6 and either the effective rating is not
        // "NR" or an override is present. For example, CQS 3 with rating "NR" and no override
        // falls through to the tranche's external assessment.
        var cqs = asset.EffectiveCqsValue;
        if (cqs is >= 0 and <= 6
            && (!asset.EffectiveAlvirioRating.Equals("NR", StringComparison.OrdinalIgnoreCase) || asset.AlvirioCqsOverride.HasValue))
        {
            return (true, cqs, asset.AlvirioCqsOverride.HasValue ? "ALVIRIO_CQS_Override" : "the asset's ratings");
        }

        var tranche = InvestedTranche(run, asset);
        if (tranche.ExternalRatingAvailable && tranche.Cqs is >= 0 and <= 6)
        {
            return (true, tranche.Cqs, $"the CQS of tranche {tranche.TrancheId}");
        }

        // CQS 9 together with Rated false marks the unrated case; RegulatoryClassification returns
        // 9 for each of its unrated labels.
        return (false, 9, "no credit assessment");
    }

    /// <summary>
    /// Checks run in a fixed order, and the first match wins: deal terms that deny securitisation
    /// status, then resecuritisation, then STS eligibility, then the non-STS fallback. A tranche
    /// counts as senior only when it is flagged senior and is not residual. STS eligibility needs
    /// the tranche's STS flag, no agency guarantee, and no CLO-like or fund-interest pool row.
    /// </summary>
    public static (string Classification, int Cqs, string Reason) RegulatoryClassification(RunModel run, AssetInput asset)
    {
        var tranche = InvestedTranche(run, asset);
        var quality = TrancheCreditQuality(run, asset);
        var rated = quality.Rated;
        var creditQuality = quality.Cqs;
        var senior = tranche.IsSenior && !tranche.IsResidual;
        // A non-empty first element from GuaranteeOf marks the asset as agency guaranteed, which
        // rules out STS treatment.
        var agencyGuaranteed = RealEstateCatalog.GuaranteeOf(asset).Item1.Length > 0;
        var pool = Pool(run, asset);
        var clo = pool.Any(x => SecuritisationCatalog.IsCloLike(x.SubCategory));
        var stsEligible = tranche.IsSts && !agencyGuaranteed && !clo && !pool.Any(x => SecuritisationCatalog.IsFundInterests(x.SubCategory));
        string? position;
        var deal = Deal(run, asset);

        // The deal terms decide whether this is a securitisation position at all; without deal terms the path
        // below applies unchanged.
        if (deal is { AlvirioSecuritisationPosition: false } && !tranche.IsResidual)
        {
            // A null deal does not match the property pattern, so only explicit deal terms can
            // take a non-residual tranche out of the securitisation path. A residual tranche stays
            // on that path whatever the deal says.
            return rated
                ? ("Regular rated bond/loan", Math.Clamp(creditQuality, 0, 6), "Not a securitisation position (deal terms): rated debt")
                : ("Unrated uncollateralised", 9, "Not a securitisation position (deal terms): unrated debt");
        }

        if (tranche.IsResecuritisation)
        {
            return rated ? ("Resecuritisation rated", creditQuality, "Rated resecuritisation") : ("Other securitisation unrated", 9, "Unrated resecuritisation / other securitisation");
        }

        if (stsEligible)
        {
            if (!rated)
            {
                return senior ? ("Senior STS securitisation unrated", 9, "Senior STS, unrated") : ("Non-senior STS securitisation unrated", 9, "Non-senior STS, unrated");
            }
            return senior ? ("Senior STS securitisation", Math.Clamp(creditQuality, 0, 6), "Senior STS, rated") : ("Non-senior STS securitisation", Math.Clamp(creditQuality, 0, 6), "Non-senior STS, rated");
        }

        // The suffix explains the non-STS outcome. An agency guarantee is named whether or not the
        // tranche carries the STS flag, while the CLO note appears only when an STS-flagged
        // tranche is blocked by CLO collateral.
        position = agencyGuaranteed ? " (agency: not STS)" : clo && tranche.IsSts ? " (CLO or CDO: not STS)" : string.Empty;
        if (!rated)
        {
            return ("Other securitisation unrated", 9, "Unrated non-STS securitisation" + position);
        }
        return senior ? ("Senior non-STS securitisation", Math.Clamp(creditQuality, 0, 6), "Senior non-STS, rated" + position) : ("Non-senior non-STS securitisation", Math.Clamp(creditQuality, 0, 6), "Non-senior non-STS, rated" + position);
    }

    /// <summary>
    /// The month loop first runs every pool bucket, then sets aside interest cash (cashA) and
    /// principal cash (cashB). Each class accrues its interest next, and interest is paid by
    /// priority with coverage tests. Principal is then allocated and paid, premiums are shared, and
    /// losses are written down. Cash that is not paid out carries into the next month. The loop
    /// ends at the horizon, or once the pool is exhausted and the remaining notes have been written
    /// off.
    /// </summary>
    public static SecuritisationProjection Project(
        RunModel run,
        AssetInput asset,
        CurveSet curves,
        CurveScenario scenario,
        Func<double, double>? floatingRateAdjustment = null)
    {
        var pool = Pool(run, asset);
        var tranches = Tranches(run, asset);
        var invested = InvestedTranche(run, asset);
        var holdingShare = HoldingShare(run, asset);
        // Pool currencies and the asset currency must reduce to exactly one, ignoring case. For
        // example, pool rows in "EUR" and an asset in "eur" pass, while adding a "USD" row throws.
        var currencies = pool.Select(x => x.Currency).Append(asset.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (currencies.Count != 1)
        {
            throw new InvalidDataException(
                $"Securitisation structure '{asset.SecuritisationStructureId}' must use one settlement currency; found {string.Join(", ", currencies)}.");
        }
        // Only positive tranche balances count toward this check, so a structure whose tranches
        // are all zero or negative is rejected.
        if (tranches.Sum(x => Math.Max(0d, x.CurrentBalance)) <= 0d)
        {
            throw new InvalidDataException(
                $"Securitisation structure '{asset.SecuritisationStructureId}' has no positive tranche balance.");
        }

        // Bucket balances are floored at zero. A protection string that fails to parse leaves the
        // bucket with no protection periods.
        var buckets = pool.Select(x => new BucketState
        {
            Input = x,
            Balance = Math.Max(0d, x.CurrentBalance),
            // Undrawn commitments count only for fund interests, where holders fund the manager on call.
            Unfunded = SecuritisationCatalog.IsFundInterests(x.SubCategory) ? Math.Max(0d, x.UnfundedCommitment) : 0d,
            Protection = PrepaymentProtection.TryParse(x.PrepaymentProvisions, out var parsed, out _) ? parsed : []
        }).ToList();
        // Each tranche carries mutable state for the whole run. Its balance and undrawn commitment
        // start from the inputs, floored at zero.
        var states = tranches.Select(x => new TrancheState
        {
            Input = x,
            Balance = Math.Max(0d, x.CurrentBalance),
            Unfunded = Math.Max(0d, x.UnfundedCommitment)
        }).ToList();
        var fundStructure = buckets.Any(x => SecuritisationCatalog.IsFundInterests(x.Input.SubCategory));
        // A pool containing fund interests is treated as a fund even if it also holds CLO-like
        // rows.
        var cloStructure = !fundStructure && buckets.Any(x => SecuritisationCatalog.IsCloLike(x.Input.SubCategory));

        var deal = Deal(run, asset);
        var allocation = SecuritisationDealCatalog.AllocationOf(deal);
        var proRataMethod = allocation == "Pro rata";
        // Shifting interest pays the senior classes a stepped-down share of unscheduled principal, following the
        // deal's schedule.
        var shiftingInterest = allocation == "Shifting interest";
        var shiftSchedule = SecuritisationDealCatalog.ScheduleOrDefault(deal?.ShiftingInterestSchedule);
        // This is the denominator for the loss and pool-factor triggers. It uses the deal's
        // original pool balance when that is positive, and otherwise the pool's balance today.
        var inceptionPool = deal is { OriginalPoolBalance: > 0d } ? deal.OriginalPoolBalance : buckets.Sum(x => x.Balance);
        var cumulativeLoss = deal?.CumulativeLossToDate ?? 0d;
        // An empty string means no sequential trigger has fired. The value is assigned only while
        // it is still empty, so once a trigger is breached it stays in force for the rest of the
        // run.
        var turboTriggered = string.Empty;
        // Principal-deficiency tracking, and its cure from excess interest, apply only to pools
        // that are neither funds nor CLO-like and are not shifting interest.
        var proRataSupport = !fundStructure && !cloStructure && !shiftingInterest;
        var cumulativeConventions = fundStructure && SecuritisationDealCatalog.FundedByHolders(deal);
        // Funds never revolve. For other pools, the period is capped one month short of the
        // shortest bucket term: a 24-month revolving period with a shortest term of 12 months
        // becomes 11 months, and a 1-month term gives no revolving at all.
        var revolvingMonths = fundStructure
            ? 0
            : Math.Max(0, deal?.RevolvingPeriodMonths ?? 0);
        if (revolvingMonths > 0)
        {
            revolvingMonths = Math.Min(revolvingMonths, Math.Max(0, buckets.Min(x => Math.Max(1, x.Input.RemainingTermMonths)) - 1));
        }
        // Empty while the revolving period can continue. Once set, it ends reinvestment from the
        // next month and is appended to the allocation label.
        var revolvingTrigger = string.Empty;
        // Holds at most the last three months of excess spread, and is fed only while the
        // revolving period runs.
        var recentExcess = new Queue<double>();

        var classA = states.Where(x => !x.Input.IsResidual).ToList();
        var residual = states.Where(x => x.Input.IsResidual).ToList();
        var seniorWaterfall = classA.Where(x => x.Input.IsSenior).OrderBy(x => x.Input.PrincipalPriority).ThenBy(x => x.Input.Seniority).ToList();
        // Subordinated classes keep their input order, since pro rata allocation does not depend
        // on order.
        var subordinatedWaterfall = classA.Where(x => !x.Input.IsSenior).ToList();
        var lastPoolMonth = pool.Max(x => Math.Max(1, x.RemainingTermMonths));
        // The horizon is the longest bucket term, plus the longest recovery lag, plus twelve
        // months. For example, a 120-month term with a 6-month lag gives 138 months.
        var period = Math.Max(1, lastPoolMonth
            + pool.Max(x => Math.Max(0, x.RecoveryLagMonths))
            + 12);
        var rows = new SecuritisationProjection();
        var paymentStart = run.ValuationDate.Date;
        var cashA = 0d;
        var cashB = 0d;
        var deficiency = 0d;
        // A fund's cash shortfall that neither cash account could cover; it is deducted from the
        // next month's distributable cash.
        double reserve = 0d;
        var premiumCash = 0d;
        // Despite its name, this holds the previous month's time in years. It starts at 0, so
        // month 1's forward period runs from the valuation date.
        double excessDistribution = 0d;
        // Set once the remaining notes are written off, which makes the loop stop after that
        // month's rows are stored.
        bool fundAmortisation = false;

        for (var month = 1; month <= period; month++)
        {
            var paymentDate = paymentStart.AddMonths(month);
            // Time to the payment date in years on an Actual/365.25 basis, floored at one day.
            var timeYears = Math.Max(1.0 / 365.25, (paymentDate - paymentStart).TotalDays / 365.25);
            // The previous and current times bound the forward period used for floating coupons on
            // both pool buckets and tranches.
            var previousTimeYears = excessDistribution;
            excessDistribution = timeYears;
            double opening = 0d, interest = 0d, servicingFees = 0d, scheduled = 0d;
            double prepayments = 0d, defaults = 0d, recoveries = 0d, unrecovered = 0d;
            double closing = 0d, distributions = 0d, calls = 0d, recovered = 0d, premiums = 0d;

            foreach (var bucket in buckets)
            {
                var input = bucket.Input;
                var openingBalance = bucket.Balance;
                opening += openingBalance;
                // Recoveries land with their lag, also after the bucket has paid off.
                while (bucket.Recoveries.Count > 0 && bucket.Recoveries.Peek().Month <= month)
                {
                    recoveries += bucket.Recoveries.Dequeue().Amount;
                }

                if (SecuritisationCatalog.IsFundInterests(input.SubCategory))
                {
                    // A fund bucket stops after its term, or once both its NAV and its undrawn
                    // commitment are effectively zero.
                    if (month > Math.Max(1, input.RemainingTermMonths) || openingBalance <= 1e-10 && bucket.Unfunded <= 1e-10)
                    {
                        continue;
                    }
                    // The annual NAV growth is compounded down to one month. For example, 10% a
                    // year gives about 0.797% a month.
                    var nav = openingBalance * (Math.Pow(1d + input.NavGrowthRate, 0.083333333333333333) - 1);
                    var call = bucket.Unfunded * AnnualToMonthly(input.CapitalCallRate);
                    bucket.Unfunded -= call;
                    var navBeforeDistribution = Math.Max(0d, openingBalance + nav + call);
                    // The distribution is taken from NAV after growth and the month's capital
                    // call. Distributions are counted later as interest-side cash.
                    var distribution = navBeforeDistribution * AnnualToMonthly(input.DistributionRate);
                    var navAfterDistribution = navBeforeDistribution - distribution;
                    servicingFees += openingBalance * Math.Max(0d, input.ServicingFeeRate) / 12;
                    distributions += distribution;
                    calls += call;
                    // In the final month the remaining NAV is realised at the recovery rate. The
                    // realised part goes to principal, the rest is booked as unrecovered loss, and
                    // the commitment is cancelled.
                    if (month == Math.Max(1, input.RemainingTermMonths))
                    {
                        var recovery = navAfterDistribution * Math.Clamp(input.RecoveryRate, 0d, 1d);
                        recovered += recovery;
                        unrecovered += navAfterDistribution - recovery;
                        navAfterDistribution = 0d;
                        bucket.Unfunded = 0d;
                    }
                    bucket.Balance = navAfterDistribution;
                    closing += navAfterDistribution;
                    continue;
                }
                if (openingBalance <= 1e-10 || month > Math.Max(1, input.RemainingTermMonths))
                {
                    continue;
                }

                var annualRate = input.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase)
                    ? FloatingRateProjection.MarketSwapForward(curves, run.Regime, input.Currency, scenario, previousTimeYears, timeYears, floatingRateAdjustment) + input.FloatingMargin
                    : input.CouponRate;
                // The annual rate is floored at -99% and then divided by 12 to give a simple
                // monthly rate.
                var monthlyRate = Math.Max(-0.99, annualRate) / 12;
                interest += openingBalance * monthlyRate;
                servicingFees += openingBalance * Math.Max(0d, input.ServicingFeeRate) / 12;

                // The count includes the current month. With a 60-month term, month 1 gives 60 and
                // month 60 gives 1; past the term the value floors at 1.
                var monthsLeft = Math.Max(1, input.RemainingTermMonths - month + 1);
                var due = ScheduledPrincipal(input, openingBalance, monthlyRate, monthsLeft, month);
                due = Math.Clamp(due, 0d, openingBalance);
                // Defeased collateral amortises in step with the rest of the balance.
                if (bucket.Defeased > 0d)
                {
                    // The defeased part shrinks in proportion to the scheduled principal. For
                    // example, a balance of 100 with 20 defeased and 10 due leaves 18 defeased.
                    bucket.Defeased = Math.Max(0d, bucket.Defeased - due * bucket.Defeased / openingBalance);
                }
                var afterSchedule = Math.Max(0d, openingBalance - due);
                // Defeased collateral neither defaults nor prepays.
                var eligible = Math.Max(0d, afterSchedule - bucket.Defeased);
                // The default rate is capped just below one so the monthly conversion stays
                // finite.
                var annualDefaultRate = Math.Clamp(input.AnnualDefaultRate, 0d, 0.999999);
                var monthlyDefaultRate = AnnualToMonthly(annualDefaultRate);
                var monthlyDefault = Math.Min(eligible, eligible * monthlyDefaultRate);
                var afterDefault = Math.Max(0d, eligible - monthlyDefault);
                var stressRate = curves.MarketSwapRate(run.Regime, input.Currency, CurveScenario.Base, timeYears);
                // This is the scenario's move from the base swap rate, including any extra
                // adjustment, and it drives the rate-sensitive CPR.
                var shockedRate = curves.MarketSwapRate(run.Regime, input.Currency, scenario, timeYears) + (floatingRateAdjustment?.Invoke(timeYears) ?? 0d) - stressRate;
                // Prepayment ramps and protection periods are read at loan age (seasoning plus run
                // month), not at run month.
                var seasonedMonth = input.SeasoningMonths + month;
                var rampedCpr = PrepaymentModel.RampedAnnualCpr(input.AnnualCpr, input.PrepaymentRamp, seasonedMonth);
                // A contractual prepayment term overrides the model: lockout stops prepayments, defeasance turns them
                // into defeased collateral, yield maintenance and points make them rate-sensitive and charge a premium.
                var (active, protectionMonthsLeft) = PrepaymentProtection.At(bucket.Protection, seasonedMonth);
                var ruling = active?.Kind ?? PrepaymentProtectionKind.Open;
                double defeasedReleased = 0d;
                // When protection runs out, the defeased collateral is released with the month's prepayments.
                if (ruling == PrepaymentProtectionKind.Open && bucket.Defeased > 0d)
                {
                    defeasedReleased = bucket.Defeased;
                    bucket.Defeased = 0d;
                }
                // Lockout suppresses prepayment. Open and defeasance use the ramped CPR, and the
                // other kinds (yield maintenance and points) use the CPR stressed by rate
                // sensitivity.
                var annualCpr = ruling switch
                {
                    PrepaymentProtectionKind.Lockout => 0d,
                    PrepaymentProtectionKind.Open or PrepaymentProtectionKind.Defeasance => Math.Clamp(rampedCpr, 0d, 0.999999),
                    _ => PrepaymentModel.StressedAnnualCpr(rampedCpr, input.PrepaymentRateSensitivity, shockedRate)
                };
                var monthlySmm = AnnualToMonthly(annualCpr);
                var prepayment = Math.Min(afterDefault, afterDefault * monthlySmm);
                // Under defeasance the prepaid amount stays in the balance as defeased collateral,
                // and no cash is collected. Otherwise it counts as prepayment cash, together with
                // any defeased balance released this month.
                var reinvestment = defeasedReleased;
                if (ruling == PrepaymentProtectionKind.Defeasance)
                {
                    bucket.Defeased += prepayment;
                }
                else
                {
                    reinvestment += prepayment;
                }
                // Yield maintenance charges the discounted reinvestment shortfall, floored at the period's points;
                // points charge their fixed rate.
                if (ruling == PrepaymentProtectionKind.YieldMaintenance && prepayment > 0d)
                {
                    premiums += prepayment * YieldMaintenanceRate(curves, run.Regime, input, active!, protectionMonthsLeft, scenario, timeYears, floatingRateAdjustment);
                }
                else if (ruling == PrepaymentProtectionKind.Points && prepayment > 0d)
                {
                    premiums += prepayment * active!.Rate;
                }

                // The defeased amount is added back here because it was excluded from defaults and
                // prepayments. A released amount was zeroed above, so it leaves the balance as
                // cash.
                var endBalance = Math.Max(0d, afterDefault - prepayment) + bucket.Defeased;
                scheduled += due;
                defaults += monthlyDefault;
                prepayments += reinvestment;
                var grossRecovery = monthlyDefault * Math.Clamp(input.RecoveryRate, 0d, 1d);
                var lag = Math.Max(0, input.RecoveryLagMonths);
                // With no lag, the recovery is collected in the month of default; otherwise it is
                // queued for month plus lag.
                if (lag == 0)
                {
                    recoveries += grossRecovery;
                }
                else if (grossRecovery > 0)
                {
                    bucket.Recoveries.Enqueue((month + lag, grossRecovery));
                }
                unrecovered += monthlyDefault - grossRecovery;
                bucket.Balance = endBalance;
                closing += endBalance;
            }

            var drawnByTranche = new Dictionary<TrancheState, double>();
            var fundedByHolders = 0d;
            // When holders fund the pool's calls, the draws are taken from the classes' undrawn
            // commitments. For example, calls of 30 against undrawn amounts of 60 and 40 draw 18
            // and 12. Calls above the total undrawn are capped at what remains.
            var undrawnBeforeDraw = cumulativeConventions ? states.Sum(x => x.Unfunded) : 0d;
            if (cumulativeConventions && calls > 1e-12 && undrawnBeforeDraw > 1e-12)
            {
                // The holders fund the pool's calls from their undrawn commitments, in proportion to what each
                // class still has undrawn.
                fundedByHolders = Math.Min(calls, undrawnBeforeDraw);
                foreach (var state in states.Where(x => x.Unfunded > 1e-12))
                {
                    var draw = fundedByHolders * state.Unfunded / undrawnBeforeDraw;
                    state.Unfunded = Math.Max(0d, state.Unfunded - draw);
                    drawnByTranche[state] = draw;
                }
            }
            // For a fund, the figure is interest plus distributions, less the calls the holders
            // did not fund, fees and last month's reserve, and it can be negative. For other pools
            // it is interest less fees, floored at zero.
            var distributableCash = fundStructure
                ? interest + distributions - (calls - fundedByHolders) - servicingFees - reserve
                : Math.Max(0d, interest - servicingFees);
            reserve = 0d;

            // A shortfall is met from interest cash first, then from principal cash; a fund carries what remains
            // into the next month.
            if (distributableCash < 0d)
            {
                // For example, a shortfall of 50 with 20 interest cash and 10 principal cash uses
                // both and leaves 20. A fund carries that 20 as reserve, while other structures
                // drop it.
                var uncovered = -distributableCash;
                var fromInterest = Math.Min(cashA, uncovered);
                cashA -= fromInterest;
                uncovered -= fromInterest;
                var fromPrincipal = Math.Min(cashB, uncovered);
                cashB -= fromPrincipal;
                uncovered -= fromPrincipal;
                reserve = fundStructure ? uncovered : 0d;
                distributableCash = 0d;
            }

            // The revolving period reinvests principal collections in the pool until it ends or a trigger stops it.
            var inRevolvingPeriod = revolvingMonths > 0 && month <= revolvingMonths && revolvingTrigger.Length == 0;
            // Scheduled principal, prepayments and lagged recoveries are spread across the live
            // buckets. A fund's final realisation ("recovered") is not recycled. If no bucket is
            // live, nothing is reinvested and the cash stays principal.
            var revolvedOut = inRevolvingPeriod ? RecycleIntoPool(buckets, Math.Max(0d, scheduled + prepayments + recoveries)) : 0d;
            // The buckets grew by the reinvested amount, so the month's closing balance includes
            // it.
            closing += revolvedOut;
            var principalAvailable = Math.Max(0d, scheduled + prepayments + recoveries + recovered - revolvedOut);

            cashA += distributableCash;
            cashB += principalAvailable;
            premiumCash += premiums;
            if (proRataSupport)
            {
                // The deficiency grows by each month's unrecovered loss. The cumulative loss below
                // grows for every structure and feeds the triggers.
                deficiency += unrecovered;
            }
            cumulativeLoss += unrecovered;
            // Pro rata and shifting-interest deals switch to sequential pay once cumulative losses exceed their
            // threshold or, for pro rata, the pool factor falls below its threshold.
            if ((proRataMethod || shiftingInterest) && deal != null && turboTriggered.Length == 0 && inceptionPool > 1e-9)
            {
                // For example, with a pool of 1000 at inception and a loss trigger of 0.05, a
                // cumulative loss of 51 flips to sequential pay. For the pool-factor test, a
                // closing balance of 180 against a threshold of 0.2 also flips it.
                if (deal.SequentialTriggerLoss > 0d && cumulativeLoss / inceptionPool > deal.SequentialTriggerLoss)
                {
                    turboTriggered = "loss trigger breached";
                }
                else if (proRataMethod && deal.SequentialTriggerPoolFactor > 0d && closing / inceptionPool < deal.SequentialTriggerPoolFactor)
                {
                    turboTriggered = "pool factor trigger breached";
                }
            }

            if (inRevolvingPeriod && deal is { SequentialTriggerLoss: > 0d } && inceptionPool > 1e-9
                && cumulativeLoss / inceptionPool > deal.SequentialTriggerLoss)
            {
                // The trigger is recorded now, but it takes effect when the next month recomputes
                // inRevolvingPeriod.
                revolvingTrigger = $"early amortisation from month {month + 1}: loss trigger breached";
            }
            var poolRow = new SecuritisationPoolProjectionRow
            {
                Period = month,
                PaymentDate = paymentDate,
                OpeningBalance = opening,
                Interest = interest,
                ServicingFees = servicingFees,
                ScheduledPrincipal = scheduled,
                Prepayments = prepayments,
                Defaults = defaults,
                Recoveries = recoveries + recovered,
                UnrecoveredLoss = unrecovered,
                AvailableInterest = distributableCash,
                AvailablePrincipal = principalAvailable,
                ClosingBalance = closing,
                Distributions = distributions,
                CapitalCalls = calls,
                CallsFundedByHolders = fundedByHolders,
                Reinvested = revolvedOut,
                PrepaymentPremiums = premiums,
                DefeasedBalance = buckets.Sum(x => x.Defeased),
                CumulativeLoss = cumulativeLoss
            };
            rows.PoolRows.Add(poolRow);

            // Accrue every class in full; the waterfall below pays them in priority, one class at a time, so a
            // senior is always fully owed its interest before a subordinated class is touched.
            var monthRows = new Dictionary<string, SecuritisationWaterfallRow>(StringComparer.OrdinalIgnoreCase);
            double? referenceRate = null;
            foreach (var state in states)
            {
                var input = state.Input;
                var openingBalance = state.Balance;
                var floating = input.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase);
                if (floating)
                {
                    // The reference rate is computed once per month in the asset's currency and
                    // shared by every floating class.
                    referenceRate ??= FloatingRateProjection.MarketSwapForward(
                        curves,
                        run.Regime,
                        asset.Currency,
                        scenario,
                        previousTimeYears,
                        timeYears,
                        floatingRateAdjustment);
                }
                var reference = floating ? referenceRate.Value : 0d;
                var coupon = floating ? reference + input.FloatingMargin : input.CouponRate;
                // A residual class accrues no coupon. Unpaid interest from earlier months stays in
                // InterestShortfall, so that field holds everything the class is owed, including
                // this month.
                var due = input.IsResidual ? 0d : openingBalance * coupon / 12;
                state.InterestShortfall += due;
                monthRows[input.TrancheId] = new SecuritisationWaterfallRow
                {
                    Period = month,
                    PaymentDate = paymentDate,
                    TrancheId = input.TrancheId,
                    TrancheName = input.Name,
                    OpeningBalance = openingBalance,
                    CouponRate = coupon,
                    ReferenceRate = reference,
                    InterestDue = due,
                    InterestShortfall = state.InterestShortfall,
                    ClosingBalance = openingBalance
                };
                // Holder draws are added to the balance after this month's interest is set, so a
                // draw starts accruing the following month.
                if (drawnByTranche.TryGetValue(state, out var drawn))
                {
                    state.Balance += drawn;
                    monthRows[input.TrancheId].Drawn = drawn;
                    monthRows[input.TrancheId].ClosingBalance = state.Balance;
                }
            }
            // Three consecutive months in which interest cash falls short of the notes' interest on average end the
            // revolving period.
            if (inRevolvingPeriod)
            {
                // Excess spread is the distributable interest cash less the interest that every
                // non-residual class accrued this month.
                recentExcess.Enqueue(distributableCash - classA.Sum(x => monthRows[x.Input.TrancheId].InterestDue));
                if (recentExcess.Count > 3)
                {
                    recentExcess.Dequeue();
                }
                if (revolvingTrigger.Length == 0 && recentExcess.Count == 3 && recentExcess.Average() < 0d)
                {
                    revolvingTrigger = $"early amortisation from month {month + 1}: excess spread below zero over three months";
                }
            }
            // Interest cash and arrears before this month's payments, for the interest coverage tests.
            var interestCashBefore = cashA;
            var dueInArrearsByTranche = classA.ToDictionary(x => x.Input.TrancheId, x => Math.Max(0d, x.InterestShortfall), StringComparer.OrdinalIgnoreCase);
            var interestDiverted = 0d;

            // A class whose payment month has not come is skipped, and its accrued interest keeps
            // building until a payment month.
            foreach (var state in classA.OrderBy(x => x.Input.InterestPriority).ThenBy(x => x.Input.Seniority))
            {
                var input = state.Input;
                if (!TrancheCadenceDue(input, month))
                {
                    continue;
                }
                var row = monthRows[input.TrancheId];
                var interestDue = Math.Min(cashA, state.InterestShortfall);
                row.InterestPaid = interestDue;
                cashA -= interestDue;
                // If the class does not carry shortfalls, any interest left unpaid is dropped
                // rather than owed later.
                state.InterestShortfall = input.CarryInterestShortfall ? Math.Max(0d, state.InterestShortfall - interestDue) : 0d;
                row.InterestShortfall = state.InterestShortfall;

                // A failed overcollateralisation or interest coverage test diverts interest cash to principal.
                if (input.OcTrigger > 0d || input.IcTrigger > 0d)
                {
                    // The overcollateralisation test compares collateral (pool balances, principal
                    // cash and unpaid allocations) with the balances of this class and every class
                    // at or above its principal priority.
                    var seniorBalance = classA.Where(x => x.Input.PrincipalPriority <= input.PrincipalPriority).ToList().Sum(x => x.Balance);
                    var collateral = buckets.Sum(x => x.Balance) + cashB + classA.Sum(x => x.Allocated);
                    double shortfall = 0d;
                    if (input.OcTrigger > 0d && seniorBalance > 1e-9 && collateral / seniorBalance < input.OcTrigger)
                    {
                        // The shortfall is the senior balance less collateral divided by the
                        // trigger. For example, a senior balance of 100, collateral of 110 and a
                        // trigger of 1.2 give about 8.33 to divert.
                        shortfall = Math.Max(shortfall, seniorBalance - collateral / input.OcTrigger);
                    }
                    // The interest coverage test uses the arrears and interest cash taken before
                    // any payment this month, summed over classes at or above this interest
                    // priority.
                    var interestOwed = classA.Where(x => x.Input.InterestPriority <= input.InterestPriority).Sum(x => dueInArrearsByTranche[x.Input.TrancheId]);
                    if (input.IcTrigger > 0d && interestOwed > 1e-9 && interestCashBefore / interestOwed < input.IcTrigger)
                    {
                        // A failed coverage test diverts all remaining interest cash, which the
                        // Min below caps at the cash on hand.
                        shortfall = double.PositiveInfinity;
                    }
                    if (shortfall > 1e-12)
                    {
                        var diverted = Math.Min(cashA, shortfall);
                        cashA -= diverted;
                        cashB += diverted;
                        interestDiverted += diverted;
                    }
                }
            }

            var arrears = classA.Sum(x => Math.Max(0d, x.InterestShortfall));
            // Interest cash beyond the arrears still owed to non-residual classes, which is what
            // the residual and the cures below may take.
            var unrecycledPrincipalProceeds = Math.Max(0d, cashA - arrears);
            // Excess interest first cures the principal deficiency; in the revolving period the cure is reinvested.
            if (proRataSupport && deficiency > 1e-12 && unrecycledPrincipalProceeds > 1e-12)
            {
                // The deficiency is reduced by the cure even when the revolving period sends that
                // cash back into the pool rather than to principal.
                var support = Math.Min(unrecycledPrincipalProceeds, deficiency);
                deficiency -= support;
                cashA -= support;
                var recycled = inRevolvingPeriod ? RecycleIntoPool(buckets, support) : 0d;
                if (recycled > 0d)
                {
                    poolRow.Reinvested += recycled;
                    poolRow.ClosingBalance += recycled;
                }
                cashB += support - recycled;
                interestDiverted += support;
                unrecycledPrincipalProceeds -= support;
            }

            // A fund turns its remaining excess interest into principal while any note is outstanding.
            if (fundStructure && unrecycledPrincipalProceeds > 1e-12)
            {
                if (classA.Any(x => x.Balance > 1e-9))
                {
                    cashA -= unrecycledPrincipalProceeds;
                    cashB += unrecycledPrincipalProceeds;
                    interestDiverted += unrecycledPrincipalProceeds;
                    unrecycledPrincipalProceeds = 0d;
                }
            }

            foreach (var slot in residual)
            {
                var input = slot.Input;
                if (!TrancheCadenceDue(input, month))
                {
                    continue;
                }
                var row = monthRows[input.TrancheId];
                // The first residual class due this month takes all interest cash beyond arrears,
                // so any later residual class finds nothing left.
                var paid = Math.Max(0d, cashA - arrears);
                row.InterestPaid = paid;
                cashA -= paid;
                slot.InterestShortfall = 0d;
                row.InterestShortfall = 0d;
            }

            // Principal is allocated by the deal's method: pro rata until a trigger is breached, shifting interest,
            // or sequential.
            if (proRataMethod && turboTriggered.Length == 0)
            {
                // Pro rata allocation is by each class's outstanding amount, and any principal
                // beyond what the classes owe stays in cashB.
                cashB = AllocateProRata(classA, cashB);
                poolRow.PrincipalAllocation = "Pro rata";
            }
            else if (shiftingInterest)
            {
                // The senior classes take their share of scheduled principal and a stepped-down share of unscheduled
                // receipts; the rest goes pro rata to the classes below, and anything left back to the seniors.
                var seniorBalance = seniorWaterfall.Sum(x => monthRows[x.Input.TrancheId].OpeningBalance);
                // The senior share is the seniors' opening balance over the pool's opening
                // balance, capped at one.
                var seniorShare = opening > 1e-9 ? Math.Min(1d, seniorBalance / opening) : 1d;
                // Once a trigger is breached the step-down stops: the senior classes take all unscheduled receipts.
                var stepDown = turboTriggered.Length > 0 ? 1d : SecuritisationDealCatalog.ShiftAt(shiftSchedule, (deal?.MonthsSinceClosing ?? 0) + month);
                // The step-down moves the senior share toward one. For example, a share of 0.8
                // with a step-down of 0.3 gives 0.86, and a step-down of 1 sends every unscheduled
                // receipt to the seniors.
                var seniorPrincipalRatio = seniorShare + stepDown * (1d - seniorShare);
                var unscheduled = Math.Max(0d, prepayments + recoveries + recovered);
                var principalReceipts = Math.Max(0d, scheduled) + unscheduled;
                // If cash falls short of this month's receipts, both parts are scaled down. Cash
                // beyond the receipts, carried from earlier months, goes to the seniors.
                var scale = principalReceipts > cashB && principalReceipts > 1e-12 ? cashB / principalReceipts : 1d;
                // For example, scheduled 10, unscheduled 20, cash 30, share 0.8 and ratio 0.86
                // give 8 + 17.2 = 25.2 to the seniors and 4.8 to the classes below.
                var senior = Math.Min(cashB, scale * (seniorShare * Math.Max(0d, scheduled) + seniorPrincipalRatio * unscheduled) + Math.Max(0d, cashB - principalReceipts));
                var subordinate = cashB - senior;
                var seniorRemainder = AllocateSequential(seniorWaterfall, senior);
                // The subordinated classes take their share, plus anything the seniors could not
                // absorb. What they cannot absorb goes back to the seniors in sequence, and any
                // remainder stays in cashB.
                seniorRemainder = AllocateProRata(subordinatedWaterfall, subordinate + seniorRemainder);
                cashB = AllocateSequential(seniorWaterfall, seniorRemainder);
                poolRow.SeniorPercentage = seniorShare;
                poolRow.SeniorPrepaymentPercentage = seniorPrincipalRatio;
                poolRow.PrincipalAllocation = "Shifting interest" + (turboTriggered.Length > 0 ? " (" + turboTriggered + ": no step-down)" : string.Empty);
            }
            else
            {
                foreach (var state in classA.Where(x => x.Allocated > 0))
                {
                    // Sequential pay releases any earlier allocation back to principal cash, so
                    // the sequential loop below redistributes it by priority.
                    cashB += state.Allocated;
                    state.Allocated = 0d;
                }
                poolRow.PrincipalAllocation = "Sequential" + (turboTriggered.Length > 0 ? " (" + turboTriggered + ")" : string.Empty);
            }

            if (inRevolvingPeriod)
            {
                poolRow.PrincipalAllocation += revolvingTrigger.Length > 0
                    ? " — revolving period; " + revolvingTrigger
                    : " — revolving period: principal collections reinvested";
            }
            // Each class due this month is paid what was allocated to it, up to its balance; any excess returns to
            // principal cash.
            foreach (var state in classA.Where(x => x.Allocated > 1e-12 && TrancheCadenceDue(x.Input, month)))
            {
                var row = monthRows[state.Input.TrancheId];
                var paid = Math.Min(state.Allocated, state.Balance);
                state.Balance -= paid;
                cashB += state.Allocated - paid;
                state.Allocated = 0d;
                row.PrincipalPaid += paid;
                row.ClosingBalance = state.Balance;
            }
            // Principal cash left over pays the classes sequentially by principal priority; a class that is not due
            // this month and is still owed holds back the classes below it.
            foreach (var state in states.OrderBy(x => x.Input.PrincipalPriority).ThenBy(x => x.Input.Seniority))
            {
                if (cashB <= 1e-12)
                {
                    break;
                }
                var input = state.Input;
                if (!TrancheCadenceDue(input, month))
                {
                    if (state.Owed > 1e-12)
                    {
                        break;
                    }
                    continue;
                }
                var row = monthRows[input.TrancheId];
                var pay = Math.Min(state.Owed, cashB);
                state.Balance -= pay;
                cashB -= pay;
                row.PrincipalPaid += pay;
                row.ClosingBalance = state.Balance;
            }

            // Prepayment premiums are shared in proportion to the principal each class received this month;
            // premiums not yet distributed carry to the next month.
            var premiumable = classA.Sum(x => monthRows[x.Input.TrancheId].PrincipalPaid);
            if (premiumCash > 1e-12 && premiumable > 1e-12)
            {
                foreach (var slot in classA)
                {
                    var row = monthRows[slot.Input.TrancheId];
                    if (row.PrincipalPaid > 0)
                    {
                        row.PrepaymentPremiumPaid += premiumCash * row.PrincipalPaid / premiumable;
                    }
                }
                premiumCash = 0d;
            }

            // Once every rated class is repaid, the residual class takes the remaining principal cash, the interest
            // cash beyond arrears and the undistributed premiums.
            if (classA.All(x => x.Balance <= 1e-9))
            {
                // Only a residual class that has no balance of its own and is due this month
                // absorbs the leftovers; otherwise they stay in the cash accounts.
                var sellersInterest = residual.FirstOrDefault(x => x.Balance <= 1e-9 && TrancheCadenceDue(x.Input, month));
                if (sellersInterest is not null)
                {
                    var absorbed = monthRows[sellersInterest.Input.TrancheId];
                    absorbed.PrincipalPaid += cashB;
                    cashB = 0d;
                    var remaining = Math.Max(0d, cashA - classA.Sum(x => Math.Max(0d, x.InterestShortfall)));
                    absorbed.InterestPaid += remaining;
                    cashA -= remaining;
                    absorbed.PrepaymentPremiumPaid += premiumCash;
                    premiumCash = 0d;
                }
            }

            // Under shifting interest, notes no longer backed by the pool, its pending recoveries and principal cash
            // are written down by loss priority.
            if (shiftingInterest)
            {
                // The backing is pool balances, plus queued recoveries, plus principal cash and
                // unpaid allocations. Any excess of all tranche balances over it is written down.
                var balanceNow = buckets.Sum(x => x.Balance + x.Recoveries.Sum(r => r.Amount)) + cashB + classA.Sum(x => x.Allocated);
                var principalOwed = states.Sum(x => x.Balance) - balanceNow;
                foreach (var state in states.Where(x => x.Balance > 1e-9).OrderBy(x => x.Input.LossPriority).ThenByDescending(x => x.Input.Seniority))
                {
                    if (principalOwed <= 1e-9)
                    {
                        break;
                    }
                    var writedown = Math.Min(state.Balance, principalOwed);
                    state.Balance -= writedown;
                    principalOwed -= writedown;
                    monthRows[state.Input.TrancheId].PrincipalWriteDown += writedown;
                    // A class written below its unpaid allocation keeps only its new balance, and
                    // the excess returns to principal cash.
                    if (state.Allocated > state.Balance)
                    {
                        cashB += state.Allocated - state.Balance;
                        state.Allocated = state.Balance;
                    }
                }
            }

            // When the pool is exhausted and no cash is left to pay out, or the horizon is reached, the remaining
            // notes are written off and the projection ends.
            var poolExhausted = month >= lastPoolMonth
                && buckets.All(x => x.Balance <= 1e-8 && x.Recoveries.Count == 0 && x.Unfunded <= 1e-8);
            var cashToPay = cashB + cashA + premiumCash + classA.Sum(x => x.Allocated) > 1e-8
                && (states.Any(x => x.Balance > 1e-9 && !x.Input.IsResidual) || residual.Count > 0);
            // While cash remains to pay out, the run continues past the last pool month until the
            // cash is spent or the horizon is reached.
            if (poolExhausted && (!cashToPay || month == period) && !fundAmortisation)
            {
                foreach (var state in states.Where(x => x.Balance > 1e-9).OrderBy(x => x.Input.LossPriority).ThenByDescending(x => x.Input.Seniority))
                {
                    var row = monthRows[state.Input.TrancheId];
                    row.PrincipalWriteDown += state.Balance;
                    state.Balance = 0d;
                    state.Allocated = 0d;
                    row.ClosingBalance = 0d;
                }
                deficiency = 0d;
                fundAmortisation = true;
            }

            foreach (var state in states)
            {
                var row = monthRows[state.Input.TrancheId];
                row.ClosingBalance = state.Balance;
                rows.WaterfallRows.Add(row);
                if (state.Input.TrancheId.Equals(invested.TrancheId, StringComparison.OrdinalIgnoreCase))
                {
                    // The invested class's flows are scaled by the holding share. Holder draws are
                    // subtracted from principal because the holder pays them in.
                    rows.InvestedCashflows.Add((month, paymentDate, timeYears,
                        (row.InterestPaid + row.PrepaymentPremiumPaid) * holdingShare,
                        (row.PrincipalPaid - row.Drawn) * holdingShare,
                        row.TotalCashflow * holdingShare));
                }
            }

            poolRow.InterestCashReserve = cashA;
            // Principal reserve includes allocations still waiting for a class's payment month.
            poolRow.PrincipalCashReserve = cashB + classA.Sum(x => x.Allocated);
            poolRow.PrincipalDeficiency = deficiency;
            poolRow.InterestDiverted = interestDiverted;

            if (fundAmortisation)
            {
                break;
            }
        }

        return rows;
    }

    /// <summary>Cashflows to the held share of the invested tranche.</summary>
    public static List<Cashflow> Cashflows(RunModel run, AssetInput asset, CurveSet curves, CurveScenario scenario)
        => Project(run, asset, curves, scenario).InvestedCashflows
            .Where(x => Math.Abs(x.TotalCashflow) > 1e-12)
            .Select(x => new Cashflow(x.TimeYears, x.TotalCashflow))
            .ToList();

    /// <summary>
    /// Converts an annual rate to a monthly one with the same compound survival. For example, 12% a
    /// year gives about 1.06% a month; a non-positive rate gives zero.
    /// </summary>
    private static double AnnualToMonthly(double annual) => annual <= 0 ? 0 : 1 - Math.Pow(1 - annual, 1.0 / 12.0);

    /// <summary>
    /// Annualised market-swap forward yield between two times, over a span of at least one month.
    /// </summary>
    public static double ReinvestmentYield(CurveSet curves, Regime regime, string currency, CurveScenario scenario, double start, double end, Func<double, double>? shift)
    {
        // The discount factor at time zero or earlier is one. Later factors come from the
        // market-swap projection zero rate with the optional shift.
        double df(double x) => x <= 1e-10 ? 1d
            : FloatingRateProjection.DiscountFactor(FloatingRateProjection.ProjectionZeroRate(curves, regime, currency, scenario, x, "Market swap", shift), x);
        var span = Math.Max(1.0 / 12.0, end - start);
        // The yield is annually compounded from the discount-factor ratio. For example, a ratio of
        // 1.02 over half a year gives 1.02^2 - 1, about 4.04%.
        return Math.Pow(df(start) / Math.Max(1e-12, df(start + span)), 1.0 / span) - 1.0;
    }

    /// <summary>
    /// Bullet pays the whole balance in its last month, and straight-line splits the balance evenly
    /// over the remaining months. Interest-only months are counted from the run month, not from
    /// loan age. Any other profile, or the amortising phase, uses a level annuity: 1200 at 0.5% a
    /// month over 12 months pays about 103.28, of which about 97.28 is principal.
    /// </summary>
    private static double ScheduledPrincipal(SecuritisationPoolInput input, double balance, double monthlyRate, int remainingMonths, int month)
    {
        var profile = input.AmortisationType.Trim();
        if (profile.Equals("Bullet", StringComparison.OrdinalIgnoreCase))
        {
            return remainingMonths <= 1 ? balance : 0d;
        }
        if (profile.Equals("Straight-line", StringComparison.OrdinalIgnoreCase))
        {
            return balance / remainingMonths;
        }
        if (profile.Equals("Interest-only then mortgage-style", StringComparison.OrdinalIgnoreCase)
            && month <= Math.Max(0, input.InterestOnlyMonths))
        {
            return 0d;
        }
        if (Math.Abs(monthlyRate) <= 1e-12)
        {
            // With a zero rate the annuity formula would divide by zero, so the balance is split
            // evenly instead.
            return balance / remainingMonths;
        }
        var payment = balance * monthlyRate / (1 - Math.Pow(1 + monthlyRate, -remainingMonths));
        return Math.Max(0d, payment - balance * monthlyRate);
    }

    /// <summary>Non-residual classes all owed, repaid sequentially up to the available principal.</summary>
    private static double AllocateSequential(IEnumerable<TrancheState> classes, double amount)
    {
        // Classes take principal in the order given, each up to what it still owes, and whatever
        // is left is returned to the caller.
        foreach (var state in classes)
        {
            if (amount <= 1e-12)
            {
                break;
            }
            var pay = Math.Min(amount, state.Owed);
            state.Allocated += pay;
            amount -= pay;
        }
        return Math.Max(0d, amount);
    }

    /// <summary>Non-residual classes all owed, repaid pro rata to balance up to the available principal.</summary>
    private static double AllocateProRata(IReadOnlyCollection<TrancheState> classes, double amount)
    {
        var owed = classes.Sum(x => x.Owed);
        if (amount <= 1e-12 || owed <= 1e-12)
        {
            return Math.Max(0d, amount);
        }
        // Each class gets its share of the amount paid in proportion to what it owes. For example,
        // 30 against amounts owed of 60 and 40 gives 18 and 12.
        var paid = Math.Min(amount, owed);
        foreach (var state in classes.ToList())
        {
            state.Allocated += paid * state.Owed / owed;
        }
        return Math.Max(0d, amount - paid);
    }

    /// <summary>
    /// The premium rate a yield-maintenance clause charges on a prepaid loan: the yearly reinvestment shortfall
    /// discounted over the protected months that remain, expressed as a rate on the prepaid balance and floored at
    /// the period's points rate, which also applies once no protected months remain.
    /// </summary>
    private static double YieldMaintenanceRate(
        CurveSet curves,
        Regime regime,
        SecuritisationPoolInput p,
        PrepaymentProtectionPeriod period,
        int monthsLeft,
        CurveScenario scenario,
        double t,
        Func<double, double>? floatingRateAdjustment)
    {
        // With no protected months left, the premium is just the period's points rate.
        if (monthsLeft <= 0)
        {
            return period.Rate;
        }
        var treasury = ReinvestmentYield(curves, regime, p.Currency, scenario, t, t + monthsLeft / 12.0, floatingRateAdjustment);
        // For a floating loan the shortfall is its margin; for a fixed loan, its coupon above the reinvestment yield.
        var coupon = p.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase) ? p.FloatingMargin : p.CouponRate - treasury;
        var monthlyTreasury = Math.Pow(1 + treasury, 1.0 / 12.0) - 1;
        var maturity = Math.Abs(monthlyTreasury) <= 1e-9 ? monthsLeft : (1 - Math.Pow(1 + monthlyTreasury, -monthsLeft)) / monthlyTreasury;
        // The monthly shortfall is discounted as an annuity. For example, a 6% coupon against a 4%
        // yield over 24 months gives 2%/12 times about 23.05, roughly 3.84%, unless the points
        // rate is higher.
        return Math.Max(period.Rate, Math.Max(0d, coupon) / 12 * maturity);
    }

    /// <summary>
    /// Reinvests revolving-period collections across the live pool buckets in proportion to their balances,
    /// returning what went in.
    /// </summary>
    private static double RecycleIntoPool(List<BucketState> buckets, double amount)
    {
        // Only buckets with a live balance receive reinvestment. For example, 10 spread over
        // balances of 60 and 40 adds 6 and 4.
        var commitments = buckets.Where(x => x.Balance > 1e-10).Sum(x => x.Balance);
        if (amount <= 1e-12 || commitments <= 1e-10)
        {
            return 0d;
        }
        foreach (var bucket in buckets.Where(x => x.Balance > 1e-10).ToList())
        {
            bucket.Balance += amount * bucket.Balance / commitments;
        }
        return amount;
    }

    /// <summary>Whether a tranche pays on the run month, from its payment frequency; denser frequencies pay monthly.</summary>
    internal static bool TrancheCadenceDue(SecuritisationTrancheInput tr, int month)
        => month % Math.Max(1, 12 / Math.Clamp(tr.PaymentFrequency, 1, 12)) == 0;

    /// <summary>
    /// Mutable state of one collateral bucket, updated in place each month of the projection.
    /// </summary>
    private sealed class BucketState
    {
        public required SecuritisationPoolInput Input { get; init; }
        public double Balance { get; set; }

        /// <summary>Undrawn commitments the fund can still call.</summary>
        public double Unfunded { get; set; }

        /// <summary>Defeased part of the balance; it amortises but neither defaults nor prepays.</summary>
        public double Defeased { get; set; }
        /// <summary>
        /// Recoveries waiting for their payment month, each tagged with the month in which it
        /// lands.
        /// </summary>
        public Queue<(int Month, double Amount)> Recoveries { get; } = new();
        public IReadOnlyList<PrepaymentProtectionPeriod> Protection { get; init; } = [];
    }

    /// <summary>
    /// Mutable state of one tranche across the projection. InterestShortfall holds all interest
    /// owed and not yet paid, including this month's accrual.
    /// </summary>
    private sealed class TrancheState
    {
        public required SecuritisationTrancheInput Input { get; init; }
        public double Balance { get; set; }
        public double InterestShortfall { get; set; }

        /// <summary>Principal allocated to the class this month and not yet paid.</summary>
        public double Allocated { get; set; }

        /// <summary>Principal this class can still take — zero once paid down.</summary>
        public double Owed => Math.Max(0d, Balance - Allocated);
        /// <summary>Undrawn commitment of the holders — shrinks as draws fund the pool's calls.</summary>
        public double Unfunded { get; set; }
    }
}
