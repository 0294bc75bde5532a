/*
 * Builds the explanation of one part of the Hong Kong risk-based capital aggregation: either a
 * restricted capital component or the rest of the business. It traces how the part's PCA
 * (prescribed capital amount) is reached, using the results the calculation package already holds.
 * BuildPart walks the modules in order: market, life, general insurance, then counterparty default
 * and other risk. It combines them with the Table 2 correlations, adds capped operational risk,
 * and ends with the loss absorbing capacity. Each step registers a cell on one builder and gets
 * back a string id. Later Derive steps name those ids as inputs, so a cell has to be registered
 * before any formula that refers to it. The final Build returns the section.
 */
namespace MimeNo.Engine.Explanations;

using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>Everything one part of the aggregation adds up, from the calculation package.</summary>
    private static ExplanationSection BuildPart(HkRbcPartResult row, ExplanationContext ctx)
    {
        // All of these are read from the same context. The package holds the part-level rows
        // (market, life, lines, liabilities) and the insurer-level summary, and every later step
        // filters them by this part's name.
        var package = Package(ctx);
        var summary = package.Summary;
        var book = Book(ctx);
        var inputs = Inputs(ctx);
        var basis = Basis(ctx);
        // The rules basis is compared as a string. Only "2026" switches on the Table 3C equity
        // wording and the other risk module; any other basis value gets the 2024 wording.
        var y2026 = basis == "2026";
        // Only the part whose name is exactly "Rest of business" picks up the insurer's
        // catastrophe risk and its separately sourced mortgage risk further down. Any other name,
        // including one spelled differently, is treated as a restricted component.
        var isRest = row.Part == "Rest of business";
        var builder = NewBuilder(ctx);

        builder.Summary($"PCA of {PartText(row.Part)}: {CanadaExplainerSupport.Amount(row.Pca)}.");

        // The part name is clipped to 80 characters for the group heading, while the summary line
        // above uses PartText on the full name.
        builder.Group(
            CanadaExplainerSupport.Clip(row.Part, 80),
            "Each restricted capital component and the rest of the business has its own PCA; the insurer's PCA adds them up (GL36 10.3)."
        );
        // The trailing string arrays, such as ["Order"], name the HkRbcPartResult properties that
        // each step explains. The Cover call at the end is given that same result type.
        builder.Input(
            "hk.p.order",
            "Row",
            row.Order,
            ExplanationFormat.Count,
            "Restricted capital components first (by name), then the rest of the business",
            Regulation.HkRbc.Parts,
            null,
            "",
            null,
            ["Order"]
        );
        builder.Text(
            "hk.p.restricted",
            "Restricted capital component",
            YesNo(row.IsRestricted),
            "HKRBC_Fund on the item rows names the component; blank = the rest of the business",
            Regulation.HkRbc.Parts,
            "",
            ["IsRestricted"]
        );
        builder.Input(
            "hk.p.assets",
            "Assets",
            row.Assets,
            ExplanationFormat.Amount,
            "Σ of the part's assets (positive balance sheet values)",
            Regulation.HkRbc.Parts,
            null,
            "",
            null,
            ["Assets"]
        );
        builder.Input(
            "hk.p.liabilities",
            "Liabilities",
            row.Liabilities,
            ExplanationFormat.Amount,
            "Σ of the part's current estimates (other liabilities sit with the rest of the business)",
            Regulation.HkRbc.Parts,
            null,
            "",
            null,
            ["Liabilities"]
        );

        // Market risk: the five market risks and their correlations.
        var rateUp = summary.InterestRateDirection != "Down";
        builder.Group(
            "Market risk of the part (r.45–51)",
            "The part's five market risks in the direction used for the insurer as a whole ("
                + (rateUp ? "rates up, Table 3A" : "rates down, Table 3B")
                + ")."
        );
        // A part can have several rows per risk, for instance one per direction, so these rows are
        // kept whole for the table.
        var marketRows = package.MarketRisks.Where(x => x.Part == row.Part).ToList();
        // Only the stresses used in the aggregation count, as in the calculation.
        double MarketLoss(string risk) => marketRows.Where(x => x.Risk == risk && x.UsedInAggregation).Sum(x => x.Loss);
        if (marketRows.Count > 0)
        {
            builder.Table(
                new ExplanationTable
                {
                    Title = "Market risk scenarios of the part",
                    Columns =
                    [
                        new ExplanationTableColumn("Risk", ExplanationFormat.Text),
                        new ExplanationTableColumn("Direction", ExplanationFormat.Text),
                        new ExplanationTableColumn("Asset change", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("Liability change", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("Loss", ExplanationFormat.Amount, builder.Currency),
                        new ExplanationTableColumn("Used", ExplanationFormat.Text),
                    ],
                    Rows = CanadaExplainerSupport.Rows(
                        marketRows,
                        x => new object[] { x.Risk, x.Direction, x.AssetChange, x.LiabilityChange, x.Loss, YesNo(x.UsedInAggregation) }
                    ),
                    Note = "Loss = liability change − asset change, not below zero.",
                }
            );
        }
        // The five ids sit at positions 0–4 of the market inputs. The quadratic formula reads them
        // by those positions, followed by the correlation cells that CorrelationSteps appends.
        var marketRisk = new string[]
        {
            builder.Input(
                "hk.p.m.ir",
                "Interest rate risk (" + (rateUp ? "rates up" : "rates down") + ")",
                MarketLoss("Interest rate"),
                ExplanationFormat.Amount,
                "Market risk table: the direction used for the insurer as a whole",
                Regulation.HkRbc.InterestRate
            ),
            builder.Input(
                "hk.p.m.cs",
                "Credit spread risk",
                MarketLoss("Credit spread"),
                ExplanationFormat.Amount,
                "Market risk table",
                Regulation.HkRbc.CreditSpread
            ),
            builder.Input(
                "hk.p.m.eq",
                "Equity risk",
                MarketLoss("Equity"),
                ExplanationFormat.Amount,
                y2026
                    ? "Market risk table: eligible infrastructure and other equity combined (Table 3C)"
                    : "Market risk table",
                Regulation.HkRbc.Equity
            ),
            builder.Input(
                "hk.p.m.pr",
                "Property risk",
                MarketLoss("Property"),
                ExplanationFormat.Amount,
                "Market risk table",
                Regulation.HkRbc.Property
            ),
            builder.Input(
                "hk.p.m.cu",
                "Currency risk",
                MarketLoss("Currency"),
                ExplanationFormat.Amount,
                "Market risk table (Currency table)",
                Regulation.HkRbc.Currency
            ),
        };
        HkRbcFactors.MarketCorrelation(book, rateUp);
        // The market inputs are copied into a new list so that the correlation cells and, later,
        // the transitional cells can be appended after the five risk cells without changing their
        // positions.
        var marketInputs = new List<string>(marketRisk);
        marketInputs.AddRange(
            CorrelationSteps(
                builder,
                "hk.p.m.rho.",
                package,
                book,
                HkRbcFactors.MarketRisks,
                MarketNames,
                "Market.Correlation." + (rateUp ? "Up" : "Down"),
                Regulation.HkRbc.MarketRisk
            )
        );
        string marketRiskResult;
        // The reduction is spread only when it is positive and the insurer's market risk before it
        // is above 1e-9. This keeps the ratio {15}/{16} from dividing by zero or by a rounding
        // residue.
        if (summary.TransitionalReduction > 0 && summary.MarketRiskBeforeTransitional > 1e-9)
        {
            // The formula below refers to this cell as {15} and to the next as {16}. That only
            // lines up if the five risks and their correlation cells take indices 0–14, so adding
            // a market risk or a correlation cell would shift both placeholders.
            marketInputs.Add(
                builder.Input(
                    "hk.p.m.trans",
                    "Transitional reduction of the insurer",
                    summary.TransitionalReduction,
                    ExplanationFormat.Amount,
                    summary.TransitionalSource + " (r.88)",
                    Regulation.HkRbc.Transitional
                )
            );
            marketInputs.Add(
                builder.Input(
                    "hk.p.m.before",
                    "Market risk of the insurer before the reduction",
                    summary.MarketRiskBeforeTransitional,
                    ExplanationFormat.Amount,
                    "Σ over the parts",
                    Regulation.HkRbc.Transitional
                )
            );
            // The shown value is row.MarketRisk from the calculation, and the formula restates it.
            // Example: an undiversified-by-correlation result of 200, with a reduction of 30 on an
            // insurer total of 300, gives 200 × (1 − 0.1) = 180.
            marketRiskResult = builder.Derive(
                "hk.p.market",
                "Market risk",
                row.MarketRisk,
                QuadraticExpression(5) + "*(1-{15}/{16})",
                marketInputs,
                "√(Σ ρ × R × R) × (1 − reduction ÷ the insurer's market risk before the reduction)",
                "Market risk of the part after the transitional reduction",
                ExplanationFormat.Amount,
                Regulation.HkRbc.MarketRisk,
                ["MarketRisk"]
            );
        }
        else
        {
            marketRiskResult = builder.Derive(
                "hk.p.market",
                "Market risk",
                row.MarketRisk,
                QuadraticExpression(5),
                marketInputs,
                "√(Σ ρ × R × R) over the part's five market risks",
                "Market risk of the part",
                ExplanationFormat.Amount,
                Regulation.HkRbc.MarketRisk,
                ["MarketRisk"]
            );
        }

        // Life insurance risk.
        builder.Group("Life insurance risk of the part (r.52–59)", "");
        var lifeRows = package.LifeRisks.Where(x => x.Part == row.Part).ToList();
        string life;
        // When LifeInsuranceRiskCapital is supplied as a number, the part's life risk is explained
        // as that input spread over the parts. No per-risk breakdown or correlation is shown, even
        // if modelled life rows exist.
        if (inputs.Item("LifeInsuranceRiskCapital") is double)
        {
            life = builder.Input(
                "hk.p.life",
                "Life insurance risk",
                row.LifeRisk,
                ExplanationFormat.Amount,
                "HKRBC tab, Items, LifeInsuranceRiskCapital, spread over the parts by the modelled amounts",
                Regulation.HkRbc.LifeRisk,
                null,
                "",
                null,
                ["LifeRisk"]
            );
        }
        else if (lifeRows.Count == 0)
        {
            // With no supplied amount and no life rows for this part, the part's value is
            // explained as 0.
            life = builder.Input(
                "hk.p.life",
                "Life insurance risk",
                row.LifeRisk,
                ExplanationFormat.Amount,
                "No long-term block modelled in this part: 0",
                Regulation.HkRbc.LifeRisk,
                null,
                "",
                null,
                ["LifeRisk"]
            );
        }
        else
        {
            var lifeInputs = new List<string>();
            // Each life risk gets an index-based id, hk.p.l.0 and so on. Its amount sums all of
            // the part's block rows for that risk, so several blocks add up before correlation.
            for (var i = 0; i < HkRbcFactors.LifeRisks.Count; i++)
            {
                var risk = HkRbcFactors.LifeRisks[i];
                lifeInputs.Add(
                    builder.Input(
                        $"hk.p.l.{i}",
                        risk + " risk",
                        lifeRows.Where(x => x.Risk == risk).Sum(x => x.Amount),
                        ExplanationFormat.Amount,
                        "Life risks table: summed over the part's blocks after the FDB absorption",
                        Regulation.HkRbc.LifeRisk
                    )
                );
            }
            HkRbcFactors.LifeCorrelation(book);
            lifeInputs.AddRange(
                CorrelationSteps(builder, "hk.p.l.rho.", package, book, LifeFactorKeys, LifeNames, "Life.Correlation", Regulation.HkRbc.LifeRisk)
            );
            // The formula takes six risk cells at positions 0–5, followed by the life correlation
            // cells. The count of HkRbcFactors.LifeRisks therefore has to match the 6 passed to
            // QuadraticExpression.
            life = builder.Derive(
                "hk.p.life",
                "Life insurance risk",
                row.LifeRisk,
                QuadraticExpression(6),
                lifeInputs,
                "√(Σ ρ × L × L) over the six life risks",
                "Life insurance risk of the part",
                ExplanationFormat.Amount,
                Regulation.HkRbc.LifeRisk,
                ["LifeRisk"],
                FactorsNote(package, ["Life.Correlation."], "the life correlations")
            );
        }

        // General insurance risk - the rest of the business carries the cat and mortgage components.
        builder.Group("General insurance risk of the part (r.60–80)", "");
        var lineRows = package.Lines.Where(x => x.Part == row.Part).ToList();
        // Mortgage lines are kept out of the Table 8 reserve and premium aggregation. They are
        // explained only through the mortgage step below.
        var generalLines = lineRows.Where(x => !HkRbcItemCatalog.IsMortgageLine(x.Line)).ToList();
        var mortgageLines = lineRows.Where(x => HkRbcItemCatalog.IsMortgageLine(x.Line)).ToList();
        string reserve;
        // The zero case applies only when the part has no lines at all and it is not the rest of
        // the business carrying a positive catastrophe or mortgage risk. Otherwise the reserve,
        // catastrophe and mortgage steps run even with no lines.
        if (lineRows.Count == 0 && !(isRest && summary.CatastropheRisk > 0) && !(isRest && summary.MortgageInsuranceRisk > 0))
        {
            reserve = builder.Input(
                "hk.p.gen",
                "General insurance risk",
                row.GeneralInsuranceRisk,
                ExplanationFormat.Amount,
                "No general business in this part: 0",
                Regulation.HkRbc.GeneralRisk,
                null,
                "",
                null,
                ["GeneralInsuranceRisk"]
            );
        }
        else
        {
            if (generalLines.Count > 0)
            {
                // Double sum over every ordered pair of lines, so each off-diagonal pair counts
                // twice and each line pairs with itself. Negative combined amounts count as 0.
                // Example: lines of 100 and 50 with ρ 0.25 and a self-correlation of 1 give 10000
                // + 2500 + 2·0.25·100·50 = 15000, and √15000 ≈ 122.47.
                double undiv = 0;
                for (var i = 0; i < generalLines.Count; i++)
                {
                    for (var j = 0; j < generalLines.Count; j++)
                    {
                        undiv +=
                            HkRbcFactors.LineCorrelation(book, generalLines[i].Line, generalLines[j].Line)
                            * Math.Max(0, generalLines[i].Combined)
                            * Math.Max(0, generalLines[j].Combined);
                    }
                }
                // The square root is taken of a value clamped at 0, so an unusual correlation set
                // cannot produce NaN. The result is passed in already computed for LinesAggregate
                // to show.
                reserve = LinesAggregate(
                    builder,
                    "hk.p.g.",
                    generalLines,
                    Math.Sqrt(Math.Max(0, undiv)),
                    "Reserve and premium risk",
                    package,
                    book,
                    "√(Σ ρ × C × C) over the part's lines with the Sch. 7 Table 8 correlations (Lines table)",
                    null
                );
            }
            else
            {
                // A zero reserve cell is still registered so that the catastrophe and mortgage
                // formulas below always have a reserve input to refer to.
                reserve = builder.Input(
                    "hk.p.g.pr",
                    "Reserve and premium risk",
                    0,
                    ExplanationFormat.Amount,
                    "No Table 8 lines in this part",
                    Regulation.HkRbc.PremiumReserve
                );
            }
            // Starts as the reserve and premium cell and is replaced by the catastrophe
            // combination only for the rest of the business. The mortgage step always builds on
            // whichever cell this ends up holding.
            var otherGeneral = reserve;
            if (isRest && summary.CatastropheRisk > 0)
            {
                var cat = builder.Input(
                    "hk.p.g.cat",
                    "Catastrophe risk",
                    summary.CatastropheRisk,
                    ExplanationFormat.Amount,
                    "The insurer's catastrophe risk sits with the rest of the business",
                    Regulation.HkRbc.Catastrophe
                );
                var factor = Factor(
                    builder,
                    "hk.p.g.rho.cat",
                    "Correlation reserve and premium – catastrophe risk (Table 6)",
                    package,
                    HkRbcFactors.CatastropheCorrelation(book, basis),
                    Regulation.HkRbc.GeneralRisk
                );
                // Factor registers the correlation as a cell, and FactorValue reads the same key's
                // number from the package. That number is needed here because the value of the
                // derived cell is computed directly rather than from the cell.
                var d = FactorValue(package, HkRbcFactors.CatastropheCorrelation(book, basis));
                // Reads back the numeric value registered for the reserve cell; a missing cell
                // counts as 0.
                var r = builder.Get(reserve)?.Value ?? 0;
                // The value comes from HkRbcFactors.Pair with the reserve, the insurer's
                // catastrophe risk and the correlation, while the formula string restates the
                // combination for display.
                otherGeneral = builder.Derive(
                    "hk.p.g.other",
                    "General insurance risk other than mortgage insurance",
                    HkRbcFactors.Pair(r, summary.CatastropheRisk, d),
                    "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})",
                    [reserve, cat, factor],
                    "√(RP² + CAT² + 2ρ·RP·CAT) (r.62)",
                    "General insurance risk other than mortgage insurance",
                    ExplanationFormat.Amount,
                    Regulation.HkRbc.GeneralRisk
                );
            }
            // The mortgage amount is not taken from a row. It is back-solved from the part's
            // general insurance risk G and the other general risk g by solving G² = g² + M² + 2ρgM
            // for M.
            var mReserve = builder.Get(otherGeneral)?.Value ?? 0D;
            var rhoM = FactorValue(package, HkRbcFactors.MortgageCorrelation(book));
            var gen = row.GeneralInsuranceRisk;
            // Root of the quadratic: M = −ρg + √(G² − g²(1 − ρ²)), clamped at 0, with the radicand
            // clamped too. Example: g 30, G 50, ρ 0.5 give √(2500 − 675) ≈ 42.72, so M ≈ 27.72;
            // check 900 + 768.4 + 831.6 = 2500.
            var mortgage = Math.Max(
                0,
                -rhoM * mReserve + Math.Sqrt(Math.Max(0, gen * gen - mReserve * mReserve * (1 - rhoM * rhoM)))
            );
            // The mortgage step is shown when the part has mortgage lines, or when the back-solved
            // amount is above the 1e-6 tolerance. Otherwise a zero or rounding-level residue is
            // not presented as mortgage risk.
            if (mortgageLines.Count > 0 || mortgage > 1e-6)
            {
                var m = builder.Input(
                    "hk.p.g.mortgage",
                    "Mortgage insurance risk",
                    mortgage,
                    ExplanationFormat.Amount,
                    mortgageLines.Count > 0
                        ? "Onshore (standard with its catastrophe and premium risk at 50%, plus reverse) and offshore at 75% (the mortgage rows of the Lines table, r.72); " + summary.MortgageInsuranceSource
                        : summary.MortgageInsuranceSource,
                    Regulation.HkRbc.Mortgage
                );
                var factor = Factor(
                    builder,
                    "hk.p.g.rho.mortgage",
                    "Correlation general (other than mortgage) – mortgage insurance (Table 5)",
                    package,
                    HkRbcFactors.MortgageCorrelation(book),
                    Regulation.HkRbc.GeneralRisk
                );
                // Because M was solved from row.GeneralInsuranceRisk, this formula reproduces that
                // value, except where a clamp to 0 took effect above.
                reserve = builder.Derive(
                    "hk.p.gen",
                    "General insurance risk",
                    row.GeneralInsuranceRisk,
                    "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})",
                    [otherGeneral, m, factor],
                    "√(G² + M² + 2ρ·G·M) (r.61)",
                    "General insurance risk of the part",
                    ExplanationFormat.Amount,
                    Regulation.HkRbc.GeneralRisk,
                    ["GeneralInsuranceRisk"]
                );
            }
            else
            {
                // With no mortgage component, the part's general insurance risk is the other
                // general cell passed through unchanged by the "{0}" formula.
                reserve = builder.Derive(
                    "hk.p.gen",
                    "General insurance risk",
                    row.GeneralInsuranceRisk,
                    "{0}",
                    [otherGeneral],
                    "Reserve and premium risk with the catastrophe risk",
                    "General insurance risk of the part",
                    ExplanationFormat.Amount,
                    Regulation.HkRbc.GeneralRisk,
                    ["GeneralInsuranceRisk"]
                );
            }
        }

        // Counterparty default and other risk of the part.
        builder.Group("Counterparty default and other risk of the part (r.81–85A)", "");
        // CounterpartySteps registers the part's counterparty detail and returns the id of the
        // cell holding row.CounterpartyDefaultRisk, which the module sum below uses.
        var cp = CounterpartySteps(
            builder,
            "hk.p.cp.",
            row.Part,
            row.CounterpartyDefaultRisk,
            package,
            book,
            inputs,
            ["CounterpartyDefaultRisk"]
        );
        // Other risk is an input taken from the row on both bases. Only the description and the
        // cited regulation change with y2026.
        var partOther = builder.Input(
            "hk.p.other",
            "Other risk",
            row.OtherRisk,
            ExplanationFormat.Amount,
            y2026
                ? "Σ of the part's crypto assets × the crypto stress × (1 − policy holder share); in the counterparty default and other risk module (model assumption)"
                : "Rules basis 2024: no other risk",
            y2026 ? Regulation.HkRbc.OtherRisk : Regulation.HkRbc.CryptoDeduction,
            null,
            "",
            null,
            ["OtherRisk"]
        );
        // The module value is computed here as the sum of the two row fields, matching the
        // "{0}+{1}" formula over their cells.
        var counterpartyModule = builder.Derive(
            "hk.p.cp.module",
            "Counterparty default and other risk",
            row.CounterpartyDefaultRisk + row.OtherRisk,
            "{0}+{1}",
            [cp, partOther],
            "Counterparty default risk + other risk",
            "Counterparty default and other risk of the part",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Counterparty
        );

        builder.Group("PCA of the part (r.37, r.86)", "√(Σ ρ × RCA × RCA) over the four modules (Table 2), plus operational risk (at most 30% of that).");
        // The undiversified total is the plain sum of the four module cells, in the same order as
        // the diversified inputs below. It serves only as the reference for the diversification
        // figure.
        var undiversified = builder.Derive(
            "hk.p.undiv",
            "Risk modules undiversified",
            row.Undiversified,
            "{0}+{1}+{2}+{3}",
            [marketRiskResult, life, reserve, counterpartyModule],
            "Market + life insurance + general insurance + counterparty default and other risk",
            "Risk modules undiversified",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Aggregation,
            ["Undiversified"]
        );
        HkRbcFactors.TopCorrelation(book, basis);
        // Positions 0–3 must hold market, life, general and counterparty in this order, so the
        // Table 2 correlation cells appended next pair with the right modules.
        var moduleInputs = new List<string>
        {
            marketRiskResult,
            life,
            reserve,
            counterpartyModule,
        };
        moduleInputs.AddRange(
            CorrelationSteps(
                builder,
                "hk.p.rho.",
                package,
                book,
                HkRbcFactors.Modules,
                ModuleNames,
                "Pca.Correlation",
                Regulation.HkRbc.Aggregation
            )
        );
        var diversified = builder.Derive(
            "hk.p.div",
            "Diversified risk capital",
            row.Diversified,
            QuadraticExpression(4),
            moduleInputs,
            "√(Σ ρ × RCA × RCA) over the four modules",
            "Diversified risk capital of the part",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Aggregation,
            ["Diversified"],
            FactorsNote(package, ["Pca.Correlation."], "the Table 2 correlations")
        );
        // Diversified minus undiversified. Example: market 60 and general 80 with ρ 0.25 give
        // √(3600 + 6400 + 2400) ≈ 111.36 against 140, a diversification of about −28.64.
        builder.Derive(
            "hk.p.diversification",
            "Diversification among risk modules",
            row.Diversification,
            "{0}-{1}",
            [diversified, undiversified],
            "Diversified risk capital − the modules undiversified",
            "Diversification",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Aggregation,
            ["Diversification"]
        );
        // The operational amount is explained from this part's liability rows only, and only the
        // id of its result cell is kept, for the MIN below.
        var operational = OperationalAmount(
            builder,
            "hk.p.op.",
            package.Liabilities.Where(x => x.Part == row.Part),
            package,
            book,
            inputs
        ).Cell;
        var cap = HkRbcFactors.OperationalCap(book);
        var capFactor = Factor(
            builder,
            "hk.p.op.cap",
            "Cap (share of the PCA before operational risk)",
            package,
            cap,
            Regulation.HkRbc.Operational,
            ExplanationFormat.Percent
        );
        // The cap is the factor times the part's diversified risk capital, before operational
        // risk. Example: 30% of 111.36 ≈ 33.41.
        var capAmount = builder.Derive(
            "hk.p.op.capamount",
            "Cap",
            FactorValue(package, cap) * row.Diversified,
            "{0}*{1}",
            [capFactor, diversified],
            "Cap share × diversified risk capital",
            "Cap of the operational risk",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Operational
        );
        // Continuing the example, an operational amount of 40 is capped to 33.41, while an amount
        // of 20 stays 20.
        var operationalRisk = builder.Derive(
            "hk.p.op",
            "Operational risk",
            row.OperationalRisk,
            "MIN({0},{1})",
            [operational, capAmount],
            "The smaller of the operational risk amount and the cap",
            "Operational risk of the part",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Operational,
            ["OperationalRisk"]
        );
        // The capped flag and its wording come from the row's own OperationalRiskCapped, not from
        // comparing the two cells here.
        builder.Text(
            "hk.p.op.capped",
            "Operational risk capped",
            YesNo(row.OperationalRiskCapped),
            row.OperationalRiskCapped ? "The operational risk amount is above the cap" : "The operational risk amount is below the cap",
            Regulation.HkRbc.Operational,
            "",
            ["OperationalRiskCapped"]
        );
        var pca = builder.Derive(
            "hk.p.pca",
            "PCA of the part",
            row.Pca,
            "{0}+{1}",
            [diversified, operationalRisk],
            "Diversified risk capital + operational risk (r.37(1)(c))",
            "PCA of the part",
            ExplanationFormat.Amount,
            Regulation.HkRbc.Pca,
            ["Pca"]
        );
        // PCA without LAC is taken from the row as an input. It is the calculation's separate run
        // without FDB absorption and is not rebuilt step by step.
        var noLac = builder.Input(
            "hk.p.pca.without",
            "PCA of the part without the loss absorbing capacity",
            row.PcaWithoutLac,
            ExplanationFormat.Amount,
            "The same with no FDB absorption on the part's assets and life blocks (the contractual policy holder share still applies)",
            Regulation.HkRbc.LossAbsorbingCapacity,
            null,
            "",
            null,
            ["PcaWithoutLac"]
        );
        // Clamped at 0, so a PCA with LAC above the PCA without it shows no capacity rather than a
        // negative one.
        var lac = builder.Derive(
            "hk.p.lac",
            "Loss absorbing capacity of the part",
            row.LossAbsorbingCapacity,
            "MAX(0,{0}-{1})",
            [noLac, pca],
            "PCA without − PCA with the loss absorbing capacity",
            "Loss absorbing capacity of the part",
            ExplanationFormat.Amount,
            Regulation.HkRbc.LossAbsorbingCapacity,
            ["LossAbsorbingCapacity"]
        );
        // The cap step runs only when the row carries a LacCap value. A negative cap is treated as
        // 0 in the adjustment. Example: LAC 20 with cap 15 gives 5, while LAC 20 with cap −4 gives
        // the full 20.
        if (row.LacCap is { } cap2)
        {
            var capValue = builder.Input(
                "hk.p.lac.cap",
                "LAC cap of the part: PV FDB base − PV FDB min",
                cap2,
                ExplanationFormat.Amount,
                "r.43(5) for the part (r.37(5)): " + package.Summary.LacCapSource,
                Regulation.HkRbc.LossAbsorbingCapacity,
                null,
                "",
                null,
                ["LacCap"]
            );
            builder.Derive(
                "hk.p.lac.adj",
                "Adjustment for the LAC cap of the part",
                row.LacCapAdjustment,
                "MAX(0,{0}-MAX(0,{1}))",
                [lac, capValue],
                "The part's loss absorbing capacity above its cap (r.43(6))",
                "Adjustment for the LAC cap of the part",
                ExplanationFormat.Amount,
                Regulation.HkRbc.LossAbsorbingCapacity,
                ["LacCapAdjustment"]
            );
        }
        else
        {
            // Without a cap the summary's source text is shown, or "No cap." when that text is
            // blank. The adjustment is still listed from the row, so the LacCapAdjustment property
            // is explained either way.
            builder.NotApplicable(
                "hk.p.lac.cap",
                "LAC cap of the part",
                string.IsNullOrWhiteSpace(package.Summary.LacCapSource) ? "No cap." : package.Summary.LacCapSource,
                ExplanationFormat.Amount,
                Regulation.HkRbc.LossAbsorbingCapacity,
                ["LacCap"]
            );
            builder.Input(
                "hk.p.lac.adj",
                "Adjustment for the LAC cap of the part",
                row.LacCapAdjustment,
                ExplanationFormat.Amount,
                "No cap: no adjustment",
                Regulation.HkRbc.LossAbsorbingCapacity,
                null,
                "",
                null,
                ["LacCapAdjustment"]
            );
        }

        // The PCA cell is set as the group's result and the headline only after every module, LAC
        // and cap step is registered. Any note on the row is raised as an issue, and Cover runs
        // against the HkRbcPartResult type before the section is built.
        builder.GroupResult(pca);
        if (!string.IsNullOrWhiteSpace(row.Note))
        {
            builder.Issue(row.Note);
        }
        Cover(builder, typeof(HkRbcPartResult));
        builder.Headline(pca);
        return builder.Build();
    }
}
