/*
 * Turns one ICS charge component result into an explanation section. Its exposure, stress and
 * amount cells appear as blanks with a reason, as plain inputs, or as a derivation whose formula
 * refers to other entries by id. BuildComponent picks the path from whether an amount is present
 * and from the module key, and hands market-module components to MarketComponent. MarketComponent
 * can add a per-currency interest table and a per-category equity table, built from the
 * calculation package's assets, liabilities, derivatives and securities financing transactions.
 * Every path writes into the one builder made in BuildComponent and adds an entry under
 * "ics.cmp.amount", which the group result and headline then point at.
 */
using MimeNo.Engine.Ics;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class IcsExplainer : IItemExplainer, ICellExplainer
    {
        /// <summary>
        /// A null module gives an empty module key, so neither the Credit nor the Market branch can
        /// match and such a component goes to the generic branch, unless its amount is missing.
        /// </summary>
        private static ExplanationSection BuildComponent(IcsChargeComponentResult component,
            IcsModuleResult? module, ExplanationContext context)
        {
            var b = NewBuilder(context);
            var ics = context.Results.InsuranceCapitalStandard;
            // A blank or whitespace label falls back to the component key, so the group title and
            // summary always have text.
            var label = string.IsNullOrWhiteSpace(component.Label) ? Plain(component.Key) : Plain(component.Label);
            var moduleKey = module?.Key ?? string.Empty;
            var moduleRef = ModuleReference(moduleKey);
            // The three values come back as nullable doubles; only the amount decides between the
            // blank branch and the others, so a missing exposure or stress still takes a populated
            // branch.
            var exposure = IcsDisplayMask.Value(component, "Exposure");
            var stress = IcsDisplayMask.Value(component, "Stress");
            var amount = IcsDisplayMask.Value(component, "Amount");

            b.Group(label,
                module == null
                    ? "Charge component."
                    : "Component of " + Plain(module.Label).ToLowerInvariant() + ".");

            if (amount == null)
            {
                // The reason is the status text, followed by a brief form of the component note
                // when there is one; all three blanks share it.
                var blanked = Reason("Not shown: this component is " + StatusWords(component.Status) + ".",
                    component.Note);
                // All three cells are blanked together even if exposure or stress has a value,
                // because without an amount nothing can be derived from them.
                Blank(b, "ics.cmp.exposure", "Exposure", blanked, new[] { "Exposure" }, reference: moduleRef);
                Blank(b, "ics.cmp.stress", "Stress or factor", blanked, new[] { "Stress" }, ExplanationFormat.Percent,
                    moduleRef);
                Blank(b, "ics.cmp.amount", label, blanked, new[] { "Amount" }, reference: moduleRef);
            }
            else if (moduleKey == "Credit" && !component.Key.Equals("Insurance-related credit", StringComparison.OrdinalIgnoreCase))
            {
                // Credit: the displayed value is MAX(0, credit-equivalent exposure × credit factor)
                var derivative = component.Key.StartsWith("Derivative/", StringComparison.OrdinalIgnoreCase);
                // The factor reference comes from the component source and serves as both the
                // citation text of the factor input and the regulation reference of the derived
                // charge.
                var factorReference = Regulation.Ics.CreditFactorTable(component.Source);
                // Keys starting with "Derivative/" (any case) are labelled and cited as derivative
                // credit-equivalent exposures; all other credit keys are treated as holdings.
                b.Input("ics.cmp.exposure", derivative ? "Credit-equivalent exposure" : "Credit exposure",
                    exposure, ExplanationFormat.Amount,
                    derivative ? "Credit-equivalent exposure of the contract (ICS derivative table)" : "Credit exposure of the holding (ICS credit audit)",
                    derivative ? Regulation.Ics.DerivativeCredit : Regulation.Ics.Credit,
                    cells: new[] { "Exposure" });
                b.Input("ics.cmp.stress", "Credit factor", stress, ExplanationFormat.Percent, factorReference.Citation,
                    factorReference, cells: new[] { "Stress" });
                // The formula refers to the exposure and factor entries by id, so both inputs must
                // be added first. For example, exposure 1,000,000 at a factor of 2% gives MAX(0,
                // 20,000) = 20,000, and a negative product shows as 0.
                Derive(b, "ics.cmp.amount", "Credit charge", amount, "MAX(0,{0}*{1})",
                    new[] { "ics.cmp.exposure", "ics.cmp.stress" }, ExplanationFormat.Amount,
                    "Exposure × factor", "Credit charge from the ICS calculation", factorReference, new[] { "Amount" });
            }
            else if (moduleKey == "Market")
            {
                // The null-forgiving operator holds because the first branch has already taken
                // every null amount.
                MarketComponent(b, component, exposure, stress, amount!.Value, ics, context);
            }
            else
            {
                var source = Brief(component.Source);
                // A zero exposure is described as not used. A null exposure does not equal 0.0, so
                // it gets the source text or "ICS calculation" instead.
                b.Input("ics.cmp.exposure", "Exposure", exposure, ExplanationFormat.Amount,
                    exposure == 0.0
                        ? "Not used for this component"
                        : source.Length == 0
                            ? "ICS calculation"
                            : source,
                    moduleRef, cells: new[] { "Exposure" });
                b.Input("ics.cmp.stress", "Stress or factor", stress, ExplanationFormat.Percent,
                    stress == 0.0
                        ? "Not used for this component"
                        : source.Length == 0
                            ? "ICS calculation"
                            : source, moduleRef, cells: new[] { "Stress" });
                // Here the amount is a plain input and not a derivation, since this branch has no
                // formula linking it to exposure and stress.
                b.Input("ics.cmp.amount", label, amount, ExplanationFormat.Amount,
                    source.Length == 0 ? "Component amount of the ICS calculation" : source,
                    moduleRef, cells: new[] { "Amount" }, note: Brief(component.Note));
            }

            // Every branch above adds an entry with this id, so the group result and headline
            // always have something to point at.
            b.GroupResult("ics.cmp.amount");
            b.Headline("ics.cmp.amount");
            // With an amount of, say, 1,234.5, the summary reads the label, the amount formatted
            // by Money, the builder's currency and the status words; without an amount it says
            // "not shown".
            b.Summary(label + ": " + (amount.HasValue ? Money(amount.Value) + " " + b.Currency : "not shown") + " (" +
                      StatusWords(component.Status) + ").");
            // A complete status passes null, which leaves the status to the builder; any other
            // status marks the section partial.
            return b.Build(component.Status == IcsCalculationStatus.Complete
                ? null
                : ExplanationStatus.Partial);
        }

        /// <summary>
        /// Fills the exposure, stress and amount entries for a market-module component.
        /// Concentration gets a derived total of two summary figures; other keys show exposure and
        /// stress as unused and the amount as an input, with a table for interest and equity.
        /// </summary>
        private static void MarketComponent(ExplanationBuilder b, IcsChargeComponentResult component, double? exposure,
            double? stress, double amount, IcsCalculationPackage ics, ExplanationContext context)
        {
            var key = component.Key;
            var summary = ics.Summary;
            var basis = IcsBasis.Find(summary.Basis);
            // The pattern is false when Find returns null or when the basis has another structure,
            // so kics is non-null only for a K-ICS structured basis.
            var kics = basis is { Structure: IcsBasisStructure.Kics } ? basis : null;
            // Concentration is matched without regard to case, while the keys in the switch below
            // must match exactly.
            if (key.Equals("Concentration", StringComparison.OrdinalIgnoreCase))
            {
                    b.Input("ics.cmp.exposure", "Exposure", exposure, ExplanationFormat.Amount,
                        "Sum of the net exposures of all concentration groups and property groups",
                        Regulation.Ics.Concentration, cells: new[] { "Exposure" });
                    b.Input("ics.cmp.stress", "Stress or factor", stress, ExplanationFormat.Percent,
                        "Not used for this component: the amount is a portfolio scenario loss",
                        Regulation.Ics.Concentration, cells: new[] { "Stress" });
                    // This input has no cell mapping, unlike exposure and stress, so it shows only
                    // as a step feeding the derived amount.
                    b.Input("ics.cmp.other", "Other assets (connected counterparty groups)",
                        summary.ConcentrationNonRealEstateRisk, ExplanationFormat.Amount,
                        "L2-238: f × (Σ excess × (d × group equity + group credit) ÷ (d × equity + credit) + T)",
                        Regulation.Ics.Concentration);
                    if (kics != null)
                    {
                        b.Input("ics.cmp.property", "Real estate (property groups)",
                            summary.ConcentrationRealEstateRisk, ExplanationFormat.Amount,
                            kics.Name +
                            ": 20% of a property's exposure above 6% of the investment assets, or of all property above 25%, the larger",
                            Regulation.Ics.ConcentrationRealEstate);
                        // Under K-ICS the two parts are combined as independent, with each part
                        // floored at zero first. For example, other 300 and property 400 give
                        // SQRT(90,000 + 160,000) = 500, while other −50 and property 400 give 400.
                        Derive(b, "ics.cmp.amount", "Asset concentration risk", amount, "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)",
                            new[] { "ics.cmp.other", "ics.cmp.property" }, ExplanationFormat.Amount,
                            "Other assets and real estate combined at correlation 0 (" + kics.Name + ")",
                            "Concentration risk (a supplied concentration total replaces the calculation)",
                            Regulation.Ics.Concentration, new[] { "Amount" });
                    }
                    else
                    {
                        b.Input("ics.cmp.property", "Real estate (property groups)",
                            summary.ConcentrationRealEstateRisk, ExplanationFormat.Amount,
                            "L2-244: 25% of each property group's exposure above 3% of total net investment assets",
                            Regulation.Ics.ConcentrationRealEstate);
                        // Outside K-ICS the two parts are added and only the sum is floored. For
                        // example, 300 + (−50) = 250 and −300 + 100 gives 0.
                        Derive(b, "ics.cmp.amount", "Asset concentration risk", amount, "MAX(0,{0}+{1})",
                            new[] { "ics.cmp.other", "ics.cmp.property" }, ExplanationFormat.Amount,
                            "Other assets + real estate, not below zero",
                            "Concentration risk (a supplied concentration total replaces the calculation)",
                            Regulation.Ics.Concentration, new[] { "Amount" });
                    }
            }
            else
            {
                    // Every non-concentration market component is a portfolio scenario result, so
                    // exposure and stress are filled only to keep the three cells populated.
                    b.Input("ics.cmp.exposure", "Exposure", exposure, ExplanationFormat.Amount,
                        "Not used for this component: the amount is a portfolio scenario loss",
                        Regulation.Ics.Market, cells: new[] { "Exposure" });
                    b.Input("ics.cmp.stress", "Stress or factor", stress, ExplanationFormat.Percent,
                        "Not used for this component: the amount is a portfolio scenario loss",
                        Regulation.Ics.Market, cells: new[] { "Stress" });
                    // The "is ... or ..." pattern binds before &&, so this branch needs a K-ICS
                    // basis and one of the two NDSR keys. The amount is then shown as a reference
                    // value that is not charged.
                    if (kics != null && key is "NdsrUp" or "NdsrDown")
                        b.Input("ics.cmp.amount", key == "NdsrUp" ? "NDSR up" : "NDSR down", amount,
                            ExplanationFormat.Amount,
                            "Not part of " + kics.Name +
                            ": non-default spread risk is not charged (the NDSR audit is for reference only)",
                            Regulation.Ics.Ndsr, cells: new[] { "Amount" });
                    else
                        switch (key)
                        {
                            // Outside K-ICS the NDSR amount is derived from the summary's
                            // portfolio signed loss, floored at zero. A signed loss of −80 shows
                            // as 0, and 120 shows as 120.
                            case "NdsrUp":
                                b.Input("ics.cmp.signed", "Sum of all items' signed NDSR up losses",
                                    summary.NdsrSignedUpLoss, ExplanationFormat.Amount,
                                    "NDSR audit: recognised signed losses of assets and derivatives plus liability value changes",
                                    Regulation.Ics.Ndsr);
                                Derive(b, "ics.cmp.amount", "NDSR up", amount, "MAX(0,{0})", new[] { "ics.cmp.signed" },
                                    ExplanationFormat.Amount, "Portfolio signed loss, not below zero",
                                    "NDSR up from the ICS calculation", Regulation.Ics.Ndsr, new[] { "Amount" });
                                break;
                            case "NdsrDown":
                                b.Input("ics.cmp.signed", "Sum of all items' signed NDSR down losses",
                                    summary.NdsrSignedDownLoss, ExplanationFormat.Amount,
                                    "NDSR audit: recognised signed losses of assets and derivatives plus liability value changes",
                                    Regulation.Ics.Ndsr);
                                Derive(b, "ics.cmp.amount", "NDSR down", amount, "MAX(0,{0})",
                                    new[] { "ics.cmp.signed" }, ExplanationFormat.Amount,
                                    "Portfolio signed loss, not below zero", "NDSR down from the ICS calculation",
                                    Regulation.Ics.Ndsr, new[] { "Amount" });
                                break;
                            // Both key spellings lead to the same explanation and the same
                            // per-currency table.
                            case "Interest":
                            case "InterestRate":
                                b.Input("ics.cmp.amount", "Interest rate risk", amount, ExplanationFormat.Amount,
                                    "Sum of the mean-reversion losses plus the 99.5% level-and-twist loss across currencies (losses by currency in the table)",
                                    Regulation.Ics.InterestAggregation, cells: new[] { "Amount" });
                                // The run model is passed so the table can look up each holding's
                                // and transaction's currency by id.
                                b.Table(InterestByCurrencyTable(ics, context.Run));
                                break;
                            case "Equity":
                                b.Input("ics.cmp.amount", "Equity risk", amount, ExplanationFormat.Amount,
                                    "Level losses by equity category combined with the Table 19 correlations, plus the volatility losses (table)",
                                    Regulation.Ics.EquityAggregation, cells: new[] { "Amount" });
                                b.Table(EquityBySegmentTable(ics));
                                break;
                            case "RealEstate":
                                b.Input("ics.cmp.amount", "Real estate risk", amount, ExplanationFormat.Amount,
                                    "Sum of the holdings' 25% real estate losses (plus any mortgage insurance transfer)",
                                    Regulation.Ics.RealEstate, cells: new[] { "Amount" });
                                break;
                            case "Currency":
                                b.Input("ics.cmp.amount", "Currency risk", amount, ExplanationFormat.Amount,
                                    "Net long and net short positions per foreign currency × currency stress, each side combined with 50% correlation; the larger side",
                                    Regulation.Ics.Currency, cells: new[] { "Amount" });
                                break;
                            // Unknown market keys use the component label directly, with the whole
                            // charge components table as the cited source.
                            default:
                                b.Input("ics.cmp.amount", Plain(component.Label), amount, ExplanationFormat.Amount,
                                    "ICS charge components table", Regulation.Ics.Market, cells: new[] { "Amount" });
                                break;
                        }
            }
        }

        /// <summary>
        /// Sums signed mean-reversion, level-up and level-down interest losses per currency across
        /// assets, liabilities, derivatives and securities financing transactions, then lists them
        /// in currency order.
        /// </summary>
        private static ExplanationTable InterestByCurrencyTable(IcsCalculationPackage ics, RunModel run)
        {
            // Currency keys compare without regard to case, so "usd" and "USD" land in the same
            // row. The sorted dictionary gives the rows alphabetical order.
            var byCurrency = new SortedDictionary<string, double[]>(StringComparer.OrdinalIgnoreCase);
            // When several run assets share an id, ignoring case, the currency of the first one
            // wins.
            var holdingCurrency = run.Assets.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First().Currency, StringComparer.OrdinalIgnoreCase);
            void Add(string currency, double mean, double up, double down)
            {
                // A currency seen before has its array updated in place. For example, adding (1,
                // 2, 3) and then (4, 5, 6) for one currency leaves [5, 7, 9]; the store below
                // matters only for a new array.
                var values = byCurrency.TryGetValue(currency, out var existing) ? existing : new double[] { 0, 0, 0 };
                values[0] += mean;
                values[1] += up;
                values[2] += down;
                byCurrency[currency] = values;
            }

            // An asset with look-through rows contributes each row under that row's currency and
            // skips its own totals, so nothing is counted twice. Otherwise it contributes only if
            // its interest audit is available, using the run's currency for that id and falling
            // back to the audit currency.
            foreach (var asset in ics.Assets)
                if (asset.LookThroughCharges.Count > 0)
                    foreach (var row in asset.LookThroughCharges)
                        Add(row.Currency, row.InterestMeanReversionSignedLoss, row.InterestUpSignedLoss,
                            row.InterestDownSignedLoss);
                else if (asset.InterestAudit.Available)
                    Add(holdingCurrency.GetValueOrDefault(asset.AssetId, asset.InterestAudit.Currency),
                        asset.InterestMeanReversionSignedLoss, asset.InterestUpSignedLoss,
                        asset.InterestDownSignedLoss);

            // A liability is added only when all three signed losses are present; one with any
            // missing loss is skipped entirely.
            foreach (var liability in ics.Liabilities)
                if (liability.SignedInterestMeanReversionLoss is { } mean &&
                    liability.SignedInterestUpLoss is { } up &&
                    liability.SignedInterestDownLoss is { } down)
                    Add(liability.Currency, mean, up, down);

            // Each available derivative audit contributes one entry per currency scenario, so a
            // single contract can feed several currency rows.
            foreach (var derivative in ics.Derivatives.Where(x => x.InterestAudit.Available))
            foreach (var row in derivative.InterestAudit.CurrencyScenarios)
                Add(row.Currency, row.SignedMeanLoss, row.SignedUpLoss, row.SignedDownLoss);
            // A transaction whose id has no match in the run is summed under the empty-string
            // currency key.
            var sftCurrency = run.SecuritiesFinancingTransactions.GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(x => x.Key, x => x.First().Currency, StringComparer.OrdinalIgnoreCase);
            foreach (var sft in ics.SecuritiesFinancingTransactions)
                if (sft.InterestAvailable && sft.SignedMeanLoss is { } sftMean && sft.SignedUpLoss is { } sftUp &&
                    sft.SignedDownLoss is { } sftDown)
                    Add(sftCurrency.GetValueOrDefault(sft.TransactionId, string.Empty), sftMean, sftUp, sftDown);

            // Only the first 200 currencies in sorted order become rows. Each row holds the
            // currency and then the mean-reversion, up and down totals, in the order they were
            // accumulated.
            return new ExplanationTable
            {
                Title = "Signed interest rate losses by currency (all items)",
                Columns = new[]
                {
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Mean reversion", ExplanationFormat.Amount),
                    new ExplanationTableColumn("Level up", ExplanationFormat.Amount),
                    new ExplanationTableColumn("Level down", ExplanationFormat.Amount)
                },
                Rows = byCurrency.Take(200)
                    .Select(x => (IReadOnlyList<object>)new object[] { x.Key, x.Value[0], x.Value[1], x.Value[2] })
                    .ToList(),
                Note =
                    "Interest rate risk = sum of the mean-reversion losses + the 99.5% quantile of the level losses (up or down per currency), currencies correlated at 75%, not below zero. A currency with no level-up or level-down loss is left out of the quantile (its mean-reversion loss still counts)."
            };
        }

        /// <summary>
        /// Sums equity level losses per equity segment and all equity volatility losses into one
        /// total, which becomes the last row of the table.
        /// </summary>
        private static ExplanationTable EquityBySegmentTable(IcsCalculationPackage ics)
        {
            var bySegment = new SortedDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            double volatilityTotal = 0;
            // Look-through rows replace the asset's own charges. A direct asset counts only when
            // its level or volatility charge is non-zero, so assets with no equity charge add no
            // empty segment.
            foreach (var asset in ics.Assets)
                if (asset.LookThroughCharges.Count > 0)
                    foreach (var row in asset.LookThroughCharges)
                    {
                        // GetValueOrDefault starts a new segment at 0, so the first row for a
                        // segment sets its value and later rows add to it.
                        bySegment[row.EquitySegment] = bySegment.GetValueOrDefault(row.EquitySegment) + row.EquityLevelCharge;
                        volatilityTotal += row.EquityVolatilityCharge;
                    }
                else if (asset.EquityLevelCharge != 0 || asset.EquityVolatilityCharge != 0)
                {
                    bySegment[asset.EquitySegment] = bySegment.GetValueOrDefault(asset.EquitySegment) + asset.EquityLevelCharge;
                    volatilityTotal += asset.EquityVolatilityCharge;
                }

            // Derivatives add only to the volatility total and never to a segment row.
            foreach (var derivative in ics.Derivatives)
                volatilityTotal += derivative.EquityVolatilityCharge;
            // Segments whose total is exactly zero, for example after offsetting losses, are
            // dropped. Rows keep the order of the segment keys, not of their display words.
            var rows = bySegment.Where(x => x.Value != 0)
                .Select(x => (IReadOnlyList<object>)new object[] { SegmentWords(x.Key), x.Value }).ToList();
            // The volatility row is always appended, even when its total is zero.
            rows.Add(new object[] { "Implied volatility scenario (all holdings)", volatilityTotal });
            return new ExplanationTable
            {
                Title = "Equity losses by category (holdings, before aggregation)",
                Columns = new[]
                {
                    new ExplanationTableColumn("Category", ExplanationFormat.Text),
                    new ExplanationTableColumn("Loss", ExplanationFormat.Amount)
                },
                Rows = rows,
                Note =
                    "Developed listed and infrastructure losses are added at 100% correlation, emerging at 75%; the four level scenarios use the Table 19 correlations; volatility losses are then added."
            };
        }

        /// <summary>
        /// Joins a lead sentence with the brief form of an optional detail, separated by one space,
        /// and returns the lead alone when the brief detail is empty.
        /// </summary>
        private static string Reason(string lead, string? detail)
        {
            var brief = Brief(detail);
            return brief.Length == 0 ? lead : lead + " " + brief;
        }
    }
