/*
 * Works out the non-life underwriting requirement. Non-life liability rows are grouped by
 * sub-line, and each line gets a volume and a standard deviation that blends premium and reserve
 * risk. The lines are then correlated into premium and reserve risk. A Method 2 catastrophe figure
 * is combined with the entered Method 1 amount. Premium and reserve, lapse and catastrophe risk
 * are aggregated with a 3×3 correlation matrix, then mitigation, impairment and the first-party
 * requirement are applied. Results go to S and _out, with information issues and warnings raised
 * along the way; small currency, asset and comparer helpers follow.
 */
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

internal sealed partial class SamCalculation
{
    /// <summary>Liability rows by sub-line, charged to the premium and reserve risk standard deviations (FSI 4.3 5.20–5.23).</summary>
    private void CalculateNonLife()
    {
        // "Other liability" rows and rows whose Business is not "Non-life" are left out of every
        // figure below, including the catastrophe and note passes.
        var rows = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability" && x.Business == "Non-life").ToList();
        // The override is read first, but the model figure is still computed so the source text
        // can quote it.
        double? overrideRisk = _inputs.Item("NonLifeUnderwritingRisk");

        // The factor lookup runs only when rows exist, so `.Value` is never reached for a book
        // with no non-life business.
        double correlation = rows.Count > 0 ? SamFactors.PremiumReserveCorrelation(_book)!.Value : 0.5;
        var lines = new List<SamNonLifeLineResult>();
        int order = 0;
        // Groups follow the catalog order of sub-lines; a line missing from the catalog gets index
        // -1 and sorts first.
        foreach (var row in rows.GroupBy(x => x.Line).OrderBy(x => SamItemCatalog.NonLifeLines.ToList().IndexOf(x.Key)))
        {
            double premium = row.Sum(x => x.PremiumNext12m);
            double lastPremium = row.Sum(x => x.PremiumLast12m);
            double futureExisting = row.Sum(x => x.FuturePremiumExisting);
            double futureFuture = row.Sum(x => x.FuturePremiumFuture);
            // For example, next-12-month premium 100, last 120, future premiums 10 and 5 give 120
            // + 10 + 5 = 135.
            double premiumVolume = Math.Max(premium, lastPremium) + futureExisting + futureFuture;   // max 12-month premium plus future premiums
            double reserveVolume = row.Sum(x => x.ReserveVolume);
            var (premiumSigma, reserveSigma) = SamFactors.LineSigma(_book, row.Key);
            double volume = premiumVolume + reserveVolume;
            // This is sqrt(σp²P² + 2ρσpσrPR + σr²R²) / V. With σp 0.1, P 100, σr 0.2, R 100 and ρ
            // 0.5, it is sqrt(100 + 200 + 400) / 200 ≈ 0.132. A near-zero volume gives σ 0 rather
            // than a division by zero.
            double sigma = volume > 1e-9
                ? Math.Sqrt(Math.Max(0, premiumSigma * premiumSigma * premiumVolume * premiumVolume
                                      + 2 * correlation * premiumSigma * reserveSigma * premiumVolume * reserveVolume
                                      + reserveSigma * reserveSigma * reserveVolume * reserveVolume)) / volume : 0;
            var line = new SamNonLifeLineResult
            {
                Order = ++order, Line = row.Key,
                PremiumNext12m = premium, PremiumLast12m = lastPremium,
                FuturePremiumExisting = futureExisting, FuturePremiumFuture = futureFuture,
                PremiumVolume = premiumVolume, ReserveVolume = reserveVolume,
                Diversification = 1, Volume = volume, PremiumSigma = premiumSigma,
                ReserveSigma = reserveSigma, Sigma = sigma,
                Blocks = row.Count(),
                Note = $"Sub-line {SamItemCatalog.LineCode(row.Key)}: σ premium {premiumSigma:P1}, reserve {reserveSigma:P1} (FSI 4.3 Attachment 4); DIV = 1 (all business in one region, the simplification of FSI 4.3 5.20)"
            };
            // Stand-alone charge is multiplier × σ × volume, e.g. 3 × 0.132 × 200 ≈ 79.
            line.StandAlone = (rows.Count > 0 ? SamFactors.NonLifeMultiplier(_book)!.Value : 3) * sigma * volume;
            lines.Add(line);
        }
        _out.NonLifeLines.AddRange(lines);

        // Every ordered pair is summed, diagonal included, so each off-diagonal correlation is
        // counted twice, as a full quadratic form needs.
        double totalVolume = lines.Sum(x => x.Volume);
        double variance = 0;
        foreach (var left in lines)
        foreach (var right in lines)
            variance += SamFactors.LineCorrelation(_book, left.Line, right.Line) * left.Sigma * left.Volume * right.Sigma * right.Volume;
        // Max(0) keeps a slightly negative rounded variance out of Math.Sqrt.
        double nonLifeSigma = totalVolume > 1e-9 ? Math.Sqrt(Math.Max(0d, variance)) / totalVolume : 0;
        S.NonLifeVolume = totalVolume;
        S.NonLifeSigma = nonLifeSigma;
        S.PremiumReserveRisk = totalVolume > 0 ? SamFactors.NonLifeMultiplier(_book)!.Value * nonLifeSigma * totalVolume : 0;
        // The warning is raised once per run, whenever any grouped line carries this exact name.
        if (lines.Any(x => x.Line == "Reinsurance — Proportional"))
            Issue("Information", "Non-life", string.Empty, "Reinsurance — Proportional is read as commercial property (2b) for its standard deviations, correlations, MCR class and Method 2 events (model assumption): inwards proportional reinsurance takes the parameters of the direct sub-line it reinsures (FSI 4.3 Attachments 4 and 6, 18a and 18d; FSI 3 section 8) — enter it under that sub-line.");

        // Catastrophe premium is totalled per sub-line over all rows, independently of the line
        // results above.
        var gross = rows.GroupBy(x => x.Line).ToDictionary(g => g.Key, g => g.Sum(x => x.CatMethod2Premium), StringComparer.Ordinal);

        // Method 2 catastrophe figure: factor times the catastrophe premium of each event;
        // events 17 and 18 are added together, the other events are combined as independent.
        int catOrder = 0;
        double correlated = 0, farEast = 0;
        foreach (var evt in SamFactors.CatEvents)
        {
            // Sub-lines with no rows count as zero; an event with no premium is skipped and not
            // listed.
            double premium = evt.Lines.Sum(l => gross.GetValueOrDefault(l));
            if (premium <= 0) continue;
            double factor = SamFactors.CatFactor(_book, evt)!.Value;
            double amount = factor * premium;
            // Events 17 and 18 add linearly, then enter as one term. With 30 and 40 for them and
            // 50 and 120 for others, the result is sqrt(2500 + 14400 + 70²) ≈ 147.6.
            if (evt.Number is 17 or 18) farEast += amount;
            else correlated += amount * amount;
            _out.CatastropheEvents.Add(new SamCatastropheEventResult
            {
                Order = ++catOrder, Event = evt.Number, Name = evt.Name,
                Lines = string.Join(", ", evt.Lines.Where(l => gross.GetValueOrDefault(l) > 0)),
                GrossPremium = premium, Factor = factor, Amount = amount
            });
        }
        S.CatastropheMethod2 = Math.Sqrt(correlated + farEast * farEast);
        // Method 1 comes from the inputs and is floored at zero; it is combined with Method 2 as
        // independent, e.g. 60 and 80 give 100.
        S.CatastropheMethod1 = Math.Max(0, Item("CatastropheMethod1"));
        S.CatastropheRisk = Math.Sqrt(S.CatastropheMethod1 * S.CatastropheMethod1 + S.CatastropheMethod2 * S.CatastropheMethod2);

        // These lines carry catastrophe premium that no Method 2 event can take: lines with no
        // event, and the four terrorism sub-lines.
        var uncovered = rows
            .Where(x => (SamItemCatalog.NoCatastropheEvent(x.Line) || IsTerrorism(x.Line)) && x.CatMethod2Premium > 0)
            .Select(x => x.Line).Distinct().ToList();
        if (uncovered.Count > 0)
            Issue("Information", "Non-life catastrophe", string.Empty, string.Join(", ", uncovered) + ": no Method 2 event covers the (sub-)line (FSI 4.3 7.30; the crop standard deviations allow for catastrophes, Attachment 4 footnote 30; terrorism falls under the man-made scenarios of Method 1 — enter CatastropheMethod1).");
        // A row counts here when it has written premium and its line has an event. The row's
        // liability line must also be unknown, or have no catastrophe premium given and not
        // default to Method 2.
        var outside = rows
            .Where(x => !SamItemCatalog.Method2Only(x.Line) && !SamItemCatalog.NoCatastropheEvent(x.Line)
                        && x.PremiumNext12m + x.PremiumLast12m > 0
                        && (!_liabilityLines.TryGetValue(x.LiabilityId, out var raw)
                            || (raw.CatMethod2Premium is null && !Method2ByDefault(x.Line, raw.Line))))
            .Select(x => x.Line).Distinct().ToList();
        // The warning is dropped as soon as any positive Method 1 amount is entered.
        if (outside.Count > 0 && S.CatastropheMethod1 <= 0)
            Issue("Warning", "Non-life catastrophe", string.Empty, string.Join(", ", outside) + ": the South African exposures fall under catastrophe Method 1 (FSI 4.3 7.4: the natural catastrophe scenarios of Attachment 8 and the man-made scenarios of Attachment 9), which the tool does not model — enter its result as CatastropheMethod1 (SAM_CatMethod2Premium carries the premium of exposures outside South Africa or that cannot be segmented, 7.4–7.5).");

        // Lapse risk and the diversified aggregate net of the risk mitigation adjustment.
        S.NonLifeLapse = Math.Max(0, Item("NonLifeLapseRisk"));
        // The order premium and reserve, lapse, catastrophe must match the matrix rows and columns
        // set below.
        var components = new[] { S.PremiumReserveRisk, S.NonLifeLapse, S.CatastropheRisk };
        var matrix = new double[3, 3];
        matrix[0, 0] = matrix[1, 1] = matrix[2, 2] = 1;
        // With no rows the matrix stays the identity and no correlation factor is looked up.
        if (rows.Count > 0)
        {
            matrix[1, 0] = matrix[0, 1] = SamFactors.LapsePremiumReserveCorrelation(_book)!.Value;
            matrix[2, 0] = matrix[0, 2] = SamFactors.CatastrophePremiumReserveCorrelation(_book)!.Value;
            matrix[2, 1] = matrix[1, 2] = SamFactors.LapseCatastropheCorrelation(_book)!.Value;
        }
        // Negative components are floored at zero before summing; the diversified figure comes
        // from SamFactors.Aggregate.
        S.NonLifeUndiversified = components.Sum(x => Math.Max(0, x));
        S.NonLifeDiversified = SamFactors.Aggregate(components, matrix);
        S.NonLifeMitigation = Math.Max(0, Item("StopLossMitigation")) + Math.Max(0, Item("OtherRiskMitigation")) + Math.Max(0, Item("RiskSharingAdjustment"));
        S.RiskMitigationImpairment = Math.Max(0, Item("RiskMitigationImpairment"));
        S.FirstPartyRequirement = Math.Max(0, Item("FirstPartyRequirement"));
        // The floor applies after mitigation and impairment; the first-party requirement is added
        // outside it. For example, 100 − 30 + 5 = 75, plus 10 gives 85.
        S.NonLifeRisk = Math.Max(0, S.NonLifeDiversified - S.NonLifeMitigation + S.RiskMitigationImpairment) + S.FirstPartyRequirement;
        // "No non-life business" is shown only when there are no rows and no first-party
        // requirement.
        S.NonLifeRiskSource = rows.Count == 0 && S.FirstPartyRequirement <= 0 ? "No non-life business"
            : $"{rows.Count} non-life block(s) in {lines.Count} line(s)";
        // A reported figure replaces the model result, floored at zero, while the source text
        // keeps the model value.
        if (overrideRisk is double reported)
        {
            S.NonLifeRiskSource = $"SAM tab, NonLifeUnderwritingRisk (the model gives {S.NonLifeRisk:N0})";
            S.NonLifeRisk = Math.Max(0, reported);
        }

        // Per-row notes: each row's premium or reserve volume as a share of its line's volume.
        foreach (var row in rows)
        {
            // Lines with zero volume get no note, which also avoids dividing by zero.
            var line = lines.FirstOrDefault(x => x.Line == row.Line);
            if (line is null || line.Volume <= 0) continue;
            // Claims-provision rows are measured by reserve volume; all other components use the
            // same premium-volume rule as the line.
            double volume = (row.Component == "Claims provision" ? row.ReserveVolume
                : Math.Max(row.PremiumNext12m, row.PremiumLast12m) + row.FuturePremiumExisting + row.FuturePremiumFuture) / line.Volume;
            Note(row, $"Non-life {row.Line}, {row.Component.ToLowerInvariant()}: {volume:P1} of the line's volume {line.Volume:N0} (σ {line.Sigma:P2}).");
        }
    }

