/*
 * Builds a smaller optimisation model by replacing the original variables with affine expressions
 * over fewer reduced variables. Fixed variables become constants, and buys and sells are written
 * in terms of holdings. When planning is off, cash is rebuilt from holdings, and risk variables
 * are substituted when the quadratic option is set. Every original row and every variable bound is
 * then rewritten over the reduced variables and becomes a constant check, a tightened bound or a
 * kept row. The quadratic objective, when requested, is pushed through the same mappings. Project
 * and Expand move points between the original and reduced spaces.
 */
namespace MimeNo.Optimiser;

/// <summary>Exact smooth problem after conservative affine equality substitution.</summary>
/// <remarks>The quadratic branch scales the objective by 10000.</remarks>
public sealed class ContinuousReduction
{
    /// <summary>
    /// The same 10000 scales the reduced objective's costs, Hessian and offset, and it also divides
    /// HALF_SPREAD_BP when the cash expressions are built.
    /// </summary>
    public const double QuadraticObjectiveScale = 10000;
    public LinearModel Model { get; } = new();
    /// <summary>
    /// Reduced index of each asset's holding, or -1 when that holding's bounds were equal and it
    /// became a constant.
    /// </summary>
    public int[] HoldingIndices { get; }
    /// <summary>
    /// Original indices of the reduced variables, in the order they were created; Project reads
    /// them.
    /// </summary>
    private readonly List<int> _originalFreeIndices = [];
    /// <summary>
    /// One expression per original variable, over reduced variables, filled in stages by the
    /// constructor.
    /// </summary>
    private readonly Affine[] _mapping;

