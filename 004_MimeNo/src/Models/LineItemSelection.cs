/*
 * Turns a grid row object from any regime table into a kind-plus-ID identity, then resolves that
 * identity back to the single input object it names. LineItemIdentity.FromRow matches on the row's
 * runtime type to pick a LineItemKind and the property that holds the ID, and returns null for
 * unknown types. LineItemSelection stores at most one identity per scope string through Select.
 * Resolve later searches the input collection for that kind, comparing IDs trimmed and
 * case-insensitively. Resolve needs an earlier successful Select for the same scope, and Clear
 * drops the selection for every scope.
 */
namespace MimeNo.Models;

/// <summary>
/// Cross-regime identifier for a row selected for look-through investigation.
/// Stable asset-side compatibility IDs normally identify the row directly. For
/// liabilities, derivatives, SFTs and other liabilities, the regime row stores
/// the current Find index so the engine can resolve the same input object.
/// </summary>
public readonly record struct LineItemIdentity(LineItemKind Kind, string Id)
{
    /// <summary>
    /// ArrayTable row model deliberately leaves the graph WPF-agnostic and
    /// carries the stable workbook ID in Tag. Prefer the typed Tag over grid
    /// labels or clipboard text, which may be user-visible and non-unique.
    /// </summary>
    public static LineItemIdentity? FromRow(object? row)
    {
        // The first matching arm wins, so an arm's order matters only where types or guards
        // overlap. A guarded arm whose ID is blank falls through to the final null. The arms with
        // no blank guard can return an identity with a blank Id: the unguarded liability arms,
        // SstTradeResult and the derivative counterparty arm. Resolve rejects those identities.
        // Example: a SandPChargeResult with Kind "Derivative counterparty", no TradeIds and Id
        // "D7" gives (Derivative, "D7"). One with Kind "Reinsurers' share" and a blank Id fails
        // both guarded arms and yields null.
        return row switch
        {
            AssetInput r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Asset, r.Id),
            AssetResult r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Asset, r.Id),
            IcsAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            BermudaAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            NaicAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            LicatAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            MctAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            CrossAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            LagicAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            HkRbcAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            SgRbcAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            SstAssetResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            SamAssetChargeResult r when !string.IsNullOrWhiteSpace(r.AssetId) => new(LineItemKind.Asset, r.AssetId),
            SandPChargeResult r => r.Kind switch
            {
                // These three mappings must stay in lockstep with
                // OnSandPDrillDown. A receivable is an asset-side detail row; a
                // derivative counterparty is a derivative regime component,
                // retaining the inspector's representative Trade-ID lookup
                // with a Find-index fallback; and an SFT component resolves
                // through the SFT graph.
                "Reinsurers' share" when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Liability, r.Id),
                "Derivative counterparty" => new(LineItemKind.Derivative,
                    r.TradeIds.FirstOrDefault() ?? r.Id),
                "Financing trade" when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Sft, r.Id),
                _ when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Asset, r.Id),
                _ => null
            },
            SandPInsuranceResult r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Liability, r.Id),
            SandPInterestRateResult r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Liability, r.Id),

            LiabilityInput r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Liability, r.Id),
            LiabilityResult r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Liability, r.Id),
            IcsLiabilityChargeResult r when !string.IsNullOrWhiteSpace(r.LiabilityId) => new(LineItemKind.Liability, r.LiabilityId),
            BermudaLiabilityChargeResult r => new(r.IsOtherLiability
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            LicatLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            MctLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            CrossLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            LagicLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            HkRbcLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            SgRbcLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            SstLiabilityResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            SamLiabilityChargeResult r => new(r.LiabilityKind == "Other liability"
                                ? LineItemKind.OtherLiability : LineItemKind.Liability, r.LiabilityId),
            OtherLiabilityInput r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.OtherLiability, r.Id),

            DerivativeInput r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Derivative, r.Id),
            DerivativeResult r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Derivative, r.Id),
            IcsDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            BermudaDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            CanadaDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            CrossDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            LagicDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            HkRbcDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            SgRbcDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),

            SecuritiesFinancingTransactionInput r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Sft, r.Id),
            SecuritiesFinancingTransactionResult r when !string.IsNullOrWhiteSpace(r.Id) => new(LineItemKind.Sft, r.Id),
            IcsSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            BermudaSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            CanadaSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            CrossSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            LagicSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            HkRbcSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            SgRbcSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            SstTradeResult r => new(r.TradeKind == "Derivative"
                ? LineItemKind.Derivative : LineItemKind.Sft, r.TradeId),
            SamDerivativeChargeResult r when !string.IsNullOrWhiteSpace(r.DerivativeId) => new(LineItemKind.Derivative, r.DerivativeId),
            SamSftChargeResult r when !string.IsNullOrWhiteSpace(r.TransactionId) => new(LineItemKind.Sft, r.TransactionId),
            FundInput r when !string.IsNullOrWhiteSpace(r.FundId) => new(LineItemKind.FundDefinition, r.FundId),
            FundConstituentScrRow r when !string.IsNullOrWhiteSpace(r.ReferenceId) => new(
                r.IsActualAsset ? LineItemKind.Asset : LineItemKind.SyntheticFundExposure,
                r.ReferenceId),

            _ => null
        };
    }
}

