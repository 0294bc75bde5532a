namespace MimeNo.Licensing;

/// <summary>The names licence plans are shown under.</summary>
public static class LicencePlans
{
    /// <summary>
    /// What a plan is called, for Settings and the splash window: "learning" is shown as
    /// "Learning", "team-plus" as "Team plus". A licence that names no plan is a Learning one, as
    /// the verifier reads it.
    /// </summary>
    public static string DisplayName(string? plan)
    {
        var words = string.IsNullOrWhiteSpace(plan) ? "learning" : plan.Trim().Replace('-', ' ').Replace('_', ' ');
        return char.ToUpperInvariant(words[0]) + words[1..];
    }
}
