/*
 * Builds the explanation sections for SAM liability blocks, other liabilities, derivatives and
 * financing trades. Each section is a chain of builder steps that reads the calculator's result
 * row, ties each figure to its source cells and its factor book entry, and shows reported values
 * as spreadsheet-style formulas over earlier step references. MassLapseSteps and NonLifeSteps add
 * steps to a builder the caller owns. The three section methods each create their own builder,
 * fill it, call Cover with the result type, pick a headline and build. The step keys returned by
 * Input, Factor and Derive are strings placed into later formulas, so a step must be added before
 * any formula that names it.
 */
using System;
using System.Linq;
using MimeNo.Engine;
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// What a SAM line on the ladder says: liability blocks, other liabilities, derivatives and financing
/// trades, each figure fed from the calculator's result rows, its factor book and the run's inputs.
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The mass lapse of a block: the row's rate times the surrender value in excess of the net best
    /// estimate where a surrender value is given, else the row's reported figure with its source.
    /// </summary>
    private static string MassLapseSteps(ExplanationBuilder b, SamLiabilityChargeResult row,
        SamLiabilityLineInput? line, string net, SamCalculationPackage package, CanadaFactorBook book,
        ExplanationContext ctx, bool group, string fallback)
    {
        // A positive rate is shown as a factor row taken from the book, with the note prefixed
        // "Group business: " for group blocks. A zero or negative rate becomes a plain input that
        // states there is no lapse stress.
        var rate = row.MassLapseRate > 0
            ? FactorRow(b, "sam.l.life.mlrate", "Mass lapse rate", row.MassLapseRate, package,
                SamFactors.MassLapse(book, group), Regulation.Sam.Lapse, ["MassLapseRate"],
                group ? "Group business: " : string.Empty, ExplanationFormat.Percent)
            : b.Input("sam.l.life.mlrate", "Mass lapse rate", row.MassLapseRate, ExplanationFormat.Number,
                "No lapse stress for the block: 0", Regulation.Sam.Lapse, cells: ["MassLapseRate"]);
        // The derived form is used only when a surrender value is present and finite. A missing
        // value, NaN or infinity falls through to the reported figure below.
        if (line?.SurrenderValue is { } sv && double.IsFinite(sv))
        {
            // The surrender value is converted from the row's currency before it enters the
            // formula. For example, 500 at an FX rate of 2 is shown as 1,000.
            var fx = CanadaCommon.Fx(ctx.Run, row.Currency);
            var svRef = b.Input("sam.l.life.sv", "Surrender value", sv * fx,
                ExplanationFormat.Amount, "Liabilities tab, SAM_SurrenderValue × FX", Regulation.Sam.Lapse);
            // The displayed value is the row's reported MassLapse, and the formula only shows how
            // it is formed. For example, a rate of 40%, a surrender value of 1,000 and a net best
            // estimate of 800 give 0.4 × max(0, 200) = 80. A surrender value below the net gives
            // 0.
            return CanadaExplainerSupport.Derive(b, "sam.l.life.mass", "Mass lapse", row.MassLapse,
                "{0}*MAX(0,{1}-{2})", new[] { rate, svRef, net },
                "Rate × max(surrender value − net best estimate, 0) (FSI 4.2 8.5)", "Mass lapse",
                ExplanationFormat.Amount, Regulation.Sam.Lapse, ["MassLapse"]);
        }

        // The row's own source text is used when it is non-empty. Otherwise the caller's fallback
        // text is used.
        return b.Input("sam.l.life.mass", "Mass lapse", row.MassLapse, ExplanationFormat.Amount,
            row.MassLapseSource.Length > 0 ? row.MassLapseSource : fallback,
            Regulation.Sam.Lapse, cells: ["MassLapse"]);
    }

    /// <summary>
    /// A non-life row's volumes, its catastrophe Method 2 premium among them. A premium provision has
    /// no reserve volume; a claims provision's is its net best estimate, not below zero.
    /// </summary>
    private static void NonLifeSteps(
        ExplanationBuilder b, SamLiabilityChargeResult row, SamLiabilityLineInput? line, string net,
        SamCalculationPackage package)
    {
        // The first non-life line result with the row's line name is used. When there is none, the
        // group heading leaves out σ and V.
        var lineResult = package.NonLifeLines.FirstOrDefault(x => x.Line == row.Line);
        b.Group("Non-life underwriting risk (FSI 4.3)", lineResult is null
            ? "The block's volumes."
            : $"The block's volumes in the line {row.Line} (σ {Pc(lineResult.Sigma)}, " +
              $"V {CanadaExplainerSupport.Amount(lineResult.Volume)}); the premium and reserve risk is set on " +
              "the lines (Non-life lines table).");
        // No source premium: a premium provision's net best estimate stands in for the premium.
        var premiumFromNe = row.Component != "Claims provision"
                                && line?.NetPremiumNext12m is null && line?.NetPremiumLast12m is null
                                && row.PremiumNext12m > 0d;
        b.Input("sam.l.nl.p", "Net premium of the next 12 months (P)", row.PremiumNext12m,
            ExplanationFormat.Amount,
            line?.NetPremiumNext12m is not null ? "Liabilities tab, SAM_NetPremiumNext12m × FX"
            : premiumFromNe
                ? "No SAM_NetPremiumNext12m or SAM_NetPremiumLast12m: the premium provision's net best estimate " +
                  "stands in (model assumption)"
                : "No SAM_NetPremiumNext12m: 0",
            Regulation.Sam.PremiumReserve, null,
            $"{(premiumFromNe ? FlagNote("Model assumption — a reading of the standard or a choice it " +
                                         "leaves to the insurer; override on the SAM tab") : string.Empty)}",
            cells: ["PremiumNext12m"]);
        // This premium and the two future-premium inputs below each cite the Liabilities tab when
        // the line supplies them. Otherwise they state that the value is 0.
        b.Input("sam.l.nl.plast", "Net premium of the last 12 months (P_last)", row.PremiumLast12m,
            ExplanationFormat.Amount,
            line?.NetPremiumLast12m is not null ? "Liabilities tab, SAM_NetPremiumLast12m × FX"
            : "No SAM_NetPremiumLast12m: 0", Regulation.Sam.PremiumReserve, cells: ["PremiumLast12m"]);
        b.Input("sam.l.nl.fpe", "Future premiums of existing policies (FP_existing)",
            row.FuturePremiumExisting, ExplanationFormat.Amount,
            line?.FuturePremiumExisting is not null ? "Liabilities tab, SAM_FuturePremiumExisting × FX"
            : "No SAM_FuturePremiumExisting: 0", Regulation.Sam.PremiumReserve,
            cells: ["FuturePremiumExisting"]);
        b.Input("sam.l.nl.fpf", "Future premiums of future policies (FP_future)", row.FuturePremiumFuture,
            ExplanationFormat.Amount,
            line?.FuturePremiumFuture is not null ? "Liabilities tab, SAM_FuturePremiumFuture × FX"
            : "No SAM_FuturePremiumFuture: 0", Regulation.Sam.PremiumReserve,
            cells: ["FuturePremiumFuture"]);
        // A declared Method 2 premium is read as stated; otherwise a line only Method 2 covers, or a line
        // without its sub-line, has its net premium grossed up by the ceded share.
        b.Input("sam.l.nl.cat2", "Gross premium under catastrophe Method 2", row.CatMethod2Premium,
            ExplanationFormat.Amount,
            line?.CatMethod2Premium is not null ? "Liabilities tab, SAM_CatMethod2Premium × FX"
            : row.CatMethod2Premium > 0d
                ? (SamItemCatalog.Method2Only(row.Line)
                    ? "A line only Method 2 covers: the net premium grossed up by the ceded share"
                    : "SAM_Line without its sub-line: the business cannot be segmented, so its premium " +
                      "(grossed up by the ceded share) falls under Method 2 (FSI 4.3 7.4 footnote 10)")
                : "No SAM_CatMethod2Premium: 0 (the South African exposures fall under Method 1)",
            Regulation.Sam.CatastropheMethod2, cells: ["CatMethod2Premium"]);
        // The component string decides the reserve volume. Only "Claims provision" derives it, and
        // every other component is treated as a premium provision.
        if (row.Component == "Claims provision")
        {
            // The reserve volume is the net best estimate floored at zero. For example, a net of
            // −50 gives 0 and a net of 300 gives 300.
            CanadaExplainerSupport.Derive(b, "sam.l.nl.vres", "Reserve volume V_res", row.ReserveVolume,
                "MAX(0,{0})", new[] { net },
                "The claims provision's net best estimate, not below zero (PCO)", "Reserve volume",
                ExplanationFormat.Amount, Regulation.Sam.PremiumReserve, ["ReserveVolume"]);
            // Returning here stops the premium-provision step below from adding a second step with
            // the same "sam.l.nl.vres" key.
            return;
        }

        b.Input("sam.l.nl.vres", "Reserve volume V_res", row.ReserveVolume, ExplanationFormat.Amount,
            "A premium provision: no reserve volume", Regulation.Sam.PremiumReserve,
            cells: ["ReserveVolume"]);
    }

    /// <summary>
    /// An other liability: its value and own funds tier, and its interest rate changes. It has no
    /// insurance risk.
    /// </summary>
    private static ExplanationSection OtherLiabilitySection(
        SamLiabilityChargeResult row, ExplanationContext ctx)
    {
        var b = NewBuilder(ctx);
        // The liability counts as own funds only when a tier is reported. An empty tier gives the
        // "no insurance risk" summary and shows the tier as "None (a liability)".
        var counted = row.OwnFundsTier.Length > 0;
        b.Summary(counted
            ? $"Other liability {row.LiabilityId} ({row.Name}): a subordinated liability counted as " +
              $"{row.OwnFundsTier} own funds (FSI 2.3); in the interest rate and currency risks."
            : $"Other liability {row.LiabilityId} ({row.Name}): no insurance risk; in the interest rate " +
              "and currency risks.");
        b.Group("Other liability", string.Empty);
        // One step covers both the BestEstimate and NetBestEstimate cells. Its key is kept as the
        // section's headline.
        var v = b.Input("sam.o.value", "Balance sheet value", row.BestEstimate, ExplanationFormat.Amount,
            "Other Liabilities tab amount × FX", Regulation.Sam.OwnFunds,
            cells: new[] { "BestEstimate", "NetBestEstimate" });
        b.Text("sam.o.tier", "Own funds tier", counted ? row.OwnFundsTier : "None (a liability)",
            row.ClassSource, Regulation.Sam.OwnFunds, cells: ["OwnFundsTier"]);
        // Other liabilities pass both nominal and real rate changes. Derivatives and financing
        // trades pass null for the real ones.
        RateChanges(b, "sam.o.", row.NominalUpChange, row.NominalDownChange,
            row.RealUpChange, row.RealDownChange, "Change in the liability's value");
        // A null, empty or whitespace coverage note adds no issue.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote))
        {
            b.Issue(row.CoverageNote!);
        }

        Cover(b, typeof(SamLiabilityChargeResult));
        b.Headline(v);
        return b.Build();
    }

    /// <summary>
    /// A derivative (FSI 4.1 section 9 and 6.11): its type 1 LGD and its equity delta loss. Its
    /// interest rate changes fold into the class-wide interest rate risk.
    /// </summary>
    private static ExplanationSection DerivativeSection(SamDerivativeChargeResult row,
        ExplanationContext ctx)
    {
        var package = Package(ctx);
        var s = package.Summary;
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // The run's derivative and the input trade are each matched by id through Same, and either
        // may be null. When no derivative is found, the contract is not treated as centrally
        // cleared and its LGD is derived.
        var derivative = ctx.Run.Derivatives.FirstOrDefault(x => Same(x.Id, row.DerivativeId));
        var trade = inputs.Trades.FirstOrDefault(x => Same(x.TradeId, row.DerivativeId));
        // Centrally cleared contracts have no counterparty type 1 LGD (FSI 4.1 section 9).
        var centrallyCleared = derivative is not null && CanadaCommon.CentrallyCleared(derivative);
        var b = NewBuilder(ctx);
        b.Summary($"SAM default and equity risk of derivative {row.DerivativeId} ({row.Name}, " +
                  $"{row.DerivativeType}).");
        b.Group("Default risk (FSI 4.1 section 9)",
            "A type 1 exposure: LGD = 90% × (replacement cost − collateral), in the counterparty's type " +
            "1 requirement; exchange-traded and centrally cleared contracts have none.");
        b.Text("sam.d.counterparty", "Counterparty", row.Counterparty, "Derivatives tab",
            Regulation.Sam.DefaultType1, cells: ["Counterparty"]);
        b.Input("sam.d.step", "Credit quality step", row.Step, ExplanationFormat.Count, row.StepSource,
            Regulation.Sam.DefaultType1, cells: ["Step"]);
        var mv = b.Input("sam.d.mv", "Market value", row.MarketValue, ExplanationFormat.Amount,
            "Shared valuation of the derivative", null, cells: ["MarketValue"]);
        // An explicit SAM_Collateral on the matched trade sets the source text. Otherwise the text
        // describes the fallback collateral.
        var collateral = b.Input("sam.d.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount,
            trade?.Collateral is not null ? "Derivatives tab, SAM_Collateral"
            : "The eligible ICS collateral after haircut, else 0", Regulation.Sam.DefaultType1,
            cells: ["Collateral"]);
        string type1;
        if (centrallyCleared)
        {
            // For centrally cleared contracts the reported Type1Lgd is shown as a flagged
            // model-assumption input. No formula is shown for it.
            type1 = b.Input("sam.d.t1", "Loss-given-default (type 1)", row.Type1Lgd, ExplanationFormat.Amount,
                "Exchange-traded or centrally cleared: no type 1 exposure (model assumption)",
                Regulation.Sam.DefaultType1, null,
                FlagNote("Model assumption — a reading of the standard or a choice it leaves to the insurer; " +
                         "override on the SAM tab"), cells: ["Type1Lgd"]);
        }
        else
        {
            var lgdRef = Factor(b, "sam.d.lgd", "LGD ratio of derivatives", package,
                SamFactors.DerivativeLgd(book), Regulation.Sam.DefaultType1, ExplanationFormat.Percent);
            // The replacement cost is the market value floored at zero, and the result is floored
            // again. For example, LGD 90%, MV 1,000 and collateral 400 give 540. An MV of −200
            // gives 0.9 × (0 − 400) = −360, which floors to 0.
            type1 = CanadaExplainerSupport.Derive(b, "sam.d.t1", "Loss-given-default (type 1)",
                row.Type1Lgd, "MAX(0,{0}*(MAX(0,{1})-{2}))", new[] { lgdRef, mv, collateral },
                "LGD ratio × (replacement cost − collateral), not below zero", "Loss-given-default",
                ExplanationFormat.Amount, Regulation.Sam.DefaultType1, ["Type1Lgd"]);
        }
        // The group result is the type 1 step in either branch.
        b.GroupResult(type1);

        b.Group("Equity risk (FSI 4.1 6.11)",
            "An equity derivative: the delta position × the shock of the category of its currency with " +
            "the symmetric adjustment; a short position offsets the category's loss.");
        // No categorised derivative exposure surface of its own: the equity delta position is
        // reported, with its category's shock and adjustment.
        string? equityLoss = null;
        // Values within 1e-9 of zero count as zero. A non-zero delta or a non-zero loss is enough
        // to show the full equity chain.
        if (Math.Abs(row.EquityDelta) > 1e-9 || Math.Abs(row.EquityLoss) > 1e-9)
        {
            var category = DerivativeEquityCategory(ctx, row);
            var delta = b.Input("sam.d.eq.delta", "Delta position", row.EquityDelta,
                ExplanationFormat.Amount, "Underlying delta exposure of the shared valuation",
                Regulation.Sam.Equity, cells: ["EquityDelta"]);
            // The base shock is read from the book for the category returned by
            // DerivativeEquityCategory. The symmetric adjustment comes from the package summary
            // for that same category.
            var baseShock = Factor(b, "sam.d.eq.base", $"Shock of the {category} category", package,
                SamFactors.EquityShock(book, category), Regulation.Sam.Equity,
                ExplanationFormat.Percent);
            var sa = b.Input("sam.d.eq.sa", "Symmetric adjustment", SymmetricAdjustmentOf(s, category),
                ExplanationFormat.Percent, "The adjustment of the category (Summary)",
                Regulation.Sam.SymmetricAdjustment);
            // The shock value is computed here from the base shock step's value, or 0 if that step
            // is not found, plus the adjustment. For example, 39% − 2% gives 37%.
            var shock = CanadaExplainerSupport.Derive(b, "sam.d.eq.shock", "Equity shock",
                (b.Get(baseShock)?.Value ?? 0d) + SymmetricAdjustmentOf(s, category), "{0}+{1}", new[] { baseShock, sa },
                "Shock + symmetric adjustment", "Equity shock", ExplanationFormat.Percent,
                Regulation.Sam.Equity);
            // The loss shown is the reported EquityLoss. For example, a delta of 1,000 × 37% gives
            // 370. A negative (short) delta gives a negative loss that offsets the category.
            equityLoss = CanadaExplainerSupport.Derive(b, "sam.d.eq.loss", "Equity loss", row.EquityLoss,
                "{0}*{1}", new[] { delta, shock }, "Delta × shock", "Equity loss", ExplanationFormat.Amount,
                Regulation.Sam.Equity, ["EquityLoss"]);
        }
        else
        {
            // Both steps are still added in this branch, so their keys and cells appear for every
            // derivative.
            b.Input("sam.d.eq.delta", "Delta position", row.EquityDelta, ExplanationFormat.Amount,
                "No equity position (not an equity derivative, or a zero delta).", Regulation.Sam.Equity,
                cells: ["EquityDelta"]);
            b.Input("sam.d.eq.loss", "Equity loss", row.EquityLoss, ExplanationFormat.Amount,
                "No equity position (not an equity derivative, or a zero delta).", Regulation.Sam.Equity,
                cells: ["EquityLoss"]);
        }

        // Derivatives report only nominal rate changes.
        RateChanges(b, "sam.d.", row.NominalUpChange, row.NominalDownChange, null, null,
            "Change in the derivative's value");
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            b.Issue(row.Note!);
        }

        Cover(b, typeof(SamDerivativeChargeResult));
        // The type 1 step is the headline when the LGD is positive or there is no equity chain.
        // Otherwise the equity loss step is the headline.
        b.Headline(row.Type1Lgd > 0d || equityLoss is null ? type1 : equityLoss);
        return b.Build();
    }

    /// <summary>
    /// A repo or security-lending trade (FSI 4.1 section 9): a type 1 exposure of its gross exposure
    /// less its collateral.
    /// </summary>
    private static ExplanationSection FinancingSection(SamSftChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var book = Book(ctx);
        // The input trade is matched by transaction id, and it is null when none matches. The
        // collateral note then describes the derived collateral instead of SAM_Collateral.
        var trade = Inputs(ctx).Trades.FirstOrDefault(x => Same(x.TradeId, row.TransactionId));
        var b = NewBuilder(ctx);
        b.Summary($"SAM default risk of financing transaction {row.TransactionId} ({row.Name}, " +
                  $"{row.TransactionType}).");
        b.Group("Default risk (FSI 4.1 section 9)",
            "A type 1 exposure: LGD = 90% × (gross exposure − collateral), in the counterparty's type 1 " +
            "requirement.");
        b.Text("sam.s.counterparty", "Counterparty", row.Counterparty, "Securities Financing tab",
            Regulation.Sam.DefaultType1, cells: ["Counterparty"]);
        b.Input("sam.s.step", "Credit quality step", row.Step, ExplanationFormat.Count, row.StepSource,
            Regulation.Sam.DefaultType1, cells: ["Step"]);
        b.Input("sam.s.asset", "Asset value", row.AssetValue, ExplanationFormat.Amount,
            "Shared valuation", null, cells: ["AssetValue"]);
        b.Input("sam.s.liability", "Liability value", row.LiabilityValue, ExplanationFormat.Amount,
            "Shared valuation", null, cells: ["LiabilityValue"]);
        // The exposure comes already floored at zero from the shared valuation. For that reason
        // the formula below does not floor it again.
        var exposure = b.Input("sam.s.gross", "Gross counterparty exposure", row.GrossExposure,
            ExplanationFormat.Amount,
            "Shared valuation: cash or securities due from the counterparty, not below zero",
            Regulation.Sam.DefaultType1, cells: ["GrossExposure"]);
        var collateral = b.Input("sam.s.collateral", "Collateral", row.Collateral, ExplanationFormat.Amount,
            trade?.Collateral is not null ? "Securities Financing tab, SAM_Collateral"
            : "The collateral held after haircut plus what the insurer owes the counterparty under the " +
              "transaction (the cash to repay under a repo)", Regulation.Sam.DefaultType1,
            cells: ["Collateral"]);
        // Financing trades use the same DerivativeLgd factor as derivatives.
        var lgd = Factor(b, "sam.s.lgd", "LGD ratio of financing trades", package,
            SamFactors.DerivativeLgd(book), Regulation.Sam.DefaultType1, ExplanationFormat.Percent);
        // For example, 90% × (1,000 − 400) = 540. Collateral of 1,200 gives 90% × (−200) = −180,
        // which floors to 0.
        var type1 = CanadaExplainerSupport.Derive(b, "sam.s.t1", "Loss-given-default (type 1)",
            row.Type1Lgd, "MAX(0,{0}*({1}-{2}))", new[] { lgd, exposure, collateral },
            "LGD ratio × (gross exposure − collateral), not below zero", "Loss-given-default",
            ExplanationFormat.Amount, Regulation.Sam.DefaultType1, ["Type1Lgd"]);
        b.GroupResult(type1);
        RateChanges(b, "sam.s.", row.NominalUpChange, row.NominalDownChange, null, null,
            "Change in the trade's value");
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            b.Issue(row.Note!);
        }

        Cover(b, typeof(SamSftChargeResult));
        // Financing sections have no equity part, so the headline is always the type 1 step.
        b.Headline(type1);
        return b.Build();
    }
}
