using MimeNo.Engine.Canada;
using MimeNo.Models;

namespace MimeNo.Engine.Switzerland;

internal sealed partial class SstCalculation
{
    /// <summary>The life factors' totals over all blocks of one run: the modelled changes in RTK, the
    /// block counts, the run-off drivers and the running order of the block rows.</summary>
    private sealed class LifeRun
    {
        internal SstCalculation kvc = null!;
        internal int order;
        internal double[] modelled = [];
        internal int[] blocks = [];
        internal double[][] drivers = [];
    }

    /// <summary>One life block: its unshocked projection, the valuation scale and the conversion to
    /// millions of the SST currency, from which each shock's change in RTK is measured.</summary>
    private sealed partial class yz
    {
        internal LifeRun kvd = null!;
        internal LiabilityInput l = null!;
        internal LicatModelKind kind;
        internal bool participating;
        internal string rowCurrency = "CHF";
        internal SstLifeProjection baseline = null!;
        internal double scale;
        internal double fx;

        /// <summary>The change in RTK under a shock, in millions of the SST currency: the present value
        /// of the unshocked outflows less that of the shocked ones (a rise in the outflows is a loss).</summary>
        internal double kvf(SstLifeShock shock, out double shockedPv)
        {
            var shocked = SstLifeModel.Project(kvd.kvc._run, l, kind, shock, t => kvd.kvc.ModelDf(rowCurrency, t), participating);
            shockedPv = shocked.PresentValue;
            return (baseline.PresentValue - shockedPv) * fx;
        }
    }
}