    public ContinuousReduction(BuiltModel b, bool reduceQuadratic = false)
    {
        var source = b.Model; var p = b.Input;
        int assets = b.Assets.Count;
        _mapping = new Affine[source.Variables.Count];
        HoldingIndices = new int[assets];
        // Holdings are mapped first, so their reduced variables are created before any others.
        for (int i = 0; i < assets; i++)
        {
            _mapping[b.Holdings[i]] = Add(b.Holdings[i], source);
            HoldingIndices[i] = Enumerable.DefaultIfEmpty(_mapping[b.Holdings[i]].Coefficients.Keys, -1).Single();
        }
        for (int i = 0; i < assets; i++)
        {
            double fixedNominal = b.Assets[i].Bond.N("EXISTING_NOMINAL") / b.Assets[i].UnitNominal;
            var hold = _mapping[b.Holdings[i]];
            // Only one side can trade: buy is checked first and becomes holding minus the existing
            // nominal, or else sell becomes the existing nominal minus holding. The other side, or
            // both when neither has a positive upper bound, is the constant 0.
            if (source.Variables[b.Buys[i]].Upper > 0) { var buy = hold.Copy(); buy.Constant -= fixedNominal; _mapping[b.Buys[i]] = buy; _mapping[b.Sells[i]] = new(); }
            else if (source.Variables[b.Sells[i]].Upper > 0) { var sell = new Affine { Constant = fixedNominal }; sell.Add(hold,-1); _mapping[b.Buys[i]] = new(); _mapping[b.Sells[i]] = sell; }
            else { _mapping[b.Buys[i]] = new(); _mapping[b.Sells[i]] = new(); }
        }
        // Without planning, the first cash amount is funding cash less buy costs marked up by the
        // half-spread, plus sell proceeds marked down by it, all divided by Scale.
        if (!p.PlanningEnabled)
        {
            var prior = new Affine { Constant = p.N("FundingCash") / p.Scale };
            for (int i = 0; i < assets; i++)
            {
                var a = b.Assets[i];
                double spread = a.Bond.N("HALF_SPREAD_BP") / QuadraticObjectiveScale;
                prior.Add(_mapping[b.Buys[i]], -a.MarketPerUnit / p.Scale * (1 + spread));
                prior.Add(_mapping[b.Sells[i]], a.MarketPerUnit / p.Scale * (1 - spread));
            }
            _mapping[b.Cash0] = prior;
            // Each node grows the previous cash, adds coupon and principal on holdings and
            // subtracts its liability, then becomes the next node's prior.
            foreach (var node in b.CashNodes)
            {
                var expression = new Affine { Constant = -node.Liability };
                expression.Add(prior, node.Growth);
                for (int i = 0; i < assets; i++) expression.Add(_mapping[b.Holdings[i]], node.Coupon[i] + node.Principal[i]);
                _mapping[node.Variable] = expression;
                prior = expression;
            }
        }
        if (reduceQuadratic)
            foreach (var row in source.Rows.Where(r => r.Name.StartsWith("RISK_EXPOSURE_", StringComparison.Ordinal)))
            {
                // Single throws unless exactly one RISK_ variable sits in the row. It becomes the
                // row's other terms, already substituted, minus the row's lower bound.
                int riskIndex = row.Coefficients.Keys.Single(j => source.Variables[j].Name.StartsWith("RISK_", StringComparison.Ordinal));
                var values = new Affine { Constant = -row.Lower };
                foreach (var kv in row.Coefficients) if (kv.Key != riskIndex) values.Add(_mapping[kv.Key], kv.Value);
                _mapping[riskIndex] = values;
            }
        // Variables not yet substituted become their own reduced variable, or a constant if fixed.
        for (int i = 0; i < _mapping.Length; i++) _mapping[i] ??= Add(i, source);
        // Each original row is rewritten over reduced variables, and Equation then drops, checks,
        // converts or keeps it.
        foreach (var row in source.Rows)
        {
            var e = new Affine();
            foreach (var kv in row.Coefficients) e.Add(_mapping[kv.Key], kv.Value);
            Equation(row.Name, e, row.Lower, row.Upper, p);
        }
        // Original bounds become conditions on each expression, so substituted variables keep
        // their limits.
        for (int i = 0; i < source.Variables.Count; i++) Equation("BOUND_" + source.Variables[i].Name, _mapping[i], source.Variables[i].Lower, source.Variables[i].Upper, p);
        // For cost c and diagonal q, x = k + a·y adds c·k + ½q·k² to the offset, (c+q·k)·a to y's
        // cost and q·a² to y's diagonal. For example, x = 2+3y with c=1, q=4 gives offset 10, cost
        // 27 and diagonal 36, before scaling by 10000.
        if (reduceQuadratic)
        {
            var quadratic = new Dictionary<(int, int), double>();
            Model.ObjectiveOffset = source.ObjectiveOffset;
            for (int original = 0; original < source.Variables.Count; original++)
            {
                var variable = source.Variables[original]; var expression = _mapping[original];
                Model.ObjectiveOffset += variable.Cost * expression.Constant + .5 * variable.QDiagonal * expression.Constant * expression.Constant;
                foreach (var kv in expression.Coefficients) Model.Variables[kv.Key].Cost += (variable.Cost + variable.QDiagonal * expression.Constant) * kv.Value;
                if (variable.QDiagonal != 0)
                {
                    var terms = expression.Coefficients.Where(kv => Math.Abs(kv.Value) > 1e-16).OrderBy(kv => kv.Key).ToArray();
                    for (int a = 0; a < terms.Length; a++) for (int c = a; c < terms.Length; c++)
                        { var key = (terms[c].Key, terms[a].Key); quadratic[key] = quadratic.GetValueOrDefault(key) + variable.QDiagonal * terms[c].Value * terms[a].Value; }
                }
            }
            foreach (var item in quadratic.Where(kv => Math.Abs(kv.Value) > 1e-16))
            {
                if (item.Key.Item1 == item.Key.Item2) Model.Variables[item.Key.Item1].QDiagonal = item.Value * QuadraticObjectiveScale;
                else Model.OffDiagonalHessian.Add(new(item.Key.Item1,item.Key.Item2,item.Value*QuadraticObjectiveScale));
            }
            foreach (var v in Model.Variables) v.Cost *= QuadraticObjectiveScale;
            Model.ObjectiveOffset *= QuadraticObjectiveScale;
        }
    }

