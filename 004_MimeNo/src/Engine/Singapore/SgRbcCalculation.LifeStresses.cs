using System.Text.Json;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Singapore;

internal sealed partial class SgRbcCalculation
{
    /// <summary>The block's guaranteed-benefit variant: the discretionary benefit rate set to
    /// 0 (4.2.20(a)(iii), 4.9.3) — the model's 'Guaranteed cashflows' spelling. Every other
    /// term, the premium basis included, is the block's own.</summary>
    private static LiabilityInput Guaranteed(LiabilityInput l)
    {
        // A JSON round trip gives a separate terms object, so setting the rate to 0 leaves the
        // block's own terms unchanged; null terms become defaults.
        var copy = System.Text.Json.JsonSerializer.Deserialize<InsuranceLiabilityTermsInput>(
                       System.Text.Json.JsonSerializer.Serialize(l.InsuranceTerms))
                   ?? new InsuranceLiabilityTermsInput();
        copy.DiscretionaryBenefitRate = 0.0;
        return new LiabilityInput
        {
            Id = l.Id, Name = l.Name, Currency = l.Currency,
            LiabilityClass = l.LiabilityClass, PaymentFrequency = l.PaymentFrequency,
            AnnualEscalation = l.AnnualEscalation, InsuranceTerms = copy,
        };
    }

    /// <summary>Appendix 5E B: the life (blocks and diseases) and expense risk shocks, each
    /// measured on the block's modelled liability. A supplied surrender value is converted
    /// at the ORIGINAL block's currency (4.2.21(a)(iii)).</summary>
    private double[] Stresses(LiabilityInput original, LiabilityInput l,
        SgRbcLiabilityLineInput? line, SgRbcLiabilityChargeResult row, LicatModelKind kind,
        double rate, double k, LicatProjection baseline)
    {
        var t = l.InsuranceTerms!;
        var s = new double[9];
        double gross(LicatShock shock)
        {
            var r = LicatLiabilityModel.Project(_run, l, kind, shock, rate, true);
            // Only the risk movement: the rise in the liability over the baseline, never a credit.
            return Math.Max(0.0, (r.PresentValue - baseline.PresentValue) * k);
        }

        // 4.2.19(a) / (b)(ii) / Table 4.
        s[0] = gross(new LicatShock { Mortality = _ => 1.0 + SgRbcFactors.Mortality(_book).Value });
        s[1] = gross(new LicatShock { Mortality = _ => 1.0 - SgRbcFactors.Longevity(_book).Value });

        // 4.2.19(a) / 4.2.22(b) / new Table 4A.
        if (kind == LicatModelKind.Morbidity && t.MorbidityIncidenceRate > 0)
        {
            // An empty morbidity risk defaults to Disability, and the choice is written back to
            // the row so later steps see the same risk.
            string risk = row.MorbidityRisk.Length > 0 ? row.MorbidityRisk : "Disability";
            row.MorbidityRisk = risk;
            // Without a line the premium rates are taken as guaranteed.
            bool guaranteed = line?.PremiumRatesGuaranteed ?? true;
            var (index, factor) = risk switch
            {
                "Dread disease" => (3, SgRbcFactors.DreadDisease(_book, guaranteed).Value),
                "Other insured events (A&H)" => (4, SgRbcFactors.OtherInsuredEvents(_book, guaranteed).Value),
                _ => (2, SgRbcFactors.Disability(_book).Value),
            };
            s[index] = gross(new LicatShock { Incidence = _ => 1.0 + factor });
            row.CoverageNote = ("Morbidity: " + risk + ", +" + factor.ToString("P0")
                + " to the incidence rates" + (risk == "Disability"
                    ? string.Empty : guaranteed ? " (premium rates guaranteed)" : " (premium rates not guaranteed)")
                + " (Table 4A). " + row.CoverageNote).Trim();
        }

        // 4.2.19(d) — the catastrophe addition to mortality in the immediate future.
        s[5] = gross(new LicatShock
        {
            FirstYearMortalityAddition = SgRbcFactors.Catastrophe(_book).Value,
        });

        // 4.2.19(d) — one-off expense increase, the first model year with its own factor.
        double first = SgRbcFactors.ExpenseFirstYear(_book).Value;
        double later = SgRbcFactors.ExpenseLater(_book).Value;
        // The first model year (year 0) takes the first-year factor; every later year takes the other.
        s[6] = gross(new LicatShock { Expense = y => 1.0 + (y <= 0 ? first : later) });

        // 4.2.21 — the lapse shocks up and down and the mass lapse: on the supplied surrender
        // value where given (4.2.21(a)(iii)), otherwise as an immediate surrender of the
        // policies projected.
        if (t.LapseRate > 0 || kind != LicatModelKind.Morbidity)
        {
            double lapse = SgRbcFactors.Lapse(_book).Value;
            row.LapseUp = gross(new LicatShock { Lapse = _ => 1.0 + lapse });
            // The down shock is floored at zero so a lapse factor over 100% cannot give a negative
            // multiplier.
            row.LapseDown = gross(new LicatShock { Lapse = _ => Math.Max(0.0, 1.0 - lapse) });
            double ml = SgRbcFactors.MassLapse(_book, row.GroupBusiness).Value;
            if (line?.SurrenderValue is { } sv && double.IsFinite(sv))
            {
                // The surrender value is in the original block's currency, which may differ from
                // the variant passed as l.
                double svFx = CanadaCommon.Fx(_run, original.Currency);
                row.MassLapse = ml * Math.Max(0.0, sv * svFx - row.PolicyLiability);
                row.MassLapseSource = $"{ml:P0} × max(surrender value "
                    + (sv * svFx).ToString("N0") + " − policy liability "
                    + row.PolicyLiability.ToString("N0") + ", 0) (4.2.21(a)(iii))";
            }
            else
            {
                row.MassLapse = gross(new LicatShock { FirstYearLapseAddition = ml });
                row.MassLapseSource = $"An immediate surrender of {ml:P0} of the policies "
                    + "projected (no SGRBC_SurrenderValue)";
            }
        }
        double lapseRisk = Math.Max(0.0, Math.Max(row.MassLapse,
            Math.Max(row.LapseUp, row.LapseDown)));
        // Ties favour the mass lapse, then up over down; no direction is recorded when every lapse
        // amount is zero or less.
        row.LapseDirection = lapseRisk <= 0.0 ? string.Empty
            : row.MassLapse >= Math.Max(row.LapseUp, row.LapseDown) ? "Mass lapse"
            : row.LapseUp >= row.LapseDown ? "Up" : "Down";
        s[7] = lapseRisk;

        row.Mortality           = s[0];
        row.Longevity           = s[1];
        row.Disability          = s[2];
        row.DreadDisease        = s[3];
        row.OtherInsuredEvents  = s[4];
        row.Catastrophe         = s[5];
        row.Expense             = s[6];
        row.Lapse               = s[7];
        return s;
    }

