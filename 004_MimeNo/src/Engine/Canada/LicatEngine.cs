/*
 * Computes a LICAT capital result for one run from the shared valuation. It charges each asset,
 * off-balance sheet exposure, interest rate scenario and insurance block, derives available
 * capital, then combines everything by region into the Base Solvency Buffer and the Total and Core
 * ratios. Calculate hands the work to a private Calculation object whose Run method calls the
 * steps in a fixed order. Each step writes into one output package and reads what earlier steps
 * left there. Region parameters, the currency-to-region map, hedge relief, level-and-trend parts
 * and the included temporary DTA are the state carried between steps.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Canada;

/// <summary>
/// Holds no fields of its own, so each Calculate call starts from a new Calculation and nothing
/// carries over from one run to the next.
/// </summary>
public sealed class LicatEngine
{
    /// <summary>
    /// Returns the full package on success. If a failure is raised that the solvency engine classes
    /// as a regime calculation failure, it returns a package that only reports that failure.
    /// </summary>
    public LicatCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);

        // Only exceptions that IsRegimeCalculationFailure accepts are caught; any other exception
        // reaches the caller. A caught one yields a new package with Calculated false, status
        // Failed and a single Error coverage issue carrying the message, so nothing from the
        // interrupted Calculation is returned.
        try
        {
            return new Calculation(run, shared).Run();
        }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            return new LicatCalculationPackage
            {
                Summary =
                {
                    Calculated = false,
                    Status = CanadaCalculationStatus.Failed,
                    StatusText = "LICAT could not be calculated: " + exception.Message
                },
                CoverageIssues =
                {
                    new CanadaCoverageIssue { Severity = "Error", Area = "Calculation", Message = exception.Message }
                }
            };
        }
    }

    /// <summary>
    /// LICAT liability product from the entry page, falling back to the product archetype and then the liability class.
    /// </summary>
    public static (string Product, string Source) ResolveProduct(LiabilityInput l, LicatLiabilityLineInput? line)
    {
        // An explicit LICAT_Product is used only when NormalizeCategory gives a non-empty
        // catalogue name; a blank or unrecognised entry falls through to the inference below.
        var explicitProduct = CanadaItemCatalog.NormalizeCategory(line?.Product, CanadaItemCatalog.LicatProducts);
        if (explicitProduct.Length > 0) return (explicitProduct, "Liabilities tab, LICAT_Product");

        // The archetype switch compares the trimmed text exactly and case-sensitively, while the
        // liability class and name are lower-cased so the substring tests further down ignore
        // case.
        var archetype = (l.InsuranceTerms?.ProductArchetype ?? string.Empty).Trim();
        var liabilityClass = (l.LiabilityClass ?? string.Empty).ToLowerInvariant();
        var name = (l.Name ?? string.Empty).ToLowerInvariant();
        var basis = $"Inferred from the product archetype '{archetype}'";
        switch (archetype)
        {
            // An immediate annuity is always treated as non-registered here; only an explicit
            // LICAT_Product of the registered payout annuity changes that.
            case "Immediate annuity": return ("Payout annuity — non-registered", basis + " (non-registered unless LICAT_Product says otherwise)");
            case "Deferred annuity": return ("Deferred / accumulation annuity", basis);
            case "Term protection":
            case "Whole-life / protection":
                // Protection blocks split on the name alone: a name such as "Group term cover"
                // contains "group" and becomes group life; anything else is individual life.
                return (name.Contains("group") ? "Group life insurance" : "Individual life insurance", basis);
            case "Participating savings": return ("Participating life insurance", basis);
            case "Unit-linked business": return ("Universal life / segregated fund", basis);
            case "Health / disability":
                // Health names are tested in this order, so a name containing both "critical" and
                // "disab" is classed as critical illness; a name with none of the keywords falls
                // to other accident and sickness.
                if (name.Contains("critical")) return ("Critical illness", basis + " and the name");
                if (name.Contains("long-term care") || name.Contains("ltc")) return ("Long-term care", basis + " and the name");
                if (name.Contains("disab") || name.Contains("income protection")) return ("Disability income", basis + " and the name");
                return ("Other accident and sickness", basis);
            case "Non-life premium provision":
            case "Non-life claims provision": return ("Property and casualty business", basis);
        }
        // Reached only when the archetype is empty or not in the switch. Keyword order matters: a
        // class "Unit-linked life" fails the annuity, protection and participating tests, matches
        // "unit" and becomes universal life before the broader "life" test is reached.
        var inferred = $"Inferred from the liability class '{l.LiabilityClass}'";
        if (liabilityClass.Contains("annuit")) return ("Payout annuity — non-registered", inferred);
        if (liabilityClass.Contains("protection")) return ("Individual life insurance", inferred);
        if (liabilityClass.Contains("participating")) return ("Participating life insurance", inferred);
        if (liabilityClass.Contains("unit")) return ("Universal life / segregated fund", inferred);
        if (liabilityClass.Contains("health")) return ("Other accident and sickness", inferred);
        if (liabilityClass.Contains("non-life") || liabilityClass.Contains("general")) return ("Property and casualty business", inferred);
        if (liabilityClass.Contains("life")) return ("Individual life insurance", inferred);
        // Anything that matches no keyword is excluded, and CalculateInsurance then gives it no
        // insurance charge.
        return ("Excluded — no insurance risk", inferred + ": no LICAT insurance risk type");
    }

    /// <summary>
    /// Parameters for one LICAT region after applying the Regions input. Each rate is paired with
    /// the factor-book entry it would default to, so the report can cite the factor even when a
    /// region input replaced the value. IndexSpreadSupplied tells a real zero spread apart from no
    /// spread given.
    /// </summary>
    private sealed record RegionParameters(
        string Region,
        double UltimateRate,
        CanadaFactor UltimateRateFactor,
        double UltimateShock,
        CanadaFactor UltimateShockFactor,
        double IndexSpread,
        bool IndexSpreadSupplied,
        double DiscountRate,
        CanadaFactor DiscountRateFactor,
        double CatastrophePerThousand,
        CanadaFactor CatastropheFactor);

    /// <summary>
    /// Carries all intermediate state for one run. It is built per call, and Run must be called
    /// once; the dictionaries and the output package are filled in place as the steps proceed.
    /// </summary>
    private sealed class Calculation(RunModel run, CalculationPackage shared)
    {
        private static readonly char[] SplitCharacters = [',', ';', ' '];
        private readonly RunModel _run = run;
        private readonly CalculationPackage _shared = shared;
        /// <summary>
        /// A run with no LICAT section still calculates, using empty inputs so every factor comes
        /// from the book defaults.
        /// </summary>
        private readonly LicatInputs _inputs = run.Licat ?? new LicatInputs();
        /// <summary>
        /// The factor book returns factor values, applies the LICAT factor overrides and keeps
        /// track of which factors and overrides were used; Run and Finish read that record at the
        /// end.
        /// </summary>
        private readonly CanadaFactorBook _book = new("LICAT", (run.Licat ?? new LicatInputs()).FactorOverrides);
        /// <summary>
        /// Per-item LICAT inputs keyed by the item id. The asset, liability and trade steps look up
        /// an item's line here and go on with defaults when there is none.
        /// </summary>
        private readonly Dictionary<string, CanadaAssetLineInput> _assetLines = CanadaCommon.ById(
            (run.Licat ?? new LicatInputs()).Assets, x => x.AssetId);
        private readonly Dictionary<string, LicatLiabilityLineInput> _liabilityLines = CanadaCommon.ById(
            (run.Licat ?? new LicatInputs()).Liabilities, x => x.LiabilityId);
        private readonly Dictionary<string, CanadaTradeLineInput> _tradeLines = CanadaCommon.ById(
            (run.Licat ?? new LicatInputs()).Trades, x => x.TradeId);
        private readonly RegimeCurveSet _curves = new(run.RegimeCurves);
        private readonly LicatCalculationPackage _out = new();
        /// <summary>
        /// Both region maps ignore case: region names from the catalogue and currency codes typed
        /// in the Regions section match whatever case the run uses.
        /// </summary>
        private readonly Dictionary<string, RegionParameters> _regions = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _currencyRegion = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only a starting value: Run replaces it with ResolveMainRegion before any charge step
        /// reads it.
        /// </summary>
        private string _mainRegion = "United Kingdom";
        /// <summary>
        /// Level-and-trend parts per region, nine slots in the same order as the level-and-trend
        /// array built in Aggregate. CalculateInsurance fills them, and the haircut in Aggregate
        /// reads them.
        /// </summary>
        private readonly Dictionary<string, double[]> _ltParts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-asset hedge relief, keyed by asset id. It is handed to the derivative calculation
        /// and later subtracted from each asset's market charge in Aggregate.
        /// </summary>
        private readonly Dictionary<string, double> _hedgeRelief = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The temporary DTA kept within the Tier 1 limit by CalculateCapital; Aggregate charges it
        /// as credit risk in the main region.
        /// </summary>
        private double _dtaTemporaryIncluded;

        /// <summary>
        /// Shorthand for the summary of the package being built. Every step writes its totals
        /// through it.
        /// </summary>
        private LicatSummary S => _out.Summary;

        /// <summary>
        /// Coverage issues collected here are shown with the results; any Warning among them turns
        /// a Complete status into Partial in Finish.
        /// </summary>
        private void Issue(string severity, string area, string itemId, string message)
            => _out.CoverageIssues.Add(new CanadaCoverageIssue { Severity = severity, Area = area, ItemId = itemId, Message = message });

        /// <summary>
        /// The order of calls matters. Regions must exist before liabilities can be mapped to them,
        /// and liabilities before the main region can be chosen. Assets come before loan
        /// commitments and derivatives, which read the asset rows. Capital comes before currency
        /// risk, which uses Available Capital for its exemption test. Insurance comes before
        /// Aggregate, which needs the region rows and level-and-trend parts, and Aggregate comes
        /// before Finish, which divides by the buffer.
        /// </summary>
        public LicatCalculationPackage Run()
        {
            // The run starts as Complete; the interest, insurance and Finish steps may lower it to
            // Partial, and only the catch in Calculate produces Failed.
            S.Calculated = true;
            S.Status = CanadaCalculationStatus.Complete;
            S.EntityName = _inputs.Settings.EntityName ?? string.Empty;

            PrepareRegions();
            var liabilities = PrepareLiabilities();
            // The main region receives derivatives, financing transactions, currency risk and the
            // DTA charge, and is the fallback region for assets without one.
            _mainRegion = ResolveMainRegion(liabilities);
            S.MainRegion = _mainRegion;

            CalculateAssets();
            CalculateLoanCommitments();
            CalculateDerivatives();
            CalculateFinancing();
            CalculateInterestRate(liabilities);
            CalculateCapital();
            CalculateCurrency();
            CalculateInsurance(liabilities);
            Aggregate();
            Finish();

            // Read after Finish so that every factor consulted in any step, including the ratio
            // and status steps, appears in the list.
            _out.Factors = _book.UsedFactors();
            return _out;
        }

        private void PrepareRegions()
        {
            // Region inputs with blank or unknown names are dropped, and when two inputs normalise
            // to the same region only the first is kept.
            var overrides = (_inputs.Regions ?? [])
                .Where(x => CanadaItemCatalog.NormalizeRegion(x.Region).Length > 0)
                .GroupBy(x => CanadaItemCatalog.NormalizeRegion(x.Region))
                .ToDictionary(g => g.Key, g => g.First());
            // Every catalogue region gets parameters, whether or not it has an input, so later
            // lookups by catalogue region always find an entry.
            foreach (var region in CanadaItemCatalog.Regions)
            {
                overrides.TryGetValue(region, out var o);
                var ultimateFactor = LicatFactors2025.UltimateRate(_book, region);
                var shockFactor = LicatFactors2025.UltimateRateShock(_book, region);
                var dfFactor = LicatFactors2025.InsuranceDiscountRate(_book, region);
                var catFactor = LicatFactors2025.MortalityCatastrophe(_book, region);
                // A spread counts as supplied only when a finite basis-point value is present; NaN
                // or infinity are treated as no input.
                var supplied = o?.IndexSpreadBp is { } bp && double.IsFinite(bp);
                // Each value is replaced field by field: an input that sets only UltimateRate
                // keeps the book's shock, discount rate and catastrophe rate. Basis points become
                // decimals, so a 25 bp shock becomes 0.0025.
                _regions[region] = new RegionParameters(
                    region,
                    o?.UltimateRate ?? ultimateFactor.Value, ultimateFactor,
                    (o?.UltimateRateShockBp is { } bps ? bps / 10000.0 : shockFactor.Value), shockFactor,
                    supplied ? o!.IndexSpreadBp!.Value / 10000.0 : 0.0, supplied,
                    o?.InsuranceDiscountRate ?? dfFactor.Value, dfFactor,
                    o?.CatastropheDeathsPerThousand ?? catFactor.Value, catFactor);
                // Currencies may be separated by commas, semicolons or spaces. When two regions
                // list the same currency, the region later in the catalogue order wins.
                if (!string.IsNullOrWhiteSpace(o?.Currencies))
                {
                    foreach (var currency in o.Currencies.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        _currencyRegion[currency] = region;
                }
            }
        }

        /// <summary>
        /// The Regions input overrides the catalogue's own currency mapping; the code is trimmed
        /// first so " USD" and "USD" resolve alike.
        /// </summary>
        private string RegionOfCurrency(string currency) =>
            _currencyRegion.TryGetValue((currency ?? string.Empty).Trim(), out var region)
                ? region
                : CanadaItemCatalog.RegionOfCurrency(currency);

        /// <summary>
        /// A configured main region that normalises to a catalogue name wins. Otherwise the region
        /// with the largest total absolute best estimate is used, and failing that the region of
        /// the reporting currency.
        /// </summary>
        private string ResolveMainRegion(List<LiabilityWork> liabilities)
        {
            var configured = CanadaItemCatalog.NormalizeRegion(_inputs.Settings.MainRegion);
            if (configured.Length > 0) return configured;
            // Sums of absolute values, so a negative best estimate still counts toward its region.
            // With Canada 500 and United States 300 the main region is Canada. With no liabilities
            // FirstOrDefault gives a zero value and the reporting currency decides. A tie goes to
            // the region met first.
            var (region, value) = liabilities.GroupBy(x => x.Region)
                .Select(g => (Region: g.Key, Value: g.Sum(x => Math.Abs(x.Row.BestEstimate))))
                .OrderByDescending(x => x.Value).FirstOrDefault();
            return value > 0 ? region : RegionOfCurrency(_run.ReportingCurrency);
        }

        /// <summary>
        /// The region comes from the asset's LICAT line when it normalises to a catalogue region,
        /// otherwise the main region, so it must run after _mainRegion is set.
        /// </summary>
        private string AssetRegion(string assetId, string currency)
        {
            var configured = _assetLines.TryGetValue(assetId, out var line) ? CanadaItemCatalog.NormalizeRegion(line.Region) : string.Empty;
            return configured.Length > 0 ? configured : _mainRegion;
        }

        /// <summary>
        /// Builds one charge row per asset in the shared valuation, either by look-through to the
        /// fund's holdings or by charging the asset as a whole. Each row carries a credit charge or
        /// a market charge, with the exposure and factor used.
        /// </summary>
        private void CalculateAssets()
        {
            // The loop follows the shared valuation's asset order; a shared asset with no matching
            // run asset is skipped, and so produces no row.
            var assets = CanadaCommon.ById(_run.Assets, x => x.Id);
            foreach (var asset in _shared.Assets)
            {
                if (!assets.TryGetValue(asset.Id, out var a)) continue;
                _assetLines.TryGetValue(a.Id, out var line);
                var profile = CanadaAssetClassifier.Classify(_run, a, asset, line, CanadaItemCatalog.LicatAssetCategories, true);
                var charge = new LicatAssetChargeResult
                {
                    AssetId = a.Id,
                    AssetName = a.Name,
                    AssetClass = a.AssetClass,
                    Currency = a.Currency,
                    Region = AssetRegion(a.Id, a.Currency),
                    Category = profile.Category,
                    CategorySource = profile.CategorySource,
                    Rating = profile.RatingRow,
                    RatingSource = profile.RatingSource,
                    MaturityYears = profile.MaturityYears,
                    BalanceSheetValue = asset.BaseValue
                };
                // Negative balances are floored to zero, so an overdrawn or negative asset draws
                // no charge but still appears with its balance sheet value.
                var exposure = Math.Max(0, asset.BaseValue);

                // Look-through applies only to a fund category that actually has holdings; a fund
                // with none falls to the else branch and is charged as a single holding.
                if (profile.Category == "Fund (look-through)" && asset.LookThroughExposures.Count > 0)
                {
                    charge.LookThrough = true;
                    foreach (var ex in asset.LookThroughExposures)
                    {
                        var (exCategory, exRating, exMaturity) = CanadaAssetClassifier.ClassifyLookThrough(ex, true);
                        var amount = Math.Max(0, ex.BaseValue);
                        // Each holding is charged at its own category, rating and maturity through
                        // the same Charge path as a direct asset, on its value floored at zero.
                        var credit = Charge(exCategory, exRating, exMaturity, amount, out var creditFactor, out var marketFactor, out _);
                        charge.LookThroughLines.Add(new LicatLookThroughLine
                        {
                            ReferenceId = ex.ReferenceId, ReferenceName = ex.ReferenceName,
                            Category = exCategory, Rating = exRating, Value = ex.BaseValue,
                            CreditFactor = creditFactor, CreditCharge = credit.CreditCharge,
                            MarketFactor = marketFactor, MarketCharge = credit.MarketCharge
                        });
                    }
                    // The row's factors are effective weighted averages. Holdings of 100 at 2% and
                    // 50 at 6% give a credit charge of 5 on an exposure of 150, so 3.33%. A
                    // holding enters the credit exposure only if it drew a credit charge or had a
                    // positive credit factor.
                    charge.CreditExposure = charge.LookThroughLines.Where(x => x.CreditCharge > 0 || x.CreditFactor > 0).Sum(x => Math.Max(0, x.Value));
                    charge.CreditCharge = charge.LookThroughLines.Sum(x => x.CreditCharge);
                    charge.MarketExposure = charge.LookThroughLines.Where(x => x.MarketFactor > 0).Sum(x => Math.Max(0, x.Value));
                    charge.MarketCharge = charge.LookThroughLines.Sum(x => x.MarketCharge);
                    // A null factor marks a fund with no holdings charged in that risk, rather
                    // than reporting zero.
                    charge.CreditFactor = charge.CreditExposure > 1e-12 ? charge.CreditCharge / charge.CreditExposure : null;
                    charge.MarketFactor = charge.MarketExposure > 1e-12 ? charge.MarketCharge / charge.MarketExposure : null;
                    charge.MarketRiskType = "Look-through";
                    charge.CoverageNote = "Look-through: each holding of the fund is charged at its own LICAT factor (5.4). Bond holdings use the reported duration as their term.";
                }
                else
                {
                    // A fund without look-through is recharged under the category
                    // NoLookThroughCategory picks; the coverage note below reports whether that
                    // was unlisted equity or common equity.
                    var fundWithoutLookThrough = profile.Category == "Fund (look-through)"
                        ? CanadaAssetClassifier.NoLookThroughCategory(_run, a) : profile.Category;
                    var charges = Charge(fundWithoutLookThrough, profile.RatingRow, profile.MaturityYears, exposure,
                        out var creditFactor, out var marketFactor, out var marketType);
                    charge.CreditCharge = charges.CreditCharge;
                    charge.MarketCharge = charges.MarketCharge;
                    charge.MarketRiskType = marketType;
                    // A non-empty market type means the asset went through a market risk branch of
                    // Charge, so the exposure is recorded on the market side and the credit side
                    // stays empty.
                    if (marketType.Length > 0)
                    {
                        charge.MarketExposure = exposure;
                        charge.MarketFactor = marketFactor;
                    }
                    else
                    {
                        // Excluded assets keep no credit exposure or factor, because their amount
                        // is deducted from capital through the capital items instead.
                        charge.CreditExposure = fundWithoutLookThrough == "Excluded — deducted from capital" ? 0 : exposure;
                        charge.CreditFactor = fundWithoutLookThrough == "Excluded — deducted from capital" ? null : creditFactor;
                    }
                    if (profile.Category == "Fund (look-through)")
                        charge.CoverageNote = fundWithoutLookThrough == "Common equity — unlisted / private"
                            ? "Fund of alternatives without look-through: charged as unlisted equity (5.2.1, a leveraged fund or partnership interest)."
                            : "Fund without look-through: charged as common equity, the highest-charge holding it may hold (5.4).";
                    else if (fundWithoutLookThrough == "Excluded — deducted from capital")
                        charge.CoverageNote = "Excluded: no charge. Enter the amount as a deduction in the LICAT Capital Items (for example GoodwillAndIntangibles).";
                    else if (NeedsMaturity(fundWithoutLookThrough, profile.RatingRow) && profile.MaturityYears is null)
                        charge.CoverageNote = "No maturity: the 10-year factor of the rating row is used.";
                }
                // Appended after any other note, so a negative fund or bond keeps its explanation
                // and gains this one.
                if (asset.BaseValue < 0) charge.CoverageNote = (charge.CoverageNote + " Negative balance: no credit or market charge.").Trim();
                _out.Assets.Add(charge);
            }
        }

        /// <summary>
        /// Adds an off-balance sheet charge for undrawn loan commitments onto the existing asset
        /// rows, so it must run after CalculateAssets.
        /// </summary>
        private void CalculateLoanCommitments()
        {
            var assets = CanadaCommon.ById(_run.Assets, x => x.Id);
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            foreach (var row in _out.Assets)
            {
                if (!assets.TryGetValue(row.AssetId, out var a)) continue;
                var undrawn = LoanCommitments.Undrawn(_run, a);
                // Only assets with a positive undrawn amount are charged; fully drawn loans are
                // left untouched.
                if (undrawn <= 0) continue;
                // Undrawn policy loans get a note and no charge.
                if (a.LoanSubtype.Equals("Policy loan", StringComparison.OrdinalIgnoreCase))
                {
                    row.CoverageNote = (row.CoverageNote + " Undrawn policy loans are not commitments (4.4): no charge.").Trim();
                    continue;
                }
                var (conversionCategory, conversionBasis) = LoanCommitments.LicatConversion(_run, a);
                var factor = LicatFactors2025.CommitmentConversion(_book, conversionCategory).Value;
                // Uses the loan's own credit factor from CalculateAssets. A row charged on the
                // market side, or excluded, has no credit factor and so draws no commitment
                // charge.
                var risk = row.CreditFactor ?? 0;
                // Converted to the reporting currency with the run's rate for the loan currency.
                row.CommitmentUndrawn = undrawn * CanadaCommon.Fx(_run, a.Currency ?? string.Empty);
                row.CommitmentConversionFactor = factor;
                // For example, an undrawn 1,000,000 with a 50% conversion factor and a 2% credit
                // factor gives a credit equivalent of 500,000 and a charge of 10,000.
                row.CommitmentCreditEquivalent = row.CommitmentUndrawn * factor;
                row.CommitmentCreditCharge = row.CommitmentCreditEquivalent * risk;
                row.CoverageNote = (row.CoverageNote
                    + $" Undrawn commitment {row.CommitmentUndrawn.ToString("N0", ic)} ({conversionBasis}): credit conversion factor {factor * 100:0.##}% (4.4.2), credit equivalent {row.CommitmentCreditEquivalent.ToString("N0", ic)} at the loan's credit factor {risk * 100:0.##}%: {row.CommitmentCreditCharge.ToString("N0", ic)} in the off-balance sheet credit risk (chapter 4).").Trim();
            }
        }

        /// <summary>
        /// Decides only whether the no-maturity coverage note is shown. Unrated debt uses a factor
        /// with no term, so a missing maturity does not matter there.
        /// </summary>
        private static bool NeedsMaturity(string category, string rating) =>
            (category is "Bond / loan" or "Infrastructure debt (Canadian permitted entity)"
                or "Securitisation" or "Resecuritisation") && rating != "Unrated";

        /// <summary>
        /// Charges one exposure: equity, preferred shares and property get a market factor and
        /// type, and every other category gets a credit factor. At most one of the two returned
        /// charges is non-zero.
        /// </summary>
        private (double CreditCharge, double MarketCharge) Charge(string category, string rating, double? maturity,
            double exposure, out double creditFactor, out double marketFactor, out string marketType)
        {
            creditFactor = 0; marketFactor = 0; marketType = string.Empty;
            // Missing maturity means the ten-year point of the rating row is used.
            var years = maturity ?? 10;
            switch (category)
            {
                case "Common equity — listed, developed market":
                    marketFactor = LicatFactors2025.EquityDeveloped(_book).Value; marketType = "Equity"; break;
                case "Common equity — listed, other market":
                    marketFactor = LicatFactors2025.EquityOther(_book).Value; marketType = "Equity"; break;
                case "Common equity — unlisted / private":
                    // Unlisted or private equity is charged the developed-market equity factor
                    // plus the unlisted add-on.
                    marketFactor = LicatFactors2025.EquityDeveloped(_book).Value + LicatFactors2025.EquityUnlistedAddOn(_book).Value; marketType = "Equity"; break;
                case "Infrastructure equity (Canadian permitted entity)":
                    marketFactor = LicatFactors2025.EquityInfrastructure(_book).Value; marketType = "Equity"; break;
                case "Preferred share":
                    marketFactor = LicatFactors2025.Preferred(_book, rating).Value; marketType = "Equity (preferred share)"; break;
                case "Investment property":
                case "Owner-occupied property":
                    marketFactor = LicatFactors2025.RealEstate(_book).Value; marketType = "Real estate"; break;
                // Every category not listed above, including unknown ones, goes to the credit
                // factor table.
                default:
                    creditFactor = CreditFactor(category, rating, years);
                    break;
            }
            return (exposure * creditFactor, exposure * marketFactor);
        }

        /// <summary>
        /// Arms are tried in order. Mortgage categories are caught by IsMortgage before the final
        /// arm. Any other category is charged as a bond, at the unrated factor or by rating and
        /// maturity.
        /// </summary>
        private double CreditFactor(string category, string rating, double maturity) => category switch
        {
            "Government / 0% entity" => LicatFactors2025.ZeroRisk(_book).Value,
            "Cash on premises" => LicatFactors2025.CashOnPremises(_book).Value,
            "Deposit / demand balance" => LicatFactors2025.Deposit(_book).Value,
            "Short-term instrument" => LicatFactors2025.ShortTerm(_book, rating).Value,
            "Impaired / restructured" => LicatFactors2025.Impaired(_book).Value,
            "Receivable — under 60 days" => LicatFactors2025.ReceivableCurrent(_book).Value,
            "Receivable — 60 days or more" => LicatFactors2025.ReceivableOverdue(_book).Value,
            "Asset held for sale" => LicatFactors2025.HeldForSale(_book).Value,
            "Other asset" => LicatFactors2025.OtherAsset(_book).Value,
            "Excluded — deducted from capital" => 0,
            "Infrastructure debt (Canadian permitted entity)" =>
                rating == "Unrated" ? LicatFactors2025.UnratedInfrastructure(_book).Value
                    : LicatFactors2025.Bond(_book, rating, maturity, "LICAT 2025, 3.1.2").Value,
            "Securitisation" => SecuritisationFactor(rating, maturity),
            "Resecuritisation" => Math.Min(1, LicatFactors2025.ResecuritisationMultiplier(_book).Value
                * SecuritisationFactor(rating, maturity)),
            _ when CanadaAssetClassifier.IsMortgage(category) => LicatFactors2025.Mortgage(_book, category).Value,
            _ => rating == "Unrated" ? LicatFactors2025.Unrated(_book).Value
                : LicatFactors2025.Bond(_book, rating, maturity, "LICAT 2025, 3.1.2").Value
        };

        /// <summary>
        /// Ratings AAA to BBB use the ordinary bond table. BB uses the BB bond factor times a
        /// securitisation multiplier. Any other rating, including Unrated, takes the single unrated
        /// securitisation factor.
        /// </summary>
        private double SecuritisationFactor(string rating, double maturity) => rating switch
        {
            "AAA" or "AA" or "A" or "BBB" => LicatFactors2025.Bond(_book, rating, maturity, "LICAT 2025, 3.1.2").Value,
            "BB" => LicatFactors2025.SecuritisationBbMultiplier(_book).Value
                * LicatFactors2025.Bond(_book, "BB", maturity, "LICAT 2025, 3.1.2").Value,
            _ => LicatFactors2025.SecuritisationUnrated(_book).Value
        };

        /// <summary>
        /// Counterparty factor for derivatives and financing transactions: the unrated factor or
        /// the bond factor by rating and term.
        /// </summary>
        private double CounterpartyFactor(string rating, double maturity)
        {
            return rating == "Unrated"
                ? LicatFactors2025.Unrated(_book).Value
                : LicatFactors2025.Bond(_book, rating, maturity, "LICAT 2025, 3.1.2").Value;
        }

        /// <summary>
        /// Bundles the LICAT factors that the shared counterparty credit code needs: derivative
        /// add-ons, the counterparty factor, the gross and net weights for netting, the equity
        /// factor and the prefix and reference used in its notes.
        /// </summary>
        private CanadaCounterpartyCredit.Factors CounterpartyFactors() => new(
            (category, maturity) => LicatFactors2025.DerivativeAddOn(_book, category, maturity),
            CounterpartyFactor,
            LicatFactors2025.NettingGrossWeight(_book).Value, LicatFactors2025.NettingNetWeight(_book).Value,
            LicatFactors2025.EquityDeveloped(_book).Value, "LICAT_", "LICAT 4.2");

        /// <summary>
        /// Equity market charges are summed per asset so the derivative code can judge hedge relief
        /// against the holdings it hedges. The same _hedgeRelief dictionary is passed in and is
        /// read back in Aggregate.
        /// </summary>
        private void CalculateDerivatives()
        {
            var equityCharges = _out.Assets.Where(x => x.MarketRiskType.StartsWith("Equity", StringComparison.Ordinal))
                .GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(x => x.MarketCharge), StringComparer.OrdinalIgnoreCase);
            _out.Derivatives.AddRange(CanadaCounterpartyCredit.Derivatives(_run, _shared, _tradeLines, equityCharges,
                CounterpartyFactors(), _hedgeRelief));
        }

        /// <summary>
        /// Securities financing transactions use the same counterparty factors as derivatives;
        /// their rows are later revalued for interest rate risk and charged in the main region.
        /// </summary>
        private void CalculateFinancing() => _out.SecuritiesFinancingTransactions.AddRange(
            CanadaCounterpartyCredit.Financing(_run, _shared, _tradeLines, CounterpartyFactors()));

        /// <summary>
        /// Revalues assets, derivatives, financing transactions and liabilities under the four
        /// LICAT scenarios. The loss in each region is the liability change minus the asset change,
        /// and each region is charged the loss of its worst scenario.
        /// </summary>
        private void CalculateInterestRate(List<LiabilityWork> liabilities)
        {
            DescribeCurves(liabilities);
            // Each revaluation returns base, up and down values. The first carries scenarios 3 and
            // 1, the second scenarios 4 and 2, so together they cover all four scenarios.
            CanadaRevaluation down, flattener;
            try
            {
                down = CanadaInterestRevaluation.Revalue(_run, _shared,
                    (ccy, t, rf) => Curve(ccy, t, rf, 3, 1), LiabilitySpread, HasRegionRiskFree);
                flattener = CanadaInterestRevaluation.Revalue(_run, _shared,
                    (ccy, t, rf) => Curve(ccy, t, rf, 4, 2), LiabilitySpread, HasRegionRiskFree);
            }
            catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
            {
                // A failed revaluation leaves interest rate risk out entirely, not just for one
                // item, and marks the run Partial.
                Issue("Warning", "Interest rate risk", string.Empty,
                    "The interest rate scenarios could not be revalued: " + exception.Message + ". Interest rate risk is not included.");
                S.Status = CanadaCalculationStatus.Partial;
                return;
            }
            // Fixed slot order: 0 down, 1 flattener, 2 up, 3 steepener. These match the row fields
            // set below and the index into InterestScenarios.
            double[] Changes(CanadaRevaluedValue rm, CanadaRevaluedValue rw)
                => [rm.Down - rm.Base, rw.Down - rw.Base, rm.Up - rm.Base, rw.Up - rw.Base];
            // Adds a four-slot change into the region's running total, creating a zeroed entry the
            // first time a region appears.
            void AddTo(Dictionary<string, double[]> target, string key, double[] delta)
            {
                if (!target.TryGetValue(key, out var current)) target[key] = current = new double[4];
                for (var i = 0; i < 4; i++) current[i] += delta[i];
            }
            // Uncovered currencies and the Partial test use only the first revaluation, because
            // both revaluations use the same curves and currencies.
            foreach (var currency in down.UncoveredCurrencies)
                Issue("Warning", "Interest rate risk", currency, $"No risk-free curve for {currency}: its items are left out of the interest rate scenarios.");
            // Failures from both revaluations are merged, and the same message is reported once.
            foreach (var failure in down.Failures.Concat(flattener.Failures).Distinct())
                Issue("Warning", "Interest rate risk", string.Empty, "Not revalued: " + failure);
            if (down.UncoveredCurrencies.Count > 0 || down.Failures.Count > 0) S.Status = CanadaCalculationStatus.Partial;

            // Informs only about regions that hold liabilities and have neither a spread curve nor
            // a basis-point spread, since only those fall back to a zero index spread.
            foreach (var region in _regions.Values.Where(x => !x.IndexSpreadSupplied && RegionSpread(x) is null))
            {
                if (liabilities.Any(l => l.Region == region.Region))
                    Issue("Information", "Interest rate risk", region.Region,
                        $"{region.Region}: no index spread on the LICAT Regions section; liabilities are discounted at the risk-free rate to year 20, grading to the 80 bp ultimate spread (5.1.1).");
            }

            var assetChanges = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            var liabilityChanges = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _out.Assets)
            {
                // An item is used only when both revaluations contain it; an item that only one of
                // them valued is left out of every scenario.
                if (!down.Assets.TryGetValue(row.AssetId, out var rm) || !flattener.Assets.TryGetValue(row.AssetId, out var rw)) continue;
                var delta = Changes(rm, rw);
                row.InterestDownChange = delta[0]; row.InterestFlattenerChange = delta[1];
                row.InterestUpChange = delta[2]; row.InterestSteepenerChange = delta[3];
                AddTo(assetChanges, row.Region, delta);
            }
            foreach (var row in _out.Derivatives)
            {
                if (!down.Derivatives.TryGetValue(row.DerivativeId, out var rm) || !flattener.Derivatives.TryGetValue(row.DerivativeId, out var rw)) continue;
                var delta = Changes(rm, rw);
                row.InterestDownChange = delta[0]; row.InterestFlattenerChange = delta[1];
                row.InterestUpChange = delta[2]; row.InterestSteepenerChange = delta[3];
                // Derivatives and financing transactions have no region of their own, so their
                // changes count in the main region.
                AddTo(assetChanges, _mainRegion, delta);
            }
            foreach (var row in _out.SecuritiesFinancingTransactions)
            {
                if (!down.Sfts.TryGetValue(row.TransactionId, out var rm) || !flattener.Sfts.TryGetValue(row.TransactionId, out var rw)) continue;
                var delta = Changes(rm, rw);
                row.InterestDownChange = delta[0]; row.InterestFlattenerChange = delta[1];
                row.InterestUpChange = delta[2]; row.InterestSteepenerChange = delta[3];
                AddTo(assetChanges, _mainRegion, delta);
            }
            foreach (var l in liabilities)
            {
                var id = l.Row.LiabilityId;
                // Other liabilities and insurance liabilities come back in separate dictionaries,
                // so the lookup follows IsOther.
                var (dd, ff) = l.IsOther ? (down.OtherLiabilities, flattener.OtherLiabilities)
                    : (down.Liabilities, flattener.Liabilities);
                if (!dd.TryGetValue(id, out var rm) || !ff.TryGetValue(id, out var rw)) continue;
                var delta = Changes(rm, rw);
                l.Row.InterestDownChange = delta[0]; l.Row.InterestFlattenerChange = delta[1];
                l.Row.InterestUpChange = delta[2]; l.Row.InterestSteepenerChange = delta[3];
                AddTo(liabilityChanges, l.Region, delta);
            }

            // Every region with an asset or a liability change gets a scenario row, and a region
            // with only one side counts the other side as zero.
            var regions = assetChanges.Keys.Concat(liabilityChanges.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var scenarios = new Dictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var region in regions)
            {
                var a = assetChanges.GetValueOrDefault(region) ?? new double[4];
                var l = liabilityChanges.GetValueOrDefault(region) ?? new double[4];
                // Losses are liability increase minus asset increase: if liabilities rise 12 and
                // assets 9 in the down scenario, the loss there is 3.
                scenarios[region] = [l[0] - a[0], l[1] - a[1], l[2] - a[2], l[3] - a[3]];
            }
            // LICAT scenarios: the United States falls with Canada.
            int? sharedWorst = null;
            // Canada and the United States must use one common scenario: the one with the largest
            // sum of their positive losses. With Canada [10, -5, 3, 0] and United States [-2, 8,
            // 0, 0] the sums are 10, 8, 3 and 0, so both use scenario 0.
            if (scenarios.ContainsKey("Canada") || scenarios.ContainsKey("United States"))
            {
                var ca = scenarios.GetValueOrDefault("Canada") ?? new double[4];
                var us = scenarios.GetValueOrDefault("United States") ?? new double[4];
                sharedWorst = Enumerable.Range(0, 4).OrderByDescending(i => Math.Max(ca[i], 0) + Math.Max(us[i], 0)).First();
            }
            var chosenParts = new List<string>();
            // Rows follow catalogue region order; a region not found in the catalogue gets index
            // -1 and sorts first.
            foreach (var region in regions.OrderBy(x => CanadaItemCatalog.Regions.ToList().IndexOf(x)))
            {
                var v = scenarios[region];
                // Other regions pick their own largest loss; on a tie the lower scenario index
                // wins because the sort keeps the original order.
                var worst = (region is "Canada" or "United States") && sharedWorst.HasValue
                    ? sharedWorst.Value
                    : Enumerable.Range(0, 4).OrderByDescending(i => v[i]).First();
                var a = assetChanges.GetValueOrDefault(region) ?? new double[4];
                var l = liabilityChanges.GetValueOrDefault(region) ?? new double[4];
                for (var i = 0; i < 4; i++)
                    _out.InterestScenarios.Add(new LicatInterestScenarioResult
                    {
                        Region = region, Scenario = LicatFactors2025.InterestScenarios[i],
                        AssetChange = a[i], LiabilityChange = l[i], Loss = v[i], Selected = i == worst
                    });
                // The charge is the loss of the chosen scenario, floored at zero, so a region that
                // gains in every scenario is charged nothing.
                RegionRow(region).InterestRateRisk = Math.Max(0, v[worst]);
                RegionRow(region).InterestRateScenario = LicatFactors2025.InterestScenarios[worst];
                chosenParts.Add($"{region}: {LicatFactors2025.InterestScenarios[worst]}");
            }
            S.InterestRateScenarios = string.Join("; ", chosenParts);
        }

        /// <summary>
        /// Builds one point of a scenario curve: the LICAT risk-free curve for the region when one
        /// is loaded, else the run's curve. Up and down shocks are added by ScenarioShock for the
        /// two given scenario indices.
        /// </summary>
        private (double Base, double Up, double Down) Curve(string ccy, double t, Func<double, double> marketRiskFree,
            int upScenario, int downScenario)
        {
            var region = _regions[RegionOfCurrency(ccy)];
            var riskFree = RegionCurve(region.Region, "RiskFree") ?? marketRiskFree;
            var r20 = riskFree(20);
            // The base rate follows the risk-free curve to year 20, is flat at the ultimate rate
            // from year 70, and is linear in between. With a 3% rate at year 20 and a 4% ultimate
            // rate, year 45 gives 3% + 1% × 25 / 50 = 3.5%.
            var baseRate = t <= 20 ? riskFree(t)
                : t >= 70 ? region.UltimateRate
                : r20 + (region.UltimateRate - r20) * (t - 20) / 50;
            double Shocked(int s) => baseRate + LicatFactors2025.ScenarioShock(s, t, riskFree, region.UltimateShock);
            return (baseRate, Shocked(upScenario), Shocked(downScenario));
        }

        /// <summary>
        /// Spread added to liability discount rates. A supplied curve or a flat basis-point spread
        /// is scaled by the index-spread share to year 20, then graded linearly to the ultimate
        /// spread at year 70.
        /// </summary>
        private double LiabilitySpread(string ccy, double t)
        {
            var region = _regions[RegionOfCurrency(ccy)];
            var share = LicatFactors2025.IndexSpreadShare(_book).Value;
            var ultimate = LicatFactors2025.UltimateSpread(_book).Value;
            // LICAT 5.1.1: the share of the index spread to year 20, grading to the ultimate spread at year 70.
            var supplied = RegionSpread(region);
            if (supplied is not null)
            {
                // With a curve the spread varies by term up to year 20; past year 20 the grading
                // starts from the curve's year-20 value, not from the value at t.
                if (t <= 20) return share * supplied(t);
                var at20 = share * supplied(20);
                return t >= 70 ? ultimate : at20 + (ultimate - at20) * (t - 20) / 50;
            }
            // Without any spread input IndexSpread is zero, so the spread is nil to year 20 and
            // rises linearly to the ultimate spread by year 70.
            var y20 = share * region.IndexSpread;
            if (t <= 20) return y20;
            return t >= 70 ? ultimate : y20 + (ultimate - y20) * (t - 20) / 50;
        }

        /// <summary>
        /// Looks up a LICAT curve of the given type for a region in the run's regime curves; null
        /// when none was loaded.
        /// </summary>
        private Func<double, double>? RegionCurve(string region, string curveType)
        {
            return _curves.Curve("LICAT", region, curveType);
        }

        /// <summary>
        /// A region's own spread curve comes first. Other locations without a basis-point spread
        /// borrow the United States curve; every other region without a curve gets null.
        /// </summary>
        private Func<double, double>? RegionSpread(RegionParameters region)
        {
            var spread = RegionCurve(region.Region, "Spread");
            return spread ?? (region.Region == "Other locations" && !region.IndexSpreadSupplied
                ? RegionCurve("United States", "Spread") : null);
        }

        /// <summary>
        /// Tells the revaluation whether a currency's region has its own LICAT risk-free curve.
        /// </summary>
        private bool HasRegionRiskFree(string currency) => RegionCurve(RegionOfCurrency(currency), "RiskFree") != null;

        /// <summary>
        /// Records, per region in use, which risk-free curve and which spread source the scenarios
        /// start from. The fallback order matches Curve and RegionSpread.
        /// </summary>
        private void DescribeCurves(List<LiabilityWork> liabilities)
        {
            var regions = CanadaInterestRevaluation.Currencies(_run).Select(RegionOfCurrency)
                .Concat(liabilities.Select(l => l.Region))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => CanadaItemCatalog.Regions.ToList().IndexOf(x)).ToList();
            var parts = new List<string>();
            foreach (var region in regions)
            {
                var riskFree = _curves.Has("LICAT", region, "RiskFree") ? "LICAT risk-free curve" : "the run's risk-free curve";
                _regions.TryGetValue(region, out var parameters);
                var spread = RegionCurve(region, "Spread") != null ? "LICAT index spread curve"
                    : parameters?.IndexSpreadSupplied == true ? "Regions IndexSpreadBp"
                    : parameters != null && RegionSpread(parameters) != null ? "United States LICAT index spread curve"
                    : "no index spread";
                parts.Add($"{region}: {riskFree}, {spread}");
            }
            S.InterestRateCurves = string.Join("; ", parts);
            // The information issue is raised only when the run holds at least one LICAT curve;
            // otherwise the description stays in the summary alone.
            if (_curves.Keys.Any(k => k.Item1 == "LICAT"))
                Issue("Information", "Interest rate risk", string.Empty, "The interest rate scenarios start from: " + S.InterestRateCurves + " (LICAT 5.1.1).");
        }

        /// <summary>
        /// Derives available capital: IFRS equity from the shared net assets, Tier 1 with
        /// deductions and limits, Tier 2, the Surplus Allowance and Eligible Deposits. Each step is
        /// also written as an ordered capital line.
        /// </summary>
        private void CalculateCapital()
        {
            var order = 0;
            // A missing capital item counts as zero, except where the code below needs to know
            // whether it was supplied.
            double Item(string key) => _inputs.Item(key) ?? 0;
            void Add(string id, string text, string tier, double amount, string source)
                => _out.CapitalLines.Add(new CanadaCapitalLineResult { Order = ++order, LineId = id, Line = text, Tier = tier, Amount = amount, Source = source });

            var netAssets = CanadaCommon.NetAssets(_shared.Summary);
            var bel = CanadaCommon.NetInsuranceBestEstimate(_run, _shared);
            // The risk adjustment is taken as given if supplied; otherwise a share of the net best
            // estimate. A 5% share on 2,000,000 gives 100,000.
            var share = _inputs.Item("RiskAdjustmentPercentOfBel") ?? LicatFactors2025.DefaultRiskAdjustmentShare(_book).Value;
            var riskAdjustment = _inputs.Item("RiskAdjustment") ?? share * bel;
            var csm = Item("ContractualServiceMargin");
            var equity = netAssets - riskAdjustment - csm;
            // Adding the CSM back means gross Tier 1 equals net assets less the risk adjustment;
            // the CSM itself does not reduce it.
            var grossTier1 = equity + csm;
            var deductions = Item("GoodwillAndIntangibles") + Item("DeferredTaxAssetsNonTemporary") +
                Item("DefinedBenefitPensionAssets") + Item("CashSurrenderValueDeficiency") + Item("OtherTier1Deductions");
            // Negative temporary DTA inputs are ignored.
            var dta = Math.Max(0, Item("DeferredTaxAssetsTemporary"));
            var daTempLimit = LicatFactors2025.DtaTemporaryLimit(_book).Value;
            var netTier1BeforeDta = grossTier1 - deductions;
            // Temporary DTA above the limit is deducted from Tier 1; the rest is charged.
            var temporaryOver = Math.Min(dta, Math.Max(0, (dta - daTempLimit * netTier1BeforeDta) / (1 - daTempLimit)));
            // The excess is sized so the DTA left equals the limit times Net Tier 1 after
            // deducting that excess. With limit 0.1, Net Tier 1 before DTA 1,000 and DTA 150: (150
            // − 100) / 0.9 = 55.56 is deducted, leaving 94.44, which is 10% of 944.44. DTA under
            // the limit gives zero.
            _dtaTemporaryIncluded = dta - temporaryOver;
            var totalTier1Deductions = deductions + temporaryOver;
            var netTier1Gross = grossTier1 - totalTier1Deductions;
            var nonCommon = Math.Max(0, Item("NonCommonTier1Capital"));
            // Non-common Tier 1 above the limit share of Net Tier 1 is moved out of Tier 1 and
            // into Tier 2. With a 25% limit, Net Tier 1 400 and non-common capital 130, an excess
            // of 30 moves.
            var excess = Math.Max(0, nonCommon - LicatFactors2025.NonCommonTier1Limit(_book).Value * netTier1Gross);
            var tier1 = netTier1Gross - excess;
            var csvTier2Share = LicatFactors2025.CsvDeficiencyTier2Share(_book).Value;
            var tier2Raw = Math.Max(0, Item("Tier2Instruments")) + csvTier2Share * Math.Max(0, Item("CashSurrenderValueDeficiency")) + excess;
            // Tier 2 is the instruments, the Tier 2 share of CSV deficiencies and the moved
            // excess, capped at the limit times Net Tier 1. When Net Tier 1 is not positive the
            // cap, and so Tier 2, is zero.
            var tier2 = Math.Max(0, Math.Min(tier2Raw, LicatFactors2025.Tier2Limit(_book).Value * Math.Max(0, netTier1Gross)));
            S.NetAssets = netAssets;
            S.RiskAdjustment = riskAdjustment;
            S.ContractualServiceMargin = csm;
            S.GrossTier1 = grossTier1;
            S.Tier1Deductions = totalTier1Deductions;
            S.NetTier1 = netTier1Gross;
            S.Tier1Capital = tier1;
            S.Tier2Capital = tier2;
            S.AvailableCapital = tier1 + tier2;
            // The Surplus Allowance equals the risk adjustment; it enters the ratio numerators in
            // Finish, not Available Capital.
            S.SurplusAllowance = riskAdjustment;
            S.EligibleDeposits = Math.Max(0, Item("EligibleDeposits"));

            Add("NetAssets", "Net assets of the shared valuation", "", netAssets,
                "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities");
            Add("RiskAdjustment", "Less: risk adjustment", "", -riskAdjustment,
                _inputs.Item("RiskAdjustment") != null ? "LICAT Capital Items, RiskAdjustment" : $"{share:P1} of the best estimate net of proportional reinsurance ({bel:N0})");
            Add("ContractualServiceMargin", "Less: contractual service margin", "", -csm, "LICAT Capital Items, ContractualServiceMargin");
            Add("IfrsEquity", "Shareholders' equity (IFRS 17 basis)", "", equity, "Net assets − risk adjustment − CSM");
            Add("CsmAddBack", "Add: CSM reported as a liability (adjusted retained earnings, 2.1.1)", "Tier 1", csm, "LICAT 2.1.1");
            Add("GrossTier1", "Gross Tier 1", "Tier 1", grossTier1, "Equity + CSM");
            Add("Deductions", "Less: Tier 1 deductions", "Tier 1", -deductions, "Goodwill and intangibles, non-temporary DTA, pension assets, CSV deficiencies, other (2.1.2)");
            Add("DtaTemporaryExcess", "Less: temporary DTA above 10% of Net Tier 1", "Tier 1", -temporaryOver, "LICAT 2.1.2.5");
            Add("NetTier1", "Net Tier 1", "Tier 1", netTier1Gross, "Gross Tier 1 − deductions");
            Add("NonCommonExcess", "Less: non-common Tier 1 above 25% of Net Tier 1 (to Tier 2)", "Tier 1", -excess, "LICAT 2.3");
            Add("Tier1", "Tier 1 capital", "Tier 1", tier1, "Net Tier 1 − non-common excess");
            Add("Tier2", "Tier 2 capital (not above Net Tier 1)", "Tier 2", tier2, "Tier 2 instruments + 75% of CSV deficiencies + non-common excess, limited to 100% of Net Tier 1");
            Add("AvailableCapital", "Available capital", "", S.AvailableCapital, "Tier 1 + Tier 2");
            Add("SurplusAllowance", "Surplus Allowance (risk adjustment)", "", riskAdjustment, "LICAT 1.1.3");
            Add("EligibleDeposits", "Eligible Deposits", "", S.EligibleDeposits, "LICAT Capital Items, EligibleDeposits");
            // Only a warning; later steps still run and Finish decides whether the ratios can be
            // calculated.
            if (netTier1Gross <= 0) Issue("Warning", "Capital", string.Empty, "Net Tier 1 is not positive: the ratios are not meaningful.");
        }

        /// <summary>
        /// Charges currency risk on the net open positions in non-base currencies, unless the
        /// foreign business is small enough to be exempt. Must run after CalculateCapital because
        /// the exemption uses Available Capital.
        /// </summary>
        private void CalculateCurrency()
        {
            List<CurrencyHedgeProfileRow> profiles;
            try
            {
                // On failure this returns without changing the status directly; the Warning it
                // raises makes Finish report Partial.
                profiles = new SolvencyCalculationEngine().CurrencyHedgeProfile(_run, _shared);
            }
            catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
            {
                Issue("Warning", "Currency risk", string.Empty, "Currency positions could not be measured: " + exception.Message);
                return;
            }
            // Only non-base currencies become positions.
            foreach (var x in profiles.Where(x => !x.IsBaseCurrency))
                _out.CurrencyPositions.Add(new CanadaCurrencyPositionResult
                {
                    Currency = x.Currency,
                    Assets = x.PhysicalAssets + x.FinancingAssets,
                    Liabilities = x.PhysicalLiabilities + x.FinancingLiabilities,
                    Derivatives = x.DerivativeHedgeExposure,
                    NetOpenPosition = x.ResidualExposure
                });
            var longPosition = _out.CurrencyPositions.Sum(x => x.LongPosition);
            var shortPosition = _out.CurrencyPositions.Sum(x => x.ShortPosition);
            var factor = LicatFactors2025.Currency(_book).Value;
            var total = _out.CurrencyPositions.Sum(x => Math.Abs(x.Assets) + Math.Abs(x.Liabilities));
            // Negative capital counts as zero, so a firm without positive capital can only be
            // exempt with no foreign business at all. With capital 100m, business 80m and a
            // largest side of 1.5m, both tests pass and the charge is zero.
            var capital = Math.Max(0, S.AvailableCapital);
            // LICAT 5.6: exempt if the business is below 100% of Available Capital and the net open position below 2%.
            if (total <= capital && Math.Max(longPosition, shortPosition) <= 0.02 * capital)
            {
                S.CurrencyRisk = 0;
                if (_out.CurrencyPositions.Count > 0)
                    Issue("Information", "Currency risk", string.Empty, "Exempt: foreign-currency business is within 100% of Available Capital and the net open position within 2% (5.6).");
                return;
            }
            // The charge uses the larger of the total long and total short sides; on a tie the
            // long side is used.
            var longer = longPosition >= shortPosition;
            S.CurrencyRisk = factor * Math.Max(longPosition, shortPosition);
            foreach (var c in _out.CurrencyPositions)
            {
                var position = longer ? c.LongPosition : c.ShortPosition;
                // Each currency's position on the chosen side is charged in the main region's
                // other market risk, so the region rows add up to the summary charge.
                RegionRow(_mainRegion).OtherMarketRisk += factor * position;
            }
        }

        /// <summary>
        /// Builds one work item per insurance liability and per other liability, with its product,
        /// region and best estimate. Insurance figures are left for CalculateInsurance.
        /// </summary>
        private List<LiabilityWork> PrepareLiabilities()
        {
            var result = new List<LiabilityWork>();
            var shared = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
            foreach (var l in _run.Liabilities)
            {
                _liabilityLines.TryGetValue(l.Id, out var line);
                var (product, source) = ResolveProduct(l, line);
                var explicitRegion = CanadaItemCatalog.NormalizeRegion(line?.Region);
                // A region on the liability's LICAT line wins; otherwise the currency decides
                // through the Regions input and then the catalogue.
                var region = explicitRegion.Length > 0 ? explicitRegion : RegionOfCurrency(l.Currency);
                // A liability missing from the shared valuation gets a zero best estimate rather
                // than being dropped.
                var bel = shared.TryGetValue(l.Id, out var r) ? r.BaseBel : 0;
                var row = new LicatLiabilityChargeResult
                {
                    LiabilityId = l.Id,
                    Name = l.Name,
                    LiabilityClass = l.LiabilityClass,
                    Currency = l.Currency,
                    Region = region,
                    Product = product,
                    ProductSource = source,
                    BestEstimate = bel
                };
                result.Add(new LiabilityWork { Row = row, Input = l, Region = region });
            }
            foreach (var o in _run.OtherLiabilities)
            {
                var row = new LicatLiabilityChargeResult
                {
                    LiabilityId = o.Id,
                    Name = o.Name,
                    LiabilityKind = "Other liability",
                    LiabilityClass = o.Category,
                    Currency = o.Currency,
                    Region = RegionOfCurrency(o.Currency),
                    Product = "Excluded — no insurance risk",
                    ProductSource = "Other liability: no insurance risk",
                    BestEstimate = o.Amount * CanadaCommon.Fx(_run, o.Currency),
                    CoverageNote = "Other liability: valued in the interest rate scenarios when it has contractual cash flows; no insurance risk."
                };
                // No Input is attached, so the insurance loop skips these and they only take part
                // in the interest rate scenarios.
                result.Add(new LiabilityWork { Row = row, Region = row.Region, IsOther = true });
            }
            return result;
        }

        /// <summary>
        /// Shocks each insurance block's projection to get per-block charges. It then sets the
        /// mortality level and volatility by region for life-supported blocks, totals each block's
        /// insurance risk, and fills the region rows and level-and-trend parts that Aggregate
        /// combines.
        /// </summary>
        private void CalculateInsurance(List<LiabilityWork> liabilities)
        {
            var book = _book;
            var reinsuranceCredit = LicatFactors2025.ReinsuranceHeld(_book).Value;
            foreach (var work in liabilities.Where(x => !x.IsOther && x.Input != null))
            {
                var l = work.Input!;
                var row = work.Row;
                // Region parameters from PrepareRegions, not the region result row; the discount
                // rate and catastrophe rate come from here.
                var regionRow = _regions[work.Region];
                work.DiscountRate = regionRow.DiscountRate;
                row.InsuranceDiscountRate = regionRow.DiscountRate;
                work.Kind = LicatLiabilityModel.Kind(l, row.Product);
                // Excluded blocks still get a discount rate and a model kind, but no projection,
                // so later loops that need Base skip them.
                if (row.Product == "Excluded — no insurance risk")
                {
                    row.Status = "Not applicable";
                    row.CoverageNote = "Excluded: no LICAT insurance risk.";
                    continue;
                }
                if (work.Kind == LicatModelKind.PropertyCasualty)
                {
                    var (mctClass, mctLabel) = CanadaCommon.DefaultMctClass(l);
                    var b = CanadaCommon.MctBlockAmounts(_run, l, null, row.BestEstimate, mctClass, "MCT_");
                    // P&C blocks use MCT margins: incurred claims times the class factor and a
                    // multiplier, plus the unexpired-coverage factor on the larger of the
                    // unexpired amount and a floor share of premiums. With unexpired 40, premiums
                    // 100 and a 0.3 floor share, 40 is used.
                    var incurred = MctFactors.IncurredClaimsMultiplier(book).Value * MctFactors.IncurredClaims(book, mctClass).Value * b.IncurredClaims;
                    var unexpired = MctFactors.UnexpiredCoverage(book, mctClass).Value * Math.Max(b.UnexpiredCoverage, MctFactors.PremiumFloorShare(book).Value * b.Premiums);
                    row.PropertyCasualtyRisk = incurred + unexpired;
                    row.InsuranceRisk = row.PropertyCasualtyRisk;
                    row.CededShare = b.CededShare;
                    row.CoverageNote = $"Property and casualty business: MCT insurance risk margins at the target level, not divided by 1.5 (6.7); class '{mctClass}' ({mctLabel}).";
                    continue;
                }
                // A block with no usable terms is not projected, so it contributes nothing to
                // insurance risk, and the run is marked Partial.
                if (work.Kind == LicatModelKind.None)
                {
                    row.Status = "Partial";
                    row.CoverageNote = "No insurance component terms (ProjectionMode 'Insurance component projection' with a policy count): insurance risk is not measured for this block.";
                    Issue("Warning", "Insurance risk", l.Id, $"{l.Id} ({l.Name}): no insurance component terms; no LICAT insurance risk.");
                    S.Status = CanadaCalculationStatus.Partial;
                    continue;
                }
                var terms = l.InsuranceTerms;
                row.CededShare = LicatLiabilityModel.CededShare(terms!);
                if (LicatLiabilityModel.NonProportionalTreaty(terms!))
                    row.CoverageNote += $"{terms!.ReinsuranceTreatyType}: non-proportional cover is not deducted from the shocked cash flows. ";
                // The unshocked projection at the region's LICAT discount rate; every shock below
                // is measured against its present value.
                work.Base = LicatLiabilityModel.Project(_run, l, work.Kind, LicatShock.None, work.DiscountRate);
                var fx = CanadaCommon.Fx(_run, l.Currency);
                (row.ModelScale, row.ModelScaleNote) = ModelScale(l, work.Base, work.DiscountRate);
                work.Scale = row.ModelScale;
                // k converts model units to reporting currency and applies the model scale; every
                // shocked difference is multiplied by it.
                var k = fx * work.Scale;
                row.ModelPresentValue = work.Base.PresentValue * k;
                // Variance exposure is in squared currency units, so the currency rate enters
                // twice and the model scale once.
                row.MortalityVarianceExposure = work.Base.MortalityVarianceExposure * fx * fx * work.Scale;
                row.FaceAmount = work.Base.FaceAmount * k;
                row.FirstYearExpectedClaims = work.Base.FirstYearExpectedClaims * k;
                row.FirstYearPremiums = work.Base.FirstYearPremiums * k;
                row.FirstYearCededPremiums = work.Base.FirstYearPremiums * k * row.CededShare.GetValueOrDefault();
                row.DividendsPresentValue = work.Base.DividendsPresentValue * k;
                var gross = work.Base.GrossPresentValue * k;
                // The reinsurance asset is the ceded share of the gross model value, floored at
                // zero, and draws the reinsurance-held credit factor.
                row.ReinsuranceAsset = Math.Max(0, gross * row.CededShare.GetValueOrDefault());
                row.ReinsuranceCreditCharge = row.ReinsuranceAsset * reinsuranceCredit;

                // Each shock is charged as the increase in present value over the base, floored at
                // zero, so a shock that lowers the liability costs nothing.
                double Project(LicatShock shock) => Math.Max(0, (LicatLiabilityModel.Project(_run, l, work.Kind, shock, work.DiscountRate).PresentValue - work.Base.PresentValue) * k);
                double GrowthLevel(LicatShock shock) => Project(shock);

                bool survivor;
                if (work.Kind == LicatModelKind.Annuity)
                {
                    // Only the registered payout annuity product uses the survivor longevity
                    // factor.
                    survivor = row.Product == "Payout annuity — registered";
                    var level = LicatFactors2025.LongevityLevel(_book, work.Region, survivor).Value;
                    var trend = LicatFactors2025.LongevityTrend(_book).Value;
                    // Longevity level cuts mortality by the level factor in every year; longevity
                    // trend raises improvement by the trend factor.
                    row.LongevityLevel = GrowthLevel(new LicatShock { Mortality = _ => 1 - level });
                    row.LongevityTrend = GrowthLevel(new LicatShock { Improvement = _ => 1 + trend });
                }
                if (work.Kind is LicatModelKind.Protection or LicatModelKind.Participating or LicatModelKind.UniversalLife)
                {
                    var ds = LicatFactors2025.MortalityDeathSupportedLevel(_book).Value;
                    var dsTrend = LicatFactors2025.MortalityDeathSupportedTrend(_book).Value;
                    var death = LicatLiabilityModel.Project(_run, l, work.Kind, new LicatShock { Mortality = _ => 1 - ds, Improvement = _ => 1 + dsTrend }, work.DiscountRate);
                    // If lower mortality with faster improvement does not raise the present value,
                    // the block counts as life supported; otherwise it is death supported and
                    // charged for the stronger-mortality side directly.
                    work.LifeSupported = death.PresentValue <= work.Base.PresentValue;
                    row.MortalityDesignation = work.LifeSupported ? "Life supported" : "Death supported";
                    if (!work.LifeSupported)
                    {
                        row.MortalityLevel = GrowthLevel(new LicatShock { Mortality = _ => 1 - ds });
                        row.MortalityTrend = GrowthLevel(new LicatShock { Improvement = _ => 1 + dsTrend });
                    }
                    else
                    {
                        // Life-supported blocks lose part of their improvement for the first years
                        // set by the factor, and have none after. The level and volatility charges
                        // are set later by region, because they depend on the whole region's pool.
                        var years = (int)Math.Round(LicatFactors2025.MortalityTrendYears(_book).Value);
                        var cut = LicatFactors2025.MortalityTrendReduction(_book).Value;
                        row.MortalityTrend = GrowthLevel(new LicatShock { Improvement = y => y < years ? 1 - cut : 0 });
                        var cat = regionRow.CatastrophePerThousand;
                        // The catastrophe rate per thousand is added to first-year mortality: 1.5
                        // per thousand adds 0.0015.
                        row.MortalityCatastrophe = GrowthLevel(new LicatShock { FirstYearMortalityAddition = cat / 1000.0 });
                    }
                }
                if (work.Kind is LicatModelKind.Morbidity)
                {
                    var incidence = LicatFactors2025.MorbidityIncidence(_book, row.Product).Value;
                    var termination = LicatFactors2025.MorbidityTermination(_book, row.Product).Value;
                    var volatility = LicatFactors2025.MorbidityVolatility(_book, row.Product).Value;
                    var catastrophe = LicatFactors2025.MorbidityCatastrophe(_book, row.Product).Value;
                    row.MorbidityIncidenceLevel = GrowthLevel(new LicatShock { Incidence = _ => 1 + incidence });
                    row.MorbidityTermination = GrowthLevel(new LicatShock { Recovery = _ => 1 - termination });
                    // Volatility and catastrophe raise incidence only in the first projection
                    // year; the level shock raises it in every year.
                    row.MorbidityVolatility = GrowthLevel(new LicatShock { Incidence = y => y == 0 ? 1 + volatility : 1 });
                    row.MorbidityCatastrophe = GrowthLevel(new LicatShock { Incidence = y => y == 0 ? 1 + catastrophe : 1 });
                }
                // Only blocks with a positive lapse rate are tested. The others keep the default
                // lapse-sensitive flag with zero lapse charges.
                if (terms!.LapseRate > 0)
                {
                    var lt = LicatFactors2025.LapseLevelTrend(_book).Value;
                    var vol = LicatFactors2025.LapseVolatility(_book).Value;
                    var up = GrowthLevel(new LicatShock { Lapse = _ => 1 + lt });
                    var down = GrowthLevel(new LicatShock { Lapse = _ => 1 - lt });
                    // The direction that costs more decides: if raising lapses costs at least as
                    // much as lowering them, the block is lapse sensitive; a tie counts as
                    // sensitive.
                    work.LapseSensitive = up >= down;
                    row.LapseDesignation = work.LapseSensitive ? "Lapse sensitive" : "Lapse supported";
                    var sign = work.LapseSensitive ? 1.0 : -1.0;
                    row.LapseLevelTrend = Math.Max(up, down);
                    // Lapse volatility is the extra cost of a first-year shock on top of the level
                    // shock, in the same direction. If the level shock gives 1,000 and the
                    // volatility shock 1,030, the charge is 30 times k.
                    var baseValue = LicatLiabilityModel.Project(_run, l, work.Kind, new LicatShock { Lapse = _ => 1 + sign * lt }, work.DiscountRate).PresentValue;
                    var volatileValue = LicatLiabilityModel.Project(_run, l, work.Kind, new LicatShock { Lapse = y => 1 + sign * (lt + (y == 0 ? vol : 0)) }, work.DiscountRate).PresentValue;
                    row.LapseVolatility = Math.Max(0, (volatileValue - baseValue) * k);
                    // Sensitive blocks get a first-year lapse addition; supported blocks get a
                    // first-year cut in lapses by the supported factor.
                    row.LapseCatastrophe = work.LapseSensitive ? GrowthLevel(new LicatShock { FirstYearLapseAddition = LicatFactors2025.LapseCatastropheSensitive(_book).Value }) : GrowthLevel(new LicatShock { Lapse = y => y == 0 ? 1 - LicatFactors2025.LapseCatastropheSupported(_book).Value : 1 });
                }
                var first = LicatFactors2025.ExpenseFirstYear(_book).Value;
                var permanent = LicatFactors2025.ExpensePermanent(_book).Value;
                row.ExpenseRisk = GrowthLevel(new LicatShock { Expense = y => y == 0 ? 1 + first : 1 + permanent });
                // The level-and-trend part of expense risk is the permanent-only shock, and it
                // never exceeds the full expense charge.
                row.ExpenseLevelTrend = Math.Min(row.ExpenseRisk, GrowthLevel(new LicatShock { Expense = _ => 1 + permanent }));
                work.Row.CoverageNote = (row.CoverageNote + $"Shocks applied to the block's insurance component projection, valued at the {regionRow.DiscountRate:P1} LICAT discount rate (6.1). ").Trim();
            }
            // Aggregate by region.
            foreach (var g in liabilities.Where(x => x.Base != null && x.LifeSupported && x.Kind is LicatModelKind.Protection or LicatModelKind.Participating or LicatModelKind.UniversalLife).GroupBy(x => x.Region))
            {
                // Pools the life-supported protection, participating and universal life blocks of
                // one region to size the mortality volatility and the region's mortality level
                // shock.
                var group = g.ToList();
                var exposure = group.Sum(x => x.Row.MortalityVarianceExposure);
                var face = group.Sum(x => x.Row.FaceAmount);
                var reserve = group.Sum(x => Math.Max(0, x.Row.ModelPresentValue.GetValueOrDefault()));
                var claims = group.Sum(x => x.Row.FirstYearExpectedClaims);
                // Volatility grows with the square root of the pooled variance exposure and
                // shrinks as reserves cover more of the face amount. With exposure 10,000 and
                // reserves 20% of face, it is the multiplier × 100 × 0.8.
                var volatility = LicatFactors2025.MortalityVolatilityMultiplier(_book).Value * Math.Sqrt(Math.Max(0, exposure)) * Math.Max(0, face > 1e-12 ? 1 - reserve / face : 1);
                // The level shock is the base factor plus a weight times volatility over expected
                // claims, never above the cap; with no expected claims the volatility term is
                // dropped.
                var fLevel = Math.Min(LicatFactors2025.MortalityLevelBase(_book).Value + LicatFactors2025.MortalityLevelVolatilityWeight(_book).Value * (claims > 1e-12 ? volatility / claims : 0), LicatFactors2025.MortalityLevelCap(_book).Value);
                var regionRow = RegionRow(g.Key);
                regionRow.MortalityLevelShock = fLevel; regionRow.MortalityVolatilityComponent = volatility;
                foreach (var work in group)
                {
                    var l = work.Input!;
                    // Despite its name this includes the model scale, matching k in the first
                    // loop.
                    var fx = CanadaCommon.Fx(_run, l.Currency) * work.Scale;
                    double Project(LicatShock shock) => Math.Max(0, (LicatLiabilityModel.Project(_run, l, work.Kind, shock, work.DiscountRate).PresentValue - work.Base!.PresentValue) * fx);
                    work.Row.MortalityLevel = Project(new LicatShock { Mortality = _ => 1 + fLevel });
                    // Volatility is split across blocks by their share of the variance exposure: a
                    // block with 30% of the exposure takes 30% of it.
                    work.Row.MortalityVolatility = exposure > 1e-12 ? volatility * work.Row.MortalityVarianceExposure / exposure : 0;
                }
            }
            // Runs only for blocks that were projected; P&C blocks keep the risk set earlier, and
            // excluded or unmodelled blocks keep none.
            foreach (var work in liabilities.Where(x => x.Base != null))
            {
                var row = work.Row;
                // Level and trend charges are added. Volatility and catastrophe are combined by
                // square root of the sum of squares for mortality, morbidity and lapse, so 3 and 4
                // give 5.
                row.InsuranceRisk = row.MortalityLevel + row.MortalityTrend + Math.Sqrt(row.MortalityVolatility * row.MortalityVolatility + row.MortalityCatastrophe * row.MortalityCatastrophe)
                    + row.LongevityLevel + row.LongevityTrend + row.MorbidityIncidenceLevel + row.MorbidityTermination
                    + Math.Sqrt(row.MorbidityVolatility * row.MorbidityVolatility + row.MorbidityCatastrophe * row.MorbidityCatastrophe)
                    + row.LapseLevelTrend + Math.Sqrt(row.LapseVolatility * row.LapseVolatility + row.LapseCatastrophe * row.LapseCatastrophe)
                    + row.ExpenseRisk + row.PropertyCasualtyRisk;
            }
            _out.Liabilities.AddRange(liabilities.Select(x => x.Row));

            var correlation = LicatFactors2025.MortalityLifeDeathCorrelation(_book).Value;
            // Other liabilities are left out, while excluded and P&C blocks stay in the groups
            // with zero mortality, morbidity and lapse figures.
            foreach (var g in liabilities.Where(x => !x.IsOther).GroupBy(x => x.Region))
            {
                var row = RegionRow(g.Key);
                var all = g.ToList();
                // Blocks that never ran the life test keep the default LifeSupported value and so
                // fall into the first sum, but add zero to it.
                var liftLevelTrend = all.Where(x => x.LifeSupported).Sum(x => x.MortalityLevelTrend);
                var deathLevelTrend = all.Where(x => !x.LifeSupported).Sum(x => x.MortalityLevelTrend);
                // Life-supported and death-supported level-and-trend totals are combined with the
                // mortality correlation factor; with a correlation of zero, 30 and 40 give 50.
                var level = Math.Sqrt(Math.Max(0, liftLevelTrend * liftLevelTrend + deathLevelTrend * deathLevelTrend + 2 * correlation * liftLevelTrend * deathLevelTrend));
                var volatility = all.Sum(x => x.Row.MortalityVolatility);
                var catastrophe = all.Sum(x => x.Row.MortalityCatastrophe);
                row.Mortality = level + Math.Sqrt(volatility * volatility + catastrophe * catastrophe);
                row.Longevity = all.Sum(x => x.Row.LongevityLevel + x.Row.LongevityTrend);
                var morbidityLevel = all.Sum(x => x.Row.MorbidityIncidenceLevel);
                var morbidityVolatility = all.Sum(x => x.Row.MorbidityVolatility);
                var morbidityCatastrophe = all.Sum(x => x.Row.MorbidityCatastrophe);
                row.MorbidityIncidence = morbidityLevel + Math.Sqrt(morbidityVolatility * morbidityVolatility + morbidityCatastrophe * morbidityCatastrophe);
                row.MorbidityTermination = all.Sum(x => x.Row.MorbidityTermination);
                // Lapse-sensitive and lapse-supported blocks are charged separately, each as the
                // summed level and trend plus the root sum of squares of the summed volatility and
                // catastrophe.
                row.LapseSensitive = Hybrid(all.Where(x => x.LapseSensitive), out var lapseLevelTrend);
                row.LapseSupported = Hybrid(all.Where(x => !x.LapseSensitive), out var supportedLevelTrend);
                row.Expense = all.Sum(x => x.Row.ExpenseRisk);
                row.PropertyCasualty = all.Sum(x => x.Row.PropertyCasualtyRisk);
                // Reinsurance credit charges are added to the region's credit risk here, before
                // Aggregate adds the asset charges on top.
                row.CreditRisk += all.Sum(x => x.Row.ReinsuranceCreditCharge);
                // Slots follow the level-and-trend array in Aggregate: mortality, longevity,
                // morbidity incidence, morbidity termination, lapse sensitive, lapse supported,
                // two zero slots, expense.
                _ltParts[g.Key] = [
                    level, row.Longevity, morbidityLevel, row.MorbidityTermination, lapseLevelTrend, supportedLevelTrend, 0, 0,
                    all.Sum(x => x.Row.ExpenseLevelTrend)
                ];
            }
        }

        /// <summary>
        /// Scales the model's shocks to the block's valuation cash flows. The ratio of the two
        /// outflow present values at the LICAT rate becomes the factor for every shocked
        /// difference, with 1 used whenever that ratio cannot be formed.
        /// </summary>
        private (double Impact, string Basis) ModelScale(LiabilityInput l, LicatProjection model, double rate)
        {
            if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
                return (1.0, "Valued on its insurance component terms: not scaled.");
            List<Cashflow> pv;
            try { pv = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l); }
            catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
            {
                return (1.0, "The valuation cash flows could not be read (" + exception.Message + "): not scaled.");
            }
            // Only positive cash flows count as outflows, each discounted at the LICAT rate for
            // its time.
            var apv = pv.Sum(x => Math.Max(0, x.Amount) * CanadaMath.DiscountFactor(rate, x.TimeYears));
            if (apv <= 1e-9 || model.OutflowPresentValue <= 1e-9)
                return (1.0, "No positive valuation or modelled outflows: not scaled.");
            // If the valuation outflows are worth 900 and the modelled outflows 1,000, every shock
            // is multiplied by 0.9.
            var scale = apv / model.OutflowPresentValue;
            return (scale, $"Valued on its {(CashflowSpecificationTypes.IsExplicit(l.ValuationCashflowSource) ? "supplied" : "run-off")} cash flows: the shocks are scaled by {scale:G4} = present value of those outflows ({apv:N0}) ÷ present value of the modelled outflows before reinsurance ({model.OutflowPresentValue:N0}) at the LICAT rate.");
        }

        /// <summary>
        /// Finds or creates the result row for a region, so any step can add to a region in any
        /// order; rows appear in the order regions are first touched.
        /// </summary>
        private LicatRegionResult RegionRow(string region)
        {
            var row = _out.Regions.FirstOrDefault(x => x.Region == region);
            if (row != null) return row;
            row = new LicatRegionResult { Region = region };
            _out.Regions.Add(row);
            return row;
        }

        /// <summary>
        /// Turns the item-level charges into region credit, market and insurance risk, then into
        /// the summary totals, the diversified requirement per region, the credits, the segregated
        /// fund and operational charges and the Base Solvency Buffer.
        /// </summary>
        private void Aggregate()
        {
            // A copy of the hedge relief is used so each asset's relief is subtracted only once
            // even if several rows carry the same asset id; the entry is removed after its first
            // use.
            var operationRelief = new Dictionary<string, double>(_hedgeRelief, StringComparer.OrdinalIgnoreCase);
            foreach (var row in _out.Assets)
            {
                var regionRow = RegionRow(row.Region);
                regionRow.CreditRisk += row.CreditCharge + row.CommitmentCreditCharge;
                regionRow.OtherMarketRisk += row.MarketCharge - operationRelief.GetValueOrDefault(row.AssetId);
                operationRelief.Remove(row.AssetId);
            }
            var mainRegionRow = RegionRow(_mainRegion);
            // Counterparty charges on derivatives and financing transactions, derivative equity
            // charges and hedged holdings relief are all booked to the main region.
            mainRegionRow.CreditRisk += _out.Derivatives.Sum(x => x.CreditCharge) + _out.SecuritiesFinancingTransactions.Sum(x => x.CreditCharge);
            mainRegionRow.OtherMarketRisk += _out.Derivatives.Sum(x => x.EquityCharge + x.HedgedHoldingsRelief);
            // The temporary DTA kept within the limit is charged as credit risk at the deferred
            // tax factor.
            var datc = LicatFactors2025.DeferredTaxAsset(_book).Value * _dtaTemporaryIncluded;
            mainRegionRow.CreditRisk += datc;

            S.BalanceSheetCreditRisk = _out.Assets.Sum(x => x.CreditCharge);
            S.OffBalanceSheetCreditRisk = _out.Derivatives.Sum(x => x.CreditCharge) + _out.SecuritiesFinancingTransactions.Sum(x => x.CreditCharge) + _out.Assets.Sum(x => x.CommitmentCreditCharge);
            S.ReinsuranceCreditRisk = _out.Liabilities.Sum(x => x.ReinsuranceCreditCharge);
            S.DeferredTaxCreditRisk = datc;
            S.CreditRisk = S.BalanceSheetCreditRisk + S.OffBalanceSheetCreditRisk + S.ReinsuranceCreditRisk + S.DeferredTaxCreditRisk;
            S.InterestRateRisk = _out.Regions.Sum(x => x.InterestRateRisk);
            // Equity risk adds direct equity and preferred share charges, equity and preferred
            // holdings inside look-through funds and derivative equity charges.
            S.EquityRisk =
                _out.Assets.Where(x => x.MarketRiskType.StartsWith("Equity", StringComparison.Ordinal)).Sum(x => x.MarketCharge)
                + _out.Assets.Where(x => x.LookThrough).Sum(x => x.LookThroughLines.Where(l => CanadaAssetClassifier.IsEquityCategory(l.Category) || l.Category == "Preferred share").Sum(l => l.MarketCharge))
                + _out.Derivatives.Sum(x => x.EquityCharge);
            S.RealEstateRisk = _out.Assets.Where(x => x.MarketRiskType == "Real estate").Sum(x => x.MarketCharge)
                + _out.Assets.Where(x => x.LookThrough).Sum(x => x.LookThroughLines.Where(l => CanadaAssetClassifier.IsPropertyCategory(l.Category)).Sum(l => l.MarketCharge));
            S.MarketRisk = S.InterestRateRisk + S.EquityRisk + S.RealEstateRisk + S.CurrencyRisk;
            S.MortalityRisk = _out.Regions.Sum(x => x.Mortality);
            S.LongevityRisk = _out.Regions.Sum(x => x.Longevity);
            S.MorbidityRisk = _out.Regions.Sum(x => x.MorbidityIncidence + x.MorbidityTermination);
            S.LapseRisk = _out.Regions.Sum(x => x.LapseSensitive + x.LapseSupported);
            S.ExpenseRisk = _out.Regions.Sum(x => x.Expense);
            S.PropertyCasualtyRisk = _out.Regions.Sum(x => x.PropertyCasualty);
            S.InsuranceRiskBeforeDiversification = S.MortalityRisk + S.LongevityRisk + S.MorbidityRisk + S.LapseRisk + S.ExpenseRisk + S.PropertyCasualtyRisk;

            // Part of each level-and-trend amount is taken off before the correlation. The haircut
            // times the part recorded in _ltParts is subtracted, floored at zero.
            var haircut = LicatFactors2025.LevelTrendHaircut(_book).Value;
            foreach (var row in _out.Regions)
            {
                row.CreditAndMarketRisk = row.CreditRisk + row.InterestRateRisk + row.OtherMarketRisk;
                var levelTrend = new[] { row.Mortality, row.Longevity, row.MorbidityIncidence, row.MorbidityTermination, row.LapseSensitive, row.LapseSupported, 0, 0, row.Expense };
                var parts = _ltParts.GetValueOrDefault(row.Region) ?? new double[9];
                // With a mortality charge of 100, a level-and-trend part of 60 and a haircut of
                // 0.5, the charge used is 70.
                var charges = levelTrend.Select((x, i) => Math.Max(0, x - haircut * parts[i])).ToArray();
                // The correlated total is never allowed below the largest single charge, and P&C
                // risk is added outside the correlation.
                var projection = Math.Max(CanadaMath.Quadratic(charges, LicatFactors2025.InsuranceCorrelation), charges.DefaultIfEmpty(0).Max()) + row.PropertyCasualty;
                row.InsuranceRisk = projection;
                var c = row.CreditAndMarketRisk;
                // Credit and market risk and insurance risk combine as c² + c·p + p², which is a
                // correlation of one half: c = 30 and p = 40 give √3700 ≈ 60.8.
                row.CombinedRisk = Math.Sqrt(Math.Max(0, c * c + c * projection + projection * projection));
                row.Undiversified = levelTrend.Sum() + row.PropertyCasualty + c;
                row.LevelAndTrend = parts.Sum();
                // The region requirement is formed from the undiversified sum, the level-and-trend
                // total and the combined risk by AggregateRequirement.
                row.Requirement = LicatFactors2025.AggregateRequirement(row.Undiversified, row.LevelAndTrend, row.CombinedRisk);
            }
            S.InsuranceRiskAfterDiversification = _out.Regions.Sum(x => x.InsuranceRisk);
            S.UndiversifiedRequirement = _out.Regions.Sum(x => x.Undiversified);
            S.AggregateRequirement = _out.Regions.Sum(x => x.Requirement);
            // The credit is the undiversified requirement less the aggregate, and never negative.
            S.DiversificationCredit = Math.Max(0, S.UndiversifiedRequirement - S.AggregateRequirement);
            var participatingRisk = _out.Liabilities.Where(x => x.Product == "Participating life insurance").Sum(x => x.InsuranceRisk);
            var participatingDividends = _out.Liabilities.Where(x => x.Product == "Participating life insurance").Sum(x => x.DividendsPresentValue);
            // The participating credit is the smaller of the dividend share of participating
            // dividends and the share of participating risk above the floor. With risk 1,000, a
            // 0.3 floor and a dividend limit of 800, it is 700.
            S.ParticipatingCredit = Math.Max(0, Math.Min(LicatFactors2025.ParDividendShare(_book).Value * participatingDividends,
                (1 - LicatFactors2025.ParFloorOtherRisks(_book).Value) * participatingRisk));
            S.OtherCredits = Math.Max(0, _inputs.Item("OtherCredits") ?? 0);
            // A supplied requirement, floored at zero, replaces the formula. Otherwise the
            // guaranteed values are weighted by benefit type and multiplied by the transition
            // factor.
            S.SegregatedFundGuaranteeRisk = _inputs.Item("SegFundGuaranteeRequirement") is { } supplied
                ? Math.Max(0, supplied)
                : LicatFactors2025.SegFundTransition(_book).Value * (
                    LicatFactors2025.SegFundGmwb(_book).Value * Math.Max(0, _inputs.Item("SegFundGuaranteedValueGmwb") ?? 0)
                    + LicatFactors2025.SegFundGmmb(_book).Value * Math.Max(0, _inputs.Item("SegFundGuaranteedValueGmmb") ?? 0)
                    + LicatFactors2025.SegFundGmdb(_book).Value * Math.Max(0, _inputs.Item("SegFundGuaranteedValueGmdb") ?? 0));
            // Operational risk reads the aggregate requirement, the credits and the segregated
            // fund charge, so it must come after them and before the buffer.
            OperationalRisk();
            S.Scalar = LicatFactors2025.Scalar(_book).Value;
            // The buffer is the scalar times the requirement after credits, plus the segregated
            // fund and operational charges.
            S.BaseSolvencyBuffer = S.Scalar * (S.AggregateRequirement - S.ParticipatingCredit - S.OtherCredits + S.SegregatedFundGuaranteeRisk + S.OperationalRisk);
        }

        /// <summary>
        /// Operational risk is the sum of volume-times-factor lines; each volume is a capital item
        /// when supplied, otherwise derived from the liability rows.
        /// </summary>
        private void OperationalRisk()
        {
            var order = 0;
            // A supplied value always wins, even zero; either way the volume is floored at zero.
            double Volume(string key, Func<double> fallback, out string source)
            {
                if (_inputs.Item(key) is { } explicitValue)
                {
                    source = "LICAT Capital Items, " + key;
                    return Math.Max(0, explicitValue);
                }
                // The source label is the catalogue's text for a blank item, or "Derived" when the
                // catalogue has none.
                source = CanadaItemCatalog.LicatItem(key)?.BlankMeans ?? "Derived";
                return Math.Max(0, fallback());
            }
            void Line(string id, string text, double volume, CanadaFactor factor, string source) => _out.OperationalRiskLines.Add(new CanadaOperationalRiskLineResult
            {
                Order = ++order, LineId = id, Line = text, Volume = volume, Factor = factor.Value, Charge = volume * factor.Value, Source = source
            });
            // True when the row's product is one of the listed products.
            bool AnnualCash(LicatLiabilityChargeResult x, params string[] products) => products.Contains(x.Product);
            // Direct premiums are first-year premiums of every product except annuities and
            // universal life or segregated fund business.
            double directPremiums() => _out.Liabilities.Where(x => !AnnualCash(x, "Payout annuity — non-registered", "Payout annuity — registered", "Deferred / accumulation annuity", "Universal life / segregated fund")).Sum(x => x.FirstYearPremiums);
            double payoutVolume() => _out.Liabilities.Where(x => AnnualCash(x, "Payout annuity — non-registered", "Payout annuity — registered")).Sum(x => Math.Max(0, x.BestEstimate));
            double investmentVolume() => _out.Liabilities.Where(x => AnnualCash(x, "Deferred / accumulation annuity")).Sum(x => Math.Max(0, x.BestEstimate));
            var directPremiumVolume = Volume("DirectPremiums", directPremiums, out var directSource);
            Line("DirectPremiums", "Direct premiums (last 12 months)", directPremiumVolume, LicatFactors2025.OperationalDirectPremiums(_book), directSource);
            Line("AssumedPremiums", "Assumed reinsurance premiums", Volume("AssumedPremiums", () => 0, out var assumedSource), LicatFactors2025.OperationalAssumedPremiums(_book), assumedSource);
            Line("SegFundAccountValuesWithGuarantees", "Segregated fund account values with guarantees", Volume("SegFundAccountValuesWithGuarantees", () => 0, out var segFundSource), LicatFactors2025.OperationalSegFundGuaranteed(_book), segFundSource);
            Line("PayoutAnnuityLiabilities", "Payout annuity liabilities and longevity swaps", Volume("PayoutAnnuityLiabilities", payoutVolume, out var payoutSource), LicatFactors2025.OperationalPayoutAnnuities(_book), payoutSource);
            // Universal life account values are policy count times fund value per policy,
            // converted and scaled by the block's model scale.
            Line("UniversalLifeAccountValues", "Universal life account values", Volume("UniversalLifeAccountValues", () => _run.Liabilities.Where(l => _out.Liabilities.Any(x => x.LiabilityId == l.Id && AnnualCash(x, "Universal life / segregated fund"))).Sum(l => Math.Max(0, l.InsuranceTerms is { } terms ? terms.PolicyCount * terms.UnitLinkedFundValuePerPolicy : 0) * CanadaCommon.Fx(_run, l.Currency) * (_out.Liabilities.FirstOrDefault(x => x.LiabilityId == l.Id)?.ModelScale ?? 1)), out var universalSource), LicatFactors2025.OperationalUniversalLife(_book), universalSource);
            Line("InvestmentProductLiabilities", "Accumulation annuities and other investment products", Volume("InvestmentProductLiabilities", investmentVolume, out var investmentSource), LicatFactors2025.OperationalInvestmentProducts(_book), investmentSource);
            if (_inputs.Item("PriorYearDirectPremiums") is { } prior)
            {
                var threshold = LicatFactors2025.OperationalLargeIncreaseThreshold(_book).Value;
                // Only direct premiums above the threshold share of the prior year are charged
                // again. With a 1.2 threshold, prior 100 and current 150, the extra volume is 30.
                var increase = Math.Max(0, directPremiumVolume - threshold * Math.Max(0, prior));
                Line("LargeIncrease", $"Direct premiums above {threshold:P0} of the previous 12 months", increase, LicatFactors2025.OperationalDirectPremiums(_book), "LICAT 8.2.2");
            }
            // The general line uses the requirement after diversification and credits, floored at
            // zero, so it cannot turn negative.
            var generalVolume = Math.Max(0, S.AggregateRequirement - S.ParticipatingCredit - S.OtherCredits);
            Line("General", "Credit, market and insurance requirement after diversification and credits", generalVolume, LicatFactors2025.OperationalGeneral(_book), "LICAT 8.2.3");
            Line("SegregatedFunds", "Segregated fund guarantee requirement", S.SegregatedFundGuaranteeRisk, LicatFactors2025.OperationalSegFund(_book), "LICAT 8.2.3");
            double ceded() => _out.Liabilities.Sum(x => x.FirstYearCededPremiums);
            var cededPremiumVolume = Volume("CededReinsurancePremiums", ceded, out var cededSource);
            // Ceded premiums default to the first-year ceded premiums from the insurance step.
            Line("CededPremiums", "Premiums paid for reinsurance held", cededPremiumVolume, LicatFactors2025.OperationalCededPremiums(_book), cededSource);
            S.OperationalRisk = _out.OperationalRiskLines.Sum(x => x.Charge);
        }

        /// <summary>
        /// Computes the ratios and target assessment, reconciles with filed figures, reports factor
        /// override issues, lists the components and sets the final status text.
        /// </summary>
        private void Finish()
        {
            if (S.BaseSolvencyBuffer > 1e-9)
            {
                var coreShare = LicatFactors2025.CoreSurplusAllowanceShare(_book).Value;
                // Both ratios are divided by the buffer. For example, Available Capital 800,
                // Surplus Allowance 150 and deposits 50 over a buffer of 900 give a Total ratio of
                // 111%.
                S.TotalRatio = (S.AvailableCapital + S.SurplusAllowance + S.EligibleDeposits) / S.BaseSolvencyBuffer;
                // The Core ratio uses Tier 1 and only the core share of the Surplus Allowance and
                // Eligible Deposits.
                S.CoreRatio = (S.Tier1Capital + coreShare * S.SurplusAllowance + coreShare * S.EligibleDeposits) / S.BaseSolvencyBuffer;
                S.TotalRatioSurplus = S.AvailableCapital + S.SurplusAllowance + S.EligibleDeposits - S.SupervisoryTargetTotalRatio * S.BaseSolvencyBuffer;
            }
            else Issue("Warning", "Ratios", string.Empty, "The Base Solvency Buffer is zero: the ratios are not calculated.");
            // When either ratio has no value the assessment is "Not available"; otherwise targets
            // are tested first, then minimum ratios.
            S.TargetAssessment = S.TotalRatio is { } total && S.CoreRatio is { } core
                ? (total >= S.SupervisoryTargetTotalRatio && core >= S.SupervisoryTargetCoreRatio
                    ? "At or above the supervisory targets (Total 100%, Core 70%)"
                    : total >= S.MinimumTotalRatio && core >= S.MinimumCoreRatio
                        ? "Below a supervisory target, above the minimum ratios (Total 90%, Core 55%)"
                        : "Below a minimum ratio (Total 90%, Core 55%)")
                : "Not available";
            var cadRate = CanadaCommon.CadRate(_run);
            // The minimum check needs a CAD rate for the run; without one it is skipped.
            if (cadRate is { } cad && S.AvailableCapital < 5_000_000 * cad)
                Issue("Information", "Capital", string.Empty, $"Available capital is below the CAD 5 million minimum for Canadian life insurers (1.5), {5_000_000 * cad:N0} {_run.ReportingCurrency}.");
            S.ExpectedTotalRatio = _inputs.Item("ExpectedTotalRatio");
            S.ExpectedBaseSolvencyBuffer = _inputs.Item("ExpectedBaseSolvencyBuffer");
            var recon = new List<string>();
            // Ratios agree within 0.1 percentage point and the buffer within one currency unit.
            if (S.ExpectedTotalRatio is { } expected && S.TotalRatio is { } ratio) recon.Add(Math.Abs(ratio - expected) <= 0.001 ? "Total ratio agrees" : $"Total ratio differs by {ratio - expected:P2}");
            if (S.ExpectedBaseSolvencyBuffer is { } expectedBsb) recon.Add(Math.Abs(S.BaseSolvencyBuffer - expectedBsb) <= 1 ? "Base Solvency Buffer agrees" : $"Base Solvency Buffer differs by {S.BaseSolvencyBuffer - expectedBsb:N0}");
            S.ReconciliationStatus = recon.Count == 0 ? "No filed figures supplied" : string.Join("; ", recon);
            // Overrides that no factor read are reported as information.
            foreach (var key in _book.UnusedOverrides)
                Issue("Information", "Factor overrides", key, $"Factor override '{key}' is not used by this run (check the key).");
            foreach (var key in _book.UsedWithoutReason)
                Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));
            // Credits and the diversification credit are shown as negative amounts so the
            // component list adds up in the direction of the requirement.
            var order = 0;
            void Component(string id, string group, string text, double amount, string note = "")
                => _out.Components.Add(new CanadaComponentResult { Order = ++order, ComponentId = id, Group = group, Component = text, Amount = amount, Note = note });
            Component("CreditRisk", "Credit risk", "Credit risk (chapters 3–4)", S.CreditRisk);
            Component("InterestRateRisk", "Market risk", "Interest rate risk (5.1)", S.InterestRateRisk, S.InterestRateScenarios);
            Component("EquityRisk", "Market risk", "Equity risk (5.2)", S.EquityRisk);
            Component("RealEstateRisk", "Market risk", "Real estate risk (5.3)", S.RealEstateRisk);
            Component("CurrencyRisk", "Market risk", "Currency risk (5.6)", S.CurrencyRisk);
            Component("MortalityRisk", "Insurance risk", "Mortality risk (6.2)", S.MortalityRisk);
            Component("LongevityRisk", "Insurance risk", "Longevity risk (6.3)", S.LongevityRisk);
            Component("MorbidityRisk", "Insurance risk", "Morbidity risk (6.4)", S.MorbidityRisk);
            Component("LapseRisk", "Insurance risk", "Lapse risk (6.5)", S.LapseRisk);
            Component("ExpenseRisk", "Insurance risk", "Expense risk (6.6)", S.ExpenseRisk);
            Component("PropertyCasualtyRisk", "Insurance risk", "Property and casualty risk (6.7)", S.PropertyCasualtyRisk);
            Component("DiversificationCredit", "Aggregation", "Diversification credit (11.2)", -S.DiversificationCredit);
            Component("ParticipatingCredit", "Credits", "Participating credit (9.1)", -S.ParticipatingCredit);
            Component("OtherCredits", "Credits", "Other credits (6.8, 9.2)", -S.OtherCredits);
            Component("SegregatedFundGuaranteeRisk", "Segregated funds", "Segregated fund guarantee risk (7)", S.SegregatedFundGuaranteeRisk);
            Component("OperationalRisk", "Operational risk", "Operational risk (8)", S.OperationalRisk);
            // Any Warning raised in any step turns a Complete run into Partial, even when the step
            // itself did not set the status.
            if (S.Status == CanadaCalculationStatus.Complete && _out.CoverageIssues.Any(x => x.Severity == "Warning")) S.Status = CanadaCalculationStatus.Partial;
            // A status that is neither Complete nor Partial keeps its existing text.
            S.StatusText = S.Status switch
            {
                CanadaCalculationStatus.Complete => $"LICAT 2025 calculated: Total ratio {S.TotalRatioDisplay}, Core ratio {S.CoreRatioDisplay}.",
                CanadaCalculationStatus.Partial => $"LICAT 2025 calculated with coverage notes (see Checks): Total ratio {S.TotalRatioDisplay}, Core ratio {S.CoreRatioDisplay}.",
                _ => S.StatusText
            };
        }

        /// <summary>
        /// Sums level and trend across the set and adds the root sum of squares of the summed
        /// volatility and catastrophe. An empty set gives zero and a zero level-and-trend part.
        /// </summary>
        private static double Hybrid(IEnumerable<LiabilityWork> set, out double levelTrend)
        {
            var work = set.ToList();
            levelTrend = work.Sum(x => x.Row.LapseLevelTrend);
            var volatility = work.Sum(x => x.Row.LapseVolatility);
            var catastrophe = work.Sum(x => x.Row.LapseCatastrophe);
            return levelTrend + Math.Sqrt(volatility * volatility + catastrophe * catastrophe);
        }

        /// <summary>
        /// Working data for one liability during the run: its result row, inputs, region, model
        /// kind, base projection and the designations used when combining by region.
        /// </summary>
        private sealed class LiabilityWork
        {
            public required LicatLiabilityChargeResult Row { get; init; }
            /// <summary>
            /// Null for other liabilities, which is how the insurance loop and the later mortality
            /// pooling skip them.
            /// </summary>
            public LiabilityInput? Input { get; init; }
            public required string Region { get; init; }
            public bool IsOther { get; init; }
            public LicatModelKind Kind { get; set; }
            /// <summary>
            /// Null until the block is projected; several later loops treat a null Base as not
            /// modelled.
            /// </summary>
            public LicatProjection? Base { get; set; }
            /// <summary>
            /// Defaults to true, so blocks that never ran the life test count as life supported
            /// when combining.
            /// </summary>
            public bool LifeSupported { get; set; } = true;
            /// <summary>
            /// Defaults to true for blocks without a lapse rate, which then join the
            /// lapse-sensitive group with zero charges.
            /// </summary>
            public bool LapseSensitive { get; set; } = true;
            /// <summary>
            /// Defaults to 1, so blocks ModelScale did not scale use the model values unchanged.
            /// </summary>
            public double Scale { get; set; } = 1;
            public double DiscountRate { get; set; }
            /// <summary>
            /// Level plus trend for mortality, the amount split by life and death support in the
            /// region mortality calculation.
            /// </summary>
            public double MortalityLevelTrend => Row.MortalityLevel + Row.MortalityTrend;
        }
    }
}
