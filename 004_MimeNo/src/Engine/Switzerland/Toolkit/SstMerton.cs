/*
 * Simulates credit losses over n scenarios in two ways. The Basel path draws a scaled normal for
 * the non-mortgage exposure and adds the mortgage exposure as a constant loss. The Merton path
 * works in stages. Positions prices each row's loss for every target rating and for default,
 * Shocks sums these per counterparty, and Thresholds turns the migration matrix into cut-offs.
 * Merton then draws one market factor per scenario and one idiosyncratic draw per counterparty and
 * scenario, and maps each pair to a new rating. TailMeans replays the same seeded draws in the
 * same order, so scenario i matches Merton's, and splits the tail losses back onto rows.
 */
namespace MimeNo.Engine.Switzerland.Toolkit;

/// <summary>One position in the Merton simulation, with its precomputed migration losses per column.</summary>
public sealed record SstMertonPosition(
    int Row,
    string Counterparty,
    int Rating,
    double MarketValue,
    double ImpliedSpread,
    double[] Losses // [Y1..Y8, Basel]
);

/// <summary>Default and migration loss of the tail scenarios of one row.</summary>
public sealed record SstMertonTail(
    int Row,
    double Default,
    double Migration
);

/// <summary>
/// Merton credit risk: firm asset returns correlated to market risk; migrations and defaults add
/// up over all positions of a counterparty.
/// </summary>
public static class SstCredit
{
    /// <summary>Basel derisking: the mortgage exposure is a constant loss; the rest is taken as normal.</summary>
    public static SstModuleSimulation Basel(
        SstModelInput input, int n, int seed, CancellationToken ct
    )
    {
        // Both exposures are multiplied by the same risk factor, so a factor of 0 makes the whole
        // Basel result zero.
        double factor = input.Num("param_creditRiskFactor");
        double hedge = factor * input.Num("creditRiskHypoExposure");
        double rest = factor * (
            input.Num("creditRiskTotalExposure") - input.Num("creditRiskHypoExposure")
        );
        // A negative rest means the total exposure is below the mortgage exposure.
        if (!double.IsFinite(hedge) || !double.IsFinite(rest) || rest < 0.0)
        {
            throw new InvalidDataException(
                "The Basel credit exposures must be finite and the total exposure at least the mortgage exposure."
            );
        }
        var table = new SstSimulationTable(n);
        // The rest exposure is divided by what NormalEsScale returns for 0.01, so each drawn
        // normal is stretched in proportion to rest.
        double scale = rest / SstNumerics.NormalEsScale(0.01);
        var dist = new double[n];
        var rng = new SstRandom(seed, "creditBasel", 0);
        for (int i = 0; i < n; i++)
        {
            // The mask checks for cancellation once every 8192 scenarios, at i = 0, 8192, 16384
            // and so on.
            if ((i & 8191) == 0)
            {
                ct.ThrowIfCancellationRequested();
            }
            dist[i] = scale * rng.Normal();
        }
        table["Rest"] = dist;
        // The mortgage exposure is entered as a negative constant, the same sign convention
        // Positions uses for losses.
        table.Constant("Hypothek", -hedge);
        table.Sum("all", ["Rest", "Hypothek"]);
        return new SstModuleSimulation(table, null);
    }

    /// <summary>
    /// The counterparties of "portfolioCreditRisk", ascending, each with its single rating
    /// in that file.
    /// </summary>
    public static (string Id, int Rating)[] Counterparties(SstModelInput input)
    {
        // The rows are materialised once because they are enumerated twice, first for the check
        // and then for the result.
        var rows = input.Table("portfolioCreditRisk").ToArray();
        foreach (var group in rows.GroupBy(r => r.Text("counterpartyId")))
        {
            // Ratings are compared as doubles here, but the result casts them to int, so a
            // fractional rating is truncated.
            if (group.Select(r => r.Num("rating")).Distinct().Count() > 1)
            {
                throw new InvalidDataException(
                    $"Only one rating is allowed per counterparty ({group.Key})."
                );
            }
        }
        // Distinct collapses the repeated rows of one counterparty into a single entry. The
        // ordinal sort fixes the order in which Merton and TailMeans consume random draws per
        // counterparty.
        return rows
            .Select(r => (Id: r.Text("counterpartyId"), Rating: (int)r.Num("rating")))
            .Distinct()
            .OrderBy(x => x.Id, StringComparer.Ordinal)
            .ThenBy(x => x.Rating)
            .ToArray();
    }

