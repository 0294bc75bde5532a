/*
 * Builds the drill-down breakdowns behind several SCR figures from a run's inputs and its already
 * calculated package. The module amounts arrive from the caller or from the package summary and
 * are displayed rather than recomputed, so the rows explain a total without having to add up to
 * it. The equity breakdown lists per-asset charges, then offsets for linked liabilities, then
 * signed derivative revaluations. The price-stress breakdown applies one scalar shock to selected
 * assets and derivatives. Other helpers cover modules imported as a single parameter and
 * correlation-based aggregation steps.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    private static ScrInvestigation EquityInvestigation(RunModel run, CalculationPackage package)
    {
        var investigation = new ScrInvestigation { Key = "Equity", Title = "Equity SCR", Amount = package.Summary.EquityScr, Formula = $"sqrt(Type1^2 + Type2^2 + 2 × correlation × Type1 × Type2); type 1 leg: type 1 (39% + symmetric adjustment), listed strategic participations and long-term equity (22%); type 2 leg: type 2 (49% + symmetric adjustment), qualifying infrastructure (30% + 77% of it), infrastructure corporates (36% + 92% of it), other strategic participations and long-term equity (22%) (Art 168(4))", Note = $"Symmetric adjustment {AlvirioEquityRisk.SymmetricAdjustment(run):P2} (Art 172). Reduced shocks (strategic participations, qualifying infrastructure, long-term equity) are never inferred: they apply only to the class chosen in the Assets column ALVIRIO_EquityType or an explicit Long-Term Equity assertion with portfolio identifier and evidence." };
        // Grouping first keeps duplicate ids, compared ignoring case, from making ToDictionary
        // throw; the first input asset with each id wins.
        var sourceAssets = run.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Assets with no equity charge still appear if they have long-term-equity-eligible
        // exposure.
        foreach (var asset in package.Assets.Where(x => x.EquityScr > 0 || x.LongTermEquityEligibleExposure > 0))
        {
            // Funds and package assets with no matching input get no classification. Their
            // category falls back to the asset class, and their stress is 0 unless long-term
            // equity applies.
            AlvirioEquityClassification? classification = sourceAssets.TryGetValue(asset.Id, out var source) && !source.IsFund
                ? AlvirioEquityRisk.Classify(run, source)
                : null;
            investigation.Rows.Add(new ScrDetailRow
            {
                Item = asset.Name,
                Category = classification is null ? asset.AssetClass : $"{asset.AssetClass} — {classification.EquityType}",
                Exposure = asset.EquityType1Exposure + asset.EquityType2Exposure,
                Stress = asset.LongTermEquityEligibleExposure > 0 ? AlvirioEquityRisk.LongTermStress(run) : classification?.Stress ?? 0,
                Capital = asset.EquityScr,
                Rule = asset.EquityRiskRule,
                Note = $"Type 1 charge {asset.EquityType1Scr:N2}; Type 2 charge {asset.EquityType2Scr:N2}; LTE exposure {asset.LongTermEquityEligibleExposure:N2}; LTE included charge {asset.LongTermEquityScr:N2}."
            });
        }
        // Linked liabilities dampen the assets they are linked with. The
        // offset is a negative Equity-stress component shown as its own row.
        var linked = AlvirioLinkedLiabilities.Profile(run, package);
        // Offset rows appear only when the linked-liability profile is active.
        if (linked.Active)
        {
            // These totals cover every package asset and are the base for both offset methods
            // below.
            double type1Available = package.Assets.Sum(x => x.EquityType1Scr);
            double type2Available = package.Assets.Sum(x => x.EquityType2Scr);
            foreach (var liability in linked.Liabilities)
            {
                double share = AlvirioLinkedLiabilities.Share(linked, liability.Id);
                // With a uniform profile the offset is share × pass-through × total charge. For
                // example, share 0.25, pass-through 0.5 and charges 100 + 60 give −20.
                if (linked.Uniform)
                {
                    investigation.Rows.Add(new ScrDetailRow {
                        Item = liability.Name,
                        Category = "Linked liability — moves with its backing assets",
                        Exposure = liability.EffectiveLinkedAmount,
                        Stress = linked.PassThrough,
                        Capital = -share * linked.PassThrough * (type1Available + type2Available),
                        Rule = "Market sensitivity of the liability (Liabilities tab)",
                        Note = $"Market sensitivity {liability.Sensitivity:P1}; pass-through {linked.PassThrough:P2} of the asset type 1 ({type1Available:N2}) and type 2 ({type2Available:N2}) charges, shared by linked amount. Simplification: backing assets taken pro rata from the whole portfolio."
                    });
                    // Skips the per-liability agreed offset, so each liability gets exactly one
                    // row.
                    continue;
                }
                // Otherwise each liability bears an agreed offset worked out from the combined
                // type 1 and type 2 charge of its own backing assets.
                double agreedOffset = linked.EquityOffsetOf(
                    liability.Id, package.Assets, x => x.EquityType1Scr + x.EquityType2Scr);
                // Stress is shown as the offset's fraction of the total charge, for example 40 of
                // 160 gives 0.25. It falls to 0 when the total is effectively zero, which avoids
                // dividing by it.
                investigation.Rows.Add(new ScrDetailRow {
                    Item = liability.Name,
                    Category = "Linked liability — moves with its backing assets",
                    Exposure = liability.EffectiveLinkedAmount,
                    Stress = type1Available + type2Available > 1e-12
                        ? agreedOffset / (type1Available + type2Available) : 0,
                    Capital = -agreedOffset,
                    Rule = LinkedLiabilityRule(liability),
                    Note = $"{LinkedLiabilityBacking(liability)} It bears {agreedOffset:N2} of the asset type 1 ({type1Available:N2}) and type 2 ({type2Available:N2}) charges."
                });
            }
        }
        // Both signs are kept. A negative loss is a hedge gain, which lowers the equity stress
        // before the portfolio is floored at zero.
        foreach (DerivativeResult derivative in package.Derivatives.Where(x => Math.Abs(x.EquityStressLoss) > 0.0000000001))
        {
            investigation.Rows.Add(new ScrDetailRow
            {
                Item = derivative.Name,
                Category = derivative.EquityStressIsType2 ? derivative.DerivativeType + " — signed type 2 revaluation" : derivative.DerivativeType + " — signed type 1 revaluation",
                Exposure = derivative.UnderlyingDeltaExposureBase,
                Capital = derivative.EquityStressLoss,
                Note = derivative.EquityStressLoss >= 0 ? "Derivative increases the equity stress loss." : "Derivative hedge gain reduces the physical equity stress before the portfolio floor at zero."
            });
        }
        return investigation;
    }

    /// <summary>
    /// The shock comes from the named scalar parameter, or from the fallback when that parameter is
    /// absent. Rows cover the input assets picked by the selector and then derivatives with a
    /// non-negligible revaluation for this key.
    /// </summary>
    private static ScrInvestigation MarketPriceStress(RunModel run, CalculationPackage package, string key, string title, double amount, string scalarName, double fallback, Func<AssetInput, bool> selector)
    {
        var stress = Scalar(run, scalarName, fallback);
        // Package asset ids must be unique ignoring case, or ToDictionary throws.
        var values = package.Assets.ToDictionary(x => x.Id, x => x.BaseValue, StringComparer.OrdinalIgnoreCase);
        var rows = run.Assets.Where(selector).Select(a =>
        {
            // Structured optional fixed income whose underlying matches the module (Equity with
            // equity, Property with real estate) is measured by its delta-equivalent underlying
            // exposure. Anything else uses the absolute package base value, or the absolute
            // effective market value if the package lacks the asset.
            double baseValue = a.IsStructuredOptionalFixedIncome
                && ((key.Equals("Equity", StringComparison.OrdinalIgnoreCase) && a.StructuredUnderlyingRiskType.Equals("Equity", StringComparison.OrdinalIgnoreCase))
                    || (key.Equals("Property", StringComparison.OrdinalIgnoreCase) && a.StructuredUnderlyingRiskType.Equals("Real estate", StringComparison.OrdinalIgnoreCase)))
                    ? StructuredUnderlyingExposureBase(run, a, new CurveSet(run.Curves, false), a.StructuredUnderlyingRiskType)
                    : values.TryGetValue(a.Id, out var v) ? Math.Abs(v) : Math.Abs(EffectiveMarketValue(a));
            string note = a.IsStructuredOptionalFixedIncome
                ? $"Embedded {a.StructuredUnderlyingRiskType} delta-equivalent exposure; {a.StructuredSubtype}."
                : a.Currency;
            // Capital is base × stress, for example 1,000 at 0.25 gives 250, and it is never
            // negative for assets.
            return new ScrDetailRow { Item = a.Name, Category = a.AssetClass, Exposure = baseValue, Base = baseValue, Stress = stress, Capital = baseValue * stress, Note = note };
        }).ToList();
        foreach (var derivative in package.Derivatives)
        {
            // Any key other than Equity reads the property-stress fields.
            double stressedLoss = key.Equals("Equity", StringComparison.OrdinalIgnoreCase) ? derivative.EquityStressLoss : derivative.PropertyStressLoss;
            // Derivatives whose stressed loss is at or below 1e-10 in size get no row.
            if (Math.Abs(stressedLoss) <= 1e-10) continue;
            double stressedValue = key.Equals("Equity", StringComparison.OrdinalIgnoreCase) ? derivative.EquityStressValue : derivative.PropertyStressValue;
            rows.Add(new ScrDetailRow { Item = derivative.Name, Category = derivative.DerivativeType, Exposure = derivative.UnderlyingDeltaExposureBase, Base = derivative.BaseValue, Down = stressedValue, Stress = stress, Capital = stressedLoss, Note = stressedLoss >= 0 ? "Full contract revaluation under the " + key.ToLowerInvariant() + " stress." : "Signed hedge gain offsets physical " + key.ToLowerInvariant() + " loss before the portfolio floor at zero." });
        }
        // The amount comes from the caller, and the rows are not summed into it.
        return new ScrInvestigation { Key = key, Title = title, Amount = amount, Formula = "max(0, physical/structured loss + signed derivative revaluation loss under " + scalarName + ")", Rows = rows };
    }

    /// <summary>
    /// An imported module has one row holding the parameter value as both base and capital, and the
    /// regime is shown as its note.
    /// </summary>
    private static ScrInvestigation ScalarModule(RunModel run, string key, string title, double amount, string scalarName) => new ScrInvestigation { Key = key, Title = title, Amount = amount, Formula = "ScalarParameters[" + scalarName + "]", Note = "The module-level SCR is taken from the input parameter set.", Rows = [new ScrDetailRow { Item = scalarName, Category = "Imported module SCR", Base = amount, Capital = amount, Note = run.Regime.ToString() }] };

    /// <summary>
    /// Both the vector and the matrix must cover every header index, or indexing throws.
    /// </summary>
    private static ScrInvestigation AggregationInvestigation(string key, string title, double amount, string formula, string[] headers, double[] vector, double[,] matrix, string note)
    {
        var investigation = new ScrInvestigation { Key = key, Title = title, Amount = amount, Formula = formula, Note = note, MatrixHeaders = [.. headers] };
        for (int i = 0; i < headers.Length; i++)
        {
            investigation.Rows.Add(new ScrDetailRow { Item = headers[i], Category = "Aggregation vector", Base = vector[i], Capital = vector[i] });
            investigation.CorrelationMatrix.Add(new MatrixRow { Label = headers[i], Values = Enumerable.Range(0, headers.Length).Select(j => matrix[i, j]).ToList() });
            // Each contribution cell is vᵢ × vⱼ × ρᵢⱼ, so the whole matrix sums to vᵀρv. For
            // example, v = [3, 4] with off-diagonal 0.5 gives cells 9, 6, 6 and 16, which sum to
            // 37.
            investigation.ContributionMatrix.Add(new MatrixRow { Label = headers[i], Values = Enumerable.Range(0, headers.Length).Select(j => vector[i] * vector[j] * matrix[i, j]).ToList() });
        }
        return investigation;
    }
}
