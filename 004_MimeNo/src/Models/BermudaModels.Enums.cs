/*
 * Status, scope, product, method, region, shock and guarantee choices for Bermuda calculations;
 * unset fields take the first member, such as NotCalculated or Unknown.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

public enum BermudaCalculationStatus { NotCalculated, Partial, Complete }

public enum BermudaInsuranceScope { Unknown, Included, NotApplicable }

/// <summary>
/// Eighteen products numbered 0 to 17 in order, so inserting a member renumbers every later one
/// wherever values are kept as integers.
/// </summary>
public enum BermudaLifeProduct
{
    Mortality,
    AccidentalDeath,
    CriticalIllness,
    ImmediateAnnuity,
    DeferredPayoutAnnuity,
    AnnuityCertain,
    DeferredAccumulation,
    DisabilityActiveLtc,
    DisabilityActiveOther,
    DisabilityClaimsLtc,
    DisabilityClaimsOther,
    GroupLife,
    GroupDisability,
    GroupHealth,
    StopLoss,
    Rider,
    VariableAnnuity,
    LongevitySwap
}

public enum BermudaBscrProxyMethod { Automatic, FirstSubmission, ManualOverride }

public enum BermudaExpenseRegion
{
    EuropeUkSwitzerland,
    UsBermudaCanada,
    Japan,
    OtherDeveloped,
    China,
    OtherEmerging
}

public enum BermudaLapseRegion { EuropeUk, Japan, UsOther }

public enum BermudaShockScenario { LapseUp, LapseDown, MassLapse, Expense }

public enum BermudaVaGuarantee
{
    GmdbReturnOfPremium,
    GmdbRollUp,
    Gmib,
    Gmwb,
    Geeb,
    Gmab
}