    /// <summary>
    /// The Merton position table: market values in the reporting currency, the implied spread
    /// matching the market value to the cash flows with the initial interest rate curve, and the
    /// precomputed losses for migration to each rating Y1..Y8 and for the Basel derisking.
    /// </summary>
    public static List<SstMertonPosition> Positions(
        SstModelInput input, SstFxRates fx
    )
    {
        var positions = new List<SstMertonPosition>();

        // spread curve with its 8 ratings
        var curveRows = input.Table("spreadCurve").OrderBy(r => r.Num("category")).ToArray();
        // After sorting by category, spreads[k] is the spread of rating k + 1, so exactly eight
        // rows are needed.
        if (curveRows.Length != 8)
        {
            throw new InvalidDataException(
                "The credit spread curve must contain eight rating classes."
            );
        }
        var spreads = curveRows.Select(r => r.Num("curve")).ToArray();

        // initial interest rate curve (50 points per currency)
        var curves = input.Table("initialInterestRate1").ToDictionary(
            r => r.Text("currency"),
            r => Enumerable.Range(1, 50).Select(t => r.Num("Y" + t)).ToArray(),
            StringComparer.Ordinal
        );

        // mapping of the LGD classes
        var lgds = input.Table("mappingLGD").ToDictionary(
            r => r.Text("class"), r => r.Num("LGD"), StringComparer.Ordinal
        );

        // The maturities 1 to 50 line up index by index with the Y1..Y50 cash flows and curve
        // points.
        var maturities = Enumerable.Range(1, 50).Select(t => (double)t).ToArray();

        foreach (var row in input.Table("portfolioCreditRisk"))
        {
            int rating = (int)row.Num("rating");
            if (rating is < 1 or > 8)
            {
                throw new InvalidDataException(
                    $"Credit risk (Merton) row {row.RowNumber}: the rating class must be 1 to 8."
                );
            }
            // One factor applies both the currency conversion and the optional scalingCF, which
            // defaults to 1.0, to the market value and to every cash flow.
            double conversion = fx.Convert(row.Text("currency"), input.Text("referenceCurrency"))
                * row.Num("scalingCF", 1.0);
            // market value and cash flows in the reporting currency
            double marketValue = row.Num("marketValue") * conversion;
            double[] flows = Enumerable.Range(1, 50).Select(
                t => row.Num("Y" + t) * conversion
            ).ToArray();
            // The curve is looked up by the position's own currency code, not the reporting
            // currency.
            if (!curves.TryGetValue(row.Text("currency"), out var zero))
            {
                throw new InvalidDataException(
                    $"Credit risk (Merton) row {row.RowNumber}: no initial interest curve."
                );
            }
            // implied spread: zero without migration risk
            double x = row.Bool("migration")
                ? SstNumerics.ImpliedSpread(marketValue, maturities, flows, zero)
                : 0.0;
            if (!double.IsFinite(x))
            {
                throw new InvalidDataException(
                    $"Credit risk (Merton) row {row.RowNumber}: cannot match the market value to the migration cash flows."
                );
            }
            // This check runs only for migration rows; an all-zero cash flow vector leaves nothing
            // to reprice.
            if (row.Bool("migration") && flows.Sum() == 0.0)
            {
                throw new InvalidDataException(
                    $"Credit risk (Merton) row {row.RowNumber}: provide cash flows for the migration risk."
                );
            }
            // An implied spread outside the range only adds a warning; the row is still used.
            if (x is > 0.3 or < -0.1)
            {
                input.Warn(
                    "portfolioCreditRisk",
                    $"Row {row.RowNumber}: the implied spread is outside (-10%, 30%)."
                );
            }

            // Slots 0 to 7 hold the loss for migrating to ratings 1 to 8 and slot 8 holds the
            // Basel default loss. Rows without migration keep zeros in slots 0 to 7.
            var losses = new double[9];
            if (row.Bool("migration"))
            {
                // Y1..Y8: migration losses (spread widens for down, tightens for up migrations)
                double basePrice = SstNumerics.BondPrice(x, flows, zero);
                // Each target rating shifts the implied spread by the spread gap between the
                // target and the current class. For the current rating the shift is zero, so
                // BondPrice gets the same arguments as basePrice. For example, rating 3 migrating
                // to 5 reprices at x + spreads[4] - spreads[2].
                for (int rt = 1; rt <= 8; rt++)
                {
                    losses[rt - 1] = SstNumerics.BondPrice(
                        x + spreads[rt - 1] - spreads[rating - 1], flows, zero
                    ) - basePrice;
                }
            }
            if (!lgds.TryGetValue(row.Text("basel"), out var lgd))
            {
                throw new InvalidDataException(
                    $"Unknown LGD class at credit risk (Merton) row {row.RowNumber}."
                );
            }
            // Example: a market value of 1000, an LGD of 0.45 and the default scalingLGD of 1 give
            // a default loss of -450.
            losses[8] = -marketValue * lgd * row.Num("scalingLGD", 1.0); // Basel

            positions.Add(new SstMertonPosition(
                row.RowNumber, row.Text("counterpartyId"), rating, marketValue, x, losses
            ));
        }
        return positions;
    }

