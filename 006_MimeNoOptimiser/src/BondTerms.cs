using System;
using System.Linq;

namespace MimeNo.Optimiser {
    /// <summary>
    /// Represents the terms of a bond lot, including coupon structure, floating rate details and inflation indexation.
    /// </summary>
    public sealed record BondTerms(
        string LotId,             // Identifier for the bond lot
        string RateType,          // Type of interest rate
        double FixedRate,         // The fixed interest rate, if applicable
        string DayCount,          // Day count convention for calculating interest
        string FloatIndex,        // The floating rate index used
        string ProjectionCurveId, // Identifier for the curve used for projections
        double FloatSpreadBp,     // Spread over the floating index in basis points
        double? CurrentFixing,    // Current fixing of the floating rate index, if available
        double? FloorRate,        // Floor rate for floating rates, if applicable
        double? CapRate,          // Cap rate for floating rates, if applicable
        bool InflationLinked,     // True if the bond's cashflows are inflation-linked
        string InflationCurveId,  // Identifier for the inflation curve used for indexation
        double BaseIndex,         // The base index level for inflation indexation
        int IndexLagMonths,       // Lag in months for inflation index application
        double PrincipalFloor,    // Floor on principal repayment
        int ExcelRow              // The row number from the source Excel sheet
    );
}
