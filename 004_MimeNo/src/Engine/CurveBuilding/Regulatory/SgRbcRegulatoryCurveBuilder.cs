using MimeNo.Engine.CurveBuilding.Ics;
using MimeNo.Engine.Singapore;
using MimeNo.Models;

namespace MimeNo.Engine.CurveBuilding.Regulatory;

/// <summary>
/// Builds the risk-free rate curve the SG RBC 2 workings model (the "SGRBC" tab) for each
/// listed currency: government bond spot rates up to the last liquid point, extrapolated by
/// Smith–Wilson to the ultimate forward rate over the convergence period of MAS Notice 133
/// Appendix 3C.
/// </summary>
/// <remarks>
/// <para>RiskFree only: the SG RBC 2 engine applies the Table 4E interest rate adjustments at
/// run time, and each liability adds its own illiquidity premium or matching adjustment — none
/// of it is a curve. A built currency's supplied AdverseUp and AdverseDown curves are set aside
/// with its supplied RiskFree curve.</para>
/// </remarks>
public static partial class SgRbcRegulatoryCurveBuilder
{
    public const string Sheet = "SGRBC";
    public const string TableCurves = "SgRbcCurves";
    public const string TableFit = "SgRbcFit";
    public const string TableBootstrap = "SgRbcBootstrap";

    public const string ParameterSource = "MAS Notice 133 Appendix 3C";

    /// <summary>0.5 bp — the convergence tolerance MAS Notice 133 Appendix 3C sets for α.</summary>
    public const double DefaultConvergenceToleranceBps = 0.5;

    /// <summary>α is a multiple of 0.05.</summary>
    public const double AlphaStep = 0.05;

    /// <summary>The default convergence point, 60 years.</summary>
    public const double DefaultConvergencePointYears = 60.0;

    /// <summary>The default maximum maturity, 100 years.</summary>
    public const double DefaultMaxMaturityYears = 100.0;

    public const string ExtrapolationAssumption = "Model assumption: MAS Notice 133 Appendix 3C sets the three segments of the risk-free curve, the last liquid point, convergence period and UFR of each listed currency, and the alpha (the lowest multiple of 0.05 that brings the forward rate at the end of the convergence period within 0.5 bp of the UFR). The curve builder also: takes the government bond spot rates between the quoted terms by linear interpolation (par yields are bootstrapped first, with their own coupon frequency); fits the Smith–Wilson curve to the spot rates at every whole year to the last liquid point; compares the forward rate with the UFR in continuous compounding, as EIOPA's convergence criterion does; and holds the forward rate at the UFR exactly after the convergence period. Check the built curves against your own Appendix 3C curves.";

    public const string RiskFreeOnly = "Only RiskFree is built: the SG RBC 2 engine applies the Table 4E interest rate adjustments to it at run time (each at most 200 bp), so the factor overrides of the SGRBC tab apply, and adds the illiquidity premium or matching adjustment of each liability itself (they are not part of the curve). A built currency's supplied AdverseUp and AdverseDown curves are set aside with its supplied RiskFree curve.";

    /// <summary>
    /// The last liquid point, convergence period (years) and ultimate forward rate of a listed
    /// currency, from the shared Appendix 3C catalogue (<see cref="SgRbcFactors.CurveParameters"/>).
    /// <c>null</c> for a currency MAS does not list.
    /// </summary>
    public static (double LastLiquidYears, double ConvergenceYears, double Ufr)? Parameters(
        string currency)
    {
        (double, double, double)? p = SgRbcFactors.CurveParameters(
            HkRbcItemCatalog.NormalizeCurrency(currency));
        // Re-packs the catalogue tuple into this method's named shape; a currency the catalogue
        // does not list stays null.
        return p is { } v ? (v.Item1, v.Item2, v.Item3) : null;
    }

    /// <summary>The currencies MAS tables.</summary>
    public static IReadOnlyList<string> Currencies => SgRbcFactors.CurveCurrencies;

    public static RegulatoryCurveBuild Build(RegulatoryCurveData data)
    {
        // The data must not be null; an empty SgRbc list gives an empty build with no messages.
        ArgumentNullException.ThrowIfNull(data);
        RegulatoryCurveBuild build = new();
        // The assumption and scope notes are logged once per run, and only when there is at least
        // one SGRBC row, so an empty sheet leaves the log and provenance untouched.
        if (data.SgRbc.Count > 0)
        {
            // Always visible in the run log — the interpolation, fit and convergence test are
            // model assumptions on top of the Appendix 3C parameters.
            build.Warning("MODEL_ASSUMPTION", ExtrapolationAssumption, Sheet, string.Empty);
            build.Provenance.Add(("ModelAssumption", ExtrapolationAssumption));
            build.Information("RISK_FREE_ONLY", RiskFreeOnly, Sheet, string.Empty);
            build.Provenance.Add(("Scope", RiskFreeOnly));
        }
        HashSet<string> built = new(StringComparer.OrdinalIgnoreCase);

        foreach (SgRbcCurveSpec spec in data.SgRbc)
        {
            string currency = HkRbcItemCatalog.NormalizeCurrency(spec.Currency);
            // A blank or missing currency normalises to an empty string; such rows are reported
            // and never reach the builder.
            if (currency.Length == 0)
            {
                build.Error("CURRENCY", "An SGRBC row has no Currency.", Sheet, string.Empty);
                continue;
            }

            // Compared after normalisation and case-insensitively, so RMB, CNH and CNY count as
            // one currency; the first row wins and later ones are reported and skipped.
            if (!built.Add(currency))
            {
                build.Error("DUPLICATE", "The SGRBC sheet has " + currency +
                    " more than once (RMB and CNH are read as CNY).", Sheet, currency);
                continue;
            }

            // Each currency builds inside its own guard, so a failure in one currency is logged
            // against it and the loop goes on to the rest.
            build.Guarded(currency, Sheet, () => BuildCurrency(data, spec, currency, build));
        }
        return build;
    }

    private static bool IsNotGovernment(string instrument)
    {
        // Only letters are compared, so spacing, hyphens and digits in the instrument name do not
        // matter; a name with no letters is never treated as non-government.
        string letters = new(instrument.Where(char.IsLetter).ToArray());
        string u = letters.ToUpperInvariant();
        return u.Length > 0 && (u.Contains("SWAP", StringComparison.Ordinal) ||
            u.Contains("CORPORATE", StringComparison.Ordinal) ||
            u.Contains("PROVINCIAL", StringComparison.Ordinal) ||
            u.Contains("INDEX", StringComparison.Ordinal) ||
            u.Contains("SPREAD", StringComparison.Ordinal) ||
            u.Contains("OIS", StringComparison.Ordinal));
    }

    private static double Forward(Func<double, double> zero, double t)
    {
        double h = 0.0001;
        // Clamped at 1e-6 so t near zero never evaluates the zero curve at a negative maturity;
        // the divisor uses tb − ta, so the quotient stays correct when the clamp shortens the left
        // step.
        double ta = Math.Max(1e-6, t - h);
        double tb = t + h;
        // Central difference of t·ln(1+z(t)), the log of the discount factor, so the result is the
        // instantaneous forward in continuous compounding, the basis the UFR comparison uses. A
        // step of 1 bp of a year either side, e.g. t = 60 compares 59.9999 and 60.0001.
        return ((tb * Math.Log(1.0 + zero(tb))) - (ta * Math.Log(1.0 + zero(ta)))) / (tb - ta);
    }
}
