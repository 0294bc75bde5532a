/*
 * Trains a small variational autoencoder on the first 80% of the rows of a sample matrix, with
 * each column standardized by that segment's mean and spread, and then turns it into a scenario
 * generator. After training it decodes standard normal latent draws and applies one shrink factor
 * if their covariance exceeds the history's in some direction. It fills the rest of the history's
 * covariance with training reconstruction residuals recoloured to that remainder. Draw adds one
 * decoded draw to one resampled residual row and maps the sum back to the original units. The
 * constructor records reconstruction, variance, correlation and kurtosis checks in Diagnostics,
 * and Departure reads them back to decide whether to warn.
 */
namespace MimeNo.Bratedor;

/// <summary>
/// A small variational autoencoder of normalized samples. It is not a
/// diffusion model, a transformer, or an adaptive market simulator.
/// </summary>
public sealed class NeuralVae
{
  /// <summary>
  /// dimension is the column count; hidden and latent are layer widths read from "vae_hidden"
  /// (default 12) and "vae_latent" (default 3).
  /// </summary>
  private readonly int dimension, hidden, latent;
  /// <summary>
  /// Columns whose index is below this count are treated as the economic factors in the kurtosis
  /// check; zero or less means every column, and a larger value is capped at dimension.
  /// </summary>
  private readonly int factorColumns;
  /// <summary>
  /// mean and sd are population statistics of the training segment, used both to standardize inputs
  /// and to map draws back; decoderMean is subtracted before scaling, so the scale shrinks spread
  /// without moving the centre.
  /// </summary>
  private readonly double[] mean, sd, decoderMean;
  /// <summary>
  /// Either 1 or a factor below 1 that multiplies decoded deviations so their covariance stays
  /// within the history's.
  /// </summary>
  private readonly double decoderScale;
  /// <summary>
  /// Weights are indexed [receiving unit, sending unit]: encoder is hidden×dimension, mu and logvar
  /// are latent×hidden, decoder is hidden×latent, output is dimension×hidden.
  /// </summary>
  private readonly double[,] encoder, mu, logvar, decoder, output;
  /// <summary>
  /// Biases for encoder, mu, logvar, decoder and output, in that order; they start at zero and get
  /// no weight decay.
  /// </summary>
  private readonly double[] eb, mb, vb, db, ob;
  private readonly double[][] noiseRows = Array.Empty<double[]>();   // reconstruction residuals, coloured to the covariance the decoder leaves
  /// <summary>
  /// Filled only by the constructor; Departure finds entries by Method and Item and uses the first
  /// match.
  /// </summary>
  public List<MethodDiagnostic> Diagnostics { get; } = new();

  /// <summary>Bands of the generated months against the historical months: the variance ratio and the lowest kurtosis ratio of the economic factors. A ratio outside its band makes the run warn.</summary>
  public static readonly (double Low, double High) VarianceBand = (0.90, 1.10);
  public static readonly (double Low, double High) KurtosisBand = (0.75, 1.33);

