using MimeNo.Models;

namespace MimeNo.Services;

public static partial class TptWorkbookAdapter
{
    /// <summary>
    /// One Derivatives-table contract from a derivative group, or from one of the two-leg contracts
    /// its legs were paired into: its fair value (the reported market values of its own rows, field
    /// 24), maturity and legs, and the terms its type needs: the reference entity and coupon of a
    /// credit default swap; the underlying, its price, quantity and contract size of a future or
    /// option, scaled so that the contract's exposure is the one the report discloses (field 28; for
    /// an option field 28 over its |delta|, field 93); the expiry, tenor and strike of a swaption and
    /// the reference period and rate of an FRA. The contract carrying the group's collateral (field
    /// 139) takes it as its initial margin.
    /// </summary>
    private static DerivativeModel BuildDerivativeModel(TptDerivativeGroup group, TptReport report,
        Dictionary<string, double> fxRates, ContractPlan? contract)
    {
        var lines = contract?.Lines ?? group.Lines;
        var type = contract?.Type ?? DerivativeType(group);
        if (type == "Single-Name CDS" && LooksLikeCreditIndex(group)) type = "CDS Index";
        string First(string field) => lines.Select(x => Text(x.Get(field))).FirstOrDefault(x => x.Length > 0) ?? string.Empty;
        object? FirstValue(string field) => lines.Select(x => x.Get(field)).FirstOrDefault(x => Text(x).Length > 0);
        double Rate(string currency) => fxRates.TryGetValue(currency, out var rate) && rate > 0 ? rate : 1d;

        var id = contract?.Id ?? group.Key;
        var valuation = report.ValuationDate.Date;
        var currency = Currency(First("position_currency"), report.ReportingCurrency);
        var notional = Math.Max(group.Notional, 1e-8);
        var termNotes = new List<string>();
        var maturity = lines.Select(x => Date(x.Get("maturity_date"))).Max();

        SwaptionTerms? swaption = null;
        FraTerms? fra = null;
        if (type is "Payer Swaption" or "Receiver Swaption")
        {
            swaption = SwaptionTermsFrom(valuation, Date(FirstValue("call_put_date")), maturity,
                Date(FirstValue("underlying_maturity")), FirstValue("strike"), FirstValue("underlying_coupon_rate"),
                FirstValue("underlying_coupon_frequency"), FirstValue("coupon_frequency"), currency,
                First("instrument_name"), First("exercise_type"));
            termNotes.Add(swaption.Note);
            // The option's own maturity is its expiry; the swap it gives runs on from there.
            maturity = valuation.AddDays(swaption.ExpiryYears * 365.25);
        }
        else if (type == "Forward Rate Agreement")
        {
            fra = FraTermsFrom(valuation, Date(FirstValue("effective_date")), maturity, Date(FirstValue("underlying_maturity")),
                FirstValue("coupon_rate"), FirstValue("strike"), First("interest_index_id"), First("interest_index_name"),
                First("instrument_name"));
            termNotes.Add(fra.Note);
            maturity ??= valuation.AddDays((fra.StartYears + fra.PeriodYears) * 365.25);
        }
        if (maturity is null)
        {
            group.Warnings.Add($"{type} {id}: no maturity date (field 39); one year from the valuation date was used.");
            maturity = valuation.AddYears(1);
        }
        var maturityYears = Math.Max(1 / 365.25, (maturity.Value - valuation).TotalDays / 365.25);

        // Written options, sold futures and the pay side of a forward are short.
        var shortPosition = Number(FirstValue("quantity"), 0d) < 0 || Number(FirstValue("nominal"), 0d) < 0
            || lines.Any(x => IsLiabilityFlag(x.Get("asset_liability")));
        var position = shortPosition ? "Short" : "Long";

        // A currency future or option pays in its position currency on another currency: the
        // underlying's (field 71), else the report's other currency.
        var underlyingCurrency = Currency(First("underlying_currency"), currency);
        var currencyUnderlying = type == "FX Future" || lines.Any(l => l.Category is "B3" or "C3");
        if (currencyUnderlying && underlyingCurrency.Equals(currency, StringComparison.OrdinalIgnoreCase))
            underlyingCurrency = currency.Equals(report.ReportingCurrency, StringComparison.OrdinalIgnoreCase)
                ? LargestForeignCurrency(report, currency) ?? currency
                : report.ReportingCurrency;

        DerivativeLeg leg1, leg2;
        var protection = string.Empty;
        double couponBps = 0, spreadBps = 0;
        if (contract != null)
        {
            (leg1, leg2) = (contract.Leg1, contract.Leg2);
        }
        else if (type is "FX Forward" or "Cross-Currency Swap")
        {
            (leg1, leg2) = BuildCurrencyLegs(group, report, type == "FX Forward", fxRates);
        }
        else if (type is "Interest Rate Swap" or "Interest Rate Basis Swap" or "Breakeven Inflation Swap")
        {
            var inflation = type == "Breakeven Inflation Swap" ? InferInflationIndex(group) : new InflationIndexSelection("RPI", string.Empty);
            if (inflation.Note.Length > 0) group.Notes.Add(inflation.Note);
            (leg1, leg2) = BuildRateLegs(group, currency, notional, type, inflation.IndexType);
        }
        else if (type is "Single-Name CDS" or "CDS Index")
        {
            protection = CreditProtectionDirection(group);
            var buyer = protection == "Buy Protection";
            // The running coupon (field 33); without one the standard 100 bp coupon is taken.
            var coupon = QuotedRate(FirstValue("coupon_rate"));
            if (coupon is null) termNotes.Add("CDS coupon not disclosed (field 33): the standard 100 bp was used.");
            couponBps = (coupon ?? 0.01) * 10000;
            // The market spread is the valuation z-spread (field 130) where reported, else the coupon.
            var zSpread = SpreadFraction(FirstValue("z_spread"));
            spreadBps = Math.Abs(zSpread) > 1e-12 ? zSpread * 10000 : couponBps;
            var frequency = Frequency(FirstValue("coupon_frequency"), 4);
            leg1 = new DerivativeLeg(buyer ? "Pay" : "Receive", currency, notional, "CDS Premium", couponBps / 10000, 0, frequency, false);
            leg2 = new DerivativeLeg(buyer ? "Receive" : "Pay", currency, notional, "CDS Protection", 0, 0, frequency, false);
        }
        else
        {
            // A future, option, swaption, FRA or total return swap is valued on its own terms
            // below; its legs only name its currency and size.
            var frequency = Frequency(FirstValue("coupon_frequency"), 2);
            leg1 = new DerivativeLeg("Receive", currency, notional, "Fixed", 0, 0, frequency, false);
            leg2 = new DerivativeLeg("Pay", currency, notional, "Fixed", 0, 0, frequency, false);
        }

        var riskType = UnderlyingRiskType(group, type);
        var underlyingCic = First("underlying_cic");
        var duration = Number(FirstValue("modified_duration"), 0d);
        var spreadDuration = FirstNonZero(Number(FirstValue("expected_credit_sensitivity"), 0d), Number(FirstValue("credit_sensitivity"), 0d), duration);
        var spreadStress = 0d;
        if (IsBroaderDerivative(type) && riskType == "Bond / loan")
        {
            (spreadStress, var spreadNote) = UnderlyingSpreadShock(underlyingCic, First("underlying_issuer_country"),
                underlyingCurrency, Cqs(FirstValue("underlying_cqs")), spreadDuration, report.Regime);
            termNotes.Add(spreadNote);
        }

        // The underlying's price (field 72); a currency underlying is quoted at the report's
        // rates, and an undisclosed price is taken as 100 (the contract's base value is anchored
        // to its reported market value in any case).
        var quantity = Math.Abs(Number(FirstValue("quantity"), 0d));
        var contractSize = Math.Abs(Number(FirstValue("contract_size"), 0d));
        var spot = Math.Abs(Number(FirstValue("underlying_price"), 0d));
        if (currencyUnderlying && spot < 1e-12) spot = Rate(underlyingCurrency) / Rate(currency);
        if (spot < 1e-12 && (DerivativeCatalog.IsFuture(type) || DerivativeCatalog.IsOption(type) || DerivativeCatalog.IsTrs(type)))
        {
            spot = 100;
            group.Warnings.Add($"{type} {id}: the underlying's price (field 72) is not reported; 100 was used.");
        }
        var strike = Math.Abs(Number(FirstValue("strike"), 0d));
        if (DerivativeCatalog.IsOption(type) && strike < 1e-12)
        {
            strike = spot;
            termNotes.Add("Strike not disclosed (field 61): at the money.");
        }

        double? forwardStart = swaption?.ExpiryYears ?? fra?.StartYears;
        double? referencePeriod = fra?.PeriodYears;
        if (type == "Interest Rate Future")
        {
            // A short-rate future fixes the rate of its index period (fields 34 and 36, else a
            // quarter) from its expiry.
            forwardStart = maturityYears;
            referencePeriod = IndexTenorYears(First("interest_index_id")) ?? IndexTenorYears(First("interest_index_name")) ?? 0.25;
        }

        // Futures and options: the model's exposure is quantity × contract size × underlying
        // price; the report's (field 28, for an option over |delta|) sets the contract size, and
        // the report's own contract size (field 20) stands only when field 28 is not reported.
        var fx = Rate(currency);
        if (quantity < 1e-12) quantity = 1;
        if (contractSize < 1e-12) contractSize = 1;
        var multiplier = contractSize;
        if (DerivativeCatalog.IsFuture(type) || DerivativeCatalog.IsOption(type))
        {
            var exposure = SourceMarketExposureBase(group);
            group.SourceMarketExposureBase = exposure;
            group.RawContractUnitExposureBase = Math.Abs(quantity * contractSize * spot * fx);
            var target = exposure;
            if (DerivativeCatalog.IsOption(type))
            {
                group.SourceDelta = Number(FirstValue("delta"), 0d);
                target = Math.Abs(group.SourceDelta) > 1e-6 ? exposure / Math.Abs(group.SourceDelta) : 0d;
            }
            if (target > 1e-8 && spot > 1e-12)
                multiplier = target / (quantity * spot * fx);
            else
                group.Warnings.Add($"{type} {id}: no market exposure (field 28{(DerivativeCatalog.IsOption(type) ? " or delta, field 93" : string.Empty)}) is reported; the contract size (field 20) was kept.");
            group.ModelContractUnitExposureBase = Math.Abs(quantity * multiplier * spot * fx);
        }

        CalibrationKind? calibration = DerivativeCatalog.IsOption(type) ? CalibrationKind.Volatility
            : swaption != null ? swaption.Strike is null ? CalibrationKind.AtmStrikeAndVolatility : CalibrationKind.Volatility
            : fra is { ContractRate: null } ? CalibrationKind.FraRate
            : null;

        var name = First("instrument_name");
        var rows = string.Join(", ", lines.Select(x => x.IsLookThrough ? x.Label : x.Row.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        var notes = $"TPT {type} from source {(lines.Count == 1 ? "row" : "rows")} {rows}." + (termNotes.Count > 0 ? " " + string.Join(" ", termNotes) : string.Empty);
        return new DerivativeModel(
            id,
            name.Length > 0 ? name : id,
            type,
            First("counterparty") is { Length: > 0 } counterparty ? counterparty : First("issuer"),
            lines.Sum(x => Number(x.Get("market_value_reporting"), 0d)),
            maturityYears,
            maturity.Value,
            notes,
            leg1,
            leg2,
            protection,
            type is "Single-Name CDS" or "CDS Index" ? (First("underlying_name") is { Length: > 0 } entity ? entity : name) : string.Empty,
            couponBps,
            spreadBps,
            CqsText(FirstValue("underlying_cqs") ?? FirstValue("cqs")),
            position,
            riskType,
            First("underlying_name") is { Length: > 0 } underlying ? underlying : name,
            underlyingCurrency,
            currency,
            notional,
            quantity,
            multiplier,
            spot,
            spot,
            strike,
            duration,
            spreadDuration,
            contract is null or { CarriesCollateral: true } ? group.Collateral : 0d,
            DerivativeCatalog.IsFuture(type),
            DerivativeCatalog.IsFuture(type),
            DerivativeCatalog.IsFuture(type))
        {
            SourceLines = lines,
            ForwardStartYears = forwardStart,
            ReferencePeriodYears = referencePeriod,
            UnderlyingTenorYears = swaption?.TenorYears,
            UnderlyingPaymentFrequency = swaption?.PaymentFrequency,
            ContractRate = swaption?.Strike ?? fra?.ContractRate,
            Calibration = calibration,
            UnderlyingSpreadStress = spreadStress,
        };
    }
}
