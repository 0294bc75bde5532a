/*
 * Bundles an instrument's exposure, risk loadings, constant, kind and source into one record.
 */
namespace MimeNo.Engine.Switzerland.Toolkit
{
    /// <summary>
    /// Generated equality compares Loadings by array reference, so separate arrays with equal
    /// contents differ.
    /// </summary>
    public sealed record SstInstrument(
        double Exposure,
        bool Exponential,
        SstRiskLoading[] Loadings,
        double Constant,
        string Kind,
        SstInstrumentSource Source,
        bool Quadratic = false);
}
