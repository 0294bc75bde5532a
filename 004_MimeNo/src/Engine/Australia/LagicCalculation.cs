/*
 * Works out asset risk charges for holdings, derivatives and securities financing transactions.
 * CalculateAssets fixes the dividend yield and the listed and other equity falls. It then builds
 * one row per asset result that has a matching input, and Stress fills that row's equity,
 * property, credit spread and default losses, each scaled by the share not passed to policy
 * owners. RevalueCreditSpreads reads those rows and _equityShares, and may replace the
 * duration-based spread loss with one from repricing, so it has to follow CalculateAssets.
 * CalculateDerivatives reads _listedFall, which stays zero until CalculateAssets has set it. All
 * rows are added to the _out collections.
 */
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Australia;

internal sealed partial class LagicCalculation
{
    /// <summary>
    /// Set once at the start of CalculateAssets, either from the LAGIC tab or from the built-in
    /// factor; it drives both equity falls.
    /// </summary>
    private double _dividendYield;
    /// <summary>
    /// The fall for listed equity, used by Stress and by the equity delta charge in
    /// CalculateDerivatives.
    /// </summary>
    private double _listedFall;
    /// <summary>
    /// The fall for unlisted equity or other assets; fund look-through blends it with _listedFall.
    /// </summary>
    private double _otherFall;

    private readonly RunModel _run;
    private readonly CalculationPackage _shared;
    private readonly LagicInputs _inputs;
    private readonly CanadaFactorBook _book;
    /// <summary>
    /// LAGIC tab entries keyed by asset id. A missing entry leaves the line null, and each use then
    /// falls back to run data or defaults.
    /// </summary>
    private readonly Dictionary<string, LagicAssetLineInput> _assetLines;
    private readonly Dictionary<string, LagicLiabilityLineInput> _liabilityLines;
    /// <summary>
    /// Keyed by trade id, and shared by derivatives and securities financing transactions.
    /// </summary>
    private readonly Dictionary<string, LagicTradeLineInput> _tradeLines;
    private bool _lmi;
    private bool _reinsurer;

