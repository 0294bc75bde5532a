using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MimeNo.Services;

/// <summary>
/// A plain-language description of an error for the screen, plus the full technical details for the log and for
/// support. Built from the exception by <see cref="Create"/>; the screen shows only the plain-language part, so
/// nobody sees a stack trace, and the technical part is what gets saved in the log and copied to the clipboard.
/// </summary>
public sealed record ErrorReport
{
    /// <summary>
    /// These HResult values are matched against IOException.HResult in Classify to tell "file in
    /// use" and "disk full" apart from other I/O errors.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);
    private const int LockViolation = unchecked((int)0x80070021);
    private const int DiskFull = unchecked((int)0x80070070);
    private const int HandleDiskFull = unchecked((int)0x80070027);

    /// <summary>A short heading for the window, for example "SCR Calculator has to close".</summary>
    public required string Heading { get; init; }

    /// <summary>What went wrong, in one or two short plain sentences.</summary>
    public required string Message { get; init; }

    /// <summary>What the user was doing, if known, for example "opening a scenario workbook".</summary>
    public string Activity { get; init; } = string.Empty;

    /// <summary>What was saved before the error (or that nothing was), so the user knows what is safe.</summary>
    public required string WorkStatus { get; init; }

    /// <summary>What to do next.</summary>
    public required string Advice { get; init; }

    /// <summary>A short label for the error, for example "File in use (IOException)". Used for the log only.</summary>
    public required string Kind { get; init; }

    /// <summary>Where in the program it happened, for example "ScenarioExcelForceStore.OpenWbAuto (ScenarioExcel.cs, line 5859)". Empty if unknown.</summary>
    public string Location { get; init; } = string.Empty;

    /// <summary>Where the log file was written, so support can ask for exactly that file. Empty if it could not be written.</summary>
    public string? LogPath { get; init; }

    /// <summary>The run the program was working on, which was saved before it gave up, if any.</summary>
    public string? RecoveredRunPath { get; init; }

    /// <summary>Whether the app itself stopped because of this (as opposed to one step failing while the app carried on).</summary>
    public bool AppMustClose { get; init; }

    /// <summary>Everything useful for support and for the log: date, version, what was being done and the full exception.</summary>
    public required string Details { get; init; }

    /// <summary>
    /// The whole report as one readable block, for copying (to an email, a ticket, the log).
    /// </summary>
    public string PlainText =>
        $"{Heading}.\n\n{Message}." +
        (string.IsNullOrWhiteSpace(Activity) ? string.Empty : $"\n\nYou were: {Activity}.") +
        $"\n\n{WorkStatus}\n\n{Advice}" +
        (string.IsNullOrWhiteSpace(LogPath) ? string.Empty : $"\n\nThe details were saved to {LogPath}.");

