/*
 * Computes interest-rate stress values for one derivative. It first checks the contract and
 * validates an ICS curve family (base, mean-reversion, up, down) and an FX rate for each currency
 * the contract needs. It then builds curve sets in which one currency at a time takes a scenario
 * curve and reprices the contract under the base case and each scenario. The gap between the
 * supplied base MtM and the model base price is added unchanged to every scenario value. Notes and
 * issues gather along the way, and any exception turns the result into an unavailable row with
 * every stressed value equal to the base.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

internal static class IcsDerivativeInterestValuation
{
    /// <summary>
    /// Matches the derivative type against the catalog, ignoring case; any other type is reported
    /// as a coverage gap when Calculate runs.
    /// </summary>
    internal static bool IsSupported(DerivativeInput d) => DerivativeCatalog.Types.Contains(d.DerivativeType, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The optional valuation package lets a linked underlying reuse an asset result that was
    /// already computed. The optional trace collects discounted payments for each scenario and is
    /// cleared if the calculation fails.
    /// </summary>
    internal static Result Calculate(RunModel run, DerivativeInput derivative, IcsCurveSet icsCurves, double baseValue,
        CalculationPackage? valuation = null, List<ItemValuationPayment>? trace = null)
    {
        // Notes are a set, so a message raised many times (for example a curve extension hit at
        // many tenors) appears once in the final note.
        var a = new Result { BaseValue = baseValue }; var notes = new HashSet<string>(StringComparer.Ordinal);
        // Adds at most one issue per code; a later call with the same code keeps the first
        // message. The advisory flag only changes the purpose derived for the issue.
        void Issue(string code, string message, bool advisory = false)
        {
            if (!a.BusinessIssues.Any(x => x.Code == code)) a.BusinessIssues.Add(new IcsCoverageIssue { Code = code,
                Area = "Interest rate risk", RecordId = derivative.Id, ShortMessage = message,
                NativeScopes = IcsBusinessDiagnostics.Scopes("Interest rate risk"), Purpose = IcsBusinessDiagnostics.InterestPurpose(code, advisory) });
        }
        // Copies the linked asset's issues. Because Issue skips codes that already exist, the
        // First lookup may find an earlier issue with that code, and its purpose and severity are
        // then overwritten with the source's.
        void AdoptIssues(IcsAssetInterestAuditRow source)
        {
            foreach (var issue in source.BusinessIssues)
            {
                Issue(issue.Code, issue.ShortMessage, issue.Purpose == IcsIssuePurpose.ModelNote);
                var adopted = a.BusinessIssues.First(x => x.Code == issue.Code);
                adopted.Purpose = issue.Purpose; adopted.Severity = issue.Severity;
            }
        }
        try
        {
            // Every throw inside this try, including coverage gaps, ends in the catch block, which
            // marks the row unavailable instead of letting the exception propagate.
            if (!IsSupported(derivative)) throw IcsBusinessDiagnostics.CoverageGap("No pricing model for this derivative type.", "IR_DERIVATIVE_COVERAGE", "Interest revaluation is not supported for this derivative type.");
            Finite(baseValue, "Base MtM"); double maturity = RemainingMaturity(run, derivative);
            // The remaining maturity must lie in (0, 500] years; the upper bound matches the
            // limits on tenor plus forward start in ValidateTerms.
            if (maturity <= 0d) throw new InvalidOperationException("Contract is matured: settle/remove it or supply its remaining obligations.");
            if (maturity > 500d) throw new InvalidOperationException("Derivative maturity exceeds the supported 500-year model horizon.");
            ValidateTerms(derivative);
            // A two-currency swap shows as, for example, "USD / EUR".
            string[] ccys = RequiredCurrencies(derivative); a.Currency = string.Join(" / ", ccys);
            var families = new Dictionary<string, IcsCurveType[]>(StringComparer.OrdinalIgnoreCase);
            // Starts true, and any curve that lacks governance or has a mismatched date in the
            // loop below turns it false for the whole row.
            a.CurvesGoverned = true;
            foreach (string currency in ccys)
            {
                // The array position is the scenario index used everywhere else: 0 base, 1 mean
                // reversion, 2 up, 3 down.
                var types = new[] { IcsCurveType.RFR, IcsCurveType.RfrInterestMeanReversion, IcsCurveType.RfrInterestUp, IcsCurveType.RfrInterestDown };
                // Falls back only when none of the three RFR stress curves exists. If even one
                // exists, the RFR family is kept and a missing member fails validation below. In
                // the fallback the base slot is RFR if present, otherwise the adjusted
                // mean-reversion curve.
                if (!types.Skip(1).Any(t => icsCurves.HasCurve(currency, t, IcsLiabilityBucket.General)))
                {
                    types = [icsCurves.HasCurve(currency, IcsCurveType.RFR, IcsLiabilityBucket.General) ? IcsCurveType.RFR : IcsCurveType.InterestMeanReversion,
                        IcsCurveType.InterestMeanReversion, IcsCurveType.InterestUp, IcsCurveType.InterestDown];
                    a.CompatibilityFallback = a.UsesApproximation = true;
                    notes.Add("Repricing with the adjusted Interest* curves; not a pure-RFR stress family.");
                    Issue("IR_LEGACY_CURVES", "Interest stress uses adjusted curves rather than the pure risk-free curve family.");
                }
                foreach (var type in types)
                {
                    IReadOnlyList<IcsCurvePoint> curve = icsCurves.Points(currency, type, IcsLiabilityBucket.General);
                    // Each curve must be non-empty, with finite tenors ≥ 0, finite rates above
                    // −100% and no repeated tenor. The non-empty check also lets IcsRate index its
                    // first and last points.
                    if (curve.Count == 0 || curve.Any(x => !double.IsFinite(x.TenorYears) || x.TenorYears < 0 || !double.IsFinite(x.Rate) || x.Rate <= -1) ||
                        curve.Select(x => x.TenorYears).Distinct().Count() != curve.Count) throw new InvalidOperationException($"Missing/invalid/duplicate {currency} {type} curve in the unnamed General family.");
                    // A point with no as-of date also fails this date check.
                    if (!icsCurves.HasGovernedCurve(currency, type, IcsLiabilityBucket.General) ||
                        curve.Any(x => x.AsOfDate?.Date != run.ValuationDate.Date)) a.CurvesGoverned = false;
                }
                families[currency] = types;
                // FX is only checked here; a non-finite or non-positive rate stops the calculation
                // before any pricing.
                double rate = FxConverter.Rate(run, currency, run.ReportingCurrency);
                if (!double.IsFinite(rate) || rate <= 0) throw new InvalidOperationException("Missing/invalid FX for " + currency + ".");
            }
            if (!a.CurvesGoverned) { notes.Add("Curve source/date is missing or does not match the reporting date."); Issue("IR_CURVE_EVIDENCE", "Supply interest curves with a source and the valuation date."); }
            // projectionBounds caches the tenor range of each currency's MarketSwap curve, so that
            // curve is validated once per currency.
            CurveSet market = new(run.Curves, false); var projectionBounds = new Dictionary<string, (double Min, double Max)>(StringComparer.OrdinalIgnoreCase);
            List<DerivativeValuationRow>? cds = null; IcsAssetInterestAuditRow? linkedInterest = null;

            // Returns the annually compounded ICS rate for a currency and scenario index. Tenors
            // more than 1e-10 outside the first-to-last point range are flagged as endpoint-flat
            // extension; t = 0 is never flagged. Example: points 1–30 years and t = 40 set
            // CurveExtensionUsed.
            double IcsRate(string c, int scenario, double t)
            {
                var type = families[c][scenario];
                IReadOnlyList<IcsCurvePoint> curve = icsCurves.Points(c, type, IcsLiabilityBucket.General);
                if (t > 0 && (t < curve[0].TenorYears - 0.0000000001 || t > curve[^1].TenorYears + 0.0000000001))
                {
                    a.CurveExtensionUsed = a.UsesApproximation = true;
                    notes.Add(c + ": payment/projection tenor outside supplied curve range; endpoint-flat continuation used.");
                    Issue("IR_CURVE_EXTENSION", "Curve endpoint rates are held flat outside the supplied tenor range.", true);
                }
                double r = icsCurves.Rate(c, type, t, IcsLiabilityBucket.General);
                if (!double.IsFinite(r) || r <= -1) throw new InvalidOperationException("Invalid annually compounded scenario rate.");
                return r;
            }
            // Only the shocked currency reads its scenario curve, and all others read index 0, so
            // a null shocked currency gives the pure base set. Projection keeps the Base
            // MarketSwap curve and adds the shocked currency's scenario-minus-base ICS spread.
            CurveSet Curves(string? shocked, int scenario)
            {
                return market.WithBaseRiskFreeCurve((c, t) => IcsRate(c, c.Equals(shocked, StringComparison.OrdinalIgnoreCase) ? scenario : 0, t)).WithBaseProjectionCurve((c, t) =>
                {
                    if (!projectionBounds.TryGetValue(c, out var bounds))
                    {
                        // Filters run curves to the run's regime, this currency, the MarketSwap
                        // type and the Base scenario, with the same validity rules as the ICS
                        // curves.
                        CurvePoint[] source = [.. run.Curves.Where(x => x.Regime == run.Regime && x.Currency.Equals(c, StringComparison.OrdinalIgnoreCase) && x.CurveType == CurveType.MarketSwap && x.Scenario == CurveScenario.Base)];
                        if (source.Length == 0 || source.Any(x => !double.IsFinite(x.TenorYears) || x.TenorYears < 0 || !double.IsFinite(x.Rate) || x.Rate <= -1) ||
                            source.Select(x => x.TenorYears).Distinct().Count() != source.Length)
                            throw new InvalidOperationException($"Missing/invalid Base MarketSwap projection curve for {c}.");
                        bounds = (source.Min(x => x.TenorYears), source.Max(x => x.TenorYears));
                        projectionBounds[c] = bounds;
                    }
                    if (t > 0 && (t < bounds.Min - 0.0000000001 || t > bounds.Max + 0.0000000001))
                    {
                        a.CurveExtensionUsed = a.UsesApproximation = true;
                        notes.Add(c + ": Base MarketSwap projection uses endpoint-flat continuation outside supplied tenors.");
                        Issue("IR_CURVE_EXTENSION", "Curve endpoint rates are held flat outside the supplied tenor range.", true);
                    }
                    // Example: swap rate 3.0%, ICS base 2.5% and ICS up 3.5% give a stressed
                    // projection rate of 4.0% for the shocked currency; other currencies keep
                    // 3.0%.
                    double r = market.MarketSwapRate(run.Regime, c, CurveScenario.Base, t) + (c.Equals(shocked, StringComparison.OrdinalIgnoreCase) ? IcsRate(c, scenario, t) - IcsRate(c, 0, t) : 0);
                    if (!double.IsFinite(r) || r <= -1) throw new InvalidOperationException("Invalid stressed projection rate.");
                    return r;
                });
            }
            // Prices the contract under one curve set through one of three branches: CDS
            // cashflows, broader-derivative revaluation or two-leg swap cashflows. The scenario
            // name looks like "Base" or "EUR:Up".
            double Value(string? shocked, int scenario)
            {
                CurveSet curves = Curves(shocked, scenario);
                string scenarioName = shocked is null ? "Base" : shocked.ToUpperInvariant() + ":" + (scenario == 1 ? "MR" : scenario == 2 ? "Up" : "Down");
                double v;
                if (cds is not null)
                {
                    if (cds.Count == 0) throw new InvalidOperationException("No CDS premium/protection cashflows.");
                    // CDS cashflows are fixed from base curves at setup; only the discounting
                    // changes. The RFR Base lookup returns the scenario rate because Curves
                    // replaced the base risk-free curve.
                    v = cds.Sum(x =>
                    {
                        double rate = curves.Rate(run.Regime, x.Currency, CurveType.RFR, CurveScenario.Base, x.TimeYears);
                        double df = Discount(rate, x.TimeYears);
                        double amount = x.BaseCashflow * df;
                        if (trace is not null) { double fx = FxConverter.Rate(run, x.Currency, run.ReportingCurrency); trace.Add(new ItemValuationPayment(scenarioName, "CDS " + x.ReferenceName + " " + x.EventType, x.Currency, x.TimeYears, x.BaseCashflow / fx, rate, df, amount / fx, fx)); }
                        return amount;
                    });
                }
                else if (derivative.IsBroaderDerivative)
                {
                    double? underlying = null;
                    var t = derivative.BroaderTerms;
                    if ((t.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase) || derivative.DerivativeType.Equals("Bond Future", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (linkedInterest is not null)
                        {
                            // With a linked asset, the underlying price moves by the ratio of the
                            // asset's scenario value to its base value, and only when the
                            // underlying currency is the shocked one. Example: spot 101, asset
                            // base 1000, asset up 950 gives 95.95.
                            double alternative = t.UnderlyingCurrency.Equals(shocked, StringComparison.OrdinalIgnoreCase) && scenario != 0
                                ? scenario == 1 ? linkedInterest.MeanReversionValue!.Value : scenario == 2 ? linkedInterest.UpValue!.Value : linkedInterest.DownValue!.Value
                                : linkedInterest.BaseValue;
                            underlying = t.UnderlyingSpot * alternative / linkedInterest.BaseValue;
                        }
                        else
                        {
                            double yieldShock = t.UnderlyingCurrency.Equals(shocked, StringComparison.OrdinalIgnoreCase) ? IcsRate(t.UnderlyingCurrency, scenario, t.UnderlyingTenorYears) - IcsRate(t.UnderlyingCurrency, 0, t.UnderlyingTenorYears) : 0;
                            // Duration/convexity proxy: spot × (1 − D·Δy + ½·C·Δy²). Example: spot
                            // 100, D 7, C 60 and Δy 0.01 give 100 × 0.933 = 93.3.
                            underlying = t.UnderlyingSpot * (1 - t.UnderlyingModifiedDuration * yieldShock + 0.5 * t.UnderlyingConvexity * yieldShock * yieldShock);
                            a.UsesApproximation = true;
                            notes.Add("Bond/loan underlying uses the supplied duration/convexity proxy; contract payoff is repriced. Not full underlying cashflow revaluation. Supply the existing NdsrUnderlyingAssetId pricing reference to use full M01 repricing.");
                            Issue("IR_UNDERLYING_PROXY", "Interest risk uses duration and convexity because no underlying pricing model is linked.");
                        }
                        // This applies only to bond-like underlyings; other broader derivatives
                        // pass a null underlying to RevalueBase.
                        if (!double.IsFinite(underlying!.Value) || underlying <= 0) throw new InvalidOperationException("Invalid bond-underlying scenario price.");
                    }
                    // The futures, FRA and swaption flags are raised inside Value, so they come
                    // from the base pricing call even before any scenario runs.
                    v = BroaderDerivativeValuation.RevalueBase(run, derivative, curves, underlying); if (DerivativeCatalog.IsFuture(derivative.DerivativeType)) { a.UsesApproximation = true; notes.Add("Terminal-settlement futures model; daily variation-margin timing is not reprojected."); Issue("IR_FUTURES_SETTLEMENT", "Futures use terminal settlement; daily margin timing is not reprojected.", true); }
                    if (t.UnderlyingRiskType.Equals("Other", StringComparison.OrdinalIgnoreCase)) { a.UsesApproximation = true; notes.Add("Underlying risk type Other is not mapped to a payoff model."); Issue("IR_UNDERLYING_MODEL", "Select a supported underlying risk type and pricing model."); }
                    // Flags FRAs whose forward start is under one day (1/365 year).
                    if (DerivativeCatalog.IsFra(derivative.DerivativeType) && t.ForwardStartYears < 1 / 365d) { a.UsesApproximation = true; notes.Add("The FRA model uses a one-day minimum start time; check the fixing and settlement near the reset."); Issue("IR_FRA_FIXING", "Check the fixing and settlement for this near-reset forward-rate agreement."); }
                    if (DerivativeCatalog.IsSwaption(derivative.DerivativeType)) { a.UsesApproximation = true; notes.Add($"European swaption model ({(derivative.BroaderTerms.VolatilityType == "Normal" ? "Bachelier" : derivative.BroaderTerms.VolatilityType == "Shifted lognormal" ? "shifted Black-76" : "Black-76")}, {derivative.BroaderTerms.VolatilityType.ToLowerInvariant()} volatility held at its base value); no smile or volatility term structure."); Issue("IR_SWAPTION_MODEL", "Swaptions use a European model with one volatility; the volatility is not stressed.", true); }
                }
                else v = PriceLegs(run, derivative, curves, trace, scenarioName);
                // Every branch must give a finite price; a non-finite value sends the whole row to
                // the catch block.
                Finite(v, "Model price"); return v;
            }
            // Used only to generate the CDS cashflows, so those amounts do not move with the
            // scenarios.
            CurveSet baseCurves = Curves(null, 0);
            // The full linked repricing is used only when a bond-like contract names an underlying
            // asset id. Otherwise Value falls back to the duration/convexity proxy.
            if (derivative.IsBroaderDerivative && (derivative.BroaderTerms.UnderlyingRiskType == "Bond / loan" || derivative.DerivativeType == "Bond Future") && !string.IsNullOrWhiteSpace(derivative.IcsNdsr.UnderlyingAssetId))
            {
                string id = derivative.IcsNdsr.UnderlyingAssetId;
                // SingleOrDefault also throws when the id matches more than one asset; both cases
                // make the row unavailable.
                AssetInput asset = run.Assets.SingleOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Underlying reference does not resolve to an asset: " + id);
                if (!asset.Currency.Equals(derivative.BroaderTerms.UnderlyingCurrency, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Underlying asset currency conflicts with the contract.");
                // Reuses the asset result from the supplied valuation package when present;
                // otherwise it computes the asset result here.
                AssetResult assetResult = valuation?.Assets.SingleOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                    ?? SolvencyCalculationEngine.CalculateAsset(run.IcsReferenceView(), asset, market, new SpreadRiskCalculator(run.SpreadParameters.ToList()), true, false);
                linkedInterest = new IcsAssetInterestRevaluation(run).Asset(asset, assetResult, null);
                if (!linkedInterest.Available || linkedInterest.BaseValue <= 0)
                {
                    AdoptIssues(linkedInterest);
                    if (linkedInterest.BaseValue > 0 && linkedInterest.BusinessIssues.Count > 0 &&
                        linkedInterest.BusinessIssues.All(x => (x.Purpose is IcsIssuePurpose.ModelNote or IcsIssuePurpose.CoverageDetail) && !x.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase)))
                        throw IcsBusinessDiagnostics.CoverageGap("Linked underlying Interest repricing unavailable: " + linkedInterest.Note, "IR_UNDERLYING_COVERAGE", "The linked underlying has no supported interest revaluation.");
                    throw new InvalidOperationException("Linked underlying Interest repricing unavailable: " + linkedInterest.Note);
                }
                // An incomplete but available linked result is still used, and is marked as an
                // approximation.
                if (linkedInterest.Status != IcsCalculationStatus.Complete)
                {
                    a.UsesApproximation = true;
                    notes.Add("Linked underlying limitation: " + linkedInterest.Note);
                    AdoptIssues(linkedInterest);
                    if (linkedInterest.BusinessIssues.Count == 0) Issue("IR_UNDERLYING_INCOMPLETE", "Complete the linked underlying's interest calculation.");
                }
                notes.Add("Linked underlying " + id + " uses M01 full cashflow/model repricing; Base price ratios retain the contract quote units.");
                // Converts the date gap to years on a 365.25-day basis, the same as
                // RemainingMaturity.
                double underlyingMaturity = asset.MaturityDate.HasValue ? (asset.MaturityDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25 : asset.MaturityYears;
                if (maturity >= underlyingMaturity)
                {
                    a.UsesApproximation = true;
                    notes.Add("Derivative expiry reaches underlying redemption: the spot/carry model does not model reinvestment or delivery-basket optionality.");
                    Issue("IR_UNDERLYING_DELIVERY", "Underlying redemption precedes expiry; delivery and reinvestment are not modelled.");
                }
            }
            // Must be set before the first Value call, because Value branches on cds.
            cds = derivative.IsCreditDerivative ? CdsValuation.NdsrCashflows(run, derivative, baseCurves, null) : null;
            double modelBase = Value(null, 0);
            // Example: base MtM 10.0 and model base 9.4 give a residual of 0.6, which is added to
            // every scenario price below.
            double residual = baseValue - modelBase; Finite(residual, "Base MtM residual"); a.ModelBaseValue = modelBase; a.CalibrationResidual = residual;
            foreach (string c in ccys)
            {
                // Each currency is stressed alone while every other currency stays on its base
                // curves.
                double mr = Value(c, 1) + residual, up = Value(c, 2) + residual, down = Value(c, 3) + residual;
                foreach (double value in new[] { mr, up, down, baseValue - mr, baseValue - up, baseValue - down }) Finite(value, "Scenario value/loss");
                a.CurrencyScenarios.Add(new() { Currency = c, BaseValue = baseValue, MeanReversionValue = mr, InterestUpValue = up, InterestDownValue = down });
            }
            // Aggregate values are the base value minus the sum of each currency's signed loss, so
            // a gain in one currency offsets losses in another.
            a.MeanReversionValue = baseValue - a.CurrencyScenarios.Sum(x => x.SignedMeanLoss);
            a.InterestUpValue = baseValue - a.CurrencyScenarios.Sum(x => x.SignedUpLoss);
            a.InterestDownValue = baseValue - a.CurrencyScenarios.Sum(x => x.SignedDownLoss);
            foreach (double value in new[] { a.MeanReversionValue, a.InterestUpValue, a.InterestDownValue }) Finite(value, "Aggregate display value");
            a.Available = true;
            a.PricingMethod = derivative.IsCreditDerivative ? "Premium/protection cashflow repricing; Base hazard/recovery fixed" : derivative.IsBroaderDerivative ? notes.Any(x => x.StartsWith("Bond/loan", StringComparison.Ordinal)) ? "Contract revaluation with duration/convexity underlying approximation" : linkedInterest is not null ? "Contract revaluation with full linked-underlying cashflows" : "Contract/option revaluation" : "Full two-leg cashflow revaluation by currency (no duration)";
            notes.Add("Base MarketSwap projection and ICS RFR discounting; pure-RFR displacement by currency; spot FX and one additive Base MtM residual held fixed. Negative losses are retained in the currency aggregation.");
            if (ccys.Length > 1) notes.Add("Row IR amounts are sums of currency-specific movements, not a simultaneous multi-currency stress or the prescribed portfolio charge.");
        }
        catch (Exception ex) { a.Available = false; a.CurrencyScenarios.Clear(); a.PricingMethod = "Unavailable"; trace?.Clear(); if (!double.IsFinite(a.BaseValue)) a.BaseValue = 0; a.InterestUpValue = a.InterestDownValue = a.MeanReversionValue = a.BaseValue; notes.Add("ICS Interest unavailable: " + ex.Message); a.BusinessIssues.Add(IcsBusinessDiagnostics.Failure(ex, "Interest rate risk", derivative.Id, "IR_UNAVAILABLE:")); }
        // The catch block adds its own note first, so failures also reach the joined note and
        // every issue message.
        a.Note = string.Join(" ", notes);
        // Every issue, adopted ones included, takes the full joined note as its message.
        foreach (var issue in a.BusinessIssues) issue.Message = a.Note;
        return a;
    }
    /// <summary>
    /// Date-based maturity uses days/365.25; for example, 730.5 days gives 2.0 years. Without a
    /// date, MaturityYears is used as given.
    /// </summary>
    internal static double RemainingMaturity(RunModel run, DerivativeInput d)
    {
        double years = d.MaturityDate.HasValue ? (d.MaturityDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25 : d.MaturityYears;
        Finite(years, "Maturity"); return years;
    }
    /// <summary>
    /// CDS use their own currency. Broader derivatives use the settlement currency, plus the
    /// underlying currency for FX or bond-like underlyings. Swaps use both leg currencies. Codes
    /// are trimmed and uppercased, and Distinct keeps first-seen order, so "usd" and "USD " become
    /// one entry.
    /// </summary>
    private static string[] RequiredCurrencies(DerivativeInput d) => (d.IsCreditDerivative ? new[] { d.CdsCurrency }
        : d.IsBroaderDerivative ? new[] { d.BroaderTerms.SettlementCurrency }.Concat(d.BroaderTerms.UnderlyingRiskType is "FX" or "Bond / loan" || d.DerivativeType is "Bond Future" or "FX Future" ? new[] { d.BroaderTerms.UnderlyingCurrency } : Array.Empty<string>())
        : new[] { d.Leg1.Currency, d.Leg2.Currency }).Select(x => x.Trim().ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    /// <summary>
    /// Checks that all terms are finite and within range for the contract's family, throwing before
    /// any curve work begins.
    /// </summary>
    private static void ValidateTerms(DerivativeInput d)
    {
        if (d.IsCreditDerivative)
        {
            foreach (double x in new[] { d.CdsNotional, d.ContractCouponBps, d.HazardRate, d.MarketSpreadBps, d.RecoveryRate, d.RealizedRecovery }) Finite(x, "CDS term");
            if (d.CdsNotional <= 0 || d.CdsPaymentFrequency is < 1 or > 366 || d.RecoveryRate is < 0 or > 1 || d.HazardRate < 0 || d.MarketSpreadBps < 0 || d.RealizedRecovery is < 0 or > 1) throw new InvalidOperationException("Invalid CDS terms.");
            if (d.Constituents.Any(x => !double.IsFinite(x.Weight) || x.Weight <= 0 || !double.IsFinite(x.HazardRate) || x.HazardRate < 0 || !double.IsFinite(x.MarketSpreadBps) || x.MarketSpreadBps < 0 || !double.IsFinite(x.RealizedRecovery) || x.RealizedRecovery is < 0 or > 1 || !double.IsFinite(x.RecoveryRate) || x.RecoveryRate is < 0 or > 1)) throw new InvalidOperationException("Invalid CDS constituent terms.");
        }
        else if (d.IsBroaderDerivative)
        {
            var t = d.BroaderTerms;
            // A non-FX underlying must settle in its own currency; a cross-currency payoff is
            // reported as a coverage gap.
            if (t.UnderlyingRiskType != "FX" && d.DerivativeType != "FX Future" && !t.UnderlyingCurrency.Equals(t.SettlementCurrency, StringComparison.OrdinalIgnoreCase)) throw IcsBusinessDiagnostics.CoverageGap("A non-FX cross-currency/quanto underlying requires an explicit quanto pricing model; none is inferred.", "IR_QUANTO_COVERAGE", "The selected model does not support this cross-currency payoff.");
            foreach (double x in new[] { t.Notional, t.Quantity, t.ContractMultiplier, t.ContractPrice, t.UnderlyingSpot, t.UnderlyingInitialPrice, t.StrikePrice, t.Volatility, t.IncomeYield, t.ExpectedPriceReturn, t.ForwardStartYears, t.ReferencePeriodYears, t.UnderlyingTenorYears, t.ContractRate, t.FinancingRate, t.FinancingMargin, t.UnderlyingModifiedDuration, t.UnderlyingConvexity }) Finite(x, "Derivative term");
            // Tenor and reference periods plus forward start are capped at the same 500-year
            // horizon, and both payment frequencies must be 1 to 366 per year.
            if (t.Notional < 0 || t.Quantity < 0 || t.ContractMultiplier <= 0 || t.Volatility < 0 || t.UnderlyingTenorYears <= 0 || t.ReferencePeriodYears <= 0 || t.ForwardStartYears < 0 || t.UnderlyingTenorYears + t.ForwardStartYears > 500 || t.ReferencePeriodYears + t.ForwardStartYears > 500 || t.UnderlyingSpot <= 0 || t.UnderlyingInitialPrice <= 0 || t.StrikePrice < 0 || t.UnderlyingModifiedDuration < 0 || t.UnderlyingConvexity < 0 || t.UnderlyingPaymentFrequency is < 1 or > 366 || t.FinancingPaymentFrequency is < 1 or > 366) throw new InvalidOperationException("Invalid broader-derivative terms.");
        }
        else foreach (var leg in new[] { d.Leg1, d.Leg2 })
            {
                foreach (double x in new[] { leg.Notional, leg.FixedRate, leg.FloatingMargin }) Finite(x, "Leg term");
                // Only the four listed rate types are accepted, with a frequency of 1 to 366 per
                // year.
                if (leg.Notional < 0 || leg.PaymentFrequency is < 1 or > 366 || leg.RateType is not ("Fixed" or "Floating" or "Principal" or "Inflation")) throw new InvalidOperationException("Invalid or unsupported leg terms.");
            }
    }
    /// <summary>
    /// Sums the base PV of the generated rows under the given curves. An empty schedule is worth 0,
    /// and more than 100,000 rows are rejected.
    /// </summary>
    private static double PriceLegs(RunModel run, DerivativeInput d, CurveSet curves, List<ItemValuationPayment>? trace, string scenario)
    {
        var rows = DerivativeValuation.GenerateCashflows(run, d, curves, true); if (rows.Count == 0) return 0; if (rows.Count > 100000) throw new InvalidOperationException("Unsupported schedule length.");
        double v = 0;
        foreach (DerivativeValuationRow r in rows)
        {
            // Each row's discount rate must be above −100% and its discount factor positive before
            // its PV is added.
            if (!double.IsFinite(r.BaseDiscountRate) || r.BaseDiscountRate <= -1) throw new InvalidOperationException("Discount rate must exceed -100%."); if (!double.IsFinite(r.BaseDiscountFactor) || r.BaseDiscountFactor <= 0) throw new InvalidOperationException("Invalid discount factor.");
            // Builds a trace label such as "Leg 1 Fixed and principal" when a rate row also
            // carries principal.
            v += r.BasePv; string component = $"Leg {r.LegNumber} " + (r.RateType == "Principal" ? "principal" : r.RateType + (Math.Abs(r.PrincipalCashflow) > 0 ? " and principal" : string.Empty));
            trace?.Add(new(scenario, component, r.Currency, r.TimeYears, r.BaseLocalCashflow, r.BaseDiscountRate, r.BaseDiscountFactor, r.BaseLocalCashflow * r.BaseDiscountFactor, r.FxRateToBase));
        }
        return v;
    }
    private static void Finite(double x, string label) { if (!double.IsFinite(x)) throw new InvalidOperationException(label + " must be finite."); }
    /// <summary>
    /// Annual compounding, (1 + r)^−t; for example, r = 0.03 and t = 2 give about 0.9426.
    /// </summary>
    private static double Discount(double r, double t) { if (!double.IsFinite(r) || r <= -1) throw new InvalidOperationException("Discount rate must exceed -100%."); double d = Math.Pow(1 + r, -t); if (!double.IsFinite(d) || d <= 0) throw new InvalidOperationException("Invalid discount factor."); return d; }
    /// <summary>
    /// Adds nothing to the audit row; it names the type this calculation returns.
    /// </summary>
    internal sealed class Result : IcsDerivativeInterestAuditRow { }
}
