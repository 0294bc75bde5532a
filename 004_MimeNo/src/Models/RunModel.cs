/*
 * RunModel holds every input for one run: valuation settings, regime switches, curves, assets,
 * liabilities and one block of tables per regime, each defaulting to an empty collection or a new
 * settings object. The engine derives working views from it with MemberwiseClone. Each view shares
 * every reference-typed property with the source run, except the ones the view method replaces.
 * IcsReferenceView swaps the liability-side and ICS scope tables for new empty ones and switches
 * all regime calculations off. OtherRegimesView copies the regime switches before clearing the
 * Solvency II flag. The JsonIgnore properties carry per-scenario engine state that is never
 * serialized with the run.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>
/// Fit-for-purpose configuration surface. It lets the demo mimic the broad SCANR/EUI/S&amp;P idea:
/// analysts can tweak scenarios, curve bumps and liability cashflows, and the app recomputes
/// liquidity/duration metrics without needing a production vendor ontology.
/// </summary>
public sealed class RunModel
{
    public string RunName { get => field; set; } = "New run";
    public string DemoInputBasis { get => field; set; } = string.Empty;
    public bool IsDemoInput { get => field; set; }
    /// <summary>
    /// DateTime.Today is read when the object is constructed, so a new run takes the local date
    /// with a midnight time part. A deserialized run keeps this value only if its JSON has no
    /// ValuationDate.
    /// </summary>
    public DateTime ValuationDate { get => field; set; } = DateTime.Today;
    /// <summary>
    /// This setter stores the value exactly as given. Trimming and upper-casing happen only when
    /// the value is assigned through BaseCurrency below.
    /// </summary>
    public string ReportingCurrency { get => field; set; } = "GBP";
    [JsonIgnore]
    public string BaseCurrency
    {
        // BaseCurrency has no storage of its own and is excluded from JSON, so only
        // ReportingCurrency is written and read. Both names always return the same value.
        get => ReportingCurrency;
        // Null falls back to the "GBP" default before normalising. For example, " usd " is stored
        // as "USD" and null is stored as "GBP".
        set => ReportingCurrency = (value ?? "GBP").Trim().ToUpperInvariant();
    }
    /// <summary>
    /// Defaults to true, so a new run applies the volatility adjustment unless it is switched off.
    /// </summary>
    public bool UseVa { get => field; set => field = value; } = true;
    public Regime Regime { get => field; set => field = value; }
    public CapitalModelMode CapitalModelMode { get => field; set => field = value; }
    /// <summary>Regime solvency-ratio target (1.0 = 100%). Null when no target is supplied.</summary>
    public double? TargetSolvencyRatio { get => field; set => field = value; }
    /// <summary>
    /// Each settings object here is created fresh per RunModel instance. The clone-based views
    /// below still share these objects with their source run.
    /// </summary>
    public AlvirioInterestShockSettings AlvirioInterestShocks { get => field; set => field = value; } = new();
    public RegulatoryCalculationSettings RegulatoryCalculations { get => field; set => field = value; } = new();
    /// <summary>
    /// The three local ICS bases each get their own IcsLocalBasisSettings instance, so editing one
    /// jurisdiction's settings never changes another's on the same run.
    /// </summary>
    public IcsLocalBasisSettings JapanEsrSettings { get => field; set => field = value; } = new();
    public IcsLocalBasisSettings KoreaKicsSettings { get => field; set => field = value; } = new();
    public IcsLocalBasisSettings TaiwanIcsSettings { get => field; set => field = value; } = new();
    /// <summary>Which named ICS basis (global policy) these GAAP-derived inputs populate.</summary>
    internal string IcsBasisId { get => field; set => field = value; } = string.Empty;
    public IcsParameterSettings IcsParameters { get => field; set => field = value; } = new();
    /// <summary>Solvency II series whose curves serve as the IBS formula's valuation curves on a
    /// GAAP/local base. Null on a Solvency II base (the base curves are already the answer) and on
    /// the engine's internal reference views (which recurse into the reference calculation).</summary>
    internal IReadOnlyList<IcsCurvePoint>? IcsBasisInputCurves { get; set; }
    /// <summary>Spread shocks supplied on an ICS re-run; null applies none.</summary>
    [JsonIgnore]
    internal Dictionary<string, double>? ScenarioSpreadShocks { get; set; }
    /// <summary>Per-group MA changes (decimal) supplied on an ICS re-run; null keeps the attached MA.</summary>
    [JsonIgnore]
    internal Dictionary<string, double>? ScenarioMatchingAdjustmentChanges { get; set; }
    /// <summary>Base-anchored liabilities + the new-business re-draw, both constructed once per
    /// scenario cell and shared by reference across all regime calculations.</summary>
    [JsonIgnore]
    internal MimeNo.Engine.ScenarioLinkedUnitsAnchor? ScenarioLinkedUnits { get; set; }
    /// <summary>Base-cell fund holdings, cached once per scenario cell to skip the deterministic rebuild.</summary>
    [JsonIgnore]
    internal Dictionary<string, MimeNo.Engine.LiabilityProductModel.Holdings>? LinkedFundsAtBase { get; set; }

    /// <summary>Reference view for the ICS reference NAV: liabilities, other liabilities, derivatives,
    /// securities financing transactions and the ICS risk-charge, insurance-settings and real-estate
    /// scope inputs are emptied; assets, shocks and price-basis inputs are kept.</summary>
    internal RunModel IcsReferenceView()
    {
        // MemberwiseClone copies references, not contents. Assets, curves, the scenario shock
        // dictionaries and the ScenarioLinkedUnits and LinkedFundsAtBase caches are the same
        // objects in the view and in this run, unless a line below reassigns them.
        var v = (RunModel)this.MemberwiseClone();
        // New empty lists are assigned instead of calling Clear(). The cloned properties still
        // point at this run's lists, and clearing them would empty the source run as well.
        v.Liabilities = new List<LiabilityInput>();
        v.OtherLiabilities = new List<OtherLiabilityInput>();
        v.Derivatives = new List<DerivativeInput>();
        v.SecuritiesFinancingTransactions = new List<SecuritiesFinancingTransactionInput>();
        // These three ICS tables are replaced with new empty ObservableCollections to match their
        // property types. Other ICS tables, such as IcsCurves, IcsMarketBases and IcsLifeGroups,
        // stay shared with the source run.
        v.IcsRiskChargeInputs = new ObservableCollection<IcsRiskChargeInput>();
        v.IcsInsuranceSettings = new ObservableCollection<IcsInsuranceSettingsInput>();
        // Any liability-side collection added to RunModel later stays populated in this view
        // unless it is also blanked here.
        v.IcsRealEstateScope = new ObservableCollection<IcsRealEstateScopeInput>();
        // The reference view only feeds the attribution split, so every regime calculation is
        // switched off on it.
        v.RegulatoryCalculations = new RegulatoryCalculationSettings
        {
            SolvencyII = false, InsuranceCapitalStandard = false,
            BermudaSolvencyCapitalRequirement = false, NaicRiskBasedCapital = false,
            CanadaLicat = false, CanadaMct = false, ChinaCross = false, AustraliaLagic = false,
            JapanEsr = false, KoreaKics = false, TaiwanIcs = false, HongKongRbc = false,
            SingaporeRbc = false, SwissSst = false, SouthAfricaSam = false, SandPCapital = false,
        };
        // The returned view still holds the same ScenarioSpreadShocks,
        // ScenarioMatchingAdjustmentChanges and base-cell caches as this run. Writing into those
        // dictionaries through the view therefore changes the source run too.
        return v;
    }

    /// <summary>NAIC working view: a shallow copy of the run.</summary>
    internal RunModel NaicWorkingView() => (RunModel)this.MemberwiseClone();

    /// <summary>Shallow copy for like-for-like parallel evaluation of composition members.</summary>
    internal RunModel ShallowCopy() => (RunModel)this.MemberwiseClone();

    /// <summary>Copy of the run with the Solvency II calculation switched off; the other regime
    /// switches are kept.</summary>
    internal RunModel OtherRegimesView()
    {
        // Starts as a shallow clone like the other views, so every list and settings object is
        // shared with this run.
        var v = (RunModel)this.MemberwiseClone();
        // The flag is written on the result of Copy(), not on the RegulatoryCalculations object
        // that the clone shares with this run. A null setting falls back to a default-constructed
        // settings object first, so the view always has a non-null switch set.
        v.RegulatoryCalculations = (RegulatoryCalculations ?? new RegulatoryCalculationSettings()).Copy();
        // Only the Solvency II switch is cleared. Every other regime flag keeps the value copied
        // from this run.
        v.RegulatoryCalculations.SolvencyII = false;
        return v;
    }

    /// <summary>The standard duration key-rate buckets, from 1-3y up to 50+y.</summary>
    public static List<KeyRateBucketInput> DefaultKeyRateBuckets()
    {
        // The capacity of 10 matches the ten buckets added below.
        var list = new List<KeyRateBucketInput>(10);
        // A local helper that builds one bucket from a name and its lower and upper year bounds.
        static KeyRateBucketInput B(string name, double from, double to) =>
            new() { Name = name, FromYears = from, ToYears = to };
        // The buckets are contiguous: each bucket's ToYears equals the next bucket's FromYears,
        // covering 1 to 200 years with no gaps or overlaps.
        list.Add(B("1-3y", 1, 3));
        list.Add(B("3-5y", 3, 5));
        list.Add(B("5-7y", 5, 7));
        list.Add(B("7-10y", 7, 10));
        list.Add(B("10-15y", 10, 15));
        list.Add(B("15-20y", 15, 20));
        list.Add(B("20-30y", 20, 30));
        list.Add(B("30-40y", 30, 40));
        list.Add(B("40-50y", 40, 50));
        // The open-ended "50+y" bucket is given a finite upper bound of 200 years, so every bucket
        // has numeric limits on both sides.
        list.Add(B("50+y", 50, 200));
        // A new list is built on every call. Each run that takes the default gets its own bucket
        // objects, and editing one run's buckets leaves the others unchanged.
        return list;
    }

    public BermudaInsuranceSettingsInput BermudaInsuranceSettings { get => field; set => field = value; } = new();
    public List<BermudaLifeExposureInput> BermudaLifeExposures { get; set => field = value; } = new();
    public List<BermudaInsuranceShockInput> BermudaInsuranceShocks { get => field; set => field = value; } = new();
    public List<BermudaInsuranceCashflowInput> BermudaInsuranceCashflows { get => field; set => field = value; } = new();
    public List<BermudaVaExposureInput> BermudaVaExposures { get => field; set => field = value; } = new();
    public List<BermudaNonLifeExposureInput> BermudaNonLifeExposures { get => field; set => field = value; } = new();
    public List<BermudaNonLifeFactorInput> BermudaNonLifeFactors { get => field; set => field = value; } = new();
    public List<BermudaNonLifeCorrelationInput> BermudaNonLifeCorrelations { get => field; set => field = value; } = new();
    public List<BermudaCatastropheInput> BermudaCatastrophes { get => field; set => field = value; } = new();
    /// <summary>
    /// "Base" is the initial scenario name. It is stored as a plain string, so it must match the
    /// name of a scenario entry wherever it is looked up.
    /// </summary>
    public string ActiveScenario { get => field; set => field = value; } = "Base";
    /// <summary>
    /// The default matches the name of the first bucket from DefaultKeyRateBuckets. It refers to a
    /// bucket by name, not by position, so renaming or replacing buckets needs this value updated
    /// to match.
    /// </summary>
    public string ActiveKeyRateBucket { get => field; set => field = value; } = "1-3y";
    public MarketStressSettings MarketStressSettings { get => field; set => field = value; } = new();
    public List<VolatilityAdjustmentInput> VolatilityAdjustments { get => field; set => field = value; } = new();
    public List<TailoredMarketStressInput> TailoredMarketStresses { get => field; set => field = value; } = new();
    public List<TailoredMarketStressComponentInput> TailoredMarketStressComponents { get => field; set => field = value; } = new();
    /// <summary>
    /// Assets are kept in IcsReferenceView, while the four liability-side lists after this one are
    /// emptied there. That is what separates the asset side from the liability side in the
    /// reference NAV.
    /// </summary>
    public List<AssetInput> Assets { get => field; set => field = value; } = new();
    /// <summary>
    /// One of the collections IcsReferenceView replaces with an empty list. The other three are
    /// OtherLiabilities, Derivatives and SecuritiesFinancingTransactions.
    /// </summary>
    public List<LiabilityInput> Liabilities { get => field; set => field = value; } = new();
    public List<OtherLiabilityInput> OtherLiabilities { get => field; set => field = value; } = new();
    public List<DerivativeInput> Derivatives { get => field; set => field = value; } = new();
    public List<SecuritiesFinancingTransactionInput> SecuritiesFinancingTransactions { get => field; set => field = value; } = new();
    public List<SecuritisationPoolInput> SecuritisationPools { get => field; set => field = value; } = new();
    public List<SecuritisationTrancheInput> SecuritisationTranches { get => field; set => field = value; } = new();
    public List<SecuritisationDealInput> SecuritisationDeals { get => field; set => field = value; } = new();
    public List<FundInput> Funds { get => field; set => field = value; } = new();
    public List<FundHoldingInput> FundHoldings { get => field; set => field = value; } = new();
    public List<FundAllocationInput> FundAllocations { get => field; set => field = value; } = new();
    /// <summary>
    /// These curves are shared by reference with every clone-based view, including the reference
    /// view.
    /// </summary>
    public List<CurvePoint> Curves { get => field; set => field = value; } = new();
    public List<FxRateInput> FxRates { get => field; set => field = value; } = new();
    public List<SpreadParameter> SpreadParameters { get => field; set => field = value; } = new();
    public List<ScalarParameter> ScalarParameters { get => field; set => field = value; } = new();
    public List<OtherScrInput> OtherScrInputs { get => field; set => field = value; } = new();
    public List<UnderwritingStressInput> UnderwritingStressInputs { get => field; set => field = value; } = new();
    public List<CapitalModelInput> CapitalModelInputs { get => field; set => field = value; } = new();
    public List<ExplicitCashflowInput> Cashflows { get => field; set => field = value; } = new();
    /// <summary>
    /// Each new run receives its own ten-bucket list from DefaultKeyRateBuckets. Deserialized JSON
    /// containing KeyRateBuckets replaces it, and an explicitly empty array leaves no buckets at
    /// all.
    /// </summary>
    public List<KeyRateBucketInput> KeyRateBuckets { get => field; set => field = value; } = DefaultKeyRateBuckets();
    public List<InflationIndexPoint> InflationIndexData { get => field; set => field = value; } = new();
    public List<InflationCurvePoint> InflationCurves { get => field; set => field = value; } = new();
    public List<InflationSeasonalityInput> InflationSeasonality { get => field; set => field = value; } = new();
    public List<RatingMappingInput> RatingMappings { get => field; set => field = value; } = new();
    /// <summary>
    /// The ICS tables use ObservableCollection, unlike most of the list inputs above.
    /// IcsReferenceView recreates this collection, IcsRealEstateScope and IcsRiskChargeInputs as
    /// empty collections.
    /// </summary>
    public ObservableCollection<IcsInsuranceSettingsInput> IcsInsuranceSettings { get => field; set => field = value; } = new();
    public ObservableCollection<IcsLifeGroupInput> IcsLifeGroups { get => field; set => field = value; } = new();
    public ObservableCollection<IcsLifeProjectionInput> IcsLifeProjection { get => field; set => field = value; } = new();
    public ObservableCollection<IcsLifeScenarioInput> IcsLifeScenarios { get => field; set => field = value; } = new();
    public ObservableCollection<IcsNonLifeExposureInput> IcsNonLifeExposures { get => field; set => field = value; } = new();
    public ObservableCollection<IcsCatastropheInput> IcsCatastropheInputs { get => field; set => field = value; } = new();
    public ObservableCollection<IcsCatSafeguardInput> IcsCatSafeguards { get => field; set => field = value; } = new();
    public ObservableCollection<IcsInsuranceRecoveryInput> IcsInsuranceRecoveries { get => field; set => field = value; } = new();
    public ObservableCollection<IcsMarketBasisInput> IcsMarketBases { get => field; set => field = value; } = new();
    public ObservableCollection<IcsRealEstateScopeInput> IcsRealEstateScope { get => field; set => field = value; } = new();
    /// <summary>
    /// The ICS curve points are not emptied in IcsReferenceView, so the reference NAV is valued on
    /// the same ICS curves as the full run.
    /// </summary>
    public ObservableCollection<IcsCurvePoint> IcsCurves { get => field; set => field = value; } = new();
    public ObservableCollection<IcsLiabilityAssignmentInput> IcsLiabilityAssignments { get => field; set => field = value; } = new();
    public ObservableCollection<IcsAssetClassificationInput> IcsAssetClassifications { get => field; set => field = value; } = new();
    /// <summary>
    /// The risk-charge inputs are blanked in IcsReferenceView, so the reference calculation sees
    /// none of them.
    /// </summary>
    public ObservableCollection<IcsRiskChargeInput> IcsRiskChargeInputs { get => field; set => field = value; } = new();
    public ObservableCollection<IcsOperationalRiskInput> IcsOperationalRiskInputs { get => field; set => field = value; } = new();
    public ObservableCollection<IcsCapitalResourceInput> IcsCapitalResources { get => field; set => field = value; } = new();
    public ObservableCollection<IcsBalanceSheetInput> IcsBalanceSheetInputs { get => field; set => field = value; } = new();
    public ObservableCollection<IcsCurrencyStressInput> IcsCurrencyStresses { get => field; set => field = value; } = new();
    public ObservableCollection<IcsConcentrationExposureInput> IcsConcentrationExposures { get => field; set => field = value; } = new();
    public ObservableCollection<IcsConcentrationSettingsInput> IcsConcentrationSettings { get => field; set => field = value; } = new();
    /// <summary>
    /// Like every other collection here, the projection inputs are shared between a run and any
    /// view produced by NaicWorkingView, ShallowCopy, OtherRegimesView or IcsReferenceView.
    /// </summary>
    public List<ProjectionScenarioInput> ProjectionScenarios { get => field; set => field = value; } = new();
    public List<ProjectionCurveShockInput> ProjectionCurveShocks { get => field; set => field = value; } = new();
    public List<ProjectionYieldCurveInput> ProjectionYieldCurves { get => field; set => field = value; } = new();
    public List<ProjectionBratedorTargetInput> ProjectionBratedorTargets { get => field; set => field = value; } = new();
    public List<ProjectionSpreadShockInput> ProjectionSpreadShocks { get => field; set => field = value; } = new();
    public List<ProjectionEquityShockInput> ProjectionEquityShocks { get => field; set => field = value; } = new();
    public List<FxOverlayPolicyInput> FxOverlayPolicies { get => field; set => field = value; } = new();
    public List<FxOverlayAllocationInput> FxOverlayAllocations { get => field; set => field = value; } = new();
    public List<ProjectionFxPathInput> ProjectionFxPaths { get => field; set => field = value; } = new();
    // NAIC RBC input control surface. Keeping these on the run makes the workbook assumptions auditable
    // and lets the app mirror the spreadsheet's line-item build without depending on hidden code.
    public NaicRbcSettingsInput NaicRbcSettings { get => field; set => field = value; } = new();
    /// <summary>
    /// NaicLineItems is a single object rather than a collection. A NaicWorkingView clone shares
    /// this same instance, so edits made through the view land on the source run.
    /// </summary>
    public NaicLineItemInputs NaicLineItems { get => field; set => field = value; } = new();
    public ObservableCollection<NaicFactorPackInput> NaicFactorPacks { get => field; set => field = value; } = new();
    public ObservableCollection<NaicFactorPackChangeInput> NaicFactorPackChanges { get => field; set => field = value; } = new();
    public ObservableCollection<NaicAssetClassificationInput> NaicAssetClassifications { get => field; set => field = value; } = new();
    public ObservableCollection<NaicAssetFactorInput> NaicAssetFactors { get => field; set => field = value; } = new();
    public ObservableCollection<NaicScheduleControlInput> NaicScheduleControls { get => field; set => field = value; } = new();
    public ObservableCollection<NaicMortgageExposureInput> NaicMortgageExposures { get => field; set => field = value; } = new();
    public ObservableCollection<NaicRealEstateExposureInput> NaicRealEstateExposures { get => field; set => field = value; } = new();
    public ObservableCollection<NaicOtherAssetExposureInput> NaicOtherAssetExposures { get => field; set => field = value; } = new();
    public ObservableCollection<NaicAffiliateExposureInput> NaicAffiliateExposures { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHedgeCreditInput> NaicHedgeCredits { get => field; set => field = value; } = new();
    public ObservableCollection<NaicFormulaFactorInput> NaicFormulaFactors { get => field; set => field = value; } = new();
    public ObservableCollection<NaicFormulaLineInput> NaicFormulaLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicAssetTaxEffectInput> NaicAssetTaxEffects { get => field; set => field = value; } = new();
    public ObservableCollection<NaicComponentControlInput> NaicComponentControls { get => field; set => field = value; } = new();
    public ObservableCollection<NaicCapitalLineInput> NaicCapitalLines { get => field; set => field = value; } = new();
    /// <summary>
    /// The whole-formula and capital-control inputs are single objects, created fresh for each new
    /// run.
    /// </summary>
    public NaicWholeFormulaInput NaicWholeFormula { get => field; set => field = value; } = new();
    public NaicCapitalControlInput NaicCapitalControl { get => field; set => field = value; } = new();
    public ObservableCollection<NaicStatutoryBalanceSheetLineInput> NaicStatutoryBalanceSheetLines { get => field; set => field = value; } = new();
    public NaicStatutoryBalanceSheetControlInput NaicStatutoryBalanceSheetControl { get => field; set => field = value; } = new();
    // NAIC P&C and Health workbooks. Their line/factor tables are populated from NAIC reference
    // extracts; every relationship remains on the control surface.
    public ObservableCollection<NaicPcFactorInput> NaicPcFactors { get => field; set => field = value; } = new();
    /// <summary>
    /// The P&amp;C tables here parallel the Health tables further down. Each line family has
    /// factor, component, control and capital inputs plus one formula object and one
    /// capital-control object.
    /// </summary>
    public ObservableCollection<NaicPcUnderwritingLineInput> NaicPcUnderwritingLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcComponentLineInput> NaicPcComponentLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcComponentControlInput> NaicPcComponentControls { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcCapitalLineInput> NaicPcCapitalLines { get => field; set => field = value; } = new();
    public NaicPcFormulaInput NaicPcFormula { get => field; set => field = value; } = new();
    public NaicPcCapitalControlInput NaicPcCapitalControl { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthFactorInput> NaicHealthFactors { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthComponentLineInput> NaicHealthComponentLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthComponentControlInput> NaicHealthComponentControls { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthCapitalLineInput> NaicHealthCapitalLines { get => field; set => field = value; } = new();
    public NaicHealthFormulaInput NaicHealthFormula { get => field; set => field = value; } = new();
    public NaicHealthCapitalControlInput NaicHealthCapitalControl { get => field; set => field = value; } = new();
    /// <summary>
    /// The NAIC projection tables for life, P&amp;C and Health follow. None of them is emptied by
    /// any of the view methods.
    /// </summary>
    public ObservableCollection<NaicProjectionComponentInput> NaicProjectionComponents { get => field; set => field = value; } = new();
    public ObservableCollection<NaicProjectionCapitalInput> NaicProjectionCapital { get => field; set => field = value; } = new();
    public ObservableCollection<NaicProjectionStatutoryLineInput> NaicProjectionStatutoryLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicProjectionStatutoryControlInput> NaicProjectionStatutoryControls { get => field; set => field = value; } = new();
    public ObservableCollection<NaicLifeProjectionCapitalLineInput> NaicLifeProjectionCapitalLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcProjectionComponentInput> NaicPcProjectionComponents { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcProjectionCapitalInput> NaicPcProjectionCapital { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcProjectionCapitalLineInput> NaicPcProjectionCapitalLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicPcProjectionFormulaInput> NaicPcProjectionFormula { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthProjectionComponentInput> NaicHealthProjectionComponents { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthProjectionCapitalInput> NaicHealthProjectionCapital { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthProjectionCapitalLineInput> NaicHealthProjectionCapitalLines { get => field; set => field = value; } = new();
    public ObservableCollection<NaicHealthProjectionFormulaInput> NaicHealthProjectionFormula { get => field; set => field = value; } = new();
    /// <summary>The hashes of the run's ledger inputs and assumptions that a NAIC methodology candidate
    /// must have been calculated on (empty when none is recorded).</summary>
    public string LedgerInputHash { get => field; set => field = value ?? string.Empty; } = string.Empty;
    /// <summary>
    /// The setter turns null into an empty string, so both hashes are never null. This also applies
    /// when JSON supplies a null value, which is read back as "".
    /// </summary>
    public string AssumptionHash { get => field; set => field = value ?? string.Empty; } = string.Empty;
    // Canada LICAT/MCT, China C-ROSS, Australia LAGIC, Hong Kong / Singapore RBC, Switzerland SST,
    // South Africa SAM and S&P scopes.
    public LicatInputs Licat { get => field; set => field = value; } = new();
    /// <summary>
    /// Each regime input block is its own object, created empty for a new run. The clone-based
    /// views share it with the source run rather than copying it.
    /// </summary>
    public MctInputs Mct { get => field; set => field = value; } = new();
    public CrossInputs Cross { get => field; set => field = value; } = new();
    public LagicInputs Lagic { get => field; set => field = value; } = new();
    public HkRbcInputs HkRbc { get => field; set => field = value; } = new();
    public SgRbcInputs SgRbc { get => field; set => field = value; } = new();
    public SstInputs Sst { get => field; set => field = value; } = new();
    public SamInputs Sam { get => field; set => field = value; } = new();
    public SandPInputs SandP { get => field; set => field = value; } = new();
    /// <summary>
    /// Curve-build inputs sit alongside the raw Curves list and are shared the same way by every
    /// clone-based view.
    /// </summary>
    public CurveBuildInputs CurveBuild { get => field; set => field = value; } = new();
    /// <summary>
    /// These are the run's standing MA settings. Per-group changes supplied on an ICS re-run arrive
    /// separately in ScenarioMatchingAdjustmentChanges.
    /// </summary>
    public MatchingAdjustmentSettings MatchingAdjustment { get => field; set => field = value; } = new();
    public BermudaBscrSettingsInput BermudaBscrSettings { get => field; set => field = value; } = new();
    /// <summary>
    /// The Bermuda curve points and the general regime curve points are separate collections from
    /// both Curves and IcsCurves.
    /// </summary>
    public ObservableCollection<BermudaCurvePoint> BermudaCurves { get => field; set => field = value; } = new();
    public ObservableCollection<RegimeCurvePoint> RegimeCurves { get => field; set => field = value; } = new();
    /// <summary>
    /// The Bermuda item overrides are also shared by reference with every clone-based view of this
    /// run.
    /// </summary>
    public ObservableCollection<BermudaItemOverrideInput> BermudaItemOverrides { get => field; set => field = value; } = new();
}
