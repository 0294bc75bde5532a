/*
 * Builds audit rows that revalue assets and derivatives under an up and a down shift of credit
 * spread, and reports the Base value, both scenario values and the signed losses for each item.
 * Asset prices each instrument's cashflows on curves whose asset discount rate carries a per-tenor
 * increment. It reaches fund holdings through FundRatios, which calls Asset again for every
 * underlying. Derivative either excludes the contract, records no movement, reprices a CDS with
 * shocked reference names, or reprices a bond-linked contract at the linked asset's scenario price
 * ratios, and then ApplyMitigation limits any gains. Per-instance caches and a stack of asset ids
 * in progress are shared by every call. Expected calculation errors become Partial rows rather
 * than propagating.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// One instance serves one run and its valuation package, because the caches below keep results by
/// id and by currency and tenor for the life of the object.
/// </summary>
internal sealed class IcsNdsrRevaluation
{
    /// <summary>
    /// Separators used by Split to break the excluded CDS-index name list into entries.
    /// </summary>
    private static readonly char[] SplitCharacters = [';', ',', '\n', '\r'];
    private readonly RunModel _run; private readonly CurveSet _market; private readonly IcsCurveSet _ics;
    /// <summary>
    /// _values holds the shared valuation results by asset id; an asset missing from it is priced
    /// on its own inputs and calibrated here.
    /// </summary>
    private readonly Dictionary<string, AssetInput> _assets; private readonly Dictionary<string, AssetResult> _values;
    /// <summary>
    /// Classifications grouped by asset id, ignoring blank ids; Asset rejects any asset with more
    /// than one.
    /// </summary>
    private readonly Dictionary<string, List<IcsAssetClassificationInput>> _classes;
    /// <summary>
    /// Every finished asset row is kept here, including rows turned Unavailable, so a failed asset
    /// is not repriced and a derivative linked to it sees the same row.
    /// </summary>
    private readonly Dictionary<string, IcsNdsrAuditRow> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// RFR values keyed by trimmed upper-case currency and the exact tenor value, so tenors that
    /// differ only in rounding are separate entries.
    /// </summary>
    private readonly Dictionary<(string, double), double> _rfrCache = [];
    /// <summary>
    /// Ids of assets whose Asset call is still running; a fund whose look-through leads back to one
    /// of these is reported as a cycle.
    /// </summary>
    private readonly HashSet<string> _assetStack = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ToDictionary throws on duplicate ids, compared without regard to case, so asset ids and
    /// valuation ids must each be unique.
    /// </summary>
    internal IcsNdsrRevaluation(RunModel run, CalculationPackage valuation)
    {
        _run = run; _market = new(run.Curves); _ics = IcsCurveSet.ForRun(run);
        _assets = run.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        _values = valuation.Assets.ToDictionary(x => x.Id, StringComparer.OrdinalIgnoreCase);
        _classes = run.IcsAssetClassifications.Where(x => !string.IsNullOrWhiteSpace(x.AssetId)).GroupBy(x => x.AssetId!, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the ICS RFR rate and caches it; a rate of -100% or below is rejected before caching
    /// because discounting divides by 1 + r.
    /// </summary>
    private double RiskFree(string currency, double tenor)
    {
        var key = (currency.Trim().ToUpperInvariant(), tenor);
        if (_rfrCache.TryGetValue(key, out var cached)) return cached;
        var rate = _ics.Rate(currency, IcsCurveType.RFR, tenor);
        if (!double.IsFinite(rate) || rate <= -1) throw new InvalidOperationException("ICS RFR rates must be finite and greater than -100%.");
        _rfrCache[key] = rate; return rate;
    }
    /// <summary>
    /// True only if a governed RFR curve exists and every point's as-of date equals the valuation
    /// date; a point with no as-of date fails the test.
    /// </summary>
    private bool RfrGoverned(string currency) => _ics.HasGovernedCurve(currency, IcsCurveType.RFR) && _ics.Points(currency, IcsCurveType.RFR).All(x => x.AsOfDate?.Date == _run.ValuationDate.Date);

    /// <summary>
    /// Revalues one asset, either from its own cashflows or through fund look-through, and returns
    /// the cached row on later calls; the trace list is filled only on the first call for an id.
    /// </summary>
    internal IcsNdsrAuditRow Asset(AssetInput asset, List<ItemDiscountedCashflow>? trace = null)
    {
        if (_cache.TryGetValue(asset.Id, out var cached)) return cached;
        // Add fails only when this id is already being priced further up the call chain; this
        // throw sits outside the try, so it reaches the caller, and the enclosing Asset call for
        // the fund catches it and marks that fund Unavailable.
        if (!_assetStack.Add(asset.Id)) throw new InvalidOperationException($"NDSR look-through cycle at asset {asset.Id}.");
        var value = _values.GetValueOrDefault(asset.Id);
        // The row starts Complete and spread contributing; the later steps may mark it Partial,
        // Excluded or Unavailable. BaseValue starts from the shared valuation, or 0, so a failure
        // before the FX step still leaves a finite value.
        var row = new IcsNdsrAuditRow { ItemType = "Asset", ItemId = asset.Id, Name = asset.Name, Currency = asset.Currency, BaseValue = value?.BaseValue ?? 0, Scope = "Spread contributing", PricingMethod = "Full cashflow/model repricing", Status = IcsCalculationStatus.Complete };
        // Only InvalidOperationException, ArgumentException, ArithmeticException and
        // InvalidDataException are caught and recorded as an Unavailable row; any other exception
        // propagates. The finally block always pops the id off the stack.
        try
        {
        var fx = FxConverter.Rate(_run, asset.Currency, _run.ReportingCurrency); RequirePositive(fx, "Asset FX conversion rate");
        // A shared valuation value is already in reporting currency, since the code later compares
        // it with basePv * fx. Without one, the entered effective market value is converted at the
        // FX rate.
        row.BaseValue = value?.BaseValue ?? SolvencyCalculationEngine.EffectiveMarketValue(asset) * fx; RequireFinite(row.BaseValue, "Asset Base value");
        var classes = _classes.GetValueOrDefault(asset.Id) ?? [];
        if (classes.Count > 1) throw new InvalidOperationException("Multiple ICS asset classifications are ambiguous.");
        var classification = classes.SingleOrDefault(); row.Source = classification?.Source ?? "Instrument terms and pricing calibration";
        // A classification without a source does not stop the calculation; the row is only marked
        // Partial.
        if (classification != null && string.IsNullOrWhiteSpace(classification.Source)) Partial(row, "ICS classification requires source provenance.");
        // For a fund, FundRatios returns weighted sums of Up/Base and Down/Base over its
        // underlyings. For weights 0.6 and 0.4 with up ratios 0.98 and 0.95, the up ratio is 0.588
        // + 0.38 = 0.968, so UpValue = BaseValue * 0.968.
        if (asset.IsFund)
        {
            // Issues raised on each underlying are copied into this fund row's BusinessIssues.
            var ratios = FundRatios(asset.FundId!, new(StringComparer.OrdinalIgnoreCase), row.BusinessIssues);
            var allocation = IcsFundLookThrough.IsAllocationFund(_run, asset.FundId!);
            row.Scope = allocation ? "Partial look-through (fund allocation)" : "Full holdings look-through"; row.PricingMethod = allocation ? "Each allocation row repriced as one holding of its class, rating, spread and duration; fixed Base weights and NAV scale" : "Repriced underlying holdings; fixed Base fund weights and NAV scale"; row.ModelBaseValue = row.BaseValue;
            SetAssetValues(row, row.BaseValue * ratios.Up, row.BaseValue * ratios.Down); row.Note += " Each underlying is priced once and scaled by its Base weight; the wrapper is not also charged as a bond. No allocation-duration proxy is used.";
            // The fund row is cached whether or not it is Complete; it is marked Partial if any
            // underlying row was not Complete.
            if (!ratios.Complete) Partial(row, "At least one underlying has Partial NDSR coverage.", "FUND_NDSR_COVERAGE", "The fund contains underlying risks without complete spread revaluation.", IcsIssuePurpose.CoverageDetail); return Cache(asset.Id, row);
        }
        // Cash counts as spread contributing only with a Corporate credit class,
        // SpreadContributing true and a non-blank source; all three are needed.
        bool regulatoryCashCorporate = asset.AssetClass.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase) && string.Equals(classification?.CreditExposureClass, "Corporate", StringComparison.OrdinalIgnoreCase) && (classification?.SpreadContributing ?? false) && !string.IsNullOrWhiteSpace(classification.Source);
        // Exclusions are tested in this order, so a sovereign asset is excluded as sovereign even
        // if its classification also sets SpreadContributing false. Each excluded row has Up =
        // Down = Base and so zero losses.
        if (IsSovereign(asset, classification)) return Cache(asset.Id, Exclude(row, "Sovereign bond excluded by L2-217; public-sector entities are not automatically sovereign."));
        if (classification?.SpreadContributing == false) return Cache(asset.Id, Exclude(row, "SpreadContributing = FALSE; review Table 2 and L2-217 scope."));
        if (asset.IsStructuredOptionalFixedIncome && asset.StructuredSubtype.Contains("convertible", StringComparison.OrdinalIgnoreCase)) return Cache(asset.Id, Exclude(row, "Convertible notes are not spread-contributing investments in Table 2."));
        if (asset.AssetClass.Equals("Equity", StringComparison.OrdinalIgnoreCase) || asset.AssetClass.Equals("Property", StringComparison.OrdinalIgnoreCase) || (asset.AssetClass.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase) && !regulatoryCashCorporate)) return Cache(asset.Id, Exclude(row, "Not a Table 2 spread-contributing investment on the asset's classification; an explicit schedule does not change eligibility."));
        if (IcsAssetTreatment.IsDirectOtherEquity(asset)) return Cache(asset.Id, Exclude(row, "An alternative held directly is Other equity, not a Table 2 spread-contributing investment."));
        // An asset passes this check only as corporate-classified cash, as a fixed-income model
        // asset, or with an explicit cashflow schedule whose classification is sourced and sets
        // SpreadContributing true; anything else is a coverage gap.
        if (!regulatoryCashCorporate && !SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset) && (!CashflowSpecificationTypes.IsExplicit(asset.ValuationCashflowSource) || classification?.SpreadContributing != true || string.IsNullOrWhiteSpace(classification.Source))) throw IcsBusinessDiagnostics.CoverageGap("No supported spread-sensitive model, or no sourced Table 2 eligibility for the explicit schedule; no duration fallback is applied.", "NDSR_MODEL_COVERAGE", "Spread revaluation is not supported for this instrument with the supplied model.");
        if (asset.IsAlternativeIls && !IcsAssetTreatment.IsInsuranceLinkedNote(asset)) throw IcsBusinessDiagnostics.CoverageGap("Alternative/ILS NDSR scope and look-through require sourced data; no generic bond proxy is used.", "NDSR_ALTERNATIVE_COVERAGE", "Alternative-investment spread risk requires a separate calculation.");
        // Uses the spread solved by the shared valuation when there is one, otherwise the spread
        // entered on the asset.
        var spread = value?.SolvedValuationSpread ?? asset.ValuationSpread; RequireFinite(spread, "Solved pricing spread");
        // Without a shared valuation, re-derive the spread that reproduces the entered market value.
        if (value is null && asset.AutoCalibrateSpread)
        {
            // The bisection searches spreads in [-0.95, 5] for the root of price/target - 1 on
            // curves with zero extra adjustment, so the spread it finds reprices the asset to its
            // market value. The solved value overwrites spread through the out argument.
            var target = SolvencyCalculationEngine.EffectiveMarketValue(asset); RequirePositive(target, "Reference asset calibration target");
            if (!RootSolver.TrySolveBisection(s => Price(asset, _market.WithAssetDiscountAdjustment((_, _) => 0), s, out _) / target - 1, -0.95, 5, out spread))
                throw new InvalidOperationException("Reference asset Base pricing-spread calibration could not be bracketed.");
        }
        // Base uses the same zero-adjustment curves as the calibration, so the two prices agree.
        var basePv = Price(asset, _market.WithAssetDiscountAdjustment((_, _) => 0), spread, out var baseFlows, trace, "NdsrBase");
        // Close allows max(0.01, 1e-8 of the larger size); at 1,000,000 that is 0.01 and at
        // 10,000,000 it is 0.1. A larger gap means the pricing inputs have moved since the shared
        // valuation was made.
        if (value is not null && !Close(basePv * fx, value.BaseValue)) throw new InvalidOperationException("NDSR Base price does not reconcile to the shared valuation. Refresh pricing inputs and calibration.");
        if (value is null && asset.AutoCalibrateSpread && !Close(basePv, SolvencyCalculationEngine.EffectiveMarketValue(asset))) throw new InvalidOperationException("Reference asset Base calibration failed its price reconciliation.");
        // The residual is zero because the Base price has just been reconciled to the stated
        // value.
        row.BaseValue = basePv * fx; row.ModelBaseValue = row.BaseValue; row.CalibrationResidual = 0; row.PricingSpread = spread; row.BaseCashflowCount = baseFlows.Count;
        // A non-finite override is rejected here, before CurrentSpread can use it as the shock
        // basis.
        if (classification?.NonDefaultSpread is { } shock) RequireFinite(shock, "NonDefaultSpread override");
        // The flat NonDefaultSpread, where supplied, is the shock basis; otherwise the current
        // spread is derived from the market swap curve, the solved spread and the ICS RFR.
        double CurrentSpread(double t) => classification?.NonDefaultSpread is { } defaultedSpread ? defaultedSpread : _market.MarketSwapRate(_run.Regime, asset.Currency, CurveScenario.Base, t) + spread - RiskFree(asset.Currency, t);
        // Gives the up or down increment for the current spread at tenor t, so every cashflow date
        // gets its own shift. With swap 3%, solved spread 1.2% and RFR 2.8%, s = 0.03 + 0.012 -
        // 0.028 = 1.4%, which is the input to the calibration function.
        double Increment(double t, bool up)
        { var current = CurrentSpread(t); RequireFinite(current, "Current spread at cashflow tenor"); return up ? IcsCalibration2024.NdsrUpIncrement(current) : IcsCalibration2024.NdsrDownIncrement(current); }
        // These curve sets differ from Base only in the asset discount adjustment, which is the
        // increment at each tenor; projection curves stay unchanged.
        var upCurves = _market.WithAssetDiscountAdjustment((_, t) => Increment(t, true)); var downCurves = _market.WithAssetDiscountAdjustment((_, t) => Increment(t, false));
        // Both scenarios keep the Base solved spread, so only the increment changes; prices are in
        // asset currency and are converted at the same FX rate as Base.
        var up = Price(asset, upCurves, spread, out var upFlows, trace, "NdsrUp") * fx; var down = Price(asset, downCurves, spread, out var downFlows, trace, "NdsrDown") * fx;
        row.UpCashflowCount = upFlows.Count; row.DownCashflowCount = downFlows.Count;
        // Price throws when it has no cashflows, so baseFlows is non-empty and Max is safe; the
        // reference figures describe the longest Base payment date.
        var longest = baseFlows.Max(x => x.TimeYears); row.ReferenceTenor = longest; row.ReferenceSpread = CurrentSpread(longest); row.ReferenceUpIncrement = Increment(longest, true); row.ReferenceDownIncrement = Increment(longest, false);
        SetAssetValues(row, up, down); row.Note += classification?.NonDefaultSpread is not null ? " The flat NonDefaultSpread is the shock basis; the solved pricing spread remains the fixed Base pricing calibration." : " s(t) = Base MarketSwap(t) + solved pricing spread - ICS RFR(t), evaluated at every payment/exercise tenor."; row.Note += " Projection curves and floating contractual margins are unchanged. Optional exercise cashflows are regenerated using the existing pricing model.";
        // The RFR provenance check matters only when the spread is built from the RFR; with a
        // NonDefaultSpread override the row stays Complete on this point.
        if (classification?.NonDefaultSpread is null && !RfrGoverned(asset.Currency)) Partial(row, "ICS RFR provenance/as-of date is missing or does not match the valuation date.");
        if (asset.IsStructuredOptionalFixedIncome) row.Note += " Full repricing uses the app's deterministic optional-instrument model, not a stochastic option model; review the eligibility and look-through.";
        // Reaching here caches a Complete row, or a Partial one if an earlier step marked it.
        return Cache(asset.Id, row);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException or InvalidDataException) { Unavailable(row, ex); return Cache(asset.Id, row); }
        finally { _assetStack.Remove(asset.Id); }
    }

    /// <summary>
    /// Reprices every leaf of a fund through Asset, so leaves share the cache and the cycle check,
    /// and returns weighted scenario-to-Base ratios together with a completeness flag. Any leaf
    /// with no scenario values or a non-positive Base stops the whole fund.
    /// </summary>
    private (double Up, double Down, bool Complete) FundRatios(string fundId, HashSet<string> stack, List<IcsCoverageIssue> diagnostics)
    {
        // The weights are summed as supplied, without normalising; an excluded leaf has ratio 1
        // and so adds exactly its weight to both sums.
        double up = 0, down = 0; bool complete = true;
        // An allocation fund carries no holdings; each allocation leg is expanded into one synthetic holding.
        IReadOnlyList<IcsAssetClassificationInput> allocationClasses;
        // An allocation fund is resolved to synthetic leaves built from its allocation rows; any
        // other fund is resolved to its holdings.
        var resolved = IcsFundLookThrough.IsAllocationFund(_run, fundId)
            ? IcsFundLookThrough.AllocationLeaves(_run, fundId, out allocationClasses)
            : IcsFundLookThrough.Resolve(_run, fundId);
        foreach (var leaf in resolved)
        {
            // Leaf issues are collected before the availability check, so a fund that fails still
            // carries the reasons from its leaves.
            var row = Asset(leaf.Asset); diagnostics.AddRange(row.BusinessIssues);
            if (!row.Available || row.BaseValue <= 0)
            {
                // The error is reported as a coverage gap only when the leaf has a positive Base
                // and all of its issues are model notes or coverage details without Error
                // severity; otherwise it is a plain failure.
                if (row.BaseValue > 0 && row.BusinessIssues.Count > 0 && row.BusinessIssues.All(x => x.Purpose is IcsIssuePurpose.ModelNote or IcsIssuePurpose.CoverageDetail && !x.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase)))
                    throw IcsBusinessDiagnostics.CoverageGap($"Fund underlying {leaf.Asset.Id}: full underlying repricing is unavailable. {row.Note}", "FUND_NDSR_COVERAGE", "The fund contains underlying risks without complete spread revaluation.");
                throw new InvalidOperationException($"Fund underlying {leaf.Asset.Id}: full underlying repricing is unavailable. {row.Note}");
            }
            // Division is safe because BaseValue > 0 was checked above, and available rows carry
            // Up and Down values.
            up += leaf.Weight * row.UpValue!.Value / row.BaseValue; down += leaf.Weight * row.DownValue!.Value / row.BaseValue; complete &= row.Status == IcsCalculationStatus.Complete;
        }
        return (up, down, complete);
    }

    /// <summary>
    /// Prices an asset as the sum of its cashflows, each discounted at annual compounding: Amount /
    /// (1 + r)^t. For example, 100 at t = 2 with r = 5% gives 100 / 1.1025 = 90.70. The cashflows
    /// are regenerated for the given curves and spread, so optional exercise can differ between
    /// scenarios.
    /// </summary>
    private double Price(AssetInput asset, CurveSet curves, double spread, out List<Cashflow> flows, List<ItemDiscountedCashflow>? trace = null, string scenario = "")
    {
        // Explicit Base rows for this asset are checked before the schedule is built, so a bad
        // input row fails here with a clear message rather than inside schedule resolution.
        if (CashflowSpecificationTypes.IsExplicit(asset.ValuationCashflowSource) && _run.Cashflows.Where(x => x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) && x.OwnerId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase) && x.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase)).Any(x => !double.IsFinite(x.TimeYears) || x.TimeYears < 0 || !double.IsFinite(x.Amount))) throw new InvalidOperationException("Explicit Base cashflow times must be finite/non-negative and amounts finite before schedule resolution.");
        flows = SolvencyCalculationEngine.AssetCashflowsForRevaluation(_run, asset, curves, spread); if (flows.Count == 0) throw new InvalidOperationException("No pricing cashflows are available.");
        double total = 0;
        foreach (var row in flows)
        {
            if (!double.IsFinite(row.TimeYears) || row.TimeYears < 0 || !double.IsFinite(row.Amount)) throw new InvalidOperationException("Cashflow times/amounts must be finite and payment times non-negative.");
            // A cashflow at time zero is added at face value with a discount factor of 1 and needs
            // no rate lookup.
            if (row.TimeYears == 0) { total += row.Amount; trace?.Add(new ItemDiscountedCashflow(scenario, asset.Currency, 0, row.Amount, 0, 1, row.Amount)); continue; }
            // CurveScenario.Base is passed even for Up and Down because the stress sits in the
            // adjustment inside the CurveSet, not in the scenario argument.
            var discount = curves.AssetDiscountRate(_run.Regime, asset.Currency, CurveScenario.Base, row.TimeYears, spread); if (!double.IsFinite(discount) || discount <= -1) throw new InvalidOperationException("A base/stressed asset discount rate is invalid (must exceed -100%).");
            var pv = row.Amount / Math.Pow(1 + discount, row.TimeYears); total += pv; trace?.Add(new ItemDiscountedCashflow(scenario, asset.Currency, row.TimeYears, row.Amount, discount, 1 / Math.Pow(1 + discount, row.TimeYears), pv));
        }
        RequireFinite(total, "Revalued asset PV"); return total;
    }

    /// <summary>
    /// Revalues one derivative without caching or a cycle check. An explicit exclusion, a
    /// no-movement result, CDS repricing or bond-linked repricing is chosen in that order, then the
    /// loss is reconciled to the reported MtM and mitigation is applied.
    /// </summary>
    internal IcsNdsrAuditRow Derivative(DerivativeInput derivative, DerivativeResult valued)
    {
        var settings = derivative.IcsNdsr;
        // BaseValue is the MtM from the derivative valuation; the model Base computed later is
        // reconciled to it through CalibrationResidual.
        var row = new IcsNdsrAuditRow { ItemType = "Derivative", ItemId = derivative.Id, Name = derivative.Name, BaseValue = valued.BaseValue, Scope = settings.Scope, Source = settings.Source, UnderlyingAssetId = settings.UnderlyingAssetId, Status = IcsCalculationStatus.Complete };
        try
        {
        RequireFinite(row.BaseValue, "Derivative Base MtM");
        // The scope must be one of the values listed in IcsNdsrDerivativeSettings.Scopes, matched
        // without regard to case.
        if (!IcsNdsrDerivativeSettings.Scopes.Contains(settings.Scope, StringComparer.OrdinalIgnoreCase)) throw new InvalidOperationException("Unknown ICS NDSR scope; use Auto, Spread sensitive, No spread sensitivity or Sovereign reference.");
        // A contract is bond-linked when its broader terms name a Bond / loan underlying or its
        // type is Bond Future.
        bool cds = derivative.IsCreditDerivative, spreadBond = derivative.IsBroaderDerivative && (derivative.BroaderTerms.UnderlyingRiskType.Equals("Bond / loan", StringComparison.OrdinalIgnoreCase) || derivative.DerivativeType.Equals("Bond Future", StringComparison.OrdinalIgnoreCase));
        // The row currency is the CDS currency, the settlement currency for broader derivatives,
        // or the first leg's currency.
        row.Currency = cds ? derivative.CdsCurrency : derivative.IsBroaderDerivative ? derivative.BroaderTerms.SettlementCurrency : derivative.Leg1.Currency;
        // An explicit exclusion needs a source. A linked asset, if named, must exist, and for a
        // sovereign reference that asset must itself be classified sovereign.
        if (settings.Scope.Equals("No spread sensitivity", StringComparison.OrdinalIgnoreCase) || settings.Scope.Equals("Sovereign reference", StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(settings.UnderlyingAssetId) && !_assets.ContainsKey(settings.UnderlyingAssetId)) throw new InvalidOperationException("The exclusion references an unresolved NdsrUnderlyingAssetId.");
            if (settings.Scope.Equals("Sovereign reference", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(settings.UnderlyingAssetId) && _assets.TryGetValue(settings.UnderlyingAssetId, out var linkedSovereign))
            {
                // SingleOrDefault throws InvalidOperationException when the linked asset has more
                // than one classification, which the catch below turns into an Unavailable row.
                var linkedClassification = _classes.GetValueOrDefault(linkedSovereign.Id)?.SingleOrDefault();
                if (!IsSovereign(linkedSovereign, linkedClassification)) throw new InvalidOperationException("Sovereign-reference exclusion conflicts with the linked non-sovereign asset classification.");
            }
            // An explicit scope selection plus a source is the evidence record; the app cannot verify eligibility.
            if (string.IsNullOrWhiteSpace(settings.Source)) throw new InvalidOperationException("An NDSR exclusion requires source evidence of no spread sensitivity or sovereign reference exposure.");
            row.ScopeBasis = "Evidence supplied"; return Exclude(row, "Explicit NDSR scope selection with a source reference supplied; the app does not verify the eligibility. ALVIRIO credit-derivative exemptions are not used.");
        }
        // A contract that is neither CDS nor bond-linked records no movement unless its scope is
        // Spread sensitive; in that case it falls through to the final coverage-gap throw.
        if (!cds && !spreadBond && !settings.Scope.Equals("Spread sensitive", StringComparison.OrdinalIgnoreCase))
        {
            if (derivative.IsBroaderDerivative && derivative.BroaderTerms.UnderlyingRiskType.Equals("Other", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The derivative has an unspecified underlying risk type. Confirm its NDSR scope.");
            // Up = Down = Base, so both signed losses are zero and the row is then marked Partial
            // as a model note.
            row.Scope = "No modelled spread sensitivity"; row.ScopeBasis = "Model capability only"; row.PricingMethod = "No NDSR spread driver in configured contract model"; row.ModelBaseValue = row.BaseValue; row.CalibrationResidual = 0; SetAssetValues(row, row.BaseValue, row.BaseValue);
            Partial(row, "No NDSR movement modelled: fixed contractual margins/risk-free legs are not market credit-spread drivers. This is not an evidenced regulatory exclusion. Interest and counterparty Credit are calculated separately; confirm any additional spread/basis exposure.", "NDSR_FIXED_MARGIN_METHOD", "Contractual margins are held fixed; no spread movement is modelled.", IcsIssuePurpose.ModelNote); return row;
        }
        // Remaining term is measured in days / 365.25 from the maturity date when there is one, so
        // 730.5 days gives 2.0 years; otherwise MaturityYears is used.
        var remainingTerm = derivative.MaturityDate?.Date.Subtract(_run.ValuationDate.Date).TotalDays / 365.25 ?? derivative.MaturityYears; RequireFinite(remainingTerm, "Derivative remaining term");
        // An expired contract is excluded rather than given a short residual exposure.
        if (remainingTerm <= 0) return Exclude(row, "Contract has expired in the supplied model. Any fixed outstanding settlement is held unchanged; no artificial one-day NDSR exposure is created.");
        var maturity = DerivativeValuation.MaturityYears(_run, derivative); RequirePositive(maturity, "Derivative maturity");
        if (maturity > 500) throw new InvalidOperationException("Derivative maturity exceeds the supported 500-year model horizon.");
        // A separate RFR curve in the row currency is required, because the Base curves below
        // replace the risk-free curve with RiskFree.
        if (!_ics.HasCurve(row.Currency, IcsCurveType.RFR)) throw new InvalidOperationException("Derivative NDSR pricing requires a separate ICS RFR curve; adjusted liability or ALVIRIO stress curves are not substituted.");
        RequirePositive(FxConverter.Rate(_run, row.Currency, _run.ReportingCurrency), "Derivative FX conversion rate");
        // Base, up and down derivative prices all use these curves, so only the spread or
        // underlying-price shift separates the scenarios.
        CurveSet baseCurves = _market.WithBaseRiskFreeCurve(RiskFree);
        AssetInput? linked = null;
        // A blank link leaves linked null, which the CDS branch allows and the bond-linked branch
        // rejects.
        if (!string.IsNullOrWhiteSpace(settings.UnderlyingAssetId) && !_assets.TryGetValue(settings.UnderlyingAssetId, out linked)) throw new InvalidOperationException("NdsrUnderlyingAssetId does not resolve to an asset/pricing reference.");
        // baseBump is the model's own Base price, which is compared with the reported MtM in the
        // residual step.
        double baseBump = 0, upValue, downValue;
        if (cds)
        {
            // Notional, coupon, frequency and every name's hazard, spread, recovery and default
            // state are checked before any cashflows are built.
            ValidateCds(derivative);
            if (!derivative.IsCdsIndex && string.IsNullOrWhiteSpace(derivative.ReferenceEntity)) Partial(row, "Single-name CDS reference entity is not identified; confirm reference scope.");
            // Excluded names are allowed only on an index with a source, and every listed name
            // must match a constituent name, ignoring case.
            var excludedNames = Split(settings.ExcludedIndexReferenceNames); if (excludedNames.Count > 0 && (!derivative.IsCdsIndex || string.IsNullOrWhiteSpace(settings.Source) || excludedNames.Any(n => !derivative.Constituents.Any(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase))))) throw new InvalidOperationException("Excluded CDS-index names require source evidence and must exactly resolve to existing constituent names.");
            // Excluded index names keep their spread; every other name takes the supervisory increment.
            double Shift(string name, double s, bool up) => excludedNames.Contains(name) ? s : s + (up ? IcsCalibration2024.NdsrUpIncrement(s) : IcsCalibration2024.NdsrDownIncrement(s));
            // The three runs differ only in the per-name spread function: none for Base, and Shift
            // up or down for the others.
            var baseFlows = CdsValuation.NdsrCashflows(_run, derivative, baseCurves);
            var upFlows = CdsValuation.NdsrCashflows(_run, derivative, baseCurves, (name, s) => Shift(name, s, true));
            var downFlows = CdsValuation.NdsrCashflows(_run, derivative, baseCurves, (name, s) => Shift(name, s, false));
            // Each scenario value is the sum of the BasePv field over that run's cashflows.
            baseBump = baseFlows.Sum(x => x.BasePv); upValue = upFlows.Sum(x => x.BasePv); downValue = downFlows.Sum(x => x.BasePv);
            row.BaseCashflowCount = baseFlows.Count; row.UpCashflowCount = upFlows.Count; row.DownCashflowCount = downFlows.Count; row.ReferenceTenor = maturity;
            // A reference spread is produced only for a single name that has not defaulted, from
            // the hazard and recovery on the first Base cashflow.
            if (!derivative.IsCdsIndex && !derivative.Defaulted && baseFlows.Count > 0) { row.ReferenceSpread = CdsValuation.NdsrParSpread(_run, derivative, baseCurves, baseFlows[0].HazardRate, baseFlows[0].RecoveryRate); row.ReferenceUpIncrement = IcsCalibration2024.NdsrUpIncrement(row.ReferenceSpread.Value); row.ReferenceDownIncrement = IcsCalibration2024.NdsrDownIncrement(row.ReferenceSpread.Value); }
            row.PricingMethod = "Constituent premium/protection-leg market-spread repricing"; row.Note = "Each surviving reference name is shocked separately under L2-218 and its risk-neutral hazard recalibrated to the stressed par quote. Coupon, recovery, realised default state and ICS RFR are fixed. The existing flat-hazard/payment-date model is retained; this is market repricing, not an assumed physical default shock. No ALVIRIO Article 179/180 exemption applies.";
            // An Auto scope or a missing source leaves the CDS revalued but Partial, because its
            // reference scope has not been confirmed.
            if (settings.Scope.Equals("Auto", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(settings.Source)) Partial(row, "Confirm CDS reference scope (including any sovereign constituents) with an explicit sourced NDSR scope.", "NDSR_REFERENCE_SCOPE", "CDS reference scope is unconfirmed; no regulatory exclusion is assumed.", IcsIssuePurpose.CoverageDetail);
        }
        else if (spreadBond)
        {
            // The bond branch needs a linked asset because the contract is repriced from that
            // asset's own scenario prices.
            if (linked is null) throw IcsBusinessDiagnostics.InputGap("Bond/loan derivative requires NdsrUnderlyingAssetId with a real pricing model or cashflow schedule; duration/convexity terms cannot establish full revaluation.", "NDSR_UNDERLYING_REQUIRED", "Link the underlying bond or loan to calculate its spread risk.");
            if (!DerivativeCatalog.IsFuture(derivative.DerivativeType) && !DerivativeCatalog.IsOption(derivative.DerivativeType) && !DerivativeCatalog.IsTrs(derivative.DerivativeType)) throw IcsBusinessDiagnostics.CoverageGap("This bond-linked derivative type has no precise contract repricer.", "NDSR_DERIVATIVE_COVERAGE", "Spread revaluation is not supported for this derivative type.");
            // Among futures, only the Bond Future type is accepted here.
            if (DerivativeCatalog.IsFuture(derivative.DerivativeType) && !derivative.DerivativeType.Equals("Bond Future", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A bond-linked future must use the Bond Future contract type; interest-rate/FX futures cannot be relabelled as bond price contracts.");
            ValidateBroader(derivative); var terms = derivative.BroaderTerms;
            // The linked asset, underlying and settlement currencies must all match; quanto
            // payoffs are not modelled.
            if (!linked.Currency.Equals(terms.UnderlyingCurrency, StringComparison.OrdinalIgnoreCase) || !terms.UnderlyingCurrency.Equals(terms.SettlementCurrency, StringComparison.OrdinalIgnoreCase)) throw IcsBusinessDiagnostics.CoverageGap("Cross-currency/quanto bond contracts require an explicit quanto/FX pricing model; the single-currency bond adapter does not infer it.", "NDSR_QUANTO_COVERAGE", "The selected model does not support this cross-currency bond payoff.");
            RequirePositive(RemainingYears(linked), "Linked asset remaining maturity");
            // Uses the cached row if the asset has already been revalued, so a directly held bond
            // and the contracts linked to it share one result.
            var revaluedLinked = Asset(linked);
            if (!revaluedLinked.Available || revaluedLinked.BaseValue <= 0)
            {
                row.BusinessIssues.AddRange(revaluedLinked.BusinessIssues);
                // The same test as in FundRatios decides between a coverage gap and a plain
                // failure.
                if (revaluedLinked.BaseValue > 0 && revaluedLinked.BusinessIssues.Count > 0 && revaluedLinked.BusinessIssues.All(x => x.Purpose is IcsIssuePurpose.ModelNote or IcsIssuePurpose.CoverageDetail && !x.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase)))
                    throw IcsBusinessDiagnostics.CoverageGap($"Linked underlying cannot be precisely repriced: {revaluedLinked.Note}", "NDSR_UNDERLYING_COVERAGE", "The linked underlying has no supported spread revaluation.");
                throw new InvalidOperationException($"Linked underlying cannot be precisely repriced: {revaluedLinked.Note}");
            }
            // A linked underlying that is excluded makes the derivative excluded too.
            if (revaluedLinked.Scope == "Excluded") return Exclude(row, $"Linked underlying is outside NDSR. {revaluedLinked.Note}");
            // Spot moves by the linked asset's scenario ratio; for a spot of 98 with linked Base
            // 1,000 and Up 960, upSpot = 98 * 0.96 = 94.08.
            double baseSpot = terms.UnderlyingSpot, upSpot = baseSpot * revaluedLinked.UpValue!.Value / revaluedLinked.BaseValue, downSpot = baseSpot * revaluedLinked.DownValue!.Value / revaluedLinked.BaseValue;
            baseBump = BroaderDerivativeValuation.RevalueWithUnderlyingPrice(_run, derivative, baseCurves, baseSpot); upValue = BroaderDerivativeValuation.RevalueWithUnderlyingPrice(_run, derivative, baseCurves, upSpot); downValue = BroaderDerivativeValuation.RevalueWithUnderlyingPrice(_run, derivative, baseCurves, downSpot);
            row.PricingMethod = "Full underlying cashflow repricing + contract-form derivative repricing";
            // The reference figures are copied from the linked asset, since the spread shock
            // applies to that asset.
            row.PricingSpread = revaluedLinked.PricingSpread; row.ReferenceTenor = revaluedLinked.ReferenceTenor; row.ReferenceSpread = revaluedLinked.ReferenceSpread; row.ReferenceUpIncrement = revaluedLinked.ReferenceUpIncrement; row.ReferenceDownIncrement = revaluedLinked.ReferenceDownIncrement;
            row.Note = $"Underlying {linked.Id} is repriced at Base/up/down; its price ratios are applied in the contract's existing quote units. Options are fully repriced (not delta-scaled), futures use the existing spot/carry model and TRS uses the existing total-return/financing model. Rates, volatility, income assumptions and financing margins stay fixed. A reference-only asset is not added as a direct holding.";
            // An incomplete underlying makes the derivative Partial; the purpose is ActionRequired
            // when the underlying carries issues, otherwise ModelNote.
            if (revaluedLinked.Status != IcsCalculationStatus.Complete) { row.BusinessIssues.AddRange(revaluedLinked.BusinessIssues); Partial(row, "Linked underlying: " + revaluedLinked.Note, "NDSR_UNDERLYING_COVERAGE", "The linked underlying has incomplete spread revaluation.", revaluedLinked.BusinessIssues.Count > 0 ? IcsIssuePurpose.ActionRequired : IcsIssuePurpose.ModelNote); }
            // Both sides of this comparison are in years, and expiry at or after redemption is
            // flagged.
            if (maturity >= RemainingYears(linked)) Partial(row, "Derivative expiry reaches/exceeds underlying maturity. The existing spot/carry model does not model post-redemption reinvestment or delivery baskets.", "NDSR_DELIVERY_COVERAGE", "The model does not cover reinvestment or delivery after underlying redemption.", IcsIssuePurpose.CoverageDetail);
            if (DerivativeCatalog.IsFuture(derivative.DerivativeType) && terms.DailyMargined) Partial(row, "The existing generic future model discounts terminal settlement; daily variation-margin timing requires a specialised futures settlement model.", "NDSR_FUTURES_COVERAGE", "Daily futures margin settlement is outside the supported model.", IcsIssuePurpose.CoverageDetail);
            if (terms.SettlementType.Equals("Physical", StringComparison.OrdinalIgnoreCase)) Partial(row, "Physical delivery/cheapest-to-deliver/conversion-factor optionality is outside this generic contract model.", "NDSR_PHYSICAL_DELIVERY_COVERAGE", "Physical-delivery optionality is outside the supported model.", IcsIssuePurpose.CoverageDetail);
        }
        else throw IcsBusinessDiagnostics.CoverageGap("Explicitly spread-sensitive derivative has no supported repricing adapter; no zero or Greek approximation is substituted.", "NDSR_DERIVATIVE_COVERAGE", "Spread revaluation is not supported for this derivative type.");
        // All three model prices must be finite before the residual is formed.
        RequireFinite(baseBump, "Base derivative model PV"); RequireFinite(upValue, "Up derivative PV"); RequireFinite(downValue, "Down derivative PV");
        // Up and Down are shifted by MtM minus model Base, so the losses equal model Base minus
        // model scenario. For MtM 5.0, model 4.8 and model Up 4.5, UpValue = 4.7 and the up loss
        // is 0.3. The RFR check runs before mitigation, so a failed check also blocks any
        // recognised benefit.
        row.ModelBaseValue = baseBump; row.CalibrationResidual = row.BaseValue - baseBump; SetAssetValues(row, upValue + row.CalibrationResidual.Value, downValue + row.CalibrationResidual.Value); if (!RfrGoverned(row.Currency)) Partial(row, "ICS RFR source/as-of date is missing or differs from the valuation date.");
        // This has to follow SetAssetValues, because SetAssetValues resets the recognised losses
        // to the signed ones.
        ApplyMitigation(row, derivative, linked, maturity);
        RequireFinite(row.RecognisedUpLoss!.Value, "Recognised up loss"); RequireFinite(row.RecognisedDownLoss!.Value, "Recognised down loss");
        return row;
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or ArithmeticException or InvalidDataException) { Unavailable(row, ex); return row; }
    }

    /// <summary>
    /// Recognised losses keep positive (adverse) values in full, scale gains by a benefit factor
    /// and may add a renewal cost. The factor stays 0, removing gains, unless the contract is
    /// eligible, has a source and is Complete.
    /// </summary>
    private void ApplyMitigation(IcsNdsrAuditRow row, DerivativeInput derivative, AssetInput? linked, double maturity)
    {
        var settings = derivative.IcsNdsr;
        // The benefit fraction must be in [0, 1] and the renewal cost must be finite and
        // non-negative; otherwise the row becomes Unavailable.
        if (!double.IsFinite(settings.BenefitRecognitionFactor) || settings.BenefitRecognitionFactor is < 0 or > 1 || !double.IsFinite(settings.RenewalCostBase) || settings.RenewalCostBase < 0) throw new InvalidOperationException("NDSR benefit fraction must be in [0,1] and renewal cost finite/non-negative.");
        bool hasBenefit = (row.SignedUpLoss is < 0) || (row.SignedDownLoss is < 0); double factor = 0;
        // For a loss of -10, factor 0.5 and renewal cost 1 with renewal recognised on a term of at
        // least three months, the result is -5 + 1 = -4.
        double Recognise(double loss) => loss >= 0 ? loss : factor * loss + (settings.RenewalRecognised && maturity >= .25 - 1e-10 && factor > 0 ? settings.RenewalCostBase : 0);
        if (settings.MitigationEligible && !string.IsNullOrWhiteSpace(settings.Source) && row.Status == IcsCalculationStatus.Complete)
        {
            // With no linked asset the exposure term is taken as 1 year.
            double exposureTerm = linked == null ? 1 : RemainingYears(linked); RequirePositive(exposureTerm, "Linked exposure remaining term");
            // For maturity 0.5 and exposure 3, the result is 0.5 / min(1, 3) = 0.5. For exposure
            // 0.4 it is 0.5 / 0.4 = 1.25, capped at 1.
            double enhancement = Math.Min(1, maturity / Math.Min(1, exposureTerm));
            // With renewal recognised and a term of at least 0.25 years, the enhancement becomes 1
            // if availability is demonstrated and 0.8 otherwise. A shorter term keeps the
            // existing-term value and marks the row Partial.
            if (settings.RenewalRecognised) { if (maturity < .25 - 1e-10) Partial(row, "NDSR replacement more often than every three months is not recognised; existing-term benefit only.", "NDSR_RENEWAL_NOT_RECOGNISED", "Only the existing-term benefit is recognised; frequent renewal is excluded.", IcsIssuePurpose.ModelNote); else enhancement = settings.RenewalAvailabilityDemonstrated ? 1 : .8; }
            // The fraction supplied caps the result, so the factor never exceeds either the
            // setting or the enhancement.
            factor = Math.Min(settings.BenefitRecognitionFactor, enhancement);
            row.Note += $" L2-130–133 benefit fraction applied: {factor:P4}; adverse movements remain in full.";
        }
        else if (hasBenefit) Partial(row, "Derivative gains are shown raw but not recognised without complete pricing coverage, MitigationEligible and source evidence. Adverse scenario losses remain included.", "NDSR_BENEFIT_NOT_RECOGNISED", "Unconfirmed mitigation gains are not recognised; adverse losses are retained.", IcsIssuePurpose.ModelNote);
        // Both signed losses are set by SetAssetValues before this method is reached.
        row.AppliedBenefitFactor = factor; row.RecognisedUpLoss = Recognise(row.SignedUpLoss!.Value); row.RecognisedDownLoss = Recognise(row.SignedDownLoss!.Value);
    }

    /// <summary>
    /// Checks CDS terms. Recovery must be in [0, 1), realised recovery in [0, 1], hazard and spread
    /// finite and non-negative, and a defaulted name must have a default date. An index must have
    /// unique non-blank names with non-negative weights summing to 1 within 1e-8.
    /// </summary>
    private static void ValidateCds(DerivativeInput d)
    {
        void Name(double h, double s, double recovery, bool defaulted, DateTime? defaultDate, double realised)
        { if (!double.IsFinite(h) || h < 0 || !double.IsFinite(s) || s < 0 || !double.IsFinite(recovery) || recovery < 0 || recovery >= 1 || !double.IsFinite(realised) || realised < 0 || realised > 1 || (defaulted && !defaultDate.HasValue)) throw new InvalidOperationException("CDS reference hazard, market spread, recovery or default-state data are invalid."); }
        RequireFinite(d.CdsNotional, "CDS notional"); RequireFinite(d.ContractCouponBps, "CDS coupon"); if (d.CdsNotional < 0 || d.CdsPaymentFrequency is not (1 or 2 or 4 or 12)) throw new InvalidOperationException("CDS notional must be non-negative and frequency 1/2/4/12.");
        if (!d.IsCdsIndex) { Name(d.HazardRate, d.MarketSpreadBps, d.RecoveryRate, d.Defaulted, d.DefaultDate, d.RealizedRecovery); return; }
        if (d.Constituents.Count == 0 || d.Constituents.Any(x => !double.IsFinite(x.Weight) || x.Weight < 0 || string.IsNullOrWhiteSpace(x.Name)) || Math.Abs(d.Constituents.Sum(x => x.Weight) - 1) > 1e-8 || d.Constituents.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != d.Constituents.Count) throw new InvalidOperationException("CDS index requires unique reference names and non-negative weights summing to 100%.");
        foreach (var n in d.Constituents) Name(n.HazardRate, n.MarketSpreadBps, n.RecoveryRate, n.Defaulted, n.DefaultDate, n.RealizedRecovery);
    }
    /// <summary>
    /// Checks contract terms: sizes come from non-negative amounts with direction carried by
    /// separate fields, the multiplier must be positive, an option needs a positive strike and a
    /// TRS needs a positive initial price and a frequency of 1, 2, 4 or 12.
    /// </summary>
    private static void ValidateBroader(DerivativeInput d)
    {
        var t = d.BroaderTerms; RequirePositive(t.UnderlyingSpot, "Underlying spot");
        foreach (var x in new[] { t.Quantity, t.ContractMultiplier, t.ContractPrice, t.StrikePrice, t.Volatility, t.IncomeYield, t.ExpectedPriceReturn, t.Notional, t.FinancingRate, t.FinancingMargin }) RequireFinite(x, "Contract term");
        if (t.Volatility < 0 || t.Notional < 0 || t.Quantity < 0 || t.ContractMultiplier <= 0) throw new InvalidOperationException("Use Position/TotalReturnDirection for the contract sign; sizes and volatility must be valid non-negative amounts.");
        if (DerivativeCatalog.IsOption(d.DerivativeType)) RequirePositive(t.StrikePrice, "Option strike");
        if (DerivativeCatalog.IsTrs(d.DerivativeType)) { RequirePositive(t.UnderlyingInitialPrice, "TRS initial price"); if (t.FinancingPaymentFrequency is not (1 or 2 or 4 or 12)) throw new InvalidOperationException("TRS financing frequency must be 1/2/4/12."); }
    }
    /// <summary>
    /// With a date, the remaining term is floored at 0 in days / 365.25; otherwise MaturityYears is
    /// returned as stored.
    /// </summary>
    private double RemainingYears(AssetInput asset) => asset.MaturityDate.HasValue ? Math.Max(0, (asset.MaturityDate.Value.Date - _run.ValuationDate.Date).TotalDays / 365.25) : asset.MaturityYears;
    /// <summary>
    /// A Sovereign class always counts as sovereign. A Public sector class stops the asset class
    /// from being used; otherwise the listed government asset classes count as sovereign.
    /// </summary>
    private static bool IsSovereign(AssetInput a, IcsAssetClassificationInput? c) => c?.CreditExposureClass.Equals("Sovereign", StringComparison.OrdinalIgnoreCase) == true || (c?.CreditExposureClass.Equals("Public sector", StringComparison.OrdinalIgnoreCase) != true && (a.AssetClass.Equals("Sovereign bond", StringComparison.OrdinalIgnoreCase) || a.AssetClass.Equals("Nominal gilt", StringComparison.OrdinalIgnoreCase) || a.AssetClass.Equals("Inflation-linked gilt", StringComparison.OrdinalIgnoreCase) || a.AssetClass.Equals("US Treasury", StringComparison.OrdinalIgnoreCase) || a.AssetClass.Equals("US TIPS", StringComparison.OrdinalIgnoreCase)));
    /// <summary>
    /// Stores and returns the row so each return path in Asset is a single expression.
    /// </summary>
    private IcsNdsrAuditRow Cache(string id, IcsNdsrAuditRow row) { _cache[id] = row; return row; }
    /// <summary>
    /// Blank entries are dropped and the names are compared without regard to case, so "A; a" gives
    /// one entry.
    /// </summary>
    private static HashSet<string> Split(string text) => text.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-finite values never count as close. The tolerance is an absolute 0.01, or a relative
    /// 1e-8 of the larger size when that is bigger.
    /// </summary>
    private static bool Close(double a, double b) => double.IsFinite(a) && double.IsFinite(b) && Math.Abs(a - b) <= Math.Max(.01, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-8);
    private static void RequireFinite(double x, string label) { if (!double.IsFinite(x)) throw new InvalidOperationException($"{label} must be finite."); }
    private static void RequirePositive(double x, string label) { if (!double.IsFinite(x) || x <= 0) throw new InvalidOperationException($"{label} must be finite and positive."); }
    /// <summary>
    /// Signed loss = Base - scenario value, so a positive number is a loss and a negative one is a
    /// gain. Recognised losses are reset to the signed ones until ApplyMitigation runs.
    /// </summary>
    private static void SetAssetValues(IcsNdsrAuditRow r, double up, double down)
    {
        RequireFinite(up, "NDSR Up value"); RequireFinite(down, "NDSR Down value"); r.UpValue = up; r.DownValue = down;
        RequireFinite(r.BaseValue - up, "Signed up loss"); RequireFinite(r.BaseValue - down, "Signed down loss");
        r.SignedUpLoss = r.BaseValue - up; r.SignedDownLoss = r.BaseValue - down; r.RecognisedUpLoss = r.SignedUpLoss; r.RecognisedDownLoss = r.SignedDownLoss;
    }
    /// <summary>
    /// Sets the Excluded scope, which the bond-linked branch checks by string, and uses Up = Down =
    /// Base so the losses are zero; the reason is appended to any earlier note.
    /// </summary>
    private static IcsNdsrAuditRow Exclude(IcsNdsrAuditRow row, string reason) { row.Scope = "Excluded"; row.PricingMethod = "NDSR not applied under stated scope decision; other ICS risks assessed separately"; row.ModelBaseValue = row.BaseValue; row.CalibrationResidual = 0; SetAssetValues(row, row.BaseValue, row.BaseValue); row.Note = row.Note + " " + reason; return row; }
    /// <summary>
    /// Marks the row Partial and records an issue; without a code, the code becomes "NDSR_INPUT:"
    /// followed by the note, and without a short message a compacted note is used.
    /// </summary>
    private static void Partial(IcsNdsrAuditRow row, string note, string code = "", string shortMessage = "", IcsIssuePurpose purpose = IcsIssuePurpose.ActionRequired) { row.Status = IcsCalculationStatus.Partial; row.Note += " " + note; row.BusinessIssues.Add(new() { Area = "NDSR", RecordId = row.ItemId, Message = note, NativeScopes = IcsBusinessDiagnostics.Scopes("NDSR"), Code = string.IsNullOrWhiteSpace(code) ? "NDSR_INPUT:" + note : code, ShortMessage = string.IsNullOrWhiteSpace(shortMessage) ? BusinessNoticePresentation.Compact(note) : shortMessage, Purpose = purpose }); }
    /// <summary>
    /// Clears every scenario and loss value so no partial result is reported, and replaces
    /// non-finite Base, model Base or residual values so the row stays finite; the error message is
    /// appended to the note.
    /// </summary>
    private static void Unavailable(IcsNdsrAuditRow row, Exception error) { row.SignedUpLoss = row.SignedDownLoss = row.UpValue = row.DownValue = row.RecognisedUpLoss = row.RecognisedDownLoss = null; if (!double.IsFinite(row.BaseValue)) row.BaseValue = 0; if (row.ModelBaseValue is not null && !double.IsFinite(row.ModelBaseValue.Value)) row.ModelBaseValue = null; if (row.CalibrationResidual is not null && !double.IsFinite(row.CalibrationResidual.Value)) row.CalibrationResidual = null; row.Status = IcsCalculationStatus.Partial; row.Note += $" NDSR unavailable: {error.Message}"; row.BusinessIssues.Add(IcsBusinessDiagnostics.Failure(error, "NDSR", row.ItemId, "NDSR_UNAVAILABLE:")); }
}
