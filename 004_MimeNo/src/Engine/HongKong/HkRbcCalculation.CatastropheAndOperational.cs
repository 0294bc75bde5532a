/*
 * Works out two capital charges for the Hong Kong RBC calculation: catastrophe risk and
 * operational risk for each part. CalculateCatastrophe uses a direct natural catastrophe net loss
 * when one is given. Otherwise it turns each catastrophe exposure into a result row, combines the
 * net losses across regions within each peril using region correlations, and treats the perils as
 * independent. It then adds counterparty default on the recoveries and combines the natural and
 * the two man-made losses as a square root of summed squares. CalculateOperational reads the rows
 * already in _out.Liabilities. It first fills in each row's premium and average liability, then
 * chooses a premium or liability basis for each business from whole-insurer totals, and finally
 * writes each part's charge and note.
 */
using System.Globalization;
using MimeNo.Models;
using MimeNo.Engine.Canada;
using static MimeNo.Engine.Canada.CanadaCommon;

namespace MimeNo.Engine.HongKong;

internal sealed partial class HkRbcCalculation
{
    private void CalculateCatastrophe()
    {
        // A given NaturalCatastropheNetLoss takes priority: when it is present, the exposure rows
        // are neither read nor added to _out.Catastrophes, and a negative value becomes 0.
        var nc = _inputs.Item("NaturalCatastropheNetLoss");
        if (nc.HasValue)
        {
            S.NaturalCatastrophe = Math.Max(0.0, nc.Value);
            S.NaturalCatastropheSource = "HKRBC tab, NaturalCatastropheNetLoss";
        }
        else if (_inputs.CatastropheExposures.Count > 0)
        {
            // Counts every exposure row, skipped ones included, so the 1-based Order and the row
            // number in each warning match the row's position in the input.
            var order = 0;
            foreach (var exposure in _inputs.CatastropheExposures)
            {
                var region = HkRbcItemCatalog.NormalizeRegion(exposure.Region);
                var peril = HkRbcItemCatalog.NormalizePeril(exposure.Peril);
                var basis = HkRbcItemCatalog.NormalizeCatastropheBasis(exposure.Basis);
                var result = new HkRbcCatastropheResult
                {
                    Order = ++order,
                    Region = region,
                    Peril = peril,
                    Basis = basis,
                    Exposure = Math.Max(0.0, exposure.Exposure),
                    Note = exposure.Note ?? string.Empty
                };
                // When any of the three names fails to normalise, the raw input text is kept for
                // display and no factor or loss is computed for the row.
                if (region.Length == 0 || peril.Length == 0 || basis.Length == 0)
                {
                    result.Region = region.Length > 0 ? region : exposure.Region;
                    result.Peril = peril.Length > 0 ? peril : exposure.Peril;
                    result.Basis = basis.Length > 0 ? basis : exposure.Basis;
                    result.Note = (result.Note + " Not recognised (region, peril or basis): left out.").Trim();
                    Issue("Warning", "Catastrophe", string.Empty,
                        $"Catastrophe exposure row {order}: region '{exposure.Region}', peril '{exposure.Peril}' or basis '{exposure.Basis}' is not recognised; it is left out.");
                    _out.Catastrophes.Add(result);
                    continue;
                }
                // A recognised region and peril pair with no catastrophe factor is still listed,
                // but no loss is computed and no warning is raised.
                if (!HkRbcItemCatalog.HasCatastropheFactor(region, peril))
                {
                    result.Note = (result.Note + " Table 11 has no " + peril.ToLowerInvariant() + " factor for " + region + ": no loss.").Trim();
                    _out.Catastrophes.Add(result);
                    continue;
                }
                // For example, an exposure of 1,000,000 at factor 0.02 gives a gross loss of
                // 20,000. Recoveries of 5,000 leave a net loss of 15,000, and recoveries above the
                // gross loss floor the net loss at 0.
                result.Factor = HkRbcFactors.CatastropheFactor(_book, region, peril, basis, _basis).Value;
                result.GrossLoss = result.Exposure * result.Factor;
                result.Recoveries = Math.Max(0.0, exposure.Recoveries ?? 0.0);
                result.NetLoss = Math.Max(0.0, result.GrossLoss - result.Recoveries);
                _out.Catastrophes.Add(result);
            }
            // netLoss = sqrt(Σ_k [ Σ_i1 Σ_i2 β_i1,2 · FE_i1 · FE_i2 ]_k)   (r.68(7))
            var perils = new List<double>();
            // Only rows with a positive net loss reach the aggregation; the perils are independent.
            double peakZone = 0.0;
            // Perils are grouped by their normalised name, and rows sharing a region within a
            // peril are summed before the correlation step.
            foreach (var peril in _out.Catastrophes.Where(x => x.NetLoss > 0.0).GroupBy(x => x.Peril))
            {
                var regions = peril
                    .GroupBy(x => x.Region)
                    .Select(x => (Region: x.Key, NetLoss: x.Sum(y => y.NetLoss)))
                    .ToList();
                // The peak zone loss: the largest net loss (reinsurance recoveries deducted)
                // of any one region for any one peril.
                peakZone = Math.Max(peakZone, regions.Max(x => x.NetLoss));
                // Variance is the sum over every ordered region pair of correlation × loss × loss.
                // With regions of 100 and 50, self-correlations of 1 and a cross-correlation of
                // 0.25, it is 10,000 + 2,500 + 2 × 0.25 × 5,000 = 15,000, so sqrt gives about
                // 122.5. The floor at 0 keeps Math.Sqrt from returning NaN.
                var variance = 0.0;
                foreach (var a in regions)
                foreach (var b in regions)
                {
                    variance += HkRbcFactors.RegionCorrelation(_book, peril.Key, a.Region, b.Region, _basis) * a.NetLoss * b.NetLoss;
                }
                perils.Add(Math.Sqrt(Math.Max(0.0, variance)));
            }
            // The perils are independent, so their losses combine as a root of squares: 122.5 and
            // 80 give sqrt(15,000 + 6,400) ≈ 146.3. With no positive net loss, both the aggregate
            // and peakZone stay 0.
            var aggregate = Math.Sqrt(perils.Sum(x => x * x));
            // The reinsurer rating band 1 to 7 when given; otherwise the Unrated factor.
            var band = _inputs.Item("ReinsurerBand");
            // The range check runs before rounding, so 7.4 becomes "7" and 2.6 becomes "3", while
            // 0.7 or a missing band falls back to "Unrated".
            var bandResult = band.HasValue && band.Value >= 1 && band.Value <= 7
                ? ((int)Math.Round(band.Value)).ToString(CultureInfo.InvariantCulture)
                : "Unrated";
            // Totals the Recoveries stored on the rows; the exposure loop sets that value only on
            // rows that reached a factor.
            var recoveries = _out.Catastrophes.Sum(x => x.Recoveries);
            // The recoveries face counterparty default at the Table 11 factor for the rating band,
            // applied to the total recoveries whichever formula is used below.
            S.CatastropheRecoveriesDefault = recoveries * (recoveries > 0.0 ? HkRbcFactors.DefaultFactor(_book, bandResult).Value : 0.0);
            // Text appended to either source description, only when there is a default charge to
            // report.
            var factBand = S.CatastropheRecoveriesDefault > 0.0
                ? $"; plus {S.CatastropheRecoveriesDefault:N0} counterparty default on the recoveries {recoveries:N0} at {HkRbcItemCatalog.BandDisplay(bandResult).ToLowerInvariant()} (ReinsurerBand; r.68(9))"
                : string.Empty;
            // Amended picks the peak-zone formula; otherwise the plain aggregate is used and
            // peakZone is not used.
            if (Amended)
            {
                // The natural catastrophe charge is the larger of the peak zone loss and a
                // Table 11 share of the aggregate, scaled down where an input is given; the
                // recoveries counterparty default is added last (it is not part of that maximisation).
                var ratio = HkRbcFactors.PeakZoneAggregateShare(_book).Value;
                var scaleIn = _inputs.Item("PeakZoneScaleDown");
                // A missing input means no scaling, and values are clamped to [0, 1]. Example:
                // peak zone 100, ratio 50 % and aggregate 146.3 give max(100, 73.2) = 100, which a
                // scale of 0.8 turns into 80 before the default charge is added.
                var scaleDown = Math.Clamp(scaleIn ?? 1.0, 0.0, 1.0);
                S.NaturalCatastrophe = (Math.Max(peakZone, ratio * aggregate) * scaleDown) + S.CatastropheRecoveriesDefault;
                S.NaturalCatastropheSource =
                    $"Table 11 factors: the larger of the peak zone loss {peakZone:N0} and {ratio:P0} × the aggregate {aggregate:N0}" +
                    (scaleDown < 1.0 ? $", × {scaleDown:0.000}" : string.Empty) +
                    " (the aggregate is read as the regions combined with Tables 10–11)" +
                    factBand;
            }
            else
            {
                S.NaturalCatastrophe = aggregate + S.CatastropheRecoveriesDefault;
                S.NaturalCatastropheSource =
                    "Table 11 factors, regions combined with Sch. 7 Tables 10 (windstorm: Hong Kong, Macao, Chinese Mainland, Taiwan and the other regions as one) and 11 (earthquake: Hong Kong and the other regions), the perils independent" + factBand;
            }
        }
        else
        {
            // With neither input, the natural charge is 0. The information message is raised only
            // when a general-business property line exists.
            S.NaturalCatastrophe = 0.0;
            S.NaturalCatastropheSource = "No Catastrophe Exposures and no NaturalCatastropheNetLoss: 0";
            if (_out.Liabilities.Any(x => x.Business == "General" && HkRbcItemCatalog.IsPropertyLine(x.Line)))
            {
                Issue("Information", "Catastrophe", string.Empty, "Property business without Catastrophe Exposures or NaturalCatastropheNetLoss: the natural catastrophe risk is 0.");
            }
        }

        // manMadeNonSystemic and systemic net losses are the entity's own amounts.

        S.ManMadeNonSystemic = Math.Max(0.0, Item("ManMadeNonSystemicNetLoss"));
        // Negative man-made inputs become 0. The three losses then combine as a root of squares,
        // so natural 300, non-systemic 400 and systemic 0 give a catastrophe risk of 500.
        S.ManMadeSystemic = Math.Max(0.0, Item("ManMadeSystemicNetLoss"));
        // (r.68(5),(6))
        S.CatastropheRisk = Math.Sqrt((S.NaturalCatastrophe * S.NaturalCatastrophe) + (S.ManMadeNonSystemic * S.ManMadeNonSystemic) + (S.ManMadeSystemic * S.ManMadeSystemic));
    }

