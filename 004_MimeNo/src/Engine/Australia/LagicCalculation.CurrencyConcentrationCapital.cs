/*
 * Works out three parts of the LAGIC result: net currency positions, counterparty concentration
 * excesses and the capital base with its split across funds. All three methods read the shared
 * valuation (_shared) and earlier charge rows (_out), and write into _out, the summary S and the
 * per-fund results from Fund. CalculateCurrency nets assets, liabilities, derivatives and
 * financing transactions per fund and currency, then applies the appreciation and depreciation
 * factors. CalculateAssetConcentration groups exposures by fund, counterparty and class and checks
 * them against ConcentrationLimit. That limit reads S.CapitalBase and each fund's Assets and
 * CapitalBase, which CalculateCapital writes, so it sees current figures only if CalculateCapital
 * has run first.
 */
namespace MimeNo.Engine.Australia;

using System.Globalization;

using MimeNo.Engine.Canada;
using MimeNo.Models;

internal sealed partial class LagicCalculation
{
    /// <summary>
    /// GPS 110.1: the net position in each currency of each fund's sub-portfolios and balance sheet, assets and
    /// derivatives added, insurance, reinsurance and other contract liabilities deducted, and multiplied by the
    /// appreciation or depreciation factor.
    /// </summary>
    private void CalculateCurrency()
    {
        // Sums per (fund, currency) key. The tuple key compares its strings with default equality,
        // which is case-sensitive, so "usd" and "USD" stay separate positions.
        Dictionary<(string Fund, string Currency), (double Assets, double Liabilities, double Derivatives)> positions = new();

        // Adds one contribution to a key. A missing key starts from (0, 0, 0), so amounts build up
        // over every row that names the same fund and currency.
        void Add(
                string fund,
                string currency,
                double assets,
                double liabilities,
                double derivatives
        )
        {
            // A contribution whose three amounts are all near zero is dropped, so zero rows never
            // create a position on their own.
            if ((Math.Abs(assets) + Math.Abs(liabilities) + Math.Abs(derivatives)) < 1e-9)
            {
                return;
            }

            (double Assets, double Liabilities, double Derivatives) position = positions.GetValueOrDefault((fund, currency));
            positions[(fund, currency)] = (position.Assets + assets, position.Liabilities + liabilities,
                    position.Derivatives + derivatives);
        }

        // Shared assets by id, used to find look-through exposures for each charge row.
        Dictionary<string, AssetResult> assetById = CanadaCommon.ById(_shared.Assets, item => item.Id);
        foreach (LagicAssetChargeResult row in _out.Assets)
        {
            // Rows deducted from capital carry no stress and stay out of the currency positions.
            if (row.Category == "Deducted from capital (no stress)")
            {
                continue;
            }

            // The fund's share of the row and the underlying exposure of the sub-portfolio or fund investment.
            double factor = 1 - row.PolicyholderShare;
            // With look-through data, the row's own currency and balance sheet value are replaced
            // by the exposures. For example, PolicyholderShare 0.25 and exposures USD 100 and EUR
            // 40 add 75 to USD and 30 to EUR.
            if (assetById.TryGetValue(row.AssetId, out AssetResult? asset) && (asset.LookThroughExposures.Count > 0))
            {
                foreach (FundLookThroughExposure exposure in asset.LookThroughExposures)
                {
                    Add(row.Fund, exposure.Currency, exposure.BaseValue * factor, 0, 0);
                }
            }
            else
            {
                Add(row.Fund, row.Currency, row.BalanceSheetValue * factor, 0, 0);
            }
        }

        // Liabilities go into the liability column unscaled: other liabilities at their best
        // estimate, insurance and reinsurance rows at the net central estimate.
        foreach (LagicLiabilityChargeResult row in _out.Liabilities)
        {
            Add(
                    row.Fund,
                    row.Currency,
                    0,
                    row.LiabilityKind == "Other liability" ? row.BestEstimate : row.NetCentralEstimate,
                    0
            );
        }

        // A derivative's fund comes from its charge row. Derivatives without a charge row go to
        // DefaultFund.
        Dictionary<string, LagicDerivativeChargeResult> derivativeCharges =
                CanadaCommon.ById(_out.Derivatives, item => item.DerivativeId);
        foreach (DerivativeResult derivative in _shared.Derivatives)
        {
            string fund = derivativeCharges.TryGetValue(derivative.Id,
                    out LagicDerivativeChargeResult? derivativeCharge) ? derivativeCharge.Fund : DefaultFund;
            // Each currency exposure is added signed into the derivative column, so it can raise
            // or lower the net position.
            foreach (DerivativeCurrencyExposure exposure in derivative.CurrencyExposures)
            {
                Add(fund, exposure.Currency, 0, 0, exposure.BaseCurrencyExposure);
            }
        }

        Dictionary<string, LagicSftChargeResult> sftCharges =
                CanadaCommon.ById(_out.SecuritiesFinancingTransactions, item => item.TransactionId);
        // Financing transactions are assigned to funds in the same way as derivatives, falling
        // back to DefaultFund.
        foreach (SecuritiesFinancingTransactionResult transaction in _shared.SecuritiesFinancingTransactions)
        {
            string fund = sftCharges.TryGetValue(transaction.Id,
                    out LagicSftChargeResult? sftCharge) ? sftCharge.Fund : DefaultFund;
            // A positive value counts as an asset. A negative value is negated into liabilities,
            // so -50 adds 50 to liabilities.
            if (transaction.BaseValue >= 0)
            {
                Add(fund, transaction.Currency, transaction.BaseValue, 0, 0);
            }
            else
            {
                Add(fund, transaction.Currency, 0, -transaction.BaseValue, 0);
            }
        }

        // One appreciation and one depreciation factor for the whole book, chosen by whether the
        // entity is life.
        double appreciation = LagicFactors.CurrencyAppreciation(_book, IsLife).Value;
        double depreciation = LagicFactors.CurrencyDepreciation(_book, IsLife).Value;
        // Sorting by fund (ignoring case) and then by currency (ordinal) gives a stable output
        // order.
        foreach (KeyValuePair<(string Fund, string Currency), (double Assets, double Liabilities, double Derivatives)> entry
                in positions.OrderBy(item => item.Key.Fund, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(item => item.Key.Currency, StringComparer.Ordinal))
        {
            string fund = entry.Key.Fund;
            string currency = entry.Key.Currency;
            // For example, assets 100, liabilities 80 and derivatives -30 give net -10, a
            // depreciation loss of 10 × depreciation and no appreciation loss.
            double net = entry.Value.Assets - entry.Value.Liabilities + entry.Value.Derivatives;
            // A position is reported unless its net, assets and liabilities are all near zero. A
            // fully hedged position with non-zero assets is still listed, with zero losses.
            if (!(Math.Abs(net) < 1e-9)
                    || !(Math.Abs(entry.Value.Assets) < 1e-9)
                    || !(Math.Abs(entry.Value.Liabilities) < 1e-9))
            {
                // Only the positive side of the net meets the appreciation factor, and only the
                // negative side meets the depreciation factor.
                _out.CurrencyPositions.Add(new LagicCurrencyPositionResult
                {
                        Fund = fund,
                        Currency = currency,
                        Assets = entry.Value.Assets,
                        Liabilities = entry.Value.Liabilities,
                        Derivatives = entry.Value.Derivatives,
                        NetPosition = net,
                        AppreciationLoss = Math.Max(0, net) * appreciation,
                        DepreciationLoss = Math.Max(0, -net) * depreciation,
                });
            }
        }
    }

    /// <summary>GPS 110.1 to .3: asset concentration risk, each fund's exposure to a counterparty against its limit.</summary>
    private void CalculateAssetConcentration()
    {
        // The last element links back to the asset row so that an excess can be spread over rows.
        // It is null for the reinsurance aggregate.
        List<(string Fund, string Counterparty, string ConcentrationClass, string Grade, double Exposure, LagicAssetChargeResult? Assets)>
                exposures = new();
        // Only rows with a named counterparty, a positive exposure and a stress are candidates.
        foreach (LagicAssetChargeResult row in _out.Assets.Where(item => (item.Counterparty.Length > 0) && (item.Exposure > 0)
                && (item.Category != "Deducted from capital (no stress)")))
        {
            // Rows held wholly for policyholders are left out. Partly held rows enter at their
            // full exposure.
            if (row.PolicyholderShare >= 1)
            {
                continue;
            }

            exposures.Add((row.Fund, row.Counterparty, row.ConcentrationClass, row.Grade, row.Exposure, row));
        }

        // Reinsurance credit falling due from a reinsurer is a counterparty of the fund that gets the credit.
        foreach (IGrouping<string, LagicLiabilityChargeResult> fund in _out.Liabilities
                .Where(item => item.ReinsuranceAsset > 0)
                .GroupBy(item => item.Fund, StringComparer.OrdinalIgnoreCase))
        {
            // One aggregate exposure per fund, which groups liabilities ignoring case. It uses the
            // grade from ReinsurerGrade and has no asset row behind it.
            exposures.Add((fund.Key, "Reinsurers of the ceded share", "Reinsurance", ReinsurerGrade(),
                    fund.Sum(item => item.ReinsuranceAsset), null));
        }

        // Counterparty names are upper-cased for grouping, so "Bank A" and "BANK A" form one
        // group. The fund and class still match case-sensitively.
        foreach (IGrouping<(string Fund, string Counterparty, string ConcentrationClass), (string Fund, string Counterparty,
                string ConcentrationClass, string Grade, double Exposure, LagicAssetChargeResult? Assets)> group
                in exposures.GroupBy(item => (item.Fund, Counterparty: item.Counterparty.ToUpperInvariant(), item.ConcentrationClass)))
        {
            List<(string Fund, string Counterparty, string ConcentrationClass, string Grade, double Exposure,
                    LagicAssetChargeResult? Assets)> holdings = group.ToList();
            double totalExposure = holdings.Sum(item => item.Exposure);
            // The weakest grade among the holdings governs.
            string grade = holdings.Select(item => item.Grade).OrderByDescending(LagicItemCatalog.GradeIndex).First();
            (double? limit, string basis) = ConcentrationLimit(group.Key.Fund, group.Key.ConcentrationClass, grade, holdings[0].Counterparty);
            // No limit means no excess. For example, exposure 30m against a limit of 22.5m gives
            // an excess of 7.5m.
            double excess = limit is null ? 0 : Math.Max(0, totalExposure - limit.GetValueOrDefault());
            // Every group is recorded, including those within their limit or without one.
            _out.Concentrations.Add(new LagicConcentrationResult
            {
                    Fund = group.Key.Fund,
                    Counterparty = holdings[0].Counterparty,
                    ConcentrationClass = group.Key.ConcentrationClass,
                    Grade = grade,
                    Holdings = holdings.Count,
                    Exposure = totalExposure,
                    Limit = limit,
                    LimitBasis = basis,
                    Excess = excess,
            });
            // Groups at or below their limit add nothing further.
            if (excess <= 0)
            {
                continue;
            }

            // The add-on is charged once on the counterparty, the excess carried by its rows in proportion. The
            // rows' own stresses are not changed: the limit restricts the holding, it does not cancel the risk
            // (a conservative reading of GPS 117 and LPS 117).
            Fund(group.Key.Fund).AssetConcentrationRiskCharge += excess;
            // Only holdings with an asset row share the excess. Any excess from the reinsurance
            // aggregate stays only in the fund charge.
            foreach ((string Fund, string Counterparty, string ConcentrationClass, string Grade, double Exposure,
                    LagicAssetChargeResult? Assets) holding
                    in holdings.Where(item => item.Assets is not null))
            {
                // Proportional split. An excess of 10 over holdings of 60 and 40 gives the rows 6
                // and 4.
                holding.Assets!.ConcentrationExcess += excess * holding.Exposure / totalExposure;
                Note(holding.Assets!, $"Counterparty {holdings[0].Counterparty} is {totalExposure:N0} against a limit of {limit:N0} " + $"({basis}): {excess:N0} in the asset concentration risk charge.");
            }
        }

        // Largest excess first. Equal excesses are ordered by counterparty, ignoring case.
        _out.Concentrations.Sort((
                    x,
                    y
            ) => y.Excess.CompareTo(x.Excess) == 0
                    ? string.Compare(x.Counterparty, y.Counterparty, StringComparison.OrdinalIgnoreCase)
                    : y.Excess.CompareTo(x.Excess));
        // One information issue gives the count of groups above their limit.
        if (_out.Concentrations.Any(item => item.Excess > 0))
        {
            Issue("Information", "Asset concentration", string.Empty, $"{_out.Concentrations.Count(item => item.Excess > 0)} exposure(s) above the GPS 117 / LPS 117 limits. " + "The excess is not removed from the asset stresses (conservative).");
        }
    }

    /// <summary>Reinsurer grade: LAGIC tab, Items, ReinsurerGrade (1 to 7, default 3).</summary>
    private string ReinsurerGrade()
    {
        // Read as a number, which may be absent.
        double? grade = _inputs.Item("ReinsurerGrade");
        // Absent or out-of-range values give "3". Values in range are rounded with the default
        // to-even rule, so 4.6 gives "5" and 2.5 gives "2".
        return grade is >= 1 and <= 7 ? ((int) Math.Round(grade.Value)).ToString(CultureInfo.InvariantCulture) : "3";
    }

    /// <summary>
    /// GPS 117.1 / LPS 117.1 concentration limit for a counterparty, by footing. The result is <c>null</c>
    /// when the category has no limit.
    /// </summary>
    private (double? Limit, string Basis) ConcentrationLimit(
            string fund,
            string limitClass,
            string grade,
            string counterparty
    )
    {
        // The numeric grade index drives the grade thresholds below.
        int gradeValue = LagicItemCatalog.GradeIndex(grade);
        // Only the life branch reads the fund's own figures.
        LagicFundResult result = Fund(fund);
        // General insurers measure against the company capital base. Life companies measure
        // against the fund's assets and capital base.
        if (!IsLife)
        {
            double capitalBase = Math.Max(0, S.CapitalBase);
            // A government graded 3 or worse matches no case and falls to the default share of the
            // capital base.
            switch (limitClass)
            {
                // (a) no limit; a government only at grades 1 and 2.
                case "Government" when gradeValue <= 2:
                case "No limit (investment-linked)":
                {
                    return (null, "No limit");
                }

                // (b) the greater of A$22.5 million and a share of the capital base.
                case "APRA-regulated — short term (bank bills, NCDs, guarantees)":
                case "Bank deposit":
                case "Related APRA-regulated entity or life company":
                {
                    // The floor factor is scaled by _aud before it is compared with the capital
                    // base.
                    double floor = LagicFactors.GeneralShortTermFloorAud(_book).Value * _aud;
                    double share = LagicFactors.GeneralShortTermShare(_book).Value;
                    // For example, a share of 0.2 on a capital base of 200m gives 40m, which is
                    // used if it exceeds the floor.
                    return (Math.Max(floor, share * capitalBase), $"greater of A$22.5m and {share:P0} of the capital base");
                }
                case "APRA-regulated — long term":
                {
                    double floor = LagicFactors.GeneralLongTermFloorAud(_book).Value * _aud;
                    double share = LagicFactors.GeneralLongTermShare(_book).Value;
                    return (Math.Max(floor, share * capitalBase), $"greater of A$11.2m and {share:P0} of the capital base");
                }

                // (c) grades 1 to 3 unlimited, grade 4 and (d) grades 5 to 7 a share of the capital base.
                case "Reinsurance":
                case "Affiliated reinsurer (APRA-approved)":
                {
                    // Grades 1 to 3 have no limit.
                    if (gradeValue <= 3)
                    {
                        return (null, "Reinsurance, grade 1–3: no limit");
                    }

                    // Grade index 4 uses its own share.
                    if (gradeValue == 4)
                    {
                        double share = LagicFactors.GeneralReinsuranceGrade4Share(_book).Value;
                        return (share * capitalBase, $"reinsurance, grade 4: {share:P0} of the capital base");
                    }

                    {
                        // Any grade index above 4 lands here.
                        double share = LagicFactors.GeneralReinsuranceGrade5To7Share(_book).Value;
                        return (share * capitalBase, $"reinsurance, grade 5–7: {share:P0} of the capital base");
                    }
                }

                // (e) a share of the capital base.
                default:
                {
                    // Every class not listed above, including governments graded 3 or worse.
                    double share = LagicFactors.GeneralOtherShare(_book).Value;
                    return (share * capitalBase, $"{share:P0} of the capital base");
                }
            }
        }

        // The fund's assets and capital base, floored at zero.
        double assets = Math.Max(0, result.Assets);
        // Flooring stops a negative fund capital base from producing a negative limit.
        double fundCapitalBase = Math.Max(0, result.CapitalBase);
        double lifeFloor = LagicFactors.LifeFloorAud(_book).Value * _aud;
        // In this branch, governments and related entities have no limit at any grade.
        switch (limitClass)
        {
            // (a) no limit.
            case "Government":
            case "Related APRA-regulated entity or life company":
            case "No limit (investment-linked)":
            {
                return (null, "No limit");
            }

            // (c) a bank is the greater of a share of the fund's assets and A$22m.
            case "APRA-regulated — short term (bank bills, NCDs, guarantees)":
            {
                // The life floor applies whenever the asset share is smaller.
                double share = LagicFactors.LifeBankShare(_book).Value;
                return (Math.Max(share * assets, lifeFloor), $"(c) greater of {share:P0} of the fund's assets and A$22m");
            }

            // (d) a deposit with a bank is the greatest of the deposit share of the fund's assets less what is
            // held under (c), the bank share of them, and A$22m.
            case "Bank deposit":
            {
                // Matches holdings of the same counterparty, ignoring case, in the short-term bank
                // class.
                bool Bank(LagicAssetChargeResult item) =>
                    string.Equals(item.Counterparty, counterparty, StringComparison.OrdinalIgnoreCase)
                    && item.ConcentrationClass == "APRA-regulated — short term (bank bills, NCDs, guarantees)";
                double deposit = LagicFactors.LifeDepositShare(_book).Value;
                double bank = LagicFactors.LifeBankShare(_book).Value;
                // Bank holdings are summed over this fund's asset rows with this counterparty.
                double held = _out.Assets.Where(Bank)
                        .Where(item => string.Equals(item.Fund, fund, StringComparison.OrdinalIgnoreCase))
                        .Sum(item => item.Exposure);
                // For example, deposit share 0.1, bank share 0.05, assets 500m and 20m held give
                // max(30m, 25m) = 30m, unless the floor is higher.
                return (Math.Max(Math.Max(deposit * assets - held, bank * assets), lifeFloor), $"(d) greatest of {deposit:P0} of the fund's assets less (c) holdings, {bank:P0} of them and A$22m");
            }

            // (e) reinsurance at grades 1 to 3: the greatest of a share of the fund's assets, a share of its
            // capital base and A$22m.
            case "Reinsurance":
            {
                // Reinsurance graded 4 or worse breaks out of the switch and ends with no limit.
                if (gradeValue <= 3)
                {
                    double vaf = LagicFactors.LifeReinsuranceVaf(_book).Value;
                    double capital = LagicFactors.LifeReinsuranceCapital(_book).Value;
                    return (Math.Max(Math.Max(vaf * assets, capital * fundCapitalBase), lifeFloor), $"(e) greatest of {vaf:P0} of the fund's assets, {capital:P0} of its capital base and A$22m");
                }

                break;
            }
            case "Affiliated reinsurer (APRA-approved)":
            {
                if (gradeValue <= 3)
                {
                    // Affiliated reinsurers have no A$ floor, unlike the other life classes.
                    double vaf = LagicFactors.LifeAffiliatedVaf(_book).Value;
                    double capital = LagicFactors.LifeAffiliatedCapital(_book).Value;
                    return (Math.Max(vaf * assets, capital * fundCapitalBase), $"(g) greater of {vaf:P1} of the fund's assets and {capital:P1} of its capital base");
                }

                // Worse grades also end with no limit.
                break;
            }
            // (h) traded securities, loans, property and long-term APRA-regulated exposures: the greater of a
            // share of the fund's assets and a share of its capital base.
            case "Traded security, loan or property":
            case "APRA-regulated — long term":
            {
                // Applies to both listed classes, whatever the grade.
                double vaf = LagicFactors.LifeTradedVaf(_book).Value;
                double capital = LagicFactors.LifeTradedCapital(_book).Value;
                return (Math.Max(vaf * assets, capital * fundCapitalBase), $"(h) greater of {vaf:P0} of the fund's assets and {capital:P0} of its capital base");
            }
        }

        // Reached by life classes not listed and by life reinsurance graded 4 or worse. The
        // general branch returns from every case before this.
        return (null, "No limit");
    }

    /// <summary>GPS 110.3 / .4: the capital base, net assets of the shared balance sheets less regulatory adjustments and risk margins.</summary>
    private void CalculateCapital()
    {
        // Net assets from the shared balance sheet summary are the starting point.
        double accountingNetAssets = CanadaCommon.NetAssets(_shared.Summary);
        // Life companies carry no risk margins here. The general figure is read from S and later
        // written back unchanged.
        double riskMargins = IsLife ? 0 : S.RiskMargins;
        // Not floored, so a negative adjustment raises CET1. The fair value and other CET1 items
        // are signed in the same way.
        double liabilityAdjustment = Item("LiabilityAdjustment");
        // Deductions are floored at zero, so a negative entry can never add capital.
        double goodwillIntangibles = Math.Max(0, Item("GoodwillIntangibles"));
        double deferredTaxAssets = Math.Max(0, Item("DeferredTaxAssets"));
        double definedBenefitSurplus = Math.Max(0, Item("DefinedBenefitSurplus"));
        double failedReinsurance = Math.Max(0, Item("FailedReinsurance"));
        double subsidiaryInvestments = Math.Max(0, Item("SubsidiaryInvestments"));
        double encumberedAssets = Math.Max(0, Item("EncumberedAssets"));
        double expectedDividends = Math.Max(0, Item("ExpectedDividends"));
        double fairValueAdjustment = Item("FairValueAdjustment");
        double otherCet1Adjustments = Item("OtherCet1Adjustments");

        double deductions = goodwillIntangibles + deferredTaxAssets + definedBenefitSurplus + failedReinsurance
                + subsidiaryInvestments + encumberedAssets + expectedDividends;
        // For example, net assets 500, risk margins 40, liability adjustment 10, deductions 60 and
        // fair value 5 give CET1 of 395.
        double cet1 = accountingNetAssets - riskMargins - liabilityAdjustment - deductions + fairValueAdjustment
                + otherCet1Adjustments;
        double at1 = Math.Max(0, Item("AdditionalTier1"));
        double tier2 = Math.Max(0, Item("Tier2"));

        S.NetAssets = accountingNetAssets;
        S.RiskMargins = riskMargins;
        S.LiabilityAdjustment = liabilityAdjustment;
        S.Deductions = deductions;
        S.CommonEquityTier1 = cet1;
        S.AdditionalTier1 = at1;
        S.Tier1 = cet1 + at1;
        S.Tier2 = tier2;
        S.CapitalBase = cet1 + at1 + tier2;
        // The raw input item is stored apart from NetAssets, which holds the computed net assets.
        S.AccountingNetAssets = _inputs.Item("AccountingNetAssets");
        if (cet1 < 0)
        {
            Issue("Warning", "Capital base", string.Empty, "Common Equity Tier 1 is negative: the deductions exceed the net assets.");
        }

        // Line increments this captured counter, so the lines are numbered from 1 in the order of
        // the calls below.
        int order = 0;
        void Line(string lineId, string line, string tier, double amount, string source) => _out.CapitalLines.Add(new CanadaCapitalLineResult
        {
                Order = ++order,
                LineId = lineId,
                Line = line,
                Tier = tier,
                Amount = amount,
                Source = source,
        });

        // LAGIC FORM: net assets, the risk margins of GPS 340, the regulatory adjustments of GPS 120, then CET1,
        // AT1, T1, T2 and the capital base.
        Line("NetAssets", "Net assets of the shared valuation", string.Empty, accountingNetAssets,
                "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities");
        // Only general insurers show a risk margin line.
        if (!IsLife)
        {
            Line("RiskMargins", "Less: GPS 340 risk margins of the insurance liabilities", "CET1", -riskMargins,
                    "Sum of LAGIC_RiskMargin (or RiskMarginRate × central estimate)");
        }

        Line("LiabilityAdjustment", IsLife ? "Less: adjusted policy liabilities above the shared best estimate"
                        : "Less: GPS 340 central estimate above the shared best estimate", "CET1", -liabilityAdjustment,
                "LAGIC tab, Items, LiabilityAdjustment (net of tax)");
        Line("GoodwillIntangibles", "Less: goodwill and intangibles", "CET1", -goodwillIntangibles,
                "LAGIC tab, Items, GoodwillIntangibles");
        Line("DeferredTaxAssets", "Less: net deferred tax assets", "CET1", -deferredTaxAssets,
                "LAGIC tab, Items, DeferredTaxAssets");
        Line("DefinedBenefitSurplus", "Less: defined benefit superannuation surplus", "CET1", -definedBenefitSurplus,
                "LAGIC tab, Items, DefinedBenefitSurplus");
        // Life companies show this line only when the amount is positive.
        if (!IsLife || (failedReinsurance > 0))
        {
            Line("FailedReinsurance", "Less: reinsurance assets failing GPS 230", "CET1", -failedReinsurance,
                    "LAGIC tab, Items, FailedReinsurance");
        }

        Line("SubsidiaryInvestments", "Less: investments in regulated subsidiaries", "CET1", -subsidiaryInvestments,
                "LAGIC tab, Items, SubsidiaryInvestments");
        Line("EncumberedAssets", "Less: encumbered assets", "CET1", -encumberedAssets,
                "LAGIC tab, Items, EncumberedAssets");
        Line("ExpectedDividends", "Less: dividends determined or expected", "CET1", -expectedDividends,
                "LAGIC tab, Items, ExpectedDividends");
        Line("FairValueAdjustment", "Fair value adjustments", "CET1", fairValueAdjustment,
                "LAGIC tab, Items, FairValueAdjustment");
        Line("OtherCet1Adjustments", "Other CET1 adjustments", "CET1", otherCet1Adjustments,
                "LAGIC tab, Items, OtherCet1Adjustments");
        Line("Cet1", "Common Equity Tier 1", "CET1", cet1,
                IsLife ? "Net assets − regulatory adjustments" : "Net assets − risk margins − regulatory adjustments");
        Line("AdditionalTier1", "Additional Tier 1", "AT1", at1, "LAGIC tab, Items, AdditionalTier1");
        Line("Tier1", "Tier 1 capital", "Tier 1", S.Tier1, "CET1 + AT1");
        Line("Tier2", "Tier 2 capital", "Tier 2", tier2, "LAGIC tab, Items, Tier2 (after amortisation)");
        Line("CapitalBase", "Capital base", string.Empty, S.CapitalBase, "Tier 1 + Tier 2");

        // Apportionment down the funds. The fund capital bases form an additive allocation of the capital base.
        foreach (LagicFundResult fund in _funds.Values)
        {
            // Resetting first keeps the fund figures from piling up if the method runs more than
            // once.
            fund.Assets = 0;
            fund.Liabilities = 0;
            fund.CapitalBase = 0;
        }

        // Every asset row, including deducted ones, adds to the fund capital base. Only stressed
        // rows add their positive value to fund assets.
        foreach (LagicAssetChargeResult row in _out.Assets)
        {
            LagicFundResult fund = Fund(row.Fund);
            fund.CapitalBase += row.BalanceSheetValue;
            if (row.Category != "Deducted from capital (no stress)")
            {
                fund.Assets += Math.Max(0, row.BalanceSheetValue);
            }
        }

        // A derivative's market value counts as an asset when positive and as a liability when
        // negative.
        foreach (LagicDerivativeChargeResult derivative in _out.Derivatives)
        {
            LagicFundResult fund = Fund(derivative.Fund);
            fund.CapitalBase += derivative.MarketValue;
            fund.Assets += Math.Max(0, derivative.MarketValue);
            fund.Liabilities += Math.Max(0, -derivative.MarketValue);
        }

        foreach (SecuritiesFinancingTransactionResult transaction in _shared.SecuritiesFinancingTransactions)
        {
            // The fund is found by matching the transaction id, ignoring case, against the charge
            // rows. Transactions without a charge row fall back to DefaultFund.
            LagicSftChargeResult? charge = _out.SecuritiesFinancingTransactions.FirstOrDefault(item
                    => item.TransactionId.Equals(transaction.Id, StringComparison.OrdinalIgnoreCase));
            LagicFundResult fund = Fund(charge?.Fund ?? DefaultFund);
            fund.CapitalBase += transaction.BaseValue;
            if (transaction.BaseValue >= 0)
            {
                fund.Assets += transaction.BaseValue;
            }
            else
            {
                fund.Liabilities -= transaction.BaseValue;
            }
        }

        // Best estimates reduce the fund capital base and add to fund liabilities.
        foreach (LagicLiabilityChargeResult liability in _out.Liabilities)
        {
            LagicFundResult fund = Fund(liability.Fund);
            fund.CapitalBase -= liability.BestEstimate;
            fund.Liabilities += liability.BestEstimate;
        }

        // The capital fund absorbs the rest, so all fund capital bases add up to S.CapitalBase.
        // With net assets 500, fund rows summing to 480 and a capital base of 420, it gets 20 − 80
        // = −60.
        LagicFundResult capitalFund = Fund(CapitalFund);
        double unattributed = accountingNetAssets - _funds.Values.Sum(item => item.CapitalBase);
        capitalFund.CapitalBase += unattributed + (S.CapitalBase - accountingNetAssets);
        // All Tier 2 is placed in the capital fund.
        _fundTier2.Clear();
        _fundTier2[capitalFund.Fund] = tier2;
        if (IsLife)
        {
            // Unallocated net assets are mentioned only above max(1, 1e-6 × |net assets|), which
            // is 500 for net assets of 500m. Trim removes the leading space when there is no
            // earlier note.
            capitalFund.Note = (capitalFund.Note + " Holds the company's capital adjustments and instruments"
                            + (Math.Abs(unattributed) > Math.Max(1, 1e-6 * Math.Abs(accountingNetAssets))
                                    ? $" and {unattributed:N0} of net assets not allocated to a fund row" : string.Empty) + ".").Trim();
        }
    }
}
