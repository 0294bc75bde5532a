/*
 * Checks the securitisation pool buckets, deal-term rows and tranches of a run and records any
 * value the run will ignore, reinterpret or replace with a default as a warning or information
 * item in the diagnostics; the run itself is not changed. Check goes through the buckets first
 * (prepayment ramp and provisions), then each deal-term row (allocation mode, triggers,
 * shifting-interest schedule, pool balance, capital calls, revolving period, securitisation flag),
 * and last the tranches whose commitments have no deal row. CheckCollateral is a separate entry
 * point that checks sub-categories and STS flags. Structure ids are matched case-insensitively
 * throughout.
 */
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Workbook-import checks for the securitisation deals and buckets.
/// A value the parser or the run has to guess is flagged here, with the cell to change,
/// so the run isn't saved with a silent assumption.
/// </summary>
internal static class SecuritisationTermsImportChecks
{
    /// <summary>
    /// Table labels passed to every diagnostic raised for deal-term rows and pool rows.
    /// </summary>
    private const string Deals = "Securitisation Deals";
    private const string Pools = "Securitisation Pools";

    /// <summary>
    /// Each diagnostic carries a severity, the table, a location key, the message and the suggested
    /// change.
    /// </summary>
    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        foreach (var bucket in run.SecuritisationPools)
        {
            // Location key for bucket rows, for example "S1/B2".
            string where = bucket.StructureId + "/" + bucket.BucketId;
            bool funds = SecuritisationCatalog.IsFundInterests(bucket.SubCategory);
            
            // The ramp is checked for every bucket, fund interests included, before any of the
            // checks below can skip the bucket.
            if (!PrepaymentModel.TryNormalizeRamp(bucket.PrepaymentRamp, out _))
                diagnostics.Add(WorkbookIssueSeverity.Warning, Pools, where,
                    $"PrepaymentRamp '{bucket.PrepaymentRamp}' is not recognised; the bucket prepays at a constant rate.",
                    "Use Constant CPR or PSA ramp.");
            // With no provisions there is nothing to parse and no seasoning check, so the bucket
            // is done.
            if (bucket.PrepaymentProvisions.Length == 0) continue;
            // Buckets of fund interests skip the parse: a warning is enough because the provisions
            // are dropped.
            if (funds)
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Pools, where,
                    $"PrepaymentProvisions are ignored for a bucket of fund interests ({bucket.SubCategory}).",
                    "Leave the cell blank.");
                continue;
            }
            // When the text cannot be parsed, the seasoning checks below are skipped because they
            // need the parsed periods.
            if (!PrepaymentProtection.TryParse(bucket.PrepaymentProvisions, out var periods, out string error))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Pools, where,
                    $"PrepaymentProvisions '{bucket.PrepaymentProvisions}' cannot be read ({error}); the loans are treated as open.",
                    "Write the periods from origination, e.g. L(24) D(93) O(3), L(24) YM1(92) O(4) or 5%(12) 4%(12) O(36).");
                continue;
            }
            // Total length of the provisions in months, for example L(24) D(93) O(3) gives 120;
            // loans seasoned 120 months or more raise the "ended" note. Otherwise, a note about
            // zero seasoning is raised only when the first period is Open.
            int providedMonths = periods.Sum(x => x.Months);
            if (bucket.SeasoningMonths >= providedMonths)
                diagnostics.Add(WorkbookIssueSeverity.Information, Pools, where,
                    $"The loans are {bucket.SeasoningMonths} months old and their prepayment provisions ({PrepaymentProtection.Describe(periods)}) have ended: they are open.",
                    "Check SeasoningMonths: the provisions count from origination.");
            else if (bucket.SeasoningMonths == 0 && periods[0].Kind == PrepaymentProtectionKind.Open)
                diagnostics.Add(WorkbookIssueSeverity.Information, Pools, where,
                    "SeasoningMonths is 0: the prepayment provisions are applied from origination, as if the loans were new.",
                    "Enter the loans' age at the valuation date in SeasoningMonths.");
        }

        // The first row for each structure id wins; a later row with the same id in any letter
        // case is warned about and gets no further checks.
        var seenDeals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var deal in run.SecuritisationDeals)
        {
            string id = deal.StructureId;
            if (!seenDeals.Add(id))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                    $"Deal {id} has more than one row of deal terms; the first is used.", "Keep one row for each deal.");
                continue;
            }
            // The deal's tranches, used below for the note count, the seniority split and the
            // commitment totals.
            var dealTranches = run.SecuritisationTranches.Where(x => x.StructureId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
            // A row is unused only when its id matches neither a tranche nor a pool bucket; such a
            // row gets no further checks.
            if (dealTranches.Count == 0 && !run.SecuritisationPools.Any(x => x.StructureId.Equals(id, StringComparison.OrdinalIgnoreCase)))
            {
                diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                    $"Deal terms for {id}, which has no pool buckets or tranches; they are not used.",
                    "Start the row with the AssetId of the tranche held, as in the pool and tranche tables.");
                continue;
            }
            // After the warning the checks go on; the switch below runs only the case that matches
            // the normalized text.
            if (!SecuritisationDealCatalog.TryNormalizeAllocation(deal.PrincipalAllocation, out string normalized))
                diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                    $"PrincipalAllocation '{deal.PrincipalAllocation}' is not recognised; the deal pays sequentially.",
                    "Use Sequential, Pro rata or Shifting interest.");
            // Residual tranches are left out, so the note count and the senior/subordinate split
            // cover only the paying classes.
            var notes = dealTranches.Where(x => !x.IsResidual).ToList();
            switch (normalized)
            {
                case "Sequential":
                    // A loss trigger is flagged only when there is no revolving period, while a
                    // pool-factor trigger is flagged whenever it is positive.
                    if ((deal.SequentialTriggerLoss > 0 && deal.RevolvingPeriodMonths == 0)
                        || deal.SequentialTriggerPoolFactor > 0)
                        diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                            $"Deal {id} pays sequentially: its sequential triggers are not used.",
                            "The triggers apply to a Pro rata or Shifting interest deal.");
                    break;
                case "Pro rata":
                    // Fewer than two notes, including none at all, raises the note.
                    if (notes.Count < 2)
                        diagnostics.Add(WorkbookIssueSeverity.Information, Deals, id,
                            $"Deal {id} has one note: pro rata pay is the same as sequential pay.", "Check the deal's tranches.");
                    break;
                case "Shifting interest":
                    // Fires when no note is senior or every note is senior; with no notes at all,
                    // Any is false and the message says "no senior".
                    if (!notes.Any(x => x.IsSenior) || notes.All(x => x.IsSenior))
                        diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                            $"A shifting-interest deal needs senior and subordinate classes; deal {id} has {(notes.Any(x => x.IsSenior) ? "no subordinate" : "no senior")} class, so one group receives all the principal.",
                            "Mark the senior classes IsSenior TRUE and the subordinate classes FALSE in the tranche table.");
                    // Flags a pool-factor trigger on a shifting-interest deal; the loss trigger is
                    // not flagged in this case.
                    if (deal.SequentialTriggerPoolFactor > 0)
                        diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                            "SequentialTriggerPoolFactor is not used by a shifting-interest deal.",
                            "Use SequentialTriggerLoss to stop the step-down.");
                    // The parsed schedule is discarded; only the parse error text is used in the
                    // warning.
                    if (!SecuritisationDealCatalog.TryParseSchedule(deal.ShiftingInterestSchedule, out _, out string scheduleError))
                        diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                            $"ShiftingInterestSchedule '{deal.ShiftingInterestSchedule}' cannot be read ({scheduleError}); the standard schedule 0:1;60:0.7;72:0.6;84:0.4;96:0.2;108:0 is used.",
                            "Write month:shift pairs from closing, months ascending, e.g. 0:1;60:0.7;72:0.6;84:0.4;96:0.2;108:0.");
                    break;
            }
            // A filled schedule is flagged for any deal not normalized to Shifting interest.
            if (normalized != "Shifting interest" && deal.ShiftingInterestSchedule.Length > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                    "ShiftingInterestSchedule is only used by a shifting-interest deal.", "Leave the cell blank or set PrincipalAllocation to Shifting interest.");
            // All buckets of the deal, fund interests included, feed the balance check and both
            // helper checks.
            var poolBuckets = run.SecuritisationPools.Where(x => x.StructureId.Equals(id, StringComparison.OrdinalIgnoreCase)).ToList();
            // Negative bucket balances count as zero, so they cannot hide an overshoot.
            double poolTotal = poolBuckets.Sum(x => Math.Max(0.0, x.CurrentBalance));
            // A relative tolerance of one millionth allows for rounding, for example an original
            // balance of 100,000,000 accepts a current total up to 100,000,100; a zero or negative
            // original balance is not checked.
            if (deal.OriginalPoolBalance > 0 && poolTotal > deal.OriginalPoolBalance * 1.000001)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                    $"OriginalPoolBalance {deal.OriginalPoolBalance:N0} is below the current pool balance {poolTotal:N0}.",
                    "Enter the pool balance at closing, in the pool currency.");
            // Capital calls are checked before the revolving period, so their diagnostics come
            // first for each deal.
            CheckCapitalCalls(diagnostics, deal, poolBuckets, dealTranches);
            CheckRevolvingPeriod(diagnostics, deal, poolBuckets);
            // Information only: the flag changes the Solvency II treatment of the notes, not the
            // cash flows.
            if (!deal.AlvirioSecuritisationPosition)
                diagnostics.Add(WorkbookIssueSeverity.Information, Deals, id,
                    $"ALVIRIO_SecuritisationPosition is FALSE: for Solvency II the notes of {id} are rated debt (or unrated debt), not securitisation positions; its residual class keeps its securitisation treatment.",
                    "Keep the analysis that the structure is not a securitisation (Regulation (EU) 2017/2402, Art 2(1)) with the deal.");
        }

        // Only tranches whose structure has no deal-term row at all are flagged; a deal with
        // duplicate rows still counts as having terms.
        foreach (var tranche in run.SecuritisationTranches.Where(x => x.UnfundedCommitment > 0
            && !run.SecuritisationDeals.Any(d => d.StructureId.Equals(x.StructureId, StringComparison.OrdinalIgnoreCase))))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation Tranches", tranche.StructureId + "/" + tranche.TrancheId,
                $"Tranche {tranche.StructureId}/{tranche.TrancheId} has an UnfundedCommitment but the deal has no deal terms: the capital calls are paid from the collections.",
                "Add a row of deal terms with CapitalCallFunding Noteholders, or clear UnfundedCommitment.");
    }

    /// <summary>
    /// Checks the revolving period of one deal against its buckets.
    /// </summary>
    private static void CheckRevolvingPeriod(WorkbookImportDiagnostics diagnostics, SecuritisationDealInput deal,
        List<SecuritisationPoolInput> buckets)
    {
        // Nothing to check without a positive revolving period or without buckets.
        if (deal.RevolvingPeriodMonths <= 0 || buckets.Count == 0) return;
        string id = deal.StructureId;
        if (buckets.Any(x => SecuritisationCatalog.IsFundInterests(x.SubCategory)))
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                "RevolvingPeriodMonths is not used by a pool of fund interests; the distributions of " + id + " pay the notes.",
                "Leave the cell blank.");
            return;
        }
        // Shortest remaining term, floored at 1: buckets of 24 and 60 months give 24, so a
        // 30-month revolving period is reported as ending at month 23; a bucket with 0 months
        // gives 1 and an end at month 0.
        int poolEnd = buckets.Min(x => Math.Max(1, x.RemainingTermMonths));
        if (deal.RevolvingPeriodMonths >= poolEnd)
            diagnostics.Add(WorkbookIssueSeverity.Information, Deals, id,
                $"The revolving period of {deal.RevolvingPeriodMonths} months reaches the end of the shortest bucket ({poolEnd} months): it ends at month {Math.Max(0, poolEnd - 1)}.",
                "Model short receivables (cards, trade receivables) by their payment rate (AnnualCpr) over the term of the deal.");
    }

    /// <summary>
    /// Separate entry point from Check: it checks the collateral classification of buckets,
    /// tranches and plain assets.
    /// </summary>
    internal static void CheckCollateral(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        foreach (var bucket in run.SecuritisationPools)
        {
            // Sub-categories are matched to the list ignoring case; the message says an unlisted
            // one is read as Other ABS.
            if (!SecuritisationCatalog.SubCategories.Contains(bucket.SubCategory, StringComparer.OrdinalIgnoreCase))
                diagnostics.Add(WorkbookIssueSeverity.Information, Pools, bucket.StructureId + "/" + bucket.BucketId,
                    "SubCategory '" + bucket.SubCategory + "' is not one of the list: the regimes read the bucket as Other ABS.",
                    "Use one of: " + string.Join(", ", SecuritisationCatalog.SubCategories) + ".");
        }
        // An STS tranche is flagged when any bucket of its structure is CLO-like.
        foreach (var tranche in run.SecuritisationTranches.Where(x => x.IsSts))
        {
            if (run.SecuritisationPools.Any(p => p.StructureId.Equals(tranche.StructureId, StringComparison.OrdinalIgnoreCase)
                && SecuritisationCatalog.IsCloLike(p.SubCategory)))
                diagnostics.Add(WorkbookIssueSeverity.Warning, "Securitisation Tranches", tranche.StructureId + "/" + tranche.TrancheId,
                    $"Tranche {tranche.StructureId}/{tranche.TrancheId} is marked STS, but its pool is a CLO or CDO, which cannot be STS: it is charged as non-STS.",
                    "Set IsSTS to FALSE.");
        }
        // Assets not booked as securitisations are checked by their spread-treatment text: "STS"
        // must appear in upper case, and any form of "non-STS" clears the asset, so "Senior STS"
        // is flagged and "Senior non-STS" is not; a null treatment counts as empty and is never
        // flagged.
        foreach (var asset in run.Assets.Where(a => !a.IsSecuritisation && SecuritisationCatalog.IsCloLike(a.SecuritisationSubCategory)
            && (a.SpreadTreatment ?? string.Empty).Contains("STS", StringComparison.Ordinal)
            && !(a.SpreadTreatment ?? string.Empty).Contains("non-STS", StringComparison.OrdinalIgnoreCase)))
            diagnostics.Add(WorkbookIssueSeverity.Warning, "Assets", asset.Id,
                $"{asset.Id} is a {asset.SecuritisationSubCategory} with the STS spread treatment '{asset.SpreadTreatment}'; a CLO or CDO cannot be STS.",
                "Use the non-STS treatment of its seniority.");
    }

    /// <summary>
    /// Checks how the capital calls of one deal are funded against the buckets' and tranches'
    /// unfunded commitments.
    /// </summary>
    private static void CheckCapitalCalls(WorkbookImportDiagnostics diagnostics, SecuritisationDealInput deal,
        IReadOnlyList<SecuritisationPoolInput> buckets, IReadOnlyList<SecuritisationTrancheInput> tranches)
    {
        string id = deal.StructureId;
        // Only the warning depends on this parse; whether the noteholders fund the calls is read
        // from FundedByHolders.
        if (!SecuritisationDealCatalog.TryNormalizeCallFunding(deal.CapitalCallFunding, out string funding))
            diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                "CapitalCallFunding '" + deal.CapitalCallFunding + "' is not recognised; the capital calls are paid from the collections.",
                "Use Collections or Noteholders.");
        bool hasFunds = buckets.Any(x => SecuritisationCatalog.IsFundInterests(x.SubCategory));
        bool holders = SecuritisationDealCatalog.FundedByHolders(deal);
        double commitments = tranches.Sum(x => x.UnfundedCommitment);
        // Noteholder funding needs fund-interest buckets; without them the deal gets this one
        // warning and no commitment checks.
        if (holders && !hasFunds)
        {
            diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                "CapitalCallFunding Noteholders applies to a pool of fund interests; deal " + id + " has none, so it is not used.",
                "Use it for a bucket of SubCategory CFO or Rated note feeder.");
            return;
        }
        // With collections funding, any positive class commitment is reported as unused.
        if (!holders)
        {
            if (commitments > 0)
                diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                    $"The classes of {id} have an UnfundedCommitment of {commitments:N0}, but the capital calls are paid from the collections: it is not used.",
                    "Set CapitalCallFunding to Noteholders, or clear UnfundedCommitment.");
            return;
        }
        // Unfunded commitments of the fund-interest buckets, compared with the classes' total
        // below.
        double funds = buckets.Where(x => SecuritisationCatalog.IsFundInterests(x.SubCategory)).Sum(x => x.UnfundedCommitment);
        // A zero or negative class total warns; otherwise a gap above 1% of the larger total
        // raises a note, for example 10,000,000 against 9,950,000 passes (50,000 ≤ 100,000) while
        // against 9,800,000 it does not.
        if (commitments <= 0)
            diagnostics.Add(WorkbookIssueSeverity.Warning, Deals, id,
                "The capital calls of " + id + " are funded by the noteholders, but no class has an UnfundedCommitment: they are paid from the collections.",
                "Enter in the tranche table what the holders of each class still have to fund.");
        else if (Math.Abs(commitments - funds) > 0.01 * Math.Max(commitments, funds))
            diagnostics.Add(WorkbookIssueSeverity.Information, Deals, id,
                $"The classes' commitments ({commitments:N0}) differ from the funds' unfunded commitments ({funds:N0}): calls beyond the classes' commitments are paid from the collections.",
                "Check UnfundedCommitment in the pool and tranche tables.");
    }
}
