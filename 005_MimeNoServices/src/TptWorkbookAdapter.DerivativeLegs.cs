/*
 * Turns a group of TPT derivative lines into a classified two-leg model and writes each leg as one
 * workbook row. DerivativeType picks a type name from the family letter, the CIC category and the
 * lowercased instrument text. The rate-leg builders compare against the same names DerivativeType
 * returns, such as "Breakeven Inflation Swap" and "Interest Rate Basis Swap". Currency legs are
 * grouped by position currency, largest first. A missing second leg is inferred from the reported
 * MTM and the FX rates. The only shared state these methods change is group.Warnings.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
namespace MimeNo.Services;
public static partial class TptWorkbookAdapter
{
    private static (DerivativeLeg A, DerivativeLeg B) BuildCurrencyLegs(TptDerivativeGroup group, TptReport report, bool principalOnly, IReadOnlyDictionary<string, double> fxRates = null)
    {
        // When the group yields no candidates, a single Receive leg in the reporting currency is
        // used, with its notional floored at 1e-8 so it is never zero or negative.
        var reportingCurrency = report.ReportingCurrency; var candidates = CurrencyCandidates(group, reportingCurrency);
        if (candidates.Count == 0) candidates.Add(new(reportingCurrency, Math.Max(group.Notional, 1e-8), "Receive", group.Lines));
        // The second currency is taken from the lines when possible: the first non-blank position
        // or underlying currency that differs from both the first leg's currency and the reporting
        // currency.
        var first = candidates[0]; string? fallbackSecondCurrency = group.Lines.SelectMany(x => new[] { Currency(Text(x.Get("position_currency")), string.Empty), Currency(Text(x.Get("underlying_currency")), string.Empty) }).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && !x.Equals(first.Currency, StringComparison.OrdinalIgnoreCase) && !x.Equals(reportingCurrency, StringComparison.OrdinalIgnoreCase));
        // If the first leg is already in the reporting currency, the report's largest foreign
        // currency is tried next. Otherwise the reporting currency itself becomes the other side.
        if (fallbackSecondCurrency == null) fallbackSecondCurrency = first.Currency.Equals(reportingCurrency, StringComparison.OrdinalIgnoreCase) ? LargestForeignCurrency(report, first.Currency) ?? reportingCurrency : reportingCurrency;
        // This warns only when nothing distinct was found, so both legs would share one currency.
        // The legs are still built.
        if (candidates.Count < 2 && fallbackSecondCurrency.Equals(first.Currency, StringComparison.OrdinalIgnoreCase)) group.Warnings.Add("The currency contract discloses one currency only, and the report holds no other: both legs are in that currency, with no currency risk. Enter its currencies.");
        // An inferred second leg takes the opposite direction to the first, and its notional comes
        // from LotResidual.
        var second = candidates.Count > 1 ? candidates[1] : new(fallbackSecondCurrency, LotResidual(group, first, fallbackSecondCurrency, fxRates), first.Direction== "Receive"? "Pay":"Receive", group.Lines);
        // Even two real candidates can share a direction. The second is then flipped so the pair
        // always has one Receive and one Pay.
        var a = first.Direction; var b = second.Direction; if (a == b) b = a == "Receive" ? "Pay" : "Receive"; return (CurrencyLeg(first, a, principalOnly), CurrencyLeg(second, b, principalOnly));
    }
    /// <summary>
    /// The notional of a currency contract's undisclosed second leg: what the contract's reported
    /// value leaves of the first leg (receiving it, value = first − second; paying it, value =
    /// second − first), in the second currency at the report's rates to the reporting currency (1
    /// where a rate is missing). A reported value that leaves nothing takes the legs as equal in
    /// value.
    /// </summary>
    static double LotResidual(TptDerivativeGroup group, CurrencyLegCandidate first, string currency, IReadOnlyDictionary<string, double>? fxRates)
    {
        // A missing or non-positive rate counts as 1, so that currency is treated as already in
        // reporting-currency terms.
        double Rate(string c) => fxRates != null && fxRates.TryGetValue(c, out var rate) && rate > 0 ? rate : 1d;
        var value = first.Notional * Rate(first.Currency);
        // Example: the first leg is 100 at rate 0.8, giving value 80. Receiving it with an MTM of
        // 5 leaves 75, while paying it would give 85.
        var residual = first.Direction == "Receive" ? value - group.ReportingMtm : value + group.ReportingMtm;
        // A residual of zero or below falls back to the first leg's value. With a second-currency
        // rate of 0.9, the 75 above becomes about 83.33.
        return Math.Max((residual > 0 ? residual : value) / Rate(currency), 1e-8);
    }
    /// <summary>
    /// Lines are grouped case-insensitively by position currency, and a blank currency falls into
    /// the reporting currency's group. The result is ordered by notional, largest first, so index 0
    /// is the main leg.
    /// </summary>
    static List<CurrencyLegCandidate> CurrencyCandidates(TptDerivativeGroup group, string reportingCurrency) => group.Lines.GroupBy(x => Currency(Text(x.Get("position_currency")), reportingCurrency), StringComparer.OrdinalIgnoreCase).Select(g=>{
        var amount=g.Sum(x=>Number(x.Get("nominal"),0));
        var exposure=g.Max(x=>Math.Abs(Number(x.Get("market_exposure_local"),0)));
        // The summed nominal is preferred. When it is effectively zero, the larger of the biggest
        // absolute local exposure and the group notional is used instead.
        var measure=Math.Abs(amount)>1e-12?Math.Abs(amount):Math.Max(exposure,group.Notional);
        // The count uses integer halving, so a leg is Pay when 1 of 1, 2 of 2 or 2 of 3 lines are
        // liabilities, or when the nominal sum is negative.
        var direction=g.Count(x=>IsLiabilityFlag(x.Get("asset_liability")))>g.Count()/2||amount<0?"Pay":"Receive";
        return new CurrencyLegCandidate(g.Key,Math.Max(measure,1e-8),direction,g.ToList());
    }).OrderByDescending(x=>x.Notional).ToList();
    static DerivativeLeg CurrencyLeg(CurrencyLegCandidate candidate,string direction, bool principalOnly)
    {
        // A principal-only leg carries no coupon or margin, pays once, and exchanges its notional
        // at maturity.
        if(principalOnly)return new DerivativeLeg(direction,candidate.Currency,candidate.Notional,"Principal",0,0,1,true,"RPI",string.Empty);
        // The first line that states a rate type is preferred, otherwise the first line. The
        // candidate's lines may still be empty.
        var rate=candidate.Lines.FirstOrDefault(x=>!string.IsNullOrWhiteSpace(Text(x.Get("interest_rate_type"))))??candidate.Lines.FirstOrDefault();
        // A blank type with an index name counts as Floating. Any result other than Fixed or
        // Floating, and a missing line, also ends up Floating.
        var rateType = rate == null ? string.Empty : Text(rate.Get("interest_rate_type")); var rt = rate==null?"Floating":(string.IsNullOrWhiteSpace(rateType)&&!string.IsNullOrWhiteSpace(Text(rate.Get("interest_index_name")))?"Floating":NormaliseRateType(rateType)); if(rt!="Fixed"&&rt!="Floating")rt="Floating";
        // Without a line, the coupon and margin are 0 and the frequency is 2. Currency legs always
        // exchange notional at maturity.
        return new DerivativeLeg(direction,candidate.Currency,candidate.Notional,rt,rate==null?0:RateFraction(rate.Get("coupon_rate")),rate==null?0:RateFraction(rate.Get("floating_margin")),rate==null?2:Frequency(rate.Get("coupon_frequency"),2),true,"RPI",rate==null?string.Empty:Text(rate.Get("interest_index_name")));
    }
    static (DerivativeLeg A, DerivativeLeg B) BuildRateLegs(TptDerivativeGroup group, string currency, double notional, string type, string inflationIndexType)
    {
        // Each line gives one leg, and only the first matching Receive and Pay legs are used.
        var legs = group.Lines.Select(line => RateLegFromLine(line, type, notional, inflationIndexType, currency)).ToList();
        // With no Receive leg, the first leg of any direction is taken. The Pay search then skips
        // that same instance.
        var receive = legs.FirstOrDefault(x => x.Direction== "Receive") ?? legs.FirstOrDefault();
        var pay = legs.FirstOrDefault(x => x.Direction== "Pay" && !ReferenceEquals(x, receive)) ?? legs.Skip(1).FirstOrDefault();
        // A missing receive leg is Inflation for a breakeven swap and Fixed otherwise. Its
        // notional is floored at 1e-8, it pays twice a year, and its notional is not exchanged.
        receive ??= new DerivativeLeg("Receive", currency, Math.Max(notional, 1e-8), type == "Breakeven Inflation Swap" ? "Inflation" : "Fixed", 0, 0, 2, false, inflationIndexType, string.Empty);
        // The default pay type complements the receive leg. For a breakeven swap Inflation pairs
        // with Fixed, and otherwise a Fixed receive leg pairs with Floating and anything else with
        // Fixed.
        var payType = type == "Breakeven Inflation Swap" ? (receive.RateType == "Inflation" ? "Fixed" : "Inflation") : (receive.RateType == "Fixed" ? "Floating" : "Fixed");
        pay ??= new DerivativeLeg("Pay", currency, Math.Max(notional, 1e-8), payType, 0, 0, 2, false, payType == "Inflation" ? inflationIndexType : "RPI", string.Empty);
        // Two lines of the same direction would otherwise give two Receive or two Pay legs, so the
        // pay leg's direction is flipped.
        if (receive.Direction == pay.Direction) pay = pay with { Direction = receive.Direction == "Receive" ? "Pay" : "Receive" };
        return (receive, pay);
    }
    static DerivativeLeg RateLegFromLine(TptLine line, string type, double notional, string inflationIndexType, string currency)
    {
        // A line is Pay when it is flagged as a liability or its nominal is negative. Otherwise it
        // is Receive.
        var direction = IsLiabilityFlag(line.Get("asset_liability")) || Number(line.Get("nominal"), 0) < 0 ? "Pay" : "Receive";
        var rawType = Text(line.Get("interest_rate_type"));
        var normalised = string.IsNullOrWhiteSpace(rawType) && !string.IsNullOrWhiteSpace(Text(line.Get("interest_index_name"))) ? "Floating" : NormaliseRateType(rawType);
        // Every leg of a basis swap is forced to Floating. In a breakeven swap a floating leg is
        // read as the inflation leg.
        var rt = type == "Interest Rate Basis Swap" ? "Floating" : type == "Breakeven Inflation Swap" && normalised == "Floating" ? "Inflation" : normalised;
        // The notional comes from the line's nominal, with the group notional passed as the
        // fallback to FirstNonZero. The result is taken as an absolute value and later floored at
        // 1e-8.
        var legNotional = Math.Abs(FirstNonZero(new[] { Number(line.Get("nominal"), 0), notional }));
        // Only Inflation legs carry the caller's index type, and all others get "RPI". A blank
        // position currency takes the caller's currency.
        return new DerivativeLeg(direction, Currency(Text(line.Get("position_currency")), currency), Math.Max(legNotional, 1e-8), rt, RateFraction(line.Get("coupon_rate")), RateFraction(line.Get("floating_margin")), Frequency(line.Get("coupon_frequency"), 2), false, rt == "Inflation" ? inflationIndexType : "RPI", Text(line.Get("interest_index_name")));
    }
    static void WriteDerivativeRow(NativeHeader header, int row, DerivativeModel model, DerivativeLeg leg, int legNumber)
    {
        // Every model field is repeated on each leg's row, with only the leg fields and leg number
        // changing. The hazard rate is 0 for a Single-Name CDS and 0.015 for every other type. A
        // Short position reverses the FRA and total-return directions.
        header.Set(row, model.Id, "DerivativeId"); header.Set(row, model.Name, "Name"); header.Set(row, model.Type, "Type"); header.Set(row, model.Counterparty, "Counterparty"); header.Set(row, model.CurrentMtmBase, "CurrentMtMBase"); header.Set(row, model.MaturityYears, "MaturityYears"); header.Set(row, model.MaturityDate, "MaturityDate"); header.Set(row, model.Notes, "Notes"); header.Set(row, legNumber, "Leg"); header.Set(row, leg.Direction, "Direction"); header.Set(row, leg.Currency, "Currency"); header.Set(row, leg.Notional, "Notional"); header.Set(row, leg.RateType, "RateType"); header.Set(row, leg.FixedRate, "FixedRate"); header.Set(row, leg.FloatingMargin, "FloatingMargin"); header.Set(row, leg.InflationIndexType, "InflationIndexType"); header.Set(row, leg.PaymentFrequency, "PaymentFrequency"); header.Set(row, leg.ExchangeNotionalAtMaturity, "ExchangeNotionalAtMaturity"); header.Set(row, model.ProtectionDirection, "ProtectionDirection"); header.Set(row, model.ReferenceEntity, "ReferenceEntity"); header.Set(row, model.ContractCouponBps, "ContractCouponBps"); header.Set(row, model.MarketSpreadBps, "MarketSpreadBps"); header.Set(row, model.Type == "Single-Name CDS" ? 0 : 0.015, "HazardRate"); header.Set(row, 0.4, "RecoveryRate"); header.Set(row, true, "AccrualOnDefault"); header.Set(row, "iTraxx Europe Main", "IndexFamily"); header.Set(row, "TPT proxy", "IndexSeries"); header.Set(row, "1", "IndexVersion"); header.Set(row, false, "Defaulted"); header.Set(row, 0.4, "RealizedRecovery"); header.Set(row, model.UnderlyingCqs, "UnderlyingCreditQualityStep"); header.Set(row, false, "Article180ExemptUnderlying"); header.Set(row, false, "IsRiskMitigationPolicy"); header.Set(row, false, "BasisRiskImmaterial"); header.Set(row, model.Position, "Position"); header.Set(row, model.Position == "Short" ? "Pay floating / receive fixed" : "Receive floating / pay fixed", "FraDirection"); header.Set(row, model.Position == "Short" ? "Pay total return" : "Receive total return", "TotalReturnDirection");
        // The forward start and reference period default to maturity capped at 0.5 and floored at
        // one day. For example, maturity 2 gives 0.5, 0.1 gives 0.1, and 0 gives 1/365. The
        // underlying tenor defaults to at least 0.25.
        header.Set(row, model.UnderlyingRiskType, "UnderlyingRiskType"); header.Set(row, model.UnderlyingName, "UnderlyingName"); header.Set(row, model.UnderlyingCurrency, "UnderlyingCurrency"); header.Set(row, model.SettlementCurrency, "SettlementCurrency"); header.Set(row, model.BroaderNotional, "BroaderNotional"); header.Set(row, model.Quantity, "Quantity"); header.Set(row, model.ContractMultiplier, "ContractMultiplier"); header.Set(row, model.ContractPrice, "ContractPrice"); header.Set(row, model.UnderlyingSpot, "UnderlyingSpot"); header.Set(row, model.UnderlyingSpot, "UnderlyingInitialPrice"); header.Set(row, model.StrikePrice, "StrikePrice"); header.Set(row, 0.2, "Volatility"); header.Set(row, 0.0, "IncomeYield"); header.Set(row, 0.0, "ExpectedPriceReturn"); header.Set(row, model.ForwardStartYears ?? Math.Max(1 / 365.0, Math.Min(model.MaturityYears, 0.5)), "ForwardStartYears"); header.Set(row, model.ReferencePeriodYears ?? Math.Max(1 / 365.0, Math.Min(model.MaturityYears, 0.5)), "ReferencePeriodYears"); header.Set(row, model.UnderlyingTenorYears ?? Math.Max(0.25, model.MaturityYears), "UnderlyingTenorYears"); header.Set(row, model.UnderlyingPaymentFrequency ?? 2, "UnderlyingPaymentFrequency"); header.Set(row, model.ContractRate ?? 0.03, "ContractRate"); header.Set(row, "Floating", "FinancingRateType"); header.Set(row, 0.03, "FinancingRate"); header.Set(row, 0.0, "FinancingMargin"); header.Set(row, 4, "FinancingPaymentFrequency");
        // Negative durations and initial margin are written as 0.
        header.Set(row, Math.Max(0, model.UnderlyingDuration), "UnderlyingModifiedDuration"); header.Set(row, 30.0, "UnderlyingConvexity"); header.Set(row, Math.Max(0, model.UnderlyingSpreadDuration), "UnderlyingSpreadDuration"); header.Set(row, model.UnderlyingSpreadStress, "UnderlyingSpreadStress"); header.Set(row, "Cash", "SettlementType"); header.Set(row, model.ExchangeTraded, "ExchangeTraded"); header.Set(row, model.CentrallyCleared, "CentrallyCleared"); header.Set(row, model.DailyMargined, "DailyMargined"); header.Set(row, Math.Max(0, model.InitialMarginBase), "InitialMarginBase"); header.Set(row, 0.0, "VariationMarginBase");
    }
    /// <summary>
    /// The category falls back to the family letter. Within family D the checks run in order:
    /// inflation wording wins over total-return markers, those over currency count, and the
    /// currency count over the basis-swap test. A family letter outside A to F throws
    /// InvalidDataException.
    /// </summary>
    static string DerivativeType(TptDerivativeGroup group) { var category = group.Lines.Select(x => x.Category).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? group.Family.ToString(); var text = string.Join(" ", group.Lines.SelectMany(x => new[] { Text(x.Get("instrument_name")), Text(x.Get("underlying_name")), Text(x.Get("interest_rate_type")) })).ToLowerInvariant(); var currencies = group.Lines.Select(x => Currency(Text(x.Get("position_currency")), string.Empty)).Concat(group.Lines.Select(x => Currency(Text(x.Get("underlying_currency")), string.Empty))).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).Count(); return group.Family switch { 'A' => category.Equals("A1", StringComparison.OrdinalIgnoreCase) ? "Equity Index Future" : category.Equals("A2", StringComparison.OrdinalIgnoreCase) ? IsShortTermRateFuture(group, text) ? "Interest Rate Future" : "Bond Future" : category.Equals("A3", StringComparison.OrdinalIgnoreCase)||text.Contains("fx")||text.Contains("currency") ? "FX Future" : (category.ToUpperInvariant() is "A5" or "A7" or "A8" or "A9") ? "Equity Index Future" : "Interest Rate Future", 'B' => category.Equals("B6", StringComparison.OrdinalIgnoreCase) ? "Payer Swaption" : "Call Option", 'C' => category.Equals("C6", StringComparison.OrdinalIgnoreCase) ? "Receiver Swaption" : "Put Option", 'D' => text.Contains("inflation") ? "Breakeven Inflation Swap" : category.ToUpperInvariant() is "D4" or "D5" or "D7" or "D8" or "D9" || text.Contains("total return") || Regex.IsMatch(text, @"\btrs\b") ? "Total Return Swap" : category.ToUpperInvariant() is "D2" or "D3" || currencies > 1 ? "Cross-Currency Swap" : IsInterestRateBasisSwap(group) ? "Interest Rate Basis Swap" : "Interest Rate Swap", 'E' => category.Equals("E1", StringComparison.OrdinalIgnoreCase) || text.Contains("forward rate agreement") || Regex.IsMatch(text, @"\bfra\b") ? "Forward Rate Agreement" : category.ToUpperInvariant() is "E7" or "E8" or "E9" ? "Total Return Swap" : "FX Forward", 'F' => "Single-Name CDS", _ => throw new InvalidDataException($"Unsupported derivative family {group.Family}.") }; }
    // An underlying CIC of family 7 marks a short-term rate future and one of
    // family 1 or 2 a bond future; otherwise the name decides.
    internal static bool IsShortTermRateFuture(string text, string underlyingCic)
    {
        if (CicFamily(underlyingCic) == '7') return true;
        if (CicFamily(underlyingCic) is '1' or '2') return false;
        // Otherwise the text must contain a listed benchmark or short-tenor term as a whole word,
        // ignoring case. For example, "3m sonia future" matches.
        return Regex.IsMatch(text, @"\b(sonia|sofr|euribor|€str|estr|ester|eonia|libor|saron|tonar?|tona|bbsw|cdor|corra|fed funds|federal funds|stir|eurodollar|short[- ]term interest|3m|1m|3-month|one-month|three-month|30-day|90-day)\b", RegexOptions.IgnoreCase);
    }
    /// <summary>
    /// The underlying CIC comes from the first line that has one, or is empty when none does.
    /// </summary>
    static bool IsShortTermRateFuture(TptDerivativeGroup group, string text) => IsShortTermRateFuture(text, group.Lines.Select(x => Text(x.Get("underlying_cic"))).FirstOrDefault(x => x.Length > 0) ?? string.Empty);
    /// <summary>
    /// Only the first line's category is checked, after upper-casing.
    /// </summary>
    static bool IsCompressedFamilyGroup(IReadOnlyList<TptLine> lines) => (lines.Select(x => x.Category.ToUpperInvariant()).FirstOrDefault() ?? string.Empty) is "D4" or "D5" or "D7" or "E7" or "D8" or "E8" or "D9" or "E9" or "E1";
    static bool IsInterestRateBasisSwap(TptDerivativeGroup group)
    {
        // A single line can never be a basis swap, since two floating legs are needed.
        if (group.Lines.Count < 2)
            return false;
        // Explicit basis-swap wording in any name field decides first.
        var text = string.Join(" ", group.Lines.SelectMany(x => new[] { Text(x.Get("instrument_name")), Text(x.Get("underlying_name")), Text(x.Get("interest_index_name")) })).ToLowerInvariant();
        if (text.Contains("basis swap") || text.Contains("basis-swap"))
            return true;
        // Failing that, every line's normalised rate type must be Floating.
        var types = group.Lines.Select(x => NormaliseRateType(Text(x.Get("interest_rate_type")))).ToList();
        return types.Count >= 2 && types.All(x => x == "Floating");
    }
}
