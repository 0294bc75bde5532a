namespace MimeNo.Licensing;

/// <summary>
/// The licence this process runs under: the built-in <see cref="Licence.Learning"/> until a
/// resolved licence is set. Setting one installs its limits (LicenceContext.Gate.cs).
/// </summary>
public static partial class LicenceContext
{
    private static Licence _current = Licence.Learning;

    /// <summary>The licence in force.</summary>
    public static Licence Current => Volatile.Read(ref _current);

    /// <summary>The stamp every result and exported workbook carries, or null when the licence has none.</summary>
    public static string? Stamp => Current.StampText;

    /// <summary>Puts a licence in force, with its limits.</summary>
    public static void Set(Licence licence)
    {
        ArgumentNullException.ThrowIfNull(licence);
        Volatile.Write(ref _current, licence);
        InstallLimits(licence);
    }

    static partial void InstallLimits(Licence licence);
}
