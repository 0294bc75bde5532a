using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.SouthAfrica;

// Calculates the assets, derivatives, participations and other charges of the
// SAM, with the factors of FSI 4.1.
//
// An exposure is reported at its SAM balance-sheet value: its unhaircut market
// value, taken from the shared package of the Canada model and held in local
// currency (so the stresses are computed in the currency of quotation). The
// look-through uses the funds' own exposures (FundLookThroughExposure).
//
// Each type 1 default risk applies to a balance sheet value net of the collateral
// pledged (FSI 4.1 9.22); where stated the charges are shown net of the share of each
// exposure held by policyholders on products with investment risk (FSI 4.1 10.3).
internal sealed partial class SamCalculation
{
    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly SamInputs _inputs;
    private readonly CanadaFactorBook _book;
    private readonly Dictionary<string, SamAssetLineInput> _assetLines;
    private readonly Dictionary<string, SamLiabilityLineInput> _liabilityLines;
    private readonly Dictionary<string, SamOtherLiabilityLineInput> _otherLines;
    private readonly Dictionary<string, SamTradeLineInput> _tradeLines;
    private bool _reinsuranceRows;
    private double _curveValuationAdjustment;
    private double _saGlobal;
    private double _saSa;
    private double _saInfrastructure;
    private double _opFormula;

    private void ResolveSymmetricAdjustments()
    {
        // The cap is read unconditionally and the factor book must supply it; a missing value
        // throws here.
        var cap = SamFactors.SymmetricCap(_book)!.Value;
        var parts = new List<string>();
        _saGlobal = Symmetric("SymmetricAdjustmentGlobal", "MsciWorldCurrent", "MsciWorldAverage",
            () => SamFactors.SymmetricBGlobal(_book), "Global");
        _saSa = Symmetric("SymmetricAdjustmentSa", "JseAllShareCurrent", "JseAllShareAverage",
            () => SamFactors.SymmetricBSa(_book), "SA and Other");
        // Infrastructure takes a fixed proportion of the SA adjustment rather than its own index.
        _saInfrastructure = SamFactors.InfrastructureShare(_book)!.Value * _saSa;
        S.SymmetricAdjustmentGlobal = _saGlobal;
        S.SymmetricAdjustmentSa = _saSa;
        S.SymmetricAdjustmentInfrastructure = _saInfrastructure;
        S.SymmetricAdjustmentSource = $"Symmetric adjustment: {string.Join("; ", parts)}; infrastructure {_saInfrastructure:+0.0%;−0.0%;0.0%} (77% of SA)";

        // One index (FSI 4.1 6.12): the SAM tab figure when it is given, else weight × ((CI − AI) ÷ AI − b)
        // from the index levels, else zero; always within ± the cap. For example CI 110, AI 100 and b 8%
        // give 50% × (10% − 8%) = +1%.
        double Symmetric(string item, string currentItem, string averageItem, Func<CanadaFactor> b, string label)
        {
            double value;
            if (_inputs.Item(item) is { } entered)
            {
                value = Math.Clamp(entered, -cap, cap);
                parts.Add($"{label} {value:+0.0%;−0.0%;0.0%} (SAM tab, {item})");
            }
            else if (_inputs.Item(currentItem) is { } current && _inputs.Item(averageItem) is { } average && average > 0)
            {
                value = Math.Clamp(SamFactors.SymmetricWeight(_book).Value * ((current - average) / average - b().Value), -cap, cap);
                parts.Add($"{label} {value:+0.0%;−0.0%;0.0%} from {currentItem} {current:N2} and {averageItem} {average:N2}");
            }
            else
            {
                value = 0;
                parts.Add($"{label} 0 (no {currentItem} and {averageItem})");
            }
            return value;
        }
    }

    /// <summary>
    /// The shock an equity holding takes: SCR_Shock_EQ_*, with its symmetric adjuster
    /// (FSI 4.1 6.11).
    /// </summary>
    private double EquityShockOf(string category) =>
        SamFactors.EquityShock(_book, category)!.Value
        + (category == "Global" ? _saGlobal : category == "Infrastructure" ? _saInfrastructure : _saSa);

