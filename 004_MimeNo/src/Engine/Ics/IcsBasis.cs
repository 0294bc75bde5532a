using MimeNo.Models;

namespace MimeNo.Engine.Ics;

/// <summary>
/// A regulatory capital standard on the ICS 2024 basis. ICS is the base of every regime here: its
/// risks, aggregation, factors, run-off, cost (MOCE) and curve construction. These members record
/// the Japan ESR, Korea K-ICS and Taiwan TW-ICS differences and change inputs only.
/// Sources: see <see cref="IcsCalibration2024"/> and the three differences tables.
/// </summary>
public sealed class IcsBasis
{
    /// <summary>
    /// Find, IsOn and LocalSettings switch on these ids. NormalizeKey returns them as the stored
    /// basis key, so changing one changes the meaning of stored runs and curve Basis texts.
    /// </summary>
    public const string IcsId = "ICS";
    public const string EsrId = "ESR";
    public const string KicsId = "KICS";
    public const string TwIcsId = "TWICS";
    public string Id { get; }
    public string Name { get; }
    public string RegimeName { get; }
    public string RatioName { get; }
    public string StandardVersion { get; }
    public string Regulator { get; }

    /// <summary>
    /// The constructor is private: the four static instances and their clones are the only bases.
    /// </summary>
    private IcsBasis(string id, string name, string regimeName, string ratioName, string standardVersion, string regulator)
    {
        Id = id;
        Name = name;
        RegimeName = regimeName;
        RatioName = ratioName;
        StandardVersion = standardVersion;
        Regulator = regulator;
    }

    /// <summary>True for the ICS basis itself; false for the local bases (Japan ESR, Korea K-ICS,
    /// Taiwan TW-ICS).</summary>
    public bool IsIcs => Id == IcsId;

    // Regime fields. The ICS object (the static Ics member below) keeps the ICS values.
    public IcsLifeFactors Life { get; private set; } = IcsLifeFactors.Ics2024;
    /// <summary>
    /// The initial values below are the ICS values. Local bases override them in their
    /// initializers, and WithLocalSettings only on a clone.
    /// </summary>
    public bool ApplyNeutralAdjustedDampener { get; private set; } = true;
    public double? OperationalRiskCap { get; private set; }
    public IcsMoceMethod MoceMethod { get; private set; } = IcsMoceMethod.Percentile;
    public double CostOfCapitalRate { get; private set; }
    public double? TaxRate { get; private set; }
    public IcsBasisStructure Structure { get; private set; } = IcsBasisStructure.Ics;
    public bool IncludeNdsr { get; private set; } = true;
    public double[,] MarketCorrelation { get; private set; } = IcsCalibration2024.MarketCorrelation;
    public double? BasicCapitalMinimum { get; private set; }
    public IReadOnlyList<IcsInterventionLevel> InterventionLevels { get; private set; } = [];
    public IReadOnlyList<IcsBasisDifference> Differences { get; private set; } = [];

    /// <summary>The supplied K-ICS twist risk (0 when none is applied).</summary>
    public double InterestTwistRisk { get; private set; }
    /// <summary>
    /// The shares are fractions of the risk recognised (1 = all). TransitionalCapital is an amount
    /// added to capital.
    /// </summary>
    public double TransitionalCapital { get; private set; }
    public double NewRiskShare { get; private set; } = 1;
    public double EquityInterestShare { get; private set; } = 1;
    public double InterestRateShare { get; private set; } = 1;
    public double NdsrShare { get; private set; } = 1;
    /// <summary>The real estate stress: 25% on ICS, 15% on TW-ICS (phased in under the Taiwan
    /// transitional measure).</summary>
    public double RealEstateStress { get; private set; } = 0.25;
    /// <summary>The part of the Taiwan equity and real estate phase-in in force here (Taiwan); 1
    /// is the final 2041 level.</summary>
    public double EquityRealEstatePhaseIn { get; private set; } = 1;
    /// <summary>
    /// This is only the label used for the capital add-back: "TAC" on ICS and K-ICS, "net assets"
    /// on TW-ICS.
    /// </summary>
    public string CapitalAddBackName { get; private set; } = "TAC";
    /// <summary>The name of the new-risk transitional measure (TIR for K-ICS; emerging risks for
    /// TW-ICS).</summary>
    public string NewRiskMeasureName { get; private set; } = "TIR";
    /// <summary>Whether a holding listed on a Taiwan market takes the TW-ICS developed segments and
    /// phased stresses.</summary>
    public bool TaiwanEquity { get; private set; }
    /// <summary>Whether the tier limits are measured on the requirement before the transitional
    /// measures (TW-ICS with a transitional measure applied).</summary>
    public bool TierLimitsBeforeTransitional { get; private set; }
    /// <summary>
    /// The twist risk is not a transitional measure and does not count. A positive
    /// TransitionalCapital does count, whatever the year.
    /// </summary>
    public bool HasTransitional =>
        NewRiskShare < 1 || EquityInterestShare < 1 || TransitionalCapital > 0 ||
        InterestRateShare < 1 || NdsrShare < 1 || EquityRealEstatePhaseIn < 1;

    /// <summary>Notes on what a local basis applied from the run's settings; empty on ICS and when
    /// nothing local applied.</summary>
    public IReadOnlyList<string> LocalNotes { get; private set; } = [];

    /// <summary>What a local basis could not apply from the inputs supplied (e.g. malformed
    /// parameters); empty on ICS and when everything applied.</summary>
    public IReadOnlyList<string> LocalProblems { get; private set; } = [];

    /// <summary>The Korea K-ICS correlations. Top level: life–general 0 (life and general counted
    /// separately; general = non-life and catastrophe combined independently), every other 0.25.
    /// Market: interest with equity, real estate and currency 0.25; equity–real estate 0.25,
    /// equity–currency −0.25, real estate–currency 0.25; NDSR and concentration 0 with everything.</summary>
    public static readonly double[,] KicsTopLevelCorrelation =
    {
        { 1, 0, KicsTotalPropertyThreshold, KicsTotalPropertyThreshold },
        { 0, 1, KicsTotalPropertyThreshold, KicsTotalPropertyThreshold },
        { KicsTotalPropertyThreshold, KicsTotalPropertyThreshold, 1, KicsTotalPropertyThreshold },
        { KicsTotalPropertyThreshold, KicsTotalPropertyThreshold, KicsTotalPropertyThreshold, 1 },
    };

    /// <summary>
    /// The row and column order (I, N+, N−, E, P, C, CON) is the order of the vector Market passes.
    /// The zero N± rows match IncludeNdsr = false on K-ICS.
    /// </summary>
    public static readonly double[,] KicsMarketCorrelation =
    {
        //               I     N+    N−    E     P     C     CON
        /*I */ { 1,    0,    0,    KicsTotalPropertyThreshold, KicsTotalPropertyThreshold, KicsTotalPropertyThreshold, 0 },
        /*N+*/ { 0,    1,    0,    0,    0,    0,    0 },
        /*N−*/ { 0,    0,    1,    0,    0,    0,    0 },
        /*E */ { KicsTotalPropertyThreshold, 0, 0,    1,    KicsTotalPropertyThreshold, -KicsTotalPropertyThreshold, 0 },
        /*P */ { KicsTotalPropertyThreshold, 0, 0,    KicsTotalPropertyThreshold, 1,    KicsTotalPropertyThreshold, 0 },
        /*C */ { KicsTotalPropertyThreshold, 0, 0,    -KicsTotalPropertyThreshold, KicsTotalPropertyThreshold, 1, 0 },
        /*CON*/ { 0,    0,    0,    0,    0,    0,    1 },
    };

    /// <summary>The ICS 2024 basis itself.</summary>
    public static IcsBasis Ics { get; } = new IcsBasis(IcsId, IcsId, "Insurance Capital Standard (IAIS)", "ICS capital ratio", "ICS 2024 (adopted)", "IAIS")
    {
        InterventionLevels =
        [
            new IcsInterventionLevel(1.0, "Below the PCR", "The prescribed capital requirement is not met: supervisory action."),
        ],
    };

