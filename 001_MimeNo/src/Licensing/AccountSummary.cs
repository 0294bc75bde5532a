using System.Globalization;

namespace MimeNo.Licensing;

/// <summary>What the Account window shows of a licence: the plan, whom it was granted to, how long it lasts, its stamp and what it includes.</summary>
public sealed record AccountSummary(
    string Plan,
    string? Organisation,
    string? LicenceEnd,
    string? ValidUntil,
    string? Stamp,
    string? Notice,
    IReadOnlyList<string> Includes)
{
    public static AccountSummary Of(LicenceResolution resolution)
    {
        ArgumentNullException.ThrowIfNull(resolution);
        var licence = resolution.Licence;
        return new(
            licence.PlanName,
            licence.Organisation,
            licence.LicenceEnd?.ToString("D", CultureInfo.CurrentCulture),
            licence.ExpiresUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture),
            licence.StampText,
            resolution.Notice,
            [
                licence.MaxPositions is { } limit ? $"Up to {limit:N0} positions" : "Any number of positions",
                .. Enum.GetValues<LicenceFeature>().Where(licence.Allows).Select(FeatureName),
            ]);
    }

    /// <summary>What a licence feature is called where the person reads it.</summary>
    public static string FeatureName(LicenceFeature feature) => feature switch
    {
        LicenceFeature.Automation => "Automation (the scripting library)",
        LicenceFeature.Tpt => "TPT import",
        LicenceFeature.Batch => "Batch import",
        _ => feature.ToString(),
    };
}
