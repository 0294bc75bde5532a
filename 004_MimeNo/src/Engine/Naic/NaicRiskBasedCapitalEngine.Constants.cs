/*
 * Declares two private holders of double-valued parameters nested in the risk-based capital
 * engine. One is a class whose sixteen properties are set only through object initialisers. The
 * other is a positional record whose ten parameters each default to zero.
 */
using MimeNo.Models;
using System.Collections.Concurrent;

namespace MimeNo.Engine.Naic;

public sealed partial class NaicRiskBasedCapitalEngine
{
    /// <summary>
    /// Every property is init-only, so an instance cannot be changed once its initializer has run.
    /// Any property the initializer leaves out stays at 0.0.
    /// </summary>
    private sealed class PcConstants
    {
        public double CredibilityWeight { get; init; }
        public double DirectLossSensitiveDiscount { get; init; }
        public double AssumedLossSensitiveDiscount { get; init; }
        public double ConcentrationBase { get; init; }
        public double ConcentrationLargestWeight { get; init; }
        public double ReinsuranceAllocation { get; init; }
        public double OperationalRisk { get; init; }
        public double AclMultiplier { get; init; }
        public double DividendCredit { get; init; }
        public double CapitalNoteLimit { get; init; }
        public double MclMultiplier { get; init; }
        public double RalMultiplier { get; init; }
        public double CalMultiplier { get; init; }
        public double TrendRatioLower { get; init; }
        public double TrendRatioUpper { get; init; }
        public double CombinedRatioTrigger { get; init; }
    }

    /// <summary>
    /// Each parameter defaults to 0, so a caller can name only the values it needs and the rest
    /// read as zero. Because it is a record, two instances with the same ten values compare equal.
    /// </summary>
    private sealed record CapitalConstants(double OperationalRisk = 0, double PrimarySecurityMultiplier = 0, double AuthorizedControlLevel = 0, double MandatoryControlLevel = 0,
        double RegulatoryActionLevel = 0, double CompanyActionLevel = 0, double TrendApplicability = 0, double TrendTrigger = 0, double DividendCredit = 0, double CapitalNoteLimit = 0);
}
