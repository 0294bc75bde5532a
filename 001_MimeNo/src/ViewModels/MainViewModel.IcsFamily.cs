/*
 * Connects the Hong Kong RBC overlay and the ICS-family regimes (Japan ESR, Korea K-ICS, Taiwan
 * TW-ICS) to the main view model, along with fundamental spreads, matching adjustment and regime
 * defaults. All of it shares two pieces of state: the current run model (_run), whose switches and
 * input lists are read and written here, and the last calculation package, whose per-basis results
 * feed the bound summaries and collections. A regime switch updates the run, clears stale
 * sensitivity and projection results, and recalculates. ApplyIcsFamilyResults then chooses a basis
 * from the calculated ones and fills every ICS detail collection from that basis's package.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using MimeNo.Infrastructure;
using MimeNo.Services;

namespace MimeNo.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Needs a package from an earlier full calculation and throws without one. The HK RBC part of
    /// that shared package is replaced in place, and explanations are invalidated before publishing
    /// because they draw on that package.
    /// </summary>
    private void ApplyHkRbcPackage(Models.HkRbcCalculationPackage hkRbc)
    {
        if (_lastCalculationPackage is null) throw new InvalidOperationException("No shared balance sheet is available.");
        _lastCalculationPackage.HkRbc = hkRbc;
        InvalidateExplanations();
        PublishHkRbc(hkRbc);
    }

    /// <summary>
    /// Unlike ApplyHkRbcPackage, this works with no package at all. An empty HK RBC package is
    /// published so the views show no figures, and it is stored on the shared package when one
    /// exists.
    /// </summary>
    private void ClearHkRbcResults()
    {
        InvalidateExplanations();
        var clear = new Models.HkRbcCalculationPackage();
        if (_lastCalculationPackage is not null) _lastCalculationPackage.HkRbc = clear;
        PublishHkRbc(clear);
        Status = "Hong Kong RBC overlay disabled.";
    }

    /// <summary>
    /// A full Recalculate runs instead when there is no package yet or the package holds a scenario
    /// run. Otherwise only HK RBC is recomputed from the current snapshot against the existing
    /// package. Any exception ends up in Status and is not rethrown.
    /// </summary>
    private void RecalculateHkRbcOnly()
    {
        if (_lastCalculationPackage is null || _lastCalculationPackage.ScenarioRun is not null)
        {
            Recalculate(); return;
        }
        try
        {
            ApplyHkRbcPackage(_engine.CalculateHkRbc(Snapshot(), _lastCalculationPackage));
            Status = WithProjectionNotice($"Hong Kong RBC calculated at {DateTime.Now:T}.");
        }
        catch (Exception ex) { Status = "Hong Kong RBC calculation error: " + ex.Message; }
    }

    private void LoadHkRbcParameterLists()
    {
        // Creates the HK RBC inputs on the run if they are missing, so WriteHkRbcParameterLists
        // always has a target. Each null list becomes an empty collection.
        var inputs = _run.HkRbc ?? (_run.HkRbc = new Models.HkRbcInputs());
        _hkRbcCatastropheExposures = new ObservableCollection<Models.HkRbcCatastropheExposureInput>(inputs.CatastropheExposures ?? []);
        _hkRbcFactorOverrides = new ObservableCollection<Models.CanadaFactorOverrideInput>(inputs.FactorOverrides ?? []);
        _hkRbcAssetLines = new ObservableCollection<Models.HkRbcAssetLineInput>(inputs.Assets ?? []);
        _hkRbcLiabilityLines = new ObservableCollection<Models.HkRbcLiabilityLineInput>(inputs.Liabilities ?? []);
        _hkRbcTradeLines = new ObservableCollection<Models.HkRbcTradeLineInput>(inputs.Trades ?? []);
        // Factor rows from earlier parameters are cleared, and the flag summary derived from them
        // is re-raised.
        HkRbcFactors.Clear();
        RaisePropertyChanged(nameof(HkRbcFactorFlagSummary));
    }

    private void WriteHkRbcParameterLists()
    {
        var inputs = _run.HkRbc ?? (_run.HkRbc = new Models.HkRbcInputs());
        // A catastrophe row is dropped only when Region and Peril are both blank and Exposure is
        // zero. For example, Region " " with Peril "" and Exposure 0 is dropped, but a row with
        // only Exposure 5 is kept. The other four lists are copied whole, blank rows included.
        inputs.CatastropheExposures = _hkRbcCatastropheExposures
            .Where(x => !string.IsNullOrWhiteSpace(x.Region) || !string.IsNullOrWhiteSpace(x.Peril) || x.Exposure != 0)
            .ToList();
        inputs.FactorOverrides = [.. _hkRbcFactorOverrides];
        inputs.Assets = [.. _hkRbcAssetLines];
        inputs.Liabilities = [.. _hkRbcLiabilityLines];
        inputs.Trades = [.. _hkRbcTradeLines];
    }

    private void RefreshHkRbcParameters(Models.RunModel run)
    {
        // The old sections are detached before being replaced, so they stop acting on the run once
        // the new catalog sections take over.
        foreach (var section in _hkRbcParameterSections) section.Detach();
        // The new sections are built over the current collection fields, so this should follow
        // LoadHkRbcParameterLists whenever that method has swapped in new collections.
        HkRbcParameterSections = RegimeParameterCatalog.HkRbc(run, new CanadaParameterLists(
            _hkRbcCatastropheExposures, _hkRbcFactorOverrides, _hkRbcAssetLines,
              _hkRbcLiabilityLines, _hkRbcTradeLines), HkRbcFactors);
    }

    public bool JapanEsrEnabled
    {
        get => _run.RegulatoryCalculations?.JapanEsr == true;
        set
        {
            // Creates the settings object on first use so the comparison below never meets null,
            // and a repeated value does nothing. With deferral on, both regime invalidation and
            // Recalculate are skipped, leaving the caller to recalculate. Sensitivity and
            // projection results are cleared in either case because they were produced under the
            // old set of regimes.
            _run.RegulatoryCalculations ??= new Models.RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.JapanEsr == value) return;
            if (!_deferRegimeRecalculation) InvalidateRegimeActivation();
            _run.RegulatoryCalculations.JapanEsr = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(JapanEsrEnabled));
            RaiseIcsFamilyProperties();
            if (!_deferRegimeRecalculation) Recalculate();
        }
    }

    public bool KoreaKicsEnabled
    {
        get => _run.RegulatoryCalculations?.KoreaKics == true;
        set
        {
            // Follows the same sequence as JapanEsrEnabled, for the Korea K-ICS switch.
            _run.RegulatoryCalculations ??= new Models.RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.KoreaKics == value) return;
            if (!_deferRegimeRecalculation) InvalidateRegimeActivation();
            _run.RegulatoryCalculations.KoreaKics = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(KoreaKicsEnabled));
            RaiseIcsFamilyProperties();
            if (!_deferRegimeRecalculation) Recalculate();
        }
    }

    public bool TaiwanIcsEnabled
    {
        get => _run.RegulatoryCalculations?.TaiwanIcs == true;
        set
        {
            // Follows the same sequence as JapanEsrEnabled, for the Taiwan TW-ICS switch.
            _run.RegulatoryCalculations ??= new Models.RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.TaiwanIcs == value) return;
            if (!_deferRegimeRecalculation) InvalidateRegimeActivation();
            _run.RegulatoryCalculations.TaiwanIcs = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults();
            RaisePropertyChanged(nameof(TaiwanIcsEnabled));
            RaiseIcsFamilyProperties();
            if (!_deferRegimeRecalculation) Recalculate();
        }
    }

    /// <summary>
    /// True when any of the four bases is on, the base ICS included.
    /// </summary>
    public bool IcsFamilyEnabled => InsuranceCapitalStandardEnabled || JapanEsrEnabled || KoreaKicsEnabled || TaiwanIcsEnabled;

    public string JapanEsrSectionStatus =>
        JapanEsrEnabled
            ? "Japan ESR enabled — the ICS calculated on the Japan ESR basis from the same ICS inputs (cost-of-capital MOCE, ESR life stresses, no equity dampener, operational risk cap, ESR curves where supplied or built). The ESR settings hold the local items only."
            : "Japan ESR is switched off on the Overview page.";

    public string KoreaKicsSectionStatus =>
        KoreaKicsEnabled
            ? "Korea K-ICS enabled — the ICS calculated on the Korea K-ICS basis from the same ICS inputs (four modules with general insurance, K-ICS life stresses, no non-default spread risk, infrastructure equity 20%, K-ICS curves where supplied or built, basic capital ratio). The K-ICS settings hold the local items only; items kept as the ICS are listed in the comparison."
            : "Korea K-ICS is switched off on the Overview page.";

    public string TaiwanIcsSectionStatus =>
        TaiwanIcsEnabled
            ? "Taiwan TW-ICS enabled — the ICS calculated on the Taiwan TW-ICS basis from the same ICS inputs (TW-ICS life stresses, Taiwan listed equity at the developed-market stress, real estate 15%, the optional transitional measures, the capital levels with the net worth ratio). The TW-ICS settings hold the local items only; items kept as the ICS are listed in the comparison."
            : "Taiwan TW-ICS is switched off on the Overview page.";

    public Models.IcsCalculationSummary IcsOverviewSummary
    {
        get => _icsOverviewSummary;
        private set { _icsOverviewSummary = value; RaisePropertyChanged(nameof(IcsOverviewSummary)); }
    }

    public Models.IcsCalculationSummary EsrSummary
    {
        get => _esrSummary;
        private set { _esrSummary = value; RaisePropertyChanged(nameof(EsrSummary)); }
    }

    public Models.IcsCalculationSummary KicsSummary
    {
        get => _kicsSummary;
        private set { _kicsSummary = value; RaisePropertyChanged(nameof(KicsSummary)); }
    }

    public string KicsBasicCapitalText
    {
        get => _kicsBasicCapitalText;
        private set { _kicsBasicCapitalText = value; RaisePropertyChanged(nameof(KicsBasicCapitalText)); }
    }

    public Models.IcsCalculationSummary TwIcsSummary
    {
        get => _twIcsSummary;
        private set { _twIcsSummary = value; RaisePropertyChanged(nameof(TwIcsSummary)); }
    }

    public string TwIcsCapitalLevelText
    {
        get => _twIcsCapitalLevelText;
        private set { _twIcsCapitalLevelText = value; RaisePropertyChanged(nameof(TwIcsCapitalLevelText)); }
    }

    /// <summary>
    /// True only when at least two bases are offered, so a single calculated basis needs no picker.
    /// </summary>
    public bool HasIcsFamilyChoice => IcsFamilyChoices.Count > 1;

    public string SelectedIcsFamilyBasis
    {
        get => _selectedIcsFamilyBasis;
        set
        {
            // Blank and unchanged values are ignored. A new basis re-applies the existing results
            // without recalculating, and the title and explanation context are re-raised because
            // both follow the selected basis.
            if (string.IsNullOrWhiteSpace(value) || value == _selectedIcsFamilyBasis) return;
            _selectedIcsFamilyBasis = value;
            RaisePropertyChanged(nameof(SelectedIcsFamilyBasis));
            if (_lastCalculationPackage is not null)
            {
                ApplyIcsFamilyResults(_lastCalculationPackage);
                RefreshSpecialisedAssetRegimeViews(_lastCalculationPackage);
            }
            InvalidateExplanations();
            RaisePropertyChanged(nameof(IcsResultsTitle));
            RaisePropertyChanged(nameof(ExplanationContext));
        }
    }

    /// <summary>
    /// A name that matches no known basis, such as an empty string, falls back to the base ICS.
    /// </summary>
    private Engine.Ics.IcsBasis SelectedIcsBasis =>
        Engine.Ics.IcsBasis.All.FirstOrDefault(x => x.Name == _selectedIcsFamilyBasis)
            ?? Engine.Ics.IcsBasis.Ics;

    public string IcsResultsTitle =>
        SelectedIcsBasis.IsIcs
            ? "Insurance Capital Standard results"
            : SelectedIcsBasis.RegimeName + " results";

    public bool HasIcsFamilyComparison => IcsFamilyComparisonRows.Count > 0;

    /// <summary>
    /// Maps a basis Id to its result package. ICS and any unknown Id both map to
    /// InsuranceCapitalStandard.
    /// </summary>
    private static Models.IcsCalculationPackage IcsFamilyPackage(Models.CalculationPackage package,
        Engine.Ics.IcsBasis basis) =>
        basis.Id switch
        {
            "ESR" => package.JapanEsr,
            "KICS" => package.KoreaKics,
            "TWICS" => package.TaiwanIcs,
            _ => package.InsuranceCapitalStandard
        };

    /// <summary>
    /// For a local basis, the ICS results in the package are swapped for that basis's results, so
    /// explanations describe what is on screen.
    /// </summary>
    private Models.CalculationPackage ExplainedPackage(Models.CalculationPackage package) =>
        SelectedIcsBasis.IsIcs
            ? package
            : package.WithIcsResults(IcsFamilyPackage(package, SelectedIcsBasis));

    private void ApplyIcsFamilyResults(Models.CalculationPackage package)
    {
        // All four overview summaries are set whatever the selection is. Only the detail
        // collections below follow the selected basis.
        IcsOverviewSummary = package.InsuranceCapitalStandard.Summary;
        EsrSummary = package.JapanEsr.Summary;
        KicsSummary = package.KoreaKics.Summary;
        var korea = package.KoreaKics.BasisResult;
        // Shown only when K-ICS was calculated and the ratio has a value. A ratio of 1.234 renders
        // as "Basic capital ratio 123.4%" under an English culture.
        KicsBasicCapitalText = KicsSummary.Calculated && korea.BasicCapitalRatio is { } kicsRatio
            ? "Basic capital ratio " + kicsRatio.ToString("P1", CultureInfo.CurrentCulture)
            : string.Empty;
        TwIcsSummary = package.TaiwanIcs.Summary;
        var taiwan = package.TaiwanIcs.BasisResult;
        // For example, CapitalLevel "Level A" with a non-empty NetWorthLevel and a NetWorthRatio
        // of 0.5 gives "Capital level: level a (net worth ratio 50.0%)". A null ratio shows a
        // dash, and an empty NetWorthLevel drops the parentheses.
        TwIcsCapitalLevelText = TwIcsSummary.Calculated && taiwan.CapitalLevel.Length > 0
            ? "Capital level: " + taiwan.CapitalLevel.ToLowerInvariant()
              + (taiwan.NetWorthLevel.Length > 0
                  ? " (net worth ratio " + (taiwan.NetWorthRatio?.ToString("P1",
                      CultureInfo.CurrentCulture) ?? "—") + ")"
                  : string.Empty)
            : string.Empty;
        // Offered bases are those switched on in the run and calculated in this package, listed in
        // IcsBasis.All order.
        var familyChoices = Engine.Ics.IcsBasis.All
            .Where(b => Engine.Ics.IcsBasis.IsOn(_run, b)
                        && IcsFamilyPackage(package, b).Summary.Calculated)
            .Select(b => b.Name)
            .ToList();
        // The bound list is rebuilt only when its contents or order differ, so an unchanged list
        // keeps its items.
        if (!familyChoices.SequenceEqual(IcsFamilyChoices))
        {
            IcsFamilyChoices.Clear();
            foreach (var choice in familyChoices) IcsFamilyChoices.Add(choice);
            RaisePropertyChanged(nameof(HasIcsFamilyChoice));
        }
        // With nothing calculated, the first switched-on basis is used, or ICS when none is on.
        // Otherwise the current choice is kept if it is still offered, and the first offered basis
        // is used if not. For example, choices [ICS, Japan ESR] with Korea selected switch the
        // selection to ICS.
        var selection = familyChoices.Count == 0 ? (Engine.Ics.IcsBasis.All.FirstOrDefault(
            b => Engine.Ics.IcsBasis.IsOn(_run, b)) ?? Engine.Ics.IcsBasis.Ics).Name
            : familyChoices.Contains(_selectedIcsFamilyBasis) ? _selectedIcsFamilyBasis : familyChoices[0];
        if (selection != _selectedIcsFamilyBasis)
        {
            _selectedIcsFamilyBasis = selection;
            RaisePropertyChanged(nameof(IcsResultsTitle));
            InvalidateExplanations();
        }
        // Raised even when the name is unchanged, because the choices list may just have been
        // refilled under the binding.
        RaisePropertyChanged(nameof(SelectedIcsFamilyBasis));
        // Every detail collection from here on comes from the selected basis's package only.
        var selected = IcsFamilyPackage(package, SelectedIcsBasis);
        IcsSummary = selected.Summary;
        ReplaceCollection(IcsNdsrAuditRows, selected.NdsrAudit);
        ReplaceCollection(IcsAssetCharges, selected.Assets);
        // The rating audit flattens every assessment from each asset's rating resolution into one
        // list.
        ReplaceCollection(IcsRatingAuditRows,
            selected.Assets.SelectMany(x => x.RatingResolution.Assessments));
        ReplaceCollection(IcsInsuranceAuditRows, selected.InsuranceAudit);
        ReplaceCollection(IcsMarketCoverageRows, selected.MarketCoverage);
        ReplaceCollection(IcsLookThroughAuditRows, selected.AssetLookThroughAudit);
        ReplaceCollection(IcsMortgageCharges,
            selected.Assets.Where(x => x.MortgageAudit.IsMortgage));
        ReplaceCollection(IcsLiabilityCharges, selected.Liabilities);
        ReplaceCollection(IcsDerivativeCharges, selected.Derivatives);
        ReplaceCollection(IcsSecuritiesFinancingTransactionCharges, selected.SecuritiesFinancingTransactions);
        ReplaceCollection(IcsModules, selected.Modules);
        ReplaceCollection(IcsChargeComponents, selected.Modules.SelectMany(x => x.Components));
        // Each notice goes to exactly one list: issues when RequiresAction is set, notes
        // otherwise.
        var issues = Models.BusinessNoticePresentation.Ics(selected);
        ReplaceCollection(IcsCoverageIssues, issues.Where(x => x.RequiresAction));
        ReplaceCollection(IcsCoverageNotes, issues.Where(x => !x.RequiresAction));

        // Comparisons cover only local bases that are both switched on and calculated. The base
        // ICS is never compared with itself.
        var localChoices = Engine.Ics.IcsBasis.Local
            .Where(b => Engine.Ics.IcsBasis.IsOn(_run, b) && IcsFamilyPackage(package, b).Summary.Calculated)
            .ToList();
        ReplaceCollection(IcsFamilyComparisonRows,
            localChoices.SelectMany(b => ComparisonRows(package, b)));
        // Difference rows come from each basis's own Differences list, not from the package,
        // tagged with the basis name.
        ReplaceCollection(IcsFamilyDifferenceRows, localChoices.SelectMany(b => b.Differences.Select(
            d => new IcsFamilyDifferenceRow(b.Name, d.Area, d.Item, d.Ics, d.Basis, d.Status, d.Reference, d.Modelled))));
        RaisePropertyChanged(nameof(HasIcsFamilyComparison));
    }

    private void ClearIcsFamilyOutputs()
    {
        // Resets only the family summaries, texts and choice lists. IcsSummary, the detail
        // collections and the selected basis name are left as they are.
        IcsOverviewSummary = new Models.IcsCalculationSummary();
        EsrSummary = new Models.IcsCalculationSummary();
        KicsSummary = new Models.IcsCalculationSummary();
        KicsBasicCapitalText = string.Empty;
        TwIcsSummary = new Models.IcsCalculationSummary();
        TwIcsCapitalLevelText = string.Empty;
        IcsFamilyComparisonRows.Clear();
        IcsFamilyDifferenceRows.Clear();
        IcsFamilyChoices.Clear();
        RaisePropertyChanged(nameof(HasIcsFamilyChoice));
        RaisePropertyChanged(nameof(HasIcsFamilyComparison));
    }

    private void RaiseIcsFamilyProperties()
    {
        // The scenario choices and values are re-raised with the regime flags, so their bindings
        // re-read them after any regime switch.
        RaisePropertyChanged(nameof(JapanEsrEnabled));
        RaisePropertyChanged(nameof(JapanEsrSectionStatus));
        RaisePropertyChanged(nameof(KoreaKicsEnabled));
        RaisePropertyChanged(nameof(KoreaKicsSectionStatus));
        RaisePropertyChanged(nameof(TaiwanIcsEnabled));
        RaisePropertyChanged(nameof(TaiwanIcsSectionStatus));
        RaisePropertyChanged(nameof(IcsFamilyEnabled));
        RaisePropertyChanged(nameof(ScenarioChoices));
        RaisePropertyChanged(nameof(ScenarioValues));
    }

    public void SetFundamentalSpreads(IReadOnlyList<Models.FundamentalSpreadRow> rows, string source)
    {
        ArgumentNullException.ThrowIfNull(rows);
        (_run.MatchingAdjustment ??= new Models.MatchingAdjustmentSettings()).FundamentalSpreads = [.. rows];
        _run.MatchingAdjustment.FundamentalSpreadSource = rows.Count == 0 ? string.Empty : (source ?? string.Empty).Trim();
        Status = rows.Count == 0
            ? "The run's fundamental spreads were removed; the matching adjustment page uses the built-in table."
            : $"Fundamental spreads loaded into the run: {rows.Count:N0} row(s) ({source}). Save the run to keep them.";
    }

    public int ApplyMatchingAdjustment(Models.MatchingAdjustmentReport report, string basis)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The service decides which liabilities change, and the returned count drives both the
        // message and the result. For example, 1 gives "liability" and 3 gives "liabilities".
        var changed = MatchingAdjustmentService.ApplyToLiabilities(Liabilities, report, basis);
        Status = changed.Count == 0
            ? $"The liabilities already have the {basis} matching adjustment; nothing changed."
            : $"{basis} matching adjustment entered for {changed.Count:N0} liabilit{(changed.Count == 1 ? "y" : "ies")} (ALVIRIO_MatchingAdjustmentBp). Recalculating…";
        return changed.Count;
    }

    public void UseRegimeDefaults(RegimeDefaults defaults, bool persist)
    {
        // A null argument falls back to the built-in defaults.
        _regimeDefaults = defaults ?? RegimeDefaults.BuiltIn();
        _persistRegimeDefaults = persist;
        // A fresh model starts with the configured regimes.
        if (RegimeDefaultPolicy.Positions(_run) == 0 && _lastCalculationPackage is null)
        {
            var configured = RegimeDefaultPolicy.Copy(_regimeDefaults.Regimes);
            ReplaceRun(new Models.RunModel { RunName = _run.RunName, RegulatoryCalculations = configured }, null);
        }
        RaisePropertyChanged(nameof(RegimeDefaultsText));
    }

    /// <summary>
    /// Applies the configured defaults to a loaded run, with the stated overlays passed to the
    /// policy.
    /// </summary>
    public RegimeDefaultOutcome ApplyRegimeDefaults(Models.RunModel run, IReadOnlySet<RegimeOverlay> stated) =>
        RegimeDefaultPolicy.Apply(run, stated, _regimeDefaults);

    public string RegimeDefaultsText => RegimeDefaultPolicy.Describe(_regimeDefaults);

    /// <summary>
    /// True when the regimes selected in the view, including those still waiting
    /// for their parameter pages, differ from the configured regime defaults.
    /// </summary>
    public bool RegimeSelectionDiffersFromDefaults
    {
        get
        {
            // Missing configured regimes compare as a new, unset settings object. The result is
            // true as soon as any single switch differs.
            var current = SelectionWithWaitingRegimes();
            var mine = _regimeDefaults.Regimes ?? new Models.RegulatoryCalculationSettings();
            return RegimeDefaultPolicy.Switches.Any(x =>
                RegimeDefaultPolicy.Get(current, x.Overlay) != RegimeDefaultPolicy.Get(mine, x.Overlay));
        }
    }

    private Models.RegulatoryCalculationSettings SelectionWithWaitingRegimes()
    {
        // Works on a copy so that marking waiting regimes on leaves the run's own switches
        // untouched.
        var settings = RegimeDefaultPolicy.Copy(_run.RegulatoryCalculations);
        foreach (var waiting in WaitingRegimes)
            RegimeDefaultPolicy.Set(settings, waiting, true);
        return settings;
    }
}
