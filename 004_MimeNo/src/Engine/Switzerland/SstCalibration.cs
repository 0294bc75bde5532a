using System.Globalization;
using System.Reflection;
using System.Text.Json;
using MimeNo.Engine.Canada;
using MimeNo.Engine.Switzerland.Toolkit;

namespace MimeNo.Engine.Switzerland;

/// <summary>
/// The built-in SST calibration, loaded from the annex compiled into the application
/// (Switzerland.SstCalibration2026.json).
/// Every value passes through the registered-factor book, so the Factors workbook either
/// shows an override or displays the built-in figures as its defaults.
/// </summary>
public static class SstCalibration
{
    // The annex holds a plain calibration of realistic size written for this application, not
    // FINMA's published template figures: the curves and FX at 31 December 2025 (the JPY rows
    // carry the USD curve), the 39 market factors' volatilities, correlations and macroeconomic
    // shocks, the non-life patterns and correlations, the migration matrix and the spread curve.
    // Where a citation in SstFactors states a figure (6% cost of capital, 25% participation
    // volatility, ρ 0.45, the 8% Basel factor, the LGDs, EK–KTG 0.25), the annex uses it. A filing
    // enters FINMA's figures as factor overrides and the curves as SST RiskFree curves.
    public const string ResourceName = "Switzerland.SstCalibration2026.json";

    /// <summary>
    /// The annex is parsed once, on first access, and shared. Callers that mutate it must go
    /// through BuiltIn, which returns a copy.
    /// </summary>
    private static readonly Lazy<SstModelInput> Data = new(Load);

    /// <summary>The compiled annex parsed with the toolkit's own JSON reader.</summary>
    private static SstModelInput Load()
    {
        var assembly = typeof(SstCalibration).Assembly;
        // A build that leaves out the embedded resource fails on first use with this message, not
        // with a null stream.
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"The built-in SST calibration ({ResourceName}) is missing from the application.");