/// <summary>Workspace-wide, transient selected-line-for-investigation state.</summary>
public sealed class LineItemSelection
{
    /// <summary>
    /// Holds one identity per scope. Keys are compared ordinally, so "Main" and "main" are separate
    /// scopes.
    /// </summary>
    private readonly Dictionary<string, LineItemIdentity> _selected =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns false without touching the scope's existing selection when the scope is blank or
    /// FromRow cannot map the row. Otherwise the new identity replaces any earlier selection for
    /// that scope.
    /// </summary>
    public bool Select(string scope, object? row)
    {
        if (string.IsNullOrWhiteSpace(scope) ||
            LineItemIdentity.FromRow(row) is not { } value)
        {
            return false;
        }

        // The indexer overwrites an existing entry. Add would throw when a scope is selected a
        // second time.
        _selected[scope] = value;
        return true;
    }

    /// <summary>
    /// Reports only that an identity is stored. Resolve can still fail for it if the ID is blank,
    /// synthetic, missing or duplicated.
    /// </summary>
    public bool HasSelection(string scope) => _selected.ContainsKey(scope);

    public void Clear() => _selected.Clear();

    /// <summary>
    /// Only the collection that matches the stored kind is enumerated; assets serves both Asset and
    /// FundDefinition. On failure the method returns null and the out issue holds a user-facing
    /// reason. On success issue is empty.
    /// </summary>
    public object? Resolve(
        string scope,
        IEnumerable<AssetInput> assets,
        IEnumerable<LiabilityInput> liabilities,
        IEnumerable<DerivativeInput> derivatives,
        IEnumerable<SecuritiesFinancingTransactionInput> transactions,
        IEnumerable<OtherLiabilityInput> otherLiabilities,
        out string issue)
    {
        // An out parameter must be assigned on every path. Setting it empty first means the
        // success path needs no assignment of its own.
        issue = string.Empty;
        if (!_selected.TryGetValue(scope, out var selection))
        {
            issue = "Select an item in a Solvency II, ICS, Bermuda, NAIC, LICAT, MCT, C-ROSS, LAGIC or HK RBC table first.";
            return null;
        }

        // This catches identities built by the FromRow arms that have no blank-ID guard.
        if (string.IsNullOrWhiteSpace(selection.Id))
        {
            issue = "The selected row has no valid input ID. Recalculate and select a current item.";
            return null;
        }

        // Rejected before matching so the user sees this specific message. Otherwise the default
        // arm's empty result would produce the generic no-longer-resolves text.
        if (selection.Kind == LineItemKind.SyntheticFundExposure)
        {
            issue = "This is a synthetic or aggregated fund exposure, not an individual security. Select the parent holding in a regime table to investigate its look-through calculation.";
            return null;
        }

        // Every xid comes from a user workbook and is only as unique as its
        // authors' discipline. First-match would silently inspect one of two
        // identical holdings and present it as the audited one; an ambiguous
        // selection must never look successful, so the count is enforced here.
        // IDs are compared trimmed: a workbook is often exported from Excel
        // with a trailing space on an identifier, and a padded xid must still
        // resolve rather than report a vanished item.
        var matches = (selection.Kind switch
        {
            LineItemKind.Asset => assets
                .Where(x => SameTrimmedId(x.Id, selection.Id))
                .Cast<object>(),
            LineItemKind.Liability => liabilities
                .Where(x => SameTrimmedId(x.Id, selection.Id))
                .Cast<object>(),
            LineItemKind.Derivative => derivatives
                .Where(x => SameTrimmedId(x.Id, selection.Id))
                .Cast<object>(),
            LineItemKind.Sft => transactions
                .Where(x => SameTrimmedId(x.Id, selection.Id))
                .Cast<object>(),
            LineItemKind.OtherLiability => otherLiabilities
                .Where(x => SameTrimmedId(x.Id, selection.Id))
                .Cast<object>(),
            // A fund definition resolves to its linked top-level fund holding.
            LineItemKind.FundDefinition => assets
                .Where(x => x.IsFund && !x.LookThroughOnly && SameTrimmedId(x.FundId, selection.Id))
                .Cast<object>(),
            _ => Array.Empty<object>()
        }).Take(2).ToArray();

        // Take(2) stops after a second hit, which is enough to tell one match from many. Example:
        // the assets "A1" and "a1 " both match a selection of "A1", giving Length 2 and the
        // ambiguity message.
        if (matches.Length == 1)
        {
            return matches[0];
        }

        // Length is 0 or 2 here. The Kind enum name and the stored ID are both placed in the
        // message.
        issue = matches.Length == 0
            ? $"{selection.Kind} '{selection.Id}' no longer resolves to a current holding. Select a current item; a fund definition needs a linked top-level Assets holding."
            : $"{selection.Kind} '{selection.Id}' resolves to more than one holding. Select the specific Asset ID in a regime table, or correct duplicate IDs.";
        return null;
    }

    /// <summary>
    /// Compares two IDs ignoring surrounding whitespace and case.
    /// </summary>
    internal static bool SameTrimmedId(string? left, string? right) =>
        string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
}