    /// <summary>
    /// Charge per holding: the equity, property and infrastructure, credit spread and counterparty default
    /// stresses, net of the share that passes to policy owners.
    /// </summary>
    private void CalculateAssets()
    {
        // A value entered on the LAGIC tab takes precedence, passed through the factor book with a
        // label recording where it came from.
        if (_inputs.Item("Asx200DividendYield") is { } configured)
        {
            _dividendYield = _book.Get("Asset.Equity.Asx200DividendYield", configured,
                $"LAGIC tab, Asx200DividendYield ({configured:P2})").Value;
            _dividendYieldSource = "LAGIC tab, Asx200DividendYield";
        }
        else
        {
            _dividendYield = LagicFactors.Asx200DividendYield(_book, IsLife).Value;
            _dividendYieldSource = "built-in assumption (enter Asx200DividendYield)";
            // The information issue is raised only when there are assets to stress, so an empty
            // portfolio produces no message.
            if (_shared.Assets.Count > 0)
            {
                Issue("Information", "Asset risk charge", string.Empty,
                    $"No Asx200DividendYield on the LAGIC tab: the equity stress uses {_dividendYield:P2}.");
            }
        }
        _listedFall = LagicFactors.EquityFall(_book, IsLife, _dividendYield, true, out _);
        _otherFall = LagicFactors.EquityFall(_book, IsLife, _dividendYield, false, out _);

        // Linked holding shares supply the policyholder share when the LAGIC line gives none.
        var linked = LinkedHoldingShares.Of(_run);
        var assetInputs = Canada.CanadaCommon.ById(_run.Assets, x => x.Id);
        foreach (var result in _shared.Assets)
        {
            // An asset result with no matching input gets no charge row at all.
            if (!assetInputs.TryGetValue(result.Id, out var input))
            {
                continue;
            }

            _assetLines.TryGetValue(input.Id, out var line);
            var profile = LagicClassifier.Classify(_run, input, result, line, _home);
            // Counterparty precedence is the line's Counterparty, then the input's IssuerGroup,
            // then its Issuer, each trimmed; it is empty when all three are absent.
            var counterparty = !string.IsNullOrWhiteSpace(line?.Counterparty) ? line.Counterparty!.Trim()
                : !string.IsNullOrWhiteSpace(input.IssuerGroup) ? input.IssuerGroup!.Trim()
                : (input.Issuer ?? string.Empty).Trim();
            var concentrationClass = LagicClassifier.ConcentrationClass(profile.Category, line).Item1;
            var spreadType = LagicItemCatalog.NormalizeSpreadType(line?.SpreadType);
            // If the line's spread type normalises to empty, the category decides: securitised and
            // re-securitised debt get their own types, and everything else is treated as a bond.
            if (spreadType.Length == 0)
            {
                spreadType = profile.Category switch
                {
                    "Securitised debt (RMBS, ABS, CLO)" => "Securitised",
                    "Re-securitisation" => "Re-securitised",
                    _ => "Bond"
                };
            }
            // Exposure is floored at zero while BalanceSheetValue keeps its sign.
            // PolicyholderShare uses an entered finite value, else the linked units, else 0, and
            // is clamped to 0–1, so an entry of 1.2 becomes 1.
            var row = new LagicAssetChargeResult
            {
                AssetId = input.Id,
                AssetName = input.Name,
                AssetClass = input.AssetClass,
                Currency = input.Currency,
                Fund = FundOf(line?.Fund),
                Category = profile.Category,
                CategorySource = profile.CategorySource,
                Grade = profile.Grade,
                GradeSource = profile.GradeSource,
                SpreadType = spreadType,
                Counterparty = counterparty,
                ConcentrationClass = concentrationClass,
                BalanceSheetValue = result.BaseValue,
                Exposure = Math.Max(0, result.BaseValue),
                Duration = profile.Duration,
                DurationSource = profile.DurationSource,
                // The share of the gains and losses belonging to policy owners: LAGIC_PolicyholderShare,
                // else the units of the linked unit class the holding backs.
                PolicyholderShare = Math.Clamp(
                    line?.PolicyholderShare is { } share && double.IsFinite(share) ? share : linked.Units(input.Id) ?? 0,
                    0, 1),
                InflationLinked = LagicClassifier.InflationLinked(input, line),
                InterestRateSensitive = CanadaInterestRevaluation.AssetIsInterestSensitive(input)
            };
            Fund(row.Fund);
            Stress(row, line, result);
            // A negative balance has zero Exposure, so every loss computed in Stress is zero; for
            // example, a base value of −500 gives no charge and only this note.
            if (result.BaseValue < 0)
            {
                Note(row, "Negative balance: no one-way stress.");
            }
            if (row.PolicyholderShare > 0)
            {
                Note(row, $"{row.PolicyholderShare:P0} of the gains and losses pass to policy owners (" +
                          (line?.PolicyholderShare.HasValue == true ? "LAGIC_PolicyholderShare"
                              : $"the units of {linked.Block(input.Id)} it backs, LinkedLiabilityId") + ").");
            }
            _out.Assets.Add(row);
        }
    }

    private static void Note(LagicAssetChargeResult row, string text)
    {
        // Text is appended after a space, and Trim removes the leading space when there was no
        // earlier note.
        row.CoverageNote = (row.CoverageNote + " " + text).Trim();
    }

    /// <summary>Equity share for the charge: funds by their look-through, else by their category; other holdings all or nothing.</summary>
    internal static double EquityShare(string category, AssetResult result)
    {
        // A fund uses its look-through equity share when its gross assets are positive. Without a
        // usable look-through it falls back to a fixed share: for example, a mixed fund counts as
        // 50% equity.
        if (category is "Fund — equity" or "Fund — mixed" or "Fund — fixed income")
        {
            var exposures = result.LookThroughExposures ?? new List<FundLookThroughExposure>();
            if (FundLookThroughValuation.GrossAssets(exposures) > 0)
            {
                return FundLookThroughValuation.ShareOfValue(
                    exposures,
                    exposures.Sum(e => Math.Abs(e.EquityType1Exposure) + Math.Abs(e.EquityType2Exposure)));
            }
            return category switch
            {
                "Fund — equity" => 1,
                "Fund — mixed" => 0.5,
                _ => 0
            };
        }
        // Every non-fund category is either wholly equity or not equity at all.
        return LagicItemCatalog.IsEquity(category) ? 1 : 0;
    }

