/*
 * Turns the gap between a module's gross and net diversified capital into a contingent credit
 * charge on reinsurance recoverables. Calculate reads the module's recovery rows and settings from
 * the run and checks the rows against each component's gross-minus-net reduction. It spreads the
 * total reduction over the valid rows in proportion to their converted recoveries and adds each
 * share times a rating-and-maturity credit factor to the result's ContingentCredit. Faults are
 * recorded on the result as problems rather than thrown, and each allocation is written to the
 * audit trail.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsInsuranceRecoveries
{
    /// <summary>
    /// When atReportingDate is given, component reconciliation uses that result's reductions, while
    /// the amount allocated still comes from result.
    /// </summary>
    internal static void Calculate(RunModel run, IcsInsuranceDetailResult result, IcsInsuranceDetailResult? atReportingDate = null)
    {
        IcsInsuranceRecoveryInput[] rows = run.IcsInsuranceRecoveries.Where(x => IcsModuleKeys.Is(x.Module, result.Module.Key)).ToArray();
        bool noReinsurance = run.IcsInsuranceSettings.Where(x => IcsModuleKeys.Is(x.Module, result.Module.Key)).Any(x => x.NoReinsurance);
        // The mitigation is measured on diversified totals, so it can differ from the sum of
        // per-component reductions.
        double totalReduction = result.Gross - result.WithoutActions;
        if (totalReduction < -0.01)
        {
            IcsInsuranceSupport.Problem(result, "Recoverables", "Gross diversified capital is below net capital. Negative mitigation is not converted to a positive recoverable.");
            return;
        }
        // A shortfall of at most 0.01 counts as rounding and is floored to zero.
        totalReduction = Math.Max(0, totalReduction);
        Dictionary<string, double> componentReduction = Reductions(result);
        // Reductions floors each component at zero, so these sums are never negative.
        Dictionary<string, double> maturityReduction = atReportingDate is null ? componentReduction : Reductions(atReportingDate);
        if (noReinsurance)
        {
            // The module returns here whether or not a conflict was found, so no credit is ever
            // computed for it.
            if (rows.Length > 0 || totalReduction > .01 || componentReduction.Values.Sum() > .01 || maturityReduction.Values.Sum() > .01)
                IcsInsuranceSupport.Problem(result, "Recoverables", "NoReinsurance conflicts with recovery rows or gross/net reductions.");
            return;
        }
        // With no rows and no reduction above the 0.01 tolerance, there is nothing to allocate or
        // report.
        if (rows.Length == 0 && totalReduction <= .01 && componentReduction.Values.Sum() <= .01 && maturityReduction.Values.Sum() <= .01) return;
        List<(IcsInsuranceRecoveryInput Row, double Converted)> valid = [];
        HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);
        foreach (IcsInsuranceRecoveryInput row in rows)
        {
            try
            {
                // IDs are trimmed and compared case-insensitively, so "R1" and " r1" collide. Any
                // ArgumentException raised while checking a row records a problem under its ID and
                // leaves the row out of valid.
                if (string.IsNullOrWhiteSpace(row.Id) || !ids.Add(row.Id.Trim())) throw new ArgumentException("Recovery IDs must be unique and non-empty within a module.");
                IcsInsuranceSupport.Evidence(row.IsComplete, row.Source);
                if (!componentReduction.ContainsKey(row.Component)) throw new ArgumentException("Recovery component does not match a calculated module component.");
                if (string.IsNullOrWhiteSpace(row.CounterpartyGroup) || row.RatingCategory is < 0 or > 7) throw new ArgumentException("A reinsurer group and RC1–7 (or explicit unrated 0) are required.");
                IcsInsuranceSupport.Amount(row.EffectiveMaturityYears, nameof(row.EffectiveMaturityYears), false);
                // The recovery is converted with the run's FX rate for its currency, so rows in
                // different currencies can be summed.
                valid.Add((row, IcsInsuranceSupport.Amount(row.Recovery, nameof(row.Recovery), false) * IcsInsuranceSupport.Fx(run, row.Currency)));
            }
            catch (ArgumentException exception) { IcsInsuranceSupport.Problem(result, row.Id, exception.Message); }
        }

        // Component reconciliation only runs under the ICS basis. Otherwise the loop iterates an
        // empty collection.
        foreach (KeyValuePair<string, double> reduction in IcsBasis.Of(run).IsIcs ? maturityReduction : [])
        {
            double supplied = valid.Where(x => x.Row.Component.Equals(reduction.Key, StringComparison.OrdinalIgnoreCase)).Sum(x => x.Converted);
            if (!IcsInsuranceSupport.Close(supplied, reduction.Value)) IcsInsuranceSupport.Problem(result, reduction.Key, $"Recovery profile {supplied:G17} does not reconcile to the component's pre-action gross/net capital reduction {reduction.Value:G17}{(atReportingDate is null ? "." : " at the reporting date.")}");
        }
        // Counterparty names are trimmed and upper-cased for grouping, so differently spelled rows
        // of one reinsurer must still agree on maturity.
        foreach (var group in valid.GroupBy(x => (Counterparty: x.Row.CounterpartyGroup.Trim().ToUpperInvariant(), x.Row.RatingCategory)))
            if (group.Select(x => x.Row.EffectiveMaturityYears).Distinct().Count() != 1)
                IcsInsuranceSupport.Problem(result, group.Key.Counterparty, "Supply a single L2-254–257 effective maturity for each grouped reinsurer/rating category. Row splitting must not change the maturity factor.");
        double mitigationExposure = valid.Sum(x => x.Converted);
        // Without a positive profile there is no denominator for the proportional split.
        if (mitigationExposure <= 0 && totalReduction > .01)
        { IcsInsuranceSupport.Problem(result, "Recoverables", "A positive diversified recoverable has no valid rating/maturity allocation profile."); return; }
        foreach ((IcsInsuranceRecoveryInput row, double converted) in valid)
        {
            // Example: totalReduction 100 and converted recoveries 50 and 150 give allocations of
            // 25 and 75. Only the row proportions matter, not their absolute size.
            double allocated = mitigationExposure > 0 ? totalReduction * converted / mitigationExposure : 0;
            // Rating category 0 is passed as null to request the unrated factor.
            double factor = IcsCalibration2024.CorporateCreditFactor(row.RatingCategory == 0 ? null : row.RatingCategory, row.EffectiveMaturityYears, false);
            double contribution = allocated * factor;
            // The contribution is added to whatever ContingentCredit already holds.
            result.ContingentCredit += contribution;
            result.Audit.Add(new() { Area = "Contingent Credit", RecordId = row.Id, Component = row.Component, Exposure = allocated, Factor = factor, WithAllActions = contribution, Destination = "Credit (not concentration counterparty exposure)", Method = result.Module.Key == "Catastrophe" ? "L2-200/201; Table 23" : "L2-262; Table 23; supplied component-recovery profile", Status = result.Complete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Unverified, Source = row.Source, Note = $"{row.CounterpartyGroup}; RC={row.RatingCategory}; M={row.EffectiveMaturityYears:G17}; allocation denominator={mitigationExposure:G17}; gross diversified={result.Gross:G17}; net diversified={result.WithoutActions:G17}. No reduction of concentration E_i by contingent catastrophe recoveries." });
        }
        // Summary row tying the gross and net charges and the total reduction to the credit just
        // accumulated.
        result.Audit.Add(new() { Area = "Recoverable bridge", Component = result.Module.Key, GrossCharge = result.Gross, WithoutActions = result.WithoutActions, Exposure = totalReduction, WithAllActions = result.ContingentCredit, Destination = "Credit", Status = result.Complete ? IcsCalculationStatus.Complete : IcsCalculationStatus.Unverified, Method = "Difference of diversified gross/net charges; profile allocation, then rated effective-maturity factors", Source = "L2-200/201; L2-262" });
    }

    /// <summary>
    /// A net component missing from NetComponents counts as zero, so that component's whole gross
    /// becomes its reduction.
    /// </summary>
    private static Dictionary<string, double> Reductions(IcsInsuranceDetailResult result) => result.GrossComponents.ToDictionary(x => x.Key, x => Math.Max(0, x.Value - result.NetComponents.GetValueOrDefault(x.Key)), StringComparer.OrdinalIgnoreCase);
}