    /// <summary>The Japan ESR: the ICS final aggregation, ICS technical provisions and
    /// discounting, with the parameters below. Sources: FSA Notice No. 74 of 23 July 2025
    /// (in force 31 March 2026), its Annex IV and Cabinet Office Ordinances Nos. 59 and 60 of 2025;
    /// the risk chapter was published on 23 March 2026 but its plain text has not been read here.</summary>
    public static IcsBasis JapanEsr { get; } = new IcsBasis(EsrId, "Japan ESR", "Japan ESR (economic value-based solvency ratio)",
        EsrId, "Japan ESR — FSA Notice No. 74 of 2025 (in force 31 March 2026), on ICS 2024", "FSA (Japan)")
    {
        Life = EsrLifeFactors.Instance,
        ApplyNeutralAdjustedDampener = false,
        OperationalRiskCap = 0.20,
        MoceMethod = IcsMoceMethod.CostOfCapital,
        CostOfCapitalRate = 0.03,
        InterventionLevels =
        [
            new IcsInterventionLevel(0.35, "Category 3", "Order to suspend all or part of the business; restore the ratio to 35% within three months."),
            new IcsInterventionLevel(0.70, "Category 2", "Order for measures to restore soundness; restore the ratio to 70% within six months."),
            new IcsInterventionLevel(1.0, "Category 1", "Request to submit and carry out an improvement plan; restore the ratio to 100% within a year."),
        ],
        Differences =
        [
            new("Risk margin (MOCE)", "Method", "Percentile: 40.24% of life risk + 14.96% of non-life risk (85th and 65th percentiles)",
                "Cost of capital 3% × the capital requirement for life, non-life, catastrophe, reinsurance credit and operational risk, projected over the run-off of the current estimate and discounted on the risk-free curve", "Final rule", "FSA Notice No. 74 of 23 July 2025, Art. 29", true),
            new("Life risk", "Mortality (Japan)", "10%", "12.5%", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Life risk", "Longevity", "17.5%", "20%", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Life risk", "Lapse up and down (Japan)", "20%", "25%", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Life risk", "Morbidity, original term over 5 years (Japan), categories 1–4", "8%, 15%, 10%, 20%", "12%, 20%, 12%, 20%", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Life risk", "Morbidity, original term up to 5 years", "20%, 25%, 20%, 25%", "20%, 25%, 20%, 25% (unchanged)", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Life risk", "Mass lapse, expense", "30% retail / 50% other; expense 6% + 1 pt", "Unchanged", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Life risk", "Business outside Japan", "ICS regional factors", "ICS regional factors (longevity 20%)", "Assumption of the application — check against the FSA rules", "—", true),
            new("Life risk", "Undertaking-specific parameters", "Not permitted", "Permitted with FSA approval: ESR USP settings for mortality, longevity, lapse and morbidity", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Market risk", "Equity: neutral adjusted dampener (NAD)", "Applied, within ±10%", "Not applied", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Operational risk", "Cap", "None", "20% of the diversified requirement for the other risks", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Tax effect", "Tax rate", "ICSTaxRate", "The Japanese statutory effective tax rate (ESRTaxRate; blank: ICSTaxRate)", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", true),
            new("Curves", "Ultimate forward rate", "Recalculated every year, moving at most 15 bp", "Fixed per currency (JPY 3.8%: 1.8% real + 2% inflation)", "Final rule", "FSA Notice No. 74 of 23 July 2025, Annex IV", true),
            new("Curves", "Spread adjustment", "Middle bucket spread by term; modulation factor; eligibility may rest on earlier years", "Middle bucket: one flat spread per portfolio (90%); no modulation factor; eligibility tested in the current year", "Final rule", "FSA Notice No. 74 of 23 July 2025", true),
            new("Capital resources", "Tier limits", "ICS limits", "Unchanged (a mutual's foundation funds with a redemption term of 10 years or more count as Tier 1)", "FSA policy and published analysis (final text of the risk chapter not read)", "FSA policy decisions (May 2024); Milliman (February 2026)", false),
            new("Credit risk", "Rating agencies", "ICS-recognised agencies", "R&I, JCR, Moody's, S&P, Fitch, DBRS and AM Best; NAIC designations not recognised", "Final rule", "FSA notice of 23 March 2026", false),
            new("Non-life and catastrophe", "Factors", "ICS Japan region", "ICS Japan region (the final ESR segment factors and the GIROJ catastrophe model are not built in)", "Assumption of the application — check against the FSA rules", "—", false),
            new("Supervision", "Intervention levels", "Below 100%: below the PCR", "100%: improvement plan; 70%: orders; 35%: suspension of business", "Final rule", "FSA Notice No. 74 of 23 July 2025", true),
        ],
    };

