/*
 * Builds the explanation section for one SAM asset row and returns it from the builder. It first
 * finds the row's input record by asset id, which may be absent, and then records entries group by
 * group: classification, exposure, then equity, participation, property, spread, default,
 * concentration and deduction charges, then the rate changes. Each charge is derived from factors
 * with a formula over the keys of earlier entries, taken as given where a look-through fund
 * supplies it, or marked not applicable. The keys of the charges that apply are gathered in order,
 * and the first non-zero one becomes the headline, with the exposure as the fallback.
 */
using MimeNo.Engine.Canada;
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// FSI 4.1: the market and default risk charges per item.
/// </summary>
public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Records the classification and exposure first, because later formulas refer to the value,
    /// policyholder-share and exposure entries by the keys those calls return. Inside each risk
    /// group a branch on the category or on a nullable shock decides between a derived charge, a
    /// given amount and a not-applicable entry. Only derived or given charges that really apply are
    /// added to the parts list. Amounts shown outside that list, such as zero losses, cannot become
    /// the headline.
    /// </summary>
    private static ExplanationSection AssetSection(SamAssetChargeResult row, ExplanationContext ctx)
    {
        // The package, book and inputs all come from the same context, so the factors, the
        // summary's symmetric adjustments and the asset inputs stay consistent for this one row.
        var package = Package(ctx);
        var summary = package.Summary;
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        // Null when no asset in the inputs matches the row's id; every later read uses input?. so
        // that a missing record falls back to the "no SAM_ column" source texts and to zero
        // collateral.
        var input = inputs.Assets.FirstOrDefault(x => Same(x.AssetId, row.AssetId));
        var category = row.Category;
        var b = NewBuilder(ctx);

        // The step appears as text through StepText, the same wording the probability-of-default
        // label uses further down.
        b.Summary($"SAM charges of asset {row.AssetId} ({row.AssetName}): {category}, {StepText(row.Step)}.");

        b.Group("Classification (FSI 4.1; the SAM_ columns of the Assets tab)",
            "The category and the credit quality step decide the market risk charges; SAM_Category, SAM_CreditQualityStep and SAM_Counterparty replace the inferred values.");
        b.Text("sam.a.category", "SAM category", category, row.CategorySource, Regulation.Sam.MarketRisk, cells: ["Category"]);
        b.Text("sam.a.step", "Credit quality step", row.StepDisplay, row.StepSource, Regulation.Sam.DefaultType1, cells: ["StepDisplay"]);
        // The Assets tab is named as the source only for a non-empty SAM_Counterparty; a null
        // input, a null value or an empty string all give the issuer wording.
        b.Text("sam.a.counterparty", "Counterparty", row.Counterparty,
            input?.Counterparty is { Length: > 0 } ? "Assets tab, SAM_Counterparty" : "The issuer group or issuer of the asset",
            Regulation.Sam.Concentration, cells: ["Counterparty"]);
        b.Text("sam.a.currency", "Currency", row.Currency, "Assets tab", Regulation.Sam.Currency);
        b.Text("sam.a.irs", "Interest-rate sensitive", YesNo(row.InterestRateSensitive),
            "Assets tab: revalued on the shocked curves when it has contractual cash flows", Regulation.Sam.InterestRate, cells: ["InterestRateSensitive"]);
        // InflationLinked counts as supplied whenever it is non-null, even when false; only null
        // gives the inferred CPI-linked wording.
        b.Text("sam.a.indexed", "Inflation-linked", YesNo(row.InflationLinked),
            input?.InflationLinked is not null ? "Assets tab, SAM_InflationLinked" : "From the asset class and name (CPI-linked): in the real curve risk instead of the nominal",
            Regulation.Sam.InterestRate, cells: ["InflationLinked"]);
        // A missing duration is still listed, as not applicable, under the same key and cell; its
        // reason is the row's DurationSource, or "No duration." when that is blank.
        if (row.Duration is { } duration) b.Input("sam.a.duration", "Modified duration", duration, ExplanationFormat.Years, row.DurationSource, Regulation.Sam.Spread, cells: ["Duration"]);
        else b.NotApplicable("sam.a.duration", "Modified duration", string.IsNullOrWhiteSpace(row.DurationSource) ? "No duration." : row.DurationSource, ExplanationFormat.Years, Regulation.Sam.Spread, cells: ["Duration"]);
        // The key of this entry feeds three formulas: the exposure, the type 1 loss-given-default
        // and the intangible deduction.
        var value = b.Input("sam.a.value", "Balance sheet value", row.BalanceSheetValue, ExplanationFormat.Amount, "Shared valuation of the asset", cells: ["BalanceSheetValue"]);
        // A missing SAM_PolicyholderShare is shown as 0. The key is used in the exposure and the
        // type 1 formulas.
        var ph = b.Input("sam.a.phshare", "Share whose investment risk the policyholders bear", row.PolicyholderShare, ExplanationFormat.Percent,
            input?.PolicyholderShare is not null ? "Assets tab, SAM_PolicyholderShare (between 0 and 1)" : "No SAM_PolicyholderShare: 0",
            Regulation.Sam.Concentration, cells: ["PolicyholderShare"]);
        // The row's Exposure is shown as derived from value and share. For example, a value of
        // 1,000 with a share of 0.4 gives 1,000 × 0.6 = 600, and a value of −50 gives 0 whatever
        // the share.
        var exposure = CanadaExplainerSupport.Derive(b, "sam.a.exposure", "Exposure", row.Exposure, "MAX(0,{0})*(1-{1})", new[] { value, ph },
            "Balance sheet value, not below zero, × (1 − the policyholders' share) (FSI 4.1 10.3)", "Exposure", cells: ["Exposure"]);

        // Keys of the charge entries that apply to this asset, in group order; the headline is
        // chosen from these.
        var parts = new List<string>();

        b.Group("Equity risk (FSI 4.1 6.9–6.12)", "Exposure × (the shock of the category + its symmetric adjustment); a collective investment scheme by its look-through, else as Other equity.");
        // An equity category takes this branch, and so does a collective investment scheme that
        // carries its own equity shock, which marks a fund without look-through that is charged as
        // Other equity.
        if (SamItemCatalog.IsEquity(category) || (category == "Collective investment scheme" && row.EquityShock is not null))
        {
            var eq = row.EquityCategory;
            b.Text("sam.a.eq.category", "Equity category", eq,
                category == "Collective investment scheme" ? "A collective investment scheme without look-through: Other (FSI 4.1 Attachment 1)" : "The SAM category: Global (OECD or EEA listed), SA (JSE), Infrastructure, Other", Regulation.Sam.Equity, cells: ["EquityCategory"]);
            var shock = Factor(b, "sam.a.eq.base", $"Shock of the {eq} category", package, SamFactors.EquityShock(book, eq), Regulation.Sam.Equity, ExplanationFormat.Percent);
            // Global and Infrastructure each have their own adjustment label, and every other
            // equity category shares the SA and Other label.
            var sym = b.Input("sam.a.eq.sa", "Symmetric adjustment", SymmetricAdjustmentOf(summary, eq), ExplanationFormat.Percent,
                $"The {(eq == "Global" ? "Global" : eq == "Infrastructure" ? "Infrastructure" : "SA and Other")} adjustment (Summary)", Regulation.Sam.SymmetricAdjustment);
            // For example, a category shock of 0.39 plus an adjustment of 0.02 gives 0.41, and an
            // exposure of 600 then gives an equity loss of 600 × 0.41 = 246.
            var eqShock = CanadaExplainerSupport.Derive(b, "sam.a.eq.shock", "Equity shock", row.EquityShock, "{0}+{1}", new[] { shock, sym },
                "Shock + symmetric adjustment", "Equity shock", ExplanationFormat.Percent, Regulation.Sam.Equity, cells: ["EquityShock"]);
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.eq.loss", "Equity loss", row.EquityLoss, "{0}*{1}", new[] { exposure, eqShock },
                "Exposure × equity shock", "Equity loss", ExplanationFormat.Amount, Regulation.Sam.Equity, cells: ["EquityLoss"]));
        }
        else if (category == "Collective investment scheme")
        {
            // A fund with no equity shock of its own goes through look-through: its loss is taken
            // from the row as given, because it is a sum over the fund's parts and not one
            // product.
            b.Text("sam.a.eq.category", "Equity category", row.EquityCategory, "Look-through: each part of the fund at the shock of its category", Regulation.Sam.LookThrough, cells: ["EquityCategory"]);
            b.NotApplicable("sam.a.eq.shock", "Equity shock", "Look-through: each equity exposure at the shock of its category (by currency: SA for the rand, Global for the OECD and EEA currencies, else Other).",
                ExplanationFormat.Percent, Regulation.Sam.LookThrough, cells: ["EquityShock"]);
            parts.Add(b.Input("sam.a.eq.loss", "Equity loss", row.EquityLoss, ExplanationFormat.Amount,
                "Σ of the look-through equity, scaled to the holding, × the shock of its category with the symmetric adjustment; the rest of the fund (not equity, property or debt) as Other equity",
                Regulation.Sam.LookThrough, cells: ["EquityLoss"]));
        }
        else
        {
            // The loss is still shown, usually zero, but it is not added to parts, so it cannot
            // become the headline.
            b.NotApplicable("sam.a.eq.shock", "Equity shock", "Not in the equity risk.", ExplanationFormat.Percent, Regulation.Sam.Equity, cells: ["EquityShock"]);
            b.Input("sam.a.eq.loss", "Equity loss", row.EquityLoss, ExplanationFormat.Amount, "Not in the equity risk.", Regulation.Sam.Equity, cells: ["EquityLoss"]);
        }

        b.Group("Insurance-related participations (FSI 4 Attachment 3)", "Out of the equity risk: the equity shock of the participation's category gives SCR_Part.");
        // Only this category is charged in the participation group. Its shock and adjustment are
        // looked up by equity category in the same way as the equity group, but its loss goes to a
        // separate parts entry.
        if (category == "Insurance participation")
        {
            var eq = row.EquityCategory;
            b.Text("sam.a.part.category", "Equity category", eq, "By the participation's currency: SA for the rand, Global for the OECD and EEA currencies, else Other", Regulation.Sam.Participations, cells: ["EquityCategory"]);
            var shock = Factor(b, "sam.a.part.base", $"Shock of the {eq} category", package, SamFactors.EquityShock(book, eq), Regulation.Sam.Equity, ExplanationFormat.Percent);
            var sym = b.Input("sam.a.part.sa", "Symmetric adjustment", SymmetricAdjustmentOf(summary, eq), ExplanationFormat.Percent, "The adjustment of the category (Summary)", Regulation.Sam.SymmetricAdjustment);
            var whole = CanadaExplainerSupport.Derive(b, "sam.a.part.shock", "Participation shock", row.ParticipationShock, "{0}+{1}", new[] { shock, sym },
                "Shock + symmetric adjustment", "Participation shock", ExplanationFormat.Percent, Regulation.Sam.Participations, cells: ["ParticipationShock"]);
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.part.loss", "Participation loss", row.ParticipationLoss, "{0}*{1}", new[] { exposure, whole },
                "Exposure × shock (summed into SCR_Part)", "Participation loss", ExplanationFormat.Amount, Regulation.Sam.Participations, cells: ["ParticipationLoss"]));
        }
        else
        {
            b.NotApplicable("sam.a.part.shock", "Participation shock", "Not an insurance-related participation.", ExplanationFormat.Percent, Regulation.Sam.Participations, cells: ["ParticipationShock"]);
            b.Input("sam.a.part.loss", "Participation loss", row.ParticipationLoss, ExplanationFormat.Amount, "Not an insurance-related participation.", Regulation.Sam.Participations, cells: ["ParticipationLoss"]);
        }

        b.Group("Property risk (FSI 4.1 7.5)", "A 25% fall in the value of property, and of the property part of a look-through fund.");
        // A property shock exists both for property itself and for a look-through fund with a
        // property part. Only the Property category is derived as exposure × shock, for example
        // 600 × 25% = 150; a fund's property loss is taken as given.
        if (row.PropertyShock is { } propertyShock)
        {
            var shock = FactorRow(b, "sam.a.pr.shock", "Property shock", propertyShock, package, SamFactors.PropertyShock(book),
                Regulation.Sam.Property, cells: ["PropertyShock"]);
            parts.Add(category == "Property"
                ? CanadaExplainerSupport.Derive(b, "sam.a.pr.loss", "Property loss", row.PropertyLoss, "{0}*{1}", new[] { exposure, shock }, "Exposure × 25%", "Property loss", ExplanationFormat.Amount, Regulation.Sam.Property, cells: ["PropertyLoss"])
                : b.Input("sam.a.pr.loss", "Property loss", row.PropertyLoss, ExplanationFormat.Amount, "The property part of the look-through, scaled to the holding, × 25%", Regulation.Sam.LookThrough, cells: ["PropertyLoss"]));
        }
        else
        {
            b.NotApplicable("sam.a.pr.shock", "Property shock", "Not property.", ExplanationFormat.Percent, Regulation.Sam.Property, cells: ["PropertyShock"]);
            b.Input("sam.a.pr.loss", "Property loss", row.PropertyLoss, ExplanationFormat.Amount, "Not property.", Regulation.Sam.Property, cells: ["PropertyLoss"]);
        }

        b.Group("Spread risk (FSI 4.1 9.12; Attachment 4)", "Market value × the spread factor of the credit quality step and modified duration (1–20 years) × LGD_adj; qualifying infrastructure debt at 70%; rand bonds of the South African government at 0 (Attachment 4 Parts A, B and D).");
        if (row.SpreadShock is { } spreadShock)
        {
            string shock;
            // A supplied SAM_SpreadShock wins over every built-in branch, but only when it is
            // finite, so NaN or infinity fall through to the category rules. The shown shock is
            // bounded to 0–1: a supplied 1.3 shows as 1 and −0.1 as 0.
            if (input?.SpreadShock is { } given && double.IsFinite(given))
            {
                var supplied = b.Input("sam.a.sp.item", "SAM_SpreadShock", given, ExplanationFormat.Percent, "Assets tab, SAM_SpreadShock (the fall in value: factor × LGD_adj)", Regulation.Sam.Spread);
                shock = CanadaExplainerSupport.Derive(b, "sam.a.sp.shock", "Spread shock", spreadShock, "MIN(1,MAX(0,{0}))", new[] { supplied }, "The supplied shock, between 0 and 100%", "Spread shock", ExplanationFormat.Percent, Regulation.Sam.Spread, cells: ["SpreadShock"]);
            }
            else if (category == "Government bond — South Africa" && string.Equals(row.Currency, "ZAR", StringComparison.OrdinalIgnoreCase))
            {
                // Reached only without a usable supplied shock, and only for a rand government
                // bond; the currency is compared without regard to case, so "zar" counts too.
                shock = FactorRow(b, "sam.a.sp.shock", "Spread shock", spreadShock, package, SamFactors.SaGovernmentSpread(book),
                    Regulation.Sam.Spread, cells: ["SpreadShock"], prefix: "Rand bond of the South African government: ");
            }
            else if (category == "Collective investment scheme")
            {
                // A fund's spread shock comes from its look-through, so it is shown as given, with
                // its basis text and a note on the spread factors.
                shock = b.Input("sam.a.sp.shock", "Spread shock", spreadShock, ExplanationFormat.Percent,
                    row.SpreadSource, Regulation.Sam.LookThrough, note: FactorsNote(package, ["Market.Spread."], "the spread factors"), cells: ["SpreadShock"]);
            }
            else
            {
                // Any other debt asset: SpreadFactorSteps records the factor entries built from
                // the step and the duration, and returns the key of the spread shock entry used in
                // the loss below.
                shock = SpreadFactorSteps(b, row, spreadShock, package, book);
            }
            // A fund's spread loss is given, because it comes from the debt part of its
            // look-through; all other assets derive it as exposure × shock, for example 600 × 0.05
            // = 30.
            parts.Add(category == "Collective investment scheme"
                ? b.Input("sam.a.sp.loss", "Spread loss", row.SpreadLoss, ExplanationFormat.Amount, "The debt part of the look-through, scaled to the holding, × min(1, the shock)", Regulation.Sam.LookThrough, cells: ["SpreadLoss"])
                : CanadaExplainerSupport.Derive(b, "sam.a.sp.loss", "Spread loss", row.SpreadLoss, "{0}*{1}", new[] { exposure, shock },
                    "Exposure × spread shock (FSI 4.1 9.12)", "Spread loss", ExplanationFormat.Amount, Regulation.Sam.Spread, cells: ["SpreadLoss"]));
            b.Text("sam.a.sp.source", "Spread basis", row.SpreadSource, "SAM_SpreadShock, else the built-in factor", Regulation.Sam.Spread);
        }
        else
        {
            // With no spread shock, both entries are listed so that the cells stay covered, and
            // nothing is added to parts.
            b.NotApplicable("sam.a.sp.shock", "Spread shock", "Not an interest-bearing instrument (or a fund with debt).", ExplanationFormat.Percent, Regulation.Sam.Spread, cells: ["SpreadShock"]);
            b.Input("sam.a.sp.loss", "Spread loss", row.SpreadLoss, ExplanationFormat.Amount, "Not an interest-bearing instrument (or a fund with debt).", Regulation.Sam.Spread, cells: ["SpreadLoss"]);
        }

        b.Group("Default risk (FSI 4.1 section 9)", "Type 1: the loss-given-default of reinsurance assets, recoverables and other assets not captured elsewhere (in the counterparty's LGD); type 2: 15% of receivables (90% if due from intermediaries for more than three months); type 3: cash and short-term deposits at banks × the factor of the bank's step.");
        // An empty default type is shown as "None", and the switch below then reaches its default
        // branch.
        b.Text("sam.a.def.type", "Default exposure type", row.DefaultType.Length == 0 ? "None" : row.DefaultType, "By the category (FSI 4.1 section 9)", Regulation.Sam.SpreadDefault, cells: ["DefaultType"]);
        // The cases match exact strings, so any other spelling of a type is treated as no default
        // exposure.
        switch (row.DefaultType)
        {
        case "Type 1":
            // A null or non-finite collateral counts as 0, and a negative one is raised to 0; for
            // example, −20 gives 0.
            var collateral = input?.Collateral is { } c && double.IsFinite(c) ? Math.Max(0, c) : 0.0;
            var collateralInput = b.Input("sam.a.def.collateral", "Collateral", collateral, ExplanationFormat.Amount,
                input?.Collateral is not null ? "Assets tab, SAM_Collateral" : "No SAM_Collateral: 0", Regulation.Sam.DefaultType1);
            // The Other asset category takes the LGD ratio for assets not captured elsewhere, and
            // every other type 1 category takes the reinsurance ratio.
            var lgdRatio = Factor(b, "sam.a.def.lgd", category == "Other asset" ? "LGD ratio of an asset not captured elsewhere" : "LGD ratio of reinsurance", package,
                category == "Other asset" ? SamFactors.OtherLgd(book) : SamFactors.ReinsuranceLgd(book), Regulation.Sam.DefaultType1, ExplanationFormat.Percent);
            // For example, a ratio of 0.5, a value of 1,000, collateral of 200 and a share of 0.4
            // give max(0, 0.5 × (1,000 − 200)) × 0.6 = 240. A negative value counts as 0 before
            // the collateral is taken away.
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.def.t1", "Loss-given-default (type 1)", row.Type1Lgd,
                "MAX(0,{0}*(MAX(0,{1})-{2}))*(1-{3})", new[] { lgdRatio, value, collateralInput, ph },
                "LGD ratio × (value − collateral), not below zero, × (1 − the policyholders' share)", "Loss-given-default", ExplanationFormat.Amount, Regulation.Sam.DefaultType1, cells: ["Type1Lgd"]));
            // The factor key holds the step to 1–18, and a step below 1 is read as 18, so steps 0
            // and 25 both give Step18. The probability is only shown and is not part of the loss.
            UsedFactor(b, "sam.a.def.pd", $"Probability of default of {StepText(row.Step)}", package,
                $"Market.Default.Pd.Step{Math.Clamp(row.Step < 1 ? 18 : row.Step, 1, 18)}", Regulation.Sam.DefaultType1, ExplanationFormat.Percent);
            b.NotApplicable("sam.a.def.factor", "Default factor", "Type 1: the exposure's LGD enters the counterparty's type 1 requirement, min(Σ LGD, 3 × √V).", ExplanationFormat.Percent, Regulation.Sam.DefaultType1, cells: ["DefaultFactor"]);
            b.Input("sam.a.def.loss", "Default loss (type 2 or 3)", row.DefaultLoss, ExplanationFormat.Amount, "Type 1: no loss of its own", Regulation.Sam.DefaultType1, cells: ["DefaultLoss"]);
            break;
        case "Type 2":
            // Whether the past-due factor applies is decided by the category together with
            // SAM_PastDue. The prefix text has three outcomes: the factor applies; the flag is set
            // on a category it does not apply to; or no note at all.
            var pastDue = SamItemCatalog.PastDueApplies(category, input?.PastDue);
            var factor = FactorRow(b, "sam.a.def.factor", "Type 2 factor", row.DefaultFactor, package,
                pastDue ? SamFactors.Type2PastDueFactor(book) : SamFactors.Type2Factor(book), Regulation.Sam.DefaultType2, cells: ["DefaultFactor"],
                prefix: pastDue ? "A receivable from intermediaries past due for more than three months (SAM_PastDue): " : input?.PastDue == true ? "SAM_PastDue applies only to receivables from intermediaries (FSI 4.1 9.26): " : string.Empty);
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.def.loss", "Type 2 loss", row.DefaultLoss, "{0}*{1}", new[] { exposure, factor }, "Exposure × the type 2 factor", "Type 2 loss", ExplanationFormat.Amount, Regulation.Sam.DefaultType2, cells: ["DefaultLoss"]));
            b.Input("sam.a.def.t1", "Loss-given-default (type 1)", row.Type1Lgd, ExplanationFormat.Amount, "Not a type 1 exposure", Regulation.Sam.DefaultType1, cells: ["Type1Lgd"]);
            break;
        case "Type 3":
            // A fund's type 3 factor and loss come from its look-through and are shown as given.
            // The break leaves the case before BankStep, which is needed only for a single bank
            // exposure.
            if (category == "Collective investment scheme")
            {
                b.Input("sam.a.def.factor", "Type 3 factor", row.DefaultFactor, ExplanationFormat.Percent, "The look-through cash of the fund: the type 3 loss ÷ the cash part (each part at the factor of its bank's step)", Regulation.Sam.LookThrough, cells: ["DefaultFactor"]);
                parts.Add(b.Input("sam.a.def.loss", "Type 3 loss", row.DefaultLoss, ExplanationFormat.Amount, "The cash part of the look-through, scaled to the holding, × the type 3 factor of its bank's step (one below the lowest-rated South African bank when unrated)", Regulation.Sam.LookThrough, cells: ["DefaultLoss"]));
                b.Input("sam.a.def.t1", "Loss-given-default (type 1)", row.Type1Lgd, ExplanationFormat.Amount, "Not a type 1 exposure", Regulation.Sam.DefaultType1, cells: ["Type1Lgd"]);
                break;
            }
            // BankStep gives the step whose type 3 factor is used, together with a note placed in
            // the prefix after the step text.
            var (bankStep, stepNote) = BankStep(row.Step, inputs);
            var type3 = FactorRow(b, "sam.a.def.factor", "Type 3 factor", row.DefaultFactor, package, SamFactors.Type3Factor(book, bankStep),
                Regulation.Sam.DefaultType3, cells: ["DefaultFactor"], prefix: $"{StepText(bankStep)}{stepNote}: ");
            // For example, cash of 600 at a factor of 0.02 gives a type 3 loss of 12.
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.def.loss", "Type 3 loss", row.DefaultLoss, "{0}*{1}", new[] { exposure, type3 }, "Exposure (the cash at the bank) × the factor of its step", "Type 3 loss", ExplanationFormat.Amount, Regulation.Sam.DefaultType3, cells: ["DefaultLoss"]));
            b.Input("sam.a.def.t1", "Loss-given-default (type 1)", row.Type1Lgd, ExplanationFormat.Amount, "Not a type 1 exposure", Regulation.Sam.DefaultType1, cells: ["Type1Lgd"]);
            break;
        // Every other value, including an empty type, lists all three default entries without
        // adding any of them to parts.
        default:
            b.Input("sam.a.def.t1", "Loss-given-default (type 1)", row.Type1Lgd, ExplanationFormat.Amount, "Not a default risk exposure (charged by another sub-module, or none applies).", Regulation.Sam.DefaultType1, cells: ["Type1Lgd"]);
            b.NotApplicable("sam.a.def.factor", "Default factor", "Not a default risk exposure (charged by another sub-module, or none applies).", ExplanationFormat.Percent, Regulation.Sam.SpreadDefault, cells: ["DefaultFactor"]);
            b.Input("sam.a.def.loss", "Default loss (type 2 or 3)", row.DefaultLoss, ExplanationFormat.Amount, "Not a default risk exposure (charged by another sub-module, or none applies).", Regulation.Sam.SpreadDefault, cells: ["DefaultLoss"]);
            break;
        }

        b.Group("Concentration risk (FSI 4.1 section 10; Attachment 5)",
            "The single name's Conc shared over its holdings by exposure-at-default (the exposure × LGD_ratio for debt, cash, deposits and reinsurance).");
        // The single name is the first Concentration row whose counterparty matches the row's
        // concentration counterparty without regard to case.
        var name = package.Concentrations.FirstOrDefault(x => string.Equals(x.Counterparty, row.ConcentrationCounterparty, StringComparison.OrdinalIgnoreCase));
        // All three tests are needed: a positive share, a matching single name, and a positive
        // total exposure, which also keeps the division in the formula below away from zero.
        if (row.ConcentrationRequirement > 0 && name is not null && name.Exposure > 0)
        {
            var conc = b.Input("sam.a.conc.counterparty", $"Conc of {CanadaExplainerSupport.Clip(name.Counterparty, 50)}", name.Requirement, ExplanationFormat.Amount,
                $"XS {Pc(name.ExcessShare)} × g {Pc(name.Factor)} × assets (Concentration table)", Regulation.Sam.Concentration);
            var ead = b.Input("sam.a.conc.ead", "This holding's exposure-at-default", row.ConcentrationExposure, ExplanationFormat.Amount,
                "The exposure, × LGD_ratio for debt, cash, deposits and reinsurance (the type 1 LGD), at its value for equity (FSI 4.1 10.6)", Regulation.Sam.Concentration);
            var total = b.Input("sam.a.conc.exposure", "Exposure-at-default of the single name", name.Exposure, ExplanationFormat.Amount, "Concentration table", Regulation.Sam.Concentration);
            // For example, a Conc of 90, a holding exposure-at-default of 300 and a single-name
            // total of 1,200 give a share of 90 × 300 ÷ 1,200 = 22.5.
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.conc", "Share of the concentration requirement", row.ConcentrationRequirement,
                "{0}*{1}/{2}", new[] { conc, ead, total }, "Conc × this holding's exposure-at-default ÷ the single name's", "Share of the concentration requirement",
                ExplanationFormat.Amount, Regulation.Sam.Concentration, cells: ["ConcentrationRequirement"]));
        }
        else
        {
            // The reason is chosen in this order: a rand government bond; a positive share with no
            // single matching name, which means shares of several names through look-through; a
            // named counterparty with no share, which means below threshold; otherwise not
            // assessed.
            b.Input("sam.a.conc", "Share of the concentration requirement", row.ConcentrationRequirement, ExplanationFormat.Amount,
                category == "Government bond — South Africa" && string.Equals(row.Currency, "ZAR", StringComparison.OrdinalIgnoreCase) ? "Rand bond of the South African government: no concentration requirement (FSI 4.1 Attachment 5 Part C.1)"
                    : row.ConcentrationRequirement > 0 ? $"Shares of several single names through the look-through ({row.ConcentrationCounterparty})"
                    : row.ConcentrationCounterparty.Length > 0 ? $"Assessed under {row.ConcentrationCounterparty}: below its threshold"
                    : "Not assessed as a single name (out of the scope, exempt, or pooled — see the SAM checks)",
                Regulation.Sam.Concentration, cells: ["ConcentrationRequirement"]);
        }

        b.Group("Deduction from the own funds (FSI 2.3 section 8)", "80% of an intangible asset is deducted; it carries no market risk charge.");
        // Only intangibles are deducted. For example, a value of 500 gives 500 × 80% = 400, and a
        // negative value gives 0.
        if (category == "Intangible asset")
        {
            var factor = Factor(b, "sam.a.ded.factor", "Share deducted", package, SamFactors.IntangibleDeduction(book), Regulation.Sam.Deductions, ExplanationFormat.Percent);
            parts.Add(CanadaExplainerSupport.Derive(b, "sam.a.ded", "Deduction", row.Deduction, "MAX(0,{0})*{1}", new[] { value, factor }, "Value, not below zero, × 80%", "Deduction", ExplanationFormat.Amount, Regulation.Sam.Deductions, cells: ["Deduction"]));
        }
        else
        {
            b.Input("sam.a.ded", "Deduction", row.Deduction, ExplanationFormat.Amount, "Not an intangible asset", Regulation.Sam.Deductions, cells: ["Deduction"]);
        }

        // Records the nominal and real, up and down rate changes of the row under the "sam.a." key
        // prefix.
        RateChanges(b, "sam.a.", row.NominalUpChange, row.NominalDownChange, row.RealUpChange, row.RealDownChange,
            "Change in the asset's value (the share whose risk the insurer bears)");
        // A non-blank coverage note becomes an issue on the section; the ! only marks it as
        // non-null after that check.
        if (!string.IsNullOrWhiteSpace(row.CoverageNote)) b.Issue(row.CoverageNote!);
        Cover(b, typeof(SamAssetChargeResult));
        // The first part whose value differs from zero by more than 1e-12 is chosen; when every
        // part is zero, or no part applies, the exposure entry becomes the headline.
        b.Headline(parts.FirstOrDefault(x => Math.Abs(b.Get(x)?.Value ?? 0) > 1e-12) ?? exposure);
        return b.Build();
    }
}
