/*
 * Works out the asset concentration deduction for the Singapore calculation.
 * CalculateConcentration first computes related corporations. It then takes either a manual
 * AssetConcentrationAdjustment, booked to the main fund's adjusted fund, or the per-fund limits of
 * ApplyConcentrationLimits. It then turns each asset's excess into a smaller C2 share and sums
 * _concentrationByFund into the summary. Within each fund, the local Exceed helper tests one
 * limit, spreads any excess over the assets concerned and records the result. The per-asset
 * allocation dictionary keeps only the largest excess, so an asset caught by several limits is
 * deducted once.
 */
using System.Text.RegularExpressions;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    private void CalculateConcentration()
    {
        CalculateRelatedCorporations();
        if (_inputs.Item("AssetConcentrationAdjustment") is { } adjustment)
        {
            // A negative input is floored at zero; in this branch no row's ConcentrationExcess is
            // set here, so the limits' per-asset allocation does not happen.
            _concentrationByFund[SgRbcItemCatalog.AdjustedFundOf(_mainFund)] = Math.Max(0, adjustment);
            S.AssetConcentrationSource =
                "SGRBC tab, AssetConcentrationAdjustment (in the main fund; the limits are not applied to the Assets rows and no part of an asset is taken out of C2)";
        }
        else ApplyConcentrationLimits();

        foreach (var r in _out.Assets)
        {
            var bs = Math.Max(0, r.BalanceSheetValue);
            // The excess is taken as a share of the row's own value, clamped to 0..1, and is zero
            // when that value is not positive. Example: value 1,000, excess 250, unit reserve
            // share 0.2, financial resource share 0.1 gives 0.8 × 0.75 × 0.9 = 0.54.
            var excessShare = bs > 1e-9 ? Math.Clamp(r.ConcentrationExcess / bs, 0, 1) : 0;
            r.C2Share = (1 - r.UnitReserveShare) * (1 - excessShare)
                * (1 - Math.Clamp(r.FinancialResourceShare, 0, 1));
            if (r.ConcentrationExcess > 0)
                Note(r, $"{r.ConcentrationExcess:N0} above a concentration limit: deducted from the financial resources and outside C2 (Appendix 5E F, 4.1.8).");
        }
        // Sums every fund entry, so the summary equals the total of the per-fund excesses (or the
        // floored manual input).
        S.AssetConcentrationAdjustment = _concentrationByFund.Values.Sum();
    }

    private void ApplyConcentrationLimits()
    {
        // The fixed minimum limit, scaled by _sgd; every test uses the larger of this and its
        // share of the fund base.
        var min = SgRbcFactors.ConcentrationMinimumSgd(_book).Value * _sgd;
        var inputs = CanadaCommon.ById(_run.Assets, x => x.Id); var order = 0;
        var issuers = new ConcentrationScope { calculation = this, inputs = inputs };
        var anyExceeded = false;
        // Funds are visited in AdjustedFunds order; a fund missing from that list has index -1 and
        // sorts first. This order sets the running Order numbers of the results.
        foreach (var unit in _out.Assets.Select(x => x.Fund).Distinct(StringComparer.Ordinal)
            .OrderBy(x => SgRbcItemCatalog.AdjustedFunds.ToList().IndexOf(x)))
        {
            var rows = _out.Assets.Where(x => x.Fund == unit).ToList();
            var basis = rows.Sum(BalanceSheetValue);
            // A fund with no positive base is skipped, which also keeps the later division by
            // basis defined.
            if (basis <= 1e-9) continue;

            var allocation = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            // Example: limit 0.1, basis 5,000,000, minimum 1,000,000 gives required 1,000,000.
            // Measured 1,300,000 gives excess 300,000, split over members worth 800,000 and
            // 500,000 as 184,615 and 115,385.
            void Exceed(string test, string subject, List<SgRbcAssetChargeResult> members,
                double limit, string note = "", double? measured = null)
            {
                var measuredAmount = measured ?? members.Sum(BalanceSheetValue);
                var required = Math.Max(limit * basis, min);
                var excess = Math.Max(0, measuredAmount - required);
                if (excess <= 1e-9) return;
                var membersValue = members.Sum(BalanceSheetValue);
                // With members worth nothing, the excess is still reported but no asset receives
                // any of it.
                if (membersValue > 0)
                    foreach (var r in members)
                        allocation[r.AssetId] = Math.Max(allocation.GetValueOrDefault(r.AssetId), excess * BalanceSheetValue(r) / membersValue);
                _out.Concentrations.Add(new SgRbcConcentrationResult { Order = ++order,
                    Fund = unit, Limit = subject.Length > 0 ? $"{test}: {subject}" : test, Base = basis,
                    LimitShare = limit, LimitAmount = required, Exposure = measuredAmount, Excess = excess,
                    Note = note });
            }

            // Issuers are grouped case-insensitively, and rows without an issuer take part in no
            // single-counterparty test.
            foreach (var g in rows.Where(x => IsCounterpartyConcentration(x.Category))
                .GroupBy(issuers.IssuerOf, StringComparer.OrdinalIgnoreCase).Where(x => x.Key.Length > 0))
            {
                var members = g.ToList();
                // The first non-empty counterparty type from the inputs wins; otherwise the type
                // is inferred from the rows.
                var name = members.Select(issuers.CounterpartyTypeOf).FirstOrDefault(x => x.Length > 0) ?? "";
                if (name.Length == 0) name = InferCounterpartyType(members, inputs);
                // Government-type counterparties have no limit. Any other name, including
                // "Unlisted company", falls to the unlisted-counterparty test.
                var type = name switch
                {
                    "Approved financial institution" => "(1)(b) Approved financial institution",
                    "Listed company" => "(1)(c) Listed counterparty",
                    "Government, statutory board or investment-grade sovereign" => null,
                    _ => "(1)(d) Unlisted counterparty"
                };
                if (type is null) continue;
                Exceed(type, g.Key, members, SgRbcFactors.ConcentrationCounterparty(_book, name).Value);
            }

            var equity = rows.Where(x => SgRbcItemCatalog.IsEquity(x.Category)).ToList();
            foreach (var g in equity.Where(x => x.Category == "Equity — listed in Singapore"
                    || x.Category == "Equity — listed in other developed markets")
                .GroupBy(issuers.IssuerOf, StringComparer.OrdinalIgnoreCase).Where(x => x.Key.Length > 0))
                Exceed("(2)(a) Listed equity security", g.Key, g.ToList(), SgRbcFactors.ConcentrationListedEquity(_book).Value);
            var unlisted = equity.Where(x => x.Category == "Equity — unlisted").ToList();
            foreach (var g in unlisted.GroupBy(issuers.IssuerOf, StringComparer.OrdinalIgnoreCase).Where(x => x.Key.Length > 0))
                Exceed("(2)(b) Unlisted equity", g.Key, g.ToList(), SgRbcFactors.ConcentrationUnlistedEquity(_book).Value);
            // The aggregate test covers every unlisted equity row, including rows without an
            // issuer.
            Exceed("(2)(c) Unlisted equities in aggregate", "", unlisted, SgRbcFactors.ConcentrationUnlistedEquityAggregate(_book).Value);
            // Each scheme or non-look-through property fund is tested alone, with the asset name
            // as its subject.
            foreach (var r in rows.Where(x => SgRbcItemCatalog.IsCis(x.Category) || x.Category == "Property — REIT or property fund without look-through"))
                Exceed("(2)(d) Collective investment scheme", r.AssetName, [r], SgRbcFactors.ConcentrationCis(_book).Value);

            var loans = rows.Where(issuers.IsUnsecuredLoan).ToList();
            foreach (var g in loans.GroupBy(issuers.IssuerOf, StringComparer.OrdinalIgnoreCase).Where(x => x.Key.Length > 0))
                Exceed("(3)(a) Unsecured loans to a single counterparty", g.Key, g.ToList(), SgRbcFactors.ConcentrationUnsecuredLoan(_book).Value);
            Exceed("(3)(b) Unsecured loans in aggregate", "", loans, SgRbcFactors.ConcentrationUnsecuredLoans(_book).Value);

            Exceed("(4) Property exposure", "", rows.Where(x => SgRbcItemCatalog.IsProperty(x.Category)).ToList(), SgRbcFactors.ConcentrationProperty(_book).Value);

            if (unit is "SIF-Par" or "SIF-Others")
            {
                // Adds the first tuple value of every currency exposure whose key is prefixed by
                // this fund and a bar.
                var exposure = _currencyExposure.Where(x => x.Key.StartsWith(unit + "|", StringComparison.Ordinal)).Sum(x => x.Value.Item1);
                var requiredExposure = Math.Max(SgRbcFactors.ConcentrationCurrency(_book).Value * basis, min);
                // The excess is spread over all of the fund's rows except look-through ones, in
                // proportion to their value.
                var fundRows = rows.Where(x => x.Fund == unit
                    && !x.Category.StartsWith("Based on underlying assets", StringComparison.OrdinalIgnoreCase)).ToList();
                var fundValue = fundRows.Sum(BalanceSheetValue);
                if (exposure > requiredExposure + 1e-9 && fundValue > 0)
                {
                    var excess = exposure - requiredExposure;
                    foreach (var r in fundRows)
                        allocation[r.AssetId] = Math.Max(allocation.GetValueOrDefault(r.AssetId), excess * BalanceSheetValue(r) / fundValue);
                    _out.Concentrations.Add(new SgRbcConcentrationResult { Order = ++order,
                        Fund = unit, Limit = "(5) Foreign currency risk exposure", Base = basis,
                        LimitShare = SgRbcFactors.ConcentrationCurrency(_book).Value,
                        LimitAmount = requiredExposure, Exposure = exposure, Excess = excess,
                        Note = "The exposure of 4.3.5.6; the excess spread over the foreign currency assets" });
                }
            }

            Exceed("(6) Assets in the miscellaneous risk", "", rows.Where(x => x.Category == "Other asset (miscellaneous risk)").ToList(), SgRbcFactors.ConcentrationMiscellaneous(_book).Value);

            // 4.1.8(7): the non-liquid assets within the general insurance fund's
            // portion of SIF-Others may not exceed that portion less 30% of its
            // claim liabilities (Table 2-II).
            if (unit == "SIF-Others")
            {
                var funded = rows.Where(x => x.InsuranceFund == "SIF — General").ToList();
                if (funded.Count > 0)
                {
                    var claim = _out.Liabilities.Where(x => x.InsuranceFund == "SIF — General" && x.Component == "Claim liability")
                        .Sum(x => x.ClaimLiabilities);
                    var equity2 = funded.Sum(BalanceSheetValue);
                    // The amount below is the limit. It is passed to Exceed as a share of the basis,
                    // so the fund's non-liquid assets are compared with it (or with the fixed
                    // minimum, if larger) and any excess is spread over those assets.
                    var allowed = Math.Max(0, equity2 - SgRbcFactors.ConcentrationGeneralClaimShare(_book).Value * claim);
                    var non = rows.Where(x => x.InsuranceFund == "SIF — General" && !IsLiquid(x)).ToList();
                    // basis is above 1e-9 here, so dividing by it is defined, and Exceed
                    // multiplies it back to give allowed (or the minimum, if larger). Example:
                    // assets 2,000,000, claims 1,000,000, share 0.3 gives allowed 1,700,000.
                    Exceed("(7) Non-liquid assets of the Singapore general fund (Table 2-II)", "SIF — General", non, allowed / basis,
                        $"Limit: the fund's assets {equity2:N0} less 30% of its claim liabilities {claim:N0}");
                }
            }

            var fundExcess = 0.0;
            foreach (var r in rows)
            {
                // A row's excess is capped at its own limit value, so stacked allocations cannot
                // exceed the asset.
                var x = Math.Min(BalanceSheetValue(r), allocation.GetValueOrDefault(r.AssetId));
                r.ConcentrationExcess = x;
                fundExcess += x;
            }
            // Only funds with a positive excess get an entry, so funds under every limit add
            // nothing to the summary.
            if (fundExcess > 0) { _concentrationByFund[unit] = fundExcess; anyExceeded = true; }
        }
        S.AssetConcentrationSource = anyExceeded
            ? $"Tables 2-I and 2-II applied to the Assets rows of each participating fund and adjusted fund (and outside the insurance funds — model assumption): {_out.Concentrations.Count} limit(s) exceeded; an asset over several limits counts once, at its largest excess"
            : "Tables 2-I and 2-II applied to the Assets rows: no limit exceeded";
    }

    /// <summary>
    /// A row's value for the limits and their base (paragraphs 16–16A): the positive balance sheet value
    /// without the unit reserve backing; the reinsurers' share rows count nothing.
    /// </summary>
    private static double BalanceSheetValue(SgRbcAssetChargeResult r) =>
        r.Category == "Reinsurers' share of policy liabilities" ? 0 : Math.Max(0, r.BalanceSheetValue) * (1 - r.UnitReserveShare);

    /// <summary>Table 2-I (1): the exposures to a single counterparty, its debt securities, deposits, loans and
    /// receivables.</summary>
    private static bool IsCounterpartyConcentration(string category) =>
        SgRbcItemCatalog.IsDebtSecurity(category)
        || category is "Bank deposit" or "Loan" or "Other receivable or intra-group balance";

    /// <summary>
    /// The checks run in a fixed order: a single government or statutory board row makes the whole
    /// group government, even if it also holds bank deposits.
    /// </summary>
    private static string InferCounterpartyType(List<SgRbcAssetChargeResult> rows, Dictionary<string, AssetInput> inputs)
    {
        if (rows.Any(x => x.Category == "Statutory board or recognised multilateral agency debt"
            || (x.Category == "Government debt (central government or central bank)"
                && SgRbcItemCatalog.IsInvestmentGrade(x.CreditQualityClass))))
            return "Government, statutory board or investment-grade sovereign";
        // The caller's text is padded with spaces, so an issuer, group or name beginning with
        // "Bank" still matches " bank".
        if (rows.Any(x => x.Category == "Bank deposit"
            || (inputs.TryGetValue(x.AssetId, out var asset)
                && IsBankName($" {asset.Issuer} {asset.IssuerGroup} {asset.Name} "))))
            return "Approved financial institution";
        // Listed status is assumed for listed equity or any rated debt security; everything else
        // is treated as unlisted.
        if (rows.Any(x => x.Category is "Equity — listed in Singapore" or "Equity — listed in other developed markets"
            || SgRbcItemCatalog.IsDebtSecurity(x.Category) && x.CreditQualityClass != "Unrated"))
            return "Listed company";
        return "Unlisted company";
    }

    private static bool IsBankName(string text)
    {
        var t = text.ToLowerInvariant();
        // "banque" and "banco" match anywhere. BankNameFragments entries match only as whole
        // tokens, since the lookarounds reject adjacent letters or digits.
        return t.Contains(" bank", StringComparison.Ordinal) || t.Contains("banque", StringComparison.Ordinal)
            || t.Contains("banco", StringComparison.Ordinal) || BankNameFragments.Any(x =>
                Regex.IsMatch(t, "(?<![a-z0-9])" + Regex.Escape(x) + "(?![a-z0-9])"));
    }

    /// <summary>
    /// Only Singapore dollar government, statutory board, cash and bank deposit rows count as
    /// liquid; the same category in any other currency is non-liquid for limit (7).
    /// </summary>
    private static bool IsLiquid(SgRbcAssetChargeResult r)
        => string.Equals(r.Currency, "SGD", StringComparison.OrdinalIgnoreCase)
        && r.Category is "Government debt (central government or central bank)"
            or "Statutory board or recognised multilateral agency debt" or "Cash in hand" or "Bank deposit";
}
