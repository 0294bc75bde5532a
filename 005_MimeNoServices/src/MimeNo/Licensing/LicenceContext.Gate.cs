using System.Runtime.CompilerServices;
using MimeNo.Engine;
using MimeNo.Models;

namespace MimeNo.Licensing;

/// <summary>The licence's limits, enforced by the core's <see cref="CalculationGate"/>.</summary>
public static partial class LicenceContext
{
    /// <summary>The Learning licence's limits hold from the moment the services load, before any licence is set.</summary>
    [ModuleInitializer]
    internal static void InstallLearning() => InstallLimits(Current);

    /// <summary>Refuses a calculation of more positions than the licence allows; no cap, no refusal.</summary>
    static partial void InstallLimits(Licence licence)
    {
        CalculationGate.Check = licence.MaxPositions is not { } limit ? null : run =>
        {
            int positions = Positions(run);
            return positions <= limit
                ? string.Empty
                : $"The {licence.PlanName} licence calculates at most {limit} positions; this run has {positions}.";
        };
    }

    /// <summary>The positions of the run table: assets, liabilities, derivatives and securities financing transactions.</summary>
    private static int Positions(RunModel run) =>
        run.Assets.Count + run.Liabilities.Count + run.Derivatives.Count + run.SecuritiesFinancingTransactions.Count;
}
