using System.Text.Json.Serialization;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi;

/// <summary>
/// The string converter stores member names, so renaming a member breaks saved JSON while
/// reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ConvergenceRegime
{
    PhaseIn,

    SteadyState
}

/// <summary>
/// Serialised by name, so the member names are part of the stored format.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CurveParameterMode
{
    /// <summary>Calculate missing parameters from the local market data.</summary>
    Derived,

    /// <summary>Use the parameter value supplied in the curve file.</summary>
    Override
}

/// <summary>
/// Serialised by name; Observed is the default value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FiMarketValueMode
{
    Observed,

    DerivedProxy
}

/// <summary>
/// Serialised by name; Direct is the default value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CssrMode
{
    Direct,

    Calculated
}

/// <summary>
/// Serialised by name; Published is the default value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RcsMode
{
    Published,

    ModelBond
}

/// <summary>
/// Serialised by name; IntegerBasisPoints is the default, so values round unless Unrounded is
/// chosen.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum VaRoundingMode
{
    IntegerBasisPoints,

    Unrounded
}
