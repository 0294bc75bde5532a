using System.Collections.Generic;
using System.Linq;

namespace MimeNo.Help;

/// <summary>
/// One of the downloadable manuals of the app's user guide: its id, title, file name, introduction and the ids of the
/// guide chapters it carries, in the manual's own order.
/// </summary>
public sealed record GuideManual(
    string Id,
    string Title,
    string FileName,
    string Introduction,
    IReadOnlyList<string> Chapters);

/// <summary>
/// The manuals of the user guide.
/// </summary>
public static class UserGuideManuals
{
    /// <summary>The chapter id of the reference chapter, which both manuals share.</summary>
    public const string ReferenceChapter = "scripting-reference";

    /// <summary>The manual that carries a chapter, or null when no manual does.</summary>
    public static GuideManual ForChapter(string chapterId)
        => All.FirstOrDefault(m => m.Chapters.Contains(chapterId, System.StringComparer.Ordinal));

    /// <summary>The command line manual, the command-line chapter and the shared reference chapter.</summary>
    public static GuideManual CommandLine { get; } = new(
        "command-line",
        "SCR Calculator command line manual",
        "SCR_Calculator_Command_Line_Manual",
        "scrcalc, the SCR Calculator command line, calculates input workbooks and saved runs with the app's own calculation "
        + "code and writes the results as files, for scripts, scheduled runs and pipelines. This manual explains how to install "
        + "it, sign in, and use every command, with worked examples, recipes and a full reference. It is the Command line chapter "
        + "of the app's user guide with the reference chapter shared with the Python manual.",
        new[] { "command-line", ReferenceChapter });

    /// <summary>The Python manual, the python chapter and the shared reference chapter.</summary>
    public static GuideManual Python { get; } = new(
        "python",
        "SCR Calculator Python manual",
        "SCR_Calculator_Python_Manual",
        "The scrcalc package brings SCR Calculator into Python: open input workbooks and saved runs, calculate them with the "
        + "app's own code and work with the results as pandas tables, in scripts and Jupyter notebooks. This manual explains how "
        + "to install the package, sign in, and use every part of it, with worked examples and a full reference. It is the Python "
        + "chapter of the app's user guide with the reference chapter shared with the command line manual.",
        new[] { "python", ReferenceChapter });

    /// <summary>Every manual, in the order they are offered.</summary>
    public static IReadOnlyList<GuideManual> All { get; } = new[] { CommandLine, Python };
}
