/*
 * Builds the command-line argument lists for the optimiser's session commands: import, validate,
 * solve, calendar and ladders. Paths are made absolute with Path.GetFullPath, so they do not
 * depend on the working directory of the process that receives them. Validate and Solve pass
 * --session with no path.
 */
using MimeNo.Licensing;
using System.Globalization;

namespace MimeNo.Services.Optimiser;

public static class OptimiserSessionCommands
{
      public static IReadOnlyList<string> Import(string inputPath) => ["--import", "--input", Path.GetFullPath(inputPath)];
      public static IReadOnlyList<string> Validate() => ["--validate", "--session"];
      /// <summary>
      /// Optional flags follow the fixed ones: --diagnostics when asked for,
      /// --expected-session-hash only when the hash is not blank, and --stamp only when
      /// LicenceContext.Stamp is not null.
      /// </summary>
      public static IReadOnlyList<string> Solve(string outputPath, bool diagnostics, string expectedSessionHash)
      {
            List<string> Arguments = ["--solve", "--session"];
            if (diagnostics)
            {
                Arguments.Add("--diagnostics");
            }
            Arguments.AddRange(["--output", Path.GetFullPath(outputPath)]);
            if (!string.IsNullOrWhiteSpace(expectedSessionHash))
            {
                Arguments.AddRange(["--expected-session-hash", expectedSessionHash]);
            }
            string Stamp = LicenceContext.Stamp;
            if (Stamp is not null)
            {
                Arguments.AddRange(["--stamp", Stamp]);
            }

            return Arguments;
      }

      public static IReadOnlyList<string> Calendar(string inputPath, string outputPath, int months, string frequency, bool fillMatrices)
      {
            // months is formatted with the invariant culture; frequency is passed as given.
            List<string> arguments = ["--calendar", "--input", Path.GetFullPath(inputPath), "--output", Path.GetFullPath(outputPath), "--months", months.ToString(CultureInfo.InvariantCulture), "--frequency", frequency];
            if (fillMatrices)
            {
                  arguments.Add("--fill-matrices");
            }

            return arguments;
      }

      public static IReadOnlyList<string> Ladders(string inputPath, string outputPath) => ["--ladders", "--input", Path.GetFullPath(inputPath), "--output", Path.GetFullPath(outputPath)];
}
