/*
 * Computes the Singapore RBC asset-risk (C2) charges, one result row per asset. CalculateAssets
 * first sets the three cyclical adjustments from the index returns. It then walks the shared asset
 * results, classifies each matched asset and fixes its unit-reserve share and time discount
 * factor. Stress applies the charges that fit the row's category: equity, collective investment
 * scheme, property, credit spread, counterparty and miscellaneous. Notes accumulate on the row
 * through Note. RevalueCreditSpreads must run after CalculateAssets, because it reworks the
 * credit-spread losses of rows already added to _out.Assets when the method setting asks for
 * revaluation.
 */
using MimeNo.Engine.Australia;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    /// <summary>
    /// Cyclical adjustments per index, set at the start of CalculateAssets. They are read by CcaOf
    /// for direct equity and by CisLookThrough, which uses only the MXWO and MXEF values, so they
    /// must be set before any Stress call.
    /// </summary>
    private double _ccaSti, _ccaMxwo, _ccaMxef;

    /// <summary>
    /// Joins notes with a single space and trims the result, so a row's first note carries no
    /// leading space. For example, a null note plus "Cash: no charge." gives " Cash: no charge.",
    /// which trims to "Cash: no charge.".
    /// </summary>
    private static void Note(SgRbcAssetChargeResult row, string text)
    {
        row.CoverageNote = (row.CoverageNote + " " + text).Trim();
    }

    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly SgRbcInputs _inputs;
    private readonly CanadaFactorBook _book;
    /// <summary>
    /// Keyed by asset id and looked up per asset in CalculateAssets; an asset without an entry gets
    /// a null line, and every later use goes through null-conditional access.
    /// </summary>
    private readonly Dictionary<string, SgRbcAssetLineInput> _assetLines;
    private readonly Dictionary<string, SgRbcLiabilityLineInput> _liabilityLines;
    private readonly Dictionary<string, SgRbcOtherLiabilityLineInput> _otherLines;
    private readonly Dictionary<string, SgRbcTradeLineInput> _tradeLines;
    private bool _reinsurersShareRows;
    private double _curveValuationAdjustment;
    private double _ip;

    // ------------------------------------------------------------------
    // Statement C — Capital requirements for asset risk (C2)
    // ------------------------------------------------------------------

    private void CalculateAssets()
    {
        // Each adjustment comes from the factor book and the year-on-year return of its index. The
        // three are set together here so CcaOf and CisLookThrough see consistent values.
        _ccaSti = SgRbcFactors.Cca(_book, "STI", _inputs.Item("StiYoyReturn"));
        _ccaMxwo = SgRbcFactors.Cca(_book, "MXWO", _inputs.Item("MxwoYoyReturn"));
        _ccaMxef = SgRbcFactors.Cca(_book, "MXEF", _inputs.Item("MxefYoyReturn"));
        // Shows the input return and the signed adjustment when a return is entered, e.g. "STI
        // 12.3% → +10%". A blank input is labelled "blank → 0%" without reading cca.
        string Describe(string index, double cca, string key)
            => _inputs.Item(key) is double d ? $"{index} {d:P1} → {cca:+0%;−0%;0%}" : index + " blank → 0%";
        S.CcaSource = "CCA (Table 4D-IV): " + string.Join(", ",
            Describe("STI", _ccaSti, "StiYoyReturn"), Describe("MXWO", _ccaMxwo, "MxwoYoyReturn"),
            Describe("MXEF", _ccaMxef, "MxefYoyReturn"));

        // Shared results whose id has no asset in the run are skipped below, so the output holds
        // only assets present in both lists.
        var assetsById = CanadaCommon.ById(_run.Assets, a => a.Id);
        // Unit-linked blocks: the asset ↔ unit reserve link.
        var holdingShares = LinkedHoldingShares.Of(_run);
        // Rows are appended in the order of _shared.Assets, and RevalueCreditSpreads later filters
        // this same list.
        foreach (var result in _shared.Assets)
        {
            if (!assetsById.TryGetValue(result.Id, out var asset)) continue;
            _assetLines.TryGetValue(asset.Id, out var line);
            var profile = SgRbcClassifier.Classify(_run, asset, result, line);
            var fund = FundOf(line?.Fund);
            var portfolio = SgRbcItemCatalog.NormalizePortfolio(line?.MaPortfolio);
            var state = Portfolio(fund, portfolio);
            // Units grouped on the asset (LinkedLiabilityId, possibly several
            // comma-separated blocks) share the asset value by their unit
            // reserves; a negative group sum is not a basis.
            var linkedUnits = line?.UnitReserveShare is not null || SgRbcItemCatalog.IsInvestmentLinkedFund(fund)
                ? null : holdingShares.Units(asset.Id);
            // Precedence: a finite line override, clamped to [0, 1], comes first, so 1.4 becomes 1
            // and −0.2 becomes 0. Next, an investment-linked fund counts as 1. Otherwise the
            // linked-holding share applies, or 0. A NaN override still blocks the linked-holding
            // lookup, so it yields 0 unless the fund is investment-linked.
            double unitShare;
            if (line?.UnitReserveShare is { } override1 && double.IsFinite(override1))
                unitShare = Math.Clamp(override1, 0, 1);
            else if (SgRbcItemCatalog.IsInvestmentLinkedFund(fund))
                unitShare = 1;
            else
                unitShare = linkedUnits ?? 0;
            // 4.1.6(a): only the share backing the unit reserves is excluded.
            var row = new SgRbcAssetChargeResult
            {
                AssetId = asset.Id, AssetName = asset.Name, AssetClass = asset.AssetClass, Currency = asset.Currency,
                InsuranceFund = fund, Fund = state.Fund, Portfolio = state.Portfolio,
                Category = profile.Category, CategorySource = profile.CategorySource,
                CreditQualityClass = profile.CreditQualityClass, ClassSource = profile.ClassSource,
                CounterpartyClass = profile.CounterpartyClass,
                BalanceSheetValue = result.BaseValue,
                Exposure = Math.Max(0, result.BaseValue),
                Duration = profile.Duration, DurationSource = profile.DurationSource, RemainingTermYears = profile.TermYears,
                UnitReserveShare = unitShare,
                InterestRateSensitive = CanadaInterestRevaluation.AssetIsInterestSensitive(asset)
            };
            // The discount factor is set only for a remaining term below one year. Longer or
            // unknown terms keep the row's initial value, which later charges multiply by.
            if (row.RemainingTermYears is { } years and < 1)
                row.TimeDiscountFactor = SgRbcFactors.TimeDiscountFactor(years);
            // Exposure is already clamped at zero, so a negative balance produces zero stress
            // losses; the note below records why.
            Stress(row, result, asset, line);
            if (result.BaseValue < 0) Note(row, "Negative balance: no one-way stress.");
            // The note's wording follows the branch that set unitShare: linked units found, no
            // override (investment-linked fund), or an explicit override.
            if (unitShare > 0)
                Note(row, linkedUnits is not null
                    ? $"{unitShare:P0} backs the unit reserves of {holdingShares.Block(asset.Id)} (LinkedLiabilityId): outside the TRR (4.1.6(a))."
                    : line?.UnitReserveShare is null
                        ? "In an investment-linked fund: backs the unit reserves, outside the TRR (4.1.6(a); set SGRBC_UnitReserveShare for the share that does not)."
                        : $"{unitShare:P0} backs the unit reserves: outside the TRR (4.1.6(a)).");
            if (row.TimeDiscountFactor < 1)
                Note(row, $"Less than one year to run: the C2 charges × the time discount factor {row.TimeDiscountFactor:0.000} (4.3.1.3A).");
            // RevalueCreditSpreads reads these rows back, so it has nothing to revise until this
            // loop has finished.
            _out.Assets.Add(row);
        }
    }

    /// <summary>
    /// Only the three direct-equity categories take a cyclical adjustment; any other category,
    /// including infrastructure equity and collective investment schemes, gets 0. The strings must
    /// match the classifier's categories exactly.
    /// </summary>
    private double CcaOf(string category) => category switch
    {
        "Equity — listed in Singapore" => _ccaSti,
        "Equity — listed in other developed markets" => _ccaMxwo,
        "Equity — other (other markets, unlisted, private equity, hedge funds, commodities)" => _ccaMxef,
        _ => 0
    };

    /// <summary>
    /// The one-way stresses of one asset class — 4.3.2 (property), 4.3.3
    /// (securities), 4.3.4 (equities and collective investment schemes),
    /// 4.3.5 (policy loans) and 4.3.6 (counterparty exposures), with the
    /// MA-only entries of Table 4L.
    /// </summary>
    private void Stress(
        SgRbcAssetChargeResult row,
        AssetResult result,
        AssetInput asset,
        SgRbcAssetLineInput? line)
    {
        var category = row.Category;
        var exposure = row.Exposure;
        var factor = row.TimeDiscountFactor;
        // Direct equity goes to exactly one of four segments, and the cyclical adjustment is added
        // only in segments A and B.
        if (SgRbcItemCatalog.IsEquity(category))
        {
            var cca = CcaOf(category);
            switch (category)
            {
                case "Equity — listed in Singapore" or "Equity — listed in other developed markets":
                    row.EquitySegment = "A";
                    // The segment factor and the adjustment add. Say segment A is 30% and the
                    // adjustment +5%: the factor is 35%, and an exposure of 100 gives a charge of
                    // 35.
                    row.EquityFactor = SgRbcFactors.EquitySegmentA(_book).Value + cca;
                    row.EquityChargeA = exposure * row.EquityFactor.Value;
                    break;
                case "Equity — other (other markets, unlisted, private equity, hedge funds, commodities)":
                    row.EquitySegment = "B";
                    row.EquityFactor = SgRbcFactors.EquitySegmentB(_book).Value + cca;
                    row.EquityChargeB = exposure * row.EquityFactor.Value;
                    break;
                case "Qualifying infrastructure equity — developed markets":
                    row.EquitySegment = "A′";
                    row.EquityFactor = SgRbcFactors.EquitySegmentAPrime(_book).Value;
                    row.EquityChargeAPrime = exposure * row.EquityFactor.Value;
                    break;
                // Any other category the catalog counts as equity lands in B′, with no cyclical
                // adjustment.
                default:
                    row.EquitySegment = "B′";
                    row.EquityFactor = SgRbcFactors.EquitySegmentBPrime(_book).Value;
                    row.EquityChargeBPrime = exposure * row.EquityFactor.Value;
                    break;
            }
            row.EquityCca = cca;
            row.EquityShare = 1;
            // EquityLoss is the sum of the four segment charges, so a later branch that sets
            // another segment charge must also refresh this total.
            row.EquityLoss = row.EquityChargeA + row.EquityChargeAPrime + row.EquityChargeB + row.EquityChargeBPrime;
            // The adjustment is named in the note only when it differs from zero by more than
            // 1e-12.
            Note(row, $"Equity segment {row.EquitySegment}: {row.EquityFactor:P0}"
                      + (Math.Abs(cca) > 1e-12 ? $" including the CCA {cca:+0%;−0%}" : string.Empty) + ".");
        }

        // This branch uses the flat scheme factor in segment B and adds no cyclical adjustment,
        // unlike direct segment-B equity.
        if (category == "Collective investment scheme — without look-through")
        {
            row.EquitySegment = "B";
            row.EquityFactor = SgRbcFactors.CisWithoutLookThrough(_book).Value;
            row.EquityShare = 1;
            row.EquityChargeB = exposure * row.EquityFactor.Value;
            row.EquityLoss = row.EquityChargeB;
            Note(row, $"CIS without look-through: {row.EquityFactor:P0} of the market value (Appendix 4B paragraph 5), in segment B.");
        }
        else if (category == "Collective investment scheme — look-through")
            CisLookThrough(row, result, line);

        // Property charges apply to the full exposure and are not multiplied by the time discount
        // factor.
        if (category == "Property — immovable property")
        {
            row.PropertyFactor = SgRbcFactors.PropertyFactor(_book).Value;
            row.PropertyLoss = exposure * row.PropertyFactor.Value;
        }
        else if (category == "Property — REIT or property fund without look-through")
        {
            row.PropertyFactor = SgRbcFactors.PropertyFundFactor(_book).Value;
            row.PropertyLoss = exposure * row.PropertyFactor.Value;
            Note(row, "REIT or property fund without look-through: 50% (4.3.4.1(b)).");
        }

        // Every debt-security category goes through SpreadShock; a row left there without a spread
        // shock is later skipped by RevalueCreditSpreads.
        if (SgRbcItemCatalog.IsDebtSecurity(category)) SpreadShock(row, result, asset);

        if (SgRbcItemCatalog.IsCounterpartyExposure(category) || category == "Policy loan")
        {
            double probability;
            string note;
            if (category == "Overdue balance (100% counterparty charge)")
            {
                probability = SgRbcFactors.OverdueFactor(_book).Value;
                note = $"Counterparty default: {probability:P0}, overdue beyond the ageing limit (4.3.6.2(b))";
            }
            else if (category == "Policy loan")
            {
                probability = SgRbcFactors.PolicyLoanFactor(_book).Value;
                note = $"Policy loan: {probability:P1}, secured by the policy's cash value (model assumption)";
            }
            else
            {
                // 4.1.6(c): a holding that is a securitisation is measured at
                // the product offeror's class (Appendix 4G) instead of Table 4H;
                // one left without an offeror class is read as unrated.
                var classCode = row.CounterpartyClass;
                // For a securitisation the class comes from the line's own counterparty class and
                // not from the classifier. A blank class becomes "Unrated", and the row's
                // CounterpartyClass is overwritten so the output shows the class actually used.
                var offeror = SgRbcItemCatalog.IsSecuritisation(category);
                if (offeror)
                {
                    classCode = SgRbcItemCatalog.NormalizeClass(line?.CounterpartyClass, allowShortTerm: false);
                    if (classCode.Length == 0) classCode = "Unrated";
                    row.CounterpartyClass = classCode;
                }
                probability = SgRbcFactors.DefaultFactor(_book, classCode).Value;
                note = offeror
                    ? $"Counterparty default on the market value at the product offeror's class, {SgRbcItemCatalog.ClassDisplay(classCode)} {probability:P2} (Appendix 4G paragraph 2"
                      + $"{(line?.CounterpartyClass is { Length: > 0 } ? string.Empty : "; enter SGRBC_CounterpartyClass for the offeror")})"
                    : $"Counterparty default: {probability:P2} for {SgRbcItemCatalog.ClassDisplay(classCode)} (Table 4H)";
                // Table 4L: bank deposits withdrawable unconditionally within
                // 6 months carry 30%.
                if (category == "Bank deposit"
                    && (line?.WithdrawableWithin6Months ?? (row.RemainingTermYears is not { } deposit || deposit <= 0.5 + 1e-9)))
                {
                    // Reached when the line's WithdrawableWithin6Months flag is true, or, if the
                    // flag is unset, when the remaining term is missing or at most half a year
                    // (0.5 plus a 1e-9 tolerance). A 0.75-year deposit keeps the full probability.
                    var share = SgRbcFactors.ShortDepositShare(_book).Value;
                    probability *= share;
                    note += $" × {share:P0}: can be withdrawn unconditionally within 6 months (4.3.6.2(b)(vii))";
                }
            }
            // Example: exposure 200, probability 2% and time discount factor 0.5 give a default
            // loss of 2. An overdue balance ignores the factor, so it would give 4.
            row.DefaultFactor = probability;
            // Overdue balances are a 100% charge (4.3.6.2(b)(vi)); the other
            // counterparty charges are × the time discount factor.
            row.DefaultLoss = exposure * probability * (category == "Overdue balance (100% counterparty charge)" ? 1 : factor);
            Note(row, note + ".");
        }

        // Miscellaneous: 5% of the market value (Table 4L); 100% for a
        // non-standard instrument or other structured product (4.3.1.12).
        // Model assumption: non-standard instruments carry the 100% only.
        if (category == "Non-standard instrument or other structured product")
        {
            // The non-standard factor applies to the full exposure with no time discount, while
            // the other-asset branch below does multiply by the factor.
            row.MiscellaneousFactor = SgRbcFactors.NonStandardFactor(_book).Value;
            row.MiscellaneousLoss = exposure * row.MiscellaneousFactor.Value;
            Note(row, "Non-standard instrument: 100% of the market value in the miscellaneous risk requirement (4.3.1.12); no other C2 charge (the 100% covers the whole value — model assumption).");
        }
        else if (category == "Other asset (miscellaneous risk)")
        {
            row.MiscellaneousFactor = SgRbcFactors.MiscellaneousFactor(_book).Value;
            row.MiscellaneousLoss = exposure * row.MiscellaneousFactor.Value * factor;
        }

        // The whole exposure is recorded as a deduction from financial resources, and no loss
        // field is set for it here.
        if (category == "Deducted from financial resources")
        {
            row.FinancialResourceDeduction = exposure;
            row.FinancialResourceShare = 1;
            Note(row, "Deducted from the financial resources (Appendix 5E E): no C2 (4.1.8).");
        }
        else if (category == "Reinsurers' share of policy liabilities")
            Note(row, "Reinsurers' share of policy liabilities: no C2 (4.1.6(d)); in the reinsurance adjustment of the financial resources (Appendix 5E D).");
        else if (category == "Cash in hand")
            Note(row, "Cash: no charge.");

        // This only adds a note; no amount on the row changes for a related corporation.
        if (line?.RelatedCorporation == true
            && category is "Bank deposit" or "Loan" or "Other receivable or intra-group balance" or "Overdue balance (100% counterparty charge)")
            Note(row, "Related corporation: a financial resource adjustment (Appendix 5E paragraph 13(a)).");
    }

    /// <summary>
    /// A collective investment scheme in the look-through mode: each holding
    /// of the fund is re-rated as if held directly — debt by the Table 4F–4F-IV
    /// shocks at the fund's average credit quality class (set
    /// <c>SGRBC_CreditQualityClass</c> on the line), its equity as direct
    /// equity, its properties as property investments, 100% of its insurance-
    /// linked securities, and 5% of the remainder.
    /// </summary>
    private void CisLookThrough(SgRbcAssetChargeResult row, AssetResult result, SgRbcAssetLineInput? line)
    {
        // A null look-through list is treated as empty, so gross is then expected at zero or below
        // and the flat fallback applies.
        var rows = result.LookThroughExposures ?? [];
        var gross = FundLookThroughValuation.GrossAssets(rows);
        // This is the net sum of every holding's base value, negatives included. It can therefore
        // fall below gross when the fund has short or negative positions.
        var debt = rows.Sum(x => x.BaseValue);
        var exposure = row.Exposure;
        // Without positive gross assets there is nothing to apportion, so the scheme gets the same
        // flat segment-B charge as one without look-through.
        if (gross <= 0)
        {
            row.EquitySegment = "B";
            row.EquityFactor = SgRbcFactors.CisWithoutLookThrough(_book).Value;
            row.EquityShare = 1;
            row.EquityChargeB = exposure * row.EquityFactor.Value;
            row.EquityLoss = row.EquityChargeB;
            Note(row, "No look-through data: 50% of the market value (Appendix 4B paragraph 5).");
            return;
        }
        double type1 = 0, type2 = 0, property = 0, debtValue = 0, debtDurationDollars = 0, linked = 0;
        foreach (var item in rows)
        {
            // Non-positive holdings are left out of every bucket; they still count in the net sum
            // used for direction.
            if (item.BaseValue <= 0) continue;
            var value = item.BaseValue;
            // Insurance-linked holdings are taken first, so they never enter the equity, property
            // or debt buckets.
            if (InvestmentKinds.IsInsuranceLinked(item.InvestmentKind)) { linked += value; continue; }
            // A holding with any equity exposure adds its absolute equity amounts, not its base
            // value, and is counted as equity only.
            var equity1 = Math.Abs(item.EquityType1Exposure);
            var equity2 = Math.Abs(item.EquityType2Exposure);
            if (equity1 + equity2 > 0)
            {
                type1 += equity1;
                type2 += equity2;
                continue;
            }
            // Property is recognised by a case-insensitive "property" in the asset class text;
            // every other remaining holding is treated as debt.
            if ((item.AssetClass ?? string.Empty).ToLowerInvariant().Contains("property", StringComparison.Ordinal))
                property += value;
            else
            {
                // Duration preference: a positive spread duration, then a finite positive modified
                // duration, then a finite effective duration floored at 0, and otherwise 0.
                var duration = item.SpreadDuration > 0 ? item.SpreadDuration
                    : double.IsFinite(item.ModifiedDuration) && item.ModifiedDuration > 0 ? item.ModifiedDuration
                    : double.IsFinite(item.EffectiveDuration) ? Math.Max(0, item.EffectiveDuration) : 0d;
                debtValue += value;
                // Value-weighted duration dollars give the fund's average duration below.
                debtDurationDollars += value * duration;
            }
        }
        // Scales fund-level amounts to this holding. Example: gross 1000, net 900 and exposure 450
        // give 0.5. A net sum at or above gross, or near zero, falls back to gross.
        var direction = exposure / (debt > 1e-12 && debt < gross ? debt : gross);
        row.EquitySegment = "Look-through";
        row.EquityShare = FundLookThroughValuation.ShareOfValue(rows, type1 + type2);
        // Type 1 equity always uses the MXWO adjustment and type 2 the MXEF one, whatever the
        // listing; STI is not used in look-through.
        row.EquityChargeA = type1 * direction * (SgRbcFactors.EquitySegmentA(_book).Value + _ccaMxwo);
        row.EquityChargeB = type2 * direction * (SgRbcFactors.EquitySegmentB(_book).Value + _ccaMxef);
        row.EquityLoss = row.EquityChargeA + row.EquityChargeB;
        if (property > 0)
        {
            row.PropertyFactor = SgRbcFactors.PropertyFactor(_book).Value;
            row.PropertyLoss = property * direction * row.PropertyFactor.Value;
        }

        var parts = new List<string>
        {
            $"Look-through: equity {row.EquityShare:P0} (type 1 in segment A with the MXWO CCA, type 2 in segment B with the MXEF CCA)"
        };
        if (debtValue > 0)
        {
            // Example: 600 of debt at 4 years and 400 at 9 years give (2400 + 3600) / 1000 = 6
            // years, which also picks the term bucket.
            var averageDuration = debtDurationDollars / debtValue;
            var fundClass = row.CreditQualityClass;
            var bucket = SgRbcFactors.TermBucket(averageDuration);
            // The line's class against the band-rated tables; an unrated
            // average is read at Table 4F-III.
            var spread = fundClass == "Unrated"
                ? SgRbcFactors.UnratedSpread(_book, bucket).Value
                : SgRbcItemCatalog.IsShortTermClass(fundClass)
                    ? SgRbcFactors.ShortTermSpread(_book, fundClass).Value
                    : SgRbcFactors.LongTermSpread(_book, fundClass, bucket).Value;
            row.SpreadShock = spread;
            row.TermBucket = SgRbcFactors.TermBuckets[bucket];
            row.CreditSpreadMethod = "Duration";
            row.SpreadTable = fundClass == "Unrated"
                ? "Table 4F-III (the fund's class)" : "Table 4F-II (the fund's class)";
            // The fall is duration × spread clamped to [0, 1], e.g. 6 × 2% = 12%. Unlike
            // SpreadShock, no convexity, securitisation loading or time discount applies here.
            row.CreditSpreadLoss = debtValue * direction
                * Math.Clamp(averageDuration * spread, 0, 1);
            parts.Add($"debt {debtValue / gross:P0} as one security of {SgRbcItemCatalog.ClassDisplay(fundClass)} and duration {averageDuration:0.0} (Appendix 4B paragraph 3; set SGRBC_CreditQualityClass for the fund's average class)");
        }
        // The part of gross not placed in any bucket is clamped at zero and takes the
        // miscellaneous factor.
        var unmatched = Math.Max(0, gross - type1 - type2 - property - debtValue - linked);
        if (unmatched > 0)
        {
            row.MiscellaneousFactor = SgRbcFactors.MiscellaneousFactor(_book).Value;
            row.MiscellaneousLoss = unmatched * direction * row.MiscellaneousFactor.Value;
        }
        if (linked > 0)
        {
            // Insurance-linked securities add their full scaled value on top of any miscellaneous
            // charge already set.
            row.MiscellaneousLoss += linked * direction;
            parts.Add($"insurance-linked securities {linked / gross:P0} as non-standard instruments (100% in the miscellaneous risk, 4.3.1.12)");
        }
        Note(row, string.Join("; ", parts) + ".");
    }

    /// <summary>
    /// The credit spread shock of the Table 4F–4F-IV class (4.3.3), applied
    /// to the modified duration adjusted for convexity. A Class C or better
    /// government debt carries no charge (4.3.3.3(i)); a statutory board's
    /// charge is 50% of Class A (4.3.3.3(e)).
    /// </summary>
    private void SpreadShock(SgRbcAssetChargeResult row, AssetResult result, AssetInput asset)
    {
        // The class is the row's credit quality class, set earlier by the classifier.
        var category = row.Category;
        var fundClass = row.CreditQualityClass;
        // The term bucket is read on the remaining term, else the duration.
        var duration = row.RemainingTermYears ?? row.Duration;
        var bucket = SgRbcFactors.TermBucket(duration ?? 0);
        row.TermBucket = SgRbcFactors.TermBuckets[bucket];
        double spread;
        if (category == "Government debt (central government or central bank)")
        {
            // The variable holds the long-term class index, not a number of years; short-term
            // ratings are first mapped to their long-term equivalent.
            var years = SgRbcItemCatalog.ClassIndex(SgRbcItemCatalog.LongTermEquivalent(fundClass));
            if (years <= 2) // rated 'Class C' or better: 4.3.3.3(i)
            {
                row.SpreadExemption = "central government or central bank of " + SgRbcItemCatalog.ClassDisplay(fundClass)
                                      + " (Class C or better, 4.3.3.3(i))";
                Note(row, "Credit spread: exempt (" + row.SpreadExemption + ").");
                // An exempt row keeps no spread shock, so RevalueCreditSpreads leaves it out, and
                // no spread loss is set.
                return;
            }
            if (years <= 6) // rated 'Class C-' to 'Class D-': one class better, 4.3.3.3(j)
            {
                // The next better class is the one at the index below. For example, index 4 is
                // read at the class at index 3; indexes above 6 take the unrated table.
                var better = SgRbcItemCatalog.LongTermClasses[years - 1];
                spread = SgRbcFactors.LongTermSpread(_book, better, bucket).Value;
                row.SpreadTable = "Table 4F-II at " + SgRbcItemCatalog.ClassDisplay(better)
                                  + ", the next better class (4.3.3.3(j); the debt is read as in the national currency — model assumption)";
            }
            else { spread = SgRbcFactors.UnratedSpread(_book, bucket).Value; row.SpreadTable = "Table 4F-III (an unrated sovereign, not exempt)"; }
        }
        else if (category == "Statutory board or recognised multilateral agency debt")
        {
            // The statutory-board share multiplies the Class A spread of the same term bucket.
            spread = SgRbcFactors.StatutoryBoardShare(_book).Value * SgRbcFactors.LongTermSpread(_book, "A", bucket).Value;
            row.SpreadTable = "50% of Class A in Table 4F-II (4.3.3.3(e))";
        }
        else if (fundClass == "Unrated")
        {
            if (category == "Qualifying infrastructure debt")
            {
                spread = SgRbcFactors.UnratedInfrastructureSpread(_book, bucket).Value;
                row.SpreadTable = "Table 4F-IV (unrated qualifying infrastructure debt)";
            }
            else
            {
                spread = SgRbcFactors.UnratedSpread(_book, bucket).Value;
                row.SpreadTable = category == "Public sector entity debt" ? "Table 4F-III (an unrated public sector entity not fully guaranteed, 4.3.3.3(l))" : "Table 4F-III (unrated)";
            }
        }
        else if (SgRbcItemCatalog.IsShortTermClass(fundClass))
        {
            spread = SgRbcFactors.ShortTermSpread(_book, fundClass).Value;
            row.SpreadTable = "Table 4F-I (short-term rating)";
        }
        else
        {
            spread = SgRbcFactors.LongTermSpread(_book, fundClass, bucket).Value;
            row.SpreadTable = "Table 4F-II";
        }
        row.SpreadShock = spread;
        // The loading depends on whether the securitisation is debt-based and rated, and on
        // whether its class is investment grade. SpreadLossFromRatio applies it later in both the
        // duration and the revaluation paths.
        if (SgRbcItemCatalog.IsSecuritisation(category))
        {
            // Appendix 4G paragraphs 3–3A scale the requirement up for the
            // securitised structure: a loading on top of the C2 the note
            // form would have, capped at the market value (row.Exposure).
            var debtBased = category == "Securitisation — debt-based, rated";
            row.SecuritisationLoading = SgRbcFactors.SecuritisationLoading(
                _book, debtBased, SgRbcItemCatalog.IsInvestmentGrade(fundClass)).Value;
            row.SpreadTable += $", with a {row.SecuritisationLoading:P0} loading on the requirement, capped at the market value (Appendix 4G paragraphs 3–3A)";
        }
        // The loss uses the row's duration, not the remaining term, so a missing duration gives
        // zero loss even when a term picked the bucket.
        var modified = row.Duration ?? 0;
        var convexity = double.IsFinite(result.Convexity) && result.Convexity > 0 ? result.Convexity : 0d;
        row.CreditSpreadMethod = "Duration";
        // Example: duration 5, spread 2% and convexity 30 give 0.1 − 0.5 × 30 × 0.0004 = 0.094.
        // With a 50% loading, that becomes 0.141 of the exposure before the time discount; any
        // loaded fall above 1 is capped at the whole exposure.
        row.CreditSpreadLoss = SpreadLossFromRatio(
            row, Math.Clamp(modified * spread - 0.5 * convexity * spread * spread, 0, 1));
        if (duration is null) Note(row, "No maturity or duration: the up-to-5-year adjustment and no loss (enter SGRBC_Duration).");
    }

    /// <summary>The charge for a fall of <paramref name="fall"/> in value,
    /// with the securitisation loading, capped at the market value of the
    /// holding and × the time discount factor.</summary>
    private static double SpreadLossFromRatio(SgRbcAssetChargeResult row, double fall)
        => Math.Min(1, Math.Clamp(fall, 0, 1) * (1 + row.SecuritisationLoading)) * row.Exposure * row.TimeDiscountFactor;

    /// <summary>
    /// Runs after CalculateAssets over the rows it produced. Only the revaluation path changes
    /// losses; the duration path just records the method used.
    /// </summary>
    private void RevalueCreditSpreads()
    {
        // A blank or unrecognised setting defaults to revaluation.
        var method = SgRbcItemCatalog.NormalizeCreditSpreadMethod(_inputs.Settings.CreditSpreadMethod);
        if (method.Length == 0) method = "Revaluation";
        // Look-through schemes are excluded because their spread shock applies to a fund-level
        // aggregate, not to a holding the pricer can reprice.
        var debtHoldings = _out.Assets
            .Where(x => x.SpreadShock is not null && x.Exposure > 0 && x.Category != "Collective investment scheme — look-through")
            .ToList();
        if (method == "Duration")
        {
            S.CreditSpreadMethod = $"Duration: modified duration and convexity on {debtHoldings.Count} holding(s) (SGRBC tab setting CreditSpreadMethod)";
            return;
        }
        var assetsById = CanadaCommon.ById(_run.Assets, a => a.Id);
        var adjustments = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Only assets the revaluer can model that also carry a positive shock are sent, with the
        // shock as the spread adjustment.
        foreach (var row in debtHoldings)
            if (assetsById.TryGetValue(row.AssetId, out var asset)
                && LagicSpreadRevaluation.CanRevalue(asset)
                && row.SpreadShock is > 0 and var shock)
                adjustments[row.AssetId] = shock;
        var warnings = new List<string>();
        Dictionary<string, LagicSpreadValue> repriced;
        // Failures the engine treats as regime calculation failures leave every holding on its
        // duration loss and turn the message into a warning; any other exception propagates.
        try { repriced = LagicSpreadRevaluation.Revalue(_run, _shared, adjustments, warnings); }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            repriced = new Dictionary<string, LagicSpreadValue>(StringComparer.OrdinalIgnoreCase);
            warnings.Add(ex.Message);
        }
        var repricedCount = 0;
        foreach (var row in debtHoldings)
        {
            // A base value within 1e-9 of zero cannot give a ratio, so such a holding keeps its
            // duration loss.
            if (repriced.TryGetValue(row.AssetId, out var value) && Math.Abs(value.Base) > 1e-9)
            {
                // Example: base 100 and stressed 92 give a fall of 8%. A stressed value above base
                // clamps the ratio to 1, so the loss is 0.
                var ratio = Math.Clamp(value.Stressed / value.Base, 0, 1);
                row.SpreadBaseValue = value.Base;
                row.SpreadStressedValue = value.Stressed;
                row.CreditSpreadMethod = "Revaluation";
                row.CreditSpreadLoss = SpreadLossFromRatio(row, 1 - ratio);
                repricedCount++;
            }
            else
                Note(row, "Credit spread: not repriced, by its duration (4.3.3.3(c)).");
        }
        // Duplicate warnings are reported once each.
        foreach (var warning in warnings.Distinct())
            Issue("Information", "Credit spread", string.Empty, "Credit spread risk by duration instead of revaluation: " + warning);
        // Holdings not repriced keep the duration loss from SpreadShock, so the two counts add up
        // to all debt holdings.
        S.CreditSpreadMethod = $"Revaluation: {repricedCount} holding(s) repriced with the adjustment added to the spread; {debtHoldings.Count - repricedCount} by duration (holdings the pricer does not model)";
    }
}