    /// <summary>
    /// Builds a report for an error that was not handled on purpose (for example a step that ran in the background).
    /// </summary>
    public static ErrorReport Create(Exception exception, ErrorContext? context = null)
    {
        // The context is optional, but the exception is required. An empty context yields the
        // general heading and default wording.
        ArgumentNullException.ThrowIfNull(exception);
        context ??= new ErrorContext();

        // Classification and location use the unwrapped exception. The message and the technical
        // dump below use the original exception, so no wrapper information is lost from the log.
        var core = Innermost(exception);
        // Classify tests its cases in order, so the more specific types must come before their
        // base types. FileNotFoundException and the HResult-specific IOException cases sit before
        // the general IOException case, which would otherwise swallow them.
        var (kind, advice) = Classify(core);
        var location = FindLocation(core);
        var message = AppErrorLog.ShortMessage(exception);

        // A trailing period or ellipsis is removed because PlainText adds its own "." after the
        // activity. Without this, "opening a workbook…" would end in "….".
        var activity = (context.Activity ?? string.Empty).Trim().TrimEnd('.', '…').Trim();

        // Precedence: an explicit heading from the context, then the closing case, then the
        // background case, then a general heading. Whitespace-only headings count as none.
        var heading = !string.IsNullOrWhiteSpace(context.Heading)
            ? context.Heading.Trim()
            : context.AppMustClose
                ? "SCR Calculator has to close"
                : context.Background
                    ? "A step running in the background failed"
                    : "Something went wrong";

        // A blank or whitespace-only WorkStatus in the context falls back to the default text for
        // the situation.
        var workStatus = string.IsNullOrWhiteSpace(context.WorkStatus)
            ? DefaultWorkStatus(context)
            : context.WorkStatus.Trim();

        // Every line is formatted with the invariant culture, so dates and numbers in the log read
        // the same whatever the user's regional settings.
        var details = new StringBuilder()
            .AppendLine("SCR Calculator error report")
            .AppendLine(CultureInfo.InvariantCulture, $"Version: {context.Version ?? AppVersion()}")
            .AppendLine(CultureInfo.InvariantCulture, $"Time: {(context.Time ?? DateTimeOffset.Now):yyyy-MM-dd HH:mm:ss zzz}")
            .AppendLine(CultureInfo.InvariantCulture, $"What you were doing: {(activity.Length == 0 ? "not known" : activity)}")
            .AppendLine(CultureInfo.InvariantCulture, $"Message: {message}")
            .AppendLine(CultureInfo.InvariantCulture, $"Kind: {kind} ({core.GetType().FullName})")
            .AppendLine(CultureInfo.InvariantCulture, $"Where: {(location.Length == 0 ? "not known" : location)}")
            .AppendLine(CultureInfo.InvariantCulture, $"The app {(context.AppMustClose ? "closed" : "kept running")}.");
        // The recovered-run line is written only when a path exists, so the details never show an
        // empty "saved to".
        if (!string.IsNullOrWhiteSpace(context.RecoveredRunPath))
            details.AppendLine(CultureInfo.InvariantCulture, $"Inputs saved to: {context.RecoveredRunPath}");
        // A missing log path is stated explicitly, so support can tell "not written" apart from
        // "not mentioned".
        details.AppendLine(CultureInfo.InvariantCulture, $"Log file: {(string.IsNullOrWhiteSpace(context.LogPath) ? "could not be written" : context.LogPath)}");
        details
            .AppendLine(CultureInfo.InvariantCulture, $"System: {RuntimeInformation.OSDescription}, {RuntimeInformation.FrameworkDescription}, {RuntimeInformation.ProcessArchitecture}")
            .AppendLine()
            .AppendLine("Technical details:")
            .AppendLine(exception.ToString());

        // Details is trimmed because exception.ToString() ends with a newline that would otherwise
        // trail the copied text.
        return new ErrorReport
        {
            Heading = heading,
            Message = message,
            Activity = activity,
            WorkStatus = workStatus,
            Advice = advice,
            Kind = $"{kind} ({core.GetType().Name})",
            Location = location,
            LogPath = context.LogPath,
            RecoveredRunPath = context.RecoveredRunPath,
            AppMustClose = context.AppMustClose,
            Details = details.ToString().TrimEnd(),
        };
    }

    private static string DefaultWorkStatus(ErrorContext context)
    {
        // When the app closes, the wording depends on whether a run was recovered. Only the file
        // name without its extension is shown to the user; the full path appears in the details.
        if (context.AppMustClose)
        {
            return string.IsNullOrWhiteSpace(context.RecoveredRunPath)
                ? "Changes that were not saved may be lost."
                : $"Your inputs were saved first, as the run “{Path.GetFileNameWithoutExtension(context.RecoveredRunPath)}”. Open it from the Runs page when you start SCR Calculator again.";
        }

        return context.Background
            ? "SCR Calculator is still running and your inputs are still in the window. A result that depended on the failed step may be missing."
            : "SCR Calculator is still running. The step that failed was stopped; your inputs are still in the window. Save the run if you want to be safe, then try again.";
    }

