using MimeNo.Services; using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Threading;
using System.Diagnostics; using System.Reflection; using System.Threading; using System.Threading.Tasks;
using MimeNo.Licensing;
namespace MimeNo;
public partial class App : Application
{
    private readonly Queue<DateTime> _recentErrorMessages = [];
    private bool _allowMainWindowClose;
    private bool _closingSplashRunning;
    private bool _sessionEnding;
    private bool _reportingUnhandledError;
    internal static MicrosoftAuthenticationService? Authentication { get; private set; }
    internal static MicrosoftAuthenticationSnapshot? SignedIn { get; private set; }
    internal static LicenceResolution? LicenceCheck { get; private set; }
    internal static bool IsCaptureSession { get; private set; }

    private static readonly TimeSpan AuthenticatedIdentityDisplayDuration = TimeSpan.FromMilliseconds(900);
    private static readonly TimeSpan ClosingSplashDuration = TimeSpan.FromMilliseconds(900);

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && e.Args[0].Equals("--optimiser-worker", StringComparison.OrdinalIgnoreCase))
        {
            // The optimiser worker is disposable: if it ever fails in a way we did not
            // anticipate, record the details.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
                { if (args.ExceptionObject is Exception workerError) AppErrorLog.Write("Portfolio optimiser worker", workerError, null, false); };
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Because the worker runs on a pool thread, the dispatcher stays free. Its return
            // value becomes the process exit code.
            int status = await Task.Run(() => MimeNo.Optimiser.OptimiserWorkerProgram.RunWithStandardStreamsAsync(e.Args.Skip(1).ToArray()));
            Shutdown(status);
            return;
        }
        if (e.Args.Any(x => x.Equals("--smoke-test", StringComparison.OrdinalIgnoreCase)))
        {
            // Self-test for the packaged exe — see WindowsPackageSmokeTest and Build-SingleExe.cmd.
            AppearanceService.InstallSystemHooks(this);
            new AppearanceService().LoadAndApply();
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var smokeReport = ArgumentValue(e.Args, "--smoke-report");
            var workbook = ArgumentValue(e.Args, "--smoke-workbook");
            Shutdown(WindowsPackageSmokeTest.Run(smokeReport, workbook));
            return;
        }
        // The global handlers are registered only after the worker and smoke-test branches have
        // returned, so those modes never show error dialogs.
        RegisterGlobalExceptionHandlers();
        if (CaptureOptions.IsRequested(e.Args))
        {
            await StartCaptureSessionAsync(e.Args);
            return;
        }
        try { AppearanceService.InstallSystemHooks(this); new AppearanceService().LoadAndApply(); }
        catch (Exception appearanceError) when (appearanceError is not OutOfMemoryException)
        {
            AppErrorLog.Write("Applying the appearance settings (the default look is used)", appearanceError, null, false);
        }
        // Explicit shutdown stops the application from ending when the splash window, its first
        // window, closes. The mode changes to main-window close only after the main window has
        // been assigned.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        StartupSplashWindow? splashWindow = null;
        try
        {
            splashWindow = new StartupSplashWindow();
            splashWindow.Show();
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            var authentication = new MicrosoftAuthenticationService(() =>
            {
                // The handle is read each time it is requested, from the splash window that is
                // showing while sign-in runs.
                var handle = new WindowInteropHelper(splashWindow!).Handle;
                return handle;
            });
            async Task<MicrosoftAuthenticationSnapshot?> SignInInteractivelyWithFeedbackAsync(CancellationToken token)
            {
                // WAM owns the native platform handle. Complete the handle assignment
                // before accepting ownership, otherwise WAM can report "already completed".
                await Dispatcher.Yield(DispatcherPriority.Background);
                return await authentication.SignInInteractiveAsync(token);
            }
            // TakeSignedOut is consumed once. After an explicit sign-out, silent sign-in is
            // skipped and a signed-out snapshot is returned, so the person has to pick the account
            // again.
            var existingIdentity = MimeNo.Licensing.DesktopLicensing.TakeSignedOut()
                ? _ => Task.FromResult(MicrosoftAuthenticationSnapshot.SignedOut("Microsoft sign-in required", "You signed out: choose the Microsoft account to use."))
                : (Func<CancellationToken, Task<MicrosoftAuthenticationSnapshot?>>)authentication.TrySignInSilentlyAsync;
            var snapshot = await StartupSignInFlow.RunAsync(
                existingIdentity,
                SignInInteractivelyWithFeedbackAsync,
                splashWindow.WaitForRetryAsync,
                splashWindow.SetSignInInProgress,
                splashWindow.SetAuthentication,
                splashWindow.SignInCancellationToken);
            // A null snapshot, or a splash window the person has already closed, means the start
            // was abandoned. The application then ends with code 0 and no error.
            if (snapshot is null || !splashWindow.IsVisible)
            {
                Shutdown(0);
                return;
            }
            splashWindow.SetLicenceCheck();
            var licence = await MimeNo.Licensing.DesktopLicensing.ResolveAsync(
                authentication.GetIdTokenAsync, AppVersion, licenceClient: null, cancellationToken: splashWindow.SignInCancellationToken);
            // Everything found about licence and identity is published before the main window is
            // created. The MainWindow constructor can then read it.
            LicenceContext.Set(licence.Licence);
            Authentication = authentication;
            SignedIn = snapshot;
            LicenceCheck = licence;
            splashWindow.SetLicence(licence);
            // Keep the deliberate agreement => identity => licence progression visible
            // even when the account is already known and no sign-in window is needed.
            await Task.Delay(AuthenticatedIdentityDisplayDuration, splashWindow.SignInCancellationToken);
            // Give the licence notice's own animated composition thread a clean
            // opportunity to present the final frame before yielding control to the
            // main window; otherwise the Window can overlap the last moments of the
            // animation and make it appear to jump instead of settling smoothly.
            await Dispatcher.Yield(DispatcherPriority.Background);
            var mainWindow = new MainWindow
            {
                PromptForUnsavedChanges = true,
                RunLongWorkInBackground = true,
                UseSavedRegimeDefaults = true
            };
            MainWindow = mainWindow;
            mainWindow.Closing += MainWindow_Closing;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
            splashWindow.Close();
            // The sign-in splash is programmatically deactivated before this window
            // is created. Use the normal activation path again now, just as the user
            // does by clicking the task-bar button, so the text cursor comes to life.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            OfferInputsSavedAtUnexpectedClose(mainWindow);
        }
        catch (OperationCanceledException) when (splashWindow is not null && !splashWindow.IsVisible)
        {
            Shutdown(0);
        }
        catch (Exception ex)
        {
            // Closing the splash window must not hide the original start-up error, so a failure
            // here is ignored.
            try { splashWindow?.Close(); } catch (Exception) { }
            var file = AppErrorLog.Write("Start-up failed", ex, "Starting SCR Calculator", true);
            ErrorReportWindow.Show(ErrorReport.Create(ex, new("Starting SCR Calculator", file, true, null, false, null, null,
                "SCR Calculator could not start", "Nothing was changed. Start SCR Calculator again; if it keeps failing, send the details to your support contact.")), null);
            Shutdown(1);
        }
    }

    private async Task StartCaptureSessionAsync(string[] args)
    {
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var logPath = ArgumentValue(args, "--capture-log");
        CaptureOptions options;
        // Exit codes in capture mode: 2 means bad arguments, 3 means a production build, and 4
        // means the capture failed. The log path is read separately because options are not
        // available when parsing fails.
        try { options = CaptureOptions.Parse(args); }
        catch (ArgumentException badArguments)
        {
            CaptureOptions.WriteLog(logPath, badArguments.Message);
            Shutdown(CaptureOptions.InvalidOptionsExitCode);
            return;
        }
        // The capture switches control the window and also let a caller choose the
        // appearance and the identity the licence is resolved for. They are for the
        // synthetic documentation run only, and they live in a test build; the
        // flavour switch refuses to honour them in a production build rather than
        // rely on every release build keeping those switches out of generated code.
        if (LicenceKeys.IsProductionBuild)
        {
            CaptureOptions.WriteLog(options.LogPath, "This is a production build: the capture mode needs a test build (Build-SingleExe.cmd -Test, or dotnet build).");
            Shutdown(CaptureOptions.ProductionBuildExitCode);
            return;
        }
        IsCaptureSession = true;
        try
        {
            AppearanceService.InstallSystemHooks(this);
            new AppearanceService().Apply(options.Appearance);
            var resolution = CaptureOptions.ResolveLicence(Environment.GetEnvironmentVariable("SCRCALC_LICENCE"));
            LicenceContext.Set(resolution.Licence);
            LicenceCheck = resolution;
            SignedIn = CaptureOptions.Identity(resolution.Licence);

            var mainWindow = new MainWindow { PromptForUnsavedChanges = false, RunLongWorkInBackground = true, UseSavedRegimeDefaults = false };
            options.Place(mainWindow);
            MainWindow = mainWindow;
            mainWindow.Closing += MainWindow_Closing;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWindow.Show();
            await mainWindow.StartCaptureAsync(options.Workbook);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            AppErrorLog.Write("Start-up failed", ex, "Starting SCR Calculator", true);
            CaptureOptions.WriteLog(options.LogPath, ex.Message);
            Shutdown(CaptureOptions.FailedExitCode);
        }
    }

    private static void OfferInputsSavedAtUnexpectedClose(MainWindow mainWindow)
    {
        var notice = CrashRecovery.TakeNotice();
        if (notice is null) return;
        try
        {
            // If no run was recovered, the person is only told about the unexpected close. No
            // choice is offered.
            if (!CrashRecovery.HasRecoveredRun(notice))
            {
                MessageBox.Show(mainWindow, CrashRecovery.StartupQuestion(notice),
                    "SCR Calculator", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var choice = MessageBox.Show(mainWindow, CrashRecovery.StartupQuestion(notice),
                "SCR Calculator", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
            if (choice == MessageBoxResult.Yes)
                mainWindow.OpenRecoveredRun(notice.RecoveredRunPath!);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            var file = AppErrorLog.Write("Opening the inputs saved when the app closed unexpectedly", error, null, false);
            ErrorReportWindow.Show(ErrorReport.Create(error, new(
                "Opening the inputs saved when SCR Calculator last closed", file, false)), mainWindow);
        }
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // The operating system, not the person, is ending the Windows session.
        // There is no chance to answer a normal "save changes?" prompt, so the
        // progressive recovery copy is the saved state that the next start offers.
        _sessionEnding = true;
        if (MainWindow is MainWindow mainWindow)
            mainWindow.PromptForUnsavedChanges = false;
        base.OnSessionEnding(e);
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        // Record each deliberate click (never focus or Tab navigation), so that a
        // reported error arrives with what the person had just done. Class-level
        // handlers see every button and menu item, including ones added later.
        EventManager.RegisterClassHandler(typeof(ButtonBase), ButtonBase.ClickEvent, new RoutedEventHandler(RecordClick), handledEventsToo: true);
        EventManager.RegisterClassHandler(typeof(MenuItem), MenuItem.ClickEvent, new RoutedEventHandler(RecordClick), handledEventsToo: true);
    }

    private static void RecordClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only a genuine click: SCR controls publish their own button press
            // routed event over a utility button, which would report the control.
            if (sender is not FrameworkElement control || !ReferenceEquals(sender, e.OriginalSource)) return;
            string? name = AutomationProperties.GetName(control);
            if (string.IsNullOrWhiteSpace(name))
                name = control is MenuItem menuItem ? LabelOf(menuItem.Header)
                    : control is ContentControl content ? LabelOf(content.Content) ?? content.ToolTip as string
                    : null;
            var window = Window.GetWindow(control);
            var place = window is MainWindow main
                ? UserActivityTracker.PagePlace(main.CurrentPageName)
                : UserActivityTracker.WindowPlace(window?.Title);
            UserActivityTracker.Shared.Record(name, place);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("A click could not be recorded: {0}", ex.Message);
        }
    }

    private static string? LabelOf(object? content) => content switch
    {
        string text => Visible(text),
        TextBlock block => Visible(block.Text),
        AccessText access => Visible(access.Text),
        Panel panel => string.Join(" ", panel.Children.OfType<FrameworkElement>()
            .Select(child => LabelOf(child)).Where(w => !string.IsNullOrWhiteSpace(w))) is { Length: > 0 } joined ? joined : null,
        _ => null
    };

    private string DescribeActivity()
    {
        try
        {
            return MainWindow is MainWindow main
                ? UserActivityTracker.Shared.Describe(main.BusyStepTitle, UserActivityTracker.PagePlace(main.CurrentPageName))
                : UserActivityTracker.Shared.Describe(null, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("The activity could not be described: {0}", ex.Message);
            return UserActivityTracker.Shared.Describe(null, null);
        }
    }

    private bool TryOnWindowThread(Action action, TimeSpan startWithin)
    {
        bool ran;
        try
        {
            // On the window's own thread the action runs inline. Calling Invoke from that thread
            // would still work, but the startWithin limit would not apply.
            if (Dispatcher.CheckAccess()) { action(); return true; }
            if (Dispatcher.HasShutdownFinished) return false;
            ran = false;
            // A shutdown is already owned by the dispatcher; a busy window must
            // not stop the error message from reaching the person.
            Dispatcher.Invoke(() => { action(); ran = true; }, DispatcherPriority.Send,
                System.Threading.CancellationToken.None, startWithin);
            return ran;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceWarning("A step on the window's thread failed while reporting an error: {0}", ex.Message);
            return false;
        }
    }

    private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var activity = DescribeActivity();
        var file = AppErrorLog.Write("Unexpected error in the SCR Calculator window", e.Exception, activity, false);
        // Keep the interface alive. The input may remain as it was, and loading a
        // workbook is still a read-only operation, so the person can continue.
        e.Handled = true;
        // Shutdown() after this frame already owns termination. A BeginInvoke
        // posted now can legitimately lose its DispatcherOperation race; the
        // diagnostic above is the durable record and must not masquerade as an
        // additional second-chance fault.
        if (_sessionEnding || Dispatcher.HasShutdownStarted) return;
        var report = ErrorReport.Create(e.Exception, new(
            Activity: activity, LogPath: file));
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            // The window is restored first, so the report is shown over a usable window.
            if (MainWindow is MainWindow main) main.RecoverAfterUnexpectedError();
            ShowRecoverableError(report);
        });
    }

    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            var termination = e.ExceptionObject as Exception
                ?? new InvalidOperationException(e.ExceptionObject?.ToString() ?? "Unknown error");
            var activity = UserActivityTracker.Shared.Describe();
            // The activity first gets a thread-neutral description. That description is replaced
            // only if the window thread answers within one second, because a window thread that is
            // stuck must not hold up the fatal report.
            TryOnWindowThread(() => activity = DescribeActivity(), TimeSpan.FromSeconds(1));
            var file = AppErrorLog.Write(e.IsTerminating ? "Fatal unexpected error" : "Unexpected background error",
                termination, activity, e.IsTerminating);
            // A background error that does not terminate the process is only logged. Once the
            // session is ending, no dialog is shown and no recovery copy is saved at this point.
            if (!e.IsTerminating || _sessionEnding) return;
            DateTime timestamp = DateTime.Now;
            string? recovered = null;
            // The recovery copy is saved on the window thread and gets up to five seconds to
            // start. If saving fails, that failure is logged and recovered stays null, so the
            // notice still gets written without a saved file.
            TryOnWindowThread(() =>
            {
                try { if (MainWindow is MainWindow main) recovered = main.SaveRecoveryCopy(timestamp); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                { AppErrorLog.Write("Saving the inputs before closing", ex, null, false); }
            }, TimeSpan.FromSeconds(5));
            // The notice is written before any dialog is shown, so the next start still offers
            // recovery even if the process ends while the report window is open.
            CrashRecovery.WriteNotice(new(timestamp, AppErrorLog.ShortMessage(termination), recovered, file));
            var report = ErrorReport.Create(termination, new(activity, file, true, recovered));
            // If the window thread cannot show the report within three seconds, a plain report
            // with no owner window is shown from this thread instead.
            if (!TryOnWindowThread(() => ErrorReportWindow.Show(report, MainWindow), TimeSpan.FromSeconds(3)))
                ErrorReportWindow.ShowPlain(report, null);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Trace.TraceError("The fatal error could not be reported: {0}", ex.Message);
        }
    }

    private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        // An unobserved exception is marked observed after it has been logged, so the runtime's
        // default handling for it is not applied.
        var exception = (Exception?)e.Exception ?? new InvalidOperationException("Unknown background error");
        var file = AppErrorLog.Write("Unexpected error in background work", exception);
        e.SetObserved();
        if (_sessionEnding || Dispatcher.HasShutdownStarted) return;
        var report = ErrorReport.Create(exception, new(LogPath: file, Background: true));
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => ShowRecoverableError(report));
    }

    private void ShowRecoverableError(ErrorReport report)
    {
        if (_reportingUnhandledError || _sessionEnding || Dispatcher.HasShutdownStarted) return;
        DateTime now = DateTime.UtcNow;
        // Timestamps older than 30 seconds are dropped. The queue then counts only the reports
        // shown within the last 30 seconds.
        while (_recentErrorMessages.Count > 0 && now - _recentErrorMessages.Peek() > TimeSpan.FromSeconds(30))
            _recentErrorMessages.Dequeue();
        // One bad control-render loop must not become an endless modal storm. The
        // second chance remains available, but the person can read and close.
        if (_recentErrorMessages.Count >= 3) return;
        _recentErrorMessages.Enqueue(now);
        // This guard stops a second report from opening while this one's modal window is running
        // its nested message loop. It is cleared in finally, so a failure while showing the report
        // cannot block every later report.
        _reportingUnhandledError = true;
        try
        {
            // An override cursor left behind, such as a wait cursor, would otherwise still cover
            // the error dialog.
            Mouse.OverrideCursor = null;
            var owner = MainWindow is MainWindow main && main.IsVisible ? main : null;
            // Saving a recovery copy is offered only when a visible main window exists to take the
            // copy from.
            Func<string?>? save = owner is null ? null : () => owner.SaveRecoveryCopy(DateTime.Now);
            ErrorReportWindow.Show(report, owner, save);
        }
        finally
        {
            _reportingUnhandledError = false;
        }
    }

    private async void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Once the flag is set, or the session is ending, the close goes ahead with no farewell
        // screen.
        if (_allowMainWindowClose || _sessionEnding || sender is not Window mainWindow)
            return;

        // Hide the window and show the farewell screen, then close for good.
        e.Cancel = true;
        // The close is cancelled every time. A repeated close request while the farewell screen is
        // showing changes nothing further.
        if (_closingSplashRunning) return;
        _closingSplashRunning = true;
        try
        {
            mainWindow.IsEnabled = false;
            mainWindow.Hide();
            var closingSplash = new ClosingSplashWindow();
            closingSplash.Show();
            await Dispatcher.Yield(DispatcherPriority.Loaded);
            await Task.Delay(ClosingSplashDuration);
            closingSplash.Close();
        }
        finally
        {
            // The close flag is set in finally, so the window closes for good even if showing the
            // farewell screen fails. Without the flag, this handler would cancel that final Close
            // as well.
            _allowMainWindowClose = true;
            _closingSplashRunning = false;
            mainWindow.Close();
        }
    }

    private static string AppVersion =>
        typeof(App).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0] ?? "2";

    /// <summary>Removes characters of the private use area and trims the rest; null when nothing is left.</summary>
    internal static string? Visible(string text)
    {
        var visible = new string(text.Where(ch => ch is < '\uE000' or > '\uF8FF').ToArray()).Trim();
        return visible is { Length: > 0 } ? visible : null;
    }

    private static string? ArgumentValue(string[] args, string name)
    {
        // The loop stops one short of the end because a switch is only taken together with the
        // value that follows it. A switch given as the last argument yields null, and when a
        // switch appears twice the first occurrence wins.
        for (var index = 0; index < args.Length - 1; index++)
            if (args[index].Equals(name, StringComparison.OrdinalIgnoreCase)) return args[index + 1];
        return null;
    }
}
