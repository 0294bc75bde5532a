using MimeNo.Engine.Naic;
using MimeNo.Models;

namespace MimeNo.Engine;

/// <summary>Reusable ProjectedAssets state under the fixed run evidence, curves, and formulas.</summary>
public sealed class ProjectionOpeningState
{
    internal ProjectionOpeningState()
    {
    }

    internal ProjectionScenarioEngine.ProjectedLiabilityBasis LiabilityBasis { get; init; } = ProjectionScenarioEngine.ProjectedLiabilityBasis.Empty;
    internal List<ProjectionScenarioEngine.ProjectedAssetPosition> TemplatePositions { get; init; } = [];
    internal List<ProjectionScenarioEngine.ProjectedDerivativePosition>? DerivativePositions { get; set; }
    internal List<ProjectionScenarioEngine.ProjectedSftPosition>? SftPositions { get; set; }
    internal ProjectionScenarioEngine.ProjectedRunTemplate? RegulatoryTemplate { get; set; }
    internal List<ProjectionScenarioEngine.ProjectedLiabilityCashflow> LiabilityCashflows { get; init; } = [];
    /// <summary>
    /// Each regime keeps an attempted flag beside its result and error text, so a failed opening is
    /// recorded once rather than retried; a null result with the flag set means the attempt failed.
    /// </summary>
    internal bool NaicOpeningAttempted { get; set; }
    internal NaicLineItemProjection? NaicOpening { get; set; }
    internal string NaicOpeningError { get; set; } = string.Empty;
    internal bool BermudaOpeningAttempted { get; set; }
    internal BermudaBscrCalculationPackage? BermudaOpening { get; set; }
    internal string BermudaOpeningError { get; set; } = string.Empty;
    internal bool LicatOpeningAttempted { get; set; }
    internal LicatCalculationPackage? LicatOpening { get; set; }
    internal string LicatOpeningError { get; set; } = string.Empty;
    internal bool MctOpeningAttempted { get; set; }
    internal MctCalculationPackage? MctOpening { get; set; }
    internal string MctOpeningError { get; set; } = string.Empty;
    internal bool CrossOpeningAttempted { get; set; }
    internal CrossCalculationPackage? CrossOpening { get; set; }
    internal string CrossOpeningError { get; set; } = string.Empty;
    internal bool LagicOpeningAttempted { get; set; }
    internal LagicCalculationPackage? LagicOpening { get; set; }
    internal string LagicOpeningError { get; set; } = string.Empty;
    internal bool HkRbcOpeningAttempted { get; set; }
    internal HkRbcCalculationPackage? HkRbcOpening { get; set; }
    internal string HkRbcOpeningError { get; set; } = string.Empty;
    internal bool SgRbcOpeningAttempted { get; set; }
    internal SgRbcCalculationPackage? SgRbcOpening { get; set; }
    internal string SgRbcOpeningError { get; set; } = string.Empty;
    internal bool SamOpeningAttempted { get; set; }
    internal SamCalculationPackage? SamOpening { get; set; }
    internal string SamOpeningError { get; set; } = string.Empty;
    internal bool SandPOpeningAttempted { get; set; }
    internal SandPCalculationPackage? SandPOpening { get; set; }
    internal string SandPOpeningError { get; set; } = string.Empty;
    internal bool SstOpeningAttempted { get; set; }
    internal SstCalculationPackage? SstOpening { get; set; }
    internal string SstOpeningError { get; set; } = string.Empty;
    internal RunModel SourceRun { get; init; } = null!;
    internal RunModel BaseRun { get; init; } = null!;
    internal CalculationPackage BasePackage { get; init; } = null!;
    internal CalculationPackage SolvencyIiBasePackage { get; init; } = null!;
    /// <summary>
    /// The time of day on the base run's valuation date is dropped.
    /// </summary>
    public DateTime ValuationDate => BaseRun.ValuationDate.Date;
    public int PositionCount => TemplatePositions.Count;
}