    /// <summary>The single per-block projection rate (the engine projects once per block):
    /// the SGRBC curve at the block's liability duration, plus the MA / IP
    /// (4.7.7 / 4.8.13).</summary>
    private double LifeRate(LiabilityInput l, SgRbcLiabilityChargeResult row, out string source)
    {
        // A missing, non-positive or non-finite duration falls back to 10 years.
        double duration = row.LiabilityDuration is > 0 and double finite && double.IsFinite(finite)
            ? finite : 10.0;
        var calc = new RegimeCurveSet(_run.RegimeCurves);
        var sgfr = calc.Curve("SGRBC", NormalizeCurrency(l.Currency), "RiskFree");
        double rate;
        if (sgfr != null)
        {
            rate = sgfr(duration);
            source = $"SGRBC risk-free curve at the {duration:0.0}-year duration";
        }
        else
        {
            try
            {
                var curves = new CurveSet(_run.Curves, false);
                rate = curves.Rate(_run.Regime, l.Currency, CurveType.RFR, CurveScenario.Base,
                    duration);
                source = $"the run's risk-free curve at the {duration:0.0}-year duration "
                    + "(no SGRBC curve)";
            }
            catch (InvalidOperationException)
            {
                // Only a missing curve for the currency falls back to 3%; other failures
                // propagate.
                rate = 0.03;
                source = "3.0% (no curve for the currency)";
            }
        }
        double spread = LiabilitySpread(row, duration);
        if (Math.Abs(spread) > 1e-12)
        {
            rate += spread;
            source += row.MatchingAdjustment != null
                ? ", plus the MA " + (spread * 10_000.0).ToString("0") + " bp"
                : ", plus the IP " + (spread * 10_000.0).ToString("0.#") + " bp";
        }
        return rate;
    }

    /// <summary>The factor that brings the modelled outflows to the present value of the
    /// block's valuation cash flows, with its note; 1 where the block is valued on its
    /// insurance component terms, or the cash flows cannot be read or are not positive
    /// (4.2.19).</summary>
    private (double, string) ModelScale(LiabilityInput l, LicatProjection model, double rate)
    {
        if (LiabilityCashflowBasis.ValuedOnComponentTerms(_run, l))
            return (1.0, "Valued on its insurance component terms: not scaled.");
        List<Cashflow> specification;
        try
        {
            specification = SolvencyCalculationEngine.BaseLiabilityCashflows(_run, l);
        }
        catch (Exception ex) when (SolvencyCalculationEngine.IsRegimeCalculationFailure(ex))
        {
            return (1.0, "The valuation cash flows could not be read (" + ex.Message
                + "): not scaled.");
        }
        // Only positive valuation amounts count, discounted at the same rate as the model, so the
        // ratio compares like with like.
        double pv = specification.Sum(x => Math.Max(0.0, x.Amount)
            * CanadaMath.DiscountFactor(rate, x.TimeYears));
        if (pv <= 1e-9 || model.OutflowPresentValue <= 1e-9)
            return (1.0, "No positive valuation or modelled outflows: not scaled.");
        // e.g. valuation outflows worth 1,200 against modelled outflows worth 1,000 give a scale
        // of 1.2 on every stress.
        double scale = pv / model.OutflowPresentValue;
        return (scale, "Valued on its " + (CashflowSpecificationTypes.IsExplicit(
            l.ValuationCashflowSource) ? "supplied" : "run-off") + " cash flows: the stresses are "
            + "scaled by " + scale.ToString("G4") + " = present value of those outflows ("
            + pv.ToString("N0") + ") ÷ present value of the modelled outflows ("
            + model.OutflowPresentValue.ToString("N0") + ").");
    }
}
