namespace MimeNo.Engine;

using MimeNo.Models;

/// <summary>
/// Loan prepayment ramps and the conversion of annual prepayment rates (CPR) to period rates,
/// including the deterministic stress of the CPR for a shift in the rate level.
/// </summary>
public static class PrepaymentModel
{
    public const string ConstantCpr = "Constant CPR";
    public const string PsaRamp = "PSA ramp";
    public const int PsaRampMonths = 30;
    public static readonly string[] Ramps = { ConstantCpr, PsaRamp };

    /// <summary>
    /// Blank or null input and the aliases "Constant" and "CPR" map to Constant CPR; anything
    /// unrecognised also yields Constant CPR but returns false so callers can flag it.
    /// </summary>
    public static bool TryNormalizeRamp(string? value, out string ramp)
    {
        var text = (value ?? string.Empty).Trim();
        if (text.Length == 0 || text.Equals(ConstantCpr, StringComparison.OrdinalIgnoreCase)
            || text.Equals("Constant", StringComparison.OrdinalIgnoreCase) || text.Equals("CPR", StringComparison.OrdinalIgnoreCase))
        {
            ramp = ConstantCpr;
            return true;
        }

        if (text.Equals(PsaRamp, StringComparison.OrdinalIgnoreCase) || text.Equals("PSA", StringComparison.OrdinalIgnoreCase))
        {
            ramp = PsaRamp;
            return true;
        }

        ramp = ConstantCpr;
        return false;
    }

    public static bool IsPsaRamp(string? value) => TryNormalizeRamp(value, out var ramp) && ramp == PsaRamp;

    /// <summary>
    /// Annual CPR at a given loan age in months. A PSA ramp pays the annual CPR in full from
    /// month 30 of the loan onwards; before that the ramp is linear from 0 to the plateau.
    /// </summary>
    public static double RampedAnnualCpr(double plateauCpr, string? ramp, double loanAgeMonths)
    {
        // Any ramp that is not PSA, including unrecognised text, pays the plateau CPR from month
        // 0.
        if (!IsPsaRamp(ramp))
        {
            return plateauCpr;
        }

        // Linear ramp capped at 1: loan age 15 months gives 15/30 = 0.5, so a 6% plateau ramps to
        // 3%; negative ages clamp to 0.
        var plateaued = Math.Clamp(loanAgeMonths / PsaRampMonths, 0d, 1d);
        return plateauCpr * plateaued;
    }

    /// <summary>
    /// Ramped annual CPR for a single outstanding loan: loan age is the pool's seasoning at
    /// projection start plus the age of the asset at the evaluation time.
    /// </summary>
    public static double RampedAnnualCpr(AssetInput asset, double timeYears)
        => RampedAnnualCpr(asset.AnnualPrepayment, asset.PrepaymentRamp,
            Math.Max(0, asset.PrepaymentSeasoningMonths) + Math.Max(0d, timeYears) * 12d);

    /// <summary>
    /// CPR under a deterministic rate stress: the CPR falls exponentially with the rate rise,
    /// scaled by the rate sensitivity (rate up, less prepayment).
    /// </summary>
    public static double StressedAnnualCpr(double annualCpr, double rateSensitivity, double rateDelta)
        => Math.Clamp(Math.Max(0d, annualCpr) * Math.Exp(-Math.Max(0d, rateSensitivity) * rateDelta), 0d, 0.999999);

    /// <summary>
    /// Compounds the survival over the year: annual 10% at frequency 12 gives 1 - 0.9^(1/12) ≈
    /// 0.874% a month. Clamping below 1 keeps the power finite, and a frequency below 1 counts as
    /// annual.
    /// </summary>
    public static double AnnualProbabilityToPeriod(double annualProbability, int frequency)
        => annualProbability <= 0d ? 0d : 1d - Math.Pow(1d - Math.Clamp(annualProbability, 0d, 0.999999), 1d / Math.Max(1, frequency));
}
