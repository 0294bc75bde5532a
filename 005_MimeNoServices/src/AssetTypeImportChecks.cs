using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Services;

/// <summary>
/// Import cross-checks of an asset's issuer type: the issuer type says what kind of issuer
/// the asset is, by law, so the spread treatment and the asset class must not contradict it.
/// A mismatch is reported as a warning or a note, but the asset is still imported, kept as given.
/// </summary>
internal static class AssetTypeImportChecks
{
    private const string Assets = "Assets";

    private const string ZeroRated = "Zero-rated sovereign/public-sector exposure";

    internal static void Check(WorkbookImportDiagnostics diagnostics, RunModel run)
    {
        // Assets marked LookThroughOnly are skipped, so neither the issuer nor the cash checks
        // ever report on them.
        foreach (var asset in run.Assets.Where(a => !a.LookThroughOnly))
        {
            CheckIssuerType(diagnostics, asset);
            CheckCash(diagnostics, asset);
        }

        // The collateral check runs once per run, after the per-asset loop, and it is not limited
        // to assets that are not look-through only.
        SecuritisationTermsImportChecks.CheckCollateral(diagnostics, run);
    }

    /// <summary>
    /// An issuer type disagreeing with the spread treatment, or a public issuer charged
    /// on the rated table that may carry the zero factor. An issuer type that is not on
    /// the list is warned on too, and read as blank.
    /// </summary>
    private static void CheckIssuerType(WorkbookImportDiagnostics diagnostics, AssetInput asset)
    {
        var issuerType = asset.IssuerType;
        // A blank issuer type passes this check. An unknown one is warned on and ends the check,
        // so no treatment mismatch is reported for it.
        if (issuerType.Length > 0 && !IssuerTypes.IsKnown(issuerType))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Assets,
                asset.Id,
                $"IssuerType '{issuerType}' is not one of {string.Join(", ", IssuerTypes.Values)}: it is read as blank.",
                """Choose IssuerType from the list of the Options tab.""");
            return;
        }

        // The source is shown in every message so that the user can see where the issuer type came
        // from.
        var (issuer, source) = IssuerTypes.DeclaredWithSource(asset);
        // With no issuer type, there is nothing to compare the treatment against.
        if (issuer.Length == 0) return;

        var treatment = (asset.SpreadTreatment ?? string.Empty).Trim();
        // A null or padded treatment still matches here, because it is trimmed and compared
        // ignoring case.
        var isZeroRated = treatment.Equals(ZeroRated, StringComparison.OrdinalIgnoreCase);

        // Art 180(2): the zero factor is only for public issuers; a government agency
        // that is not guaranteed does not carry it.
        if (isZeroRated && (issuer == "Government agency, not guaranteed"
            || !IssuerTypes.IsPublic(issuer)))
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Warning,
                Assets,
                asset.Id,
                $"Solvency II: {asset.Id} has the zero-rated treatment, but its issuer is a {issuer.ToLowerInvariant()} ({source}). The zero factor (Art 180(2)) is for central governments and central banks, listed regional governments and local authorities, multilateral development banks, international organisations and debt they guarantee.",
                "Use the rated treatment, or the issuer type of the guarantor.");
            // Each return means an asset gets at most one issuer message, and the zero-rated
            // mismatch takes precedence.
            return;
        }

        // An international organisation is charged on the rated table by default: only one
        // listed in Art 117(2)/Art 118 CRR carries the zero.
        if (IssuerTypes.IsSupranational(issuer) && !isZeroRated
            && treatment is "Regular rated bond/loan" or "Unrated uncollateralised")
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Assets,
                asset.Id,
                $"Solvency II: {asset.Id} is a {issuer.ToLowerInvariant()} ({source}) charged as a rated bond. One listed in Art 117(2) or Art 118 of the CRR has a zero spread factor (Art 180(2)).",
                "Set SpreadTreatment to Zero-rated sovereign/public-sector exposure if it is listed.");
            return;
        }

        // A regional or local authority is not zero by default: only one listed in
        // Implementing Regulation (EU) 2015/2011 is treated as its central government.
        if (IssuerTypes.IsSubSovereign(issuer) && !isZeroRated
            && treatment is "Regular rated bond/loan" or "Unrated uncollateralised")
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Assets,
                asset.Id,
                $"Solvency II: {asset.Id} is a {issuer.ToLowerInvariant()} bond ({source}) charged as a rated bond. One listed in Implementing Regulation (EU) 2015/2011 is treated as its central government (Art 180(2)).",
                "Set SpreadTreatment to Zero-rated sovereign/public-sector exposure if it is listed, or Regional/local authority (CQS2 table) for an unrated EEA one that is not.");
        }
    }

    private static void CheckCash(WorkbookImportDiagnostics diagnostics, AssetInput asset)
    {
        var treatment = (asset.SpreadTreatment ?? string.Empty).Trim();
        // "No spread treatment" counts the same as a blank treatment.
        var hasTreatment = treatment.Length != 0
            && !treatment.Equals("No spread treatment", StringComparison.OrdinalIgnoreCase);

        // This check and the term-deposit check are independent, so one asset can get both notes.
        if (CashAndDeposits.IsCashAtBank(asset) && hasTreatment)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Assets,
                asset.Id,
                $"Solvency II: {asset.Id} is cash at bank or a deposit to a cedant (CIC {asset.EffectiveCicCode}), a counterparty default type 1 exposure: its spread treatment '{treatment}' is not used.",
                "Use CIC 73 or 74 for a term deposit, which carries spread risk.");
        }

        var code = (asset.EffectiveCicCode ?? string.Empty).Trim();
        // Only the last two characters are compared. For example, "XT73" gives "73", and a code of
        // one character is used as it stands.
        var digits = code.Length >= 2 ? code[^2..] : code;
        if ((asset.AssetClass ?? string.Empty).Trim().Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase)
            && digits is "73" or "74" && !hasTreatment)
        {
            diagnostics.Add(
                WorkbookIssueSeverity.Information,
                Assets,
                asset.Id,
                $"Solvency II: {asset.Id} is a deposit other than cash at bank (CIC {digits}), which carries spread risk, but it has no spread treatment.",
                "Set SpreadTreatment to Regular rated bond/loan with the bank's rating.");
        }
    }
}
