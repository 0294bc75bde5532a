/*
 * Builds the ICS explanation panels for single line items and for individual result cells. For an
 * item, the first result row in the current ICS package whose ID matches the trimmed ID is turned
 * into a section, and EnsureCells then adds a placeholder step for every result cell the section
 * left out. An asset with no row falls back to its fund look-through rows, and otherwise to a
 * section saying no result exists. For a cell, the row's type and key are checked against
 * CellLookup, the row is mapped to the section that explains it, and the step tagged with that
 * cell is returned. Sections and derived contexts are cached on the ExplanationContext through
 * GetOrAdd, and nothing is explained while the context is not on the ICS basis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

// The ICS layer. It explains:
//
//   • one asset, liability, derivative or securities financing transaction through
//     its own ICS results;
//   • the look-through that charges a holding through the funds in which it is owned;
//   • its result cells, each under the charge it feeds.
public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
{
    public string RegimeKey => Regime;

    /// <summary>
    /// Returns null when the view is not on the ICS basis or the kind is not handled. A null ID
    /// becomes an empty string. If two result rows share an ID, only the first one found is
    /// explained.
    /// </summary>
    public ExplanationSection? Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!context.IcsOn)
        {
            return null;
        }

        var ics = context.Results.InsuranceCapitalStandard;
        // Trimming means " A1 " is looked up as "A1"; the comparison itself is left to Same.
        var key = (id ?? string.Empty).Trim();
        switch (kind)
        {
            case LineItemKind.Asset:
                var asset = ics.Assets.FirstOrDefault(x => Same(x.AssetId, key));
                // A holding inside a look-through fund has no row of its own: it is
                // charged only through its funds, and that is said, not left blank.
                return asset != null ? EnsureCells(AssetSection(asset, context), typeof(IcsAssetChargeResult)) : LookThroughOnlySection(context, key) ?? Missing(context, "asset", key);
            case LineItemKind.Liability:
                var liability = ics.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, key));
                return liability != null ? EnsureCells(LiabilitySection(liability, context), typeof(IcsLiabilityChargeResult)) : Missing(context, "liability", key);
            case LineItemKind.Derivative:
                var derivative = ics.Derivatives.FirstOrDefault(x => Same(x.DerivativeId, key));
                return derivative != null ? EnsureCells(DerivativeSection(derivative, context), typeof(IcsDerivativeChargeResult)) : Missing(context, "derivative", key);
            case LineItemKind.Sft:
                var sft = ics.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.TransactionId, key));
                return sft != null ? EnsureCells(SftSection(sft, context), typeof(IcsSftChargeResult)) : Missing(context, "securities financing transaction", key);
            case LineItemKind.OtherLiability:
                // Other liabilities are looked up in the run's inputs rather than in the ICS
                // results, so a section is always returned, even for an unknown ID.
                return OtherLiabilitySection(key, context);
            default:
                return null;
        }
    }

    // Cells on the regime's own rows: the side panel's human names, with the cell's
    // own label and formula, under the charge the cell belongs to for THIS item —
    // and the reason for a row whose value is not calculated under this calculation.
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // A cell is explained only if its row type is registered in CellLookup and the key is one
        // of that type's cells; anything else, including a null context, gives null.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null || !CellLookup.TryGetValue(row.GetType(), out var cells) || !cells.Contains(key))
        {
            return null;
        }
        if (!context.IcsOn)
        {
            // This view is not on the ICS basis: its figures are not the ICS's, so
            // no ICS cell is explained against them.
            return null;
        }

        // The key used to find the step can differ from the key asked for. NDSR audit keys get the
        // "NdsrAudit." prefix, and summary keys get "IcsSummary." unless they already start with
        // it in any case: "Ratio" becomes "IcsSummary.Ratio", while "icssummary.Ratio" is kept as
        // it is.
        var cell = key;
        // The four item result rows are explained by rebuilding the whole item section through the
        // registry, so a cell sees the same steps as the item panel. The tuple expressions assign
        // the rewritten cell key and then yield the section; for NDSR rows the key is rewritten
        // only when a section exists.
        ExplanationSection? section = row switch
        {
            IcsAssetChargeResult r => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Asset, r.AssetId, context),
            IcsLiabilityChargeResult r => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Liability, r.LiabilityId, context),
            IcsDerivativeChargeResult r => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Derivative, r.DerivativeId, context),
            IcsSftChargeResult r => ExplanationRegistry.ExplainItemSection(Regime, LineItemKind.Sft, r.TransactionId, context),
            IcsNdsrAuditRow r => NdsrAuditSection(r, context) is { } ndsrSection ? (cell = NdsrCell(key), ndsrSection).Item2 : null,
            IcsRatingAuditRow r => RatingAuditSection(r, context),
            IcsModuleResult r => ModuleSection(r, context),
            IcsChargeComponentResult r => ComponentSection(r, context),
            IcsInsuranceAuditRow r => InsuranceAuditSection(r, context),
            IcsLookThroughChargeRow r => LookThroughSection(r, context),
            IcsCalculationSummary r => (cell = key.StartsWith("IcsSummary.", StringComparison.OrdinalIgnoreCase) ? key : "IcsSummary." + key, SummarySection(r, ContextFor(r, context))).Item2,
            _ => null
        };
        // A section that has no step tagged with this cell gives no explanation rather than an
        // empty one.
        var step = section?.FindByCell(cell);
        return step is null ? null : new CellExplanation(step, section!);
    }

    // The summary block follows the view: the country-area summaries explain
    // their own calculation package against the basis the view shows (ESR, KICS,
    // ICS); everything else explains the current ICS run.
    private static ExplanationContext ContextFor(IcsCalculationSummary summary, ExplanationContext context)
    {
        // The current ICS summary keeps the caller's context. Any other summary is matched by
        // reference against the four country-area packages, first match wins, and is explained
        // with results swapped to that package. A summary matching none of them also keeps the
        // caller's context.
        var results = context.Results;
        if (ReferenceEquals(summary, results.InsuranceCapitalStandard.Summary))
        {
            return context;
        }

        var package = new[] { results.JapanEsr, results.KoreaKics, results.TaiwanIcs, results.ReplacedIcs }.FirstOrDefault(p => p is not null && ReferenceEquals(p.Summary, summary));
        if (package is null)
        {
            return context;
        }

        // A package with a blank basis is keyed under the regime name. The derived context is
        // cached per basis, so repeated cell lookups reuse it, and it carries over the snapshot.
        var basis = string.IsNullOrWhiteSpace(package.Summary.Basis) ? Regime : package.Summary.Basis;
        return context.GetOrAdd("ics-family|" + basis, () => new ExplanationContext(context.Run, results.WithIcsResults(package), context.Sba, context.Engine) { Snapshot = context.Snapshot })
            ?? context;
    }

    private static string NdsrCell(string key) => "NdsrAudit." + key;

    private static ExplanationBuilder NewBuilder(ExplanationContext context) => new(Regime, ExplanationRegistry.RegimeTitle(Regime), context.ReportingCurrency);

    /// <summary>
    /// With a null identity the section is rebuilt on every call; otherwise it is built once per
    /// context under an "ICS|" key.
    /// </summary>
    private static ExplanationSection Cached(ExplanationContext context, string? identity, Func<ExplanationSection> build)
        => identity is null ? build() : context.GetOrAdd("ICS|" + identity, build);

    /// <summary>
    /// Matches by reference, not by value, so two rows with equal contents keep their own
    /// positions. The result is -1 when the row is not in the list.
    /// </summary>
    private static int IndexOf<T>(IReadOnlyList<T> list, T row) where T : class
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], row))
            {
                return i;
            }
        }

        return -1;
    }

    // Any result cell of the row the builder did not explain still has an audit
    // panel, under an "Other values" group.
    private static ExplanationSection EnsureCells(ExplanationSection section, Type rowType)
    {
        if (!Cells.TryGetValue(rowType, out var all))
        {
            return section;
        }

        var rest = all.Where(k => section.FindByCell(k) is null).ToList();
        if (rest.Count == 0)
        {
            return section;
        }

        var group = new ExplanationGroup { Title = "Other values", Summary = "Values that are not calculated for this item." };
        foreach (var cell in rest)
        {
            group.Steps.Add(new ExplanationStep
            {
                Key = "ics.other." + cell.ToLowerInvariant(),
                Label = "Value not calculated",
                Value = null,
                Status = ExplanationStatus.NotApplicable,
                Note = "Not calculated for this item.",
                Source = "Not calculated for this item.",
                CellKeys = [cell]
            });
        }

        section.Groups.Add(group);
        return section;
    }

    /// <summary>
    /// Produces a one-step section with status Unavailable; that step is also the headline, so the
    /// panel always has something to show.
    /// </summary>
    private static ExplanationSection Missing(ExplanationContext context, string what, string id)
    {
        var builder = NewBuilder(context);
        builder.Group("ICS result", "");
        builder.Add(new ExplanationStep
        {
            Key = "ics.missing",
            Label = "ICS result for this item",
            Value = null,
            Status = ExplanationStatus.Unavailable,
            Note = $"The latest ICS calculation has no {what} result with ID {id}. Recalculate after checking the item's ICS inputs.",
            Source = "Latest calculation"
        });
        builder.Headline("ics.missing");
        builder.Summary($"No ICS result is available for this {what}. Recalculate after checking the item's ICS inputs.");
        return builder.Build(ExplanationStatus.Unavailable);
    }

    // A holding that appears only inside a look-through fund has no row of its own:
    // it is charged only through those funds, and this says how, naming them.
    private static ExplanationSection? LookThroughOnlySection(ExplanationContext context, string id)
    {
        // At most 20 look-through rows are read, and the total below sums only those. Returning
        // null when there are none lets the asset branch fall through to Missing.
        var rows = context.Results.InsuranceCapitalStandard.AssetLookThroughAudit
            .Where(x => Same(x.UnderlyingAssetId, id))
            .Take(20)
            .ToList();
        if (rows.Count == 0)
        {
            return null;
        }

        var builder = NewBuilder(context);
        builder.Group("How the holding enters the ICS", "The holding is owned through a fund; its risks are charged in the fund's ICS results.");
        var cells = new List<string>();
        // Each exposure gets a positional key, ics.lto.0, ics.lto.1, and so on, and its reference
        // is kept in the same order as the formula placeholders.
        for (var i = 0; i < rows.Count; i++)
        {
            cells.Add(builder.Input($"ics.lto.{i}", "Owned exposure through fund " + rows[i].WrapperAssetId.Trim(), rows[i].Exposure, ExplanationFormat.Amount, "Fund base value × holding weight (fund look-through table)", Regulation.Ics.LookThrough, null, status: ExplanationStatus.AggregatedOnly));
        }

        // With two funds holding exposures of 30 and 70, the formula is "{0}+{1}" over those two
        // references and the total is 100.
        Derive(builder, "ics.lto.total", "Total owned exposure", rows.Sum(x => x.Exposure), string.Join("+", cells.Select((_, i) => "{" + i.ToString(Invariant) + "}")), cells, ExplanationFormat.Amount, "Sum of the owned exposures", "Fund look-through results", Regulation.Ics.LookThrough);
        builder.Headline("ics.lto.total");
        // The same fund reached through several rows is named once, ignoring case.
        var funds = string.Join(", ", rows.Select(x => x.WrapperAssetId.Trim()).Distinct(StringComparer.OrdinalIgnoreCase));
        builder.Summary($"Charged only through fund {funds}: each fund's ICS charges include this holding's owned share (see the fund's look-through table).");
        return builder.Build(ExplanationStatus.AggregatedOnly);
    }

    // Other liabilities are carried at full value in the MAV balance sheet and in
    // the portfolio currency position; they have no item-level ICS charge.
    private static ExplanationSection OtherLiabilitySection(string id, ExplanationContext context)
    {
        var builder = NewBuilder(context);
        var liability = context.Run.OtherLiabilities.FirstOrDefault(x => Same(x.Id, id));
        builder.Group("How the item enters the ICS", "Other liabilities are not charged one by one under the ICS.");
        // An unknown ID still gets a step under the headline key, marked Unavailable, so the
        // headline resolves either way. The section status is AggregatedOnly in both cases.
        if (liability is null)
        {
            builder.Add(new ExplanationStep
            {
                Key = "ics.other.amount",
                Label = "Other liability amount",
                Value = null,
                Status = ExplanationStatus.Unavailable,
                Note = "No other liability with ID " + id + " is in the current inputs.",
                Source = "Other liabilities tab"
            });
        }
        else
        {
            builder.Input("ics.other.amount", "Other liability amount", liability.Amount, ExplanationFormat.Amount, "Other liabilities tab: Amount", Regulation.Ics.Mav, liability.Currency, "Counted in the MAV balance sheet as other liabilities and in the portfolio currency position; it has no item-level ICS charge.", ExplanationStatus.AggregatedOnly);
        }

        builder.Headline("ics.other.amount");
        builder.Summary("Other liabilities enter the ICS only at portfolio level: in the MAV balance sheet (other liabilities) and in the currency position of their currency.");
        return builder.Build(ExplanationStatus.AggregatedOnly);
    }

    // The notices the calculation recorded for this item, as issues.
    private static void AddIssues(ExplanationBuilder b, IcsCalculationPackage ics, string recordId)
    {
        // A blank record ID adds no issues. Errors and warnings both read "Action needed", and any
        // severity not matched reads "Note". A notice whose cleaned message is empty is skipped.
        // For example, a Warning in area "Credit" with message "x" becomes "Action needed —
        // Credit: x", and the same notice with no area becomes "Action needed: x".
        if (string.IsNullOrWhiteSpace(recordId))
        {
            return;
        }

        foreach (var notice in BusinessNoticePresentation.Ics(ics, recordId))
        {
            var severity = notice.Severity switch
            {
                "Error" or "Warning" => "Action needed",
                "Detail" => "Detail",
                _ => "Note"
            };
            var area = Plain(notice.Area);
            var message = Plain(notice.Message);
            if (message.Length != 0)
            {
                b.Issue(area.Length == 0 ? severity + ": " + message : $"{severity} — {area}: {message}");
            }
        }
    }

    // The MAV balance sheet of an audited ICS package: every line the calculator
    // used, beside the approved figure and the figure used.
    private static void AddMavBalanceSheetTable(ExplanationBuilder b, IcsCalculationPackage ics)
    {
        // No table is added when the package has no MAV lines. Each row shows the package's own
        // Calculated, Supplied, Used and Difference values as they are, and the amount columns are
        // in the builder's currency.
        if (ics.MavBalanceSheet.Count == 0)
        {
            return;
        }

        b.Table(new ExplanationTable
        {
            Title = "MAV balance sheet: calculated by the app and supplied",
            Columns =
            [
                new ExplanationTableColumn("Line", ExplanationFormat.Text),
                new ExplanationTableColumn("Calculated by the app", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Approved balance sheet", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Used", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Difference", ExplanationFormat.Amount, b.Currency),
                new ExplanationTableColumn("Basis", ExplanationFormat.Text)
            ],
            Rows = ics.MavBalanceSheet
                .Select(x => (IReadOnlyList<object?>)[x.Line, x.Calculated, x.Supplied, x.Used, x.Difference, Plain(x.Basis)])
                .ToList(),
            Note = "Calculated: total assets of the valuation, the liabilities' ICS current estimates and the other, derivative and financing liabilities. Approved balance sheet: the ICS balance sheet tab, used for the ratio when it is complete. Difference = approved − calculated."
        });
    }

    // The catastrophe charge: its components, aggregated as independent risks.
    private static void CatastropheAmount(ExplanationBuilder b, IcsModuleResult module, double amount, string label)
    {
        // The amount is taken from the calculation as given; the formula only records how it is
        // aggregated. With two components of 3 and 4, the formula is SQRT({0}^2+{1}^2), which
        // gives 5.
        var refs = new List<string>();
        for (var i = 0; i < module.Components.Count; i++)
        {
            var component = module.Components[i];
            // A component without a label is shown by its key, and one without a source is cited
            // as "Catastrophe component".
            refs.Add(b.Input("ics.mod.cat." + i.ToString(Invariant), string.IsNullOrWhiteSpace(component.Label) ? Plain(component.Key) : Plain(component.Label), component.Amount, ExplanationFormat.Amount, string.IsNullOrWhiteSpace(component.Source) ? "Catastrophe component" : Brief(component.Source), Regulation.Ics.Catastrophe));
        }

        Derive(b, "ics.mod.amount", label, amount, "SQRT(" + string.Join("+", refs.Select((_, i) => "{" + i.ToString(Invariant) + "}^2")) + ")", refs, ExplanationFormat.Amount, "Square root of the sum of the squared components (independent components)", "Catastrophe risk from the ICS calculation", Regulation.Ics.CatastropheAggregation, new[] { "Amount" });
    }

    // The securities financing transaction's own credit charge on its credit
    // exposure: gross exposure net of eligible collateral, by the credit factor.
    private static void AddSftCredit(ExplanationBuilder b, IcsSftChargeResult row)
    {
        // Whether the charge can be shown at all depends on the display mask. When it returns no
        // value, a blank step with one of three reasons is added. If credit was available, the
        // inputs are called incomplete. If it was not available and there is no note, the
        // separately supplied calculation is asked for. If it was not available and there is a
        // note, the note is given as the reason.
        b.Group("Credit risk (counterparty)", "Exposure to the counterparty net of eligible collateral after its haircut, multiplied by the ICS credit factor.");
        var cells = new[] { "CreditCharge", "DisplayCreditCharge" };
        if (IcsDisplayMask.Value(row, "DisplayCreditCharge") is not { } display)
        {
            var reason = row.CreditAvailable
                ? Reason("Not shown: the credit inputs of this transaction are incomplete.", row.CreditNote)
                : (string.IsNullOrWhiteSpace(row.CreditNote) ? "Not shown: the currency, credit, collateral and concentration treatment of securities financing transactions needs a separately supplied ICS calculation." : Reason("Not calculated: the ICS credit inputs of this transaction are incomplete.", row.CreditNote));
            Blank(b, "ics.cr.charge", "Credit charge", reason, cells, ExplanationFormat.Amount, Regulation.Ics.SftCredit);
            b.GroupResult("ics.cr.charge");
            return;
        }

        b.Input("ics.sft.cr.gross", "Gross credit exposure", row.CreditGrossExposure, ExplanationFormat.Amount, "ICS credit inputs of the transaction: gross exposure in the reporting currency", Regulation.Ics.SftCredit);
        // The collateral is split into value and haircut only when recognised collateral is
        // positive and both inputs are present. For example, a value of 50 with a 20% haircut
        // gives 40 recognised. Otherwise the recognised amount is shown as a single input, zero
        // when absent, with a source telling missing collateral apart from unconfirmed eligibility
        // or a missing haircut.
        if (row.CreditRecognisedCollateral is { } recognised && recognised > 0 && row.CreditCollateralValue is { } value && row.CreditCollateralHaircut is { } haircut)
        {
            b.Input("ics.sft.cr.coll", "Collateral value", value, ExplanationFormat.Amount, "ICS credit inputs: collateral value (eligibility confirmed)", Regulation.Ics.CreditMitigation);
            b.Input("ics.sft.cr.haircut", "Collateral haircut", haircut, ExplanationFormat.Percent, "ICS credit inputs: haircut", Regulation.Ics.CreditMitigation);
            Derive(b, "ics.sft.cr.recognised", "Recognised collateral", recognised, "{0}*(1-{1})", new[] { "ics.sft.cr.coll", "ics.sft.cr.haircut" }, ExplanationFormat.Amount, "Collateral value × (1 − haircut)", "Recognised collateral from the ICS calculation", Regulation.Ics.CreditMitigation);
        }
        else
        {
            b.Input("ics.sft.cr.recognised", "Recognised collateral", row.CreditRecognisedCollateral ?? 0, ExplanationFormat.Amount, row.CreditCollateralValue is null ? "No collateral supplied" : "None: collateral eligibility is not confirmed or the haircut is missing", Regulation.Ics.CreditMitigation);
        }

        // For example, a gross exposure of 100 less 40 recognised gives a net exposure of 60; the
        // MAX keeps it at zero or above.
        Derive(b, "ics.sft.cr.net", "Net credit exposure", row.CreditNetExposure, "MAX(0,{0}-{1})", ["ics.sft.cr.gross", "ics.sft.cr.recognised"], ExplanationFormat.Amount, "Gross exposure − recognised collateral, not below zero", "Net credit exposure from the ICS calculation", Regulation.Ics.SftCredit);
        if (row.CreditEffectiveMaturityYears is { } maturity)
        {
            b.Input("ics.sft.cr.maturity", "Effective maturity", maturity, ExplanationFormat.Years, "ICS credit inputs: effective maturity, or the remaining term of the transaction", Regulation.Ics.CreditMaturity);
        }

        // The cited factor table is chosen by the row's factor reference, and the source text
        // names the exposure class, the rating category (or "unrated") and the maturity band.
        var table = Regulation.Ics.CreditFactorTable(row.CreditFactorReference);
        b.Input("ics.sft.cr.factor", "Credit factor", row.CreditFactor, ExplanationFormat.Factor, $"{table.Citation}: {Plain(row.CreditExposureClass).ToLowerInvariant()}, {(row.CreditRatingCategory is { } rc ? "RC" + rc.ToString(Invariant) : "unrated")}, {BandWords(row.CreditMaturityBand).ToLowerInvariant()}", table);
        // The final value is the display charge from the mask, not a product worked out here. For
        // example, a net exposure of 60 with a factor of 0.02 is shown as 1.2. Both the calculated
        // and the display cells point at this step.
        Derive(b, "ics.cr.charge", "Credit charge", display, "{0}*{1}", new[] { "ics.sft.cr.net", "ics.sft.cr.factor" }, ExplanationFormat.Amount, "Net credit exposure × factor", "Credit charge from the ICS calculation", Regulation.Ics.SftCredit, cells, "Charge before portfolio diversification; the collateral's own market risk and the concentration are separate.");
        b.GroupResult("ics.cr.charge");
    }
}