        using var document = JsonDocument.Parse(stream);
        var model = new SstModelInput();
        SstToolkitJson.ReadObjects(document.RootElement, model);
        return model;
    }

    /// <summary>The readable part of the calibration — a copy safe to mutate for a run.</summary>
    public static SstModelInput BuiltIn() => Data.Value.CloneInput();

    /// <summary>The market risk-factor names in their correlation order.</summary>
    public static IReadOnlyList<string> MarketFactors => Data.Value.Matrix("correlationMarket").Names;

    /// <summary>The built-in continuously compounded rate for a currency and curve year.</summary>
    public static double BuiltInContinuousRate(string currency, int year)
    {
        // Returns NaN, not an exception, when the currency or year is absent. Time is truncated to
        // an int before comparison.
        return Data.Value.Table("initialInterestRate")
            .FirstOrDefault(r => r.Text("currency") == currency && (int)r.Num("time") == year)
            ?.Num("value") ?? double.NaN;
    }

    /// <summary>The built-in CHF conversion factor of a currency.</summary>
    public static double BuiltInFxToChf(string currency)
    {
        // CHF maps to 1 without a table lookup. An unknown currency yields NaN.
        if (currency == "CHF")
        {
            return 1;
        }

        return Data.Value.Table("initialFX")
            .FirstOrDefault(r => r.Text("from") == currency)
            ?.Num("fx") ?? double.NaN;
    }

    /// <summary>The built-in development pattern of a line ("3b" reads the pattern of 3).</summary>
    public static double[] NonLifePattern(string code)
    {
        // Line 3b reads the pattern of line 3.
        var lookup = code == "3b" ? "3" : code;

        var row = Data.Value.Table("nonlifePatterns").FirstOrDefault(r => r.Text("line") == lookup);
        // Always returns 50 years. An unknown line gives all zeros, and missing or non-finite
        // cells become 0.
        var result = new double[50];

        if (row is not null)
        {
            for (var year = 0; year < 50; year++)
            {
                var value = row.Num("Y" + year.ToString(CultureInfo.InvariantCulture));
                result[year] = double.IsFinite(value) ? value : 0;
            }
        }

        return result;
    }

    /// <summary>The non-life line correlation matrix of the filed template.</summary>
    public static SstMatrix NonLifeCorrelation => Data.Value.Matrix("nonlifeCorrelation");

    /// <summary>The filing's calibration with every overridden value applied.</summary>
    public static SstModelInput Build(CanadaFactorBook book)
    {
        ArgumentNullException.ThrowIfNull(book);

        // Overrides are written into a fresh copy, so the shared built-in data is never changed.
        var model = BuiltIn();

        // Market volatility.
        var marketVolatility = model.Vector("marketVolatility");
        // The keys are copied to an array because the loop writes into the same dictionary while
        // iterating.
        foreach (var factor in marketVolatility.Keys.ToArray())
        {
            marketVolatility[factor] = SstFactors.MarketVolatility(book, factor, marketVolatility[factor]);
        }

        // Market correlation. (F6:AS45, correlation matrix)
        ApplyMatrixOverrides(
            book,
            model.Matrix("correlationMarket"),
            prefix: "Market.Correlation",
            citation: "FINMA SST Template 2026 (31.01.2026), Market (Dynamic) F6:AS45",
            registerAll: false);

        // Participation volatility and macroeconomic scenario shock magnitudes.
        model.Objects["param_participationVolatility"] =
            SstFactors.ParticipationVolatility(book, model.Num("param_participationVolatility"));

        foreach (var row in model.Table("scenarioMacroEconomic"))
        {
            // Every column except name and unit is a shock format. Only overridden cells are
            // written, so those cells are not registered in the book.
            foreach (var format in row.Keys.Where(k => k != "name" && k != "unit").ToArray())
            {
                var factor = "Market.Macro." + format + "." + row.Text("name");

                if (!book.HasOverride(factor))
                {
                    continue;
                }

                var value = book.Get(
                    factor,
                    row.Num(format),
                    "FINMA SST Template 2026 (31.01.2026), Macroeconomic Scenarios " +
                    "(FINMA, Technische Beschreibung Szenarien (31.10.2025) §3.1; unit " +
                    row.Text("unit") + ")");

                row[format] = value.Value;
            }
        }

        // Credit correlation and concentration factors.
        model.Objects["rho"] = SstFactors.CreditRho(book, model.Num("rho"));
        model.Objects["corr"] = SstFactors.CreditCorrelation(book, model.Num("corr"));
        model.Objects["param_creditRiskFactor"] =
            SstFactors.BaselFactor(book, model.Num("param_creditRiskFactor"));

        // Credit stress term structures.
        foreach (var row in model.Table("spreadCurve"))
        {
            // The category is truncated to an int before it is used as a factor key.
            var category = (int)row.Num("category");
            row["curve"] = SstFactors.SpreadCurve(book, category, row.Num("curve"));
        }

        // Migration matrices. (E6:N14)
        foreach (var row in model.Table("migrationMatrix"))
        {
            var category = (int)row.Num("category");

            // Columns 1 to 8 are grades, and column 9 is registered as Default rather than 9.
            for (var column = 1; column <= 9; column++)
            {
                var format = column.ToString(CultureInfo.InvariantCulture);
                var factor = $"Credit.Migration.{category}.{(column == 9 ? "Default" : format)}";

                if (!book.HasOverride(factor))
                {
                    continue;
                }

                row[format] = book.Get(
                    factor,
                    row.Num(format),
                    "FINMA, Technische Beschreibung SST-Standardmodell Kreditrisiko (31.10.2025) §3.2 " +
                    "(migration matrix); FINMA SST Template 2026 (31.01.2026), Credit Risk Parameters E6:N14").Value;
            }
        }

        // Life correlation matrix. (D7:L15)
        ApplyMatrixOverrides(
            book,
            model.Matrix("correlationLife"),
            "Life.Correlation",
            "FINMA, Technische Beschreibung SST-Standardmodell Leben (31.10.2025) Table 1; " +
            "FINMA SST Template 2026 (31.01.2026), Correlation D7:L15",
            registerAll: true);

        // Health correlation matrix. (O7:P8, EK–KTG 0.25)
        var health = model.Matrix("correlationHealth");
        // The EK–KTG value is read from [0,1] and written to both cells, which keeps the 2×2
        // matrix symmetric.
        var ekKtg = book.Get(
            "Health.Correlation",
            health.Values[0, 1],
            "FINMA, Technische Beschreibung SST-Standardmodell Kranken (31.10.2025) §7.1 (EK–KTG 0.25); " +
            "FINMA SST Template 2026 (31.01.2026), Correlation O7:P8").Value;

        health.Values[0, 1] = ekKtg;
        health.Values[1, 0] = ekKtg;

        // Aggregation correlation matrix. (S7:W11)
        ApplyMatrixOverrides(
            book,
            model.Matrix("correlationRiskAggregation"),
            "Aggregation.Correlation",
            "FINMA, Technische Beschreibung SST-Standardmodell Aggregation und Mindestbetrag (31.10.2025) §4.1.1; " +
            "FINMA SST Template 2026 (31.01.2026), Correlation S7:W11",
            registerAll: true);

        // Cost-of-capital rate.
        model.Objects["param_costOfCapital"] =
            SstFactors.CostOfCapital(book, model.Num("param_costOfCapital"));

        // Expected investment returns of the expected financial result table.
        var assetNames = new[]
        {
            "Mortgages",
            "Corporates",
            "Equity",
            "HedgeFunds",
            "PrivateEquity",
            "RealEstate"
        };

        var efrRows = model.Table("expectedFinancialResultTable");
        // Rows are matched to asset names by position, and the loop stops at the shorter of the
        // two lists. The table order must therefore follow assetNames.
        for (var i = 0; i < Math.Min(assetNames.Length, efrRows.Count); i++)
        {
            efrRows[i]["return"] = SstFactors.EfrReturn(book, assetNames[i], efrRows[i].Num("return"));
        }

        return model;
    }

    /// <summary>
    /// Overrides a symmetric matrix pairwise. A pair counts as overridden when either
    /// orientation has a registered override; the off-diagonal cell is written consistently.
    /// </summary>
    private static void ApplyMatrixOverrides(
        CanadaFactorBook book,
        SstMatrix matrix,
        string prefix,
        string citation,
        bool registerAll)
    {
        // Only the upper triangle is visited. Each value is mirrored, so the diagonal is never
        // overridden.
        for (var row = 0; row < matrix.Size; row++)
        {
            for (var column = row + 1; column < matrix.Size; column++)
            {
                var forward = $"{prefix}.{matrix.Names[row]}|{matrix.Names[column]}";
                var reverse = $"{prefix}.{matrix.Names[column]}|{matrix.Names[row]}";
                // Prefers the forward key, and uses the reverse key only when only the reverse key
                // has an override. This means both orders of a pair map to one cell.
                var factor = !book.HasOverride(forward) && book.HasOverride(reverse) ? reverse : forward;

                // When registerAll is false, pairs without an override are skipped, so they do not
                // appear in the book. When it is true, every pair goes through Get so that its
                // default is listed.
                if (!registerAll && !book.HasOverride(factor))
                {
                    continue;
                }

                var value = book.Get(factor, matrix.Values[row, column], citation).Value;
                matrix.Values[row, column] = value;
                matrix.Values[column, row] = value;
            }
        }
    }
}
