/*
 * Builds the drill-down behind one SCR figure, picked by a free-text key. It checks that Solvency
 * II is switched on, runs the full calculation once, and resolves the active scenario and key-rate
 * bucket. It then sends control to one branch per key. Each branch either builds `ScrDetailRow`s
 * from the calculated package or hands off to a helper such as `EquityInvestigation`,
 * `AggregationInvestigation` or `_otherScr`. Every branch that returns stamps the result with the
 * resolved scenario and bucket, either in its initializer, by assignment or through
 * `WithScenario`. An unrecognised key ends in an `ArgumentException`.
 */
using MimeNo.Models;

namespace MimeNo.Engine;

public sealed partial class SolvencyCalculationEngine
{
    /// <summary>
    /// Returns a headline `Amount`, a formula text and detail rows for the SCR item named by `key`;
    /// the headline amounts come from the package summary, while the rows explain how each one is
    /// made up.
    /// </summary>
    public ScrInvestigation InvestigateScr(RunModel run, string key)
    {
        // This guard runs before `Calculate`, so a disabled run never triggers the calculation and
        // the caller gets an `InvalidOperationException` instead of empty figures.
        if (!IsSolvencyIiEnabled(run)) throw new InvalidOperationException("Solvency II SCR calculation is disabled. Switch on 'Calculate Solvency II' on the Overview page (or set CalculateSolvencyII to TRUE on the workbook's Solvency II tab) to run it.");
        // The whole calculation runs again on every drill-down call, and every branch below reads
        // from this one package and its summary, so each headline amount matches the totals of the
        // same run.
        var package = Calculate(run, null);
        var summary = package.Summary;
        var activeScenario = NormalizeScenario(run, run.ActiveScenario);
        // A bucket is resolved only when the active scenario is a key-rate scenario; for any other
        // scenario the field is set to the empty string.
        var activeKeyRateBucket = IsKeyRateScenario(activeScenario)
            ? ResolveKeyRateBucket(run, run.ActiveKeyRateBucket) : string.Empty;
        // A null key becomes empty, then it is trimmed and lower-cased, so " InterestSCR " matches
        // "interestscr"; an empty key matches no branch and reaches the `ArgumentException` at the
        // end.
        var normalized = (key ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is "interest" or "interestscr")
        {
            // `Amount` is the portfolio interest charge, while the rows carry standalone line-item
            // charges, so the sum of the rows' `Capital` values is not expected to equal `Amount`.
            var inv = new ScrInvestigation
            {
                ActiveScenario = activeScenario, ActiveKeyRateBucket = activeKeyRateBucket,
                Key = "Interest",
                Title = "Interest-rate SCR",
                Amount = summary.InterestScr,
                Formula = "max(Base own funds − Up own funds, Base own funds − Down own funds, 0)",
                Note = "Portfolio aggregation; binding direction: " + summary.InterestBindingDirection + ". Standalone line-item SCRs are shown for reconciliation but are not summed to the portfolio SCR.",
            };
            // Rows are added in a fixed order of assets, then liabilities, then derivatives; each
            // gets one row with no filtering, and `Exposure` and `Base` both hold the base value.
            foreach (var asset in package.Assets)
                inv.Rows.Add(new ScrDetailRow
                {
                    Item = asset.Name,
                    Category = "Asset",
                    Exposure = asset.BaseValue,
                    Base = asset.BaseValue,
                    Up = asset.InterestUpValue,
                    Down = asset.InterestDownValue,
                    Capital = asset.InterestScr,
                    Note = $"Standalone; duration {asset.PvWeightedDuration:N2} years"
                });
            // Liability rows use best-estimate liability values for Base, Up and Down, in place of
            // the market values used for assets.
            foreach (var liability in package.Liabilities)
                inv.Rows.Add(new ScrDetailRow
                {
                    Item = liability.Name,
                    Category = "Liability",
                    Exposure = liability.BaseBel,
                    Base = liability.BaseBel,
                    Up = liability.InterestUpBel,
                    Down = liability.InterestDownBel,
                    Capital = liability.InterestScr,
                    Note = $"Standalone; duration {liability.PvWeightedDuration:N2} years"
                });
            // Derivative notes add the type, valuation method and base calibration residual, so
            // that the gap between the model and the observed base value stays visible.
            foreach (var derivative in package.Derivatives)
                inv.Rows.Add(new ScrDetailRow
                {
                    Item = derivative.Name,
                    Category = "Derivative",
                    Exposure = derivative.BaseValue,
                    Base = derivative.BaseValue,
                    Up = derivative.InterestUpValue,
                    Down = derivative.InterestDownValue,
                    Capital = derivative.InterestScr,
                    Note = $"{derivative.DerivativeType}; {derivative.ValuationMethod}; Base calibration residual {derivative.CalibrationAdjustmentBase:N2}"
                });
            return inv;
        }
        if (normalized is "spread" or "spreadscr")
        {
            // Every asset gets a spread row, including those with zero spread capital; the shock
            // goes in `Stress`, and the row leaves Base, Up and Down unset.
            var rows = package.Assets.Select(a => new ScrDetailRow
            {
                Item = a.Name,
                Category = a.AssetClass,
                Exposure = a.BaseValue,
                Stress = a.SpreadStress,
                Capital = a.SpreadScr,
                Rule = a.SpreadRule,
                Note = $"CQS {a.Cqs}; regulatory spread duration {a.SpreadRiskDuration:N2} years; PV duration {a.PvWeightedDuration:N2} years"
            }).ToList();
            // Credit derivatives are listed separately; Up and Down hold the widening and
            // tightening revaluations, and `Capital` is their credit-derivative spread charge.
            foreach (var derivative in package.Derivatives.Where(x => DerivativeCatalog.IsCreditDerivative(x.DerivativeType)))
                rows.Add(new ScrDetailRow
                {
                    Item = derivative.Name,
                    Category = derivative.DerivativeType,
                    Exposure = derivative.BaseValue,
                    Up = derivative.CreditSpreadWideningValue,
                    Down = derivative.CreditSpreadTighteningValue,
                    Capital = derivative.CreditDerivativeSpreadScr,
                    Rule = derivative.CreditSpreadRule,
                    Note = $"Article 179: widening loss {derivative.CreditSpreadWideningLoss:N2}; 75% tightening loss {derivative.CreditSpreadTighteningLoss:N2}; binding {derivative.CreditSpreadBindingDirection}."
                });
            // Non-credit derivatives are listed only when their underlying-spread widening loss
            // differs from zero by more than 1e-10. Negative losses are kept: a loss of −5 gives a
            // row with `Capital` −5 and the hedge-offset note.
            foreach (var derivative in package.Derivatives.Where(x => !DerivativeCatalog.IsCreditDerivative(x.DerivativeType) && Math.Abs(x.UnderlyingSpreadWideningLoss) > 1e-10))
                rows.Add(new ScrDetailRow
                {
                    Item = derivative.Name,
                    Category = derivative.DerivativeType + " — underlying spread",
                    Exposure = derivative.ContractUnitExposureBase,
                    Base = derivative.BaseValue,
                    Up = derivative.UnderlyingSpreadWideningValue,
                    Capital = derivative.UnderlyingSpreadWideningLoss,
                    Rule = derivative.UnderlyingSpreadRule,
                    Note = derivative.UnderlyingSpreadWideningLoss >= 0d
                        ? "Derivative increases the portfolio widening loss."
                        : "Derivative hedge gain offsets physical-asset spread loss before the portfolio floor at zero."
                });
            // A matching-adjustment portfolio adds a row only when its offset is non-zero.
            // `Capital` is the offset with its sign flipped, so an offset of 40 shows as −40, a
            // reduction of the spread charge.
            foreach (var ma in package.MatchingAdjustmentStress.Where(x => Math.Abs(x.Offset) > 0d))
                rows.Add(new ScrDetailRow
                {
                    Item = "MA portfolio " + ma.Portfolio,
                    Category = "Matching adjustment",
                    Exposure = ma.BestEstimate,
                    Base = ma.BestEstimate,
                    Up = ma.SpreadStressBestEstimate,
                    Stress = ma.SpreadStressChangeBp / 10000d,
                    Capital = -ma.Offset,
                    Rule = ma.Basis == "UK" ? "PRA SCR Standard Formula 3D.25" : "Delegated Regulation Art 181",
                    Note = $"The matching adjustment rises by {ma.SpreadStressChangeBp:N2} bp: the assets' spread increases less the share added to their fundamental spreads; the fall of the best estimate, net of the reinsurers' share, offsets the spread losses."
                });
            // The formula text includes the matching-adjustment term only when the summary offset
            // is non-zero. `Rows` replaces the row list with the one built above.
            return new ScrInvestigation
            {
                ActiveScenario = activeScenario, ActiveKeyRateBucket = activeKeyRateBucket,
                Key = "Spread",
                Title = "Spread SCR",
                Amount = summary.SpreadScr,
                Formula = Math.Abs(summary.MatchingAdjustmentSpreadOffset) > 0d
                    ? "max(0, physical-asset spread loss + Article 179 credit-derivative SCR + signed broader-derivative underlying-spread loss − matching adjustment offset)"
                    : "max(0, physical-asset spread loss + Article 179 credit-derivative SCR + signed broader-derivative underlying-spread loss)",
                Rows = rows
            };
        }
        // Equity rows are built by `EquityInvestigation`; `WithScenario` adds the scenario and
        // bucket fields that this branch does not set itself.
        if (normalized is "equity" or "equityscr")
            return WithScenario(EquityInvestigation(run, package), activeScenario, activeKeyRateBucket);
        if (normalized is "concentration" or "concentrationscr")
        {
            // This initializer leaves the scenario fields unset; they are assigned just before the
            // return.
            var inv = new ScrInvestigation
            {
                Key = "Concentration",
                Title = "Market concentration SCR",
                Amount = summary.ConcentrationScr,
                Formula = "sqrt(sum_i Conc_i^2), where Conc_i = max(0, exposure_i − assets base × threshold_i) × factor_i",
                Note = $"Positive physical-asset base {package.Concentration.AssetsBase:N2}. Corporate groups are treated as one single-name exposure; transparent fund holdings use underlying issuer/group data."
            };
            // Exposures are listed with the largest capital first. `Stress` holds each exposure's
            // risk factor, and the note gives the threshold and the excess over it.
            foreach (var exposure in package.Concentration.Exposures.OrderByDescending(x => x.Capital))
                inv.Rows.Add(new ScrDetailRow
                {
                    Item = exposure.IssuerGroup,
                    Category = exposure.Treatment,
                    Exposure = exposure.Exposure,
                    Stress = exposure.RiskFactor,
                    Capital = exposure.Capital,
                    Rule = exposure.Rule,
                    Note = $"Issuer {exposure.Issuer}; weighted CQS {exposure.WeightedCqs}; threshold {exposure.Threshold:P1}; excess {exposure.ExcessExposure:N2}; assets {exposure.SourceAssetIds}. {exposure.Note}"
                });
            inv.ActiveScenario = activeScenario; inv.ActiveKeyRateBucket = activeKeyRateBucket;
            return inv;
        }
        // Property uses the generic market-price stress helper. An asset is included if its class
        // contains "property", or if it is a structured optional fixed-income asset whose
        // underlying risk type is "Real estate", matched without regard to case.
        if (normalized is "property" or "propertyscr")
            return WithScenario(MarketPriceStress(run, package, "Property", "Property SCR", summary.PropertyScr,
                "PropertyStress", 0.25,
                a => Contains(a.AssetClass, "property")
                    || (a.IsStructuredOptionalFixedIncome && a.StructuredUnderlyingRiskType.Equals("Real estate", StringComparison.OrdinalIgnoreCase))),
                activeScenario, activeKeyRateBucket);
        // Three keys, "fx", "currency" and "fxscr", all lead to the same currency investigation,
        // which receives the summary FX charge as its amount.
        if (normalized is "fx" or "currency" or "fxscr")
            return WithScenario(FxInvestigation(run, package, summary.FxScr), activeScenario, activeKeyRateBucket);
        if (normalized is "market" or "marketscr")
        {
            // Market = Interest ⊕ Equity ⊕ Property ⊕ Spread ⊕ FX ⊕ Concentration,
            // combined with the binding-direction matrix matching the interest SCR.
            var values = new[] { summary.InterestScr, summary.EquityScr, summary.PropertyScr,
                                 summary.SpreadScr, summary.FxScr, summary.ConcentrationScr };
            var labels = new[] { "Interest", "Equity", "Property", "Spread", "FX", "Concentration" };
            // The interest binding direction from the summary selects the market correlation
            // matrix, so the same direction drives both the interest charge and this aggregation.
            var matrix = MarketCorrelationMatrix(run, summary.InterestBindingDirection);
            // `AggregationInvestigation` builds one row per label in the order given, which is why
            // row 0 below is the interest row.
            var inv = AggregationInvestigation("Market", "Market SCR", summary.MarketScr,
                "sqrt(v' × Corr × v)", labels, values, matrix,
                "Direction-dependent market correlation matrix using the " + summary.InterestBindingDirection.ToLowerInvariant() + " interest matrix. Up/Down are directional charges for interest; single-direction market submodules repeat their charge in both columns so the generic drill-down grid is not misleadingly blank/zero.");
            // Interest (row 1) is directional, so the generic identical Up/Down fill would
            // erase its directional loss basis; give it its real up/down charges while
            // every other market submodule keeps its single directional charge in both.
            if (inv.Rows.Count >= 5)
            {
                // Only the interest row receives its separate up and down losses from the summary;
                // these replace the values the generic builder wrote for that row.
                inv.Rows[0].Up = summary.InterestUpLoss;
                inv.Rows[0].Down = summary.InterestDownLoss;
                for (var r = 1; r < inv.Rows.Count; r++)
                {
                    inv.Rows[r].Up = inv.Rows[r].Capital;
                    inv.Rows[r].Down = inv.Rows[r].Capital;
                }
            }
            // The scenario is stamped after the row edits; the aggregation helper does not receive
            // these values.
            inv.ActiveScenario = activeScenario; inv.ActiveKeyRateBucket = activeKeyRateBucket;
            return inv;
        }
        // Counterparty default is passed the package's assets and derivative-counterparty data;
        // "default" is accepted as a second key.
        if (normalized is "counterparty" or "default")
            return WithScenario(_otherScr.Counterparty(run, package.Assets, package.AlvirioDerivativeCounterparty), activeScenario, activeKeyRateBucket);
        // Life, health and non-life receive only `run`, not the package calculated above, so their
        // figures are produced inside `_otherScr`.
        if (normalized is "life" or "lifeuw")
            return WithScenario(_otherScr.Life(run), activeScenario, activeKeyRateBucket);
        if (normalized is "health" or "healthuw")
            return WithScenario(_otherScr.Health(run), activeScenario, activeKeyRateBucket);
        // Non-life accepts both "nonlife" and "non-life", because the lower-casing step does not
        // remove hyphens.
        if (normalized is "nonlife" or "non-life" or "nonlifeuw")
            return WithScenario(_otherScr.NonLife(run), activeScenario, activeKeyRateBucket);
        if (normalized is "basic" or "bscr")
        {
            // The five charges are given in the same order as `labels` and as the rows and columns
            // of the basic correlation matrix.
            var values = new[] { summary.MarketScr, summary.CounterpartyScr, summary.LifeUwScr, summary.HealthUwScr, summary.NonLifeUwScr };
            var labels = new[] { "Market", "Counterparty", "Life", "Health", "Non-life" };
            // the basic SCR aggregates its five standalone charges with the basic
            // correlation matrix
            var inv = AggregationInvestigation("Basic", "Basic SCR", summary.BasicScr, "sqrt(v' × Corr × v)",
                labels, values, BasicCorrelationMatrix(run),
                "Standard-formula top-level correlation structure; each correlation can be overridden in ScalarParameters.");
            // As in the market branch, scenario fields are assigned after
            // `AggregationInvestigation` returns.
            inv.ActiveScenario = activeScenario; inv.ActiveKeyRateBucket = activeKeyRateBucket;
            return inv;
        }
        if (normalized is "operational" or "op")
        {
            // The operational breakdown and the loss-absorbency adjustments both come from
            // `package.OperationalRisk`, and each row repeats its value in `Base` and `Capital`.
            var op = package.OperationalRisk;
            // The fixed rows keep their order: first the operational build-up, then the
            // operational SCR, then the available and applied loss-absorbency amounts. The
            // insertion below depends on the row named "Gross tax effect" being in this list.
            var inv = new ScrInvestigation
            {
                ActiveScenario = activeScenario, ActiveKeyRateBucket = activeKeyRateBucket,
                Key = "Operational",
                Title = "Operational risk SCR",
                Amount = op.OperationalScr,
                Formula = "min(max(premium-based, provision-based), 30% × BSCR) + 25% × unit-linked annual expenses",
                Note = "LAC TP and LAC DT are shown because they feed the final SCR rather than operational risk itself.",
                Rows =
                [
                    new ScrDetailRow { Item = "Premium-based amount", Base = op.PremiumBasedAmount, Capital = op.PremiumBasedAmount, Note = "Art 204: 4% life (excl. unit-linked) + 3% non-life earned premium, plus the >120% prior-year growth terms" },
                    new ScrDetailRow { Item = "Provision-based amount", Base = op.ProvisionBasedAmount, Capital = op.ProvisionBasedAmount, Note = "Art 204: 0.45% life TP (excl. unit-linked) + 3% non-life TP" },
                    new ScrDetailRow { Item = "Base operational amount", Base = op.BaseOperationalAmount, Capital = op.BaseOperationalAmount, Note = "max(premium, provision)" },
                    new ScrDetailRow { Item = "30% BSCR cap", Base = op.BscrCap, Capital = op.BscrCap },
                    new ScrDetailRow { Item = "Unit-linked expense add-on", Base = op.UnitLinkedExpenseAddOn, Capital = op.UnitLinkedExpenseAddOn },
                    new ScrDetailRow { Item = "Operational SCR", Base = op.OperationalScr, Capital = op.OperationalScr },
                    new ScrDetailRow { Item = "LAC technical provisions — available", Base = op.LacTp, Capital = op.LacTp },
                    new ScrDetailRow { Item = "Gross tax effect", Base = op.GrossTaxEffect, Capital = op.GrossTaxEffect },
                    new ScrDetailRow { Item = "LAC deferred taxes — available", Base = op.LacDt, Capital = op.LacDt },
                    new ScrDetailRow { Item = "Applied LAC TP", Base = op.AppliedLacTp, Capital = op.AppliedLacTp, Note = "Applied after the overall SCR cap" },
                    new ScrDetailRow { Item = "Applied LAC DT", Base = op.AppliedLacDt, Capital = op.AppliedLacDt, Note = "Applied after LAC TP and the overall SCR cap" },
                    new ScrDetailRow { Item = "Total applied adjustment", Base = op.TotalAdjustment, Capital = op.TotalAdjustment }
                ]
            };
            // LAC TP (Delegated Regulation Art. 206): expected future discretionary
            // benefits, the basic-SCR comparison, the per-module gross/net table and
            // the participating-block breakdown behind the LAC TP calculation.
            var absorbency = package.LossAbsorbency;
            // When the package has no loss-absorbency detail, the operational investigation keeps
            // only its fixed rows.
            if (absorbency is not null)
            {
                // The calculated LAC TP row explains in its note when the scalar parameter "LacTp"
                // overrides the calculated value, and shows the supplied amount.
                var lacRows = new List<ScrDetailRow>
                {
                    new() { Item = "Future discretionary benefits", Category = "LAC TP (Art 206)",
                        Base = absorbency.FutureDiscretionaryBenefits, Capital = absorbency.FutureDiscretionaryBenefits,
                        Note = "Participating blocks valued on their policy terms: best estimate less the value of the guaranteed benefits" },
                    new() { Item = "Basic SCR, future discretionary benefits fixed", Category = "LAC TP (Art 206)",
                        Base = absorbency.BasicScr, Capital = absorbency.BasicScr },
                    new() { Item = "Basic SCR, future discretionary benefits varying", Category = "LAC TP (Art 206)",
                        Base = absorbency.NetBasicScr, Capital = absorbency.NetBasicScr },
                    new() { Item = "Calculated LAC TP", Category = "LAC TP (Art 206)",
                        Base = absorbency.Calculated, Capital = absorbency.Calculated,
                        Note = absorbency.Supplied
                            ? $"max(min(basic SCR − basic SCR with the future discretionary benefits varying, future discretionary benefits), 0); the scalar parameter \"LacTp\" ({absorbency.SuppliedAmount:N2}) is used instead"
                            : "max(min(basic SCR − basic SCR with the future discretionary benefits varying, future discretionary benefits), 0)" }
                };
                // One row per submodule: `Base` is the gross charge, `Up` the net charge, and
                // `Capital` their difference; a gross of 100 and a net of 80 gives 20.
                lacRows.AddRange(absorbency.SubModules.Select(x => new ScrDetailRow
                {
                    Item = x.Item, Category = "Gross and net — " + x.Module,
                    Base = x.Gross, Up = x.Net, Capital = x.Gross - x.Net,
                    Note = "Base: future discretionary benefits fixed; Up: varying; Capital: the difference"
                }));
                // Trimming the joined id and name removes the leftover space when either part is
                // empty. A missing asset share prints as "none"; a present one is formatted with
                // the invariant culture.
                lacRows.AddRange(absorbency.Blocks.Select(x => new ScrDetailRow
                {
                    Item = (x.Id + " " + x.Name).Trim(),
                    Category = "Participating block",
                    Exposure = x.BestEstimate, Base = x.GuaranteedBenefits, Up = x.FutureParticipation,
                    Down = x.TerminalBonus, Capital = x.FutureDiscretionaryBenefits,
                    Note = $"Best estimate {x.BestEstimate:N2} = guaranteed benefits {x.GuaranteedBenefits:N2} + future discretionary benefits {x.FutureDiscretionaryBenefits:N2} (future participation {x.FutureParticipation:N2}, terminal bonus {x.TerminalBonus:N2}). Asset share: {x.AssetShare?.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) ?? "none"}; backed by {x.Backing}."
                }));
                // "Gross tax effect" is always in the list built above, at index 7, so the LAC
                // detail rows go in right after "LAC technical provisions — available" and before
                // the tax rows.
                inv.Rows.InsertRange(inv.Rows.FindIndex(r => r.Item == "Gross tax effect"), lacRows);
            }
            return inv;
        }
        if (normalized is "total" or "totalscr" or "scr")
        {
            // The labels, values and matrix use the same five-component order as the basic branch,
            // so the matrices below line up with the first five rows.
            var bscrLabels = new[] { "Market", "Counterparty", "Life", "Health", "Non-life" };
            var values = new[] { summary.MarketScr, summary.CounterpartyScr, summary.LifeUwScr, summary.HealthUwScr, summary.NonLifeUwScr };
            var matrix = BasicCorrelationMatrix(run);
            // Deductions show as negative `Capital` and positive `Base`. Summing `Capital` over
            // Basic SCR and the three bridge rows then gives Basic + Operational − LAC TP − LAC
            // DT, as in the formula text.
            var inv = new ScrInvestigation
            {
                ActiveScenario = activeScenario, ActiveKeyRateBucket = activeKeyRateBucket,
                Key = "Total",
                Title = "Total SCR",
                Amount = summary.TotalScr,
                Formula = "BSCR = sqrt(v' × Corr × v); Total SCR = BSCR + Operational risk − LAC TP − LAC DT",
                Note = "The first five rows and both matrices show the complete BSCR aggregation before operational risk and loss-absorbing adjustments are applied.",
                MatrixHeaders = [.. bscrLabels],
                Rows =
                [
                    new ScrDetailRow { Item = "Market SCR", Category = "BSCR component", Capital = summary.MarketScr, Base = summary.MarketScr },
                    new ScrDetailRow { Item = "Counterparty default SCR", Category = "BSCR component", Capital = summary.CounterpartyScr, Base = summary.CounterpartyScr },
                    new ScrDetailRow { Item = "Life underwriting SCR", Category = "BSCR component", Capital = summary.LifeUwScr, Base = summary.LifeUwScr },
                    new ScrDetailRow { Item = "Health underwriting SCR", Category = "BSCR component", Capital = summary.HealthUwScr, Base = summary.HealthUwScr },
                    new ScrDetailRow { Item = "Non-life underwriting SCR", Category = "BSCR component", Capital = summary.NonLifeUwScr, Base = summary.NonLifeUwScr },
                    new ScrDetailRow { Item = "Basic SCR", Category = "Aggregated BSCR", Capital = summary.BasicScr, Base = summary.BasicScr, Note = "sqrt(sum of variance-contribution matrix)" },
                    new ScrDetailRow { Item = "Operational risk", Category = "SCR bridge", Capital = summary.OperationalRisk, Base = summary.OperationalRisk },
                    new ScrDetailRow { Item = "LAC technical provisions", Category = "SCR bridge", Capital = -summary.LacTp, Base = summary.LacTp, Note = "Deduction" },
                    new ScrDetailRow { Item = "LAC deferred taxes", Category = "SCR bridge", Capital = -summary.LacDt, Base = summary.LacDt, Note = "Deduction" },
                    new ScrDetailRow { Item = "Total SCR", Category = "Final", Capital = summary.TotalScr, Base = summary.TotalScr }
                ]
            };
            // Each of the five labels adds one row to each matrix. The correlation matrix copies
            // the values of `matrix`, and the contribution matrix holds v_i × v_j × corr_ij.
            for (var i = 0; i < bscrLabels.Length; i++)
            {
                inv.CorrelationMatrix.Add(new MatrixRow
                {
                    Label = bscrLabels[i],
                    Values = Enumerable.Range(0, bscrLabels.Length).Select(j => matrix[i, j]).ToList()
                });
                // With Market 100, Counterparty 50 and a correlation of 0.25, the
                // Market/Counterparty cell is 1250. The sum of all cells is the BSCR squared,
                // which is the quantity the Basic SCR row note takes the square root of.
                inv.ContributionMatrix.Add(new MatrixRow
                {
                    Label = bscrLabels[i],
                    Values = Enumerable.Range(0, bscrLabels.Length).Select(j => values[i] * values[j] * matrix[i, j]).ToList()
                });
            }
            return inv;
        }
        if (normalized is "riskmargin" or "rm")
        {
            // The risk margin comes from `package.RiskMargin`; the summary is not used here,
            // unlike in the SCR branches.
            var rm = package.RiskMargin;
            // There is one row per projection year. Base and Capital both hold the discounted
            // total contribution, Up and Down hold the contributions under the shifted curves,
            // `Exposure` is projected life plus non-life SCR, and `Stress` holds the base discount
            // rate.
            return new ScrInvestigation
            {
                ActiveScenario = activeScenario, ActiveKeyRateBucket = activeKeyRateBucket,
                Key = "RiskMargin",
                Title = "Risk margin",
                Amount = rm.RiskMargin,
                Formula = "sum_t(CoC × projected non-hedgeable SCR_t × taper_t / (1 + RFR_t)^(t+1))",
                Note = "This is a balance-sheet technical-provision item, not an SCR component.",
                Rows = rm.Rows.Select(r => new ScrDetailRow
                {
                    Item = $"Year {r.Year}",
                    Category = "Risk margin runoff",
                    Base = r.TotalContribution,
                    Up = r.UpContribution,
                    Down = r.DownContribution,
                    Exposure = r.ProjectedLifeScr + r.ProjectedNonLifeScr,
                    Stress = r.DiscountRate,
                    Capital = r.TotalContribution,
                    Note = $"Base/Up/Down are discounted risk-margin contributions; Base RFR {r.DiscountRate:P3}, Up {r.UpDiscountRate:P3}, Down {r.DownDiscountRate:P3}; life taper {r.LifeTaper:P2}; non-life taper {r.NonLifeTaper:P2}"
                }).ToList()
            };
        }
        // The message quotes `key` as the caller passed it, not in its normalized form, so a null
        // key appears as empty quotes.
        throw new ArgumentException($"Unknown SCR drilldown key '{key}'.", nameof(key));
    }
}
