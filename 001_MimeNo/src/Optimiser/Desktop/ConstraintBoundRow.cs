using System;
using System.Runtime.CompilerServices;
using MimeNo.ViewModels;

namespace MimeNo.Optimiser.Desktop
{
    /// <summary>
    /// A row of the constraint-bound table: the current projected value and editable
    /// per-bucket bounds. MIN and EXACT carry only a lower bound, MAX only an upper
    /// bound, and RANGE carries both; the cells of the other ends are blank and
    /// read-only.
    /// </summary>
    public sealed class ConstraintBoundRow
    {
        public ConstraintBoundRow(
            string group,
            string label,
            double? value,
            CellKind kind,
            string mode,
            Action changed)
        {
            Group = group;
            Label = label;
            // The Current column is formatted through a throwaway cell with a no-op callback, so
            // it reads like the bound cells but never reports changes.
            Current = value.HasValue
                ? new EditCell(value, kind, () => { }).Text
                : "Not available";
            LowerEnabled = mode == "MIN" || mode == "RANGE" || mode == "EXACT";
            UpperEnabled = mode == "MAX" || mode == "RANGE";
            // A bound that does not apply to the mode starts as null, which leaves its cell blank;
            // an unrecognised mode leaves both bounds blank.
            Lower = new EditCell(LowerEnabled ? value : (double?)null, kind, changed);
            Upper = new EditCell(UpperEnabled ? value : (double?)null, kind, changed);
        }

        public string Group { get; }
        public string Label { get; }
        public string Current { get; }
        public EditCell Lower { get; }
        public EditCell Upper { get; }
        public bool LowerEnabled { get; }
        public bool UpperEnabled { get; }
    }
}
