/*
 * Builds explanation sections for LAGIC result rows: asset-risk stresses, general insurance class
 * charges, per-currency stress positions and asset concentration. Each method takes a builder from
 * the context and records the row's stored values as inputs. It then rebuilds the row's charge or
 * position with CanadaExplainerSupport.Derive from a formula over those inputs, and sets that
 * derived value as the headline before building. The class, currency and concentration sections
 * are cached in the context under a key made from the row's identifying fields, while stress
 * sections are built again on every call. IsLife decides whether regulation references and wording
 * refer to a fund or to the company.
 */
using System;
using System.Linq;

using MimeNo.Engine.Australia;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Explains one stress row, and the formula depends on the stress. Currency sums the
    /// precomputed per-currency losses. Credit spreads for life business applies a floor made of
    /// default factors. Every other stress uses the liability change less the asset change, not
    /// below zero.
    /// </summary>
    private static ExplanationSection BuildStress(LagicStressResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var life = IsLife(ctx);
        var c = Regulation.Lagic.For(life);
        var book = Book(ctx);
        var b = NewBuilder(ctx);
        // A row with an empty Direction is a one-way stress and shows only the stress name.
        // Otherwise the direction is appended in lower case, for example "Currency
        // (appreciation)".
        var direction = row.Direction.Length > 0 ? $"{row.Stress} ({row.Direction.ToLowerInvariant()})" : row.Stress;
        // Any stress name not matched here, including a misspelt one, falls back to the asset risk
        // reference.
        var reference = row.Stress switch
                        {
                            "Real interest rates" => c.RealInterest,
                            "Expected inflation" => c.Inflation,
                            "Currency" => c.Currency,
                            "Equity" => c.Equity,
                            "Property" => c.Property,
                            "Credit spreads" => c.CreditSpread,
                            "Default" => c.Default,
                            _ => c.AssetRisk
                        };
        // Life business names the fund; any other business refers to "the company" instead.
        b.Summary($"{direction} stress of {(life ? row.Fund : "the company")}: {CanadaExplainerSupport.Amount(row.Charge)}.");
        b.Group(life ? $"{direction} — {row.Fund}" : direction, row.Note);

        // These texts only describe where the asset and liability changes come from. In the
        // currency case any Direction other than "Appreciation", even an empty one, gets the
        // +33.3% depreciation wording. Credit spreads show an illiquidity premium offset on
        // liabilities only for life business.
        var (assetText, liabilityText) = row.Stress switch
        {
            "Real interest rates" or "Expected inflation" => (
                    "Change in the value of the fund's assets (after the policyholder share), derivatives and financing trades on the stressed curves",
                    "Change in the value of the fund's liabilities (net of the ceded share) on the stressed curves"),
            "Currency" => (
                row.Direction == "Appreciation" ? "−20% × the foreign-currency assets and derivative positions" : "+33.3% × the foreign-currency assets and derivative positions",
                row.Direction == "Appreciation" ? "−20% × the foreign-currency liabilities" : "+33.3% × the foreign-currency liabilities"),
            "Equity" => ("−(equity losses of the holdings and the equity derivatives)", "No liability change in this stress"),
            "Property" => ("−(property and infrastructure losses)", "No liability change in this stress"),
            "Credit spreads" => ("−(credit spread losses of the holdings)", life ? "−(illiquidity premium offset of the annuity liabilities)" : "No liability change in this stress"),
            _ => ("−(default losses of the holdings, OTC derivatives, financing trades, reinsurance assets of the ceded share and the LAGIC tab items)", "No liability change in this stress")
        };
        // The asset and liability inputs are kept in variables because the charge formulas below
        // refer to them as {0} and {1}.
        var asset = b.Input("lagic.st.asset", "Change in the assets", row.AssetChange, source: assetText, reference: reference,
                cells: new[] { nameof(row.AssetChange) });
        var liability = b.Input("lagic.st.liability", "Change in the liabilities", row.LiabilityChange, source: liabilityText, reference: reference,
                cells: new[] { nameof(row.LiabilityChange) });
        string charge;

        // Currency charges are not rebuilt from the asset and liability changes. Instead they are
        // the sum of the per-currency losses, so gains in one currency never reduce losses in
        // another.
        if (row.Stress == "Currency")
        {
            var appreciation = row.Direction == "Appreciation";
            // A row whose fund is "Company" takes the currency positions of every fund. Any other
            // row takes only the positions of its own fund.
            var rows = package.CurrencyPositions.Where(line => line.Fund == row.Fund || row.Fund == "Company").ToList();
            // The factor only feeds the source text through FactorValue. The summed losses come
            // from each position's stored AppreciationLoss or DepreciationLoss.
            var factor = appreciation ? LagicFactors.CurrencyAppreciation(book, life) : LagicFactors.CurrencyDepreciation(book, life);
            var losses = b.Input("lagic.st.losses", "Sum of the currency losses", rows.Sum(line => appreciation ? line.AppreciationLoss : line.DepreciationLoss),
                            ExplanationFormat.Amount, appreciation ? "Σ over the currencies of max(0, net position) × " + Pc(FactorValue(package, factor)) : "Σ over the currencies of max(0, −net position) × " + Pc(FactorValue(package, factor)), reference);
            // The position table is added only when at least one currency position matched. An
            // empty match still records a losses input of zero.
            if (rows.Count > 0)
                b.Table(new ExplanationTable
                {
                    Title = "Currency positions",
                    Columns = new[]
                    {
                        new ExplanationTableColumn("Currency", ExplanationFormat.Text, ""),
                        new ExplanationTableColumn("Net position", ExplanationFormat.Amount, b.Currency),
                        new ExplanationTableColumn(appreciation ? "Loss (AUD +25%)" : "Loss (AUD −25%)", ExplanationFormat.Amount, b.Currency)
                    },
                    Rows = CanadaExplainerSupport.Rows(rows, line => new object[] { line.Currency, line.NetPosition, appreciation ? line.AppreciationLoss : line.DepreciationLoss }),
                    Note = "No offset between currencies."
                });
            // The formula "{0}" makes the charge equal to the summed losses input.
            charge = CanadaExplainerSupport.Derive(b, "lagic.st.charge", "Charge", row.Charge, "{0}",
                    new[] { losses }, "Losses summed currency by currency (no offset between currencies)", "Currency stress charge", ExplanationFormat.Amount, reference,
                    new[] { nameof(row.Charge) });
        }
        else if (life && row.Stress == "Credit spreads")
        {
            // The asset charge results are searched by asset id to find each holding's equity
            // share.
            var shared = ctx.Results.Assets;
            // The floor sums the fund's asset lines that have a non-empty AssetClass. Each line
            // adds exposure × non-equity share × spread default factor (a missing factor counts as
            // 0) × (1 − policyholder share). For example, exposure 1,000, equity share 0.2, factor
            // 0.03 and policyholder share 0.5 give 1,000 × 0.8 × 0.03 × 0.5 = 12.
            var floor = package.Assets.Where(line => line.Fund == row.Fund && line.AssetClass.Length > 0).Sum(line => line.Exposure * NonEquityShare(line) * (line.SpreadDefaultFactor ?? 0) * (1 - line.PolicyholderShare));
            // The part of a holding outside the equity stress, as the calculation splits it.
            double NonEquityShare(LagicAssetChargeResult line) => shared.FirstOrDefault(x => x.Id == line.AssetId) is { } result ? 1 - LagicCalculation.EquityShare(line.Category, result) : 0;
            var min = b.Input("lagic.st.floor", "Default factors of the credit spread stress", floor, ExplanationFormat.Amount,
                "Σ exposure × non-equity share × Table 1 default factor × (1 − policyholder share): the stress is at least this", reference);

            // The charge is MAX(0, MAX(liability change − asset change, floor)). For example, an
            // asset change of −50 and a liability change of −10 give 40, which beats a floor of
            // 12. A spread result of −5 with the same floor gives 12.
            charge = CanadaExplainerSupport.Derive(b, "lagic.st.charge", "Charge", row.Charge, "MAX(0,MAX({1}-{0},{2}))",
                new[] { asset, liability, min },
                "Spread losses less the illiquidity premium offset, at least the default factors", "Credit spread stress charge", ExplanationFormat.Amount, reference,
                    new[] { nameof(row.Charge) });
        }
        else
        {
            // The charge is the fall in the capital base. For example, assets −100 and liabilities
            // −30 give 70. If liabilities fall by more than assets, the result is clipped to 0.
            charge = CanadaExplainerSupport.Derive(b, "lagic.st.charge", "Charge", row.Charge, "MAX(0,{1}-{0})",
                    new[] { asset, liability }, "Fall in the capital base: liability change − asset change, not below zero", "Stress charge", ExplanationFormat.Amount, reference,
                    new[] { nameof(row.Charge) });
        }

        // The sign is shown as recorded and is not derived here. It always cites the asset risk
        // reference, whatever the stress.
        b.Input("lagic.st.sign", "Aggregation sign", row.Sign, ExplanationFormat.Count, "−1 for rate rises and AUD appreciation, +1 for rate falls, AUD depreciation and the one-way stresses", c.AssetRisk, cells: new[] { nameof(row.Sign) });

        // The fund row only supplies the chosen direction combination for the text. A missing fund
        // or an empty AssetRiskDirections value shows a dash.
        var fund = package.Funds.FirstOrDefault(line => line.Fund == row.Fund);
        b.Text("lagic.st.used", "Used in the aggregation", row.UsedInAggregation ? "Yes" : "No",
                row.Direction.Length == 0 ? "One-way stresses are always used" : "The direction combination with the largest aggregate: " + (fund == null || fund.AssetRiskDirections.Length == 0 ? "—" : fund.AssetRiskDirections), c.AssetRisk, cells: new[] { nameof(row.UsedInAggregation) });
        Cover(b, typeof(LagicStressResult));
        // The headline is the derived charge from whichever branch ran.
        b.Headline(charge);
        return b.Build();
    }

    /// <summary>
    /// Cached under the class, category, business and component, so repeated requests for the same
    /// combination reuse one section. The charge is (net liability + MNWP) × capital factor, not
    /// below zero.
    /// </summary>
    private static ExplanationSection ClassSection(LagicClassResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"LAGIC|class|{row.Class}|{row.Category}|{row.Business}|{row.Component}", () =>
        {
            var package = Package(ctx);
            var c = Regulation.Lagic.General;
            var book = Book(ctx);
            var b = NewBuilder(ctx);

            // Business and component appear in lower case in the summary sentence.
            b.Summary($"GPS 115 insurance risk charge of {row.Class}, category {row.Category}, {row.Business.ToLowerInvariant()}, {row.Component.ToLowerInvariant()}.");
            // The group title is clipped to 80 characters so long class names stay short.
            b.Group(CanadaExplainerSupport.Clip(row.Class + " — " + row.Component, 80), "(Net central estimate + risk margin, + MNWP for the premiums liability) × the capital factor.");
            b.Text("lagic.c.class", "Class of business", row.Class, "LAGIC_Class, else from the liability class and name", null, "", null);
            // When the row's category equals the catalog's category for the class, the source
            // cites the class mapping. Any other category is attributed to the LAGIC_Category
            // field.
            b.Text("lagic.c.category", "Risk category", row.Category,
                LagicItemCatalog.ClassCategory(row.Class) == row.Category ? "The category of the class (GPS 115 Attachment A)" : "LAGIC_Category", c.InsuranceRisk, "", null);
            b.Text("lagic.c.business", "Business", row.Business, "", c.InsuranceRisk, "", null);
            b.Text("lagic.c.component", "Component", row.Component, "", c.InsuranceRisk, "", null);
            b.Input("lagic.c.blocks", "Blocks", row.Blocks, ExplanationFormat.Number, "Liabilities rows of this class, category, business and component", null, cells: new[] { nameof(row.Blocks) });
            var net = b.Input("lagic.c.net", "Net liability", row.NetLiability, ExplanationFormat.Amount, "Σ of the blocks' net central estimate (not below zero) + risk margin", c.InsuranceRisk, cells: new[] { nameof(row.NetLiability) });
            // Only the "Premiums liability" component cites summed MNWP. Any other component is
            // described as outstanding claims with no MNWP, although the stored row value is still
            // shown.
            var mnwp = b.Input("lagic.c.mnwp", "MNWP", row.Mnwp, ExplanationFormat.Amount,
                row.Component == "Premiums liability" ? "Σ of the blocks' LAGIC_Mnwp" : "Outstanding claims: no MNWP", c.InsuranceRisk, cells: new[] { nameof(row.Mnwp) });
            // The factor value shown is the row's own Factor. The book lookup by category,
            // business and component only produces the descriptive text.
            var factor = b.Input("lagic.c.factor", "Capital factor", row.Factor, ExplanationFormat.Percent,
                FactorText(package, LagicFactors.GeneralCapitalFactor(book, row.Category, row.Business, row.Component), ExplanationFormat.Percent), c.InsuranceRisk, cells: new[] { nameof(row.Factor) });
            // For example, a net liability of 1,000, MNWP of 200 and a factor of 10% give (1,000 +
            // 200) × 0.10 = 120.
            var charge = CanadaExplainerSupport.Derive(b, "lagic.c.charge", "Insurance risk charge", row.Charge, "MAX(0,({0}+{1})*{2})",
                new[] { net, mnwp, factor }, "(Net liability + MNWP) × capital factor, not below zero", "Insurance risk charge of the class", ExplanationFormat.Amount, c.InsuranceRisk,
                    new[] { nameof(row.Charge) });

            Cover(b, typeof(LagicClassResult));
            b.Headline(charge);
            return b.Build();
        });


    /// <summary>
    /// Cached per fund and currency. Derives the net position and then the loss under each
    /// direction of the AUD move.
    /// </summary>
    private static ExplanationSection CurrencyPositionSection(LagicCurrencyPositionResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"LAGIC|currency|{row.Fund}|{row.Currency}", () =>
        {
            var package = Package(ctx);
            var life = IsLife(ctx);
            var c = Regulation.Lagic.For(life);
            var book = Book(ctx);
            var b = NewBuilder(ctx);

            // The fund is named only for life business.
            b.Summary($"Currency stress position in {row.Currency}{(life ? $" of {row.Fund}" : string.Empty)}.");
            b.Group($"{row.Currency} position", "No offset between currencies: each currency's loss is max(0, net) × 20% when the AUD rises 25% and max(0, −net) × 33.3% when it falls 25%.");
            var assets = b.Input("lagic.fx.assets", "Assets", row.Assets, ExplanationFormat.Amount, "Assets in the currency after the policyholder share (funds by their look-through currencies) and financing assets", c.Currency, cells: new[] { nameof(row.Assets) });
            var liabilities = b.Input("lagic.fx.liabilities", "Liabilities", row.Liabilities, ExplanationFormat.Amount, "Insurance liabilities net of the ceded share, other liabilities and financing liabilities in the currency", c.Currency, cells: new[] { nameof(row.Liabilities) });
            var derivatives = b.Input("lagic.fx.derivatives", "Derivatives", row.Derivatives, ExplanationFormat.Amount, "Currency exposure of the derivatives", c.Currency, cells: new[] { nameof(row.Derivatives) });
            // For example, assets 500, liabilities 300 and derivatives −50 give a net position of
            // 500 − 300 − 50 = 150.
            var net = CanadaExplainerSupport.Derive(b, "lagic.fx.net", "Net position", row.NetPosition, "{0}-{1}+{2}", new[] { assets, liabilities, derivatives }, "Assets − liabilities + derivatives", "Net position", ExplanationFormat.Amount, c.Currency,
                    new[] { nameof(row.NetPosition) });
            // Both factors come from the book and life flag, using the same selectors that
            // BuildStress uses for its currency text.
            var fall = Factor(b, "lagic.fx.fall", "Fall of foreign values (AUD +25%)", package, LagicFactors.CurrencyAppreciation(book, life), c.Currency, ExplanationFormat.Percent);
            var rise = Factor(b, "lagic.fx.rise", "Rise of foreign values (AUD −25%)", package, LagicFactors.CurrencyDepreciation(book, life), c.Currency, ExplanationFormat.Percent);
            // Only a long (positive) net position loses when the AUD appreciates. Net 150 gives
            // 150 × the fall factor here and 0 in the depreciation line below. A net of zero gives
            // zero in both.
            CanadaExplainerSupport.Derive(b, "lagic.fx.appreciation", "Loss when the AUD appreciates", row.AppreciationLoss, "MAX(0,{0})*{1}", new[] { net, fall }, "Long position × fall", "Loss when the AUD appreciates", ExplanationFormat.Amount, c.Currency,
                    new[] { nameof(row.AppreciationLoss) });
            CanadaExplainerSupport.Derive(b, "lagic.fx.depreciation", "Loss when the AUD depreciates", row.DepreciationLoss, "MAX(0,-{0})*{1}", new[] { net, rise }, "Short position × rise", "Loss when the AUD depreciates", ExplanationFormat.Amount, c.Currency,
                    new[] { nameof(row.DepreciationLoss) });

            Cover(b, typeof(LagicCurrencyPositionResult));
            // The headline is the net position, not either loss. The stress section sums the
            // losses separately.
            b.Headline(net);
            return b.Build();
        });

    /// <summary>
    /// Cached per fund, counterparty and limit class. The charge shown is the exposure above the
    /// class limit.
    /// </summary>
    private static ExplanationSection ConcentrationSection(LagicConcentrationResult row, ExplanationContext ctx)
        => ctx.GetOrAdd($"LAGIC|concentration|{row.Fund}|{row.Counterparty}|{row.ConcentrationClass}", () =>
        {
            var life = IsLife(ctx);
            var c = Regulation.Lagic.For(life);
            var b = NewBuilder(ctx);

            b.Summary($"Asset concentration of {row.Counterparty}{(life ? $" in {row.Fund}" : string.Empty)}.");
            b.Group(CanadaExplainerSupport.Clip(row.Counterparty, 80), "The exposure to one counterparty above the limit of its class is the asset concentration risk charge.");
            b.Text("lagic.cc.class", "Limit class", row.ConcentrationClass, "LAGIC_ConcentrationClass, else from the category", c.AssetConcentration, "", null);
            b.Text("lagic.cc.grade", "Grade", GradeText(row.Grade), "The worst grade of the holdings", c.AssetConcentration, "", null);
            b.Input("lagic.cc.holdings", "Holdings", row.Holdings, ExplanationFormat.Number, "Holdings of the counterparty in the limit class", c.AssetConcentration, cells: new[] { nameof(row.Holdings) });
            var exposure = b.Input("lagic.cc.exposure", "Exposure", row.Exposure, ExplanationFormat.Amount, "Σ of the holdings' exposures (and the reinsurance asset of the ceded share)", c.AssetConcentration, cells: new[] { nameof(row.Exposure) });
            // With a limit, the excess is derived from exposure and limit. Without one, the limit
            // is marked not applicable and the excess is only shown as a plain input.
            if (row.Limit.HasValue)
            {
                var limit = b.Input("lagic.cc.limit", "Limit", row.Limit.GetValueOrDefault(), ExplanationFormat.Amount, row.LimitBasis, c.AssetConcentration, cells: new[] { nameof(row.Limit) });
                // For example, an exposure of 80 against a limit of 50 gives an excess of 30. An
                // exposure of 40 gives 0.
                var excess = CanadaExplainerSupport.Derive(b, "lagic.cc.excess", "Excess", row.Excess, "MAX(0,{0}-{1})", new[] { exposure, limit }, "Exposure − limit, not below zero", "Excess", ExplanationFormat.Amount, c.AssetConcentration,
                        new[] { nameof(row.Excess) });
                b.Headline(excess);
            }
            else
            {
                // A blank or whitespace LimitBasis is replaced by a fixed message saying there is
                // no limit for this class.
                b.NotApplicable("lagic.cc.limit", "Limit", string.IsNullOrWhiteSpace(row.LimitBasis) ? "No limit for this class." : row.LimitBasis, ExplanationFormat.Amount, c.AssetConcentration, cells: new[] { nameof(row.Limit) });
                b.Headline(b.Input("lagic.cc.excess", "Excess", row.Excess, ExplanationFormat.Amount, "No limit: no excess", c.AssetConcentration, cells: new[] { nameof(row.Excess) }));
            }

            // The section is built only after the headline has been set in either branch.
            Cover(b, typeof(LagicConcentrationResult));
            return b.Build();
        });

}
