/*
 * Computes the Minimum Capital Test for one run from the valuation it shares with the other
 * regimes, and returns the figures as one package. `Calculate` makes a single-use `Calculation`
 * object whose `Run` fills that package in a fixed order: asset charges, counterparty charges on
 * derivatives and financing trades, liability margins, the interest rate shock, foreign exchange,
 * available capital, then aggregation and the ratio. Each stage writes to the shared output
 * package and its summary, and later stages read what earlier ones wrote, so the order matters.
 * Gaps in coverage are recorded as coverage issues instead of stopping the run. A regime
 * calculation failure anywhere returns a package marked as failed.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Canada;

/// <summary>
/// Calculates the Minimum Capital Test (MCT) of a run from its shared valuation.
/// </summary>
public sealed class MctEngine
{
    /// <summary>
    /// Returns a full package, or, when `SolvencyCalculationEngine.IsRegimeCalculationFailure`
    /// accepts the exception, a package with Calculated false, status Failed and one Error issue
    /// carrying the exception message. Any other exception propagates to the caller.
    /// </summary>
    public MctCalculationPackage Calculate(RunModel run, CalculationPackage shared)
    {
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(shared);
        try
        {
            return new Calculation(run, shared).Run();
        }
        catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
        {
            var failed = new MctCalculationPackage();
            failed.Summary.Calculated = false;
            failed.Summary.Status = CanadaCalculationStatus.Failed;
            failed.Summary.StatusText = "The MCT could not be calculated: " + exception.Message;
            failed.CoverageIssues.Add(new CanadaCoverageIssue { Severity = "Error", Area = "Calculation", Message = exception.Message });
            return failed;
        }
    }

    /// <summary>
    /// Holds the state of one MCT run: the parsed inputs, the factor book that records which
    /// factors were read, the per-item input lines keyed by id, and the output package that every
    /// stage writes into. It is created for one `Run` call and then discarded.
    /// </summary>
    private sealed class Calculation
    {
        private readonly RunModel _run;
        private readonly CalculationPackage _shared;
        private readonly MctInputs _inputs;
        private readonly CanadaFactorBook _book;
        private readonly Dictionary<string, CanadaAssetLineInput> _assetLines;
        private readonly Dictionary<string, MctLiabilityLineInput> _liabilityLines;
        private readonly Dictionary<string, CanadaTradeLineInput> _tradeLines;
        /// <summary>
        /// Set in `CalculateCapital`, where it is part of the Category A deductions, and shown
        /// there again as its own capital line.
        /// </summary>
        private double _unregisteredDeduction;
        /// <summary>
        /// Earthquake premium reserve above the country-wide PML, floored at zero.
        /// `CalculateCapital` deducts it from Category A and lists it as a separate capital line.
        /// </summary>
        private double _unusedEpr;
        private readonly MctCalculationPackage _out = new();

        public Calculation(RunModel run, CalculationPackage shared)
        {
            _run = run;
            _shared = shared;
            // A run without MCT inputs still computes, with empty input lists and no overrides, so
            // every item lookup falls back to its default.
            _inputs = run.Mct ?? new MctInputs();
            _book = new CanadaFactorBook("MCT", _inputs.FactorOverrides);
            _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
            _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
            _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
        }

        /// <summary>
        /// Shorthand for the summary, which every stage reads and writes.
        /// </summary>
        private MctSummary S => _out.Summary;

        /// <summary>
        /// Missing capital items count as zero. Places where a blank must differ from zero call
        /// `_inputs.Item` directly.
        /// </summary>
        private double Item(string key) => _inputs.Item(key) ?? 0;

        private void Issue(string severity, string area, string itemId, string message)
            => _out.CoverageIssues.Add(new CanadaCoverageIssue { Severity = severity, Area = area, ItemId = itemId, Message = message });

        /// <summary>
        /// The status starts as Complete. Later stages may lower it to Partial, and `Finish` also
        /// lowers it when any Warning issue was raised.
        /// </summary>
        public MctCalculationPackage Run()
        {
            S.Calculated = true;
            S.Status = CanadaCalculationStatus.Complete;
            S.EntityName = _inputs.Settings.EntityName ?? string.Empty;
            // Assets run first, because the equity map built next and the counterparty
            // calculations read `_out.Assets`.
            CalculateAssets();
            // Sums the equity market charge of each asset id, ignoring case, so the derivative
            // calculation can look up the equity charge of an underlying held directly.
            var equity = _out.Assets.Where(x => x.MarketRiskType == "Equity").GroupBy(x => x.AssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.MarketCharge), StringComparer.OrdinalIgnoreCase);
            var counterpartyFactors = CounterpartyFactors();
            _out.Derivatives.AddRange(CanadaCounterpartyCredit.Derivatives(_run, _shared, _tradeLines, equity, counterpartyFactors, null));
            _out.SecuritiesFinancingTransactions.AddRange(CanadaCounterpartyCredit.Financing(_run, _shared, _tradeLines, counterpartyFactors));
            // Liabilities must exist in `_out.Liabilities` before the interest rate stage loops
            // over them to attach rate sensitivities.
            CalculateLiabilities();
            CalculateInterestRate();
            CalculateForeignExchange();
            // Capital runs before aggregation, because `Aggregate` reads net assets, risk
            // adjustment and CSM from the summary.
            CalculateCapital();
            Aggregate();
            Finish();
            // Read last, so the list includes every factor looked up by all the stages before it.
            _out.Factors = _book.UsedFactors();
            return _out;
        }

        /// <summary>
        /// Bundles the MCT factor lookups that the shared counterparty credit code needs. A
        /// counterparty rated "Unrated" takes the unrated factor, and any other rating takes the
        /// bond factor for its rating and maturity. The netting weights and equity factor are read
        /// once here.
        /// </summary>
        private CanadaCounterpartyCredit.Factors CounterpartyFactors()
            => new(
                (category, maturity) => MctFactors.DerivativeAddOn(_book, category, maturity),
                (rating, maturity) => rating == "Unrated" ? MctFactors.Unrated(_book).Value : MctFactors.Bond(_book, rating, maturity).Value,
                MctFactors.NettingGrossWeight(_book).Value, MctFactors.NettingNetWeight(_book).Value, MctFactors.Equity(_book).Value,
                "MCT_", "MCT 6.2");

        // ------------------------------------------------------------ assets

        private void CalculateAssets()
        {
            // Walks the shared valuation's assets and skips any that has no matching run asset, so
            // only assets present in both produce a result line.
            var assets = CanadaCommon.ById(_run.Assets, x => x.Id);
            foreach (var shared in _shared.Assets)
            {
                if (!assets.TryGetValue(shared.Id, out var asset))
                {
                    continue;
                }
                // The MCT input line is optional. Without one, `line` is null and classification
                // relies on the asset alone.
                _assetLines.TryGetValue(asset.Id, out var line);
                var profile = CanadaAssetClassifier.Classify(_run, asset, shared, line, CanadaItemCatalog.MctAssetCategories, false);
                var result = new MctAssetChargeResult
                {
                    AssetId = asset.Id,
                    AssetName = asset.Name,
                    AssetClass = asset.AssetClass,
                    Currency = asset.Currency,
                    Category = profile.Category,
                    CategorySource = profile.CategorySource,
                    Rating = profile.RatingRow,
                    RatingSource = profile.RatingSource,
                    MaturityYears = profile.MaturityYears,
                    TermBucket = MctFactors.TermBuckets[profile.MaturityYears is { } years ? MctFactors.TermBucket(years) : 2],
                    BalanceSheetValue = shared.BaseValue,
                    InterestRateSensitive = CanadaInterestRevaluation.AssetIsInterestSensitive(asset),
                };
                // Negative balances are floored at zero, so they carry no credit or market charge.
                // The note at the end of the loop records this.
                double exposure = Math.Max(0, shared.BaseValue);
                // Look-through is applied only when the asset is classified as a fund and the
                // valuation supplies its components. A fund without components falls to the else
                // branch.
                if (profile.Category == "Fund (look-through)" && shared.LookThroughExposures.Count > 0)
                {
                    result.LookThrough = true;
                    foreach (var component in shared.LookThroughExposures)
                    {
                        var (category, rating, maturity) = CanadaAssetClassifier.ClassifyLookThrough(component, false);
                        // Each component is priced on its own category, rating and maturity. Its
                        // exposure is floored at zero, while the line keeps its signed value for
                        // display.
                        double componentExposure = Math.Max(0, component.BaseValue);
                        var (creditCharge, marketCharge) = Charge(category, rating, maturity, componentExposure, out double creditFactor, out double marketFactor, out _);
                        result.LookThroughLines.Add(new LicatLookThroughLine
                        {
                            ReferenceId = component.ReferenceId,
                            ReferenceName = component.ReferenceName,
                            Category = category,
                            Rating = rating,
                            Value = component.BaseValue,
                            CreditFactor = creditFactor,
                            CreditCharge = creditCharge,
                            MarketFactor = marketFactor,
                            MarketCharge = marketCharge,
                        });
                    }
                    // Exposures count only components that drew a credit factor (or, on the next
                    // lines, a market factor), so each side's exposure matches the charge it
                    // carries.
                    result.CreditExposure = result.LookThroughLines.Where(x => x.CreditFactor > 0).Sum(x => Math.Max(0, x.Value));
                    result.CreditCharge = result.LookThroughLines.Sum(x => x.CreditCharge);
                    result.MarketExposure = result.LookThroughLines.Where(x => x.MarketFactor > 0).Sum(x => Math.Max(0, x.Value));
                    result.MarketCharge = result.LookThroughLines.Sum(x => x.MarketCharge);
                    // The fund's factor is a weighted average, charge over exposure. For example,
                    // components of 60 at 2% credit and 40 at 4% credit give 2.8 / 100 = 2.8%. The
                    // factor is null when the exposure is effectively zero, which avoids dividing
                    // by zero.
                    result.CreditFactor = result.CreditExposure > 1e-12 ? result.CreditCharge / result.CreditExposure : null;
                    result.MarketFactor = result.MarketExposure > 1e-12 ? result.MarketCharge / result.MarketExposure : null;
                    result.MarketRiskType = "Look-through";
                    result.CoverageNote = "Look-through: each holding of the fund is charged at its own MCT factor. Bond holdings use the reported duration as their term.";
                }
                else
                {
                    // A fund without components is re-categorised from the run asset, so it is not
                    // priced under the fund category itself.
                    var category = profile.Category == "Fund (look-through)"
                        ? CanadaAssetClassifier.NoLookThroughCategory(_run, asset)
                        : profile.Category;
                    var (credit, market) = Charge(category, profile.RatingRow, profile.MaturityYears, exposure, out double creditFactor, out double marketFactor, out string marketType);
                    result.CreditCharge = credit;
                    result.MarketCharge = market;
                    result.MarketRiskType = marketType;
                    // A non-empty market type means a market factor was applied. The exposure and
                    // factor then go on the market side, and the credit fields stay unset.
                    if (marketType.Length > 0)
                    {
                        result.MarketExposure = exposure;
                        result.MarketFactor = marketFactor;
                    }
                    else
                    {
                        // Excluded assets carry no credit exposure and a null factor, because
                        // their amount is taken out of capital instead.
                        result.CreditExposure = category == "Excluded — deducted from capital" ? 0 : exposure;
                        result.CreditFactor = category == "Excluded — deducted from capital" ? null : creditFactor;
                    }
                    if (profile.Category == "Fund (look-through)")
                    {
                        result.CoverageNote = "Fund without look-through: charged at the equity factor.";
                    }
                    else if (category == "Excluded — deducted from capital")
                    {
                        result.CoverageNote = "Excluded: no charge. Enter the amount as a deduction in the MCT Capital Items.";
                    }
                    else if (profile.MaturityYears is null && (category is "Bond / loan" or "Securitisation" or "Resecuritisation") && profile.RatingRow != "Unrated")
                    {
                        result.CoverageNote = "No maturity: the over-5-years factor of the rating row is used.";
                    }
                }
                if (shared.BaseValue < 0)
                {
                    // Appended after any earlier note, and trimmed so an empty note leaves no
                    // leading space.
                    result.CoverageNote = (result.CoverageNote + " Negative balance: no credit or market charge.").Trim();
                }
                _out.Assets.Add(result);
            }
        }

        /// <summary>The credit and market charge of an exposure priced by its (category, rating, maturity).</summary>
        private (double Credit, double Market) Charge(string category, string? rating, double? maturity, double exposure,
            out double creditFactor, out double marketFactor, out string marketType)
        {
            creditFactor = 0;
            marketFactor = 0;
            marketType = string.Empty;
            // A missing maturity is priced as 10 years.
            double years = maturity ?? 10;
            // Equity, real estate and other market categories set only a market factor. All other
            // categories set only a credit factor, so one of the two returned charges is always
            // zero.
            switch (category)
            {
                case "Common equity — listed, developed market":
                case "Common equity — listed, other market":
                case "Common equity — unlisted / private":
                case "Infrastructure equity (Canadian permitted entity)":
                    marketFactor = MctFactors.Equity(_book).Value;
                    marketType = "Equity";
                    break;
                case "Owner-occupied property":
                    marketFactor = MctFactors.RealEstateOwnerOccupied(_book).Value;
                    marketType = "Real estate";
                    break;
                case "Investment property":
                    marketFactor = MctFactors.RealEstateInvestment(_book).Value;
                    marketType = "Real estate";
                    break;
                case "Other market risk exposure":
                    marketFactor = MctFactors.OtherMarket(_book).Value;
                    marketType = "Other market";
                    break;
                default:
                    creditFactor = CreditFactor(category, rating, years);
                    break;
            }
            // Both charges are the exposure times the factor. For example, an exposure of 500 at a
            // 30% equity factor gives (0, 150).
            return (exposure * creditFactor, exposure * marketFactor);
        }

        /// <summary>
        /// Named categories map to flat factors. Securitisations go through the rating table in
        /// `SecuritisationFactor`, and mortgage categories are checked before the final default.
        /// Any remaining category is priced as a bond by rating and maturity, or at the unrated
        /// factor.
        /// </summary>
        private double CreditFactor(string category, string? rating, double maturity) => category switch
        {
            "Government / 0% entity" => MctFactors.ZeroRisk(_book).Value,
            "Cash on premises" => MctFactors.CashOnPremises(_book).Value,
            "Deposit / demand balance" => MctFactors.Deposit(_book).Value,
            "Short-term instrument" => MctFactors.ShortTerm(_book, rating).Value,
            "Impaired / restructured" => MctFactors.Impaired(_book).Value,
            "Preferred share" => MctFactors.Preferred(_book, rating).Value,
            "Receivable — under 60 days" => MctFactors.ReceivableCurrent(_book).Value,
            "Receivable — 60 days or more" => MctFactors.ReceivableOverdue(_book).Value,
            "Other asset" or "Asset held for sale" => MctFactors.OtherAsset(_book).Value,
            "Excluded — deducted from capital" => 0,
            "Securitisation" => SecuritisationFactor(rating, maturity),
            "Resecuritisation" => Math.Min(1, MctFactors.ResecuritisationMultiplier(_book).Value * SecuritisationFactor(rating, maturity)),
            _ when CanadaAssetClassifier.IsMortgage(category) => MctFactors.Mortgage(_book, category).Value,
            _ => rating == "Unrated" ? MctFactors.Unrated(_book).Value : MctFactors.Bond(_book, rating!, maturity).Value,
        };

        /// <summary>
        /// Investment-grade ratings use the bond factor. BB uses the bond factor times a
        /// multiplier. Any other rating, including null or "Unrated", takes the flat unrated
        /// securitisation factor.
        /// </summary>
        private double SecuritisationFactor(string? rating, double maturity) => rating switch
        {
            "AAA" or "AA" or "A" or "BBB" => MctFactors.Bond(_book, rating, maturity).Value,
            "BB" => MctFactors.SecuritisationBbMultiplier(_book).Value * MctFactors.Bond(_book, "BB", maturity).Value,
            _ => MctFactors.SecuritisationUnrated(_book).Value,
        };

        // -------------------------------------------------------- liabilities

        private void CalculateLiabilities()
        {
            // Best estimates come from the shared valuation by id. A block missing there is
            // charged on a best estimate of zero.
            var shared = CanadaCommon.ById(_shared.Liabilities, x => x.Id);
            // Read once before the loop, because they apply to every block.
            double incurredMultiplier = MctFactors.IncurredClaimsMultiplier(_book).Value;
            double floorShare = MctFactors.PremiumFloorShare(_book).Value;
            double creditFactor = MctFactors.ReinsuranceHeld(_book).Value;
            foreach (var block in _run.Liabilities)
            {
                _liabilityLines.TryGetValue(block.Id, out var line);
                double bestEstimate = shared.TryGetValue(block.Id, out var value) ? value.BaseBel : 0;
                // The class from the Liabilities tab wins when it normalises to a known MCT class.
                // Otherwise a default is derived from the block, together with the text that
                // explains where it came from.
                string classOfInsurance = CanadaItemCatalog.NormalizeCategory(line?.Class, CanadaItemCatalog.MctClasses);
                string source;
                if (classOfInsurance.Length > 0)
                {
                    source = "Liabilities tab, MCT_Class";
                }
                else
                {
                    (classOfInsurance, source) = CanadaCommon.DefaultMctClass(block);
                }
                var charge = new MctLiabilityChargeResult
                {
                    LiabilityId = block.Id,
                    Name = block.Name,
                    LiabilityClass = block.LiabilityClass,
                    Currency = block.Currency,
                    ClassOfInsurance = classOfInsurance,
                    ClassSource = source,
                    BestEstimate = bestEstimate,
                };
                // Blocks outside the insurance classes get no margins or reinsurance charge. An
                // Information issue is raised only when their best estimate is not effectively
                // zero.
                if (!MctFactors.IsInsuranceClass(classOfInsurance))
                {
                    charge.Status = "Not applicable";
                    charge.CoverageNote = "Outside the MCT classes of insurance: the best estimate is held on the balance sheet without an insurance risk margin.";
                    if (Math.Abs(bestEstimate) > 1e-6)
                    {
                        Issue("Information", "Insurance risk", block.Id, $"{block.Id} ({block.Name}): life insurance is outside the MCT; no insurance risk margin.");
                    }
                    _out.Liabilities.Add(charge);
                    continue;
                }
                // Supplies the ceded share, incurred claims, unexpired coverage and 12-month
                // premiums, each with a source text for display.
                var amounts = CanadaCommon.MctBlockAmounts(_run, block, line, bestEstimate, classOfInsurance, "MCT_");
                charge.CededShare = amounts.CededShare;
                charge.IncurredClaims = amounts.IncurredClaims;
                charge.IncurredClaimsSource = amounts.IncurredClaimsSource;
                charge.UnexpiredCoverage = amounts.UnexpiredCoverage;
                charge.UnexpiredCoverageSource = amounts.UnexpiredCoverageSource;
                charge.PremiumsReceived12m = amounts.Premiums;
                charge.PremiumsSource = amounts.PremiumsSource;
                charge.IncurredClaimsFactor = MctFactors.IncurredClaims(_book, classOfInsurance).Value;
                charge.UnexpiredCoverageFactor = MctFactors.UnexpiredCoverage(_book, classOfInsurance).Value;
                // The incurred claims margin is the multiplier times the class factor times the
                // incurred claims.
                charge.IncurredClaimsMargin = incurredMultiplier * charge.IncurredClaimsFactor.Value * charge.IncurredClaims;
                // Unexpired coverage is floored at a share of the last 12 months' premiums. For
                // example, with a floor share of 0.3, coverage 80 and premiums 200 give max(80,
                // 60) = 80, while premiums of 400 give 120.
                charge.UnexpiredCoverageBase = Math.Max(charge.UnexpiredCoverage, floorShare * charge.PremiumsReceived12m);
                charge.UnexpiredCoverageMargin = charge.UnexpiredCoverageFactor.Value * charge.UnexpiredCoverageBase;
                // The reinsurance asset is the ceded share of a positive best estimate only. A
                // negative best estimate gives no asset and no credit charge.
                charge.ReinsuranceAsset = Math.Max(0, bestEstimate) * amounts.CededShare;
                charge.ReinsuranceCreditCharge = charge.ReinsuranceAsset * creditFactor;
                if (block.InsuranceTerms is { } terms && LicatLiabilityModel.NonProportionalTreaty(terms))
                {
                    charge.CoverageNote = $"{terms.ReinsuranceTreatyType}: non-proportional cover is not deducted from the claims and coverage amounts. ";
                }
                if (classOfInsurance == "Accident and sickness")
                {
                    // `+=` appends to any treaty note already set, so a block can carry both
                    // notes.
                    charge.CoverageNote += "Accident and sickness: built in at the 'other approved products' factors; replace them on the MCT Factor Overrides if needed.";
                }
                _out.Liabilities.Add(charge);
            }
            // Other liabilities are converted to the run currency and carry no insurance risk.
            // Their kind "Other liability" is what makes the interest rate stage look them up in
            // the other-liabilities revaluation.
            foreach (var other in _run.OtherLiabilities)
            {
                _out.Liabilities.Add(new MctLiabilityChargeResult
                {
                    LiabilityId = other.Id,
                    Name = other.Name,
                    LiabilityKind = "Other liability",
                    LiabilityClass = other.Category,
                    Currency = other.Currency,
                    ClassOfInsurance = string.Empty,
                    ClassSource = "Other liability",
                    BestEstimate = other.Amount * CanadaCommon.Fx(_run, other.Currency),
                    Status = "Not applicable",
                    CoverageNote = "Other liability: in the interest rate risk when it has contractual cash flows; no insurance risk.",
                });
            }
        }

        // -------------------------------------------------------- interest rate

        private void CalculateInterestRate()
        {
            // One parallel shock is applied both up and down.
            double shock = MctFactors.InterestRateShock(_book).Value;
            var curves = new RegimeCurveSet(_run.RegimeCurves);
            var market = new CurveSet(_run.Curves, false);
            // True if an MCT discount curve exists for any currency. Only then is a discount
            // spread function passed to the revaluation.
            bool regimeDefinesDiscount = curves.Keys.Any(k => k.Item1 == "MCT" && k.Item3 == "Discount");
            DescribeCurves(curves);

            // Central-difference duration: (down − up) / (2 × base × shock). For example, base
            // 100, shock 0.0125, up 95 and down 105.2 give 10.2 / 2.5 = 4.08. It is null when the
            // base is effectively zero.
            double? EffectiveDuration(CanadaRevaluedValue v)
                => Math.Abs(v.Base) > 1e-9 ? (v.Down - v.Up) / (2 * v.Base * shock) : null;

            CanadaRevaluation revalued;
            try
            {
                revalued = CanadaInterestRevaluation.Revalue(
                    _run,
                    _shared,
                    (currency, years, rf) =>
                    {
                        // Uses the MCT risk-free curve when the regime defines one for the
                        // currency, or else the curve passed in by the revaluation. It returns the
                        // middle rate and the rates shifted up and down by the shock.
                        double middle = (curves.Curve("MCT", currency, "RiskFree") ?? rf).Invoke(years);
                        return (middle, middle + shock, middle - shock);
                    },
                    regimeDefinesDiscount
                        ? (currency, years) =>
                        {
                            var discount = curves.Curve("MCT", currency, "Discount");
                            // A currency with no MCT discount curve gets a zero spread.
                            if (discount is null)
                            {
                                return 0;
                            }
                            var freeCurve = curves.Curve("MCT", currency, "RiskFree");
                            if (freeCurve is not null)
                            {
                                return discount(years) - freeCurve(years);
                            }
                            // Without an MCT risk-free curve, the discount margin runs against the run's risk-free curve.
                            try
                            {
                                return discount(years) - market.Rate(_run.Regime, currency, CurveType.RFR, CurveScenario.Base, years);
                            }
                            catch (InvalidOperationException)
                            {
                                // With no run risk-free curve to compare against, the spread falls
                                // back to zero rather than failing the stage.
                                return 0;
                            }
                        }
                        : null,
                    currency => curves.Curve("MCT", currency, "RiskFree") is not null,
                    false,
                    null);
            }
            catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
            {
                // On failure, the interest rate charge is left out and the run becomes Partial.
                // The stage returns without changing any result lines.
                Issue("Warning", "Interest rate risk", string.Empty, "The interest rate shock could not be revalued: " + exception.Message + ". Interest rate risk is not included.");
                S.Status = CanadaCalculationStatus.Partial;
                return;
            }

            foreach (var currency in revalued.UncoveredCurrencies)
            {
                Issue("Warning", "Interest rate risk", currency, "No risk-free curve for " + currency + ": its items are left out of the interest rate risk.");
            }
            // Duplicate failure texts are reported once.
            foreach (var failure in revalued.Failures.Distinct())
            {
                Issue("Warning", "Interest rate risk", string.Empty, "Not revalued: " + failure);
            }
            // Derivatives and financing trades are added to the asset side, because their value
            // changes offset the liability changes like any other asset.
            double assetsUp = 0, assetsDown = 0, liabsUp = 0, liabsDown = 0;
            foreach (var item in _out.Assets)
            {
                if (revalued.Assets.TryGetValue(item.AssetId, out var v))
                {
                    item.InterestUpChange = v.Up - v.Base;
                    item.InterestDownChange = v.Down - v.Base;
                    item.EffectiveDuration = EffectiveDuration(v);
                    assetsUp += v.Up - v.Base;
                    assetsDown += v.Down - v.Base;
                }
            }
            foreach (var item in _out.Derivatives)
            {
                if (revalued.Derivatives.TryGetValue(item.DerivativeId, out var v))
                {
                    item.InterestUpChange = v.Up - v.Base;
                    item.InterestDownChange = v.Down - v.Base;
                    assetsUp += v.Up - v.Base;
                    assetsDown += v.Down - v.Base;
                }
            }
            foreach (var item in _out.SecuritiesFinancingTransactions)
            {
                if (revalued.Sfts.TryGetValue(item.TransactionId, out var v))
                {
                    item.InterestUpChange = v.Up - v.Base;
                    item.InterestDownChange = v.Down - v.Base;
                    assetsUp += v.Up - v.Base;
                    assetsDown += v.Down - v.Base;
                }
            }
            foreach (var item in _out.Liabilities)
            {
                var dict = item.LiabilityKind == "Other liability" ? revalued.OtherLiabilities : revalued.Liabilities;
                if (dict.TryGetValue(item.LiabilityId, out var v))
                {
                    item.InterestUpChange = v.Up - v.Base;
                    item.InterestDownChange = v.Down - v.Base;
                    item.EffectiveDuration = EffectiveDuration(v);
                    liabsUp += v.Up - v.Base;
                    liabsDown += v.Down - v.Base;
                }
            }
            // A breach is how much more the liabilities change than the assets. For example,
            // assets −50 and liabilities −30 under the increase give 20, while assets +55 and
            // liabilities +32 under the decrease give −23. The risk is then max(0, 20, −23) = 20,
            // in the Increase direction.
            double upBreach = liabsUp - assetsUp;
            double downBreach = liabsDown - assetsDown;
            S.InterestRateRisk = Math.Max(0, Math.Max(upBreach, downBreach));
            // A tie picks Increase. The asset and liability changes reported are those of the
            // chosen direction.
            S.InterestRateDirection = upBreach >= downBreach ? "Increase" : "Decrease";
            S.AssetInterestChange = S.InterestRateDirection == "Increase" ? assetsUp : assetsDown;
            S.LiabilityInterestChange = S.InterestRateDirection == "Increase" ? liabsUp : liabsDown;
            if (revalued.UncoveredCurrencies.Count > 0 || revalued.Failures.Count > 0)
            {
                S.Status = CanadaCalculationStatus.Partial;
            }
        }

        /// <summary>Which curves the interest rate shock is applied to — stated on the summary and on Checks.</summary>
        private void DescribeCurves(RegimeCurveSet curves)
        {
            // Currency codes are trimmed, upper-cased, deduplicated and sorted, so " usd" and
            // "USD" give one entry.
            var currencies = CanadaInterestRevaluation.Currencies(_run)
                .Select(c => (c ?? string.Empty).Trim().ToUpperInvariant())
                .Where(c => c.Length > 0)
                .Distinct()
                .OrderBy(c => c, StringComparer.Ordinal);
            var parts = new List<string>();
            foreach (var currency in currencies)
            {
                string free = curves.Has("MCT", currency, "RiskFree")
                    ? "MCT risk-free curve"
                    : "the run's risk-free curve";
                string discount = curves.Has("MCT", currency, "Discount")
                    ? "liabilities on the MCT (IFRS 17) discount curve"
                    : "liabilities on the risk-free curve";
                parts.Add($"{currency}: {free}, {discount}");
            }
            S.InterestRateCurves = string.Join("; ", parts);
            // The Information issue is raised only when the run defines at least one MCT curve.
            // Otherwise the curve description is stored on the summary without any issue.
            if (curves.Keys.Any(k => k.Item1 == "MCT"))
            {
                Issue("Information", "Interest rate risk", string.Empty,
                    "The ±1.25% interest rate shock is applied to: " + S.InterestRateCurves + " (MCT 5.1).");
            }
        }

        // ------------------------------------------------------ foreign exchange

        private void CalculateForeignExchange()
        {
            List<CurrencyHedgeProfileRow> rows;
            try
            {
                // Uses the shared currency hedge profile. Base currency rows are dropped below, so
                // only foreign positions are charged.
                rows = new SolvencyCalculationEngine().CurrencyHedgeProfile(_run, _shared);
            }
            catch (Exception exception) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(exception))
            {
                Issue("Warning", "Foreign exchange risk", string.Empty, "Currency positions could not be measured: " + exception.Message);
                return;
            }
            foreach (var row in rows.Where(x => !x.IsBaseCurrency))
            {
                _out.CurrencyPositions.Add(new CanadaCurrencyPositionResult
                {
                    Currency = row.Currency,
                    Assets = row.PhysicalAssets + row.FinancingAssets,
                    Liabilities = row.PhysicalLiabilities + row.FinancingLiabilities,
                    Derivatives = row.DerivativeHedgeExposure,
                    NetOpenPosition = row.ResidualExposure,
                });
            }
            // The charge is the FX factor times the larger of the total long and the total short
            // position across currencies.
            S.ForeignExchangeRisk = MctFactors.ForeignExchange(_book).Value
                                    * Math.Max(_out.CurrencyPositions.Sum(x => x.LongPosition), _out.CurrencyPositions.Sum(x => x.ShortPosition));
        }

        // ------------------------------------------------------------- capital

        private void CalculateCapital()
        {
            // Category A starts from net assets less the risk adjustment and CSM.
            double netAssets = CanadaCommon.NetAssets(_shared.Summary);
            double bestEstimate = CanadaCommon.NetInsuranceBestEstimate(_run, _shared);
            // A blank risk adjustment share falls back to the default factor. An explicit
            // RiskAdjustment amount overrides the share entirely.
            double riskAdjustmentShare = _inputs.Item("RiskAdjustmentPercentOfBel") ?? MctFactors.DefaultRiskAdjustmentShare(_book).Value;
            double riskAdjustment = _inputs.Item("RiskAdjustment") ?? riskAdjustmentShare * bestEstimate;
            double csm = Item("ContractualServiceMargin");
            double categoryA = netAssets - riskAdjustment - csm;
            double titleCsm = Math.Max(0, Item("TitleContractualServiceMargin"));
            double unregistered = Math.Max(0, Item("UnregisteredReinsuranceExposure"));
            double collateral = Math.Max(0, Item("UnregisteredReinsuranceCollateral"));
            // Collateral reduces the unregistered reinsurance deduction, but not below zero.
            _unregisteredDeduction = Math.Max(0, unregistered - collateral);
            double earthquakePml = EarthquakePml();
            _unusedEpr = Math.Max(0, Item("EarthquakePremiumReserve") - earthquakePml);
            // Each deduction is floored at zero except OtherDeductions, which is taken as entered,
            // so a negative value lowers the total.
            double deductions = Math.Max(0, Item("GoodwillAndIntangibles"))
                                + Math.Max(0, Item("DeferredTaxAssetsDeducted"))
                                + Math.Max(0, Item("NonQualifyingInvestments"))
                                + Math.Max(0, Item("AcquisitionCashFlowAssets"))
                                + Math.Max(0, Item("DefinedBenefitPensionAssets"))
                                + Item("OtherDeductions")
                                + _unregisteredDeduction + _unusedEpr;
            double categoryAAfter = categoryA + titleCsm - deductions;
            double accumulatedOci = Item("AccumulatedOtherComprehensiveIncome");
            // The base for the B and C limits excludes accumulated OCI and is floored at zero.
            double capitalForLimits = Math.Max(0, categoryAAfter - accumulatedOci);
            double categoryBInstruments = Math.Max(0, Item("CategoryBInstruments"));
            double categoryCInstruments = Math.Max(0, Item("CategoryCInstruments"));
            // B and C share one limit and C has its own; both are shares of the total including B and C,
            // so the admitted amounts are found by iteration
            double categoryB = 0, categoryC = 0, bcLimit = MctFactors.CategoryBcLimit(_book).Value, cLimit = MctFactors.CategoryCLimit(_book).Value;
            // Each pass recomputes C and B on the total that includes the last pass's B and C,
            // with C taking its share before B. With limits of 40% and 7%, capital of 1000, B
            // instruments of 500 and C instruments of 100, the passes give (B, C) = (330, 70),
            // (462, 98), (500, 100) and then the same again, so the loop stops. The loop is capped
            // at 50 passes.
            for (int pass = 0; pass < 50; pass++)
            {
                double gross = capitalForLimits + categoryB + categoryC;
                double c = Math.Min(categoryCInstruments, cLimit * gross);
                double b = Math.Min(categoryBInstruments, Math.Max(0, bcLimit * gross - c));
                if (Math.Abs(b - categoryB) < 1e-6 && Math.Abs(c - categoryC) < 1e-6) { categoryB = b; categoryC = c; break; }
                categoryB = b; categoryC = c;
            }
            S.NetAssets = netAssets;
            S.RiskAdjustment = riskAdjustment;
            S.ContractualServiceMargin = csm;
            S.CategoryA = categoryAAfter;
            S.Deductions = deductions;
            S.CategoryB = categoryB;
            S.CategoryC = categoryC;
            S.CapitalAvailable = categoryAAfter + categoryB + categoryC;

            int order = 0;
            // Appends one display line, numbering the lines in the order they are added.
            void Line(string id, string text, string tier, double amount, string source) => _out.CapitalLines.Add(new CanadaCapitalLineResult { Order = ++order, LineId = id, Line = text, Tier = tier, Amount = amount, Source = source });
            Line("NetAssets", "Net assets of the shared valuation", "", netAssets, "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities");
            Line("RiskAdjustment", "Less: risk adjustment", "", -riskAdjustment, _inputs.Item("RiskAdjustment") is null
                ? $"{riskAdjustmentShare:P1} of the best estimate net of proportional reinsurance ({bestEstimate:N0})"
                : "MCT Capital Items, RiskAdjustment");
            Line("ContractualServiceMargin", "Less: contractual service margin", "", -csm, "MCT Capital Items, ContractualServiceMargin");
            Line("Equity", "Shareholders' equity (IFRS 17 basis)", "Category A", categoryA, "Net assets − risk adjustment − CSM");
            Line("TitleCsm", "Add: title insurance CSM (2.3.2.1)", "Category A", titleCsm, "MCT Capital Items, TitleContractualServiceMargin");
            // Shows deductions without the unregistered reinsurance and earthquake amounts, which
            // get their own lines below. The lines from Equity down therefore add up to Category
            // A.
            Line("Deductions", "Less: deductions (goodwill, intangibles, DTA, non-qualifying investments, acquisition cash flows, pension, other)", "Category A", -(deductions - _unregisteredDeduction - _unusedEpr), "MCT 2.3.1");
            Line("UnregisteredReinsurance", "Less: unregistered reinsurance not covered by collateral (4.3.3)", "Category A", -_unregisteredDeduction, "Exposure − collateral, not below zero");
            Line("UnusedEarthquakePremiumReserve", "Less: earthquake premium reserve above the PML (2.3.1.3)", "Category A", -_unusedEpr, "MCT 2.3.1.3");
            Line("CategoryA", "Category A capital", "Category A", categoryAAfter, "Equity + title CSM − deductions");
            Line("CategoryB", "Category B capital (after the 40% limit)", "Category B", categoryB, $"MCT Capital Items, CategoryBInstruments {categoryBInstruments:N0}");
            Line("CategoryC", "Category C capital (after the 7% limit)", "Category C", categoryC, $"MCT Capital Items, CategoryCInstruments {categoryCInstruments:N0}");
            Line("CapitalAvailable", "Capital available", "", S.CapitalAvailable, "Category A + B + C");
        }

        /// <summary>The country-wide PML — the exponent sum of the eastern and western PMLs (4.5.1.3).</summary>
        private double EarthquakePml()
        {
            double exponent = MctFactors.EarthquakeExponent(_book).Value;
            double east = Math.Max(0, Item("EarthquakePml500East"));
            double west = Math.Max(0, Item("EarthquakePml500West"));
            // Combines the two regions with a power mean. For example, with an exponent of 2, east
            // 300 and west 400 give sqrt(90000 + 160000) = 500. When both regions are zero, the
            // result is zero rather than a power of zero.
            return east + west <= 0 ? 0 : Math.Pow(Math.Pow(east, exponent) + Math.Pow(west, exponent), 1 / exponent);
        }

        // ----------------------------------------------------------- aggregate

        private void Aggregate()
        {
            S.IncurredClaimsMargin = _out.Liabilities.Sum(x => x.IncurredClaimsMargin);
            S.UnexpiredCoverageMargin = _out.Liabilities.Sum(x => x.UnexpiredCoverageMargin);
            double pml = EarthquakePml();
            // The same Category A equity figure as in `CalculateCapital`, taken before title CSM
            // and deductions, rebuilt from the summary.
            double netBe = S.NetAssets - S.RiskAdjustment - S.ContractualServiceMargin;
            double reserve = Math.Max(0, Item("EarthquakePremiumReserve"));
            // Resources are a capped share of positive equity, the reserve up to the PML,
            // earthquake reinsurance and other resources. For example, a PML of 500, a reserve of
            // 200, a cap of 0.1 on equity of 1000 and reinsurance of 50 give 100 + 200 + 50 = 350.
            // The component is then 150, and the reserve is the multiplier times 350.
            double resources = MctFactors.EarthquakeCapitalCap(_book).Value * Math.Max(0, netBe) + Math.Min(reserve, pml)
                               + Math.Max(0, Item("EarthquakeReinsurance")) + Math.Max(0, Item("EarthquakeOtherResources"));
            double component = Math.Max(0, pml - resources);
            S.EarthquakeReserve = pml > 0 ? MctFactors.EarthquakeMultiplier(_book).Value * (Math.Min(reserve, pml) + component) : 0;
            S.NuclearReserve = Math.Max(0, Item("NuclearReserve"));
            double exposure = Math.Max(0, Item("UnregisteredReinsuranceExposure"));
            double collateral = Math.Max(0, Item("UnregisteredReinsuranceCollateral"));
            // Floored at zero. Collateral above the exposure reduces the margin by the excess.
            S.UnregisteredReinsuranceMargin = Math.Max(0, MctFactors.UnregisteredReinsurance(_book).Value * exposure - Math.Max(0, collateral - exposure));
            S.InsuranceRisk = S.IncurredClaimsMargin + S.UnexpiredCoverageMargin + S.EarthquakeReserve + S.NuclearReserve + S.UnregisteredReinsuranceMargin;
            // The detail row is added only when there is a PML. `Finish` later inserts the main
            // components ahead of it.
            if (pml > 0)
            {
                _out.Components.Add(new CanadaComponentResult { ComponentId = "EarthquakeDetail", Group = "Insurance risk", Component = "Earthquake: country-wide PML, financial resources, reserve component", Amount = component, Note = $"PML {pml:N0}; resources {resources:N0}; reserve component {component:N0}" });
            }
            // Equity risk sums directly held equity charges, equity-category components of
            // look-through funds, and the equity charges on derivatives.
            S.EquityRisk = _out.Assets.Where(x => x.MarketRiskType == "Equity").Sum(x => x.MarketCharge)
                           + _out.Assets.Where(x => x.LookThrough).Sum(x => x.LookThroughLines.Where(l => CanadaAssetClassifier.IsEquityCategory(l.Category)).Sum(l => l.MarketCharge))
                           + _out.Derivatives.Sum(x => x.EquityCharge);
            S.RealEstateRisk = _out.Assets.Where(x => x.MarketRiskType == "Real estate").Sum(x => x.MarketCharge)
                               + _out.Assets.Where(x => x.LookThrough).Sum(x => x.LookThroughLines.Where(l => CanadaAssetClassifier.IsPropertyCategory(l.Category)).Sum(l => l.MarketCharge));
            S.OtherMarketRisk = _out.Assets.Where(x => x.MarketRiskType == "Other market").Sum(x => x.MarketCharge);
            S.MarketRisk = S.InterestRateRisk + S.ForeignExchangeRisk + S.EquityRisk + S.RealEstateRisk + S.OtherMarketRisk;
            // Includes look-through funds, because their credit charge was already summed onto the
            // fund's result line.
            S.BalanceSheetCreditRisk = _out.Assets.Sum(x => x.CreditCharge);
            S.OffBalanceSheetCreditRisk = _out.Derivatives.Sum(x => x.CreditCharge) + _out.SecuritiesFinancingTransactions.Sum(x => x.CreditCharge);
            S.ReinsuranceCreditRisk = _out.Liabilities.Sum(x => x.ReinsuranceCreditCharge);
            S.DeferredTaxCreditRisk = MctFactors.DeferredTaxCarryback(_book).Value * Math.Max(0, Item("DeferredTaxAssetsCarryback"));
            S.CreditRisk = S.BalanceSheetCreditRisk + S.OffBalanceSheetCreditRisk + S.ReinsuranceCreditRisk + S.DeferredTaxCreditRisk;
            S.CapitalRequiredBeforeOperationalRisk = S.InsuranceRisk + S.MarketRisk + S.CreditRisk;
            // Must follow `CapitalRequiredBeforeOperationalRisk`, which it reads as its base and
            // cap.
            OperationalRisk();
            double insuranceMargins = S.IncurredClaimsMargin + S.UnexpiredCoverageMargin;
            double marketAndCredit = S.MarketRisk + S.CreditRisk;
            double correlation = MctFactors.DiversificationCorrelation(_book).Value;
            // Only the incurred claims and unexpired coverage margins take part. The credit is A +
            // B − sqrt(A² + B² + 2ρAB). For example, A = 300, B = 400 and ρ = 0 give 700 − 500 =
            // 200, while ρ = 1 gives zero.
            S.DiversificationCredit = Math.Max(0, insuranceMargins + marketAndCredit
                - Math.Sqrt(Math.Max(0, insuranceMargins * insuranceMargins + marketAndCredit * marketAndCredit + 2 * correlation * insuranceMargins * marketAndCredit)));
            S.TotalCapitalRequiredAtTarget = S.CapitalRequiredBeforeOperationalRisk + S.OperationalRisk - S.DiversificationCredit;
            S.TargetDivisor = MctFactors.TargetDivisor(_book).Value;
            // The total required at target is divided by the target divisor to give the minimum
            // capital required.
            S.MinimumCapitalRequired = S.TotalCapitalRequiredAtTarget / S.TargetDivisor;
        }

        private void OperationalRisk()
        {
            // Only blocks kept in an MCT insurance class feed the derived premium volumes.
            var inScope = _out.Liabilities.Where(x => MctFactors.IsInsuranceClass(x.ClassOfInsurance)).Select(x => x.LiabilityId)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var blocks = _run.Liabilities.Where(l => inScope.Contains(l.Id)).ToList();
            double Fx(string ccy) => CanadaCommon.Fx(_run, ccy);
            // Direct premiums are the policy count times the premium per policy, floored at zero
            // and converted with the currency's FX rate.
            double DirectPremiums(LiabilityInput l) => Math.Max(0, l.InsuranceTerms.PolicyCount * l.InsuranceTerms.PremiumPerPolicy) * Fx(l.Currency);
            double DirectTotal() => blocks.Sum(DirectPremiums);
            double CededTotal() => blocks.Sum(x => DirectPremiums(x) * LicatLiabilityModel.CededShare(x.InsuranceTerms));

            // An entered capital item wins and is floored at zero. Otherwise the fallback is used,
            // also floored at zero, with the catalog's text for a blank item as its source, or
            // "Derived" when the catalog gives none.
            double Input(string key, Func<double> fallback, out string source)
            {
                if (_inputs.Item(key) is { } v)
                {
                    source = "MCT Capital Items, " + key;
                    return Math.Max(0, v);
                }
                source = CanadaItemCatalog.MctItem(key)?.BlankMeans ?? "Derived";
                return Math.Max(0, fallback());
            }

            int order = 0;
            void Line(string id, string text, double volume, double factor, string source) => _out.OperationalRiskLines.Add(new CanadaOperationalRiskLineResult { Order = ++order, LineId = id, Line = text, Volume = volume, Factor = factor, Charge = volume * factor, Source = source });

            double capRequired = S.CapitalRequiredBeforeOperationalRisk;
            Line("CapitalRequired", "Capital required before operational risk (CR0)", capRequired, MctFactors.OperationalCapitalRequired(_book).Value, "MCT 7");
            double direct = Input("DirectPremiums", DirectTotal, out string directSource);
            Line("DirectPremiums", "Direct premiums (last 12 months)", direct, MctFactors.OperationalDirectPremiums(_book).Value, directSource);
            double assumed = Input("AssumedPremiums", () => 0, out string assumedSource);
            Line("AssumedPremiums", "Premiums assumed from third parties", assumed, MctFactors.OperationalAssumedPremiums(_book).Value, assumedSource);
            double ceded = Input("CededPremiums", CededTotal, out string cededSource);
            Line("CededPremiums", "Premiums ceded to third parties", ceded, MctFactors.OperationalCededPremiums(_book).Value, cededSource);
            // The growth line appears only when prior-year premiums are entered. Growth is direct
            // − (1 + threshold) × prior. For example, a threshold of 0.2 and prior premiums of
            // 1000 give zero at 1200 and 100 at 1300.
            if (_inputs.Item("PriorYearDirectPremiums") is { } prior)
            {
                double growthThreshold = MctFactors.OperationalGrowthThreshold(_book).Value;
                double growth = Math.Max(0, direct - (1 + growthThreshold) * Math.Max(0, prior));
                Line("Growth", $"Premium growth above {growthThreshold:P0}", growth, MctFactors.OperationalGrowth(_book).Value, "MCT 7");
            }
            double intraFactor = MctFactors.OperationalIntraGroup(_book).Value;
            double assumedIntraGroup = Input("AssumedPremiumsIntraGroup", () => 0, out string assumedIntraGroupSource);
            double cededIntraGroup = Input("CededPremiumsIntraGroup", () => 0, out string cededIntraGroupSource);
            // The source follows whichever of the two intra-group amounts is used. A tie takes the
            // assumed side.
            string intraGroupSource = assumedIntraGroup >= cededIntraGroup ? assumedIntraGroupSource : cededIntraGroupSource;
            Line("IntraGroup", "Intra-group pooling (larger of assumed and ceded)", Math.Max(assumedIntraGroup, cededIntraGroup), intraFactor, intraGroupSource);

            double charge = _out.OperationalRiskLines.Sum(x => x.Charge);
            // The total of all lines is capped at a share of the capital required before
            // operational risk. An Information issue is raised when the cap applies.
            double cap = MctFactors.OperationalCap(_book).Value * capRequired;
            S.OperationalRisk = Math.Min(cap, charge);
            if (charge > cap)
            {
                Issue("Information", "Operational risk", string.Empty, $"Operational risk capped at {MctFactors.OperationalCap(_book).Value:P0} of the capital required before operational risk ({cap:N0}).");
            }
        }

        // ----------------------------------------------------------- finish

        private void Finish()
        {
            // The ratio and the surplus over target are set only when the minimum is effectively
            // above zero. Otherwise the ratio stays unset and a Warning is raised, which also
            // makes the run Partial below.
            if (S.MinimumCapitalRequired > 1e-9)
            {
                S.MctRatio = S.CapitalAvailable / S.MinimumCapitalRequired;
                S.CapitalAboveSupervisoryTarget = S.CapitalAvailable - S.SupervisoryTargetRatio * S.MinimumCapitalRequired;
            }
            else
            {
                Issue("Warning", "Ratio", string.Empty, "The minimum capital required is zero: the MCT ratio is not calculated.");
            }
            S.TargetAssessment = S.MctRatio is not { } ratio ? "Not available"
                : ratio >= S.SupervisoryTargetRatio ? "At or above the 150% supervisory target"
                : ratio >= S.MinimumRatio ? "Below the 150% supervisory target, above the 100% minimum"
                : "Below the 100% minimum";
            S.ExpectedMctRatio = _inputs.Item("ExpectedMctRatio");
            S.ExpectedMinimumCapitalRequired = _inputs.Item("ExpectedMinimumCapitalRequired");
            var checks = new List<string>();
            if (S.ExpectedMctRatio is { } expectedRatio && S.MctRatio is { } calculatedRatio)
            {
                // The ratio is compared to a tolerance of 0.001 (a tenth of a percentage point),
                // and the minimum capital to a tolerance of 1 currency unit.
                checks.Add(Math.Abs(calculatedRatio - expectedRatio) <= 0.001 ? "MCT ratio agrees" : $"MCT ratio differs by {calculatedRatio - expectedRatio:P2}");
            }
            if (S.ExpectedMinimumCapitalRequired is { } expectedBase)
            {
                checks.Add(Math.Abs(S.MinimumCapitalRequired - expectedBase) <= 1 ? "Minimum capital required agrees" : $"Minimum capital required differs by {S.MinimumCapitalRequired - expectedBase:N0}");
            }
            S.ReconciliationStatus = checks.Count == 0 ? "No filed figures supplied" : string.Join("; ", checks);
            // Reports overrides that no lookup read, and overrides that were used without a
            // reason.
            foreach (var key in _book.UnusedOverrides)
            {
                Issue("Information", "Factor overrides", key, $"Factor override '{key}' is not used by this run (check the key).");
            }
            foreach (var key in _book.UsedWithoutReason)
            {
                Issue("Information", "Factor overrides", key, CanadaFactorBook.NoReasonMessage(key));
            }
            if (!_out.Liabilities.Any(x => MctFactors.IsInsuranceClass(x.ClassOfInsurance)))
            {
                Issue("Warning", "Insurance risk", string.Empty, "No liability is in an MCT class of insurance: the MCT has no insurance risk (set MCT_Class on the Liabilities tab).");
            }
            int order = 0;
            // Each component is inserted at the front in call order, so these rows come before the
            // earthquake detail row added by `Aggregate`. The loop after the calls renumbers every
            // row from 1.
            void Component(string id, string group, string text, double amount, string note = "") => _out.Components.Insert(order++, new CanadaComponentResult { Order = order, ComponentId = id, Group = group, Component = text, Amount = amount, Note = note });
            Component("IncurredClaimsMargin", "Insurance risk", "Margin for incurred claims (4.2.1)", S.IncurredClaimsMargin);
            Component("UnexpiredCoverageMargin", "Insurance risk", "Margin for unexpired coverage (4.2.2)", S.UnexpiredCoverageMargin);
            Component("EarthquakeReserve", "Insurance risk", "Earthquake reserves (4.5.1)", S.EarthquakeReserve);
            Component("NuclearReserve", "Insurance risk", "Nuclear reserve (4.5.2)", S.NuclearReserve);
            Component("UnregisteredReinsuranceMargin", "Insurance risk", "Unregistered reinsurance margin (4.3.3)", S.UnregisteredReinsuranceMargin);
            Component("InterestRateRisk", "Market risk", "Interest rate risk (5.1)", S.InterestRateRisk, "Rates " + S.InterestRateDirection.ToLowerInvariant() + " by 1.25%");
            Component("ForeignExchangeRisk", "Market risk", "Foreign exchange risk (5.2)", S.ForeignExchangeRisk);
            Component("EquityRisk", "Market risk", "Equity risk (5.3)", S.EquityRisk);
            Component("RealEstateRisk", "Market risk", "Real estate risk (5.4)", S.RealEstateRisk);
            Component("OtherMarketRisk", "Market risk", "Other market risk (5.5)", S.OtherMarketRisk);
            Component("CreditRisk", "Credit risk", "Credit risk (6)", S.CreditRisk);
            Component("OperationalRisk", "Operational risk", "Operational risk (7)", S.OperationalRisk);
            Component("DiversificationCredit", "Aggregation", "Diversification credit (8)", -S.DiversificationCredit);
            for (int i = 0; i < _out.Components.Count; i++)
            {
                _out.Components[i].Order = i + 1;
            }
            // Any Warning turns a Complete run into Partial. A status other than Complete or
            // Partial keeps its existing text.
            if (S.Status == CanadaCalculationStatus.Complete && _out.CoverageIssues.Any(x => x.Severity == "Warning"))
            {
                S.Status = CanadaCalculationStatus.Partial;
            }
            S.StatusText = S.Status switch
            {
                CanadaCalculationStatus.Complete => "MCT calculated: MCT ratio " + S.MctRatioDisplay + ".",
                CanadaCalculationStatus.Partial => "MCT calculated with coverage notes (see Checks): MCT ratio " + S.MctRatioDisplay + ".",
                _ => S.StatusText,
            };
        }
    }
}
