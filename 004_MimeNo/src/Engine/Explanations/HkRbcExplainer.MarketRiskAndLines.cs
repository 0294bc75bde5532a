/*
 * Builds the explanation sections for the Hong Kong RBC market risk scenario rows, the premium and
 * reserve risk line rows (mortgage insurance lines take their own path) and the natural
 * catastrophe exposure rows. Each section is stored in the ExplanationContext under a key made
 * from the row's identifying fields. Inside a section, a builder records the row's stored figures
 * as inputs, and each input returns a reference string. Later Derive calls put those references
 * into spreadsheet-style formulas through {0}, {1} placeholders, so each derivation points back at
 * its inputs. Every section ends by covering its result type, setting the headline to the final
 * reference and building.
 */
using System.Linq;
using MimeNo.Engine.Canada;
using MimeNo.Engine.HongKong;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Explains the Hong Kong RBC market risk, life insurance risk, premium and reserve risk and catastrophe values.
/// One value at a time: what it means, where it comes from, the inputs and the factors actually used,
/// the formula with values and the result.
/// </summary>
public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The key includes Part, Risk and Direction, so the up and down directions of the same risk in
    /// the same part get separate sections.
    /// </summary>
    private static ExplanationSection MarketRiskSection(HkRbcMarketRiskResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"HKRBC|market|{row.Part}|{row.Risk}|{row.Direction}", () => BuildMarketRisk(row, ctx));

    /// <summary>
    /// The loss comes from one of three branches: the amended equity split into infrastructure and
    /// other equity; the infrastructure row taking its share of the Equity row's liability change;
    /// or the plain fall in net assets.
    /// </summary>
    private static ExplanationSection BuildMarketRisk(HkRbcMarketRiskResult row, ExplanationContext ctx)
    {
        var package = Package(ctx);
        var summary = package.Summary;
        var book = Book(ctx);
        bool amended = Amended(ctx);
        var v = NewBuilder(ctx);
        // A row with a direction gets a label such as "Interest rate (up)" for Risk "Interest
        // rate" and Direction "Up". An empty direction leaves only the risk name.
        string scenario = row.Direction.Length > 0 ? $"{row.Risk} ({row.Direction.ToLowerInvariant()})" : row.Risk;
        // The risk names must match row.Risk exactly, including the em dash in the infrastructure
        // name. Any other name, Currency among them, falls to the general market risk reference.
        var regulation = row.Risk switch
        {
            "Interest rate" => Regulation.HkRbc.InterestRate,
            "Credit spread" => Regulation.HkRbc.CreditSpread,
            "Equity" => Regulation.HkRbc.Equity,
            "Equity — eligible infrastructure" => Regulation.HkRbc.EquityInfrastructure,
            "Property" => Regulation.HkRbc.Property,
            "Currency" => Regulation.HkRbc.Currency,
            _ => Regulation.HkRbc.MarketRisk
        };
        v.Summary($"{scenario} scenario of {PartText(row.Part)}: loss {CanadaExplainerSupport.Amount(row.Loss)}.");
        v.Group(CanadaExplainerSupport.Clip($"{scenario} — {row.Part}", 80), row.Note);
        v.Input("hk.mr.order", "Row", row.Order, ExplanationFormat.Count,
            "Order of the market risk rows: part by part, risk by risk", Regulation.HkRbc.MarketRisk, cells: ["Order"]);
        // This text describes what the two stored changes contain for each risk. The default arm
        // covers Currency and any unlisted risk name.
        var (assetWhat, liabilityWhat) = row.Risk switch
        {
            "Interest rate" =>
                ("Change in the value of the part's assets (× the share kept after the policy holder share and the FDB absorption), derivatives and financing trades on the shocked curves",
                 "Change in the part's liabilities (net of the ceded share) on the shocked curves, with the matching adjustment of the scenario where entered"),
            "Credit spread" =>
                ("−Σ of the holdings' credit spread losses × the share kept",
                 "Σ of the liabilities' change when the matching adjustment is recalculated in the credit spread scenario (HKRBC_MaSpreadStress)"),
            "Equity" =>
                ("−(Σ of the holdings' equity losses × the share kept + the equity derivatives' delta losses)",
                 "Σ of the liabilities' change when the matching adjustment is recalculated in the equity scenario (HKRBC_MaEquityStress)"),
            "Equity — eligible infrastructure" =>
                ("−Σ of the eligible infrastructure holdings' equity losses × the share kept",
                 "Shown on the Equity row; the infrastructure risk takes its share of it"),
            "Property" =>
                ("−Σ of the property holdings' losses × the share kept",
                 "No liability change in this scenario"),
            _ =>
                ("−Σ over the currencies of factor × max(0, net position in the direction of the insurer's stress)",
                 "No liability change in this scenario (the liabilities are in the net positions)")
        };
        // The two references returned here are the placeholders that the loss formulas below refer
        // to.
        string assetChangeRef = v.Input("hk.mr.asset", "Change in the assets", row.AssetChange, ExplanationFormat.Amount,
            assetWhat, regulation, cells: ["AssetChange"]);
        string liabilityChangeRef = v.Input("hk.mr.liability", "Change in the liabilities", row.LiabilityChange, ExplanationFormat.Amount,
            liabilityWhat, regulation, cells: ["LiabilityChange"]);
        string loss;
        // Both lookups stay within the row's part. FirstOrDefault takes the first matching row in
        // package order and gives null when the part has no such row.
        var equityRow = package.MarketRisks.FirstOrDefault(x => x.Part == row.Part && x.Risk == "Equity");
        var infrastructureRow = package.MarketRisks.FirstOrDefault(x => x.Part == row.Part && x.Risk == "Equity — eligible infrastructure");
        // In amended mode, the Equity row's loss is split into an infrastructure share and another
        // share. Each share takes its part of the liability change, floored at zero, and the two
        // are combined by correlation.
        if (amended && row.Risk == "Equity")
        {
            // Example: Equity AssetChange −100 and infrastructure AssetChange −30 give
            // eligibleLoss 30, otherLoss 70 and share 0.3. With LiabilityChange 20, the
            // infrastructure risk is max(0, 30 + 6) = 36 and the other risk is max(0, 70 + 14) =
            // 84.
            double eligibleLoss = infrastructureRow is null ? 0 : -infrastructureRow.AssetChange;
            double otherLoss = -row.AssetChange - eligibleLoss;
            double otherEquity = eligibleLoss + otherLoss;
            // otherEquity always equals −row.AssetChange. A near-zero total gives a share of 0, so
            // the whole liability change goes to the other equity risk and nothing is divided by
            // zero.
            double shareOfLoss = System.Math.Abs(otherEquity) > 1e-12 ? eligibleLoss / otherEquity : 0;
            string infraLoss = v.Input("hk.mr.eq.infra", "Eligible infrastructure equity loss (kept share)", eligibleLoss, ExplanationFormat.Amount,
                "−the asset change of the Equity — eligible infrastructure row of the part", Regulation.HkRbc.EquityInfrastructure);
            // The formula negates the asset change and takes away the infrastructure loss, which
            // matches otherLoss above.
            string otherLossRef = CanadaExplainerSupport.Derive(v, "hk.mr.eq.other", "Other equity loss (kept share, with the derivatives)", otherLoss,
                "-{0}-{1}", new[] { assetChangeRef, infraLoss }, "−asset change − infrastructure equity loss", "Other equity loss",
                ExplanationFormat.Amount, Regulation.HkRbc.Equity);
            string loadInfra = CanadaExplainerSupport.Derive(v, "hk.mr.eq.share", "Infrastructure share of the equity loss", shareOfLoss,
                "{0}/({0}+{1})", new[] { infraLoss, otherLossRef }, "Infrastructure loss ÷ (infrastructure + other equity loss)", "No equity loss: 0",
                ExplanationFormat.Percent, Regulation.HkRbc.EquityInfrastructure);
            string riskInfra = CanadaExplainerSupport.Derive(v, "hk.mr.eq.i", "Eligible infrastructure equity risk",
                System.Math.Max(0, eligibleLoss + row.LiabilityChange * shareOfLoss),
                "MAX(0,{0}+{1}*{2})", new[] { infraLoss, liabilityChangeRef, loadInfra },
                "max(0, infrastructure loss + its share of the liability change)", "Eligible infrastructure equity risk",
                ExplanationFormat.Amount, Regulation.HkRbc.EquityInfrastructure);
            string riskOther = CanadaExplainerSupport.Derive(v, "hk.mr.eq.o", "Other equity risk",
                System.Math.Max(0, otherLoss + row.LiabilityChange * (1 - shareOfLoss)),
                "MAX(0,{0}+{1}*(1-{2}))", new[] { otherLossRef, liabilityChangeRef, loadInfra },
                "max(0, other loss + its share of the liability change)", "Other equity risk",
                ExplanationFormat.Amount, Regulation.HkRbc.Equity);
            // The correlation is the book's value from HkRbcFactors. The derived value displayed
            // is not recomputed in this file.
            string rho = Factor(v, "hk.mr.eq.rho", "Correlation eligible infrastructure – other equity", package,
                HkRbcFactors.InfrastructureEquityCorrelation(book), Regulation.HkRbc.EquityInfrastructure, ExplanationFormat.Factor);
            // The value displayed is the row's stored loss. The formula shows how the two floored
            // risks combine. With 36, 84 and ρ = 0.5, it gives √(1296 + 7056 + 3024) ≈ 106.7.
            loss = CanadaExplainerSupport.Derive(v, "hk.mr.loss", "Loss", row.Loss,
                "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { riskInfra, riskOther, rho },
                "√(I² + O² + 2ρ·I·O) (Table 3C)", "Equity risk of the part", ExplanationFormat.Amount,
                Regulation.HkRbc.EquityInfrastructure, cells: ["Loss"]);
        }
        else if (row.Risk == "Equity — eligible infrastructure" && equityRow is not null && System.Math.Abs(equityRow.LiabilityChange) > 1e-12)
        {
            // This branch runs only when the part's Equity row exists and has a nonzero liability
            // change. Otherwise the infrastructure row falls to the plain branch, where its loss
            // is just −asset change. Example: infrastructure AssetChange −30, Equity AssetChange
            // −100 and Equity LiabilityChange 20 give share 0.3 and loss max(0, 30 + 6) = 36.
            double eligibleLoss = -row.AssetChange;
            double equityLoss = -equityRow.AssetChange;
            double shareOfLoss = System.Math.Abs(equityLoss) > 1e-12 ? eligibleLoss / equityLoss : 0;
            string equityLossRef = v.Input("hk.mr.eq.all", "Equity loss of the part (kept share, with the derivatives)", equityLoss, ExplanationFormat.Amount,
                "−the asset change of the Equity row of the part", Regulation.HkRbc.Equity);
            string eqLiab = v.Input("hk.mr.eq.liability", "Liability change of the equity scenario", equityRow.LiabilityChange, ExplanationFormat.Amount,
                "The Equity row of the part: the matching adjustment recalculated", Regulation.HkRbc.MarketScenarioMa);
            // The share is −infrastructure asset change ÷ the Equity row's loss. It is 0 when that
            // loss is near zero, which leaves only the infrastructure asset loss.
            string load = CanadaExplainerSupport.Derive(v, "hk.mr.eq.share", "Infrastructure share of the equity loss", shareOfLoss,
                "-{0}/{1}", new[] { assetChangeRef, equityLossRef }, "Infrastructure loss ÷ equity loss", "No equity loss: 0",
                ExplanationFormat.Percent, Regulation.HkRbc.EquityInfrastructure);
            loss = CanadaExplainerSupport.Derive(v, "hk.mr.loss", "Loss", row.Loss,
                "MAX(0,-{0}+{1}*{2})", new[] { assetChangeRef, eqLiab, load },
                "max(0, infrastructure loss + its share of the liability change)", "Eligible infrastructure equity risk",
                ExplanationFormat.Amount, Regulation.HkRbc.EquityInfrastructure, cells: ["Loss"]);
        }
        else
        {
            // The fall in net assets is the rise in liabilities minus the change in assets.
            // Example: AssetChange −50 and LiabilityChange 10 give max(0, 10 − (−50)) = 60. A rise
            // in net assets gives 0.
            loss = CanadaExplainerSupport.Derive(v, "hk.mr.loss", "Loss", row.Loss, "MAX(0,{1}-{0})", new[] { assetChangeRef, liabilityChangeRef },
                "Fall in net assets: liability change − asset change, not below zero", "Loss of the scenario", ExplanationFormat.Amount,
                regulation, cells: ["Loss"]);
        }
        // Only Currency rows get the positions table, and only when the part has at least one
        // currency position. Otherwise no table is added.
        if (row.Risk == "Currency")
        {
            var positions = package.CurrencyPositions.Where(x => x.Part == row.Part).ToList();
            if (positions.Count > 0)
            {
                v.Table(new ExplanationTable
                {
                    Title = "Currency positions of the part",
                    Columns =
                    [
                        new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                        new ExplanationTableColumn("Net position", ExplanationFormat.Amount, v.Currency),
                        new ExplanationTableColumn("Factor", ExplanationFormat.Percent),
                        new ExplanationTableColumn("Charge", ExplanationFormat.Amount, v.Currency)
                    ],
                    Rows = CanadaExplainerSupport.Rows(positions,
                        (x) => [x.Currency, (object?)x.NetPosition, (object?)x.Factor, (object?)x.Charge]),
                    Note = "Charge = factor × the net position in the direction of the insurer's stress for the currency (r.51(2)(b), GL36 10.3), not below zero; no offset between currencies. " + FactorsNote(package, ["Market.Currency."], "the currency factors")
                });
            }
        }
        // The loss without the loss absorbing capacity is shown as a plain input. None of the
        // formulas in this section uses it.
        v.Input("hk.mr.without", "Loss without the loss absorbing capacity", row.LossWithoutLac, ExplanationFormat.Amount,
            "The same scenario with no FDB absorption on the assets (the contractual policy holder share still applies)",
            Regulation.HkRbc.LossAbsorbingCapacity, cells: ["LossWithoutLac"]);
        // For interest rate rows, the note names the direction chosen for the whole insurer from
        // the package summary, or a dash when that direction is blank.
        v.Text("hk.mr.used", "Used in the aggregation", YesNo(row.UsedInAggregation),
            row.Risk == "Interest rate" ? "The direction with the larger net loss for the insurer as a whole: " + (string.IsNullOrWhiteSpace(summary.InterestRateDirection) ? "—" : summary.InterestRateDirection)
            : row.Risk == "Equity — eligible infrastructure" ? "Combined with the other equity in the Equity row (Table 3C)"
            : "Every scenario other than the interest rate direction not used", Regulation.HkRbc.MarketRisk,
            cells: ["UsedInAggregation"]);
        Cover(v, typeof(HkRbcMarketRiskResult));
        // The headline is the loss reference from whichever branch ran, so it always points at the
        // formula that produced the row's Loss.
        v.Headline(loss);
        return v.Build();
    }

    /// <summary>
    /// Maps a life risk name to the matching stress field. Any name not listed, including a
    /// misspelled one, returns Expense.
    /// </summary>
    private static double LifeStress(HkRbcLiabilityChargeResult x, string risk) => risk switch
    {
        "Mortality" => x.Mortality,
        "Longevity" => x.Longevity,
        "Life catastrophe" => x.LifeCatastrophe,
        "Morbidity" => x.Morbidity,
        "Lapse" => x.Lapse,
        _ => x.Expense
    };

    /// <summary>
    /// The key is Part and Line, so each line in each part gets one section, whether it is general
    /// business or mortgage insurance.
    /// </summary>
    private static ExplanationSection LineSection(HkRbcLineResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd("HKRBC|line|" + row.Part + "|" + row.Line, () =>
        {
            var package = Package(ctx);
            var book = Book(ctx);
            string basis = Basis(ctx);
            var v = NewBuilder(ctx);
            // A mortgage line is handed over before anything is added to this builder. The
            // mortgage section is the one stored under this line key.
            if (HkRbcItemCatalog.IsMortgageLine(row.Line))
            {
                return MortgageLineSection(row, ctx);
            }
            v.Summary($"Reserve and premium risk of {row.Line} in {PartText(row.Part)}.");
            // The group note names the line's Table 8 number and sets out how the premium and
            // reserve risks are formed and combined.
            v.Group(CanadaExplainerSupport.Clip($"{row.Line} — {row.Part}", 80),
                $"Sch. 7 Table 8 line {HkRbcFactors.Table8Number(row.Line)}: premium risk = the Table 10 factor × the premium exposure base; reserve risk = the Table 9 factor × net outstanding claims; combined within the line (Table 7).");
            v.Input("hk.ln.order", "Row", row.Order, ExplanationFormat.Count,
                "Order of the line rows: part by part, line by line", Regulation.HkRbc.PremiumReserve, cells: ["Order"]);
            v.Input("hk.ln.blocks", "Blocks", row.Blocks, ExplanationFormat.Count,
                "General business Liabilities rows of the line in the part", Regulation.HkRbc.PremiumReserve, cells: ["Blocks"]);
            string volume = v.Input("hk.ln.pv", "Premium volume", row.PremiumVolume, ExplanationFormat.Amount,
                "Σ of the blocks: HKRBC_NetPremium (the r.65(2) exposure base), else the net current estimate of premium liability rows",
                Regulation.HkRbc.PremiumReserve, cells: ["PremiumVolume"]);
            string rows = v.Input("hk.ln.rv", "Reserve volume", row.ReserveVolume, ExplanationFormat.Amount,
                "Σ of the outstanding claims rows' net current estimate, not below zero", Regulation.HkRbc.PremiumReserve,
                cells: ["ReserveVolume"]);
            // FactorRow gets both the factor stored on the row and the factor HkRbcFactors gives
            // for the book and line. The reserve factor and the correlation also depend on the
            // basis.
            string pf = FactorRow(v, "hk.ln.pf", "Premium factor", row.PremiumFactor, package, HkRbcFactors.PremiumFactor(book, row.Line), Regulation.HkRbc.PremiumReserve, cells: ["PremiumFactor"]);
            string rf = FactorRow(v, "hk.ln.rf", "Reserve factor", row.ReserveFactor, package, HkRbcFactors.ReserveFactor(book, row.Line, basis), Regulation.HkRbc.PremiumReserve, cells: ["ReserveFactor"]);
            // Example: a premium factor of 0.1 on volume 1,000 gives 100, and a reserve factor of
            // 0.2 on 500 gives 100. With ρ 0.5, the combined risk is √(10000 + 10000 + 10000) ≈
            // 173.2.
            string p = CanadaExplainerSupport.Derive(v, "hk.ln.p", "Premium risk", row.PremiumRisk, "{0}*{1}", new[] { pf, volume },
                "Premium factor × premium volume", "Premium risk", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve, cells: ["PremiumRisk"]);
            string r = CanadaExplainerSupport.Derive(v, "hk.ln.r", "Reserve risk", row.ReserveRisk, "{0}*{1}", new[] { rf, rows },
                "Reserve factor × reserve volume", "Reserve risk", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve, cells: ["ReserveRisk"]);
            string rho = FactorRow(v, "hk.ln.rho", "Correlation reserve – premium risk (Table 7)", row.Correlation, package, HkRbcFactors.PremiumReserveCorrelation(book, basis), Regulation.HkRbc.PremiumReserve, cells: ["Correlation"], format: ExplanationFormat.Factor);
            string combined = CanadaExplainerSupport.Derive(v, "hk.ln.combined", "Premium and reserve risk of the line", row.Combined,
                "SQRT({0}^2+{1}^2+2*{2}*{0}*{1})", new[] { p, r, rho },
                "√(P² + R² + 2ρ·P·R)", "Premium and reserve risk of the line", ExplanationFormat.Amount, Regulation.HkRbc.PremiumReserve,
                cells: ["Combined"]);
            Cover(v, typeof(HkRbcLineResult));
            v.Headline(combined);
            return v.Build();
        });

    /// <summary>
    /// A mortgage insurance line (r.72–80): its reserve and premium risk combined within the line,
    /// then with the line's catastrophe risk, on the figures the calculation wrote for the line.
    /// </summary>
    private static ExplanationSection MortgageLineSection(HkRbcLineResult row, ExplanationContext ctx)
    {
        // Unlike the general lines, nothing is looked up in a factor table here. The factors are
        // shown as inputs read back from the stored risks (risk ÷ volume), and only the two
        // combinations are derived.
        var reference = Regulation.HkRbc.Mortgage;
        var v = NewBuilder(ctx);
        v.Summary($"Mortgage insurance risk of {row.Line} in {PartText(row.Part)}.");
        v.Group(CanadaExplainerSupport.Clip($"{row.Line} — {row.Part}", 80), row.Note);
        v.Input("hk.ml.order", "Row", row.Order, ExplanationFormat.Count,
            "Order of the line rows: part by part, line by line", reference, cells: ["Order"]);
        v.Input("hk.ml.blocks", "Blocks", row.Blocks, ExplanationFormat.Count,
            "Mortgage insurance Liabilities rows of the line in the part", reference, cells: ["Blocks"]);
        v.Input("hk.ml.pv", "Premium volume", row.PremiumVolume, ExplanationFormat.Amount,
            "Σ of the blocks' net premium (offshore business)", reference, cells: ["PremiumVolume"]);
        v.Input("hk.ml.rv", "Reserve volume", row.ReserveVolume, ExplanationFormat.Amount,
            "Σ of the blocks' net outstanding claims, or the unsettled recoveries of reverse mortgages", reference, cells: ["ReserveVolume"]);
        v.Input("hk.ml.pf", "Premium factor", row.PremiumFactor, ExplanationFormat.Percent,
            "Premium risk ÷ premium volume", reference, cells: ["PremiumFactor"]);
        v.Input("hk.ml.rf", "Reserve factor", row.ReserveFactor, ExplanationFormat.Percent,
            "Reserve risk ÷ reserve volume", reference, cells: ["ReserveFactor"]);
        string p = v.Input("hk.ml.p", "Premium risk", row.PremiumRisk, ExplanationFormat.Amount,
            "Onshore standard: the r.75 catastrophe and premium risk; offshore: the r.78 premium risk", reference, cells: ["PremiumRisk"]);
        string r = v.Input("hk.ml.r", "Reserve risk", row.ReserveRisk, ExplanationFormat.Amount,
            "r.74, r.76 and r.77 reserve risk of the line", reference, cells: ["ReserveRisk"]);
        string rho = v.Input("hk.ml.rho", "Correlation reserve – premium risk", row.Correlation, ExplanationFormat.Factor,
            "Sch. 7 Tables 13 and 15", reference, cells: ["Correlation"]);
        // This value is computed by HkRbcFactors.Pair from the stored reserve risk, premium risk
        // and correlation, not taken from the row. The formula floors both risks at zero. Example:
        // R = −10 and P = 40 give √(0 + 1600 + 0) = 40.
        string within = CanadaExplainerSupport.Derive(v, "hk.ml.within", "Reserve and premium risk of the line",
            HkRbcFactors.Pair(row.ReserveRisk, row.PremiumRisk, row.Correlation), "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{2}*MAX(0,{0})*MAX(0,{1}))", [r, p, rho],
            "√(R² + P² + 2ρ·R·P)", "Reserve and premium risk of the line", ExplanationFormat.Amount, reference);
        string cat = v.Input("hk.ml.cat", "Catastrophe risk", row.CatastropheRisk, ExplanationFormat.Amount,
            "Offshore business: the r.80 catastrophe risk", reference, cells: ["CatastropheRisk"]);
        string rhoCat = v.Input("hk.ml.rho.cat", "Correlation with the catastrophe risk", row.CatastropheCorrelation, ExplanationFormat.Factor,
            "Sch. 7 Table 14", reference, cells: ["CatastropheCorrelation"]);
        // The within-line figure is a square root and is used unfloored, while the catastrophe
        // risk is floored at zero. Example: within 40, catastrophe 30 and ρ 0.25 give √(1600 + 900
        // + 600) ≈ 55.7.
        string combined = CanadaExplainerSupport.Derive(v, "hk.ml.combined", "Mortgage insurance risk of the line", row.Combined,
            "SQRT({0}^2+MAX(0,{1})^2+2*{2}*{0}*MAX(0,{1}))", [within, cat, rhoCat],
            "√(RP² + CAT² + 2ρ·RP·CAT)", "Mortgage insurance risk of the line", ExplanationFormat.Amount, reference, cells: ["Combined"]);
        Cover(v, typeof(HkRbcLineResult));
        v.Headline(combined);
        return v.Build();
    }

    /// <summary>
    /// The row's Order is part of the key, so two rows with the same region, peril and basis still
    /// get separate sections.
    /// </summary>
    private static ExplanationSection CatastropheSection(HkRbcCatastropheResult row, ExplanationContext ctx) =>
        ctx.GetOrAdd($"HKRBC|catastrophe|{row.Order}|{row.Region}|{row.Peril}|{row.Basis}", () =>
        {
            var package = Package(ctx);
            var book = Book(ctx);
            string basis = Basis(ctx);
            var v = NewBuilder(ctx);
            v.Summary($"Natural catastrophe exposure: {row.Peril} in {row.Region}, {row.Basis}.");
            v.Group(CanadaExplainerSupport.Clip($"{row.Region} — {row.Peril} — {row.Basis}", 80),
                "Gross loss = the Table 11 factor of the region, peril and basis × the exposure; net of the recoveries.");
            v.Input("hk.ct.order", "Row", row.Order, ExplanationFormat.Count,
                "Row of the Catastrophe Exposures section", Regulation.HkRbc.NaturalCatastrophe, cells: ["Order"]);
            v.Text("hk.ct.region", "Region", row.Region, "Catastrophe Exposures, Region (r.68 Table 11)", Regulation.HkRbc.NaturalCatastrophe);
            v.Text("hk.ct.peril", "Peril", row.Peril, "Catastrophe Exposures, Peril", Regulation.HkRbc.NaturalCatastrophe);
            v.Text("hk.ct.basis", "Basis", row.Basis, "Catastrophe Exposures, Basis", Regulation.HkRbc.NaturalCatastrophe);
            // The wording of the exposure measure follows the basis. Any basis not listed gets the
            // generic wording.
            string what = row.Basis switch
            {
                "Direct and facultative" => "sum insured after the peril sub-limits",
                "Proportional treaty" => "event limit",
                "Own estimate" => "own 1-in-200 loss estimate (subrules (4A) and (4B))",
                "Non-proportional treaty" => "treaty limit",
                _ => "exposure measure"
            };
            string exposure = v.Input("hk.ct.exposure", "Exposure", row.Exposure, ExplanationFormat.Amount,
                "Catastrophe Exposures, Exposure: the " + what, Regulation.HkRbc.NaturalCatastrophe, cells: ["Exposure"]);
            string net;
            // Factor-based derivation needs all four of these: a known region, a known peril, a
            // known basis, and a Table 11 entry for the region and peril. In every other case the
            // stored figures are shown as inputs and the factor is marked not applicable.
            if (HkRbcItemCatalog.CatastropheRegions.Contains(row.Region) && HkRbcItemCatalog.Perils.Contains(row.Peril)
                && HkRbcItemCatalog.CatastropheBases.Contains(row.Basis) && HkRbcItemCatalog.HasCatastropheFactor(row.Region, row.Peril))
            {
                string factor = FactorRow(v, "hk.ct.factor", "Table 11 factor", row.Factor, package,
                    HkRbcFactors.CatastropheFactor(book, row.Region, row.Peril, row.Basis, basis), Regulation.HkRbc.NaturalCatastrophe, cells: ["Factor"]);
                string gross = CanadaExplainerSupport.Derive(v, "hk.ct.gross", "Gross loss", row.GrossLoss, "{0}*{1}", new[] { exposure, factor },
                    "Exposure × factor", "Gross loss", ExplanationFormat.Amount, Regulation.HkRbc.NaturalCatastrophe, cells: ["GrossLoss"]);
                // Windstorm rows describe their recoveries through the two Table 12 events. Every
                // other peril uses the r.68(8)(b) net-down wording.
                string recoveries = v.Input("hk.ct.recoveries", "Recoveries", row.Recoveries, ExplanationFormat.Amount,
                    row.Peril == "Windstorm" ? "Catastrophe Exposures, Recoveries (entered: the net-down recoveries of the two events of r.68 Table 12 — scenario 1 in Hong Kong, the scenario with the greater net loss elsewhere)"
                        : "Catastrophe Exposures, Recoveries (entered: the reinsurance recoverable through the net-down procedures, r.68(8)(b))",
                    Regulation.HkRbc.NaturalCatastrophe, cells: ["Recoveries"]);
                // Example: exposure 1,000 at factor 0.05 gives a gross loss of 50. Recoveries of
                // 70 give max(0, −20) = 0, so recoveries beyond the gross loss never make the net
                // loss negative.
                net = CanadaExplainerSupport.Derive(v, "hk.ct.net", "Net loss", row.NetLoss, "MAX(0,{0}-{1})", new[] { gross, recoveries },
                    "Gross loss − recoveries, not below zero", "Net loss", ExplanationFormat.Amount, Regulation.HkRbc.NaturalCatastrophe,
                    cells: ["NetLoss"]);
            }
            else
            {
                // The row's own note is used where one exists. Otherwise a fixed text says that no
                // factor applies.
                string note = string.IsNullOrWhiteSpace(row.Note) ? "No Table 11 factor for this region, peril and basis: no loss." : row.Note;
                v.NotApplicable("hk.ct.factor", "Table 11 factor", note, ExplanationFormat.Percent, Regulation.HkRbc.NaturalCatastrophe, cells: ["Factor"]);
                v.Input("hk.ct.gross", "Gross loss", row.GrossLoss, ExplanationFormat.Amount,
                    note, Regulation.HkRbc.NaturalCatastrophe, cells: ["GrossLoss"]);
                v.Input("hk.ct.recoveries", "Recoveries", row.Recoveries, ExplanationFormat.Amount,
                    note, Regulation.HkRbc.NaturalCatastrophe, cells: ["Recoveries"]);
                net = v.Input("hk.ct.net", "Net loss", row.NetLoss, ExplanationFormat.Amount,
                    note, Regulation.HkRbc.NaturalCatastrophe, cells: ["NetLoss"]);
            }
            // A non-blank note is raised as an issue on both paths. On the factor path it is the
            // only place the note appears.
            if (!string.IsNullOrWhiteSpace(row.Note))
            {
                v.Issue(row.Note);
            }
            Cover(v, typeof(HkRbcCatastropheResult));
            v.Headline(net);
            return v.Build();
        });
}
