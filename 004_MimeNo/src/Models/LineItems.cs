/*
 * Fixes the display strings for product archetypes, projection modes, reinsurance treaty types and
 * charge-free labels, plus enums for result item kinds and prepayment protection. The strings are
 * const, so any assembly referencing them embeds the text at build time and must be rebuilt when a
 * value changes.
 */
using System.Text.Json.Serialization;

namespace MimeNo.Models;

/// <summary>Shared vocabulary for liability product archetypes so the UI and engine cannot drift.</summary>
public static class LiabilityProductArchetypes
{
    public const string ImmediateAnnuity = "Immediate annuity";
    public const string DeferredAnnuity = "Deferred annuity";
    public const string TermProtection = "Term protection";
    public const string WholeLifeProtection = "Whole-life / protection";
    public const string ParticipatingSavings = "Participating savings";
    public const string UnitLinked = "Unit-linked business";
    public const string HealthDisability = "Health / disability";
    public const string NonLifePremiumProvision = "Non-life premium provision";
    public const string NonLifeClaimsProvision = "Non-life claims provision";
    public const string Other = "Other";
}

public static class LiabilityProjectionModes
{
    public const string Legacy = "Legacy runoff / explicit cashflows";
    public const string Component = "Insurance component projection";
}

/// <summary>The kind of thing a selected result item is, so a click can say so properly.</summary>
public enum LineItemKind
{
    /// <summary>
    /// Asset is the zero value and the default for an unset kind.
    /// </summary>
    Asset,
    Liability,
    Derivative,
    Sft,
    OtherLiability,
    FundDefinition,
    SyntheticFundExposure
}

public static class ReinsuranceTreatyTypes
{
    /// <summary>
    /// None holds the literal word "None", not a null or empty string.
    /// </summary>
    public const string None = "None";
    public const string QuotaShare = "Quota share";
    public const string Surplus = "Surplus";
    public const string ExcessOfLoss = "Excess of loss";
    public const string StopLoss = "Stop loss";
    public const string CatastropheXl = "Catastrophe XL";
    public const string Longevity = "Longevity reinsurance / swap";
    public const string Facultative = "Facultative / other";
}

/// <summary>
/// Lockout is the zero value, so an unset field reads as Lockout rather than Open.
/// </summary>
public enum PrepaymentProtectionKind
{
    Lockout,
    Defeasance,
    YieldMaintenance,
    Points,
    Open
}
