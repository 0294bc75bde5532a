/*
 * Checks the Learning licence limits through the core calculation gate. The first test loads the
 * project's assemblies into a separate load context and builds a run one position over the limit.
 * It then calls CalculationSession by reflection and dynamic dispatch, so the refusal happens in
 * code that has not run before. The second test sets the Learning licence directly and checks the
 * stamp on both the result set and the exported workbook.
 */
using System.Reflection;
using System.Runtime.Loader;
using ClosedXML.Excel;
using MimeNo.Automation;
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Optimiser;
using MimeNo.Tests.Core;
using Xunit;

namespace MimeNo.Tests.Licensing;

/// <summary>The Learning licence's limits, through the core's calculation gate.</summary>
public class LicenceGateTests
{
    [Fact]
    public void UnderLearningARunOverOneHundredPositionsIsRefusedThroughTheAutomationLibraryInAFreshProcess()
    {
        // The libraries are loaded anew, so nothing of the services has run before the session calculates.
        var fresh = new FreshContext();
        // Types from this context are distinct from the compile-time types, so the run is created
        // by name and handled as dynamic.
        Assembly core = fresh.LoadFromAssemblyName(typeof(RunModel).Assembly.GetName());
        dynamic run = core.CreateInstance(typeof(RunModel).FullName!)!;
        // The loop runs from 0 through LearningMaxPositions inclusive, so it adds one asset more
        // than the limit. With a limit of 100 it adds 101 assets.
        for (int i = 0; i <= Licence.LearningMaxPositions; i++)
        {
            dynamic asset = core.CreateInstance(typeof(AssetInput).FullName!)!;
            asset.Id = $"A{i}";
            asset.MarketValue = 100;
            run.Assets.Add(asset);
        }
        // FromRun is found and invoked by reflection on the freshly loaded CalculationSession
        // type, because a direct call would bind to the default context's types.
        dynamic session = fresh.LoadFromAssemblyName(typeof(CalculationSession).Assembly.GetName())
            .GetType(typeof(CalculationSession).FullName!)!.GetMethod(nameof(CalculationSession.FromRun))!.Invoke(null, [run])!;

        var refused = Assert.ThrowsAny<InvalidOperationException>(() => { session.Calculate(); });

        // The refusal message must state the limit.
        Assert.Contains($"at most {Licence.LearningMaxPositions} positions", refused.Message);
    }

    [Fact]
    public void UnderLearningARunWithinTheLimitCalculatesWithTheStampOnItsResultsAndWorkbook()
    {
        LicenceContext.Set(Licence.Learning);
        var run = SmallRun.Build(_ => { });
        var session = CalculationSession.FromRun(run);

        session.Calculate();

        Assert.Equal(Licence.LearningStamp, session.ResultSet().Licence.Stamp);
        // A GUID file name in the temporary folder avoids clashes, and the finally block deletes
        // the file.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            session.ExportResultsWorkbook(path);
            using var book = new XLWorkbook(path);
            Assert.Equal(Licence.LearningStamp, book.CustomProperty(OutputStamp.PropertyName).GetValue<string>());
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>Loads the project's own assemblies anew, as a fresh process would.</summary>
    private sealed class FreshContext() : AssemblyLoadContext(nameof(FreshContext))
    {
        /// <summary>
        /// Only MimeNo.* assemblies are loaded from the test's base directory. Returning null
        /// leaves every other assembly to the default context, so framework types stay shared.
        /// </summary>
        protected override Assembly? Load(AssemblyName name) =>
            name.Name!.StartsWith("MimeNo.", StringComparison.Ordinal) ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;
    }
}