    /// <summary>
    /// Must run after _out.Liabilities and _parts are filled, since it writes premiums onto those
    /// rows and charges onto each part.
    /// </summary>
    private void CalculateOperational()
    {
        // "Other liability" rows get no premium or average liability here and are also left out of
        // every charge below.
        foreach (var liability in _out.Liabilities.Where(x => x.LiabilityKind != "Other liability"))
        {
            var input = _liabilityInputs[liability.LiabilityId];
            // A row without line input leaves lineInput null, and the ?. checks below then fall
            // through to the fallbacks.
            _liabilityLines.TryGetValue(input.Id, out var lineInput);
            var fx = Fx(_run, input.Currency);
            // A NaN or infinite premium is ignored and treated as if it were absent.
            if (lineInput?.GrossPremium12m is double premium && double.IsFinite(premium))
            {
                liability.GrossPremium12m = Math.Max(0.0, premium) * fx;
                liability.PremiumSource = "Liabilities tab, HKRBC_GrossPremium12m";
            }
            else if (input.InsuranceTerms is { } terms && (liability.Business == "Long-term" || liability.Component == "Premium liability"))
            {
                // For example, 200 policies × 50 premium gives 10,000, converted by fx. A negative
                // product is floored at 0.
                liability.GrossPremium12m = Math.Max(0.0, terms.PolicyCount * terms.PremiumPerPolicy) * fx;
                liability.PremiumSource = liability.GrossPremium12m > 0.0 ? "PolicyCount × PremiumPerPolicy (gross)" : "No premium (enter HKRBC_GrossPremium12m)";
            }
            else
            {
                // No premium is assigned in this branch; only the source text is set.
                liability.PremiumSource = "Outstanding claims row: no premium (or HKRBC_GrossPremium12m)";
            }
            // r.70(2): the average liability from the line input; the current estimate
            // stands in where none was supplied.
            liability.AverageLiability = lineInput?.AverageLiability is { } liabilities && double.IsFinite(liabilities)
                ? Math.Max(0.0, liabilities) * fx
                : Math.Max(0.0, liability.CurrentEstimate);
        }
        // The factors are read once and reused for the whole-insurer test and for every part.
        var ltPremFactor = HkRbcFactors.OperationalLongTermPremium(_book).Value;
        var ltLiabilityFactor = HkRbcFactors.OperationalLongTermLiability(_book).Value;
        var genPremFactor = HkRbcFactors.OperationalGeneralPremium(_book).Value;
        var genLiabilityFactor = HkRbcFactors.OperationalGeneralLiability(_book).Value;
        // r.70(2),(3): the premium or liability basis is chosen by whichever gives the
        // HIGHER charge for the insurer as a whole, per business, and that basis applies
        // to every part of that business. Classes C and H are charged on liabilities only.
        var claimsLiabilities = _out.Liabilities.Where(x => x.LiabilityKind != "Other liability").ToList();
        // Class C and H long-term rows stay out of the premium-or-liability test and the growth
        // charge; they are charged only on liabilities further down.
        bool Specified(HkRbcLiabilityChargeResult x) => x.Business == "Long-term" && !HkRbcItemCatalog.IsLinkedOrClassH(x.Class);
        bool Linked(HkRbcLiabilityChargeResult x) => x.Business == "Long-term" && HkRbcItemCatalog.IsLinkedOrClassH(x.Class);
        bool GeneralBusiness(HkRbcLiabilityChargeResult x) => x.Business == "General";
        var ltClaims = claimsLiabilities.Where(Specified).ToList();
        var genClaims = claimsLiabilities.Where(GeneralBusiness).ToList();
        // Ties go to the premium basis. Example: 2 % × 1,000,000 = 20,000 against 0.5 % ×
        // 3,000,000 = 15,000 chooses premium, and an empty business (0 ≥ 0) also chooses premium.
        var useLtPremium = ltPremFactor * ltClaims.Sum(x => x.GrossPremium12m) >= ltLiabilityFactor * ltClaims.Sum(x => x.AverageLiability);
        var useGenPremium = genPremFactor * genClaims.Sum(x => x.GrossPremium12m) >= genLiabilityFactor * genClaims.Sum(x => x.AverageLiability);
        // The premium growth charge for each business, measured against the prior-year premium.
        var ltGrowth = GrowthCharge(ltClaims, "LongTermGrossPremiumPriorYear", () => HkRbcFactors.OperationalLongTermGrowth(_book).Value, out var ltNote);
        var genGrowth = GrowthCharge(genClaims, "GeneralGrossPremiumPriorYear", () => HkRbcFactors.OperationalGeneralGrowth(_book).Value, out var genNote);
        // A part's share of the business' growth charge: by gross premium, or by row count
        // where there is no premium.
        double Share(List<HkRbcLiabilityChargeResult> y, List<HkRbcLiabilityChargeResult> whole)
        {
            // Example: a part with premium 300 out of 1,000 gets 0.3. With no premium, 2 rows out
            // of 5 get 0.4, and an empty business gives 0. Totals at or below 1e-9 count as no
            // premium.
            var entity = whole.Sum(x => x.GrossPremium12m);
            return entity > 1e-9 ? y.Sum(x => x.GrossPremium12m) / entity : (whole.Count > 0 ? (double)y.Count / whole.Count : 0.0);
        }
        // A part with no claims rows gets a value of 0 and an empty note.
        foreach (var part in _parts.Values)
        {
            var own = claimsLiabilities.Where(x => x.Part == part.Name).ToList();
            var classes = new List<string>();
            var value = 0.0;
            var specified = own.Where(Specified).ToList();
            if (specified.Count > 0)
            {
                var premium = specified.Sum(x => x.GrossPremium12m);
                var liability = specified.Sum(x => x.AverageLiability);
                // Applies the basis chosen for the whole insurer, even where this part alone would
                // come out higher on the other basis.
                var basis = useLtPremium ? ltPremFactor * premium : ltLiabilityFactor * liability;
                var growth = ltGrowth * Share(specified, ltClaims);
                value += basis + growth;
                classes.Add($"long-term (other than C and H): {(useLtPremium ? $"{ltPremFactor:P1} × premium {premium:N0}" : $"{ltLiabilityFactor:P2} × liabilities {liability:N0}")} = {basis:N0} (the {(useLtPremium ? "premium" : "liability")} basis is higher for the insurer as a whole)" + (growth > 0.0 ? $", plus {growth:N0} of the {ltNote}" : string.Empty));
            }
            var linked = own.Where(Linked).ToList();
            if (linked.Count > 0)
            {
                // Linked business has no premium alternative and no share of the growth charge.
                var factor = HkRbcFactors.OperationalLinkedLiability(_book).Value;
                var liability = linked.Sum(x => x.AverageLiability);
                value += factor * liability;
                classes.Add($"Class C and H: {factor:P2} × liabilities {liability:N0} = {factor * liability:N0}");
            }
            var general = own.Where(GeneralBusiness).ToList();
            if (general.Count > 0)
            {
                var premium = general.Sum(x => x.GrossPremium12m);
                var liability = general.Sum(x => x.AverageLiability);
                var basis = useGenPremium ? genPremFactor * premium : genLiabilityFactor * liability;
                var growth = genGrowth * Share(general, genClaims);
                value += basis + growth;
                classes.Add($"general: {(useGenPremium ? $"{genPremFactor:P2} × premium {premium:N0}" : $"{genLiabilityFactor:P2} × liabilities {liability:N0}")} = {basis:N0} (the {(useGenPremium ? "premium" : "liability")} basis is higher for the insurer as a whole)" + (growth > 0.0 ? $", plus {growth:N0} of the {genNote}" : string.Empty));
            }
            // The sum of the long-term, Class C and H, and general charges for this part, growth
            // shares included.
            part.OperationalRaw = value;
            part.OperationalNote = classes.Count > 0 ? "Operational risk: " + string.Join("; ", classes) + "." : string.Empty;
        }
    }
}
