/*
 * Groups curve settings, a base curve build and its scenario curves into one immutable value.
 */
namespace MimeNo.Engine.CurveBuilding
{
    public sealed record AlvirioScenarioRebuild(
        SolvencyIi.AlvirioCurveSettings Settings,
        SolvencyIi.AlvirioCurveBuild Base,
        SolvencyIi.AlvirioScenarioCurves Scenario);
}
