/*
 * Builds explanation sections for two kinds of SAM result row: one currency's net position with
 * its two scenario changes, and one counterparty's concentration charge. Each method stores its
 * section in the context under a key made from the row, so a repeated request for the same key
 * reuses the first build. Inside the build it fetches the data package and the factor book,
 * records the row's inputs, and derives each later value from a formula over earlier entries. It
 * then calls Cover with the result type, marks one entry as the headline and builds.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;
using static MimeNo.Engine.Explanations.CanadaExplainerSupport;
using static MimeNo.Engine.SouthAfrica.SamFactors;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the SAM solvency results (FSI 4.1 chapter 8 currency, chapter 10
/// concentration).
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The cache key holds only the currency code, so two rows with the same currency share
    /// whichever section was built first.
    /// </summary>
    private static ExplanationSection CurrencyPositionSection(SamCurrencyPositionResult row, ExplanationContext ctx)
    {
        return ctx.GetOrAdd("SAM|currency|" + row.Currency, () =>
        {
            var data = Package(ctx);
            var factors = Book(ctx);
            var home = data.Summary.HomeCurrency;
            var b = NewBuilder(ctx);
            b.Summary($"Net position in {row.Currency} against {home} and its change in the two currency scenarios.");
            b.Group($"{row.Currency} position", "Net position = assets − liabilities + derivative positions in the currency; the currency risk takes the larger loss over all currencies (FSI 4.1 8.3).");
            var assets = b.Input("sam.fx.assets", "Assets", row.Assets, ExplanationFormat.Amount,
                "Assets in the currency (funds by their look-through currencies) × the share whose risk the insurer bears, and financing assets; no intangible assets, and no Reinsurance asset rows where the blocks carry a ceded share (the liabilities are net of it)",
                Regulation.Sam.Currency, cells: ["Assets"]);
            var liabilities = b.Input("sam.fx.liabilities", "Liabilities", row.Liabilities, ExplanationFormat.Amount,
                "Best estimates net of the ceded share (with the illiquidity premium change), other liabilities not in own funds and financing liabilities in the currency",
                Regulation.Sam.Currency, cells: ["Liabilities"]);
            var derivatives = b.Input("sam.fx.derivatives", "Derivatives", row.Derivatives, ExplanationFormat.Amount,
                "Currency exposure of the derivatives",
                Regulation.Sam.Currency, cells: ["Derivatives"]);
            // Placeholders index the array in order, so {0} is assets, {1} liabilities and {2}
            // derivatives. Example: assets 100, liabilities 80 and derivatives −5 give a net
            // position of 15.
            var net = Derive(b, "sam.fx.net", "Net position", row.NetPosition, "{0}-{1}+{2}", new[] { assets, liabilities, derivatives },
                "Assets − liabilities + derivatives", "Net position", ExplanationFormat.Amount, Regulation.Sam.Currency, ["NetPosition"]);
            var up = Factor(b, "sam.fx.up", "Rise of the foreign currencies (rand depreciation)", data, CurrencyDepreciation(factors), Regulation.Sam.Currency);
            var down = Factor(b, "sam.fx.down", "Fall of the foreign currencies (rand appreciation)", data, CurrencyAppreciation(factors), Regulation.Sam.Currency);
            // Multiplies the depreciation factor from the book by the net position. With the 50%
            // named in the text, a net position of 15 gives a change of 7.5.
            var dep = Derive(b, "sam.fx.dep", "Change when the rand depreciates", row.DepreciationChange, "{0}*{1}", new[] { up, net },
                "+50% × net position", "Change when the rand depreciates", ExplanationFormat.Amount, Regulation.Sam.Currency, ["DepreciationChange"]);
            // The leading minus makes an appreciation lower a positive net position. With 30% and
            // a net of 15, the change is −4.5.
            Derive(b, "sam.fx.app", "Change when the rand appreciates", row.AppreciationChange, "-{0}*{1}", new[] { down, net },
                "−30% × net position", "Change when the rand appreciates", ExplanationFormat.Amount, Regulation.Sam.Currency, ["AppreciationChange"]);
            Cover(b, typeof(SamCurrencyPositionResult));
            // The headline is the net position when it is zero or positive, and otherwise the
            // depreciation change.
            b.Headline(row.NetPosition >= 0 ? net : dep);
            return b.Build();
        });
    }

    private static ExplanationSection ConcentrationSection(SamConcentrationResult row, ExplanationContext ctx)
    {
        // Two concentrations can share a name (one counterparty's bond and deposit), so the Order disambiguates them.
        return ctx.GetOrAdd($"SAM|concentration|{row.Order}|{row.Counterparty}", () =>
        {
            var data = Package(ctx);
            var factors = Book(ctx);
            var b = NewBuilder(ctx);
            b.Summary($"SAM concentration risk of {row.Counterparty}: Conc {Amount(row.Requirement)}.");
            // The group title is cut to 80 characters, and the row's note serves as the group's
            // description.
            b.Group(Clip(row.Counterparty, 80), row.Note);
            var order = b.Input("sam.cn.order", "Row", row.Order, ExplanationFormat.Count,
                "Order: the counterparties above their threshold by Conc, then the largest below it",
                Regulation.Sam.Concentration, cells: ["Order"]);
            // Kind is matched as exact text, and any text not listed falls to the general
            // counterparty wording. The same literals pick the step entry, the threshold and the
            // factor below, so a change to one string must be made in every place.
            b.Text("sam.cn.kind", "Kind", row.Kind, row.Kind switch
            {
                "Cash and short-term deposits at a South African bank" => "Cash and short-term deposits at a South African bank: a counterparty of their own (FSI 4.1 10.2 footnote 9)",
                "Covered bonds" => "Covered bonds of credit quality step 3 or better: a single name of their own with the 15% threshold (FSI 4.1 Attachment 5 Part A; model assumption)",
                "Single property" => "A single property (FSI 4.1 Attachment 5 Part B)",
                _ => "The holdings of one counterparty or corporate group (FSI 4.1 10.2)"
            }, Regulation.Sam.ConcentrationFactors);
            // A property row shows no credit quality step. Other rows show their step, and a step
            // below 1 is labelled unrated.
            if (row.Kind == "Single property")
                b.NotApplicable("sam.cn.step", "Credit quality step", "A property has no credit quality step.",
                    ExplanationFormat.Count, Regulation.Sam.Concentration, ["Step"]);
            else
                b.Input("sam.cn.step", "Credit quality step", row.Step, ExplanationFormat.Count,
                    row.Step < 1 ? "Unrated (−1)"
                        : "The average step of the holdings weighted by their exposure-at-default, rounded (FSI 4.1 10.7); an unrated holding at step 18 (model assumption)",
                    Regulation.Sam.Concentration, cells: ["Step"]);
            var exposure = b.Input("sam.cn.exposure", "Exposure-at-default E", row.Exposure, ExplanationFormat.Amount,
                "Σ of the holdings × the share whose risk the insurer bears; debt, cash, deposits and reinsurance × LGD_ratio (FSI 4.1 10.6), equity and property at their value",
                Regulation.Sam.Concentration, cells: ["Exposure"]);
            var assetBase = b.Input("sam.cn.base", "Assets in the scope (Assets_xl)", row.AssetBase, ExplanationFormat.Amount,
                "Σ of the assets in the scope with no allowance for loss-given-default (FSI 4.1 10.3, 10.5): all assets but the policyholders' share, insurance participations, intangible and tax assets; government bonds included",
                Regulation.Sam.Concentration, cells: ["AssetBase"]);
            var share = Derive(b, "sam.cn.share", "Share of the assets", row.Share, "{0}/{1}", new[] { exposure, assetBase },
                "E ÷ Assets_xl", "Share of the assets", ExplanationFormat.Percent, Regulation.Sam.Concentration, ["Share"]);
            // Only covered bonds at steps 1 to 3 take the covered-bond threshold. At any other
            // step they fall to the general threshold by step, which also receives a flag marking
            // South African bank cash and deposits.
            var threshold = FactorRow(b, "sam.cn.threshold", "Concentration threshold (CT)", row.Threshold, package: data,
                factor: row.Kind == "Single property" ? PropertyThreshold(factors)
                    : row.Kind == "Covered bonds" && row.Step is >= 1 and <= 3 ? CoveredBondThreshold(factors)
                    : ConcentrationThreshold(factors, row.Step, row.Kind == "Cash and short-term deposits at a South African bank"),
                reference: Regulation.Sam.Concentration, cells: ["Threshold"]);
            // Example: a share of 7% and a threshold of 3% give XS = 4%, while a share of 2% gives
            // 0.
            var excess = Derive(b, "sam.cn.excess", "Excess share XS", row.ExcessShare, "MAX(0,{0}-{1})", new[] { share, threshold },
                "max(0, share − CT)", "Excess share", ExplanationFormat.Percent, Regulation.Sam.Concentration, ["ExcessShare"]);
            // The factor comes from the book only when the excess is positive. Otherwise the row's
            // stored factor is shown as a plain input marked as not applying.
            var factor = row.ExcessShare > 0
                ? FactorRow(b, "sam.cn.factor", "Concentration factor g", row.Factor, data,
                    factor: row.Kind == "Single property" ? PropertyConcentrationFactor(factors) : ConcentrationFactor(factors, row.Step),
                    reference: Regulation.Sam.ConcentrationFactors, cells: ["Factor"])
                : b.Input("sam.cn.factor", "Concentration factor g", row.Factor, ExplanationFormat.Percent,
                    "Below the threshold: no factor applies", Regulation.Sam.ConcentrationFactors, cells: ["Factor"]);
            // Example: XS 4%, g 12% and Assets_xl 1,000 give Conc = 0.04 × 0.12 × 1,000 = 4.8.
            // Below the threshold XS is 0, so Conc is 0.
            var req = Derive(b, "sam.cn.req", "Conc", row.Requirement, "{0}*{1}*{2}", new[] { excess, factor, assetBase },
                "XS × g × Assets_xl (FSI 4.1 10.8)", "Conc", ExplanationFormat.Amount, Regulation.Sam.Concentration, ["Requirement"]);
            Cover(b, typeof(SamConcentrationResult));
            b.Headline(req);
            return b.Build();
        });
    }
}
