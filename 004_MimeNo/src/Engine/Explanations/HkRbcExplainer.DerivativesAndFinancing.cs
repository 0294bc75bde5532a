/*
 * Builds the step-by-step explanation sections for three kinds of HK RBC result rows (other
 * liabilities, derivatives and securities financing transactions) and a cached section for each
 * part. Each section method takes a builder from the context, then adds a summary, groups of
 * inputs and derived steps tied to the row's cells, interest rate changes and a headline, and ends
 * with Build. Derived steps refer to earlier step handles through numbered placeholders, so every
 * input must be added before the step that cites it. Factor lookups use the package, book, HKRBC
 * items and basis read from the context.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;
using Common = MimeNo.Engine.Canada.CanadaCommon;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Step-by-step explanations of the Hong Kong RBC intermediates, written by hand from the
/// RBC engine, with the measurable factors traced back to the HKRBC assumption tabs.
/// </summary>
public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    // -- liability ---------------------------------------------------------------------------

    private static ExplanationSection OtherLiabilitySection(HkRbcLiabilityChargeResult row, ExplanationContext ctx)
    {
        // Other liabilities carry no charge, so the balance sheet value is kept as the handle for
        // the headline.
        var b = NewBuilder(ctx);
        b.Summary($"Other liability {row.LiabilityId} ({row.Name}): no insurance risk; in the interest rate and currency risks of the rest of the business.");
        b.Group("Other liability", "");
        // The three names in cells all point at this one value, so the current estimate cells are
        // explained by the same step.
        var headline = b.Input("hk.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount,
            source: "Other Liabilities tab amount × FX", cells: [nameof(row.BestEstimate), "CurrentEstimate", "NetCurrentEstimate"]);
        // Each not-applicable block gets its own key prefix, so the life, general and remaining
        // insurance cells cannot collide on step ids.
        NotApplicable(b, "hk.o.na.", "Other liability: no insurance risk.", LifeLiabilityCells);
        NotApplicable(b, "hk.o.nb.", "Other liability: no insurance risk.", GeneralLiabilityCells);
        NotApplicable(b, "hk.o.nc.", "Other liability: no insurance risk.", new[]
        {
            ("CededShare", "Ceded share", ExplanationFormat.Percent),
            ("MatchingAdjustment", "Matching adjustment", ExplanationFormat.Rate),
            ("LiabilityDuration", "Liability duration", ExplanationFormat.Years),
            ("Moce", "MOCE", ExplanationFormat.Amount),
            ("MaSpreadChange", "Liability change, credit spread scenario", ExplanationFormat.Amount),
            ("MaEquityChange", "Liability change, equity scenario", ExplanationFormat.Amount),
            ("GroupBusiness", "Group business", ExplanationFormat.Text),
            ("FdbAbsorption", "FDB absorption", ExplanationFormat.Percent),
            ("GrossPremium12m", "Gross premium, 12 months", ExplanationFormat.Amount),
            ("AverageLiability", "Average current estimate", ExplanationFormat.Amount),
            ("ReinsuranceAsset", "Reinsurance recoverable", ExplanationFormat.Amount),
            ("ReinsuranceDefaultFactor", "Reinsurer default factor", ExplanationFormat.Percent),
            ("ReinsuranceDefaultCharge", "Reinsurance default charge", ExplanationFormat.Amount),
        });
        // Interest changes are still shown because other liabilities take part in interest rate
        // and currency risk.
        RateChanges(b, "hk.o.", row.InterestUpChange, row.InterestDownChange, "Change in the liability's value");
        Cover(b, typeof(HkRbcLiabilityChargeResult));
        b.Headline(headline);
        return b.Build();
    }

    // -- derivative --------------------------------------------------------------------------

    private static ExplanationSection DerivativeSection(HkRbcDerivativeChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var book = Book(ctx);
        var items = Inputs(ctx);
        var approach = Basis(ctx);
        // The source derivative is matched by id through Same and may be null; when it is, cleared
        // stays false and the add-on falls back to a plain input.
        var derivative = ctx.Run.Derivatives.FirstOrDefault(x => Same(x.Id, row.DerivativeId));
        var cleared = derivative is not null && Common.CentrallyCleared(derivative);

        var b = NewBuilder(ctx);
        b.Summary($"HK RBC counterparty default and equity risk of derivative {row.DerivativeId} ({row.Name}, {row.DerivativeType}).");

        b.Group("Counterparty default risk (r.81–83)",
            "(Replacement cost + notional × add-on − collateral) × the factor of the counterparty band; exchange-traded and centrally cleared contracts have none.");
        b.Text("hk.d.counterparty", "Counterparty", row.Counterparty, "Derivatives tab");
        b.Text("hk.d.band", "Counterparty rating band", BandText(row.RatingBand), row.RatingSource, Regulation.HkRbc.Counterparty);
        b.Text("hk.d.part", "Part", row.Part, "HKRBC_Fund (blank = the rest of the business)", Regulation.HkRbc.Parts);
        var mv = b.Input("hk.d.mv", "Fair value", row.MarketValue, source: "Shared valuation of the derivative", cells: [nameof(row.MarketValue)]);
        // Only a positive fair value counts. A fair value of −50 gives 0, and 120 gives 120.
        var replacement = CanadaExplainerSupport.Derive(b, "hk.d.rc", "Replacement cost", Math.Max(0, row.MarketValue),
            "MAX(0,{0})", new[] { mv }, "Positive fair value", "Replacement cost", ExplanationFormat.Amount, Regulation.HkRbc.Counterparty);
        var notional = b.Input("hk.d.notional", "Notional", row.Notional, source: "Derivatives tab notional in the reporting currency",
            reference: Regulation.HkRbc.Counterparty, cells: [nameof(row.Notional)]);

        string addOn;
        // The add-on is traced to the factor table only when the row has a factor, the derivative
        // was found and the contract is not cleared, because the category and maturity lookup
        // needs the derivative itself.
        if (row.AddOnFactor is { } addOnValue && derivative is not null && !cleared)
        {
            var category = Common.AddOnCategory(derivative);
            var years = Common.MaturityYears(ctx.Run, derivative.MaturityDate, derivative.MaturityYears);
            // The label prefix shows the years with the invariant culture and "0.#", so 3.0 prints
            // as "3" and 4.5 as "4.5".
            addOn = FactorRow(b, "hk.d.addon", "Add-on factor", addOnValue, package, HkRbcFactors.DerivativeAddOn(book, category, years),
                Regulation.HkRbc.Counterparty, [nameof(row.AddOnFactor)],
                category + ", " + years.ToString("0.#", CanadaExplainerSupport.Inv) + " years to maturity: ");
        }
        else
        {
            // A missing add-on shows as 0, and the source text says whether clearing is the
            // reason.
            addOn = b.Input("hk.d.addon", "Add-on factor", row.AddOnFactor ?? 0, ExplanationFormat.Percent,
                cleared ? "Exchange-traded or centrally cleared: no add-on" : "No add-on",
                Regulation.HkRbc.Counterparty, cells: [nameof(row.AddOnFactor)]);
        }

        var collateral = b.Input("hk.d.collateral", "Collateral", row.Collateral, source: "HKRBC_Collateral (eligible, after haircuts; r.83), else the eligible ICS collateral after haircut",
            reference: Regulation.HkRbc.Counterparty, cells: [nameof(row.Collateral)]);
        // The value comes from the row and the formula is only displayed. With replacement 120,
        // notional 1,000, add-on 5% and collateral 100, the exposure is 120 + 50 − 100 = 70; with
        // collateral 200 it is floored at 0.
        var exposure = CanadaExplainerSupport.Derive(b, "hk.d.exposure", "Exposure", row.Exposure,
            "MAX(0,{0}+{1}*{2}-{3})", new[] { replacement, notional, addOn, collateral },
            "Replacement cost + notional × add-on − collateral, not below zero", "Exposure", ExplanationFormat.Amount,
            Regulation.HkRbc.Counterparty, [nameof(row.Exposure)]);
        string charge;
        if (row.DefaultFactor is { } factorValue)
        {
            // For cleared contracts the row's factor is shown as a plain input with no table
            // trace; otherwise FactorRow checks it against the rating band's default factor.
            var factor = cleared
                ? b.Input("hk.d.factor", "Counterparty default factor", factorValue, ExplanationFormat.Percent, source: "Exchange-traded or centrally cleared: no counterparty default charge",
                    reference: Regulation.HkRbc.Counterparty, cells: [nameof(row.DefaultFactor)])
                : FactorRow(b, "hk.d.factor", "Counterparty default factor", factorValue, package,
                    HkRbcFactors.DefaultFactor(book, row.RatingBand), Regulation.HkRbc.Counterparty, [nameof(row.DefaultFactor)], BandText(row.RatingBand) + ": ");
            // Exposure × factor, for example 70 × 2% = 1.4; the displayed amount is the row's
            // DefaultCharge.
            charge = CanadaExplainerSupport.Derive(b, "hk.d.charge", "Counterparty default charge", row.DefaultCharge,
                "{0}*{1}", new[] { exposure, factor }, "Exposure × factor", "Counterparty default charge", ExplanationFormat.Amount,
                Regulation.HkRbc.Counterparty, [nameof(row.DefaultCharge)]);
        }
        else
        {
            // Without a factor the step is marked not applicable, and the charge is still shown
            // from the row, so the group result and headline have a handle.
            b.NotApplicable("hk.d.factor", "Counterparty default factor", "No default factor.", ExplanationFormat.Percent,
                Regulation.HkRbc.Counterparty, [nameof(row.DefaultFactor)]);
            charge = b.Input("hk.d.charge", "Counterparty default charge", row.DefaultCharge, source: "No default factor",
                reference: Regulation.HkRbc.Counterparty, cells: [nameof(row.DefaultCharge)]);
        }

        // The counterparty charge closes the group before the equity group opens.
        b.GroupResult(charge);

        b.Group("Equity risk (r.49)",
            "Equity derivatives: the delta-equivalent position × the developed market listed equity stress; a short position offsets the equity risk.");
        // The 1e-9 tolerance treats floating-point residue as zero. A nonzero delta or a nonzero
        // loss is enough to show the full derivation.
        if (Math.Abs(row.EquityDelta) > 1e-9 || Math.Abs(row.EquityLoss) > 1e-9)
        {
            var delta = b.Input("hk.d.eq.delta", "Delta-equivalent equity position", row.EquityDelta,
                source: "Underlying delta exposure of the shared valuation", reference: Regulation.HkRbc.Equity, cells: [nameof(row.EquityDelta)]);
            var baseFactor = Factor(b, "hk.d.eq.base", "Stress of listed developed market equity", package, HkRbcFactors.EquityFactor(book, "Listed equity — developed market"),
                Regulation.HkRbc.Equity, ExplanationFormat.Percent);
            // A missing CountercyclicalAdjustment item is passed as 0, and the source text then
            // says so.
            var cca = items.Item("CountercyclicalAdjustment");
            var ccaValue = HkRbcFactors.CountercyclicalAdjustment(book, cca ?? 0, approach);
            var ccaInput = b.Input("hk.d.eq.cca", "Countercyclical adjustment", ccaValue, ExplanationFormat.Percent,
                cca is null ? "No CountercyclicalAdjustment on the HKRBC tab: 0"
                    : "HKRBC tab, Items, CountercyclicalAdjustment (kept within the cap)", Regulation.HkRbc.Equity);
            // The stress is recomputed from the same factor key plus the adjustment rather than
            // read from the row. For example 0.30 + 0.05 = 0.35, and a delta of 1,000 then gives a
            // loss of 350.
            var stress = CanadaExplainerSupport.Derive(b, "hk.d.eq.stress", "Equity stress",
                FactorValue(package, HkRbcFactors.EquityFactor(book, "Listed equity — developed market")) + ccaValue,
                "{0}+{1}", new[] { baseFactor, ccaInput }, "Table 5 stress + countercyclical adjustment", "Equity stress",
                ExplanationFormat.Percent, Regulation.HkRbc.Equity);
            // The loss shown is the row's EquityLoss, so the step displays the engine's figure
            // beside the delta × stress formula.
            CanadaExplainerSupport.Derive(b, "hk.d.eq.loss", "Equity loss", row.EquityLoss, "{0}*{1}", new[] { delta, stress },
                "Delta × stress", "Equity loss", ExplanationFormat.Amount, Regulation.HkRbc.Equity, [nameof(row.EquityLoss)]);
        }
        else
        {
            // Both cells are still explained when there is no equity position, so they are not
            // left without a step.
            b.Input("hk.d.eq.delta", "Delta-equivalent equity position", row.EquityDelta, ExplanationFormat.Amount,
                "No equity delta position (not an equity derivative, or a zero delta).", Regulation.HkRbc.Equity, cells: [nameof(row.EquityDelta)]);
            b.Input("hk.d.eq.loss", "Equity loss", row.EquityLoss, ExplanationFormat.Amount,
                "No equity delta position (not an equity derivative, or a zero delta).", Regulation.HkRbc.Equity, cells: [nameof(row.EquityLoss)]);
        }

        RateChanges(b, "hk.d.", row.InterestUpChange, row.InterestDownChange, "Change in the derivative's value");
        // A non-blank row note is raised as an issue on the section.
        if (!string.IsNullOrWhiteSpace(row.Note)) b.Issue(row.Note);
        Cover(b, typeof(HkRbcDerivativeChargeResult));
        // The headline is the counterparty charge even when an equity loss is also shown.
        b.Headline(charge);
        return b.Build();
    }

    // -- financing transaction ---------------------------------------------------------------

    private static ExplanationSection FinancingSection(HkRbcSftChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var book = Book(ctx);

        var b = NewBuilder(ctx);
        b.Summary($"HK RBC counterparty default risk of financing transaction {row.TransactionId} ({row.Name}, {row.TransactionType}).");

        // Here the group description is the row's own note, not fixed text.
        b.Group("Counterparty default risk (r.81–83)", row.Note);
        b.Text("hk.s.counterparty", "Counterparty", row.Counterparty, "Securities Financing tab");
        b.Text("hk.s.band", "Counterparty rating band", BandText(row.RatingBand), row.RatingSource, Regulation.HkRbc.Counterparty);
        b.Text("hk.s.part", "Part", row.Part, "HKRBC_Fund (blank = the rest of the business)", Regulation.HkRbc.Parts);
        // Asset and liability values are shown for context only; no derived step refers to them.
        b.Input("hk.s.asset", "Asset value", row.AssetValue, source: "Shared valuation", cells: [nameof(row.AssetValue)]);
        b.Input("hk.s.liability", "Liability value", row.LiabilityValue, source: "Shared valuation", cells: [nameof(row.LiabilityValue)]);
        var gross = b.Input("hk.s.gross", "Gross counterparty exposure", row.GrossExposure,
            source: "Shared valuation: cash or securities due from the counterparty, not below zero", reference: Regulation.HkRbc.Counterparty,
            cells: [nameof(row.GrossExposure)]);
        var collateral = b.Input("hk.s.collateral", "Collateral", row.Collateral,
            source: "HKRBC_Collateral (eligible, after haircuts; r.83), else the collateral held after haircut plus what the insurer owes the counterparty under the transaction (the cash to repay under a repo)",
            reference: Regulation.HkRbc.Counterparty, cells: [nameof(row.Collateral)]);
        // With gross 500 and collateral 450 the net is 50; with collateral 600 it is floored at 0.
        var net = CanadaExplainerSupport.Derive(b, "hk.s.net", "Net exposure", row.NetExposure,
            "MAX(0,{0}-{1})", new[] { gross, collateral }, "Gross exposure − collateral, not below zero", "Net exposure",
            ExplanationFormat.Amount, Regulation.HkRbc.Counterparty, [nameof(row.NetExposure)]);
        // Unlike the derivative path, there is no branch for a missing factor or for clearing; the
        // factor is always traced to the rating band's table entry.
        var factor = FactorRow(b, "hk.s.factor", "Counterparty default factor", row.DefaultFactor, package,
            HkRbcFactors.DefaultFactor(book, row.RatingBand), Regulation.HkRbc.Counterparty, [nameof(row.DefaultFactor)], BandText(row.RatingBand) + ": ");
        // Net exposure × factor, for example 50 × 4% = 2; the displayed amount is the row's
        // DefaultCharge.
        var charge = CanadaExplainerSupport.Derive(b, "hk.s.charge", "Counterparty default charge", row.DefaultCharge,
            "{0}*{1}", new[] { net, factor }, "Net exposure × factor", "Counterparty default charge", ExplanationFormat.Amount,
            Regulation.HkRbc.Counterparty, [nameof(row.DefaultCharge)]);
        b.GroupResult(charge);

        // The interest changes come after the charge group, so they sit outside the counterparty
        // default group.
        RateChanges(b, "hk.s.", row.InterestUpChange, row.InterestDownChange, "Change in the trade's value");
        Cover(b, typeof(HkRbcSftChargeResult));
        b.Headline(charge);
        return b.Build();
    }

    // -- aggregation -------------------------------------------------------------------------

    /// <summary>
    /// Explains one part; the section is built once per part and reused from the context.
    /// </summary>
    private static ExplanationSection PartSection(HkRbcPartResult row, ExplanationContext ctx)
    {
        // The cache key uses only the part name, so rows with the same Part get the first section
        // built, whatever their other fields hold.
        return ctx.GetOrAdd("HKRBC|part|" + row.Part, () => BuildPart(row, ctx));
    }
}