    /// <summary>The Korea K-ICS: a regulatory capital standard of its own (Insurance Business
    /// Supervisory Regulations; FSS detailed rules), on the ICS 2024 method: adjusted own funds
    /// over required capital, the latter a square root correlation matrix over KRW-based risks.
    /// Sources: see the K-ICS differences below; recorded assumptions on interest rate risk, the
    /// infrastructure level stress, NDSR, the market correlation and the long-term property /
    /// no-surrender modules. Check against the FSS rules.</summary>
    public static IcsBasis KoreaKics { get; } = new IcsBasis(KicsId, "Korea K-ICS", "Korea K-ICS (Korean Insurance Capital Standard)",
        "K-ICS ratio", "Korea K-ICS — Insurance Business Supervisory Regulations and FSS detailed rules (as amended to 2026), on the ICS 2024 method", "FSC / FSS (Korea)")
    {
        Life = KicsLifeFactors.Instance,
        ApplyNeutralAdjustedDampener = false,
        Structure = IcsBasisStructure.Kics,
        IncludeNdsr = false,
        MarketCorrelation = KicsMarketCorrelation,
        BasicCapitalMinimum = 0.50,
        InterventionLevels =
        [
            new IcsInterventionLevel(0.0, "Management improvement order", "Below 0%: management improvement order (경영개선명령)."),
            new IcsInterventionLevel(0.5, "Management improvement requirement", "0% to 50%: management improvement requirement (경영개선요구)."),
            new IcsInterventionLevel(1.0, "Management improvement recommendation", "50% to 100%: management improvement recommendation (경영개선권고)."),
            new IcsInterventionLevel(1.3, "Below the recommended level", "100% to 130%: below the FSS recommended level (130% from 11 June 2025), which conditions new lines, capital reductions and subsidiary investments."),
        ],
        Differences =
        [
            new("Aggregation", "Top level", "Life, non-life, catastrophe, market and credit (Table 34); operational risk added", "Life and long-term, general, market and credit (life–general 0, every other pair 0.25); operational risk added undiversified", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "KIRI Research Report 2024-14, ch. II, Table II-4 (reproduces a 2024 statutory disclosure)", true),
            new("Aggregation", "General insurance risk", "Non-life and catastrophe are separate modules", "Non-life and catastrophe combined independently into general insurance risk (life catastrophe included: K-ICS has it in life and long-term)", "Assumption of the application — check against the FSS rules", "—", true),
            new("Life and long-term", "Mortality", "12.5% (Japan 10%, China 15%)", "12.5% in every region", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 422", true),
            new("Life and long-term", "Longevity", "17.5%", "17.5% (unchanged)", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 423", true),
            new("Life and long-term", "Morbidity", "By category and term, 8% to 25%", "Fixed-benefit covers 13%, indemnity covers (category 1) 10%, any term", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 424", true),
            new("Life and long-term", "Morbidity recovery (category 4)", "20%", "20% (the ICS value kept)", "Assumption of the application — check against the FSS rules", "—", true),
            new("Life and long-term", "Lapse", "±40% (Japan ±20%)", "±35% in every region", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 426; FSC, 4 November 2024", true),
            new("Life and long-term", "Mass lapse", "30% retail / 50% other", "35% savings-type / 25% protection-type (a group with a survival or maturity benefit is savings-type)", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 426", true),
            new("Life and long-term", "Expense", "6% or 8% with the regional inflation stress", "10% with inflation +1 pt every year", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 427", true),
            new("Life and long-term", "Long-term property and other covers (16%); low- and no-surrender products; life catastrophe factors", "—", "Not built in", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 425, 426, 428", false),
            new("General insurance", "Premium and reserve factors", "ICS Japan / regional factors", "The ICS factors (the K-ICS Tables 11–12 were not obtained)", "Assumption of the application — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 432", false),
            new("General insurance", "Catastrophe", "ICS catastrophe inputs", "The ICS inputs (the K-ICS factors on retained sums insured — earthquake 0.12%, windstorm 0.08% domestic — are not built in)", "Assumption of the application — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 433", false),
            new("Market", "Interest rate", "Mean reversion + 99.5% tail of the level scenarios (L2-206–208)", "Mean reversion + √(max(up, down)² + max(flattening, steepening)²); the FSS shocks are the K-ICS curves (Basis KICS) and the twist loss is supplied (KICSInterestTwistRisk)", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 442", true),
            new("Market", "Non-default spread risk", "±75% of spreads", "Not a K-ICS sub-risk", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 441", true),
            new("Market", "Equity: infrastructure", "27% developed / 37% emerging", "20%", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 443; KIRI Research Report 2026-07", true),
            new("Market", "Equity: dampener (NAD)", "Within ±10%", "None", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 443", true),
            new("Market", "Equity: correlation between types", "Table 19 (0.75 to 1)", "0.75 between every pair", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 443", true),
            new("Market", "Equity: long-term holdings (20%) and the 2026 venture and policy-fund stresses", "—", "Not built in: such holdings take their listed or other stress", "FSC release — check against the FSS rules", "FSC, 16 April 2026", false),
            new("Market", "Market correlation", "Table 16 with the NDSR alternatives", "Static matrix: equity–currency −0.25, equity–real estate 0.25, interest with each 0.25, concentration 0", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "KIRI Research Report 2024-14, ch. II, Table II-7", true),
            new("Market", "Real estate", "25%", "25% (mandatory-holding property 20% not built in)", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 444", true),
            new("Market", "Currency", "ICS currency stresses (ICSCurrencyStresses)", "The same inputs: enter the K-ICS shocks against KRW there", "Assumption of the application — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 445", false),
            new("Market", "Asset concentration: real estate", "25% above 3% of the net investment assets", "20% above 6% (one property) or 25% (all property) of the assets, the larger (measured here against the ICS net investment assets); combined with counterparty concentration at 0", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "KIRI Research Report 2024-14, ch. II, Table II-9; K-ICS rule transcription (rule version of 7 April 2024) 446", true),
            new("Market", "Asset concentration: counterparties", "L2-238", "L2-238 kept (the K-ICS thresholds by grade — 4% / 15%, 3% / 25%, 1.5% / 50% — need grades the inputs do not carry)", "Assumption of the application — check against the FSS rules", "KIRI Research Report 2024-14, ch. II, Table II-9", false),
            new("Credit", "Factors", "ICS factors by rating category and maturity", "The ICS factors (the K-ICS grade table was not obtained)", "Assumption of the application — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 452", false),
            new("Operational risk", "Factors", "ICS factors", "The ICS factors (Table 40 and the basic-assumption risk added in 2024 were not obtained)", "Assumption of the application — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 461–462", false),
            new("Tax effect", "Tax rate", "ICSTaxRate", "The average tax rate (KICSTaxRate; blank: ICSTaxRate); the ICS recoverability limits", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 470", true),
            new("Risk margin (MOCE)", "Method", "Percentile (85th life, 65th non-life)", "Percentile (unchanged)", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 233", true),
            new("Curves", "Long-term forward rate (KRW)", "Recalculated every year, moving at most 15 bp", "4.80% (2023), 4.55% (2024), 4.30% (2025), 4.05% (2026, planned), 3.80% (2027, planned)", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "Press reports of the FSS rate; FSC, 20 October 2025", true),
            new("Curves", "Last liquid point (KRW)", "Last observed term", "20 years (2023–2024), 23 years (2025–2027), 24 years (2028–2029), then one more year each year to 30 years (2035)", "FSC release — check against the FSS rules", "FSC, 20 October 2025", true),
            new("Curves", "Convergence target (KRW)", "Long-term forward rate plus the area long-term spread", "The scheduled long-term forward rate itself (no long-term spread added)", "Assumption of the application — check against the FSS rules", "—", true),
            new("Curves", "Spread adjustment", "Three buckets with the modulation factor", "Volatility adjustment 80% without a modulation factor, and the matching adjustment; no Middle bucket", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "K-ICS rule transcription (rule version of 7 April 2024) 254–255", true),
            new("Capital resources", "Tier limits", "ICS limits", "Unchanged in the application (Tier 2 at most 50% of the requirement; hybrid Tier 1 at most 10%, or 15%)", "FSC release — check against the FSS rules", "FSC, 24 February 2022", true),
            new("Capital resources", "Basic capital ratio", "—", "Basic capital (Tier 1) ÷ required capital, at least 50% from 1 January 2027 (reported beside the ratio)", "FSC release — check against the FSS rules", "FSC, 13 January 2026", true),
            new("Supervision", "Intervention levels", "Below 100%: below the PCR", "100%: recommendation; 50%: requirement; 0%: order; recommended level 130%", "FSC release — check against the FSS rules", "FSC, 11 June 2025; KIRI Research Report 2024-14, ch. II", true),
            new("Transitional measures", "TIR, TER / TIRR, TAC (2023–2032)", "—", "Optional: new insurance risks recognised 10% a year from 0% (2023); equity and interest 60% + 4% a year; the capital decrease added back from 100% falling 10% a year", "Secondary source (KIRI; rule transcription) — check against the FSS rules", "KIRI Research Report 2024-14, ch. II, § 6", true),
            new("Transitional measures", "Scope of TIR and TER / TIRR", "—", "Applied to the calculated amounts only (a supplied module total, sub-module amount or scenario value is used as it is); the MOCE is calculated on the life risk as recognised after TIR", "Assumption of the application — check against the FSS rules", "—", true),
        ],
    };

    /// <summary>The Taiwan TW-ICS: a Taiwan-specific application on the ICS 2024 method (FSC, in
    /// force), unlike ESR / K-ICS: all risks on one basis, the FSC's factors as inputs.
    /// Listed equity and real estate use different stresses, phased in to the final level from
    /// 21.65% and 7.81% in 2026; an equity is Taiwanese by its listing market; transitional
    /// measures optional.</summary>
    public static IcsBasis TaiwanIcs { get; } = new IcsBasis(TwIcsId, "Taiwan TW-ICS", "Taiwan TW-ICS (Taiwan Insurance Capital Standard)",
        "TW-ICS capital adequacy ratio", "Taiwan TW-ICS — Regulations Governing Capital Adequacy of Insurance Companies (amended 24 December 2025, in force 1 January 2026), on the ICS 2024 method", "FSC (Taiwan)")
    {
        Life = TwIcsLifeFactors.Instance,
        TaiwanEquity = true,
        RealEstateStress = TwIcsRealEstateStress,
        NewRiskMeasureName = "emerging risks",
        CapitalAddBackName = "net assets",
        InterventionLevels =
        [
            new IcsInterventionLevel(0.25, "Severely insufficient capital", "Below 25%: severely insufficient capital — if the capital is not restored within the time set, the FSC takes over the insurer or orders its suspension, liquidation or dissolution (Insurance Act, Art. 149)."),
            new IcsInterventionLevel(0.50, "Significantly insufficient capital", "25% to 50%: significantly insufficient capital — the stricter supervisory measures of Article 149 of the Insurance Act."),
            new IcsInterventionLevel(1.0, "Insufficient capital", "50% to 100%: insufficient capital — a capital, financial or business improvement plan and the measures of Article 149 of the Insurance Act."),
        ],
        Differences = TwIcsDifferences(),
    };

    /// <summary>Every basis, ICS first.</summary>
    public static IReadOnlyList<IcsBasis> All { get; } = [Ics, JapanEsr, KoreaKics, TaiwanIcs];

    /// <summary>The local bases (every basis but ICS).</summary>
    public static IReadOnlyList<IcsBasis> Local { get; } = All.Where(x => !x.IsIcs).ToList();

    /// <summary>The basis named by the text (letters and digits only, any case); an empty text is
    /// ICS, an unknown one null.</summary>
    public static IcsBasis? Find(string? text)
    {
        // Every character other than a letter or digit is stripped before matching. "TW-ICS"
        // becomes "TWICS" and "Japan ESR" becomes "JAPANESR". Null, empty or all-punctuation text
        // becomes "" and selects ICS.
        var key = new string((text ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return key switch
        {
            IcsId or "IAIS" or "IAISICS" or "ICS2024" or "" => Ics,
            EsrId or "JICS" or "JAPANESR" or "JAPAN" or "JPESR" or "ECONOMICSOLVENCYRATIO" => JapanEsr,
            KicsId or "KOREA" or "KOREAKICS" or "KRKICS" => KoreaKics,
            TwIcsId or "TAIWANICS" or "TAIWAN" or "TAIWANTWICS" or "TW" or "CHINESETAIPEI" => TaiwanIcs,
            _ => null,
        };
    }

    /// <summary>The basis key of the text: empty for ICS, the basis id for a local basis, null
    /// when the text names no basis.</summary>
    public static string? NormalizeKey(string? text)
    {
        // ICS maps to "" rather than "ICS", so a stored key is empty for the base basis. An
        // unknown text gives null, which differs from "".
        if (Find(text) is not { } basis) return null;
        return basis.IsIcs ? string.Empty : basis.Id;
    }

    /// <summary>Whether a curve's basis text is the ICS basis (blank counts as ICS).</summary>
    public static bool IsIcsCurve(string? basis)
        => string.IsNullOrWhiteSpace(basis) || NormalizeKey(basis) == string.Empty;

    /// <summary>Whether the run's regulatory calculation settings switch this basis on.</summary>
    public static bool IsOn(RunModel run, IcsBasis basis) => basis.Id switch
    {
        IcsId => run.RegulatoryCalculations?.InsuranceCapitalStandard ?? false,
        EsrId => run.RegulatoryCalculations?.JapanEsr ?? false,
        KicsId => run.RegulatoryCalculations?.KoreaKics ?? false,
        TwIcsId => run.RegulatoryCalculations?.TaiwanIcs ?? false,
        _ => false,
    };

    /// <summary>
    /// This is a method so the Taiwan table can sit below its use in the TaiwanIcs initializer. It
    /// builds a new array on each call, and that call is made once.
    /// </summary>
    private static IReadOnlyList<IcsBasisDifference> TwIcsDifferences() => new[]
    {
        new IcsBasisDifference("Scope", "Risks", "Insurance, market, credit and operational risk", "The same risks: life (mortality, longevity, morbidity, lapse, expense), non-life (premium and reserve), catastrophe; interest rate, non-default spread, equity, real estate, currency and asset concentration; credit; operational",
            "Final rule", "Regulations Governing Capital Adequacy of Insurance Companies (amended 24 December 2025), Art. 3", true),
        new IcsBasisDifference("Aggregation", "Top level and market", "Table 34 and Table 16 with the NDSR alternatives", "The ICS aggregation (unchanged)",
            "Assumption of the application — check against the FSC calculation methodology", "—", true),
        new IcsBasisDifference("Life risk", "Mortality", "12.5% (Japan 10%, China 15%)", "10% on all business",
            "FSC Phase 4 localisation (subject to field testing) — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", true),
        new IcsBasisDifference("Life risk", "Longevity", "17.5%", "10% on all business",
            "FSC Phase 4 localisation (subject to field testing) — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", true),
        new IcsBasisDifference("Life risk", "Morbidity, long-term lump-sum covers (category 2, original term over 5 years)", "20%", "7.5%; the other morbidity stresses are the ICS ones",
            "FSC Phase 4 localisation (subject to field testing) — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", true),
        new IcsBasisDifference("Life risk", "Lapse", "±40% (Japan ±20%)", "±35% on all business",
            "FSC Phase 4 localisation (subject to field testing) — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", true),
        new IcsBasisDifference("Life risk", "Mass lapse, expense", "30% retail / 50% other; expense with the regional inflation stress", "Unchanged",
            "Assumption of the application — check against the FSC calculation methodology", "—", true),
        new IcsBasisDifference("Market", "Interest rate", "Mean reversion + 99.5% tail of the level scenarios (L2-206–208)", "The ICS method on the ICS curves (or TW-ICS curves, Basis TWICS); the FSC's localised interest rate stress was still being field-tested",
            "FSC release — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", false),
        new IcsBasisDifference("Market", "Equity: Taiwan listed and OTC", "48% (Taiwan an emerging market)", "35% (developed, with the ICS dampener): a listed equity whose listing market is Taiwan (TWSE, TPEx) is developed",
            "FSC release — check against the FSC calculation methodology", "FSC, 25 July 2023 (market risk localisation)", true),
        new IcsBasisDifference("Market", "Real estate", "25%", "15%",
            "FSC release — check against the FSC calculation methodology", "FSC, 25 July 2023 (market risk localisation)", true),
        new IcsBasisDifference("Market", "Policy-based public infrastructure", "27% developed / 37% emerging", "1.28% for 2026–2030, then evenly to the TW-ICS factor over ten years — not built in: such holdings take the infrastructure stress",
            "FSC release — check against the FSC calculation methodology", "FSC, 25 July 2023 (market risk localisation)", false),
        new IcsBasisDifference("Market", "Liquidity adjustment of +50 bp for high-interest-rate policies", "—", "Policies sold before 1 January 2004 with a reserve rate of 6% or more: not built in (supply their curves or amounts)",
            "FSC release — check against the FSC calculation methodology", "FSC, 23 November 2023 (Phase 2)", false),
        new IcsBasisDifference("Tax effect", "Tax rate", "ICSTaxRate", "The Taiwan tax rate (TWICSTaxRate; blank: ICSTaxRate)",
            "FSC release — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", true),
        new IcsBasisDifference("Risk margin (MOCE)", "Method", "Percentile (85th life, 65th non-life)", "Percentile (unchanged)",
            "Assumption of the application — check against the FSC calculation methodology", "—", true),
        new IcsBasisDifference("Capital resources", "Tiers", "Tier 1 Unlimited, Tier 1 Limited, Tier 2", "Tier 1 non-restricted, Tier 1 restricted and Tier 2 capital, with the ICS limits",
            "Final rule", "Regulations Governing Capital Adequacy of Insurance Companies (amended 24 December 2025), Art. 2", true),
        new IcsBasisDifference("Capital resources", "Tier limits with transitional measures", "On the requirement", "On the requirement before the transitional measures",
            "FSC release — check against the FSC calculation methodology", "FSC, 31 December 2024 (Phase 4)", true),
        new IcsBasisDifference("Supervision", "Capital levels", "Below 100%: below the PCR", "Adequate: ratio 100% or more and a net worth ratio of 3% or more in one of the last two periods; insufficient: 50% to 100%, or both net worth ratios below 3% with one 2% or more; significantly insufficient: 25% to 50%, or both below 2% and not below 0; severely insufficient: below 25%, or net worth below 0 — the lower level applies",
            "Final rule", "Regulations Governing Capital Adequacy of Insurance Companies (amended 24 December 2025), Art. 5", true),
        new IcsBasisDifference("Transitional measures", "Interest rate risk", "—", "Optional: 50% recognised in 2026, rising evenly to all from 2041. The measure covers the interest rate risk of long-term life business; the application applies the share to the whole interest rate risk",
            "FSC release — check against the FSC calculation methodology", "FSC, 23 November 2023 (Phase 2); FSC, 16 October 2025 (selective transitional measures)", true),
        new IcsBasisDifference("Transitional measures", "Emerging risks", "—", "Optional: longevity, lapse, expense, catastrophe and non-default spread risk recognised from 0% in 2026, rising evenly to all from 2041",
            "FSC release — check against the FSC calculation methodology", "FSC, 16 April 2024 (Phase 3); FSC, 31 December 2024 (Phase 4); FSC, 16 October 2025 (selective transitional measures)", true),
        new IcsBasisDifference("Transitional measures", "Net assets of high-interest-rate policies", "—", "Optional: the after-tax decrease in net assets at fair value of the NTD policies sold with a rate of 4% or more, supplied and counted towards own capital; the application adds it back in a share falling evenly from all in 2026 to none from 2041 (the release names a phase-in over up to 15 years)",
            "Assumption of the application — check against the FSC calculation methodology", "FSC, 23 November 2023 (Phase 2); FSC, 16 October 2025 (selective transitional measures)", true),
        new IcsBasisDifference("Transitional measures", "Eligibility", "—", "A capital adequacy ratio of at least 200% in June or September 2025, an approved plan and a five-year capital target: for the user to confirm (TWICSSource)",
            "FSC release — check against the FSC calculation methodology", "FSC, 16 October 2025 (selective transitional measures)", false),
        new IcsBasisDifference("Transitional measures", "Equity and real estate phase-in", "—", "Optional: Taiwan listed equity from 21.65% (OTC 30%) and real estate from 7.81% in 2026 evenly to 35% and 15% in 2041",
            "FSC release — check against the FSC calculation methodology", "FSC, 25 July 2023 (market risk localisation)", true),
        new IcsBasisDifference("Transitional measures", "Scope", "—", "Applied to the calculated amounts only (a supplied module total, sub-module amount or scenario value is used as it is); the MOCE is calculated on the life risk as recognised",
            "Assumption of the application — check against the FSC calculation methodology", "—", true),
    };

    /// <summary>The Taiwan markets (TWSE, TPEx — main and emerging): a listing market named as
    /// one of these is Taiwanese exposure. Other venues are never inferred.</summary>
    private static readonly HashSet<string> TaiwanMarkets = new(StringComparer.OrdinalIgnoreCase)
    {
        "TAIWAN", "TW", "TWN", "CHINESE TAIPEI", "TAIPEI", "REPUBLIC OF CHINA", "ROC",
        "TWSE", "TAIWAN STOCK EXCHANGE",
        "TPEX", "TAIPEI EXCHANGE", "GTSM", "TAIWAN OTC", "TW OTC", "TAIWAN EMERGING",
    };

    /// <summary>The Taiwan OTC markets (the TPEx group): a holding listed here starts the phase-in
    /// from the OTC stress (30%) rather than the listed one (21.65%).</summary>
    private static readonly HashSet<string> TaiwanOtcMarkets = new(StringComparer.OrdinalIgnoreCase)
    {
        "TPEX", "TAIPEI EXCHANGE", "GTSM", "TAIWAN OTC", "TW OTC", "TAIWAN EMERGING",
    };

    /// <summary>Whether the market string names a Taiwan market (see <see cref="TaiwanMarkets"/>).</summary>
    public static bool IsTaiwanMarket(string? market)
        => TaiwanMarkets.Contains(MarketKey(market));

    /// <summary>Whether the market string names a Taiwan OTC market (see
    /// <see cref="TaiwanOtcMarkets"/>).</summary>
    public static bool IsTaiwanOtcMarket(string? market)
        => TaiwanOtcMarkets.Contains(MarketKey(market));

    /// <summary>
    /// Hyphens and underscores become spaces, and runs of spaces collapse to one. For example,
    /// "taiwan_stock  exchange" becomes "TAIWAN STOCK EXCHANGE" and "tw-otc" becomes "TW OTC",
    /// matching the set entries. Null gives "", which is in neither set.
    /// </summary>
    private static string MarketKey(string? market)
        => string.Join(' ', (market ?? string.Empty).Replace('-', ' ').Replace('_', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();

    /// <summary>The equity segment a holding takes under this basis: on TW-ICS a holding listed on
    /// a Taiwan market takes the developed segment in place of the emerging one; otherwise the
    /// segment is unchanged.</summary>
    public string EquitySegment(string segment, string? listingMarket)
    {
        // Only the two emerging segments move to developed. Every other segment, and every holding
        // on a non-Taiwan market, keeps its segment. On bases other than TW-ICS this is always the
        // identity.
        if (!TaiwanEquity || !IsTaiwanMarket(listingMarket)) return segment;
        if (segment.Equals("Emerging listed", StringComparison.OrdinalIgnoreCase)) return "Developed listed";
        if (segment.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase)) return "Developed infrastructure";
        return segment;
    }

    /// <summary>The top-level aggregation: the ICS method with the correlation matrix of the
    /// standard. K-ICS: life and long-term, general (non-life and catastrophe combined), market
    /// and credit; life–general 0, every other pair 0.25. ESR: Table 34 separate catastrophe.</summary>
    public double TopLevel(double life, double nonLife, double catastrophe, double market, double credit)
    {
        // Every basis other than K-ICS, ESR included, uses the ICS Table 34 aggregation with
        // catastrophe as its own risk.
        if (Structure != IcsBasisStructure.Kics)
            return IcsAggregationCalculator.TopLevel(life, nonLife, catastrophe, market, credit);
        // The vector order (life, general, market, credit) must match the rows of
        // KicsTopLevelCorrelation.
        return IcsCalculationMath.Aggregate(new[] { life, General(nonLife, catastrophe), market, credit }, KicsTopLevelCorrelation);
    }

    /// <summary>The K-ICS general insurance risk: non-life and catastrophe combined independently.</summary>
    public static double General(double nonLife, double catastrophe)
    {
        // Negative amounts are floored first, so a gain in one module never offsets the other. For
        // example, 3 and 4 give 5, and 3 and −4 give 3.
        nonLife = Math.Max(0, nonLife);
        catastrophe = Math.Max(0, catastrophe);
        return Math.Sqrt(nonLife * nonLife + catastrophe * catastrophe);
    }

    /// <summary>The market aggregation over the seven sub-risks with this basis's market
    /// correlation (Table 16 for the ICS and the ESR, <see cref="KicsMarketCorrelation"/> for
    /// K-ICS); NDSR is left out where the basis has none.</summary>
    public double MarketAggregate(IReadOnlyList<double> vector)
    {
        // The caller's list is copied before the NDSR entries are zeroed. Slots 1 and 2 are NDSR
        // up and down, so the list must have the seven entries in the order of
        // KicsMarketCorrelation.
        var v = vector.ToArray();
        if (!IncludeNdsr) { v[1] = 0; v[2] = 0; }
        return IcsCalculationMath.Aggregate(v, MarketCorrelation);
    }

    /// <summary>The market aggregation: the larger of the aggregations with the NDSR up and the
    /// NDSR down stress.</summary>
    public double Market(double interest, double ndsrUp, double ndsrDown,
        double equity, double realEstate, double currency, double concentration)
        => Math.Max(MarketAggregate([interest, ndsrUp, 0, equity, realEstate, currency, concentration]),
                    MarketAggregate([interest, 0, ndsrDown, equity, realEstate, currency, concentration]));

    /// <summary>The equity level stress on this basis: the ICS 2024 values, with the K-ICS
    /// overrides (infrastructure 20% in both regions, no neutral adjusted dampener) and, on
    /// TW-ICS under the phase-in, a developed listed holding on a Taiwan market phased from the
    /// listed or OTC start to the full stress.</summary>
    public double EquityLevelStress(string segment, int? ratingCategory, double neutralAdjustedDampener, bool nadOnInfrastructure, string? listingMarket = null)
    {
        // A developed listed holding on a Taiwan market takes the phased stress; every other
        // segment and venue keeps the stress below.
        if (TaiwanEquity && EquityRealEstatePhaseIn < 1 && IsTaiwanMarket(listingMarket))
        {
            // Only "Developed listed" is phased. Any other segment on a Taiwan market falls
            // through to the stresses below. At a phase-in of 1 (2041, or no election) this branch
            // is skipped, and the calibration stress applies unchanged.
            var name = segment?.Trim() ?? string.Empty;
            if (name.Equals("Developed listed", StringComparison.OrdinalIgnoreCase))
            {
                // The target is the full calibration stress with the caller's dampener, so the
                // phase ends at the dampened level rather than at a fixed 35%.
                var full = IcsCalibration2024.EquityLevelStress(segment!, ratingCategory, neutralAdjustedDampener, nadOnInfrastructure);
                var start = IsTaiwanOtcMarket(listingMarket) ? TwIcsOtcEquityStart : TwIcsListedEquityStart;
                // In 2031, with a phase-in of 1/3 and a full stress of 35%, a listed holding gets
                // 0.2165 + (0.35 − 0.2165)/3 ≈ 26.1%, and a TPEx holding 0.30 + 0.05/3 ≈ 31.7%.
                return TwIcsPhased(start, full, EquityRealEstatePhaseIn);
            }
        }
        // The Taiwan branch runs first, but TaiwanEquity is false on K-ICS, so the two branches
        // never apply to the same basis.
        if (Structure == IcsBasisStructure.Kics)
        {
            var name = segment?.Trim() ?? string.Empty;
            if (name.Equals("Developed infrastructure", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Emerging infrastructure", StringComparison.OrdinalIgnoreCase))
                return KicsInfrastructureStress;
            // K-ICS has no dampener: zero and false are passed whatever the caller supplies.
            return IcsCalibration2024.EquityLevelStress(segment!, ratingCategory, 0, false);
        }
        return IcsCalibration2024.EquityLevelStress(segment!, ratingCategory, neutralAdjustedDampener, nadOnInfrastructure);
    }

    /// <summary>The K-ICS interest rate risk: the mean reversion of the interest level up or down
    /// (each region's loss sum from the level shocks) added in quadrature to the larger of the
    /// flattening and steepening losses (the twist risk). At least the mean reversion.</summary>
    public static double KicsInterestRate(
        IReadOnlyList<double> meanReversion, IReadOnlyList<double> levelUp, IReadOnlyList<double> levelDown, double twist)
    {
        // A non-finite input propagates silently otherwise (max with NaN ignores it)
        if (meanReversion.Concat(levelUp).Concat(levelDown).Append(twist).Any(x => !double.IsFinite(x)))
            throw new InvalidOperationException("K-ICS interest rate risk: a currency loss or the twist risk is non-finite; review the exposure sizes and pricing inputs.");
        // The level losses are summed across regions before the maximum is taken, so regions can
        // net off. Negative totals floor to 0. For example, with mean reversion 10, up 30, down 20
        // and twist 40, the result is 10 + √(30² + 40²) = 60.
        var shock = Math.Max(0, Math.Max(levelUp.Sum(), levelDown.Sum()));
        var t = Math.Max(0, twist);
        // A negative mean reversion can lower the total, but never below 0.
        return Math.Max(0, meanReversion.Sum() + Math.Sqrt(shock * shock + t * t));
    }

    // ---------------------------------------------------------------
    // Transitional measures — the release amounts, in order.
    // K-ICS (Korea): TIR = (year − 2023)/10 between 0 and 1; TER/TIRR = 0.6 + (year − 2023) × 4%,
    // both 60% at and before 2023 (the 31 March 2023 RBC / K-ICS test applies by company), 100% in 2033;
    // TAC = (2033 − year)/10 of the capital decrease, 100% at and before 2023.
    // ---------------------------------------------------------------

    /// <summary>K-ICS TIR factor: (year − 2023) / 10, between 0 and 1.</summary>
    public static double KicsNewRiskShare(int year) => Math.Clamp((year - 2023) / 10.0, 0, 1);

    /// <summary>K-ICS equity and interest risk factor (TER and TIRR): 0.6 at and before 2023, then
    /// rising 4% a year; 100% in 2033. Earlier years take the 60%.</summary>
    public static double KicsEquityInterestShare(int year) => Math.Clamp(0.6 + 0.04 * (year - 2023), 0.6, 1);

    /// <summary>K-ICS TAC factor: max(0, (2033 − year) / 10), 100% at and before 2023.</summary>
    public static double KicsCapitalShare(int year) => Math.Clamp((2033 - year) / 10.0, 0, 1);

    /// <summary>Taiwan interest rate risk transitional measure: 50% in 2026, then even steps to 100%
    /// from 2041.</summary>
    public static double TwIcsInterestShare(int year) => Math.Clamp(0.5 + 0.5 * (year - TwIcsStartYear) / 15.0, 0.5, 1);

    /// <summary>Taiwan emerging-risk transitional measure: 0% in 2026, then even steps to 100% from 2041;
    /// longevity, lapse, expense, catastrophe and non-default spread.</summary>
    public static double TwIcsEmergingShare(int year) => Math.Clamp((year - TwIcsStartYear) / 15.0, 0, 1);

    /// <summary>Taiwan equity and real estate phase-in: 0 in 2026, evenly to 1 in 2041.</summary>
    public static double TwIcsPhaseIn(int year) => Math.Clamp((year - TwIcsStartYear) / 15.0, 0, 1);

    /// <summary>Taiwan net-asset transitional factor: 100% in 2026, evenly to 0 in 2041.</summary>
    public static double TwIcsNetAssetShare(int year) => Math.Clamp((2041 - year) / 15.0, 0, 1);

    /// <summary>The Taiwan transitional paths on which all three rest: 2026 is the first year, 2041 the last.</summary>
    public const int TwIcsStartYear = 2026;
    public const int TwIcsTransitionYears = 15;

    /// <summary>A Taiwan stress between its 2026 level and the 2041 level at the phase-in:
    /// start + (target − start) × phase-in.</summary>
    public static double TwIcsPhased(double start, double target, double phaseIn)
        => start + (target - start) * phaseIn;

    /// <summary>The TW-ICS real estate stress at the full (2041) level.</summary>
    public const double TwIcsRealEstateStress = 0.15;

    /// <summary>Taiwan listed equity stress at the start of the phase-in (2026).</summary>
    public const double TwIcsListedEquityStart = 0.2165;

    /// <summary>Taiwan OTC (TPEx) listed equity stress at the start of the phase-in (2026).</summary>
    public const double TwIcsOtcEquityStart = 0.30;

    /// <summary>Taiwan real estate under the phase-in: 7.81% in 2026, the 15% level in 2041.</summary>
    public const double TwIcsRealEstateStart = 0.0781;

    /// <summary>
    /// KicsTotalPropertyThreshold (0.25) also fills the off-diagonal entries of both K-ICS
    /// correlation matrices, so changing it changes those correlations too.
    /// </summary>
    public const double KicsEquityCorrelation = 0.75;
    public const double KicsInfrastructureStress = 0.20;
    public const double KicsSinglePropertyThreshold = 0.06;
    public const double KicsTotalPropertyThreshold = 0.25;
    public const double KicsPropertyConcentrationFactor = 0.20;

    /// <summary>
    /// Only a finite ratio is tested. Levels are taken in ascending order, and the first threshold
    /// above the ratio is the most severe one that applies. For example, an ESR ratio of 0.5 gives
    /// Category 2 (0.70). A ratio at or above the highest threshold gives null.
    /// </summary>
    public IcsInterventionLevel? InterventionFor(double? ratio)
    {
        if (ratio is null || !double.IsFinite(ratio.Value)) return null;
        return InterventionLevels.OrderBy(x => x.Below).FirstOrDefault(x => ratio.Value < x.Below);
    }

    // ---------------------------------------------------------------
    // Local settings — the run with this basis's own curves and settings.
    // ---------------------------------------------------------------

    private static bool Ratio(double? value) => value is > -1 and < 1;

    /// <summary>The TW-ICS net worth ratios (latest and prior period); each between −100% and 100%.</summary>
    public double? NetWorthRatio { get; private set; }
    /// <summary>
    /// These are set only on TW-ICS clones, and only within the open range (−1, 1). Otherwise they
    /// stay null.
    /// </summary>
    public double? NetWorthRatioPrior { get; private set; }

    /// <summary>
    /// OK if the value exists and is non-negative and at most 1; otherwise reject
    /// (never <c>value ?? 0</c> then treat as 0).
    /// </summary>
    internal static bool Ratio01(double? value)
    {
        // Both bounds are inclusive. Null and NaN fail the pattern, so an absent value is never
        // read as 0.
        return value is >= 0.0 and <= 1.0;
    }

    /// <summary>The key that identifies a curve: currency, type, bucket and curve set.</summary>
    internal static (string, IcsCurveType, IcsLiabilityBucket, string) CurveKey(IcsCurvePoint p)
        => (IcsCurveSet.NormalizeId(p.Currency), p.CurveType, p.Bucket, IcsCurveSet.NormalizeId(p.CurveSetId));

    /// <summary>
    /// The run seen through this basis: the basis's own curves replace the ICS curves with the
    /// same currency, type, bucket and curve set, and curves on other bases are left out. When
    /// the basis has curves of its own, the ICS curves are kept in
    /// <see cref="RunModel.IcsBasisInputCurves"/>.
    /// </summary>
    internal static RunModel View(RunModel run, IcsBasis basis)
    {
        ArgumentNullException.ThrowIfNull(run);
        var all = run.IcsCurves ?? new System.Collections.ObjectModel.ObservableCollection<IcsCurvePoint>();
        // The run is copied shallowly, so every member other than the curves and the basis id is
        // shared with the run.
        var view = run.ShallowCopy();
        view.IcsBasisId = basis.IsIcs ? string.Empty : basis.Id;
        // Nothing to filter: one basis, all shared.
        if (all.All(static p => IsIcsCurve(p.Basis)) && basis.IsIcs)
            return view;
        // curves on this basis win over other bases' copies (the same rule as the currency
        // dedup): another basis's curve never shadows this basis's own input
        var own = basis.IsIcs
            ? new List<IcsCurvePoint>()
            : all.Where(p => NormalizeKey(p.Basis) == basis.Id).ToList();
        // A local curve shadows the ICS curve only when currency, type, bucket and curve set all
        // match. ICS curves for keys the basis does not supply stay in, so a basis falls back to
        // them.
        var ownKeys = own.Select(CurveKey).ToHashSet();
        // A curve whose basis text names no known basis is neither ICS nor this basis's own, so it
        // is dropped from the view.
        var keep = all.Where(p => IsIcsCurve(p.Basis) && !ownKeys.Contains(CurveKey(p)))
            .Concat(own)
            .Select(static p => new IcsCurvePoint
            {
                Currency = p.Currency,
                CurveType = p.CurveType,
                Bucket = p.Bucket,
                CurveSetId = p.CurveSetId,
                TenorYears = p.TenorYears,
                Rate = p.Rate,
                Source = p.Source,
                AsOfDate = p.AsOfDate,
                ScenarioRateShift = p.ScenarioRateShift,
            });
        view.IcsCurves = new System.Collections.ObjectModel.ObservableCollection<IcsCurvePoint>(keep);
        // This holds the unshadowed ICS input curves for comparison, and only when the basis has
        // curves of its own. Otherwise it is null.
        view.IcsBasisInputCurves = own.Count == 0 ? null : all.Where(p => IsIcsCurve(p.Basis)).ToList();
        return view;
    }

    /// <summary>How many curves hold inputs on this basis (0 for ICS).</summary>
    public static int OwnCurveCount(RunModel run, IcsBasis basis) => basis.IsIcs
        ? 0
        : (run.IcsCurves ?? [])
            .Where(p => NormalizeKey(p.Basis) == basis.Id).Select(p => (Cur: IcsCurveSet.NormalizeId(p.Currency), p.CurveType, p.Bucket, Set: IcsCurveSet.NormalizeId(p.CurveSetId))).Distinct().Count();

    /// <summary>The local basis settings of a run (null on ICS or when nothing local is stored).</summary>
    public static IcsLocalBasisSettings? LocalSettings(RunModel run, IcsBasis basis) => basis.Id switch
    {
        EsrId => run.JapanEsrSettings,
        KicsId => run.KoreaKicsSettings,
        TwIcsId => run.TaiwanIcsSettings,
        _ => null,
    };

    /// <summary>
    /// The regime of a run by the chosen capital standard (ICS when the choice is not recognised).
    /// </summary>
    public static IcsBasis Of(RunModel run)
        => Find(run.IcsBasisId) is { } basis ? WithLocalSettings(basis, run) : Ics;

    /// <summary>
    /// The basis with the run's own local settings applied; a value outside its range is not
    /// used (<see cref="LocalProblems"/>), and what is applied is recorded in
    /// <see cref="LocalNotes"/>. The basis itself is returned when nothing local applies.
    /// </summary>
    public static IcsBasis WithLocalSettings(IcsBasis basis, RunModel run)
    {
        // ICS and runs with no stored local settings return the basis unchanged, with empty notes
        // and problems.
        var local = LocalSettings(run, basis);
        if (local is null) return basis;

        var notes = new List<string>();
        var problems = new List<string>();

        // Undertaking-specific parameters: each needs a stress between 0% and 100% and the
        // approval reference.
        var usp = new IcsLocalBasisSettings { UspSource = local.UspSource };
        var uspNames = new List<string>();
        // A null value is skipped silently. A range failure is reported before a missing approval,
        // so each stress gives at most one problem. Accepted values go only into usp, never onto
        // local.
        void PutUsp(string name, double? value, Action<double> set)
        {
            if (value is null) return;
            if (!Ratio01(value))
            {
                problems.Add($"{basis.Name} USP {name} {value} is not a stress between 0% and 100%; the {basis.Name} stress is used.");
                return;
            }
            if (string.IsNullOrWhiteSpace(local.UspSource))
            {
                problems.Add($"{basis.Name} USP {name} needs the approval reference (USPSource); the {basis.Name} stress is used.");
                return;
            }
            set(value.Value);
            uspNames.Add($"{name} {value.Value.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)}");
        }
        // Each call without Source adds its own problem, so several elected measures give several
        // messages.
        bool HasEvidence(string what)
        {
            if (!string.IsNullOrWhiteSpace(local.Source)) return true;
            problems.Add($"{basis.Name} {what} needs its evidence (Source); it is not applied.");
            return false;
        }
        PutUsp("mortality", local.MortalityStress, v => usp.MortalityStress = v);
        PutUsp("longevity", local.LongevityStress, v => usp.LongevityStress = v);
        PutUsp("lapse", local.LapseStress, v => usp.LapseStress = v);
        PutUsp("morbidity", local.MorbidityStress, v => usp.MorbidityStress = v);
        if (uspNames.Count > 0)
            notes.Add($"{basis.Name}: approved undertaking-specific parameters replace the {basis.Name} stress on all business — {string.Join(", ", uspNames)} ({local.UspSource!.Trim()}).");

        // Tax is handled before the regime filter, so every local basis, ESR included, can set its
        // rate.
        double? taxRate = null;
        if (local.TaxRate is { } tax)
        {
            if (Ratio01(tax)) { taxRate = tax; notes.Add($"{basis.Name}: the tax effect uses the {basis.Name} tax rate {tax.ToString("P2", System.Globalization.CultureInfo.InvariantCulture)} instead of the ICS tax rate."); }
            else problems.Add($"{basis.Name} tax rate {local.TaxRate} is not between 0% and 100%; the ICS tax rate is used.");
        }

        // A share of 1 means the risk is fully recognised. The twist and capital start at 0,
        // meaning nothing is added.
        double interestTwist = 0, newRiskShare = 1, equityInterestShare = 1, capital = 0;
        // Every transitional share is fixed by the calendar year of the valuation date.
        var year = run.ValuationDate.Year;
        // The K-ICS flags count as supplied when set, even when they would later fail for lack of
        // evidence.
        bool supplied = local.InterestTwistRisk is not null || local.TransitionalNewRisks || local.TransitionalEquityInterest || local.TransitionalCapital is not null;
        bool twSupplied = local.AnyTaiwanTransitional || local.NetWorthRatio is not null || local.NetWorthRatioPrior is not null;
        if (supplied && basis.Structure != IcsBasisStructure.Kics)
            problems.Add(basis.Name + ": the twist risk and the transitional measures are K-ICS settings; they are not applied.");
        if (twSupplied && basis.Id != TwIcsId)
            problems.Add(basis.Name + ": the transitional measures and net worth ratios of TW-ICS are TW-ICS settings; they are not applied.");
        // Every setting that belongs to another regime is dropped here by rebuilding local from
        // scratch. Only this regime's markers and Source are carried over, so HasEvidence still
        // sees the evidence. The USP and tax settings were read from the original local above, so
        // this step must stay after them.
        if ((supplied && basis.Structure != IcsBasisStructure.Kics) || (twSupplied && basis.Id != TwIcsId))
        {
            // Keep the markers of the regimes that do apply their own settings: applying another
            // regime's settings as well (e.g. TW-ICS transitional measures on a K-ICS run) would
            // add back the same amounts twice.
            var markers = new IcsLocalBasisSettings { Source = local.Source };
            if (basis.Structure == IcsBasisStructure.Kics)
            {
                markers.InterestTwistRisk = local.InterestTwistRisk;
                markers.TransitionalNewRisks = local.TransitionalNewRisks;
                markers.TransitionalEquityInterest = local.TransitionalEquityInterest;
                markers.TransitionalCapital = local.TransitionalCapital;
            }
            if (basis.Id == TwIcsId)
            {
                markers.TransitionalInterestRate = local.TransitionalInterestRate;
                markers.TransitionalEmergingRisks = local.TransitionalEmergingRisks;
                markers.TransitionalEquityRealEstate = local.TransitionalEquityRealEstate;
                markers.TransitionalNetAssets = local.TransitionalNetAssets;
                markers.NetWorthRatio = local.NetWorthRatio;
                markers.NetWorthRatioPrior = local.NetWorthRatioPrior;
            }
            local = markers;
        }

        if (local.InterestTwistRisk is { } twist)
        {
            // The NaN and infinity check comes before the sign test, because NaN < 0 is false.
            if (!double.IsFinite(twist) || twist < 0) problems.Add($"{basis.Name} interest twist risk {twist} must be a finite amount, not negative; it is not applied.");
            else if (HasEvidence("interest twist risk")) { interestTwist = twist; notes.Add($"{basis.Name}: interest rate risk includes the supplied twist risk {twist.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} (the larger of the flattening and steepening losses) — {local.Source!.Trim()}."); }
        }
        // Transitional measure for the new insurance risks: K-ICS TIR = (year − 2023)/10,
        // between 0 and 1
        if (local.TransitionalNewRisks && HasEvidence("transitional measure for the new insurance risks (TIR)"))
        {
            newRiskShare = KicsNewRiskShare(year);
            notes.Add($"{basis.Name}: transitional measure TIR — {newRiskShare.ToString("P0", System.Globalization.CultureInfo.InvariantCulture)} of the longevity, lapse, expense and catastrophe risk is recognised in {year}.");
        }
        // Transitional measures for equity and interest rate risk: 60% + 4% a year from 2023
        if (local.TransitionalEquityInterest && HasEvidence("transitional measure for equity and interest rate risk (TER / TIRR)"))
        {
            equityInterestShare = KicsEquityInterestShare(year);
            notes.Add($"{basis.Name}: transitional measures TER and TIRR — {equityInterestShare.ToString("P0", System.Globalization.CultureInfo.InvariantCulture)} of the equity and interest rate risk is recognised in {year} (only for a company whose RBC charge at 31 March 2023 was at most 60% of its K-ICS charge).");
        }
        if (local.TransitionalCapital is { } after)
        {
            // For example, a capital decrease of 1,000 in 2028 adds back 1,000 × 0.5 = 500.
            if (!double.IsFinite(after) || after < 0) problems.Add($"{basis.Name} transitional capital decrease {after} must be a finite amount, not negative; it is not applied.");
            else if (HasEvidence("transitional measure for the capital decrease (TAC)"))
            {
                var share = KicsCapitalShare(year);
                capital = after * share;
                notes.Add($"{basis.Name}: transitional measure TAC — {share.ToString("P0", System.Globalization.CultureInfo.InvariantCulture)} of the capital decrease {after.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} ({capital.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}) is added back to the available capital in {year}.");
            }
        }

        // Taiwan transitional measures: interest rate risk and emerging risks, equity and real
        // estate phase-in, net asset transitional amount, and the net worth ratios.
        double interestRateShare = 1, ndsrShare = 1, phaseIn = 1;
        double? nwRatio = null, nwRatioPrior = null;
        if (basis.Id == TwIcsId)
        {
            if (local.TransitionalInterestRate && HasEvidence("interest rate risk transitional measure"))
            {
                interestRateShare = TwIcsInterestShare(year);
                notes.Add($"{basis.Name}: interest rate risk transitional measure — {interestRateShare.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)} of the interest rate risk is recognised in {year} (50% in 2026, rising evenly to all from 2041).");
            }
            if (local.TransitionalEmergingRisks && HasEvidence("emerging-risk transitional measure"))
            {
                // One share drives both the life new-risk share and the NDSR share. On a TW-ICS
                // run the K-ICS TIR flag was cleared above, so this assignment is the only source
                // of newRiskShare.
                newRiskShare = ndsrShare = TwIcsEmergingShare(year);
                notes.Add($"{basis.Name}: emerging-risk transitional measure — {newRiskShare.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)} of the longevity, lapse, expense, catastrophe and non-default spread risk is recognised in {year} (0% in 2026, rising evenly to all from 2041).");
            }
            if (local.TransitionalEquityRealEstate && HasEvidence("equity and real estate phase-in"))
            {
                phaseIn = TwIcsPhaseIn(year);
                // These notes use the literal final levels, 0.35 and 0.15, as targets. The phased
                // equity stress actually applied takes its target from the calibration instead.
                notes.Add($"{basis.Name}: equity and real estate phase-in — in {year} Taiwan listed equity takes {TwIcsPhased(TwIcsListedEquityStart, 0.35, phaseIn).ToString("P2", System.Globalization.CultureInfo.InvariantCulture)} (OTC {TwIcsPhased(TwIcsOtcEquityStart, 0.35, phaseIn).ToString("P2", System.Globalization.CultureInfo.InvariantCulture)}) and real estate {TwIcsPhased(TwIcsRealEstateStart, 0.15, phaseIn).ToString("P2", System.Globalization.CultureInfo.InvariantCulture)}, on the way to 35% and 15% in 2041.");
            }
            if (local.TransitionalNetAssets is { } netAssets)
            {
                if (!double.IsFinite(netAssets) || netAssets < 0) problems.Add($"{basis.Name} net asset transitional amount {netAssets} must be a finite amount, not negative; it is not applied.");
                else if (HasEvidence("net asset transitional measure"))
                {
                    var share = TwIcsNetAssetShare(year);
                    // This assignment overwrites capital rather than adding to it. On TW-ICS the
                    // K-ICS TAC amount was cleared above, so the net asset add-back is the only
                    // capital amount. In 2031, a decrease of 1,200 gives 1,200 × 10/15 = 800.
                    capital = netAssets * share;
                    notes.Add($"{basis.Name}: net asset transitional measure — {share.ToString("P1", System.Globalization.CultureInfo.InvariantCulture)} of the decrease in net assets {netAssets.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)} from the high-interest-rate policies ({capital.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)}) is added back to the capital in {year}.");
                }
            }
            if (local.NetWorthRatio is not null)
            {
                if (Ratio(local.NetWorthRatio)) nwRatio = local.NetWorthRatio;
                else problems.Add($"{basis.Name} net worth ratio {local.NetWorthRatio} is not a ratio between -100% and 100%; it is not used.");
            }
            if (local.NetWorthRatioPrior is not null)
            {
                if (Ratio(local.NetWorthRatioPrior)) nwRatioPrior = local.NetWorthRatioPrior;
                else problems.Add($"{basis.Name} net worth ratio of the prior period {local.NetWorthRatioPrior} is not a ratio between -100% and 100%; it is not used.");
            }
            if (nwRatio is not null || nwRatioPrior is not null)
                notes.Add($"{basis.Name}: net worth ratios {(nwRatio is not null ? nwRatio.Value.ToString("P2", System.Globalization.CultureInfo.InvariantCulture) : "—")} (latest) and {(nwRatioPrior is not null ? nwRatioPrior.Value.ToString("P2", System.Globalization.CultureInfo.InvariantCulture) : "—")} (prior period) enter the capital level.");
        }

        // When nothing local was applied or reported, the shared static basis is returned as it
        // is. Callers may therefore get the same instance as IcsBasis.JapanEsr and the others, so
        // it must never be mutated.
        if (notes.Count == 0 && problems.Count == 0) return basis;
        // MemberwiseClone is shallow. Differences, InterventionLevels and the MarketCorrelation
        // array stay shared with the static basis, so only the scalar members set below may differ
        // on the clone.
        var changed = (IcsBasis)basis.MemberwiseClone();
        // The TIR / emerging-risk share is built into the life factors only for the K-ICS and
        // TW-ICS factor types; any other Life (ESR) keeps its factors. A share of 1 keeps the
        // original factors.
        var lifeWithTwist = newRiskShare < 1 && basis.Life is KicsLifeFactors
            ? new KicsLifeFactors(newRiskShare)
            : newRiskShare < 1 && basis.Life is TwIcsLifeFactors
                ? new TwIcsLifeFactors(newRiskShare)
                : basis.Life;
        // The USP wrapper goes outside the transitional life factors, so an approved stress
        // replaces the stress that has already been scaled.
        changed.Life = uspNames.Count > 0 ? new UspLifeFactors(lifeWithTwist, usp) : lifeWithTwist;
        // The clone always takes taxRate, even when it is null. A rejected or absent local rate
        // therefore leaves TaxRate null, and the ICS rate is used.
        changed.TaxRate = taxRate;
        changed.InterestTwistRisk = interestTwist;
        changed.NewRiskShare = newRiskShare;
        changed.EquityInterestShare = equityInterestShare;
        changed.TransitionalCapital = capital;
        changed.InterestRateShare = interestRateShare;
        changed.NdsrShare = ndsrShare;
        changed.EquityRealEstatePhaseIn = phaseIn;
        // With no phase-in elected, phaseIn is 1 and this gives the full 15%. In 2031 the phase-in
        // is 5/15 = 0.333, so 0.0781 + (0.15 − 0.0781) × 0.333 ≈ 10.21%.
        if (basis.Id == TwIcsId) changed.RealEstateStress = TwIcsPhased(TwIcsRealEstateStart, TwIcsRealEstateStress, phaseIn);
        changed.NetWorthRatio = nwRatio;
        changed.NetWorthRatioPrior = nwRatioPrior;
        // On TW-ICS, the tier limits are measured before the transitional measures whenever any
        // Taiwan share is below 1. The K-ICS shares do not count here.
        changed.TierLimitsBeforeTransitional = basis.Id == TwIcsId
            && (interestRateShare < 1 || ndsrShare < 1 || newRiskShare < 1 || phaseIn < 1);
        changed.LocalNotes = notes;
        changed.LocalProblems = problems;
        return changed;
    }
}
