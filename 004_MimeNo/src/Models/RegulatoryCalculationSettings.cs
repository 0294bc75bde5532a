namespace MimeNo.Models;

/// <summary>
/// Which rule sets the current solvency calculation should run, with Solvency II always on
/// and the others opt-in.
/// </summary>
public sealed class RegulatoryCalculationSettings
{
    /// <summary>The Solvency II stack is the engine's backbone and is always calculated.</summary>
    public bool SolvencyII { get; set; } = true;

    /// <summary>
    /// Every regime other than Solvency II stays off until it is set.
    /// </summary>
    public bool InsuranceCapitalStandard { get; set; }

    public bool BermudaSolvencyCapitalRequirement { get; set; }

    public bool NaicRiskBasedCapital { get; set; }

    public bool CanadaLicat { get; set; }

    public bool CanadaMct { get; set; }

    public bool ChinaCross { get; set; }

    public bool AustraliaLagic { get; set; }

    public bool JapanEsr { get; set; }

    public bool KoreaKics { get; set; }

    public bool TaiwanIcs { get; set; }

    public bool HongKongRbc { get; set; }

    public bool SingaporeRbc { get; set; }

    public bool SwissSst { get; set; }

    public bool SouthAfricaSam { get; set; }

    public bool SandPCapital { get; set; }

    /// <summary>
    /// Every member is a bool, so the shallow copy is fully independent of the original.
    /// </summary>
    public RegulatoryCalculationSettings Copy() => (RegulatoryCalculationSettings)MemberwiseClone();
}
