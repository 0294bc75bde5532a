/*
 * Immutable record types hold trade and metric rows as plain values, and an event-argument class
 * carries a single text line to event handlers.
 */
using System;

namespace MimeNo.ViewModels
{
    public sealed record OptimiserTradeRow(
        string LotId,
        string Name,
        string Currency,
        string Side,
        double Nominal,
        double MarketValue);

    public sealed record OptimiserMetricRow(
        string Metric,
        string Value,
        string Note);

    public sealed class OptimiserLogEventArgs : EventArgs
    {
        public string Line { get; }

        /// <summary>
        /// Stores the line exactly as given; null is not rejected.
        /// </summary>
        public OptimiserLogEventArgs(string line)
        {
            Line = line;
        }
    }
}
