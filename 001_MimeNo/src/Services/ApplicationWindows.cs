/*
 * Returns the running application's top-level windows and its main window, from whichever thread
 * calls. With no current Application both give nothing; off the application's own dispatcher
 * thread, both look only at windows owned by the caller's dispatcher.
 */
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace MimeNo.Services;

/// <summary>Read-only access to the current application's top-level windows.</summary>
internal static class ApplicationWindows
{
    public static Window[] Open()
    {
        Application? application = Application.Current;
        if (application is null)
        {
            return [];
        }

        if (application.Dispatcher.CheckAccess())
        {
            return application.Windows.Cast<Window>().ToArray();
        }

        // Application.Windows may only be read on the application's thread, so here the Window
        // roots of presentation sources on the calling thread are gathered instead.
        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        return PresentationSource.CurrentSources
            .OfType<PresentationSource>()
            .Where(source => source.Dispatcher == dispatcher)
            .Select(source => source.RootVisual)
            .OfType<Window>()
            .ToArray();
    }

    public static Window? MainOrNull()
    {
        Application? application = Application.Current;
        if (application is null)
        {
            return null;
        }

        return application.Dispatcher.CheckAccess()
            ? application.MainWindow
            : Open().OfType<MainWindow>().FirstOrDefault();
    }
}
