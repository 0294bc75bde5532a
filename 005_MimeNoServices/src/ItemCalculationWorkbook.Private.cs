/*
 * Holds private helper types for the calculation workbook. A column list hands out index positions
 * for the columns added to it. Immutable records carry the base, up and down values for each
 * payment, along with their rates and present values. Other records hold string keys and integer
 * schedule fields. A cashflow holder keeps column positions, a row lookup, the terms and a growing
 * list of tables.
 */
using ClosedXML.Excel;

namespace MimeNo.Services;

internal sealed partial class ItemCalculationWorkbook : IDisposable
{
    private sealed class WorkColumns
    {
        internal List<WorkColumn> Items { get; } = [];

        /// <summary>
        /// The returned index is the count after appending, minus one. For example, the third
        /// column added returns 2.
        /// </summary>
        internal int Add(WorkColumn column)
        {
            this.Items.Add(column);
            return this.Items.Count - 1;
        }
    }
    // ── variant-specific inputs ────────────────────────────────────────────

    private sealed partial record BmaPayment(double Time, double Base, double Up, double Down,
        double BaseRate, double UpRate, double DownRate,
        double BasePv, double UpPv, double DownPv);

    private sealed record ContractPayment(string Label, double Time, string Currency,
        double Base, double Up, double Down, double Fx,
        double BaseRate, double UpRate, double DownRate,
        double BaseDf, double UpDf, double DownDf,
        double BasePv, double UpPv, double DownPv);

    private sealed record ContractKeys(string Model, string Adjustment, string Value,
        string Table, string LabelHeader, string Up, string Down);

    private sealed record Schedule(int Number, int Months, int CouponDate,
        int AccrualStart, int PaymentDate, int Time, int AccrualStartYears);

    // ── bma-contract ───────────────────────────────────────────────────────

    private sealed class CashflowWorkings
    {
        internal int TimeColumn { get; init; }
        internal int PaymentColumn { get; init; }
        /// <summary>
        /// Defaults to an empty array, so reads do not meet null when no value is given at
        /// initialization.
        /// </summary>
        internal int[] RowOf { get; init; } = [];

        internal WorkTermList Terms { get; init; }
        internal List<LiveTable> Tables { get; } = [];
        internal string Basis { get; init; } = string.Empty;
    }
}
