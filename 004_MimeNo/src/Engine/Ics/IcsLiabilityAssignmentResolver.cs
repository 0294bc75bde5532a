/*
 * Works out which ICS liability bucket and curve set apply to a common liability or to an HRG,
 * using the explicit assignment rows in the run model. When no rows exist, it falls back to the
 * bucket already on the input. The constructor indexes assignments, liabilities and groups by
 * normalised ID and records structural issues once. Resolving a liability gathers its own row plus
 * the rows of every HRG linked to it. An HRG with a LiabilityId is resolved through that owner, so
 * a linked HRG and its liability reach the same answer. Every path ends in Validate, Reject or
 * Legacy, and each of these builds a resolution record.
 */
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using MimeNo.Models;

namespace MimeNo.Engine.Ics;

public sealed class IcsLiabilityAssignmentResolver
{
    private readonly RunModel _run;
    private readonly Dictionary<string, IcsLiabilityAssignmentInput[]> _assignments;
    private readonly Dictionary<string, LiabilityInput[]> _liabilities;
    private readonly Dictionary<string, IcsLifeGroupInput[]> _groups, _linkedGroups;
    public IReadOnlyList<string> Issues { get; }
    /// <summary>
    /// Null becomes empty, then trimmed and upper-cased invariantly, so " l1 " and "L1" find the
    /// same entry.
    /// </summary>
    private static string Id(string? value) => (value ?? "").Trim().ToUpperInvariant();
    /// <summary>
    /// The target type prefix keeps a liability and an HRG that share an ID apart, e.g.
    /// "Liability:L1" versus "HRG:L1".
    /// </summary>
    private static string Key(IcsLiabilityAssignmentTarget type, string? id) => $"{type}:{Id(id)}";
    public IcsLiabilityAssignmentResolver(RunModel run)
    {
        ArgumentNullException.ThrowIfNull(run); _run = run;
        // Grouping into arrays, rather than keying rows directly, keeps duplicate targets visible
        // as arrays longer than one instead of throwing or overwriting.
        _assignments = run.IcsLiabilityAssignments.GroupBy(x => Key(x.TargetType, x.TargetId), StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.Ordinal);
        _liabilities = run.Liabilities.GroupBy(x => Id(x.Id)).ToDictionary(x => x.Key, x => x.ToArray());
        _groups = run.IcsLifeGroups.GroupBy(x => Id(x.GroupId)).ToDictionary(x => x.Key, x => x.ToArray());
        // Indexed by owning LiabilityId; groups with a blank LiabilityId are left out and are
        // treated as standalone.
        _linkedGroups = run.IcsLifeGroups.Where(x => !string.IsNullOrWhiteSpace(x.LiabilityId))
            .GroupBy(x => Id(x.LiabilityId)).ToDictionary(x => x.Key, x => x.ToArray());
        var issues = new List<string>();
        foreach (var item in _assignments)
        {
            // Only the first row is checked for an existing target; extra rows are reported as
            // duplicates instead.
            var row = item.Value[0];
            if (item.Value.Length != 1) issues.Add("Duplicate ICS liability assignment " + item.Key + "; no last-row-wins selection is permitted.");
            // A target counts as existing only when exactly one liability or HRG carries that ID;
            // any other target type counts as missing.
            var exists = row.TargetType switch { IcsLiabilityAssignmentTarget.Liability => _liabilities.TryGetValue(Id(row.TargetId), out var l) && l.Length == 1, IcsLiabilityAssignmentTarget.HRG => _groups.TryGetValue(Id(row.TargetId), out var g) && g.Length == 1, _ => false };
            if (string.IsNullOrWhiteSpace(row.TargetId) || !exists) issues.Add("ICS liability assignment " + item.Key + " must resolve to exactly one existing target.");
        }
        Issues = issues;
    }
    /// <summary>
    /// Returns an empty array rather than null, so callers can test Length directly.
    /// </summary>
    private IcsLiabilityAssignmentInput[] Rows(IcsLiabilityAssignmentTarget type, string? id) => _assignments.TryGetValue(Key(type, id), out var v) ? v : Array.Empty<IcsLiabilityAssignmentInput>();
    public IcsLiabilityAssignmentResolution Resolve(LiabilityInput liability)
    {
        var liabilityRows = Rows(IcsLiabilityAssignmentTarget.Liability, liability.Id);
        var linked = _linkedGroups.TryGetValue(Id(liability.Id), out var found) ? found : Array.Empty<IcsLifeGroupInput>();
        var linkedRows = linked.Select(g => Rows(IcsLiabilityAssignmentTarget.HRG, g.GroupId)).ToArray();
        // Liability rows come first, then the rows of each linked HRG; Describe later takes bucket
        // and curve set from the first of these.
        var rows = liabilityRows.Concat(linkedRows.SelectMany(x => x)).ToArray();
        // Currency and group-ID uniqueness are checked before anything else, so a mismatch rejects
        // even when assignment rows are valid.
        if (linked.Any(g => Id(g.Currency) != Id(liability.Currency) || !_groups.TryGetValue(Id(g.GroupId), out var unique) || unique.Length != 1)) return Reject(liability.Currency, rows, "Linked HRGs must have unique IDs and the same cashflow currency as their common liability. Split multi-currency liabilities explicitly.");
        if (liabilityRows.Length > 1 || linkedRows.Any(x => x.Length > 1)) return Reject(liability.Currency, rows, "Duplicate assignment target; no last-row-wins selection is permitted.");
        // With no rows anywhere, the linked HRGs' own buckets decide. Two linked groups both
        // Middle give Legacy Middle; Middle and Top reject; no linked groups give General.
        if (rows.Length == 0)
        {
            var buckets = linked.Select(x => x.Bucket).Distinct().ToArray();
            if (buckets.Length > 1) return Reject(liability.Currency, rows, "Linked HRGs have different buckets. Supply consistent shared assignments or split the common liability and its cashflows.");
            return Legacy(liability.Currency, buckets.Length == 1 ? buckets[0] : IcsLiabilityBucket.General);
        }
        // A liability row alone covers all its HRGs. Without one, every linked HRG needs its own
        // row; e.g. three linked HRGs with rows for only two reject.
        if (liabilityRows.Length == 0 && linkedRows.Any(x => x.Length == 0)) return Reject(liability.Currency, rows, "HRG-only mapping does not cover every linked HRG. Map the common liability or all linked HRGs; partial HRG coverage is not applied to the entire liability.");
        return Validate(liability.Currency, rows);
    }
    public IcsLiabilityAssignmentResolution Resolve(IcsLifeGroupInput group)
    {
        // A linked HRG never uses its own row directly; after owner and currency checks it returns
        // exactly what its liability resolves to.
        if (!string.IsNullOrWhiteSpace(group.LiabilityId))
        {
            if (!_liabilities.TryGetValue(Id(group.LiabilityId), out var owner) || owner.Length != 1) return Reject(group.Currency, Rows(IcsLiabilityAssignmentTarget.HRG, group.GroupId), "HRG LiabilityId must resolve to exactly one common liability.");
            if (Id(group.Currency) != Id(owner[0].Currency)) return Reject(group.Currency, Rows(IcsLiabilityAssignmentTarget.HRG, group.GroupId), "HRG and common-liability currencies disagree.");
            return Resolve(owner[0]);
        }
        var rows = Rows(IcsLiabilityAssignmentTarget.HRG, group.GroupId);
        if (rows.Length > 1) return Reject(group.Currency, rows, "Duplicate HRG assignment target.");
        return rows.Length == 0 ? Legacy(group.Currency, group.Bucket) : Validate(group.Currency, rows);
    }
    private IcsLiabilityAssignmentResolution Validate(string currency, IcsLiabilityAssignmentInput[] rows)
    {
        foreach (var row in rows)
        {
            // Enum.IsDefined catches integer values outside the declared members, which a cast or
            // deserialiser can produce.
            if (!Enum.IsDefined(row.Bucket) || !Enum.IsDefined(row.TargetType)) return Reject(currency, rows, "Unknown bucket or assignment target type.");
            if (string.IsNullOrWhiteSpace(row.Currency) || Id(row.Currency) != Id(currency)) return Reject(currency, rows, "Assignment currency must match the target cashflow currency.");
            if (string.IsNullOrWhiteSpace(row.Source) || string.IsNullOrWhiteSpace(row.EvidenceReference)) return Reject(currency, rows, "Assignment requires Source and a bucket/allocation EvidenceReference. A sourced curve alone is not allocation or eligibility evidence.");
            // General rows may be unconfirmed; Middle or Top rows must carry IsConfirmed.
            if (row.Bucket != IcsLiabilityBucket.General && !row.IsConfirmed) return Reject(currency, rows, "Middle/Top assignment requires reviewed eligibility/allocation evidence and IsConfirmed TRUE. No eligibility is inferred.");
            if (!MatchesValuationDate(row.AsOfDate, _run.ValuationDate))
                return Reject(currency, rows, "Assignment AsOfDate must be a valid date and match the run valuation date.");
        }
        // All rows must agree on bucket and normalised curve set. Liability row (Middle, A) with
        // HRG row (Middle, B) rejects.
        if (rows.Select(x => (x.Bucket, Curve: IcsCurveSet.NormalizeId(x.CurveSetId))).Distinct().Count() != 1) return Reject(currency, rows, "Conflicting common-liability/HRG bucket or curve-set assignments. Split the liability and cashflow schedule before using different portfolio curves.");
        // Reading rows[0] in Describe is sound here because the check above leaves exactly one
        // distinct pair. The note tells apart fully confirmed rows from an unconfirmed General
        // mapping.
        return Describe(currency, rows) with { CanValue = true, Status = IcsCalculationStatus.Complete, Note = rows.All(x=>x.IsConfirmed) ? "Shared assignment selected; review confirmation is recorded in the input." : "Explicit General mapping selected. Review confirmation is not recorded." };
    }
    /// <summary>
    /// With no rows, the result defaults to General, unconfirmed, with an empty curve set. Keys,
    /// sources and evidence are de-duplicated and joined with "; ".
    /// </summary>
    private static IcsLiabilityAssignmentResolution Describe(string currency, IcsLiabilityAssignmentInput[] rows) => new() { Currency = Id(currency), Bucket = rows.Length == 0 ? IcsLiabilityBucket.General : rows[0].Bucket, IsConfirmed = rows.Length != 0 && rows.All(x => x.IsConfirmed), CurveSetId = rows.Length == 0 ? "" : IcsCurveSet.NormalizeId(rows[0].CurveSetId), AssignmentKey = string.Join("; ", rows.Select(x => Key(x.TargetType, x.TargetId)).Distinct()), Source = string.Join("; ", rows.Select(x => x.Source).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()), EvidenceReference = string.Join("; ", rows.Select(x => x.EvidenceReference).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()) };
    /// <summary>
    /// Rejections still describe the supplied rows, so the output shows what was given alongside
    /// the reason.
    /// </summary>
    private static IcsLiabilityAssignmentResolution Reject(string currency, IcsLiabilityAssignmentInput[] rows, string reason) => Describe(currency, rows) with { CanValue = false, Note = reason + " No General/default/other-set substitution is made." };
    /// <summary>
    /// Day-first and month-first formats are both listed; a date passes if any format yields the
    /// valuation date.
    /// </summary>
    private static readonly string[] AssignmentDateFormats =
    [
        "yyyy-MM-dd","yyyy/MM/dd","yyyyMMdd","d/M/yyyy","dd/MM/yyyy","M/d/yyyy","MM/dd/yyyy",
        "d-M-yyyy","dd-MM-yyyy","M-d-yyyy","MM-dd-yyyy","d-MMM-yyyy","dd-MMM-yyyy","MMM-d-yyyy","MMM-dd-yyyy",
        "yyyy-MM-dd HH:mm:ss","yyyy/MM/dd HH:mm:ss","yyyy-MM-ddTHH:mm:ss","yyyy-MM-ddTHH:mm:ss.FFFFFFFK"
    ];
    private static readonly CultureInfo[] AssignmentDateCultures = [CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("en-GB"), CultureInfo.GetCultureInfo("en-US")];
    /// <summary>
    /// Only the date part is compared, so times are ignored. For a valuation date of 4 March 2024,
    /// "03/04/2024" fails as d/M/yyyy (3 April) but passes as M/d/yyyy. Exact formats come first,
    /// then general parsing in the three listed cultures, and finally the machine's current
    /// culture.
    /// </summary>
    private static bool MatchesValuationDate(string? value, DateTime valuationDate)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim();
        var expected = valuationDate.Date;
        const DateTimeStyles styles = DateTimeStyles.AllowWhiteSpaces;
        foreach (var format in AssignmentDateFormats)
            if (DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, styles, out var exact) && exact.Date == expected)
                return true;
        if (AssignmentDateCultures.Any(culture => DateTime.TryParse(text, culture, styles, out var parsed) && parsed.Date == expected))
            return true;
        return DateTime.TryParse(text, CultureInfo.CurrentCulture, styles, out var currentCulture) && currentCulture.Date == expected;
    }
    /// <summary>
    /// Used when no assignment rows apply. The status is Partial, and CanValue holds only when the
    /// bucket is a defined enum value.
    /// </summary>
    private static IcsLiabilityAssignmentResolution Legacy(string currency, IcsLiabilityBucket bucket) => new()
    {
        Currency = Id(currency), Bucket = bucket, CanValue = Enum.IsDefined(bucket), IsLegacy = true,
        AssignmentKey = "Unconfirmed bucket", Status = IcsCalculationStatus.Partial,
        Note = $"No shared evidenced assignment (ICSLiabilityAssignments) is supplied, so the {bucket} bucket and the unnamed curve set are used; Middle/Top eligibility is not inferred."
    };
}
