namespace MimeNo.Services.Tailoring;

/// <summary>
/// Maps workbook row numbers to their position after whole rows are deleted.
///
/// Row deletion shifts every address that followed it. The engine rewrites every reference
/// into those rows — cell references, ranges, defined names and formula text — and uses this
/// map to do so. A reference into a deleted row has no valid equivalent afterwards, so its
/// callers turn that into an error rather than leaving a reference quietly pointing elsewhere.
/// </summary>
internal sealed class RowMap
{
    private readonly int[] _deleted;

    /// <summary>
    /// Duplicates are dropped and rows sorted, which the binary searches below depend on.
    /// </summary>
    public RowMap(IEnumerable<int> deleted) =>
        _deleted = deleted.Distinct().OrderBy(x => x).ToArray();

    public bool IsEmpty => _deleted.Length == 0;

    /// <summary>How many deleted rows are before this row.</summary>
    private int DeletedBefore(int row)
    {
        var index = Array.BinarySearch(_deleted, row);
        // A miss returns the complement of the insertion point, which equals the count of deleted
        // rows below the given row.
        return index >= 0 ? index : ~index;
    }

    public bool IsDeleted(int row) => Array.BinarySearch(_deleted, row) >= 0;

    /// <summary>The row's new number, or <c>null</c> if it was deleted.</summary>
    public int? New(int row) => IsDeleted(row) ? null : row - DeletedBefore(row);

    /// <summary>
    /// Where the start of a reference range lands: past any deleted rows at its top.
    /// </summary>
    public int Start(int row) => row - DeletedBefore(row);

    /// <summary>
    /// Where the end of a reference range lands: up past any deleted rows at its bottom.
    /// </summary>
    public int End(int row) => row - DeletedBefore(row) - (IsDeleted(row) ? 1 : 0);
}
