using System.Text.RegularExpressions;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Australia;
using MimeNo.Models;

namespace MimeNo.Engine.HongKong;

/// <summary>
/// The Risk-based Capital Standard for insurers (RBC(I)), Hong Kong, an
/// engine beside the other regimes. It consumes the shared CanadaFactorBook
/// for the shared item groups (equity and spread schemes, the look-through
/// fund charge, derivatives, securities financing) and adds the Hong Kong
/// tables: credit spread, the infrastructure charge, default and the other
/// risk charges.
/// </summary>
internal sealed partial class HkRbcCalculation
{
    private double _cca;

    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly HkRbcInputs _inputs;
    private readonly CanadaFactorBook _book;

    private readonly Dictionary<string, HkRbcAssetLineInput> _assetLines;
    private readonly Dictionary<string, HkRbcLiabilityLineInput> _liabilityLines;
    private readonly Dictionary<string, HkRbcTradeLineInput> _tradeLines;
    private bool _massLapse;
    private bool _category4Recovery;
    private double _curveValuationAdjustment;

    /// <summary>What a holding keeps after the policy holders' share is
    /// passed through and, with loss absorbing capacity, the future
    /// discretionary benefits absorb their share of the rest. With both
    /// shares zero the holding keeps its full change.</summary>
    private static double Keep(HkRbcAssetChargeResult a, bool withLac) =>
        (1 - a.PolicyholderShare) * (withLac ? 1 - a.FdbAbsorption : 1);

    /// <summary>Appends a coverage note, kept on one line with single spaces.</summary>
    private static void Note(HkRbcAssetChargeResult row, string text) =>
        row.CoverageNote = (row.CoverageNote + " " + text).Trim();

