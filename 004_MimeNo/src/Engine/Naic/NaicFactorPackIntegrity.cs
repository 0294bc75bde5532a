/*
 * Computes a SHA-256 fingerprint of a factor pack that stays the same whatever order the rows come
 * in, and tidies stored digest strings so they can be compared with it. Each row is turned into a
 * canonical text line, and every field in that line is written with a length prefix. The lines are
 * sorted, joined with line feeds, UTF-8 encoded and hashed into upper-case hex. The multi-set
 * overloads funnel into the four-argument form, which tags each line with its row kind. If only
 * asset rows are present, it hands off to the untagged asset-only hash.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using MimeNo.Models;

namespace MimeNo.Engine.Naic;

public static class NaicFactorPackIntegrity
{
    /// <summary>
    /// Sorts asset rows by every field, with the text keys trimmed and upper-cased and compared
    /// ordinally. It then renders each row with CanonicalRow and hashes the rows joined by line
    /// feeds.
    /// </summary>
    public static string ComputeSha256(IEnumerable<NaicAssetFactorInput> factors)
    {
        ArgumentNullException.ThrowIfNull(factors);
        // The sort keys ignore case and outer spaces, but the emitted fields keep their case. So
        // "abc" and "ABC" sort alike, yet they still give different hashes.
        var rows = factors
            .OrderBy(x => Normalize(x.FactorPackId), StringComparer.Ordinal)
            .ThenBy(x => x.FormulaType)
            .ThenBy(x => x.FormulaYear)
            .ThenBy(x => Normalize(x.FactorKey), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.ScheduleCode), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.StatementLine), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.AssetCategory), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.Designation), StringComparer.Ordinal)
            .ThenBy(x => x.Factor)
            .ThenBy(x => x.Enabled)
            .ThenBy(x => Normalize(x.Source), StringComparer.Ordinal)
            .Select(CanonicalRow);

        // The separator goes only between rows, so there is no trailing line feed. An empty input
        // hashes an empty payload.
        var payload = string.Join('\n', rows);
        // Convert.ToHexString emits upper-case hex, 64 characters for a SHA-256 digest.
        // NormalizeSha256 produces the same form.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Passes empty property-casualty and health sets. With an empty formula set too, the result
    /// equals the asset-only hash.
    /// </summary>
    public static string ComputeSha256(
        IEnumerable<NaicAssetFactorInput> assetFactors,
        IEnumerable<NaicFormulaFactorInput> formulaFactors)
    {
        return ComputeSha256(assetFactors, formulaFactors, Array.Empty<NaicPcFactorInput>(), Array.Empty<NaicHealthFactorInput>());
    }

    public static string ComputeSha256(
        IEnumerable<NaicAssetFactorInput> assetFactors,
        IEnumerable<NaicFormulaFactorInput> formulaFactors,
        IEnumerable<NaicPcFactorInput> propertyCasualtyFactors)
    {
        return ComputeSha256(assetFactors, formulaFactors, propertyCasualtyFactors, Array.Empty<NaicHealthFactorInput>());
    }

    /// <summary>
    /// Null-checks all four sets, then materializes each one once, so the emptiness test and the
    /// sort reuse the same rows.
    /// </summary>
    public static string ComputeSha256(
        IEnumerable<NaicAssetFactorInput> assetFactors,
        IEnumerable<NaicFormulaFactorInput> formulaFactors,
        IEnumerable<NaicPcFactorInput> propertyCasualtyFactors,
        IEnumerable<NaicHealthFactorInput> healthFactors)
    {
        ArgumentNullException.ThrowIfNull(assetFactors);
        ArgumentNullException.ThrowIfNull(formulaFactors);
        ArgumentNullException.ThrowIfNull(propertyCasualtyFactors);
        ArgumentNullException.ThrowIfNull(healthFactors);
        var asset = assetFactors.ToList();
        var formula = formulaFactors.ToList();
        var pc = propertyCasualtyFactors.ToList();
        var health = healthFactors.ToList();
        // With no formula, property-casualty or health rows, the asset-only path is used. That
        // path has no "ASSET|" tag, so an asset-only pack hashes the same through every overload.
        if (formula.Count == 0 && pc.Count == 0 && health.Count == 0) {
            return ComputeSha256(asset);
        }

        // Each row kind gets its own tag and canonical layout. This keeps rows of different kinds
        // from rendering to the same line.
        var rows = asset.OrderBy(x => Normalize(x.FactorPackId), StringComparer.Ordinal)
            .ThenBy(x => x.FormulaType)
            .ThenBy(x => x.FormulaYear)
            .ThenBy(x => Normalize(x.FactorKey), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.ScheduleCode), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.StatementLine), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.AssetCategory), StringComparer.Ordinal)
            .ThenBy(x => Normalize(x.Designation), StringComparer.Ordinal)
            .ThenBy(x => x.Factor)
            .ThenBy(x => x.Enabled)
            .ThenBy(x => Normalize(x.Source), StringComparer.Ordinal)
            .Select(x => "ASSET|" + CanonicalRow(x))
            .Concat(formula.OrderBy(x => Normalize(x.FactorPackId), StringComparer.Ordinal)
                .ThenBy(x => x.FormulaType)
                .ThenBy(x => x.FormulaYear)
                .ThenBy(x => Normalize(x.FactorKey), StringComparer.Ordinal)
                .ThenBy(x => Normalize(x.FactorGroup), StringComparer.Ordinal)
                .ThenBy(x => x.RiskComponent)
                .ThenBy(x => Normalize(x.ScheduleCode), StringComparer.Ordinal)
                .ThenBy(x => Normalize(x.StatementLine), StringComparer.Ordinal)
                .ThenBy(x => x.LowerBound)
                .ThenBy(x => x.UpperBound)
                .ThenBy(x => x.Factor)
                .ThenBy(x => x.Enabled)
                .ThenBy(x => Normalize(x.Source), StringComparer.Ordinal)
                .Select(x => "FORMULA|" + CanonicalFormulaRow(x)))
            .Concat(pc.OrderBy(x => Normalize(x.FactorPackId), StringComparer.Ordinal)
                .ThenBy(x => x.FormulaType)
                .ThenBy(x => x.FormulaYear)
                .ThenBy(x => Normalize(x.FactorKey), StringComparer.Ordinal)
                .ThenBy(x => Normalize(x.ScheduleCode), StringComparer.Ordinal)
                .ThenBy(x => Normalize(x.StatementLine), StringComparer.Ordinal)
                .ThenBy(x => x.Factor)
                .ThenBy(x => x.Enabled)
                .ThenBy(x => Normalize(x.Source), StringComparer.Ordinal)
                .Select(x => "PC|" + CanonicalPropertyCasualtyRow(x)))
            .Concat(health.OrderBy(x => Normalize(x.FactorPackId), StringComparer.Ordinal)
                .ThenBy(x => x.FormulaType)
                .ThenBy(x => x.FormulaYear)
                .ThenBy(x => Normalize(x.FactorKey), StringComparer.Ordinal)
                .ThenBy(x => Normalize(x.ScheduleCode), StringComparer.Ordinal)
                .ThenBy(x => Normalize(x.StatementLine), StringComparer.Ordinal)
                .ThenBy(x => x.Factor)
                .ThenBy(x => x.Enabled)
                .ThenBy(x => Normalize(x.Source), StringComparer.Ordinal)
                .Select(x => "HEALTH|" + CanonicalHealthRow(x)))
            .OrderBy(x => x, StringComparer.Ordinal);

        // The tagged lines were last sorted ordinally as whole strings, so that order decides the
        // payload. For example, "ASSET|" lines sort before "FORMULA|", then "HEALTH|", then "PC|",
        // because the first letters compare A < F < H < P.
        var payload = string.Join('\n', rows);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>
    /// Accepts a digest with an optional "SHA-256:" or "SHA256:" prefix in any case. It keeps only
    /// the hex digits, upper-cased, and null becomes an empty string. For example, " sha256:ab-cd "
    /// becomes "ABCD".
    /// </summary>
    public static string NormalizeSha256(string value)
    {
        var raw = (value ?? string.Empty).Trim();
        if (raw.StartsWith("SHA-256:", StringComparison.OrdinalIgnoreCase))
        {
            // The slice lengths 8 and 7 match the two prefix lengths exactly.
            raw = raw[8..];
        }
        else if (raw.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[7..];
        }

        // Dropping every non-hex character also removes spaces, dashes and colons inside the
        // digest.
        return new string(raw.Where(Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
    }

    /// <summary>
    /// Writes the fields in a fixed order joined by "|". Factor uses the invariant culture and "R"
    /// format, and Enabled becomes "TRUE" or "FALSE", so the text does not change with the
    /// machine's locale.
    /// </summary>
    private static string CanonicalRow(NaicAssetFactorInput row)
        => string.Join('|',
            Field(row.FactorPackId),
            Field(row.FormulaType.ToString()),
            Field(row.FormulaYear.ToString(CultureInfo.InvariantCulture)),
            Field(row.FactorKey),
            Field(row.ScheduleCode),
            Field(row.StatementLine),
            Field(row.AssetCategory),
            Field(row.Designation),
            Field(row.Factor.ToString("R", CultureInfo.InvariantCulture)),
            Field(row.Enabled ? "TRUE" : "FALSE"),
            Field(row.Source));

    /// <summary>
    /// Property-casualty rows have no asset category or designation, so they render one field set
    /// fewer than asset rows.
    /// </summary>
    private static string CanonicalPropertyCasualtyRow(NaicPcFactorInput row)
        => string.Join('|',
            Field(row.FactorPackId),
            Field(row.FormulaType.ToString()),
            Field(row.FormulaYear.ToString(CultureInfo.InvariantCulture)),
            Field(row.FactorKey),
            Field(row.ScheduleCode),
            Field(row.StatementLine),
            Field(row.Factor.ToString("R", CultureInfo.InvariantCulture)),
            Field(row.Enabled ? "TRUE" : "FALSE"),
            Field(row.Source));

    /// <summary>
    /// Has the same layout as the property-casualty row. The "HEALTH|" tag added by the caller is
    /// what sets the two apart.
    /// </summary>
    private static string CanonicalHealthRow(NaicHealthFactorInput row)
        => string.Join('|',
            Field(row.FactorPackId),
            Field(row.FormulaType.ToString()),
            Field(row.FormulaYear.ToString(CultureInfo.InvariantCulture)),
            Field(row.FactorKey),
            Field(row.ScheduleCode),
            Field(row.StatementLine),
            Field(row.Factor.ToString("R", CultureInfo.InvariantCulture)),
            Field(row.Enabled ? "TRUE" : "FALSE"),
            Field(row.Source));

    private static string CanonicalFormulaRow(NaicFormulaFactorInput row)
        => string.Join('|',
            Field(row.FactorPackId),
            Field(row.FormulaType.ToString()),
            Field(row.FormulaYear.ToString(CultureInfo.InvariantCulture)),
            Field(row.FactorKey),
            Field(row.FactorGroup),
            Field(row.RiskComponent.ToString()),
            Field(row.ScheduleCode),
            Field(row.StatementLine),
            Field(row.Factor.ToString("R", CultureInfo.InvariantCulture)),
            Field(row.LowerBound?.ToString("R", CultureInfo.InvariantCulture)),
            Field(row.UpperBound?.ToString("R", CultureInfo.InvariantCulture)),
            Field(row.Enabled ? "TRUE" : "FALSE"),
            Field(row.Source));

    /// <summary>
    /// Writes the value as its length, a colon, then the text. For example, "a|b" becomes "3:a|b",
    /// so a "|" inside a value cannot be confused with a field separator.
    /// </summary>
    private static string Field(string value)
    {
        // Outer spaces are trimmed and CRLF is turned into LF, so these line-ending differences do
        // not change the hash. The length counts UTF-16 chars of the normalized text.
        var normalized = (value ?? string.Empty).Trim().Replace("\r\n", "\n", StringComparison.Ordinal);
        return normalized.Length.ToString(CultureInfo.InvariantCulture) + ":" + normalized;
    }

    /// <summary>
    /// Used only to build sort keys. Null and empty values sort together as "".
    /// </summary>
    private static string Normalize(string value) => (value ?? string.Empty).Trim().ToUpperInvariant();
}
