/*
 * Works out the current Windows user's Microsoft identity on the local machine. It runs `dsregcmd
 * /status` and `whoami /upn` at the same time and reads dsregcmd's "key : value" lines into a
 * case-insensitive dictionary. Account type, tenant and device registration then come from fixed
 * field names in that dictionary. StartupBootstrapService wraps the detection with two status
 * messages. Two WPF multi-value converters show an SCR cell only when MainViewModel.HasScrResult
 * accepts the row value: one passes finite doubles through, and the other formats a ratio as a
 * one-decimal percentage.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using global::MimeNo.Infrastructure;
using global::MimeNo.Services;
using global::MimeNo.ViewModels;
using ClosedXML.Excel;
using Microsoft.Identity.Client;
using System.Windows.Media;
using WpfBrush = System.Windows.Media.Brush;
using WpfAlignment = System.Windows.HorizontalAlignment;

namespace MimeNo.Services
{
    public sealed record MicrosoftAuthenticationSnapshot(
        bool IsAuthenticated,
        string MicrosoftIdentity,
        string DisplayName,
        string AccountType,
        string UserObjectId,
        string Tenant,
        string AuthenticationMethod,
        string Note)
    {
        /// <summary>
        /// The status argument goes into the MicrosoftIdentity slot and the note into Note; every
        /// other field is fixed placeholder text.
        /// </summary>
        public static MicrosoftAuthenticationSnapshot SignedOut(string status, string note) => new(
            false,
            status,
            "Not authenticated",
            "Unknown until Microsoft sign-in",
            "Available after sign-in",
            "Available after sign-in",
            "Not authenticated",
            note);
    }

    public sealed record MicrosoftIdentitySnapshot(
        string MicrosoftIdentity,
        string AccountType,
        string Tenant,
        string WindowsSignIn,
        string DeviceRegistration,
        string DetectionNote);

    public sealed class MicrosoftIdentityDetectionService
    {
        /// <summary>
        /// Each external command may run at most three seconds; after that RunCommandAsync returns
        /// null instead of waiting.
        /// </summary>
        private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF output from producing
        /// blank entries.
        /// </summary>
        private static readonly char[] SplitCharacters = ['\r', '\n'];

        public async Task<MicrosoftIdentitySnapshot> DetectAsync(CancellationToken cancellationToken = default)
        {
            string windowsSignIn;
            try
            {
                windowsSignIn = WindowsIdentity.GetCurrent().Name;
            }
            catch
            {
                windowsSignIn = Environment.UserDomainName + "\\" + Environment.UserName;
            }

            // Both commands start before either is awaited, so the total wait is bounded by the
            // slower one.
            Task<string?> dsregTask = RunCommandAsync("dsregcmd.exe", "/status", cancellationToken);
            Task<string?> upnTask = RunCommandAsync("whoami.exe", "/upn", cancellationToken);
            await Task.WhenAll(dsregTask, upnTask).ConfigureAwait(false);

            // Reading .Result is safe here: WhenAll has completed, and RunCommandAsync turns every
            // failure into null instead of faulting.
            return InterpretDiagnosticText(dsregTask.Result, CleanUpn(upnTask.Result), windowsSignIn);
        }

        /// <summary>
        /// Public and static so captured command text can be interpreted without running any
        /// process; a null input is treated as no output.
        /// </summary>
        public static MicrosoftIdentitySnapshot InterpretDiagnosticText(
            string? dsregOutput,
            string? userPrincipalName,
            string? windowsSignIn)
        {
            Dictionary<string, string> fields = ParseDsregFields(dsregOutput);
            windowsSignIn = FirstNonBlank(windowsSignIn, Get(fields, "Executing Account Name"), Environment.UserDomainName + "\\" + Environment.UserName);

            string? authority = Get(fields, "WamDefaultAuthority");
            string? wamGuid = Get(fields, "WamDefaultGUID");
            string accountType = DetermineAccountType(authority, wamGuid, windowsSignIn, fields);
            string? microsoftIdentity = FirstNonBlank(
                CleanUpn(userPrincipalName),
                ExtractMicrosoftIdentityFromWindowsSignIn(windowsSignIn));
            if (string.IsNullOrWhiteSpace(microsoftIdentity))
            {
                microsoftIdentity = "Not exposed by Windows without sign-in";
            }

            // Workplace-prefixed tenant fields are preferred over the plain TenantName/TenantId
            // fields.
            string? tenantName = FirstNonBlank(Get(fields, "WorkplaceTenantName"), Get(fields, "TenantName"));
            string? tenantId = FirstNonBlank(Get(fields, "WorkplaceTenantId"), Get(fields, "TenantId"));
            string tenant = FormatTenant(accountType, tenantName, tenantId);
            string deviceRegistration = DetermineDeviceRegistration(fields);
            // The note depends on the "Not detected" prefix returned by DetermineAccountType, so
            // changing that text changes which note is chosen.
            string note = accountType.StartsWith("Not detected", StringComparison.OrdinalIgnoreCase)
                ? "No Microsoft work/school or personal default account was detected from the current Windows session."
                : "Detected locally from Windows. No identity data is sent anywhere.";

            return new MicrosoftIdentitySnapshot(microsoftIdentity, accountType, tenant, windowsSignIn ?? "Unknown", deviceRegistration, note);
        }

        private static async Task<string?> RunCommandAsync(string fileName, string arguments, CancellationToken cancellationToken)
        {
            try
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source ends the wait when either the caller cancels or the
                // three-second timeout passes.
                timeout.CancelAfter(CommandTimeout);

                using var process = new System.Diagnostics.Process();
                process.StartInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                if (!process.Start())
                {
                    return null;
                }

                // Stdout is read before waiting for exit, so the child process cannot stall on a
                // full output pipe.
                Task<string> outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
                string output = await outputTask.ConfigureAwait(false);
                // A nonzero exit still returns its text if any was printed; CleanUpn later
                // discards lines starting with "ERROR".
                return process.ExitCode == 0 || !string.IsNullOrWhiteSpace(output) ? output : null;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // This handles the timeout case only; a cancellation by the caller skips this
                // filter.
                return null;
            }
            catch
            {
                // The bare catch also takes caller cancellation, so every failure path returns
                // null.
                return null;
            }
        }

        private static Dictionary<string, string> ParseDsregFields(string? output)
        {
            Dictionary<string, string> fields = new(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(output)) return fields;

            string[] lines = output.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries);
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int colon = line.IndexOf(':');
                // Lines with no colon, or with a colon in first position, are skipped.
                if (colon <= 0) continue;
                // The split is at the first colon, so a value that contains colons keeps them;
                // "AzureAdJoined : YES" gives key "AzureAdJoined" and value "YES".
                string key = line[..colon].Trim();
                string value = line[(colon + 1)..].Trim();
                if (key.Length > 0 && value.Length > 0)
                {
                    // TryAdd keeps the first value when a key repeats in the output.
                    fields.TryAdd(key, value);
                }
            }

            return fields;
        }

        private static string DetermineAccountType(string? authority, string? wamGuid, string? windowsSignIn, IReadOnlyDictionary<string, string> fields)
        {
            // Work/school signals are checked before personal ones, so a conflicting mix resolves
            // to work or school.
            if (authority?.Equals("organizations", StringComparison.OrdinalIgnoreCase) == true ||
                wamGuid?.Contains("AzureAd", StringComparison.OrdinalIgnoreCase) == true ||
                windowsSignIn?.StartsWith("AzureAD\\", StringComparison.OrdinalIgnoreCase) == true)
            {
                return "Work or school (Microsoft Entra ID)";
            }

            if (authority?.Equals("consumers", StringComparison.OrdinalIgnoreCase) == true ||
                wamGuid?.Contains("MicrosoftAccount", StringComparison.OrdinalIgnoreCase) == true ||
                windowsSignIn?.StartsWith("MicrosoftAccount\\", StringComparison.OrdinalIgnoreCase) == true)
            {
                return "Personal Microsoft account (MSA)";
            }

            // Join flags are consulted only when neither the WAM fields nor the sign-in prefix
            // decided the type.
            if (IsYes(Get(fields, "AzureAdJoined")) || IsYes(Get(fields, "WorkplaceJoined")))
            {
                return "Work or school (Microsoft Entra ID)";
            }

            return "Not detected / unknown";
        }

        private static string DetermineDeviceRegistration(IReadOnlyDictionary<string, string> fields)
        {
            bool azureAdJoined = IsYes(Get(fields, "AzureAdJoined"));
            bool domainJoined = IsYes(Get(fields, "DomainJoined"));
            bool workplaceJoined = IsYes(Get(fields, "WorkplaceJoined"));

            // Order matters: AzureAdJoined YES plus DomainJoined YES is hybrid, and that pair must
            // be tested before plain AzureAdJoined.
            if (azureAdJoined && domainJoined) return "Microsoft Entra hybrid joined";
            if (azureAdJoined) return "Microsoft Entra joined";
            if (workplaceJoined) return "Microsoft Entra registered (workplace joined)";
            return "No Microsoft Entra device registration detected";
        }

        private static string FormatTenant(string accountType, string? tenantName, string? tenantId)
        {
            // Personal accounts report no tenant even when tenant fields exist.
            if (accountType.StartsWith("Personal", StringComparison.OrdinalIgnoreCase))
            {
                return "Not applicable (personal account)";
            }

            if (!string.IsNullOrWhiteSpace(tenantName) && !string.IsNullOrWhiteSpace(tenantId))
            {
                return tenantName + " (" + tenantId + ")";
            }

            // The final literal is never blank, so the result is non-null; that is why the
            // null-forgiving operator holds.
            return FirstNonBlank(tenantName, tenantId, "Not exposed by Windows")!;
        }

        private static string? ExtractMicrosoftIdentityFromWindowsSignIn(string? windowsSignIn)
        {
            if (string.IsNullOrWhiteSpace(windowsSignIn)) return null;

            int separator = windowsSignIn.IndexOf('\\');
            string candidate = separator >= 0 ? windowsSignIn[(separator + 1)..] : windowsSignIn;
            if (!candidate.Contains('@')) return null;
            return candidate.Trim();
        }

        private static string? CleanUpn(string? output)
        {
            if (string.IsNullOrWhiteSpace(output)) return null;
            // Takes the first trimmed line that contains '@' and does not start with "ERROR";
            // returns null when none qualifies.
            return output.Split(SplitCharacters, StringSplitOptions.RemoveEmptyEntries)
                .Select(static x => x.Trim())
                .FirstOrDefault(static x => x.Contains('@') && !x.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only "YES" in any case counts; "NO", a missing key or null all give false.
        /// </summary>
        private static bool IsYes(string? value) => value?.Equals("YES", StringComparison.OrdinalIgnoreCase) == true;
        private static string? Get(IReadOnlyDictionary<string, string> fields, string key) => fields.TryGetValue(key, out string? value) ? value : null;
        /// <summary>
        /// Returns the first non-blank value trimmed, or null when every value is blank or null.
        /// </summary>
        private static string? FirstNonBlank(params string?[] values) => values.FirstOrDefault(static x => !string.IsNullOrWhiteSpace(x))?.Trim();
    }

    public sealed class StartupBootstrapService
    {
        private readonly MicrosoftIdentityDetectionService _identityDetection = new();

        public async Task<MicrosoftIdentitySnapshot> RunAsync(
            Action<string>? reportStatus = null,
            CancellationToken cancellationToken = default)
        {
            reportStatus?.Invoke("Checking Windows account and device state…");
            // ConfigureAwait(true) resumes on the captured context, so the second status callback
            // runs on the caller's thread, e.g. the UI thread.
            MicrosoftIdentitySnapshot localIdentity = await _identityDetection.DetectAsync(cancellationToken).ConfigureAwait(true);
            reportStatus?.Invoke("Preparing Microsoft single sign-on…");
            // No sign-in is done here; only the locally detected identity is returned.
            return localIdentity;
        }
    }

    public sealed class ScrResultValueConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Expects [0] the value, [1] the row object given to HasScrResult, and [2] the view
            // model; any mismatch gives null, which shows an empty cell.
            if (values.Length < 3 || values[2] is not MainViewModel viewModel || !viewModel.HasScrResult(values[1]))
            {
                return null;
            }

            // Only a boxed double passes; NaN, infinity and other numeric types also give null.
            return values[0] is double value && double.IsFinite(value) ? value : null;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
            => targetTypes.Select(static _ => Binding.DoNothing).ToArray();
    }

    public sealed class ScrPercentageConverter : IMultiValueConverter
    {
        public object? Convert(object[] values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // The result gate applies only when a fourth binding is present; with two or three
            // values the percentage shows without the HasScrResult check.
            if (values.Length >= 4 && (values[3] is not MainViewModel viewModel || !viewModel.HasScrResult(values[2])))
            {
                return string.Empty;
            }

            if (values.Length < 2 || !TryDouble(values[0], out double valueBefore) || !TryDouble(values[1], out double sravnit))
            {
                return string.Empty;
            }

            // Dropping the denominator's sign makes the result's sign follow the numerator: 25
            // over -200 gives 0.125, shown as 12.5% in the culture's format.
            sravnit = Math.Abs(sravnit);
            // A denominator within 1e-12 of zero counts as having no comparison value, so it gives
            // an empty string instead of a huge ratio.
            if (sravnit <= 1e-12)
            {
                return string.Empty;
            }

            double percentage = valueBefore / sravnit;
            return double.IsFinite(percentage)
                ? percentage.ToString("P1", culture ?? System.Globalization.CultureInfo.CurrentCulture)
                : string.Empty;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Unlike ScrResultValueConverter, a write-back here throws instead of being ignored.
            throw new NotSupportedException("SCR percentage columns are read-only.");
        }

        private static bool TryDouble(object? value, out double result)
        {
            result = 0;
            // WPF's unset and do-nothing markers count as missing values, not as zero.
            if (value is null || ReferenceEquals(value, DependencyProperty.UnsetValue) || ReferenceEquals(value, Binding.DoNothing))
            {
                return false;
            }

            try
            {
                if (value is double directValue)
                {
                    result = directValue;
                    return double.IsFinite(result);
                }

                if (value is IConvertible convertible)
                {
                    // Invariant culture means a string "1.5" parses with a dot whatever the UI
                    // culture; unparsable text throws, and the catch below turns that into false.
                    result = convertible.ToDouble(System.Globalization.CultureInfo.InvariantCulture);
                    return double.IsFinite(result);
                }
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
