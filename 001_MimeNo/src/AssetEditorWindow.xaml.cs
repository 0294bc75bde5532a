/*
 * Runs a modal editor for one asset that works on a cloned Draft, so the object passed in is only
 * read through that clone. Draft_PropertyChanged is the central hub: each Draft edit can apply
 * asset-class or subtype defaults, keep maturity date and years in step, raise change
 * notifications for the dependent bindable properties, and end by re-running ValidateDraft. Rating
 * rows are wired separately so that agency or rating edits also refresh the derived credit quality
 * and the cached ICS preview. The pricing buttons value a clone of the Draft in a one-asset
 * RunModel built from the calculation context, then write back only the solved spread and
 * analytics. Save commits pending grid edits, reconciles prices, validates once more, and sets
 * DialogResult only when no validation message is left.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Engine.Ics;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo;

public partial class AssetEditorWindow : Window, INotifyPropertyChanged
{
	/// <summary>
	/// Separators accepted between entries in the free-text holiday and business-date lists that
	/// AppendCalendarDate parses, so both "a, b" and "a; b" split into two entries.
	/// </summary>
	private static readonly char[] SplitCharacters = [',', ';'];

    /// <summary>
    /// Holds the valuation date exactly as passed, time of day included, and is handed only to
    /// FixedIncomeQuoteEngine.ReconcileInPlace; _valuationDate below is the same date truncated to
    /// midnight and drives every other date calculation in the window.
    /// </summary>
    private readonly DateTime _fixedIncomeQuoteValuationDate;
	/// <summary>
	/// Fixed at construction; decides whether ApplyCopy_Click mints a fresh id and a "Copy of"
	/// name, and whether BuildPricingRun also picks up explicit cashflows stored under the original
	/// id.
	/// </summary>
	private readonly bool _isNew;
	/// <summary>
	/// Id the asset had when the editor opened, captured before any copy or edit; lookups against
	/// other assets (ICS conflicts, CDR reuse, validation context) exclude this id, and it is the
	/// key for finding the asset's ICS classification in the run context.
	/// </summary>
	private readonly string _originalId;
	private bool _isValid;
	private readonly string _baseCurrency;
	/// <summary>
	/// Minimal run holding only the reporting currency and FX rates, enough for FxConverter.TryRate
	/// and the validation context to resolve a currency path without a full run.
	/// </summary>
	private readonly MimeNo.Models.RunModel _fxRun;
	/// <summary>
	/// Valuation date truncated to midnight; maturity years, default maturity and option dates, and
	/// the pricing run's valuation date are all measured from it.
	/// </summary>
	private readonly DateTime _valuationDate;
	/// <summary>
	/// Pools, tranches and funds are copied into new lists in the constructor, so later enumeration
	/// reads a fixed snapshot rather than re-running the caller's enumerables.
	/// </summary>
	private readonly List<SecuritisationPoolInput> _securitisationPools;
	private readonly List<SecuritisationTrancheInput> _securitisationTranches;
	/// <summary>
	/// Built as new RatingMappingInput objects field by field in the constructor, so derived-rating
	/// previews here work on the editor's own mapping objects, not the caller's.
	/// </summary>
	private readonly List<RatingMappingInput> _ratingMappings;
	private readonly List<FundInput> _funds;
	/// <summary>
	/// Full run the asset belongs to, or null; when null, BuildPricingRun falls back to the local
	/// lists and an empty curve set, so CalculateFixedIncomePreview then stops with its "No
	/// valuation curves" error.
	/// </summary>
	private readonly RunModel? _calculationContext;
	/// <summary>
	/// Set while this window itself writes MaturityDate or MaturityYears, so Draft_PropertyChanged
	/// does not answer that write by converting back the other way and bouncing between the two
	/// fields.
	/// </summary>
	private bool _syncingMaturity;
	private string _pricingRefreshStatus = string.Empty;
    private DateTime? _holidayDateToAdd;
    private DateTime? _businessDateToAdd;
	/// <summary>
	/// Ratings collection that currently has the collection handler; kept so WireIcsRatings and
	/// OnClosed detach from the collection that was actually wired, even after ApplyCopy_Click has
	/// replaced Draft.
	/// </summary>
	private ObservableCollection<AssetRatingInput>? _wiredRatings;
	/// <summary>
	/// Rows that currently carry IcsRating_PropertyChanged, tracked apart from the collection so
	/// that rows already removed from it can still be detached on the next rewire or on close.
	/// </summary>
	private readonly HashSet<AssetRatingInput> _wiredRatingRows = [];
	/// <summary>
	/// Only changes the preview text in IcsAssetRatingPreview; nothing in this window clears a
	/// supplied rating category.
	/// </summary>
	private bool _useAutomaticIcsRatingOnSave;
	/// <summary>
	/// Memoised result of IcsPreviewResolution shared by both preview getters;
	/// RefreshIcsRatingPreview is the only place that clears it, so every input the resolution
	/// depends on must lead to that call or the preview goes stale.
	/// </summary>
	private IcsRatingResolution? _icsPreviewCache;

	public IReadOnlyList<string> IcsRatingKindValues => IcsRatingKinds.All;
	/// <summary>
	/// Fixed prompt texts for the ICS confirmation checkboxes; no logic in this window reads them.
	/// </summary>
	public string IcsAgencyConfirmationText => "Confirm agency eligibility and supporting evidence under ICS L2-320, including at least seven years of public default statistics.";
	public string IcsUseConfirmationText => "Confirm this rating meets ICS L2-322–326 for the exact exposure and currency, with consistent agency use and no double-counted support.";
	public string IcsTransferConfirmationText => "Transfer an investment-grade issuer rating only to a senior claim on the same issuer in the appropriate currency (ICS L2-325).";
	/// <summary>
	/// True only when the run context holds a classification for the original id whose
	/// RatingCategory is 1 to 7; with no context the ?. chain yields null, and null == true is
	/// false, so the result is then false.
	/// </summary>
	public bool HasIcsRatingOverride => _calculationContext?.IcsAssetClassifications.Any(x =>
		x.AssetId.Equals(_originalId, StringComparison.OrdinalIgnoreCase)
		&& x.RatingCategory is >= 1 and <= 7) == true;
	public bool UseAutomaticIcsRatingOnSave
	{
		get => _useAutomaticIcsRatingOnSave;
		set
		{
			// The equality guard keeps a rebinding of the same value from discarding the cached
			// resolution and raising four notifications.
			if (_useAutomaticIcsRatingOnSave == value) return;
			_useAutomaticIcsRatingOnSave = value;
			RefreshIcsRatingPreview();
		}
	}

	/// <summary>
	/// Resolves ICS ratings for the Draft against the portfolio. The peer set drops both the
	/// original id and the current Draft id from ExistingAssets and then appends Draft once, so the
	/// edited asset is never counted twice when conflicting CDR mappings are looked for, even after
	/// its id has changed. Direct loans and mortgages pass a remaining maturity of 0; other assets
	/// get one computed from a throwaway RunModel that carries only the valuation date.
	/// </summary>
	private IcsRatingResolution IcsPreviewResolution()
	{
		if (_icsPreviewCache is not null) return _icsPreviewCache;
		// LastOrDefault: when several classifications share the id, the one latest in list order
		// decides the reinsurance flag, which is read from a trimmed, case-insensitive
		// CreditExposureClass.
		var legacyOverride = _calculationContext?.IcsAssetClassifications.LastOrDefault(x =>
			x.AssetId.Equals(_originalId, StringComparison.OrdinalIgnoreCase));
		var assets = ExistingAssets.Where(x =>
			!x.Id.Equals(_originalId, StringComparison.OrdinalIgnoreCase)
			&& !x.Id.Equals(Draft.Id, StringComparison.OrdinalIgnoreCase)).Append(Draft);
		// The assignment fills the cache and returns the same object, so later getters reuse it
		// until RefreshIcsRatingPreview clears it.
		return _icsPreviewCache = IcsCdrRatingMapper.Resolve(
			Draft,
                Draft.IsDirectLoanMortgage ? 0d : IcsCdrRatingMapper.RemainingMaturity(new RunModel { ValuationDate = _valuationDate }, Draft),
			string.Equals(legacyOverride?.CreditExposureClass?.Trim(), "Reinsurance", StringComparison.OrdinalIgnoreCase),
			conflictingMappings: IcsCdrRatingMapper.ConflictingMappingKeys(assets));
	}

	public string SelectedIcsRatingPreview
	{
		get
		{
			// Needs both a Draft and a selected row of the right type; a null grid or no selection
			// yields the prompt text rather than an error.
			if (Draft is null || RatingsGrid?.SelectedItem is not AssetRatingInput selected) return "Select an agency row to enter or review ICS data.";
			var result = IcsPreviewResolution();
			// Agency and rating are matched with ==, which is ordinal and case-sensitive, so the
			// row's texts must equal the resolver's exactly; any difference shows "No rated
			// assessment selected."
			var row = result.Assessments.FirstOrDefault(x => x.Agency == selected.Source && x.Rating == selected.Rating);
			return row is null
				? "No rated assessment selected."
                    : $"{row.Agency}/{row.Rating}: {row.MappedCategoryDisplay}; {row.Status}. {row.HistoryBand} {row.CdrBand} {row.Note}";
		}
	}

	public string IcsAssetRatingPreview
	{
		get
		{
			if (Draft is null) return string.Empty;
			var legacyOverride = _calculationContext?.IcsAssetClassifications.LastOrDefault(x =>
				x.AssetId.Equals(_originalId, StringComparison.OrdinalIgnoreCase));
			var result = IcsPreviewResolution();
			// Precedence of the prefix: an In Default classification wins outright; otherwise a
			// supplied category 1 to 7 stays in force unless automatic mapping is ticked;
			// otherwise the ticked flag adds the save notice. With RatingCategory 3 and the flag
			// off, the text starts "Supplied RC3 remains in force". The resolver's note always
			// follows.
			var prefix = legacyOverride?.InDefault == true
				? "In Default treatment takes precedence. "
				: legacyOverride?.RatingCategory is >= 1 and <= 7 && !UseAutomaticIcsRatingOnSave
					? $"Supplied RC{legacyOverride.RatingCategory} remains in force; the automatic mapping below is for information only. "
					: UseAutomaticIcsRatingOnSave ? "Supplied RC will be cleared only when this asset is saved. " : string.Empty;
			return prefix + result.Note;
		}
	}

	private void RefreshIcsRatingPreview()
	{
		// The cache is cleared before notifying so the getters that bindings call next recompute
		// from current Draft data.
		_icsPreviewCache = null;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedIcsRatingPreview)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IcsAssetRatingPreview)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasIcsRatingOverride)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseAutomaticIcsRatingOnSave)));
	}
	/// <summary>
	/// Detaches the collection handler and every tracked row handler, then subscribes to the
	/// current Draft.Ratings and each of its rows. It runs on every collection change, so each
	/// surviving row ends with exactly one handler; without the detach step, rows present across a
	/// change would collect duplicate handlers and refresh several times per edit.
	/// </summary>
	private void WireIcsRatings()
	{
		if (_wiredRatings is not null) _wiredRatings.CollectionChanged -= IcsRatings_CollectionChanged;
		foreach (var row in _wiredRatingRows) row.PropertyChanged -= IcsRating_PropertyChanged;
		_wiredRatingRows.Clear();
		_wiredRatings = Draft.Ratings;
		_wiredRatings.CollectionChanged += IcsRatings_CollectionChanged;
		foreach (var row in _wiredRatings)
		{
			row.PropertyChanged += IcsRating_PropertyChanged;
			_wiredRatingRows.Add(row);
		}
	}
	/// <summary>
	/// Rewires the whole collection instead of reading e.NewItems/e.OldItems, which also covers a
	/// Reset that carries no item lists.
	/// </summary>
	private void IcsRatings_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		WireIcsRatings();
		RefreshIcsRatingPreview();
	}
	private void IcsRating_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Source and Rating feed the derived credit quality, so that is recomputed first; every
		// other row property, such as the ICS fields, only needs the ICS preview and validation
		// below.
		if (e.PropertyName is nameof(AssetRatingInput.Source) or nameof(AssetRatingInput.Rating))
			RefreshDerivedRatingPreview();
		RefreshIcsRatingPreview();
		ValidateDraft();
	}
	private void IcsRating_SelectionChanged(object? sender, SelectionChangedEventArgs e) => RefreshIcsRatingPreview();
	private void ClearIcsRatingDetails_Click(object sender, RoutedEventArgs e)
	{
		// The preview and validation refresh even when no row is selected, which then just
		// recomputes unchanged state.
		if (RatingsGrid.SelectedItem is AssetRatingInput row) row.ClearIcsDetails();
		RefreshIcsRatingPreview(); ValidateDraft();
	}
	/// <summary>
	/// Copies CDR evidence into the selected row from another asset's rating that shares its
	/// mapping key. Only rows with IcsUseCdrMapping on assets other than the original id are
	/// candidates, and all of them must agree on dataset key, evidence source and eligibility
	/// confirmation. If two matches share a dataset key but only one is confirmed eligible, there
	/// are two distinct tuples, the message is shown and the target is left unchanged.
	/// </summary>
	private void ReuseIcsCdr_Click(object sender, RoutedEventArgs e)
	{
		if (RatingsGrid.SelectedItem is not AssetRatingInput target) return;
		var matches = ExistingAssets.Where(a => !a.Id.Equals(_originalId, StringComparison.OrdinalIgnoreCase))
			.SelectMany(a => a.Ratings)
			.Where(r => r.IcsUseCdrMapping && IcsCdrRatingMapper.MappingKey(r).Equals(IcsCdrRatingMapper.MappingKey(target), StringComparison.OrdinalIgnoreCase))
			.ToList();
		if (matches.Count == 0 || matches.Select(r => (IcsCdrRatingMapper.DatasetKey(r), r.IcsEvidenceSource, r.IcsAgencyEligibilityConfirmed)).Distinct().Count() != 1)
		{
			MessageBox.Show(this, "No single consistent dataset matches this agency, grade and rating scale. Select the rating kind first, or enter the source data explicitly.",
				"Reuse CDR data", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		// Because every match agrees on the compared tuple, the first match is taken as the source
		// of the copied values.
		var source = matches[0];
		target.IcsUseCdrMapping = true;
		target.IcsAverageThreeYearCdr = source.IcsAverageThreeYearCdr;
		target.IcsPublishedHistoryYears = source.IcsPublishedHistoryYears;
		target.IcsAgencyEligibilityConfirmed = source.IcsAgencyEligibilityConfirmed;
		target.IcsEvidenceSource = source.IcsEvidenceSource;
		// The use and investment-grade transfer confirmations are not carried over, so they must
		// be ticked again for this asset after reuse.
		target.IcsRatingUseConfirmed = false;
		target.IcsInvestmentGradeTransferConfirmed = false;
		RefreshIcsRatingPreview();
	}
	/// <summary>
	/// Detaches every handler this window added, so later changes to the Draft or its rating rows,
	/// which can outlive the window, no longer call back into a closed editor.
	/// </summary>
	protected override void OnClosed(EventArgs e)
	{
		if (_wiredRatings is not null) _wiredRatings.CollectionChanged -= IcsRatings_CollectionChanged;
		foreach (var row in _wiredRatingRows) row.PropertyChanged -= IcsRating_PropertyChanged;
		Draft.PropertyChanged -= Draft_PropertyChanged;
		base.OnClosed(e);
	}
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// Working copy that all bindings edit; ApplyCopy_Click replaces it wholesale, so code here
	/// reads Draft afresh each time instead of holding on to an earlier instance.
	/// </summary>
	public AssetInput Draft { get; private set; }
	/// <summary>
	/// Snapshot of the caller's assets taken in the constructor; used for ICS peer lookups, CDR
	/// reuse, copy sources and the validation context, where the original id is excluded as needed.
	/// </summary>
	public ObservableCollection<AssetInput> ExistingAssets { get; }
	/// <summary>
	/// Refilled in place by RefreshTreatmentChoices whenever the asset class changes.
	/// </summary>
	public ObservableCollection<string> AvailableSpreadTreatments { get; } = [];
	/// <summary>
	/// Cleared and rebuilt by each ValidateDraft call; IsValid is true exactly when it ends up
	/// empty.
	/// </summary>
	public ObservableCollection<string> ValidationMessages { get; } = [];
	public IReadOnlyList<string> AssetCategories => InputCatalog.AssetCategories;
	public IReadOnlyList<string> AssetCicCodes => InputCatalog.AssetCicCodes;
	public IReadOnlyList<string> ConcentrationTreatments => InputCatalog.ConcentrationTreatments;
	public string CicDescription => Draft.CicDescription;
	public bool CanUseLongTermEquity => AssetRegulatoryCatalog.IsLongTermEquityCandidate(Draft);
	public IReadOnlyList<string> AlvirioEquityTypeChoices => AlvirioEquityTypes.Choices;
	public IReadOnlyList<string> Currencies => InputCatalog.Currencies;
        public IReadOnlyList<string> IssuerCountries => Countries.Names;
        public IReadOnlyList<int> Frequencies => InputCatalog.Frequencies;
	public IReadOnlyList<string> ValuationCashflowSources => InputCatalog.ValuationCashflowSources;
	public IReadOnlyList<string> PriceQuoteBases => InputCatalog.PriceQuoteBases;
	public IReadOnlyList<string> DayCountConventions => InputCatalog.DayCountConventions;
	public IReadOnlyList<string> FinancialCentres => InputCatalog.FinancialCentres;
	public IReadOnlyList<string> BusinessDayConventions => InputCatalog.BusinessDayConventions;
	public IReadOnlyList<string> ExCouponConventions => InputCatalog.ExCouponConventions;
	public IReadOnlyList<string> InflationIndexTypes => InputCatalog.InflationIndexTypes;
	public IReadOnlyList<int> IndexationLags => InputCatalog.IndexationLags;
	public IReadOnlyList<string> GiltRoundingModes => InputCatalog.GiltRoundingModes;
	public bool IsInflationLinkedGilt => string.Equals(Draft.AssetClass, "Inflation-linked gilt", StringComparison.OrdinalIgnoreCase);
	public bool IsNominalGilt => string.Equals(Draft.AssetClass, "Nominal gilt", StringComparison.OrdinalIgnoreCase);
	public bool IsUsTreasury => string.Equals(Draft.AssetClass, "US Treasury", StringComparison.OrdinalIgnoreCase);
	public bool IsUsTips => string.Equals(Draft.AssetClass, "US TIPS", StringComparison.OrdinalIgnoreCase);
	public bool IsNominalGovernmentBond => IsNominalGilt || IsUsTreasury;
	public bool IsInflationLinkedGovernmentBond => IsInflationLinkedGilt || IsUsTips;
	public string BaseCurrency => _baseCurrency;
	/// <summary>
	/// Returns 0.0 when FxConverter.TryRate finds no path; FxPreviewText reads any rate that is not
	/// positive as a missing path.
	/// </summary>
	public double CurrentFxRate => FxConverter.TryRate(_fxRun, Draft.Currency, _baseCurrency, out var rate) ? rate : 0.0;
	/// <summary>
	/// Currency equality ignores case, so "usd" against base "USD" shows the base-currency text
	/// without a rate lookup; otherwise a found rate of 1.2345678 prints as 1.234568 with N6
	/// formatting, using the current culture's separators.
	/// </summary>
	public string FxPreviewText => string.Equals(Draft.Currency, _baseCurrency, StringComparison.OrdinalIgnoreCase)
		? $"Base currency {_baseCurrency}; FX = 1.000000"
		: CurrentFxRate > 0.0 ? $"1 {Draft.Currency} = {CurrentFxRate:N6} {_baseCurrency}" : $"Missing FX path {Draft.Currency} → {_baseCurrency}";
	public IReadOnlyList<int> CqsValues => InputCatalog.CqsValues;
	public IReadOnlyList<string> RatingValues => InputCatalog.RatingValues;
	/// <summary>
	/// An Alternative / ILS asset counts as fixed income only while it is catastrophe-linked, so
	/// the value can flip with the subtype; that is why ApplyAlternativeSubtypeDefaults raises
	/// IsFixedIncome again.
	/// </summary>
	public bool IsFixedIncome => InputCatalog.IsFixedIncomeAsset(Draft.AssetClass)
		|| AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(Draft);
	public bool IsSecuritisation => Draft.IsSecuritisation;
	public bool IsFund => Draft.IsFund;
	public bool IsPropertyOrFund => Draft.IsFund || Draft.AssetClass.Equals("Property", StringComparison.OrdinalIgnoreCase);
	public bool IsDirectLoanMortgage => Draft.IsDirectLoanMortgage;
	public bool IsStructuredOptionalFixedIncome => Draft.IsStructuredOptionalFixedIncome;
	public bool IsAlternativeIls => Draft.IsAlternativeIls;
	public IReadOnlyList<string> LoanSubTypes => InputCatalog.DirectLoanMortgageSubTypes;
	public IReadOnlyList<string> LoanCicCodes => InputCatalog.DirectLoanMortgageCicCodes;
	public IReadOnlyList<string> LoanRepaymentTypes => InputCatalog.DirectLoanMortgageRepaymentTypes;
	public IReadOnlyList<string> LoanCollateralTypes => InputCatalog.DirectLoanMortgageCollateralTypes;
	public IReadOnlyList<string> LoanSeniorities => DirectLoanMortgageCatalog.Seniorities;
	public IReadOnlyList<string> LoanRecourseTypes => DirectLoanMortgageCatalog.RecourseTypes;
	public IReadOnlyList<string> PropertyTypes => RealEstateCatalog.PropertyTypes;
	public IReadOnlyList<string> PropertyUses => RealEstateCatalog.PropertyUses;
	public IReadOnlyList<string> MortgageBorrowers => RealEstateCatalog.MortgageBorrowers;
	public IReadOnlyList<string> MortgageOccupancies => RealEstateCatalog.MortgageOccupancies;
	public IReadOnlyList<string> MortgageInsurances => RealEstateCatalog.MortgageInsurances;
	public IReadOnlyList<string> SecuritisationGuarantees => RealEstateCatalog.SecuritisationGuarantees;
	public IReadOnlyList<string> IssuerTypes => global::MimeNo.Models.IssuerTypes.Values;
	public string LoanCicDescription => DirectLoanMortgageCatalog.CicDescription(Draft.LoanCicCode);
	public IReadOnlyList<string> StructuredSubTypes => InputCatalog.StructuredOptionalFixedIncomeSubTypes;
	public IReadOnlyList<string> StructuredCicCodes => InputCatalog.StructuredOptionalFixedIncomeCicCodes;
	public IReadOnlyList<string> StructuredOptionTypes => InputCatalog.StructuredOptionalFixedIncomeOptionTypes;
	public IReadOnlyList<string> StructuredSeniorityTypes => InputCatalog.StructuredOptionalFixedIncomeSeniorityTypes;
	public IReadOnlyList<string> StructuredUnderlyingRiskTypes => InputCatalog.StructuredOptionalFixedIncomeUnderlyingRiskTypes;
	public string StructuredCicDescription => StructuredOptionalFixedIncomeCatalog.CicDescription(Draft.StructuredCicCode);
	public IReadOnlyList<string> AlternativeSubTypes => InputCatalog.AlternativeInvestmentSubTypes;
	public IReadOnlyList<string> AlternativeCicCodes => InputCatalog.AlternativeInvestmentCicCodes;
	public IReadOnlyList<string> AlternativeWrapperTypes => InputCatalog.AlternativeInvestmentWrapperTypes;
	public IReadOnlyList<string> AlternativeLiquidityTiers => InputCatalog.AlternativeInvestmentLiquidityTiers;
	public IReadOnlyList<string> AlternativeTriggerTypes => InputCatalog.AlternativeInvestmentTriggerTypes;
	public IReadOnlyList<string> AlternativePerils => InputCatalog.AlternativeInvestmentPerils;
	public IReadOnlyList<string> AlternativeCatastropheModules => InputCatalog.AlternativeInvestmentCatastropheModules;
	public string AlternativeCicDescription => AlternativeInvestmentCatalog.CicDescription(Draft.AlternativeCicCode);
	/// <summary>
	/// Switch arms are tried in order, so the guarded catastrophe-linked arm must stay above the
	/// plain "Alternative / ILS" arm or it would never be reached.
	/// </summary>
	public string AssetUsageGuide => Draft.AssetClass switch
	{
		"Fund / CIU" => "Use this wrapper for recognised funds, ETFs, hedge funds, private-equity funds and commodity funds. Define look-through holdings or prudent allocation buckets on the Funds / CIU tab.",
		"Alternative / ILS" when AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(Draft) => "Cat bonds and ILS use ordinary fixed-income valuation plus expected trigger loss. They retain interest/spread risk and also feed the selected underwriting catastrophe scenario.",
		"Alternative / ILS" => "Use this family only for direct or genuinely opaque alternative holdings. Transparent fund wrappers belong in Fund / CIU; futures, options, swaps and commodity contracts belong in Derivatives.",
		"Direct loan / mortgage" => "Use the dedicated amortisation, prepayment, default, recovery and collateral fields. Do not collapse direct mortgages into generic private credit when loan-level cashflows are available.",
		"Structured / optional fixed income" => "Use for bonds or notes with embedded redemption, conversion or reference-risk features. Standalone options and swaps belong in Derivatives.",
		_ => "Economic model family, reporting classification and regulatory treatment are separate. Select the family that drives cashflows, then complete the taxonomy and SCR fields."
	};
	/// <summary>
	/// Rebuilt on every read as a sorted list of fund ids; the Fund / CIU defaults take its first
	/// entry when FundId is blank.
	/// </summary>
	public IReadOnlyList<string> FundIds => _funds.Select(x => x.FundId).OrderBy(x => x).ToList();
	public string CreditQualityExplanation => Draft.AlvirioRatingSource + ": " + Draft.RatingDerivationRule;
	public IReadOnlyList<string> SecuritisationSubCategories => SecuritisationCatalog.SubCategories;
	/// <summary>
	/// Combines structure ids from pools and tranches, drops blanks, removes duplicates ignoring
	/// case, keeping the first spelling met, and sorts. Pools with "ABC" and tranches with "abc"
	/// and "" give the single entry "ABC".
	/// </summary>
	public IReadOnlyList<string> SecuritisationStructureIds => _securitisationPools.Select(x => x.StructureId)
		.Concat(_securitisationTranches.Select(x => x.StructureId)).Where(x => !string.IsNullOrWhiteSpace(x))
		.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList();
	/// <summary>
	/// Tranches of the selected structure sorted by Seniority ascending, so FirstOrDefault
	/// elsewhere picks the tranche with the lowest Seniority value.
	/// </summary>
	public IReadOnlyList<string> InvestedTrancheIds => _securitisationTranches
		.Where(x => x.StructureId.Equals(Draft.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase))
		.OrderBy(x => x.Seniority).Select(x => x.TrancheId).ToList();

	public string PricingRefreshStatus
	{
		get => _pricingRefreshStatus;
		// Private setter: only the pricing buttons write the status, and the guard skips
		// notification when the text is unchanged.
		private set
		{
			if (_pricingRefreshStatus == value) return;
			_pricingRefreshStatus = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PricingRefreshStatus)));
		}
	}

        public DateTime? HolidayDateToAdd
        {
                get => _holidayDateToAdd;
                set
                {
                        if (_holidayDateToAdd == value) return;
                        // Only the date part is stored, so the date appended to the calendar lists
                        // never carries a time of day.
                        _holidayDateToAdd = value?.Date;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HolidayDateToAdd)));
                }
        }

        public DateTime? BusinessDateToAdd
        {
                get => _businessDateToAdd;
                set
                {
                        if (_businessDateToAdd == value) return;
                        _businessDateToAdd = value?.Date;
                        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BusinessDateToAdd)));
                }
        }

	public bool IsValid
	{
		get => _isValid;
		// Written only by ValidateDraft; Save re-runs validation before reading it, so a stale
		// value cannot let an invalid Draft through.
		private set
		{
			if (_isValid == value) return;
			_isValid = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsValid)));
		}
	}

	/// <summary>
	/// Order matters here: InitializeComponent creates the named controls, the Draft clone and its
	/// maturity fields are settled before handlers are attached, and ExistingAssets must exist
	/// before validation runs. DataContext is set last, so bindings first read a fully prepared
	/// window; passing false to RefreshTreatmentChoices fills the list without applying class
	/// defaults, so opening an asset does not rewrite its stored fields.
	/// </summary>
	public AssetEditorWindow(
		AssetInput initial,
		IEnumerable<AssetInput> existingAssets,
		bool isNew,
		string baseCurrency,
		IEnumerable<FxRateInput> fxRates,
		DateTime valuationDate,
		IEnumerable<SecuritisationPoolInput>? securitisationPools = null,
		IEnumerable<SecuritisationTrancheInput>? securitisationTranches = null,
		IEnumerable<RatingMappingInput>? ratingMappings = null,
		IEnumerable<FundInput>? funds = null,
		RunModel? calculationContext = null)
	{
                _fixedIncomeQuoteValuationDate = valuationDate;
		InitializeComponent();
		_isNew = isNew;
		// A blank base currency falls back to GBP; otherwise it is trimmed and upper-cased, so "
		// usd " becomes "USD".
		_baseCurrency = string.IsNullOrWhiteSpace(baseCurrency) ? "GBP" : baseCurrency.Trim().ToUpperInvariant();
		_fxRun = new RunModel { ReportingCurrency = _baseCurrency, FxRates = [.. fxRates] };
		_originalId = initial.Id;
		_valuationDate = valuationDate.Date;
		_securitisationPools = [.. securitisationPools ?? []];
		_securitisationTranches = [.. securitisationTranches ?? []];
		_ratingMappings = ratingMappings?.Select(x => new RatingMappingInput { Source = x.Source, Rating = x.Rating, Cqs = x.Cqs, Note = x.Note, SuppliedRatingBand = x.SuppliedRatingBand }).ToList() ?? [];
		_funds = [.. funds ?? []];
		_calculationContext = calculationContext;
		Draft = InputCloner.CloneAsset(initial);
		// Normalises the stored CIC code to the asset's effective code once at open.
		Draft.CicCode = Draft.EffectiveCicCode;
		// Fills a missing date from legacy years first, then re-derives years from that date. With
		// only MaturityYears 5, 5 × 365.25 = 1826.25 rounds to 1826 days, and converting back
		// gives 1826 / 365.25 ≈ 4.9993 years.
		EnsureMaturityDateFromLegacyYears(Draft);
		SynchronizeMaturityYearsFromDate(Draft);
		// Core agency rows are added only for new fixed-income assets; an existing asset keeps its
		// own rating rows as stored.
		if (isNew && InputCatalog.IsFixedIncomeAsset(Draft.AssetClass)) EnsureCoreRatingRows();
		ExistingAssets = new ObservableCollection<AssetInput>(existingAssets);
		WireDraft();
		RefreshTreatmentChoices(preserveSelectionIfAvailable: false);
		RefreshDerivedRatingPreview();
		ValidateDraft();
		DataContext = this;
		Title = isNew ? "SCR Calculator — Add asset" : $"SCR Calculator — Edit asset — {initial.Name}";

	}

	private void WireDraft()
	{
		// Removing before adding makes the call repeatable, so the second call from
		// ApplyCopy_Click cannot leave a duplicate handler on the same Draft.
		Draft.PropertyChanged -= Draft_PropertyChanged;
		Draft.PropertyChanged += Draft_PropertyChanged;
		WireIcsRatings();
		RefreshIcsRatingPreview();
	}

        /// <summary>
        /// Every Draft property change passes through here and ends with a CreditQualityExplanation
        /// notification and a ValidateDraft call. Default-applying methods called from here write
        /// more Draft properties, which re-enter this handler, so one edit can trigger nested
        /// rounds of defaults and validation; changes made here must keep that recursion from
        /// cycling.
        /// </summary>
        private void Draft_PropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// Maturity changes alter the remaining maturity used by the ICS resolution; this runs even
		// during a sync write, so the preview also follows internally driven changes.
		if (e.PropertyName is nameof(AssetInput.MaturityDate) or nameof(AssetInput.MaturityYears)) RefreshIcsRatingPreview();
		// A changed date always recomputes years, and a cleared date resets years to 0. A changed
		// year count creates a date only when none exists yet, so once a date is set, typed years
		// do not move it and are overwritten by the next date change.
		if (!_syncingMaturity && e.PropertyName == nameof(AssetInput.MaturityDate))
			SynchronizeMaturityYearsFromDate(Draft, clearWhenMissing: true);
		else if (!_syncingMaturity && e.PropertyName == nameof(AssetInput.MaturityYears))
		{
			if (!Draft.MaturityDate.HasValue && IsFixedIncome)
				EnsureMaturityDateFromLegacyYears(Draft);
		}
		if (e.PropertyName == nameof(AssetInput.AssetClass))
		{
			RefreshTreatmentChoices(preserveSelectionIfAvailable: true);
			// An asset-class change resets the CIC code to the class default, discarding any code
			// chosen under the previous class.
			Draft.CicCode = AssetRegulatoryCatalog.DefaultCicCode(Draft);
			if (!AssetRegulatoryCatalog.IsLongTermEquityCandidate(Draft))
			{
				// An asset no longer eligible for long-term equity loses the treatment, and its
				// eligible fraction goes back to the full 1.0, so a later switch back starts from
				// the default.
				Draft.UseLongTermEquityTreatment = false;
				Draft.LongTermEquityEligibleFraction = 1.0;
			}
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInflationLinkedGilt)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNominalGilt)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUsTreasury)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUsTips)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNominalGovernmentBond)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInflationLinkedGovernmentBond)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSecuritisation)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFund)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPropertyOrFund)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirectLoanMortgage)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStructuredOptionalFixedIncome)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAlternativeIls)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoanCicDescription)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StructuredCicDescription)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlternativeCicDescription)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AssetUsageGuide)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CicDescription)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUseLongTermEquity)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FundIds)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFixedIncome)));
			// Moving into a fixed-income class guarantees the four core agency rows and a maturity
			// date when legacy years are positive.
			if (IsFixedIncome)
			{
				EnsureCoreRatingRows();
				EnsureMaturityDateFromLegacyYears(Draft);
			}
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SecuritisationStructureIds)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InvestedTrancheIds)));
		}
		if (e.PropertyName == nameof(AssetInput.SecuritisationStructureId))
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InvestedTrancheIds)));
			// A tranche id not belonging to the new structure is replaced by the first one in
			// seniority order, or by an empty string when the structure has no tranches; that
			// write re-enters this handler and also applies securitisation defaults.
			if (!InvestedTrancheIds.Contains(Draft.InvestedTrancheId, StringComparer.OrdinalIgnoreCase))
				Draft.InvestedTrancheId = InvestedTrancheIds.FirstOrDefault() ?? string.Empty;
			ApplySecuritisationDefaults();
		}
		else if (e.PropertyName == nameof(AssetInput.InvestedTrancheId)) ApplySecuritisationDefaults();
		else if (e.PropertyName == nameof(AssetInput.LoanSubtype)) ApplyLoanSubtypeDefaults();
		else if (e.PropertyName == nameof(AssetInput.LoanCicCode)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoanCicDescription)));
		else if (e.PropertyName == nameof(AssetInput.StructuredSubtype)) ApplyStructuredSubtypeDefaults();
		else if (e.PropertyName == nameof(AssetInput.StructuredCicCode)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StructuredCicDescription)));
		else if (e.PropertyName == nameof(AssetInput.AlternativeSubtype)) { ApplyAlternativeSubtypeDefaults(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUseLongTermEquity))); }
		else if (e.PropertyName == nameof(AssetInput.AlternativeCicCode)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlternativeCicDescription)));
		if (e.PropertyName is nameof(AssetInput.CicCode)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CicDescription)));
		if (e.PropertyName == nameof(AssetInput.Currency))
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFxRate)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxPreviewText)));
		}
		if (e.PropertyName == nameof(AssetInput.AssetClass) || e.PropertyName == nameof(AssetInput.AlternativeSubtype)) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AssetUsageGuide)));
		// Re-derives credit quality because the class change may have flipped IsFixedIncome; for
		// non-fixed-income classes the refresh returns early and previously derived values stay as
		// they were.
		if (e.PropertyName == nameof(AssetInput.AssetClass)) RefreshDerivedRatingPreview();
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreditQualityExplanation)));
		ValidateDraft();
	}

            /// <summary>
            /// Applies only with no date, positive years and a fixed-income model asset. Days =
            /// max(1, round(years × 365.25)), and Math.Round rounds halves to even: 10 years gives
            /// 3652.5, which becomes 3652 days; 0.001 years gives 0.365, which rounds to 0 and is
            /// lifted to 1 day.
            /// </summary>
            private void EnsureMaturityDateFromLegacyYears(AssetInput asset)
	{
		if (asset.MaturityDate is not null || asset.MaturityYears <= 0.0 || !SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset)) return;
		_syncingMaturity = true;
		try { asset.MaturityDate = _valuationDate.AddDays(Math.Max(1.0, Math.Round(asset.MaturityYears * 365.25))); }
		finally { _syncingMaturity = false; }
	}

	/// <summary>
	/// Years are clamped at 0, so a maturity already past the valuation date reads as 0 rather than
	/// negative; 30 days ahead gives 30 / 365.25 ≈ 0.0821 years. Non-fixed-income model assets are
	/// left untouched.
	/// </summary>
	private void SynchronizeMaturityYearsFromDate(AssetInput asset, bool clearWhenMissing = false)
	{
		if (!SolvencyCalculationEngine.IsFixedIncomeModelAsset(asset)) return;
		_syncingMaturity = true;
		try
		{
			if (asset.MaturityDate is DateTime maturityDate) asset.MaturityYears = Math.Max(0.0, (maturityDate.Date - _valuationDate).TotalDays / 365.25);
			else if (clearWhenMissing) asset.MaturityYears = 0.0;
		}
		finally { _syncingMaturity = false; }
	}

	private void EnsureCoreRatingRows()
	{
		// Each agency is checked ignoring case, so an existing "moody's" row counts as present;
		// only missing agencies are added, each with rating "NR".
		string[] sources = ["Moody's", "S&P", "Fitch", "DBRS"];
		foreach (var source in sources)
			if (!Draft.Ratings.Any(x => x.Source.Equals(source, StringComparison.OrdinalIgnoreCase)))
				Draft.Ratings.Add(new AssetRatingInput { Source = source, Rating = "NR" });
	}

	/// <summary>
	/// Replaces the offered spread treatments for the current class. With
	/// preserveSelectionIfAvailable true, as on a class change, it also keeps the treatment if
	/// still offered, else falls back to the first offered one or "No spread treatment" when none
	/// are, and then applies class defaults that overwrite fields such as currency and coupon
	/// frequency. With false, as at open and after a copy, only the list is refilled.
	/// </summary>
	private void RefreshTreatmentChoices(bool preserveSelectionIfAvailable)
	{
		var treatments = TreatmentsFor(Draft.AssetClass);
		AvailableSpreadTreatments.Clear();
		foreach (var treatment in treatments) AvailableSpreadTreatments.Add(treatment);

		if (preserveSelectionIfAvailable && !treatments.Contains(Draft.SpreadTreatment, StringComparer.OrdinalIgnoreCase))
			Draft.SpreadTreatment = treatments.FirstOrDefault() ?? "No spread treatment";

		if (preserveSelectionIfAvailable)
		{
			var assetClass = Draft.AssetClass ?? string.Empty;
			if (string.Equals(assetClass, "Nominal gilt", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(assetClass, "US Treasury", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(assetClass, "Inflation-linked gilt", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(assetClass, "US TIPS", StringComparison.OrdinalIgnoreCase))
			{
				// All four government-bond classes share automatic calendar and ex-coupon settings
				// before their class-specific defaults below.
				Draft.FinancialCentre = "Auto by currency";
				Draft.BusinessDayConvention = "Following";
				Draft.ExCouponConvention = "Auto by product";
			}
			if (string.Equals(assetClass, "Nominal gilt", StringComparison.OrdinalIgnoreCase))
			{
				Draft.Currency = "GBP";
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.SpreadTreatment = "Zero-rated sovereign/public-sector exposure";
				Draft.Cqs = 0;
				Draft.CouponFrequency = 2;
				Draft.IsFloating = false;
				Draft.FloatingMargin = 0;
				Draft.CouponRampUp = 0;
				Draft.AnnualPrepayment = 0;
				Draft.AnnualAmortisation = 0;
				Draft.ValuationCashflowSource = "Generated";
				// Derives a missing maturity date from positive legacy years using 365.25 days per
				// year, without the one-day minimum applied in EnsureMaturityDateFromLegacyYears.
				if (Draft.MaturityDate is null && Draft.MaturityYears > 0) Draft.MaturityDate = _valuationDate.AddDays(Math.Round(Draft.MaturityYears * 365.25));
			}
			else if (string.Equals(assetClass, "US Treasury", StringComparison.OrdinalIgnoreCase))
			{
				Draft.Currency = "USD";
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.SpreadTreatment = "Sovereign domestic-currency rated";
				Draft.Cqs = 0;
				Draft.CouponFrequency = 2;
				Draft.IsFloating = false;
				Draft.FloatingMargin = 0;
				Draft.CouponRampUp = 0;
				Draft.AnnualPrepayment = 0;
				Draft.AnnualAmortisation = 0;
				Draft.ValuationCashflowSource = "Generated";
				if (Draft.MaturityDate is null && Draft.MaturityYears > 0) Draft.MaturityDate = _valuationDate.AddDays(Math.Round(Draft.MaturityYears * 365.25));
			}
			else if (string.Equals(assetClass, "Inflation-linked gilt", StringComparison.OrdinalIgnoreCase))
			{
				Draft.Currency = "GBP";
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.SpreadTreatment = "Zero-rated sovereign/public-sector exposure";
				Draft.Cqs = 0;
				Draft.CouponFrequency = 2;
				Draft.IsFloating = false;
				Draft.AnnualPrepayment = 0;
				Draft.AnnualAmortisation = 0;
				// An index type already set is kept, with RPI filled in only when blank; a lag of
				// 3 or 8 months is kept and any other value becomes 3, so a lag of 6 is reset to
				// 3.
				Draft.InflationIndexType = string.IsNullOrWhiteSpace(Draft.InflationIndexType) ? "RPI" : Draft.InflationIndexType;
				Draft.IndexationLagMonths = Draft.IndexationLagMonths is 3 or 8 ? Draft.IndexationLagMonths : 3;
				Draft.IndexRatioRoundingDecimals = 5;
				Draft.CashflowRoundingDecimals = 6;
				Draft.CashflowRoundingMode = "Nearest";
				Draft.ValuationCashflowSource = "Generated";
			}
			else if (string.Equals(assetClass, "US TIPS", StringComparison.OrdinalIgnoreCase))
			{
				Draft.Currency = "USD";
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.SpreadTreatment = "Sovereign domestic-currency rated";
				Draft.Cqs = 0;
				Draft.CouponFrequency = 2;
				Draft.IsFloating = false;
				Draft.AnnualPrepayment = 0;
				Draft.AnnualAmortisation = 0;
				// Unlike the gilt branch, the TIPS branch always forces CPI-U and a 3-month lag,
				// whatever was entered before.
				Draft.InflationIndexType = "CPI-U";
				Draft.IndexationLagMonths = 3;
				Draft.IndexRatioRoundingDecimals = 5;
				Draft.CashflowRoundingDecimals = 6;
				Draft.CashflowRoundingMode = "Nearest";
				Draft.ValuationCashflowSource = "Generated";
			}
			else if (assetClass.Contains("Equity", StringComparison.OrdinalIgnoreCase)
				|| assetClass.Contains("Property", StringComparison.OrdinalIgnoreCase))
			{
				Draft.InterestRateSensitive = false;
				Draft.AutoCalibrateSpread = false;
				Draft.SpreadTreatment = "No spread treatment";
			}
			else if (assetClass.Contains("Securitisation", StringComparison.OrdinalIgnoreCase))
			{
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.ValuationCashflowSource = "Generated";
				// A blank structure or tranche is filled with the first available id; each write
				// re-enters Draft_PropertyChanged, which may itself pick a tranche and apply
				// defaults before the explicit ApplySecuritisationDefaults call.
				if (string.IsNullOrWhiteSpace(Draft.SecuritisationStructureId))
					Draft.SecuritisationStructureId = SecuritisationStructureIds.FirstOrDefault() ?? string.Empty;
				if (string.IsNullOrWhiteSpace(Draft.InvestedTrancheId))
					Draft.InvestedTrancheId = InvestedTrancheIds.FirstOrDefault() ?? string.Empty;
				ApplySecuritisationDefaults();
			}
			else if (string.Equals(assetClass, "Direct loan / mortgage", StringComparison.OrdinalIgnoreCase))
			{
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.ValuationCashflowSource = "Generated";
				// Each loan field is reset only when its value is not in the catalog list, checked
				// ignoring case; ApplyLoanSubtypeDefaults then overwrites the CIC code and
				// collateral type from the subtype anyway.
				if (!DirectLoanMortgageCatalog.SubTypes.Contains(Draft.LoanSubtype, StringComparer.OrdinalIgnoreCase))
					Draft.LoanSubtype = "Direct lending";
				if (!DirectLoanMortgageCatalog.CicCodes.Contains(Draft.LoanCicCode, StringComparer.OrdinalIgnoreCase))
					Draft.LoanCicCode = DirectLoanMortgageCatalog.DefaultCicCode(Draft.LoanSubtype);
				if (!DirectLoanMortgageCatalog.RepaymentTypes.Contains(Draft.LoanRepaymentType, StringComparer.OrdinalIgnoreCase))
					Draft.LoanRepaymentType = "Bullet";
				if (!DirectLoanMortgageCatalog.CollateralTypes.Contains(Draft.LoanCollateralType, StringComparer.OrdinalIgnoreCase))
					Draft.LoanCollateralType = DirectLoanMortgageCatalog.DefaultCollateralType(Draft.LoanSubtype);
				ApplyLoanSubtypeDefaults();
			}
			else if (string.Equals(assetClass, "Structured / optional fixed income", StringComparison.OrdinalIgnoreCase))
			{
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
				Draft.ValuationCashflowSource = "Generated";
				if (!StructuredOptionalFixedIncomeCatalog.SubTypes.Contains(Draft.StructuredSubtype, StringComparer.OrdinalIgnoreCase))
					Draft.StructuredSubtype = "Callable bond";
				if (!StructuredOptionalFixedIncomeCatalog.CicCodes.Contains(Draft.StructuredCicCode, StringComparer.OrdinalIgnoreCase))
					Draft.StructuredCicCode = StructuredOptionalFixedIncomeCatalog.DefaultCicCode(Draft.StructuredSubtype);
				if (!StructuredOptionalFixedIncomeCatalog.OptionTypes.Contains(Draft.StructuredOptionType, StringComparer.OrdinalIgnoreCase))
					Draft.StructuredOptionType = StructuredOptionalFixedIncomeCatalog.DefaultOptionType(Draft.StructuredSubtype);
				if (!StructuredOptionalFixedIncomeCatalog.SeniorityTypes.Contains(Draft.StructuredSeniority, StringComparer.OrdinalIgnoreCase))
					Draft.StructuredSeniority = "Senior unsecured";
				if (!StructuredOptionalFixedIncomeCatalog.UnderlyingRiskTypes.Contains(Draft.StructuredUnderlyingRiskType, StringComparer.OrdinalIgnoreCase))
					Draft.StructuredUnderlyingRiskType = StructuredOptionalFixedIncomeCatalog.DefaultUnderlyingRiskType(Draft.StructuredSubtype);
				ApplyStructuredSubtypeDefaults();
			}
			else if (string.Equals(assetClass, "Alternative / ILS", StringComparison.OrdinalIgnoreCase))
			{
				// InterestRateSensitive is not set in this branch; ApplyAlternativeSubtypeDefaults
				// decides it by whether the subtype is catastrophe-linked.
				if (!AlternativeInvestmentCatalog.SubTypes.Contains(Draft.AlternativeSubtype, StringComparer.OrdinalIgnoreCase))
					Draft.AlternativeSubtype = "Catastrophe bond / ILS";
				if (!AlternativeInvestmentCatalog.CicCodes.Contains(Draft.AlternativeCicCode, StringComparer.OrdinalIgnoreCase))
					Draft.AlternativeCicCode = AlternativeInvestmentCatalog.DefaultCicCode(Draft.AlternativeSubtype);
				if (!AlternativeInvestmentCatalog.WrapperTypes.Contains(Draft.AlternativeWrapperType, StringComparer.OrdinalIgnoreCase))
					Draft.AlternativeWrapperType = AlternativeInvestmentCatalog.DefaultWrapperType(Draft.AlternativeSubtype);
				ApplyAlternativeSubtypeDefaults();
			}
			else if (string.Equals(assetClass, "Fund / CIU", StringComparison.OrdinalIgnoreCase))
			{
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = false;
				Draft.SpreadTreatment = "No spread treatment";
				Draft.ValuationCashflowSource = "Generated";
				// A blank FundId takes the first id in sorted order, or stays empty when no funds
				// were passed in.
				if (string.IsNullOrWhiteSpace(Draft.FundId))
					Draft.FundId = FundIds.FirstOrDefault() ?? string.Empty;
			}
			else if (InputCatalog.IsFixedIncomeAsset(assetClass))
			{
				// Generic fixed-income fallback: only the rate and calibration flags are set; the
				// spread treatment already went through the list check above.
				Draft.InterestRateSensitive = true;
				Draft.AutoCalibrateSpread = true;
			}
		}
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AvailableSpreadTreatments)));
	}

	/// <summary>
	/// The CIC code and collateral type are always overwritten from the subtype, then each subtype
	/// branch sets repayment type and coupon frequency. Only some branches set IsFloating, so a
	/// subtype without that line keeps whatever floating flag the previous subtype left behind.
	/// </summary>
	private void ApplyLoanSubtypeDefaults()
	{
		if (!Draft.IsDirectLoanMortgage) return;
		Draft.LoanCicCode = DirectLoanMortgageCatalog.DefaultCicCode(Draft.LoanSubtype);
		Draft.LoanCollateralType = DirectLoanMortgageCatalog.DefaultCollateralType(Draft.LoanSubtype);
		if (string.Equals(Draft.LoanSubtype, "Residential mortgage", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Mortgage-style";
			Draft.CouponFrequency = 12;
		}
		else if (string.Equals(Draft.LoanSubtype, "Commercial mortgage / CRE loan", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 4;
		}
		else if (string.Equals(Draft.LoanSubtype, "Leveraged loan", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 4;
			Draft.IsFloating = true;
		}
		else if (string.Equals(Draft.LoanSubtype, "Direct lending", StringComparison.OrdinalIgnoreCase)
			|| Draft.LoanSubtype.Contains("collateral", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 4;
		}
		else if (string.Equals(Draft.LoanSubtype, "Policy loan", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 1;
		}
		else if (string.Equals(Draft.LoanSubtype, "Unsecured loan", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(Draft.LoanSubtype, "Other loan", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 4;
		}
		else if (string.Equals(Draft.LoanSubtype, "Mezzanine loan", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 4;
			Draft.IsFloating = false;
		}
		else if (string.Equals(Draft.LoanSubtype, "Venture debt", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Straight-line";
			Draft.CouponFrequency = 12;
		}
		else if (string.Equals(Draft.LoanSubtype, "Invoice finance / receivables", StringComparison.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 12;
			Draft.IsFloating = true;
		}
		else if (DirectLoanMortgageCatalog.SubTypes.Skip(9).Contains(Draft.LoanSubtype, StringComparer.OrdinalIgnoreCase))
		{
			Draft.LoanRepaymentType = "Bullet";
			Draft.CouponFrequency = 4;
			Draft.IsFloating = true;
		}
		var defaultSeniority = DirectLoanMortgageCatalog.DefaultSeniority(Draft.LoanSubtype);
		// The default recovery rate is applied only when the subtype has a default seniority and
		// LoanSeniority is still blank, so a user who picked a seniority keeps their recovery
		// rate; LoanSeniority itself is not written here.
		if (defaultSeniority.Length > 0 && Draft.LoanSeniority.Length == 0) Draft.LoanRecoveryRate = DirectLoanMortgageCatalog.DefaultRecoveryRate(defaultSeniority);
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoanCicDescription)));
	}

	/// <summary>
	/// The CIC code, option type and underlying risk type are always reset from the subtype, while
	/// price and horizon are filled only when not positive. The first option date, when missing, is
	/// max(1, (int)min(5, max(1, maturityYears / 2))) years after valuation: maturity 7 gives 3.5,
	/// cut to 3 years; 20 gives 5; 1 gives 1.
	/// </summary>
	private void ApplyStructuredSubtypeDefaults()
	{
		if (!Draft.IsStructuredOptionalFixedIncome) return;
		Draft.StructuredCicCode = StructuredOptionalFixedIncomeCatalog.DefaultCicCode(Draft.StructuredSubtype);
		Draft.StructuredOptionType = StructuredOptionalFixedIncomeCatalog.DefaultOptionType(Draft.StructuredSubtype);
		Draft.StructuredUnderlyingRiskType = StructuredOptionalFixedIncomeCatalog.DefaultUnderlyingRiskType(Draft.StructuredSubtype);
		if (Draft.StructuredOptionPricePer100 <= 0.0) Draft.StructuredOptionPricePer100 = 100.0;
		if (Draft.StructuredProjectionHorizonYears <= 0.0) Draft.StructuredProjectionHorizonYears = 50.0;
		if (string.Equals(Draft.StructuredSubtype, "Callable bond", StringComparison.OrdinalIgnoreCase)
			|| string.Equals(Draft.StructuredSubtype, "Putable bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			// ??= only fills an empty date, so an option date the user entered survives a subtype
			// change.
			Draft.StructuredFirstOptionDate ??= _valuationDate.AddYears(Math.Max(1, (int)Math.Min(5.0, Math.Max(1.0, Draft.MaturityYears / 2.0))));
		}
		else if (string.Equals(Draft.StructuredSubtype, "Step-up callable bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			Draft.StructuredFirstOptionDate ??= _valuationDate.AddYears(Math.Max(1, (int)Math.Min(5.0, Math.Max(1.0, Draft.MaturityYears / 2.0))));
			Draft.StructuredStepUpDate ??= Draft.StructuredFirstOptionDate;
			// A rate within 1e-12 of zero counts as unset and gets 0.01; any negative or positive
			// rate entered is kept.
			if (Math.Abs(Draft.StructuredStepUpRate) < 0.000000000001) Draft.StructuredStepUpRate = 0.01;
		}
		else if (string.Equals(Draft.StructuredSubtype, "PIK bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			// Overrides the option type set from the catalog default above; PIK bonds, like the
			// branches below that do the same, get no embedded option.
			Draft.StructuredOptionType = "None";
			if (Draft.StructuredPikRate <= 0.0) Draft.StructuredPikRate = 0.03;
		}
		else if (string.Equals(Draft.StructuredSubtype, "Perpetual / hybrid callable bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = true;
			Draft.StructuredSeniority = "Hybrid / Tier 1";
			Draft.StructuredFirstOptionDate ??= _valuationDate.AddYears(5);
			Draft.StructuredStepUpDate ??= Draft.StructuredFirstOptionDate;
			if (Math.Abs(Draft.StructuredStepUpRate) < 0.000000000001) Draft.StructuredStepUpRate = 0.01;
		}
		else if (string.Equals(Draft.StructuredSubtype, "Subordinated bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			Draft.StructuredOptionType = "None";
			// Only the catalog's generic "Senior unsecured" is upgraded to a subordinated rank;
			// any other seniority chosen by the user stays.
			if (Draft.StructuredSeniority.Equals("Senior unsecured", StringComparison.OrdinalIgnoreCase)) Draft.StructuredSeniority = "Subordinated / Tier 2";
		}
		else if (string.Equals(Draft.StructuredSubtype, "Hybrid bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			Draft.StructuredOptionType = "None";
			if (Draft.StructuredSeniority.Equals("Senior unsecured", StringComparison.OrdinalIgnoreCase)) Draft.StructuredSeniority = "Hybrid / Tier 1";
		}
		else if (string.Equals(Draft.StructuredSubtype, "Convertible bond", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			Draft.StructuredOptionType = "None";
			// Spot is defaulted first so that the initial level can fall back to it: with both at
			// 0, spot becomes 100 and the initial level then copies 100.
			Draft.StructuredUnderlyingSpot = Draft.StructuredUnderlyingSpot > 0.0 ? Draft.StructuredUnderlyingSpot : 100.0;
			Draft.StructuredUnderlyingInitialLevel = Draft.StructuredUnderlyingInitialLevel > 0.0 ? Draft.StructuredUnderlyingInitialLevel : Draft.StructuredUnderlyingSpot;
			Draft.StructuredUnderlyingVolatility = Draft.StructuredUnderlyingVolatility > 0.0 ? Draft.StructuredUnderlyingVolatility : 0.25;
			Draft.StructuredConversionRatio = Draft.StructuredConversionRatio > 0.0 ? Draft.StructuredConversionRatio : 1.0;
		}
		else if (string.Equals(Draft.StructuredSubtype, "Capital-protected equity-linked note", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			Draft.StructuredOptionType = "None";
			Draft.StructuredUnderlyingSpot = Draft.StructuredUnderlyingSpot > 0.0 ? Draft.StructuredUnderlyingSpot : 100.0;
			Draft.StructuredUnderlyingInitialLevel = Draft.StructuredUnderlyingInitialLevel > 0.0 ? Draft.StructuredUnderlyingInitialLevel : Draft.StructuredUnderlyingSpot;
			Draft.StructuredUnderlyingVolatility = Draft.StructuredUnderlyingVolatility > 0.0 ? Draft.StructuredUnderlyingVolatility : 0.25;
			Draft.StructuredParticipationRate = Draft.StructuredParticipationRate > 0.0 ? Draft.StructuredParticipationRate : 1.0;
		}
		else if (string.Equals(Draft.StructuredSubtype, "Credit-linked note", StringComparison.OrdinalIgnoreCase))
		{
			Draft.StructuredIsPerpetual = false;
			Draft.StructuredOptionType = "None";
			if (Draft.StructuredReferenceAnnualDefaultRate <= 0.0) Draft.StructuredReferenceAnnualDefaultRate = 0.02;
			if (Draft.StructuredReferenceRecoveryRate <= 0.0) Draft.StructuredReferenceRecoveryRate = 0.4;
			if (Draft.StructuredReferenceLossParticipation <= 0.0) Draft.StructuredReferenceLossParticipation = 1.0;
		}
		else Draft.StructuredIsPerpetual = false;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StructuredCicDescription)));
	}

	/// <summary>
	/// The CIC code and wrapper type are always reset from the subtype, and leverage defaults to 1
	/// when not positive. Catastrophe-linked subtypes get fixed-income settings, with "None"
	/// triggers, perils and modules replaced by defaults; all others are switched off rate
	/// sensitivity and lose trigger data, and their liquidity tier depends on the subtype.
	/// </summary>
	private void ApplyAlternativeSubtypeDefaults()
	{
		if (!Draft.IsAlternativeIls) return;
		Draft.AlternativeCicCode = AlternativeInvestmentCatalog.DefaultCicCode(Draft.AlternativeSubtype);
		Draft.AlternativeWrapperType = AlternativeInvestmentCatalog.DefaultWrapperType(Draft.AlternativeSubtype);
		if (Draft.AlternativeLeverageRatio <= 0.0) Draft.AlternativeLeverageRatio = 1.0;
		if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(Draft))
		{
			Draft.InterestRateSensitive = true;
			Draft.AutoCalibrateSpread = true;
			Draft.ValuationCashflowSource = "Generated";
			// A missing notional is taken from market value with a floor of 1, so a zero market
			// value still yields a notional of 1.
			if (Draft.Notional <= 0.0) Draft.Notional = Math.Max(1.0, Draft.MarketValue);
			if (Draft.CouponFrequency <= 0) Draft.CouponFrequency = 4;
			if (Draft.AlternativeTriggerType.Equals("None", StringComparison.OrdinalIgnoreCase)) Draft.AlternativeTriggerType = "Industry loss index";
			if (Draft.AlternativePeril.Equals("None", StringComparison.OrdinalIgnoreCase)) Draft.AlternativePeril = "Windstorm";
			if (Draft.AlternativeCatastropheModule.Equals("None", StringComparison.OrdinalIgnoreCase)) Draft.AlternativeCatastropheModule = "Non-life catastrophe";
			if (Draft.AlternativeAnnualTriggerProbability <= 0.0) Draft.AlternativeAnnualTriggerProbability = 0.02;
			if (Draft.AlternativePrincipalLossGivenTrigger <= 0.0) Draft.AlternativePrincipalLossGivenTrigger = 1.0;
			if (Draft.AlternativeRegulatoryStressLossFraction <= 0.0) Draft.AlternativeRegulatoryStressLossFraction = 1.0;
			if (Draft.SpreadTreatment.Equals("No spread treatment", StringComparison.OrdinalIgnoreCase)) Draft.SpreadTreatment = "Regular rated bond/loan";
			// Writing MaturityYears re-enters Draft_PropertyChanged, which, with the asset now
			// fixed income and no date set, derives a maturity date from these 3 years.
			if (Draft.MaturityYears <= 0.0) Draft.MaturityYears = 3.0;
			// Liquidity and valuation frequency are always forced here, unlike the numeric fields
			// above that are only filled when unset.
			Draft.AlternativeLiquidityTier = "Monthly";
			Draft.AlternativeValuationFrequency = "Daily";
		}
		else
		{
		Draft.InterestRateSensitive = false;
		Draft.AutoCalibrateSpread = false;
		Draft.SpreadTreatment = "No spread treatment";
		Draft.ValuationCashflowSource = "Generated";
		Draft.AlternativeTriggerType = "None";
		Draft.AlternativePeril = "None";
		Draft.AlternativeCatastropheModule = "None";
		if (Draft.AlternativeSubtype.Equals("Direct private equity / co-investment", StringComparison.OrdinalIgnoreCase))
		{
			Draft.AlternativeLiquidityTier = "Locked / illiquid";
			Draft.AlternativeValuationFrequency = "Quarterly";
			// Lock-up and notice periods are filled only when not positive, so user-entered
			// periods survive a change between these subtypes.
			if (Draft.AlternativeLockUpMonths <= 0) Draft.AlternativeLockUpMonths = 60;
		}
		else if (Draft.AlternativeSubtype.Equals("Opaque hedge / alternative holding", StringComparison.OrdinalIgnoreCase))
		{
			Draft.AlternativeLiquidityTier = "Monthly";
			Draft.AlternativeValuationFrequency = "Monthly";
			if (Draft.AlternativeNoticeDays <= 0) Draft.AlternativeNoticeDays = 30;
		}
		else
		{
			Draft.AlternativeLiquidityTier = "Daily";
			Draft.AlternativeValuationFrequency = "Daily";
		}
		}
		// Raised here because catastrophe-linked status, and with it IsFixedIncome, depends on the
		// subtype that just changed.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFixedIncome)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlternativeCicDescription)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AssetUsageGuide)));
	}

	/// <summary>
	/// Does nothing unless the structure has a tranche with the chosen id and at least one pool.
	/// Currency and subcategory come from the first pool in list order, notional from the tranche
	/// balance, and maturity from the longest remaining pool term with a one-month floor: pools of
	/// 18 and 30 months give 2.5 years, and all-zero terms give 1/12 ≈ 0.0833.
	/// </summary>
	private void ApplySecuritisationDefaults()
	{
		if (!Draft.IsSecuritisation) return;
		var tranche = _securitisationTranches.FirstOrDefault(x =>
			x.StructureId.Equals(Draft.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)
			&& x.TrancheId.Equals(Draft.InvestedTrancheId, StringComparison.OrdinalIgnoreCase));
		var pools = _securitisationPools.Where(x => x.StructureId.Equals(Draft.SecuritisationStructureId, StringComparison.OrdinalIgnoreCase)).ToList();
		if (tranche is null || pools.Count == 0) return;
		Draft.Currency = pools[0].Currency;
		Draft.SecuritisationSubCategory = pools[0].SubCategory;
		Draft.Notional = tranche.CurrentBalance;
		Draft.MaturityYears = Math.Max(1.0 / 12.0, pools.Max(x => x.RemainingTermMonths) / 12.0);
		// A rated tranche's CQS is clamped to 0–6, so 8 becomes 6; an unrated tranche is always
		// set to 9, whatever its stored CQS.
		Draft.Cqs = tranche.ExternalRatingAvailable ? Math.Clamp(tranche.Cqs, 0, 6) : 9;
		// Decided in order: resecuritisation first, then STS by seniority and rating, then non-STS
		// by rating and seniority. A rated, non-senior, non-STS tranche gets "Non-senior non-STS
		// securitisation"; an unrated non-STS tranche gets "Other securitisation unrated"
		// regardless of seniority.
		Draft.SpreadTreatment = tranche.IsResecuritisation
			? tranche.ExternalRatingAvailable ? "Resecuritisation rated" : "Other securitisation unrated"
			: tranche.IsSts
				? tranche.IsSenior
					? tranche.ExternalRatingAvailable ? "Senior STS securitisation" : "Senior STS securitisation unrated"
					: tranche.ExternalRatingAvailable ? "Non-senior STS securitisation" : "Non-senior STS securitisation unrated"
				: tranche.ExternalRatingAvailable
					? tranche.IsSenior ? "Senior non-STS securitisation" : "Non-senior non-STS securitisation"
				: "Other securitisation unrated";
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
	}

	private static IReadOnlyList<string> TreatmentsFor(string assetClass)
	{
		return PositionChecks.SpreadTreatmentsFor(assetClass);
	}

	/// <summary>
	/// Derives rating, source, CQS, rule and mapped band from the Draft's rating rows using the
	/// editor's own copy of the rating mappings, not the calculation context's, and stores them
	/// back on the Draft; non-fixed-income assets keep their previous derived values.
	/// </summary>
	private void RefreshDerivedRatingPreview()
	{
		if (!IsFixedIncome) return;
		var context = new RunModel { RatingMappings = [.. _ratingMappings] };
		var derived = RatingCreditQualityEngine.Derive(context, Draft);
		Draft.SetDerivedCreditQuality(derived.Rating, derived.Source, derived.Cqs, derived.Rule, derived.MappedBand);
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreditQualityExplanation)));
	}

	private void RatingsGrid_CurrentCellChanged(object? sender, EventArgs e)
	{
		// Deferred through the dispatcher so the refresh runs after the grid has finished handling
		// the cell change, instead of inside the event while the grid is still updating.
		Dispatcher.BeginInvoke(() =>
		{
			RefreshDerivedRatingPreview();
			ValidateDraft();
		});
	}

	private void AddRating_Click(object sender, RoutedEventArgs e)
	{
		// Finds a source name not yet used, comparing ignoring case: with "New source" and "new
		// source 2" present, the loop tries "New source 2" and settles on "New source 3".
		const string prefix = "New source";
		var name = prefix;
		var index = 2;
		while (Draft.Ratings.Any(x => x.Source.Equals(name, StringComparison.OrdinalIgnoreCase)))
			name = $"{prefix} {index++}";
		var row = new AssetRatingInput { Source = name, Rating = "NR" };
		// Adding fires CollectionChanged, which rewires the rows and refreshes the ICS preview
		// before the new row is selected.
		Draft.Ratings.Add(row);
		RatingsGrid.SelectedItem = row;
		RefreshDerivedRatingPreview();
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
	}

	private void RemoveRating_Click(object sender, RoutedEventArgs e)
	{
		if (RatingsGrid.SelectedItem is not AssetRatingInput row) return;
		Draft.Ratings.Remove(row);
		RefreshDerivedRatingPreview();
		ValidateDraft();
	}

    private void AddHolidayDate_Click(object sender, RoutedEventArgs e)
    {
            if (!HolidayDateToAdd.HasValue) return;
            // The whole list is rebuilt and normalised on each add, then the picker is cleared for
            // the next date.
            Draft.AdditionalHolidayDates = AppendCalendarDate(Draft.AdditionalHolidayDates, HolidayDateToAdd.Value);
            HolidayDateToAdd = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
    }

    private void ClearHolidayDates_Click(object sender, RoutedEventArgs e)
    {
            Draft.AdditionalHolidayDates = string.Empty;
            HolidayDateToAdd = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
    }

    private void AddBusinessDate_Click(object sender, RoutedEventArgs e)
    {
            if (!BusinessDateToAdd.HasValue) return;
            Draft.AdditionalBusinessDates = AppendCalendarDate(Draft.AdditionalBusinessDates, BusinessDateToAdd.Value);
            BusinessDateToAdd = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
    }

    private void ClearBusinessDates_Click(object sender, RoutedEventArgs e)
    {
            Draft.AdditionalBusinessDates = string.Empty;
            BusinessDateToAdd = null;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
    }

    /// <summary>
    /// Splits on commas and semicolons, parses each entry with the current culture, silently drops
    /// entries that fail to parse, appends the new date, removes duplicates, sorts, and writes back
    /// ISO yyyy-MM-dd joined by ", ". Adding a date already present leaves a single copy, and an
    /// empty or null input yields just the new date.
    /// </summary>
    private static string AppendCalendarDate(string? existing, DateTime date)
    {
            var dates = (existing ?? string.Empty)
                    .Split(SplitCharacters, StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => DateTime.TryParse(x, out var parsed) ? (DateTime?)parsed.Date : null)
                    .Where(x => x.HasValue)
                    .Select(x => x.GetValueOrDefault())
                    .Append(date.Date)
                    .Distinct()
                    .OrderBy(x => x)
                    .Select(x => x.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            return string.Join(", ", dates);
    }

	private void ClearCreditOverride_Click(object sender, RoutedEventArgs e)
	{
		// Clearing the override makes the next derivation rely on the rating rows and mappings
		// alone.
		Draft.AlvirioRatingOverride = null;
		Draft.AlvirioCqsOverride = null;
		RefreshDerivedRatingPreview();
		ValidateDraft();
	}

	private void ClearAnalyticsOverrides_Click(object sender, RoutedEventArgs e)
	{
		// Only clears the overrides; the calculated values are recomputed later, when the user
		// runs the analytics update.
		Draft.YieldToMaturityOverride = null;
		Draft.MacaulayDurationOverride = null;
		Draft.ModifiedDurationOverride = null;
		Draft.EffectiveDurationOverride = null;
		Draft.ConvexityOverride = null;
		PricingRefreshStatus = "Manual analytics overrides cleared. Click Update analytics from cashflows & pricing to refresh the calculated values immediately.";
	}

	/// <summary>
	/// Prices a clone with calibration forced on and writes back only the solved spread; the
	/// Draft's own AutoCalibrateSpread flag is left unchanged. Any precondition or engine failure
	/// is shown in the status line and a warning box, but quote reconciliation on the Draft has
	/// already run by then when the failure comes from a later step.
	/// </summary>
	private void CalibrateSpreadFromCashflowsAndPricing_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			var (preview, result, quote) = CalculateFixedIncomePreview(forceSpreadCalibration: true);
			Draft.ValuationSpread = result.SolvedValuationSpread;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
			PricingRefreshStatus = $"Spread calibrated to {result.SolvedValuationSpread:P4} using settlement {quote.SettlementDate:yyyy-MM-dd}. Auto-calibrate remains {(Draft.AutoCalibrateSpread ? "on" : "off")}.";
			ValidateDraft();
		}
		catch (Exception ex)
		{
			PricingRefreshStatus = "Unable to calibrate spread: " + ex.Message;
			MessageBox.Show(this, PricingRefreshStatus, "Fixed-income valuation", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	private void UpdateAnalyticsFromCashflowsAndPricing_Click(object sender, RoutedEventArgs e)
	{
		try
		{
			// Calibration is forced here too, so the reported analytics are consistent with the
			// spread solved in the same run.
			var (preview, result, quote) = CalculateFixedIncomePreview(forceSpreadCalibration: true);
			// Overrides are cleared before the derived analytics are stored, so the calculated
			// values, not stale manual entries, are the ones in force afterwards.
			Draft.YieldToMaturityOverride = null;
			Draft.MacaulayDurationOverride = null;
			Draft.ModifiedDurationOverride = null;
			Draft.EffectiveDurationOverride = null;
			Draft.ConvexityOverride = null;
			Draft.ValuationSpread = result.SolvedValuationSpread;
			Draft.SetDerivedAnalytics(result.YieldToMaturity, result.MacaulayDuration, result.ModifiedDuration, result.EffectiveDuration, result.Convexity);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
			PricingRefreshStatus = $"Updated from cashflows and pricing at settlement {quote.SettlementDate:yyyy-MM-dd}: spread {result.SolvedValuationSpread:P4}, YTM {result.YieldToMaturity:P4}, modified duration {result.ModifiedDuration:N4}, effective duration {result.EffectiveDuration:N4}, convexity {result.Convexity:N4}.";
			ValidateDraft();
		}
		catch (Exception ex)
		{
			PricingRefreshStatus = "Unable to update analytics: " + ex.Message;
			MessageBox.Show(this, PricingRefreshStatus, "Fixed-income analytics", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}

	/// <summary>
	/// Checks preconditions in order: a fixed-income family, a maturity after the valuation date
	/// unless the bond is a perpetual structured one, a positive notional, and at least one
	/// positive figure among market value, dirty price and clean price. Prices on the live Draft
	/// are then reconciled, and a clone with overrides cleared is valued so the engine computes
	/// analytics instead of echoing manual values.
	/// </summary>
	private (AssetInput Preview, AssetResult Result, FixedIncomeQuoteResult Quote) CalculateFixedIncomePreview(bool forceSpreadCalibration)
	{
		if (!IsFixedIncome) throw new InvalidOperationException("The cashflow/pricing update is available for fixed-income model families only.");
		// Re-derives years from the current date first, so the maturity check and the clone both
		// see years that match the date.
		SynchronizeMaturityYearsFromDate(Draft, clearWhenMissing: true);
		if (!Draft.IsStructuredOptionalFixedIncome || !Draft.StructuredIsPerpetual)
		{
			if (Draft.MaturityDate is not DateTime maturityDate || maturityDate.Date <= _valuationDate)
				throw new InvalidOperationException("Select a maturity date after the valuation date before calculating.");
		}
		if (Draft.Notional <= 0.0) throw new InvalidOperationException("Enter a positive notional before calculating.");
		if (Draft.MarketValue <= 0.0 && Draft.DirtyPricePer100 <= 0.0 && Draft.CleanPricePer100 <= 0.0)
			throw new InvalidOperationException("Enter a positive market value, dirty price, or clean price before calculating.");
		// Reconciles quotes on the Draft itself before cloning, so the candidate and the Draft
		// carry the same reconciled prices; the returned quote supplies the settlement date shown
		// in the status text.
		var quote = FixedIncomeQuoteEngine.ReconcileInPlace(Draft, _fixedIncomeQuoteValuationDate);
                var candidate = InputCloner.CloneAsset(Draft);
		SynchronizeMaturityYearsFromDate(candidate, clearWhenMissing: true);
		candidate.YieldToMaturityOverride = null;
		candidate.MacaulayDurationOverride = null;
		candidate.ModifiedDurationOverride = null;
		candidate.EffectiveDurationOverride = null;
		candidate.ConvexityOverride = null;
		if (forceSpreadCalibration) candidate.AutoCalibrateSpread = true;

		// The curve check runs after the run is built because curves come only from the
		// calculation context; without one the list is always empty.
		var context = BuildPricingRun(candidate);
		if (context.Curves.Count == 0) throw new InvalidOperationException("No valuation curves are loaded. Import or define the run curves first.");
		// The pricing preview intentionally does not mutate the live RunModel.
		var result = SolvencyCalculationEngine.CalculateAsset(context, candidate, new CurveSet(context.Curves), new SpreadRiskCalculator(context.SpreadParameters));
		return (candidate, result, quote);
	}

	/// <summary>
	/// Builds a one-asset run: settings come from the context when present, otherwise from defaults
	/// (base currency, UK regime, standard formula, VA on); Solvency II is off and the scenario is
	/// Base. Each list is a new list, so the engine works on these lists rather than the context's
	/// own, though the items in them are the same objects.
	/// </summary>
	private RunModel BuildPricingRun(AssetInput candidate) => new()
	{
		RunName = _calculationContext?.RunName ?? "Asset editor pricing preview",
		ValuationDate = _valuationDate,
		ReportingCurrency = _calculationContext?.ReportingCurrency ?? _baseCurrency,
		Regime = _calculationContext?.Regime ?? Regime.UK,
		CapitalModelMode = _calculationContext?.CapitalModelMode ?? CapitalModelMode.StandardFormula,
		UseVa = _calculationContext?.UseVa ?? true,
		RegulatoryCalculations = new RegulatoryCalculationSettings { SolvencyII = false },
		ActiveScenario = "Base",
		Assets = [candidate],
		Curves = _calculationContext is null ? [] : [.. _calculationContext.Curves],
		FxRates = _calculationContext is null ? [.. _fxRun.FxRates] : [.. _calculationContext.FxRates],
		SpreadParameters = _calculationContext is null ? [] : [.. _calculationContext.SpreadParameters],
		ScalarParameters = _calculationContext is null ? [] : [.. _calculationContext.ScalarParameters],
		OtherScrInputs = _calculationContext is null ? [] : [.. _calculationContext.OtherScrInputs],
		SecuritisationPools = _calculationContext is null ? [.. _securitisationPools] : [.. _calculationContext.SecuritisationPools],
		SecuritisationTranches = _calculationContext is null ? [.. _securitisationTranches] : [.. _calculationContext.SecuritisationTranches],
		SecuritisationDeals = _calculationContext is null ? [] : [.. _calculationContext.SecuritisationDeals],
		Funds = _calculationContext is null ? [.. _funds] : [.. _calculationContext.Funds],
		FundHoldings = _calculationContext is null ? [] : [.. _calculationContext.FundHoldings],
		FundAllocations = _calculationContext is null ? [] : [.. _calculationContext.FundAllocations],
		InflationIndexData = _calculationContext is null ? [] : [.. _calculationContext.InflationIndexData],
		InflationCurves = _calculationContext is null ? [] : [.. _calculationContext.InflationCurves],
		RatingMappings = _calculationContext is null ? [.. _ratingMappings] : [.. _calculationContext.RatingMappings],
		KeyRateBuckets = _calculationContext is null ? RunModel.DefaultKeyRateBuckets() : [.. _calculationContext.KeyRateBuckets],
		Cashflows = _calculationContext is null ? []
			: [.. _calculationContext.Cashflows.Where(x => x.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase) && (x.OwnerId.Equals(candidate.Id, StringComparison.OrdinalIgnoreCase) || (!_isNew && x.OwnerId.Equals(_originalId, StringComparison.OrdinalIgnoreCase)))).Select(x => new ExplicitCashflowInput { OwnerType = x.OwnerType, OwnerId = candidate.Id, Scenario = x.Scenario, KeyRateBucket = x.KeyRateBucket, PaymentDate = x.PaymentDate, TimeYears = x.TimeYears, Amount = x.Amount, Note = x.Note })]
	};

	private void ApplyCopy_Click(object sender, RoutedEventArgs e)
	{
		if (CopySourceCombo.SelectedItem is not AssetInput source) return;
		// A new asset gets the first 8 characters of a GUID in N format, which is 32 hex digits
		// without hyphens; an edited asset keeps its original id, so the copy overwrites the
		// fields of the same record.
		var id = _isNew ? Guid.NewGuid().ToString("N")[..8] : _originalId;
		// The old Draft is detached before replacement so its later changes no longer reach this
		// window; the maturity and quote work below runs on the clone before WireDraft, so none of
		// it triggers the handler.
		Draft.PropertyChanged -= Draft_PropertyChanged;
		Draft = InputCloner.CloneAsset(source);
		EnsureMaturityDateFromLegacyYears(Draft);
		SynchronizeMaturityYearsFromDate(Draft);
		FixedIncomeQuoteEngine.ReconcileInPlace(Draft, _fixedIncomeQuoteValuationDate);
		Draft.Id = id;
		// ICS use and transfer confirmations are tied to the exposure, so copied rows must be
		// confirmed again for this asset.
		foreach (var row in Draft.Ratings) { row.IcsRatingUseConfirmed = false; row.IcsInvestmentGradeTransferConfirmed = false; }
		if (_isNew) Draft.Name = "Copy of " + source.Name;
		WireDraft();
		// Passing false refills the treatment list without applying class defaults, so the copied
		// values stay exactly as they were on the source.
		RefreshTreatmentChoices(preserveSelectionIfAvailable: false);
		RefreshDerivedRatingPreview();
		ValidateDraft();
		// Draft was replaced wholesale, so each property derived from it is raised for the
		// bindings to re-read.
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Draft)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFixedIncome)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSecuritisation)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsFund)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsPropertyOrFund)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirectLoanMortgage)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsStructuredOptionalFixedIncome)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAlternativeIls)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LoanCicDescription)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StructuredCicDescription)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AlternativeCicDescription)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AssetUsageGuide)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CicDescription)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUseLongTermEquity)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CreditQualityExplanation)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInflationLinkedGilt)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNominalGilt)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUsTreasury)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUsTips)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsNominalGovernmentBond)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInflationLinkedGovernmentBond)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FundIds)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentFxRate)));
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FxPreviewText)));
	}

	private void Save_Click(object sender, RoutedEventArgs e)
	{
		// Commits any cell and row still being edited so the typed values reach the rating rows
		// before validation reads them.
		RatingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
		RatingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
		// A failed conversion in these boxes leaves the previous value in the bound source, so
		// saving is refused until the binding error is cleared instead of silently keeping the old
		// number.
		if (Validation.GetHasError(IcsCdrPercentBox) || Validation.GetHasError(IcsCdrHistoryBox))
		{
			MessageBox.Show(this, "Correct the CDR/history numeric entry before saving; an invalid value must not be replaced by its previous value.",
				"ICS rating input", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		// Re-syncs maturity years and reconciles prices before the final validation, so what is
		// validated is exactly what is saved.
		SynchronizeMaturityYearsFromDate(Draft, clearWhenMissing: true);
		FixedIncomeQuoteEngine.ReconcileInPlace(Draft, _fixedIncomeQuoteValuationDate);
		ValidateDraft();
		if (!IsValid)
		{
			MessageBox.Show(this, string.Join(Environment.NewLine, ValidationMessages), "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		// Setting DialogResult to true closes the modal dialog and reports success to the caller.
		DialogResult = true;
	}

	private void ValidateDraft()
	{
		ValidationMessages.Clear();
		// The context carries the original id, so checks against ExistingAssets can skip the
		// asset's own stored entry, together with the FX run, valuation date and the fund and
		// securitisation data used for reference checks.
		var context = new AssetCheckContext(ExistingAssets, _originalId, _baseCurrency, _fxRun, _valuationDate, _funds, _securitisationPools, _securitisationTranches);
		foreach (var message in PositionChecks.Asset(Draft, context)) ValidationMessages.Add(message);
		IsValid = ValidationMessages.Count == 0;
	}
}
