/*
 * Builds the statutory balance-sheet summary for one projection scenario year and writes per-line
 * audit rows into the caller's collection. Populate first checks the opening package. At time zero
 * it copies the opening summary as it is. At later years it pairs each opening ledger line with
 * exactly one projected input row, resolves that row through TryResolve, and reruns
 * NaicRiskBasedCapitalEngine.CalculateStatutoryBalanceSheet on a throwaway RunModel holding only
 * those lines and one control row. PopulateDerived instead checks and copies a package that has
 * already been calculated. Any failure goes through SetUnavailable, which clears every summary
 * field and records a Partial status with a note.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

/// <summary>
/// The class declares no fields, and Populate calls only static helpers, so one instance can serve
/// any number of rows.
/// </summary>
internal sealed class NaicProjectionStatutoryEngine
{
    /// <summary>
    /// Returns true only when the row receives a complete summary; false means the row was marked
    /// unavailable. Audit rows are appended on both paths and the collection is never cleared. The
    /// opening package is dereferenced without a null check.
    /// </summary>
    public bool Populate(
        RunModel run,
        ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage opening,
        ICollection<NaicProjectionStatutoryLineResult> auditRows)
    {
        // If the opening summary fails this check, the method returns before writing any audit
        // row.
        if (!ValidOpeningSummary(opening.StatutoryBalanceSheet))
        {
            SetUnavailable(row, "The opening statutory balance sheet must be Complete, finite and reconciled.");
            return false;
        }

        // A null line list is treated as empty. An empty ledger with a valid summary passes the
        // checks below, and at later years it then needs zero projected rows.
        var openingLines = opening.StatutoryBalanceSheetLines ?? new List<NaicStatutoryBalanceSheetLineResult>();
        var openingGroups = openingLines
            .Where(x => !string.IsNullOrWhiteSpace(x.LineId))
            .GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        // Blank IDs are filtered out of the groups, and IDs that match after trimming and case
        // folding merge into one group, so either case makes the counts differ. For example, lines
        // "A", " a " and "B" give two groups for three lines and are rejected.
        if (openingGroups.Count != openingLines.Count
            || openingGroups.Any(x => x.Value.Count != 1)
            || openingLines.Any(x => !ValidOpeningLine(x)))
        {
            SetUnavailable(row, "Opening statutory ledger rows must be Complete with unique nonblank line IDs and finite type-specific amounts.");
            return false;
        }

        // Time zero is detected by Step 0 or by a projection year within 1e-10 of zero. On that
        // path no projected input or control row is read.
        if (row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10)
        {
            foreach (var openingLine in openingLines)
            {
                auditRows.Add(ToAudit(scenario, row, openingLine, NaicProjectionMethod.DirectAmount, openingLine.Status,
                    "Opening annual-statement row."));
            }

            CopySummary(row, opening.StatutoryBalanceSheet);
            row.NaicStatutoryProjectionStatus = "T0 — Complete";
            row.NaicStatutoryProjectionNote = "Opening US SAP ledger and admission controls.";
            return true;
        }

        // Input rows must match the scenario ID case-insensitively and the year within SameYear's
        // 1e-8. Rows for other scenarios or years are ignored without any audit row.
        var inputRows = (run.NaicProjectionStatutoryLines ??
                         new System.Collections.ObjectModel.ObservableCollection<NaicProjectionStatutoryLineInput>())
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)
                        && SameYear(x.ProjectionYear, row.ProjectionYear)).ToList();
        // Blank-ID rows are kept out of the groups so they can never match an opening line. The
        // loop below reports them separately.
        var inputGroups = inputRows.Where(x => !string.IsNullOrWhiteSpace(x.LineId))
            .GroupBy(x => x.LineId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToList(), StringComparer.OrdinalIgnoreCase);
        var projected = new List<NaicStatutoryBalanceSheetLineInput>();
        var issues = new List<string>();
        // Each blank-ID row adds one issue and one Partial audit row with no LineId. Its amounts
        // are the raw input values, and its type and admitted fields are left at their defaults.
        foreach (var input in inputRows.Where(x => string.IsNullOrWhiteSpace(x.LineId)))
        {
            issues.Add("Projected statutory line ID is required.");
            auditRows.Add(new NaicProjectionStatutoryLineResult
            {
                ScenarioId = scenario.ScenarioId,
                ProjectionYear = row.ProjectionYear,
                ProjectionDate = row.ProjectionDate,
                Method = input.Method,
                StatementAmount = input.StatementAmountValue,
                NonAdmittedAmount = input.NonAdmittedAmountValue,
                ReportedAdmittedAmount = input.ReportedAdmittedAmountValue,
                TacEligibleAmount = input.TacEligibleAmountValue,
                Status = NaicCalculationStatus.Partial,
                Source = input.Source,
                CoverageNote = "Projected statutory line ID is required."
            });
        }

        // The walk is driven by the opening ledger, so every opening line must find exactly one
        // input row by trimmed, case-insensitive ID.
        foreach (var groupPair in openingGroups)
        {
            var openingLine = groupPair.Value[0];
            // TryGetValue leaves entries null when the ID is absent. A missing row is audited from
            // the opening line's amounts under ScaleOpening with Partial status, while each
            // duplicate is audited from its own input values.
            inputGroups.TryGetValue(groupPair.Key, out var entries);
            if (entries is null || entries.Count != 1)
            {
                var issue = entries is null
                    ? $"Missing projected statutory row '{groupPair.Key}'."
                    : $"Duplicate projected statutory row '{groupPair.Key}'.";
                issues.Add(issue);
                if (entries is null)
                {
                    auditRows.Add(ToAudit(scenario, row, openingLine, NaicProjectionMethod.ScaleOpening,
                        NaicCalculationStatus.Partial, issue));
                }
                else
                {
                    foreach (var duplicate in entries)
                    {
                        auditRows.Add(ToInputAudit(scenario, row, openingLine, duplicate, issue));
                    }
                }

                // Skipping resolution leaves projected shorter than openingGroups, and that
                // shortfall alone forces the failure further down.
                continue;
            }

            var input = entries[0];
            // In the issue list the TryResolve message is prefixed with the line ID, while the
            // audit note carries the bare message.
            if (!TryResolve(openingLine, input, out var line, out var resolveIssue))
            {
                issues.Add($"{groupPair.Key}: {resolveIssue}");
                auditRows.Add(ToInputAudit(scenario, row, openingLine, input, resolveIssue));
                continue;
            }

            projected.Add(line);
        }

        // These are input IDs with no opening line. Every row under such an ID is audited, and
        // none of them is resolved.
        var unexpected = inputGroups.Keys.Where(x => !openingGroups.ContainsKey(x)).ToList();
        if (unexpected.Count > 0)
        {
            issues.Add("Unexpected projected statutory line IDs: " + string.Join(", ", unexpected));
            foreach (var id in unexpected)
            {
                foreach (var unexpectedInput in inputGroups[id])
                {
                    auditRows.Add(new NaicProjectionStatutoryLineResult
                    {
                        ScenarioId = scenario.ScenarioId,
                        ProjectionYear = row.ProjectionYear,
                        ProjectionDate = row.ProjectionDate,
                        LineId = unexpectedInput.LineId,
                        Method = unexpectedInput.Method,
                        StatementAmount = unexpectedInput.StatementAmountValue,
                        NonAdmittedAmount = unexpectedInput.NonAdmittedAmountValue,
                        ReportedAdmittedAmount = unexpectedInput.ReportedAdmittedAmountValue,
                        TacEligibleAmount = unexpectedInput.TacEligibleAmountValue,
                        Status = NaicCalculationStatus.Partial,
                        Source = unexpectedInput.Source,
                        CoverageNote = "Line ID does not exist in the opening statutory ledger."
                    });
                }
            }
        }

        // Control rows use the same scenario and year filter, and exactly one must match.
        var controlInputs = (run.NaicProjectionStatutoryControls ??
                             new System.Collections.ObjectModel.ObservableCollection<NaicProjectionStatutoryControlInput>())
            .Where(x => string.Equals(x.ScenarioId, scenario.ScenarioId, StringComparison.OrdinalIgnoreCase)
                        && SameYear(x.ProjectionYear, row.ProjectionYear)).ToList();
        if (controlInputs.Count != 1)
        {
            issues.Add(controlInputs.Count == 0
                ? "Missing projected statutory control row."
                : "Duplicate projected statutory control rows.");
        }

        // Every issue is gathered before failing, so one note reports them all, trimmed to five by
        // JoinIssues.
        if (issues.Count > 0 || projected.Count != openingGroups.Count || controlInputs.Count != 1)
        {
            SetUnavailable(row, JoinIssues(issues));
            return false;
        }

        var control = controlInputs[0];
        // The fresh RunModel carries only the resolved lines and the mapped control, whose Notes
        // maps to Note. Every other property keeps its RunModel default.
        var projectedRun = new RunModel
        {
            NaicStatutoryBalanceSheetLines = new System.Collections.ObjectModel.ObservableCollection<NaicStatutoryBalanceSheetLineInput>(projected),
            NaicStatutoryBalanceSheetControl =
                new NaicStatutoryBalanceSheetControlInput
                {
                    ExpectedAdmittedAssets = control.ExpectedAdmittedAssets,
                    ExpectedTotalLiabilities = control.ExpectedTotalLiabilities,
                    ExpectedCapitalAndSurplus = control.ExpectedCapitalAndSurplus,
                    ExpectedAssetValuationReserve = control.ExpectedAssetValuationReserve,
                    ExpectedInterestMaintenanceReserve = control.ExpectedInterestMaintenanceReserve,
                    ExpectedTacEligibleAssetValuationReserve = control.ExpectedTacEligibleAssetValuationReserve,
                    ExpectedAdmittedDeferredTaxAsset = control.ExpectedAdmittedDeferredTaxAsset,
                    ExpectedDeferredTaxLiability = control.ExpectedDeferredTaxLiability,
                    Tolerance = control.Tolerance,
                    Source = control.Source,
                    Note = control.Notes
                }
        };
        // A new package receives the recalculated lines and summary, and the boolean result
        // reports whether the controls passed.
        var package = new NaicRbcCalculationPackage();
        var controlsOk = NaicRiskBasedCapitalEngine.CalculateStatutoryBalanceSheet(projectedRun, package);
        foreach (var lineResult in package.StatutoryBalanceSheetLines)
        {
            // Single works here because validation above admitted only IDs with exactly one input
            // row. The lookup recovers which method produced each line.
            var method = inputGroups[lineResult.LineId.Trim()].Single();
            // Line audits are written before the summary check, so a failing evaluation still
            // leaves per-line detail behind.
            auditRows.Add(ToAudit(scenario, row, lineResult, method.Method, lineResult.Status,
                lineResult.Message));
        }

        // The projected summary passes the same gate as the opening one: expected values must be
        // present and every difference must sit within tolerance. The package's own message is
        // preferred as the note when there is one.
        if (!controlsOk || !ValidOpeningSummary(package.StatutoryBalanceSheet))
        {
            SetUnavailable(row, string.IsNullOrWhiteSpace(package.StatutoryBalanceSheet.Message)
                ? "Projected statutory evaluation did not produce a complete, finite balance sheet."
                : package.StatutoryBalanceSheet.Message);
            return false;
        }

        CopySummary(row, package.StatutoryBalanceSheet);
        row.NaicStatutoryProjectionStatus = "Complete";
        row.NaicStatutoryProjectionNote = package.StatutoryBalanceSheet.Message;
        return true;
    }

    /// <summary>
    /// Used when a package has already been calculated elsewhere, so no projected inputs or
    /// controls are read. Its gate is looser than ValidOpeningSummary: it checks only status,
    /// ControlPassed and the finiteness of fifteen summary values, not the expected values, the
    /// differences or a non-negative tolerance.
    /// </summary>
    internal static bool PopulateDerived(ProjectionScenarioInput scenario, ProjectionScenarioYearResult row,
        NaicRbcCalculationPackage package, ICollection<NaicProjectionStatutoryLineResult> auditRows)
    {
        var opening = row.Step == 0 || Math.Abs(row.ProjectionYear) <= 1e-10;
        // Each line is audited as DirectAmount before the summary check, so audit rows appear even
        // when the method returns false. ToAudit still downgrades any line holding a non-finite
        // amount to Partial.
        foreach (var line in package.StatutoryBalanceSheetLines)
        {
            auditRows.Add(ToAudit(scenario, row, line, NaicProjectionMethod.DirectAmount, line.Status,
                opening ? "Opening US SAP ledger derived from line items." : "Projected US SAP ledger derived from projected line items."));
        }

        var summary = package.StatutoryBalanceSheet;
        var finite = new[]
        {
            summary.GrossAssets, summary.NonAdmittedAssets, summary.AdmittedAssets, summary.ReserveLiabilities,
            summary.OtherLiabilities, summary.TotalLiabilities, summary.CalculatedCapitalAndSurplus,
            summary.ReportedCapitalAndSurplus, summary.AssetValuationReserve, summary.InterestMaintenanceReserve,
            summary.TacEligibleAssetValuationReserve, summary.AdmittedDeferredTaxAsset, summary.DeferredTaxLiability,
            summary.NonAdmittedInsuranceAffiliateCarryingValue, summary.Tolerance
        }.All(double.IsFinite);
        if (summary.Status != NaicCalculationStatus.Complete || !summary.ControlPassed || !finite)
        {
            SetUnavailable(row, string.IsNullOrWhiteSpace(summary.Message)
                ? "The derived statutory balance sheet is incomplete for this projection date."
                : summary.Message);
            return false;
        }

        CopySummary(row, summary);
        row.NaicStatutoryProjectionStatus = opening ? "T0 — Complete" : "Complete";
        row.NaicStatutoryProjectionNote = summary.Message;
        return true;
    }

    /// <summary>
    /// The descriptive fields come from the opening line, and source and note come from the input.
    /// The out line is partly filled even on failure, and the caller uses it only when the method
    /// returns true.
    /// </summary>
    private static bool TryResolve(NaicStatutoryBalanceSheetLineResult opening, NaicProjectionStatutoryLineInput input,
        out NaicStatutoryBalanceSheetLineInput projected, out string message)
    {
        projected = new NaicStatutoryBalanceSheetLineInput
        {
            LineId = opening.LineId.Trim(),
            LineType = opening.LineType,
            StatementReference = opening.StatementReference,
            Description = opening.Description,
            AdmissionTreatment = opening.AdmissionTreatment,
            AdmissionAuthority = opening.AdmissionAuthority,
            Source = input.Source,
            Note = input.Notes
        };
        // Under ScaleOpening the input is a factor applied to the opening value; under any other
        // defined method it is the amount itself. The result is rounded to cents, away from zero.
        // For example, an opening of 2000 with factor 0.5 gives 1000.00, while DirectAmount 0.5
        // gives 0.50 whatever the opening value.
        double Resolve(double openingValue, double inputValue) =>
            R(input.Method == NaicProjectionMethod.ScaleOpening ? openingValue * inputValue : inputValue);

        if (!Enum.IsDefined(input.Method))
        {
            message = "Projection method is not supported.";
            return false;
        }

        // A source and a finite statement value are required under every method.
        if (string.IsNullOrWhiteSpace(input.Source) || !Finite(input.StatementAmountValue))
        {
            message = "StatementAmountValue and source are required.";
            return false;
        }
        // Only the statement factor is rejected when negative before scaling. Admission and
        // TAC-eligible inputs are checked for non-negativity separately below.
        if (input.Method == NaicProjectionMethod.ScaleOpening && input.StatementAmountValue!.Value < 0d)
        {
            message = "Opening scale factors cannot be negative.";
            return false;
        }

        // The opening amount's presence was ensured by ValidOpeningLine. A large factor can
        // overflow to infinity, for example 1e300 × 1e10, which the next check catches.
        projected.StatementAmount = Resolve(opening.StatementAmount!.Value, input.StatementAmountValue!.Value);
        if (!double.IsFinite(projected.StatementAmount!.Value))
        {
            message = "The resolved projected statement amount is not finite.";
            return false;
        }

        // This check runs after resolution, so a DirectAmount of -5 on an asset line fails here,
        // as would any other negative result outside IMR and capital and surplus.
        if (opening.LineType is not (NaicStatutoryBalanceSheetLineType.InterestMaintenanceReserve
            or NaicStatutoryBalanceSheetLineType.CapitalAndSurplus)
            && projected.StatementAmount < 0d)
        {
            message = "Only projected capital and surplus or IMR may be negative.";
            return false;
        }

        // Asset-like lines need both admission inputs, and they must be finite and non-negative
        // whatever the method. Under ScaleOpening an opening non-admitted amount of 200 with
        // factor 0.5 resolves to 100.00.
        if (opening.LineType is NaicStatutoryBalanceSheetLineType.Asset
            or NaicStatutoryBalanceSheetLineType.DeferredTaxAsset
            or NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset)
        {
            if (!FiniteNonNegative(input.NonAdmittedAmountValue) || !FiniteNonNegative(input.ReportedAdmittedAmountValue))
            {
                message = "Asset rows require non-admitted and reported-admitted values.";
                return false;
            }

            projected.NonAdmittedAmount = Resolve(opening.NonAdmittedAmount!.Value, input.NonAdmittedAmountValue!.Value);
            projected.ReportedAdmittedAmount =
                Resolve(opening.ReportedAdmittedAmount!.Value, input.ReportedAdmittedAmountValue!.Value);
            if (!double.IsFinite(projected.NonAdmittedAmount!.Value)
                || !double.IsFinite(projected.ReportedAdmittedAmount!.Value)
                || projected.NonAdmittedAmount < 0d || projected.ReportedAdmittedAmount < 0d)
            {
                message = "Resolved projected admission amounts must be finite and non-negative.";
                return false;
            }
        }
        else if (input.NonAdmittedAmountValue.HasValue || input.ReportedAdmittedAmountValue.HasValue)
        {
            message = "Non-asset rows must leave admission values blank.";
            return false;
        }

        // An AVR line must carry a finite, non-negative TAC-eligible input, resolved by the same
        // method as the other amounts.
        if (opening.LineType == NaicStatutoryBalanceSheetLineType.AssetValuationReserve)
        {
            if (!FiniteNonNegative(input.TacEligibleAmountValue))
            {
                message = "AVR requires a TAC-eligible value.";
                return false;
            }

            projected.TacEligibleAmount = Resolve(opening.TacEligibleAmount!.Value, input.TacEligibleAmountValue!.Value);
            if (!double.IsFinite(projected.TacEligibleAmount!.Value) || projected.TacEligibleAmount < 0d)
            {
                message = "The resolved projected TAC-eligible AVR amount must be finite and non-negative.";
                return false;
            }
        }
        else if (input.TacEligibleAmountValue.HasValue)
        {
            message = "Only AVR may carry a TAC-eligible value.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Builds an audit row from a calculated or opening line. Non-finite amounts are shown as null,
    /// and in that case the status drops to Partial and the caller's note is replaced.
    /// </summary>
    private static NaicProjectionStatutoryLineResult ToAudit(ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row, NaicStatutoryBalanceSheetLineResult source, NaicProjectionMethod method,
        NaicCalculationStatus status, string note)
    {
        return new NaicProjectionStatutoryLineResult
        {
            ScenarioId = scenario.ScenarioId,
            ProjectionYear = row.ProjectionYear,
            ProjectionDate = row.ProjectionDate,
            LineId = source.LineId,
            LineType = source.LineType,
            StatementReference = source.StatementReference,
            Description = source.Description,
            AdmissionTreatment = source.AdmissionTreatment,
            AdmissionAuthority = source.AdmissionAuthority,
            Method = method,
            StatementAmount = FiniteOrNull(source.StatementAmount),
            NonAdmittedAmount = FiniteOrNull(source.NonAdmittedAmount),
            CalculatedAdmittedAmount = FiniteOrNull(source.CalculatedAdmittedAmount),
            ReportedAdmittedAmount = FiniteOrNull(source.ReportedAdmittedAmount),
            TacEligibleAmount = FiniteOrNull(source.TacEligibleAmount),
            AdmittedDifference = FiniteOrNull(source.AdmittedDifference),
            Status = AuditAmountsFinite(source) ? status : NaicCalculationStatus.Partial,
            Source = source.Source,
            CoverageNote = AuditAmountsFinite(source)
                ? note
                : "Projected statutory line arithmetic produced a non-finite amount; its amounts are not shown."
        };
    }

    /// <summary>
    /// Describes a rejected input row: the descriptive fields come from the opening line, but the
    /// ID and amounts are the raw input values, so ScaleOpening rows show factors rather than
    /// resolved amounts. The status is always Partial, and the calculated-admitted and difference
    /// fields stay unset.
    /// </summary>
    private static NaicProjectionStatutoryLineResult ToInputAudit(ProjectionScenarioInput scenario,
        ProjectionScenarioYearResult row, NaicStatutoryBalanceSheetLineResult opening,
        NaicProjectionStatutoryLineInput input, string note)
    {
        return new NaicProjectionStatutoryLineResult
        {
            ScenarioId = scenario.ScenarioId,
            ProjectionYear = row.ProjectionYear,
            ProjectionDate = row.ProjectionDate,
            LineId = input.LineId,
            LineType = opening.LineType,
            StatementReference = opening.StatementReference,
            Description = opening.Description,
            AdmissionTreatment = opening.AdmissionTreatment,
            AdmissionAuthority = opening.AdmissionAuthority,
            Method = input.Method,
            StatementAmount = FiniteOrNull(input.StatementAmountValue),
            NonAdmittedAmount = FiniteOrNull(input.NonAdmittedAmountValue),
            ReportedAdmittedAmount = FiniteOrNull(input.ReportedAdmittedAmountValue),
            TacEligibleAmount = FiniteOrNull(input.TacEligibleAmountValue),
            Status = NaicCalculationStatus.Partial,
            Source = input.Source,
            CoverageNote = note
        };
    }

    /// <summary>
    /// The row receives the reported capital and surplus, not the calculated one.
    /// </summary>
    private static void CopySummary(ProjectionScenarioYearResult row, NaicStatutoryBalanceSheetResult result)
    {
        row.NaicStatutoryGrossAssets = result.GrossAssets;
        row.NaicStatutoryNonAdmittedAssets = result.NonAdmittedAssets;
        row.NaicStatutoryAdmittedAssets = result.AdmittedAssets;
        row.NaicStatutoryReserveLiabilities = result.ReserveLiabilities;
        row.NaicStatutoryOtherLiabilities = result.OtherLiabilities;
        row.NaicStatutoryTotalLiabilities = result.TotalLiabilities;
        row.NaicStatutoryCapitalAndSurplus = result.ReportedCapitalAndSurplus;
        row.NaicStatutoryAssetValuationReserve = result.AssetValuationReserve;
        row.NaicStatutoryInterestMaintenanceReserve = result.InterestMaintenanceReserve;
        row.NaicStatutoryTacEligibleAssetValuationReserve = result.TacEligibleAssetValuationReserve;
        row.NaicStatutoryAdmittedDeferredTaxAsset = result.AdmittedDeferredTaxAsset;
        row.NaicStatutoryDeferredTaxLiability = result.DeferredTaxLiability;
        row.NaicStatutoryNonAdmittedInsuranceAffiliate = result.NonAdmittedInsuranceAffiliateCarryingValue;
        row.NaicStatutoryControlTolerance = result.Tolerance;
    }

    /// <summary>
    /// Clearing first prevents values from an earlier success from surviving a failure. The T0
    /// label depends only on Step, so a row with year zero but a nonzero step is labelled plain
    /// Partial.
    /// </summary>
    private static void SetUnavailable(ProjectionScenarioYearResult row, string message)
    {
        ClearSummary(row);
        row.NaicStatutoryProjectionStatus = row.Step == 0 ? "T0 — Partial" : "Partial";
        row.NaicStatutoryProjectionNote = message;
    }

    private static void ClearSummary(ProjectionScenarioYearResult row)
    {
        row.NaicStatutoryGrossAssets = null;
        row.NaicStatutoryNonAdmittedAssets = null;
        row.NaicStatutoryAdmittedAssets = null;
        row.NaicStatutoryReserveLiabilities = null;
        row.NaicStatutoryOtherLiabilities = null;
        row.NaicStatutoryTotalLiabilities = null;
        row.NaicStatutoryCapitalAndSurplus = null;
        row.NaicStatutoryAssetValuationReserve = null;
        row.NaicStatutoryInterestMaintenanceReserve = null;
        row.NaicStatutoryTacEligibleAssetValuationReserve = null;
        row.NaicStatutoryAdmittedDeferredTaxAsset = null;
        row.NaicStatutoryDeferredTaxLiability = null;
        row.NaicStatutoryNonAdmittedInsuranceAffiliate = null;
        row.NaicStatutoryControlTolerance = null;
    }

    /// <summary>
    /// Year matching allows 1e-8, which is wider than the 1e-10 test used for time zero.
    /// </summary>
    private static bool SameYear(double a, double b) => Math.Abs(a - b) <= 1e-8;
    private static bool Finite(double? value) => value.HasValue && double.IsFinite(value.Value);
    private static double? FiniteOrNull(double? value) => Finite(value) ? value : null;
    /// <summary>
    /// Null amounts pass this check, and only present values must be finite. Finite, by contrast,
    /// also requires a value to be present.
    /// </summary>
    private static bool AuditAmountsFinite(NaicStatutoryBalanceSheetLineResult line)
    {
        return new[]
        {
            line.StatementAmount, line.NonAdmittedAmount, line.CalculatedAdmittedAmount,
            line.ReportedAdmittedAmount, line.TacEligibleAmount, line.AdmittedDifference
        }.All(x => !x.HasValue || double.IsFinite(x.Value));
    }
    private static bool FiniteNonNegative(double? value) => Finite(value) && value!.Value >= 0d;
    /// <summary>
    /// An opening line passes when it is Complete with a nonblank ID, defined enums, a finite
    /// statement amount and finite optional amounts. Asset-like types also need non-negative
    /// admission amounts, and AVR needs a non-negative TAC-eligible amount. Negative statement
    /// amounts and extra fields are not rejected here.
    /// </summary>
    private static bool ValidOpeningLine(NaicStatutoryBalanceSheetLineResult line)
    {
        if (line.Status != NaicCalculationStatus.Complete || string.IsNullOrWhiteSpace(line.LineId)
            || !Enum.IsDefined(line.LineType) || !Enum.IsDefined(line.AdmissionTreatment)
            || !Finite(line.StatementAmount) || !AuditAmountsFinite(line))
        {
            return false;
        }

        if (line.LineType is NaicStatutoryBalanceSheetLineType.Asset
            or NaicStatutoryBalanceSheetLineType.DeferredTaxAsset
            or NaicStatutoryBalanceSheetLineType.InsuranceAffiliateAsset)
        {
            if (!FiniteNonNegative(line.NonAdmittedAmount) || !FiniteNonNegative(line.ReportedAdmittedAmount))
            {
                return false;
            }
        }

        return line.LineType != NaicStatutoryBalanceSheetLineType.AssetValuationReserve
               || FiniteNonNegative(line.TacEligibleAmount);
    }
    /// <summary>
    /// Three gates apply in order: Complete status, ControlPassed, all values finite and a
    /// non-negative tolerance; then all eight expected values present and finite; then each of the
    /// nine differences within tolerance in absolute value. With a tolerance of 0.01, a difference
    /// of -0.01 passes and 0.02 fails.
    /// </summary>
    private static bool ValidOpeningSummary(NaicStatutoryBalanceSheetResult summary)
    {
        var values = new[]
        {
            summary.GrossAssets, summary.NonAdmittedAssets, summary.AdmittedAssets, summary.ReserveLiabilities,
            summary.OtherLiabilities, summary.TotalLiabilities, summary.CalculatedCapitalAndSurplus,
            summary.ReportedCapitalAndSurplus, summary.AssetValuationReserve, summary.InterestMaintenanceReserve,
            summary.TacEligibleAssetValuationReserve, summary.AdmittedDeferredTaxAsset, summary.DeferredTaxLiability,
            summary.NonAdmittedInsuranceAffiliateCarryingValue, summary.AdmittedAssetsDifference,
            summary.TotalLiabilitiesDifference, summary.CapitalAndSurplusDifference,
            summary.BalanceSheetEquationDifference, summary.AssetValuationReserveDifference,
            summary.InterestMaintenanceReserveDifference, summary.TacEligibleAssetValuationReserveDifference,
            summary.AdmittedDeferredTaxAssetDifference, summary.DeferredTaxLiabilityDifference,
            summary.Tolerance
        };
        if (summary.Status != NaicCalculationStatus.Complete || !summary.ControlPassed
            || values.Any(x => !double.IsFinite(x)) || summary.Tolerance < 0d)
        {
            return false;
        }
        if (new double?[]
            {
                summary.ExpectedAdmittedAssets, summary.ExpectedTotalLiabilities, summary.ExpectedCapitalAndSurplus,
                summary.ExpectedAssetValuationReserve, summary.ExpectedInterestMaintenanceReserve,
                summary.ExpectedTacEligibleAssetValuationReserve, summary.ExpectedAdmittedDeferredTaxAsset,
                summary.ExpectedDeferredTaxLiability
            }.Any(x => !x.HasValue || !double.IsFinite(x.Value)))
        {
            return false;
        }

        return new[]
        {
            summary.AdmittedAssetsDifference, summary.TotalLiabilitiesDifference,
            summary.CapitalAndSurplusDifference, summary.BalanceSheetEquationDifference,
            summary.AssetValuationReserveDifference, summary.InterestMaintenanceReserveDifference,
            summary.TacEligibleAssetValuationReserveDifference, summary.AdmittedDeferredTaxAssetDifference,
            summary.DeferredTaxLiabilityDifference
        }.All(x => Math.Abs(x) <= summary.Tolerance);
    }
    /// <summary>
    /// Rounds to two decimals with midpoints away from zero, for example 2.345 stored exactly as
    /// 2.5 would be 3 at zero places.
    /// </summary>
    private static double R(double value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Blank issues are dropped and at most five are joined with spaces. With seven issues the note
    /// holds the first five followed by " 2 additional issue(s)."
    /// </summary>
    private static string JoinIssues(IEnumerable<string> issues)
    {
        var all = issues.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        return all.Count <= 5 ? string.Join(" ", all)
            : string.Join(" ", all.Take(5)) + $" {all.Count - 5} additional issue(s).";
    }
}
