using System.Reflection;
using MimeNo.Models;
using MimeNo.Services;

namespace MimeNo.Services;

/// <summary>The files that actually executed, by assembly release.</summary>
public static class RuntimeBuildIdentity
{
    public static string ReleaseOf(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Text after '+' is dropped, so "1.4.0+abc123" reports as "1.4.0" and builds that differ
        // only in metadata compare equal.
        if (!string.IsNullOrWhiteSpace(info)) return info.Split('+')[0];
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }
    public static string ImporterRelease => ReleaseOf(typeof(ExcelWorkbookService).Assembly);
    public static string CoreRelease => ReleaseOf(typeof(RunModel).Assembly);

    /// <summary>The running Core must expose the optional CurveSetId on ICS liability assignments.</summary>
    public static bool SupportsLiabilityAssignments =>
        typeof(IcsLiabilityAssignmentInput).GetProperty("CurveSetId")?.PropertyType == typeof(string);

    /// <summary>The desktop executable itself, when that is what is running.</summary>
    private static Assembly? DesktopAssembly =>
        Assembly.GetEntryAssembly()?.GetName().Name == "SCRCalculator" ? Assembly.GetEntryAssembly() : null;

    public static string ComponentSummary
    {
        get
        {
            // The missing contract is shown in capitals so it stands out among the release
            // numbers.
            var parts = $"Importer {ImporterRelease} | Core {CoreRelease} | " +
                        $"Liability assignment contract: {(SupportsLiabilityAssignments ? "supported" : "MISSING")}";
            var app = DesktopAssembly;
            return app is null ? parts : $"{parts} | App {ReleaseOf(app)}";
        }
    }

    /// <summary>All components must carry the same release; a mismatch is an artefact
    /// assembled from different builds.</summary>
    public static bool ComponentsMatch
    {
        get
        {
            var app = DesktopAssembly;
            // Releases compare ordinally, so "1.4" and "1.4.0" count as a mismatch; without the
            // desktop executable only Importer and Core are checked.
            return SupportsLiabilityAssignments
                && string.Equals(ImporterRelease, CoreRelease, StringComparison.Ordinal)
                && (app is null || string.Equals(ReleaseOf(app), ImporterRelease, StringComparison.Ordinal));
        }
    }

    /// <summary>The always-visible identity: which build is actually running.</summary>
    public static string WindowTitle(Assembly app) => $"SCR Calculator — {ReleaseOf(app)}";
}
