/*
 * Builds a what-if copy of a run after proposed trades, and pairs regime headline measures from
 * before and after the trades. Apply clones the run and works only on the copy, in three steps.
 * First it applies the holding changes, each either scaling an asset or selling it out. Then it
 * adds the bond purchases. Last it books the net cash change, either into a what-if cash deposit
 * or, for a deficit, through TakeCash. Scale and RemoveReferences use reflection to find every
 * RunModel list whose items carry a string AssetId, so asset-keyed inputs follow the holding.
 * Compare reads two finished calculation packages and never touches the run's numbers.
 */
using System.Collections;
using System.Reflection;
using MimeNo.Models;
namespace MimeNo.Engine;
/// <summary>
/// Rebalancing for the what-if tab.
///
/// Both functions are pure. They return new objects, enter no run's store, and change no number
/// of the live model.
/// </summary>
public static class PortfolioRebalancing
{
    /// <summary>
    /// Money fields of asset-keyed records that Scale multiplies by the holding's factor. Names
    /// match exactly and case-sensitively, and only writable double or double? properties qualify.
    /// A money field missing from this set keeps its old value when the holding is resized.
    /// </summary>
    private static readonly HashSet<string> AssetAmountProperties = new(StringComparer.Ordinal)
    {
        "StatutoryValue", "NonAdmittedValue", "StatutoryCarryingValue",
        "CreditExposureAmount", "EquityExposure", "RealEstateExposure",
        "ConcentrationExposureAmount"
    };
    /// <summary>
    /// RunModel properties that AssetKeyedLists never inspects, whatever their element types. The
    /// holdings list itself is edited directly by Apply and TakeCash.
    /// </summary>
    private static readonly HashSet<string> Untouched = new(StringComparer.Ordinal)
    {
        "Funds", "FundHoldings", "FundAllocations", "CurveBuild", "Assets"
    };
    /// <summary>
    /// Separators accepted in a derivative's HedgedExposureIds. For example, "A1; A2|A3" splits
    /// into A1, A2 and A3 once entries are trimmed and empty ones dropped.
    /// </summary>
    private static readonly char[] SplitCharacters = [',', ';', '|', ' '];
    /// <summary>
    /// Id of the deposit that Apply creates or tops up with a cash surplus. TakeCash draws from it
    /// before any other deposit.
    /// </summary>
    public const string CashAssetId = "WHATIF-CASH";
    /// <summary>
    /// Id of the other liability that TakeCash books for the part of a deficit the deposits cannot
    /// cover.
    /// </summary>
    public const string FundingLiabilityId = "WHATIF-FUNDING";
    /// <summary>
    /// Changes are applied in list order against the copy. A second change for the same asset
    /// divides by the notional the first one left, and a sold-out asset is no longer found. Only
    /// run is null-checked here.
    /// </summary>
    public static RebalancedRun Apply(RunModel run,
        IReadOnlyList<AssetPositionChange> changes, IReadOnlyList<BondPurchase> purchases,
        double cashChangeBase)
    {
        ArgumentNullException.ThrowIfNull(run);
        // Every later edit lands on this copy, which is what keeps the live model's numbers
        // unchanged. The string is the message Clone is given for a copy that fails.
        var adjusted = RunModelCloning.Clone(run, "The run could not be copied for the what-if.");
        adjusted.ActiveScenario = "Base";                  // the run's key-rate string is not this tab's to touch
        adjusted.ActiveKeyRateBucket = string.Empty;
        var notes = new List<string>();
        int scaled = 0, sold = 0, bought = 0;
        foreach (var change in changes)
        {
            // Ids are matched case-insensitively, and the first match wins.
            var asset = adjusted.Assets.FirstOrDefault(a => a.Id.Equals(change.AssetId, StringComparison.OrdinalIgnoreCase));
            if (asset is null)
            {
                notes.Add($"Asset {change.AssetId} is not in the run; its proposed holding was ignored.");
                continue;
            }
            // Rejects NaN, infinity and negatives before they reach the division that computes the
            // factor.
            if (!double.IsFinite(change.NewNotional) || change.NewNotional < 0)
            {
                notes.Add($"Asset {asset.Id}: the proposed nominal is not a nonnegative number; ignored.");
                continue;
            }
            // Guards that division: an asset with zero or negative nominal cannot be scaled, even
            // toward a positive target.
            if (asset.Notional <= 0)
            {
                notes.Add($"Asset {asset.Id} has no nominal to scale; its proposed holding was ignored.");
                continue;
            }
            // Example: a nominal of 1,000,000 with a target of 250,000 gives a factor of 0.25.
            // Market value, the asset's cashflows and its listed amount fields are all multiplied
            // by 0.25.
            var factor = change.NewNotional / asset.Notional;
            // An unchanged holding is neither counted nor noted.
            if (Math.Abs(factor - 1) < 1e-9)
                continue;
            // Any target at or below 1e-6 counts as a full sale, so rounding residue such as
            // 0.0000005 does not leave a sliver of the holding.
            if (change.NewNotional <= 1e-6)
            {
                // Sold out: every cashflow line of the asset goes with it (they would revalue a missing
                // holding), and so do its references in the per-asset annual regime inputs, which are
                // keyed to the asset like the holding itself. Links from other tables are only reported:
                // removing them silently could unlink an annual regime run the holding had a key in.
                adjusted.Assets.Remove(asset);
                // The regime rows keyed to the sold asset go first. The count feeds the note
                // below, and the asset's own cashflows are removed on the next line.
                int referencesRemoved = RemoveReferences(adjusted, asset.Id);
                adjusted.Cashflows.RemoveAll(c => c.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase)
                    && c.OwnerId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase));
                sold++;
                if (referencesRemoved > 0)
                {
                    notes.Add($"Asset {asset.Id} was sold out; {referencesRemoved} regime input "
                        + "row(s) for it were removed with it.");
                }
                // Hedging derivatives stay in the run unchanged, and each one only adds a note.
                // Ids are compared case-insensitively after splitting.
                foreach (var derivative in adjusted.Derivatives.Where(d =>
                        d.HedgedExposureIds.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries
                            | StringSplitOptions.TrimEntries)
                        .Contains(asset.Id, StringComparer.OrdinalIgnoreCase)))
                {
                    notes.Add($"Derivative {derivative.Id} names the sold asset {asset.Id} among its hedged "
                        + "exposures; in the what-if it no longer hedges it.");
                }
                continue;
            }
            Scale(adjusted, asset, factor);
            scaled++;
        }
        // Purchases whose notional is zero, negative or NaN are skipped without a note.
        foreach (var purchase in purchases.Where(p => p.Notional > 0))
        {
            var id = purchase.Id;
            // A taken id gets a suffix built from the original, such as BOND-2, then BOND-3, and
            // so on. Assets added by earlier purchases in this loop count as taken.
            for (int suffix = 2; adjusted.Assets.Any(a => a.Id.Equals(id, StringComparison.OrdinalIgnoreCase)); suffix++)
                id = $"{purchase.Id}-{suffix}";
            // Empty issuer falls back to the name, and empty issuer group falls back to the
            // purchase's issuer, which may itself be empty. A class that is not fixed income
            // becomes "Corporate bond". Market value is nominal times dirty price over 100:
            // 500,000 at 101.5 gives 507,500. Maturity years count from the valuation date in
            // 365.25-day years and are floored at zero.
            var asset = new AssetInput
            {
                Id = id,
                Name = purchase.Name,
                Issuer = purchase.Issuer.Length > 0 ? purchase.Issuer : purchase.Name,
                IssuerGroup = purchase.IssuerGroup.Length > 0 ? purchase.IssuerGroup : purchase.Issuer,
                AssetClass = InputCatalog.IsFixedIncomeAsset(purchase.AssetClass) ? purchase.AssetClass : "Corporate bond",
                Currency = purchase.Currency,
                Notional = purchase.Notional,
                DirtyPricePer100 = purchase.DirtyPricePer100,
                MarketValue = purchase.Notional * purchase.DirtyPricePer100 / 100.0,
                CouponRate = purchase.CouponRate,
                CouponFrequency = Math.Max(1, purchase.CouponFrequency),
                MaturityDate = purchase.MaturityDate,
                MaturityYears = Math.Max(0, (purchase.MaturityDate - adjusted.ValuationDate).TotalDays / 365.25),
                FirstIssueDate = purchase.IssueDate,
                InterestRateSensitive = true,
                AutoCalibrateSpread = true
            };
            // The CIC code is only overwritten when the purchase supplies one.
            if (purchase.CicCode.Length > 0) asset.CicCode = purchase.CicCode;
            asset.RatingSP = purchase.Rating;
            adjusted.Assets.Add(asset);
            bought++;
            // The id changes only when a suffix was added, so this note fires exactly for renamed
            // purchases.
            if (id != purchase.Id)
                notes.Add($"Purchase {purchase.Id} was added as asset {id} (the ID was taken).");
        }
        // The trades' net effect on cash: the proceeds are put into a cash deposit, the purchases
        // pay out of it. Proceeds already include the trading costs, so the two are not subtracted
        // from each other twice.
        if (cashChangeBase > 0.005)
        {
            // Cash changes within half a cent of zero book nothing. A surplus tops up an existing
            // what-if deposit, or else creates one.
            var cash = adjusted.Assets.FirstOrDefault(a => a.Id.Equals(CashAssetId, StringComparison.OrdinalIgnoreCase));
            if (cash is null)
            {
                // The new deposit is held at par in the reporting currency, so its nominal equals
                // its market value.
                adjusted.Assets.Add(new AssetInput
                {
                    Id = CashAssetId,
                    Name = "What-if cash from the proposed trades",
                    AssetClass = "Cash / deposit",
                    Currency = adjusted.ReportingCurrency,
                    MarketValue = cashChangeBase,
                    Notional = cashChangeBase,
                    DirtyPricePer100 = 100,
                    Issuer = "Cash",
                    IssuerGroup = "Cash"
                });
            }
            else
            {
                // The nominal is reset to the new market value, which keeps the deposit at par.
                cash.MarketValue += cashChangeBase;
                cash.Notional = cash.MarketValue;
            }
            notes.Add($"Sale proceeds less purchases and trading costs, {adjusted.ReportingCurrency} "
                + $"{cashChangeBase:N0}, are held as a cash deposit ({CashAssetId}).");
        }
        else if (cashChangeBase < -0.005)
        {
            // A deficit is funded from the run's existing cash deposit(s), scaled down pro rata. What
            // the deposits do not cover is booked as a borrowing (a payables-style other liability), so
            // cash and own funds both fall by exactly the deficit and the funding is visible on the
            // balance sheet.
            notes.Add(TakeCash(adjusted, -cashChangeBase));
        }
        // scaled and sold count holding changes, and bought counts purchases. The cash change is
        // passed through unchanged.
        return new RebalancedRun(adjusted, notes, scaled, sold, bought, cashChangeBase);
    }
    /// <summary>Funds a net outflow from the run's cash deposit(s), and books any part they cannot cover
    /// as a borrowing, so that cash, the asset mix and own funds all move by exactly <paramref name="needed"/>.</summary>
    private static string TakeCash(RunModel run, double needed)
    {
        // Eligible deposits are in the "Cash / deposit" class, in the reporting currency, and have
        // a positive value. The what-if deposit sorts first because true comes before false in
        // descending order, and larger deposits come next.
        var deposits = run.Assets
            .Where(a => a.AssetClass.Equals("Cash / deposit", StringComparison.OrdinalIgnoreCase)
                && a.Currency.Equals(run.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
                && a.MarketValue > 0)
            .OrderByDescending(a => a.Id.Equals(CashAssetId, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(a => a.MarketValue)
            .ToList();
        var remaining = needed;
        var funders = new List<string>();
        foreach (var deposit in deposits)
        {
            if (remaining <= 0.005)
                break;
            // Example: 150 needed from deposits of 100 and 80. The first is taken whole, so keep
            // is 0 and it is removed. The second gives 50, so keep is 30/80 = 0.375 and it is
            // scaled to 30.
            var take = Math.Min(remaining, deposit.MarketValue);
            var keep = (deposit.MarketValue - take) / deposit.MarketValue;
            // A deposit emptied to within 1e-12 is removed like a sold-out asset, references and
            // cashflows included. Here the removed references are not reported.
            if (keep <= 1e-12)
            {
                run.Assets.Remove(deposit);
                RemoveReferences(run, deposit.Id);
                run.Cashflows.RemoveAll(c => c.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase)
                    && c.OwnerId.Equals(deposit.Id, StringComparison.OrdinalIgnoreCase));
            }
            else
                Scale(run, deposit, keep);
            // funders records the deposit ids in the order they were drawn, for the note.
            remaining -= take;
            funders.Add(deposit.Id);
        }
        var currency = run.ReportingCurrency;
        // When the deposits covered everything within half a cent, nothing is borrowed.
        if (remaining <= 0.005)
        {
            return $"The trades use {currency} {needed:N0} of cash beyond their sale proceeds (purchases and "
                + $"trading costs), taken from the cash deposit(s) {string.Join(", ", funders)}.";
        }
        // A deficit bigger than the cash: the remainder is borrowed, shown as a liability.
        run.OtherLiabilities.Add(new OtherLiabilityInput
        {
            Id = FundingLiabilityId,
            Name = "What-if borrowing for the proposed purchases",
            Category = "Other liability",
            Currency = currency,
            Amount = remaining
        });
        // The deposit clause appears only when at least one deposit was drawn, giving needed minus
        // remaining as the amount taken from cash.
        return $"The trades use {currency} {needed:N0} of cash beyond their sale proceeds"
            + (funders.Count > 0
                ? $"; {currency} {needed - remaining:N0} comes from the cash deposit(s) {string.Join(", ", funders)}"
                : "")
            + $" and {currency} {remaining:N0} is booked as a borrowing (other liability "
            + $"{FundingLiabilityId}), so the purchases do not add own funds.";
    }
    /// <summary>
    /// Callers always pass a positive, finite factor: Apply passes target over a positive nominal,
    /// and TakeCash passes a keep share between 1e-12 and 1. Nominal, positive market value, owned
    /// cashflows and listed amount fields all move by the same factor.
    /// </summary>
    private static void Scale(RunModel run, AssetInput asset, double factor)
    {
        asset.Notional *= factor;
        // A zero or negative market value is left as it is.
        if (asset.MarketValue > 0)
            asset.MarketValue *= factor;
        foreach (var cashflow in run.Cashflows.Where(c => c.OwnerType.Equals("Asset", StringComparison.OrdinalIgnoreCase)
            && c.OwnerId.Equals(asset.Id, StringComparison.OrdinalIgnoreCase)))
        {
            cashflow.Amount *= factor;
        }
        // AssetKeyed is lazy, but only property values change during this loop, never list
        // membership.
        foreach (var item in AssetKeyed(run, asset.Id))
        {
            // The public amount fields of the asset-keyed records, wherever they live (the per-asset
            // annual-regime inputs are nested on RunModel.AnnualRegimes). Which fields of which type
            // are money is declared once, in AssetAmountProperties; the property type alone would
            // also catch a rate or a tenor.
            foreach (var property in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && AssetAmountProperties.Contains(p.Name)
                    && (p.PropertyType == typeof(double) || p.PropertyType == typeof(double?))))
            {
                // The pattern unboxes both double and non-null double?, so a null optional amount
                // stays null.
                if (property.GetValue(item) is double value)
                    property.SetValue(item, value * factor);
            }
        }
    }
    /// <summary>Removes the sold-out asset from the asset-keyed regime inputs. Both shapes the run
    /// model uses are recognised (a <c>List&lt;T&gt;</c> directly on <see cref="RunModel"/>, such as
    /// <c>OciSalePlans</c>, and one nested inside an input such as
    /// <c>AnnualRegimes.MarketRiskSpreadWidening</c>), so a new annual regime needs nothing here.</summary>
    private static int RemoveReferences(RunModel run, string assetId)
    {
        // Walks the same lists that AssetKeyedLists yields, counting every row removed across all
        // of them.
        int removed = 0;
        foreach (var list in AssetKeyedLists(run))
        {
            // Iterating backwards means RemoveAt never shifts an index that has not been visited
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                // Items whose AssetId is null or not a string are kept.
                if (AssetIdOf(list[i]) is { } id && id.Equals(assetId, StringComparison.OrdinalIgnoreCase))
                {
                    list.RemoveAt(i);
                    removed++;
                }
            }
        }
        return removed;
    }
    /// <summary>
    /// Flattens every asset-keyed list. OfType drops null items before the id match, which is
    /// case-insensitive.
    /// </summary>
    private static IEnumerable<object> AssetKeyed(RunModel run, string assetId) =>
        AssetKeyedLists(run).SelectMany(list => list.Cast<object>()).OfType<object>()
            .Where(item => AssetIdOf(item) is { } id && id.Equals(assetId, StringComparison.OrdinalIgnoreCase));
    /// <summary>The input lists whose items carry an asset identifier: directly on the run (for
    /// example <c>OciSalePlans</c>), and inside a nested regime input one level down (for example
    /// <c>AnnualRegimes.MarketRiskSpreadWidening.SpreadWideningScenarios</c>).</summary>
    private static IEnumerable<IList> AssetKeyedLists(RunModel run)
    {
        // Checks every public, non-indexer property of RunModel except those in Untouched. A list
        // is taken directly, and a plain model object is searched one level down.
        foreach (var property in typeof(RunModel).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && !Untouched.Contains(p.Name)))
        {
            var value = property.GetValue(run);
            // The list is picked by its declared type's generic argument, so a non-generic list is
            // never picked.
            if (value is IList list && ElementHasAssetId(property.PropertyType))
            {
                yield return list;
            }
            else if (value is not null and not string and not IEnumerable
                && property.PropertyType.Namespace == typeof(RunModel).Namespace)
            {
                foreach (var inner in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.GetIndexParameters().Length == 0))
                {
                    if (inner.GetValue(value) is IList innerList && ElementHasAssetId(inner.PropertyType))
                        yield return innerList;
                }
            }
        }
    }
    /// <summary>
    /// True when the first generic argument has a public string AssetId. For List&lt;T&gt;, that
    /// argument is T.
    /// </summary>
    private static bool ElementHasAssetId(Type listType) =>
        (listType.IsGenericType ? listType.GetGenericArguments().FirstOrDefault() : null)
            ?.GetProperty("AssetId", BindingFlags.Public | BindingFlags.Instance)?.PropertyType == typeof(string);
    /// <summary>
    /// Reads the item's runtime type, so a derived item's AssetId is found as well. Any non-string
    /// value yields null.
    /// </summary>
    private static string? AssetIdOf(object? item) =>
        item?.GetType().GetProperty("AssetId", BindingFlags.Public | BindingFlags.Instance)
            ?.GetValue(item) as string;
    /// <summary>Pairs the shared-equity regimes' headline measures before/after the change. Only regimes
    /// that calculated on either side appear: comparing a regime a run does not take is noise.</summary>
    public static IReadOnlyList<RegimeComparisonRow> Compare(RunModel run,
        CalculationPackage before, CalculationPackage after)
    {
        // The run is used only to ask which regimes are enabled, and the same answer serves both
        // sides.
        ArgumentNullException.ThrowIfNull(run);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // Rows keep the order of the Add calls below, and each call adds its rows for one regime.
        var rows = new List<RegimeComparisonRow>();
        // Balance sheet rows always appear, on both sides.
        Add("Balance sheet", true, true,
            ("Total assets", p => p.Summary.TotalAssets, false),
            ("Best estimate liabilities", p => p.Summary.BestEstimateLiabilities, false));
        // Solvency II is gated only by each side's summary flag, with no enablement check.
        Add("Solvency II", before.Summary.SolvencyIiCalculated, after.Summary.SolvencyIiCalculated,
            ("SCR", p => p.Summary.TotalScr, false),
            ("Market risk SCR", p => p.Summary.MarketScr, false),
            ("Spread risk SCR", p => p.Summary.SpreadScr, false),
            ("Interest rate risk SCR", p => p.Summary.InterestScr, false),
            ("Own funds", p => p.Summary.OwnFundsProxy, false),
            ("Solvency ratio", p => p.Summary.EffectiveSolvencyRatio, true));
        // Each remaining regime shows only when it is enabled for the run and the side's summary
        // says it calculated.
        Add("ICS", SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(run)
            && before.InsuranceCapitalStandard.Summary.Calculated,
            SolvencyCalculationEngine.IsInsuranceCapitalStandardEnabled(run)
            && after.InsuranceCapitalStandard.Summary.Calculated,
            Ics(p => p.InsuranceCapitalStandard));
        Add("Japan ESR", SolvencyCalculationEngine.IsJapanEsrEnabled(run)
            && before.JapanEsr.Summary.Calculated,
            SolvencyCalculationEngine.IsJapanEsrEnabled(run)
            && after.JapanEsr.Summary.Calculated,
            Ics(p => p.JapanEsr));
        Add("Korea K-ICS", SolvencyCalculationEngine.IsKoreaKicsEnabled(run)
            && before.KoreaKics.Summary.Calculated,
            SolvencyCalculationEngine.IsKoreaKicsEnabled(run)
            && after.KoreaKics.Summary.Calculated,
            Ics(p => p.KoreaKics));
        Add("Taiwan TW-ICS", SolvencyCalculationEngine.IsTaiwanIcsEnabled(run)
            && before.TaiwanIcs.Summary.Calculated,
            SolvencyCalculationEngine.IsTaiwanIcsEnabled(run)
            && after.TaiwanIcs.Summary.Calculated,
            Ics(p => p.TaiwanIcs));
        // Bermuda reports a status rather than a flag, and any status other than NotCalculated
        // counts as calculated.
        Add("Bermuda BSCR", SolvencyCalculationEngine.IsBermudaBscrEnabled(run)
                && before.BermudaBscr.Summary.Status != BermudaCalculationStatus.NotCalculated,
            SolvencyCalculationEngine.IsBermudaBscrEnabled(run)
                && after.BermudaBscr.Summary.Status != BermudaCalculationStatus.NotCalculated,
            ("Enhanced capital requirement", p => p.BermudaBscr.Summary.EffectiveCapitalRequirement, false),
            ("Eligible capital", p => p.BermudaBscr.Summary.EligibleCapital, false),
            ("Solvency ratio", p => p.BermudaBscr.Summary.SolvencyRatio, true));
        Add("US NAIC RBC", SolvencyCalculationEngine.IsNaicRbcEnabled(run)
            && before.NaicRiskBasedCapital.Summary.Calculated,
            SolvencyCalculationEngine.IsNaicRbcEnabled(run)
            && after.NaicRiskBasedCapital.Summary.Calculated,
            ("Authorized control level RBC", p => p.NaicRiskBasedCapital.Summary.AuthorizedControlLevelRbc, false),
            ("Total adjusted capital", p => p.NaicRiskBasedCapital.Summary.TotalAdjustedCapital, false),
            ("RBC ratio", p => p.NaicRiskBasedCapital.Summary.TotalAdjustedCapitalRatio, true));
        Add("Canada LICAT", SolvencyCalculationEngine.IsLicatEnabled(run)
            && before.Licat.Summary.Calculated,
            SolvencyCalculationEngine.IsLicatEnabled(run)
            && after.Licat.Summary.Calculated,
            ("Base solvency buffer", p => p.Licat.Summary.BaseSolvencyBuffer, false),
            ("Capital resources", p => p.Licat.Summary.TotalCapitalResources, false),
            ("Total ratio", p => p.Licat.Summary.TotalRatio, true));
        Add("Canada MCT", SolvencyCalculationEngine.IsMctEnabled(run)
            && before.Mct.Summary.Calculated,
            SolvencyCalculationEngine.IsMctEnabled(run)
            && after.Mct.Summary.Calculated,
            ("Minimum capital required", p => p.Mct.Summary.MinimumCapitalRequired, false),
            ("Capital available", p => p.Mct.Summary.CapitalAvailable, false),
            ("MCT ratio", p => p.Mct.Summary.MctRatio, true));
        Add("China C-ROSS", SolvencyCalculationEngine.IsCrossEnabled(run)
            && before.Cross.Summary.Calculated,
            SolvencyCalculationEngine.IsCrossEnabled(run)
            && after.Cross.Summary.Calculated,
            ("Minimum capital", p => p.Cross.Summary.MinimumCapital, false),
            ("Actual capital", p => p.Cross.Summary.ActualCapital, false),
            ("Comprehensive solvency ratio", p => p.Cross.Summary.ComprehensiveRatio, true));
        Add("Australia LAGIC", SolvencyCalculationEngine.IsLagicEnabled(run)
            && before.Lagic.Summary.Calculated,
            SolvencyCalculationEngine.IsLagicEnabled(run)
            && after.Lagic.Summary.Calculated,
            ("Prescribed capital amount", p => p.Lagic.Summary.PrescribedCapitalAmount, false),
            ("Capital base", p => p.Lagic.Summary.CapitalBase, false),
            ("PCA coverage", p => p.Lagic.Summary.PcaCoverage, true));
        Add("Hong Kong RBC", SolvencyCalculationEngine.IsHkRbcEnabled(run)
            && before.HkRbc.Summary.Calculated,
            SolvencyCalculationEngine.IsHkRbcEnabled(run)
            && after.HkRbc.Summary.Calculated,
            ("Prescribed capital amount", p => p.HkRbc.Summary.PrescribedCapitalAmount, false),
            ("Capital base", p => p.HkRbc.Summary.CapitalBase, false),
            ("Solvency ratio", p => p.HkRbc.Summary.SolvencyRatio, true));
        Add("Singapore RBC 2", SolvencyCalculationEngine.IsSgRbcEnabled(run)
            && before.SgRbc.Summary.Calculated,
            SolvencyCalculationEngine.IsSgRbcEnabled(run)
            && after.SgRbc.Summary.Calculated,
            ("Total risk requirement", p => p.SgRbc.Summary.TotalRiskRequirement, false),
            ("Financial resources", p => p.SgRbc.Summary.FinancialResources, false),
            ("Capital adequacy ratio", p => p.SgRbc.Summary.CapitalAdequacyRatio, true));
        Add("Swiss SST", SolvencyCalculationEngine.IsSstEnabled(run)
            && before.Sst.Summary.Calculated,
            SolvencyCalculationEngine.IsSstEnabled(run)
            && after.Sst.Summary.Calculated,
            ("Target capital", p => p.Sst.Summary.TargetCapital, false),
            ("Risk-bearing capital", p => p.Sst.Summary.Rtk, false),
            ("SST ratio", p => p.Sst.Summary.SstRatio, true));
        Add("South Africa SAM", SolvencyCalculationEngine.IsSamEnabled(run)
            && before.Sam.Summary.Calculated,
            SolvencyCalculationEngine.IsSamEnabled(run)
            && after.Sam.Summary.Calculated,
            ("SCR", p => p.Sam.Summary.Scr, false),
            ("Eligible own funds", p => p.Sam.Summary.EligibleOwnFundsScr, false),
            ("SCR cover", p => p.Sam.Summary.ScrCoverRatio, true));
        // Both ratios are read only when Ratio has exactly four entries: 99.5% from index 3 and
        // 99.99% from index 0. Any other count yields null.
        Add("S&P capital model", SolvencyCalculationEngine.IsSandPEnabled(run)
            && before.SandP.Summary.Calculated,
            SolvencyCalculationEngine.IsSandPEnabled(run)
            && after.SandP.Summary.Calculated,
            ("Requirement at 99.5%", p => p.SandP.Summary.TotalRequirement.Moderate, false),
            ("Requirement at 99.99%", p => p.SandP.Summary.TotalRequirement.Extreme, false),
            ("Total adjusted capital", p => p.SandP.Summary.TotalAdjustedCapital, false),
            ("Capital ratio at 99.5%", p => p.SandP.Summary.Ratio.Count == 4
                ? p.SandP.Summary.Ratio[3] : null, true),
            ("Capital ratio at 99.99%", p => p.SandP.Summary.Ratio.Count == 4
                ? p.SandP.Summary.Ratio[0] : null, true));
        return rows;
        // Turns NaN or infinity into null, so a non-finite result shows as missing rather than as
        // a number.
        static double? Finite(double? value) => value is { } v && double.IsFinite(v) ? v : null;
        // A side that did not calculate gets null without its selector being run, so no measure is
        // read from a package whose regime did not calculate.
        void Add(string regime, bool calculatedBefore, bool calculatedAfter,
            params (string Measure, Func<CalculationPackage, double?> Value, bool IsRatio)[] measures)
        {
            // A regime that calculated on neither side contributes no rows at all.
            if (!calculatedBefore && !calculatedAfter)
                return;
            foreach (var (measure, value, isRatio) in measures)
            {
                rows.Add(new RegimeComparisonRow(regime, measure,
                    calculatedBefore ? Finite(value(before)) : null,
                    calculatedAfter ? Finite(value(after)) : null,
                    isRatio));
            }
        }
        // The four insurance capital standard packages the comparison shows, with the regime names
        // the rest of the application uses (Japan ESR, Korea K-ICS, Taiwan TW-ICS). They differ only
        // in which field carries each package.
        static (string Measure, Func<CalculationPackage, double?> Value, bool IsRatio)[] Ics(
            Func<CalculationPackage, IcsCalculationPackage> pick) =>
        [
            ("Prescribed capital requirement",
                p => pick(p).Summary.PrescribedCapitalRequirement, false),
            ("Capital resources",
                p => pick(p).Summary.EligibleCapitalResources, false),
            ("Capital ratio",
                p => pick(p).Summary.DisplayCapitalRatio, true)
        ];
    }
}
