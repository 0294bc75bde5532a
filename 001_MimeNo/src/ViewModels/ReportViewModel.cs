using MimeNo.Infrastructure;
using MimeNo.Models;
using MimeNo.Bratedor;

namespace MimeNo.ViewModels;

/// <summary>One drop-down entry: a display <paramref name="Label"/> and the value it commits to.</summary>
public sealed record ScenarioChoice(string Value, string Label);

/// <summary>One selectable BRATEDOR option: its id and the label it is shown with.</summary>
public sealed record BratedorOption(string Id, string Label)
{
    /// <summary>
    /// The label is returned so that a drop-down bound without a display path still shows readable
    /// text.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// The basis a study's weight table is shown against: one optimisation stage, or, at
/// <see cref="Mean"/>, several seeds averaged asset by asset into one.
/// </summary>
public sealed record BratedorBasis(string Label, int? Stage = null, bool Mean = false)
{
    /// <summary>
    /// When Mean is true, Stage is ignored for the averaged basis; only the label shows it in
    /// lists.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>
/// One instrument's line in a study's weights view: its portfolio weight, its reference weight and the gap
/// between the two, its bounds and group, and its funded share.
/// </summary>
public sealed record BratedorAssetWeightRow(
    string AssetClass,
    double TargetNav,
    double Reference,
    double ActiveWeight,
    double LowerBound,
    double UpperBound,
    string Group,
    double FundedShare,
    string Bounds,
    string AssetId);

/// <summary>
/// One display group of the weights view: the portfolio weight carried by its instruments, its reference
/// weight, and the gap the study took against the reference.
/// </summary>
public sealed record BratedorGroupWeightRow(
    string Group,
    double TargetNav,
    double Reference,
    double ActiveWeight,
    double FundedShare,
    int Assets);
