
/*
 * Holds the mutable options for one curve run: the data sets and currency to read, curve parameter
 * overrides, VA and RCS options, key-rate scenario behaviour and regulatory shock flags. The
 * builder reads these properties directly, and Clone gives an independent copy.
 */
namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

public sealed class AlvirioCurveSettings
{
    public string RunId { get; set; } = string.Empty;

    public DateTime ValuationDate { get; set; } = DateTime.Today;

    public string Currency { get; set; } = "EUR";

    public string Country { get; set; } = "IT";

    public CssrMode CssrMode { get; set; } = CssrMode.Calculated;

    public bool ApplyVA { get; set; } = true;

    /// <summary>
    /// When false, key-rate scenarios shock only the market curves and pass the LLFR inputs through
    /// unchanged.
    /// </summary>
    public bool ApplyKrdToLlfrMarketInputs { get; set; } = true;

    public string CurveDataSetId { get; set; } = "GLOBAL";

    public string RcsCurveDataSetId { get; set; } = "GLOBAL";

    public int ApplicationYear { get; set; } = 2027;

    public ConvergenceRegime ConvergenceRegime { get; set; } =
        ConvergenceRegime.SteadyState;

    /// <summary>
    /// In Override mode, FspYears, UfrDiscrete, Alpha, LlfrContinuous and FirstLlfrWeight are used
    /// as given; ShockSuppliedCurves then requires FspYears to be at least 1 and not above
    /// MaxMaturityYears, and Alpha to be above zero.
    /// </summary>
    public int FspYears { get; set; } = 20;

    public double UfrDiscrete { get; set; } = 0.033;

    public double Alpha { get; set; } = 0.11;

    public double LlfrContinuous { get; set; } = 0.0322488712783;

    public double FirstLlfrWeight { get; set; } = 0.33;

    public int MaxMaturityYears { get; set; } = 150;

    public double GeneralApplicationRatio { get; set; } = 0.85;

    public double MacroCountryMultiple { get; set; } = 1.3;

    public double MacroTrigger { get; set; } = 0.006;

    public double MacroScale { get; set; } = 0.003;

    public double UsaCap { get; set; } = 1.05;

    public RcsMode RcsMode { get; set; }

    public double DirectCssr { get; set; } = 1.0;

    public double KeyRateShockBps { get; set; } = 1.0;

    public string KeyRateBucketSet { get; set; } = "Default";

    public bool CalculateRegulatoryIrShocks { get; set; } = true;

    public string IrShockDataSetId { get; set; } = "GLOBAL";
    public double UfrStressBps { get; set; } = 15.0;

    public bool UseUSA { get; set; }

    public bool UseMacroVA { get; set; }

    public VaRoundingMode RoundingMode { get; set; }

    /// <summary>
    /// Setting either flag makes a scenario recompute CSSR and VA; RecalculateRcsUnderKRD also
    /// rebuilds RCS from the shocked curves.
    /// </summary>
    public bool RecalculateVAUnderKRD { get; set; }

    public bool RecalculateRcsUnderKRD { get; set; }

    public CurveParameterMode CurveParameterMode { get; set; }

    public double PublishedCurrencyRcs { get; set; }

    public double PublishedCountryRcs { get; set; }

    public string RcsDataSetId { get; set; } = "GLOBAL";

    public double OwnPortfolioRcs { get; set; }

    public double Dtar { get; set; }


    public double? ObservedFiMarketValue { get; set; }

    public double AssetMarketSpreadBps { get; set; }
    /// <summary>
    /// MemberwiseClone makes a shallow copy, which is enough because every property is a value
    /// type, an enum or an immutable string.
    /// </summary>
    public AlvirioCurveSettings Clone()
    {
        return (AlvirioCurveSettings)MemberwiseClone();
    }

    public FiMarketValueMode FiMarketValueMode { get; set; }
}
