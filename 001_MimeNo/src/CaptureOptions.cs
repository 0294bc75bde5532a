/*
 * Turns capture-mode command-line arguments into an immutable record with a workbook path, window
 * size, appearance settings and log path. The same type also builds a signed-in identity snapshot
 * from a licence, resolves that licence from a supplied value, sizes and positions a window from
 * the parsed options, and writes a plain-text log. Parse needs the arguments to come in
 * option–value pairs; the capture switch itself may appear anywhere and is skipped.
 */
using MimeNo.Licensing;
using MimeNo.Models;
using MimeNo.Services;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;

namespace MimeNo;

internal sealed record CaptureOptions(
	string? Workbook,
	double Width,
	double Height,
	AppearanceSettings Appearance,
	string? LogPath)
{
	public const string Switch = "--capture";
	public const string Ready = "Ready";
	public const string Working = "Working";
	/// <summary>
	/// Exit codes that callers can return for bad options, a production build or a failed capture.
	/// </summary>
	public const int InvalidOptionsExitCode = 2;
	public const int ProductionBuildExitCode = 3;
	public const int FailedExitCode = 4;
	public const double MinimumWidth = 1180;
	public const double MinimumHeight = 760;

	public static bool IsRequested(IReadOnlyList<string> args) =>
		args.Any(x => x.Equals(Switch, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Reads the arguments as option–value pairs, and a repeated option overwrites the earlier
	/// value. For example, "--capture --window 1920x1080" gives a 1920 by 1080 window. Any unknown
	/// option, or an option with a missing or blank value, throws ArgumentException.
	/// </summary>
	public static CaptureOptions Parse(IReadOnlyList<string> args)
	{
		ArgumentNullException.ThrowIfNull(args);

		string? workbook = null;
		string? log = null;
		double width = 1600;
		double height = 900;

		// These defaults stay in place for every option that is not given.
		var appearance = new AppearanceSettings
		{
			Theme = "Light",
			Accent = "Purple",
			Language = "en",
			FontFamily = "Segoe UI",
			FontSize = 14
		};

		for (var index = 0; index < args.Count; index++)
		{
			var option = args[index];
			if (option.Equals(Switch, StringComparison.OrdinalIgnoreCase)) continue;
			if (index + 1 >= args.Count || string.IsNullOrWhiteSpace(args[index + 1]))
				throw new ArgumentException($"The capture option {option} needs a value.");

			// The pre-increment consumes the value, so the loop moves on to the next option.
			var value = args[++index].Trim();
			switch (option.ToLowerInvariant())
			{
				case "--open":
					workbook = Path.GetFullPath(value);
					break;
				case "--window":
					(width, height) = ParseSize(value);
					break;
				case "--theme":
					// "System" is left out, so a capture always gets an explicit theme.
					appearance.Theme = OneOf(option, value, AppearanceService.Themes.Select(x => x.Value)
						.Where(x => !x.Equals("System", StringComparison.OrdinalIgnoreCase)));
					break;
				case "--accent":
					appearance.Accent = OneOf(option, value, AppearanceService.Accents.Select(x => x.Value));
					break;
				case "--language":
					appearance.Language = value;
					break;
				case "--font":
					appearance.FontFamily = OneOf(option, value, AppearanceService.FontFamilies);
					break;
				// If the size does not parse or is not among the allowed sizes, matching falls
				// through to the next case, which throws.
				case "--text-size" when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
					&& AppearanceService.FontSizes.Contains(size):
					appearance.FontSize = size;
					break;
				case "--text-size":
					throw new ArgumentException(
						$"The capture option {option} is one of {string.Join(", ", AppearanceService.FontSizes.Select(x => x.ToString(CultureInfo.InvariantCulture)))}, not {value}.");
				case "--capture-log":
					log = Path.GetFullPath(value);
					break;
				default:
					throw new ArgumentException($"{option} is not an option of the capture mode.");
			}
		}

		return new CaptureOptions(workbook, width, height, AppearanceService.Migrate(appearance), log);
	}

	/// <summary>
	/// Null email, name or organisation become empty strings, and the snapshot is always marked as
	/// signed in.
	/// </summary>
	public static MicrosoftAuthenticationSnapshot Identity(Licence licence)
	{
		ArgumentNullException.ThrowIfNull(licence);
		return new MicrosoftAuthenticationSnapshot(
			true,
			licence.Email ?? string.Empty,
			licence.Name ?? string.Empty,
			"Work or school (Microsoft Entra ID)",
			"00000000-0000-0000-0000-000000000000",
			licence.Organisation ?? string.Empty,
			"SCRCALC_LICENCE",
			string.Empty);
	}

	public static LicenceResolution ResolveLicence(string? value)
	{
		// A blank value fails here before the resolver is asked.
		if (string.IsNullOrWhiteSpace(value))
			throw new LicenceException(
				LicenceProblem.MissingForCurrentHost,
				"The capture mode needs a licence in SCRCALC_LICENCE.");

		var licence = LicenceResolver.ForThisComputer().FromEnvironment(value);
		return new LicenceResolution(licence, LicenceSource.Injected, licence.Message, null);
	}

	/// <summary>
	/// Sets the window to the parsed size at the top-left corner of the work area. The Manual
	/// startup location makes Windows keep the given Left and Top.
	/// </summary>
	public void Place(Window window)
	{
		ArgumentNullException.ThrowIfNull(window);
		var area = SystemParameters.WorkArea;
		window.WindowStartupLocation = WindowStartupLocation.Manual;
		window.WindowState = WindowState.Normal;
		window.Width = Width;
		window.Height = Height;
		window.Left = area.Left;
		window.Top = area.Top;
	}

	/// <summary>
	/// Overwrites the whole file. Only IO and access errors are reduced to a trace warning; any
	/// other exception propagates.
	/// </summary>
	public static void WriteLog(string? path, string message)
	{
		if (string.IsNullOrWhiteSpace(path)) return;
		try
		{
			File.WriteAllText(path, message);
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			Trace.TraceWarning("The capture log could not be written: {0}", exception.Message);
		}
	}

	private static (double Width, double Height) ParseSize(string value)
	{
		// "1600x900" gives (1600, 900). "1000x900" fails the 1180 minimum width, and "1600x900x2"
		// splits into three parts, so both throw.
		var parts = value.Split('x', 'X', '×');
		if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var width)
			&& double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var height)
			&& width >= MinimumWidth && height >= MinimumHeight && width <= 7680 && height <= 4320)
			return (width, height);

		throw new ArgumentException($"The capture option --window is a size such as 1600x900, at least {MinimumWidth:0}x{MinimumHeight:0}, not {value}.");
	}

	/// <summary>
	/// Returns the allowed spelling rather than the user's casing. The list is built once, so the
	/// error message shows the same values that were checked.
	/// </summary>
	private static string OneOf(string option, string value, IEnumerable<string> allowed)
	{
		var list = allowed.ToList();
		return list.FirstOrDefault(x => x.Equals(value, StringComparison.OrdinalIgnoreCase))
			?? throw new ArgumentException($"The capture option {option} is one of {string.Join(", ", list)}, not {value}.");
	}
}
