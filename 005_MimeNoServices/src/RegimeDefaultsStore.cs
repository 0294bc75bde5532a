using System.Text.Json;

namespace MimeNo.Services;

/// <summary>
/// Keeps the user's <see cref="RegimeDefaults"/> in the local application data, beside the saved
/// runs, so they apply to every workbook opened on this PC.
/// </summary>
public static class RegimeDefaultsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The settings file.</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SCRCalculator", "RegimeDefaults.json");

    /// <summary>The saved defaults, or the built-in ones when none were saved or the file cannot be read.</summary>
    public static RegimeDefaults Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return RegimeDefaults.BuiltIn();
            var defaults = JsonSerializer.Deserialize<RegimeDefaults>(File.ReadAllText(FilePath), Json);
            if (defaults is null) return RegimeDefaults.BuiltIn();
            defaults.Regimes ??= new Models.RegulatoryCalculationSettings();
            return defaults;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return RegimeDefaults.BuiltIn();
        }
    }

    /// <summary>Saves the defaults; false, with the reason, when the file cannot be written.</summary>
    public static bool Save(RegimeDefaults defaults, out string? error)
    {
        ArgumentNullException.ThrowIfNull(defaults);
        var staging = FilePath + ".writing";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Written beside the file and moved over it, so a failed write never leaves half a file.
            File.WriteAllText(staging, JsonSerializer.Serialize(defaults, Json));
            File.Move(staging, FilePath, overwrite: true);
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(staging); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            error = ex.Message;
            return false;
        }
    }
}
