/*
 * Limits the Gaussian sector-shock VaR or CVaR of the bond portfolio inside a linear model. Factor
 * turns the sector correlation matrix into a square-root factor by Jacobi rotations. Build then
 * splits each enabled limit into per-factor exposure rows bounded by a sigma cap and records a
 * SectorRiskCap. Solve re-solves and adds tangent cuts until each cap's Euclidean norm holds.
 * Build depends on checks made in Validate: a bond whose sector is not defined makes the index
 * lookup return -1 and fail. Fill and the report callbacks convert scaled values back to base
 * currency using the same Scale.
 */
namespace MimeNo.Optimiser;

/// <summary>
/// Components[k][i] is asset i's loading on factor k. Multiplier turns a standard deviation into
/// VaR or CVaR, and SigmaCap is the limit in scaled units divided by Multiplier.
/// </summary>
public sealed record SectorRiskCap(SectorRiskLimit Spec, double[][] Components, double Multiplier, double SigmaCap)
{
    /// <summary>
    /// Each factor exposure is the dot product of that factor's loadings with the holdings, where
    /// b.Holdings maps an asset index to its model variable index.
    /// </summary>
    public double[] Exposures(BuiltModel b, double[] x) =>
        Components.Select(c => c.Select((v, i) => v * x[b.Holdings[i]]).Sum()).ToArray();

    /// <summary>
    /// Because the factors multiply back to the sector covariance, the sum of squared factor
    /// exposures equals the portfolio variance. Its root is the standard deviation in scaled units.
    /// </summary>
    public double Sigma(BuiltModel b, double[] x) => Math.Sqrt(Exposures(b, x).Sum(v => v * v));
}

