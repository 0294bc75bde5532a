/*
 * Checks the scenario engine on the example study and the joint generator on a synthetic history.
 * Each engine generator must fill arrays sized by paths, horizon and assets. Every path must start
 * at the input's initial state with CPI 1, and each generator must report a diagnostic under its
 * own name. The copulas and the regime bootstrap must keep every column within its historic range.
 * The regime bootstrap must also return whole historic rows.
 */
using Xunit;
using MimeNo.Bratedor;

namespace MimeNo.Tests.Bratedor;

public sealed class ScenarioTests
{
    [Theory]
    [InlineData("block_bootstrap")]
    [InlineData("regime_bootstrap")]
    [InlineData("gaussian_copula")]
    [InlineData("student_copula")]
    [InlineData("neural_vae")]
    public void EachGeneratorDrawsPathsOfTheStudysShape(string generator)
    {
        // vae_epochs is cut to 5 so the neural_vae case trains quickly; the same setting is passed
        // for every generator.
        var input = BratedorExample.Input(BratedorExample.With(("scenario_generator", generator), ("vae_epochs", "5")));
        var engine = new ScenarioEngine(input);
        int paths = 6, h = input.Settings.Horizon, n = input.Assets.Length;

        var set = engine.Sample(paths, 7, true);

        Assert.Equal(input.Models.Select(m => m.Name), set.Names);
        Assert.Contains(engine.GeneratorDiagnostics, d => d.Method == generator);
        foreach (var model in set.Models)
        {
            Assert.Equal((paths, h, n), (model.Paths, model.Horizon, model.Assets));
            Assert.Equal(paths * h * n, model.LogReturns.Length);
            // States hold seven values per month, month 0 included, so 6 paths over horizon h give
            // 6 * (h + 1) * 7 values.
            Assert.Equal(paths * (h + 1) * 7, model.States.Length);
            Assert.All(model.LogReturns, r => Assert.True(double.IsFinite(r)));
            for (int p = 0; p < paths; p++)
            {
                // V and S index the flat arrays by path and month, with S also taking the state
                // index. Month 0 is the start, where CPI is 1.
                Assert.Equal(1, model.Cpi[model.V(p, 0)]);
                Assert.Equal(input.InitialState, Enumerable.Range(0, 7).Select(k => model.States[model.S(p, 0, k)]));
                Assert.True(model.Cpi[model.V(p, h)] > 0);
            }
            Assert.Equal(1, model.Probabilities.Sum(), 12);
        }
    }

    [Fact]
    public void CopulasKeepEachColumnWithinItsHistoryAndRegimesResampleWholeMonths()
    {
        // Seven state innovations, the equity shock (column 7) and a flat residual, as the engine
        // lays out its joint history.
        var random = new StableRandom(5);
        var history = new double[60, 9];
        // Column 1 gets the equity shock added so it moves with column 7, and column 8 is left at
        // zero.
        for (int t = 0; t < 60; t++) { for (int k = 0; k < 8; k++) history[t, k] = random.Normal(); history[t, 1] += history[t, 7]; }
        var rows = Enumerable.Range(0, 60).Select(t => Enumerable.Range(0, 9).Select(k => history[t, k]).ToArray()).ToArray();
        var settings = new Settings();
        foreach (var generator in new[] { "gaussian_copula", "student_copula", "regime_bootstrap" })
        {
            settings.Values["scenario_generator"] = generator;
            var joint = new JointScenarioGenerator(history, settings);
            int regime = 0;
            for (int draw = 0; draw < 300; draw++)
            {
                var row = joint.Draw(random, ref regime);
                // Bounds come from the row form of the same history, and the zero column must come
                // back exactly zero.
                for (int k = 0; k < 9; k++) Assert.InRange(row[k], rows.Min(r => r[k]), rows.Max(r => r[k]));
                Assert.Equal(0, row[8]);
                if (generator == "regime_bootstrap")
                {
                    Assert.Contains(rows, r => r.SequenceEqual(row));
                    // Under the regime bootstrap, regime 0 goes with months whose equity shock is
                    // negative. The drawn row's column 7 sign must therefore match the regime
                    // passed back through ref.
                    Assert.Equal(regime == 0, row[7] < 0);
                }
            }
        }
        // monte_carlo is not a joint generator, so building one with it throws InputException.
        settings.Values["scenario_generator"] = "monte_carlo";
        Assert.Throws<InputException>(() => new JointScenarioGenerator(history, settings));
    }
}
