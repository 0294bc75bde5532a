/*
 * Turns asset results into concentration exposure lines and charges capital on issuer groups whose
 * exposure exceeds a share of the total base. An asset with look-through exposures contributes one
 * line per positive exposure; otherwise the asset itself is one line. Each line gets an issuer,
 * group and treatment resolved through fallbacks. Lines marked as excluded are dropped. The rest
 * are grouped by treatment plus issuer group, and each group's excess over a threshold is charged
 * at a factor chosen from its treatment and exposure-weighted CQS. Group capital is allocated pro
 * rata back to each source asset's ConcentrationScr, and the total SCR is the square root of the
 * sum of squared group capitals.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Expanded concentration-risk treatment preserving sub-holding and look-through exposures.
/// </summary>
public static class ConcentrationRiskCalculator
{
    public static ConcentrationCalculationResult Calculate(RunModel run, IList<AssetResult> assetResults)
    {
        // Resetting first keeps repeated runs from adding to earlier allocations, since the
        // allocation loop only uses +=.
        foreach (var asset in assetResults) asset.ConcentrationScr = 0;
        // ToDictionary throws if two asset results, or two run assets below, share an id ignoring
        // case.
        var results = assetResults.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var assetLookup = run.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var lines = new List<ExposureLine>();
        foreach (var asset in assetResults.Where(x => x.BaseValue > 0))
        {
            // An asset result with no matching run asset has no issuer or CIC data, so it is left
            // out of the base entirely.
            if (!assetLookup.TryGetValue(asset.Id, out var input)) continue;
            if (asset.LookThroughExposures.Count > 0)
            {
                foreach (var referenceExposure in asset.LookThroughExposures.Where(x => x.BaseValue > 0))
                {
                    // Falls back from the exposure's own issuer to the wrapper asset's issuer,
                    // then to reference and asset names, so every line has some issuer key.
                    string issuer = FirstNonBlank(referenceExposure.Issuer, input.Issuer, referenceExposure.ReferenceName, asset.Name);
                    string group = FirstNonBlank(referenceExposure.IssuerGroup, input.IssuerGroup, issuer);
                    // Set when either field is missing on the exposure, even if the other was
                    // supplied, because a wrapper-level value may then have been used.
                    bool inferredGroup = string.IsNullOrWhiteSpace(referenceExposure.Issuer) || string.IsNullOrWhiteSpace(referenceExposure.IssuerGroup);
                    string issuerNote = referenceExposure.Note;
                    if (inferredGroup) issuerNote = JoinNotes(issuerNote, "Underlying issuer/group was not supplied; the fund wrapper issuer/group is used as an explicit conservative proxy. Replace with actual look-through issuer data for final concentration SCR.");
                    lines.Add(new ExposureLine
                    {
                        ParentAssetId = asset.Id,
                        ReferenceId = referenceExposure.ReferenceId,
                        ReferenceName = referenceExposure.ReferenceName,
                        Issuer = issuer,
                        IssuerGroup = group,
                        CicCode = FirstNonBlank(referenceExposure.CicCode, input.EffectiveCicCode),
                        Treatment = ResolveTreatment(referenceExposure.ConcentrationTreatment, referenceExposure.CicCode, referenceExposure.Cqs, issuerNote, referenceExposure.SpreadTreatment),
                        Cqs = NormalizeCqs(referenceExposure.Cqs),
                        Exposure = Math.Max(0, referenceExposure.BaseValue),
                        Note = issuerNote
                    });
                }
            }
            else
            {
                lines.Add(new ExposureLine
                {
                    ParentAssetId = asset.Id,
                    ReferenceId = asset.Id,
                    ReferenceName = asset.Name,
                    Issuer = FirstNonBlank(input.Issuer, asset.Name),
                    IssuerGroup = FirstNonBlank(input.IssuerGroup, input.Issuer, asset.Name),
                    CicCode = input.EffectiveCicCode,
                    Treatment = CashAndDeposits.OutsideConcentration(input) && IsAuto(input.ConcentrationTreatment)
                        ? "Excluded from concentration base"
                        : ResolveTreatment(input.ConcentrationTreatment, input.EffectiveCicCode, asset.Cqs, input.ConcentrationNotes, input.SpreadTreatment),
                    Cqs = NormalizeCqs(asset.Cqs),
                    Exposure = Math.Max(0, asset.BaseValue),
                    Note = input.ConcentrationNotes
                });
            }
        }

        var applicable = lines.Where(x => !x.Treatment.Equals("Excluded from concentration base", StringComparison.OrdinalIgnoreCase)).ToList();
        var output = new ConcentrationCalculationResult { AssetsBase = applicable.Sum(x => x.Exposure) };
        // A zero base would divide thresholds into nothing, so the result is returned with no
        // exposure rows.
        if (output.AssetsBase <= 1e-12) return output;

        // The key joins treatment and group, both trimmed and upper-cased. The same group under
        // two treatments becomes two separate charges, each with its own threshold.
        foreach (var group in applicable.GroupBy(x => x.Treatment.Trim().ToUpperInvariant() + "|" + FirstNonBlank(x.IssuerGroup, x.Issuer, x.ReferenceId).Trim().ToUpperInvariant(), StringComparer.OrdinalIgnoreCase))
        {
            double exposure = group.Sum(x => x.Exposure);
            if (exposure <= 1e-12) continue;
            // Exposure-weighted CQS rounds up. 60 at CQS 2 and 40 at CQS 3 average 2.4, which
            // becomes 3. The small epsilon stops an exact integer with rounding noise, such as
            // 2.0000000001, from stepping up.
            int wCqs = (int)Math.Ceiling(group.Sum(x => x.Exposure * NormalizeCqs(x.Cqs)) / exposure - 1e-12);
            wCqs = Math.Clamp(wCqs, 0, 6);
            // All lines in a group share the treatment apart from case and spacing, so the first
            // line's text stands for the group.
            string requestedTreatment = group.First().Treatment;
            var spec = Parameters(requestedTreatment, wCqs);
            double threshold = spec.threshold;
            double factor = spec.factor;
            string rule = spec.rule;
            // The threshold is a share of the whole applicable base. With a base of 1000 at CQS 3,
            // the threshold is 15, so an exposure of 40 gives an excess of 25 and capital of 25 ×
            // 0.27 = 6.75.
            double excess = Math.Max(0, exposure - output.AssetsBase * threshold);
            double capital = excess * factor;
            var first = group.First();
            var row = new ConcentrationExposureResult
            {
                SingleNameKey = group.Key,
                Issuer = FirstNonBlank(first.Issuer, first.ReferenceName),
                IssuerGroup = FirstNonBlank(first.IssuerGroup, first.Issuer, first.ReferenceName),
                Treatment = requestedTreatment,
                Exposure = exposure,
                AssetsBase = output.AssetsBase,
                WeightedCqs = wCqs,
                Threshold = threshold,
                ExcessExposure = excess,
                RiskFactor = factor,
                Capital = capital,
                Rule = rule,
                SourceAssetIds = string.Join(", ", group.Select(x => x.ParentAssetId).Distinct(StringComparer.OrdinalIgnoreCase)),
                ReferenceIds = string.Join(", ", group.Select(x => x.ReferenceId).Distinct(StringComparer.OrdinalIgnoreCase)),
                Note = string.Join(" | ", group.Select(x => x.Note).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
            };
            foreach (var line in group)
            {
                // Exposures of 30 and 10 in a group carrying capital 8 receive 6 and 2.
                double allocated = capital * line.Exposure / exposure;
                row.AssetAllocations.Add(new ConcentrationAssetAllocation
                {
                    AssetId = line.ParentAssetId,
                    ReferenceId = line.ReferenceId,
                    ReferenceName = line.ReferenceName,
                    Exposure = line.Exposure,
                    AllocatedCapital = allocated
                });
                // Lines whose parent has no asset result still appear in the allocation rows but
                // change no ConcentrationScr.
                if (results.TryGetValue(line.ParentAssetId, out var assetResult)) assetResult.ConcentrationScr += allocated;
            }
            output.Exposures.Add(row);
        }
        // Combines group charges as independent, via the square root of the summed squares, rather
        // than adding them.
        output.Scr = Math.Sqrt(output.Exposures.Sum(x => x.Capital * x.Capital));
        return output;
    }

    private static bool IsAuto(string? requested) => string.IsNullOrWhiteSpace(requested) || requested.Trim().Equals("Auto by CIC / asset treatment", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Precedence runs from an explicit non-auto request, then spread treatment, then CIC code and
    /// CQS, then a note mention, and finally the regular default.
    /// </summary>
    private static string ResolveTreatment(string? requested, string? cicCode, int cqs, string? note, string? spreadTreatment = null)
    {
        string value = (requested ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(value) && !value.Equals("Auto by CIC / asset treatment", StringComparison.OrdinalIgnoreCase)) return value;
        if (string.Equals(spreadTreatment?.Trim(), "Zero-rated sovereign/public-sector exposure", StringComparison.OrdinalIgnoreCase)) return "Zero-factor eligible exposure";
        if (string.Equals(spreadTreatment?.Trim(), "Qualifying residential mortgage", StringComparison.OrdinalIgnoreCase)) return "Excluded from concentration base";
        string cic = (cicCode ?? string.Empty).Trim();
        // CIC 26 or 27 gets covered-bond treatment only at normalised CQS 0 or 1; weaker ratings
        // fall through to later rules.
        if ((cic == "26" || cic == "27") && NormalizeCqs(cqs) <= 1) return "Covered-bond special treatment";
        if (cic.StartsWith("9", StringComparison.OrdinalIgnoreCase)) return "Single immovable property";
        if ((note ?? string.Empty).Contains("zero-rated sovereign", StringComparison.OrdinalIgnoreCase)) return "Zero-factor eligible exposure";
        return "Regular single-name exposure";
    }

    private static (double threshold, double factor, string rule) Parameters(string treatment, int cqs)
    {
        if (treatment.Equals("Zero-factor eligible exposure", StringComparison.OrdinalIgnoreCase))
            return (0.00, 0.00, "Eligible exposure assigned a zero concentration factor under the selected regulatory treatment.");
        if (treatment.Equals("Covered-bond special treatment", StringComparison.OrdinalIgnoreCase))
            return (0.15, 0.12, "Covered-bond special treatment: 15% relative excess threshold and 12% risk factor.");
        if (treatment.Equals("Single immovable property", StringComparison.OrdinalIgnoreCase))
            return (0.10, 0.12, "Single immovable-property treatment: 10% relative excess threshold and 12% risk factor.");
        // Regular exposures use the weighted CQS; 6, which also covers unrated and out-of-range
        // values, takes the highest factor.
        return cqs switch
        {
            0 or 1 => (0.030, 0.12, "Regular single-name exposure, CQS 0–1: 3% threshold and 12% risk factor."),
            2 => (0.030, 0.21, "Regular single-name exposure, CQS 2: 3% threshold and 21% risk factor."),
            3 => (0.015, 0.27, "Regular single-name exposure, CQS 3: 1.5% threshold and 27% risk factor."),
            _ => (0.015, 0.73, "Regular single-name exposure, CQS 4–6/unrated: 1.5% threshold and 73% risk factor.")
        };
    }

    /// <summary>
    /// Out-of-range values, including the default 9, count as 6, the weakest quality.
    /// </summary>
    private static int NormalizeCqs(int cqs) => cqs is < 0 or > 6 ? 6 : cqs;
    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string if none exists.
    /// </summary>
    private static string FirstNonBlank(params string[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;
    private static string JoinNotes(string? first, string second) => string.IsNullOrWhiteSpace(first) ? second : first!.Trim() + " " + second;

    /// <summary>
    /// One concentration contribution, either a look-through exposure or a whole asset, carrying
    /// the keys used for grouping and allocation.
    /// </summary>
    private sealed class ExposureLine
    {
        public string ParentAssetId { get; init; } = string.Empty;
        public string ReferenceId { get; init; } = string.Empty;
        public string ReferenceName { get; init; } = string.Empty;
        public string Issuer { get; init; } = string.Empty;
        public string IssuerGroup { get; init; } = string.Empty;
        public string CicCode { get; init; } = string.Empty;
        public string Treatment { get; init; } = string.Empty;
        public int Cqs { get; init; } = 9;
        public double Exposure { get; init; }
        public string Note { get; init; } = string.Empty;
    }
}
