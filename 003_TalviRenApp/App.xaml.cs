/*
 * Starts the application: crash handlers are attached first, then the UI language is loaded, then
 * one instance of each service is created. The main window and the dialogs that take a service
 * share these instances. The main window is shown before any dialog because both dialogs use it as
 * their owner. A recovery prompt comes first when documents from an unclean exit exist. Only when
 * nothing is restored does the welcome dialog choose between a new document, a chosen file, or
 * opening without a path. OnExit then records a clean exit with the crash reporter.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using TalviRen.App.Services.Diagnostics;
using TalviRen.App.Services.Documents;
using TalviRen.App.Services.Licensing;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.App.Services.RecentFiles;
using TalviRen.App.Startup;
using TalviRen.App.Views.Windows;

namespace TalviRen.App;

/// <summary>
/// The composition root: reports crashes, loads the UI language, creates each service once and
/// hands the same instance to every window that takes it, then offers recovery and the welcome
/// choices before the user works in the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The reporter is set up and the three handlers are attached before anything else runs, so
        // a failure later in startup, including one inside base.OnStartup, reaches them.
        ApplicationCrashReporter.Initialize();
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        base.OnStartup(e);
        UiLanguageService.Initialize(this);

        IDocumentFileService documentFileService = new JsonDocumentFileService();
        ILicenseService licenseService = LicenseService.CreateDefault();
        // The print service gets the same licence service instance the main window gets, so both
        // work with one licence object.
        var labelPrintService = new LabelPrintService(licenseService);
        var printerService = new PrinterService();
        IRecentFilesService recentFilesService = new RecentFilesService();
        // Recovery reads documents through the same file service instance the main window uses.
        var documentRecoveryService = new DocumentRecoveryService(documentFileService);

        var mainWindow = new MainWindow(
            documentFileService,
            labelPrintService,
            printerService,
            recentFilesService,
            licenseService,
            documentRecoveryService);
        MainWindow = mainWindow;
        // WPF refuses an Owner that has not been shown yet, so the main window must be shown
        // before the recovery and welcome dialogs are created.
        mainWindow.Show();

        // A successful restore skips the welcome dialog. A declined prompt, or a restore that
        // loaded no documents, falls through to it.
        if (OfferRecovery(mainWindow, documentRecoveryService))
        {
            return;
        }

        var welcomeWindow = new WelcomeWindow(recentFilesService) { Owner = mainWindow };
        welcomeWindow.ShowDialog();
        // Any action other than the two handled here, such as closing the dialog, takes no further
        // step.
        switch (welcomeWindow.SelectedAction)
        {
            case WelcomeAction.CreateNew:
                mainWindow.CreateNewDocument();
                break;
            // This guarded case must stay above the plain OpenExisting case. With a path the file
            // opens directly; otherwise the parameterless overload is used.
            case WelcomeAction.OpenExisting when welcomeWindow.SelectedFilePath is { } filePath:
                mainWindow.OpenDocument(filePath);
                break;
            case WelcomeAction.OpenExisting:
                mainWindow.OpenDocument();
                break;
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ApplicationCrashReporter.MarkCleanExit(e.ApplicationExitCode);
        base.OnExit(e);
    }

    /// <summary>
    /// Returns true when documents from an unclean exit were restored. Discarding removes them;
    /// closing the prompt keeps them for the next start.
    /// </summary>
    private static bool OfferRecovery(MainWindow mainWindow, DocumentRecoveryService documentRecoveryService)
    {
        var candidates = documentRecoveryService.GetCandidates();
        if (candidates.Count == 0)
        {
            return false;
        }

        var prompt = new RecoveryPromptWindow(candidates) { Owner = mainWindow };
        var result = prompt.ShowDialog();
        // ShowDialog returns a nullable bool, and only an explicit true counts as accepting, so
        // closing the window is treated like declining.
        if (result == true)
        {
            var recoveredDocuments = documentRecoveryService.LoadCandidates(candidates);
            mainWindow.RestoreRecoveredDocuments(recoveredDocuments);
            return recoveredDocuments.Count > 0;
        }

        if (prompt.DiscardRequested)
        {
            documentRecoveryService.DiscardCandidates(candidates);
        }

        return false;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // When the reporter judges the exception survivable, it is marked handled and the user
        // sees a warning. Otherwise it stays unhandled, the message is shown as an error, and WPF
        // ends the application after this handler returns.
        var canContinue = ApplicationCrashReporter.IsSafeToContinueAfterDispatcherException(e.Exception);
        var logPath = ApplicationCrashReporter.Report(e.Exception, "Dispatcher", terminating: !canContinue);
        e.Handled = canContinue;
        MessageBox.Show(
            ApplicationCrashReporter.BuildUserMessage(logPath),
            "TalviRen",
            MessageBoxButton.OK,
            canContinue ? MessageBoxImage.Warning : MessageBoxImage.Error);
    }

    private static void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject can be any object; one that is not an Exception is not reported.
        if (e.ExceptionObject is Exception exception)
        {
            ApplicationCrashReporter.Report(exception, "AppDomain", e.IsTerminating);
        }
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        ApplicationCrashReporter.Report(e.Exception, "TaskScheduler", terminating: false);
        // Marks the exception observed after it has been logged, so the task scheduler treats it
        // as handled.
        e.SetObserved();
    }
}
