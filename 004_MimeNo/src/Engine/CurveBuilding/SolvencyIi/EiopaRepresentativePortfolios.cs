using System.Collections.Generic;

namespace MimeNo.Engine.CurveBuilding.SolvencyIi
{
    /// <summary>
    /// Snapshot of the EIOPA representative portfolio data for one reference date:
    /// the portfolio compositions and the model bonds, kept as flat lists.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><see cref="Compositions"/> holds the Government/Corporate split per
    /// portfolio and scope.</item>
    /// <item><see cref="Bonds"/> holds the model bond rows; callers group them by
    /// portfolio and scope as needed.</item>
    /// </list>
    /// </remarks>
    public sealed class EiopaRepresentativePortfolios
    {
        /// <summary>
        /// Kept as text rather than a parsed date, and empty until set.
        /// </summary>
        public string ReferenceDate { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        /// <summary>
        /// Get-only and created empty, so the list is never null; callers fill it in place rather
        /// than replacing it.
        /// </summary>
        public List<EiopaPortfolioComposition> Compositions { get; } = [];
        /// <summary>
        /// Rows for all portfolios and scopes share this one list.
        /// </summary>
        public List<EiopaModelBond> Bonds { get; } = [];
    }
}