    /// <summary>The one-way stresses of one holding, recorded on its result row.</summary>
    private void Stress(LagicAssetChargeResult row, LagicAssetLineInput line, AssetResult result)
    {
        var category = row.Category;
        var exposure = row.Exposure;
        // The retained share. For example, a policyholder share of 0.2 leaves 0.8 of each loss
        // with the insurer.
        var keep = 1 - row.PolicyholderShare;
        var equityShare = EquityShare(category, result);
        // Recorded per asset so that RevalueCreditSpreads can exclude any holding with some equity
        // from repricing.
        _equityShares[row.AssetId] = equityShare;

        if (equityShare > 0)
        {
            // The base fall depends on the category and is replaced below by a blend for funds
            // with look-through data.
            var fall = category == "Unlisted equity or other asset" ? _otherFall : _listedFall;
            var exposures = result.LookThroughExposures ?? new List<FundLookThroughExposure>();
            if (category is "Fund — equity" or "Fund — mixed" or "Fund — fixed income" && exposures.Count > 0)
            {
                var listed = exposures.Sum(x => Math.Abs(x.EquityType1Exposure));
                var other = exposures.Sum(x => Math.Abs(x.EquityType2Exposure));
                if (listed + other > 0)
                {
                    // Exposure-weighted blend. For example, listed 75, other 25, a listed fall of
                    // 0.30 and an other fall of 0.40 give (22.5 + 10) / 100 = 0.325.
                    fall = (listed * _listedFall + other * _otherFall) / (listed + other);
                }
                if (other > 0)
                {
                    Note(row, $"{other / (listed + other):P0} of the fund's equity is unlisted or other assets (yield + 3%).");
                }
            }
            // Only equity types 1 and 2 of a fund's look-through weight the fall.
            row.EquityFall = fall;
            // Only the equity part is stressed. For example, 1000 × 0.5 × 0.325 × 0.8 = 130.
            row.EquityLoss = exposure * equityShare * fall * keep;
            if (equityShare < 1)
            {
                Note(row, $"{equityShare:P0} equity in the fund: that part is in the equity stress, the rest in the credit spread stress.");
            }
        }

        // Property and infrastructure on title: the fall is set by the yield.
        if (LagicItemCatalog.IsProperty(category))
        {
            // Yield precedence is a finite, non-negative LAGIC_Yield on the line, then the
            // regime's InfrastructureYield or PropertyYield item, then the built-in default for
            // that kind.
            var infrastructure = category == "Infrastructure";
            double yield;
            if (line?.Yield is { } entered && double.IsFinite(entered) && entered >= 0)
            {
                yield = entered;
                Note(row, "Yield from LAGIC_Yield.");
            }
            else
            {
                yield = _inputs.Item(infrastructure ? "InfrastructureYield" : "PropertyYield") is { } regimeYield
                    ? regimeYield
                    : (infrastructure
                        ? LagicFactors.DefaultInfrastructureYield(_book, IsLife).Value
                        : LagicFactors.DefaultPropertyYield(_book, IsLife).Value);
            }
            row.PropertyYield = yield;
            row.PropertyFall = LagicFactors.PropertyFall(_book, IsLife, yield, out _);
            // The property loss uses the whole exposure and is not reduced by the equity share.
            row.PropertyLoss = exposure * row.PropertyFall.Value * keep;
        }

        // Bonds, securitised debt, cash and deposits: the credit-risk spread revaluation and the default stress.
        if (LagicItemCatalog.IsInterestBearing(category) && equityShare < 1)
        {
            // The credit spread stress applies only to interest-bearing categories and only to the
            // non-equity part of a fund.
            var spreadAdd = LagicFactors.CreditSpread(_book, IsLife, row.Grade, row.SpreadType).Value;
            var spreadDefault = LagicFactors.CreditSpreadDefault(_book, IsLife, row.Grade).Value;
            // Cash and holdings with no duration get duration 0, so the price factor is 1 and only
            // the default factor produces a loss.
            var duration = category == "Cash and at-call deposit" ? 0 : row.Duration ?? 0;
            var convexity = category != "Cash and at-call deposit" && double.IsFinite(result.Convexity) && result.Convexity > 0
                ? result.Convexity
                : 0;
            var amount = exposure * (1 - equityShare);
            // Price factor = 1 − dur·H + ½·K·H², with H the added spread as a decimal, kept between 0 and 1.
            var price = Math.Clamp(1 - duration * spreadAdd + 0.5 * convexity * spreadAdd * spreadAdd, 0, 1);
            row.SpreadAdded = spreadAdd;
            row.SpreadDefaultFactor = spreadDefault;
            row.CreditSpreadMethod = "Duration";
            // Continuing the example with a default factor of 0.02 and amount 1000: 1000 × (1 −
            // 0.952 × 0.98) = 67.04 before the keep share.
            row.CreditSpreadLoss = amount * (1 - price * (1 - spreadDefault)) * keep;
            if (category == "Cash and at-call deposit")
            {
                Note(row, "At-call: default factor only.");
            }
            else if (row.Duration is null)
            {
                Note(row, "No duration: default factor only (enter LAGIC_Duration).");
            }
        }

        // Counterparty default stress: reinsurance, unpaid premium, directors' and staff loans.
        if (LagicItemCatalog.IsDefaultExposure(category))
        {
            (double Factor, string Basis) d = category switch
            {
                "Reinsurance asset" => (LagicFactors.Default(_book, IsLife, row.Grade,
                    line is { ApraAuthorised: false }).Value,
                    line is { ApraAuthorised: false } ? "reinsurer not authorised by APRA (Table 3)"
                        : "APRA-authorised reinsurer"),
                "Unpaid premium" => (LagicFactors.UnpaidPremium(_book, IsLife,
                    line?.AgeMonths >= 6).Value,
                    line?.AgeMonths is null ? "unpaid premium, due less than 6 months ago (enter LAGIC_AgeMonths)"
                        : $"unpaid premium, {line.AgeMonths:0} months"),
                "Loan to directors, employees or related parties (100% default)" =>
                    (LagicFactors.FullDefault(_book, IsLife).Value, "loan to directors, employees or related parties"),
                _ => (LagicFactors.Default(_book, IsLife, row.Grade, false).Value, "other counterparty"),
            };
            // For reinsurance, the unauthorised factor is used only when a line exists and says
            // ApraAuthorised false; a null line counts as authorised. An unpaid premium uses the
            // older-premium factor only when AgeMonths is 6 or more, and a null age counts as less
            // than 6.
            row.DefaultFactor = d.Factor;
            row.DefaultLoss = exposure * d.Factor * keep;
            Note(row, $"Default factor {d.Factor:P1}: {d.Basis}.");
        }

        // These categories carry no stress here; they only receive an explanatory note.
        if (category == "Deducted from capital (no stress)")
        {
            Note(row, "Deducted from the capital base: no stress (enter the deduction in the LAGIC capital items).");
        }
        else if (category == "Other asset (no stress)")
        {
            Note(row, "Other asset: no LAGIC stress. Set LAGIC_Category if it carries market or credit risk.");
        }
    }