    /// <summary>
    /// The exception that actually happened, instead of a wrapper around it (async/await and the background step
    /// runner both wrap the real error before it reaches the handler).
    /// </summary>
    public static Exception Innermost(Exception exception)
    {
        var current = exception;
        // The loop is capped at 20 steps so a long or unusual chain of wrappers cannot keep it
        // going forever. An AggregateException holding several inner exceptions is left as it is,
        // because no single one of them is "the" error.
        for (var i = 0; i < 20; i++)
        {
            if (current is AggregateException { InnerExceptions.Count: 1 } aggregate)
                current = aggregate.InnerExceptions[0];
            else if (current is System.Reflection.TargetInvocationException { InnerException: { } inner })
                current = inner;
            else if (current is TypeInitializationException { InnerException: { } wrapped })
                current = wrapped;
            else
                break;
        }

        return current;
    }

    /// <summary>
    /// A plain-language name for the kind of error, and what to do about it. Only recognisable conditions get a
    /// friendly name (missing file, file in use, no memory, access denied, disk problem); anything else is
    /// presented as a calculation problem, since the app's failures are almost always about the inputs.
    /// </summary>
    public static (string Kind, string Advice) Classify(Exception exception) => exception switch
    {
        FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException =>
            ("File or folder not found", "Check that the file still exists and that its drive or network folder is available, then try again."),
        PathTooLongException =>
            ("File path too long", "Move the file to a folder with a shorter path, or give it a shorter name, and try again."),
        IOException io when io.HResult is SharingViolation or LockViolation ||
                           io.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase) =>
            ("File in use", "Close the file in Excel (or any other program that has it open) and try again."),
        IOException io when io.HResult is HandleDiskFull or DiskFull =>
            ("Not enough disk space", "Free some disk space, or choose another drive or folder, and try again."),
        IOException =>
            ("File or network problem", "Check that the file and its folder are available (and the network drive is connected), then try again."),
        UnauthorizedAccessException or System.Security.SecurityException =>
            ("Access denied", "You do not have permission to use this file or folder. Choose another folder (for example Documents), or ask your IT support for access."),
        OutOfMemoryException =>
            ("Not enough memory", "Save the run, close other programs and large workbooks, and try again. A very large workbook may need fewer regimes or scenarios at a time."),
        InsufficientExecutionStackException =>
            ("Calculation too deep", "The step needed more nesting than the program allows. Try a smaller workbook or fewer regimes, and send the details to support."),
        JsonException or System.IO.InvalidDataException or FormatException =>
            ("Input problem", "Check the input named in the message, correct it and try again."),
        TimeoutException =>
            ("Timed out", "The step took too long. Try again; if it keeps timing out, try fewer regimes or a smaller workbook."),
        OperationCanceledException =>
            ("Stopped", "The step was stopped before it finished. Start it again when you are ready."),
        ArgumentException or ArithmeticException =>
            ("Calculation problem", "An input may be outside the range the calculation can handle. Check your recent changes and try again; if it keeps happening, send the details to support."),
        System.ComponentModel.Win32Exception or ExternalException =>
            ("Windows problem", "Windows reported a problem (for example with the clipboard, a printer, a file dialog or the display). Try again; if it keeps happening, save the run and restart SCR Calculator."),
        NotSupportedException or NotImplementedException =>
            ("Not supported", "This step is not available for these inputs. If you expected it to work, send the details to support."),
        _ =>
            ("Program error", "Try the step again. If it keeps happening, use Copy details and send the details and the log file to your support contact; it is most likely a fault in SCR Calculator rather than in your inputs."),
    };

    /// <summary>
    /// Where in the program the exception was thrown, as "Type.Method (File.cs, line N)". Compiler-generated
    /// names (iterators, lambdas, async steps) are unwrapped to the method that wrote them. The file part is
    /// left out when no file information is available; empty when no method can be found.
    /// </summary>
    public static string FindLocation(Exception exception)
    {
        try
        {
            var frames = new System.Diagnostics.StackTrace(exception, fNeedFileInfo: true).GetFrames();
            // GetFrames can return no frames, for example for an exception that was created but
            // never thrown.
            if (frames.Length == 0)
                return string.Empty;

            // Prefers the first frame whose method belongs to the MimeNo namespace, so the
            // report names the app's own code rather than a framework method deeper in the stack.
            // If there is no such frame, it falls back to the first frame, which is where the
            // exception was thrown.
            var frame = frames.FirstOrDefault(f => f.GetMethod()?.DeclaringType?.Namespace?.StartsWith("MimeNo", StringComparison.Ordinal) == true) ?? frames[0];
            var method = frame.GetMethod();
            // GetMethod can return null for frames without method information. Such a location is
            // reported as empty rather than guessed.
            if (method is null)
                return string.Empty;

            var description = FriendlyMethod(method);
            var file = frame.GetFileName();
            var line = frame.GetFileLineNumber();
            // Without symbol files the line number is 0, and only the file name is shown.
            if (!string.IsNullOrWhiteSpace(file))
                description += line > 0 ? $" ({Path.GetFileName(file)}, line {line})" : $" ({Path.GetFileName(file)})";

            return description;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Finding the location is best effort and must not replace the error being reported.
            // Only OutOfMemoryException is allowed to escape.
            return string.Empty;
        }
    }

    internal static string FriendlyMethod(System.Reflection.MethodBase method)
    {
        // Unwrap compiler-generated classes (iterators, lambdas, local functions, async state machines are
        // named "<Owner>..." or "<Method>g__..."): report the method the code was written in.
        var type = method.DeclaringType;
        var name = method.Name;

        // Only the first compiler-generated level gives the method name. For example,
        // "<OpenWbAuto>d__12" yields "OpenWbAuto". Outer levels only lead back to the type that
        // wrote the code.
        if (type is not null && type.Name.StartsWith('<') && type.DeclaringType is not null)
        {
            name = Between(type.Name) ?? name;
            type = type.DeclaringType;
        }

        // Nested generated classes, such as a lambda inside an async method, are walked outward
        // until a type is reached that the author wrote.
        while (type is not null && type.Name.StartsWith('<') && type.DeclaringType is not null)
            type = type.DeclaringType;

        if (name.StartsWith('<'))
            name = Between(name) ?? name;

        var typeName = type?.Name ?? string.Empty;
        // A tick at index 0 is not treated as arity. For example, "Store`1" becomes "Store".
        var tick = typeName.IndexOf('`');
        if (tick > 0)
            typeName = typeName[..tick]; // drop generic arity

        // Instance and static constructors are both shown as "constructor".
        if (name is ".ctor" or ".cctor")
            name = "constructor";

        return typeName.Length == 0 ? name : $"{typeName}.{name}";
    }

    private static string? Between(string generated)
    {
        var close = generated.IndexOf('>');
        // Requires at least one character between '<' and '>'. For a name like "<>c" this returns
        // null, and the caller keeps the name it already had.
        return generated.StartsWith('<') && close > 1 ? generated[1..close] : null;
    }

    /// <summary>The app version, for example "1.3.0", from the running program's own version information.</summary>
    public static string AppVersion()
    {
        var assembly = System.Reflection.Assembly.GetEntryAssembly() ?? typeof(ErrorReport).Assembly;
        var version = assembly.GetName().Version?.ToString(3) ?? "unknown";
        // Anything after '+' in the informational version is dropped, so "1.3.0+abc" becomes
        // "1.3.0". The informational value is used only when it differs from the three-part
        // assembly version.
        var informational = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion?.Split('+')[0];
        if (!string.IsNullOrWhiteSpace(informational) && informational != version)
            return informational;
        return version;
    }
}
