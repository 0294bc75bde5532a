/*
 * Computes the Hong Kong RBC result into one HkRbcCalculationPackage. Run resolves the settings,
 * company type and HKD rate, then calls the asset, derivative, liability, risk, aggregation and
 * capital steps in a fixed order and returns the package with the factors that were looked up. The
 * steps share the instance fields: the liability profiles, the parts keyed by name, the resolved
 * basis, home currency and HKD rate, and the summary S, whose totals later steps read from what
 * earlier steps wrote. The capital base is the last figure computed. It is net assets less MOCE,
 * valuation adjustment and deductions, plus limited Tier 1 and Tier 2, each capped at a share of
 * the PCA before the transitional reduction.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong
{
    /// <summary>
    /// Hong Kong RBC calculation on the Rules 2024 and Rules 2026 bases.
    /// The shared run supplies the liabilities, the assets, the derivatives and the
    /// currency exposure, as for the Canadian facility.
    /// </summary>
    internal sealed partial class HkRbcCalculation
    {
        /// <summary>
        /// The single output package that every step writes lines, issues and totals into; S is its
        /// summary.
        /// </summary>
        private readonly HkRbcCalculationPackage _out = new();
        /// <summary>
        /// Liability profiles by liability id, ignoring case, filled by ResolveCompanyType; a later
        /// liability whose id differs only in case replaces the earlier profile.
        /// </summary>
        private readonly Dictionary<string, HkRbcLiabilityProfile> _profiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parts by normalised name, ignoring case; Part creates an entry on first use, so a step
        /// can refer to a part without adding it first.
        /// </summary>
        private readonly Dictionary<string, PartState> _parts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Company type and basis keep these defaults only until ResolveCompanyType and Run set
        /// them.
        /// </summary>
        private string _type = "Long-term";
        private string _basis = "2024";
        private string _ccaSource = string.Empty;
        /// <summary>
        /// Home currency and HKD rate; ResolveHkd leaves the rate at 1 when no usable rate exists,
        /// so HKD amounts are then taken as they stand.
        /// </summary>
        private string _home = "HKD";
        private double _hkd = 1d;
        private bool _interestUp = true;
        private readonly Dictionary<string, LiabilityInput> _liabilityInputs = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<LifeBlock> _lifeBlocks = new();
        private readonly HashSet<string> _scenarioMaWithoutBase = new(StringComparer.OrdinalIgnoreCase);
        private List<string> _stressedCurveCurrencies = new();

        /// <summary>
        /// Stores the run and the shared valuation package and indexes the HKRBC asset, liability
        /// and trade rows by their ids for lookup from the shared run's items.
        /// </summary>
        public HkRbcCalculation(RunModel run, CalculationPackage shared)
        {
            _run = run;
            _shared = shared;
            // A run without HKRBC inputs gets an empty input set, so the steps work on defaults
            // rather than on null.
            _inputs = run.HkRbc ?? new HkRbcInputs();
            // The book applies the factor overrides from the inputs and keeps track of the factors
            // used, which Run copies to the output at the end.
            _book = new CanadaFactorBook("HKRBC", _inputs.FactorOverrides);
            _assetLines = CanadaCommon.ById(_inputs.Assets, x => x.AssetId);
            _liabilityLines = CanadaCommon.ById(_inputs.Liabilities, x => x.LiabilityId);
            _tradeLines = CanadaCommon.ById(_inputs.Trades, x => x.TradeId);
        }

        private HkRbcSummary S => _out.Summary;
        /// <summary>
        /// An item that is not supplied reads as zero, so each optional input line defaults to no
        /// amount.
        /// </summary>
        private double Item(string key) => _inputs.Item(key) ?? 0d;
        /// <summary>True for the Rules 2026 basis: crypto moves to the other-risk module.</summary>
        private bool Amended => _basis == "2026";
        private void Issue(string severity, string area, string itemId, string message) => _out.CoverageIssues.Add(new CanadaCoverageIssue { Severity = severity, Area = area, ItemId = itemId, Message = message });
        private static string PartOf(string? supplied) => HkRbcItemCatalog.NormalizeFund(supplied);
        private string PartName(string? supplied) => Part(PartOf(supplied)).Name;
        /// <summary>
        /// Returns the part of that name, adding an empty one on the first request, so repeated
        /// calls with names differing only in case share one part.
        /// </summary>
        private PartState Part(string name)
        {
            if (!_parts.TryGetValue(name, out var part)) { part = new PartState { Name = name }; _parts[name] = part; }
            return part;
        }
        /// <summary>Restricted parts first, then the unrestricted ones, each in name order.</summary>
        private IEnumerable<PartState> OrderedParts() => _parts.Values
            .OrderBy(x => HkRbcItemCatalog.IsRestricted(x.Name) ? 0 : 1)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase);

        public HkRbcCalculationPackage Run()
        {
            // Status is marked Complete before any step runs.
            S.Calculated = true;
            S.Status = CanadaCalculationStatus.Complete;
            S.EntityName = _inputs.Settings.EntityName ?? string.Empty;
            // A blank home currency means HKD; any other value is normalised first.
            _home = string.IsNullOrWhiteSpace(_inputs.Settings.HomeCurrency)
                ? "HKD" : HkRbcItemCatalog.NormalizeCurrency(_inputs.Settings.HomeCurrency);
            S.HomeCurrency = _home;
            (S.RulesBasis, S.RulesBasisSource) = HkRbcFactors.RulesBasis(_inputs.Settings.RulesBasis, _run.ValuationDate);
            // _basis drives Amended, so it is set here before any step checks the basis.
            _basis = S.RulesBasis;
            // The warning fires only when a basis was supplied but does not normalise to 2024 or
            // 2026; a blank setting leaves the choice to the valuation date without a message.
            if (!string.IsNullOrWhiteSpace(_inputs.Settings.RulesBasis) && HkRbcItemCatalog.NormalizeRulesBasis(_inputs.Settings.RulesBasis).Length == 0)
                Issue("Warning", "Settings", string.Empty, "RulesBasis '" + _inputs.Settings.RulesBasis + "' is not 2024 or 2026: the basis follows the valuation date.");

            // The order matters: the company type and profiles are needed by the liability steps,
            // and CalculateCapital reads MOCE, the PCA before the transitional reduction, the
            // transitional reduction and the curve valuation adjustment from the earlier steps.
            ResolveCompanyType();
            ResolveHkd();
            // Creates the residual part up front, so it exists even when no item is assigned to
            // it.
            Part("Rest of business"); // the residual part
            CalculateAssets();
            RevalueCreditSpreads();
            CalculateDerivatives();
            CalculateFinancing();
            PrepareLiabilities();
            CalculateInterestRate();
            CalculateMatchingAdjustmentChanges();
            CalculateLifeInsurance();
            CalculateGeneralInsurance();
            CalculateCurrency();
            CalculateCounterparty();
            AggregateMarket();
            CalculateOperational();
            AggregatePca();
            CalculateCapital();
            Finish();
            // Taken after every step, so the list covers each factor any step looked up.
            _out.Factors = _book.UsedFactors();
            return _out;
        }

        /// <summary>
        /// Profiles each liability against a base type, then fixes the company type either from the
        /// Settings value or by inference from the profiles.
        /// </summary>
        private void ResolveCompanyType()
        {
            // The type may be set on the HKRBC tab; otherwise it is inferred from the
            // liabilities' insurance types.
            string supplied = HkRbcItemCatalog.NormalizeCompanyType(_inputs.Settings.CompanyType);
            // Without a supplied type, liabilities are first profiled as Long-term.
            string baseType = supplied.Length > 0 ? supplied : "Long-term";
            foreach (var liability in _run.Liabilities)
            {
                _liabilityLines.TryGetValue(liability.Id, out var line);
                _profiles[liability.Id] = HkRbcClassifier.ResolveLiability(liability, line, baseType);
            }

            // A supplied type is used as it stands and is not checked against the liabilities.
            if (supplied.Length > 0)
            {
                _type = supplied;
                S.CompanyTypeSource = "HKRBC tab, Settings, CompanyType";
                S.CompanyType = _type;
                return;
            }
            // Only profiles whose business came from the liability itself count, since the others
            // just echo the base type.
            var generic = _profiles.Values.Where(x => !x.BusinessFromCompanyType).ToList();
            // Example: one Long-term and one General profile give Composite, General profiles only
            // give General, and no counted profile at all gives Long-term.
            bool long_ = generic.Any(x => x.Business == "Long-term"), general = generic.Any(x => x.Business == "General");
            _type = long_ && general ? "Composite" : general ? "General" : "Long-term";
            S.CompanyTypeSource = $"Inferred from the liabilities ({(long_ ? "long-term" : "no long-term")} and {(general ? "general" : "no general")} business; set CompanyType on the HKRBC tab)";
            // On General, profiles that took their business from the Long-term base type are
            // redone with General; on Composite or Long-term they stay as they are.
            if (_type == "General")
            {
                foreach (var liability in _run.Liabilities)
                {
                    if (_profiles[liability.Id].BusinessFromCompanyType)
                    {
                        _liabilityLines.TryGetValue(liability.Id, out var line);
                        _profiles[liability.Id] = HkRbcClassifier.ResolveLiability(liability, line, _type);
                    }
                }
            }
            S.CompanyType = _type;
        }

        /// <summary>
        /// Finds the rate used to convert the HK$20 million minimum into the reporting currency and
        /// notes a home currency other than HKD.
        /// </summary>
        private void ResolveHkd()
        {
            double? rate = null;
            if (string.Equals(_run.ReportingCurrency, "HKD", StringComparison.OrdinalIgnoreCase)) rate = 1d;
            else { try { double r = FxConverter.Rate(_run, "HKD", _run.ReportingCurrency); if (double.IsFinite(r) && r > 0) rate = r; } catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or ArgumentException) { } }
            if (rate is null) Issue("Warning", "Currency", string.Empty, $"No HKD rate to {_run.ReportingCurrency}: the HK$20 million minimum is applied to the {_run.ReportingCurrency} amount.");
            // With no rate the factor is 1, so the minimum is taken as 20 million units of the
            // reporting currency, as the warning says.
            _hkd = rate ?? 1d;
            if (!string.Equals(_home, "HKD", StringComparison.OrdinalIgnoreCase))
                Issue("Information", "Settings", string.Empty, $"HomeCurrency is {_home}: the currency risk is measured against {_home} (Cap. 41R measures it against the Hong Kong dollar).");
        }

        // ------------------------------------------------------------------
        // Capital
        // ------------------------------------------------------------------

        /// <summary>Capital base, r.7–10.</summary>
        private void CalculateCapital()
        {
            // Capital base per r.7–10, built from the shared valuation's net assets and the totals
            // written to S by the earlier steps.
            double netAssets = CanadaCommon.NetAssets(_shared.Summary); // assets at the reinsurers' share of best estimates, less the RFR best estimate
            // Overwrites S.Moce with the sum of the long-term and general margins.
            S.Moce = S.MoceLongTerm + S.MoceGeneral;
            // The valuation adjustment adds the curve adjustment found by the earlier steps to the
            // tab item.
            double valuationAdjustment = Item("ValuationAdjustment") + _curveValuationAdjustment;

            // Deductions are floored at zero, so a negative input reduces nothing; a missing item
            // also gives zero.
            double Deduction(string key) => Math.Max(0d, Item(key));
            double goodwill = Deduction("GoodwillIntangibles");
            double deferredTax = Deduction("DeferredTaxAssets");
            double pension = Deduction("DefinedBenefitSurplus");
            double ownCredit = Deduction("OwnCreditGains");
            double subsidiary = Deduction("SubsidiaryHoldings");
            double affiliate = Deduction("AffiliateHoldings");
            double ownTier1 = Deduction("OwnTier1Holdings");
            double encumbered = Deduction("EncumberedAssetsExcess");
            double negativeReserves = Deduction("NegativeReservesExcess");
            double restricted = Deduction("RestrictedCapitalExcess");
            double nonQualifying = Deduction("NonQualifyingReinsurance");
            // Since Rules 2026 crypto is other risk (r.85A), so it is not deducted.
            double crypto = Amended
                ? 0d
                : _inputs.Item("CryptoAssets") is { } cr
                    ? Math.Max(0d, cr)
                    : _out.Assets.Sum(x => x.CapitalDeduction);
            // On the 2024 basis, a supplied CryptoAssets item, even zero, replaces the sum of the
            // assets' capital deductions; on 2026 crypto is zero, and a positive item only raises
            // this notice.
            if (Amended && _inputs.Item("CryptoAssets") is { } amendedCrypto && amendedCrypto > 0d)
            {
                Issue("Information", "Capital base", string.Empty,
                    "Rules basis 2026: crypto assets are in other risk (r.85A), not deducted; CryptoAssets is ignored.");
            }

            int order = 0;
            void Line(string id, string text, string tier, double amount, string source) =>
                _out.CapitalLines.Add(new CanadaCapitalLineResult{Order=++order,LineId=id,Line=text,Tier=tier,Amount=amount,Source=source});

            double deductions = goodwill + deferredTax + pension + ownCredit + subsidiary + affiliate
                                + ownTier1 + encumbered + negativeReserves + restricted + nonQualifying + crypto;
            // Unlimited Tier 1 is not floored, so it can be negative; the warning below flags that
            // case.
            double unlimited = netAssets - S.Moce - valuationAdjustment - deductions + Item("OtherUt1Adjustments");

            // r.9–10: the limited Tier 1 instruments count up to their limit of the PCA and
            // the Tier 2 instruments, the deferred tax assets and the encumbered assets,
            // negative reserves, restricted capital and limited Tier 1 excess together up to
            // the Tier 2 limit; anything above either limit is not counted.
            double limitedInstruments = Deduction("LimitedTier1");
            // Both limits scale with the PCA before the transitional reduction; a zero PCA gives
            // zero limits, so no limited Tier 1 or Tier 2 is counted.
            double limitedPermitted = HkRbcFactors.LimitedTier1Limit(_book).Value * S.PcaBeforeTransitional;
            double limitedTier1 = Math.Min(limitedInstruments, limitedPermitted);
            // Example: a limit factor of 0.1 and a PCA of 1,000 give a limit of 100; instruments
            // of 130 yield limited Tier 1 of 100 and an excess of 30 that moves to Tier 2.
            double limitedExcess = limitedInstruments - limitedTier1;

            double tier2Instruments = Deduction("Tier2Instruments");
            // Deferred tax, encumbered assets, negative reserves and restricted capital are
            // deducted from unlimited Tier 1 above and added back here, so they only count within
            // the Tier 2 limit.
            double tier2BeforeLimit = tier2Instruments + deferredTax + encumbered + negativeReserves + restricted + limitedExcess;
            double tier2Limit = HkRbcFactors.Tier2Limit(_book).Value * S.PcaBeforeTransitional;
            // Example: instruments 200, deferred tax 50 and excess 30 give 280; with a factor of
            // 0.5 and a PCA of 1,000 the limit is 500, so all 280 count.
            double tier2 = Math.Min(tier2BeforeLimit, tier2Limit);

            S.NetAssets = netAssets;
            S.ValuationAdjustment = valuationAdjustment;
            S.Deductions = deductions;
            S.UnlimitedTier1 = unlimited;
            S.LimitedTier1Instruments = limitedInstruments;
            S.LimitedTier1 = limitedTier1;
            S.LimitedTier1Excess = limitedExcess;
            S.Tier2BeforeLimit = tier2BeforeLimit;
            S.Tier2Limit = tier2Limit;
            S.Tier2 = tier2;
            // The capital base adds the uncapped unlimited Tier 1 to the two capped tiers.
            S.CapitalBase = unlimited + limitedTier1 + tier2;

            if (unlimited < 0)
            {
                Issue("Warning", "Capital base", string.Empty,
                    "Unlimited Tier 1 is negative: the MOCE, valuation adjustment and deductions exceed the net assets.");
            }
            // The small tolerance keeps a Tier 2 exactly at its limit from being reported as over
            // it.
            if (tier2BeforeLimit > tier2Limit + 1E-9)
            {
                Issue("Information", "Capital base", string.Empty,
                    $"Tier 2 of {tier2BeforeLimit:N0} is above its limit of {tier2Limit:N0} (50% of the PCA{(S.TransitionalReduction > 0d ? " before the transitional reduction" : string.Empty)}): {tier2BeforeLimit - tier2Limit:N0} is not counted.");
            }

            // Deductions are written as negative amounts, so the lines down to unlimited Tier 1
            // add up to it.
            Line("NetAssets", "Net assets of the shared valuation", "", netAssets,
                "Assets with the reinsurers' share of the best estimates, less the risk-free best estimate (gross), other, derivative and financing liabilities");
            Line("Moce", "Less: margin over current estimate", "UT1", -S.Moce, $"Long-term {S.MoceLongTerm:N0} (r.25), general {S.MoceGeneral:N0} (r.32)");
            Line("ValuationAdjustment", "Less: valuation adjustment", "UT1", -valuationAdjustment,
                _curveValuationAdjustment != 0d
                    ? $"Current estimates on the specified curve, net of the reinsurers' share, {_curveValuationAdjustment:N0} + HKRBC tab ValuationAdjustment {Item("ValuationAdjustment"):N0}"
                    : "HKRBC tab, Items, ValuationAdjustment");
            Line("GoodwillIntangibles", "Less: goodwill and other intangible assets", "UT1", -goodwill, "r.8(3)(a)–(b)");
            Line("DeferredTaxAssets", "Less: net deferred tax assets", "UT1", -deferredTax, "r.8(3)(d); counted in Tier 2 (r.10(1)(c))");
            Line("DefinedBenefitSurplus", "Less: defined benefit pension surplus", "UT1", -pension, "r.8(3)(c)");
            Line("OwnCreditGains", "Less: gains from own credit standing", "UT1", -ownCredit, "r.8(3)(e)");
            Line("SubsidiaryHoldings", "Less: holdings in non-consolidated subsidiaries", "UT1", -subsidiary, "r.8(3)(f)–(g)");
            Line("AffiliateHoldings", "Less: holdings in regulated financial affiliates", "UT1", -affiliate, "r.8(3)(h)");
            Line("OwnTier1Holdings", "Less: own and reciprocal Tier 1 holdings", "UT1", -ownTier1, "r.8(3)(i)–(j)");
            Line("EncumberedAssetsExcess", "Less: encumbered assets in excess", "UT1", -encumbered, "r.8(3)(k); counted in Tier 2 (r.10(1)(d))");
            Line("NegativeReservesExcess", "Less: negative reserves above the PCA", "UT1", -negativeReserves, "r.8(3)(l); counted in Tier 2 (r.10(1)(e))");
            Line("RestrictedCapitalExcess", "Less: restricted capital in excess", "UT1", -restricted, "r.8(3)(m); counted in Tier 2 (r.10(1)(f))");
            Line("NonQualifyingReinsurance", "Less: non-qualifying reinsurance assets", "UT1", -nonQualifying, "r.8(3)(n)");
            // The crypto line appears only on the 2024 basis, and its source names whichever input
            // was used.
            if (!Amended) Line("CryptoAssets", "Less: crypto assets", "UT1", -crypto, _inputs.Item("CryptoAssets") is null ? "r.8(3)(o); the Assets rows of category Crypto asset" : "r.8(3)(o); HKRBC tab, CryptoAssets");
            Line("OtherUt1Adjustments", "Other UT1 adjustments", "UT1", Item("OtherUt1Adjustments"), "HKRBC tab, Items, OtherUt1Adjustments");
            Line("UnlimitedTier1", "Unlimited Tier 1", "UT1", unlimited, "Net assets − MOCE − valuation adjustment − regulatory deductions");
            Line("LimitedTier1", "Limited Tier 1 (eligible)", "LT1", limitedTier1,
                $"Instruments {limitedInstruments:N0}, at most 10% of the PCA{(S.TransitionalReduction > 0d ? " before the transitional reduction" : string.Empty)} ({limitedPermitted:N0})");
            Line("Tier2", "Tier 2 (eligible)", "Tier 2", tier2,
                $"Instruments {tier2Instruments:N0} + deferred tax assets {deferredTax:N0} + encumbered assets {encumbered:N0} + negative reserves {negativeReserves:N0} + restricted capital {restricted:N0} + LT1 excess {limitedExcess:N0}, at most 50% of the PCA{(S.TransitionalReduction > 0d ? " before the transitional reduction" : string.Empty)} ({tier2Limit:N0})");
            Line("CapitalBase", "Capital base", "", S.CapitalBase, "UT1 + LT1 + Tier 2 (r.7)");
        }
    }
}
