namespace MimeNo.Licensing;

/// <summary>
/// The corner of the user's profile where this build remembers its own
/// proof of licence — `licence.jwt`, kept as whatever string the backend
/// handed over. Per user per machine: the licence has to live somewhere
/// its user writes to.
/// </summary>
public sealed class LicenceCache
{
    public LicenceCache(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Made absolute once, so later reads and writes do not shift with the process's current
        // directory.
        Path = System.IO.Path.GetFullPath(path);
    }

    /// <summary>
    /// A new cache on every access; each one points at the same file under local application data.
    /// </summary>
    public static LicenceCache Default => new(DefaultPath);

    /// <summary>
    /// The Create option makes the application-data folder if it is missing, so the combined path
    /// has a real parent.
    /// </summary>
    public static string DefaultPath => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "SCRCalculator", "licence.jwt");

    public string Path { get; }

    /// <summary>The cached proof, or null when there is none to be had.</summary>
    public string? Read()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            // Trimmed, so a file holding only whitespace counts as no proof.
            var text = File.ReadAllText(Path).Trim();
            return text.Length == 0 ? null : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable file reads as no cached proof rather than stopping startup.
            return null;
        }
    }

    /// <summary>Writes the proof, best effort: an unwritable profile
    /// simply keeps the licence in memory.</summary>
    public bool Write(string token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(token);
        // The token goes to a sibling file first, so a failed write never leaves a half-written
        // licence.jwt behind.
        var working = Path + ".writing";
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Trimmed on the way in to match what Read returns.
            File.WriteAllText(working, token.Trim());
            // On Unix the file is limited to owner read and write before it is moved into place,
            // so the proof is never visible to others under its real name.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(working, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            // The move replaces any older proof in one step; until then the previous token stays
            // readable.
            File.Move(working, Path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Removes the partial working file; the existing licence.jwt is left untouched.
            TryDelete(working);
            return false;
        }
    }

    /// <summary>Forgets the proof — the server has let the licence go.</summary>
    public void Clear()
    {
        // A file that cannot be deleted is ignored; the caller still treats the licence as cleared
        // in memory.
        try { if (File.Exists(Path)) File.Delete(Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only for cleaning up after a failed write, so its own errors are swallowed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
