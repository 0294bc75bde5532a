namespace MimeNo.Services.Optimiser;

/// <summary>
/// Whether a recognised Optimiser workbook is an input submission or a
/// balance-the-books output.
/// </summary>
public enum OptimiserWorkbookKind
{
    /// <summary>
    /// None is the default and means the workbook was not recognised.
    /// </summary>
    None,
    Input,
    Output,
}