    /// <summary>
    /// A sub-line with no catastrophe premium given defaults to catastrophe Method 2 when it
    /// is a Method 2 only line, or when a line is supplied without its sub-line and a Method 2
    /// event covers the sub-line.
    /// </summary>
    private static bool Method2ByDefault(string line, string? supplied)
        => SamItemCatalog.Method2Only(line) || (SamItemCatalog.LineWithoutSubLine(supplied) is { Length: > 0 }
                                                && SamFactors.CatEvents.Any(e => e.Lines.Contains(line)));

    /// <summary>
    /// Only these four exact names count as terrorism.
    /// </summary>
    private static bool IsTerrorism(string line) => line is "Terrorism — Motor" or "Terrorism — Property"
        or "Terrorism — Engineering" or "Terrorism — Other";

    /// <summary>
    /// Order is the list count plus one, so components are numbered 1, 2, 3… in the order they are
    /// added.
    /// </summary>
    private void Add(string id, string group, string text, double amount, string note = "")
        => _out.Components.Add(new CanadaComponentResult { Order = _out.Components.Count + 1, ComponentId = id, Group = group, Component = text, Amount = amount, Note = note });

    /// <summary>
    /// Sums the non-home asset, mathematical reserve and provision positions by currency for
    /// the SAM1 composition check.
    /// </summary>
    private void Exposure(string? currency, double assets, double liabilities, double derivatives,
        ref (Dictionary<string, (double Assets, double Liabilities, double Derivatives)> positions, string Home) a)
    {
        // Currency codes are trimmed and upper-cased; blank codes and the home currency are not
        // accumulated.
        string key = (currency ?? string.Empty).Trim().ToUpperInvariant();
        if (key.Length == 0 || key == _home) return;
        // A currency seen for the first time starts from a zero tuple, so the amounts simply add
        // up.
        var position = a.positions.GetValueOrDefault(key);
        a.positions[key] = (position.Assets + assets, position.Liabilities + liabilities, position.Derivatives + derivatives);
    }

