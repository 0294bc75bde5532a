using Microsoft.Win32;
using MimeNo.Localization;

/// <summary>
/// Localizes native dialog titles and filters via Win32 native dialogs and avoids false-positive conversions.
/// </summary>
namespace MimeNo.Services;

public static class DialogText
{
    /// <param name="dialog">Dialog receiving translated title and optional native filters.</param>
    /// <typeparam name="T">Generic dialog type being localized and returned.</typeparam>
    /// <returns>Same dialog instance after localization.</returns>
    /// <summary>Localizes a native dialog title and optional native filter.</summary>
    public static T Localized<T>(this T dialog) where T : CommonItemDialog
    {
        // English titles and filters are left as written.
        if (Localizer.IsEnglish) return dialog;
        if (!string.IsNullOrEmpty(dialog.Title))
            dialog.Title = Localizer.Translate(dialog.Title);
        if (dialog is FileDialog file && !string.IsNullOrEmpty(file.Filter))
            file.Filter = Filter(file.Filter);
        return dialog;
    }

    /// <param name="filter">Win32 filter string, normally Label|Pattern|More|More.</param>
    /// <returns>Localized filter when labels can be mapped safely; otherwise original string.</returns>
    /// <summary>Localizes a Win32 dialog filter while requiring matching patterns.</summary>
    public static string Filter(string filter)
    {
        var parts = filter.Split('|');
        // An odd part count means a label lacks its pattern, so the filter is returned unchanged
        // rather than misaligned.
        if (parts.Length % 2 != 0) return filter;
        var whole = Localizer.Translate(filter).Split('|');
        // The whole-string translation is used only when every pattern part survives unchanged, so
        // translated wildcards are never accepted.
        if (whole.Length == parts.Length &&
            Enumerable.Range(0, parts.Length).All(i => i % 2 == 0 || whole[i] == parts[i]))
            return string.Join('|', whole);
        for (var i = 0; i < parts.Length; i += 2)
        {
            // Each label is first translated with its pattern for context; if the pattern changes,
            // the label alone is translated instead.
            var pair = Localizer.Translate(parts[i] + "|" + parts[i + 1]).Split('|');
            parts[i] = pair.Length == 2 && pair[1] == parts[i + 1] ? pair[0] : Localizer.Translate(parts[i]);
        }
        return string.Join('|', parts);
    }
}
