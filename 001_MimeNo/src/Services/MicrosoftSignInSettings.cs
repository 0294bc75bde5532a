using System.IO;
using System.Text.Json;

namespace MimeNo.Services;

/// <summary>
/// The Microsoft sign-in settings: the application (client) id under which SCR Calculator is
/// registered with Microsoft Entra ID, and the authority that signs people in. They are read from
/// the "MicrosoftSignIn" section of appsettings.json beside the program.
/// </summary>
public sealed record MicrosoftSignInSettings(string? ClientId, string? Authority)
{
    public const string FileName = "appsettings.json";

    /// <summary>Whether a client id is set: without one the Windows account signs in through <see cref="WindowsAccountSignIn"/>.</summary>
    public bool IsSet => !string.IsNullOrWhiteSpace(ClientId) && !string.IsNullOrWhiteSpace(Authority);

    /// <summary>The settings in appsettings.json beside the program; unset when the file or its section is missing.</summary>
    public static MicrosoftSignInSettings Load() => Load(Path.Combine(AppContext.BaseDirectory, FileName));

    public static MicrosoftSignInSettings Load(string path)
    {
        if (!File.Exists(path)) return new(null, null);
        using var document = JsonDocument.Parse(File.ReadAllText(path),
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        return document.RootElement.TryGetProperty("MicrosoftSignIn", out var section) && section.ValueKind is JsonValueKind.Object
            ? new(Text(section, "ClientId"), Text(section, "Authority"))
            : new(null, null);
    }

    private static string? Text(JsonElement section, string name) =>
        section.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.String
            ? value.GetString()?.Trim()
            : null;
}
