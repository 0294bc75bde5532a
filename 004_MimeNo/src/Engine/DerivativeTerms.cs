using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>
/// Shared derivative term helpers, so that every calculation applies the same rules for options,
/// swaptions, clearing, notionals and exposure maturity.
/// </summary>
public static class DerivativeTerms
{
    public static bool IsWrittenOption(DerivativeInput d)
        => (DerivativeCatalog.IsOption(d.DerivativeType) ||
            DerivativeCatalog.IsSwaption(d.DerivativeType)) &&
           BroaderDerivativeCatalog.PositionSign(d.BroaderTerms.Position) < 0.0;

    public static bool IsPayerSwaption(DerivativeInput d)
        => d.DerivativeType.Equals("Payer Swaption", StringComparison.OrdinalIgnoreCase);

    public static bool IsPhysicalSwaption(DerivativeInput d)
        => DerivativeCatalog.IsSwaption(d.DerivativeType) &&
           d.BroaderTerms.SettlementType.Equals("Physical", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Expiry is floored at one day, so a zero or negative forward start still gives a positive
    /// expiry.
    /// </summary>
    public static double SwaptionExpiryYears(DerivativeInput d)
        => Math.Max(1.0 / 365.0, d.BroaderTerms.ForwardStartYears);

    public static DateTime SwaptionExpiryDate(RunModel run, DerivativeInput d)
        => DateAfter(run.ValuationDate, SwaptionExpiryYears(d));

    /// <summary>
    /// Outstanding maturity used for exposure. A physical swaption's exposure horizon is the expiry
    /// plus the underlying-swap tenor; other swaptions use the expiry only. Other derivatives use the
    /// maturity date when given, otherwise the maturity in years.
    /// </summary>
    public static double ExposureMaturityYears(RunModel run, DerivativeInput d)
    {
        if (DerivativeCatalog.IsSwaption(d.DerivativeType))
        {
            // Non-finite terms count as zero, and negatives are clamped, so exposure maturity is
            // never negative or NaN.
            var expiry = Math.Max(0.0, Finite(d.BroaderTerms.ForwardStartYears));
            if (!IsPhysicalSwaption(d))
                return expiry;

            // Physical settlement: expiry plus the contractual underlying tenor.
            return expiry + Math.Max(0.0, Finite(d.BroaderTerms.UnderlyingTenorYears));
        }

        if (d.MaturityDate.HasValue)
            return Math.Max(0.0, (d.MaturityDate.Value.Date - run.ValuationDate.Date).TotalDays / 365.25);

        return Math.Max(0.0, Finite(d.MaturityYears));
    }

    public static bool IsSingleCurrencyFloatFloat(DerivativeInput d)
        => DerivativeCatalog.UsesLegacyTwoLegModel(d.DerivativeType) &&
           d.Leg1.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase) &&
           d.Leg2.RateType.Equals("Floating", StringComparison.OrdinalIgnoreCase) &&
           d.Leg1.Currency.Equals(d.Leg2.Currency, StringComparison.OrdinalIgnoreCase);

    public static bool IsCentrallyCleared(DerivativeInput d)
        => d.BroaderTerms.ExchangeTraded || d.BroaderTerms.CentrallyCleared;

    /// <summary>
    /// Larger of the two legs' absolute notionals, each converted with the supplied FX function.
    /// </summary>
    public static double TwoLegNotional(DerivativeInput d, Func<string, double> fx)
        => Math.Max(
            Math.Abs(d.Leg1.Notional) * fx(d.Leg1.Currency),
            Math.Abs(d.Leg2.Notional) * fx(d.Leg2.Currency));

    /// <summary>
    /// Builds the interest rate swap a swaption exercises into: it starts at expiry, runs for the
    /// underlying tenor in the settlement currency, and pays fixed for a bought payer or a sold
    /// receiver swaption.
    /// </summary>
    public static DerivativeInput ExercisedSwap(RunModel run, DerivativeInput swaption)
    {
        var terms = swaption.BroaderTerms;
        var exerciseDate = SwaptionExpiryDate(run, swaption);
        var swapMaturity = DateAfter(exerciseDate, Math.Max(1.0 / 365.0, terms.UnderlyingTenorYears));
        // Pays fixed for a bought payer or a sold receiver: payer flag equal to long position.
        var paysFixed = IsPayerSwaption(swaption) == (BroaderDerivativeCatalog.PositionSign(terms.Position) > 0.0);
        // Frequency below one is raised to one payment per year.
        var frequency = Math.Max(1, terms.UnderlyingPaymentFrequency);
        DerivativeLegInput Leg(bool fixedLeg) => new()
        {
            Direction = fixedLeg == paysFixed ? "Pay" : "Receive",
            Currency = terms.SettlementCurrency,
            Notional = terms.Notional,
            RateType = fixedLeg ? "Fixed" : "Floating",
            FixedRate = fixedLeg ? terms.ContractRate : 0,
            PaymentFrequency = frequency
        };
        return new DerivativeInput
        {
            Id = swaption.Id,
            Name = swaption.Name + " — exercised into the swap",
            DerivativeType = "Interest Rate Swap",
            Counterparty = swaption.Counterparty,
            StartDate = exerciseDate,
            MaturityDate = swapMaturity,
            MaturityYears = CouponSchedule.YearsBetween(run.ValuationDate, swapMaturity),
            Leg1 = Leg(true), Leg2 = Leg(false),
            BroaderTerms = new BroaderDerivativeTermsInput
            {
                SettlementCurrency = terms.SettlementCurrency,
                UnderlyingCurrency = terms.SettlementCurrency,
                ExchangeTraded = terms.ExchangeTraded,
                CentrallyCleared = terms.CentrallyCleared
            },
            CsaDiscountSpreadBp = swaption.CsaDiscountSpreadBp,
            IcsCredit = swaption.IcsCredit.Copy(),
            IcsNdsr = swaption.IcsNdsr.Copy(),
            Notes = swaption.Notes
        };
    }

    public static DateTime DateAfter(DateTime from, double years)
    {
        var months = years * 12.0;
        var roundedMonths = Math.Round(months);
        // Whole-month terms use calendar months, e.g. 0.5 years adds 6 months; the 12000-month
        // bound keeps the int cast and AddMonths in range.
        if (Math.Abs(months - roundedMonths) < .000001 &&
            roundedMonths >= 0 && roundedMonths < 12000)
            return from.Date.AddMonths((int)roundedMonths);

        // Terms that are not a whole number of months are added as calendar days at 365.25 days per
        // year; negative terms give the start date.
        return from.Date.AddDays(Math.Max(0.0, Math.Round(years * 365.25)));
    }

    private static double Finite(double value) => double.IsFinite(value) ? value : 0.0;
}
