/*
 * Records an item's interest rate mismatch revaluations on an explanation builder as one group
 * followed by an up entry and a down entry, all keyed under a shared prefix. When neither change
 * is known, the group and both entries give the full reason the item was not revalued. Otherwise,
 * each known change becomes an input, and each missing one becomes a short not-applicable entry
 * tied to its cell.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

/// <summary>Per-item and per-cell drill-down for the risk-based capital (SG-RBC).</summary>
public sealed partial class SgRbcExplainer : IItemExplainer, ICellExplainer
{
    // ---- shared --------------------------------------------------------------------------------

    /// <summary>The two direct-shift revaluations, as the group's supporting individual changes.</summary>
    private static void RateChanges(ExplanationBuilder b, string p, double? up, double? down, string what)
    {
        // Only when both are null does the fuller reason replace the short "Not revalued." note,
        // and returning here keeps a second group heading from being added.
        if (up is null && down is null)
        {
            b.Group("Interest rate mismatch risk (4.3.3.2)", "Not revalued in the interest rate mismatch risk: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.");
            // Keys are built by plain concatenation, so p must carry its own separator; for
            // example, p = "item." gives "item.ir.up".
            b.NotApplicable(p + "ir.up", "Change with the rates up",
                "Not revalued in the interest rate mismatch risk: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.",
                ExplanationFormat.Amount, Regulation.SgRbc.InterestRate, new[] { "InterestUpChange" });
            b.NotApplicable(p + "ir.down", "Change with the rates down",
                "Not revalued in the interest rate mismatch risk: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.",
                ExplanationFormat.Amount, Regulation.SgRbc.InterestRate, new[] { "InterestDownChange" });
            return;
        }
        // The caller's what text opens the group note, so it must read as the start of a sentence.
        b.Group("Interest rate mismatch risk (4.3.3.2)",
            what + " on the adjusted risk-free curves; the loss is set on the portfolio's net change, not by item.");
        // A zero change is still recorded as an input; only null falls to the not-applicable
        // branch.
        if (up is double uv)
        {
            b.Input(p + "ir.up", "Change with the rates up", uv, ExplanationFormat.Amount,
                "Revalued on the supplied or built AdverseUp curve, else with the risk-free spot rates × (1 + the Table 4E upward adjustment), each move at most 200 bp",
                Regulation.SgRbc.InterestRate, cells: new[] { "InterestUpChange" });
        }
        else
        {
            b.NotApplicable(p + "ir.up", "Change with the rates up", "Not revalued.", ExplanationFormat.Amount, Regulation.SgRbc.InterestRate, new[] { "InterestUpChange" });
        }
        if (down is double dv)
        {
            b.Input(p + "ir.down", "Change with the rates down", dv, ExplanationFormat.Amount,
                "Revalued on the supplied or built AdverseDown curve, else with the risk-free spot rates × (1 − the Table 4E downward adjustment), each move at most 200 bp; no move on a rate at or below zero",
                Regulation.SgRbc.InterestRate, cells: new[] { "InterestDownChange" });
        }
        else
        {
            b.NotApplicable(p + "ir.down", "Change with the rates down", "Not revalued.", ExplanationFormat.Amount, Regulation.SgRbc.InterestRate, new[] { "InterestDownChange" });
        }
    }
}