    /// <summary>
    /// Insurance participations, intangibles and tax assets filed as "Other asset" are excluded;
    /// every other row counts.
    /// </summary>
    internal static bool AssetComprising(SamAssetChargeResult x)
        => x.Category is not ("Insurance participation" or "Intangible asset")
           && (x.Category != "Other asset" || !IsTaxAsset(x.AssetName));

    /// <summary>
    /// Null or blank gives false; the match ignores case and surrounding spaces.
    /// </summary>
    internal static bool IsZar(string? ccy) => string.Equals((ccy ?? string.Empty).Trim(), "ZAR", StringComparison.OrdinalIgnoreCase);

    private sealed record ConcentrationEntry(string Key, string Kind, int Step, double Ead, SamAssetChargeResult Row);

    /// <summary>
    /// Key matches ignore case while Kind must match exactly.
    /// </summary>
    private sealed class KeyKindComparer : IEqualityComparer<(string Key, string Kind)>
    {
        public bool Equals((string Key, string Kind) a, (string Key, string Kind) b)
            => string.Equals(a.Key, b.Key, StringComparison.OrdinalIgnoreCase)
               && string.Equals(a.Kind, b.Kind, StringComparison.Ordinal);

        /// <summary>
        /// The key hash uses the same case-insensitive comparer as Equals, so keys differing only
        /// in case hash alike.
        /// </summary>
        public int GetHashCode((string Key, string Kind) k)
            => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(k.Key), k.Kind);
    }
}
