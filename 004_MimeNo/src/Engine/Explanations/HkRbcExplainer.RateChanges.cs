/*
 * Writes the interest rate risk section of an explanation into the builder: one group heading,
 * then one entry for the rates-up change and one for the rates-down change. Each entry is keyed by
 * the prefix plus "ir.up" or "ir.down" and tied to its report cell. A change that has a value
 * becomes an input with a note on how it was revalued; a null change becomes not applicable.
 */
using MimeNo.Models;

namespace MimeNo.Engine.Explanations;

public sealed partial class HkRbcExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// The prefix p is joined directly to each key, so a prefix of "bond1." gives keys such as
    /// "bond1.ir.up". The text in what starts the group description.
    /// </summary>
    private static void RateChanges(
        ExplanationBuilder b, string p, double? up, double? down, string what)
    {
        // When both changes are null, the group and both entries share one reason, and the method
        // returns early so the shocked-curve group text is never written.
        if (up == null && down == null)
        {
            const string n = "Not revalued in the interest rate risk: not"
                + " interest-rate sensitive, no contractual cash flows, or no"
                + " risk-free curve for its currency.";
            b.Group("Interest rate risk (r.47)", n);
            b.NotApplicable(p + "ir.up", "Change with the rates up", n,
                reference: Regulation.HkRbc.InterestRate, cells: ["InterestUpChange"]);
            b.NotApplicable(p + "ir.down", "Change with the rates down", n,
                reference: Regulation.HkRbc.InterestRate, cells: ["InterestDownChange"]);
            return;
        }
        b.Group(
            "Interest rate risk (r.47)",
            what + " on the shocked specified risk-free curves; the loss is set"
            + " on the part's net change, not by item.");
        // Each direction is handled on its own, so one change can be an input while the other is
        // "Not revalued." A change of zero still counts as an input.
        if (up is double u)
        {
            b.Input(p + "ir.up", "Change with the rates up", u,
                note: "Revalued on the supplied or built AdverseUp curve, else"
                    + " the relative upward shocks to the specified risk-free"
                    + " curve (each change at most 200 bp) to the last liquid"
                    + " point and the extrapolation to the UFR × 1.1 beyond it",
                reference: Regulation.HkRbc.InterestRate, cells: ["InterestUpChange"]);
        }
        else
        {
            b.NotApplicable(p + "ir.up", "Change with the rates up",
                "Not revalued.", reference: Regulation.HkRbc.InterestRate,
                cells: ["InterestUpChange"]);
        }
        if (down is double d)
        {
            b.Input(p + "ir.down", "Change with the rates down", d,
                note: "Revalued on the supplied or built AdverseDown curve, else"
                    + " the relative downward shocks (none on rates at or below"
                    + " zero, each change at most 200 bp) to the last liquid"
                    + " point and the extrapolation to the UFR × 0.9 beyond it",
                reference: Regulation.HkRbc.InterestRate, cells: ["InterestDownChange"]);
        }
        else
        {
            b.NotApplicable(p + "ir.down", "Change with the rates down", "Not revalued.",
                reference: Regulation.HkRbc.InterestRate, cells: ["InterestDownChange"]);
        }
    }
}
