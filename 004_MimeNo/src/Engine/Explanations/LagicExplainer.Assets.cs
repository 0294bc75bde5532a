/*
 * Builds the explanation section for one asset's LAGIC results. It looks up the matching input row
 * and valuation asset, then walks the builder through classification, the equity, property, credit
 * spread and default stresses, their total, the rate changes and asset concentration. Each Input,
 * Calc or Derive call returns a string id, and later formulas reference those ids through {0}, {1}
 * placeholders. Every loss is exposure × the stress factor × the company's kept share. Each stress
 * has a branch whether or not it applies, so the total can always add all four loss ids.
 */
using MimeNo.Engine.Australia;
using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    private static ExplanationSection AssetSection(LagicAssetChargeResult row, ExplanationContext ctx)
    {
        var profile = Package(ctx);
        // The citations and the standard label depend on whether the book is life or general
        // insurance, so each group cites the matching rules.
        var book = Book(ctx); var isLife = IsLife(ctx); var cite = Regulation.Lagic.For(isLife); var std_ = Standard(isLife);
        var inputs = Inputs(ctx);
        // Both lookups can find nothing, so input and asset may be null; the later uses either
        // test for null or go through EquityShare.
        var input = inputs.Assets.FirstOrDefault(x => Same(x.AssetId, row.AssetId));
        var asset = ctx.Results.Assets.FirstOrDefault(x => Same(x.Id, row.AssetId));
        var equityShare = EquityShare(row.Category, asset);
        var b = NewBuilder(ctx);
        // The fund is added to the summary only for life books, matching the fund row shown below.
        b.Summary($"LAGIC stresses of asset {row.AssetId} ({row.AssetName}): {row.Category}, {GradeText(row.Grade)}"
                  + (isLife ? $", {row.Fund}" : string.Empty) + ".");
        b.Group("Classification",
            "Category, grade and duration decide the stresses; the LAGIC_ columns on the Assets tab replace the inferred values.");
        b.Text("lagic.a.category", "LAGIC category", row.Category, row.CategorySource);
        b.Text("lagic.a.grade", "Counterparty grade", GradeText(row.Grade), row.GradeSource);
        if (isLife) { b.Text("lagic.a.fund", "Fund", row.Fund, "LAGIC_Fund (blank = Statutory fund 1)"); }
        // The spread type row appears only for interest-bearing categories, since no other
        // category gets a credit spread stress.
        if (LagicItemCatalog.IsInterestBearing(row.Category))
            b.Text("lagic.a.spreadtype", "Credit spread type", row.SpreadType, "LAGIC_SpreadType, else from the category", cite.CreditSpread);
        b.Text("lagic.a.counterparty", "Counterparty", row.Counterparty, "LAGIC_Counterparty, else the issuer group, else the issuer", cite.AssetConcentration);
        b.Text("lagic.a.cclass", "Concentration limit class", row.ConcentrationClass, "LAGIC_ConcentrationClass, else from the category", cite.AssetConcentration);
        // With no duration, the row is still listed as not applicable; the reason is
        // DurationSource, or "No duration." when that is blank.
        if (row.Duration is { } dd)
            b.Input("lagic.a.duration", "Modified duration", dd, ExplanationFormat.Years, row.DurationSource, cells: ["Duration"]);
        else
            b.NotApplicable("lagic.a.duration", "Modified duration", string.IsNullOrWhiteSpace(row.DurationSource) ? "No duration." : row.DurationSource,
                ExplanationFormat.Years, null, ["Duration"]);
        var value = b.Input("lagic.a.value", "Balance sheet value", row.BalanceSheetValue, note: "Shared valuation of the asset", cells: ["BalanceSheetValue"]);
        // The displayed number is row.Exposure as computed by the charge; the formula only shows
        // its link to the value id. For example, a value of −50 gives an exposure of 0.
        var exposure = b.Calc("lagic.a.exposure", "Exposure", row.Exposure, "MAX(0,{0})", [value], note: "Balance sheet value, not below zero", cells: ["Exposure"]);
        var share = b.Input("lagic.a.share", "Policyholder share", row.PolicyholderShare, ExplanationFormat.Percent,
            "LAGIC_PolicyholderShare (0 when blank): the part of the gains and losses passed to policy owners",
            cite.AssetRisk, cells: ["PolicyholderShare"]);
        // Kept share, worked: a policyholder share of 0.8 gives 1 − 0.8 = 0.2, so the company
        // bears 20% of each loss below.
        var keep = b.Calc("lagic.a.keep", "Share borne by the company", 1 - row.PolicyholderShare, "1-{0}", [share], ExplanationFormat.Percent,
            "1 − policyholder share", cite.AssetRisk);
        // Equity only inside a fund category: the look-through fraction, defaulted by the fund's type.
        var equity = IsFundCategory(row.Category) ? b.Input("lagic.a.eqshare", "Equity share of the fund", equityShare, ExplanationFormat.Percent,
            "Look-through equity exposure ÷ look-through value (without a look-through: 100% equity fund, 50% mixed fund, 0 fixed income fund)", cite.Equity) : null;
        // ── equity ──
        string eqLoss;
        b.Group($"Equity stress ({std_} 114)", "The dividend yield d rises by Δ; the value falls by 1 − d ÷ (d + Δ).");
        if (row.EquityFall is { } eqFall)
        {
            // The listed flag is true for every category except "Unlisted equity or other asset",
            // and it steers which equity fall is explained.
            var step = EquityFallStep(b, "lagic.a.eq.", eqFall, row.Category != "Unlisted equity or other asset", profile, book, inputs, isLife, cite.Equity, ["EquityFall"]);
            // A fund category also multiplies by its equity share. Example: exposure 1000, fall
            // 0.3, kept share 0.5 gives 150, and an equity share of 0.5 halves that to 75.
            eqLoss = equity is null
                ? CanadaExplainerSupport.Derive(b, "lagic.a.eq.loss", "Equity loss", row.EquityLoss, "{0}*{1}*{2}", [exposure, step, keep], "Exposure × fall × (1 − policyholder share)", "Equity loss", ExplanationFormat.Amount, cite.Equity, ["EquityLoss"])
                : CanadaExplainerSupport.Derive(b, "lagic.a.eq.loss", "Equity loss", row.EquityLoss, "{0}*{1}*{2}*{3}", [exposure, equity, step, keep], "Exposure × equity share × fall × (1 − policyholder share)", "Equity loss", ExplanationFormat.Amount, cite.Equity, ["EquityLoss"]);
        }
        else
        {
            b.NotApplicable("lagic.a.eq.fall", "Equity fall", "Not in the equity stress.", ExplanationFormat.Percent, cite.Equity, ["EquityFall"]);
            // Even when not stressed, the loss is entered as an input so that eqLoss has an id for
            // the total formula.
            eqLoss = b.Input("lagic.a.eq.loss", "Equity loss", row.EquityLoss, note: "Not in the equity stress.", reference: cite.Equity, cells: ["EquityLoss"]);
        }
        // ── property ──
        string propLoss;
        b.Group($"Property stress ({std_} 114)", "The rental or earnings yield r rises by 2.75%; the value falls by 1 − r ÷ (r + 2.75%).");
        // Both the fall and the yield must be present; if either is missing, the whole property
        // stress is shown as not applicable.
        if (row.PropertyFall is { } propFall && row.PropertyYield is { } propYield)
        {
            var infrastructureYield = row.Category == "Infrastructure";
            // Infrastructure reads its yield from a separate item key and is labelled as an
            // earnings yield rather than a rental yield.
            var pKey = infrastructureYield ? "InfrastructureYield" : "PropertyYield";
            // There are three possible sources. If the coverage note marks LAGIC_Yield, that
            // column is named. Otherwise an entered LAGIC item is named. Failing both, the default
            // yield is shown along with a prompt to enter one.
            var yieldWhere = !row.CoverageNote.Contains("Yield from LAGIC_Yield.", StringComparison.Ordinal)
                ? inputs.Item(pKey) is not null
                    ? $"LAGIC tab, Items, {pKey}"
                    : $"{FactorText(profile, infrastructureYield ? LagicFactors.DefaultInfrastructureYield(book, isLife) : LagicFactors.DefaultPropertyYield(book, isLife), ExplanationFormat.Percent)}; enter LAGIC_Yield or {pKey}"
                : "LAGIC_Yield on the Assets tab";
            var y = b.Input("lagic.a.pr.yield", infrastructureYield ? "Earnings yield" : "Rental yield", propYield, ExplanationFormat.Percent,
                yieldWhere, cite.Property, cells: ["PropertyYield"]);
            var delta = FactorByKey(b, "lagic.a.pr.delta", "Yield increase", profile, book, "Asset.Property.YieldIncrease",
                cite.Property, ExplanationFormat.Percent);
            // Example: r = 5% and Δ = 2.75% give 0.0275 ÷ 0.0775 ≈ 35.5%. A negative yield is
            // floored at 0, which makes the fall 100%.
            var fall = CanadaExplainerSupport.Derive(b, "lagic.a.pr.fall", "Property fall", propFall, "{1}/(MAX(0,{0})+{1})", [y, delta], "Δ ÷ (r + Δ) = 1 − r ÷ (r + Δ)", "Fall in the value", ExplanationFormat.Percent, cite.Property, ["PropertyFall"]);
            propLoss = CanadaExplainerSupport.Derive(b, "lagic.a.pr.loss", "Property loss", row.PropertyLoss, "{0}*{1}*{2}", [exposure, fall, keep], "Exposure × fall × (1 − policyholder share)", "Property loss", ExplanationFormat.Amount, cite.Property, ["PropertyLoss"]);
        }
        else
        {
            b.NotApplicable("lagic.a.pr.yield", "Rental or earnings yield", "Not property or infrastructure.", ExplanationFormat.Percent, cite.Property, ["PropertyYield"]);
            b.NotApplicable("lagic.a.pr.fall", "Property fall", "Not property or infrastructure.", ExplanationFormat.Percent, cite.Property, ["PropertyFall"]);
            propLoss = b.Input("lagic.a.pr.loss", "Property loss", row.PropertyLoss, note: "Not property or infrastructure.", reference: cite.Property, cells: ["PropertyLoss"]);
        }
        // ── credit spread ──
        string spreadLoss;
        // Revaluation is used only when the method says so and both model values exist; otherwise
        // the duration formula applies.
        var revalued = row.CreditSpreadMethod == "Revaluation" && row.SpreadBaseValue is not null && row.SpreadStressedValue is not null;
        b.Group($"Credit spread stress ({std_} 114 Table 1)",
            revalued
                ? "The spread s of the grade and type is added to the yield, the holding repriced, and the default factor df applied: loss = value × (1 − repriced ÷ opening model value × (1 − df))."
                : "The spread s of the grade and type is added to the yield and the default factor df applied: loss = value × (1 − (1 − D·s + ½C·s²) × (1 − df)).");
        // The stress needs both the spread and its default factor; without either, every credit
        // spread row is marked not applicable.
        if (row.SpreadAdded is { } spread && row.SpreadDefaultFactor is { } spreadDefault)
        {
            var s = b.Input("lagic.a.cs.spread", "Spread added", spread, ExplanationFormat.Percent,
                $"{GradeText(row.Grade)}, {row.SpreadType}: {FactorText(profile, LagicFactors.CreditSpread(book, isLife, row.Grade, row.SpreadType), ExplanationFormat.Percent)}",
                cite.CreditSpread, cells: ["SpreadAdded"]);
            var dflt = b.Input("lagic.a.cs.df", "Default factor", spreadDefault, ExplanationFormat.Percent,
                $"{GradeText(row.Grade)}: {FactorText(profile, LagicFactors.CreditSpreadDefault(book, isLife, row.Grade), ExplanationFormat.Percent)}", cite.CreditSpread,
                cells: ["SpreadDefaultFactor"]);
            string price;
            if (revalued)
            {
                var baseV = b.Input("lagic.a.cs.base", "Model value at the opening spread", row.SpreadBaseValue!.Value,
                    note: "The pricer, at the spread the opening valuation solved (CreditSpreadMethod Revaluation)", reference: cite.CreditSpread, cells: ["SpreadBaseValue"]);
                var stressedV = b.Input("lagic.a.cs.stressed", "Model value with the spread added", row.SpreadStressedValue!.Value,
                    note: "The pricer, repriced with s added to the holding's spread on the same curves and cash flows (an option's exercise follows the stressed spread)",
                    reference: cite.CreditSpread, cells: ["SpreadStressedValue"]);
                // The ratio is clamped to [0, 1], so a repricing that rises gives no gain.
                // Example: base 100 and stressed 92 give 0.92.
                price = b.Calc("lagic.a.cs.price", "Value after the spread rise (per unit)",
                    Math.Clamp(row.SpreadStressedValue!.Value / row.SpreadBaseValue!.Value, 0, 1), "MIN(1,MAX(0,{0}/{1}))", [stressedV, baseV],
                    ExplanationFormat.Factor, "Repriced value ÷ opening model value, between 0 and 1", cite.CreditSpread);
            }
            else
            {
                b.NotApplicable("lagic.a.cs.base", "Model value at the opening spread", "Valued by duration (CreditSpreadMethod Duration, or a holding the pricer does not reprice).",
                    ExplanationFormat.Amount, cite.CreditSpread, ["SpreadBaseValue"]);
                b.NotApplicable("lagic.a.cs.stressed", "Model value with the spread added", "Valued by duration (CreditSpreadMethod Duration, or a holding the pricer does not reprice).",
                    ExplanationFormat.Amount, cite.CreditSpread, ["SpreadStressedValue"]);
                // At-call cash uses neither duration nor convexity, so only the default factor
                // bites.
                var atCall = row.Category == "Cash and at-call deposit";
                // A missing duration counts as 0, leaving only the default factor in the loss.
                var d = atCall ? 0.0 : row.Duration ?? 0;
                // Convexity counts only when the asset was found and its convexity is finite and
                // positive; otherwise it is 0.
                var c_ = !atCall && asset is not null && double.IsFinite(asset.Convexity) && asset.Convexity > 0 ? asset.Convexity : 0;
                var dUsed = b.Input("lagic.a.cs.d", "Duration D used", d, ExplanationFormat.Number,
                    note: atCall ? "At-call: no duration (default factor only)" : row.Duration is null ? "No duration: default factor only (enter LAGIC_Duration)" : "The modified duration above", reference: cite.CreditSpread);
                var cUsed = b.Input("lagic.a.cs.c", "Convexity C used", c_, ExplanationFormat.Number, note: c_ > 0 ? "Convexity of the shared valuation" : "No convexity: 0", reference: cite.CreditSpread);
                // Example: D = 5, s = 1% and C = 40 give 1 − 0.05 + 0.5 × 40 × 0.0001 = 0.952.
                price = b.Calc("lagic.a.cs.price", "Value after the spread rise (per unit)",
                    Math.Clamp(1 - d * spread + 0.5 * c_ * spread * spread, 0, 1), "MIN(1,MAX(0,1-{0}*{1}+0.5*{2}*{1}^2))", [dUsed, s, cUsed],
                    ExplanationFormat.Factor, "1 − D·s + ½C·s², between 0 and 1", cite.CreditSpread);
            }
            // Example: exposure 1000, price 0.952 and df 1% give 1000 × (1 − 0.952 × 0.99) = 57.52
            // before the kept share. A fund with equity share 0.5 stresses only the other half,
            // giving 28.76.
            spreadLoss = equity is null
                ? CanadaExplainerSupport.Derive(b, "lagic.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss, "{0}*(1-{1}*(1-{2}))*{3}", [exposure, price, dflt, keep],
                    "Exposure × (1 − value after the spread rise × (1 − df)) × (1 − policyholder share)", "Credit spread loss", ExplanationFormat.Amount, cite.CreditSpread, ["CreditSpreadLoss"])
                : CanadaExplainerSupport.Derive(b, "lagic.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss, "{0}*(1-{1})*(1-{2}*(1-{3}))*{4}", [exposure, equity, price, dflt, keep],
                    "Exposure × (1 − equity share) × (1 − value after the spread rise × (1 − df)) × (1 − policyholder share)", "Credit spread loss", ExplanationFormat.Amount, cite.CreditSpread, ["CreditSpreadLoss"]);
        }
        else
        {
            // All four inputs are still listed as not applicable, so each spread field keeps a
            // row.
            b.NotApplicable("lagic.a.cs.spread", "Spread added", "Not interest-bearing, or wholly in the equity stress.", ExplanationFormat.Percent, cite.CreditSpread, ["SpreadAdded"]);
            b.NotApplicable("lagic.a.cs.base", "Model value at the opening spread", "Not interest-bearing, or wholly in the equity stress.", ExplanationFormat.Amount, cite.CreditSpread, ["SpreadBaseValue"]);
            b.NotApplicable("lagic.a.cs.stressed", "Model value with the spread added", "Not interest-bearing, or wholly in the equity stress.", ExplanationFormat.Amount, cite.CreditSpread, ["SpreadStressedValue"]);
            b.NotApplicable("lagic.a.cs.df", "Default factor", "Not interest-bearing, or wholly in the equity stress.", ExplanationFormat.Percent, cite.CreditSpread, ["SpreadDefaultFactor"]);
            spreadLoss = b.Input("lagic.a.cs.loss", "Credit spread loss", row.CreditSpreadLoss, note: "Not interest-bearing, or wholly in the equity stress.",
                reference: cite.CreditSpread, cells: ["CreditSpreadLoss"]);
        }
        // ── default ──
        string defLoss;
        b.Group($"Default stress ({cite.Default.Citation})", "Exposure × the default factor of the counterparty.");
        if (row.DefaultFactor is { } defFactor)
        {
            // An unauthorised reinsurer rate applies only to non-life books, and only when
            // ApraAuthorised is explicitly false; a null flag takes the authorised rate. Unpaid
            // premium uses the older rate at 6 months or more, and it is treated as younger when
            // the age is missing.
            var where = row.Category switch
            {
                "Reinsurance asset" => input is not null && input.ApraAuthorised == false && !isLife
                    ? "Reinsurer not authorised by APRA, " + GradeText(row.Grade) + ": " + FactorText(profile, LagicFactors.Default(book, isLife, row.Grade, true), ExplanationFormat.Percent)
                    : "Reinsurer, " + GradeText(row.Grade) + ": " + FactorText(profile, LagicFactors.Default(book, isLife, row.Grade, false), ExplanationFormat.Percent),
                "Unpaid premium" => input?.AgeMonths is { } age
                    ? $"Unpaid premium due {age.ToString("0", CanadaExplainerSupport.Inv)} months ago: " + FactorText(profile, LagicFactors.UnpaidPremium(book, isLife, age >= 6), ExplanationFormat.Percent)
                    : "Unpaid premium, taken as due less than 6 months ago (enter LAGIC_AgeMonths): " + FactorText(profile, LagicFactors.UnpaidPremium(book, isLife, false), ExplanationFormat.Percent),
                "Loan to directors, employees or related parties (100% default)" =>
                    "Loan to directors, employees or related parties: " + FactorText(profile, LagicFactors.FullDefault(book, isLife), ExplanationFormat.Percent),
                _ => GradeText(row.Grade) + ": " + FactorText(profile, LagicFactors.Default(book, isLife, row.Grade, false), ExplanationFormat.Percent),
            };
            var df = b.Input("lagic.a.df.factor", "Default factor", defFactor, ExplanationFormat.Percent, where, cite.Default, cells: ["DefaultFactor"]);
            // Example: exposure 1000, default factor 2% and kept share 1 give a default loss of
            // 20.
            defLoss = CanadaExplainerSupport.Derive(b, "lagic.a.df.loss", "Default loss", row.DefaultLoss, "{0}*{1}*{2}", [exposure, df, keep],
                "Exposure × default factor × (1 − policyholder share)", "Default loss", ExplanationFormat.Amount, cite.Default, ["DefaultLoss"]);
        }
        else
        {
            b.NotApplicable("lagic.a.df.factor", "Default factor", "Not a reinsurance asset, receivable or related-party loan: no default stress on the holding.",
                ExplanationFormat.Percent, cite.Default, ["DefaultFactor"]);
            // As in the other stresses, the loss is entered directly so that defLoss carries an id
            // for the total.
            defLoss = b.Input("lagic.a.df.loss", "Default loss", row.DefaultLoss, note: "Not a reinsurance asset, receivable or related-party loan: no default stress on the holding.",
                reference: cite.Default, cells: ["DefaultLoss"]);
        }
        // ── total ──
        b.Group("One-way stresses in total");
        // The four ids come from whichever branch ran in each stress, so the total always has four
        // terms, including any zero losses.
        var total = b.Calc("lagic.a.total", "Total stress loss", row.TotalStressLoss, "{0}+{1}+{2}+{3}",
            [eqLoss, propLoss, spreadLoss, defLoss], note: "Equity + property + credit spread + default losses", reference: cite.AssetRisk, cells: ["TotalStressLoss"]);
        b.GroupResult(total);
        // Inflation-linked holdings and equity or property holdings get a note about the expected
        // inflation stress; other holdings get no note.
        var infl = row.InflationLinked ? " Inflation-indexed: no expected inflation stress."
            : LagicItemCatalog.IsEquity(row.Category) || LagicItemCatalog.IsProperty(row.Category) ? " Equity and property: not in the expected inflation stress."
            : string.Empty;
        // ── interest rate change ──
        RateChanges(b, "lagic.a.", row.RealInterestUpChange, row.RealInterestDownChange, row.InflationUpChange, row.InflationDownChange, "Change in the asset's value (before the policyholder share)", cite, infl);
        // ── asset concentration ──
        b.Group($"Asset concentration ({cite.AssetConcentration.Citation})",
            "The part of a counterparty's exposure above its limit is in the asset concentration risk charge.");
        // There are three possible notes: an excess shared out over the counterparty's holdings, a
        // named counterparty within its limit or with no limit, or no counterparty at all.
        b.Input("lagic.a.conc", "Share of the concentration excess", row.ConcentrationExcess,
            note: row.ConcentrationExcess > 0 ? $"Counterparty {row.Counterparty}: its excess over the limit × this holding's share of the exposure (Concentrations table)"
                : row.Counterparty.Length > 0 ? $"Counterparty {row.Counterparty} is within its limit, or its class has no limit" : "No counterparty",
            reference: cite.AssetConcentration, cells: ["ConcentrationExcess"]);
        // A non-blank coverage note is raised as an issue on the section.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) { b.Issue(row.CoverageNote); }
        Cover(b, typeof(LagicAssetChargeResult));
        // The total stress loss becomes the headline figure before the section is built.
        b.Headline(total);
        return b.Build();
    }
}