public sealed partial class ProjectionScenarioEngine
{
    /// <summary>The run's projection scenario with this id (case and surrounding spaces ignored).</summary>
    private static ProjectionScenarioInput FindScenario(RunModel run, string scenarioId)
        => run.ProjectionScenarios.FirstOrDefault(x => x.ScenarioId.Equals((scenarioId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
           ?? throw new ArgumentException($"Projection scenario '{scenarioId}' is not in the run.", nameof(scenarioId));

    /// <summary>
    /// The opening state a scenario starts from: the base valuation of the run (its active scenario
    /// set aside) with every switched-on regime, the other regimes' basis of that valuation, the
    /// template asset positions with their contractual cash flows, the liability cash flows and
    /// their Solvency II basis. Derivative and financing positions are built here when the
    /// scenario includes them, otherwise on first use.
    /// </summary>
    private ProjectionOpeningState PrepareOpeningCore(RunModel run, ProjectionScenarioInput scenario, bool includeDerivatives, bool includeSft,
        Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var totalSteps = Math.Max(1, (int)Math.Ceiling(scenario.ProjectionYears * 12d / Math.Max(1, scenario.TimeStepMonths)));
        ReportProgress(progress, scenario, 0, 0, totalSteps, "Valuing the opening balance sheet", 0, 0, "");
        var baseRun = _valuationEngine.PrepareBaseValuationRun(run);
        var package = _valuationEngine.Calculate(baseRun, (completed, total) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (ShouldReportWorkProgress(completed, total))
                ReportProgress(progress, scenario, 0, 0, totalSteps, "Valuing the opening balance sheet", completed, total, "assets");
        });
        var solvencyIi = SolvencyCalculationEngine.IsSolvencyIiEnabled(baseRun);
        // The projection values its liabilities on the risk-free curve, so its opening package is
        // the other regimes' basis; that basis carries the ICS and NAIC results the projection
        // reads from it.
        var basePackage = SolvencyCalculationEngine.OtherRegimesBasis(baseRun, package).Shared;
        if (!ReferenceEquals(basePackage, package))
        {
            basePackage = basePackage.ShallowCopy();
            basePackage.InsuranceCapitalStandard = package.InsuranceCapitalStandard;
            basePackage.NaicRiskBasedCapital = package.NaicRiskBasedCapital;
        }
        ReportProgress(progress, scenario, 0, 0, totalSteps, "Building projection positions", 0, 0, "");
        var opening = new ProjectionOpeningState
        {
            SourceRun = run,
            BaseRun = baseRun,
            BasePackage = basePackage,
            SolvencyIiBasePackage = solvencyIi ? package : null!,
            TemplatePositions = BuildAssetPositions(baseRun, basePackage, scenario, totalSteps, progress!, cancellationToken),
            LiabilityCashflows = BuildLiabilityCashflows(baseRun, scenario, totalSteps, progress, cancellationToken),
            LiabilityBasis = BuildProjectedLiabilityBasis(baseRun, solvencyIi ? baseRun : null!, solvencyIi ? package : null!, cancellationToken),
        };
        if (includeDerivatives) EnsureDerivativePositions(opening, scenario, totalSteps, progress, cancellationToken);
        if (includeSft) EnsureSftPositions(opening, scenario, totalSteps, progress, cancellationToken);
        return opening;
    }

    /// <summary>The opening derivative positions, built once and shared by the scenarios (they are only read).</summary>
    private List<ProjectedDerivativePosition> EnsureDerivativePositions(ProjectionOpeningState opening, ProjectionScenarioInput scenario, int totalSteps,
        Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken)
        => opening.DerivativePositions ??= BuildDerivativePositions(opening.BaseRun, scenario, totalSteps, progress, cancellationToken);

    /// <summary>The opening securities financing positions, built once and shared by the scenarios.</summary>
    private List<ProjectedSftPosition> EnsureSftPositions(ProjectionOpeningState opening, ProjectionScenarioInput scenario, int totalSteps,
        Action<ProjectionScenarioProgress>? progress, CancellationToken cancellationToken)
        => opening.SftPositions ??= BuildSftPositions(opening.BaseRun, scenario, totalSteps, progress, cancellationToken);

    /// <summary>The template the projected regulatory runs are copied from, made once from the base run.</summary>
    private static ProjectedRunTemplate EnsureRegulatoryTemplate(ProjectionOpeningState opening)
        => opening.RegulatoryTemplate ??= new ProjectedRunTemplate(opening.BaseRun);

    /// <summary>
    /// The statutory value of a liability: its remaining cash flows discounted on the opening
    /// curve, so it runs off with the cash flows and does not move with market rates.
    /// </summary>
    private static double StatutoryLiabilityPv(ProjectionCurveSurface surface, IEnumerable<ProjectedLiabilityCashflow> cashflows, DateTime asOf)
        => LiabilityPv(surface, cashflows, asOf, curveProjectionYear: 0);

    /// <summary>
    /// Notes the Solvency II inputs supplied as amounts that the projection holds at their opening
    /// values at later dates: the operational-risk volumes and the loss-absorbing capacity inputs.
    /// </summary>
    private static void AddFrozenComponentNotes(ProjectionScenarioPackage package, RunModel run, RegulatoryOverlays overlays)
    {
        if (!overlays.SolvencyIi) return;
        var volumes = OperationalRiskScalars.Where(name => SolvencyIiCapitalRules.OptionalScalar(run, name) is not null).ToList();
        if (volumes.Count > 0)
            package.Notes.Add("The supplied operational-risk volumes (" + string.Join(", ", volumes) + ") are held at their opening amounts at later dates.");
        var absorbing = LossAbsorbingScalars.Where(name => SolvencyIiCapitalRules.OptionalScalar(run, name) is not null).ToList();
        if (absorbing.Count > 0)
            package.Notes.Add("The supplied loss-absorbing capacity inputs (" + string.Join(", ", absorbing) + ") are held at their opening amounts at later dates.");
    }

    /// <summary>Builds the interest-rate stress response of every explicit-cashflow liability from its Base, InterestUp and InterestDown cashflows. Liabilities whose stressed flows have no base flow at the same time are added to <paramref name="unmatched"/>.</summary>
    private static IEnumerable<(string Id, LiabilityStressResponse Response)> ExplicitLiabilityStressResponses(RunModel run, List<string> unmatched)
    {
        // Liability ids are compared case-insensitively throughout, so cashflow owners differing
        // only in case join the same liability.
        var explicitIds = run.Liabilities
            .Where(x => CashflowSpecificationTypes.IsExplicit(x.ValuationCashflowSource) && !string.IsNullOrWhiteSpace(x.Id))
            .Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // With no explicit liabilities the cashflows are not scanned and nothing is added to the
        // unmatched list.
        if (explicitIds.Count == 0)
        {
            yield break;
        }

        var pointsByOwner = new Dictionary<string, SortedDictionary<long, (double Base, double Up, double Down, int Mask)>>(StringComparer.OrdinalIgnoreCase);
        var stressMasks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var cashflow in run.Cashflows)
        {
            if (!cashflow.OwnerType.Equals("Liability", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(cashflow.OwnerId)
                || !explicitIds.Contains(cashflow.OwnerId))
            {
                continue;
            }

            // Scenario names are compared case-insensitively; any other scenario is ignored.
            int scenarioBit = cashflow.Scenario.Equals("Base", StringComparison.OrdinalIgnoreCase) ? 1
                : cashflow.Scenario.Equals("InterestUp", StringComparison.OrdinalIgnoreCase) ? 2
                : cashflow.Scenario.Equals("InterestDown", StringComparison.OrdinalIgnoreCase) ? 4
                : 0;
            if (scenarioBit == 0)
            {
                continue;
            }

            double time = SolvencyCalculationEngine.ResolveTimeYears(run.ValuationDate, cashflow);
            // Flows at or before the valuation date, and NaN times, are dropped before matching.
            if (!(time > 0d))
            {
                continue;
            }

            if (!pointsByOwner.TryGetValue(cashflow.OwnerId, out var points))
            {
                points = new SortedDictionary<long, (double Base, double Up, double Down, int Mask)>();
                pointsByOwner[cashflow.OwnerId] = points;
            }

            // Times are keyed on a 1e-8 year grid so flows at the same date from different
            // scenarios land on one point; 0.5 years becomes key 50000000.
            long key = (long)Math.Round(time * 1e8);
            points.TryGetValue(key, out var point);
            // Amounts in the same scenario at the same time are summed, and the mask records which
            // scenarios have been seen there: 1 base, 2 up, 4 down.
            points[key] = scenarioBit switch
            {
                1 => (point.Base + cashflow.Amount, point.Up, point.Down, point.Mask | 1),
                2 => (point.Base, point.Up + cashflow.Amount, point.Down, point.Mask | 2),
                _ => (point.Base, point.Up, point.Down + cashflow.Amount, point.Mask | 4)
            };
            // Only owners with at least one stressed flow are recorded, so liabilities with base
            // flows alone produce neither a response nor an unmatched entry.
            if (scenarioBit != 1)
            {
                stressMasks[cashflow.OwnerId] = stressMasks.GetValueOrDefault(cashflow.OwnerId) | scenarioBit;
            }
        }

        foreach (var (id, mask) in stressMasks)
        {
            // Every owner in stressMasks has a points entry, since a point is always stored before
            // its mask is set.
            var points = pointsByOwner[id];
            bool hasUp = (mask & 2) != 0;
            bool hasDown = (mask & 4) != 0;
            // A stressed point with no base flow at the same time makes the whole liability
            // unmatched; the ratios below need a base divisor at every point.
            bool matched = points.Values.All(v => (v.Mask & 1) != 0);
            var times = new List<double>();
            var upRatios = new List<double>();
            var downRatios = new List<double>();
            if (matched)
            {
                foreach (var (key, point) in points)
                {
                    // Points whose base nets to zero carry no ratio; they are skipped only if the
                    // stressed flows there also net to zero, otherwise the liability is unmatched.
                    if (Math.Abs(point.Base) <= 1e-12)
                    {
                        if ((hasUp && Math.Abs(point.Up) > 1e-12) || (hasDown && Math.Abs(point.Down) > 1e-12))
                        {
                            matched = false;
                            break;
                        }

                        continue;
                    }

                    times.Add(key / 1e8);
                    // A missing stress direction gives a ratio of 1, so an owner with only
                    // InterestUp flows still yields a down response equal to base.
                    upRatios.Add(hasUp ? point.Up / point.Base : 1d);
                    downRatios.Add(hasDown ? point.Down / point.Base : 1d);
                }
            }

            if (!matched)
            {
                unmatched.Add(id);
                continue;
            }

            // A null response is skipped without marking the liability unmatched.
            var response = Response(times, upRatios, downRatios);
            if (response is null)
            {
                continue;
            }

            yield return (id, response);
        }
    }
}