    /// <summary>
    /// The equity category a currency is traded in: the SA market in ZAR, the Global
    /// market in the other major currencies (FSI 4.1 6.11(a)/(b)), Other elsewhere.
    /// An exposure at a market without its own category takes the Other shock, the more
    /// onerous of the two.
    /// </summary>
    private static string EquityCategoryOfCurrency(string? currency)
    {
        // A null or blank currency becomes an empty code, which falls to Other.
        var c = (currency ?? string.Empty).Trim().ToUpperInvariant();
        return c == "ZAR" ? "SA"
            : SamItemCatalog.OecdEeaCurrencies.Contains(c) ? "Global"
            : "Other";
    }

    private void CalculateAssets()
    {
        // The adjustments must be resolved before any asset is stressed, since every equity shock
        // adds them.
        ResolveSymmetricAdjustments();
        var assetById = CanadaCommon.ById(_run.Assets, x => x.Id);
        var linkedHoldings = LinkedHoldingShares.Of(_run);
        foreach (var result in _shared.Assets)
        {
            // Results with no matching asset in the run are skipped silently.
            if (!assetById.TryGetValue(result.Id, out var asset)) continue;
            _assetLines.TryGetValue(asset.Id, out var line);
            var profile = SamClassifier.Classify(_run, asset, result, line);
            // The share of the year's risk of each exposure borne by policyholders of
            // products with investment risk (FSI 4.1 10.3): SAM_PolicyholderShare, or
            // where none was entered, the units of the investment-linked contracts the
            // exposure backs on the shared ledger (LinkedLiabilityId). A line that
            // underlies no product keeps whole.
            var linkedShare = line?.PolicyholderShare is null ? linkedHoldings.Units(asset.Id) : null;
            // An entered share wins when finite and is clamped to 0–1; otherwise the linked units
            // apply, and a line that backs no product takes 0.
            var policyholderShare = line?.PolicyholderShare is { } entered && double.IsFinite(entered)
                ? Math.Clamp(entered, 0, 1)
                : linkedShare ?? 0;
            var row = new SamAssetChargeResult
            {
                AssetId = asset.Id,
                AssetName = asset.Name,
                AssetClass = asset.AssetClass,
                Currency = asset.Currency,
                Category = profile.Category,
                CategorySource = profile.CategorySource,
                Step = profile.Step,
                StepSource = profile.StepSource,
                Counterparty = profile.Counterparty,
                BalanceSheetValue = result.BaseValue,
                PolicyholderShare = policyholderShare,
                Exposure = Math.Max(0, result.BaseValue) * (1 - policyholderShare),
                Duration = profile.Duration,
                DurationSource = profile.DurationSource,
                InflationLinked = profile.InflationLinked,
                InterestRateSensitive = CanadaInterestRevaluation.AssetIsInterestSensitive(asset),
            };
            Stress(row, result, line);
            if (result.BaseValue < 0) Note(row, "Negative balance: no one-way stress.");
            if (policyholderShare > 0)
                Note(row, $"{policyholderShare:P0} of the investment risk borne by policyholders " +
                    $"({(linkedShare is null ? "SAM_PolicyholderShare" : $"the units of {linkedHoldings.Block(asset.Id)} it backs, LinkedLiabilityId")}): " +
                    "left out of the market risk charges and concentration (FSI 4.1 10.3).");
            _out.Assets.Add(row);
        }
    }

