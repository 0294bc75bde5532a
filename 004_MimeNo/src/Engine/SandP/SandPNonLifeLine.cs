/*
 * Immutable record for one non-life line with its charges and reserve line.
 */
namespace MimeNo.Engine.SandP;

public sealed record SandPNonLifeLine(string Region, string Line, string Code, string Category, IReadOnlyList<double> Charges, string ReserveLine);
