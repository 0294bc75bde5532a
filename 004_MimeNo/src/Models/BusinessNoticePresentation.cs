/*
 * Turns an ICS calculation package's coverage issues into grouped reviewer rows. Ics filters
 * issues by record and drops module status summaries that other surviving issues already explain.
 * It then groups the rest by reviewer level, area and code, or by cleaned message text when there
 * is no code, so one row can stand for many records. Level assigns the reviewer level; given the
 * package, it demotes warnings to Detail when all their native scopes are covered by replaced
 * scopes or by complete supplied-total modules. Text strips a leading record name from messages,
 * and Compact keeps row messages to about MessageLimit characters.
 */
using System.Text.RegularExpressions;
namespace MimeNo.Models;
/// <summary>Classifies calculation language according to its audience and usefulness.</summary>
public static class BusinessNoticePresentation
{
    /// <summary>
    /// Maps an issue's severity and purpose to the level shown to reviewers.
    /// </summary>
    public static string Level(IcsCoverageIssue issue) => issue.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase) ? "Error" :
        issue.Purpose == IcsIssuePurpose.CoverageDetail ? "Detail" :
        issue.Purpose == IcsIssuePurpose.ModelNote
        || string.Equals(issue.Severity, "Info", StringComparison.OrdinalIgnoreCase)
        || string.Equals(issue.Severity, "Information", StringComparison.OrdinalIgnoreCase) ? "Note" : "Warning";

    /// <summary>Demotes caveats already correctly described by normative coverage.</summary>
    public static string Level(IcsCoverageIssue issue, IcsCalculationPackage package)
    {
        var level = Level(issue);
        // Only warnings that are not status summaries and that name at least one native scope can
        // be demoted; every other issue keeps its base level.
        if (level != "Warning" || issue.Purpose == IcsIssuePurpose.StatusSummary
            || issue.NativeScopes.Length == 0) return level;
        // Replacement scopes are the package's replaced native scopes plus the keys of modules
        // that are complete and use a supplied total; the sequence is lazy and is enumerated again
        // for each scope.
        var replacements = package.ReplacedNativeScopes.Concat(package.Modules
            .Where(x => x.UsesSuppliedTotal && x.Status == IcsCalculationStatus.Complete)
            .Select(x => x.Key));
        // Every scope must equal a replacement or lie beneath it: with replacement Market, the
        // scopes Market and market/Interest match, but MarketData does not, because the child test
        // requires the slash.
        return issue.NativeScopes.All(scope => replacements.Any(selected =>
            scope.Equals(selected, StringComparison.OrdinalIgnoreCase)
            || scope.StartsWith(selected + "/", StringComparison.OrdinalIgnoreCase))) ? "Detail" : level;
    }

    /// <summary>Creates concise reviewer rows from complete coverage records.</summary>
    public static IReadOnlyList<BusinessNotice> Ics(
        IcsCalculationPackage package, string? recordId = null)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Case-insensitive lookup from a record id to its distinct display names across assets,
        // liabilities, derivatives and securities financing transactions; Text uses it to strip a
        // leading name from a message.
        var names = package.Assets.Select(x => (x.AssetId, x.AssetName))
            .Concat(package.Liabilities.Select(x => (x.LiabilityId, x.LiabilityName)))
            .Concat(package.Derivatives.Select(x => (x.DerivativeId, x.DerivativeName)))
            .Concat(package.SecuritiesFinancingTransactions.Select(x => (x.TransactionId, x.TransactionName)))
            .GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.Select(n => n.Item2).Distinct().ToArray(),
                StringComparer.OrdinalIgnoreCase);
        // The grouping key uses the package-aware level, so a demoted warning merges with Detail
        // rows of the same area and code.
        return package.CoverageIssues
            .Where(x => recordId is null || x.RecordId.Equals(recordId, StringComparison.OrdinalIgnoreCase))
            .Where(x => x.Purpose != IcsIssuePurpose.StatusSummary
                || !IsDuplicateStatus(package, x))
            .GroupBy(x => (Level(x, package), x.Area,
                string.IsNullOrWhiteSpace(x.Code) ? Text(x, names) : x.Code))
            .Select(g =>
            {
                // Blank record ids are dropped, and duplicates are collapsed case-insensitively
                // after sorting.
                var records = g.OrderBy(x => x.RecordId, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.RecordId).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(
                        StringComparer.OrdinalIgnoreCase).ToArray();
                // The label names at most four records: with ids A to F it reads "A, B, C, D (+2
                // more)", while AffectedRecords keeps all six.
                var label = string.Join(", ", records.Take(4));
                if (records.Length > 4) label += $" (+{records.Length - 4} more)";
                // Message comes from the group's first issue, while Detail lists every distinct
                // message, prefixed with its record id when there is one, with entries separated
                // by blank lines.
                return new BusinessNotice
                {
                    Severity = g.Key.Item1, Area = g.Key.Item2,
                    RecordId = label, AffectedRecords = records,
                    Message = Compact(Text(g.First(), names)),
                    Detail = string.Join(Environment.NewLine + Environment.NewLine,
                        g.Select(x => string.IsNullOrWhiteSpace(x.RecordId)
                            ? x.Message : x.RecordId + ": " + x.Message).Distinct())
                };
            })
            .OrderBy(x => x.Severity == "Error" ? 0 : x.Severity == "Warning" ? 1 : 2)
            .ThenBy(x => x.Area, StringComparer.OrdinalIgnoreCase)
            .ThenBy(x => x.Message, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Single responsibility: hides module status when surviving
    /// specific business notices describe the same reviewer-actionable scope.</summary>
    private static bool IsDuplicateStatus(
        IcsCalculationPackage package, IcsCoverageIssue summary)
    {
        // Error-level summaries are never hidden.
        if (Level(summary) == "Error") return false;
        // A summary is tied to a module only through the code MODULE_STATUS:<module key>, compared
        // ordinally; if no module matches, or the module uses a supplied total, the summary stays.
        var module = package.Modules.FirstOrDefault(x =>
            summary.Code == "MODULE_STATUS:" + x.Key);
        if (module is null || module.UsesSuppliedTotal) return false;
        // Related issues are the non-summary issues whose area is the module's key, its label or
        // one of its fixed areas in BelongsTo.
        var related = package.CoverageIssues.Where(x =>
            x.Purpose != IcsIssuePurpose.StatusSummary
            && BelongsTo(x.Area, module.Key, module.Label)).ToArray();
        // An issue explains the status if it is coverage detail, or if it still rates Warning or
        // Error after demotion; notes do not count.
        var explained = related.Where(x =>
            x.Purpose == IcsIssuePurpose.CoverageDetail
            || Level(x, package) is "Warning" or "Error").ToArray();
        if (module.Key.Equals("Market", StringComparison.OrdinalIgnoreCase))
        {
            var unavailable = module.Components.Where(x =>
                x.Status != IcsCalculationStatus.Complete).ToArray();
            // First market route: every incomplete component must have an explained issue whose
            // area covers it, for example an incomplete Currency component with a Currency risk
            // warning.
            if (unavailable.Length > 0 && unavailable.All(c =>
                explained.Any(x => CoversComponent(x.Area, c.Key)))) return true;
            // The second route applies only when the incomplete components are all interest
            // components, under either key name.
            if (unavailable.Length == 0 || unavailable.Any(x =>
                x.Key is not ("Interest" or "InterestRate"))) return false;
            // That route also needs a model note in the Interest rate risk area among the related
            // issues.
            if (!related.Any(x => x.Purpose == IcsIssuePurpose.ModelNote
                && x.Area == "Interest rate risk")) return false;
            // Any liability with an incomplete interest calculation keeps the summary.
            if (package.Liabilities.Any(x => x.InterestCalculationStatus != IcsCalculationStatus.Complete))
                return false;
            // Next, the interest audits of incomplete assets and the incomplete derivative audits
            // are examined; if there are none at all, the summary stays.
            var auditRows = package.Assets
                .Where(x => x.InterestCalculationStatus != IcsCalculationStatus.Complete)
                .Select(x => x.InterestAudit).ToArray();
            var derivativeRows = package.Derivatives.Select(x => x.InterestAudit)
                .Where(x => x.Status != IcsCalculationStatus.Complete).ToArray();
            if (auditRows.Length + derivativeRows.Length > 0)
            {
                // Each audit must be available and carry at least one business issue, with all of
                // them model notes; an audit with no issues blocks hiding.
                var assetModelOnly = auditRows.All(x => x.Available
                    && x.BusinessIssues.Count > 0
                    && x.BusinessIssues.All(i => i.Purpose == IcsIssuePurpose.ModelNote));
                var derivativeModelOnly = derivativeRows.All(x => x.Available
                    && x.BusinessIssues.Count > 0
                    && x.BusinessIssues.All(i => i.Purpose == IcsIssuePurpose.ModelNote));
                if (assetModelOnly && derivativeModelOnly) return true;
            }
            return false;
        }
        // A non-market module is hidden as soon as any related issue explains it.
        return explained.Length > 0;
    }

    /// <summary>
    /// The module key and label are compared case-insensitively, but the fixed market and credit
    /// area names are matched exactly, including case.
    /// </summary>
    private static bool BelongsTo(string area, string key, string label) =>
        area.Equals(key, StringComparison.OrdinalIgnoreCase)
        || area.Equals(label, StringComparison.OrdinalIgnoreCase)
        || key == "Market" && area is "Interest rate risk" or "Concentration risk" or "Market price scope"
            or "NDSR" or "Equity risk" or "Equity rating" or "Currency risk"
            or "Real estate liability scope" or "ICS liability assignment"
            or "ICS liability valuation basis" or "ICS reinsurance valuation" or "ICS current estimate"
        || key == "Credit" && area is "Credit risk" or "Credit rating";

    /// <summary>
    /// True only for the eight market component keys. An area of Market or Market risk covers any
    /// of them; otherwise the area must be in the component's own list, and Interest and
    /// InterestRate share one list, as do NdsrDown and NdsrUp.
    /// </summary>
    private static bool CoversComponent(string area, string key) =>
        key is "Interest" or "NdsrDown" or "Currency" or "InterestRate"
            or "NdsrUp" or "Equity" or "RealEstate" or "Concentration"
        && (area == "Market" || area == "Market risk"
            || key is "Interest" or "InterestRate"
                && area is "Interest rate risk" or "ICS liability assignment"
                    or "ICS liability valuation basis" or "ICS current estimate"
                    or "ICS reinsurance valuation"
            || key is "NdsrDown" or "NdsrUp"
                && area is "NDSR" or "ICS liability assignment"
                    or "ICS liability valuation basis" or "ICS current estimate"
                    or "ICS reinsurance valuation"
            || key == "Equity" && area is "Equity risk" or "Equity rating"
            || key == "RealEstate" && area == "Real estate liability scope"
            || key == "Currency" && area is "Currency risk"
                or "ICS liability valuation basis" or "ICS reinsurance valuation"
                or "ICS current estimate"
            || key == "Concentration" && area == "Concentration risk");

    /// <summary>Single responsibility: returns the short message, or the message without a leading record name.</summary>
    private static string Text(IcsCoverageIssue issue, Dictionary<string, string[]> names)
    {
        // A non-blank short message is preferred, trimmed, over the full message.
        if (!string.IsNullOrWhiteSpace(issue.ShortMessage)) return issue.ShortMessage.Trim();
        var message = (issue.Message ?? string.Empty).Trim();
        // Otherwise a leading "Name: " is removed when it ordinally matches one of the record's
        // names, so "Bond A: rating missing" becomes "rating missing".
        if (names.TryGetValue(issue.RecordId, out var values))
            foreach (var name in values)
                if (!string.IsNullOrWhiteSpace(name) && message.StartsWith(name + ": ", StringComparison.Ordinal))
                    return message[(name.Length + 2)..];
        return message;
    }

    public const int MessageLimit = 200;
    /// <summary>Collapses whitespace and shortens prose at a sentence or word boundary.</summary>
    public static string Compact(string? text)
    {
        // Null becomes empty, and runs of whitespace, including line breaks, become single spaces
        // before the length is checked.
        var value = Regex.Replace(text ?? string.Empty, "\\s+", " ").Trim();
        if (value.Length <= MessageLimit) return value;
        // The preferred cut is after the last sentence break before the limit, keeping its period;
        // a break before index 40 is ignored so that the result is not too short.
        var sentence = value.LastIndexOf(". ", MessageLimit - 1, StringComparison.Ordinal);
        if (sentence >= 40) return value[..(sentence + 1)];
        // Otherwise the text is cut at the last space before the limit, or at 199 characters when
        // there is none; trailing punctuation is stripped and an ellipsis appended, so this branch
        // returns at most 200 characters.
        var word = value.LastIndexOf(' ', MessageLimit - 2);
        return value[..(word > 0 ? word : MessageLimit - 1)].TrimEnd('.', ';', ',') + "…";
    }
}
