/*
 * Computes the non-life insurance risk charge from detailed exposure rows, or returns the
 * explicitly supplied module when the run is not detailed. Each row is validated, mapped to a
 * geography region and a segment factor row, and paired with an FX rate. Rows that fail are
 * recorded as problems and dropped. Valid rows are pooled by region and segment into premium and
 * reserve risk. Mortgage and credit charges go to transfer totals; the remaining charges are
 * combined within category, then across categories in each region at 0.5, then across regions at
 * 0.25.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

public static class IcsNonLifeRiskCalculator
{
    public static IcsInsuranceDetailResult Calculate(RunModel run)
    {
        var result = IcsInsuranceSupport.Start(run, "NonLife", "Non-life insurance risk");
        // Non-detailed runs return before any exposure row is read.
        if (!result.Detailed)
        {
            result.Module = IcsInsuranceRiskCalculator.ExplicitModule(run, "NonLife", "Non-life insurance risk");
            return result;
        }

        IcsInsuranceSupport.SuppliedTotalsIgnored(run, result);
        var exposures = new List<Exposure>();
        // IDs are trimmed and compared case-insensitively, so "A1" and " a1 " collide and the
        // second row becomes a problem.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var input in run.IcsNonLifeExposures)
        {
            // Any ArgumentException from the checks or lookups below sends the row to Problem and
            // keeps it out of exposures. Its input audit entry is only written after the row is
            // added.
            try
            {
                if (string.IsNullOrWhiteSpace(input.Id) || !ids.Add(input.Id.Trim())) throw new ArgumentException("Exposure IDs must be non-empty and unique.");
                IcsInsuranceSupport.Evidence(input.IsComplete, input.Source);
                var geo = IcsGeography2024.Resolve(input.Jurisdiction);
                var factor = IcsNonLifeFactors2024.Resolve(input.SegmentId, geo);
                IcsInsuranceSupport.Amount(input.NetPremiumEarned, nameof(input.NetPremiumEarned));
                IcsInsuranceSupport.Amount(input.NetPremiumToBeEarned, nameof(input.NetPremiumToBeEarned));
                IcsInsuranceSupport.Amount(input.NetCurrentEstimate, nameof(input.NetCurrentEstimate));
                // The FX rate is stored per row and multiplies each amount when groups are pooled
                // below.
                exposures.Add(new(input, geo, factor, IcsInsuranceSupport.Fx(run, input.Currency)));
                result.Audit.Add(new()
                {
                    Area = "NonLife inputs", RecordId = input.Id, Jurisdiction = geo.Jurisdiction, Region = geo.Region,
                    Component = factor.Segment, Method = factor.SegmentId, Factor = factor.PremiumFactor,
                    ReserveFactor = factor.ReserveFactor, Status = IcsCalculationStatus.Complete, Source = input.Source,
                    Note = $"Calibration={geo.CalibrationSection}; category={factor.Category}; {factor.Reference}. Exposures are pooled by ICS segment before applying max(earned,to-be-earned)."
                });
            }
            catch (ArgumentException ex) { IcsInsuranceSupport.Problem(result, input.Id, ex.Message); }
        }

        // This tests the supplied count, not the valid count. If every row fails validation, only
        // the per-row problems are recorded.
        if (run.IcsNonLifeExposures.Count == 0)
            IcsInsuranceSupport.Problem(result, "Inputs",
                "No detailed Non-life exposures were supplied. Supply a documented zero row for a zero-exposure scope.");

        var segments = new List<Segment>();
        // The key pairs region with segment ID, so one segment used in two regions yields two
        // separate groups and charges.
        foreach (var group in exposures.GroupBy(x => (x.Geo.Region, x.Factor.SegmentId)))
        {
            // Factors, category and reference for the whole group come from its first row.
            var first = group.First().Factor;
            var earned = group.Sum(x => x.Input.NetPremiumEarned * x.Fx);
            var toEarn = group.Sum(x => x.Input.NetPremiumToBeEarned * x.Fx);
            var current = group.Sum(x => x.Input.NetCurrentEstimate * x.Fx);
            // The max is taken after pooling. For example, row A (earned 100, to-be-earned 0) plus
            // row B (earned 0, to-be-earned 80) gives exposure 100, not 180.
            var exposure = Math.Max(earned, toEarn);
            var premiumRisk = first.PremiumFactor * exposure;
            var reserveRisk = first.ReserveFactor * current;
            // Mortgage and credit add P and R with no diversification. Other categories use the
            // formula recorded in the audit: P=30, R=40 gives sqrt(900+1600+600) ≈ 55.68.
            var netting = first.Category is "Mortgage" or "Credit";
            var charge = netting ? premiumRisk + reserveRisk : IcsInsuranceSupport.Equicorrelation([premiumRisk, reserveRisk], .25);
            // Transferred charges leave non-life aggregation and never reach the category or
            // region steps.
            if (first.Category == "Mortgage") result.MortgageTransfer += charge;
            else if (first.Category == "Credit") result.CreditTransfer += charge;
            else segments.Add(new(group.Key.Region, first.Category, first.SegmentId, charge));
            result.Audit.Add(new()
            {
                Area = "NonLife segments", RecordId = first.SegmentId, Region = group.Key.Region, Component = first.Segment,
                Exposure = exposure, ReserveExposure = current, Factor = first.PremiumFactor, ReserveFactor = first.ReserveFactor,
                WithoutActions = charge, WithAllActions = charge,
                Method = netting ? "L2-174/175: sum, no diversification" : "sqrt(P^2 + R^2 + 2*25%*P*R)",
                Destination = first.Category == "Mortgage" ? "Market / RealEstate" : first.Category == "Credit" ? "Credit" : "NonLife",
                Status = IcsCalculationStatus.Complete, Source = first.Reference,
                Note = $"Net earned={earned:G17}; net to-be-earned={toEarn:G17}; P={premiumRisk:G17}; R={reserveRisk:G17}; category={first.Category}."
            });
        }

        var regions = new List<double>();
        foreach (var region in segments.GroupBy(x => x.Region))
        {
            var categories = new List<double>();
            foreach (var category in region.GroupBy(x => x.Category))
            {
                // Each category uses its own within-category correlation to combine its segment
                // charges in the region.
                var corr = IcsNonLifeFactors2024.CategoryCorrelation(category.Key);
                var amount = IcsInsuranceSupport.Equicorrelation(category.Select(x => x.Charge), corr);
                categories.Add(amount);
                result.Audit.Add(new()
                {
                    Area = "NonLife categories", Region = region.Key, Component = category.Key,
                    Factor = corr, WithAllActions = amount, Status = IcsCalculationStatus.Complete,
                    Method = "Within-category covariance", Source = "L2-176 / Table 13"
                });
            }
            // Category totals within a region are combined at correlation 0.5, and each regional
            // amount also becomes a module component.
            var regional = IcsInsuranceSupport.Equicorrelation(categories, .5);
            regions.Add(regional);
            result.Module.Components.Add(new IcsChargeComponentResult
            {
                Key = region.Key, Label = region.Key, Amount = regional,
                Source = "L2-177; Table 5 region, not factor-table section"
            });
            result.Audit.Add(new()
            {
                Area = "NonLife regions", Region = region.Key, Component = "Regional total", Factor = .5,
                WithAllActions = regional, Status = IcsCalculationStatus.Complete,
                Method = "Between-category covariance", Source = "L2-177"
            });
        }
        // Regions combine at 0.25, and that one value is also used for the without-actions and
        // gross totals.
        result.AfterNonFdbActions = result.WithAllActions = IcsInsuranceSupport.Equicorrelation(regions, .25);
        result.WithoutActions = result.AfterNonFdbActions;
        result.Gross = result.WithoutActions;
        IcsInsuranceSupport.Finish(result,
            "Table 14 exposures / segment / category / Table 5 region aggregation; net of supplied qualifying protections");
        // Clears GrossCharge on whichever audit entry is last once Finish has run.
        result.Audit.Last().GrossCharge = null;
        return result;
    }

    private sealed record Exposure(IcsNonLifeExposureInput Input, IcsGeographyRow Geo, IcsNonLifeFactorRow Factor, double Fx);
    private sealed record Segment(string Region, string Category, string Id, double Charge);
}