    /// <summary>
    /// Credit spread stress by revaluation unless Duration is set (LAGIC tab setting CreditSpreadMethod): each
    /// holding the pricer models is repriced with its spread added, the loss 1 − stressed/base with the default
    /// factor. Funds, at-call cash and the other holdings keep the duration charge.
    /// </summary>
    private void RevalueCreditSpreads()
    {
        // Only "Duration" keeps the duration charges. An empty setting, or any other normalised
        // value, goes on to revaluation.
        var method = LagicItemCatalog.NormalizeCreditSpreadMethod(_inputs.Settings.CreditSpreadMethod);
        if (method.Length == 0)
        {
            method = "Revaluation";
        }
        // Only rows given a spread in Stress and with positive exposure count, and both branches
        // report this count.
        var spreadRows = _out.Assets.Where(x => x.SpreadAdded.HasValue && x.Exposure > 0).ToList();
        if (method == "Duration")
        {
            S.CreditSpreadMethod =
                $"Duration: modified duration and convexity on {spreadRows.Count} holding(s) (LAGIC tab setting CreditSpreadMethod)";
            return;
        }

        // Holdings without equity that the pricer models and that carry a positive spread.
        var assetInputs = Canada.CanadaCommon.ById(_run.Assets, x => x.Id);
        var spreads = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in spreadRows)
        {
            // Repricing needs a non-cash holding with no equity share, a matching input the pricer
            // can revalue, and a positive added spread.
            if (row.Category != "Cash and at-call deposit"
                && _equityShares.GetValueOrDefault(row.AssetId) <= 0
                && assetInputs.TryGetValue(row.AssetId, out var asset)
                && LagicSpreadRevaluation.CanRevalue(asset)
                && row.SpreadAdded!.Value > 0)
            {
                spreads[row.AssetId] = row.SpreadAdded.Value;
            }
        }
        var notes = new List<string>();
        Dictionary<string, LagicSpreadValue> values;
        try
        {
            // A failure that the engine classes as a regime calculation failure leaves values
            // empty, so every row keeps its duration loss and the message becomes an issue. Other
            // exceptions are not caught here.
            values = LagicSpreadRevaluation.Revalue(_run, _shared, spreads, notes);
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            values = new Dictionary<string, LagicSpreadValue>(StringComparer.OrdinalIgnoreCase);
            notes.Add(ex.Message);
        }