    /// <summary>Total Y1..Basel loss of each counterparty over all its positions.</summary>
    public static Dictionary<string, double[]> Shocks(
        IEnumerable<SstMertonPosition> positions
    )
    {
        // The first position of a counterparty creates its nine-slot total; later positions add
        // slot by slot.
        var shocks = new Dictionary<string, double[]>(StringComparer.Ordinal);
        foreach (var p in positions)
        {
            if (!shocks.TryGetValue(p.Counterparty, out var total))
            {
                total = new double[9];
                shocks[p.Counterparty] = total;
            }
            for (int k = 0; k < 9; k++)
            {
                total[k] += p.Losses[k];
            }
        }
        return shocks;
    }

    /// <summary>
    /// The migration probabilities as transition thresholds: for each current rating, one minus
    /// the cumulative probability up to each rating class (default being class 9).
    /// </summary>
    public static double[,] Thresholds(SstModelInput input)
    {
        var matrix = input.Table("migrationMatrix");
        // Probability columns are read by the names "1" to "9", and column 9 is the default
        // probability.
        if (matrix.Count != 8 || !matrix.Select(r => r.Num("category"))
            .SequenceEqual(Enumerable.Range(1, 8).Select(i => (double)i)))
        {
            throw new InvalidDataException(
                "The migration matrix must list the rating classes 1 to 8 in order."
            );
        }
        var thresholds = new double[8, 8];
        for (int row = 0; row < 8; row++)
        {
            double sum = 0.0;
            for (int k = 0; k < 9; k++)
            {
                double p = matrix[row].Num((k + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                if (!double.IsFinite(p) || p < 0.0)
                {
                    throw new InvalidDataException(
                        "The migration probabilities must be finite and non-negative."
                    );
                }
                sum += p;
                if (k < 8)
                {
                    // Example: probabilities of 0.9 and 0.08 for classes 1 and 2 give thresholds
                    // of 0.1 and 0.02. No threshold is stored for class 9, since it would be 1
                    // minus the full row sum.
                    thresholds[row, k] = 1.0 - sum;
                }
            }
            // The row sum may differ from 1 by at most 1e-6.
            if (Math.Abs(sum - 1.0) > 1e-6)
            {
                throw new InvalidDataException(
                    "Each row of the migration matrix must sum to 100%."
                );
            }
        }
        return thresholds;
    }

    /// <summary>
    /// Combines the market draw and the idiosyncratic draw with weights rho and sqrt(1 - rho²),
    /// then maps the result through Cdf to u. The new rating is 1 plus the number of thresholds of
    /// the current row that exceed u, so a lower u means a worse class. Example: with thresholds
    /// 0.1, 0.02 and smaller ones, u = 0.05 gives rating 2, and u = 0.5 keeps rating 1. A u below
    /// all eight thresholds gives 9, which is default.
    /// </summary>
    private static int NewRating(
        double phi, double epsilon, double rho, double residual,
        double[,] thresholds, int current
    )
    {
        double u = SstNumerics.Cdf(rho * phi + residual * epsilon);
        int rating = 1;
        for (int k = 0; k < 8; k++)
        {
            if (u < thresholds[current - 1, k])
            {
                rating++;
            }
        }
        return rating;
    }

    /// <summary>
    /// The simulated rating of one year depends on a common market factor of the year
    /// (capturing the dependency between market and default risk); default is class 9.
    /// </summary>
    public static SstModuleSimulation Merton(
        SstModelInput input, SstFxRates fx, int n, int seed, CancellationToken ct
    )
    {
        double rho = input.Num("rho");
        if (!double.IsFinite(rho) || Math.Abs(rho) > 1.0)
        {
            throw new InvalidDataException(
                "The Merton correlation ρ must be between -1 and 1."
            );
        }
        var counterparties = Counterparties(input);
        var shocks = Shocks(Positions(input, fx));
        var thresholds = Thresholds(input);
        // One stream supplies everything: first n market draws, then n draws for each counterparty
        // in the order Counterparties returns.
        var market = new SstRandom(seed, "creditMerton", 0);
        var phi = new double[n];
        for (int i = 0; i < n; i++)
        {
            phi[i] = market.Normal();
        }
        var defaults = new double[n];
        var migrations = new double[n];
        double residualScale = Math.Sqrt(1.0 - rho * rho);
        foreach (var (id, rating) in counterparties)
        {
            // Epsilon is drawn even when total is null, which keeps every counterparty's draws at
            // fixed positions in the stream; TailMeans depends on this to replay the same
            // scenarios.
            shocks.TryGetValue(id, out var total);
            for (int i = 0; i < n; i++)
            {
                if ((i & 8191) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                // every counterparty has its own series of idiosyncratic shocks
                double epsilon = market.Normal();
                if (total is not null)
                {
                    int newRating = NewRating(
                        phi[i], epsilon, rho, residualScale, thresholds, rating
                    );
                    if (newRating == 9)
                    {
                        // Default takes the Basel loss in slot 8. A migration takes the slot of
                        // the new rating, which is zero when the rating does not change.
                        defaults[i] += total[8];
                    }
                    else
                    {
                        migrations[i] += total[newRating - 1];
                    }
                }
            }
        }
        // demean each risk category
        double defaultMean = defaults.Average();
        double migrationMean = migrations.Average();
        for (int i = 0; i < n; i++)
        {
            defaults[i] -= defaultMean;
            migrations[i] -= migrationMean;
        }
        var table = new SstSimulationTable(n);
        table["default"] = defaults;
        table["migration"] = migrations;
        table.Sum("all", ["default", "migration"]);
        return new SstModuleSimulation(table, null);
    }

    /// <summary>
    /// Per-row mean default and migration loss over the given tail scenarios, relative to the
    /// mean over all scenarios.
    /// </summary>
    public static IReadOnlyList<SstMertonTail> TailMeans(
        SstModelInput input, SstFxRates fx, int n, int seed,
        IReadOnlyCollection<int> rows, CancellationToken ct
    )
    {
        double rho = input.Num("rho");
        var counterparties = Counterparties(input);
        var positions = Positions(input, fx);
        var thresholds = Thresholds(input);
        // The seed, stream name and draw order match Merton, so the same n and seed reproduce
        // Merton's ratings scenario by scenario.
        var market = new SstRandom(seed, "creditMerton", 0);
        var phi = new double[n];
        for (int i = 0; i < n; i++)
        {
            phi[i] = market.Normal();
        }
        var inTail = new bool[n];
        // Tail rows are scenario indices and must lie between 0 and n - 1. A repeated index marks
        // one scenario but still counts twice in rows.Count.
        foreach (int i in rows)
        {
            inTail[i] = true;
        }
        // An empty tail uses a divisor of 1; every tail count is then 0, so the actual losses are
        // 0.
        int tailSize = Math.Max(1, rows.Count);
        double residualScale = Math.Sqrt(1.0 - rho * rho);
        var byCounterparty = positions.GroupBy(
            p => p.Counterparty, StringComparer.Ordinal
        ).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);

        var list = new List<SstMertonTail>();
        foreach (var (id, rating) in counterparties)
        {
            byCounterparty.TryGetValue(id, out var group);
            // Counts are indexed by rating 1 to 9; slot 0 stays unused.
            long[] counts = new long[10];
            long[] tailCounts = new long[10];
            for (int i = 0; i < n; i++)
            {
                if ((i & 8191) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                double epsilon = market.Normal();
                if (group is not null)
                {
                    int newRating = NewRating(
                        phi[i], epsilon, rho, residualScale, thresholds, rating
                    );
                    counts[newRating]++;
                    if (inTail[i])
                    {
                        tailCounts[newRating]++;
                    }
                }
            }
            // The skip comes only after the loop, so a counterparty without positions still
            // consumes its n draws.
            if (group is null)
            {
                continue;
            }
            foreach (var p in group)
            {
                // Expected loss weights the loss by its frequency over all scenarios, and actual
                // loss by its frequency within the tail. Example: n = 1000, counts[9] = 20 and a
                // loss of -450 give -9; with 10 tail scenarios and 3 tail defaults, the actual
                // loss is -135, so Default is -126.
                double expectedDefault = counts[9] / (double)n * p.Losses[8];
                double expectedMigration = 0.0;
                double actualDefault = tailCounts[9] / (double)tailSize * p.Losses[8];
                double actualMigration = 0.0;
                for (int k = 1; k <= 8; k++)
                {
                    expectedMigration += counts[k] / (double)n * p.Losses[k - 1];
                    actualMigration += tailCounts[k] / (double)tailSize * p.Losses[k - 1];
                }
                list.Add(new SstMertonTail(
                    p.Row, actualDefault - expectedDefault, actualMigration - expectedMigration
                ));
            }
        }
        return list;
    }
}
