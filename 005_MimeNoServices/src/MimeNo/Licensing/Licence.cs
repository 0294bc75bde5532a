namespace MimeNo.Licensing;

/// <summary>
/// What a backend says this computer is allowed to do.
///
/// Nothing in this file calculates anything. It carries the licence server's
/// answer to the places that ask "should this be on?".
///
/// This is the build's face. The maths does not consult it.
/// </summary>
public sealed record Licence
{
    /// <summary>The stamp every Learning-mode result carries — always, never
    /// removable.</summary>
    public const string LearningStamp = "Learning licence – not for commercial use";

    /// <summary>What Learning mode is allowed, in the one number the maths
    /// carries anyway: one hundred registered positions.</summary>
    public const int LearningMaxPositions = 100;

    /// <summary>What the free Learning build is allowed to do: one hundred
    /// positions, nothing else, and the stamp on every result. So a
    /// Learning result can never be passed off as a commercial one.</summary>
    public static Licence Learning { get; } = new()
    {
        Plan = "learning",
        Features = LicenceFeatures.None,
        MaxPositions = LearningMaxPositions,
        Stamp = LearningStamp,
    };

    /// <summary>
    /// Plan is required, so every licence made through this constructor must name its plan in the
    /// initializer.
    /// </summary>
    public Licence()
    {
        // Features carries no required modifier, so a licence built without it still starts with
        // nothing allowed rather than relying on the enum's zero.
        Features = LicenceFeatures.None;
    }

    /// <summary>Whether this licence carries no proof from a backend: the
    /// build this program ships as.</summary>
    public bool IsBuiltIn => Token is null;

    /// <summary>Whether the recipient is an application the server registered,
    /// not a person and not a device: such a licence's
    /// <c>Subject</c> starts with `server:`.</summary>
    public bool IsServerLicence => Subject?.StartsWith("server:", StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>What the plan is called, for Settings to display.</summary>
    public string PlanName => LicencePlans.DisplayName(Plan);

    /// <summary>Whether this licence carries a feature.</summary>
    public bool Allows(LicenceFeature feature) => Features.Allows(feature);

    /// <summary>The stamp this licence puts on every result, or null when
    /// there is none. Trimmed, so what the user reads is exactly what was granted.</summary>
    public string? StampText =>
        string.IsNullOrWhiteSpace(Stamp) ? null : Stamp.Trim();

    /// <summary>How this licence was granted, for Settings: "Learning licence".</summary>
    public required string Plan { get; init; }
    /// <summary>The organisation it was granted to, when the API says.</summary>
    public string? Organisation { get; init; }
    /// <summary>The organisation's durable identifier, when the
    /// API says. This identifies the organisation; Organisation is only a label.</summary>
    public string OrganisationId { get; init; } = null!;
    /// <summary>What it allows.</summary>
    public LicenceFeatures Features { get; init; }
    /// <summary>The most positions the run table or a load accepts; null is no cap.</summary>
    public int? MaxPositions { get; init; }
    /// <summary>The line every result carries — null for a commercial licence.</summary>
    public string? Stamp { get; init; }
    /// <summary>The last day of a Learning-style licence, as the holder's day; null otherwise.</summary>
    public DateOnly? LicenceEnd { get; init; }
    /// <summary>When the proof was minted.</summary>
    public DateTimeOffset? IssuedUtc { get; init; }
    /// <summary>The earliest this licence is valid.</summary>
    public DateTimeOffset? NotBeforeUtc { get; init; }
    /// <summary>When the proof itself stops being accepted.</summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
    /// <summary>When to ask for a fresh proof. It may still be used until Expires.</summary>
    public DateTimeOffset? RefreshAfterUtc { get; init; }
    /// <summary>What the user should be told.</summary>
    public string? Message { get; init; }
    /// <summary>Whose proof this was.</summary>
    public string? Subject { get; init; }
    /// <summary>Which Entra tenant it is about.</summary>
    public string? TenantId { get; init; }
    /// <summary>The Entra object id, always to be shown with its tenant when a
    /// person reads it out — the same id in two tenants is two different people.</summary>
    public string? ObjectId { get; init; }
    /// <summary>Their email while they are licensed.</summary>
    public string? Email { get; init; }
    /// <summary>Their display name while they are licensed.</summary>
    public string? Name { get; init; }
    /// <summary>The device the proof is bound to, when there is one.</summary>
    public string? Device { get; init; }
    /// <summary>The compact proof, kept so the work it supports
    /// can say what produced its answer. Null for <see cref="Learning"/>, and
    /// for a build no backend vouched for.</summary>
    public string? Token { get; init; }
}
