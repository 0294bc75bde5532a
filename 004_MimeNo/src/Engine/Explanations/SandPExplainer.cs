/*
 * Answers questions about S&P capital model output that the run's results already hold. For a grid
 * cell, it finds the explanation step bound to that cell. For an asset, liability, other
 * liability, derivative or financing transaction, it builds a page of steps. Both entry points
 * first check that the S&P model is switched on, then read one package of summary, risk, charge,
 * interest rate, insurance and capital line rows. Pages are assembled with an ExplanationBuilder,
 * mostly as inputs and derived steps per stress level, indexed 0 (extreme) to 3 (moderate). The
 * summary and row pages are cached on the context under string keys, so a cell lookup lands either
 * on the shared summary page or on the row's own page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MimeNo.Engine.SandP;
using MimeNo.Models;

#region Namespaces

namespace MimeNo.Engine.Explanations;

#endregion

/// <summary>
/// Explains the S&amp;P capital model output: the total adjusted capital, the requirement at the four levels,
/// the diversification credit, the risk charges and the interest rate stresses. The model calculates a package
/// once per run (<see cref="MimeNo.Models.SandPCalculationPackage"/> on the results); this explainer only
/// reads it.
/// </summary>
public sealed class SandPExplainer : IItemExplainer, ICellExplainer
{
    #region Properties

    /// <summary>
    /// Regime key returned by RegimeKey and passed to every builder. The context cache keys below
    /// spell the same text "SANDP" literally, so the two must change together.
    /// </summary>
    private const string Regime = "SANDP";

    /// <summary>
    /// Level names in index order 0 to 3. Every per-level array of the model, the "Level{i}:" cell
    /// prefix and the ".Extreme" to ".Moderate" cell suffixes follow this order, and RiskCell turns
    /// a suffix back into an index by searching this array.
    /// </summary>
    private static readonly string[] LevelNames = { "Extreme", "Severe", "Substantial", "Moderate" };

    /// <summary>
    /// Cell keys of the summary row. BuildSummary binds each one through a step's cells argument,
    /// and Cover adds a not-applicable step for any key still unbound, so every key listed here
    /// resolves to some step once the summary page is built.
    /// </summary>
    private static readonly string[] SummaryKeys =
    {
        "TotalAdjustedCapital", "DisplayTotalAdjustedCapital", "CommonEquity", "AdjustedCommonEquity",
        "EligibleHybrids", "EligibleDebtFundedCapital", "HybridsAboveLimits", "NohcHaircut", "UsdRate",
        "ModelAssumptionsUsed", "CapitalCategoryName", "CategoryDisplay", "RegulatoryBreachRisk",
        "ExtremeRatioDisplay", "ModerateRatioDisplay", "DisplayExtremeRequirement",
        "DisplayModerateRequirement", "TotalRequirement.Extreme", "TotalRequirement.Severe",
        "TotalRequirement.Substantial", "TotalRequirement.Moderate",
        "UndiversifiedRequirement.Extreme", "UndiversifiedRequirement.Severe",
        "UndiversifiedRequirement.Substantial", "UndiversifiedRequirement.Moderate",
        "Surplus.Extreme", "Surplus.Severe", "Surplus.Substantial", "Surplus.Moderate"
    };

    /// <summary>
    /// Cell keys per row type.
    /// </summary>
    public static IReadOnlyDictionary<Type, IReadOnlyList<string>> Cells { get; } = new Dictionary<Type, IReadOnlyList<string>>
    {
        [typeof(SandPSummary)] = SummaryKeys,
        [typeof(SandPLevelRow)] = ["Requirement", "Undiversified", "Diversification", "Haircut", "Surplus", "Ratio"],
        [typeof(SandPRiskResult)] = ["Amounts.Extreme", "Amounts.Severe", "Amounts.Substantial", "Amounts.Moderate"],
        [typeof(SandPChargeResult)] =
        [
            "Value", "Exposure", "Factors.Extreme", "Factors.Severe", "Factors.Substantial",
            "Factors.Moderate", "Requirement.Extreme", "Requirement.Severe", "Requirement.Substantial",
            "Requirement.Moderate"
        ],
        [typeof(SandPInterestRateResult)] =
        [
            "Exposure", "Mismatch", "StressUp.Extreme", "StressUp.Severe", "StressUp.Substantial",
            "StressUp.Moderate", "StressDown.Extreme", "StressDown.Severe", "StressDown.Substantial",
            "StressDown.Moderate", "LossUp.Extreme", "LossUp.Severe", "LossUp.Substantial", "LossUp.Moderate",
            "LossDown.Extreme", "LossDown.Severe", "LossDown.Substantial", "LossDown.Moderate"
        ],
        [typeof(SandPInsuranceResult)] =
        [
            "Exposure", "Factors.Extreme", "Factors.Severe", "Factors.Substantial", "Factors.Moderate",
            "Requirement.Extreme", "Requirement.Severe", "Requirement.Substantial", "Requirement.Moderate"
        ],
        [typeof(CanadaCapitalLineResult)] = ["Amount"]
    };

    /// <summary>
    /// Same constant that names the regime on every builder and page title.
    /// </summary>
    public string RegimeKey => Regime;

    /// <summary>
    /// The step behind a cell of an S&amp;P model output row.
    /// </summary>
    public CellExplanation Explain(object row, string key, ExplanationContext context)
    {
        // A missing argument or a blank key yields no explanation rather than an exception, unlike
        // the line item entry point, which throws on a null context.
        if (row == null || string.IsNullOrWhiteSpace(key) || context == null)
        {
            return null;
        }

        // The lookup uses the row's exact runtime type, and the key must be one that type declares
        // in Cells, compared ignoring case. For example, a SandPLevelRow asked for "Surplus"
        // passes, while the same row asked for "Exposure" does not.
        if (!Cells.TryGetValue(row.GetType(), out var wanted) || !wanted.Contains(key, StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        // Checked after the cheap key filter. When the model is off, no cell of any S&P row is
        // explained.
        if (!context.SandPOn)
        {
            return null;
        }

        // Read once so each case below can check, through Contains, that the row belongs to this
        // run's package. A row that is not in its list falls through to default and returns null.
        var package = Package(context);
        // The cell actually looked up. Some cases rewrite the grid key into the cell name that the
        // summary page binds.
        var cell = key;
        ExplanationSection section;
        switch (row)
        {
            case SandPSummary:
                // Summary cells are bound directly on the shared summary page, so the key is used
                // unchanged.
                section = SummarySection(context);

                break;
            // Level rows map onto the summary page by prefixing the level index. A row with Index
            // 2 asked for "Ratio" looks up "Level2:Ratio", which BuildSummary binds on level 2's
            // capital ratio step or on its not-applicable step. An Index outside 0 to 3 falls to
            // default and returns null.
            case SandPLevelRow level when level.Index is >= 0 and <= 3:
                section = SummarySection(context);
                cell = $"Level{level.Index}:{key}";

                break;
            // RiskCell may redirect to the summary page or fall back to the row's own page, so it
            // returns both the section and the cell name to look up there.
            case SandPRiskResult result when package.Risks.Contains(result):
                (section, cell) = RiskCell(result, key, context);

                break;
            case SandPChargeResult charge when package.Charges.Contains(charge):
                section = ChargeSection(charge, context);

                break;
            case SandPInterestRateResult rate when package.InterestRate.Contains(rate):
                section = InterestSection(rate, context);

                break;
            case SandPInsuranceResult insurance when package.InsuranceRisks.Contains(insurance):
                section = InsuranceSection(insurance, context);

                break;
            // A capital line first tries the summary page, which binds "CapitalLine:" plus the
            // line id on each input line's step, and on the ACE and TAC derived steps for those
            // two ids. A separate single-line page is built only when no such step exists.
            case CanadaCapitalLineResult line when package.CapitalLines.Contains(line):
                section = SummarySection(context);
                cell = "CapitalLine:" + line.LineId;
                if (section.FindByCell(cell) != null)
                {
                    break;
                }

                // Built through the shared helper with this regime's key and title and the TAC
                // reference; the cell is then looked up there under "Amount".
                section = CanadaExplainerSupport.CapitalLineSection(Regime, Title, line, context.ReportingCurrency,
                    Regulation.SandP.TotalAdjustedCapital);
                cell = "Amount";

                break;
            default:
                return null;
        }

        // A null section, or a cell with no bound step, gives null. Otherwise the step is returned
        // together with the page it sits on.
        var step = section?.FindByCell(cell);
        return step == null ? null : new CellExplanation(step, section);
    }

    /// <summary>
    /// The page of an asset, liability, other liability, derivative or financing transaction.
    /// </summary>
    public ExplanationSection Explain(LineItemKind kind, string id, ExplanationContext context)
    {
        // Unlike the cell entry point, a null context throws here.
        ArgumentNullException.ThrowIfNull(context);
        if (!context.SandPOn)
        {
            return null;
        }

        // The id is trimmed, and a null id becomes empty, before matching. Matching through Same
        // also trims and ignores case.
        var value = (id ?? string.Empty).Trim();
        // When the model did not calculate, no row lookup is attempted. Every kind gets a
        // not-applicable page carrying the model's status text, and the kind is only turned into a
        // word for its heading.
        if (!Package(context).Summary.Calculated)
        {
            var what = kind switch
            {
                LineItemKind.Asset => "asset",
                LineItemKind.Liability => "liability",
                LineItemKind.OtherLiability => "other liability",
                LineItemKind.Derivative => "derivative",
                LineItemKind.Sft => "financing transaction",
                _ => "item"
            };
            return Missing(what, value, context);
        }

        // Kinds not listed get no page.
        return kind switch
        {
            LineItemKind.Asset => AssetSection(value, context),
            LineItemKind.Liability => LiabilitySection(value, context),
            LineItemKind.OtherLiability => OtherLiabilitySection(value, context),
            LineItemKind.Derivative => DerivativeSection(value, context),
            LineItemKind.Sft => FinancingSection(value, context),
            _ => null
        };
    }

    #endregion

    #region Shared

    /// <summary>
    /// Resolved through the registry on each read rather than stored.
    /// </summary>
    private static string Title => ExplanationRegistry.RegimeTitle(Regime);

    private static SandPCalculationPackage Package(ExplanationContext ctx)
    {
        // A run without an S&P package gets a newly constructed empty one, so callers index into a
        // package object instead of a null reference.
        return ctx.Results.SandP ?? new SandPCalculationPackage();
    }

    private static ExplanationBuilder NewBuilder(ExplanationContext ctx)
    {
        return new ExplanationBuilder(Regime, Title, ctx.ReportingCurrency);
    }

    private static bool Same(string left, string right)
    {
        // Both sides are trimmed and compared ordinally, ignoring case: " a1" matches "A1", and
        // two nulls count as equal.
        return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static string LevelLabel(int level)
    {
        // Index 0 is the extreme level and 3 the moderate one, matching LevelNames. The summary
        // text pairs them with 99.99% and 99.5%.
        return SandPFactors.LevelLabels[level];
    }

    /// <summary>
    /// The lower-case name of a level's stress.
    /// </summary>
    private static string StressName(int level)
    {
        // Lower-cased so it reads inside a group title such as "Requirement at {label} ({name}
        // stress)".
        return SandPFactors.StressNames[level].ToLowerInvariant();
    }

    /// <summary>
    /// Adds a not-applicable step for every cell key of the type that no step of the section covers.
    /// </summary>
    private static void Cover(ExplanationBuilder b, Type type)
    {
        // Types without declared cells need no cover.
        if (!Cells.TryGetValue(type, out var keys))
        {
            return;
        }

        // A key counts as covered when any step already on the section binds it. Cover must
        // therefore run after all other steps are added; run earlier, it would mark as not
        // applicable keys that later steps also bind.
        var missing = keys.Where(k => b.Section.FindByCell(k) == null).ToList();
        if (missing.Count == 0)
        {
            return;
        }

        // The group is added only when at least one key is missing, so a fully bound page gets no
        // empty "Other values" group.
        b.Group("Other values", "");
        foreach (var key in missing)
        {
            // Each step key is "sp.other." plus the cell key and binds exactly that cell. For
            // example, when no capital line has id CommonEquity, the "CommonEquity" cell gets step
            // "sp.other.CommonEquity".
            b.NotApplicable("sp.other." + key, key, "Not calculated for this row.", ExplanationFormat.Amount,
                null, [key]);
        }
    }

    private static ExplanationSection Missing(string what, string id, ExplanationContext ctx, string reason = null)
    {
        var b = NewBuilder(ctx);
        // An explicit reason wins. Otherwise the text separates a model that ran but has no charge
        // for the item from one that did not run, which quotes the status text.
        var text = reason ?? (Package(ctx).Summary.Calculated
            ? "The S&P capital model has no charge for this item (zero amount, exempt or outside the model's scope)."
            : "The S&P capital model was not calculated: " + Package(ctx).Summary.StatusText);
        b.Summary(text);
        b.Group("S&P " + what + " " + id, "");
        // One step carries the whole page, bound to no cell, and the page is built with
        // not-applicable status.
        b.NotApplicable("sp.missing", "S&P charge", text, ExplanationFormat.Amount, null, null);
        return b.Build(ExplanationStatus.NotApplicable);
    }

    private static string IssueText(CanadaCoverageIssue i)
    {
        // Reads "{Severity} — {Area} {ItemId}: {Message}"; the id and its leading space are left
        // out when the issue has none.
        return $"{i.Severity} — {i.Area}{(string.IsNullOrWhiteSpace(i.ItemId) ? string.Empty : " " + i.ItemId)}: {i.Message}";
    }

    #endregion

    #region Summary

    private static ExplanationSection SummarySection(ExplanationContext ctx)
    {
        // Built at most once per context under this key, then shared by summary cells, level rows,
        // redirected risk rows and capital line rows.
        return ctx.GetOrAdd("SANDP|summary", () => BuildSummary(ctx));
    }

    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var pkg = Package(ctx);
        var r = pkg.Summary;
        var b = NewBuilder(ctx);
        // Without a calculation, the page holds one not-applicable TAC step with the status text.
        // Cover then marks every other summary key not applicable, so summary cells still resolve.
        if (!r.Calculated)
        {
            b.Summary(r.StatusText);
            b.Group("S&P capital model", "");
            b.NotApplicable("sp.tac", "Total adjusted capital", r.StatusText, ExplanationFormat.Amount, null,
                ["TotalAdjustedCapital"]);
            Cover(b, typeof(SandPSummary));

            return b.Build(ExplanationStatus.NotApplicable);
        }

        // Falls back to a generic name when the results carry none.
        var entity = string.IsNullOrWhiteSpace(r.EntityName) ? "the insurer" : r.EntityName;
        b.Summary($"The S&P capital model of {entity}: total adjusted capital {CanadaExplainerSupport.Amount(r.TotalAdjustedCapital)} " +
                  $"against the requirement of {CanadaExplainerSupport.Amount(r.TotalRequirement.Moderate)} at 99.5% and " +
                  $"{CanadaExplainerSupport.Amount(r.TotalRequirement.Extreme)} at 99.99% " +
                  $"(capital ratio {r.ModerateRatioDisplay} and {r.ExtremeRatioDisplay}); " +
                  $"capital and earnings {r.CapitalCategoryName} (indicative).");

        // Calculation basis.
        b.Group("The calculation", "The insurer type and domicile the classification reads, and the US dollar rate of " +
                                   "the tiers of Tables 21-25.");
        // Text steps record the classification inputs with their sources; these two bind no cells.
        b.Text("sp.type", "Insurer type", r.InsurerType, r.InsurerTypeSource, Regulation.SandP.StressLevels, "");
        b.Text("sp.domicile", "Domicile", r.Domicile, r.DomicileSource, Regulation.SandP.RatingInputs, "");
        // The label names the reporting currency, followed by "per US dollar".
        b.Input("sp.usd", ctx.ReportingCurrency + " per US dollar", r.UsdRate, ExplanationFormat.Rate,
            r.UsdRateSource, Regulation.SandP.LifeRisk, cells: ["UsdRate"]);
        b.Input("sp.assumptions", "Model assumptions used", r.ModelAssumptionsUsed, ExplanationFormat.Count,
            "Built-in values that rest on a reading of the criteria (flagged on the Factors used page)",
            Regulation.SandP.ModelAssumptions, cells: ["ModelAssumptionsUsed"]);

        // Total adjusted capital.
        b.Group("Total adjusted capital", "Common equity with the adjustments of Table 1, plus hybrids and " +
                                          "debt-funded capital within the limits of Table 2.");
        List<string> tac = [], tacDeducted = [];
        // Capital lines are taken in their Order. Each becomes an input step keyed "sp.tac." plus
        // its line id and bound to "CapitalLine:" plus that id; three ids are also bound to the
        // summary row's own cells.
        foreach (var line in pkg.CapitalLines.OrderBy(x => x.Order))
        {
            // These two ids are results, not inputs. The ACE and TAC derived steps below bind
            // their capital-line cells instead, so input steps for them would also become operands
            // of those formulas.
            if (line.LineId is "AdjustedCommonEquity" or "TotalAdjustedCapital")
            {
                continue;
            }

            var cells = new List<string> { "CapitalLine:" + line.LineId };
            if (line.LineId == "CommonEquity")
            {
                cells.Add("CommonEquity");
            }

            if (line.LineId == "HybridCapital")
            {
                cells.Add("EligibleHybrids");
            }

            if (line.LineId == "DebtFundedCapital")
            {
                cells.Add("EligibleDebtFundedCapital");
            }

            // Hybrid, debt-funded and holding company lines cite the hybrid limits; every other
            // line cites TAC.
            var reference = line.LineId is "HybridCapital" or "DebtFundedCapital" or "NohcHaircut"
                ? Regulation.SandP.HybridLimits
                : Regulation.SandP.TotalAdjustedCapital;
            // The returned step key goes into ACE's operands when the line's tier is "ACE", and
            // into TAC's other operands otherwise. For example, two ACE-tier lines and one hybrid
            // line give ACE two operands, and give TAC two: ACE's key plus the hybrid line.
            var stepKey = b.Input("sp.tac." + line.LineId, CanadaExplainerSupport.Clip(line.Line, 70),
                line.Amount, ExplanationFormat.Amount, line.Source, reference, cells: cells);
            (line.Tier == "ACE" ? tac : tacDeducted).Add(stepKey);
        }

        // The operand count given to Plus matches the length of the key list passed with it, so
        // both must change together. The displayed value is the model's own ACE.
        var ace = CanadaExplainerSupport.Derive(b, "sp.ace", "Adjusted common equity (ACE)", r.AdjustedCommonEquity,
            CanadaExplainerSupport.Plus(tac.Count), tac,
            "Common equity with the adjustments of Table 1", "Table 1", ExplanationFormat.Amount,
            Regulation.SandP.TotalAdjustedCapital,
            cells: new[] { "AdjustedCommonEquity", "CapitalLine:AdjustedCommonEquity" });
        // ACE's key is placed first in the operand list, hence the count of the other lines plus
        // one.
        var tacKey = CanadaExplainerSupport.Derive(b, "sp.tac", "Total adjusted capital (TAC)",
            r.TotalAdjustedCapital,
            CanadaExplainerSupport.Plus(tacDeducted.Count + 1), [ace, ..tacDeducted],
            "ACE + hybrids and debt-funded capital within the limits − the holding company haircut − " +
            "noninsurance investments + policyholder capital and the other TAC lines",
            "Tables 1-2", ExplanationFormat.Amount, Regulation.SandP.TotalAdjustedCapital,
            cells: ["TotalAdjustedCapital", "DisplayTotalAdjustedCapital", "CapitalLine:TotalAdjustedCapital"]);
        // TAC is the group's result. The amounts above the limits and the holding company haircut
        // follow as inputs that are not operands of the TAC step.
        b.GroupResult(tacKey);
        b.Input("sp.tac.above", "Hybrids and debt-funded capital above the limits (not in TAC)",
            r.HybridsAboveLimits, ExplanationFormat.Amount,
            "The amounts above the tolerance limits of Table 2", Regulation.SandP.HybridLimits,
            cells: ["HybridsAboveLimits"]);
        b.Input("sp.tac.nohc", "Haircut on the holding company's assets", r.NohcHaircut, ExplanationFormat.Amount,
            "NohcAssets × the haircut, at most the eligible debt-funded capital (the text after Table 2)",
            Regulation.SandP.HybridLimits, cells: ["NohcHaircut"]);

        // Requirement per level and the capital ratio.
        string atModerate = null;
        // One group per level, from 0 (extreme) to 3 (moderate). Step keys carry the index, for
        // example "sp.l2.req", so the four groups never collide. Each group binds "Level{i}:"
        // cells, which level rows and redirected risk rows look up.
        for (var i = 0; i < 4; i++)
        {
            var stress = LevelNames[i];
            var levelLabel = LevelLabel(i);
            b.Group($"Requirement at {levelLabel} ({StressName(i)} stress)",
                "The asset and liability risks added up, less the diversification credit after its haircut, plus the " +
                "ring-fenced funds and the value in force.");
            // Asset and liability risks are the model's totals, shown as inputs; the same
            // "Level{i}:AssetRisk" and "Level{i}:LiabilityRisk" cells are targets of RiskCell.
            var asset = b.Input($"sp.l{i}.asset", "Asset risks", r.AssetRisk[i], ExplanationFormat.Amount,
                "Credit, market and other asset risks (model output)", Regulation.SandP.CreditRisk,
                cells: [$"Level{i}:AssetRisk"]);
            var liability = b.Input($"sp.l{i}.liab", "Liability risks", r.LiabilityRisk[i], ExplanationFormat.Amount,
                "Non-life, natural catastrophe, life, pandemic and product-specific risks (model output)",
                Regulation.SandP.NonLifeRisk, cells: [$"Level{i}:LiabilityRisk"]);
            // Worked example: asset risks of 800 and liability risks of 400 give an undiversified
            // requirement of 1,200.
            var undiv = CanadaExplainerSupport.Derive(b, $"sp.l{i}.und", "Undiversified requirement",
                r.UndiversifiedRequirement[i], "{0}+{1}", [asset, liability],
                "Asset risks + liability risks", "Model output", ExplanationFormat.Amount, Regulation.SandP.Requirement,
                cells: [$"Level{i}:Undiversified", "UndiversifiedRequirement." + stress]);

            // The five credits are unbound inputs; their keys become the operands of the
            // before-haircut sum.
            List<string> divCells =
            [
                b.Input($"sp.l{i}.d.market", "Credit within market risk (Table 35)", r.MarketDiversification[i],
                    ExplanationFormat.Amount, "Equity, real estate and interest rate risk", Regulation.SandP.Diversification),
                b.Input($"sp.l{i}.d.nl1", "Credit within non-life premium and reserve risk (Table 32)",
                    r.NonLifeLevel1Diversification[i], ExplanationFormat.Amount, "By category",
                    Regulation.SandP.Diversification),
                b.Input($"sp.l{i}.d.nl2", "Credit between the non-life categories (Table 33)",
                    r.NonLifeLevel2Diversification[i], ExplanationFormat.Amount, "", Regulation.SandP.Diversification),
                b.Input($"sp.l{i}.d.life", "Credit within life technical risk (Table 34)",
                    r.LifeDiversification[i], ExplanationFormat.Amount, "", Regulation.SandP.Diversification),
                b.Input($"sp.l{i}.d.l3", "Credit between the risk categories (Table 36)",
                    r.Level3Diversification[i], ExplanationFormat.Amount,
                    "Life technical and pandemic at the implied correlation; no credit for financial lines or " +
                    "variable annuities against credit and market risk", Regulation.SandP.Diversification)
            ];
            var beforeHaircut = CanadaExplainerSupport.Derive(b, $"sp.l{i}.div0",
                "Diversification credit before the haircut", r.DiversificationBeforeHaircut[i],
                CanadaExplainerSupport.Plus(divCells.Count), divCells,
                "Σ the credits of Tables 32-36", "Tables 32-36", ExplanationFormat.Amount,
                Regulation.SandP.Diversification, cells: [$"Level{i}:BeforeHaircut"]);
            // The haircut rate comes from the factor row keyed "Diversification.Haircut." plus the
            // level key, when the package lists one.
            var haircutFactor = pkg.Factors.FirstOrDefault(f => f.FactorKey == "Diversification.Haircut." + SandPFactors.LevelKeys[i]);
            // Without that factor, the rate is implied from the model's own amounts: a haircut of
            // 300 on a credit of 1,000 gives 30%. A credit within 1e-12 of zero gives 0 instead of
            // dividing by it.
            var haircutRate = haircutFactor?.Applied
                ?? (Math.Abs(r.DiversificationBeforeHaircut[i]) > 1e-12
                    ? r.DiversificationHaircut[i] / r.DiversificationBeforeHaircut[i]
                    : 0);
            // The source text says which path gave the rate: the built-in schedule when no factor
            // exists, the override with its built-in value when overridden, and otherwise the
            // factor's citation.
            var haircutRateKey = b.Input($"sp.l{i}.rate", "Haircut", haircutRate, ExplanationFormat.Percent,
                haircutFactor == null ? "30% at 99.99%, 20% at 99.95%, 10% at 99.8%, none at 99.5%"
                : haircutFactor.Overridden ? "Factor override (" + haircutFactor.FactorKey + "); built-in " +
                    CanadaExplainerSupport.Percent(haircutFactor.BuiltIn)
                : haircutFactor.Citation + " (" + haircutFactor.FactorKey + ")", Regulation.SandP.Haircut);
            // Continuing the example, 1,000 × 30% = 300 is cut, leaving a credit of 700.
            var cut = CanadaExplainerSupport.Derive(b, $"sp.l{i}.cut", "Haircut on the credit",
                r.DiversificationHaircut[i], "{0}*{1}", [beforeHaircut, haircutRateKey],
                "Credit before the haircut × the haircut", "Model output", ExplanationFormat.Amount,
                Regulation.SandP.Haircut, cells: [$"Level{i}:Haircut"]);
            var diversification = CanadaExplainerSupport.Derive(b, $"sp.l{i}.div", "Diversification credit",
                r.Diversification[i], "{0}-{1}", [beforeHaircut, cut],
                "Credit before the haircut − the haircut", "Model output", ExplanationFormat.Amount,
                Regulation.SandP.Diversification, cells: [$"Level{i}:Diversification"]);
            // Ring-fenced funds and value in force are inputs added only after the credit, so
            // diversification never reduces them.
            var ringFenced = b.Input($"sp.l{i}.rf", "Ring-fenced participating funds", r.RingFencedFundRisk[i],
                ExplanationFormat.Amount, "S&P tab, RingFencedFunds items (added after diversification)",
                Regulation.SandP.ProductSpecific, cells: [$"Level{i}:RingFenced"]);
            var vif = b.Input($"sp.l{i}.vif", "Life value in force", r.ValueInForceRisk[i], ExplanationFormat.Amount,
                "Table 31 (added after diversification)", Regulation.SandP.ProductSpecific,
                cells: [$"Level{i}:ValueInForce"]);
            // Level 0 also binds the extreme display cell and level 3 the moderate one, so the
            // summary row's headline cells land on these steps.
            List<string> requirementCells = [$"Level{i}:Requirement", "TotalRequirement." + stress];
            if (i == 0)
            {
                requirementCells.Add("DisplayExtremeRequirement");
            }

            if (i == 3)
            {
                requirementCells.Add("DisplayModerateRequirement");
            }

            // Example continued: 1,200 − 700 + ring-fenced 20 + value in force 30 gives a
            // requirement of 550.
            var total = CanadaExplainerSupport.Derive(b, $"sp.l{i}.req", "Requirement at " + levelLabel,
                r.TotalRequirement[i], "{0}-{1}+{2}+{3}", [undiv, diversification, ringFenced, vif],
                "Undiversified − the diversification credit + ring-fenced funds + value in force",
                "Model output", ExplanationFormat.Amount, Regulation.SandP.Requirement,
                cells: requirementCells);
            // With a TAC of 1,100, the redundancy is 1,100 − 550 = 550; a negative result is a
            // deficiency.
            b.Calc($"sp.l{i}.surplus", "Redundancy (deficiency)", r.Surplus[i], "{0}-{1}", [tacKey, total],
                ExplanationFormat.Amount, "TAC − requirement", Regulation.SandP.CapitalRatio,
                cells: [$"Level{i}:Surplus", "Surplus." + stress]);
            List<string> ratioCells = [$"Level{i}:Ratio"];
            if (i == 0)
            {
                ratioCells.Add("ExtremeRatioDisplay");
            }

            if (i == 3)
            {
                ratioCells.Add("ModerateRatioDisplay");
            }

            // A ratio step is built only when the model supplied a non-null value at this index,
            // guarded against a list shorter than four. Otherwise a not-applicable step binds the
            // same cells, so ratio cells still resolve. Example: 1,100 ÷ 550 gives 2.0.
            if (i < r.Ratio.Count && r.Ratio[i] is { } ratio)
            {
                b.Calc($"sp.l{i}.ratio", "Capital ratio at " + levelLabel, ratio, "{0}/{1}", [tacKey, total],
                    ExplanationFormat.Ratio, "TAC ÷ requirement", Regulation.SandP.CapitalRatio,
                    cells: ratioCells);
            }
            else
            {
                b.NotApplicable($"sp.l{i}.ratio", "Capital ratio at " + levelLabel,
                    "No ratio: the requirement is not positive.", ExplanationFormat.Ratio,
                    Regulation.SandP.CapitalRatio, ratioCells);
            }

            // The requirement is the group's result; the level 3 requirement is kept for the page
            // headline.
            b.GroupResult(total);
            if (i == 3)
            {
                atModerate = total;
            }
        }

        // Capital and earnings (Table 8 of the Insurers Rating Methodology, on current figures).
        b.Group("Capital and earnings", "Table 8 of the Insurers Rating Methodology on current figures: the " +
                                        "highest level whose requirement TAC covers, else the shortfall at 99.5%.");
        // Rendered as Yes or No from the flag.
        b.Text("sp.breach", "Risk of breaching the regulatory minimum",
            r.RegulatoryBreachRisk ? "Yes" : "No", r.RegulatoryBreachRiskSource, Regulation.SandP.CapitalAndEarnings,
            cells: ["RegulatoryBreachRisk"]);
        b.Text("sp.category", "Capital and earnings (indicative)", r.CapitalCategoryName,
            r.CapitalCategorySource, Regulation.SandP.CapitalAndEarnings, cells: ["CapitalCategoryName", "CategoryDisplay"]);
        // Set by the level 3 pass of the loop above.
        if (atModerate != null)
        {
            b.Headline(atModerate);
        }

        // Runs after every other step, so only summary keys still unbound are marked not
        // applicable.
        Cover(b, typeof(SandPSummary));
        // Issues of any severity other than "Information" are listed, at most the first twelve in
        // package order.
        foreach (var issue in pkg.CoverageIssues.Where(x => x.Severity != "Information").Take(12))
        {
            b.Issue(IssueText(issue));
        }

        return b.Build();
    }

    #endregion

    #region Model output rows

    /// <summary>
    /// The cell of the summary page a row's mapped value sits in, when that cell is in the section; otherwise
    /// the single-cell fallback of the row's own section.
    /// </summary>
    private static (ExplanationSection section, string cell) RiskCell(SandPRiskResult row, string key, ExplanationContext ctx)
    {
        // The level is the key's last dot-separated part found in LevelNames: "Amounts.Severe"
        // gives 1. A suffix that is not a level gives -1 and skips the redirect.
        var level = Array.IndexOf(LevelNames, key.Split('.', StringSplitOptions.None).Last());
        // Only the listed category and risk pairs have a matching summary step. For example,
        // ("Total requirement", "Asset risks") at "Amounts.Moderate" becomes "Level3:AssetRisk",
        // while TAC maps to the single summary cell at every level.
        var cell = (row.Category, row.Risk) switch
        {
            ("Total requirement", "Diversified total requirement") => $"Level{level}:Requirement",
            ("Total requirement", "Asset risks") => $"Level{level}:AssetRisk",
            ("Total requirement", "Liability risks") => $"Level{level}:LiabilityRisk",
            ("Total requirement", "Undiversified requirement") => $"Level{level}:Undiversified",
            ("Total requirement", "Ring-fenced participating funds") => $"Level{level}:RingFenced",
            ("Total requirement", "Life value in force") => $"Level{level}:ValueInForce",
            ("Total requirement", "Total adjusted capital") => "TotalAdjustedCapital",
            ("Total requirement", "Redundancy (deficiency)") => $"Level{level}:Surplus",
            ("Diversification", "Diversification after the haircut") => $"Level{level}:Diversification",
            ("Diversification", "Diversification before the haircut") => $"Level{level}:BeforeHaircut",
            _ => null
        };
        // The redirect also needs the summary page to bind that cell, which it does not when the
        // model did not calculate. Otherwise the row's own page is used with the original key,
        // which that page binds as "Amounts." plus the level name.
        if (level >= 0 && cell != null)
        {
            var summary = SummarySection(ctx);
            if (summary != null && summary.FindByCell(cell) != null)
            {
                return (summary, cell);
            }
        }

        return (RiskSection(row, ctx), key);
    }

    /// <summary>
    /// The page of an S&amp;P model output row, one step per level.
    /// </summary>
    private static ExplanationSection RiskSection(SandPRiskResult row, ExplanationContext ctx)
    {
        // Cached per row under its Order, so Order is what tells two risk rows' pages apart.
        return ctx.GetOrAdd("SANDP|risk|" + row.Order, () =>
        {
            var b = NewBuilder(ctx);
            b.Summary($"S&P model output: {row.Risk} ({row.Category}).");
            b.Group(CanadaExplainerSupport.Clip(row.Category, 80), row.Note);

            // The arms are tried in order, so the "non-life" test must stay ahead of the "life"
            // test: a category such as "Non-life reserve" contains "life" too. A category matching
            // none of the tests gets the requirement reference.
            var reference = row.Category switch
            {
                "Credit risk" => Regulation.SandP.CreditRisk,
                _ when row.Category.Contains("non-life", StringComparison.OrdinalIgnoreCase) => Regulation.SandP.NonLifeRisk,
                _ when row.Category.Contains("life", StringComparison.OrdinalIgnoreCase) => Regulation.SandP.LifeRisk,
                _ when row.Category.Contains("catastrophe", StringComparison.OrdinalIgnoreCase) => Regulation.SandP.NaturalCatastrophe,
                "Market risk" => Regulation.SandP.EquityRisk,
                "Risk categories after diversification" or "Diversification" => Regulation.SandP.Diversification,
                "Total requirement" => Regulation.SandP.Requirement,
                _ => Regulation.SandP.Requirement
            };

            string atModerate = null;
            for (var i = 0; i < 4; i++)
            {
                // Each level is an input holding the model's amount, bound to "Amounts." plus the
                // level name. The row's note, when present, replaces the default source text.
                var key = b.Input($"sp.risk.{i}", CanadaExplainerSupport.Clip(row.Risk, 50) + " at " + LevelLabel(i), row.Amounts[i],
                    ExplanationFormat.Amount, string.IsNullOrWhiteSpace(row.Note) ? "Model output, " + row.Category : row.Note, reference,
                    cells: ["Amounts." + LevelNames[i]]);
                if (i == 3)
                {
                    atModerate = key;
                }
            }

            if (atModerate != null)
            {
                b.Headline(atModerate);
            }

            return b.Build();
        });
    }

    /// <summary>
    /// The page of a risk charge row.
    /// </summary>
    private static ExplanationSection ChargeSection(SandPChargeResult x, ExplanationContext ctx)
    {
        // Cached by Order. Cells are bound (true) because this page answers the grid's cell
        // lookups for the charge row.
        return ctx.GetOrAdd("SANDP|charge|" + x.Order, () =>
        {
            var b = NewBuilder(ctx);
            b.Summary(ChargeSummary(x));
            // ChargeSteps returns the key of the level 3 charge, which becomes the headline.
            b.Headline(ChargeSteps(b, "c", x, true));
            return b.Build();
        });
    }

    /// <summary>
    /// The page of an interest rate row: exposure, duration mismatch and the up and down yield stresses of its
    /// category; the onerous side gives the headline.
    /// </summary>
    private static ExplanationSection InterestSection(SandPInterestRateResult x, ExplanationContext ctx)
    {
        return ctx.GetOrAdd("SANDP|interest|" + x.Order, () =>
        {
            var b = NewBuilder(ctx);
            // Segment and Onerous are lower-cased to read inside the sentence.
            b.Summary($"Interest rate risk of {x.Segment.ToLowerInvariant()} exposure {x.Id} (chart 5): exposure × duration " +
                      $"mismatch × the yield stress of category {x.YieldCategory}; the {x.Onerous.ToLowerInvariant()} " +
                      "scenario is the onerous one.");
            // Cells are bound because this page answers the interest rate row's grid lookups; the
            // onerous moderate loss is the headline.
            b.Headline(InterestSteps(b, "ir", x, true));
            return b.Build();
        });
    }

    /// <summary>
    /// The page of an insurance risk row.
    /// </summary>
    private static ExplanationSection InsuranceSection(SandPInsuranceResult x, ExplanationContext ctx)
    {
        return ctx.GetOrAdd("SANDP|insurance|" + x.Order, () =>
        {
            var b = NewBuilder(ctx);
            // The summary quotes the moderate (99.5%) and extreme (99.99%) requirements.
            b.Summary($"S&P {x.Category.ToLowerInvariant()}: {x.Risk} of {x.Id} — " +
                      $"{CanadaExplainerSupport.Amount(x.Requirement.Moderate)} at 99.5% and {CanadaExplainerSupport.Amount(x.Requirement.Extreme)} at 99.99%.");
            b.Headline(InsuranceSteps(b, "in", x, true));
            return b.Build();
        });
    }

    private static string ChargeSummary(SandPChargeResult x)
    {
        // The component and the rating appear only when present; a blank rating leaves out the ",
        // rating input" clause entirely.
        return $"{x.Kind} {x.Id}{(string.IsNullOrWhiteSpace(x.Component) ? string.Empty : " (" + x.Component + ")")} in the S&P capital model: {x.Class}, {x.Risk.ToLowerInvariant()}" +
               $"{(string.IsNullOrWhiteSpace(x.Rating) ? string.Empty : ", rating input " + x.Rating)}; charge {CanadaExplainerSupport.Amount(x.Requirement.Moderate)} at 99.5% and " +
               $"{CanadaExplainerSupport.Amount(x.Requirement.Extreme)} at 99.99%.";
    }

    /// <summary>
    /// The regulation reference of a charge row, by its risk.
    /// </summary>
    private static RegulationReference ChargeReference(SandPChargeResult x)
    {
        // Matched on the exact risk text; any risk not listed cites the other-assets reference.
        return x.Risk switch
        {
            "Bonds" or "Reinsurance recoverables" or "Mortgages" or "Bank deposits" or "OTC derivatives" or
                "Other chargeable assets" or "Deposits with cedents" => Regulation.SandP.CreditRisk,
            "Equity" => Regulation.SandP.EquityRisk,
            "Real estate" => Regulation.SandP.RealEstateRisk,
            "Deducted from TAC" => Regulation.SandP.TotalAdjustedCapital,
            _ => Regulation.SandP.OtherAssets
        };
    }

    /// <summary>
    /// The classification and charge steps of a charge row under a key prefix; <paramref name="cells"/>
    /// binds the steps to the row's cells.
    /// </summary>
    private static string ChargeSteps(ExplanationBuilder b, string p, SandPChargeResult x, bool cells)
    {
        // Cells are bound only on a charge row's own page. Line item pages pass false and may hold
        // several rows, whose steps would otherwise bind the same cell keys more than once.
        IReadOnlyList<string> Cell(string key) => cells ? new[] { key } : null;

        var c = ChargeReference(x);
        // Every step key starts with the prefix p, so several rows can share one builder: p "a0"
        // gives "a0.class" and "a0.c3". Callers that sum per level rebuild the "{p}.c{i}" keys and
        // rely on this naming.
        b.Group(CanadaExplainerSupport.Clip(x.Kind + ": " + x.Name, 80), x.Basis);
        b.Text(p + ".class", "Asset class", x.Class, x.ClassSource, c);
        b.Text(p + ".risk", "Risk", x.Risk, "From the asset class", c);
        // Optional details get a step only when the row has them: a rating, a recovery category
        // above zero, a tenor band, a sector or a country.
        if (!string.IsNullOrWhiteSpace(x.Rating))
        {
            b.Text(p + ".rating", "Rating input", x.Rating, x.RatingSource, Regulation.SandP.RatingInputs);
        }

        if (x.RecoveryCategory > 0)
        {
            b.Input(p + ".recovery", "Recovery category", x.RecoveryCategory, ExplanationFormat.Count,
                "Table 37 (from the issuer type, the seniority and the name, else SP_RecoveryCategory)",
                Regulation.SandP.CreditRisk);
        }

        if (!string.IsNullOrWhiteSpace(x.TenorBand))
        {
            // The tenor is shown with two decimals in invariant culture when positive; otherwise
            // the tables are cited as the source.
            b.Text(p + ".tenor", "Tenor band", x.TenorBand,
                x.Tenor > 0 ? "Tenor " + x.Tenor.ToString("0.00", CanadaExplainerSupport.Inv) + " years" : "Tables 3-6",
                Regulation.SandP.CreditRisk);
        }

        if (!string.IsNullOrWhiteSpace(x.Sector))
        {
            b.Text(p + ".sector", "Sector", x.Sector, "SP_Sector, else from the issuer type",
                Regulation.SandP.RatingInputs);
        }

        if (!string.IsNullOrWhiteSpace(x.Country))
        {
            b.Text(p + ".country", "Country", x.Country, "SP_Country, else the issuer's country, else the domicile", c);
        }

        b.Text(p + ".basis", "Basis", x.Basis, "", c);
        // The source text depends on the row's kind; holdings and look-through lines fall to the
        // default.
        var value = b.Input(p + ".value", "Value", x.Value, ExplanationFormat.Amount,
            x.Kind switch
            {
                "Reinsurers' share" => "The reinsurers' share of the liability",
                "Derivative counterparty" => "Net value of the trades with the counterparty",
                "Financing trade" => "Shared valuation of the agreement",
                _ => "Shared valuation, in the reporting currency"
            }, c, cells: Cell("Value"));
        // The value is floored at zero: a value of −50 shows an exposure of 0.
        var exposure = CanadaExplainerSupport.Derive(b, p + ".exposure", "Exposure", x.Exposure, "MAX(0,{0})", [value],
            "The value, never below zero", x.ExposureSource, ExplanationFormat.Amount, c, cells: Cell("Exposure"));
        // Starts at the exposure, but the loop replaces it with the level 3 charge.
        string last = exposure;
        for (var i = 0; i < 4; i++)
        {
            var factor = b.Input($"{p}.f{i}", "Charge factor at " + LevelLabel(i), x.Factors[i], ExplanationFormat.Factor,
                x.Basis, c, cells: Cell("Factors." + LevelNames[i]));
            // Example: an exposure of 1,000 and a factor of 0.05 give a charge of 50. The
            // displayed value is the model's own amount.
            var cell = CanadaExplainerSupport.Derive(b, $"{p}.c{i}", "Charge at " + LevelLabel(i), x.Requirement[i], "{0}*{1}",
                [exposure, factor], "Exposure × the charge factor", "Model output", ExplanationFormat.Amount, c,
                cells: Cell("Requirement." + LevelNames[i]));
            if (i == 3)
            {
                last = cell;
            }
        }

        if (!string.IsNullOrWhiteSpace(x.Note))
        {
            b.Text(p + ".note", "Note", CanadaExplainerSupport.Clip(x.Note, 400), "", c);
        }

        // The moderate charge is both the group's result and the return value.
        b.GroupResult(last);
        return last;
    }

    /// <summary>
    /// The exposure, mismatch and per-level yield stress and loss steps of an interest rate row under a key
    /// prefix; the onerous side's loss at the last level is the result.
    /// </summary>
    private static string InterestSteps(ExplanationBuilder b, string p, SandPInterestRateResult x, bool cells)
    {
        // Binds cells only on the row's own page, as in ChargeSteps.
        IReadOnlyList<string> Cell(string key) => cells ? new[] { key } : null;

        b.Group(CanadaExplainerSupport.Clip("Interest rate risk — " + x.Segment + ": " + x.Name, 80),
            "Exposure × duration mismatch × the yield stress of Table 16, up and down (chart 5).");
        b.Text(p + ".segment", "Segment", x.Segment,
            "Life and non-life liability blocks, and the capital segment (chart 5)", Regulation.SandP.InterestRateRisk);
        // The country serves as the currency's source text.
        b.Text(p + ".ccy", "Currency", x.Currency, x.Country, Regulation.SandP.InterestRateRisk);
        b.Input(p + ".cat", "Yield stress category", x.YieldCategory, ExplanationFormat.Count, x.YieldCategorySource,
            Regulation.SandP.InterestRateRisk);
        var exposure = b.Input(p + ".exposure", "Exposure", x.Exposure, ExplanationFormat.Amount, x.ExposureSource,
            Regulation.SandP.InterestRateRisk, cells: Cell("Exposure"));
        var mismatch = b.Input(p + ".mismatch", "Duration mismatch", x.Mismatch, ExplanationFormat.Years,
            x.MismatchSource, Regulation.SandP.InterestRateRisk, cells: Cell("Mismatch"));
        // Hold the level 3 losses, the only ones that can become the result.
        string onerousUp = null, onerousDown = null;
        for (var i = 0; i < 4; i++)
        {
            var k = LevelNames[i];
            var up = b.Input($"{p}.su{i}", "Up yield stress at " + LevelLabel(i), x.StressUp[i], ExplanationFormat.Percent,
                $"Table 16, category {x.YieldCategory}", Regulation.SandP.InterestRateRisk,
                cells: Cell("StressUp." + k));
            var down = b.Input($"{p}.sd{i}", "Down yield stress at " + LevelLabel(i), x.StressDown[i], ExplanationFormat.Percent,
                $"Table 16, category {x.YieldCategory}", Regulation.SandP.InterestRateRisk,
                cells: Cell("StressDown." + k));
            // Example: an exposure of 1,000, a mismatch of 2.5 years and a 1% up stress give an up
            // loss of 25.
            var lossUp = CanadaExplainerSupport.Derive(b, $"{p}.lu{i}", "Up loss at " + LevelLabel(i), x.LossUp[i], "{0}*{1}*{2}",
                [exposure, mismatch, up], "Exposure × mismatch × up stress", "Model output (chart 5)", ExplanationFormat.Amount,
                Regulation.SandP.InterestRateRisk, cells: Cell("LossUp." + k));
            var lossDown = CanadaExplainerSupport.Derive(b, $"{p}.ld{i}", "Down loss at " + LevelLabel(i), x.LossDown[i],
                "{0}*{1}*{2}", [exposure, mismatch, down], "Exposure × mismatch × down stress", "Model output (chart 5)",
                ExplanationFormat.Amount, Regulation.SandP.InterestRateRisk, cells: Cell("LossDown." + k));
            if (i == 3)
            {
                (onerousUp, onerousDown) = (lossUp, lossDown);
            }
        }

        b.Text(p + ".onerous", "Onerous scenario", x.Onerous, "The yield scenario that hurts the segment (step 2 of chart 5)",
            Regulation.SandP.InterestRateRisk);
        if (!string.IsNullOrWhiteSpace(x.Note))
        {
            b.Text(p + ".note", "Note", CanadaExplainerSupport.Clip(x.Note, 400), "", Regulation.SandP.InterestRateRisk);
        }

        // An onerous text starting with "Down", ignoring case, picks the down loss; anything else
        // picks the up loss.
        var onerous = x.Onerous.StartsWith("Down", StringComparison.OrdinalIgnoreCase) ? onerousDown : onerousUp;
        b.GroupResult(onerous);
        return onerous;
    }

    private static RegulationReference InsuranceReference(SandPInsuranceResult x)
    {
        // Exact risk texts pick the reference; unmatched risks fall to life risk.
        return x.Risk switch
        {
            "Non-life premium risk" or "Non-life reserve risk" or "Mortgage insurance" => Regulation.SandP.NonLifeRisk,
            "Natural catastrophe risk" or "Natural catastrophe losses" or "Reinsurance recoveries (contingent credit risk)" =>
                Regulation.SandP.NaturalCatastrophe,
            "Pandemic risk" or "Pandemic losses" or "Pandemic reinsurance recoveries (contingent credit risk)" =>
                Regulation.SandP.Pandemic,
            "Variable annuities" or "Long-term health with aging reserves" or "Ring-fenced participating funds" or
                "Life value in force" => Regulation.SandP.ProductSpecific,
            _ => Regulation.SandP.LifeRisk
        };
    }

    /// <summary>
    /// The exposure and per-level charge steps of an insurance risk row under a key prefix.
    /// </summary>
    private static string InsuranceSteps(ExplanationBuilder b, string p, SandPInsuranceResult x, bool cells)
    {
        IReadOnlyList<string> Cell(string key) => cells ? new[] { key } : null;

        var c = InsuranceReference(x);
        b.Group(CanadaExplainerSupport.Clip(x.Risk + ": " + x.Name, 80), x.Basis);
        b.Text(p + ".category", "Category", x.Category, "", c);
        b.Text(p + ".basis", "Basis", x.Basis, "", c);
        // Unlike charge rows, the exposure is taken as given, with no floor at zero.
        var exposure = b.Input(p + ".exposure", "Exposure", x.Exposure, ExplanationFormat.Amount, x.ExposureSource, c,
            cells: Cell("Exposure"));
        string last = exposure;
        for (var i = 0; i < 4; i++)
        {
            var factor = b.Input($"{p}.f{i}", "Charge factor at " + LevelLabel(i), x.Factors[i], ExplanationFormat.Factor,
                x.Basis, c, cells: Cell("Factors." + LevelNames[i]));
            // Charge = exposure × factor per level, keyed "{p}.c{i}" as charge rows are, so
            // callers can sum both kinds alike.
            var cell = CanadaExplainerSupport.Derive(b, $"{p}.c{i}", "Charge at " + LevelLabel(i), x.Requirement[i], "{0}*{1}",
                [exposure, factor], "Exposure × the charge factor", "Model output", ExplanationFormat.Amount, c,
                cells: Cell("Requirement." + LevelNames[i]));
            if (i == 3)
            {
                last = cell;
            }
        }

        if (!string.IsNullOrWhiteSpace(x.Note))
        {
            b.Text(p + ".note", "Note", CanadaExplainerSupport.Clip(x.Note, 400), "", c);
        }

        b.GroupResult(last);
        return last;
    }

    #endregion

    #region Rows

    /// <summary>
    /// Page for an asset: its own charge line, or for a fund the charges of its look-through lines, each
    /// expanded the same way and added up per level.
    /// </summary>
    private static ExplanationSection AssetSection(string id, ExplanationContext ctx)
    {
        // Direct holdings and look-through lines share the asset's id, so a fund yields several
        // lines and a single holding yields one.
        var lines = Package(ctx).Charges
            .Where(x => x.Kind is "Holding" or "Look-through line" && Same(x.Id, id))
            .OrderBy(x => x.Order)
            .ToList();
        if (lines.Count == 0)
        {
            return Missing("asset", id, ctx);
        }

        var b = NewBuilder(ctx);
        // A single matching line is explained as it is, under prefix "a", with no totals group.
        if (lines.Count == 1)
        {
            b.Summary($"Asset {id} in the S&P capital model: {lines[0].Class}, {lines[0].Risk.ToLowerInvariant()}" +
                      $"{(string.IsNullOrWhiteSpace(lines[0].Rating) ? string.Empty : ", rating input " + lines[0].Rating)}; charge {CanadaExplainerSupport.Amount(lines[0].Requirement.Moderate)} at 99.5% and " +
                      $"{CanadaExplainerSupport.Amount(lines[0].Requirement.Extreme)} at 99.99%.");
            b.Headline(ChargeSteps(b, "a", lines[0], false));
            return b.Build();
        }

        // For a fund, the summary quotes the sums over all lines at the moderate and extreme
        // levels.
        b.Summary($"Fund {id} in the S&P capital model, charged through its look-through ({lines.Count:N0} lines): " +
                  $"{CanadaExplainerSupport.Amount(lines.Sum(x => x.Requirement.Moderate))} at 99.5% and {CanadaExplainerSupport.Amount(lines.Sum(x => x.Requirement.Extreme))} at 99.99%.");
        var perLevel = new List<string>[4];
        for (var i = 0; i < 4; i++)
        {
            perLevel[i] = [];
        }

        // Each line's steps go under "a{j}", and its charge keys "a{j}.c0" to "a{j}.c3" are
        // collected per level; the second line's moderate charge, for example, is "a1.c3".
        for (var j = 0; j < lines.Count; j++)
        {
            ChargeSteps(b, $"a{j}", lines[j], false);
            for (var i = 0; i < 4; i++)
            {
                perLevel[i].Add($"a{j}.c{i}");
            }
        }

        b.Group("The fund", "The charges of its look-through lines added up.");
        string last = null;
        for (var i = 0; i < 4; i++)
        {
            // The fund's charge at each level is the sum of its lines' model amounts, shown over
            // the collected step keys; lines charged 30 and 20 at a level give 50.
            var key = b.Sum($"a.total{i}", "Charge of the fund at " + LevelLabel(i), lines.Sum(x => x.Requirement[i]),
                perLevel[i], ExplanationFormat.Amount, null, Regulation.SandP.CreditRisk);
            if (i == 3)
            {
                last = key;
            }
        }

        b.GroupResult(last);
        b.Headline(last);
        return b.Build();
    }

    /// <summary>
    /// Page for a liability: its insurance risks (exposure and per-level charges), the reinsurers' share of
    /// that liability where the model holds one, then its interest rate exposure, which is combined over the
    /// segment.
    /// </summary>
    private static ExplanationSection LiabilitySection(string id, ExplanationContext ctx)
    {
        var pkg = Package(ctx);
        var insurance = pkg.InsuranceRisks.Where(x => Same(x.Id, id)).OrderBy(x => x.Order).ToList();
        var shares = pkg.Charges.Where(x => x.Kind == "Reinsurers' share" && Same(x.Id, id)).OrderBy(x => x.Order).ToList();
        var rates = pkg.InterestRate.Where(x => Same(x.Id, id)).OrderBy(x => x.Order).ToList();
        // A liability may have insurance risks, reinsurers' share charges and interest rate rows
        // in any mix. With none at all, it gets the no-charge page.
        if (insurance.Count + shares.Count + rates.Count == 0)
        {
            return Missing("liability", id, ctx);
        }

        var b = NewBuilder(ctx);
        // These totals cover insurance and reinsurers' share only; interest rate losses are left
        // out because they are combined over the segment.
        var charge = insurance.Sum(x => x.Requirement.Moderate) + shares.Sum(x => x.Requirement.Moderate);
        var extreme = insurance.Sum(x => x.Requirement.Extreme) + shares.Sum(x => x.Requirement.Extreme);
        // Distinct names a repeated risk once: two rows of the same risk give one name.
        var risks = string.Join(", ", insurance.Select(x => x.Risk.ToLowerInvariant())
            .Concat(shares.Select(_ => "the reinsurers' share")).Distinct());
        b.Summary(insurance.Count + shares.Count == 0
            ? "Liability " + id + " in the S&P capital model: interest rate risk only, combined over the segment (chart 5)."
            : $"Liability {id} in the S&P capital model: {risks}; charges {CanadaExplainerSupport.Amount(charge)} at 99.5% and {CanadaExplainerSupport.Amount(extreme)} at 99.99% before " +
              "diversification." + (rates.Count > 0 ? " Its interest rate exposure is combined over the segment (chart 5)." : string.Empty));

        var perLevel = new List<string>[4];
        for (var i = 0; i < 4; i++)
        {
            perLevel[i] = [];
        }

        // Insurance rows go under "l{k}" and reinsurers' share rows under "r{k}", and the level-i
        // charge keys of both are gathered for the totals.
        for (var k = 0; k < insurance.Count; k++)
        {
            InsuranceSteps(b, $"l{k}", insurance[k], false);
            for (var i = 0; i < 4; i++)
            {
                perLevel[i].Add($"l{k}.c{i}");
            }
        }

        for (var k = 0; k < shares.Count; k++)
        {
            ChargeSteps(b, $"r{k}", shares[k], false);
            for (var i = 0; i < 4; i++)
            {
                perLevel[i].Add($"r{k}.c{i}");
            }
        }

        string first = null;
        // Interest rate rows are shown under "ir{k}" but never summed; only the first row's
        // onerous loss is kept.
        for (var k = 0; k < rates.Count; k++)
        {
            var result = InterestSteps(b, $"ir{k}", rates[k], false);
            first ??= result;
        }

        // With interest rate rows only, the first row's onerous moderate loss is the headline, and
        // no totals group is added.
        if (insurance.Count + shares.Count == 0)
        {
            b.Headline(first);

            return b.Build();
        }

        b.Group("Charges of the liability", "Before diversification; the interest rate losses are combined over " +
                                            "the segment (chart 5) and are not added here.");
        string last = null;
        for (var i = 0; i < 4; i++)
        {
            // Example: an insurance charge of 40 and a reinsurers' share charge of 10 at one level
            // give 50.
            var key = b.Sum($"l.total{i}", "Charges at " + LevelLabel(i),
                insurance.Sum(x => x.Requirement[i]) + shares.Sum(x => x.Requirement[i]), perLevel[i],
                ExplanationFormat.Amount, null, Regulation.SandP.Requirement);
            if (i == 3)
            {
                last = key;
            }
        }

        b.GroupResult(last);
        b.Headline(last);

        return b.Build();
    }

    /// <summary>
    /// Page for an other liability: it carries no S&amp;P charge, as total adjusted capital starts from the
    /// net assets.
    /// </summary>
    private static ExplanationSection OtherLiabilitySection(string id, ExplanationContext ctx)
    {
        // The reason is always passed, so the text does not depend on the calculation state; an
        // uncalculated run returns earlier in Explain.
        return Missing("other liability", id, ctx,
            "Other liabilities carry no S&P charge: total adjusted capital starts from the net assets, which they reduce.");
    }

    /// <summary>
    /// Page for a derivative: one charge per counterparty it is netted with; exchange-traded and cleared
    /// trades carry none.
    /// </summary>
    private static ExplanationSection DerivativeSection(string id, ExplanationContext ctx)
    {
        // A counterparty row matches when the id is one of its netted trade ids or equals the
        // row's own id, both compared through Same.
        var derivatives = Package(ctx).Charges
            .Where(x => x.Kind == "Derivative counterparty" && (x.TradeIds.Any(t => Same(t, id)) || Same(x.Id, id)))
            .OrderBy(x => x.Order).ToList();
        if (derivatives.Count == 0)
        {
            return Missing("derivative", id, ctx,
                "The S&P capital model has no charge for this derivative: it is exchange-traded or centrally cleared, " +
                "or has no counterparty exposure.");
        }

        var b = NewBuilder(ctx);
        // Rows whose component starts with "Protection sold" are described as charged on the
        // notional; the others as the charge on the counterparty's net exposure.
        b.Summary("Derivative " + id + " in the S&P capital model: " + string.Join("; ", derivatives.Select(x =>
            x.Component.StartsWith("Protection sold", StringComparison.Ordinal)
                ? x.Component + ", charged on its notional (" + CanadaExplainerSupport.Amount(x.Requirement.Moderate) + " at 99.5%)"
                : $"counterparty {x.Id} ({x.Component}), the charge of the net exposure {CanadaExplainerSupport.Amount(x.Requirement.Moderate)} at 99.5%")) + ".");
        string first = null;
        // Each matching row is expanded under "d{i}". The first row's moderate charge is the
        // headline, and no total is formed across counterparties.
        for (var i = 0; i < derivatives.Count; i++)
        {
            var result = ChargeSteps(b, $"d{i}", derivatives[i], false);
            first ??= result;
        }

        b.Headline(first);
        return b.Build();
    }

    /// <summary>
    /// Page for a financing transaction: exempt, with its valuation shown.
    /// </summary>
    private static ExplanationSection FinancingSection(string id, ExplanationContext ctx)
    {
        // Only the first matching financing row is explained.
        var financing = Package(ctx).Charges.FirstOrDefault(x => x.Kind == "Financing trade" && Same(x.Id, id));
        if (financing == null)
        {
            return Missing("financing transaction", id, ctx);
        }

        var b = NewBuilder(ctx);
        b.Summary("Financing transaction " + id + " in the S&P capital model: exempt, as the criteria treat repurchase " +
                  "and securities lending agreements where the collateral margin is sufficient.");
        // The charge steps still run, so the valuation and the per-level charges are shown on the
        // exempt page.
        b.Headline(ChargeSteps(b, "s", financing, false));
        return b.Build();
    }

    #endregion
}
