/*
 * Records on an ExplanationBuilder how one item is treated under the real-interest and
 * expected-inflation stresses. RateChanges either marks all four stresses as not applicable, when
 * no change is given for any of them, or opens a group and writes each stress as an input value or
 * a not-applicable entry. Every entry key is p followed by a fixed suffix and is tied to one
 * result cell.
 */
using MimeNo.Models;
using Citations = MimeNo.Engine.Explanations.Regulation.Lagic.Citations;

namespace MimeNo.Engine.Explanations;

public sealed partial class LagicExplainer : IItemExplainer, ICellExplainer
{
    /// <summary>
    /// A null change means the item was not revalued for that stress. The note is appended straight
    /// after the group text with no separator.
    /// </summary>
    private static void RateChanges(ExplanationBuilder b, string p, double? realUp, double? realDown, double? inflationUp, double? inflationDown, string what, Citations r, string note = "")
    {
        // Writes one stress as an input carrying its value when a change exists, otherwise as "Not
        // revalued.", tagging it with exactly one cell name either way.
        void Step(string key, string label, double? change, string source, RegulationReference reference, string cell)
        {
            if (change is { } x)
                b.Input(p + key, label, x, reference: reference, source: source, cells: [cell]);
            else
                b.NotApplicable(p + key, label, "Not revalued.", reference: reference, cells: [cell]);
        }
        string standard = Standard(r.IsLife);
        // This shortcut applies only when all four changes are null. With realUp = 0.5 and the
        // rest null, the group path runs instead and gives one input plus three not-applicable
        // entries.
        if (realUp is null && realDown is null && inflationUp is null && inflationDown is null)
        {
            b.Group($"Real interest rate and expected inflation stresses ({standard} 114)", "Not revalued in the interest rate stresses: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.");
            b.NotApplicable(p + "ri.up", "Real interest rates up", "Not revalued in the interest rate stresses: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.", reference: r.RealInterest, cells: ["RealInterestUpChange"]);
            b.NotApplicable(p + "ri.down", "Real interest rates down", "Not revalued in the interest rate stresses: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.", reference: r.RealInterest, cells: ["RealInterestDownChange"]);
            b.NotApplicable(p + "in.up", "Expected inflation up", "Not revalued in the interest rate stresses: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.", reference: r.Inflation, cells: ["InflationUpChange"]);
            b.NotApplicable(p + "in.down", "Expected inflation down", "Not revalued in the interest rate stresses: not interest-rate sensitive, no contractual cash flows, or no risk-free curve for its currency.", reference: r.Inflation, cells: ["InflationDownChange"]);
            return;
        }
        b.Group($"Real interest rate and expected inflation stresses ({standard} 114)", $"{what} on each stressed risk-free curve; the charge is set on the fund's net change, not by item.{note}");
        // The shock text is only recorded; no arithmetic happens here. With r = 4%, max(3%, 4%) ×
        // 25% = 1%, or 100 bp, which is under the 200 bp cap.
        Step("ri.up", "Real interest rates up", realUp, "Revalued with the rates up by max(3%, r) × 25%, at most 200 bp", r.RealInterest, "RealInterestUpChange");
        Step("ri.down", "Real interest rates down", realDown, "Revalued with the rates down by max(3%, r) × 20%, at most 200 bp", r.RealInterest, "RealInterestDownChange");
        Step("in.up", "Expected inflation up", inflationUp, "Revalued with the nominal rates up by 125 bp (0 when inflation-indexed)", r.Inflation, "InflationUpChange");
        Step("in.down", "Expected inflation down", inflationDown, "Revalued with the nominal rates down by 50 to 100 bp (0 when inflation-indexed)", r.Inflation, "InflationDownChange");
    }
}