        var repriced = 0;
        foreach (var row in spreadRows)
        {
            // A near-zero base value is skipped to avoid dividing by it, and that row keeps its
            // duration result.
            if (values.TryGetValue(row.AssetId, out var value) && Math.Abs(value.Base) > 1E-9)
            {
                // Example: base 100 and stressed 96 give a factor of 0.96. With a default factor
                // of 0.02, the loss is 1 − 0.96 × 0.98 = 5.92% of exposure.
                var factor = Math.Clamp(value.Stressed / value.Base, 0, 1);
                var keep = 1 - row.PolicyholderShare;
                row.SpreadBaseValue = value.Base;
                row.SpreadStressedValue = value.Stressed;
                row.CreditSpreadMethod = "Revaluation";
                // This overwrites the loss from Stress. It uses the full Exposure, which matches
                // the non-equity amount there because only holdings with no equity are repriced.
                row.CreditSpreadLoss = row.Exposure * (1 - factor * (1 - row.SpreadDefaultFactor!.Value)) * keep;
                repriced++;
            }
            else if (row.Category != "Cash and at-call deposit")
            {
                // Cash gets no extra note here, because Stress already noted that it uses the
                // default factor only.
                row.CoverageNote = (row.CoverageNote + (row.Category is "Fund — fixed income" or "Fund — mixed"
                    or "Fund — equity"
                    ? " Credit spread: a fund, by its duration (not repriced)."
                    : (row.SpreadAdded is null or <= 0
                        ? " Credit spread: no spread for its grade."
                        : " Credit spread: not repriced, by its duration."))).Trim();
            }
        }
        // Distinct stops the same pricer message from being raised as an issue more than once.
        foreach (var note in notes.Distinct())
        {
            Issue("Information", "Asset risk charge", string.Empty, "Credit spread stress by duration instead of revaluation: " + note);
        }
        // The duration count is every spread row not repriced, including rows whose revaluation
        // returned no usable base.
        S.CreditSpreadMethod = $"Revaluation: {repriced} holding(s) repriced with the spread added; {spreadRows.Count - repriced} by duration (funds, at-call cash, holdings the pricer does not model or without a spread)";
    }

    private void CalculateDerivatives()
    {
        var derivativeInputs = Canada.CanadaCommon.ById(_run.Derivatives, x => x.Id);
        foreach (var result in _shared.Derivatives)
        {
            if (!derivativeInputs.TryGetValue(result.Id, out var input))
            {
                continue;
            }

            _tradeLines.TryGetValue(input.Id, out var line);
            // The grade comes from the trade line, else from the ICS rating category, with the
            // source recorded beside it.
            var (grade, source) = LagicClassifier.TradeGrade(line, input.IcsCredit?.RatingCategory);
            // Collateral is an entered finite value floored at zero, else eligible ICS collateral
            // less its haircut clamped to 0–1, else 0. For example, 200 with a 10% haircut gives
            // 180.
            var row = new LagicDerivativeChargeResult
            {
                DerivativeId = input.Id,
                Name = input.Name,
                DerivativeType = input.DerivativeType,
                Counterparty = input.Counterparty,
                Fund = FundOf(line?.Fund),
                Grade = grade,
                GradeSource = source,
                MarketValue = result.BaseValue,
                Collateral = line?.Collateral is { } c && double.IsFinite(c)
                    ? Math.Max(0, c)
                    : input.IcsCredit is { CollateralEligible: true, CollateralValueBase: { } cv }
                        ? Math.Max(0, cv * (1 - Math.Clamp(input.IcsCredit.CollateralHaircut ?? 0, 0, 1)))
                        : 0
            };
            Fund(row.Fund);
            // Only a positive market value is exposed, net of collateral and floored at zero. For
            // example, value 150 against collateral 180 gives 0.
            row.Exposure = Math.Max(0, Math.Max(0, result.BaseValue) - row.Collateral);

            // Centrally cleared or exchange-traded trades get a zero default factor, so their
            // default charge is zero.
            if (Canada.CanadaCommon.CentrallyCleared(input))
            {
                row.DefaultFactor = 0;
                row.Note = "Exchange-traded or centrally cleared: no default stress.";
            }
            else
            {
                row.DefaultFactor = LagicFactors.Default(_book, IsLife, grade, false).Value;
            }
            row.DefaultCharge = row.Exposure * row.DefaultFactor.Value;

            if (Canada.CanadaCommon.IsEquityDerivative(input))
            {
                // The equity loss is the delta times the listed fall, with no keep share applied.
                // A negative delta gives a negative loss; for example, −1000 × 0.35 = −350.
                row.EquityDelta = result.UnderlyingDeltaExposureBase;
                row.EquityLoss = row.EquityDelta * _listedFall;
                row.Note = (row.Note + $" Equity delta {row.EquityDelta:N0} × the listed equity fall {_listedFall:P1}" +
                            (row.EquityDelta < 0 ? ": a short position offsets the equity stress." : ".") +
                            " The +15% volatility stress is not modelled.").Trim();
            }
            _out.Derivatives.Add(row);
        }
    }

    private void CalculateFinancing()
    {
        var inputs = Canada.CanadaCommon.ById(_run.SecuritiesFinancingTransactions, x => x.Id);
        foreach (var result in _shared.SecuritiesFinancingTransactions)
        {
            if (!inputs.TryGetValue(result.Id, out var input))
            {
                continue;
            }

            _tradeLines.TryGetValue(input.Id, out var line);
            // Unlike derivatives, the grade can also come from the counterparty's credit quality
            // step.
            var (grade, source) = LagicClassifier.TradeGrade(line, input.IcsCredit?.RatingCategory, input.CounterpartyCqs);
            var gross = Math.Max(0, result.GrossCounterpartyExposure);
            // Collateral and net exposure as the regime counts them.
            var (collateral, exposure) = SecuritiesFinancingTransactionEngine.RegimeExposure(result, line?.Collateral);
            var row = new LagicSftChargeResult
            {
                TransactionId = input.Id,
                Name = input.Name,
                TransactionType = input.TransactionType,
                Counterparty = input.Counterparty,
                Fund = FundOf(line?.Fund),
                Grade = grade,
                GradeSource = source,
                AssetValue = result.AssetValue,
                LiabilityValue = result.LiabilityValue,
                GrossExposure = gross,
                Collateral = collateral,
                NetExposure = exposure,
                DefaultFactor = LagicFactors.Default(_book, IsLife, grade, false).Value,
                Note = SecuritiesFinancingTransactionEngine.RegimeExposureNote(result, line?.Collateral) +
                       " Charged at the default factor of the counterparty grade."
            };
            Fund(row.Fund);
            // The charge is the net exposure times the default factor for the counterparty grade,
            // with no policyholder share applied.
            row.DefaultCharge = row.NetExposure * row.DefaultFactor;
            _out.SecuritiesFinancingTransactions.Add(row);
        }
    }
}
