/*
 * Computes four capital modules (counterparty default, life, health and non-life underwriting) and
 * returns each as an ScrInvestigation. Each one holds an Amount, explanatory detail rows and, for
 * the underwriting modules, correlation and contribution matrices. Inputs come from
 * RunModel.OtherScrInputs, matched case-insensitively on module, group, item and field for the
 * run's regime, with the last matching row winning. The life, health and non-life modules switch
 * to a portfolio path whenever UnderwritingStressInputs holds rows for that module. All modules
 * share the same helpers: input lookups, symmetric correlation matrices, the √(v'Mv) aggregation
 * and an asset-side catastrophe look-through. That look-through is recomputed on each call and
 * feeds each module's catastrophe sub-module.
 */
using System.Globalization;
using System.Collections.Concurrent;
using MimeNo.Models;
namespace MimeNo.Engine;

/// <summary>
/// Holds no instance state; every public method builds a fresh ScrInvestigation from the RunModel
/// it is given, so calls can be made in any order and repeated.
/// </summary>
public sealed class OtherScrModuleEngine
{
    /// <summary>
    /// Group key under module "Health" for the optional NSLT lapse loss, read with item LapseItem
    /// and field "Loss" by both health paths; a missing row gives a lapse loss of 0.
    /// </summary>
    public const string NsltLapseGroup = "NSLT lapse";
    /// <summary>
    /// Item name shared by the health NSLT lapse lookup and the non-life lapse lookup and detail
    /// row; changing it changes which input rows are found.
    /// </summary>
    public const string LapseItem = "Lapse / discontinuance";
    // Field carrying a portfolio's geographical diversification index (Art 116)
    public const string GeographicalDiversificationField = "GeographicalDiversificationFactor";
    /// <summary>
    /// Used both as a premium/reserve segment name in the non-life row list and as the catastrophe
    /// scenario key to which an optional "Loss" input is added.
    /// </summary>
    public const string NonProportionalPropertyCatItem = "Non-proportional property reinsurance";
    /// <summary>
    /// Looks up a "PD Mapping" row for "CQS n" in the run's regime, taking the last match; with no
    /// row it falls back to PdDefaults, and a CQS outside that table (for example 7) gets 0.042.
    /// Passed as a delegate to the loan-commitment and cash exposure builders so they use the same
    /// mapping.
    /// </summary>
    internal static double ProbabilityOfDefault(RunModel run, int cqs) =>
        run.OtherScrInputs.LastOrDefault(x =>
            x.Regime == run.Regime
            && x.Module.Equals("Counterparty", StringComparison.OrdinalIgnoreCase)
            && x.Group.Equals("PD Mapping", StringComparison.OrdinalIgnoreCase)
            && x.Item.Equals($"CQS {cqs}", StringComparison.OrdinalIgnoreCase)
            && x.Field.Equals("PD", StringComparison.OrdinalIgnoreCase))?.Value
        ?? PdDefaults.GetValueOrDefault(cqs, 0.042);
    /// <summary>
    /// Fallback probabilities of default keyed by credit quality step; keys 7 and 8 are absent, so
    /// they resolve through the 0.042 fallback in ProbabilityOfDefault.
    /// </summary>
    private static readonly Dictionary<int, double> PdDefaults = new() { [0] = 0.00002, [1] = 0.0001, [2] = 0.0005, [3] = 0.0024, [4] = 0.012, [5] = 0.042, [6] = 0.042, [9] = 0.042 };
    /// <summary>
    /// Builds the counterparty module in three stages. Type 1 exposures (named items, derivatives,
    /// loan commitments, cash, Type 1 SFTs) are collected as (PD, LGD) pairs and turned into one
    /// Art 200 variance and a piecewise charge. Type 2 receivables, Type 2 SFTs and qualifying
    /// mortgages are summed linearly. The two results are then combined with a correlation.
    /// </summary>
    public ScrInvestigation Counterparty(RunModel run, IReadOnlyList<AssetResult>? assets = null, IReadOnlyList<AlvirioDerivativeCounterpartyExposure>? derivativeExposures = null)
    {
        // The detailed path needs at least one Counterparty input row for the run's regime;
        // without one the method throws before any calculation.
        if (!HasModule(run, "Counterparty")) throw MissingModule("Counterparty");
        // Only the names in this list matter for the lookups below; each named item needs CQS,
        // ExposureAtDefault and CollateralRecoverables rows under group "Type 1". When
        // derivativeExposures is supplied, even as an empty list, the generic derivative item is
        // dropped so derivatives are counted only through that list.
        var type1Items = new[] { ("Reinsurer A", 1, 55.0, 8.0), ("Bank A", 1, 35.0, 0.0), ("Derivative counterparty", 2, 22.0, 14.0), ("Intermediary balance", 3, 12.0, 1.0), ("Mortgage provider guarantee", 2, 18.0, 5.0) }
            .Where(x => derivativeExposures is null || x.Item1 != "Derivative counterparty").ToArray();
        var pd = PdDefaults;
        var d = new ScrInvestigation { Key = "Counterparty", Title = "Counterparty default SCR", Formula = "sqrt(Type1² + Type2² + 2 × 75% × Type1 × Type2)",
            Note = "Type 1 uses the Art 200 variance (inter-group term across probabilities of default plus the intra-group term) with the 3σ / 5σ / total-LGD rule; Type 2 uses the receivable stresses. Securities-financing transactions are added automatically according to regime/date or explicit override; they are not derivatives." };
        // exposure is the running total of every Type 1 loss-given-default basis and is the
        // threshold base for the 3σ/5σ rule; exposures feeds Article200Variance.
        double exposure = 0; var exposures = new List<(double pd, double lgd)>();
        foreach (var x in type1Items)
        {
            // The CQS input is stored as a number and rounded to the nearest integer, so 2.4
            // becomes 2; the result builds the "CQS n" key used for the PD lookup.
            int cqs = (int)Math.Round(Value(run, "Counterparty", "Type 1", x.Item1, "CQS", x.Item2));
            double exp = Value(run, "Counterparty", "Type 1", x.Item1, "ExposureAtDefault", x.Item3);
            double collateral = Value(run, "Counterparty", "Type 1", x.Item1, "CollateralRecoverables", x.Item4);
            // Collateral larger than the exposure floors the basis at 0 rather than letting it go
            // negative; for example 10 exposure with 12 collateral gives 0.
            double basis = Math.Max(0, exp - collateral);
            // The PD comes from a "PD Mapping" row for this CQS, read through Value, so each CQS
            // used by a named item must have such a row or the call throws.
            double probability = Value(run, "Counterparty", "PD Mapping", $"CQS {cqs}", "PD", pd.GetValueOrDefault(cqs, 0.042));
            // This per-exposure term is shown in the row's Capital column only; the module total
            // uses the grouped Article200Variance result instead.
            double intra = IntraGroupVariance(probability, basis);
            exposure += basis; exposures.Add((probability, basis));
            d.Rows.Add(new ScrDetailRow { Item = x.Item1, Category = "Type 1 exposure", Exposure = exp, Base = basis, Stress = probability, Capital = intra, Rule = $"CQS {cqs}", Note = $"Collateral/recoverables {collateral:N2}; capital column is this exposure's Art 200 intra-group variance term" });
        }
        // Derivative exposures arrive with their PD and LGD already computed; the LGD is taken as
        // the basis unchanged, with no floor at zero.
        foreach (var exposure1 in derivativeExposures ?? [])
        {
            double basis = exposure1.LossGivenDefault, probability = exposure1.ProbabilityOfDefault;
            double intra = IntraGroupVariance(probability, basis);
            exposure += basis; exposures.Add((probability, basis));
            d.Rows.Add(new ScrDetailRow { Item = exposure1.Counterparty, Category = "Derivative type 1 exposure", Exposure = exposure1.DerivativeValue, Base = basis, Stress = probability, Capital = intra, Rule = exposure1.CreditQuality + "; LGD Art 192(3)-(3c) with RM_fin (Art 196)", Note = exposure1.Note + " Capital column is this exposure's Art 200 intra-group variance term." });
        }
        // Loan commitments and cash at bank reuse ProbabilityOfDefault as their CQS-to-PD mapping,
        // and the undrawn amount is the basis.
        foreach (var commitment in LoanCommitments.AlvirioExposures(run, assets, cqs => ProbabilityOfDefault(run, cqs)))
        {
            double basis = commitment.Undrawn, probability = commitment.ProbabilityOfDefault;
            double intra = IntraGroupVariance(probability, basis);
            exposure += basis; exposures.Add((probability, basis));
            d.Rows.Add(new ScrDetailRow { Item = commitment.Borrower, Category = "Loan commitment type 1 exposure", Exposure = commitment.Undrawn, Base = basis, Stress = probability, Capital = intra, Rule = $"CQS {commitment.Cqs}; Art 189(2)(e), LGD Art 192(5)", Note = commitment.Note + " Capital column is this exposure's Art 200 intra-group variance term." });
        }
        // Cash deposits join the same Type 1 pool as the other exposures, with their value as the
        // basis.
        foreach (var cash in CashAndDeposits.AlvirioExposures(run, assets, cqs => ProbabilityOfDefault(run, cqs)))
        {
            double basis = cash.Value, probability = cash.ProbabilityOfDefault;
            double intra = IntraGroupVariance(probability, basis);
            exposure += basis; exposures.Add((probability, basis));
            d.Rows.Add(new ScrDetailRow { Item = cash.Counterparty, Category = "Cash at bank type 1 exposure", Exposure = cash.Value, Base = basis, Stress = probability, Capital = intra, Rule = $"CQS {cash.Cqs}; Art 189(2)", Note = cash.Note + " Capital column is this exposure's Art 200 intra-group variance term." });
        }
        var curves = new CurveSet(run.Curves);
        // Each SFT is calculated once and materialised, so the Type 1 and Type 2 passes below read
        // the same results; a treatment other than "Type 1" or "Type 2" puts the SFT in neither
        // pass.
        var sfts = run.SecuritiesFinancingTransactions.Select(x => (input: x,
            result: SecuritiesFinancingTransactionEngine.Calculate(run, x, curves))).ToList();
        // Type 1 SFTs use the engine's counterparty LGD and PD directly, exactly like the other
        // Type 1 exposures.
        foreach (var sft in sfts.Where(x => x.result.ResolvedCounterpartyTreatment.Equals("Type 1", StringComparison.OrdinalIgnoreCase)))
        {
            double basis = sft.result.CounterpartyLgd, probability = sft.result.CounterpartyPd;
            double intra = IntraGroupVariance(probability, basis);
            exposure += basis; exposures.Add((probability, basis));
            d.Rows.Add(new ScrDetailRow { Item = sft.input.Name, Category = "SFT Type 1 — " + sft.input.TransactionType, Exposure = sft.result.GrossCounterpartyExposure, Base = basis, Stress = probability, Capital = intra, Rule = $"CQS {sft.input.CounterpartyCqs}; {sft.input.LegalAgreement}", Note = $"Eligible received collateral {sft.result.RiskAdjustedCollateral:N2}; eligible netting liability {sft.result.EligibleNettingLiability:N2}; capital column is the Art 200 intra-group variance term." });
        }
        // Worked example for one exposure with PD 0.01 and LGD 100: V_inter ≈ 0.0099² / 0.0249 ×
        // 10000 ≈ 39.36 and V_intra ≈ 0.01485 / 2.49 × 10000 ≈ 59.64, so V ≈ 99.0.
        var (interGroup, intraGroup) = Article200Variance(exposures);
        var type1Variance = interGroup + intraGroup;
        d.Rows.Add(new ScrDetailRow { Item = "Type 1 variance across PDs (V_inter)", Category = "Type 1 summary", Base = interGroup, Capital = interGroup, Rule = "Art 200(2)" });
        d.Rows.Add(new ScrDetailRow { Item = "Type 1 variance within PDs (V_intra)", Category = "Type 1 summary", Base = intraGroup, Capital = intraGroup, Rule = "Art 200(3)" });
        d.Rows.Add(new ScrDetailRow { Item = "Type 1 variance", Category = "Type 1 summary", Base = type1Variance, Capital = type1Variance, Rule = "Art 200: V = V_inter + V_intra", Note = $"V_inter {interGroup:N2} (across probabilities of default); V_intra {intraGroup:N2} (within each probability of default)" });
        // The variance is floored at 0 before the square root so that rounding noise cannot
        // produce NaN.
        double sigma = Math.Sqrt(Math.Max(0, type1Variance));
        // Piecewise rule on σ relative to total exposure. Continuing the example (V ≈ 99, exposure
        // 100): σ ≈ 9.95 is above 7 but not above 20, so the charge is 5σ ≈ 49.75. With σ 5 it
        // would be 15, and with σ 25 the whole 100.
        double type1 = sigma <= 0.07 * exposure ? 3 * sigma : sigma <= 0.20 * exposure ? 5 * sigma : exposure;
        d.Rows.Add(new ScrDetailRow { Item = "Type 1 SCR", Category = "Type 1 summary", Exposure = exposure, Base = sigma, Capital = type1, Rule = "3σ / 5σ / total LGD piecewise", Note = $"Sigma {sigma:N6}" });
        // As in the Type 1 list, only the names here drive the lookups; each receivable needs
        // Balance and PastDueOver3Months rows under group "Type 2".
        var rec = new[] { ("Policyholder receivables", 16.0, false), ("Intermediary receivables", 9.0, true), ("Other receivables", 7.0, false) };
        double type2 = 0;
        foreach (var item in rec)
        {
            double balance = Value(run, "Counterparty", "Type 2", item.Item1, "Balance", item.Item2);
            // The past-due input is numeric; any value of 0.5 or more counts as past due.
            bool old = Value(run, "Counterparty", "Type 2", item.Item1, "PastDueOver3Months", item.Item3 ? 1 : 0) >= .5;
            // Example: a balance of 16 gives 16 × 0.15 = 2.4 when current and 16 × 0.9 = 14.4 when
            // past due more than three months.
            double stress = old ? .9 : .15; double capital = balance * stress; type2 += capital;
            d.Rows.Add(new ScrDetailRow { Item = item.Item1, Category = "Type 2 receivable", Exposure = balance, Stress = stress, Capital = capital, Rule = old ? "90% past-due stress" : "15% Type 2 stress" });
        }
        // Type 2 SFTs are stressed on the engine's counterparty LGD with the same 15%/90% choice,
        // driven by the SFT's own past-due flag.
        foreach (var sft in sfts.Where(x => x.result.ResolvedCounterpartyTreatment.Equals("Type 2", StringComparison.OrdinalIgnoreCase)))
        {
            double stress = sft.input.PastDueOver3Months ? .9 : .15; double capital = sft.result.CounterpartyLgd * stress; type2 += capital;
            d.Rows.Add(new ScrDetailRow { Item = sft.input.Name, Category = "SFT Type 2 — " + sft.input.TransactionType, Exposure = sft.result.GrossCounterpartyExposure, Base = sft.result.CounterpartyLgd, Stress = stress, Capital = capital, Rule = sft.input.PastDueOver3Months ? "90% past-due stress" : "15% Type 2 stress", Note = "EU pre-30 January 2027 automatic treatment unless explicitly overridden. Collateral is not deducted by the Type 2 proxy." });
        }
        // Art 192(2) & Art 202: a directly held qualifying mortgage loan is a Type 2 exposure,
        // protected by the lower of its collateral's risk-adjusted value and 80% of
        // the loan. The residual shortfall is covered at 15%.
        foreach (var m in AlvirioQualifyingMortgages.Exposures(run, assets))
        {
            // The mortgage charge is computed by the mortgage component and added to Type 2 as it
            // stands; only its parts are displayed here.
            type2 += m.Charge;
            d.Rows.Add(new ScrDetailRow { Item = m.Name, Category = "Type 2 — qualifying residential mortgage", Exposure = m.LoanValue,
                Base = m.Lgd, Stress = m.Factor, Capital = m.Charge,
                Rule = "Art 192(2) and Art 202: 15% × max(0, loan − 80% × property value)",
                Note = $"Loan {m.LoanValue:N2}; risk-adjusted property value {m.PropertyValue:N2} ({m.PropertySource}); loss given default {m.Lgd:N2}. Excluded from spread risk and market concentration." });
        }
        d.Rows.Add(new ScrDetailRow { Item = "Type 2 SCR", Category = "Type 2 summary", Base = type2, Capital = type2 });
        // A "Type1|Type2" correlation row must exist under group "Correlation", because Value
        // throws when it is missing.
        double corr = Value(run, "Counterparty", "Correlation", "Type1|Type2", "Correlation", .75);
        // Example: Type 1 50, Type 2 10 and correlation 0.75 give √(2500 + 100 + 750) = √3350 ≈
        // 57.88.
        d.Amount = Math.Sqrt(type1 * type1 + type2 * type2 + 2 * corr * type1 * type2);
        d.Rows.Add(new ScrDetailRow { Item = "Counterparty SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount, Stress = corr, Rule = "Type1 / Type2 correlation" });
        return d;
    }
    /// <summary>
    /// Public entry point with no modelled losses; the internal overload accepts losses from a
    /// stressed re-projection.
    /// </summary>
    public ScrInvestigation Life(RunModel run) => Life(run, null);

    // The losses produced by running the policy terms through a stressed
    // re-projection. They are added to the typed stress inputs of the same
    // submodule before the submodules are aggregated.
    internal sealed record ModelledLifeLosses(string Item, double Bel, double Mortality, double Longevity,
        double Expense, double LapseUp, double LapseDown, double MassLapse, double Catastrophe, string Note)
    {
    }

    /// <summary>
    /// Maps modelled losses onto the shared row layout. Capital is the largest of the seven losses;
    /// the record has no disability or revision loss to show.
    /// </summary>
    private static ScrDetailRow ModelledRow(ModelledLifeLosses x) => new()
    {
        Item = x.Item,
        Category = "Calculated on the policy terms",
        Exposure = x.Bel,
        Base = x.Mortality,
        Up = x.Longevity,
        Stress = x.Expense,
        Capital = new[] { x.Mortality, x.Longevity, x.Expense, x.LapseUp, x.LapseDown, x.MassLapse, x.Catastrophe }.Max(),
        Rule = "Art 137–143 on the block's projection",
        Note = $"Mort {x.Mortality:N1}; Long {x.Longevity:N1}; Exp {x.Expense:N1}; Lapse up/down/mass {x.LapseUp:N1}/{x.LapseDown:N1}/{x.MassLapse:N1}; Cat {x.Catastrophe:N1}. {x.Note}"
    };

    /// <summary>
    /// Picks between two paths. When any UnderwritingStressInputs row belongs to "Life", the
    /// portfolio path is used and the OtherScrInputs module check is skipped. Otherwise the
    /// detailed OtherScrInputs scenario losses are summed per sub-module and aggregated with the
    /// life correlation matrix.
    /// </summary>
    internal ScrInvestigation Life(RunModel run, IReadOnlyList<ModelledLifeLosses>? modelled)
    {
        // A null list is treated as empty, so the loops and sums below never see null.
        modelled ??= [];
        var portfolios = run.UnderwritingStressInputs.Where(x => x.Module.Equals("Life", StringComparison.OrdinalIgnoreCase)).ToList();
        if (portfolios.Count > 0) return LifePortfolio(run, portfolios, modelled);
        if (!HasModule(run, "Life")) throw MissingModule("Life");
        // The names fix which blocks are looked up; each block needs nine fields under group
        // "Scenario losses" (BEL plus the eight losses), or Value throws.
        var rows = new[] {
            LifeRow("Term assurance",85,12,0,1,2,0,3,1,8,4), LifeRow("Whole life",60,5,2,0,2,0,2,2,5,2),
            LifeRow("Immediate annuities",390,0,28,0,6,9,1,4,6,0), LifeRow("Deferred annuities / pensions",180,1,15,0,4,5,3,5,10,0),
            LifeRow("Participating savings",210,1,3,0,8,0,8,10,18,1), LifeRow("Unit-linked with guarantees",90,1,2,0,4,0,6,8,12,1), LifeRow("Disability income",55,2,0,14,3,0,2,1,4,1) };
        var d = new ScrInvestigation { Key = "Life", Title = "Life underwriting SCR", Formula = "sqrt(v' × LifeCorr × v)", Note = "Scenario losses are revaluation outputs; lapse uses the maximum of lapse-up, lapse-down and mass-lapse totals." };
        // One running total per sub-module; lapse keeps its three directions apart so the choice
        // of direction is made on portfolio totals, not block by block.
        double mort = 0, longev = 0, dis = 0, exp = 0, rev = 0, lapseUp = 0, lapseDown = 0, massLapse = 0, cat = 0;
        foreach (var r in rows)
        {
            // Every field is read through Value, so any missing field for any block stops the
            // whole module with an exception naming the key.
            double bel = Value(run, "Life", "Scenario losses", r.Item1, "BEL", r.Item2);
            double m = Value(run, "Life", "Scenario losses", r.Item1, "MortalityLoss", r.Item3); mort += m;
            double l = Value(run, "Life", "Scenario losses", r.Item1, "LongevityLoss", r.Item4); longev += l;
            double dd = Value(run, "Life", "Scenario losses", r.Item1, "DisabilityLoss", r.Item5); dis += dd;
            double e = Value(run, "Life", "Scenario losses", r.Item1, "ExpenseLoss", r.Item6); exp += e;
            double re = Value(run, "Life", "Scenario losses", r.Item1, "RevisionLoss", r.Item7); rev += re;
            double up = Value(run, "Life", "Scenario losses", r.Item1, "LapseUpLoss", r.Item8.Item1); lapseUp += up;
            double down = Value(run, "Life", "Scenario losses", r.Item1, "LapseDownLoss", r.Item8.Item2); lapseDown += down;
            double mass = Value(run, "Life", "Scenario losses", r.Item1, "MassLapseLoss", r.Item8.Item3); massLapse += mass;
            double c = Value(run, "Life", "Scenario losses", r.Item1, "CatLoss", r.Item8.Item4); cat += c;
            // The row's Capital is the largest single scenario loss for the block; it is for
            // display only and does not feed the aggregation.
            d.Rows.Add(new ScrDetailRow { Item = r.Item1, Category = "Business / scenario losses", Exposure = bel, Base = m, Up = l, Down = dd, Stress = e,
                Capital = new[]{ m, l, dd, e, re, up, down, mass, c }.Max(), Rule = "See Note",
                Note = $"Mort {m:N1}; Long {l:N1}; Dis {dd:N1}; Exp {e:N1}; Rev {re:N1}; Lapse up/down/mass {up:N1}/{down:N1}/{mass:N1}; Cat {c:N1}" });
        }
        // Modelled losses add to the same totals; they carry no disability or revision loss, so
        // those totals come only from the scenario rows.
        foreach (var x in modelled)
        {
            mort += x.Mortality; longev += x.Longevity; exp += x.Expense;
            lapseUp += x.LapseUp; lapseDown += x.LapseDown; massLapse += x.MassLapse; cat += x.Catastrophe;
            d.Rows.Add(ModelledRow(x));
        }
        // Life-catastrophe losses from insurance-linked assets or fund look-through are added to
        // the catastrophe total only.
        foreach (var x in CatastropheExposures(run).Where(x => x.Module.Equals("Life catastrophe", StringComparison.OrdinalIgnoreCase)))
        {
            cat += x.Loss;
            d.Rows.Add(new ScrDetailRow { Item = x.Item, Category = "ILS look-through — life catastrophe", Exposure = x.Exposure, Base = x.Loss, Capital = x.Loss, Rule = x.Peril + "; " + x.Region, Note = "Asset-side catastrophe loss added to the directly held life-catastrophe scenario; ordinary interest/spread risk remains in market SCR." });
        }
        // Lapse is the worst of the three portfolio totals. For example, up 30, down 15 and mass
        // 50 give 50.
        double lapse = Math.Max(lapseUp, Math.Max(lapseDown, massLapse));
        string[] names = ["Mortality", "Longevity", "Disability", "Expense", "Revision", "Lapse", "Catastrophe"];
        double[] v = [mort, longev, dis, exp, rev, lapse, cat];
        // The vector order must match the names order, because LifeCorrelation builds its pairs by
        // index into names.
        var corr = LifeCorrelation(run, names); d.Amount = Aggregate(v, corr);
        // The sub-module rows are inserted at position 0 so they come before the per-block rows in
        // the output.
        var detail = names.Select((n, i) => new ScrDetailRow { Item = n, Category = "Life submodule", Base = v[i], Capital = v[i], Rule = "Aggregation vector" }).ToList(); d.Rows.InsertRange(0, detail); d.Rows.Add(new ScrDetailRow { Item = "Life underwriting SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount });
        // MatrixHeaders has to be set before AddMatrices, which labels each matrix row from it by
        // index.
        d.MatrixHeaders = [.. names]; AddMatrices(d, v, corr); return d;
    }
    /// <summary>
    /// Health combines three parts. NSLT is the segment premium/reserve charge together with the
    /// lapse charge, SLT comes from the sub-module losses, and catastrophe comes from the scenario
    /// losses. The three are combined with pairwise correlations. A "Health" portfolio input
    /// switches to HealthPortfolio before the module check.
    /// </summary>
    public ScrInvestigation Health(RunModel run)
    {
        var portfolios = run.UnderwritingStressInputs.Where(x => x.Module.Equals("Health", StringComparison.OrdinalIgnoreCase)).ToList();
        if (portfolios.Count > 0) return HealthPortfolio(run, portfolios);
        if (!HasModule(run, "Health")) throw MissingModule("Health");
        var d = new ScrInvestigation { Key = "Health", Title = "Health underwriting SCR", Formula = "sqrt(NSLT² + SLT² + Cat² + 2×50%×NSLT×SLT + 2×25%×SLT×Cat + 2×25%×NSLT×Cat)", Note = "NSLT health = √(premium and reserve² + lapse²) (Art 145) with the Annex XV segment correlation (0.5); SLT health sub-modules combined with the Art 151 matrix; health catastrophe scenarios combined as in Art 160." };
        var nsltLines = new[] { ("Medical expense", 70.0, 45.0, 0.05, 0.05), ("Income protection", 35.0, 30.0, 0.085, 0.14), ("Workers' compensation", 25.0, 40.0, 0.08, 0.11) };
        // Annex XV: different NSLT health segments have correlation 0.5.
        var n = new List<double>(); var names = new List<string>();
        foreach (var x in nsltLines)
        {
            // The three listed segments are required, and each needs NetPremium, NetReserve,
            // PremiumSigma and ReserveSigma rows under group "NSLT".
            double nav = Value(run, "Health", "NSLT", x.Item1, "NetPremium", x.Item2);
            double resv = Value(run, "Health", "NSLT", x.Item1, "NetReserve", x.Item3);
            double ps = Value(run, "Health", "NSLT", x.Item1, "PremiumSigma", x.Item4);
            double rs = Value(run, "Health", "NSLT", x.Item1, "ReserveSigma", x.Item5);
            // v is p² + r² + 2 × 0.5 × p × r. Example: premium 70 at 5% gives 3.5 and reserve 45
            // at 5% gives 2.25, so v = 12.25 + 5.0625 + 7.875 = 25.1875 and σ ≈ 5.02.
            double p = nav * ps, r = resv * rs;
            double v = p * p + r * r + p * r;
            n.Add(Math.Sqrt(Math.Max(0, v))); names.Add(x.Item1);
            // The row shows 3σ as the standalone segment charge, but n stores σ so the correlation
            // is applied before the single 3× scaling.
            d.Rows.Add(new ScrDetailRow { Item = x.Item1, Category = "NSLT premium/reserve", Exposure = nav + resv, Base = p, Up = r, Stress = Math.Sqrt(v), Capital = 3 * Math.Sqrt(v), Rule = "3 × segment sigma", Note = $"Premium σ {ps:P2}; reserve σ {rs:P2}" });
        }
        // Annex XIV: business outside the three lines above is entered under the
        // fourth NSLT segment; its sigmas default to 17%.
        string other = SolvencyIiStandardParameters.NsltHealthSegments[3];
        // Unlike the three listed segments, the fourth one is optional: both volumes default to 0.
        double otherPremium = ValueOrDefault(run, "Health", "NSLT", other, "NetPremium", 0);
        double otherReserve = ValueOrDefault(run, "Health", "NSLT", other, "NetReserve", 0);
        // The segment joins the aggregation only with a positive premium or reserve, so an absent
        // or zero segment does not add a matrix row.
        if (otherPremium > 0 || otherReserve > 0)
        {
            double ps = ValueOrDefault(run, "Health", "NSLT", other, "PremiumSigma", 0.17);
            double rs = ValueOrDefault(run, "Health", "NSLT", other, "ReserveSigma", 0.17);
            double p = otherPremium * ps, r = otherReserve * rs;
            double v = p * p + r * r + p * r;
            n.Add(Math.Sqrt(Math.Max(0, v))); names.Add(other);
            d.Rows.Add(new ScrDetailRow { Item = other, Category = "NSLT premium/reserve", Exposure = otherPremium + otherReserve, Base = p, Up = r, Stress = Math.Sqrt(v), Capital = 3 * Math.Sqrt(v), Rule = "3 × segment sigma", Note = $"Premium σ {ps:P2}; reserve σ {rs:P2} (Annex XIV default 17% / 17%)" });
        }
        // Every pair defaults to 0.5; a Health "Correlation" row keyed "A|B" or "B|A" on segment
        // names replaces a single pair.
        double[,] annexXv = SegmentCorrelationMatrix(run, "Health", names, string.Empty, (_, _) => 0.5);
        // Example: two segments with σ 5 and σ 4 at 0.5 give √(25 + 16 + 20) ≈ 7.81, so the charge
        // is ≈ 23.43.
        double nsltPremiumReserve = 3 * Aggregate(n, annexXv);
        d.Rows.Add(CorrelationSummaryRow("NSLT segment correlation (Annex XV)", names, annexXv, "Annex XV: 0.5 between any two segments"));
        // Only reports a legacy single-value correlation if one was supplied; the computed amount
        // does not read it.
        AddLegacyUniformCorrelationRow(d, run, "Health", "NSLT inter-segment", "the Annex XV segment correlation");
        // The lapse loss is optional and is floored at 0, so a negative input cannot reduce the
        // NSLT charge.
        double nsltLapse = Math.Max(0, ValueOrDefault(run, "Health", NsltLapseGroup, LapseItem, "Loss", 0));
        // Example: premium/reserve 30 and lapse 40 give NSLT √(900 + 1600) = 50.
        double nslt = Math.Sqrt(nsltPremiumReserve * nsltPremiumReserve + nsltLapse * nsltLapse);
        var slt = new[] { ("Mortality", 2.0), ("Longevity", 3.0), ("Disability-morbidity", 14.0), ("Expense", 4.0), ("Revision", 1.0), ("Lapse", 3.0) };
        var lv = new List<double>();
        // Each of the six SLT sub-modules needs a "Loss" row under group "SLT".
        foreach (var x in slt) { double v = Value(run, "Health", "SLT", x.Item1, "Loss", x.Item2); lv.Add(v); d.Rows.Add(new ScrDetailRow { Item = x.Item1, Category = "SLT scenario", Base = v, Capital = v }); }
        var sl = SltHealthCorrelation(run);
        // Aggregate pairs lv[i] with row i of the matrix, so this list must stay in the same order
        // as SltHealthSubModules.
        double sltPooled = Aggregate(lv, sl);
        d.Rows.Add(CorrelationSummaryRow("SLT health correlation (Art 151)", SolvencyIiStandardParameters.SltHealthSubModules, sl, "Art 151 matrix; pairs not listed are 0"));
        AddLegacyUniformCorrelationRow(d, run, "Health", "SLT general", "the Art 151 matrix");
        // Art 157–160: the mass accident, accident concentration and pandemic
        // scenarios are combined as √(Σ scenario²).
        var cats = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["Mass accident"] = Value(run, "Health", "Catastrophe", "Mass accident", "Loss", run.Regime == Regime.UK ? 9 : 8),
            ["Accident concentration"] = Value(run,"Health","Catastrophe","Accident concentration","Loss",5),
            ["Pandemic"] = Value(run,"Health","Catastrophe","Pandemic","Loss",run.Regime==Regime.UK?13:12)
        };
        // Look-through catastrophe losses of insurance-linked assets join the matching scenario.
        foreach (var x in CatastropheExposures(run).Where(x => x.Module.Equals("Health catastrophe", StringComparison.OrdinalIgnoreCase)))
        {
            // Any peril containing "Pandemic" goes to the pandemic scenario; every other health
            // catastrophe peril joins accident concentration.
            string k = x.Peril.Contains("Pandemic", StringComparison.OrdinalIgnoreCase) ? "Pandemic" : "Accident concentration";
            // GetValueOrDefault keeps this correct even if the key were missing, in which case it
            // starts from 0.
            cats[k] = cats.GetValueOrDefault(k) + x.Loss;
            d.Rows.Add(new ScrDetailRow { Item = x.Item, Category = "ILS look-through — " + k, Exposure = x.Exposure, Base = x.Loss, Capital = x.Loss, Rule = x.Peril + "; " + x.Region, Note = "Asset-side catastrophe loss is added to the matching directly held health-catastrophe scenario." });
        }
        var catLosses = new List<double>();
        foreach (var pair in cats)
        {
            double v = pair.Value;
            catLosses.Add(v);
            d.Rows.Add(new ScrDetailRow { Item = pair.Key, Category = "Health catastrophe", Base = v, Capital = v, Rule = "Loss of all portfolios under this scenario" });
        }
        // The scenarios are treated as independent. Example: 8, 5 and 12 give √(64 + 25 + 144) ≈
        // 15.26.
        double c = Math.Sqrt(catLosses.Sum(x => x * x));
        // The three cross correlations are required inputs in the detailed path; the portfolio
        // path reads them with defaults instead.
        double corrNsltSlt = Value(run, "Health", "Correlation", "NSLT|SLT", "Correlation", .5);
        double corrSltCat = Value(run, "Health", "Correlation", "SLT|Cat", "Correlation", .25);
        double corrNsltCat = Value(run, "Health", "Correlation", "NSLT|Cat", "Correlation", .25);
        // The amount is the three-by-three correlated sum of the NSLT, SLT and catastrophe
        // charges; lapse is already inside the NSLT charge.
        d.Amount = Math.Sqrt(nslt * nslt + sltPooled * sltPooled + c * c
            + 2 * corrNsltSlt * nslt * sltPooled + 2 * corrSltCat * sltPooled * c + 2 * corrNsltCat * nslt * c);
        // The sub-module summaries are inserted at the top so they come before the segment, SLT
        // and scenario rows.
        d.Rows.InsertRange(0, HealthSubmoduleRows(nsltPremiumReserve, nsltLapse, nslt, sltPooled, c));
        d.Rows.Add(new ScrDetailRow { Item = "Health underwriting SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount });
        d.MatrixHeaders = ["NSLT", "SLT", "Cat"];
        // The symmetric matrix is built from the same three correlations used in Amount, so the
        // contribution matrix entries add up to Amount².
        double[,] hm = { { 1, corrNsltSlt, corrNsltCat }, { corrNsltSlt, 1, corrSltCat }, { corrNsltCat, corrSltCat, 1 } };
        AddMatrices(d, [nslt, sltPooled, c], hm);
        return d;
    }
    /// <summary>
    /// Non-life builds the premium/reserve charge from the twelve segments, takes the lapse loss
    /// from an input, and combines the catastrophe scenarios through the Art 119 groups. Only
    /// premium/reserve and catastrophe are correlated; lapse is independent. A "NonLife" portfolio
    /// input switches to NonLifePortfolio first.
    /// </summary>
    public ScrInvestigation NonLife(RunModel run)
    {
        var portfolios = run.UnderwritingStressInputs.Where(x => x.Module.Equals("NonLife", StringComparison.OrdinalIgnoreCase)).ToList();
        if (portfolios.Count > 0) return NonLifePortfolio(run, portfolios);
        if (!HasModule(run, "NonLife")) throw MissingModule("NonLife");
        var d = new ScrInvestigation { Key = "NonLife", Title = "Non-life underwriting SCR", Formula = "sqrt(PR² + Lapse² + Cat² + 2×25%×PR×Cat)", Note = "Premium and reserve risk: 3 × √(Σ Annex IV correlation × σV × σV) over the Annex II segments, with the optional geographical diversification of Art 116; lapse; catastrophe scenarios combined as in Art 119." };
        var rows = new[] { ("Motor vehicle liability",90.0,140.0,.10,.09), ("Other motor",80.0,55.0,.08,.08), ("Marine, aviation and transport",35.0,45.0,.15,.11), ("Fire and other property damage",110.0,80.0,.08,.10), ("General liability",65.0,120.0,.14,.11), ("Credit and suretyship",20.0,25.0,.12,.19), ("Legal expenses",18.0,12.0,.07,.12), ("Assistance",22.0,8.0,.09,.20), ("Miscellaneous financial loss",28.0,30.0,.13,.20), ("Non-proportional casualty reinsurance",15.0,20.0,.17,.20), ("Non-proportional MAT reinsurance",8.0,12.0,.17,.20), (NonProportionalPropertyCatItem,12.0,15.0,.17,.20) };
        var prv = new List<double>();
        foreach (var x in rows)
        {
            double nav = Value(run, "NonLife", "Premium reserve", x.Item1, "NetPremium", x.Item2);
            double resv = Value(run, "NonLife", "Premium reserve", x.Item1, "NetReserve", x.Item3);
            double ps = Value(run, "NonLife", "Premium reserve", x.Item1, "PremiumSigma", x.Item4);
            double rs = Value(run, "NonLife", "Premium reserve", x.Item1, "ReserveSigma", x.Item5);
            // Each segment's variance uses an implicit premium–reserve correlation of 0.5, written
            // as p² + r² + p × r.
            double p = nav * ps, r = resv * rs; double v = p * p + r * r + p * r;
            double diversification = ValueOrDefault(run, "NonLife", "Premium reserve", x.Item1,
                GeographicalDiversificationField, 1.0);
            // With no diversification row the index is 1.0; the row text only mentions the factor
            // when it is below 1.
            double volume = SolvencyIiStandardParameters.GeographicalVolumeFactor(diversification);
            double standalone = Math.Sqrt(Math.Max(0, v)) * volume; prv.Add(standalone);
            d.Rows.Add(new ScrDetailRow { Item = x.Item1, Category = "Premium/reserve LoB", Exposure = nav + resv, Base = p, Up = r, Stress = standalone, Capital = 3 * standalone,
                Rule = volume < 1 ? "3 × segment sigma × geographical volume factor" : "3 × segment sigma",
                Note = $"Premium σ {ps:P2}; reserve σ {rs:P2}" + (volume < 1 ? $"; geographical diversification index {diversification:0.####} gives volume factor {volume:0.####}" : string.Empty) });
        }
        double[,] annexIv = SolvencyIiStandardParameters.NonLifeSegmentCorrelation();
        // The Annex IV matrix is indexed by position, so the rows list must follow the segment
        // order of NonLifeSegmentCorrelation; the names are passed so that pair overrides can be
        // matched.
        var m = SegmentCorrelationMatrix(run, "NonLife", [.. rows.Select(x => x.Item1)], string.Empty, (i, j) => annexIv[i, j]);
        // Standalone values are σ × volume factor; the single 3× after aggregation turns them into
        // the premium/reserve charge.
        double premiumReserve = 3 * Aggregate(prv, m);
        d.Rows.Add(CorrelationSummaryRow("Segment correlation (Annex IV)", [.. rows.Select(x => x.Item1)], m, "Annex IV matrix (0.25 or 0.5 per pair)"));
        AddLegacyUniformCorrelationRow(d, run, "NonLife", "Premium reserve inter-LoB", "the Annex IV segment correlation matrix");
        // The lapse loss is a required input under group "Lapse".
        double lapse = Value(run, "NonLife", "Lapse", LapseItem, "Loss", 6);
        d.Rows.Add(new ScrDetailRow { Item = LapseItem, Category = "Lapse", Base = lapse, Capital = lapse });
        // Art 119: the catastrophe scenario losses of a portfolio are combined by
        // summation per peril group (natural / non-proportional property /
        // man-made / other non-life) before the groups are combined as a diversified sum of
        // squares — not added linearly. The look-through ILS losses join their scenario.
        var cats = new[] { ("Natural cat — windstorm", 22.0), ("Natural cat — flood", 14.0), ("Natural cat — earthquake", 9.0), ("Natural cat — hail / subsidence", 5.0), ("Man-made — motor liability", 8.0), ("Man-made — fire / aviation / marine", 12.0), ("Other catastrophe", 4.0) };
        var scenarioDefaults = new[] { ("Natural cat — windstorm", 25.0), ("Natural cat — flood", 18.0), ("Natural cat — earthquake", 10.0), ("Natural cat — hail / subsidence", 7.0), ("Man-made — motor liability", 8.0), ("Man-made — fire / aviation / marine", 12.0), ("Other catastrophe", 4.0) };
        // The regime chooses which scenario list drives the lookups; every listed scenario needs a
        // "Loss" row, and the dictionary is case-insensitive so later keys match regardless of
        // case.
        var catastrophes = (run.Regime == Regime.UK ? scenarioDefaults : cats).ToDictionary(x => x.Item1, x => Value(run, "NonLife", "Catastrophe", x.Item1, "Loss", x.Item2), StringComparer.OrdinalIgnoreCase);
        foreach (var x in CatastropheExposures(run).Where(x => x.Module.Equals("Non-life catastrophe", StringComparison.OrdinalIgnoreCase)))
        {
            // An ILS peril is mapped to a scenario label; any label that is not already a scenario
            // key goes to "Other catastrophe", so += always finds an existing entry.
            string scenario = AlternativeInvestmentEngine.NonLifeScenarioLabel(x.Peril);
            if (!catastrophes.ContainsKey(scenario)) scenario = "Other catastrophe";
            catastrophes[scenario] += x.Loss;
            d.Rows.Add(new ScrDetailRow { Item = x.Item, Category = "ILS look-through — " + scenario, Exposure = x.Exposure, Base = x.Loss, Capital = x.Loss, Rule = x.Peril + "; " + x.Region, Note = "Asset-side catastrophe loss is added to the matching directly held non-life catastrophe scenario; market/spread risk is retained separately." });
        }
        // Art 120/127 keep non-proportional property catastrophe treaties in the
        // natural catastrophe group.
        var nonProportionalCat = FindInput(run, "NonLife", "Catastrophe", NonProportionalPropertyCatItem, "Loss");
        // This input is optional; when it is present its loss is added under the non-proportional
        // property key, which is created at 0 if it is absent.
        if (nonProportionalCat != null)
            catastrophes[NonProportionalPropertyCatItem] = catastrophes.GetValueOrDefault(NonProportionalPropertyCatItem) + nonProportionalCat.Value;
        foreach (var pair in catastrophes)
        {
            double v = pair.Value;
            d.Rows.Add(new ScrDetailRow { Item = pair.Key, Category = "Catastrophe", Base = v, Capital = v,
                Rule = CatastropheGroupWords(pair.Key) });
        }
        // Item5 of the returned tuple is the combined catastrophe charge; the other four are the
        // group subtotals shown in the summary rows.
        var group = SolvencyIiStandardParameters.CombineNonLifeCatastrophe(catastrophes.Select(x => (x.Key, x.Value)));
        double catScr = group.Item5;
        d.Rows.AddRange(NonLifeCatastropheSummaryRows(group));
        // Art 114: the correlation between premium/reserve and catastrophe risk.
        double corrPrCat = Value(run, "NonLife", "Correlation", "PremiumReserve|Cat", "Correlation", .25);
        // Example: premium/reserve 60, lapse 6, catastrophe 30 and correlation 0.25 give √(3600 +
        // 36 + 900 + 900) ≈ 73.73.
        d.Amount = Math.Sqrt(premiumReserve * premiumReserve + lapse * lapse + catScr * catScr + 2 * corrPrCat * premiumReserve * catScr);
        d.Rows.InsertRange(0, [new ScrDetailRow { Item = "Premium/reserve SCR", Category = "Non-life submodule", Base = premiumReserve, Capital = premiumReserve, Rule = "3 × √(Σ Annex IV correlation × σV × σV)" }, new ScrDetailRow { Item = "Lapse SCR", Category = "Non-life submodule", Base = lapse, Capital = lapse }, new ScrDetailRow { Item = "Catastrophe SCR", Category = "Non-life submodule", Base = catScr, Capital = catScr, Rule = "Art 119: √((natural + non-proportional property)² + man-made² + other²)" }]);
        d.Rows.Add(new ScrDetailRow { Item = "Non-life underwriting SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount });
        d.MatrixHeaders = ["Premium/reserve", "Lapse", "Cat"]; double[,] m2 = { { 1, 0, corrPrCat }, { 0, 1, 0 }, { corrPrCat, 0, 1 } }; AddMatrices(d, [premiumReserve, lapse, catScr], m2); return d;
    }

    /// <summary>
    /// Sums portfolio stress losses and modelled losses per sub-module, adds life-catastrophe
    /// look-through losses, and aggregates with LifeCorrelationWithDefaults. Here every correlation
    /// is optional, unlike the detailed path.
    /// </summary>
    private static ScrInvestigation LifePortfolio(RunModel run, IReadOnlyList<UnderwritingStressInput> rows, IReadOnlyList<ModelledLifeLosses> modelled)
    {
        var d = new ScrInvestigation { Key = "Life", Title = "Life underwriting SCR — portfolio stress inputs", Formula = "sqrt(v' × LifeCorr × v)", Note = "Portfolio-level underwriting stress inputs. Stress losses may be supplied directly from stressed BEL/reinsurance calculations; when this table is blank, the detailed OtherScrInputs are used." };
        // The row's exposure prefers the net BEL and uses the gross BEL only when the net is not
        // positive; Capital is the largest of the nine losses, floored at 0.
        foreach (var r in rows)
            d.Rows.Add(new ScrDetailRow { Item = r.Portfolio, Category = "Portfolio stress input", Exposure = r.NetBel > 0 ? r.NetBel : r.GrossBel, Base = r.MortalityLoss, Up = r.LongevityLoss, Down = r.DisabilityLoss, Stress = r.ExpenseLoss, Capital = Math.Max(new[] { r.MortalityLoss, r.LongevityLoss, r.DisabilityLoss, r.ExpenseLoss, r.RevisionLoss, r.LapseUpLoss, r.LapseDownLoss, r.MassLapseLoss, r.CatastropheLoss }.Max(), 0), Rule = "Direct stressed loss", Note = r.Note });
        foreach (var r in modelled)
            d.Rows.Add(ModelledRow(r));
        // Disability and revision come only from the portfolio rows, because the modelled record
        // has no such fields.
        double mort = rows.Sum(x => x.MortalityLoss) + modelled.Sum(x => x.Mortality);
        double longev = rows.Sum(x => x.LongevityLoss) + modelled.Sum(x => x.Longevity);
        double dis = rows.Sum(x => x.DisabilityLoss), exp = rows.Sum(x => x.ExpenseLoss) + modelled.Sum(x => x.Expense), rev = rows.Sum(x => x.RevisionLoss);
        double lapseUp = modelled.Sum(x => x.LapseUp), lapseDown = modelled.Sum(x => x.LapseDown), massLapse = modelled.Sum(x => x.MassLapse);
        // Lapse is the largest of four totals: up, down, mass, and the rows' undirected LapseLoss
        // plus the worst modelled direction. Example: rows up 10, down 5, mass 0 and LapseLoss 8,
        // with modelled 3/7/2, give max(13, 12, 2, 15) = 15.
        double lapse = Math.Max(rows.Sum(x => x.LapseUpLoss) + lapseUp, Math.Max(rows.Sum(x => x.LapseDownLoss) + lapseDown, Math.Max(rows.Sum(x => x.MassLapseLoss) + massLapse, rows.Sum(x => x.LapseLoss) + Math.Max(lapseUp, Math.Max(lapseDown, massLapse)))));
        double cat = rows.Sum(x => x.CatastropheLoss) + modelled.Sum(x => x.Catastrophe);
        // The look-through catastrophe losses are added on top of the portfolio and modelled
        // catastrophe totals.
        foreach (var x in CatastropheExposures(run).Where(x => x.Module.Equals("Life catastrophe", StringComparison.OrdinalIgnoreCase))) cat += x.Loss;
        // The seven-entry vector must keep the order of names, because the matrix pairs are set by
        // index.
        string[] names = ["Mortality", "Longevity", "Disability", "Expense", "Revision", "Lapse", "Catastrophe"]; double[] vector = [mort, longev, dis, exp, rev, lapse, cat]; var m = LifeCorrelationWithDefaults(run, names);
        d.Amount = Aggregate(vector, m); d.MatrixHeaders = [.. names]; AddMatrices(d, vector, m);
        d.Rows.InsertRange(0, names.Select((n, i) => new ScrDetailRow { Item = n, Category = "Life submodule", Base = vector[i], Capital = vector[i], Rule = "Portfolio aggregation vector" }).ToList());
        d.Rows.Add(new ScrDetailRow { Item = "Life underwriting SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount }); return d;
    }
    /// <summary>
    /// Works from the portfolio rows. Each portfolio's NSLT requirement is placed in a segment by
    /// name, the SLT losses are summed per sub-module, and the catastrophe losses are pooled per
    /// named scenario. Cross correlations default to 0.5/0.25/0.25 when no input is given.
    /// </summary>
    private static ScrInvestigation HealthPortfolio(RunModel run, IReadOnlyList<UnderwritingStressInput> rows)
    {
        var d = new ScrInvestigation { Key = "Health", Title = "Health underwriting SCR — portfolio stress inputs", Formula = "sqrt(NSLT² + SLT² + Cat² + correlations)", Note = "Portfolio-level health inputs; PremiumReserveLoss can be supplied directly, or premiums/reserves and sigma assumptions can be supplied for the transparent proxy. Portfolios are placed in the Annex XIV segments by name (Annex XV correlation 0.5); SLT losses use the Art 151 matrix; catastrophe losses are added within each named scenario (a blank scenario is one common event)." };

        var nslt = new List<(string item, double requirement)>();
        foreach (var r in rows)
        {
            // A positive direct premium/reserve loss overrides the sigma proxy; zero or a negative
            // value falls back to the proxy.
            double directLoss = r.PremiumReserveLoss;
            double premium = r.Premiums * r.PremiumSigma, reserve = r.Reserves * r.ReserveSigma;
            double variance = premium * premium + reserve * reserve + premium * reserve;
            // Example: premiums 100 at 10% and reserves 50 at 20% give variance 100 + 100 + 100 =
            // 300, so the proxy is 3 × 17.32 ≈ 51.96.
            double proxy = directLoss > 0 ? directLoss : 3 * Math.Sqrt(Math.Max(0, variance));
            // The requirement is stored divided by 3 so that segment pooling works on σ-scale
            // values and the single 3× after aggregation restores the charge.
            nslt.Add((r.Portfolio, proxy / 3));
            d.Rows.Add(new ScrDetailRow { Item = r.Portfolio, Category = "Portfolio stress input", Exposure = r.NetBel > 0 ? r.NetBel : r.GrossBel, Base = proxy, Up = r.MortalityLoss + r.LongevityLoss + r.DisabilityLoss + r.ExpenseLoss + r.RevisionLoss, Down = Math.Max(Math.Max(r.LapseUpLoss, r.LapseDownLoss), Math.Max(r.MassLapseLoss, r.LapseLoss)), Stress = r.CatastropheLoss, Capital = Math.Max(proxy, Math.Max(r.CatastropheLoss, r.MortalityLoss + r.LongevityLoss + r.DisabilityLoss + r.ExpenseLoss + r.RevisionLoss)), Rule = directLoss > 0 ? "Direct premium/reserve stress loss" : "3 × premium/reserve sigma proxy", Note = r.Note });
        }

        // Annex XV pools different NSLT health segments through segment correlation 0.5.
        var nsltSegments = PortfolioSegments(run, "Health", nslt, SolvencyIiStandardParameters.NsltHealthSegmentIndex,
            SolvencyIiStandardParameters.NsltHealthSegments, (_, _) => 0.5,
            0.5);
        // Portfolios in the same segment have already been summed linearly by PortfolioSegments;
        // only different segments diversify at 0.5.
        double premiumReserve = 3 * Aggregate(nsltSegments.Values, nsltSegments.Correlation);
        d.Rows.Add(CorrelationSummaryRow("NSLT segment correlation (Annex XV)", nsltSegments.Names, nsltSegments.Correlation, "Portfolios placed in segments by name; 0.5 between different segments"));
        AddLegacyUniformCorrelationRow(d, run, "Health", "NSLT inter-segment", "the Annex XV segment correlation");
        // NSLT lapse still comes from OtherScrInputs (default 0, floored at 0) and combines with
        // premium/reserve as √(PR² + lapse²).
        double lapse = Math.Max(0, ValueOrDefault(run, "Health", NsltLapseGroup, LapseItem, "Loss", 0)); double nslt_ = Math.Sqrt(premiumReserve * premiumReserve + lapse * lapse);

        // The SLT lapse entry is the largest of the LapseLoss, up, down and mass totals over all
        // portfolios; the vector order must match SltHealthSubModules.
        double[] slt = [rows.Sum(x => x.MortalityLoss), rows.Sum(x => x.LongevityLoss), rows.Sum(x => x.DisabilityLoss), rows.Sum(x => x.ExpenseLoss), rows.Sum(x => x.RevisionLoss), Math.Max(rows.Sum(x => x.LapseLoss), Math.Max(rows.Sum(x => x.LapseUpLoss), Math.Max(rows.Sum(x => x.LapseDownLoss), rows.Sum(x => x.MassLapseLoss)))) ];
        // Art 151: the SLT health sub-modules are pooled with the Art 151 matrix.
        var sltCorrelation = SltHealthCorrelation(run); double sltPooled = Aggregate(slt, sltCorrelation);
        d.Rows.Add(CorrelationSummaryRow("SLT health correlation (Art 151)", SolvencyIiStandardParameters.SltHealthSubModules, sltCorrelation, "Art 151 matrix; pairs not listed are 0"));
        AddLegacyUniformCorrelationRow(d, run, "Health", "SLT general", "the Art 151 matrix");

        // Art 157–159: losses from one catastrophe scenario are pooled by summation;
        // different scenarios (including an unnamed catastrophe column, taken as
        // one common scenario) are then combined as in Art 119.
        var catLosses = CatastropheScenarioLosses(rows);

        // The label goes to pandemic or accident concentration; AddIlsScenarioLoss may instead
        // merge the loss into a portfolio scenario whose name matches the peril, and the row is
        // labelled with the key actually used.
        foreach (var x in CatastropheExposures(run).Where(x => x.Module.Equals("Health catastrophe", StringComparison.OrdinalIgnoreCase))) { string s = AddIlsScenarioLoss(catLosses, x.Peril.Contains("Pandemic", StringComparison.OrdinalIgnoreCase) ? "Pandemic" : "Accident concentration", x.Peril, x.Loss); d.Rows.Add(new ScrDetailRow { Item = x.Item, Category = "ILS look-through — " + s, Exposure = x.Exposure, Base = x.Loss, Capital = x.Loss, Rule = x.Peril + "; " + x.Region, Note = "Asset-side catastrophe loss added to the matching health catastrophe scenario." }); }
        foreach (var pair in catLosses)
        {
            d.Rows.Add(new ScrDetailRow { Item = pair.Key, Category = "Health catastrophe scenario", Base = pair.Value, Capital = pair.Value, Rule = "Sum of the portfolio losses under this scenario" });
        }
        // Scenarios are independent: the charge is the square root of the sum of squared scenario
        // totals, and an empty dictionary gives 0.
        double cat = Math.Sqrt(catLosses.Values.Sum(x => x * x));
        // These correlations are optional here, so a portfolio-only setup needs no Health
        // correlation rows.
        double corrNsltSlt = ValueOrDefault(run, "Health", "Correlation", "NSLT|SLT", "Correlation", .5), corrSltCat = ValueOrDefault(run, "Health", "Correlation", "SLT|Cat", "Correlation", .25), corrNsltCat = ValueOrDefault(run, "Health", "Correlation", "NSLT|Cat", "Correlation", .25);
        d.Amount = Math.Sqrt(Math.Max(0, nslt_ * nslt_ + sltPooled * sltPooled + cat * cat + 2 * corrNsltSlt * nslt_ * sltPooled + 2 * corrSltCat * sltPooled * cat + 2 * corrNsltCat * nslt_ * cat));
        d.Rows.InsertRange(0, HealthSubmoduleRows(premiumReserve, lapse, nslt_, sltPooled, cat));
        d.Rows.Add(new ScrDetailRow { Item = "Health underwriting SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount });
        d.MatrixHeaders = ["NSLT", "SLT", "Cat"]; double[,] matrix = { { 1, corrNsltSlt, corrNsltCat }, { corrNsltSlt, 1, corrSltCat }, { corrNsltCat, corrSltCat, 1 } };
        AddMatrices(d, [nslt_, sltPooled, cat], matrix); return d;
    }
    /// <summary>
    /// Sets the premium/reserve proxies (with a geographical factor when not direct), places
    /// portfolios in Annex II segments by name, sums lapse losses, and pools catastrophe losses per
    /// scenario before the Art 119 grouping.
    /// </summary>
    private static ScrInvestigation NonLifePortfolio(RunModel run, IReadOnlyList<UnderwritingStressInput> rows)
    {
        var d = new ScrInvestigation { Key = "NonLife", Title = "Non-life underwriting SCR — portfolio stress inputs", Formula = "sqrt(PR² + Lapse² + Cat² + 2×corr×PR×Cat)", Note = "Portfolio-level non-life inputs; PremiumReserveLoss can be supplied directly or derived from premiums/reserves and sigma assumptions. Portfolios are placed in the Annex II segments by name and combined with the Annex IV matrix (0.5 for a portfolio whose segment is not recognised); catastrophe losses are added within each named scenario and the scenarios combined as in Art 119." };
        var premiumReserve = new List<(string item, double requirement)>();
        foreach (var r in rows)
        {
            double premium = r.Premiums * r.PremiumSigma, reserve = r.Reserves * r.ReserveSigma;
            // A direct loss is used as supplied; the diversification lookup is skipped for it and
            // the volume factor does not scale it.
            bool direct = r.PremiumReserveLoss > 0;
            double diversification = direct ? 1 : ValueOrDefault(run, "NonLife", "Premium reserve", r.Portfolio,
                GeographicalDiversificationField, 1.0);
            double volume = SolvencyIiStandardParameters.GeographicalVolumeFactor(diversification);
            // As in the health path, the σ-scale value proxy / 3 is kept for pooling and
            // multiplied by 3 again after aggregation.
            double proxy = direct ? r.PremiumReserveLoss
                : 3 * Math.Sqrt(Math.Max(0, premium * premium + reserve * reserve + premium * reserve)) * volume; premiumReserve.Add((r.Portfolio, proxy / 3));
            // A negative index means the name matched no segment; the rule text says so, and the
            // portfolio becomes its own segment in PortfolioSegments.
            int segment = SolvencyIiStandardParameters.NonLifeSegmentIndex(r.Portfolio);
            string placement = segment >= 0 ? "; segment " + SolvencyIiStandardParameters.NonLifeSegments[segment]
                : "; segment not recognised from the portfolio name";
            d.Rows.Add(new ScrDetailRow { Item = r.Portfolio, Category = "Portfolio stress input", Exposure = r.Premiums + r.Reserves, Base = proxy, Up = r.LapseLoss, Down = r.CatastropheLoss, Capital = Math.Max(proxy, Math.Max(r.LapseLoss, r.CatastropheLoss)), Rule = (direct ? "Direct premium/reserve stress loss" : volume < 1 ? "3 × premium/reserve sigma proxy × geographical volume factor" : "3 × premium/reserve sigma proxy") + placement, Note = r.Note });
        }
        // Annex IV: correlations between different segments; 0.5 when a portfolio
        // cannot be placed in a segment from its name.
        double[,] annexIv = SolvencyIiStandardParameters.NonLifeSegmentCorrelation();
        var prSegments = PortfolioSegments(run, "NonLife", premiumReserve, SolvencyIiStandardParameters.NonLifeSegmentIndex,
            SolvencyIiStandardParameters.NonLifeSegments, (i, j) => annexIv[i, j], 0.5);
        // Example: two segments at σ 10 and 8 with correlation 0.25 give √(100 + 64 + 40) ≈ 14.28,
        // so the charge is ≈ 42.85.
        double premiumReserve3 = 3 * Aggregate(prSegments.Values, prSegments.Correlation);
        d.Rows.Add(CorrelationSummaryRow("Segment correlation (Annex IV)", prSegments.Names, prSegments.Correlation, "Portfolios placed in segments by name; Annex IV between segments, 0.5 for a portfolio not recognised"));
        AddLegacyUniformCorrelationRow(d, run, "NonLife", "Premium reserve inter-LoB", "the Annex IV segment correlation matrix");
        // Lapse is a plain sum of the portfolio lapse losses, with no floor.
        double lapse = rows.Sum(x => x.LapseLoss);
        var catLosses = CatastropheScenarioLosses(rows);
        foreach (var x in CatastropheExposures(run).Where(x => x.Module.Equals("Non-life catastrophe", StringComparison.OrdinalIgnoreCase)))
        {
            string s = AddIlsScenarioLoss(catLosses, AlternativeInvestmentEngine.NonLifeScenarioLabel(x.Peril), x.Peril, x.Loss);
            d.Rows.Add(new ScrDetailRow { Item = x.Item, Category = "ILS look-through — " + s, Exposure = x.Exposure, Base = x.Loss, Capital = x.Loss, Rule = x.Peril + "; " + x.Region, Note = "Asset-side catastrophe loss added to the matching non-life catastrophe scenario; market and spread risk are kept separately." });
        }
        foreach (var pair in catLosses)
        {
            double v = pair.Value;
            d.Rows.Add(new ScrDetailRow { Item = pair.Key, Category = "Catastrophe scenario", Base = v, Capital = v, Rule = CatastropheGroupWords(pair.Key) + "; sum of the portfolio losses under this scenario" });
        }
        // Art 119: the natural, non-proportional property, man-made and
        // other catastrophe scenarios combine as √((natural + non-proportional property)² + man-made² + other²).
        var group = SolvencyIiStandardParameters.CombineNonLifeCatastrophe(
            catLosses.Select(x => (x.Key, x.Value)));
        double cat = group.Item5;
        d.Rows.AddRange(NonLifeCatastropheSummaryRows(group));
        // Optional here; without an input the premium/reserve–catastrophe correlation is 0.25.
        double corrPrCat = ValueOrDefault(run, "NonLife", "Correlation", "PremiumReserve|Cat", "Correlation", .25);
        d.Amount = Math.Sqrt(Math.Max(0, premiumReserve3 * premiumReserve3 + lapse * lapse + cat * cat + 2 * corrPrCat * premiumReserve3 * cat));
        d.Rows.InsertRange(0, [new ScrDetailRow { Item = "Premium/reserve SCR", Category = "Non-life submodule", Base = premiumReserve3, Capital = premiumReserve3, Rule = "3 × √(Σ Annex IV correlation × σV × σV)" }, new ScrDetailRow { Item = "Lapse SCR", Category = "Non-life submodule", Base = lapse, Capital = lapse }, new ScrDetailRow { Item = "Catastrophe SCR", Category = "Non-life submodule", Base = cat, Capital = cat, Rule = "Art 119: √((natural + non-proportional property)² + man-made² + other²)" }]);
        d.Rows.Add(new ScrDetailRow { Item = "Non-life underwriting SCR", Category = "Module total", Base = d.Amount, Capital = d.Amount });
        d.MatrixHeaders = ["Premium/reserve", "Lapse", "Cat"]; double[,] m = { { 1, 0, corrPrCat }, { 0, 1, 0 }, { corrPrCat, 0, 1 } }; AddMatrices(d, [premiumReserve3, lapse, cat], m); return d;
    }
    /// <summary>
    /// Returns the last matching input row for the run's regime, or null; callers use null to tell
    /// "not supplied" apart from a zero value.
    /// </summary>
    private static OtherScrInput? FindInput(RunModel run, string module, string group, string item, string field)
        => run.OtherScrInputs.LastOrDefault(x => x.Regime == run.Regime && x.Module.Equals(module, StringComparison.OrdinalIgnoreCase)
            && x.Group.Equals(group, StringComparison.OrdinalIgnoreCase) && x.Item.Equals(item, StringComparison.OrdinalIgnoreCase)
            && x.Field.Equals(field, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Tries "prefix+A|B" and then "prefix+B|A". The prefix goes only before the first name, for
    /// example "SLT Mortality|Longevity" then "SLT Longevity|Mortality"; with neither present the
    /// standard value is used.
    /// </summary>
    private static double PairCorrelation(RunModel run, string module, string prefix, string first, string second, double standard)
        => FindInput(run, module, "Correlation", prefix + first + "|" + second, "Correlation")?.Value
           ?? FindInput(run, module, "Correlation", prefix + second + "|" + first, "Correlation")?.Value ?? standard;
    // Builds a symmetric correlation matrix. The standard pairs are supplied by
    // Annex IV/XV/Art 151; a "A|B" Correlation row for a pair overrides it.
    private static double[,] SegmentCorrelationMatrix(RunModel run, string module, IReadOnlyList<string> names,
        string prefix, Func<int, int, double> standard)
    {
        // Only the upper triangle is looked up, and each result is mirrored, so the matrix is
        // symmetric with 1 on the diagonal.
        int n = names.Count; var matrix = new double[n, n];
        for (int i = 0; i < n; i++) { matrix[i, i] = 1.0; for (int j = i + 1; j < n; j++) matrix[j, i] = matrix[i, j] = PairCorrelation(run, module, prefix, names[i], names[j], standard(i, j)); }
        return matrix;
    }
    /// <summary>
    /// Wraps the Art 151 standard matrix with pair overrides; the "SLT " prefix keeps SLT keys
    /// apart from NSLT segment pairs in the same Health Correlation group.
    /// </summary>
    internal static double[,] SltHealthCorrelation(RunModel run)
    {
        double[,] standard = SolvencyIiStandardParameters.SltHealthCorrelation();
        return SegmentCorrelationMatrix(run, "Health", SolvencyIiStandardParameters.SltHealthSubModules, "SLT ", (i, j) => standard[i, j]);
    }
    // Groups the portfolios by the segment read from their names (Annex II/XIV),
    // sums the requirements of portfolios in one segment, and builds the Annex
    // matrix between the segments; a portfolio that cannot be placed gets its own
    // segment and is correlated at the supplied unmatched value with every other one. The
    // named correlation overrides can still replace a pair.
    private static (List<string> Names, List<double> Values, double[,] Correlation) PortfolioSegments(
        RunModel run, string module, IReadOnlyList<(string item, double requirement)> items,
        Func<string, int> segmentIndex, IReadOnlyList<string> segmentNames, Func<int, int, double> standard,
        double unmatched)
    {
        // Segments keep the order in which their first portfolio appears, which is also the order
        // of the names, values and matrix rows returned.
        var segments = new List<(string name, int index, double requirement)>();
        foreach (var (item, requirement) in items)
        {
            int index = segmentIndex(item);
            // Only recognised segments are merged. For example, two motor portfolios mapped to the
            // same segment become one entry whose requirement is their linear sum, while every
            // unrecognised portfolio is added separately under its own name.
            int existing = index >= 0 ? segments.FindIndex(g => g.index == index) : -1;
            if (existing >= 0)
                segments[existing] = (segments[existing].name, index, segments[existing].requirement + requirement);
            else
                segments.Add((index >= 0 ? segmentNames[index] : item, index, requirement));
        }
        int count = segments.Count;
        var matrix = new double[count, count];
        for (int i = 0; i < count; i++)
        {
            matrix[i, i] = 1.0;
            for (int j = i + 1; j < count; j++)
            {
                // The standard Annex value applies only when both entries are recognised segments;
                // otherwise the unmatched value is used, and named overrides are still checked
                // first.
                double fallback = segments[i].index >= 0 && segments[j].index >= 0
                    ? standard(segments[i].index, segments[j].index) : unmatched;
                matrix[j, i] = matrix[i, j] = PairCorrelation(run, module, string.Empty,
                    segments[i].name, segments[j].name, fallback);
            }
        }
        // The three lists share one index order and are handed straight to Aggregate and
        // CorrelationSummaryRow.
        return (segments.Select(x => x.name).ToList(), segments.Select(x => x.requirement).ToList(), matrix);
    }
    // Lists the non-zero off-diagonal pairs of the correlation matrix used.
    private static ScrDetailRow CorrelationSummaryRow(string title, IReadOnlyList<string> names, double[,] matrix, string rule)
    {
        // Pairs whose correlation magnitude is 1e-12 or less are left out. Values are printed in
        // invariant culture with up to two decimals, so 0.25 appears as "0.25" and 0.5 as "0.5".
        var pairs = new List<string>();
        for (int i = 0; i < names.Count; i++) for (int j = i + 1; j < names.Count; j++) if (Math.Abs(matrix[i, j]) > 1e-12) pairs.Add($"{names[i]} / {names[j]} {matrix[i, j].ToString("0.##", CultureInfo.InvariantCulture)}");
        return new ScrDetailRow { Item = title, Category = "Correlation", Rule = rule, Note = pairs.Count == 0 ? "All pairs 0" : string.Join("; ", pairs) };
    }
    /// <summary>
    /// Adds an informational row only when a legacy uniform correlation row exists; none of the
    /// calculations read this value.
    /// </summary>
    private static void AddLegacyUniformCorrelationRow(ScrInvestigation detail, RunModel run, string module, string item, string replacement)
    {
        var legacy = FindInput(run, module, "Correlation", item, "Correlation"); if (legacy is null) return;
        detail.Rows.Add(new ScrDetailRow { Item = "Uniform correlation \"" + item + "\" (not used)", Category = "Correlation", Base = legacy.Value, Stress = legacy.Value, Rule = "Replaced by " + replacement, Note = "A single correlation for every pair is no longer applied. To change one entry of the standard matrix, add a Correlation row for that pair (\"A|B\")." });
    }
    /// <summary>
    /// Five summary rows in a fixed order, inserted at the top of both health results.
    /// </summary>
    private static ScrDetailRow[] HealthSubmoduleRows(double premiumReserve, double lapse, double nslt, double slt, double cat)
        => [
            new() { Item = "NSLT premium/reserve SCR", Category = "Health submodule", Base = premiumReserve, Capital = premiumReserve, Rule = "3 × √(Σ Annex XV correlation × σV × σV)" },
            new() { Item = "NSLT lapse SCR", Category = "Health submodule", Base = lapse, Capital = lapse, Rule = "Art 150: loss under the discontinuance of 40% of the policies (supplied loss)" },
            new() { Item = "NSLT health SCR", Category = "Health submodule", Base = nslt, Capital = nslt, Rule = "Art 145: √(premium and reserve² + lapse²)" },
            new() { Item = "SLT health SCR", Category = "Health submodule", Base = slt, Capital = slt, Rule = "Art 151 correlation matrix" },
            new() { Item = "Health catastrophe SCR", Category = "Health submodule", Base = cat, Capital = cat, Rule = "Art 160: √(Σ scenario²)" }];
    /// <summary>
    /// The label depends only on how the parameters component classifies the scenario name; any
    /// name it does not place in the first three groups is labelled as other non-life catastrophe.
    /// </summary>
    private static string CatastropheGroupWords(string scenario)
        => SolvencyIiStandardParameters.ClassifyNonLifeCatastrophe(scenario) switch
        {
            SolvencyIiStandardParameters.NonLifeCatastropheGroup.Natural => "Natural catastrophe peril (Art 120)",
            SolvencyIiStandardParameters.NonLifeCatastropheGroup.NonProportionalProperty => "Non-proportional property reinsurance (Art 127)",
            SolvencyIiStandardParameters.NonLifeCatastropheGroup.ManMade => "Man-made event (Art 128)",
            _ => "Other non-life catastrophe (Art 134–135)"
        };
    /// <summary>
    /// Always yields the natural, man-made and other rows; the non-proportional property row
    /// appears only when that subtotal is positive.
    /// </summary>
    private static IEnumerable<ScrDetailRow> NonLifeCatastropheSummaryRows((double Natural,
        double NonProportionalProperty, double ManMade, double Other, double Total) group)
    {
        yield return new ScrDetailRow { Item = "Natural catastrophe", Category = "Catastrophe sub-module",
            Base = group.Natural, Capital = group.Natural, Rule = "Art 120: √(Σ peril²)" };
        if (group.NonProportionalProperty > 0)
            yield return new ScrDetailRow { Item = "Non-proportional property reinsurance catastrophe",
                Category = "Catastrophe sub-module", Base = group.NonProportionalProperty,
                Capital = group.NonProportionalProperty, Rule = "Art 127; added to natural catastrophe" };
        yield return new ScrDetailRow { Item = "Man-made catastrophe", Category = "Catastrophe sub-module",
            Base = group.ManMade, Capital = group.ManMade, Rule = "Art 128: √(Σ event²)" };
        yield return new ScrDetailRow { Item = "Other non-life catastrophe", Category = "Catastrophe sub-module",
            Base = group.Other, Capital = group.Other,
            Rule = "Art 134–135, scenarios treated as independent" };
    }
    /// <summary>
    /// Only rows with a positive catastrophe loss count. Names are trimmed and compared without
    /// case, so " Flood" and "flood" pool together, and all blank names share one common scenario.
    /// </summary>
    private static Dictionary<string, double> CatastropheScenarioLosses(IEnumerable<UnderwritingStressInput> rows)
    {
        var scenarios = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in rows.Where(x => x.CatastropheLoss > 0))
        {
            // A blank or whitespace scenario name falls into the shared common scenario.
            string name = string.IsNullOrWhiteSpace(s.CatastropheScenario) ? "Common catastrophe scenario (no scenario named)" : s.CatastropheScenario.Trim();
            scenarios[name] = scenarios.GetValueOrDefault(name) + s.CatastropheLoss;
        }
        return scenarios;
    }
    /// <summary>
    /// Adds an ILS loss to a scenario and returns the key used, so the caller's row names the
    /// scenario the loss actually joined.
    /// </summary>
    private static string AddIlsScenarioLoss(Dictionary<string, double> scenarios, string label, string peril, double loss)
    {
        string perilKey = SolvencyIiStandardParameters.Normalise(peril);
        // Match order: first a key equal to the label ignoring case; then, if the normalised peril
        // is non-empty, the first key whose normalised form contains the peril or is contained in
        // it.
        string? key = scenarios.Keys.FirstOrDefault(k => k.Equals(label, StringComparison.OrdinalIgnoreCase))
                      ?? (perilKey.Length == 0 ? null : scenarios.Keys.FirstOrDefault(k =>
                      {
                          string kKey = SolvencyIiStandardParameters.Normalise(k);
                          return kKey.Length > 0 && (kKey.Contains(perilKey, StringComparison.Ordinal)
                                                     || perilKey.Contains(kKey, StringComparison.Ordinal));
                      }));
        // With no match, the label itself becomes a new scenario key starting from 0.
        key ??= label;
        scenarios[key] = scenarios.GetValueOrDefault(key) + loss;
        return key;
    }
    // Art 200(3): the intra-group variance of one exposure in a probability-of-
    // default group. The term 1.5 × p × (1 − p) / (2.5 − p) × LGD² is zero when p is 0, 1 or at least 2.5,
    // so a defaulted exposure (p ≥ 2.5) carries no intra-group variance.
    internal static double IntraGroupVariance(double pd, double lgd)
        => pd >= 2.5 ? 0 : 1.5 * pd * (1 - pd) / (2.5 - pd) * lgd * lgd;
    // Art 200: the probability-of-default engine adds the inter-group variance
    // V_inter (the term 1.25 × (p_i + p_j) − p_i * p_j over the probability-of-default pairs) to the
    // intra-group variance V_intra. Exposures with the same probability of
    // default are grouped first. Returns (V_inter, V_intra).
    internal static (double InterGroup, double IntraGroup) Article200Variance(
        IReadOnlyList<(double Pd, double Lgd)> exposures)
    {
        // Exposures with a non-positive PD or LGD are left out. PDs are rounded to 12 decimals
        // before grouping, so float noise such as 0.0024 versus 0.0024000000000001 does not split
        // a group.
        var groups = exposures.Where(x => x.Lgd > 0 && x.Pd > 0)
            .GroupBy(x => Math.Round(x.Pd, 12))
            .Select(g => (Pd: g.Key, Lgd: g.Sum(x => x.Lgd), SquaredLgd: g.Sum(x => x.Lgd * x.Lgd)))
            .ToList();
        double interGroup = 0, intraGroup = 0;
        foreach (var first in groups)
        {
            foreach (var second in groups)
            {
                // The double loop visits ordered pairs, including each group with itself, so every
                // cross pair counts twice; the guard skips a non-positive denominator.
                double pqPlus = 1.25 * (first.Pd + second.Pd) - first.Pd * second.Pd;
                if (pqPlus > 0)
                    interGroup += first.Pd * (1 - first.Pd) * second.Pd * (1 - second.Pd) / pqPlus
                                  * first.Lgd * second.Lgd;
            }
            // The intra term uses the sum of squared LGDs in the group, not the square of the
            // summed LGD.
            intraGroup += 1.5 * first.Pd * (1 - first.Pd) / (2.5 - first.Pd) * first.SquaredLgd;
        }
        return (interGroup, intraGroup);
    }
    /// <summary>
    /// Every listed pair is read with a default, so the portfolio path runs without correlation
    /// inputs. Keys are only "names[i]|names[j]" with i &lt; j, for example "Mortality|Longevity".
    /// The 13 listed pairs can be overridden; all other pairs stay 0.
    /// </summary>
    private static double[,] LifeCorrelationWithDefaults(RunModel run, string[] names) { var m = new double[names.Length, names.Length]; void P(int i, int j, double d) { var v = ValueOrDefault(run, "Life", "Correlation", names[i] + "|" + names[j], "Correlation", d); m[i, j] = m[j, i] = v; } for (int i = 0; i < names.Length; i++) m[i, i] = 1; P(0, 1, -.25);P(0, 2, .25);P(0, 3, .25);P(0, 6, .25);P(1, 3, .25);P(1, 4, .25);P(1, 5, .25);P(2, 3, .5);P(2, 6, .25);P(3, 4, .5);P(3, 5, .5);P(3, 6, .25);P(5, 6, .25); return m; }
    /// <summary>
    /// One catastrophe-linked exposure: Module routes it to life, health or non-life, and Peril and
    /// Region are used for scenario matching and row text.
    /// </summary>
    private sealed record CatastropheExposure(string Item, string Module, string Peril, string Region, double Exposure, double Loss);
    /// <summary>
    /// Scans the assets that are not look-through-only. Catastrophe-linked fixed income is valued
    /// directly; fund holdings go through look-through. Only positive stressed losses are kept, and
    /// callers filter the list by Module.
    /// </summary>
    private static List<CatastropheExposure> CatastropheExposures(RunModel run)
    {
        var result = new List<CatastropheExposure>();
        var curves = new CurveSet(run.Curves);
        var spread = new SpreadRiskCalculator(run.SpreadParameters);
        foreach (var asset in run.Assets.Where(x => !x.LookThroughOnly))
        {
            // A catastrophe-linked asset is handled here and then skipped by continue, so it is
            // never also treated as a fund.
            if (AlternativeInvestmentEngine.IsCatastropheLinkedFixedIncome(asset))
            {
                double fx0 = FxConverter.Rate(run, asset.Currency, run.ReportingCurrency);
                // The market value is converted into the reporting currency, and its absolute
                // value is the exposure base for the stress.
                double direct = Math.Abs(SolvencyCalculationEngine.EffectiveMarketValue(asset) * fx0);
                double loss = AlternativeInvestmentEngine.CatastropheStressLossBase(run, asset, direct);
                if (loss > 0)
                    result.Add(new CatastropheExposure(asset.Name, AlternativeInvestmentEngine.CatastropheModuleOf(asset),
                        asset.AlternativePeril, asset.AlternativeRegion, direct, loss));
                continue;
            }
            // Anything that is not a fund and not catastrophe-linked adds nothing here.
            if (!asset.IsFund) continue;
            var fund = run.Funds.FirstOrDefault(x => x.FundId.Equals(asset.FundId, StringComparison.OrdinalIgnoreCase));
            // A fund identifier with no matching fund record is skipped silently.
            if (fund is null) continue;
            double scale = SolvencyCalculationEngine.EffectiveMarketValue(asset);
            // The look-through profile is scaled to the absolute value of the holding in the
            // reporting currency.
            double target = Math.Abs(scale * FxConverter.Rate(run, asset.Currency, run.ReportingCurrency));
            // A fresh case-insensitive set is passed for each fund profile; only underlying lines
            // with a positive catastrophe loss are kept.
            foreach (var exposure in FundLookThroughValuation.Profile(run, fund.FundId, curves, spread, new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Select(x => x.Scale(target)).Where(x => x.CatastropheStressLoss > 0))
            {
                // When a look-through line refers to an asset held directly, that asset's module,
                // peril and region are used; otherwise the line's own module is used and the peril
                // defaults to "Other catastrophe".
                var directAsset = run.Assets.FirstOrDefault(x => x.Id.Equals(exposure.ReferenceId, StringComparison.OrdinalIgnoreCase));
                string module = directAsset is not null ? AlternativeInvestmentEngine.CatastropheModuleOf(directAsset) : exposure.CatastropheModule;
                string peril = directAsset?.AlternativePeril ?? "Other catastrophe";
                string region = directAsset?.AlternativeRegion ?? string.Empty;
                result.Add(new CatastropheExposure($"{asset.Name} → {exposure.ReferenceName}", module, peril, region, Math.Abs(exposure.BaseValue), exposure.CatastropheStressLoss));
            }
        }
        return result;
    }
    /// <summary>
    /// Packs the lapse-up, lapse-down, mass-lapse and catastrophe losses into a nested tuple as
    /// Item8, which the scenario-loss loop reads as Item8.Item1 to Item8.Item4.
    /// </summary>
    private static (string, double, double, double, double, double, double, (double, double, double, double)) LifeRow(string n, double bel, double m, double l, double d, double e, double r, double lu, double ld, double ml, double c) => (n, bel, m, l, d, e, r, (lu, ld, ml, c));
    /// <summary>
    /// Detailed-path life matrix. Twelve of the listed pairs are read through Value and must exist
    /// as "names[i]|names[j]" rows, while Lapse|Catastrophe defaults to 0.25. Unlisted pairs stay
    /// 0.
    /// </summary>
    private static double[,] LifeCorrelation(RunModel run, string[] names)
    { var m = new double[names.Length, names.Length]; void P(int i, int j, double d) { var v = Value(run, "Life", "Correlation", names[i] + "|" + names[j], "Correlation", d); m[i, j] = m[j, i] = v; } for (int i = 0; i < names.Length; i++) m[i, i] = 1; P(0, 1, -.25);P(0, 2, .25);P(0, 3, .25);P(0, 6, .25);P(1, 3, .25);P(1, 4, .25);P(1, 5, .25);P(2, 3, .5);P(2, 6, .25);P(3, 4, .5);P(3, 5, .5);P(3, 6, .25);m[5,6]=m[6,5]=ValueOrDefault(run,"Life","Correlation",names[5]+"|"+names[6],"Correlation",.25);return m; }
    /// <summary>
    /// Requires MatrixHeaders to be at least as long as the vector. Each contribution cell is v_i ×
    /// v_j × m_ij, so all cells add up to the squared amount before the zero floor.
    /// </summary>
    private static void AddMatrices(ScrInvestigation d, double[] vector, double[,] matrix)
    {
        for (int i = 0; i < vector.Length; i++) { d.CorrelationMatrix.Add(new MatrixRow { Label = d.MatrixHeaders[i], Values = Enumerable.Range(0, vector.Length).Select(j => matrix[i, j]).ToList() }); d.ContributionMatrix.Add(new MatrixRow { Label = d.MatrixHeaders[i], Values = Enumerable.Range(0, vector.Length).Select(j => vector[i] * vector[j] * matrix[i, j]).ToList() }); }
    }
    /// <summary>
    /// Computes √(v'Mv) with a floor at 0. Example: v = [3, 4] with correlation 0.5 gives 9 + 16 +
    /// 12 = 37, so the result is ≈ 6.08.
    /// </summary>
    private static double Aggregate(IReadOnlyList<double> v, double[,] m)
    { double sum = 0; for (int i = 0; i < v.Count; i++) for (int j = 0; j < v.Count; j++) sum += v[i] * v[j] * m[i, j]; return Math.Sqrt(Math.Max(0, sum)); }
    /// <summary>
    /// True when any input row for the run's regime names this module, whatever its group or field.
    /// </summary>
    private static bool HasModule(RunModel run, string module) => run.OtherScrInputs.Any(x => x.Regime == run.Regime && x.Module.Equals(module, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Builds, without throwing, the exception the callers throw when a detailed module has no
    /// inputs for the regime.
    /// </summary>
    private static InvalidOperationException MissingModule(string module) => new($"OtherScrInputs is missing the required current-format module '{module}'. Import the current template and populate the detailed module inputs.");
    /// <summary>
    /// Optional lookup: same matching as FindInput, returning the supplied fallback when no row
    /// matches.
    /// </summary>
    private static double ValueOrDefault(RunModel run, string module, string group, string item, string field, double fallback) => run.OtherScrInputs.LastOrDefault(x => x.Regime == run.Regime && x.Module.Equals(module, StringComparison.OrdinalIgnoreCase) && x.Group.Equals(group, StringComparison.OrdinalIgnoreCase) && x.Item.Equals(item, StringComparison.OrdinalIgnoreCase) && x.Field.Equals(field, StringComparison.OrdinalIgnoreCase))?.Value ?? fallback;
    /// <summary>
    /// Required lookup: the last matching row's value, or an InvalidOperationException that names
    /// the regime, module, group, item and field that are missing.
    /// </summary>
    private static double Value(RunModel run, string module, string group, string item, string field, double fallback) { var v = run.OtherScrInputs.LastOrDefault(x => x.Regime == run.Regime && x.Module.Equals(module, StringComparison.OrdinalIgnoreCase) && x.Group.Equals(group, StringComparison.OrdinalIgnoreCase) && x.Item.Equals(item, StringComparison.OrdinalIgnoreCase) && x.Field.Equals(field, StringComparison.OrdinalIgnoreCase)); if (v is null) throw new InvalidOperationException($"OtherScrInputs is missing required current-format input: {run.Regime} / {module} / {group} / {item} / {field}."); return v.Value; }
}