public static class SectorRisk
{
    /// <summary>
    /// Returns z with P(Z ≤ z) = p for a standard normal Z, using a rational approximation. Inputs
    /// outside (0,1) throw, since the tail branches would take the log of zero or of a negative
    /// number.
    /// </summary>
    public static double Quantile(double p)
    {
        if (p <= 0 || p >= 1) throw new InvalidDataException("Normal confidence must be strictly between zero and one.");
        double[] a = [-3.969683028665376e+01, 2.209460984245205e+02, -2.759285104469687e+02, 1.383577518672690e+02, -3.066479806614716e+01, 2.506628277459239e+00];
        double[] b = [-5.447609879822406e+01, 1.615858368580409e+02, -1.556989798598866e+02, 6.680131188771972e+01, -1.328068155288572e+01];
        double[] c = [-7.784894002430293e-03, -3.223964580411365e-01, -2.400758277161838e+00, -2.549732539343734e+00, 4.374664141464968e+00, 2.938163982698783e+00];
        double[] d = [7.784695709041462e-03, 3.224671290700398e-01, 2.445134137143000e+00, 3.754408661907416e+00];
        // 0.02425 is a fixed algorithm boundary, not the reported confidence. Configured risk levels such as 0.975 remain on the central rational path.
        double Tail(double q) => (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5]) / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
        // The lower tail uses a rational function of sqrt(-2 ln p). The upper tail reuses it on
        // 1-p with the sign flipped, by the symmetry of the normal.
        if (p < 0.02425) return Tail(Math.Sqrt(-2 * Math.Log(p)));
        if (p > 0.97575) return -Tail(Math.Sqrt(-2 * Math.Log(1 - p)));
        // The central branch is odd in q, so p = 0.5 gives exactly 0.
        double q = p - 0.5, r = q * q;
        return (((((a[0] * r + a[1]) * r + a[2]) * r + a[3]) * r + a[4]) * r + a[5]) * q / (((((b[0] * r + b[1]) * r + b[2]) * r + b[3]) * r + b[4]) * r + 1);
    }

    /// <summary>
    /// VAR returns z itself. Any other metric gets the Gaussian expected-shortfall factor
    /// φ(z)/(1-α); for α = 0.975, z ≈ 1.96 and φ(z) ≈ 0.0584, giving about 2.34.
    /// </summary>
    public static double Multiplier(SectorRiskLimit l)
    {
        double z = Quantile(l.Alpha);
        return l.Metric == "VAR" ? z : Math.Exp(-0.5 * z * z) / Math.Sqrt(2 * Math.PI) / (1 - l.Alpha);
    }

    public static double[,] Factor(PortfolioInput p)
    {
        var ids = p.Sectors.Select(s => s.Id).ToArray(); int n = ids.Length;
        if (n < 1 || n > 50 || ids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != n) throw new InvalidDataException("Define 1 to 50 unique sector IDs.");
        var m = new double[n, n]; var q = new double[n, n];
        // Keys are upper-cased so that pairs match case-insensitively. A duplicated pair makes
        // ToDictionary throw.
        var given = p.SectorCorrelations.ToDictionary(c => (c.Sector1.ToUpperInvariant(), c.Sector2.ToUpperInvariant()), c => c.Correlation);
        // The count must be n*n, so both orderings of each pair and every diagonal entry are
        // required; three sectors need nine rows.
        if (given.Count != n * n) throw new InvalidDataException("SectorCorrelation must contain every sector pair exactly once.");
        for (int i = 0; i < n; i++) for (int k = 0; k < n; k++)
        {
            // The 1e-12 slack accepts values that round just beyond ±1.
            if (!given.TryGetValue((ids[i].ToUpperInvariant(), ids[k].ToUpperInvariant()), out double v) || !double.IsFinite(v) || Math.Abs(v) > 1 + 1e-12)
                throw new InvalidDataException("Correlations must be finite, within [-1,1], and match the sector IDs.");
            // q starts as the identity and accumulates every rotation, so its columns end as
            // eigenvectors.
            m[i, k] = v; q[i, k] = i == k ? 1 : 0;
        }
        for (int i = 0; i < n; i++) for (int k = 0; k < n; k++)
            if ((i == k && Math.Abs(m[i, k] - 1) > 1e-10) || Math.Abs(m[i, k] - m[k, i]) > 1e-10) throw new InvalidDataException("SectorCorrelation must be symmetric with diagonal 1.");
        // Each pass zeros the largest off-diagonal entry with a plane rotation. It stops once that
        // entry is below 1e-13 or after 100·n² passes. Example with n=2 and ρ=0.5: theta=π/4, the
        // diagonal becomes 0.5 and 1.5 and the off-diagonal 0 in one pass.
        for (int sweep = 0; sweep < 100 * n * n; sweep++)
        {
            int a = 0; int b = 0; double best = 0; for (int i = 0; i < n; i++) for (int k = i + 1; k < n; k++) if (Math.Abs(m[i, k]) > best) { best = Math.Abs(m[i, k]); a = i; b = k; }
            if (best < 1e-13) break;
            double theta = 0.5 * Math.Atan2(2 * m[a, b], m[b, b] - m[a, a]);
            double c = Math.Cos(theta), s = Math.Sin(theta), oldA = m[a, a], oldB = m[b, b], oldX = m[a, b];
            m[a, a] = c * c * oldA - 2 * c * s * oldX + s * s * oldB;
            m[b, b] = s * s * oldA + 2 * c * s * oldX + c * c * oldB;
            m[b, a] = m[a, b] = 0;
            // For every other index, rows and columns a and b of m are updated symmetrically.
            // Columns a and b of q are rotated for all rows.
            for (int i = 0; i < n; i++) { if (i != a && i != b) { double ia = m[i, a], ib = m[i, b]; m[a, i] = m[i, a] = c * ia - s * ib; m[b, i] = m[i, b] = s * ia + c * ib; } double ia2 = q[i, a], ib2 = q[i, b]; q[i, a] = c * ia2 - s * ib2; q[i, b] = s * ia2 + c * ib2; }
        }
        // factor = Q·sqrt(Λ), so factor·factorᵀ reproduces the correlation matrix. Eigenvalues
        // between -1e-10 and 0 are clamped to zero; anything lower throws.
        var factor = new double[n, n];
        for (int j = 0; j < n; j++)
        {
            double eigenvalue = m[j, j];
            if (eigenvalue < -1e-10) throw new InvalidDataException($"SectorCorrelation is not positive semidefinite (eigenvalue {eigenvalue:G9}). Correct the matrix.");
            for (int i = 0; i < n; i++) factor[i, j] = q[i, j] * Math.Sqrt(Math.Max(0, eigenvalue));
        }
        return factor;
    }

    public static double Beta(PortfolioInput p, Bond bond)
    {
        string field = p.OptionalS("SectorRiskBetaField", "");
        // A blank field gives every bond a beta of 1.
        return field == "" ? 1 : bond.N(field);
    }

    public static string Sector(PortfolioInput p, Bond bond) => bond.T(p.OptionalS("RiskSectorField", "INDUSTRY_SECTOR"));

    public static void Build(BuiltModel b)
    {
        PortfolioInput p = b.Input;
        var enabled = p.SectorRiskLimits.Where(l => l.Enabled).ToArray();
        // When no limit is enabled, the correlation matrix is not factored at all.
        if (enabled.Length == 0) return;
        double[,] factor = Factor(p);
        string[] ids = p.Sectors.Select(s => s.Id).ToArray();
        foreach (SectorRiskLimit l in enabled)
        {
            // components[k][i] = market value per unit / Scale × beta × sector volatility ×
            // sqrt(horizon/365) × factor[sector, k]. The lookup fails for a bond whose sector is
            // not defined.
            var components = Enumerable.Range(0, ids.Length).Select(k =>
                b.Assets.Select(a => a.MarketPerUnit / p.Scale * Beta(p, a.Bond) * p.Sectors[Array.FindIndex(ids, id => id.Equals(Sector(p, a.Bond), StringComparison.OrdinalIgnoreCase))].AnnualVolatility
                    * Math.Sqrt(l.HorizonDays / 365) * factor[Array.FindIndex(ids, id => id.Equals(Sector(p, a.Bond), StringComparison.OrdinalIgnoreCase)), k]).ToArray()).ToArray();
            double multiplier = Multiplier(l);
            // Example: UpperBase 1,000,000, Scale 1000 and multiplier 2 give a SigmaCap of 500.
            var cap = new SectorRiskCap(l, components, multiplier, l.UpperBase / p.Scale / multiplier);
            b.SectorCaps.Add(cap);
            // Any point whose norm meets SigmaCap satisfies these ±SigmaCap bounds, so they never
            // exclude a compliant point. The box alone still admits norms up to sqrt(n)·SigmaCap,
            // which Solve tightens.
            for (int j = 0; j < components.Length; j++) b.Model.AddRow("SECTOR_COMPONENT_" + l.Id + "_" + j, ModelBuilder.HoldingsCoefficients(b, components[j]), -cap.SigmaCap, cap.SigmaCap, l.Id);
            var rule = new ConstraintRule { Id = l.Id, Enabled = true, Type = "SECTOR_" + l.Metric, Metric = "GAUSSIAN", Upper = l.UpperBase, HardSoft = "HARD", Description = l.Description };
            // The report multiplies the scaled result back by Scale to give base currency.
            b.Reports.Add(new ReportDefinition { Rule = rule, Units = p.BaseCurrency, Actual = x => cap.Sigma(b, x) * multiplier * p.Scale });
        }
    }

    /// <summary>
    /// Returns the largest excess over all caps in scaled units, or 0 when there are no caps.
    /// </summary>
    public static double MaximumViolation(BuiltModel b, double[] x) => b.SectorCaps.Select(c => Math.Max(0, c.Sigma(b, x) * c.Multiplier - c.Spec.UpperBase / b.Input.Scale)).DefaultIfEmpty(0).Max();

    public static SolverOutcome Solve(BuiltModel b, Func<SolverOutcome> solve, Func<double> remaining, Action<string> log)
    {
        // The model is solved at most maximumCuts + 1 times.
        int maximumCuts = (int)b.Input.OptionalN("SectorRiskMaxCuts", 100);
        for (int round = 0; round <= maximumCuts; round++)
        {
            // With no solution or no caps, the outcome is returned without any risk check.
            SolverOutcome outcome = solve(); if (!outcome.HasSolution || b.SectorCaps.Count == 0) return outcome;
            // The excess is measured in scaled units against FeasibilityTolerance.
            var violations = b.SectorCaps.Where(c => c.Sigma(b, outcome.Values) * c.Multiplier - c.Spec.UpperBase / b.Input.Scale > b.Input.N("FeasibilityTolerance")).ToArray();
            if (violations.Length == 0) { if (round > 0) log($"Sector risk verified after {round} separation rounds."); return outcome; }
            // When rounds or time run out, this throws rather than returning a point that breaches
            // a limit.
            if (round == maximumCuts || remaining() <= 0) throw new OptimizationFailure("Sector risk separation reached its time or iteration limit. No risk-breaching candidate will be exported. Increase TimeLimitSeconds or SectorRiskMaxCuts.", "SectorRiskSeparationIncomplete");
            foreach (SectorRiskCap c in violations)
            {
                double[] y = c.Exposures(b, outcome.Values); double sigma = Math.Sqrt(y.Sum(v => v * v));
                // Coefficients are the gradient of the norm at the current point: for each asset,
                // the sum over k of comp[k][i]·y[k]/σ. By Cauchy–Schwarz, (y/σ)·E ≤ ‖E‖, so every
                // point meeting the cap satisfies the cut. The current point gives σ > SigmaCap
                // and is cut off.
                double[] coefficients = Enumerable.Range(0, b.Assets.Count).Select(i => c.Components.Select((comp, k) => comp[i] * y[k] / sigma).Sum()).ToArray();
                // Including the row count in the name keeps it unique when one limit gets several
                // cuts.
                b.Model.AddRow("SECTOR_CUT_" + c.Spec.Id + "_" + b.Model.Rows.Count, ModelBuilder.HoldingsCoefficients(b, coefficients), -LinearModel.Infinity, c.SigmaCap, c.Spec.Id);
                log($"Sector risk {c.Spec.Id}: {sigma * c.Multiplier * b.Input.Scale:N2} vs {c.Spec.UpperBase:N2} {b.Input.BaseCurrency}. Adding a supporting cut.");
            }
        }
        throw new InvalidOperationException("Sector risk separation did not finish.");
    }

    public static void Fill(BuiltModel b, double[] x, RunResult result)
    {
        PortfolioInput p = b.Input;
        foreach (SectorRiskCap c in b.SectorCaps)
        {
            // The breach is in base currency, so the tolerance is multiplied by Scale to match the
            // scaled test in Solve.
            double sigma = c.Sigma(b, x) * p.Scale, value = sigma * c.Multiplier, breach = Math.Max(0, value - c.Spec.UpperBase);
            result.SectorRisk.Add(new SectorRiskResult(c.Spec.Id, c.Spec.Metric, c.Spec.Alpha, c.Spec.HorizonDays, sigma, value, c.Spec.UpperBase, breach, breach <= p.N("FeasibilityTolerance") * p.Scale ? "SATISFIED" : "FAILED"));
        }
        foreach (SectorDefinition s in p.Sectors)
        {
            // Assets are grouped by their sector field; each sector reports gross market value and
            // beta-weighted value.
            var assets = b.Assets.Select((a, i) => (a, i)).Where(z => Sector(p, z.a.Bond).Equals(s.Id, StringComparison.OrdinalIgnoreCase));
            result.SectorExposures.Add(new SectorExposureResult(s.Id, assets.Sum(z => z.a.MarketPerUnit * x[b.Holdings[z.i]]), assets.Sum(z => z.a.MarketPerUnit * x[b.Holdings[z.i]] * Beta(p, z.a.Bond)), s.AnnualVolatility));
        }
    }

    public static List<Issue> Validate(PortfolioInput p)
    {
        // Errors are collected rather than thrown, so every problem is reported in one pass.
        var issues = new List<Issue>(); void e(string sheet, int row, string field, string message) => issues.Add(new Issue("ERROR", sheet, row, field, message));
        // Factor is called only for its checks, and any exception message becomes an issue.
        if (p.Sectors.Count > 0 || p.SectorRiskLimits.Any(l => l.Enabled)) { try { Factor(p); } catch (Exception ex) { e("SectorCorrelation", 0, "Matrix", ex.Message); } foreach (SectorDefinition s in p.Sectors) if (s.Id == "" || !double.IsFinite(s.AnnualVolatility) || s.AnnualVolatility < 0 || s.AnnualVolatility > 5) e("Sectors", s.ExcelRow, "ANNUAL_VOLATILITY", "Use a nonblank sector ID and finite decimal annual return volatility between 0 and 5."); }
        foreach (var g in p.SectorRiskLimits.GroupBy(l => l.Id, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)) e("SectorRiskLimits", 0, "LIMIT_ID", "Duplicate sector risk limit ID.");
        foreach (SectorRiskLimit l in p.SectorRiskLimits.Where(l => l.Enabled))
        {
            // The ID must differ from every constraint ID because Build reports each limit as a
            // ConstraintRule with the same Id. The α bounds keep Quantile's argument inside (0,1)
            // and z positive, so Multiplier and SigmaCap stay positive.
            if (l.Id == "" || p.Constraints.Any(c => c.Id.Equals(l.Id, StringComparison.OrdinalIgnoreCase)) || l.Metric is not ("VAR" or "CVAR") || !double.IsFinite(l.Alpha) || l.Alpha <= .5 || l.Alpha >= .999999 || !double.IsFinite(l.HorizonDays) || l.HorizonDays <= 0 || l.HorizonDays > 36500 || !double.IsFinite(l.UpperBase) || l.UpperBase <= 0) e("SectorRiskLimits", l.ExcelRow, "Limit", "Use a unique ID, VAR/CVAR, confidence between 0.5 and 0.999999, positive horizon days and positive base-currency upper limit.");
        }
        if (p.SectorRiskLimits.Any(l => l.Enabled))
        {
            string sector = p.OptionalS("RiskSectorField", "INDUSTRY_SECTOR"), beta = p.OptionalS("SectorRiskBetaField", "");
            if (p.FieldType(sector) != "TEXT" || beta != "" && p.FieldType(beta) != "NUMBER") e("Settings", 0, "RiskSectorField/SectorRiskBetaField", "Sector assignment is a TEXT bond field; optional beta is a NUMBER field.");
            // Only bonds whose INCLUDE flag is set are checked.
            foreach (Bond bond in p.Bonds.Where(b => b.B("INCLUDE"))) if (!p.Sectors.Any(s => s.Id.Equals(Sector(p, bond), StringComparison.OrdinalIgnoreCase)) || !double.IsFinite(Beta(p, bond)) || beta != "" && !bond.Numbers.ContainsKey(beta)) e("Bonds", bond.ExcelRow, sector, "Every included bond needs a defined sector and finite beta. Excluded bonds do not enter sector risk.");
            issues.Add(new Issue("INFO", "SectorRiskLimits", 0, "Distribution", "Sector VaR/CVaR uses zero-mean jointly Gaussian sector return shocks, annual volatility scaled by sqrt(horizon days / 365), and today's base-currency bond market values. Swap, FX and idiosyncratic market risk are excluded. Scenario CVaR is a separate existing measure."));
        }
        // The value must be a whole number so the int cast in Solve keeps it unchanged.
        double maxCuts = p.OptionalN("SectorRiskMaxCuts", 100); if (!double.IsFinite(maxCuts) || maxCuts < 1 || maxCuts > 10000 || maxCuts != Math.Floor(maxCuts)) e("Settings", 0, "SectorRiskMaxCuts", "Use an integer from 1 to 10000.");
        return issues;
    }
}
