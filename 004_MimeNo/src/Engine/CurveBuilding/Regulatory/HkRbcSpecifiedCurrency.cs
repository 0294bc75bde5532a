namespace MimeNo.Engine.CurveBuilding.Regulatory;
public sealed partial record HkRbcSpecifiedCurrency(
    string Currency,
    string RateType,
    int? CouponFrequency,
    double CreditRiskAdjustmentBps,
    double LastLiquidYears,
    double ConvergenceYears,
    string ReferenceInstruments,
    double Ufr)
{
    /// <summary>
    /// Fixed citation text, the same for every currency regardless of its LastLiquidYears value.
    /// </summary>
    public string LastLiquidBasis => "Sch. 4 Table 1";

    /// <summary>Whether Table 1 takes the currency's curve from swap rates (bootstrapped at its
    /// coupon frequency) rather than zero coupon government bond rates.</summary>
    public bool IsSwap => RateType == "Swap";
}