    private void Stress(SamAssetChargeResult row, AssetResult result, SamAssetLineInput? line)
    {
        var cat = row.Category;
        var amount = row.Exposure;
        // The branches are exclusive and tested in order; a category matching none takes no charge
        // and no note.
        if (SamItemCatalog.IsEquity(cat))
        {
            row.EquityCategory = SamItemCatalog.EquityCategoryOf(cat);
            row.EquityShock = EquityShockOf(row.EquityCategory);
            row.EquityLoss = amount * row.EquityShock.Value;
            Note(row, $"Equity, {row.EquityCategory}: {row.EquityShock:P1} (FSI 4.1 6.11, with the symmetric adjustment).");
        }
        else if (cat == "Collective investment scheme")
        {
            CisLookThrough(row, result);
        }
        else if (cat == "Insurance participation")
        {
            // An insurance-related participation is classified as an equity investment
            // but is left out of the equity charge: its equity charge SCR_Part is part of
            // the SCR (FSI 4 Attachment 3). The equity category follows from its currency.
            var category = EquityCategoryOfCurrency(row.Currency);
            row.EquityCategory = category;
            row.ParticipationShock = EquityShockOf(category);
            row.ParticipationLoss = amount * row.ParticipationShock.Value;
            Note(row, $"Insurance-related participation: out of the equity risk; the {category} equity shock {row.ParticipationShock:P1} in SCR_Part (FSI 4 Attachment 3).");
        }
        else if (cat == "Property")
        {
            row.PropertyShock = SamFactors.PropertyShock(_book)!.Value;
            row.PropertyLoss = amount * row.PropertyShock.Value;
        }
        else if (cat == "Bank deposit")
        {
            BankDeposit(row, line);
        }
        else if (SamItemCatalog.IsInterestBearing(cat))
        {
            SpreadShock(row, line);
        }
        else if (SamItemCatalog.IsType1(cat))
        {
            Type1Asset(row, line);
        }
        else if (SamItemCatalog.IsType2(cat))
        {
            row.DefaultType = "Type 2";
            var pastDue = SamItemCatalog.PastDueApplies(cat, line?.PastDue);
            row.DefaultFactor = pastDue
                ? SamFactors.Type2PastDueFactor(_book)!.Value
                : SamFactors.Type2Factor(_book)!.Value;
            row.DefaultLoss = row.Exposure * row.DefaultFactor.Value;
            Note(row, $"Type 2 default: {row.DefaultFactor:P0}{(pastDue ? " (a receivable from intermediaries past due for more than three months)" : "")} (FSI 4.1 9.26).");
            if (line?.PastDue == true && !pastDue)
                Note(row, "SAM_PastDue is TRUE, but the 90% of FSI 4.1 9.26 applies only to receivables from intermediaries (the category Intermediary or policyholder receivable): 15%.");
        }
        else if (SamItemCatalog.IsType3(cat))
        {
            row.DefaultType = "Type 3";
            var (step, source) = BankStep(row.Step);
            row.DefaultFactor = SamFactors.Type3Factor(_book, step)!.Value;
            row.DefaultLoss = row.Exposure * row.DefaultFactor.Value;
            Note(row, $"Type 3 default (cash at a bank): {row.DefaultFactor:P2} for {SamItemCatalog.StepDisplay(step)}{source} (FSI 4.1 9.27–9.29).");
        }
        else if (cat == "Intangible asset")
        {
            // The deduction uses the gross balance-sheet value, not the exposure net of the
            // policyholders' share.
            row.Deduction = Math.Max(0, row.BalanceSheetValue) * SamFactors.IntangibleDeduction(_book)!.Value;
            Note(row, $"Intangible asset: {SamFactors.IntangibleDeduction(_book)!.Value:P0} deducted from the own funds and the rest Tier 3 (FSI 2.3 section 8); no market charge.");
        }
        else if (cat == "Policy loan")
        {
            Note(row, "Policy loan: secured on the policy's value, no market charge (model assumption).");
        }
        else if (cat == "Other asset")
        {
            // A deferred or current tax asset is loss-absorbing capacity (FSI 4
            // Attachment 5), not a counterparty exposure: it is left out of the
            // counterparty default risk.
            if (IsTaxAsset(row.AssetName))
                Note(row, "Deferred or current tax asset: not a counterparty exposure, no market charge (model assumption; the loss-absorbing capacity of deferred taxes is FSI 4 Attachment 5).");
            else
                Type1Asset(row, line);
        }
    }

