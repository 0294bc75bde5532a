using System.Windows;
using System.Windows.Input;
using MimeNo.Services;

namespace MimeNo.Help;

/// <summary>
/// F1 in SCR Calculator opens the user guide.
///
/// F1 is WPF's standard Help accelerator. It is registered as a class-wide
/// command binding on <see cref="Window" />, not as a keyboard gesture on a
/// menu item, so that it works wherever the focus is and reaches whichever
/// window has the focus when it is pressed. <see cref="Open" /> decides, from
/// what the window is, what opens:
/// <list type="bullet">
/// <item><description>the user guide window itself focuses its search box;</description></item>
/// <item><description>the main window opens its user guide;</description></item>
/// <item><description>a window that has a page of its own (a
/// <c>ModulePageWindow</c>) shows that page's guide;</description></item>
/// <item><description>any other window opens the guide's entry for its own
/// type, and if there is no entry for it the main window's guide. When
/// nothing opens, the command is left unhandled and passed on.</description></item>
/// </list>
/// </summary>
public static class UserGuideHelp
{
    /// <summary>
    /// Set once by Register and never cleared, so the class binding on Window is added only once
    /// per process however often Register is called.
    /// </summary>
    private static bool _registered;

    /// <summary>
    /// Registers the Help command binding for every window that is open now or
    /// opened later. Safe to call more than once.
    /// </summary>
    public static void Register()
    {
        if (_registered)
        {
            return;
        }
        _registered = true;
        // A class binding on Window reaches every window, open now or later, without each window
        // adding its own binding or key gesture.
        CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(
            ApplicationCommands.Help,
            Help_Executed,
            (_, e) => { e.CanExecute = true; e.Handled = true; }));
    }

    private static void Help_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Class handlers on Window can be invoked with a sender that is not a Window; in that case
        // nothing is done and the command stays unhandled.
        if (sender is not Window window)
        {
            return;
        }
        e.Handled = Open(window);
    }

    /// <summary>
    /// Opens the guide for the given window; returns whether anything was
    /// opened. The user guide window focuses its search, the main window opens
    /// its guide, a module page shows its own guide, and any other window opens
    /// the guide's topic for its type or, where there is none, the main
    /// window's guide.
    /// </summary>
    public static bool Open(Window window)
    {
        // The order of these checks matters: the guide window and the main window must be caught
        // before the generic topic lookup by type name.
        if (window is UserGuideWindow userGuide)
        {
            userGuide.FocusSearch();
            return true;
        }
        if (window is MainWindow main)
        {
            return main.OpenUserGuide(fromF1: true, main);
        }
        if (window is ModulePageWindow page)
        {
            page.ShowGuide();
            return true;
        }
        // The lookup key is the window's runtime type name, so renaming a window class silently
        // drops its guide entry and the call falls back to the main window's guide.
        GuideTopic? topic = UserGuide.Load().ForWindow(window.GetType().Name);
        // The application's main window is preferred as owner; the window's own Owner is used only
        // when there is none.
        MainWindow? owner = ApplicationWindows.MainOrNull() as MainWindow
            ?? window.Owner as MainWindow;
        if (topic != null)
        {
            UserGuideWindow.Open(window, topic.Id, owner);
            return true;
        }
        // With no topic and no main window, false is returned, so the Help command stays unhandled
        // and is passed on.
        return owner?.OpenUserGuide(fromF1: true, window) == true;
    }
}
