using MimeNo.Models;

namespace MimeNo.Engine
{
    /// <summary>
    /// The output of a rebalance: the re-marked run and a per-contract note
    /// naming what changed and by how much.
    /// </summary>
    public sealed record RebalancedRun(
        RunModel Run,
        IReadOnlyList<string> Notes,
        int Resized,
        int SoldOut,
        int Bought,
        double CashChangeBase);
}
