/*
 * Produces explanations for one regime, either for a whole line item or for a single cell of a
 * displayed row. Item explanations pair an input from the context's run with its computed result
 * by trimmed id, then build a section and pass it through EnsureCells. Cell explanations first
 * check the row type and key against CellLookup, then map the row to a section and a cell name,
 * and finally look up that cell's step. Detail rows depend on shared state in the context: their
 * parent investigation must be explained first so that its rows are registered. Sections are built
 * once and cached through context.GetOrAdd.
 */
using System.Linq;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class AlvirioExplainer : IItemExplainer, ICellExplainer
{
    /// <inheritdoc />
    public string RegimeKey => RegimeCode;

    /// <inheritdoc />
    public ExplanationSection? Explain(LineItemKind kind, string? id, ExplanationContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // When Solvency II is off, every kind yields null instead of a section.
        if (!context.SolvencyIiOn)
        {
            return null;
        }

        // A null id becomes empty and padding is trimmed, so " A1 " and "A1" resolve to the same
        // item.
        var key = (id ?? string.Empty).Trim();
        switch (kind)
        {
            case LineItemKind.Asset:
            {
                var input = context.Run.Assets.FirstOrDefault(x => Same(x.Id, key));
                var result = FindAsset(context, key);
                if (input is not null && result is not null)
                {
                    return EnsureCells(AssetSection(input, result, context), AssetKeys, "alvirio.other.");
                }

                // Assets alone have a fallback: if either the input or the result is missing, a
                // look-through-only section is tried before reporting the item as missing.
                var lookThrough = LookThroughOnlySection(key, input, context);
                return lookThrough ?? Missing(context, "asset", key);
            }

            case LineItemKind.Liability:
            {
                var input = context.Run.Liabilities.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.Liabilities.FirstOrDefault(x => Same(x.Id, key));
                // Both the input and the result must exist; a result without its input, or the
                // reverse, is reported as missing.
                if (input is null || result is null)
                {
                    return Missing(context, "liability", key);
                }

                return EnsureCells(LiabilitySection(input, result, context), LiabilityKeys, "alvirio.other.");
            }

            case LineItemKind.Derivative:
            {
                var input = context.Run.Derivatives.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.Derivatives.FirstOrDefault(x => Same(x.Id, key));
                if (input is null || result is null)
                {
                    return Missing(context, "derivative", key);
                }

                return EnsureCells(DerivativeSection(input, result, context), DerivativeKeys, "alvirio.other.");
            }

            case LineItemKind.Sft:
            {
                var input = context.Run.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, key));
                var result = context.Results.SecuritiesFinancingTransactions.FirstOrDefault(x => Same(x.Id, key));
                if (input is null || result is null)
                {
                    return Missing(context, "securities financing transaction", key);
                }

                return EnsureCells(SftSection(input, result, context), SftKeys, "alvirio.other.");
            }

            case LineItemKind.OtherLiability:
                // Other liabilities are not paired with an input and a result here; the trimmed
                // key goes straight to the section builder.
                return OtherLiabilitySection(key, context);

            default:
                return null;
        }
    }

    /// <inheritdoc />
    public CellExplanation? Explain(object row, string key, ExplanationContext context)
    {
        // Unlike the item overload, this one returns null for null arguments instead of throwing.
        if (row is null || string.IsNullOrWhiteSpace(key) || context is null)
        {
            return null;
        }

        // The lookup uses the row's exact runtime type, so a subclass that is not listed gets null
        // even when its base type is.
        if (!CellLookup.TryGetValue(row.GetType(), out var allowed) || !allowed.Contains(key.Trim()))
        {
            return null;
        }

        if (!context.SolvencyIiOn)
        {
            return null;
        }

        // Detail rows bypass the mapping below and are explained inside their parent
        // investigation. The result is null until that parent has been registered.
        if (row is ScrDetailRow detailRow)
        {
            var parent = DrilldownParent(detailRow, context);
            return parent is null ? null : ExplainDrilldownRow(parent, detailRow, key, context);
        }

        if (row is ScrInvestigation investigation)
        {
            // This side effect must run before any of the rows' own cells are explained. Without
            // it, DrilldownParent finds nothing for them.
            RegisterDrilldown(investigation, context);
        }

        // An input row maps to its item section only when a matching result exists; otherwise it
        // falls through to null. Summary and AssetMetrics keys get their prefix added once, for
        // example "TotalScr" becomes "Summary.TotalScr". Bridge keys that start with "Impact"
        // select "BridgeImpact:" plus the label. Module rows with an unknown key get an empty
        // cell.
        var (section, cell) = row switch
        {
            AssetInput x when FindAsset(context, x.Id) is not null =>
                (ExplanationRegistry.ExplainItemSection("ALVIRIO", LineItemKind.Asset, x.Id, context), key.Trim()),
            LiabilityInput x when context.Results.Liabilities.Any(item => Same(item.Id, x.Id)) =>
                (ExplanationRegistry.ExplainItemSection("ALVIRIO", LineItemKind.Liability, x.Id, context), key.Trim()),
            DerivativeInput x when context.Results.Derivatives.Any(item => Same(item.Id, x.Id)) =>
                (ExplanationRegistry.ExplainItemSection("ALVIRIO", LineItemKind.Derivative, x.Id, context), key.Trim()),
            SecuritiesFinancingTransactionInput x when context.Results.SecuritiesFinancingTransactions.Any(item => Same(item.Id, x.Id)) =>
                (ExplanationRegistry.ExplainItemSection("ALVIRIO", LineItemKind.Sft, x.Id, context), key.Trim()),
            FundInput x => (FundDefinitionSection(x, context), key.Trim()),
            FundConstituentScrRow x => (ConstituentSection(x, context), key.Trim()),
            CalculationSummary => (PortfolioSection(context), key.Trim().StartsWith("Summary.", StringComparison.OrdinalIgnoreCase) ? key.Trim() : "Summary." + key.Trim()),
            AssetPortfolioMetrics x => (AssetMetricsSection(x, context), key.Trim().StartsWith("AssetMetrics.", StringComparison.OrdinalIgnoreCase) ? key.Trim() : "AssetMetrics." + key.Trim()),
            DashboardMetric x => (PortfolioSection(context), "Metric:" + (x.Label ?? string.Empty).Trim()),
            OwnFundsBridgeRow x => (PortfolioSection(context), (key.Trim().StartsWith("Impact", StringComparison.OrdinalIgnoreCase) ? "BridgeImpact:" : "BridgeRunning:") + (x.Label ?? string.Empty).Trim()),
            ScrComponentResult x => (PortfolioSection(context), ModuleCell(x.Key) ?? string.Empty),
            ScrInvestigation x => (PortfolioSection(context), ModuleCell(x.Key) ?? string.Empty),
            RiskMarginInvestigation => (PortfolioSection(context), "RiskMargin." + key.Trim()),
            OperationalRiskInvestigation => (PortfolioSection(context), "OperationalRisk." + key.Trim()),
            _ => ((ExplanationSection?)null, string.Empty)
        };

        if (section is null)
        {
            return null;
        }

        // A section can exist yet lack the requested cell, which also gives null.
        var step = section.FindByCell(cell);
        return step is null ? null : new CellExplanation(step, section);
    }

    /// <summary>Explains a cell of a drilldown row within its parent investigation.</summary>
    public static CellExplanation? ExplainDrilldownRow(
        ScrInvestigation parent,
        ScrDetailRow row,
        string key,
        ExplanationContext context)
    {
        System.ArgumentNullException.ThrowIfNull(parent);
        System.ArgumentNullException.ThrowIfNull(row);
        System.ArgumentNullException.ThrowIfNull(context);
        if (!context.SolvencyIiOn || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Detail keys are matched case-insensitively after trimming.
        if (!DetailRowKeys.Contains(key.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            return null;
        }

        var rowIndex = -1;
        // The row is located by reference, so an equal but separate copy is not found and falls
        // back to an uncached section.
        for (var i = 0; i < parent.Rows.Count; i++)
        {
            if (ReferenceEquals(parent.Rows[i], row))
            {
                rowIndex = i;
                break;
            }
        }

        // The cache key includes the normalised parent key, the row index and the row count, so a
        // parent with a different number of rows does not reuse entries. Example: row 2 of 5 under
        // "Interest_SCR" gives "{RegimeCode}|drill|interestscr|2|5".
        var section = rowIndex < 0
            ? DetailRowSection(parent, row, context)
            : context.GetOrAdd(
                $"{RegimeCode}|drill|{Normalize(parent.Key)}|{rowIndex}|{parent.Rows.Count}",
                () => DetailRowSection(parent, row, context));
        var step = section?.FindByCell(key.Trim());
        return step is null || section is null ? null : new CellExplanation(step, section);
    }

    private static string? ModuleCell(string key)
    {
        // Aliases are compared after normalisation. For example, "FX" becomes "fx", which maps to
        // "Summary.FxScr", and "Non-Life UW" becomes "nonlifeuw". Unrecognised keys return null.
        return Normalize(key) switch
        {
            "interest" or "interestscr" => "Summary.InterestScr",
            "spread" or "spreadscr" => "Summary.SpreadScr",
            "equity" or "equityscr" => "Summary.EquityScr",
            "property" or "propertyscr" => "Summary.PropertyScr",
            "currency" or "fx" or "fxscr" => "Summary.FxScr",
            "concentration" or "concentrationscr" => "Summary.ConcentrationScr",
            "market" or "marketscr" => "Summary.MarketScr",
            "counterparty" or "default" => "Summary.CounterpartyScr",
            "lifeuw" or "life" => "Summary.LifeUwScr",
            "healthuw" or "health" => "Summary.HealthUwScr",
            "nonlifeuw" or "nonlife" => "Summary.NonLifeUwScr",
            "basic" or "bscr" => "Summary.BasicScr",
            "operational" or "op" => "Summary.OperationalRisk",
            "totalscr" or "total" or "scr" => "Summary.TotalScr",
            "rm" or "riskmargin" => "Summary.RiskMargin",
            _ => null
        };
    }

    /// <summary>
    /// Null becomes empty; hyphens, underscores and spaces are removed anywhere in the key before
    /// it is lower-cased.
    /// </summary>
    private static string Normalize(string key) => (key ?? string.Empty)
        .Replace("-", string.Empty, StringComparison.Ordinal)
        .Replace("_", string.Empty, StringComparison.Ordinal)
        .Replace(" ", string.Empty, StringComparison.Ordinal)
        .Trim()
        .ToLowerInvariant();

    private static void RegisterDrilldown(ScrInvestigation investigation, ExplanationContext context)
    {
        // DrilldownParent reads the same registry under the same fixed key, so the two methods
        // must keep that key in step.
        var rows = context.GetOrAdd("ALVIRIO|drillrows", () => new DrilldownRegistry());
        if (rows is null)
        {
            return;
        }

        foreach (var row in investigation.Rows)
        {
            // A row that is seen again with another investigation is re-pointed to the most recent
            // one.
            rows.Parents.AddOrUpdate(row, investigation);
        }
    }

    private static ScrInvestigation? DrilldownParent(ScrDetailRow row, ExplanationContext context)
    {
        // When nothing has been registered yet, this creates an empty registry, so the lookup
        // simply misses and the result is null.
        var rows = context.GetOrAdd("ALVIRIO|drillrows", () => new DrilldownRegistry());
        return rows is not null && rows.Parents.TryGetValue(row, out var parent)
            ? parent
            : null;
    }

    private static AssetResult? FindAsset(ExplanationContext context, string? id) =>
        context.Results.Assets.FirstOrDefault(x => Same(x.Id, id));

    private static ExplanationSection? FundDefinitionSection(FundInput fund, ExplanationContext context)
    {
        // Holdings are the fund assets, excluding look-through-only ones, whose FundId matches
        // this fund.
        var holdings = context.Run.Assets
            .Where(x => x.IsFund && !x.LookThroughOnly && Same(x.FundId, fund.FundId))
            .Select(x => (Input: x, Result: FindAsset(context, x.Id)))
            .ToList();
        // The fund is explained only when it has at least one holding and every holding has a
        // result; one missing result gives null.
        if (holdings.Count == 0 || holdings.Any(x => x.Result is null))
        {
            return null;
        }

        // The cache key uses the trimmed, upper-cased fund id, so "f1 " and "F1" share one built
        // section.
        return context.GetOrAdd("ALVIRIO|fund|" + fund.FundId.Trim().ToUpperInvariant(), () =>
            BuildFundDefinition(fund, holdings, context));
    }
}
