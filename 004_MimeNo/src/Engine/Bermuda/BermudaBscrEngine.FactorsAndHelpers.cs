/*
 * Supporting calculations for the Bermuda BSCR engine: a cash diversification factor, tooltip
 * text, rating-indexed factor tables, currency shocks, passing asset equity charges through to
 * liabilities, interest-rate stress on other liabilities, and small text and matrix helpers.
 * CashDiversificationFactor classifies each included asset, or a fund's cash look-through
 * holdings, through the override lookup and FirstNonBlank. ApplyLiabilityEquityPassThrough reads
 * the per-asset equity charges already stored on the output package, so those charges must be
 * filled in before it runs. ApplyOtherLiabilityInterest values OtherLiabilityCashflows on the
 * curve context. Norm supplies the trimmed, upper-case form used for most text matching and keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;
using MimeNo.Models;

namespace MimeNo.Engine.Bermuda;

public sealed partial class BermudaBscrEngine
{
    /// <summary>
    /// Groups cash exposure by issuer name and derives a factor from how much of the cash sits in
    /// the largest group. For example, groups of 60 and 40 give max/total 0.6, excess 0.4 × 0.4 =
    /// 0.16 and a factor of 0.84. A single group, or no cash at all, gives 1.0, and the result
    /// stays within 0.6 to 1.0. Cash group rows are also appended to the output workpaper.
    /// </summary>
    private static double CashDiversificationFactor(
        RunModel run,
        CalculationPackage package,
        IReadOnlyDictionary<string, BermudaItemOverrideInput> overrides,
        BermudaBscrCalculationPackage output)
    {
        // Keys ignore case, and ToDictionary throws if two asset results share an id that differs
        // only in case.
        var assets = package.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        var groups = new List<(string Name, double Exposure)> { };
        foreach (var input in run.Assets.Where(x => !x.LookThroughOnly))
        {
            // Only assets with a computed result and a positive base value can contribute cash.
            if (!assets.TryGetValue(input.Id, out var result) || result.BaseValue <= 0d) continue;
            TryOverride(overrides, "Asset", input.Id, out var item);
            // An override with Include set to false removes the asset from the cash pool entirely.
            if (item?.Include is false) continue;
            // A fund with look-through data contributes only its underlying cash holdings, unless
            // an override classifies it whole or it is a rated money market fund. In that case it
            // falls through and is classified as a single asset.
            if (input.IsFund && result.LookThroughExposures.Count > 0 && !ClassifiesWhole(item) && !RatedMoneyMarketFund(run, input, result))
            {
                foreach (var exposure in result.LookThroughExposures.Where(x => x.BaseValue > 0))
                    if (ClassifyFundExposure(exposure).AssetCategory.Contains("Cash", StringComparison.OrdinalIgnoreCase))
                    {
                        var name = FirstNonBlank(exposure.IssuerGroup, exposure.Issuer, exposure.ReferenceName, exposure.ReferenceId);
                        groups.Add((name, exposure.BaseValue));
                    }
                // The fund itself is never added once its look-through was used, so its value is
                // not counted twice.
                continue;
            }
            if (ClassifyAsset(run, input, result, item).AssetCategory.Contains("Cash", StringComparison.OrdinalIgnoreCase))
            {
                // The group name is taken, in this order, from the override's concentration group,
                // then issuer group, issuer, name and id.
                var group = FirstNonBlank(item?.ConcentrationGroup, input.IssuerGroup, input.Issuer, input.Name, input.Id);
                groups.Add((group, result.BaseValue));
            }
        }
        // Rows are written before the zero-total check, so an empty group list adds no rows but a
        // tiny positive total still records them.
        output.CashDiversificationGroups.AddRange(groups.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(g => new BermudaCashGroupWorkpaperRow(g.Key, g.Sum(x => x.Exposure))));
        var total = groups.Sum(x => x.Exposure);
        if (total <= 1e-12) return 1d;
        var max = groups.GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.Sum(x => x.Exposure)).DefaultIfEmpty(0d).Max();
        var excess = 0.4 * Math.Max(0d, 1d - max / total);
        return Math.Clamp(1d - excess, 0.6, 1.0);
    }

    /// <summary>
    /// Summarises look-through rows whose module matches exactly (ordinal, case-sensitive). It
    /// returns an empty string when none match, which callers can treat as "no tooltip".
    /// </summary>
    private static string LookThroughTooltip(
        IReadOnlyCollection<BermudaFactorWorkpaperRow> rows,
        string module,
        double charge)
    {
        var group = rows.Where(x => x.Module.Equals(module, StringComparison.Ordinal)).ToList();
        if (group.Count == 0) return string.Empty;
        return $"Look-through: {group.Count:N0} underlying holding(s) with exposure {group.Sum(x => x.Exposure):N0}, each at its own BMA factor; charge {charge:N0}.";
    }

    /// <summary>
    /// Builds text such as "Corporate &amp; Sovereign Bonds; rating 3: 1,000 × 1.5%." from the
    /// exposure and factor; the charge is used only to suppress the text when it is effectively
    /// zero.
    /// </summary>
    private static string FactorTooltip(BmaClassification c, double exposure, double charge, string currency)
    {
        if (charge <= 1e-12 || c.Factor <= 0d) return string.Empty;
        var rating = c.BscrRating.HasValue ? $"; rating {c.BscrRating}" : string.Empty;
        return $"{c.AssetCategory}{rating}: {exposure:N0} × {c.Factor:P1}.";
    }

    private sealed partial record BmaClassification(
        string AssetCategory, int? BscrRating, string EquityCategory, int EquityType, double Factor,
        bool FixedIncome, bool Equity, bool InterestSensitive, bool CurrencySensitive, bool ConcentrationEligible, string Note = "");

    /// <summary>
    /// Each rating table has nine entries with a zero first entry, and the factors rise along the
    /// array.
    /// </summary>
    private static readonly double[] CorporateFactors = { 0, .004, .008, .015, .030, .080, .150, .263, .350 };
    private static readonly double[] RmbsFactors = { 0, .006, .012, .020, .040, .110, .250, .350, .350 };
    private static readonly double[] AbsFactors = { 0, .005, .010, .018, .035, .100, .200, .300, .350 };
    private static readonly double[] CashFactors = { 0, .001, .002, .003, .005, .015, .040, .060, .090 };
    private static readonly double[] PreferredFactors = { 0, .006, .012, .020, .040, .110, .250, .350, .350 };
    // Page 130 shows the same seven product groups by effective-rating column, but the BMA credit-derivative charge is the
    // Table 24 market value x duration x change-in-spread formula. These are the S&P row values from the application guide;
    // they apply to both CDSC and CDSH.
    private static readonly double[] CreditDerivativeSpreadUpBps = { 0, 130, 150, 260, 450, 840, 1_620, 1_620, 1_620 };
    /// <summary>
    /// Symmetric 4×4 correlation between the four equity types: types 1 to 3 correlate at 0.75 with
    /// each other and at 0.50 with type 4. It is intended for use with Quadratic.
    /// </summary>
    private static readonly double[,] EquityCorrelation = { { 1.00, .75, .75, .50 }, { .75, 1.00, .75, .50 }, { .75, .75, 1.00, .50 }, { .50, .50, .50, 1.00 } };
    public static IReadOnlyList<string> AssetCategories { get; } = ["Cash and Cash Equivalents", "Corporate & Sovereign Bonds", "Residential Mortgage-Backed Securities", "CMBS / ABS", "Insured / guaranteed mortgages", "Other residential mortgages", "Other commercial and farm mortgages", "Collateral loans", "Other loans", "Policy loans", "Advances to affiliates", "Equity"];
    public static IReadOnlyList<string> EquityCategories { get; } = ["Type 1 — listed/developed", "Type 1 — preferred shares", "Type 1 — strategic listed", "Type 1 — duration based", "Type 2 — other equities", "Type 2 — other equities / other assets", "Type 2 — other equities / no look-through", "Type 2 — strategic unlisted", "Type 2 — letters of credit", "Type 2 — intangible assets", "Type 2 — pension benefit surplus", "Type 3 — infrastructure", "Type 4 — real estate 1", "Type 4 — real estate 2"];

    /// <summary>
    /// Both codes are normalised first, so case and surrounding spaces don't matter and two blank
    /// codes count as equal (shock 0). Each listed pair is symmetric, so EUR→DKK and DKK→EUR both
    /// give 0.0039. Any other differing pair, for example USD against GBP, falls to the 0.25
    /// default.
    /// </summary>
    internal static double CurrencyShock(string reportingCurrency, string currency)
    {
        var reporting = Norm(reportingCurrency); var asset = Norm(currency);
        if (reporting == asset) return 0;
        static bool Pair(string a, string b, string x, string y) => (a == x && b == y) || (a == y && b == x);
        // Page 131 shocks. Reporting-is-local exposures are the unlisted BMA "Other" currencies.
        if (Pair(reporting, asset, "USD", "BMD")) return 0;
        if (Pair(reporting, asset, "USD", "QAR")) return 0.05;
        if (Pair(reporting, asset, "USD", "HKD")) return 0.01;
        if (Pair(reporting, asset, "EUR", "DKK")) return 0.0039;
        if (Pair(reporting, asset, "EUR", "BGN")) return 0.0181;
        if (Pair(reporting, asset, "EUR", "XOF")) return 0.0218;
        if (Pair(reporting, asset, "EUR", "XAF")) return 0.0196;
        if (Pair(reporting, asset, "EUR", "KMF")) return 0.02;
        return 0.25;
    }

    /// <summary>
    /// Absolute exposure is used, so a short position of -200 in a currency shocked at 0.25 adds
    /// 50, the same as a long one.
    /// </summary>
    private static double GrossCurrencySensitivity(RunModel run, string currency, double exposure)
    {
        // CAR currency sensitivity is reporting-currency GROSS currency assets (page 15),
        // independently computed and not offset by foreign-currency liabilities.
        return Norm(currency).Equals(Norm(run.ReportingCurrency), StringComparison.OrdinalIgnoreCase)
            ? 0d
            : Math.Abs(exposure) * CurrencyShock(run.ReportingCurrency, currency);
    }

    /// <summary>
    /// A derivative counts as equity-like if its type mentions Equity or its underlying risk text
    /// names equity, property, real estate, infrastructure or commodities. A call or put option
    /// also counts when its risk text doesn't look rate, FX, credit or inflation based. Bond or
    /// loan text counts as rate-like unless it says convertible.
    /// </summary>
    private static bool IsEquityLike(DerivativeInput d)
    {
        var risk = Norm(d.BroaderTerms.UnderlyingRiskType);
        var equityLike = risk.Contains("EQUITY") || risk.Contains("PROPERTY") || risk.Contains("REAL ESTATE") || risk.Contains("INFRASTRUCTURE") || risk.Contains("COMMOD");
        var rateOrFxLike = risk.Contains("FX") || risk.Contains("CURRENCY") || risk.Contains("FOREIGN EXCHANGE") || risk.Contains("INTEREST") || risk.Contains("RATE") || risk.Contains("CREDIT") || risk.Contains("INFLATION") || ((risk.Contains("BOND") || risk.Contains("LOAN")) && !risk.Contains("CONVERTIBLE"));
        var optionFallback = d.DerivativeType.Contains("Call Option", StringComparison.OrdinalIgnoreCase) || d.DerivativeType.Contains("Put Option", StringComparison.OrdinalIgnoreCase);
        return d.DerivativeType.Contains("Equity", StringComparison.OrdinalIgnoreCase) || equityLike || (optionFallback && !rateOrFxLike);
    }

    // Unmapped assets carry a blank BMA classification.
    private static bool ClassificationResolved(BmaClassification c) =>
        !string.IsNullOrWhiteSpace(c.AssetCategory);

    /// <summary>
    /// Lets equity-sensitive insurance liabilities absorb part of the summed asset equity charges
    /// and returns the per-type offsets, which are zero or negative. Each liability's share is best
    /// estimate × sensitivity divided by total positive asset value, and the total share is capped
    /// at 1. Example: assets worth 1,000 with type charges [50, 20, 0, 0] and a liability of 400
    /// with sensitivity 0.5 give a share of 0.2. The liability charge is then -14 and the stresses
    /// are [-10, -4, 0, 0].
    /// </summary>
    private static double[] ApplyLiabilityEquityPassThrough(RunModel run, BermudaBscrCalculationPackage output)
    {
        var stresses = new double[4];
        // Grouping before ToDictionary keeps the first input for each id and avoids an exception
        // on duplicate ids.
        var liabilityInputs = run.Liabilities.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var candidates = output.Liabilities.Where(x => x.EquityApplicable && !x.IsOtherLiability).ToList();
        if (candidates.Count == 0) return stresses;
        var assetStresses = new[]
        {
            output.Assets.Sum(x => x.EquityType1Charge), output.Assets.Sum(x => x.EquityType2Charge),
            output.Assets.Sum(x => x.EquityType3Charge), output.Assets.Sum(x => x.EquityType4Charge)
        };
        // Non-finite or negative asset values are left out, so they cannot shrink the denominator.
        var totalAssetLoss = output.Assets.Sum(x => double.IsFinite(x.BaseValue) ? Math.Max(0d, x.BaseValue) : 0d);
        var weighted = candidates
            .Select(row =>
            {
                // A missing liability input or a sensitivity outside 0..1 is treated as 0 or
                // clamped into 0..1.
                var sensitivity = liabilityInputs.TryGetValue(row.LiabilityId, out var liability) ? Math.Clamp(liability.AlvirioMarketSensitivity, 0d, 1d) : 0d;
                return (Row: row, Sensitivity: sensitivity, Weighted: row.BaseValue > 0 && double.IsFinite(row.BaseValue) ? sensitivity * row.BaseValue : 0d);
            })
            .ToList();
        var totalWeighted = weighted.Sum(x => x.Weighted);
        var effectiveLoss = totalWeighted > 1e-12 && totalAssetLoss > 1e-12
            ? Math.Min(1d, totalWeighted / totalAssetLoss)
            : 0d;
        var totalLoss = assetStresses.Sum();
        foreach (var (row, sensitivity, share) in weighted)
        {
            // With no weight, no effective loss or no asset charge, the liability gets a zero
            // charge. The guarantee flag is set only when no market sensitivity was entered.
            if (share <= 1e-12 || effectiveLoss <= 0 || Math.Abs(totalLoss) <= 1e-12)
            {
                row.EquityCharge = 0;
                row.EquityGuaranteeNotCharged = sensitivity <= 0;
                row.EquityTooltip = sensitivity <= 0
                    ? "Equity-sensitive through guarantees or discretionary benefits, with no market sensitivity entered (ALVIRIO_MarketSensitivity): no share of the asset equity loss; guarantee costs belong to the LT variable annuity guarantee module."
                    : "No asset equity charge to pass through.";
                continue;
            }
            var passThrough = share / totalWeighted * effectiveLoss;
            // The charge is negative because the liability's value falls with its backing assets,
            // which offsets part of the asset loss.
            row.EquityCharge = -passThrough * totalLoss;
            for (var i = 0; i < 4; i++) stresses[i] -= passThrough * assetStresses[i];
            // Invariant culture keeps the tooltip's number format the same whatever the machine
            // locale.
            row.EquityTooltip = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Moves with its backing assets: best estimate {row.BaseValue:N0} × market sensitivity {sensitivity:0.##} is {passThrough:P1} of the assets, so it absorbs that share of the asset equity charge ({totalLoss:N0}).");
        }
        return stresses;
    }

    private static bool LiabilityRequiresEquityStress(LiabilityInput liability)
    {
        // A null terms object is replaced by defaults so the text and numeric checks below still
        // run.
        var terms = liability.InsuranceTerms ?? new InsuranceLiabilityTermsInput();
        var text = Norm(string.Join(" ", liability.LiabilityClass, terms.ProductArchetype, terms.ProjectionMode));
        return text.Contains("UNIT-LINKED") || text.Contains("UNIT LINKED") || text.Contains("PARTICIPAT") || text.Contains("WITH-PROFIT") || terms.UnitLinkedFundValuePerPolicy > 0 || terms.DiscretionaryBenefitRate > 0 || terms.OptionGuaranteeCostRate > 0;
    }

    internal static bool OtherLiabilityLikelyInterestSensitive(OtherLiabilityInput liability)
    {
        // Treats the liability as interest sensitive if it has a maturity or coupon, keyword text,
        // or one of three projection treatments. The comparisons against those treatments assume
        // ProjectionTreatment is not null.
        var text = Norm(string.Join(" ", liability.Category, liability.Name, liability.ProjectionTreatment));
        return liability.MaturityDate.HasValue || liability.CouponRate > 0 || text.Contains("DEBT") || text.Contains("FINANCIAL") || text.Contains("DEPOSIT") || text.Contains("PENSION") ||
               liability.ProjectionTreatment.Equals("Linear runoff", StringComparison.OrdinalIgnoreCase) ||
               liability.ProjectionTreatment.Equals("Bullet maturity", StringComparison.OrdinalIgnoreCase) ||
               liability.ProjectionTreatment.Equals("Refinance at maturity", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Scales projected cash flows so their base present value equals the liability amount,
    /// converts them to the reporting currency, then revalues them under both interest shocks. A
    /// rise in value is a loss; for example, a stressed value of 105 against a base of 100 is a
    /// loss of 5. The charge is the larger loss, floored at zero. It returns false and leaves the
    /// result untouched when there are no cash flows, the base PV is zero or non-finite, or a
    /// stressed value is non-finite.
    /// </summary>
    private static bool ApplyOtherLiabilityInterest(RunModel run, OtherLiabilityInput liability, BermudaLiabilityChargeResult result, BermudaCurveContext curves)
    {
        var localCashflows = OtherLiabilityCashflows(run, liability);
        if (localCashflows.Count == 0) return false;
        var basePv = localCashflows.Sum(x => curves.DiscountFactor(liability.Currency, "Base", x.Year) * x.Amount);
        if (!double.IsFinite(basePv) || Math.Abs(basePv) <= 1e-12) return false;
        var scale = liability.Amount / basePv;
        var fx = FxConverter.Rate(run, liability.Currency, run.ReportingCurrency);
        double ValueUnder(string scenario) => localCashflows.Sum(x => curves.DiscountFactor(liability.Currency, scenario, x.Year) * x.Amount) * scale * fx;
        var downValue = ValueUnder("InterestDown");
        var upValue = ValueUnder("InterestUp");
        if (!double.IsFinite(downValue) || !double.IsFinite(upValue)) return false;
        result.InterestDownValue = downValue; result.InterestUpValue = upValue;
        result.InterestDownLoss = downValue - result.BaseValue; result.InterestUpLoss = upValue - result.BaseValue;
        result.InterestRateCharge = Math.Max(0d, Math.Max(result.InterestDownLoss.Value, result.InterestUpLoss.Value));
        result.InterestTooltip = $"Interest rate stress: loss {result.InterestDownLoss:N0} under the downward shock, {result.InterestUpLoss:N0} under the upward shock; the larger loss applies.";
        return true;
    }

    /// <summary>
    /// Principal is ProjectionPrincipal, or Amount when that is absent, floored at zero. Linear
    /// runoff repays principal × rate each year plus coupon on the opening balance, for up to 100
    /// years. For example, 100 at a rate of 0.25 with a 0.04 coupon pays 29, 28, 27 and 26.
    /// Otherwise a maturity after the valuation date is required, and an empty list is returned
    /// when there is none.
    /// </summary>
    internal static List<(double Year, double Amount)> OtherLiabilityCashflows(RunModel run, OtherLiabilityInput liability)
    {
        var list = new List<(double Year, double Amount)>();
        var principal = Math.Max(0d, liability.ProjectionPrincipal ?? liability.Amount);
        if (principal <= 1e-12) return list;
        if ((liability.ProjectionTreatment ?? string.Empty).Equals("Linear runoff", StringComparison.OrdinalIgnoreCase))
        {
            var rate = Math.Clamp(liability.AnnualRunoffRate, 0d, 1d);
            if (rate <= 1e-12) return list;
            var remaining = principal;
            for (var year = 1; year <= 100 && remaining > 1e-8; year++)
            {
                var opening = remaining;
                var principalPayment = Math.Min(remaining, principal * rate);
                remaining -= principalPayment;
                list.Add((year, principalPayment + opening * Math.Max(0d, liability.CouponRate)));
            }
            return list;
        }
        if (liability.MaturityDate is not { } maturity || maturity.Date <= run.ValuationDate.Date) return list;
        // Years use a 365-day count with a floor of one day, so even a very near maturity yields a
        // positive time.
        var years = Math.Max(1d / 365d, (maturity.Date - run.ValuationDate.Date).TotalDays / 365d);
        var count = Math.Clamp(liability.CouponFrequency, 1, 12);
        var increment = 1d / count;
        // For example, 100 at a 6% coupon, paid twice a year, over 2.5 years pays 3 at 0.5, 1, 1.5
        // and 2, then 103 at 2.5. The 1e-10 tolerance stops a coupon date landing on maturity and
        // being duplicated by the final flow.
        if (liability.CouponRate > 0)
            for (double year = increment; year < years - 1e-10; year += increment)
                list.Add((year, principal * liability.CouponRate / count));
        list.Add((years, principal + principal * Math.Max(0d, liability.CouponRate) / count));
        return list;
    }

    /// <summary>
    /// Override keys are the normalised type and id joined by "|", such as "ASSET|ABC123", so the
    /// dictionary must be built with the same form.
    /// </summary>
    private static bool TryOverride(IReadOnlyDictionary<string, BermudaItemOverrideInput> overrides, string type, string id, [NotNullWhen(true)] out BermudaItemOverrideInput? result) => overrides.TryGetValue(Norm(type) + "|" + Norm(id), out result!);
    /// <summary>
    /// Computes sqrt(vᵀCv), flooring a negative sum at zero before the root. The matrix must be at
    /// least as large as the vector in both dimensions.
    /// </summary>
    private static double Quadratic(double[] v, double[,] corr) { var sum = 0d; for (var i=0;i<v.Length;i++) for (var j=0;j<v.Length;j++) sum += v[i]*v[j]*corr[i,j]; return Math.Sqrt(Math.Max(0,sum)); }
    private static RunModel DeepClone(RunModel run) => RunModelCloning.Clone(run, "Bermuda calculation clone failed.");
    private static string Norm(string? x) => (x ?? string.Empty).Trim().ToUpperInvariant();
    /// <summary>
    /// Matches a whole word bounded by anything other than A–Z or 0–9. The match is case-sensitive,
    /// so text and word should both be upper case (e.g. via Norm).
    /// </summary>
    private static bool HasWord(string text, string word) => Regex.IsMatch(text, "(?<![A-Z0-9])" + Regex.Escape(word) + "(?![A-Z0-9])");
    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// every value is blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) => values.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim() ?? string.Empty;
}
