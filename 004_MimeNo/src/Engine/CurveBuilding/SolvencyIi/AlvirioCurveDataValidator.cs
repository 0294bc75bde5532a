/*
 * Checks a curve-data package and its run settings before a curve build, and returns every problem
 * found as a list of issues. Each issue is graded error, warning or information and is stamped
 * with the run id and an input location. Validate runs its checks in a fixed order. It starts with
 * run-setting ranges and the macro VA peer note. Next comes a trial build of the base risk-free
 * curve, together with the parameter and overlap checks that need it. Model-bond, cash-flow and
 * interest-rate shock checks follow, each gated by its mode. Exceptions from the curve factory are
 * caught and recorded as errors, so a bad input there does not stop the later checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// Validates package-owned curve inputs. This validator is deliberately strict
/// about schema-critical values but does not read the source workbook.
/// </summary>
public sealed class AlvirioCurveDataValidator
{
    /// <summary>
    /// One factory instance serves the base-curve trial build and every RCS override-currency
    /// build; each of these calls sits inside a try.
    /// </summary>
    private readonly RfrCurveFactory _curveFactory = new RfrCurveFactory();

    /// <summary>
    /// No check short-circuits the others. Every rule that applies is evaluated and its issues are
    /// added, so one call reports all problems at once; an empty list means nothing was flagged.
    /// </summary>
    public List<CurveBuildIssue> Validate(AlvirioCurveData package, AlvirioCurveSettings settings)
    {
        var issues = new List<CurveBuildIssue>();

        // The local helpers capture both the issue list and settings.RunId, so every issue carries
        // the run id, even when RunId is the value being reported as missing.
        void Error(string code, string message, string location) =>
            issues.Add(new CurveBuildIssue(CurveBuildSeverity.Error, code, message, location, settings.RunId));

        void Warning(string code, string message, string location) =>
            issues.Add(new CurveBuildIssue(CurveBuildSeverity.Warning, code, message, location, settings.RunId));

        if (string.IsNullOrWhiteSpace(settings.RunId))
        {
            Error("RUN_ID", "RunId is required.", "Runs");
        }

        // The two VA routes exclude each other; turning both flags on is an error whatever the
        // other settings are.
        if (settings.UseUSA && settings.UseMacroVA)
        {
            Error("VA_ROUTE", "UseUSA and UseMacroVA cannot both be Yes.", "Runs");
        }

        // Zero counts as missing here: the USA route needs OwnPortfolioRcs strictly above 0.
        if (settings.UseUSA && settings.OwnPortfolioRcs <= 0d)
        {
            Error("USA_RCS", "UseUSA requires a positive OwnPortfolioRcs.",
                "Runs");
        }

        if (settings.MaxMaturityYears < 1)
        {
            Error("HORIZON", "Maximum maturity must be positive.", "Runs");
        }

        // The range is inclusive: 0 and 1 both pass, while -0.01 or 1.01 fail.
        if (settings.GeneralApplicationRatio is < 0d or > 1d)
        {
            Error("GAR", "GeneralApplicationRatio must be between 0 and 1.", "Runs");
        }

        if (settings.MacroScale <= 0d)
        {
            Error("MACRO_SCALE", "MacroScale must be positive.", "Runs");
        }

        if (settings.DirectCssr is < 0d or > 1d)
        {
            Error("CSSR_RANGE", "Direct CSSR must be between 0 and 1.", "Runs");
        }

        // This combination is only a warning. It is accepted, and the message explains that VA
        // recalculation follows from RCS recalculation.
        if (settings.RecalculateRcsUnderKRD && !settings.RecalculateVAUnderKRD)
        {
            Warning("KRD_RCS_VA",
                "RCS is recalculated under key-rate shocks, so VA will also be recalculated.",
                "Runs");
        }

        // The peer-country lookup runs only when the macro route is really used; a null result
        // adds no issue.
        if (settings.UseMacroVA && !settings.UseUSA)
        {
            var cp = VaCalculator.Country(package, settings);

            if (cp != null && cp.UsesPeer)
            {
                issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Information,
                    "MACRO_VA_PEER",
                    $"{cp.Country} uses the government bonds of a peer country ({cp.PeerCountry}): its macro VA is zero.",
                    "CountryParameters", settings.RunId));
            }
        }

        // Everything that needs the built base curve sits inside this try. Any exception from the
        // build, the parameter lookup or the overlap check becomes one RFR_INPUTS error, and the
        // rest of the block is skipped.
        try
        {
            CurrencyCurveResult curve = _curveFactory.Build(package, settings,
                settings.CurveDataSetId, settings.Currency);

            // One point per whole year is expected: with MaxMaturityYears 150, the built curve
            // must hold exactly 150 entries.
            if (curve.Curve.Count != settings.MaxMaturityYears)
            {
                Error("CURVE_LENGTH", "The base RFR did not reach the requested horizon.",
                    "MarketCurves");
            }

            // Currency matching ignores case, and only the first matching row is used when several
            // rows share the currency and data set.
            CurrencyParameterInput? parameters = package.CurrencyParameters
                .ByDataSet(settings.CurveDataSetId, x => x.DataSetId,
                    x => x.Currency.Equals(settings.Currency, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();

            // The FSP and LLFR-against-DLT check applies only in Override parameter mode, and only
            // when a parameter row exists for this currency and data set.
            if (parameters != null &&
                settings.CurveParameterMode == CurveParameterMode.Override)
            {
                // A null or empty parse result turns the check off instead of flagging every
                // maturity.
                SortedSet<double>? dlt = DltTenors.Parse(parameters.DltTenors);

                if (dlt != null && dlt.Count > 0)
                {
                    // Example: DLT tenors 1 to 20, 25 and 30; FSP 20; LLFR components at 20, 25,
                    // 30 and 40, with 40 at weight zero. The zero-weight row is dropped, leaving
                    // 20, 25 and 30 plus the FSP of 20. Each of these lies within 1e-9 of a DLT
                    // tenor, so there is no warning. A component at 40 with a nonzero weight would
                    // be listed once.
                    var mismatches = package.LlfrComponents
                        .ByDataSet(settings.CurveDataSetId, x => x.DataSetId,
                            x => x.Currency.Equals(settings.Currency, StringComparison.OrdinalIgnoreCase) &&
                                 x.Weight != 0d)
                        .Select(x => x.MaturityYears)
                        .Append(parameters.FspYears)
                        .Where(m => !dlt.Any(d => Math.Abs(d - m) < 1e-9))
                        .Distinct()
                        .ToList();

                    if (mismatches.Count > 0)
                    {
                        Warning("FSP_LLFR_NOT_DLT",
                            $"{settings.Currency}: the FSP and the LLFR component maturities should be DLT maturities; {DltTenors.Format(mismatches)}Y are not in DltTenors ({parameters.DltTenors}).",
                            "CurrencyParameters / LlfrComponents");
                    }
                }
            }

            // LlfrLeftOut comes back from the curve build; here it is only reported, as
            // information.
            if (curve.Parameters.LlfrLeftOut.Count > 0)
            {
                issues.Add(new CurveBuildIssue(
                    CurveBuildSeverity.Information,
                    "LLFR_LEFT_OUT",
                    $"{settings.Currency}: there is no market rate at the LLFR component maturities {DltTenors.Format(curve.Parameters.LlfrLeftOut)}Y; they are left out and the other weights re-weighted, as EIOPA does when a rate is missing.",
                    "LlfrComponents / LlfrMarketInputs", settings.RunId));
            }

            // This runs only when the build succeeded, because it needs the resolved FSP from the
            // curve parameters.
            ValidateOverlap(package, settings, curve.Parameters, issues);
        }
        catch (Exception ex)
        {
            Error("RFR_INPUTS", ex.Message,
                "CurrencyParameters / MarketCurves / LLFR inputs");
        }

        if (settings.RcsMode == RcsMode.ModelBond)
        {
            // Bonds are matched to the run by RunId, ignoring case. When none match, the Any
            // checks below are all false and both loops do nothing, so MODEL_BONDS is the only
            // issue raised.
            var bonds = package.ModelBonds
                .Where(x => x.RunId.Equals(settings.RunId, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (bonds.Length == 0)
            {
                Error("MODEL_BONDS", "No reference-portfolio model bonds for the run.",
                    "ReferencePortfolio");
            }

            if (bonds.Any(x => x.Composition < 0))
            {
                Error("MODEL_BOND_NEGATIVE", "Model-bond compositions cannot be negative.",
                    "ReferencePortfolio");
            }

            if (bonds.Any(x => x.Composition > 0 && x.DurationYears <= 0))
            {
                Error("MODEL_BOND_DURATION",
                    "Positive-composition model bonds require a positive duration.",
                    "ReferencePortfolio");
            }

            if (bonds.Any(x => x.RfrYield.HasValue))
            {
                Warning("RFR_YIELD_IGNORED",
                    "ReferencePortfolio.RfrYield is not used. RFR yields are always calculated from MarketCurves and the applicable curve parameters.",
                    "ReferencePortfolio");
            }

            // Only positive-composition bonds enter the group sums. Example: three bonds of one
            // scope and bond type at 0.5, 0.3 and 0.1 sum to 0.9. That is more than 1e-6 away from
            // 1, so the group gets a normalisation warning showing the total as a percentage.
            foreach (var group in bonds.Where(x => x.Composition > 0)
                         .GroupBy(x => (x.Scope, x.BondType)))
            {
                double total = group.Sum(x => x.Composition);

                if (total <= 0)
                {
                    Error("MODEL_BOND_WEIGHT",
                        $"{group.Key.Scope} {group.Key.BondType} composition is zero.",
                        "ReferencePortfolio");
                }
                else if (Math.Abs(total - 1d) > 1e-6)
                {
                    Warning("MODEL_BOND_NORMALISE",
                        $"{group.Key.Scope} {group.Key.BondType} composition sums to {total:P6}; the engine will normalise it.",
                        "ReferencePortfolio");
                }
            }

            // Each distinct override currency, compared without case, is trial-built against the
            // RCS data set. A failure adds an error for that currency, and the loop goes on with
            // the next one.
            foreach (string currency in bonds.Where(x => x.Composition > 0)
                         .Select(x => x.RfrCurrencyOverride)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    _curveFactory.Build(package, settings, settings.RcsCurveDataSetId, currency);
                }
                catch (Exception ex)
                {
                    Error("RCS_RFR_INPUTS", ex.Message,
                        "MarketCurves / CurrencyParameters / LLFR inputs");
                }
            }
        }

        if (settings.CssrMode == CssrMode.Calculated)
        {
            CashflowInput[] cashflows = package.Cashflows
                .Where(x => x.RunId.Equals(settings.RunId, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Year 0 and negative years are rejected. Each rule in this block adds at most one
            // issue, however many rows break it.
            if (cashflows.Any(x => x.Year < 1))
            {
                Error("CASHFLOW_YEAR", "Cash-flow years must be at least 1.", "Cashflows");
            }

            // Both kinds of cash flow must be present among the run's rows, so an empty cash-flow
            // set fails this check too.
            if (!cashflows.Any(x => x.CashflowType == CashflowType.FixedIncomeAsset) ||
                !cashflows.Any(x => x.CashflowType == CashflowType.Liability))
            {
                Error("CSSR_CASHFLOWS",
                    "Calculated CSSR requires fixed-income asset and liability cash flows.",
                    "Cashflows");
            }

            if (settings.FiMarketValueMode == FiMarketValueMode.Observed &&
                settings.ObservedFiMarketValue is null)
            {
                Error("FI_MARKET_VALUE",
                    "Observed FI market-value mode requires ObservedFiMarketValue.",
                    "Runs");
            }
        }

        if (settings.CalculateRegulatoryIrShocks)
        {
            // The predicate accepts every row, so any row that ByDataSet returns for the shock
            // data set is enough to pass.
            if (package.InterestRateShocks
                .ByDataSet(settings.IrShockDataSetId, x => x.DataSetId, _ => true)
                .Length == 0)
            {
                Error("IR_SHOCK_INPUTS",
                    $"No regulatory interest-rate shock rows in data set '{settings.IrShockDataSetId}' or GLOBAL.",
                    "InterestRateShocks");
            }
        }

        return issues;
    }

    // Paste-error detection: the LLFR market input and the ordinary market
    // curve are supposed to show the same rate at the same maturity up to the
    // FSP. A difference of more than 1 bp is surfaced as a warning.
    private static void ValidateOverlap(
        AlvirioCurveData package,
        AlvirioCurveSettings settings,
        ResolvedCurveParameters parameters,
        List<CurveBuildIssue> issues)
    {
        // Both point sets are filtered by the same curve data set and currency, so matched rows
        // describe the same curve.
        MarketCurvePoint[] market = package.MarketCurves
            .ByDataSet(settings.CurveDataSetId, x => x.DataSetId,
                x => x.Currency.Equals(settings.Currency, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        LlfrMarketPoint[] llfr = package.LlfrMarketInputs
            .ByDataSet(settings.CurveDataSetId, x => x.DataSetId,
                x => x.Currency.Equals(settings.Currency, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        // Market points with no LLFR point at the same maturity are skipped. Example: at 10 years,
        // a market rate of 0.0320 and an LLFR rate of 0.0322 differ by 0.0002; times 10000 that is
        // 2 bp, above the 1 bp limit, so a warning is added.
        foreach (MarketCurvePoint marketPoint in market.Where(x => x.MaturityYears <= parameters.FspYears))
        {
            LlfrMarketPoint? llfrPoint =
                llfr.FirstOrDefault(x => Math.Abs(x.MaturityYears - marketPoint.MaturityYears) < 1e-10);

            if (llfrPoint != null)
            {
                double differenceBp = Math.Abs(
                    llfrPoint.BasicZeroRate - marketPoint.BasicZeroRate) * 10000d;

                if (differenceBp > 1d)
                {
                    issues.Add(new CurveBuildIssue(
                        CurveBuildSeverity.Warning,
                        "MARKET_LLFR_DIFFERENCE",
                        $"MarketCurves and LlfrMarketInputs differ by {differenceBp:F4} bp for {settings.Currency} at {marketPoint.MaturityYears:G} years. MarketCurves drives the base RFR; LlfrMarketInputs drives the LLFR calculation.",
                        "MarketCurves / LlfrMarketInputs", settings.RunId));
                }
            }
        }

        // Example: with FSP 20 and market rows at 1 to 10, 12, 15 and 20, the years 11, 13, 14,
        // 16, 17, 18 and 19 are missing, and all are listed in one error.
        int[] missingAnnual = Enumerable.Range(1, parameters.FspYears).Where(year =>
            !market.Any(x => Math.Abs(x.MaturityYears - year) < 1e-10)).ToArray();

        if (missingAnnual.Length > 0)
        {
            issues.Add(new CurveBuildIssue(
                CurveBuildSeverity.Error,
                "MARKET_COVERAGE",
                $"Annual market-zero inputs are missing through FSP {parameters.FspYears}: {string.Join(", ", missingAnnual)}.",
                "MarketCurves", settings.RunId));
        }

        // The 1e-10 margin stops a row exactly at the FSP from counting as after it; one warning
        // covers all such rows.
        if (market.Any(x => x.MaturityYears > parameters.FspYears + 1e-10))
        {
            issues.Add(new CurveBuildIssue(
                CurveBuildSeverity.Warning,
                "MARKET_AFTER_FSP",
                "MarketCurves rows after the FSP are ignored for the base RFR; post-FSP LLFR tenors belong in LlfrMarketInputs.",
                "MarketCurves", settings.RunId));
        }
    }
}