    private void CalculateAssets()
    {
        double? countercyclical = _inputs.Item("CountercyclicalAdjustment");
        _cca = HkRbcFactors.CountercyclicalAdjustment(_book, countercyclical ?? 0, _basis);
        // The note compares the entered adjustment with the value the factors returned, so an
        // adjustment that was limited says so with both numbers.
        _ccaSource = !countercyclical.HasValue
            ? "no countercyclical adjustment (CountercyclicalAdjustment blank)"
            : Math.Abs(countercyclical.Value - _cca) > 1e-12
                ? $"CountercyclicalAdjustment {countercyclical.Value:P1} limited to {_cca:P1}"
                : $"CountercyclicalAdjustment {_cca:P1}";
        var byId = CanadaCommon.ById(_run.Assets, x => x.Id);
        LinkedHoldingShares holdings = LinkedHoldingShares.Of(_run);
        foreach (AssetResult result in _shared.Assets)
        {
            if (!byId.TryGetValue(result.Id, out AssetInput asset)) continue;
            _assetLines.TryGetValue(asset.Id, out HkRbcAssetLineInput line);
            HkRbcAssetProfile profile = HkRbcClassifier.Classify(_run, asset, result, line);
            // The portions of the row passed to policy holders and absorbed
            // through the participation: an explicit fraction of each, or,
            // left blank, the fraction of the linked liability's units and
            // participation the holding aggregates.
            double? sharePortion = line?.PolicyholderShare is null
                ? holdings.Units(asset.Id) : null;
            double? absorbPortion = line?.FdbAbsorption is null
                ? holdings.Bonus(asset.Id) : null;
            var row = new HkRbcAssetChargeResult
            {
                AssetId = asset.Id, AssetName = asset.Name,
                AssetClass = asset.AssetClass, Currency = asset.Currency,
                Part = PartName(line?.Fund),
                Category = profile.Category,
                CategorySource = profile.CategorySource,
                RatingBand = profile.Band,
                RatingSource = profile.BandSource,
                BalanceSheetValue = result.BaseValue,
                Exposure = Math.Max(0, result.BaseValue),
                Duration = profile.Duration,
                DurationSource = profile.DurationSource,
                RemainingTermYears = profile.TermYears,
                PolicyholderShare = Math.Clamp(line?.PolicyholderShare is double explicitShare && double.IsFinite(explicitShare)
                    ? explicitShare : sharePortion ?? 0.0, 0, 1),
                FdbAbsorption = Math.Clamp(line?.FdbAbsorption is double explicitAbsorption && double.IsFinite(explicitAbsorption)
                    ? explicitAbsorption : absorbPortion ?? 0.0, 0, 1),
                GreenBond = line?.GreenBond ?? false,
                Infrastructure = HkRbcItemCatalog.NormalizeInfrastructure(line?.Infrastructure),
                InterestRateSensitive = CanadaInterestRevaluation.AssetIsInterestSensitive(asset)
            };
            Part(row.Part);
            Stress(row, result, asset);
            if (result.BaseValue < 0) Note(row, "Negative balance: no one-way stress.");
            if (row.PolicyholderShare > 0)
            {
                Note(row, $"{row.PolicyholderShare:P0} of the gains and losses pass to policy holders" +
                    $"{(sharePortion is null ? " (HKRBC_PolicyholderShare" : $" (the units of {holdings.Block(asset.Id)} it backs, LinkedLiabilityId")}).");
            }
            if (row.FdbAbsorption > 0)
            {
                Note(row, $"{row.FdbAbsorption:P0} of the rest is absorbed by future discretionary benefits" +
                    $"{(absorbPortion is null ? " (HKRBC_FdbAbsorption" : $" (the participation of {holdings.Block(asset.Id)}, whose asset share it is, LinkedLiabilityId")}; loss absorbing capacity, r.43).");
            }
            _out.Assets.Add(row);
        }
    }

    /// <summary>Returns the part of a fund holding that takes the equity
    /// stress, that stress and a note: with look-through data, type 1 equity
    /// at the developed and type 2 at the emerging market listed equity
    /// stress; without look-through the whole value at the fund stress; with
    /// no look-through data, the portion its mandate allocates to equity at
    /// the other equity stress.</summary>
    private (double Share, double Factor, string Note) FundEquity(string category, AssetResult result)
    {
        List<FundLookThroughExposure> exposures = result.LookThroughExposures ?? [];
        double value = FundLookThroughValuation.GrossAssets(exposures);
        double equity1 = exposures.Sum(e => Math.Abs(e.EquityType1Exposure));
        double equity2 = exposures.Sum(e => Math.Abs(e.EquityType2Exposure));
        // A fund without look-through ignores any exposures and takes its whole value at the fund
        // stress, so this check comes before the look-through branch.
        if (category == "Fund — without look-through")
            return (1, HkRbcFactors.EquityFactor(_book, category)!.Value + _cca,
                "Fund without look-through: the whole value at the 50% equity stress" +
                (Math.Abs(_cca) > 1e-12 ? $" {_cca:+0.0%;−0.0%} countercyclical adjustment" : string.Empty) +
                " (r.39, r.49(2)(a)).");
        if (value > 0 && equity1 + equity2 > 0)
        {
            double developedStress = HkRbcFactors.EquityFactor(_book, "Listed equity — developed market")!.Value + _cca;
            double emergingStress = HkRbcFactors.EquityFactor(_book, "Listed equity — emerging market")!.Value + _cca;
            double share = FundLookThroughValuation.ShareOfValue(exposures, equity1 + equity2);
            // The fund factor is the exposure-weighted blend of the two stresses: 30 of type 1 at
            // 39% and 10 of type 2 at 49% give (11.7 + 4.9) / 40 = 41.5%. The guard above keeps
            // the divisor positive.
            double factor = (equity1 * developedStress + equity2 * emergingStress) / (equity1 + equity2);
            return (share, factor,
                $"Look-through: {share:P0} equity at {factor:P1} (type 1 as developed, type 2 as emerging market listed equity).");
        }
        // Look-through data that holds no equity yields no equity charge; a fixed income fund gets
        // no note since that is expected.
        if (value > 0)
            return (0, 0, category == "Fund — fixed income" ? string.Empty : "Look-through holds no equity.");
        // No look-through data: the other equity stress to the equity part.
        double fraction = category switch { "Fund — equity" => 1, "Fund — mixed" => 0.5, _ => 0 };
        return (fraction, fraction > 0
            ? HkRbcFactors.EquityFactor(_book, "Other equity (unlisted, private equity)")!.Value + _cca
            : 0, fraction > 0 ? $"No look-through data: {fraction:P0} equity at the other equity stress (mandate-based)." : string.Empty);
    }

    private void Stress(HkRbcAssetChargeResult row, AssetResult result, AssetInput asset)
    {
        string category = row.Category;
        double exposure = row.Exposure;
        double share = 0;

        // Equity and property or REIT: the equity stress for the type of
        // equity (listed infrastructure as developed market listed equity,
        // unlisted infrastructure as other equity) or the property stress;
        // the countercyclical adjustment where it applies. An eligible
        // infrastructure holding takes its Table 5A reduction on the amended
        // basis.
        if (HkRbcItemCatalog.IsEquity(category))
        {
            double factor;
            string equityNote;
            if (HkRbcItemCatalog.IsFund(category))
            {
                (share, factor, equityNote) = FundEquity(category, result);
                row.EquityType = category == "Fund — without look-through"
                    ? "Fund without look-through" : share <= 0 ? string.Empty
                    : (result.LookThroughExposures?.Count ?? 0) > 0 ? "Fund look-through" : "Fund mandate";
            }
            else
            {
                share = 1;
                // Listed infrastructure counts as listed for the reduction table, and the mapping
                // below charges it at the developed market stress.
                bool listed = category is "Listed equity — developed market" or "Listed equity — emerging market"
                    or "Infrastructure equity — listed";
                string type = category switch
                {
                    "Infrastructure equity — listed" => "Listed equity — developed market",
                    "Infrastructure equity — unlisted" => "Other equity (unlisted, private equity)",
                    _ => category
                };
                bool useCountercyclical = HkRbcFactors.CountercyclicalApplies(type);
                factor = HkRbcFactors.EquityFactor(_book, type)!.Value + (useCountercyclical ? _cca : 0);
                row.EquityType = type;
                equityNote = useCountercyclical && Math.Abs(_cca) > 1e-12
                    ? $"{_cca:+0.0%;−0.0%} countercyclical adjustment (r.49(2)(a))." : string.Empty;
                if (row.Infrastructure.Length > 0)
                {
                    // The Table 5A reduction multiplies the already adjusted equity factor, so the
                    // countercyclical adjustment is reduced with it.
                    if (Amended)
                    {
                        double parameter = _inputs.Item("InfrastructureParameterEquity") ?? 0.0;
                        double reduction = HkRbcFactors.InfrastructureEquityFactor(
                            _book, row.Infrastructure, listed,
                            parameter);
                        row.EquityReductionFactor = reduction;
                        row.EligibleInfrastructureEquity = true;
                        factor *= reduction;
                        equityNote = $"{equityNote} Eligible infrastructure, {row.Infrastructure}: × {reduction:0.000} (Table 5A).".Trim();
                    }
                    else equityNote = $"{equityNote} Eligible infrastructure: the Table 5A reduction applies from 31 December 2026 (rules basis 2026).".Trim();
                }
            }
            row.EquityShare = share;
            row.EquityFactor = factor;
            row.EquityLoss = exposure * share * factor;
            if (equityNote.Length > 0) Note(row, equityNote);
        }
        if (category == "Property or REIT")
        {
            row.PropertyFactor = HkRbcFactors.PropertyFactor(_book)!.Value;
            row.PropertyLoss = exposure * row.PropertyFactor.Value;
        }

        // Credit spread, r.48: the spread shock on holdings that carry credit
        // risk, over the part of a holding outside its equity share. A
        // government or central bank bond of rating band 1 or 2, or of the
        // government of its own specified currency, and a Sch. 10
        // multilateral development bank or supranational bond of band 1 or 2
        // are exempt. A green bond and an eligible infrastructure holding
        // take their reductions. The shock is by the remaining term to
        // maturity (duration where the term is unknown); the loss is by the
        // spread duration and convexity.
        if (HkRbcItemCatalog.IsSpreadInstrument(category) && share < 1)
        {
            string exemption = SpreadExemption(row, asset);
            row.SpreadExemption = exemption;
            if (exemption.Length > 0)
            {
                Note(row, "Credit spread: exempt (" + exemption + ").");
            }
            else
            {
                // The shock bucket uses the remaining term first and falls back to duration; with
                // neither, the first bucket is chosen but the loss is zero because the duration
                // used below is zero.
                double? shockYears = row.RemainingTermYears ?? row.Duration;
                int bucket = HkRbcFactors.TermBucket(shockYears ?? 0);
                row.TermBucket = HkRbcFactors.TermBuckets[bucket];
                row.SpreadShock = HkRbcFactors
                    .CreditSpreadShock(_book, row.RatingBand, bucket)!.Value;
                double reduction = 1.0;
                if (row.GreenBond) reduction *= HkRbcFactors.GreenBondFactor(_book)!.Value;
                if (row.Infrastructure.Length > 0)
                {
                    if (Amended)
                        reduction *= HkRbcFactors.InfrastructureSpreadFactor(
                            _book, row.Infrastructure,
                            _inputs.Item("InfrastructureParameterCreditSpread") ?? 0.0);
                    else
                        Note(row, "Eligible infrastructure: the Table 4A reduction applies from 31 December 2026 (rules basis 2026).");
                }
                row.SpreadReductionFactor = reduction;
                double shock = row.SpreadShock.Value * reduction;
                double duration = row.Duration ?? 0;
                // A missing, non-finite or negative convexity is taken as zero, so the
                // second-order term can only reduce the loss.
                double convexity = double.IsFinite(result.Convexity) && result.Convexity > 0 ? result.Convexity : 0;
                // Only the part outside the equity share takes the spread shock, so a mixed fund's
                // equity portion is not charged twice; a plain bond has share 0 and a full base.
                double spreadBase = exposure * (1 - share);
                row.CreditSpreadMethod = "Duration";
                // The loss is exposure × (duration × shock − ½ × convexity × shock²), clamped to
                // 0..1 of the spread base: e.g. duration 6, shock 1.5%, convexity 50 gives 0.09 −
                // 0.005625 = 0.084375, so 8.4% of the base. The clamp keeps a high convexity from
                // turning the loss into a gain and a long duration from losing more than the
                // holding.
                row.CreditSpreadLoss = spreadBase * Math.Clamp(duration * shock - 0.5 * convexity * shock * shock, 0, 1);
                if (!shockYears.HasValue) Note(row, "No maturity or duration: the 0–5 year shock and no loss (enter HKRBC_Duration).");
                if (row.RatingBand == "Unrated" && HkRbcItemCatalog.IsFund(category))
                    Note(row, "An unrated fund takes the unrated shocks: enter HKRBC_RatingBand for the fund's average credit quality.");
            }
        }

        // Counterparty default, r.81: the Table 19 factor by the rating band,
        // the past-due factor for what is past due over one year (r.81(7)),
        // and a share of the factor for a short deposit (r.81(6)).
        if (HkRbcItemCatalog.IsDefaultExposure(category))
        {
            bool pastDue = category == "Loan, receivable or premium past due over one year";
            double factor = pastDue
                ? HkRbcFactors.PastDueFactor(_book)!.Value
                : HkRbcFactors.DefaultFactor(_book, row.RatingBand)!.Value;
            string note = pastDue
                ? $"Counterparty default: {factor:P0}, past due for more than one year (r.81(7))"
                : $"Counterparty default: {factor:P1} for {HkRbcItemCatalog.BandDisplay(row.RatingBand)} (r.81(3) Table 19)";
            if (category == "Bank deposit or cash at bank")
            {
                // A deposit withdrawable on demand or maturing within three
                // months takes a share of the factor.
                double? depositMaturity = row.RemainingTermYears;
                // A deposit with no maturity date counts as on demand; the small tolerance keeps
                // exactly three months, held as 0.25 years, inside the short deposit rule.
                if (!depositMaturity.HasValue || depositMaturity.Value <= 0.25 + 1e-9)
                {
                    double depositShare = HkRbcFactors.ShortDepositShare(_book)!.Value;
                    factor *= depositShare;
                    note += $" × {depositShare:P0}: a deposit {(depositMaturity is null ? "with no maturity date (on demand), withdrawable" : "maturing")} within 3 months (r.81(6))";
                }
            }
            if (category == "Other asset (counterparty default risk)")
                note += "; an asset no other module addresses (r.81(2)(g))";
            row.DefaultFactor = factor;
            row.DefaultLoss = exposure * factor;
            Note(row, note + ".");
        }

        // Crypto assets: on the amended basis the 100% downward stress
        // (r.85A) as an other risk loss; otherwise deducted from Unlimited
        // Tier 1 less the policyholders' share.
        if (category == "Crypto asset")
        {
            if (Amended)
            {
                row.OtherRiskLoss = exposure * HkRbcFactors.CryptoStress(_book)!.Value;
                Note(row, "Crypto asset: 100% downward stress (r.85A), summed with the counterparty default exposures in the counterparty default and other risk module (model assumption).");
            }
            else
            {
                // Before the amendment a crypto asset is deducted from capital net of the
                // policyholders' share and takes no loss in any stress.
                row.CapitalDeduction = exposure * (1 - row.PolicyholderShare);
                Note(row, row.PolicyholderShare > 0 ? $"Crypto asset: deducted from Unlimited Tier 1 (r.8(3)(o)) less the {row.PolicyholderShare:P0} policyholders' share; no stress." : "Crypto asset: deducted from Unlimited Tier 1 (r.8(3)(o)); no stress.");
            }
        }

        // Cash in hand generates no counterparty default charge (not a
        // financial institution).
        if (category == "Cash in hand (notes and coins)") Note(row, "Cash in notes and coins: no counterparty default charge.");

        // A holding deducted from capital takes no stress.
        if (category == "Deducted from capital (no stress)") Note(row, "Deducted from the capital base or outside the PCA: no stress (enter the deduction in the HKRBC capital items).");

        // An asset in the residual default category: the note tells the
        // insurer what to set.
        if (category == "Other asset (counterparty default risk)")
            Note(row, "Set HKRBC_Category if it carries market risk (a deferred tax or right-of-use asset is not in r.81(2)(g): use the deducted category).");
    }

    /// <summary>The exemption from the credit spread charge (r.48(3)(a)(i)),
    /// or the blank when none applies: a government or central bank bond of
    /// rating band 1 or 2; an own currency government bond in a specified
    /// currency; and a Schedule 10 multilateral development bank or
    /// supranational bond of band 1 or 2, treated as a sovereign.</summary>
    private static string SpreadExemption(HkRbcAssetChargeResult row, AssetInput asset)
    {
        if (row.Category == "Multilateral development bank or supranational bond (Sch. 10)")
        {
            return row.RatingBand is "1" or "2"
                ? "multilateral development bank or supranational in Sch. 10, treated as a sovereign in " +
                  HkRbcItemCatalog.BandDisplay(row.RatingBand).ToLowerInvariant() + " (r.48(3)(a)(i), (b))"
                : string.Empty;
        }
        if (row.Category != "Government or central bank bond") return string.Empty;
        if (row.RatingBand is "1" or "2")
            return "sovereign in " + HkRbcItemCatalog.BandDisplay(row.RatingBand).ToLowerInvariant();
        string currency = HkRbcItemCatalog.NormalizeCurrency(row.Currency);
        return HkRbcItemCatalog.IsSpecifiedCurrency(currency) && OwnCurrencyGovernment(currency, asset)
            ? "government bond of the government whose own currency is " + currency + ", a specified currency"
            : string.Empty;
    }

    /// <summary>True when the bond was issued by the government of the named
    /// own-currency jurisdiction: from the asset class of US Treasury and
    /// gilt bonds, and otherwise from a whole word match of a government's
    /// name in the holding's name, issuer or issuer group.</summary>
    private static bool OwnCurrencyGovernment(string currency, AssetInput asset)
    {
        string cls = (asset.AssetClass ?? string.Empty).Trim().ToLowerInvariant();
        // Whole groups are tested here: `is "a" or "b"` binds to cls, so these lines read as
        // currency and either asset class.
        if (currency == "USD" && cls is "us treasury" or "us tips") return true;
        if (currency == "GBP" && cls is "nominal gilt" or "inflation-linked gilt") return true;
        if (!GovernmentNames.TryGetValue(currency, out string[] names)) return false;
        string haystack = $" {asset.Name} {asset.Issuer} {asset.IssuerGroup} ".ToLowerInvariant();
        // The lookarounds demand a whole-word match, so a name inside a longer word does not
        // count; the padded haystack lets a name at either end still match.
        return names.Any(n => Regex.IsMatch(haystack,
            @"(?<![a-z0-9])" + Regex.Escape(n) + @"(?![a-z0-9])",
            RegexOptions.CultureInvariant));
    }

    /// <summary>Re-prices the credit spread charge by revaluation: the loss
    /// is the fall from the base value to the value with the shock added to
    /// the holding's spread. Funds, equity holdings and holdings the pricer
    /// does not model keep the duration charge; the setting "Duration" keeps
    /// it for all.</summary>
    private void RevalueCreditSpreads()
    {
        string method = HkRbcItemCatalog.NormalizeCreditSpreadMethod(_inputs.Settings.CreditSpreadMethod);
        // A blank or unrecognised setting defaults to revaluation; only an explicit "Duration"
        // skips repricing.
        if (method.Length == 0) method = "Revaluation";
        var eligible = _out.Assets.Where(x => x.SpreadShock != null && x.Exposure > 0).ToList();
        if (method == "Duration")
        {
            S.CreditSpreadMethod = $"Duration: spread duration and convexity on {eligible.Count} holding(s) (HKRBC tab setting CreditSpreadMethod)";
            return;
        }
        var byId = CanadaCommon.ById(_run.Assets, x => x.Id);
        var shocks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in eligible)
        {
            // Holdings with any equity share and all funds keep the duration charge, because the
            // spread base for them is only part of the value.
            if (row.EquityShare > 0 || HkRbcItemCatalog.IsFund(row.Category)) continue;
            if (!byId.TryGetValue(row.AssetId, out AssetInput asset) || !LagicSpreadRevaluation.CanRevalue(asset)) continue;
            double shockRate = row.SpreadShock!.Value * row.SpreadReductionFactor;
            // Written as !(x <= 0) so that a NaN shock is still kept rather than dropped, while
            // zero and negative shocks are left out.
            if (!(shockRate <= 0)) shocks[row.AssetId] = shockRate;
        }
        var notes = new List<string>();
        Dictionary<string, LagicSpreadValue> values;
        // A regime calculation failure leaves every holding on its duration charge and reports the
        // message instead of stopping the run; other exceptions still propagate.
        try { values = LagicSpreadRevaluation.Revalue(_run, _shared, shocks, notes); }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        { values = new(StringComparer.OrdinalIgnoreCase); notes.Add(ex.Message); }
        // Rows without a repriced value keep the duration loss already set in Stress, so this
        // count is the number actually switched to revaluation.
        int done = 0;
        foreach (HkRbcAssetChargeResult row in eligible)
        {
            if (values.TryGetValue(row.AssetId, out LagicSpreadValue value) && Math.Abs(value.Base) > 1e-9)
            {
                // The stressed-to-base ratio is clamped to 0..1 so the repriced loss never exceeds
                // the exposure and never becomes a gain; a base near zero is skipped above to
                // avoid dividing by it.
                double ratio = Math.Clamp(value.Stressed / value.Base, 0, 1);
                row.SpreadBaseValue = value.Base;
                row.SpreadStressedValue = value.Stressed;
                row.CreditSpreadMethod = "Revaluation";
                row.CreditSpreadLoss = row.Exposure * (1 - ratio);
                done++;
            }
            else Note(row, HkRbcItemCatalog.IsFund(row.Category)
                ? "Credit spread: a fund, by its duration (not repriced)."
                : "Credit spread: not repriced, by its duration.");
        }
        foreach (string message in notes.Distinct())
            Issue("Information", "Market risk", string.Empty, "Credit spread risk by duration instead of revaluation: " + message);
        S.CreditSpreadMethod = $"Revaluation: {done} holding(s) repriced with the shock added to the spread; {eligible.Count - done} by duration (funds and holdings the pricer does not model)";
    }

    private void CalculateDerivatives()
    {
        var byId = CanadaCommon.ById(_run.Derivatives, x => x.Id);
        // The equity stress applied to a derivative's equity delta: the
        // developed market listed equity stress with the countercyclical
        // adjustment.
        double equityStress = HkRbcFactors.EquityFactor(_book, "Listed equity — developed market")!.Value +
            _cca;
        foreach (DerivativeResult result in _shared.Derivatives)
        {
            if (!byId.TryGetValue(result.Id, out DerivativeInput derivative)) continue;
            _tradeLines.TryGetValue(derivative.Id, out HkRbcTradeLineInput line);
            var (band, bandSource) = HkRbcClassifier.TradeBand(line, derivative.IcsCredit?.RatingCategory, null);
            // The add-on by the residual maturity and the contract category;
            // an exchange-traded or centrally cleared contract takes no
            // counterparty default charge.
            double maturity = CanadaCommon.ExposureMaturityYears(_run, derivative);
            string category = CanadaCommon.AddOnCategory(derivative);
            string exemption = CanadaCommon.AddOnExemption(derivative);
            var row = new HkRbcDerivativeChargeResult
            {
                DerivativeId = derivative.Id, Name = derivative.Name,
                DerivativeType = derivative.DerivativeType,
                Counterparty = derivative.Counterparty,
                Part = PartName(line?.Fund),
                RatingBand = band, RatingSource = bandSource,
                MarketValue = result.BaseValue,
                Notional = CanadaCommon.Notional(_run, derivative)
            };
            Part(row.Part);
            // An explicit line collateral overrides the credit data; otherwise only eligible
            // collateral counts, after a haircut clamped to 0..1, and it is never negative.
            row.Collateral = line?.Collateral is double lineCollateral && double.IsFinite(lineCollateral)
                ? Math.Max(0, lineCollateral)
                : (derivative.IcsCredit?.CollateralEligible ?? false) && derivative.IcsCredit.CollateralValueBase is double collateralValue
                    ? Math.Max(0, collateralValue * (1 - Math.Clamp(derivative.IcsCredit.CollateralHaircut ?? 0, 0, 1)))
                    : 0;
            if (CanadaCommon.CentrallyCleared(derivative))
            {
                row.AddOnFactor = 0;
                row.DefaultFactor = 0;
                row.Note = "Exchange-traded or centrally cleared: no counterparty default charge.";
            }
            else
            {
                // An exemption message removes the add-on but the replacement cost is still
                // charged at the band's default factor.
                row.AddOnFactor = exemption == null ? HkRbcFactors.DerivativeAddOn(_book, category, maturity)!.Value : 0;
                row.DefaultFactor = HkRbcFactors.DefaultFactor(_book, band)!.Value;
                row.Note = exemption == null
                    ? $"Replacement cost {Math.Max(0, result.BaseValue):N0} + notional {row.Notional:N0} × {row.AddOnFactor:P2} ({category}, {maturity:0.#} years), less collateral."
                    : $"Replacement cost {Math.Max(0, result.BaseValue):N0}, less collateral. {exemption}";
            }
            // Exposure is replacement cost plus notional × add-on less collateral, floored at
            // zero: 100 + 10,000 × 0.5% − 120 = 30. A negative market value adds no replacement
            // cost.
            row.Exposure = Math.Max(0, Math.Max(0, result.BaseValue) + row.Notional *
                (row.AddOnFactor ?? 0) - row.Collateral);
            row.DefaultCharge = row.Exposure * (row.DefaultFactor ?? 0);
            if (CanadaCommon.IsEquityDerivative(derivative))
            {
                row.EquityDelta = result.UnderlyingDeltaExposureBase;
                // A negative delta gives a negative equity loss, so a short position offsets long
                // equity risk elsewhere.
                row.EquityLoss = row.EquityDelta * equityStress;
                row.Note = $"{row.Note} Equity delta {row.EquityDelta:N0} × the developed market listed equity stress {equityStress:P1}{(row.EquityDelta < 0 ? ": a short position offsets the equity risk." : ".")}".Trim();
            }
            _out.Derivatives.Add(row);
        }
    }

    private void CalculateFinancing()
    {
        var byId = CanadaCommon.ById(_run.SecuritiesFinancingTransactions, x => x.Id);
        foreach (SecuritiesFinancingTransactionResult result in _shared.SecuritiesFinancingTransactions)
        {
            if (!byId.TryGetValue(result.Id, out SecuritiesFinancingTransactionInput transaction)) continue;
            _tradeLines.TryGetValue(transaction.Id, out HkRbcTradeLineInput line);
            var (band, bandSource) = HkRbcClassifier.TradeBand(line, transaction.IcsCredit?.RatingCategory, transaction.CounterpartyCqs);
            double gross = Math.Max(0, result.GrossCounterpartyExposure);
            var (collateral, net) = SecuritiesFinancingTransactionEngine
                .RegimeExposure(result, line?.Collateral);
            var row = new HkRbcSftChargeResult
            {
                TransactionId = transaction.Id, Name = transaction.Name,
                TransactionType = transaction.TransactionType,
                Counterparty = transaction.Counterparty, Part = PartName(line?.Fund),
                RatingBand = band, RatingSource = bandSource,
                AssetValue = result.AssetValue, LiabilityValue = result.LiabilityValue,
                GrossExposure = gross,
                Collateral = collateral,
                NetExposure = net,
                DefaultFactor = HkRbcFactors.DefaultFactor(_book, band)!.Value,
                Note = SecuritiesFinancingTransactionEngine.RegimeExposureNote(
                    result, line?.Collateral) + " Eligible collateral (r.83); charged at the factor of the counterparty band."
            };
            Part(row.Part);
            // The charge is on the net exposure after collateral, using the counterparty band's
            // default factor.
            row.DefaultCharge = row.NetExposure * row.DefaultFactor;
            _out.SecuritiesFinancingTransactions.Add(row);
        }
    }
}