    private static bool IsTaxAsset(string? name)
    {
        var n = (name ?? string.Empty).ToLowerInvariant();
        return n.Contains("deferred tax", StringComparison.Ordinal) ||
            n.Contains("tax asset", StringComparison.Ordinal) ||
            n.Contains("tax receivable", StringComparison.Ordinal);
    }

    private void BankDeposit(SamAssetChargeResult row, SamAssetLineInput? line)
    {
        var (step, source) = BankStep(row.Step);
        // An unrated deposit takes its assigned step onto the row and is recorded as unrated for
        // the concentration.
        if (row.Step < 1 && step >= 1)
        {
            row.Step = step;
            row.StepSource += source;
            _unratedForConcentration.Add(row.AssetId);
        }
        var duration = line?.Duration is { } entered && double.IsFinite(entered)
            ? entered
            : row.InterestRateSensitive ? row.Duration : null;
        // A finite entered duration overrides the model's; a deposit not sensitive to interest
        // with no entry has no duration and stays in the type 3 risk. The 1e-9 keeps a duration of
        // exactly one year in type 3.
        if (duration is { } modified && modified > 1.0 + 1e-9)
        {
            // FSI 4.1 9.4(c): interest-bearing instruments with a modified duration of
            // more than 12 months enter the spread risk, not the type 3 default.
            Note(row, $"Bank deposit with a modified duration of {modified:0.00} (more than one year): an interest-bearing instrument in the spread risk (FSI 4.1 9.4(c); model assumption).");
            SpreadShock(row, line);
            return;
        }
        row.DefaultType = "Type 3";
        row.DefaultFactor = SamFactors.Type3Factor(_book, step)!.Value;
        row.DefaultLoss = row.Exposure * row.DefaultFactor.Value;
        Note(row, $"Short-term bank deposit (term of at most one year): cash at a bank in the type 3 default risk, {row.DefaultFactor:P2} for {SamItemCatalog.StepDisplay(step)}{source} (FSI 4.1 9.27–9.29; model assumption).");
    }

    private (int Step, string Source) BankStep(int step)
    {
        if (step >= 1) return (step, string.Empty);
        // An unrated bank sits one step below the lowest-rated South African bank, capped at 18;
        // for example a lowest CQS of 3 gives step 4.
        if (_inputs.Item("LowestSaBankCqs") is { } lowest && lowest >= 1)
            return (Math.Min(18, (int)Math.Round(lowest) + 1), $" (unrated: one step below the lowest-rated South African bank, CQS {(int)Math.Round(lowest)})");
        return (18, " (unrated and no LowestSaBankCqs: step 18)");
    }

