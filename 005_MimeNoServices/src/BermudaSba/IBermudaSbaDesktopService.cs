/*
 * Declares the desktop workflow over a Bermuda SBA workbook: load a snapshot from a path,
 * calculate a result package from it, then export.
 */
using MimeNo.Engine.Bermuda.SbaV1;

namespace MimeNo.Services.BermudaSba;

public interface IBermudaSbaDesktopService
{
    SbaWorkbookSnapshot Load(string path, CancellationToken token);
    /// <summary>
    /// Progress reporting is optional and defaults to null.
    /// </summary>
    BermudaSbaResultPackage Calculate(SbaWorkbookSnapshot snapshot, CancellationToken token, IProgress<SbaProgress>? progress = null);
    void Export(string path, SbaWorkbookSnapshot snapshot, BermudaSbaResultPackage? result, CancellationToken token);
}
