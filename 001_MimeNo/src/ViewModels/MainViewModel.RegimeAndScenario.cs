/*
 * Exposes the run's settings as bindable properties that write through to the shared `_run` model
 * and raise change notifications. The settings covered are name, valuation date, currency, regime,
 * regulatory overlay switches, capital model mode, active scenario and key-rate bucket. Setters
 * that alter calculation inputs then call `Recalculate`, `RecalculateScenarioAsync` or a
 * Bermuda-only recalculation. The overlay switches first invalidate regime activation and clear
 * sensitivity and projection results, with parts skipped while `_deferRegimeRecalculation` is set.
 * Scenario labels come from `ScenarioDisplay`. The results-facing labels and regime notes read the
 * label of the last calculated package rather than the live selection. Several progress flags
 * combine into `IsInteractionEnabled`.
 */
using MimeNo.Automation;
using MimeNo.Engine;
using MimeNo.Engine.Naic;
using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Bratedor;
using MimeNo.Services;

namespace MimeNo.ViewModels;

/// <summary>
/// MVVM shell for the SCR Calculator workstation.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IExplanationContextSource
{
    /// <summary>
    /// Writes straight through to the run and always notifies. It has no equality check and
    /// triggers no recalculation.
    /// </summary>
    public string RunName
    {
        get => _run.RunName;
        set
        {
            _run.RunName = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Changing the date only notifies. Shown results are not refreshed here and change only when
    /// something else recalculates.
    /// </summary>
    public DateTime ValuationDate
    {
        get => _run.ValuationDate;
        set
        {
            _run.ValuationDate = value;
            RaisePropertyChanged();
        }
    }

    public string ReportingCurrency
    {
        get => _run.ReportingCurrency;
        set
        {
            // Blank or null input falls back to "GBP", and other input is trimmed and upper-cased.
            // For example, " usd " becomes "USD".
            var normalised = string.IsNullOrWhiteSpace(value) ? "GBP" : value.Trim().ToUpperInvariant();
            // The comparison runs on the normalised value, so setting "gbp" while "GBP" is stored
            // returns early without notification or recalculation.
            if (_run.ReportingCurrency.Equals(normalised, StringComparison.OrdinalIgnoreCase)) return;
            _run.ReportingCurrency = normalised;
            RaisePropertyChanged();
            // `BaseCurrency` only forwards to this property, so its bindings must be told
            // separately.
            RaisePropertyChanged(nameof(BaseCurrency));
            Recalculate();
        }
    }

    /// <summary>Alias of <see cref="ReportingCurrency"/>: the run's one currency:
    /// every monetary input and output is expressed in it.</summary>
    public string BaseCurrency
    {
        get => ReportingCurrency;
        set => ReportingCurrency = value;
    }

    public Regime Regime
    {
        get => _run.Regime;
        // There is no equality check here, so assigning the current regime still notifies and
        // recalculates.
        set
        {
            _run.Regime = value;
            RaisePropertyChanged();
            Recalculate();
        }
    }

    // Target solvency ratio label for the run; empty when no positive target is set.
    public string TargetSolvencyRatioText
    {
        get
        {
            var v = _run.TargetSolvencyRatio;
            // The `is > 0` pattern rejects both null and non-positive targets. A target of 0.5
            // gives "Target 50%" under the P0 format, with the percent layout following the
            // current culture.
            return v is > 0 ? $"Target {v.Value:P0}" : string.Empty;
        }
    }

    public bool UseVa
    {
        get => _run.UseVa;
        set
        {
            // Returns early when the value is unchanged, so a repeated binding write does not
            // recalculate.
            if (_run.UseVa == value) return;
            _run.UseVa = value;
            RaisePropertyChanged();
            // The flag is stored either way, but it only triggers a recalculation while Solvency
            // II is on.
            if (SolvencyIiEnabled)
            {
                Recalculate();
            }
        }
    }

    public bool SolvencyIiEnabled
    {
        // Missing settings count as Solvency II on. The ICS, NAIC and Bermuda switches default to
        // off instead.
        get => _run.RegulatoryCalculations?.SolvencyII ?? true;
        set
        {
            // Creates the settings object on first write so the flag has somewhere to live. The
            // comparison below then runs against that new object's own default.
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.SolvencyII == value) return;
            // While `_deferRegimeRecalculation` is set, the activation invalidation and the final
            // recalculation are both skipped. The resets and notifications in between still run.
            if (!_deferRegimeRecalculation)
            {
                // Runs before the new value is stored, so it sees the previous switch state.
                InvalidateRegimeActivation();
            }
            _run.RegulatoryCalculations.SolvencyII = value;
            // Sensitivity and projection results were produced under the previous overlay set, so
            // they are reset and cleared here rather than left beside the new results.
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(SolvencyIiSectionStatus));
            // The scenario lists are notified together with the switch, so bindings re-read them
            // after every change.
            RaisePropertyChanged(nameof(ScenarioChoices));
            RaisePropertyChanged(nameof(ScenarioValues));
            if (!_deferRegimeRecalculation)
            {
                Recalculate();
            }
        }
    }

    public string SolvencyIiSectionStatus
    {
        get
        {
            // The property pattern fails on null settings, so a run without settings shows the
            // "enabled" text, matching the getter's default of true.
            if (_run.RegulatoryCalculations is { SolvencyII: false })
            {
                return "Solvency II is switched off on the Overview page — shared valuation remains active and Solvency II calculations are skipped.";
            }

            return "Solvency II overlay enabled — regulatory metrics are calculated.";
        }
    }

    public bool InsuranceCapitalStandardEnabled
    {
        get => _run.RegulatoryCalculations?.InsuranceCapitalStandard ?? false;
        set
        {
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            // Follows the same order as the Solvency II setter. The settings are created lazily,
            // no-op writes return early, and the steps are invalidate, store, reset results,
            // notify, then recalculate unless deferred.
            if (_run.RegulatoryCalculations.InsuranceCapitalStandard == value) return;
            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }
            _run.RegulatoryCalculations.InsuranceCapitalStandard = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(InsuranceCapitalStandardSectionStatus));
            // `IcsFamilyEnabled` is notified alongside the switch, so any binding on it re-reads
            // after every change.
            RaisePropertyChanged(nameof(IcsFamilyEnabled));
            RaisePropertyChanged(nameof(ScenarioChoices));
            RaisePropertyChanged(nameof(ScenarioValues));
            if (!_deferRegimeRecalculation)
            {
                Recalculate();
            }
        }
    }

    public string InsuranceCapitalStandardSectionStatus
    {
        get
        {
            if (!InsuranceCapitalStandardEnabled)
            {
                return "Insurance Capital Standard overlay disabled — shared valuation remains active and ICS calculations are skipped.";
            }

            return "Insurance Capital Standard overlay enabled — Base ICS 2024 metrics are calculated where inputs are complete; the status and coverage checks list any gaps, and the capital ratio may be N/A.";
        }
    }

    public bool NaicRbcEnabled
    {
        get => _run.RegulatoryCalculations?.NaicRiskBasedCapital ?? false;
        set
        {
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            // Follows the same sequence as the other overlay switches. It notifies the status text
            // and workpaper-input visibility instead of the scenario lists.
            if (_run.RegulatoryCalculations.NaicRiskBasedCapital == value) return;
            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }
            _run.RegulatoryCalculations.NaicRiskBasedCapital = value;
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(NaicRbcSectionStatus));
            // Visibility depends on both this switch and the input mode, so it must be re-raised
            // whenever the switch changes.
            RaisePropertyChanged(nameof(NaicWorkpaperProjectionInputsVisible));
            if (!_deferRegimeRecalculation)
            {
                Recalculate();
            }
        }
    }

    public string NaicRbcSectionStatus
    {
        get
        {
            if (!NaicRbcEnabled)
            {
                return "US NAIC RBC disabled — shared valuation remains active and NAIC statutory calculations are skipped.";
            }

            // In line-item mode a missing formula type is displayed as Life / Fraternal.
            if (NaicLineItemMode)
            {
                return "US NAIC 2025 " + NaicRbcFormulaTypes.Display(_run.NaicRbcSettings?.FormulaType ?? NaicRbcFormulaType.LifeFraternal) +
                    " RBC enabled — calculated from the NAIC_ columns on the Assets and Liabilities tables, the NAIC tab statutory items and the built-in 2025 factors. Blank values use documented defaults, each listed under NAIC coverage checks.";
            }

            // Outside line-item mode, P/C and Health get their own texts. Every other formula
            // type, and missing settings, falls through to the Life text.
            return _run.NaicRbcSettings?.FormulaType == NaicRbcFormulaType.PropertyCasualty
                ? "US NAIC 2025 P/C RBC enabled — the independent P/C pack and shared statutory balance sheet feed PR017 reserve risk, PR018 premium risk, R0-Rcat covariance, the PR029 TAC bridge and PR033/PR034 trend and action levels. Results remain Partial until every P/C input and control is complete."
                : _run.NaicRbcSettings?.FormulaType == NaicRbcFormulaType.Health
                    ? "US NAIC 2025 Health RBC enabled — the independent Health pack and shared statutory balance sheet feed XR024/XR025 H0-H4, covariance and operational risk, the XR026 TAC bridge, and XR027 trend and action levels. Results remain Partial until every Health input and control is complete."
                    : "US NAIC 2025 Life RBC enabled — the 2025 factor tables, the statutory balance sheet, the formula lines and the reconciliation checks feed all nine components, LR031 covariance, operational risk, LR033 Total Adjusted Capital and LR035 action levels. Results remain Partial until every applicable input and control is complete.";
        }
    }

    /// <summary>
    /// Resolved from the run alone and independent of `NaicRbcEnabled`, so it can be true while
    /// NAIC RBC is switched off.
    /// </summary>
    public bool NaicLineItemMode => NaicInputModes.Resolve(_run) == NaicInputMode.LineItems;

    /// <summary>
    /// The workpaper projection inputs are shown only when NAIC RBC is on and the run is not in
    /// line-item mode.
    /// </summary>
    public bool NaicWorkpaperProjectionInputsVisible => NaicRbcEnabled && !NaicLineItemMode;

    /// <summary>
    /// Overview / dashboard tile copy — mode-accurate.
    /// </summary>
    public string NaicDashboardIntroText
        => NaicLineItemMode
            ? "The selected 2025 NAIC formula runs independently from Solvency II, ICS and Bermuda. The statutory balance sheet and every formula line are derived from the NAIC_ columns on the shared Assets and Liabilities tables, the NAIC tab statutory items and the built-in 2025 factors (optional overrides on the NAIC tab). Blank NAIC_ values use documented defaults — for example statutory value = market value and reserve = BEL — and every default is listed under NAIC coverage checks."
            : "The selected 2025 NAIC formula runs independently from Solvency II, ICS and Bermuda. A shared US SAP ledger reconciles admitted assets, liabilities, surplus and the TAC source bridge; Life / Fraternal uses LR030-LR035, Property / Casualty uses PR017/PR018 and PR029-PR034, and Health uses XR024-XR027. Missing source evidence or controls remains visibly Partial, and formula inputs are never mixed.";

    /// <summary>
    /// Mode-accurate projection notice: line-item mode recalculates every later
    /// projection date (unless ProjectNAIC is FALSE).
    /// </summary>
    public string NaicProjectionNoticeText
    {
        get
        {
            // Missing NAIC settings are treated as Life / Fraternal for both the switch below and
            // the display name.
            var formula = _run.NaicRbcSettings?.FormulaType ?? NaicRbcFormulaType.LifeFraternal;
            if (!NaicLineItemMode)
            {
                // Any formula type other than P/C and Health takes the Life / Fraternal text
                // through the discard arm.
                return formula switch
                {
                    NaicRbcFormulaType.PropertyCasualty =>
                        "US NAIC Property / Casualty: year 0 is the annual 2025-basis calculation. Every later projection date requires seven sourced R0-Rcat assumptions, one sourced PR029/PR032 capital row, and a reconciled projected US SAP ledger. P/C covariance, trend and action-level rules remain independent from Life and Health.",
                    NaicRbcFormulaType.Health =>
                        "US NAIC Health: year 0 is the annual 2025-basis calculation. Every later projection date requires five sourced H0-H4 assumptions, one sourced XR025-XR027 capital row, and a reconciled projected US SAP ledger. Health covariance, trend and action-level rules remain independent from Life and P/C.",
                    _ => "US NAIC Life / Fraternal: year 0 is the annual 2025-basis calculation. Every later projection date requires nine sourced LR031 component assumptions, one sourced capital row, and a reconciled projected US SAP ledger. ScaleOpening applies factors to the opening values; DirectAmount accepts projected statutory amounts."
                };
            }

            // A missing entity or a null `ProjectNaic` counts as true. Only an explicit false
            // selects the opening-only text.
            if (!(_run.NaicLineItems?.Entity?.ProjectNaic ?? true))
            {
                return "US NAIC " + NaicRbcFormulaTypes.Display(formula) +
                    ": only the opening 2025-basis result is reported; ProjectNAIC is FALSE on the NAIC tab.";
            }

            return "US NAIC " + NaicRbcFormulaTypes.Display(formula) +
                ": year 0 is the opening 2025-basis result from the line items. Every later projection date recalculates the same formula from the projected positions (opening holdings keep their statutory-to-market ratio; later purchases are carried at their projected value), the liability run-off (statutory reserves, net amount at risk and premiums follow each liability's projected best estimate) and the NAIC tab entity-item rule. No NAIC projection inputs are needed.";
        }
    }

    /// <summary>
    /// The footnote wording follows the input mode only, not the formula type.
    /// </summary>
    public string NaicProjectionNoticeFootnote => NaicLineItemMode
        ? "The projection is a forecast on the fixed 2025 formula basis, not a future-year filing. Solvency II and ICS results are never used as NAIC substitutes."
        : "Shared market values, Solvency II results and ICS results are never used as NAIC statutory substitutes. Missing, duplicate or unreconciled rows remain visibly Partial.";

    public bool NaicPropertyCasualtySelected => _run.NaicRbcSettings?.FormulaType == NaicRbcFormulaType.PropertyCasualty;

    public bool NaicHealthSelected => _run.NaicRbcSettings?.FormulaType == NaicRbcFormulaType.Health;

    /// <summary>
    /// True when either non-Life formula is selected. It is false when the NAIC settings are
    /// absent.
    /// </summary>
    public bool NaicAdditionalFormulaSelected => NaicPropertyCasualtySelected || NaicHealthSelected;

    public bool BermudaBscrEnabled
    {
        get => _run.RegulatoryCalculations?.BermudaSolvencyCapitalRequirement ?? false;
        set
        {
            _run.RegulatoryCalculations ??= new RegulatoryCalculationSettings();
            if (_run.RegulatoryCalculations.BermudaSolvencyCapitalRequirement == value) return;
            if (!_deferRegimeRecalculation)
            {
                InvalidateRegimeActivation();
            }
            _run.RegulatoryCalculations.BermudaSolvencyCapitalRequirement = value;
            // Switching Bermuda off drops both cached SBA results and invalidates explanations, so
            // nothing built from them stays on screen.
            if (!value)
            {
                _latestBermudaSbaResult = null;
                _explanationSbaResult = null;
                InvalidateExplanations();
            }
            ResetSensitivityRunSelection();
            ClearSensitivityResults();
            InvalidateProjectionResults(false);
            RaisePropertyChanged();
            // Unlike the other switches, a deferred change returns here, so only the change
            // notification has been raised.
            if (_deferRegimeRecalculation)
            {
                return;
            }
            // When a calculation package already exists, only the Bermuda part is recalculated or
            // cleared. With no package yet, a full recalculation runs.
            if (_lastCalculationPackage is not null)
            {
                if (value)
                {
                    RecalculateBermudaOnly();
                }
                else
                {
                    ClearBermudaResults();
                }
            }
            else
            {
                Recalculate();
            }
        }
    }

    public CapitalModelMode CapitalModelMode
    {
        get => _run.CapitalModelMode;
        set
        {
            // A no-op write returns early. A real change notifies the four properties derived from
            // the mode, and recalculates only while Solvency II is on.
            if (_run.CapitalModelMode == value) return;
            _run.CapitalModelMode = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(SelectedCapitalModelModeChoice));
            RaisePropertyChanged(nameof(CapitalModelModeHelpText));
            RaisePropertyChanged(nameof(CapitalOverrideInputsEnabled));
            RaisePropertyChanged(nameof(CapitalModelInputStatus));
            if (SolvencyIiEnabled) Recalculate();
        }
    }

    public CapitalModelModeChoice SelectedCapitalModelModeChoice
    {
        // `First` throws if `CapitalModelModeChoices` has no entry for the current mode, so that
        // list must cover every mode the run can hold.
        get => CapitalModelModeChoices.First(x => x.Value == CapitalModelMode);
        set
        {
            // A null selection, which a binding can push when the selection is cleared, is ignored
            // and the current mode is kept.
            if (value is null) return;
            // Setting via the property enum re-runs the recalculation when Solvency II is enabled.
            CapitalModelMode = value.Value;
        }
    }

    /// <summary>
    /// Any mode outside the three listed shows no help text.
    /// </summary>
    public string CapitalModelModeHelpText
        => CapitalModelMode switch
        {
            CapitalModelMode.StandardFormula => "The app uses the calculated Standard Formula SCR. Capital calibration rows are ignored and may be left blank.",
            CapitalModelMode.PimProxy => "Optional rows calibrate selected Standard Formula components. A factor scales the calculated component; an external amount is an exact Base anchor and stressed capital then moves with the recalculated risk profile.",
            CapitalModelMode.ExternalCapital => "Optional rows use sourced external amounts to replace selected calculated components. A factor may also be used when the external methodology provides a documented scaling calibration. Neither method adds capital on top of SCR.",
            _ => string.Empty
        };

    /// <summary>
    /// Calibration rows are editable in every mode except Standard Formula.
    /// </summary>
    public bool CapitalOverrideInputsEnabled => CapitalModelMode != CapitalModelMode.StandardFormula;

    public string ActiveScenario
    {
        get => _run.ActiveScenario;
        set
        {
            // Blank input becomes "Base". Other values are stored as given and are not trimmed or
            // re-cased.
            var normalized = string.IsNullOrWhiteSpace(value) ? "Base" : value;
            // The comparison ignores case, so writing "base" while "Base" is stored keeps the
            // stored casing and starts no recalculation.
            if (_run.ActiveScenario.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _run.ActiveScenario = normalized;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(IsKeyRateScenario));
            RaisePropertyChanged(nameof(ActiveScenarioDisplay));
            RaisePropertyChanged(nameof(IsKeyRateScenarioSelectionEnabled));
            // A scenario change goes through the scenario recalculation path rather than
            // `Recalculate`.
            RecalculateScenarioAsync();
        }
    }

    public string ActiveKeyRateBucket
    {
        get => _run.ActiveKeyRateBucket;
        set
        {
            // Null becomes the empty string, which `ScenarioDisplay` treats as "no bucket chosen".
            var normalized = value ?? string.Empty;
            if (_run.ActiveKeyRateBucket.Equals(normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            _run.ActiveKeyRateBucket = normalized;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(ActiveScenarioDisplay));
            RaisePropertyChanged(nameof(IsKeyRateScenarioSelectionEnabled));
            // The bucket only affects key-rate scenarios, so other scenarios store it without
            // recalculating.
            if (IsKeyRateScenario)
            {
                RecalculateScenarioAsync();
            }
        }
    }

    /// <summary>
    /// Matches exactly the two key-rate ids, ignoring case.
    /// </summary>
    public bool IsKeyRateScenario =>
        ActiveScenario.Equals("KeyRate+1bp", StringComparison.OrdinalIgnoreCase)
        || ActiveScenario.Equals("KeyRate-1bp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Results-context label: tailored/market-stress scenarios read as their scenario
    /// name rather than an opaque internal id, with the id kept beside it.
    /// </summary>
    public string ActiveScenarioDisplay => ScenarioDisplay(ActiveScenario, ActiveKeyRateBucket);

    /// <summary>
    /// Display label for a scenario/bucket pair, for the workstation context labels.
    /// Market-stress scenarios are read live from the editable settings, so the label
    /// always matches what the next recalculation will apply.
    /// </summary>
    private string ScenarioDisplay(string scenario, string bucket)
    {
        if (CashflowScenarios.IsKeyRate(scenario))
        {
            // With no bucket chosen, the label uses the bucket with the smallest `FromYears`. For
            // example, with buckets "0-5y" (`FromYears` 0) and "5-10y" (`FromYears` 5) and a blank
            // choice, "0-5y" is shown.
            var shownBucket = !string.IsNullOrWhiteSpace(bucket)
                ? bucket
                : KeyRateBuckets.OrderBy(x => x.FromYears).Select(x => x.Name).FirstOrDefault() ?? string.Empty;
            var bucketInput = KeyRateBuckets.FirstOrDefault(x => x.Name.Equals(shownBucket, StringComparison.OrdinalIgnoreCase));
            // With no bucket chosen and no buckets defined, only the scenario id is shown.
            if (shownBucket.Length == 0) return scenario;
            // The sign comes from the scenario id and the size from the bucket's absolute
            // `ShockBp`. "KeyRate-1bp" on bucket "0-5y" with `ShockBp` 2.5 shows "KeyRate-1bp /
            // 0-5y (-2.5bp)", and `0.####` keeps up to four decimals.
            var sign = scenario.Equals("KeyRate-1bp", StringComparison.OrdinalIgnoreCase) ? "-" : "+";
            // A bucket name that matches no bucket input is shown without a shock suffix.
            return bucketInput is null ? $"{scenario} / {shownBucket}" : $"{scenario} / {shownBucket} ({sign}{Math.Abs(bucketInput.ShockBp):0.####}bp)";
        }

        if (CashflowScenarios.IsMarketStress(scenario))
        {
            // Uses the current market-stress settings, so the label tracks edits made since the
            // last calculation.
            return CashflowScenarios.Display(scenario, _run.MarketStressSettings);
        }

        if (CashflowScenarios.IsTailored(scenario))
        {
            // An id with no matching tailored stress shows only the id. A match shows the name
            // followed by the id in brackets.
            var tailoredId = CashflowScenarios.TailoredId(scenario);
            var tailored = TailoredMarketStresses.FirstOrDefault(x => x.Id.Equals(tailoredId, StringComparison.OrdinalIgnoreCase));
            return tailored is null
                ? "Tailored: " + tailoredId
                : $"Tailored: {tailored.Name} [{tailored.Id}]";
        }

        // Any other scenario, such as "Base", is shown unchanged.
        return scenario;
    }

    /// <summary>
    /// Scenario under which the shown results were actually calculated: the last
    /// package's own label (scenario + bucket), not the live entry-panel selection,
    /// which only takes effect on the next recalculation.
    /// </summary>
    public string ResultsScenarioDisplay
    {
        get
        {
            // Once any package exists, the stored label is used even if the selection has changed
            // since. Before the first calculation, the live selection is shown.
            if (_lastCalculationPackage is not null)
            {
                return _resultsScenarioLabel;
            }
            return ActiveScenarioDisplay;
        }
    }

    /// <summary>
    /// A blank summary scenario is labelled "Base". The label is built with the bucket and stress
    /// settings current at the time of the call.
    /// </summary>
    private string PackageScenarioLabel(MimeNo.Models.CalculationPackage package)
        => ScenarioDisplay(
            string.IsNullOrWhiteSpace(package.Summary.ActiveScenario) ? "Base" : package.Summary.ActiveScenario,
            package.Summary.ActiveKeyRateBucket);

    /// <summary>
    /// The displayed results are a stressed projection — framed as such in the
    /// UI (scenario results banner) so stressed cases cannot read as the base case.
    /// </summary>
    public bool IsScenarioResult
        => _lastCalculationPackage is not null
            && !string.IsNullOrWhiteSpace(_lastCalculationPackage.Summary.ActiveScenario)
            && !_lastCalculationPackage.Summary.ActiveScenario.Equals("Base", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Per-regime scenario caveat text, built from the same
    /// ResultsScenarioDisplay/IsScenarioResult fields the scenario banner reads, so each
    /// regime tab's note always names the identical scenario as the banner — never this
    /// panel's live entry-panel selection (which differs until the next recalculation).
    /// </summary>
    public string SolvencyIiScenarioNote
    {
        get
        {
            // The linked-liability sentence is added only when some liability has a positive
            // ALVIRIO_MarketSensitivity, since otherwise no liability moves with its backing units.
            var caveat = IsScenarioResult
                && Liabilities.Any(x => x.AlvirioMarketSensitivity > 0)
                ? "Own funds, SCR and ratio are recalculated on the scenario balance sheet. Liabilities linked to their assets (ALVIRIO_MarketSensitivity) move with the units that back them."
                : IsScenarioResult
                    ? "Own funds, SCR and ratio are recalculated on the scenario balance sheet."
                    : string.Empty;
            // With no scenario result, the caveat is empty and the note reduces to "Active
            // scenario: X".
            return ResultsScenarioNote(caveat);
        }
    }

    /// <summary>
    /// No extra condition applies here, so every scenario result gets this caveat.
    /// </summary>
    public string IcsScenarioNote
        => ResultsScenarioNote(IsScenarioResult
            ? "Assets, current estimate, MOCE and the capital requirement are recalculated. Supplied capital resources and supplied MAV balance-sheet totals stay at their Base values, so the ratio compares Base capital with the scenario requirement."
            : string.Empty);

    public string BermudaScenarioNote
    {
        get
        {
            // The first caveat applies when eligible capital is user-supplied or a full ECR is
            // set. Otherwise capital is described as the scenario's net assets.
            var caveat = !IsScenarioResult
                ? string.Empty
                : BermudaBscrSummary.EligibleCapitalIsUserSupplied
                    || _run.BermudaBscrSettings?.FullEcr is not null
                    ? "Charges and the EBS balance sheet are recalculated. The supplied eligible capital and ECR stay at their Base values, and the SBA result (a Base run) is not linked."
                    : "Charges and the EBS balance sheet are recalculated; capital is the scenario's net assets. The SBA result (a Base run) is not linked.";
            return ResultsScenarioNote(caveat);
        }
    }

    /// <summary>
    /// Like the ICS note, this caveat appears for every scenario result.
    /// </summary>
    public string NaicScenarioNote
        => ResultsScenarioNote(IsScenarioResult
            ? "Statutory values entered in the NAIC_ columns and on the NAIC tab stay as entered; only values that default to market value or best estimate follow the scenario."
            : string.Empty);

    /// <summary>The shared scenario frame: "Active scenario: X" plus a regime's
    /// caveat when it applies.</summary>
    private string ResultsScenarioNote(string caveat)
        => caveat.Length == 0
            ? "Active scenario: " + ResultsScenarioDisplay
            : "Active scenario: " + ResultsScenarioDisplay + ". " + caveat;

    /// <summary>
    /// Notifies every property derived from the last package's scenario in one pass. A new regime
    /// note has to be listed here, or its binding keeps showing the previous text.
    /// </summary>
    private void RaiseResultsScenarioChanged()
    {
        foreach (var p in new[]
        {
            nameof(ResultsScenarioDisplay), nameof(IsScenarioResult),
            nameof(SolvencyIiScenarioNote), nameof(IcsScenarioNote),
            nameof(BermudaScenarioNote), nameof(NaicScenarioNote),
            nameof(LicatScenarioNote), nameof(MctScenarioNote),
            nameof(CrossScenarioNote), nameof(LagicScenarioNote),
            nameof(HkRbcScenarioNote), nameof(SgRbcScenarioNote),
            nameof(SstScenarioNote), nameof(SamScenarioNote), nameof(SandPScenarioNote)
        })
            RaisePropertyChanged(p);
    }
    
    /// <summary>
    /// A private alias returning the same run object as `_run`.
    /// </summary>
    private RunModel Model => _run;

    public bool IsScenarioCalculationInProgress
    {
        get => _isScenarioCalculationInProgress;
        private set
        {
            // `SetProperty` reports false when the value is unchanged, so the dependent gates are
            // re-notified only on a real transition.
            if (!SetProperty(ref _isScenarioCalculationInProgress, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsScenarioSelectionEnabled));
            RaisePropertyChanged(nameof(IsInteractionEnabled));
            RaisePropertyChanged(nameof(IsKeyRateScenarioSelectionEnabled));
        }
    }

    public bool IsScenarioSelectionEnabled => !IsScenarioCalculationInProgress;

    public bool IsImportInProgress => _isImportInProgress;

    /// <summary>
    /// Every one of the four activities must be idle. For example, an import in progress disables
    /// interaction regardless of the other flags.
    /// </summary>
    public bool IsInteractionEnabled =>
        !IsImportInProgress && IsScenarioSelectionEnabled && !IsRegimeActivationInProgress && !IsRecalculationInProgress;

    public bool IsRecalculationInProgress
    {
        get => _isRecalculationInProgress;
        private set
        {
            if (!SetProperty(ref _isRecalculationInProgress, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsInteractionEnabled));
        }
    }

    public bool IsRegimeActivationInProgress
    {
        get => _isRegimeActivationInProgress;
        private set
        {
            if (!SetProperty(ref _isRegimeActivationInProgress, value))
            {
                return;
            }

            RaisePropertyChanged(nameof(IsInteractionEnabled));
        }
    }

    public string RegimeActivationText
    {
        get => _regimeActivationText;
        private set => SetProperty(ref _regimeActivationText, value);
    }

    public string RegimeActivationDetailText
    {
        get => _regimeActivationDetailText;
        private set => SetProperty(ref _regimeActivationDetailText, value);
    }

    /// <summary>
    /// `IsImportInProgress` has no setter, so the import state is changed through this method. The
    /// property name is passed explicitly because the call does not come from that property.
    /// </summary>
    public void SetImportInProgress(bool value)
    {
        if (!SetProperty(ref _isImportInProgress, value, nameof(IsImportInProgress)))
        {
            return;
        }

        RaisePropertyChanged(nameof(IsInteractionEnabled));
    }

    /// <summary>
    /// The bucket picker is enabled only under a key-rate scenario and only while no scenario
    /// calculation is running.
    /// </summary>
    public bool IsKeyRateScenarioSelectionEnabled => IsKeyRateScenario && !IsScenarioCalculationInProgress;

    public string ScenarioProgressText
    {
        get => _scenarioProgressText;
        private set => SetProperty(ref _scenarioProgressText, value);
    }

    public bool IsSensitivityCalculationInProgress
    {
        get => _isSensitivityCalculationInProgress;
        private set
        {
            if (!SetProperty(ref _isSensitivityCalculationInProgress, value)) return;
            // The idle flag is the negation of this one, so it is notified only when this value
            // actually changes.
            RaisePropertyChanged(nameof(IsSensitivityCalculationIdle));
        }
    }

    public bool IsSensitivityCalculationIdle => !IsSensitivityCalculationInProgress;

    public string SensitivityProgressText
    {
        get => _sensitivityProgressText;
        private set => SetProperty(ref _sensitivityProgressText, value);
    }

    public bool IsProjectionCalculationInProgress
    {
        get => _isProjectionCalculationInProgress;
        private set
        {
            if (!SetProperty(ref _isProjectionCalculationInProgress, value)) return;
            // As with sensitivities, the idle flag is re-raised only on a real change.
            RaisePropertyChanged(nameof(IsProjectionCalculationIdle));
        }
    }

    public bool IsProjectionCalculationIdle => !IsProjectionCalculationInProgress;

    public string ProjectionProgressText
    {
        get => _projectionProgressText;
        private set => SetProperty(ref _projectionProgressText, value);
    }

    public double ProjectionProgressValue
    {
        get => _projectionProgressValue;
        private set => SetProperty(ref _projectionProgressValue, value);
    }

    public double ProjectionProgressMaximum
    {
        get => _projectionProgressMaximum;
        // The maximum is clamped to at least 1, so a zero or negative total shows as 1.
        private set => SetProperty(ref _projectionProgressMaximum, Math.Max(1, value));
    }

    public double ProjectionWorkProgressValue
    {
        get => _projectionWorkProgressValue;
        // Negative work progress is clamped to 0. `ProjectionProgressValue` above is not clamped.
        private set => SetProperty(ref _projectionWorkProgressValue, Math.Max(0, value));
    }

    public double ProjectionWorkProgressMaximum
    {
        get => _projectionWorkProgressMaximum;
        // Clamped the same way as `ProjectionProgressMaximum`, so a total of 0 becomes 1.
        private set => SetProperty(ref _projectionWorkProgressMaximum, Math.Max(1, value));
    }

    public bool ProjectionWorkProgressIsIndeterminate
    {
        get => _projectionWorkProgressIsIndeterminate;
        private set => SetProperty(ref _projectionWorkProgressIsIndeterminate, value);
    }

    public string ProjectionTimingText
    {
        get => _projectionTimingText;
        private set => SetProperty(ref _projectionTimingText, value);
    }

    public string SelectedProjectionScenarioId
    {
        get => _selectedProjectionScenarioId;
        set
        {
            // Null becomes empty. A change that differs only in case is ignored.
            var normalized = value ?? string.Empty;
            if (_selectedProjectionScenarioId.Equals(normalized, StringComparison.OrdinalIgnoreCase)) return;
            _selectedProjectionScenarioId = normalized;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(SelectedProjectionScenario));
            // Either shows the projection already cached for the chosen scenario or clears the
            // display. Nothing is recalculated here.
            ShowCachedProjectionOrClear(normalized);
        }
    }

    /// <summary>
    /// Null when no projection scenario's id matches the selection, ignoring case.
    /// </summary>
    public ProjectionScenarioInput? SelectedProjectionScenario
        => ProjectionScenarios.FirstOrDefault(x => x.ScenarioId.Equals(SelectedProjectionScenarioId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Passes through the fixed list of construction modes for the picker.
    /// </summary>
    public IReadOnlyList<string> ProjectionCurveConstructionModeValues => ProjectionCurveConstructionModes.All;

    public IReadOnlyList<string> ProjectionSpreadModeValues => ProjectionSpreadModes.All;
}
