/*
 * Builds the explanation of one SAM liability charge row as a sequence of entries on a builder,
 * each tied to a result cell. The sequence runs through classification, the gross-to-net best
 * estimate, the illiquidity premium, the life or non-life steps, operational risk and the linear
 * MCR, default risk on the reinsurers' share, and the interest rate changes. Input and Derive
 * return keys that later Derive formulas cite through {0}-style placeholders, so an entry must be
 * added before any formula that uses it. The package, its summary, the book and the inputs all
 * come from the context and are shared by every step.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>SAM: explains an item, asset or liability the same as a cell.</summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Each displayed value is read from the row; the formulas record how the values relate. They
    /// are not recomputed here. A row whose Status is "Not applicable" builds with the
    /// NotApplicable status, and any other row builds with null.
    /// </summary>
    static ExplanationSection LiabilitySection(SamLiabilityChargeResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var summary = package.Summary;
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // Matches the entered liability by id. When nothing matches, given is null and every
        // "Liabilities tab" source label below falls back to its derived wording.
        var given = inputs.Liabilities.FirstOrDefault(x => Same(x.LiabilityId, row.LiabilityId));

        // These are exact string comparisons. A Business other than "Life" or "Non-life" leaves
        // both flags false. That row gets no product or line in the summary and skips both the
        // life and non-life steps, and its MCR entry reads "Not in the MCR".
        var life = row.Business == "Life";
        var nonLife = row.Business == "Non-life";
        var builder = NewBuilder(ctx);
        // For example, a non-life row with line L and component "Premium" reads "…: Non-life, L,
        // premium."; a life row appends only the product.
        builder.Summary($"SAM charges of liability {row.LiabilityId} ({row.Name}): {row.Business}"
            + (life ? ", " + row.Product : nonLife ? ", " + row.Line + ", " + row.Component.ToLowerInvariant() : string.Empty) + ".");
        builder.Group("Classification and the best estimate (FSI 2.2)",
            "The business, product, line and component decide the stresses; the best estimate is net of the ceded share.");

        builder.Text("sam.l.business", "Business", row.Business, row.ClassSource, Regulation.Sam.TechnicalProvisions, cells: [nameof(SamLiabilityChargeResult.Business)]);
        // The source names the input column only when the entered value is a non-empty string; an
        // empty string counts as derived.
        builder.Text("sam.l.product", "Product", row.Product, given?.Product is { Length: > 0 } ? "Liabilities tab, SAM_Product" : "From the archetype and name", Regulation.Sam.LifeRisk, cells: [nameof(SamLiabilityChargeResult.Product)]);
        builder.Text("sam.l.line", "Line of business", row.Line, given?.Line is { Length: > 0 } ? "Liabilities tab, SAM_Line" : "From the name", Regulation.Sam.PremiumReserve, cells: [nameof(SamLiabilityChargeResult.Line)]);
        builder.Text("sam.l.component", "Component", row.Component, given?.Component is { Length: > 0 } ? "Liabilities tab, SAM_Component" : "From the name", Regulation.Sam.PremiumReserve, cells: [nameof(SamLiabilityChargeResult.Component)]);

        // The source text depends on whether the summary's valuation basis starts with "Prescribed
        // curve" under an ordinal comparison, which makes it case-sensitive.
        var gross = builder.Input("sam.l.be", "Best estimate (gross of reinsurance)", row.BestEstimate, format: ExplanationFormat.Amount,
            source: summary.ValuationBasis.StartsWith("Prescribed curve", StringComparison.Ordinal)
                ? "Revalued on the SAM RiskFree curve (the PA Government Bond Curve)" : "Shared valuation of the liability",
            reference: Regulation.Sam.TechnicalProvisions, cells: [nameof(SamLiabilityChargeResult.BestEstimate)]);
        // A missing ceded share is shown as 0, so the net formula below reduces to the gross
        // value.
        var ceded = builder.Input("sam.l.ceded", "Ceded share", row.CededShare ?? 0, format: ExplanationFormat.Percent,
            source: "The reinsurance terms of the liability (quota share)",
            reference: Regulation.Sam.TechnicalProvisions, cells: [nameof(SamLiabilityChargeResult.CededShare)]);
        // For example, a gross best estimate of 1,000 with a ceded share of 0.3 gives 1,000 × 0.7
        // = 700. The net key is the default headline and feeds the illiquidity, MCR and life
        // formulas.
        var net = CanadaExplainerSupport.Derive(builder, "sam.l.nbe", "Best estimate net of reinsurance", row.NetBestEstimate,
            "{0}*(1-{1})", new[] { gross, ceded }, "Best estimate × (1 − ceded share)", "Best estimate net of reinsurance", ExplanationFormat.Amount,
            Regulation.Sam.TechnicalProvisions, [nameof(SamLiabilityChargeResult.NetBestEstimate)]);

        // Duration stays null when the row has none. That null turns off the illiquidity
        // derivation and is passed on to LifeSteps.
        string? duration = null;
        if (row.Duration is { } rowDuration)
        {
            duration = builder.Input("sam.l.duration", "Duration", rowDuration, ExplanationFormat.Years,
                "Present-value-weighted duration of the shared valuation", Regulation.Sam.TechnicalProvisions, cells: [nameof(SamLiabilityChargeResult.Duration)]);
        }
        else
        {
            builder.NotApplicable("sam.l.duration", "Duration", "No duration.", ExplanationFormat.Years, Regulation.Sam.TechnicalProvisions, [nameof(SamLiabilityChargeResult.Duration)]);
        }
        // The source has three cases: an explicitly entered flag, an indexed annuity that made the
        // flag true, or the default false.
        builder.Text("sam.l.indexed", "Inflation-linked", YesNo(row.InflationLinked), given?.InflationLinked is not null ? "Liabilities tab, SAM_InflationLinked"
            : row.InflationLinked ? "An annuity whose pension follows an inflation index (Liabilities: IndexationIndex)" : "Not inflation-linked (default)", Regulation.Sam.InterestRate, cells: [nameof(SamLiabilityChargeResult.InflationLinked)]);
        builder.Text("sam.l.ip", "Illiquidity premium applies", YesNo(row.IpEligible), row.ClassSource, Regulation.Sam.IlliquidityPremium, cells: [nameof(SamLiabilityChargeResult.IpEligible)]);
        // The derivation needs eligibility, an adjustment larger than 1e-12 in magnitude and a
        // duration key. For example, a net of 1,000, a duration of 10 and a premium of 0.005 give
        // −max(0, 1,000) × 10 × 0.005 = −50. A negative net gives 0.
        if (row.IpEligible && Math.Abs(row.IlliquidityAdjustment) > 1e-12 && duration is not null)
        {
            var premium = builder.Input("sam.l.ip.rate", "Illiquidity premium", summary.IlliquidityPremium, format: ExplanationFormat.Rate,
                source: "Summary: IlliquidityPremium, at most 50 bp", reference: Regulation.Sam.IlliquidityPremium);
            CanadaExplainerSupport.Derive(builder, "sam.l.ip.adj", "Change from the illiquidity premium", row.IlliquidityAdjustment,
                "-MAX(0,{0})*{1}*{2}", new[] { net, duration, premium },
                "−max(0, net best estimate) × duration × the premium (model assumption: by the duration)", "Change from the illiquidity premium", ExplanationFormat.Amount,
                Regulation.Sam.IlliquidityPremium, [nameof(SamLiabilityChargeResult.IlliquidityAdjustment)],
                FlagNote("Model assumption — a reading of the standard or a choice it leaves to the insurer; override on the SAM tab"));
        }
        else
        {
            // The adjustment is shown as a plain input, with a reason that depends only on
            // eligibility. An eligible row lands here when its adjustment is near zero or it has
            // no duration.
            builder.Input("sam.l.ip.adj", "Change from the illiquidity premium", row.IlliquidityAdjustment, source: row.IpEligible
                ? "No illiquidity premium or no duration: 0" : "Not eligible for the illiquidity premium: 0", reference: Regulation.Sam.IlliquidityPremium,
                cells: [nameof(SamLiabilityChargeResult.IlliquidityAdjustment)]);
        }

        // The net best estimate is the headline unless LifeSteps returns another key. LifeSteps
        // can also supply the capital at risk key through capitalSection.
        var head = net;
        string? capitalSection = null;
        if (life) { head = LifeSteps(builder, row, given, net, duration, package, book, inputs, ctx, out capitalSection); }
        // The return value of NonLifeSteps is not used, so non-life blocks keep the net best
        // estimate as headline.
        if (nonLife) { NonLifeSteps(builder, row, given, net, package); }

        builder.Group("Operational risk (FSI 4.4) and the linear MCR (FSI 3)",
            "The earned premiums, the investment business amounts and the MCR class of the block.");
        var premium12 = builder.Input("sam.l.op.earn", "Earned premiums of the last 12 months", row.EarnedPremium12m, source: row.PremiumSource, reference: Regulation.Sam.Operational,
            cells: [nameof(SamLiabilityChargeResult.EarnedPremium12m)]);
        // The prior-year premiums appear only when they are given. Otherwise the entry says the
        // block has no growth component.
        if (row.EarnedPremiumPrior12m is { } prior)
        {
            builder.Input("sam.l.op.prior", "Earned premiums of the 12 months before", prior, source: "Liabilities tab, SAM_EarnedPremiumPrior12m × FX", reference: Regulation.Sam.Operational, cells: [nameof(SamLiabilityChargeResult.EarnedPremiumPrior12m)]);
        }
        else
        {
            builder.NotApplicable("sam.l.op.prior", "Earned premiums of the 12 months before", "No SAM_EarnedPremiumPrior12m: no growth component for the block.", ExplanationFormat.Amount, Regulation.Sam.Operational, [nameof(SamLiabilityChargeResult.EarnedPremiumPrior12m)]);
        }
        // Codes 1 to 3 get their named labels; any other value is labelled as not investment
        // business.
        builder.Input("sam.l.op.cat", "Investment business category", row.InvestmentCategory, format: ExplanationFormat.Count,
            source: row.InvestmentCategory switch { 1 => "1: linked", 2 => "2: market-related", 3 => "3: other investment", _ => "0: not investment business" },
            reference: Regulation.Sam.OperationalInvestment, cells: [nameof(SamLiabilityChargeResult.InvestmentCategory)]);
        builder.Input("sam.l.op.exp", "Expenses of the last 12 months", row.InvestmentExpenses, source: given?.Expenses12m is not null
            ? "Liabilities tab, SAM_Expenses12m × FX" : "No SAM_Expenses12m: 0", reference: Regulation.Sam.OperationalInvestment, cells: [nameof(SamLiabilityChargeResult.InvestmentExpenses)]);
        var assets = builder.Input("sam.l.op.aum", "Assets under management", row.AssetsUnderManagement, source: given?.AssetsUnderManagement is not null
            ? "Liabilities tab, SAM_AssetsUnderManagement × FX" : "No SAM_AssetsUnderManagement: the net best estimate", reference: Regulation.Sam.OperationalInvestment,
            cells: [nameof(SamLiabilityChargeResult.AssetsUnderManagement)]);
        // The share formula is shown only for an investment category above zero with a positive
        // allocated amount; everything else is shown as 0.
        if (row.InvestmentCategory > 0 && row.OperationalInvestment > 0)
        {
            // The category pool is every life liability in the package with the same investment
            // category, leaving out rows that IsOther flags. Its OpInvestment and assets under
            // management are the sums over that pool.
            var category = package.Liabilities.Where(x => !IsOther(x) && x.Business == "Life" && x.InvestmentCategory == row.InvestmentCategory).ToList();
            var categoryExpenses = builder.Input("sam.l.op.inv.cat", $"OpInvestment of category {row.InvestmentCategory}", category.Sum(x => x.OperationalInvestment),
                format: ExplanationFormat.Amount, source: "max(25% × the category's expenses, OpAUM on its assets under management) (Summary)", reference: Regulation.Sam.OperationalInvestment);
            var categoryAum = builder.Input("sam.l.op.inv.aum", $"Assets under management of category {row.InvestmentCategory}", category.Sum(x => x.AssetsUnderManagement), format: ExplanationFormat.Amount,
                source: "Σ of the category's blocks", reference: Regulation.Sam.OperationalInvestment);
            // For example, a category OpInvestment of 200, block assets of 300 and category assets
            // of 1,200 give 200 × 300 / 1,200 = 50.
            CanadaExplainerSupport.Derive(builder, "sam.l.op.inv", "Share of OpInvestment", row.OperationalInvestment,
                "{0}*{1}/{2}", new[] { categoryExpenses, assets, categoryAum },
                "The category's OpInvestment × this block's share of its assets under management", "Share of OpInvestment", ExplanationFormat.Amount,
                Regulation.Sam.OperationalInvestment, [nameof(SamLiabilityChargeResult.OperationalInvestment)]);
        }
        else
        {
            builder.Input("sam.l.op.inv", "Share of OpInvestment", row.OperationalInvestment, source: "Not investment business: 0",
                reference: Regulation.Sam.OperationalInvestment, cells: [nameof(SamLiabilityChargeResult.OperationalInvestment)]);
        }
        // This entry is created only if LifeSteps did not already supply a capital at risk key.
        // Non-life and other blocks always get it here, so the MCR formula below always has a key
        // to cite.
        capitalSection ??= builder.Input("sam.l.car", "Capital at risk", row.CapitalAtRisk, source: given?.CapitalAtRisk is not null
            ? "Liabilities tab, SAM_CapitalAtRisk × FX" : "No SAM_CapitalAtRisk: 0", reference: Regulation.Sam.McrLife, cells: [nameof(SamLiabilityChargeResult.CapitalAtRisk)]);
        builder.Text("sam.l.mcr.class", "MCR class", row.McrClass, life ? "By the product (FSI 3 section 7)" : "By the line (FSI 3 section 8)",
            life ? Regulation.Sam.McrLife : Regulation.Sam.McrNonLife, cells: [nameof(SamLiabilityChargeResult.McrClass)]);
        // The participating block (C.1.1) is pooled with the whole life class in the MCR, so it has no own factor
        if (life && row.McrClass != "C.1.1")
        {
            // C.2.1 and C.2.2 get their own factors. Every other life class that reaches this
            // point, apart from the excluded C.1.1, uses the "other" factor.
            CanadaFactor factor = row.McrClass switch
            {
                "C.2.1" => SamFactors.McrLifeLinked(book),
                "C.2.2" => SamFactors.McrLifeGuaranteed(book),
                _ => SamFactors.McrLifeOther(book)
            };
            var factorRef = Factor(builder, "sam.l.mcr.f", "Factor of class " + row.McrClass, package, factor, Regulation.Sam.McrLife);
            var capitalFactor = Factor(builder, "sam.l.mcr.c4", "Factor on the capital at risk (C.4)", package, SamFactors.McrLifeCapitalAtRisk(book), Regulation.Sam.McrLife);
            // Net is floored at zero. For example, a class factor of 0.02, a net of 1,000, a
            // capital factor of 0.001 and a capital at risk of 50,000 give 20 + 50 = 70.
            CanadaExplainerSupport.Derive(builder, "sam.l.mcr", "Linear MCR of the block", row.McrLinear,
                "{0}*MAX(0,{1})+{2}*{3}", new[] { factorRef, net, capitalFactor, capitalSection },
                "Class factor × net best estimate + 0.1% × capital at risk", "Linear MCR of the block", ExplanationFormat.Amount,
                Regulation.Sam.McrLife, [nameof(SamLiabilityChargeResult.McrLinear)]);
        }
        else
        {
            // Participating life, non-life and unclassified blocks show the stored MCR share as an
            // input with a narrative source, not as a formula.
            builder.Input("sam.l.mcr", "Linear MCR of the block", row.McrLinear, source: life
                ? "Participating (C.1.1): its share of max(6.2% × C.1.1 − 6.7% × C.1.2, the with-profit floor) by net best estimate + 0.1% × capital at risk"
                : nonLife ? "Its share of max(α × the class's net best estimate, β × its premiums of the last 12 months), by net best estimate + premium"
                : "Not in the MCR", reference: life ? Regulation.Sam.McrLife : Regulation.Sam.McrNonLife, cells: [nameof(SamLiabilityChargeResult.McrLinear)]);
        }

        builder.Group("Default risk on the reinsurers' share (FSI 4.1 section 9)",
            "Without Reinsurance asset rows, the reinsurers' share of the best estimate is a type 1 exposure at the reinsurer's credit quality step.");
        // The step's source is the entered CQS when it is non-empty, else the SAM tab item when
        // the step is positive, else "None".
        var step = builder.Input("sam.l.re.step", "Reinsurer's credit quality step", row.ReinsurerStep, format: ExplanationFormat.Count,
            source: given?.ReinsurerCqs is { Length: > 0 } ? "Liabilities tab, SAM_ReinsurerCqs"
            : row.ReinsurerStep > 0 ? "SAM tab, Items, ReinsurerCqs" : "None", reference: Regulation.Sam.DefaultType1, cells: [nameof(SamLiabilityChargeResult.ReinsurerStep)]);
        // The asset share belongs to the reinsurance: a longevity swap's fixed leg prices entirely the expected
        // benefits (the ceded share still reduces the life stresses)
        var assetShare = ReinsuranceAsset.Share(ctx.Run.Liabilities.FirstOrDefault(x => Same(x.Id, row.LiabilityId))?.InsuranceTerms);
        // When the asset share equals the ceded share within 1e-12, the ceded key is reused and no
        // duplicate entry is added. For example, a ceded share of 0.4 on a longevity swap with
        // asset share 0 adds a separate 0 entry, so the reinsurers' share becomes 0.
        var assetInput = Math.Abs(assetShare - (row.CededShare ?? 0)) < 1e-12 ? ceded
            : builder.Input("sam.l.re.assetshare", "Reinsurance asset share", assetShare, format: ExplanationFormat.Percent,
                source: "None for a longevity swap: its fixed leg prices the expected benefits (the ceded share still reduces the life stresses)",
                reference: Regulation.Sam.TechnicalProvisions);
        // For example, a gross of 1,000 with an asset share of 0.4 gives 400. A negative gross
        // gives 0.
        var share = CanadaExplainerSupport.Derive(builder, "sam.l.re.share", "Reinsurers' share", row.ReinsurersShare,
                "MAX(0,{0})*{1}", new[] { gross, assetInput }, "Best estimate, not below zero, × reinsurance asset share", "Reinsurers' share", ExplanationFormat.Amount,
                Regulation.Sam.DefaultType1, [nameof(SamLiabilityChargeResult.ReinsurersShare)]);
        // LGD is derived only when it is positive. Otherwise the entry gives the first matching
        // reason: no reinsurers' share, the share held on Reinsurance asset rows, or no reinsurer
        // CQS.
        if (row.Type1Lgd > 0)
        {
            var lgd = Factor(builder, "sam.l.re.lgd", "LGD ratio of reinsurance", package, SamFactors.ReinsuranceLgd(book), Regulation.Sam.DefaultType1);
            CanadaExplainerSupport.Derive(builder, "sam.l.re.t1", "Loss-given-default (type 1)", row.Type1Lgd,
                "{0}*{1}", new[] { lgd, share }, "LGD ratio × reinsurers' share", "Loss-given-default", ExplanationFormat.Amount,
                Regulation.Sam.DefaultType1, [nameof(SamLiabilityChargeResult.Type1Lgd)]);
        }
        else
        {
            builder.Input("sam.l.re.t1", "Loss-given-default (type 1)", row.Type1Lgd,
                source: row.ReinsurersShare <= 0 ? "No ceded share" : package.Assets.Any(x => x.Category == "Reinsurance asset")
                    ? "The reinsurers' share is on Reinsurance asset rows: the default risk is set on them" : "No SAM_ReinsurerCqs or ReinsurerCqs item: not in the type 1 default risk",
                reference: Regulation.Sam.DefaultType1, cells: [nameof(SamLiabilityChargeResult.Type1Lgd)]);
        }

        // This branch is taken for linked or market-related blocks whose nominal up change is
        // present. They show only the nominal changes, with a missing down change shown as 0, and
        // mark both real-rate changes not applicable.
        if (row.InvestmentCategory is 1 or 2 && row.NominalUpChange is not null)
        {
            builder.Group("Interest rate risk (FSI 4.1 section 5)", "Linked or market-related business: the policyholders bear the investment risk and the value follows the units, so the block is held on the shocked curves (the assets backing it are left out through SAM_PolicyholderShare — model assumption).");
            builder.Input("sam.l.ir.nu", "Change with the nominal rates up", row.NominalUpChange ?? 0, source: "Linked or market-related business: the policyholders bear the investment risk and the value follows the units, so the block is held on the shocked curves (the assets backing it are left out through SAM_PolicyholderShare — model assumption)",
                reference: Regulation.Sam.InterestShocks, cells: [nameof(SamLiabilityChargeResult.NominalUpChange)]);
            builder.Input("sam.l.ir.nd", "Change with the nominal rates down", row.NominalDownChange ?? 0, source: "Linked or market-related business: the policyholders bear the investment risk and the value follows the units, so the block is held on the shocked curves (the assets backing it are left out through SAM_PolicyholderShare — model assumption)",
                reference: Regulation.Sam.InterestShocks, cells: [nameof(SamLiabilityChargeResult.NominalDownChange)]);
            builder.NotApplicable("sam.l.ir.ru", "Change with the real rates up", "Linked or market-related business: the policyholders bear the investment risk and the value follows the units, so the block is held on the shocked curves (the assets backing it are left out through SAM_PolicyholderShare — model assumption).", ExplanationFormat.Amount, Regulation.Sam.InterestShocks, [nameof(SamLiabilityChargeResult.RealUpChange)]);
            builder.NotApplicable("sam.l.ir.rd", "Change with the real rates down", "Linked or market-related business: the policyholders bear the investment risk and the value follows the units, so the block is held on the shocked curves (the assets backing it are left out through SAM_PolicyholderShare — model assumption).", ExplanationFormat.Amount, Regulation.Sam.InterestShocks, [nameof(SamLiabilityChargeResult.RealDownChange)]);
        }
        else
        {
            // All other blocks hand their four rate changes to RateChanges under the "sam.l." key
            // prefix; the changes can be null.
            RateChanges(builder, "sam.l.", row.NominalUpChange, row.NominalDownChange, row.RealUpChange, row.RealDownChange, "Change in the best estimate net of the reinsurers' share");
        }

        // A non-blank coverage note is raised as an issue on the section.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) { builder.Issue(row.CoverageNote); }

        Cover(builder, typeof(SamLiabilityChargeResult));
        // The headline is set only after every entry exists, because head must refer to an entry
        // already added.
        builder.Headline(head);
        return builder.Build(row.Status == "Not applicable" ? ExplanationStatus.NotApplicable : null);
    }
}
