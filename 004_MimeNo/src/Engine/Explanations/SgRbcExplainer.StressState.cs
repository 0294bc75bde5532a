using MimeNo.Core;

namespace MimeNo.Engine.Explanations;

/// <summary>
/// Render-oriented read-side interpreter for the SgRbc dashboard
/// (<c>SG-FPAR_ANALYS_LIQ_RBC</c>). Extracted from <c>/model_sg_spec/28 implementation.md</c> and Dimes.
/// v1 surface: placement lists, Stress labels + raw C1/C2 decimals, Waterfall steps,
/// LiquidityVsAssets (one <see cref="BarSlice"/> per bucket day on a <c>{LIQ,AST}</c> scale),
/// and per-day <see cref="CellExplanation"/>s. NotStressed classification and all per-bucket charts
/// are deferred.
/// </summary>
public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// LayoutKind.Auto lets the runtime reorder fields, so this struct must never be marshalled or
    /// read with a fixed byte layout.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct StressState
    {
        /// <summary>
        /// Holds a single string reference; a default instance leaves it null.
        /// </summary>
        public string stress;
    }
}