  /// <summary>
  /// The steps run in a fixed order that later steps depend on: standardize, train, measure
  /// reconstruction, fit decoderScale, build noiseRows, and only then call Draw for the checks.
  /// Cancellation is checked once per epoch, and an InputException from training ends construction.
  /// </summary>
  public NeuralVae(double[,] samples, Settings controls, int factorColumns = 0, CancellationToken cancellation = default)
  {
    // For example, n = 120 gives train = 96, so rows 96 to 119 are held out; n = 1 gives train = 1
    // and an empty held-out segment.
    int n = samples.GetLength(0), train = Math.Max(1, (int)(n * .8));
    dimension = samples.GetLength(1);
    this.factorColumns = factorColumns <= 0 ? dimension : Math.Min(factorColumns, dimension);
    hidden = controls.Integer("vae_hidden", 12); latent = controls.Integer("vae_latent", 3);
    mean = new double[dimension]; sd = new double[dimension];
    // the mean and the spread of every column over the training segment
    for (int k = 0; k < dimension; k++)
    {
      for (int t = 0; t < train; t++) mean[k] += samples[t, k] / train;
      for (int t = 0; t < train; t++) sd[k] += Math.Pow(samples[t, k] - mean[k], 2) / train;
      sd[k] = Math.Sqrt(sd[k]);
    }
    // the normalized sample of one month, which the training and the checks below share
    double[] Normalized(int t) => Enumerable.Range(0, dimension).Select(k => sd[k] < 1e-12 ? 0 : (samples[t, k] - mean[k]) / sd[k]).ToArray();
    encoder = new double[hidden, dimension]; mu = new double[latent, hidden]; logvar = new double[latent, hidden]; decoder = new double[hidden, latent]; output = new double[dimension, hidden]; eb = new double[hidden]; mb = new double[latent]; vb = new double[latent]; db = new double[hidden]; ob = new double[dimension];
    // Small Gaussian weights give the optimizer a non-collapsed starting point.
    var initialRandom = new StableRandom((ulong)controls.Integer("training_seed") + 661262);
    foreach (var layer in new[] { encoder, mu, logvar, decoder, output })
      for (int i = 0; i < layer.GetLength(0); i++) for (int j = 0; j < layer.GetLength(1); j++) layer[i, j] = initialRandom.Normal() * .1;
    var order = Enumerable.Range(0, train).ToArray();
    double lr = controls.Number("vae_learning_rate", .003), beta = controls.Number("vae_kl_weight", .05);
    for (int epoch = 0; epoch < controls.Integer("vae_epochs", 100); epoch++)
    {
      cancellation.ThrowIfCancellationRequested();
      // Fisher–Yates shuffle of the training indices each epoch; held-out rows never reach
      // TrainStep.
      for (int i = order.Length - 1; i > 0; i--) { int j = initialRandom.Next(i + 1); (order[i], order[j]) = (order[j], order[i]); }
      foreach (int t in order)
      {
        var x = Normalized(t);
        TrainStep(x, lr, beta, initialRandom);
      }
    }
    // Mean squared error per element in standardized units, decoded from the latent mean without
    // sampling; an empty range returns 0 because the divisor is floored at 1.
    double LossOf(int start, int end) { double sum = 0; for (int t = start; t < end; t++) { var x = Normalized(t); var r = Decode(Encode(x).Mean); for (int k = 0; k < dimension; k++) sum += Math.Pow(r[k] - x[k], 2); } return sum / Math.Max(1, (end - start) * dimension); }
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", "Training normalized reconstruction MSE", LossOf(0, train), "Chronological 80% training segment; SGD with reparameterized latent draws and KL regularization"));
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", "Held-out normalized reconstruction MSE", LossOf(train, n), "Remaining 20%; mean-latent reconstruction only, not a predictive likelihood or an allocation backtest"));
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", "Latent dimensions", latent, $"Hidden units {hidden}; epochs {controls.Integer("vae_epochs", 100)}"));
    // The prior: standard normal latent draws, decoded, against the history's normalized covariance.
    var priorRandom = new StableRandom((ulong)controls.Integer("training_seed") + 661263);
    var decoded = Enumerable.Range(0, PriorDraws).Select(_ => Decode(Latent(priorRandom))).ToArray();
    decoderMean = Enumerable.Range(0, dimension).Select(k => decoded.Average(x => x[k])).ToArray();
    // Columns with sd at or below 1e-12 are left out of every covariance step and receive zero
    // noise.
    var activeColumns = Enumerable.Range(0, dimension).Where(k => sd[k] > 1e-12).ToArray(); int m = activeColumns.Length;
    var covariance = new double[m, m]; var explained = new double[m, m];
    for (int i = 0; i < m; i++) for (int j = 0; j <= i; j++)
      {
        int a = activeColumns[i], b = activeColumns[j];
        double history = 0, generated = 0;
        // history is the training correlation matrix, whose diagonal is 1, and generated is the
        // decoded draws' covariance in the same standardized units; only the lower triangle is
        // computed and then mirrored.
        for (int t = 0; t < train; t++) history += (samples[t, a] - mean[a]) * (samples[t, b] - mean[b]) / (sd[a] * sd[b] * train);
        foreach (var x in decoded) generated += (x[a] - decoderMean[a]) * (x[b] - decoderMean[b]) / PriorDraws;
        covariance[i, j] = covariance[j, i] = history; explained[i, j] = explained[j, i] = generated;
      }
    decoderScale = 1;
    if (m>0)
    {
      try
      {
        // the Cholesky factor of the history's covariance, then the largest eigenvalue of the generated one against it
        var L=LinearAlgebra.Cholesky(covariance,VarianceFloor);
        // Forward substitution, one column at a time, giving W = L⁻¹·explained.
        var W=new double[m,m];for(int c=0;c<m;c++)for(int i=0;i<m;i++)
          {
            double s=explained[i,c];for(int k=0;k<i;k++)s-=L[i,k]*W[k,c];W[i,c]=s/L[i,i];
          }
        // Solves generatedSpread·Lᵀ = W row by row.
        var generatedSpread=new double[m,m];for(int i=0;i<m;i++)for(int j=0;j<m;j++)
          {
            double s=W[i,j];for (int k=0;k<j;k++)s-=L[j,k]*generatedSpread[i,k];generatedSpread[i,j]=s/L[j,j];
          }
        // Averaging with the transpose removes rounding asymmetry, because the Jacobi routine
        // treats its input as symmetric.
        for (int i=0;i<m;i++)for(int j=0;j<i;j++)generatedSpread[j,i]=generatedSpread[i,j]=(generatedSpread[i,j]+generatedSpread[j,i])/2;
        var largest=SymmetricEigen(generatedSpread).Values.Max();
        // For example, a largest eigenvalue of 4 gives scale 0.5, and the scaled variance in that
        // direction becomes 0.25·4 = 1, equal to the history's; a value of 1 or less keeps the
        // scale at 1.
        if (largest > 1.0) decoderScale = Math.Sqrt(1.0 / largest);   // the decoded draws then vary no more than the history in any direction
      }
      catch (InputException)
      {
      }
    }
    // what the scaled decoder leaves of the history's covariance
    var remaining = new double[m, m];
    // Negative eigenvalues of this remainder are clipped to zero when its square root is taken
    // below.
    for (int i = 0; i < m; i++) for (int j = 0; j < m; j++) remaining[i, j] = covariance[i, j] - decoderScale * decoderScale * explained[i, j];
    if (m > 0)
    {
      // the training months' reconstruction residuals, whitened and coloured to the remaining covariance
      var residuals = new double[train][]; for (int t = 0; t < train; t++)
      {
        var x = Normalized(t); var recon = Decode(Encode(x).Mean);
        // A residual is the standardized month minus the scaled decoded deviation, kept only for
        // active columns.
        residuals[t] = activeColumns.Select(k => x[k] - decoderScale * (recon[k] - decoderMean[k])).ToArray();
      }
      var mu2 = Enumerable.Range(0, m).Select(i => residuals.Average(r => r[i])).ToArray();
      foreach (var r in residuals) for (int i = 0; i < m; i++) r[i] -= mu2[i];
      var cov2 = new double[m, m]; for (int i = 0; i < m; i++) for (int j = 0; j <= i; j++) { double s = 0; foreach (var r in residuals) s += r[i] * r[j]; cov2[i, j] = cov2[j, i] = s / train; }
      var (values2, vectors2) = SymmetricEigen(cov2); var (gValues, gVectors) = SymmetricEigen(remaining);
      // Flooring the largest eigenvalue keeps the cut-off below positive when every residual is
      // zero.
      double rmax = Math.Max(values2.Max(), 1e-300);
      // Builds V·diag(f(values))·Vᵀ, with the eigenvectors in the columns of vectors as
      // SymmetricEigen returns them.
      double[,] Apply(double[] values, double[,] vectors, Func<double, double> f)
      {
        var result = new double[m, m];
        for (int i = 0; i < m; i++) for (int j = 0; j < m; j++) { double s = 0; for (int k = 0; k < m; k++) s += vectors[i, k] * f(values[k]) * vectors[j, k]; result[i, j] = s; }
        return result;
      }
      // a is the inverse square root of the residual covariance, dropping directions whose
      // eigenvalue is under 1e-10 times the largest; cC is the square root of remaining.
      var a = Apply(values2, vectors2, v => v > 1e-10 * rmax ? 1 / Math.Sqrt(v) : 0); var cC = Apply(gValues, gVectors, v => Math.Sqrt(Math.Max(v, 0)));
      var transform = new double[m, m]; for (int i = 0; i < m; i++) for (int j = 0; j < m; j++) { double s = 0; for (int k = 0; k < m; k++) s += cC[i, k] * a[k, j]; transform[i, j] = s; }
      noiseRows = residuals.Select(r => {
        var full = new double[dimension];
        // Inactive columns keep the zero the array starts with.
        for (int i = 0; i < m; i++) { double s = 0; for (int j = 0; j < m; j++) s += transform[i, j] * r[j]; full[activeColumns[i]] = s; }
        return full;
      }).ToArray();
    }
    // The history's diagonal is 1, so this average over active columns is the share of unit
    // variance carried by the scaled decoder.
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", "Decoder share of the historical variance", m == 0 ? 0 : Enumerable.Range(0, m).Average(i => decoderScale * decoderScale * explained[i, i]), "Variance of the decoded latent draws in standardised units; the observation noise supplies the rest"));
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", "Decoder scale", decoderScale, "1 unless the decoded draws alone vary more than the history in some direction; they are then scaled down so that the scenarios keep the history's covariance"));
    // Whether the generated months keep the history's variance, correlations and tails.
    var check = new StableRandom(53670); var draws = Enumerable.Range(0, CheckDraws).Select(_ => Draw(check)).ToArray();
    // Each column's generated variance is divided by its training variance and then averaged;
    // ratios of 1.1 and 0.9 give 1.0. With no active column the ratio is 1.0.
    var varianceRatio = m > 0 ? activeColumns.Select(k => { double mu = draws.Average(x => x[k]); return draws.Average(x => Math.Pow(x[k] - mu, 2)) / (sd[k] * sd[k]); }).Average() : 1.0;
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", VarianceRatioItem, varianceRatio, $"{CheckDraws} generated months against the training history; outside {VarianceBand.Low:0.##} to {VarianceBand.High:0.##} the run warns that its risk figures rest on scenarios that depart from the history"));
    var generatedMean = Enumerable.Range(0, dimension).Select(k => draws.Average(x => x[k])).ToArray();
    // Both sides use population covariances, the historical one over training rows only; a pair's
    // gap is the absolute difference of its two correlations.
    double CorrelationGap(IEnumerable<(int A, int B)> pairs) { var all = pairs.ToArray(); return all.Length == 0 ? 0 : all.Average(pair => Math.Abs(Correlation((i, j) => draws.Average(x => (x[i] - generatedMean[i]) * (x[j] - generatedMean[j])), pair.A, pair.B) - Correlation((i, j) => Enumerable.Range(0, train).Average(t => (samples[t, i] - mean[i]) * (samples[t, j] - mean[j])), pair.A, pair.B))); }
    // Each unordered pair of active columns appears once: m = 4 gives 6 pairs.
    var pairs = activeColumns.SelectMany((a, i) => activeColumns.Skip(i + 1).Select(b => (a, b))).ToArray();
    double correlationDifference = CorrelationGap(pairs);
    // Ratio of generated to training kurtosis for each active column.
    var kurtosis = activeColumns.ToDictionary(k => k, k => EmpiricalKurtosis(draws.Select(x => x[k])) / EmpiricalKurtosis(Enumerable.Range(0, train).Select(t => samples[t, k])));
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", "Mean generated/historical kurtosis ratio", kurtosis.Values.DefaultIfEmpty(1.0).Average(), "Over every column; below 1 the generated months have thinner tails than the history"));
    // The columns below the factor boundary carry the economic factors; the banded judgement rests on the lowest of their kurtosis ratios.
    var factorKurtosis = kurtosis.Where(p => p.Key < this.factorColumns).Select(p => p.Value).DefaultIfEmpty(1.0).ToArray();
    // If no active column lies below the boundary, the list holds a single 1.0, so the reported
    // minimum is 1 and the count is 1.
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", FactorKurtosisItem, factorKurtosis.Min(), $"The lowest over the economic factors (rates, inflation, spread and equity; {factorKurtosis.Length} columns; their mean {factorKurtosis.Average():0.00}), against the training months; outside {KurtosisBand.Low:0.##} to {KurtosisBand.High:0.##} the run warns that its tail figures rest on scenarios whose tails depart from the history"));
    Diagnostics.Add(new MethodDiagnostic("Scenarios", "neural_vae", "All", CorrelationGapItem, correlationDifference, $"Mean absolute difference over {pairs.Length} pairs of columns; above {CorrelationTolerance:0.##} the run warns that its risk figures rest on scenarios that depart from the history"));
  }

  /// <summary>
  /// CheckDraws feeds the checks; PriorDraws feeds decoderMean and the decoded covariance.
  /// </summary>
  private const int CheckDraws = 8192, PriorDraws = 16384;
  private const double VarianceFloor = 0.01;   // passed to the Cholesky factorization of the history's covariance

  /// <summary>What a generated month's spread is against the history's, banded: above 1.1 the scenarios spread the factor returns more than the history did, below 0.9 they spread them less.</summary>
  public const string VarianceRatioItem = "Mean generated/historical variance ratio";
  /// <summary>How far the generated months' pairwise correlations depart from the history's.</summary>
  public const string CorrelationGapItem = "Mean generated/historical correlation difference";
  /// <summary>
  /// Departure bands this item's value with KurtosisBand.
  /// </summary>
  public const string FactorKurtosisItem = "Lowest generated/historical kurtosis ratio of the economic factors";
  /// <summary>
  /// An upper limit only: a smaller gap never warns.
  /// </summary>
  public const double CorrelationTolerance = 0.05;

  /// <summary>A warning when the neural generator's diagnostics fall outside their bands; null when they are inside or missing.</summary>
  public static string Departure(IEnumerable<MethodDiagnostic> diagnostics)
  {
    double? Value(string item) => diagnostics.FirstOrDefault(f => f.Method == "neural_vae" && f.Item == item)?.Value;
    if (Value(VarianceRatioItem) is not double variance || Value(CorrelationGapItem) is not double correlation) return null;
    // A missing kurtosis entry counts as 1.0, which lies inside its band.
    double kurtosis = Value(FactorKurtosisItem) ?? 1.0;
    if (!(variance < VarianceBand.Low || variance > VarianceBand.High || correlation > CorrelationTolerance || kurtosis < KurtosisBand.Low || kurtosis > KurtosisBand.High)) return null;
    return $"The neural generator's scenarios depart materially from the history (variance ratio {variance:0.00}, correlation difference {correlation:0.00}, lowest kurtosis ratio of the economic factors {kurtosis:0.00}). Every risk figure and allocation of this run rests on them; inspect MethodDiagnostics before using the results.";
  }

  /// <summary>
  /// Cyclic Jacobi: each rotation zeroes a[p, q] of a clone, and the rotations accumulate in v. It
  /// returns the diagonal as unsorted eigenvalues, with the eigenvector for Values[k] in column k,
  /// and leaves the input unchanged.
  /// </summary>
  internal static (double[] Values, double[,] Vectors) SymmetricEigen(double[,] matrix)
  {
    int n = matrix.GetLength(0); var a = (double[,])matrix.Clone(); var v = new double[n, n]; for (int i = 0; i < n; i++) v[i, i] = 1;
    double scale = 0; for (int i = 0; i < n; i++) for (int j = 0; j < n; j++) scale = Math.Max(scale, Math.Abs(a[i, j]));
    for (int sweep = 0; sweep < 100; sweep++)
    {
      double off = 0; for (int i = 0; i < n; i++) for (int j = i + 1; j < n; j++) off = Math.Max(off, Math.Abs(a[i, j]));
      // Stops once the largest off-diagonal entry is at most 1e-15 times the largest entry of the
      // input, or after 100 sweeps; an empty matrix stops at once.
      if (off <= 1e-15 * Math.Max(scale, 1e-300)) break;
      for (int p = 0; p < n; p++) for (int q = p + 1; q < n; q++)
        {
          if (Math.Abs(a[p, q]) <= 1e-300) continue;
          double phi = (a[q, q] - a[p, p]) / (2 * a[p, q]);
          // t is the tangent of the angle, taken as the smaller root of t² + 2φt − 1 = 0 so the
          // angle stays within 45 degrees; φ = 0 gives t = 1.
          double t = Math.Sign(phi == 0 ? 1 : phi) / (Math.Abs(phi) + Math.Sqrt(phi * phi + 1));
          double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
          // Rotating the columns and then the rows forms Jᵀ·A·J.
          for (int k = 0; k < n; k++)
          {
            double x = a[k, p], y = a[k, q]; a[k, p] = c * x - s * y; a[k, q] = s * x + c * y;
          }
          for (int k = 0; k < n; k++)
          {
            double x = a[p, k], y = a[q, k]; a[p, k] = c * x - s * y; a[q, k] = s * x + c * y;
          }
          for (int k = 0; k < n; k++)
          {
            double x = v[k, p], y = v[k, q]; v[k, p] = c * x - s * y; v[k, q] = s * x + c * y;
          }
        }
    }
    return (Enumerable.Range(0, n).Select(i => a[i, i]).ToArray(), v);
  }
  /// <summary>
  /// Returns the tanh hidden layer, the latent mean, the log variance clamped to [−6, 4], and the
  /// unclamped log variance, which TrainStep uses to zero the gradient wherever the clamp acted.
  /// </summary>
  private (double[] Hidden, double[] Mean, double[] LogVariance, double[] RawLogVariance) Encode(double[] x)
  {
    var h = new double[hidden]; for (int i = 0; i < hidden; i++) { double s = eb[i]; for (int j = 0; j < dimension; j++) s += encoder[i, j] * x[j]; h[i] = Math.Tanh(s); }
    var m = new double[latent]; var l = new double[latent]; var zq = new double[latent];
    for (int i = 0; i < latent; i++) { m[i] = mb[i]; l[i] = vb[i]; for (int j = 0; j < hidden; j++) { m[i] += mu[i, j] * h[j]; l[i] += logvar[i, j] * h[j]; } zq[i] = Math.Clamp(l[i], -6, 4); }
    return (h, m, zq, l);
  }
  /// <summary>
  /// A tanh hidden layer feeds a linear output, so decoded standardized values have no bound
  /// imposed here.
  /// </summary>
  private double[] Decode(double[] z)
  {
    double[] hd = DecodeHidden(z);
    var output_v = new double[dimension]; for (int i = 0; i < dimension; i++) { output_v[i] = ob[i]; for (int j = 0; j < hidden; j++) output_v[i] += output[i, j] * hd[j]; }
    return output_v;
  }
  private double[] DecodeHidden(double[] z)
  {
    var hidden_v = new double[hidden]; for (int i = 0; i < hidden; i++) { double s = db[i]; for (int j = 0; j < latent; j++) s += decoder[i, j] * z[j]; hidden_v[i] = Math.Tanh(s); }
    return hidden_v;
  }
  /// <summary>
  /// One SGD step on one standardized month: mean squared error over dimension plus beta/latent
  /// times the KL divergence to a standard normal. Every gradient is computed from the current
  /// weights before any is updated; the local output hides the field, which is reached as
  /// this.output.
  /// </summary>
  private void TrainStep(double[] x, double lr, double beta, StableRandom random)
  {
    // Each gradient component is clipped to [−5, 5] before being scaled by lr.
    double Grad(double v, double g) => v - lr * Math.Clamp(g, -5, 5);   // one clipped gradient-descent step
    var enc = Encode(x); var eps = new double[latent]; var z = new double[latent];
    // Reparameterization: z = mean + exp(½·clamped log variance)·eps.
    for (int i = 0; i < latent; i++) { eps[i] = random.Normal(); z[i] = enc.Mean[i] + Math.Exp(.5 * enc.LogVariance[i]) * eps[i]; }
    var h = DecodeHidden(z); var output = Decode(z);
    // Derivative of the mean squared error: 2(o − x)/dimension.
    var dO = new double[dimension]; for (int i = 0; i < dimension; i++) dO[i] = 2 * (output[i] - x[i]) / dimension;
    var dH = new double[hidden]; for (int i = 0; i < hidden; i++) { for (int j = 0; j < dimension; j++) dH[i] += this.output[j, i] * dO[j]; dH[i] *= 1 - h[i] * h[i]; }
    var dM = new double[latent]; var dL = new double[latent];
    // The mean's KL gradient is beta·mean/latent and the log variance's is ½·beta·(eˡ − 1)/latent;
    // the reconstruction term reaches the log variance through ½·σ·eps.
    for (int i = 0; i < latent; i++) { double s = 0; for (int j = 0; j < hidden; j++) s += decoder[j, i] * dH[j]; dM[i] = s + beta * enc.Mean[i] / latent; dL[i] = (.5 * s * Math.Exp(.5 * enc.LogVariance[i]) * eps[i] + .5 * beta * (Math.Exp(enc.LogVariance[i]) - 1) / latent) * (enc.RawLogVariance[i] >= -6 && enc.RawLogVariance[i] <= 4 ? 1 : 0); }
    var dEnc = new double[hidden]; for (int i = 0; i < hidden; i++) { for (int j = 0; j < latent; j++) dEnc[i] += mu[j, i] * dM[j] + logvar[j, i] * dL[j]; dEnc[i] *= 1 - enc.Hidden[i] * enc.Hidden[i]; }
    // Weights, but not biases, add a decay term of 0.0001 times the weight to their gradient.
    for (int i = 0; i < dimension; i++) { ob[i] = Grad(ob[i], dO[i]); for (int j = 0; j < hidden; j++) this.output[i, j] = Grad(this.output[i, j], dO[i] * h[j] + .0001 * this.output[i, j]); }
    for (int i = 0; i < hidden; i++) { db[i] = Grad(db[i], dH[i]); eb[i] = Grad(eb[i], dEnc[i]); for (int j = 0; j < latent; j++) decoder[i, j] = Grad(decoder[i, j], dH[i] * z[j] + .0001 * decoder[i, j]); for (int j = 0; j < dimension; j++) encoder[i, j] = Grad(encoder[i, j], dEnc[i] * x[j] + .0001 * encoder[i, j]); }
    for (int i = 0; i < latent; i++) { mb[i] = Grad(mb[i], dM[i]); vb[i] = Grad(vb[i], dL[i]); for (int j = 0; j < hidden; j++) { mu[i, j] = Grad(mu[i, j], dM[i] * enc.Hidden[j] + .0001 * mu[i, j]); logvar[i, j] = Grad(logvar[i, j], dL[i] * enc.Hidden[j] + .0001 * logvar[i, j]); } }
    // Only the output biases are tested; the InputException thrown here leaves the constructor.
    if (ob.Any(v => !double.IsFinite(v))) throw new InputException("Neural generator training became nonfinite; reduce the learning rate.");
  }
  private double[] Latent(StableRandom random) => Enumerable.Range(0, latent).Select(_ => random.Normal()).ToArray();
  /// <summary>One generated month in the history's units: the decoded latent draw, scaled about the decoder's mean, plus a resampled residual row, both taken back to the training mean and spread.</summary>
  public double[] Draw(StableRandom random)
  {
    // Each call takes the latent normals first and then one Next for the residual row.
    var output = Decode(Latent(random));
    // With no residual rows, which happens when no column is active, the noise is zero.
    var noise = noiseRows.Length == 0 ? new double[dimension] : noiseRows[random.Next(noiseRows.Length)];
    for (int k = 0; k < dimension; k++) output[k] = mean[k] + sd[k] * (decoderScale * (output[k] - decoderMean[k]) + noise[k]);
    return output;
  }
  /// <summary>
  /// The variance product is floored at 1e-300, so a flat column does not cause a division by zero.
  /// </summary>
  internal static double Correlation(Func<int, int, double> covariance, int a, int b) => covariance(a, b) / Math.Sqrt(Math.Max(covariance(a, a) * covariance(b, b), 1e-300));
  internal static double EmpiricalKurtosis(IEnumerable<double> values)
  {
    // Population moments; Average throws on an empty input, and the callers here pass CheckDraws
    // values or at least one training row.
    var data = values.ToArray(); double mean = data.Average(); double variance = data.Average(y => (y - mean) * (y - mean));
    return variance > 0 ? data.Average(y => Math.Pow(y - mean, 4)) / (variance * variance) : 3.0;   // a flat column's kurtosis is Gaussian's own, 3
  }
}
