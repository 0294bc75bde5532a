/*
 * Builds the step-by-step explanation of the South Africa SAM result from the figures the
 * calculator already put in the package's SamSummary. It runs from the market sub-modules through
 * life and non-life underwriting risk, the basic SCR, operational risk, participations and
 * deferred taxes to the SCR, then the technical provisions, own funds, the MCR, the cover tests
 * and the reconciliation. Each builder, Factor, Common or Derive call adds a step and returns a
 * string handle. A later Derive lists earlier handles in an array and refers to them as {0}, {1}
 * in a spreadsheet-style formula, so a step must exist before any formula that names it. Each
 * Derive passes the summary's own figure, not a recomputed one, so its formula only mirrors the
 * calculator and must change with it.
 */
using MimeNo.Engine.SouthAfrica;
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class SamExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// Returns a not-applicable explanation when the summary was not calculated; otherwise it
    /// builds the groups in a fixed order and returns the built explanation. The order carries
    /// data: the market, life and non-life handles feed the basic SCR; the BSCR handle feeds
    /// operational risk and SCR_shock; the SCR and risk margin handles feed own funds and the MCR.
    /// The local function at the end reads inputs, package and book, so it can only run after they
    /// are set.
    /// </summary>
    private static ExplanationSection BuildSummary(ExplanationContext ctx)
    {
        var package = Package(ctx);
        var s = package.Summary;
        var builder = NewBuilder(ctx);

        // Without a calculation the explanation holds the status text, a group with an empty
        // description, a not-applicable SCR step and the first 12 coverage issues of any severity,
        // before Cover and the not-applicable build.
        if (!s.Calculated)
        {
            builder.Summary(s.StatusText);
            builder.Group("South Africa SAM", string.Empty);
            builder.NotApplicable("sam.scr", "SCR", s.StatusText, ExplanationFormat.Amount, null, new[] { nameof(SamSummary.Scr) });

            foreach (var issue in package.CoverageIssues.Take(12))
            {
                builder.Issue(IssueText(issue));
            }

            Cover(builder, typeof(SamSummary));

            return builder.Build(ExplanationStatus.NotApplicable);
        }

        // Book and Inputs are read only on the calculated path: book feeds every SamFactors lookup
        // below and inputs answers the SAM tab item tests, which yield null when an item is
        // absent.
        var book = Book(ctx);
        var inputs = Inputs(ctx);

        // A blank or whitespace entity name reads as "the insurer"; the cover ratio is quoted
        // through the summary's display string rather than formatted here.
        builder.Summary(
            $"South Africa SAM for {(string.IsNullOrWhiteSpace(s.EntityName) ? "the insurer" : s.EntityName)} ({Kind(s.InsurerType)}): SCR {CanadaExplainerSupport.Amount(s.Scr)}, eligible own funds {CanadaExplainerSupport.Amount(s.EligibleOwnFundsScr)}, SCR cover {s.ScrCoverRatioDisplay}. {s.ComplianceAssessment}.");

        builder.Group(
            "The insurer and the calculation (Insurance Act 18 of 2017; FSI 4)",
            "The insurer type decides the business in scope and the MCR's absolute minimum; the factors are the built-in values of the Prudential Standards unless replaced on the SAM tab (Factor Overrides).");

        builder.Text("sam.entity", "Entity", s.EntityName, "SAM tab, Settings, EntityName", null, cells: new[] { nameof(SamSummary.EntityName) });
        builder.Text("sam.type", "Insurer type", s.InsurerType, s.InsurerTypeSource, Regulation.Sam.Scr, cells: new[] { nameof(SamSummary.InsurerType) });
        builder.Text("sam.type.source", "Basis of the insurer type", s.InsurerTypeSource, "SAM tab, Settings, InsurerType (blank = inferred from the liabilities)", null, cells: new[] { nameof(SamSummary.InsurerTypeSource) });
        builder.Text("sam.home", "Home currency", s.HomeCurrency, "SAM tab, Settings, HomeCurrency (ZAR): the currency risk shocks every other currency against it", Regulation.Sam.Currency, cells: new[] { nameof(SamSummary.HomeCurrency) });
        builder.Text("sam.basis", "Valuation basis of the best estimate", s.ValuationBasis, "SAM tab, Settings, ValuationBasis (blank = Shared valuation)", Regulation.Sam.RiskFreeCurve, cells: new[] { nameof(SamSummary.ValuationBasis) });
        builder.Text("sam.curves", "Interest rate curves", s.InterestRateCurves, "The SAM RiskFree curve (the PA Government Bond Curve) and Real curve of each currency, else the run's risk-free curve and the nominal curve less expected inflation", Regulation.Sam.PaCurve, cells: new[] { nameof(SamSummary.InterestRateCurves) });
        // The advice sentence is attached only when at least one built-in model-assumption factor
        // was used; with a count of zero the step carries an empty string.
        builder.Input("sam.assumptions", "Model assumptions used", s.ModelAssumptionsUsed, ExplanationFormat.Count, "Built-in factors whose citation says Model assumption (Factors used): a reading of a standard or a choice it leaves to the insurer", Regulation.Sam.ModelAssumptions, null, s.ModelAssumptionsUsed > 0 ? "Replace them on the SAM tab (Factor Overrides) where the insurer reads the standards otherwise." : string.Empty, cells: new[] { nameof(SamSummary.ModelAssumptionsUsed) });

        // Interest rate risk.
        builder.Group(
            "Interest rate risk (FSI 4.1 section 5)",
            "The nominal curve shocked up and down with the real curve held (inflation-linked items keep their value), then the real curve with the nominal held (only inflation-linked items move); each loss is the fall in own funds, the larger direction counts; nominal and real combined at 0.25, then with the volatility risk at 0.5.");

        // ScenarioSteps receives the market row and the descriptions of the asset change,
        // liability change and loss of one scenario; the handle it returns stands for that
        // scenario's loss and becomes an operand of the MAX below.
        var nominalUp = ScenarioSteps(builder, "sam.ir.nu", "Nominal level up", s.InterestNominalUp,
            MarketRow(package, "Interest rate", "Nominal level", "Up"),
            "Σ of the change in value of the assets (the share whose risk the insurer bears), derivatives and financing trades (Assets and Trades results)",
            "Σ of the change in the best estimates net of the ceded share and the other liabilities (Liabilities results)",
            "max(0, liability change − asset change): the fall in own funds when the nominal spot rates rise by the relative shock of Attachment 3 Part A (at least 1 point)",
            Regulation.Sam.InterestShocks, new[] { nameof(SamSummary.InterestNominalUp) });
        var nominalDown = ScenarioSteps(builder, "sam.ir.nd", "Nominal level down", s.InterestNominalDown,
            MarketRow(package, "Interest rate", "Nominal level", "Down"),
            "Σ of the change in value of the assets (the share whose risk the insurer bears), derivatives and financing trades (Assets and Trades results)",
            "Σ of the change in the best estimates net of the ceded share and the other liabilities (Liabilities results)",
            "max(0, liability change − asset change): the fall in own funds when the nominal spot rates fall by the relative shock (at least 1 point; 0% below a rate of 1%)",
            Regulation.Sam.InterestShocks, new[] { nameof(SamSummary.InterestNominalDown) });
        // Example: an up loss of 120 and a down loss of 80 give a nominal level risk of 120.
        var interestNominal = CanadaExplainerSupport.Derive(builder, "sam.ir.n", "Nominal level risk", s.InterestNominal,
            "MAX({0},{1})", new[] { nominalUp, nominalDown }, "The larger of the up and down losses", "Nominal level risk",
            ExplanationFormat.Amount, Regulation.Sam.InterestRate, new[] { nameof(SamSummary.InterestNominal) });
        // This step only reports the summary's direction. The market group's A is chosen further
        // down from the same field and there also needs a positive InterestNominal, so a zero
        // nominal risk yields A = 0 even with Down here.
        builder.Text("sam.ir.n.dir", "Nominal direction", s.NominalDirection, "The direction with the larger loss: Down sets A = 0.5 in the market correlation, Up sets A = 0", Regulation.Sam.MarketRisk, cells: new[] { nameof(SamSummary.NominalDirection) });

        var realUp = ScenarioSteps(builder, "sam.ir.ru", "Real level up", s.InterestRealUp,
            MarketRow(package, "Interest rate", "Real level", "Up"),
            "Σ of the change in value of the inflation-linked assets",
            "Σ of the change in the inflation-linked best estimates net of the ceded share",
            "max(0, liability change − asset change): the fall in own funds when the real rates rise by the relative shock (at least 1 point)",
            Regulation.Sam.InterestShocks, new[] { nameof(SamSummary.InterestRealUp) });
        var realDown = ScenarioSteps(builder, "sam.ir.rd", "Real level down", s.InterestRealDown,
            MarketRow(package, "Interest rate", "Real level", "Down"),
            "Σ of the change in value of the inflation-linked assets",
            "Σ of the change in the inflation-linked best estimates net of the ceded share",
            "max(0, liability change − asset change): the fall in own funds when the real rates fall by the relative shock (at least 1 point; real rates may go below 0%)",
            Regulation.Sam.InterestShocks, new[] { nameof(SamSummary.InterestRealDown) });
        var interestReal = CanadaExplainerSupport.Derive(builder, "sam.ir.r", "Real level risk", s.InterestReal,
            "MAX({0},{1})", new[] { realUp, realDown }, "The larger of the up and down losses", "Real level risk",
            ExplanationFormat.Amount, Regulation.Sam.InterestRate, new[] { nameof(SamSummary.InterestReal) });
        builder.Text("sam.ir.r.dir", "Real direction", s.RealDirection, "The direction with the larger loss", Regulation.Sam.InterestRate, cells: new[] { nameof(SamSummary.RealDirection) });

        // Factor turns the book's nominal–real correlation into a step handle, the third operand
        // {2} of the curve formula.
        var rhoNR = Factor(builder, "sam.ir.rho.nr", "Correlation nominal – real (CorrIntCurve)", package,
            SamFactors.NominalRealCorrelation(book), Regulation.Sam.InterestRate);
        // Example with nominal 300, real 400 and a correlation of 0.25: 90,000 + 160,000 + 2 ×
        // 0.25 × 300 × 400 = 310,000, whose root is about 556.8. The MAX(0, …) guards keep a
        // negative operand out of the squares and the cross term.
        var interestCurve = CanadaExplainerSupport.Derive(builder, "sam.ir.curve", "Interest rate curve risk", s.InterestCurve,
            "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{2}*MAX(0,{0})*MAX(0,{1}))", new[] { interestNominal, interestReal, rhoNR },
            "√(nominal² + real² + 2 × 0.25 × nominal × real) (FSI 4.1 section 5)", "Interest rate curve risk",
            ExplanationFormat.Amount, Regulation.Sam.InterestRate, new[] { nameof(SamSummary.InterestCurve) });

        // Volatility risk is not modelled: the step shows the summary figure, sourced from the
        // InterestVolatilityRisk item (quoted raw in the text) or zero without it.
        var interestVolatility = builder.Input(
            "sam.ir.vol",
            "Interest rate volatility risk",
            s.InterestVolatility,
            ExplanationFormat.Amount,
            inputs.Item("InterestVolatilityRisk") is double ns
                ? $"SAM tab, Items, InterestVolatilityRisk ({CanadaExplainerSupport.Amount(ns)}, not below zero)" : "No InterestVolatilityRisk on the SAM tab: 0",
            Regulation.Sam.InterestVolatility,
            cells: new[] { nameof(SamSummary.InterestVolatility) });

        // The same factor note goes to the interest rate result in both branches and is also
        // appended to the shock table's note.
        var shockNote = FactorsNote(package, new[] { "Market.Interest.Nominal.", "Market.Interest.Real." }, "the interest rate shocks");
        // The correlated branch is taken only with a positive volatility risk, and only then is
        // the curve–volatility correlation step created. Example: curve 100, volatility 40 and 0.5
        // give √(10,000 + 1,600 + 4,000) ≈ 124.9; with volatility 0 the other formula gives
        // √(100²) = 100.
        var interestRisk = s.InterestVolatility > 0
            ? CanadaExplainerSupport.Derive(builder, "sam.ir", "Interest rate risk", s.InterestRisk,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{2}*MAX(0,{0})*MAX(0,{1}))",
                new[] { interestCurve, interestVolatility, Factor(builder, "sam.ir.rho.cv", "Correlation curve – volatility (CorrInt)", package, SamFactors.CurveVolatilityCorrelation(book), Regulation.Sam.InterestRate) },
                "√(curve² + volatility² + 2 × 0.5 × curve × volatility) (FSI 4.1 5.3)", "Interest rate risk",
                ExplanationFormat.Amount, Regulation.Sam.InterestRate, new[] { nameof(SamSummary.InterestRisk), "Component:InterestRate" }, shockNote)
            : CanadaExplainerSupport.Derive(builder, "sam.ir", "Interest rate risk", s.InterestRisk,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)", new[] { interestCurve, interestVolatility },
                "The curve risk (no volatility risk)", "Interest rate risk",
                ExplanationFormat.Amount, Regulation.Sam.InterestRate, new[] { nameof(SamSummary.InterestRisk), "Component:InterestRate" }, shockNote);

        // The shock terms the curve actually used, with any override.
        var terms = new List<IReadOnlyList<object?>>();

        // One candidate row per shock term. Each Used lookup yields the factor the run applied for
        // that term, or null when none was used; the first ShockKey argument is true for real, the
        // second true for up.
        foreach (var term in SamFactors.ShockTerms)
        {
            var nominalUpFactor = Used(package, SamFactors.ShockKey(false, true, term));
            var nominalDownFactor = Used(package, SamFactors.ShockKey(false, false, term));
            var realUpFactor = Used(package, SamFactors.ShockKey(true, true, term));
            var realDownFactor = Used(package, SamFactors.ShockKey(true, false, term));

            // A term with none of its four shocks used is left out of the table rather than shown
            // as a row of blanks.
            if (nominalUpFactor == null && nominalDownFactor == null && realUpFactor == null && realDownFactor == null)
            {
                continue;
            }

            // The row reads Overridden if any one of its four applied shocks was overridden; a
            // null factor leaves its cell empty.
            var overridden = new[] { nominalUpFactor, nominalDownFactor, realUpFactor, realDownFactor }.Any(x => x?.Overridden == true);
            terms.Add(new object?[] { term, nominalUpFactor?.Applied, nominalDownFactor?.Applied, realUpFactor?.Applied, realDownFactor?.Applied, overridden ? "Overridden" : string.Empty });
        }

        // The table is added only when at least one term was used; Trim drops the trailing space
        // left when the factor note is empty.
        if (terms.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Relative interest rate shocks used (FSI 4.1 Attachment 3)",
                Columns = new[]
                {
                    new ExplanationTableColumn("Term (years)", ExplanationFormat.Number),
                    new ExplanationTableColumn("Nominal up", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Nominal down", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Real up", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Real down", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Override", ExplanationFormat.Text)
                },
                Rows = terms,
                Note = ("Spot rates × (1 + the shock), at least one percentage point up and down; a nominal rate below 1% falls to 0% in the downward scenario and the shocked forward rates are floored at 0% too, real rates have no floor (FSI 4.1 5.11 and its footnote 2); linear between the terms of the table, the 30-year shocks beyond 30 years and the 0.25-year shocks below. " + shockNote).Trim()
            });
        }

        // GroupResult closes the group with the interest rate risk handle, which is reused below
        // as index 0 of the market correlation.
        builder.GroupResult(interestRisk);

        // Equity risk.
        builder.Group(
            "Equity risk (FSI 4.1 section 6)",
            "Each holding × the shock of its category plus the category's symmetric adjustment; the categories combined at 0.75 into the price risk, then with the volatility risk at 0.5.");

        // The bound becomes operand {4} of each index's symmetric adjustment formula in the local
        // function at the end.
        var equityCap = Factor(builder, "sam.eq.sa.cap", "Bound of the symmetric adjustment (±)", package, SamFactors.SymmetricCap(book), Regulation.Sam.SymmetricAdjustment, ExplanationFormat.Percent);

        // Only the step is needed here. The Global handle is not referenced by any formula below,
        // unlike the SA handle, which feeds the infrastructure adjustment.
        EquitySymmetry(builder, equityCap, "sam.eq.sa.g", "Symmetric adjustment — Global", "SymmetricAdjustmentGlobal",
            "MsciWorldCurrent", "MsciWorldAverage", () => SamFactors.SymmetricBGlobal(book), s.SymmetricAdjustmentGlobal, nameof(SamSummary.SymmetricAdjustmentGlobal));

        var symSa = EquitySymmetry(builder, equityCap, "sam.eq.sa.s", "Symmetric adjustment — SA and Other", "SymmetricAdjustmentSa",
            "JseAllShareCurrent", "JseAllShareAverage", () => SamFactors.SymmetricBSa(book), s.SymmetricAdjustmentSa, nameof(SamSummary.SymmetricAdjustmentSa));

        var infrastructureShare = Factor(builder, "sam.eq.sa.i.share", "Infrastructure share of the SA adjustment", package, SamFactors.InfrastructureShare(book), Regulation.Sam.SymmetricAdjustment, ExplanationFormat.Percent);

        // Example: an SA adjustment of 4% and an infrastructure share of 77% give 0.77 × 4% =
        // 3.08%. The infrastructure figure has the same sign as the SA one.
        CanadaExplainerSupport.Derive(builder, "sam.eq.sa.i", "Symmetric adjustment — Infrastructure", s.SymmetricAdjustmentInfrastructure,
            "{0}*{1}", new[] { infrastructureShare, symSa }, "77% of the SA adjustment (FSI 4.1 6.12)", "Symmetric adjustment — Infrastructure",
            ExplanationFormat.Percent, Regulation.Sam.SymmetricAdjustment, new[] { nameof(SamSummary.SymmetricAdjustmentInfrastructure) });

        builder.Text("sam.eq.sa.source", "Symmetric adjustment basis", s.SymmetricAdjustmentSource, "SAM tab items or the index values", Regulation.Sam.SymmetricAdjustment, cells: new[] { nameof(SamSummary.SymmetricAdjustmentSource) });

        // Only look-through collective investment schemes with an equity loss beyond 1e-12 in size
        // are passed on; funds with no equity loss drop out here.
        var lookThroughFunds = package.Assets.Where(x => x.Category == "Collective investment scheme" && x.EquityCategory == "Look-through" && Math.Abs(x.EquityLoss) > 1e-12).ToList();
        // Common bundles the builder, package, book, context, inputs, life blocks and those funds,
        // so its methods add steps without repeating them. The equity charges, life totals,
        // non-life volumes and sigmas, market correlations and SAM items below all go through it.
        var common = new Common(builder, package, book, ctx, inputs, Blocks(package, "Life"), lookThroughFunds);

        // Each category charge returns a handle; the order of the array fixes operands {0}–{3} of
        // the undiversified sum and of the price risk steps.
        var global = common.EquityCategoryCharge("Global", s.EquityGlobal, nameof(SamSummary.EquityGlobal));
        var sa = common.EquityCategoryCharge("SA", s.EquitySa, nameof(SamSummary.EquitySa));
        var infrastructure = common.EquityCategoryCharge("Infrastructure", s.EquityInfrastructure, nameof(SamSummary.EquityInfrastructure));
        var other = common.EquityCategoryCharge("Other", s.EquityOther, nameof(SamSummary.EquityOther));
        var categories = new[] { global, sa, infrastructure, other };

        CanadaExplainerSupport.Derive(builder, "sam.eq.undiv", "Equity price risk undiversified", s.EquityPriceUndiversified,
            CanadaExplainerSupport.Plus(4), categories, "Σ of the four categories", "Equity price risk undiversified",
            ExplanationFormat.Amount, Regulation.Sam.Equity, new[] { nameof(SamSummary.EquityPriceUndiversified) });

        // EquityPriceSteps combines the four category handles; its handle is the first operand of
        // the equity risk formula.
        var equityPrice = EquityPriceSteps(builder, "sam.eq.", categories, s.EquityPrice, package, book, new[] { nameof(SamSummary.EquityPrice) });

        var equityVolatility = builder.Input(
            "sam.eq.vol",
            "Equity volatility risk",
            s.EquityVolatility,
            ExplanationFormat.Amount,
            inputs.Item("EquityVolatilityRisk") is double es
                ? $"SAM tab, Items, EquityVolatilityRisk ({CanadaExplainerSupport.Amount(es)}, not below zero)" : "No EquityVolatilityRisk on the SAM tab: 0",
            Regulation.Sam.EquityVolatility,
            cells: new[] { nameof(SamSummary.EquityVolatility) });

        // Same shape as the interest rate risk: with zero volatility the correlation step is not
        // created and the result is the price risk alone. Example: price 200, volatility 50 and
        // 0.5 give √(40,000 + 2,500 + 10,000) ≈ 229.1; price 200 and volatility 0 give 200.
        var equityRisk = s.EquityVolatility > 0
            ? CanadaExplainerSupport.Derive(builder, "sam.eq", "Equity risk", s.EquityRisk,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{2}*MAX(0,{0})*MAX(0,{1}))", new[] { equityPrice, equityVolatility, Factor(builder, "sam.eq.rho.pv", "Correlation price – volatility (CorrEq)", package, SamFactors.EquityPriceVolatilityCorrelation(book), Regulation.Sam.EquityVolatility) },
                "√(price² + volatility² + 2 × 0.5 × price × volatility)", "Equity risk", ExplanationFormat.Amount,
                Regulation.Sam.Equity, new[] { nameof(SamSummary.EquityRisk), "Component:Equity" })
            : CanadaExplainerSupport.Derive(builder, "sam.eq", "Equity risk", s.EquityRisk,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)", new[] { equityPrice, equityVolatility },
                "The price risk (no volatility risk)", "Equity risk",
                ExplanationFormat.Amount, Regulation.Sam.Equity, new[] { nameof(SamSummary.EquityRisk), "Component:Equity" });

        builder.GroupResult(equityRisk);

        // Property risk.
        builder.Group("Property risk (FSI 4.1 7.5)", "A 25% fall in the value of property (and of the property of look-through funds).");

        // Only holdings with a property loss beyond 1e-12 in size are counted; their number
        // appears in the source text next to the property shock.
        var propertyHoldings = package.Assets.Where(x => Math.Abs(x.PropertyLoss) > 1e-12).ToList();

        // Unlike most steps, this value is summed here from the asset rows. It is the operand of
        // the MAX(0, …) below, so a net gain of −10 yields a property risk of 0.
        var propertyLosses = builder.Input(
            "sam.pr.losses",
            "Σ of the holdings' property losses",
            propertyHoldings.Sum(x => x.PropertyLoss),
            ExplanationFormat.Amount,
            $"{propertyHoldings.Count} holding(s) × {Pc(FactorValue(package, SamFactors.PropertyShock(book)))} (Assets results)",
            Regulation.Sam.Property);

        var propertyRisk = CanadaExplainerSupport.Derive(builder, "sam.pr", "Property risk", s.PropertyRisk,
            "MAX(0,{0})", new[] { propertyLosses }, "Σ of the property losses, not below zero", "Property risk", ExplanationFormat.Amount,
            Regulation.Sam.Property, new[] { nameof(SamSummary.PropertyRisk), "Component:Property" });
        builder.GroupResult(propertyRisk);

        // Spread and default risk.
        builder.Group(
            "Spread and default risk (FSI 4.1 section 9)",
            "Spread risk of the interest-bearing instruments (market value × factor × LGD_adj) and credit derivatives, plus the default risk of the type 1 (counterparty LGD), type 2 (receivables) and type 3 (cash at banks) exposures.");

        // The spread risk is the summary's figure. The count in its text includes only holdings
        // with a positive spread loss, and the factor note covers the Market.Spread. keys.
        var spread = builder.Input(
            "sam.sd.spread",
            "Spread risk",
            s.SpreadRisk,
            ExplanationFormat.Amount,
            $"Σ of the holdings' spread losses: exposure × the spread shock of their step and modified duration ({package.Assets.Count(x => x.SpreadLoss > 0)} holding(s), Assets results)",
            Regulation.Sam.Spread,
            null,
            FactorsNote(package, new[] { "Market.Spread." }, "the spread factors"),
            cells: new[] { nameof(SamSummary.SpreadRisk) });

        var creditSpread = builder.Input(
            "sam.sd.cds",
            "Credit derivative spread risk",
            s.CreditDerivativeSpread,
            ExplanationFormat.Amount,
            inputs.Item("CreditDerivativeSpreadRisk") is double cs
                ? $"SAM tab, Items, CreditDerivativeSpreadRisk ({CanadaExplainerSupport.Amount(cs)}, not below zero)" : "No CreditDerivativeSpreadRisk on the SAM tab: 0",
            Regulation.Sam.CreditDerivatives,
            cells: new[] { nameof(SamSummary.CreditDerivativeSpread) });

        // Type1Steps returns the type 1 handle, operand {0} of the default risk formula.
        var type1 = Type1Steps(builder, "sam.sd.t1.", s, package, book, true, new[] { nameof(SamSummary.DefaultType1) });

        var type2 = builder.Input(
            "sam.sd.t2",
            "Type 2 default risk",
            s.DefaultType2,
            ExplanationFormat.Amount,
            $"Σ of the receivables × {Pc(FactorValue(package, SamFactors.Type2Factor(book)))} ({Pc(FactorValue(package, SamFactors.Type2PastDueFactor(book)))} if due for more than three months) (Assets results)",
            Regulation.Sam.DefaultType2,
            cells: new[] { nameof(SamSummary.DefaultType2) });

        var type3 = builder.Input(
            "sam.sd.t3",
            "Type 3 default risk",
            s.DefaultType3,
            ExplanationFormat.Amount,
            "Σ of the cash at banks × the factor of the bank's credit quality step (Assets results)",
            Regulation.Sam.DefaultType3,
            null,
            FactorsNote(package, new[] { "Market.Default.Type3." }, "the type 3 factors of the intermediate steps"),
            cells: new[] { nameof(SamSummary.DefaultType3) });

        // The correlation term is used only when type 1 and type 2 are both positive; the CorrDef
        // factor is then operand {3}, after type 3. Example: type 1 100, type 2 50, 0.75 and type
        // 3 20 give √(10,000 + 2,500 + 7,500) + 20 ≈ 161.4. If either type is zero, no correlation
        // step is created and the plain root is used.
        var defaultRisk = s.DefaultType1 > 0 && s.DefaultType2 > 0
            ? CanadaExplainerSupport.Derive(builder, "sam.sd.default", "Default risk", s.DefaultRisk,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2+2*{3}*MAX(0,{0})*MAX(0,{1}))+MAX(0,{2})", new[] { type1, type2, type3, Factor(builder, "sam.sd.rho", "Correlation type 1 – type 2 (CorrDef)", package, SamFactors.Type1Type2Correlation(book), Regulation.Sam.SpreadDefault) },
                "√(type1² + 2 × 0.75 × type1 × type2 + type2²) + type3 (FSI 4.1 9.15)", "Default risk", ExplanationFormat.Amount,
                Regulation.Sam.SpreadDefault, new[] { nameof(SamSummary.DefaultRisk) })
            : CanadaExplainerSupport.Derive(builder, "sam.sd.default", "Default risk", s.DefaultRisk,
                "SQRT(MAX(0,{0})^2+MAX(0,{1})^2)+MAX(0,{2})", new[] { type1, type2, type3 },
                "√(type1² + type2²) + type3 (no correlation term: type 1 or type 2 is zero)", "Default risk",
                ExplanationFormat.Amount, Regulation.Sam.SpreadDefault, new[] { nameof(SamSummary.DefaultRisk) });

        // A plain sum with no diversification between spread, credit derivative spread and default
        // risk.
        var spreadDefaultRisk = CanadaExplainerSupport.Derive(builder, "sam.sd", "Spread and default risk", s.SpreadDefaultRisk,
            "{0}+{1}+{2}", new[] { spread, creditSpread, defaultRisk },
            "Spread + credit derivative spread + default (FSI 4.1 9.3)", "Spread and default risk", ExplanationFormat.Amount,
            Regulation.Sam.SpreadDefault, new[] { nameof(SamSummary.SpreadDefaultRisk), "Component:SpreadDefault" });

        builder.GroupResult(spreadDefaultRisk);

        // Currency risk.
        builder.Group(
            "Currency risk (FSI 4.1 section 8)",
            $"Each currency other than {s.HomeCurrency}: net position = assets − liabilities + derivative positions; the loss when every foreign currency rises 50% (rand depreciation) or falls 30% (appreciation), the larger counts.");

        // The positions table is added only when at least one foreign currency row exists; its
        // scenario columns come from each row's own changes.
        if (package.CurrencyPositions.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Net currency positions",
                Columns = new[]
                {
                    new ExplanationTableColumn("Currency", ExplanationFormat.Text),
                    new ExplanationTableColumn("Assets", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Liabilities", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Derivatives", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Net position", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("+50%", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("−30%", ExplanationFormat.Amount, builder.Currency)
                },
                Rows = CanadaExplainerSupport.Rows(package.CurrencyPositions, x => new object?[] { x.Currency, x.Assets, x.Liabilities, x.Derivatives, x.NetPosition, x.DepreciationChange, x.AppreciationChange }),
                Note = "A long position loses when the rand appreciates, a short one when it depreciates; the positions offset within each scenario."
            });
        }

        // The net positions are summed here, so with no currency rows the sum is 0 and both
        // scenario losses below come out 0.
        var netPositions = builder.Input(
            "sam.fx.net",
            "Σ of the net currency positions",
            package.CurrencyPositions.Sum(x => x.NetPosition),
            ExplanationFormat.Amount,
            "Currency table",
            Regulation.Sam.Currency);

        var up = Factor(builder, "sam.fx.up", "Rise of the foreign currencies (rand depreciation)", package, SamFactors.CurrencyDepreciation(book), Regulation.Sam.Currency, ExplanationFormat.Percent);
        // With no positions the appreciation shock is not looked up; a fixed 30% input takes its
        // place so that the formula still has an operand.
        var down = package.CurrencyPositions.Count > 0
            ? Factor(builder, "sam.fx.down", "Fall of the foreign currencies (rand appreciation)", package, SamFactors.CurrencyAppreciation(book), Regulation.Sam.Currency, ExplanationFormat.Percent)
            : builder.Input("sam.fx.down", "Fall of the foreign currencies (rand appreciation)", 0.30d, ExplanationFormat.Percent, "No foreign currency position: FSI 4.1 8.3 (30%)", Regulation.Sam.Currency);

        // Example with 50% and 30%: a net position of −200 gives a depreciation loss of −0.5 ×
        // −200 = 100 and an appreciation loss of max(0, 0.3 × −200) = 0, so 100 counts. A position
        // of +200 gives 0 and 60.
        var currencyUp = CanadaExplainerSupport.Derive(builder, "sam.fx.dep", "Loss when the rand depreciates", s.CurrencyUp,
            "MAX(0,-{0}*{1})", new[] { up, netPositions }, "max(0, −50% × Σ net positions)", "Loss when the rand depreciates", ExplanationFormat.Amount,
            Regulation.Sam.Currency, new[] { nameof(SamSummary.CurrencyUp) });
        var currencyDown = CanadaExplainerSupport.Derive(builder, "sam.fx.app", "Loss when the rand appreciates", s.CurrencyDown,
            "MAX(0,{0}*{1})", new[] { down, netPositions }, "max(0, 30% × Σ net positions)", "Loss when the rand appreciates", ExplanationFormat.Amount,
            Regulation.Sam.Currency, new[] { nameof(SamSummary.CurrencyDown) });

        var currencyRisk = CanadaExplainerSupport.Derive(builder, "sam.fx", "Currency risk", s.CurrencyRisk,
            "MAX({0},{1})", new[] { currencyUp, currencyDown }, "The larger of the two scenarios", "Currency risk",
            ExplanationFormat.Amount, Regulation.Sam.Currency, new[] { nameof(SamSummary.CurrencyRisk), "Component:Currency" });

        // Like the nominal direction, this only reports the summary's field; the market group
        // reads the same field to choose B.
        builder.Text("sam.fx.dir", "Currency scenario", s.CurrencyDirection, "Depreciation sets B = 0.5 in the market correlation, Appreciation sets B = 0", Regulation.Sam.MarketRisk, cells: new[] { nameof(SamSummary.CurrencyDirection) });
        builder.GroupResult(currencyRisk);

        // Concentration risk.
        builder.Group(
            "Concentration risk (FSI 4.1 section 10)",
            "Each single name's exposure-at-default as a share of the assets in the scope, above its threshold, × g × the assets (FSI 4.1 10.5–10.10); rand exposures to the South African government carry no requirement and covered bonds, properties and funds follow Attachment 5.");

        // The counterparty table is added only when there are concentration rows; StepText renders
        // each credit quality step as text.
        if (package.Concentrations.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Counterparties",
                Columns = new[]
                {
                    new ExplanationTableColumn("Counterparty", ExplanationFormat.Text),
                    new ExplanationTableColumn("Step", ExplanationFormat.Text),
                    new ExplanationTableColumn("Exposure-at-default", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Share", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Threshold", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Excess", ExplanationFormat.Percent),
                    new ExplanationTableColumn("g", ExplanationFormat.Percent),
                    new ExplanationTableColumn("Conc", ExplanationFormat.Amount, builder.Currency)
                },
                Rows = CanadaExplainerSupport.Rows(package.Concentrations, x => new object?[] { x.Counterparty, StepText(x.Step), x.Exposure, x.Share, x.Threshold, x.ExcessShare, x.Factor, x.Requirement }),
                Note = "The counterparties above their threshold, then the largest below it."
            });
        }

        // ConcentrationSteps returns the concentration handle, index 5 of the market array; its
        // cell names are passed as literal strings.
        var concentration = ConcentrationSteps(builder, "sam.", s, package, new[] { "ConcentrationRisk", "Component:Concentration" });

        builder.GroupResult(concentration);

        // The illiquidity premium and its risk.
        builder.Group(
            "Illiquidity premium and its risk (FSI 2.2 13.7–13.9; FSI 4.1 section 11)",
            "The eligible annuities are discounted with the illiquidity premium (at most 50 bp); the risk is the rise in their best estimate when the premium falls by 65%.");

        // The cap becomes operand {1} of the clamp when an IlliquidityPremium item is given.
        var cap = Factor(builder, "sam.ip.cap", "Largest illiquidity premium", package, SamFactors.IlliquidityCap(book), Regulation.Sam.IlliquidityPremium, ExplanationFormat.Rate);

        // A supplied premium is clamped to between 0 and the cap: with a 50 bp cap, 70 bp becomes
        // 50 bp and −10 bp becomes 0. Without the item the step is the summary figure, described
        // as zero.
        if (inputs.Item("IlliquidityPremium") is double iq)
        {
            CanadaExplainerSupport.Derive(builder, "sam.ip", "Illiquidity premium", s.IlliquidityPremium,
                "MIN({1},MAX(0,{0}))",
                new[] { builder.Input("sam.ip.item", "SAM tab IlliquidityPremium", iq, ExplanationFormat.Rate, "SAM tab, Items, IlliquidityPremium", Regulation.Sam.IlliquidityPremium), cap },
                "The supplied premium, between 0 and 50 bp", "Illiquidity premium", ExplanationFormat.Rate,
                Regulation.Sam.IlliquidityPremium, new[] { nameof(SamSummary.IlliquidityPremium) });
        }
        else
        {
            builder.Input("sam.ip", "Illiquidity premium", s.IlliquidityPremium, ExplanationFormat.Rate, "No IlliquidityPremium on the SAM tab: 0", Regulation.Sam.IlliquidityPremium,
                cells: new[] { nameof(SamSummary.IlliquidityPremium) });
        }

        // Only insurance blocks (not the Other rows) with an illiquidity adjustment beyond 1e-12
        // in size are listed.
        var ipLines = package.Liabilities.Where(x => !IsOther(x) && Math.Abs(x.IlliquidityAdjustment) > 1e-12).ToList();

        // Total returns the handle of the summed change, which serves both as operand {1} of the
        // illiquidity risk and as a term of the technical provisions further down.
        var adjustment = Total(builder, "sam.ip.adj", "Change in the best estimate from the illiquidity premium", s.IlliquidityAdjustment,
            ipLines, x => x.IlliquidityAdjustment, x => $"{x.LiabilityId} {x.Name}",
            "−max(0, net best estimate) × duration × the premium of each eligible block (model assumption: by the duration)", Regulation.Sam.IlliquidityPremium,
            new[] { nameof(SamSummary.IlliquidityAdjustment) });

        var fall = Factor(builder, "sam.ip.fall", "Fall in the illiquidity premium", package, SamFactors.IlliquidityFall(book), Regulation.Sam.IlliquidityRisk, ExplanationFormat.Percent);

        // The formula negates the change. Example: an adjustment of −1,000 and a 65% fall give
        // −(−1,000) × 0.65 = 650.
        var ipRisk = CanadaExplainerSupport.Derive(builder, "sam.ip.risk", "Illiquidity premium risk", s.IlliquidityRisk,
            "-{1}*{0}", new[] { fall, adjustment }, "65% × the fall in the best estimate the premium gives (FSI 4.1 11)", "Illiquidity premium risk",
            ExplanationFormat.Amount, Regulation.Sam.IlliquidityRisk, new[] { nameof(SamSummary.IlliquidityRisk), "Component:Illiquidity" });

        builder.GroupResult(ipRisk);

        // The market risk combination.
        builder.Group(
            "Market risk (FSI 4.1 4.7–4.8; Attachment 2)",
            $"The seven sub-modules combined with CorrMkt: A = {(s.NominalDirection == "Down" && s.InterestNominal > 0 ? "0.5 (the nominal level decrease governs)" : "0 (the nominal level increase governs)")}, B = {(s.CurrencyDirection == "Depreciation" ? "0.5 (rand depreciation governs)" : "0 (rand appreciation governs)")}; then the adjustment for the loss-absorbing capacity of technical provisions.");

        // The array order fixes the correlation indices below: 0 interest rate, 1 equity, 2
        // property, 3 spread and default, 4 currency, 5 concentration, 6 illiquidity premium.
        var marketRisks = new[] { interestRisk, equityRisk, propertyRisk, spreadDefaultRisk, currencyRisk, concentration, ipRisk };

        // PlusFloored(7) supplies the formula over the seven handles; this undiversified step is
        // the second operand of the diversification step.
        var marketUndiversified = CanadaExplainerSupport.Derive(builder, "sam.mkt.undiv", "Market risk undiversified", s.MarketUndiversified,
            PlusFloored(7), marketRisks, "Σ of the seven sub-modules", "Market risk undiversified", ExplanationFormat.Amount, Regulation.Sam.MarketRisk,
            new[] { nameof(SamSummary.MarketUndiversified) });

        // A takes the Down value only when the nominal direction is Down and the nominal risk is
        // positive; B takes the Depreciation value when that is the currency direction. The same
        // two tests choose the text of the group description and the correlation keys below.
        var aDown = s.NominalDirection == "Down" && s.InterestNominal > 0;
        var bDepreciation = s.CurrencyDirection == "Depreciation";

        SamFactors.MarketCorrelation(book, aDown, bDepreciation);

        // Common.Correlation turns each CorrMkt key into a step handle; only the A and B keys
        // switch with the direction tests.
        var marketIl = common.Correlation(aDown ? "A.Down" : "A.Up", "A: interest rate – equity, property and spread");
        var marketFx = common.Correlation(bDepreciation ? "B.Depreciation" : "B.Appreciation", "B: equity – currency");
        var marketIc = common.Correlation("Interest.Currency", "Correlation interest rate – currency");
        var marketEp = common.Correlation("Equity.Property", "Correlation equity – property");
        var marketES = common.Correlation("Equity.SpreadDefault", "Correlation equity – spread and default");
        var marketPs = common.Correlation("Property.SpreadDefault", "Correlation property – spread and default");
        var marketPc = common.Correlation("Property.Currency", "Correlation property – currency");
        var marketSc = common.Correlation("SpreadDefault.Currency", "Correlation spread and default – currency");
        var marketSi = common.Correlation("SpreadDefault.Illiquidity", "Correlation spread and default – illiquidity premium");

        // The pairs are array indices. Interest rate pairs with equity, property and spread
        // through A, and equity with currency through B; illiquidity pairs only with spread, and
        // concentration at index 5 has no pair. Reordering the array above needs the same change
        // here.
        var marketDiversified = Correlated(builder, "sam.mkt.div", "Market risk diversified", s.MarketDiversified, marketRisks,
            new[]
            {
                (0, 1, marketIl), (0, 2, marketIl), (0, 3, marketIl), (0, 4, marketIc),
                (1, 2, marketEp), (1, 3, marketES), (1, 4, marketFx), (2, 3, marketPs), (2, 4, marketPc), (3, 4, marketSc),
                (3, 6, marketSi)
            },
            "√(Σ CorrMkt × Mkt × Mkt) (FSI 4.1 4.8); concentration uncorrelated", "Market risk diversified",
            Regulation.Sam.MarketRisk, new[] { nameof(SamSummary.MarketDiversified) });

        // The value is computed from the summary. Example: diversified 800 against undiversified
        // 1,000 shows −200.
        CanadaExplainerSupport.Derive(builder, "sam.mkt.diversification", "Diversification within the market risk", s.MarketDiversified - s.MarketUndiversified,
            "{0}-{1}", new[] { marketDiversified, marketUndiversified }, "Diversified − undiversified", "Diversification within the market risk", ExplanationFormat.Amount,
            Regulation.Sam.MarketRisk, new[] { "Component:MarketDiversification" });

        // Adj_SES comes only from the SAM tab item, floored at zero. Without the item the step is
        // the summary figure, described as zero.
        var adjustmentSes = inputs.Item("AdjustmentSes") is double ses
            ? CanadaExplainerSupport.Derive(builder, "sam.mkt.adjses", "Adj_SES: double-counting of the loss-absorbing capacity of technical provisions", s.AdjustmentTechnicalProvisions,
                "MAX(0,{0})", new[] { builder.Input("sam.mkt.adjses.item", "AdjustmentSes (SAM tab)", ses, ExplanationFormat.Amount, "SAM tab, Items, AdjustmentSes: Σ max(0, −(BEL_base − BEL_min − SES_delta_BEL)) over the funds with discretionary participation, calculated outside the tool", Regulation.Sam.AdjustmentTechnicalProvisions) },
                "The item, not below zero (FSI 4.1 Attachment 2)", "Adj_SES", ExplanationFormat.Amount, Regulation.Sam.AdjustmentTechnicalProvisions, new[] { nameof(SamSummary.AdjustmentTechnicalProvisions), "Component:AdjustmentSes" })
            : builder.Input("sam.mkt.adjses", "Adj_SES: double-counting of the loss-absorbing capacity of technical provisions", s.AdjustmentTechnicalProvisions,
                ExplanationFormat.Amount, "No AdjustmentSes on the SAM tab: 0", Regulation.Sam.AdjustmentTechnicalProvisions, cells: new[] { nameof(SamSummary.AdjustmentTechnicalProvisions), "Component:AdjustmentSes" });

        // Example: diversified 800 and Adj_SES 50 give 850; the outer MAX keeps the market risk at
        // zero or more.
        var market = CanadaExplainerSupport.Derive(builder, "sam.mkt", "Market risk", s.MarketRisk,
            "MAX(0,{0}+{1})", new[] { marketDiversified, adjustmentSes }, "Diversified market risk + Adj_SES (FSI 4.1 4.7)", "Market risk", ExplanationFormat.Amount,
            Regulation.Sam.MarketRisk, new[] { nameof(SamSummary.MarketRisk), "Component:Market", "Component:ScrMarket" });

        // The scenario table is added only when the package has market risk rows; YesNo renders
        // whether each row was used.
        if (package.MarketRisks.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Market risk scenarios and sub-modules",
                Columns = new[]
                {
                    new ExplanationTableColumn("Risk", ExplanationFormat.Text),
                    new ExplanationTableColumn("Sub-risk", ExplanationFormat.Text),
                    new ExplanationTableColumn("Scenario", ExplanationFormat.Text),
                    new ExplanationTableColumn("Asset change", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Liability change", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Requirement", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Used", ExplanationFormat.Text)
                },
                Rows = CanadaExplainerSupport.Rows(package.MarketRisks, x => new object?[] { x.Risk, x.SubRisk, x.Scenario, x.AssetChange, x.LiabilityChange, x.Requirement, YesNo(x.Used) }),
                Note = "Requirement = max(0, liability change − asset change) for a scenario; the aggregate rows combine their parts."
            });
        }

        var marketNote = FactorsNote(package, new[] { "Market.Correlation." }, "the CorrMkt correlations");

        // The correlation factor note is raised as an issue rather than attached to a step, and
        // only when FactorsNote returned text.
        if (marketNote.Length > 0)
        {
            builder.Issue(marketNote);
        }

        builder.GroupResult(market);

        // Life underwriting risk.
        var life = Blocks(package, "Life");
        // The override is read before the group because the three branches below test it first. It
        // wins over the modelled figure even when life blocks exist.
        var lifeOverride = inputs.Item("LifeUnderwritingRisk");

        builder.Group(
            "Life underwriting risk (FSI 4.2)",
            life.Count > 0
                ? "Each block's net best estimate re-projected under each stress (the rise, not below zero), or the simplified calculations of Attachments 1–7 from the capital at risk; summed over the blocks and combined with CorrLife."
                : "No life business.");

        // LifeTotal takes a per-block field and the summary total and returns a handle. Together
        // with the disability, lapse and catastrophe steps, these form the seven sub-modules.
        var lifeMortality = common.LifeTotal("sam.life.mort", "Mortality risk", s.Mortality, x => x.Mortality, Regulation.Sam.Mortality, new[] { nameof(SamSummary.Mortality), "Component:Mortality" });
        var lifeLongevity = common.LifeTotal("sam.life.long", "Longevity risk", s.Longevity, x => x.Longevity, Regulation.Sam.Longevity, new[] { nameof(SamSummary.Longevity), "Component:Longevity" });
        var medicalExpense = common.LifeTotal("sam.life.dis.med", "Disability-morbidity: medical expense", s.DisabilityMedical, x => x.DisabilityMedical, Regulation.Sam.Disability, new[] { nameof(SamSummary.DisabilityMedical) });
        var incomeProtection = common.LifeTotal("sam.life.dis.inc", "Disability-morbidity: income protection and lump sum", s.DisabilityIncome, x => x.DisabilityIncome, Regulation.Sam.Disability, new[] { nameof(SamSummary.DisabilityIncome) });

        var disability = CanadaExplainerSupport.Derive(builder, "sam.life.dis", "Disability-morbidity risk", s.Disability,
            "{0}+{1}", new[] { medicalExpense, incomeProtection }, "Medical expense + income protection and lump sum (FSI 4.2 7.6)", "Disability-morbidity risk",
            ExplanationFormat.Amount, Regulation.Sam.Disability, new[] { nameof(SamSummary.Disability), "Component:Disability" });

        var lifeLapse = LapseSteps(builder, "sam.life.lapse.", s, life, package, book, true, new[] { "Lapse", "Component:Lapse" });
        var lifeExpense = common.LifeTotal("sam.life.exp", "Expense risk", s.Expense, x => x.Expense, Regulation.Sam.Expense, new[] { nameof(SamSummary.Expense), "Component:Expense" });
        var catastrophe = CatastropheSteps(builder, "sam.life.cat.", s, life, package, book, true, new[] { "LifeCatastrophe", "Component:LifeCatastrophe" });
        var retrenchment = common.LifeTotal("sam.life.retr", "Retrenchment risk", s.Retrenchment, x => x.Retrenchment, Regulation.Sam.Retrenchment, new[] { nameof(SamSummary.Retrenchment), "Component:Retrenchment" });

        // The order fixes indices 0–6 for the correlation pairs and must match the names array
        // below.
        var lifeRisks = new[] { lifeMortality, lifeLongevity, disability, lifeLapse, lifeExpense, catastrophe, retrenchment };

        var lifeUndiversified = CanadaExplainerSupport.Derive(builder, "sam.life.undiv", "Life underwriting risk undiversified", s.LifeUndiversified,
            PlusFloored(7), lifeRisks, "Σ of the seven sub-modules", "Life underwriting risk undiversified", ExplanationFormat.Amount, Regulation.Sam.LifeRisk,
            new[] { nameof(SamSummary.LifeUndiversified) });

        // The same cell names go to whichever branch fills lifeCovered, so exactly one step claims
        // the life risk cells.
        var life7 = new[] { nameof(SamSummary.LifeRisk), "Component:Life", "Component:ScrLife" };

        string lifeCovered;

        // Branch order: a LifeUnderwritingRisk item first, then the correlated calculation when
        // there are life blocks, otherwise a zero input.
        if (lifeOverride is double life7Given)
        {
            lifeCovered = builder.Input(
                "sam.life",
                "Life underwriting risk",
                s.LifeRisk,
                ExplanationFormat.Amount,
                $"SAM tab, Items, LifeUnderwritingRisk ({CanadaExplainerSupport.Amount(life7Given)}, not below zero) replaces the modelled amount",
                Regulation.Sam.LifeRisk,
                cells: life7);
        }
        else if (life.Count > 0)
        {
            SamFactors.LifeCorrelation(book);

            // Index a of the matrix is both names[a] and lifeRisks[a], so both arrays must keep
            // the same order.
            var names = new[] { "Mortality", "Longevity", "Disability", "Lapse", "Expense", "Catastrophe", "Retrenchment" };
            var correlations = new List<(int, int, string)>();

            // Only pairs with a < b are visited, 21 for seven risks, each read by the key
            // Life.Correlation.{first}.{second} in that order. For example, a = 0 and b = 3 give
            // the step sam.life.rho.03 and the key Life.Correlation.Mortality.Lapse.
            for (var a = 0; a < 7; a++)
            {
                for (var b = a + 1; b < 7; b++)
                {
                    correlations.Add((a, b, FactorByKey(builder, $"sam.life.rho.{a}{b}", $"Correlation {names[a].ToLowerInvariant()} – {names[b].ToLowerInvariant()}", package, book, $"Life.Correlation.{names[a]}.{names[b]}", Regulation.Sam.LifeRisk)));
                }
            }

            lifeCovered = Correlated(builder, "sam.life", "Life underwriting risk", s.LifeRisk, lifeRisks, correlations,
                "√(Σ CorrLife × Life × Life) (FSI 4.2 4.9)", "Life underwriting risk", Regulation.Sam.LifeRisk, life7);
        }
        else
        {
            lifeCovered = builder.Input("sam.life", "Life underwriting risk", s.LifeRisk, ExplanationFormat.Amount, "No life business: 0", Regulation.Sam.LifeRisk, cells: life7);
        }

        // Diversification is the summary's life risk less the undiversified sum, whichever branch
        // set the life risk. With the item given, it is that item less the modelled sum, e.g. 900
        // − 1,200 = −300.
        CanadaExplainerSupport.Derive(builder, "sam.life.diversification", "Diversification within the life underwriting risk", s.LifeRisk - s.LifeUndiversified,
            "{0}-{1}", new[] { lifeCovered, lifeUndiversified }, "Life underwriting risk − undiversified", "Diversification within the life underwriting risk", ExplanationFormat.Amount,
            Regulation.Sam.LifeRisk, new[] { "Component:LifeDiversification" });

        builder.Text("sam.life.source", "Life underwriting risk basis", s.LifeRiskSource, "The projections and simplified calculations, or the LifeUnderwritingRisk item", Regulation.Sam.SimplifiedLife, cells: new[] { nameof(SamSummary.LifeRiskSource) });

        // The life risk table is added only when there are rows; the block count is cast to double
        // for the numeric column.
        if (package.LifeRisks.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Life underwriting risks",
                Columns = new[]
                {
                    new ExplanationTableColumn("Risk", ExplanationFormat.Text),
                    new ExplanationTableColumn("Amount", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("Blocks", ExplanationFormat.Count)
                },
                Rows = CanadaExplainerSupport.Rows(package.LifeRisks, x => new object?[] { x.Risk, x.Amount, (double)x.Blocks }),
                Note = "Each block's stress is the rise in its net best estimate, not below zero; the sub-modules add up the blocks."
            });
        }

        builder.GroupResult(lifeCovered);

        // Non-life underwriting risk.
        var nonLife = Blocks(package, "Non-life");
        var nonLifeLines = package.NonLifeLines;
        var nonLifeOverride = inputs.Item("NonLifeUnderwritingRisk");

        builder.Group(
            "Non-life underwriting risk (FSI 4.3)",
            nonLife.Count > 0
                ? "Premium and reserve risk 3 × σ × V over the lines, the lapse risk and the catastrophe risk (Methods 1 and 2), combined with CorrNL, less the risk mitigation."
                : "No non-life business.");

        if (nonLifeLines.Count > 0)
        {
            builder.Table(new ExplanationTable
            {
                Title = "Non-life lines",
                Columns = new[]
                {
                    new ExplanationTableColumn("Line", ExplanationFormat.Text),
                    new ExplanationTableColumn("V_prem", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("V_res", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("V", ExplanationFormat.Amount, builder.Currency),
                    new ExplanationTableColumn("σ premium", ExplanationFormat.Percent),
                    new ExplanationTableColumn("σ reserve", ExplanationFormat.Percent),
                    new ExplanationTableColumn("σ", ExplanationFormat.Percent),
                    new ExplanationTableColumn("3σV", ExplanationFormat.Amount, builder.Currency)
                },
                Rows = CanadaExplainerSupport.Rows(nonLifeLines, x => new object?[] { x.Line, x.PremiumVolume, x.ReserveVolume, x.Volume, x.PremiumSigma, x.ReserveSigma, x.Sigma, x.StandAlone }),
                Note = "σ of a line = √(σp² Vp² + 2α σp σr Vp Vr + σr² Vr²) ÷ (Vp + Vr) with α = 0.5; the standard deviations of FSI 4.3 Attachment 4."
            });
        }

        // The volume of each line and the total.
        var lineTerms = nonLifeLines.Select((x, n) => common.NonLifeVolume(x, n)).ToList();

        // With no line, V is a zero input rather than an empty sum.
        var nlVolume = lineTerms.Count > 0
            ? CanadaExplainerSupport.Derive(builder, "sam.nl.v", "Volume V", s.NonLifeVolume,
                CanadaExplainerSupport.Plus(lineTerms.Count), lineTerms, "Σ of the lines' volume", "Volume V",
                ExplanationFormat.Amount, Regulation.Sam.PremiumReserve, new[] { nameof(SamSummary.NonLifeVolume) })
            : builder.Input("sam.nl.v", "Volume V", s.NonLifeVolume, ExplanationFormat.Amount, "No non-life line: 0", Regulation.Sam.PremiumReserve, cells: new[] { nameof(SamSummary.NonLifeVolume) });

        var volume = nlVolume;
        string sigma;

        // The σ formula is spelled out only for one to eight lines, which is at most 28 pairs.
        // With more lines, or none, σ is a plain input of the summary figure, and its source names
        // the lines table or a zero.
        if (nonLifeLines.Count > 0 && nonLifeLines.Count <= 8)
        {
            // The operand list is laid out as each line's σ at 0…n−1, each line's volume at
            // n…2n−1, the total V at 2n, then one correlation per pair from 2n+1 in loop order.
            // correlationIx must advance in step with the Add calls, or the formula will point at
            // the wrong operands.
            var sigmaTerms = new List<string>(nonLifeLines.Select((x, n) => common.NonLifeSigma(x, n)).ToList());
            sigmaTerms.AddRange(lineTerms);
            sigmaTerms.Add(volume);
            var radicand = new List<string>();
            var dim = nonLifeLines.Count;
            var correlationIx = 2 * dim + 1;

            for (var a = 0; a < dim; a++)
            {
                // Doubled braces yield literal braces: for n = 2 and a = 0 this adds ({0}*{2})^2,
                // that is, (σ₁V₁)².
                radicand.Add($"({{{a}}}*{{{dim + a}}})^2");
            }

            // The correlations (Attachment 6; lines that share a row correlate at 1).
            for (var a = 0; a < dim; a++)
            {
                for (var b = a + 1; b < dim; b++)
                {
                    // A null key means the two lines share an Attachment 6 row, so a fixed
                    // correlation of 1 is input instead of a book factor; the step name is clipped
                    // to 80 characters.
                    var key = SamFactors.CorrelationKey(nonLifeLines[a].Line, nonLifeLines[b].Line);
                    var name = CanadaExplainerSupport.Clip($"Correlation {nonLifeLines[a].Line} – {nonLifeLines[b].Line}", 80);

                    sigmaTerms.Add(key is { } k
                        ? FactorByKey(builder, $"sam.nl.rho.{a}.{b}", name, package, book, $"NonLife.Correlation.{k.Item1}.{k.Item2}", Regulation.Sam.NonLifeCorrelation)
                        : builder.Input($"sam.nl.rho.{a}.{b}", name, 1, ExplanationFormat.Factor, $"The lines share an Attachment 6 row ({SamFactors.ParameterCode(nonLifeLines[a].Line)}): 1 (FSI 4.3 Attachment 6)", Regulation.Sam.NonLifeCorrelation));

                    // For n = 2 the only pair adds 2*{5}*{0}*{2}*{1}*{3}, the cross term σ₁V₁ ×
                    // σ₂V₂ with the correlation at index 5.
                    radicand.Add($"2*{{{correlationIx++}}}*{{{a}}}*{{{dim + a}}}*{{{b}}}*{{{dim + b}}}");
                }
            }

            // The IF returns 0 when the total volume at {2n} is not positive, which avoids
            // dividing by zero; MAX(0, …) keeps a negative radicand out of SQRT. Example: σ of 10%
            // and 20%, volumes of 100 each and ρ 0.5 give 100 + 400 + 200 = 700, then √700 ≈ 26.5
            // ÷ 200 ≈ 13.2%.
            sigma = CanadaExplainerSupport.Derive(builder, "sam.nl.sigma", "Standard deviation σ", s.NonLifeSigma,
                $"IF({{{2 * dim}}}>0,SQRT(MAX(0,{string.Join("+", radicand)}))/{{{2 * dim}}},0)", sigmaTerms, "√(Σ CorrSlb × σ × V × σ × V) ÷ V over the (sub-)lines (FSI 4.3 5.23)",
                "Standard deviation σ", ExplanationFormat.Percent, Regulation.Sam.NonLifeCorrelation, new[] { nameof(SamSummary.NonLifeSigma) });
        }
        else
        {
            sigma = builder.Input("sam.nl.sigma", "Standard deviation σ", s.NonLifeSigma, ExplanationFormat.Percent,
                nonLifeLines.Count == 0 ? "No non-life line: 0" : "√(Σ CorrSlb × σ × V × σ × V) ÷ V over the (sub-)lines (Non-life lines table)",
                Regulation.Sam.NonLifeCorrelation, cells: new[] { nameof(SamSummary.NonLifeSigma) });
        }

        string premiumReserve;

        // The multiplier step is created only with a positive volume; otherwise the risk is a zero
        // input. Example: 3 × 13.2% × 200 ≈ 79.4.
        if (s.NonLifeVolume > 0)
        {
            var multiplier = Factor(builder, "sam.nl.mult", "Multiple of σV", package, SamFactors.NonLifeMultiplier(book), Regulation.Sam.PremiumReserve);

            premiumReserve = CanadaExplainerSupport.Derive(builder, "sam.nl.pr", "Premium and reserve risk", s.PremiumReserveRisk,
                "{0}*{1}*{2}", new[] { multiplier, sigma, nlVolume }, "3 × σ × V (FSI 4.3 5.3)",
                "Premium and reserve risk", ExplanationFormat.Amount, Regulation.Sam.PremiumReserve, new[] { nameof(SamSummary.PremiumReserveRisk), "Component:PremiumReserve" },
                FactorsNote(package, new[] { "NonLife.Sigma.", "NonLife.Correlation." }, "the standard deviations and line correlations"));
        }
        else
        {
            premiumReserve = builder.Input("sam.nl.pr", "Premium and reserve risk", s.PremiumReserveRisk, ExplanationFormat.Amount,
                "No non-life volume: 0", Regulation.Sam.PremiumReserve, cells: new[] { nameof(SamSummary.PremiumReserveRisk), "Component:PremiumReserve" });
        }

        var nonLifeLapse = builder.Input(
            "sam.nl.lapse",
            "Non-life lapse risk",
            s.NonLifeLapse,
            ExplanationFormat.Amount,
            inputs.Item("NonLifeLapseRisk") is double nl
                ? $"SAM tab, Items, NonLifeLapseRisk ({CanadaExplainerSupport.Amount(nl)}, not below zero)" : "No NonLifeLapseRisk on the SAM tab: 0",
            Regulation.Sam.NonLifeLapse,
            cells: new[] { nameof(SamSummary.NonLifeLapse), "Component:NonLifeLapse" });

        var cat1 = builder.Input(
            "sam.nl.cat1",
            "Catastrophe Method 1",
            s.CatastropheMethod1,
            ExplanationFormat.Amount,
            inputs.Item("CatastropheMethod1") is double c1
                ? $"SAM tab, Items, CatastropheMethod1 ({CanadaExplainerSupport.Amount(c1)}, not below zero)" : "No CatastropheMethod1 on the SAM tab: 0",
            Regulation.Sam.CatastropheMethod1,
            cells: new[] { nameof(SamSummary.CatastropheMethod1) });

        var cat2 = Method2Steps(builder, "sam.nl.cat2", s, package, new[] { "CatastropheMethod2" });

        // Example: CAT1 of 30 and CAT2 of 40 give √(900 + 1,600) = 50; unlike most roots here,
        // there is no MAX guard.
        var catastrophe1 = CanadaExplainerSupport.Derive(builder, "sam.nl.cat", "Catastrophe risk", s.CatastropheRisk,
            "SQRT({0}^2+{1}^2)", new[] { cat1, cat2 }, "√(CAT1² + CAT2²) (FSI 4.3 7.6)", "Catastrophe risk",
            ExplanationFormat.Amount, Regulation.Sam.Catastrophe, new[] { nameof(SamSummary.CatastropheRisk), "Component:NonLifeCatastrophe" });

        // The three sub-risks, correlated.
        var subRisks = new[] { premiumReserve, nonLifeLapse, catastrophe1 };

        var nlUndiversified = CanadaExplainerSupport.Derive(builder, "sam.nl.undiv", "Non-life underwriting risk undiversified", s.NonLifeUndiversified,
            PlusFloored(3), subRisks, "Σ of the three sub-modules", "Non-life underwriting risk undiversified", ExplanationFormat.Amount, Regulation.Sam.NonLifeRisk,
            new[] { nameof(SamSummary.NonLifeUndiversified) });

        // Without non-life blocks, Correlated gets no pairs and the description is the root of the
        // sum of squares. With blocks, the three CorrNL factors are read and paired as 0–1, 0–2
        // and 1–2 (premium and reserve, lapse, catastrophe).
        var nlDiversified = nonLife.Count > 0
            ? Correlated(builder, "sam.nl.div", "Non-life underwriting risk diversified", s.NonLifeDiversified, subRisks,
                new[]
                {
                    (0, 1, Factor(builder, "sam.nl.rho.pl", "Correlation premium and reserve – lapse", package, SamFactors.LapsePremiumReserveCorrelation(book), Regulation.Sam.NonLifeRisk)),
                    (0, 2, Factor(builder, "sam.nl.rho.pc", "Correlation premium and reserve – catastrophe", package, SamFactors.CatastrophePremiumReserveCorrelation(book), Regulation.Sam.NonLifeRisk)),
                    (1, 2, Factor(builder, "sam.nl.rho.lc", "Correlation lapse – catastrophe", package, SamFactors.LapseCatastropheCorrelation(book), Regulation.Sam.NonLifeRisk))
                },
                "√(Σ CorrNL × NL × NL) (FSI 4.3 4.8)", "Non-life underwriting risk diversified", Regulation.Sam.NonLifeRisk, new[] { nameof(SamSummary.NonLifeDiversified) })
            : Correlated(builder, "sam.nl.div", "Non-life underwriting risk diversified", s.NonLifeDiversified, subRisks, Array.Empty<(int, int, string)>(),
                "√(Σ NL²) (no non-life business)", "Non-life underwriting risk diversified", Regulation.Sam.NonLifeRisk, new[] { nameof(SamSummary.NonLifeDiversified) });

        CanadaExplainerSupport.Derive(builder, "sam.nl.diversification", "Diversification within the non-life underwriting risk", s.NonLifeDiversified - s.NonLifeUndiversified,
            "{0}-{1}", new[] { nlDiversified, nlUndiversified }, "Diversified − undiversified", "Diversification within the non-life underwriting risk", ExplanationFormat.Amount,
            Regulation.Sam.NonLifeRisk, new[] { "Component:NonLifeDiversification" });

        // The risk mitigation and the split.
        var stopLoss = common.SamItem("sam.nl.rmsl", "Stop-loss risk mitigation (RM_SL)", "StopLossMitigation", Regulation.Sam.RiskMitigation, null);
        // SamItem adds a step for one SAM tab item and returns its handle; these three pass no
        // cells, and their sum is what the summary's NonLifeMitigation cell is tied to.
        var otherMitigation = common.SamItem("sam.nl.rmo", "Other risk mitigation (RM_other)", "OtherRiskMitigation", Regulation.Sam.RiskMitigation, null);
        var lossAbsorbing = common.SamItem("sam.nl.lossabs", "Loss-absorbing capacity of risk sharing (ADJ_Lossabs)", "RiskSharingAdjustment", Regulation.Sam.RiskMitigation, null);

        var mitigation = CanadaExplainerSupport.Derive(builder, "sam.nl.mit", "Risk mitigation and risk sharing", s.NonLifeMitigation,
            "{0}+{1}+{2}", new[] { stopLoss, otherMitigation, lossAbsorbing }, "RM_SL + RM_other + ADJ_Lossabs", "Risk mitigation and risk sharing",
            ExplanationFormat.Amount, Regulation.Sam.RiskMitigation, new[] { nameof(SamSummary.NonLifeMitigation) });

        var impairment = common.SamItem("sam.nl.imp", "Impairment of the risk mitigation (IMP_SL_Other)", "RiskMitigationImpairment", Regulation.Sam.RiskMitigation, new[] { nameof(SamSummary.RiskMitigationImpairment) });
        var firstParty = common.SamItem("sam.nl.fp", "First-party structures (SCR_nl_fp)", "FirstPartyRequirement", Regulation.Sam.RiskMitigation, new[] { nameof(SamSummary.FirstPartyRequirement) });

        // A net figure shown as its own component, computed here from the summary as −mitigation +
        // impairment + first-party.
        CanadaExplainerSupport.Derive(builder, "sam.nl.mitigation", "Risk mitigation, impairment and first-party structures", -s.NonLifeMitigation + s.RiskMitigationImpairment + s.FirstPartyRequirement,
            "-{0}+{1}+{2}", new[] { mitigation, impairment, firstParty }, "− RM_SL − RM_other − ADJ_Lossabs + IMP_SL_Other + SCR_nl_fp", "Risk mitigation and risk sharing", ExplanationFormat.Amount,
            Regulation.Sam.RiskMitigation, new[] { "Component:NonLifeMitigation" });

        var nl3 = new[] { nameof(SamSummary.NonLifeRisk), "Component:NonLife", "Component:ScrNonLife" };

        string nonLifeCovered;

        // A NonLifeUnderwritingRisk item replaces the modelled figure, as the life item does; both
        // branches claim the same cells.
        if (nonLifeOverride is double nl3Given)
        {
            nonLifeCovered = builder.Input(
                "sam.nl",
                "Non-life underwriting risk",
                s.NonLifeRisk,
                ExplanationFormat.Amount,
                $"SAM tab, Items, NonLifeUnderwritingRisk ({CanadaExplainerSupport.Amount(nl3Given)}, not below zero) replaces the modelled amount",
                Regulation.Sam.NonLifeRisk,
                cells: nl3);
        }
        else
        {
            // Example: diversified 1,000, mitigation 200, impairment 50 and first-party 30 give
            // max(0, 850) + 30 = 880. The first-party term sits outside the floor.
            nonLifeCovered = CanadaExplainerSupport.Derive(builder, "sam.nl", "Non-life underwriting risk", s.NonLifeRisk,
                "MAX(0,{0}-{1}+{2})+{3}", new[] { nlDiversified, mitigation, impairment, firstParty }, "max(0, diversified − risk mitigation + impairment) + first-party structures (FSI 4.3 4.8)",
                "Non-life underwriting risk", ExplanationFormat.Amount, Regulation.Sam.NonLifeRisk, nl3);
        }

        builder.Text("sam.nl.source", "Non-life underwriting risk basis", s.NonLifeRiskSource, "The non-life blocks and lines, or the NonLifeUnderwritingRisk item", Regulation.Sam.NonLifeRisk, cells: new[] { nameof(SamSummary.NonLifeRiskSource) });
        builder.GroupResult(nonLifeCovered);

        // The basic SCR: the three modules combined with CorrBSCR.
        builder.Group("Basic SCR (FSI 4 section 6)", "The market, life underwriting and non-life underwriting risks combined with CorrBSCR.");

        // The order fixes 0 market, 1 life and 2 non-life for the CorrBSCR pairs; the life and
        // non-life entries are whichever handle their branch chose.
        var building = new[] { market, lifeCovered, nonLifeCovered };

        var bscrUndiversified = CanadaExplainerSupport.Derive(builder, "sam.bscr.undiv", "BSCR undiversified", s.BscrUndiversified,
            PlusFloored(3), building, "Market + life + non-life", "BSCR undiversified", ExplanationFormat.Amount, Regulation.Sam.Bscr,
            new[] { nameof(SamSummary.BscrUndiversified) });

        SamFactors.BscrCorrelation(book);

        var bscrML = FactorByKey(builder, "sam.bscr.rho.ml", "Correlation market – life", package, book, "Bscr.Correlation.Market.Life", Regulation.Sam.Bscr);
        var bscrMN = FactorByKey(builder, "sam.bscr.rho.mn", "Correlation market – non-life", package, book, "Bscr.Correlation.Market.NonLife", Regulation.Sam.Bscr);
        var bscrLN = FactorByKey(builder, "sam.bscr.rho.ln", "Correlation life – non-life", package, book, "Bscr.Correlation.Life.NonLife", Regulation.Sam.Bscr);

        // Example: market 1,000, life 600, non-life 0 and a market–life correlation of 0.25 give
        // √(1,000,000 + 360,000 + 300,000) ≈ 1,288.4.
        var bscr = Correlated(builder, "sam.bscr", "Basic SCR (BSCR)", s.Bscr, building,
            new[] { (0, 1, bscrML), (0, 2, bscrMN), (1, 2, bscrLN) },
            "√(Σ CorrBSCR × SCR × SCR) (FSI 4 6)", "Basic SCR", Regulation.Sam.Bscr, new[] { nameof(SamSummary.Bscr), "Component:Bscr" });

        CanadaExplainerSupport.Derive(builder, "sam.bscr.diversification", "Diversification between the modules", s.Bscr - s.BscrUndiversified,
            "{0}-{1}", new[] { bscr, bscrUndiversified }, "BSCR − undiversified", "Diversification between the modules", ExplanationFormat.Amount,
            Regulation.Sam.Bscr, new[] { "Component:BscrDiversification" });

        // The group is closed before OperationalSteps, which takes the BSCR handle and adds its
        // own steps.
        builder.GroupResult(bscr);

        // The SCR: operational risk, the capital for participations, the deferred taxes.
        var operational = OperationalSteps(builder, "sam.op.", s, package, book, inputs, bscr);

        builder.Group(
            "Participations, deferred taxes and the SCR (FSI 4 section 5; Attachments 3 and 5)",
            "SCR = BSCR + SCR_Op + SCR_Part + Adj_DT; Adj_DT is the fall in deferred taxes after the loss SCR_shock, at most the capacity to absorb it.");

        var participations = package.Assets.Where(x => x.Category == "Insurance participation").ToList();

        // A ParticipationRisk item, floored at zero, wins. Otherwise Total lists each
        // participation row's loss, and the model-assumption flag is added only when there is more
        // than one such row.
        var participation = inputs.Item("ParticipationRisk") is double part
            ? CanadaExplainerSupport.Derive(builder, "sam.part", "Insurance-related participations (SCR_Part)", s.ParticipationRisk,
                "MAX(0,{0})", new[] { builder.Input("sam.part.item", "SAM tab ParticipationRisk", part, ExplanationFormat.Amount, "SAM tab, Items, ParticipationRisk", Regulation.Sam.Participations) }, "The supplied requirement, not below zero", "SCR_Part", ExplanationFormat.Amount,
                Regulation.Sam.Participations, new[] { nameof(SamSummary.ParticipationRisk), "Component:Participations" })
            : Total(builder, "sam.part", "Insurance-related participations (SCR_Part)", s.ParticipationRisk, participations, x => x.ParticipationLoss, x => $"{x.AssetId} {x.AssetName}",
                "exposure × the equity shock of the participation's category (Assets results)", Regulation.Sam.Participations,
                new[] { nameof(SamSummary.ParticipationRisk), "Component:Participations" },
                participations.Count > 1 ? FlagNote("Model assumption — a reading of the standard or a choice it leaves to the insurer; override on the SAM tab") : string.Empty);

        builder.Text("sam.part.source", "Participations basis", s.ParticipationSource, "The Insurance participation rows, or the ParticipationRisk item", Regulation.Sam.Participations, cells: new[] { nameof(SamSummary.ParticipationSource) });

        // Example: BSCR 1,288, SCR_Op 100 and SCR_Part 12 give an SCR_shock of 1,400, the loss the
        // deferred tax absorption is measured against.
        var shock = CanadaExplainerSupport.Derive(builder, "sam.shock", "SCR_shock", s.ScrShock,
            "{0}+{1}+{2}", new[] { bscr, operational, participation }, "BSCR + SCR_Op + SCR_Part (the instantaneous loss of Attachment 5)", "SCR_shock",
            ExplanationFormat.Amount, Regulation.Sam.DeferredTaxes, new[] { nameof(SamSummary.ScrShock) });

        // A supplied tax rate is clamped to between 0 and 1, so 1.2 becomes 100% and −0.1 becomes
        // 0; without it the book's rate is used, tied to the same cell.
        var taxRate = inputs.Item("TaxRate") is double taxSupplied
            ? CanadaExplainerSupport.Derive(builder, "sam.tax", "Tax rate", s.TaxRate, "MIN(1,MAX(0,{0}))",
                new[] { builder.Input("sam.tax.item", "SAM tab TaxRate", taxSupplied, ExplanationFormat.Percent, "SAM tab, Items, TaxRate", Regulation.Sam.DeferredTaxes) },
                "The supplied rate, between 0 and 100%", "Tax rate", ExplanationFormat.Percent, Regulation.Sam.DeferredTaxes, new[] { nameof(SamSummary.TaxRate) })
            : Factor(builder, "sam.tax", "Tax rate", package, SamFactors.TaxRate(book), Regulation.Sam.DeferredTaxes, ExplanationFormat.Percent, new[] { nameof(SamSummary.TaxRate) });

        var ndtl = common.SamItem("sam.dt.ndtl", "Net deferred tax liabilities", "NetDeferredTaxLiabilities", Regulation.Sam.DeferredTaxes, null);
        var profits = common.SamItem("sam.dt.profits", "Taxable profits of the next three years", "ProjectedTaxableProfits", Regulation.Sam.DeferredTaxes, null);

        // Negative deferred tax liabilities and negative profits count as zero. Example: 50 + 28%
        // × 100 = 78.
        var capacity = CanadaExplainerSupport.Derive(builder, "sam.dt.capacity", "Capacity of the deferred taxes", s.DeferredTaxCapacity,
            "MAX(0,{0})+{1}*MAX(0,{2})", new[] { ndtl, taxRate, profits }, "Net deferred tax liabilities + tax rate × the profits of the next three years", "Capacity of the deferred taxes",
            ExplanationFormat.Amount, Regulation.Sam.DeferredTaxes, new[] { nameof(SamSummary.DeferredTaxCapacity) });

        var dtTerms = new[] { nameof(SamSummary.AdjustmentDeferredTaxes), "Component:AdjustmentDeferredTaxes" };

        // A supplied AdjustmentDeferredTaxes is a reduction of either sign, shown here as a negative
        // amount. Without one, Adj_DT = −min(tax rate × SCR_shock, capacity). Example: 28% × 1000
        // = 280 is capped by a capacity of 78, so Adj_DT is −78.
        var deferredTax = inputs.Item("AdjustmentDeferredTaxes") is double dt
            ? CanadaExplainerSupport.Derive(builder, "sam.dt", "Adjustment for deferred taxes (Adj_DT)", s.AdjustmentDeferredTaxes,
                "-ABS({0})", new[] { builder.Input("sam.dt.item", "SAM tab AdjustmentDeferredTaxes", dt, ExplanationFormat.Amount, "SAM tab, Items, AdjustmentDeferredTaxes (a positive reduction)", Regulation.Sam.DeferredTaxes) }, "The supplied reduction as a negative amount", "Adj_DT",
                ExplanationFormat.Amount, Regulation.Sam.DeferredTaxes, dtTerms)
            : CanadaExplainerSupport.Derive(builder, "sam.dt", "Adjustment for deferred taxes (Adj_DT)", s.AdjustmentDeferredTaxes,
                "-MIN({0}*{1},{2})", new[] { taxRate, shock, capacity }, "−min(tax rate × SCR_shock, the capacity) (FSI 4 Attachment 5)", "Adj_DT",
                ExplanationFormat.Amount, Regulation.Sam.DeferredTaxes, dtTerms);

        builder.Text("sam.dt.source", "Deferred tax basis", s.DeferredTaxSource, "The calculation of Adj_DT, or the AdjustmentDeferredTaxes item", Regulation.Sam.DeferredTaxes, cells: new[] { nameof(SamSummary.DeferredTaxSource) });

        // Example: an SCR_shock of 1,400 and an Adj_DT of −78 give 1,322; the MAX keeps the SCR at
        // zero or more.
        var scr = CanadaExplainerSupport.Derive(builder, "sam.scr", "Solvency capital requirement (SCR)", s.Scr,
            "MAX(0,{0}+{1})", new[] { shock, deferredTax }, "BSCR + SCR_Op + SCR_Part + Adj_DT, not below zero (FSI 4 5)", "SCR",
            ExplanationFormat.Amount, Regulation.Sam.Scr, new[] { nameof(SamSummary.Scr), "DisplayScr", "Component:Scr" });

        builder.GroupResult(scr);

        // The technical provisions.
        builder.Group("Technical provisions (FSI 2.2)", "The best estimate on the shared valuation (or on the PA Government Bond Curve), net of reinsurance, with the illiquidity premium, plus the cost-of-capital risk margin.");

        // The Other rows are left out, so the count in the gross best estimate's text covers
        // insurance blocks only.
        var liabilities = package.Liabilities.Where(x => !IsOther(x)).ToList();

        builder.Input("sam.tp.be", "Best estimate (gross of reinsurance)", s.BestEstimate, ExplanationFormat.Amount, $"Σ of the {liabilities.Count} insurance blocks' best estimate (Liabilities results)", Regulation.Sam.TechnicalProvisions,
            cells: new[] { nameof(SamSummary.BestEstimate) });
        var netBestEstimate = builder.Input("sam.tp.nbe", "Best estimate net of reinsurance", s.NetBestEstimate, ExplanationFormat.Amount, "Σ of the blocks' best estimate × (1 − ceded share) (Liabilities results)", Regulation.Sam.TechnicalProvisions,
            cells: new[] { nameof(SamSummary.NetBestEstimate) });
        // The prescribed-curve text is chosen by an ordinal prefix test on the valuation basis;
        // any other basis reads as shared valuation with a zero change.
        builder.Input("sam.tp.curve", "Change from the prescribed curve", s.CurveValuationAdjustment, ExplanationFormat.Amount,
            s.ValuationBasis.StartsWith("Prescribed curve", StringComparison.Ordinal)
                ? "Σ of the gross best estimates on the SAM RiskFree curve less the shared values (the reinsurers' share is revalued with them)" : "Shared valuation: 0", Regulation.Sam.RiskFreeCurve,
            cells: new[] { nameof(SamSummary.CurveValuationAdjustment) });

        var costOfCapital = Factor(builder, "sam.rm.coc", "Cost-of-capital rate", package, SamFactors.CostOfCapital(book), Regulation.Sam.RiskMargin, ExplanationFormat.Percent, new[] { "CostOfCapitalRate" });

        var referenceScr = builder.Input(
            "sam.rm.ref",
            "SCR of the reference undertaking",
            s.RiskMarginReferenceScr,
            ExplanationFormat.Amount,
            "√(CorrBSCR) over the type 1 default risk of the ceded reinsurance, the life and the non-life underwriting risk, plus min(30% of it, Op), plus the participation risk; no avoidable market risk (FSI 2.2 14.9–14.11)",
            Regulation.Sam.RiskMargin,
            cells: new[] { nameof(SamSummary.RiskMarginReferenceScr) });
        var duration = builder.Input("sam.rm.dur", "Modified duration of the best estimate", s.RiskMarginDuration, ExplanationFormat.Number, "Net best estimate-weighted duration of the blocks with a positive best estimate (Liabilities results)", Regulation.Sam.RiskMargin,
            cells: new[] { nameof(SamSummary.RiskMarginDuration) });

        // OneYearRate gives a rate for the home currency and a note on its source; both are used
        // only in the cost-of-capital branch below.
        var (bestEstimate, sourceNote) = OneYearRate(ctx, s.HomeCurrency);

        // A RiskMargin item wins as a plain input. Otherwise the margin is cost of capital ×
        // reference SCR × duration ÷ (1 + r1), for example 6% × 1,000 × 10 ÷ 1.08 ≈ 555.6.
        var riskMargin = inputs.Item("RiskMargin") is double risk
            ? builder.Input("sam.rm", "Risk margin", s.RiskMargin, ExplanationFormat.Amount, $"SAM tab, Items, RiskMargin ({CanadaExplainerSupport.Amount(risk)}, not below zero)", Regulation.Sam.RiskMargin, cells: new[] { nameof(SamSummary.RiskMargin) })
            : CanadaExplainerSupport.Derive(builder, "sam.rm", "Risk margin", s.RiskMargin, "{0}*{1}*{2}/(1+{3})",
                new[] { costOfCapital, referenceScr, duration, builder.Input("sam.rm.r1", "One-year risk-free rate", bestEstimate, ExplanationFormat.Rate, sourceNote, Regulation.Sam.RiskFreeCurve) },
                "6% × the reference SCR × the modified duration ÷ (1 + r1) (FSI 2.2 section 14; a duration simplification of the projected SCRs, which 14.18–14.20 allow — model assumption)", "Risk margin", ExplanationFormat.Amount, Regulation.Sam.RiskMargin, new[] { nameof(SamSummary.RiskMargin) },
                FlagNote("Model assumption — a reading of the standard or a choice it leaves to the insurer; override on the SAM tab"));

        builder.Text("sam.rm.source", "Risk margin basis", s.RiskMarginSource, "The cost-of-capital estimate, or the RiskMargin item", Regulation.Sam.RiskMargin, cells: new[] { nameof(SamSummary.RiskMarginSource) });

        // GetValueOrDefault gives 0 when the item is absent, and the source text reports which
        // case applied.
        var valuationAdjustment = builder.Input("sam.tp.val", "Valuation adjustment", inputs.Item("ValuationAdjustment").GetValueOrDefault(), ExplanationFormat.Amount,
            inputs.Item("ValuationAdjustment") is double ? "SAM tab, Items, ValuationAdjustment" : "No ValuationAdjustment on the SAM tab: 0", Regulation.Sam.TechnicalProvisions);

        // The illiquidity adjustment handle from the illiquidity section is reused here, so both
        // figures must stay the same amount.
        var provisions = CanadaExplainerSupport.Derive(builder, "sam.tp", "Technical provisions", s.TechnicalProvisions,
            "{0}+{1}+{2}+{3}", new[] { netBestEstimate, adjustment, riskMargin, valuationAdjustment }, "Net best estimate + illiquidity premium change + risk margin + valuation adjustment", "Technical provisions",
            ExplanationFormat.Amount, Regulation.Sam.TechnicalProvisions, new[] { nameof(SamSummary.TechnicalProvisions) });

        builder.GroupResult(provisions);

        // Own funds.
        var (eligibleOwnFundsScr, tier1, restrictedTier1, tier2, eligibleRestrictedTier1) = OwnFundsSteps(builder, s, package, book, inputs, riskMargin, scr);

        // The MCR and the intervention level.
        var mcr = McrSteps(builder, ctx, s, package, book, inputs, scr);

        // OwnFundsSteps and McrSteps, called just above, return the handles used here: eligible
        // own funds for the SCR, the Tier 1 and Tier 2 pieces, and the MCR.
        builder.Group("Capital adequacy (FSI 2.3 9.2–9.3; FSI 3; FSI 4)", "The eligible own funds must cover the SCR (with Tier 1 at least 50% of it) and the MCR (Tier 1 at least 80% of it); the cover ratios and the supervisory intervention level follow.");

        var mcrTier1 = Factor(builder, "sam.of.mcr.t1", "Tier 1 share of the MCR", package, SamFactors.Tier1MinimumMcr(book), Regulation.Sam.EligibilityMcr, ExplanationFormat.Percent);
        // Example: Tier 2 of 300, restricted Tier 1 of 100 with 60 eligible, an 80% Tier 1 share
        // and an MCR of 1,000 give min(340, 200) = 200.
        var eligibleTier2 = CanadaExplainerSupport.Derive(builder, "sam.of.mcr.t2", "Eligible Tier 2 for the MCR", s.EligibleTier2Mcr,
            "MIN(MAX(0,{0}+{1}-{2}),(1-{3})*{4})", new[] { tier2, restrictedTier1, eligibleRestrictedTier1, mcrTier1, mcr }, "min(basic Tier 2 + the restricted Tier 1 above its limit, 20% of the MCR); no Tier 3 or ancillary own funds (FSI 2.3 9.3)", "Eligible Tier 2 for the MCR",
            ExplanationFormat.Amount, Regulation.Sam.EligibilityMcr, new[] { nameof(SamSummary.EligibleTier2Mcr) });

        var forMcr = new[] { nameof(SamSummary.EligibleOwnFundsMcr), "Capital:EligibleMcr" };

        // Tier 2 counts toward the MCR only when unrestricted Tier 1 is positive; otherwise the
        // sum has no Tier 2 term.
        var ofMcr = s.Tier1Unrestricted > 0
            ? CanadaExplainerSupport.Derive(builder, "sam.of.mcr", "Eligible own funds for the MCR", s.EligibleOwnFundsMcr, "{0}+{1}+{2}", new[] { tier1, eligibleRestrictedTier1, eligibleTier2 }, "Tier 1 + eligible restricted Tier 1 + eligible Tier 2 for the MCR", "Eligible own funds for the MCR",
                ExplanationFormat.Amount, Regulation.Sam.EligibilityMcr, forMcr)
            : CanadaExplainerSupport.Derive(builder, "sam.of.mcr", "Eligible own funds for the MCR", s.EligibleOwnFundsMcr, "{0}+{1}", new[] { tier1, eligibleRestrictedTier1 }, "Tier 1 is not positive: no Tier 2 counts", "Eligible own funds for the MCR",
                ExplanationFormat.Amount, Regulation.Sam.EligibilityMcr, forMcr);

        // The handle named mcrCover holds the SCR cover ratio step. It is a not-applicable step
        // when the summary has no ratio, and it later closes the group and can be the headline.
        var mcrCover = s.ScrCoverRatio is { } covered
            ? CanadaExplainerSupport.Derive(builder, "sam.cover", "SCR cover ratio", covered, "{0}/{1}", new[] { eligibleOwnFundsScr, scr }, "Eligible own funds ÷ SCR", "SCR cover ratio",
                ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, new[] { nameof(SamSummary.ScrCoverRatio), nameof(SamSummary.ScrCoverRatioDisplay) })
            : builder.NotApplicable("sam.cover", "SCR cover ratio", "The SCR is zero.", ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, new[] { nameof(SamSummary.ScrCoverRatio), nameof(SamSummary.ScrCoverRatioDisplay) });

        // The MCR cover ratio gets its own step only when the summary has one; otherwise a
        // not-applicable step explains it by a zero MCR.
        if (s.McrCoverRatio is { } coveredMcr)
        {
            CanadaExplainerSupport.Derive(builder, "sam.cover.mcr", "MCR cover ratio", coveredMcr, "{0}/{1}", new[] { ofMcr, mcr }, "Eligible own funds for the MCR ÷ MCR", "MCR cover ratio",
                ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, new[] { nameof(SamSummary.McrCoverRatio), "McrCoverRatioDisplay" });
        }
        else
        {
            builder.NotApplicable("sam.cover.mcr", "MCR cover ratio", "The MCR is zero.", ExplanationFormat.Ratio, Regulation.Sam.CoverRatio, new[] { nameof(SamSummary.McrCoverRatio), "McrCoverRatioDisplay" });
        }

        // The surplus is a plain difference, so it goes negative when the eligible own funds fall
        // short of the SCR.
        CanadaExplainerSupport.Derive(builder, "sam.surplus", "Surplus over the SCR", s.Surplus, "{0}-{1}", new[] { eligibleOwnFundsScr, scr }, "Eligible own funds − SCR", "Surplus over the SCR",
            ExplanationFormat.Amount, Regulation.Sam.CoverRatio, new[] { nameof(SamSummary.Surplus) });

        _ = Factor(builder, "sam.test.t1", "Tier 1 share of the SCR", package, SamFactors.Tier1MinimumScr(book), Regulation.Sam.EligibilityScr, ExplanationFormat.Percent);

        builder.Text("sam.test.scr", "SCR covered", MetText(s.MeetsScr), $"Eligible own funds {CanadaExplainerSupport.Amount(s.EligibleOwnFundsScr)} against the SCR {CanadaExplainerSupport.Amount(s.Scr)}", Regulation.Sam.CoverRatio,
            cells: new[] { nameof(SamSummary.MeetsScr) });
        builder.Text("sam.test.mcr", "MCR covered", MetText(s.MeetsMcr), $"Eligible own funds for the MCR {CanadaExplainerSupport.Amount(s.EligibleOwnFundsMcr)} against the MCR {CanadaExplainerSupport.Amount(s.MinimumCapitalRequirement)}", Regulation.Sam.Mcr,
            cells: new[] { nameof(SamSummary.MeetsMcr) });
        builder.Text("sam.ladder", "Supervisory intervention level", s.InterventionLevel, "Below the MCR, below the SCR, or at or above the SCR", Regulation.Sam.Intervention, cells: new[] { nameof(SamSummary.InterventionLevel) });
        builder.Text("sam.assessment", "Assessment", s.ComplianceAssessment, "The SCR, the MCR and Tier 1 at least 50% of the SCR", Regulation.Sam.CoverRatio, cells: new[] { nameof(SamSummary.ComplianceAssessment) });

        builder.GroupResult(mcrCover);

        // Reconciliation to the filed return, the flagged built-in values and the coverage.
        builder.Group("Reconciliation to the filed return", s.ReconciliationStatus);

        builder.Text("sam.rec.status", "Reconciliation", s.ReconciliationStatus, "The filed figures on the SAM tab against the calculation", null, cells: new[] { nameof(SamSummary.ReconciliationStatus) });

        // Each filed figure becomes an input when present on the SAM tab and a not-applicable step
        // otherwise, so all three cells are always explained.
        if (s.ExpectedScr is { } expectedScr)
        {
            builder.Input("sam.rec.scr", "Filed SCR", expectedScr, ExplanationFormat.Amount, $"SAM tab, Items, {nameof(SamSummary.ExpectedScr)}", null, cells: new[] { nameof(SamSummary.ExpectedScr) });
        }
        else
        {
            builder.NotApplicable("sam.rec.scr", "Filed SCR", $"No {nameof(SamSummary.ExpectedScr)} on the SAM tab.", ExplanationFormat.Amount, null, new[] { nameof(SamSummary.ExpectedScr) });
        }

        if (s.ExpectedEligibleOwnFunds is { } expectedOwnFunds)
        {
            builder.Input("sam.rec.of", "Filed eligible own funds", expectedOwnFunds, ExplanationFormat.Amount, $"SAM tab, Items, {nameof(SamSummary.ExpectedEligibleOwnFunds)}", null, cells: new[] { nameof(SamSummary.ExpectedEligibleOwnFunds) });
        }
        else
        {
            builder.NotApplicable("sam.rec.of", "Filed eligible own funds", $"No {nameof(SamSummary.ExpectedEligibleOwnFunds)} on the SAM tab.", ExplanationFormat.Amount, null, new[] { nameof(SamSummary.ExpectedEligibleOwnFunds) });
        }

        if (s.ExpectedScrCover is { } expectedCover)
        {
            builder.Input("sam.rec.cover", "Filed SCR cover", expectedCover, ExplanationFormat.Ratio, $"SAM tab, Items, {nameof(SamSummary.ExpectedScrCover)}", null, cells: new[] { nameof(SamSummary.ExpectedScrCover) });
        }
        else
        {
            builder.NotApplicable("sam.rec.cover", "Filed SCR cover", $"No {nameof(SamSummary.ExpectedScrCover)} on the SAM tab.", ExplanationFormat.Ratio, null, new[] { nameof(SamSummary.ExpectedScrCover) });
        }

        // The built-in values that rest on a reading of the Prudential Standards.
        var flagged = package.Factors.Where(x => !x.Overridden && FlagKind(x.Citation).Length > 0).ToList();

        // Only factors that were not overridden and whose citation yields a non-empty flag are
        // counted. With none, the group, count, table and issue are all skipped.
        if (flagged.Count > 0)
        {
            builder.Group(
                "Built-in values that rest on a reading of the standards",
                "Model assumption: a reading of a Prudential Standard or a choice it leaves to the insurer (for example the LGD ratio by the nature of an exposure). Replace it on the SAM tab (Factor Overrides).");

            builder.Input("sam.flagged.assumption", "Model assumptions used", flagged.Count, ExplanationFormat.Count, "Factors used page: built-in factors whose citation says Model assumption", Regulation.Sam.ModelAssumptions);

            // The table shows at most 60 rows, and its note states the full count when there are
            // more.
            builder.Table(new ExplanationTable
            {
                Title = "Flagged factors",
                Columns = new[]
                {
                    new ExplanationTableColumn("Factor", ExplanationFormat.Text),
                    new ExplanationTableColumn("Value", ExplanationFormat.Number),
                    new ExplanationTableColumn("Flag", ExplanationFormat.Text)
                },
                Rows = CanadaExplainerSupport.Rows(flagged.Take(60), x => new object?[] { x.FactorKey, x.Applied, FlagKind(x.Citation) }),
                Note = flagged.Count > 60 ? $"The first 60 of {flagged.Count}; the Factors used page lists them all." : "The Factors used page gives each factor's citation."
            });

            builder.Issue($"{flagged.Count} built-in value(s) rest on a reading of the Prudential Standards (model assumptions, flagged): replace them on the SAM tab (Factor Overrides) where the insurer reads the standards otherwise.");
        }

        // Information-level coverage issues are left out, and at most 20 of the rest are raised,
        // in the package's order.
        foreach (var issue in package.CoverageIssues.Where(x => x.Severity != "Information").Take(20))
        {
            builder.Issue(IssueText(issue));
        }

        Cover(builder, typeof(SamSummary));
        // The headline is the SCR step when there is no cover ratio, and the SCR cover ratio step
        // otherwise.
        builder.Headline(s.ScrCoverRatio is null ? scr : mcrCover);

        // Unlike the not-calculated path, Build is called here without a status.
        return builder.Build();

        // The symmetric adjustment of one index (FSI 4.1 6.12): the SAM tab figure when it is
        // given, else weight × ((CI − AI) ÷ AI − b) within ± the bound, else zero.
        string EquitySymmetry(ExplanationBuilder b, string bound, string key, string label, string item, string currentItem, string averageItem,
            Func<MimeNo.Engine.Canada.CanadaFactor> factorB, double value, string cell)
        {
            // Any value of the adjustment item, zero included, is shown as given; the step's value
            // is still the summary figure.
            if (inputs.Item(item) is not null)
                return b.Input(key, label, value, ExplanationFormat.Percent, "SAM tab, Items, " + item, Regulation.Sam.SymmetricAdjustment, cells: [cell]);
            // Both index levels are needed and the average must be positive; the negated test also
            // rejects NaN and avoids dividing by a zero AI.
            if (inputs.Item(currentItem) is not { } current || inputs.Item(averageItem) is not { } average || !(average > 0))
                return b.Input(key, label, value, ExplanationFormat.Percent, $"No {currentItem} and {averageItem} on the SAM tab: 0", Regulation.Sam.SymmetricAdjustment, cells: [cell]);
            var ci = b.Input(key + ".ci", "Current index level (CI)", current, ExplanationFormat.Number, "SAM tab, Items, " + currentItem, Regulation.Sam.SymmetricAdjustment);
            var ai = b.Input(key + ".ai", "Average index level (AI)", average, ExplanationFormat.Number, "SAM tab, Items, " + averageItem, Regulation.Sam.SymmetricAdjustment);
            // factorB is invoked only here, after the item checks, so b is not looked up when a
            // figure or no index levels are given.
            var level = Factor(b, key + ".b", "b", package, factorB(), Regulation.Sam.SymmetricAdjustment, ExplanationFormat.Percent);
            var weight = Factor(b, key + ".w", "Weight", package, SamFactors.SymmetricWeight(book), Regulation.Sam.SymmetricAdjustment, ExplanationFormat.Percent);
            // Operands: {0} CI, {1} AI, {2} b, {3} weight, {4} bound. Example with CI 110, AI 100,
            // b 2%, weight 50% and bound 10%: (10% − 2%) × 0.5 = 4%, which lies inside ±10%.
            return CanadaExplainerSupport.Derive(b, key, label, value, "MAX(-{4},MIN({4},{3}*(({0}-{1})/{1}-{2})))", [ci, ai, level, weight, bound],
                "weight × ((CI − AI) ÷ AI − b), within ± the bound", label, ExplanationFormat.Percent, Regulation.Sam.SymmetricAdjustment, [cell]);
        }
    }
}