    private void Type1Asset(SamAssetChargeResult row, SamAssetLineInput? line)
    {
        row.DefaultType = "Type 1";
        var collateral = line?.Collateral is { } entered && double.IsFinite(entered) ? Math.Max(0, entered) : 0;
        var isOtherAsset = row.Category == "Other asset";
        var lgdRatio = isOtherAsset ? SamFactors.OtherLgd(_book)!.Value : SamFactors.ReinsuranceLgd(_book)!.Value;
        // An unrated type 1 counterparty is treated at step 18 and recorded as unrated for the
        // concentration.
        if (row.Step < 1)
        {
            row.Step = 18;
            row.StepSource += " (unrated: step 18)";
            _unratedForConcentration.Add(row.AssetId);
        }
        // The LGD is on the gross value less collateral, floored at zero, then reduced by the
        // policyholders' share; for example 50% × (1,000 − 200) × (1 − 25%) = 300.
        row.Type1Lgd = Math.Max(0, lgdRatio * (Math.Max(0, row.BalanceSheetValue) - collateral)) * (1 - row.PolicyholderShare);
        Note(row, $"Type 1 default{(isOtherAsset ? " (an asset not captured elsewhere, FSI 4.1 9.6(e))" : "")}: LGD_ratio {lgdRatio:P1} × (value − collateral {collateral:N0}){(row.PolicyholderShare > 0 ? $" × (1 − {row.PolicyholderShare:P0} policyholders' share)" : "")} = {row.Type1Lgd:N0}, {SamItemCatalog.StepDisplay(row.Step)} (FSI 4.1 9.22–9.23).");
    }

    /// <summary>
    /// FSI 4.1 Attachment 1: collective investment schemes without a look-through are
    /// Other equity; with one, each exposure is shocked in the category its own
    /// exposures follow — equity in the category of its currency, property at
    /// SCR_Shock_Prop, debt in the spread risk at its own step and duration, cash as
    /// cash at a bank — scaled from the scheme's exposures to the holding.
    /// </summary>
    private void CisLookThrough(SamAssetChargeResult row, AssetResult result)
    {
        var tree = result.LookThroughExposures ?? new List<FundLookThroughExposure>();
        var total = FundLookThroughValuation.GrossAssets(tree);
        var treeSum = tree.Sum(x => x.BaseValue);
        var amount = row.Exposure;
        if (total <= 0)
        {
            row.EquityCategory = "Other";
            row.EquityShock = EquityShockOf("Other");
            row.EquityLoss = amount * row.EquityShock.Value;
            Note(row, $"Collective investment scheme without look-through: Other equity {row.EquityShock:P1} (FSI 4.1 Attachment 1).");
            return;
        }
        // The holding is spread over the scheme's exposures: over their sum where it
        // is positive and below the gross assets, else over the gross assets.
        var tiled = treeSum > 1e-12 && treeSum < total ? treeSum : total;
        // The holding's exposure per unit of scheme value; for example a 1,000,000 holding in a
        // scheme whose exposures sum to 4,000,000 gives 0.25, so each exposure's loss is its own
        // value × 0.25 × its shock.
        var lthScale = amount / tiled;
        var equityTotals = new Dictionary<string, double>(StringComparer.Ordinal);
        double propertyGross = 0, spreadGross = 0, cashGross = 0;
        double cashDefault = 0, spreadLoss = 0;
        double sovereignRandGross = 0;
        foreach (var x in tree)
        {
            // Zero and short exposures take no one-way stress here; they still count toward the
            // gross assets used for the shares shown in the note.
            if (x.BaseValue <= 0) continue;
            var grossValue = x.BaseValue;
            var klass = (x.AssetClass ?? string.Empty).ToLowerInvariant();
            var (equity1, equity2) = LookThroughEquity(x);
            if (equity1 + equity2 > 0)
            {
                var equityCategory = EquityCategoryOfCurrency(x.Currency);
                // The type 1 equity follows the currency of the exposure, while the type 2 equity
                // always goes to Other.
                equityTotals[equityCategory] = equityTotals.GetValueOrDefault(equityCategory) + equity1;
                equityTotals["Other"] = equityTotals.GetValueOrDefault("Other") + equity2;
            }
            else if (klass.Contains("property", StringComparison.Ordinal))
                propertyGross += grossValue;
            else
            {
                var step = LookThroughStep(x);
                if (klass.Contains("cash", StringComparison.Ordinal) ||
                    klass.Contains("deposit", StringComparison.Ordinal))
                {
                    var (depositStep, _) = BankStep(step);
                    cashGross += grossValue;
                    cashDefault += grossValue * lthScale * SamFactors.Type3Factor(_book, depositStep)!.Value;
                }
                else
                {
                    spreadGross += grossValue;
                    // A rand government bond adds to the debt gross but takes no spread loss, so
                    // the reported look-through spread shock averages it in at zero.
                    if (IsSaGovernmentRand(x))
                        sovereignRandGross += grossValue;
                    else
                    {
                        var duration = x.SpreadDuration > 0 ? x.SpreadDuration
                            : double.IsFinite(x.ModifiedDuration) && x.ModifiedDuration > 0 ? x.ModifiedDuration
                            : double.IsFinite(x.EffectiveDuration) ? Math.Max(0, x.EffectiveDuration) : 0;
                        // An unrated exposure in the fund is read at the holding's own step.
                        var (f, _) = SamFactors.SpreadFactor(_book, step >= 1 ? step : row.Step, duration);
                        spreadLoss += grossValue * lthScale
                            * Math.Min(1, f * SamFactors.LgdAdjustment(_book)!.Value);
                    }
                }
            }
        }

        row.EquityCategory = "Look-through";
        foreach (var (equityCategory, gross) in equityTotals)
        {
            var loss = gross * lthScale * EquityShockOf(equityCategory);
            row.EquityLoss += loss;
            _cisEquity[equityCategory] = _cisEquity.GetValueOrDefault(equityCategory) + loss;
        }
        var shares = new List<string> { "Look-through: equity " +
            (equityTotals.Count == 0 ? "none" : string.Join(", ", equityTotals.Select(x => $"{x.Key} {x.Value / total:P0}"))) };
        if (propertyGross > 0)
        {
            row.PropertyShock = SamFactors.PropertyShock(_book)!.Value;
            row.PropertyLoss = propertyGross * lthScale * row.PropertyShock.Value;
            shares.Add($"property {propertyGross / total:P0}");
        }
        if (spreadGross > 0)
        {
            // The charge is reported as one spread loss and the look-through's own
            // spread shock, both at the scheme's exposures' steps and durations (an
            // unrated exposure is read at the scheme step).
            row.SpreadLoss = spreadLoss;
            // The effective shock is the loss over the scaled debt; the 1e-9 floor only guards the
            // division, since this branch runs only with positive debt.
            row.SpreadShock = spreadLoss / Math.Max(1e-9, spreadGross * lthScale);
            row.SpreadSource = "Look-through debt, each exposure at its own step (the fund's step when unrated) and duration (FSI 4.1 Attachment 4)"
                + (sovereignRandGross > 0 ? $"; rand bonds of the South African government {sovereignRandGross / total:P0} at 0% (Part B.1)" : "");
            shares.Add($"debt {spreadGross / total:P0}, spread loss {spreadLoss:N0}");
        }
        if (cashGross > 0)
        {
            row.DefaultType = "Type 3";
            row.DefaultLoss = cashDefault;
            row.DefaultFactor = cashDefault / Math.Max(1e-9, cashGross * lthScale);
            shares.Add($"cash {cashGross / total:P0} as cash at a bank (type 3, {cashDefault:N0})");
        }
        // Whatever the gross assets hold beyond the classified exposures (equity, property, debt
        // and cash) falls to Other equity, so no part of the scheme escapes a charge; it is
        // floored at zero when the classified parts exceed the gross.
        var remainder = Math.Max(0, total - equityTotals.Values.Sum() - propertyGross - spreadGross - cashGross);
        if (remainder > 0)
        {
            var loss = remainder * lthScale * EquityShockOf("Other");
            row.EquityLoss += loss;
            _cisEquity["Other"] = _cisEquity.GetValueOrDefault("Other") + loss;
            shares.Add($"other {remainder / total:P0} as Other equity");
        }
        Note(row, string.Join("; ", shares) + " (FSI 4.1 Attachment 1).");
    }

    /// <summary>
    /// The exposures a look-through profile row stands for: its equity exposure in each
    /// type (zero counting as no data), or, where neither is present, a row read off
    /// its asset class.
    /// </summary>
    internal static (double Type1, double Type2) LookThroughEquity(FundLookThroughExposure x)
    {
        var equity1 = Math.Abs(x.EquityType1Exposure);
        var equity2 = Math.Abs(x.EquityType2Exposure);
        // A zero in both equity fields counts as no data, so the row is read off its asset class
        // instead.
        if (equity1 + equity2 > 0) return (equity1, equity2);
        var klass = (x.AssetClass ?? string.Empty).ToLowerInvariant();
        var exposure = Math.Abs(x.BaseValue);
        // Private, hedge and alternative classes are checked before equity, so an asset class like
        // "private equity" counts as type 2.
        if (klass.Contains("private", StringComparison.Ordinal) ||
            klass.Contains("hedge", StringComparison.Ordinal) ||
            klass.Contains("alternative", StringComparison.Ordinal)) return (0, exposure);
        return klass.Contains("equity", StringComparison.Ordinal) ? (exposure, 0) : default;
    }

    /// <summary>
    /// The quality step of a look-through exposure: its ALVIRIO rating, else its CQS.
    /// </summary>
    internal static int LookThroughStep(FundLookThroughExposure x)
    {
        var rating = (x.AlvirioRating ?? string.Empty).Trim();
        if (rating.Length > 0 && !rating.Equals("NR", StringComparison.OrdinalIgnoreCase))
        {
            var step = SamItemCatalog.StepFromRating(rating);
            if (step >= 1) return step;
        }
        // A CQS is mapped back to a rating so both paths share one step table; CQS values outside
        // 0–6 give -1, meaning unrated.
        var fromCqs = x.Cqs switch { 0 => "AAA", 1 => "AA", 2 => "A", 3 => "BBB", 4 => "BB", 5 => "B", 6 => "CCC", _ => string.Empty };
        return fromCqs.Length > 0 ? SamItemCatalog.StepFromRating(fromCqs) : -1;
    }

    /// <summary>
    /// A rand bond of the South African government (FSI 4.1 Attachment 4 Part B.1): in
    /// a collective investment scheme's look-through it is spread-rated at 0%.
    /// </summary>
    internal static bool IsSaGovernmentRand(FundLookThroughExposure x)
    {
        var klass = (x.AssetClass ?? string.Empty).ToLowerInvariant();
        return string.Equals((x.Currency ?? string.Empty).Trim(), "ZAR", StringComparison.OrdinalIgnoreCase)
            && (klass.Contains("sovereign", StringComparison.Ordinal)
                || klass.Contains("government", StringComparison.Ordinal)
                || klass.Contains("gilt", StringComparison.Ordinal));
    }

    /// <summary>
    /// FSI 4.1 Attachment 4: the spread-risk stress of one interest-bearing exposure at
    /// its quality step and duration scaled by LGD_adj, a rand bond of the South African
    /// government at its own factor, and a qualifying infrastructure debt instrument at
    /// its share of the matrix shock; when the entry file records the shock it is used.
    /// </summary>
    private void SpreadShock(SamAssetChargeResult row, SamAssetLineInput? line)
    {
        var cat = row.Category;
        if (line?.SpreadShock is { } entered && double.IsFinite(entered))
        {
            // An entered shock is taken as is, clamped to 0–1, and skips the rand government
            // factor, the infrastructure share and the unrated warning.
            row.SpreadShock = Math.Clamp(entered, 0, 1);
            row.SpreadSource = "Assets tab, SAM_SpreadShock";
        }
        else if (cat == "Government bond — South Africa" &&
            string.Equals(row.Currency, "ZAR", StringComparison.OrdinalIgnoreCase))
        {
            row.SpreadShock = SamFactors.SaGovernmentSpread(_book)!.Value;
            row.SpreadSource = $"Rand bond of the South African government: {row.SpreadShock:P1} (FSI 4.1 Attachment 4 Part B.1)";
        }
        else
        {
            // A missing duration is passed as zero; the note below treats that as the one-year
            // minimum.
            var (factor, source) = SamFactors.SpreadFactor(_book, row.Step, row.Duration ?? 0.0);
            var lgd = SamFactors.LgdAdjustment(_book)!.Value;
            var shock = factor * lgd;
            var note = source + (Math.Abs(lgd - 1.0) > 1e-12 ? $" × LGD_adj {lgd:0.00}" : string.Empty);
            if (cat == "Infrastructure debt")
            {
                // FSI 4.1 Attachment 4 Part A: only the share of an eligible
                // infrastructure debt instrument's value the model applies (SCR_Infra_Share).
                var share = SamFactors.InfrastructureDebtShare(_book)!.Value;
                shock *= share;
                note += $" × {share:P0} for qualifying infrastructure debt (Part A.6)";
            }
            if (cat == "Government bond — other")
                note += "; a government other than the South African government in rand: the factors of its step (Part B.2)";
            row.SpreadShock = Math.Clamp(shock, 0, 1);
            row.SpreadSource = note;
            if (row.Step < 1)
                Issue("Warning", "Spread", row.AssetId, $"{row.AssetName}: unrated issuer, read at {SamItemCatalog.StepDisplay(Math.Clamp((int)Math.Round(SamFactors.UnratedSpreadStep(_book)!.Value), 1, 18))} (model assumption) — enter SAM_CreditQualityStep.");
            if (row.Duration is null)
                Note(row, "No duration: the spread factor at the one-year minimum (enter SAM_Duration).");
        }
        // This runs for every branch above, so the loss always uses the final shock on the net
        // exposure.
        row.SpreadLoss = row.Exposure * row.SpreadShock.Value;
    }

    private void CalculateDerivatives()
    {
        var derivativeById = CanadaCommon.ById(_run.Derivatives, x => x.Id);
        foreach (var result in _shared.Derivatives)
        {
            if (!derivativeById.TryGetValue(result.Id, out var derivative)) continue;
            _tradeLines.TryGetValue(derivative.Id, out var line);
            var (step, source) = SamClassifier.TradeStep(line, null, derivative.IcsCredit?.RatingCategory);
            var row = new SamDerivativeChargeResult
            {
                DerivativeId = derivative.Id,
                Name = derivative.Name,
                DerivativeType = derivative.DerivativeType,
                Counterparty = derivative.Counterparty,
                Step = step < 1 ? 18 : step,
                StepSource = step < 1 ? $"{source} (step 18)" : source,
                MarketValue = result.BaseValue,
                Collateral = line?.Collateral is { } entered && double.IsFinite(entered)
                    ? Math.Max(0, entered)
                    : derivative.IcsCredit is { CollateralEligible: true, CollateralValueBase: { } col }
                        ? Math.Max(0, col * (1 - Math.Clamp(derivative.IcsCredit.CollateralHaircut ?? 0, 0, 1)))
                        : 0,
            };
            if (CanadaCommon.CentrallyCleared(derivative))
                row.Note = "Exchange-traded or centrally cleared: no type 1 exposure (model assumption).";
            else
            {
                var lgd = SamFactors.DerivativeLgd(_book)!.Value;
                // Only a positive replacement cost is exposed; a derivative with negative market
                // value has no type 1 loss.
                row.Type1Lgd = Math.Max(0, lgd * (Math.Max(0, result.BaseValue) - row.Collateral));
                row.Note = $"Type 1 default: LGD {lgd:P0} × (replacement cost {Math.Max(0, result.BaseValue):N0} − collateral {row.Collateral:N0}), {SamItemCatalog.StepDisplay(row.Step)}.";
            }
            if (CanadaCommon.IsEquityDerivative(derivative))
            {
                // The first currency of the derivative sets the equity category; with none the
                // category is Other.
                var equityCurrency = CanadaInterestRevaluation.DerivativeCurrencies(derivative).FirstOrDefault();
                var category = EquityCategoryOfCurrency(equityCurrency);
                row.EquityDelta = result.UnderlyingDeltaExposureBase;
                // A negative delta gives a negative loss, which is added into the category total
                // and offsets the loss of long positions there.
                row.EquityLoss = row.EquityDelta * EquityShockOf(category);
                _derivativeEquity[category] = _derivativeEquity.GetValueOrDefault(category) + row.EquityLoss;
                // This appends to the default note rather than replacing it.
                row.Note = (row.Note + $" Equity delta {row.EquityDelta:N0} × the {category} shock {EquityShockOf(category):P1}" +
                    (row.EquityDelta < 0 ? ": a short position offsets the category's loss." : ".")).Trim();
            }
            _out.Derivatives.Add(row);
        }
    }
}