    /// <summary>
    /// Gives the reduced starting point by taking the values of the variables that got reduced
    /// variables, in creation order.
    /// </summary>
    public double[] Project(double[] original) => _originalFreeIndices.Select(i => original[i]).ToArray();
    /// <summary>
    /// Evaluates every mapping, so constants and substituted variables get their values too.
    /// </summary>
    public double[] Expand(ReadOnlySpan<double> reduced)
    {
        var result = new double[_mapping.Length];
        for (int j = 0; j < result.Length; j++) result[j] = _mapping[j].Evaluate(reduced);
        return result;
    }

    /// <summary>
    /// Equal bounds give a constant; otherwise a new reduced variable with the same name and bounds
    /// and zero cost is created and recorded for Project.
    /// </summary>
    private Affine Add(int original, LinearModel source)
    {
        var v = source.Variables[original];
        if (v.Lower == v.Upper) return new() { Constant = v.Lower };
        int reduced = Model.AddVariable(v.Name, v.Lower, v.Upper, 0);
        _originalFreeIndices.Add(original);
        return new() { Coefficients = new() { [reduced] = 1 } };
    }
    /// <summary>
    /// Coefficients within 1e-12 of zero are dropped and the constant moves into the bounds. A row
    /// with no terms must lie within five tolerances. One term tightens bounds: 2y+3 in [5,9] gives
    /// y in [1,3], and a negative coefficient swaps the ends. Overlaps that conflict by less than
    /// one tolerance snap Lower to Upper.
    /// </summary>
    private void Equation(string name, Affine expression, double lower, double upper, PortfolioInput p)
    {
        var kept = expression.Coefficients.Where(kv => Math.Abs(kv.Value) > 1e-12).ToDictionary(kv => kv.Key, kv => kv.Value);
        lower -= expression.Constant; upper -= expression.Constant;
        if (kept.Count == 0)
        {
            if (lower > p.N("FeasibilityTolerance") * 5 || upper < -p.N("FeasibilityTolerance") * 5)
                throw new InvalidDataException("NLP elimination found a contradictory constant row: " + name);
            return;
        }
        if (kept.Count == 1)
        {
            var kv = kept.Single(); double a = lower / kv.Value, c = upper / kv.Value;
            if (kv.Value < 0) (a, c) = (c, a);
            var bounds = Model.Variables[kv.Key];
            bounds.Lower = Math.Max(bounds.Lower, a); bounds.Upper = Math.Min(bounds.Upper, c);
            if (bounds.Lower > bounds.Upper + p.N("FeasibilityTolerance"))
                throw new InvalidDataException("NLP elimination found conflicting variable bounds.");
            if (bounds.Lower > bounds.Upper) bounds.Lower = bounds.Upper;
            return;
        }
        Model.AddRow(name, kept, lower, upper, "SYSTEM");
    }

    /// <summary>
    /// Constant plus weighted reduced variables. Add builds this up in place and keeps zero
    /// coefficients, which Equation filters out.
    /// </summary>
    private sealed class Affine
    {
        public double Constant;
        public Dictionary<int, double> Coefficients { get; set; } = [];
        public Affine Copy() => new() { Constant = Constant, Coefficients = new(Coefficients) };
        public void Add(Affine other, double scale)
        {
            Constant += other.Constant * scale;
            foreach (var kv in other.Coefficients) Coefficients[kv.Key] = Coefficients.GetValueOrDefault(kv.Key) + scale * kv.Value;
        }
        public double Evaluate(ReadOnlySpan<double> x) { double value = Constant; foreach (var kv in Coefficients) value += kv.Value * x[kv.Key]; return value; }
    }
}
