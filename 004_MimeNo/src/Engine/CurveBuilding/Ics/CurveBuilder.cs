/*
 * Declares immutable data records with no logic: an investment type, per-asset eligibility flags
 * with a group and reason, and the results of matching and modulation steps. Record equality
 * compares members by value, except the List members, which compare by reference.
 */
using System.Collections.Generic;

namespace MimeNo.Engine.CurveBuilding.Ics
{
    public sealed record InvestmentType(string Code, string Description, bool Table2Eligible);

    public sealed record AssetEligibility(
        string AssetId,
        bool TableEligible,
        bool SpreadEligible,
        bool MatchingEligible,
        bool CoverageEligible,
        bool ModulationEligible,
        bool IrEligible,
        bool NdsrEligible,
        string Group,
        string Reason);

    /// <summary>
    /// Failure is nullable, so having no failure value stays distinct from zero. Periods and Hedges
    /// are mutable lists held by reference, so later changes to those lists show through this
    /// record.
    /// </summary>
    public sealed record MatchingResult(
        int M,
        double Tom,
        int? Failure,
        double Denominator,
        string DenominatorPolicy,
        int Lifetime,
        List<ModelRow> Periods,
        List<ModelRow> Hedges);

    public sealed record ModulationResult(
        double AssetPvbpu,
        double LiabilityPvbpu,
        double GeneralWeight,
        double MiddleWeight,
        double Tom,
        double DenominatorGeneral,
        double DenominatorMiddle,
        double RawGeneral,
        double RawMiddle,
        double OmegaGeneral,
        double OmegaMiddle);
}
