/*
 * Runs the shell of the new-label wizard. The navigation service owns the current page and step;
 * this class relays its property changes to its own bindings and has the commands' CanExecute
 * re-queried. Cancel and Finish do not close anything themselves; they raise CloseRequested with
 * false or true for the owner to act on. The constructor subscribes to the navigation service and
 * to the static language-change event, so Dispose must be called to detach both handlers.
 * Breadcrumbs are recorded for initialization, for each step change and for each Back, Next and
 * Finish action.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalviRen.App.Commands;
using TalviRen.App.Navigation;
using TalviRen.App.Services.Diagnostics;
using TalviRen.App.Services.Localization;
using TalviRen.App.ViewModels.Wizard;
using TalviRen.App.ViewModels.WizardPages;
using TalviRen.Core.Configuration;

namespace TalviRen.App.ViewModels;

public sealed class NewLabelWizardViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Five steps match the five titled cases in CurrentStepTitle and are reported as TotalSteps.
    /// </summary>
    private const int WizardStepCount = 5;

    private readonly IWizardNavigationService _navigationService;
    private readonly NewLabelDefinition _definition;

    private bool _isDisposed;

    public NewLabelWizardViewModel(
        IWizardNavigationService navigationService,
        NewLabelDefinition definition)
    {
        _navigationService = navigationService
            ?? throw new ArgumentNullException(nameof(navigationService));

        _definition = definition
            ?? throw new ArgumentNullException(nameof(definition));

        // Both handlers are attached before Initialize, so any property changes raised during
        // initialization are already relayed.
        _navigationService.PropertyChanged += OnNavigationServicePropertyChanged;
        // The static event keeps a reference to this instance until Dispose removes the handler.
        UiLanguageService.LanguageChanged += OnLanguageChanged;

        CancelCommand = new RelayCommand(ExecuteCancel);

        BackCommand = new RelayCommand(
            ExecuteBack,
            CanExecuteBack);

        NextCommand = new RelayCommand(
            ExecuteNext,
            CanExecuteNext);

        FinishCommand = new RelayCommand(
            ExecuteFinish,
            CanExecuteFinish);

        ApplicationCrashReporter.Breadcrumb("NewLabel/Wizard/Initialize");

        _navigationService.Initialize();

        // Records the step that initialization landed on.
        ApplicationCrashReporter.Breadcrumb(
            $"NewLabel/WizardStep/{CurrentStep}");
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<bool?>? CloseRequested;

    public UserControl? CurrentPage => _navigationService.CurrentPage;

    public NewLabelWizardStep CurrentStep => _navigationService.CurrentStep;

    /// <summary>
    /// The title is looked up on every read, which lets OnLanguageChanged refresh it by raising a
    /// notification alone.
    /// </summary>
    public string CurrentStepTitle => CurrentStep switch
    {
        NewLabelWizardStep.Printer =>
            UiLanguageService.GetString(
                "Wizard_Step_Printer_Title"),

        NewLabelWizardStep.Paper =>
            UiLanguageService.GetString(
                "Wizard_Step_Paper_Title"),

        NewLabelWizardStep.Layout =>
            UiLanguageService.GetString(
                "Wizard_Step_Layout_Title"),

        NewLabelWizardStep.Shape =>
            UiLanguageService.GetString(
                "Wizard_Step_Shape_Title"),

        NewLabelWizardStep.Summary =>
            UiLanguageService.GetString(
                "Wizard_Step_Summary_Title"),

        _ => UiLanguageService.GetString(string.Empty)
    };

    /// <summary>
    /// Turns the step's enum value into a one-based number, e.g. a value of 0 is shown as step 1.
    /// </summary>
    public int StepNumber => (int)CurrentStep + 1;

    public int TotalSteps => WizardStepCount;

    public bool CanGoBack => _navigationService.CanGoBack;

    public bool CanGoNext => _navigationService.CanGoNext;

    public bool IsSummaryStep => CurrentStep == NewLabelWizardStep.Summary;

    public ICommand CancelCommand { get; }

    public ICommand BackCommand { get; }

    public ICommand NextCommand { get; }

    public ICommand FinishCommand { get; }

    private void ExecuteCancel(object? parameter)
    {
        // False tells the owner that the wizard was cancelled.
        CloseRequested?.Invoke(this, false);
    }

    private void ExecuteBack(object? parameter)
    {
        ApplicationCrashReporter.Breadcrumb(
            $"NewLabel/Wizard/BackFrom/{CurrentStep}");

        _navigationService.GoBack();
    }

    private bool CanExecuteBack(object? parameter)
    {
        return _navigationService.CanGoBack;
    }

    private void ExecuteNext(object? parameter)
    {
        ApplicationCrashReporter.Breadcrumb(
            $"NewLabel/Wizard/NextFrom/{CurrentStep}");

        _navigationService.GoNext();
    }

    private bool CanExecuteNext(object? parameter)
    {
        // While the printer page's view model reports that it is busy, Next stays disabled
        // whatever the navigation service allows.
        if (CurrentPage is FrameworkElement element &&
            element.DataContext is
                PrinterPageViewModel printerPage &&
            printerPage.IsBusy)
        {
            return false;
        }

        return _navigationService.CanGoNext;
    }

    private void ExecuteFinish(object? parameter)
    {
        ApplicationCrashReporter.Breadcrumb(
            "NewLabel/Wizard/Finish");

        // True tells the owner that the wizard was completed.
        CloseRequested?.Invoke(this, true);
    }

    private bool CanExecuteFinish(object? parameter)
    {
        // Finish is only available on the summary step.
        return IsSummaryStep;
    }

    private void OnNavigationServicePropertyChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        // Each service property maps to this class's property of the same name; property names
        // that are not listed are ignored.
        switch (e.PropertyName)
        {
            case nameof(
                IWizardNavigationService.CurrentPage):
                OnPropertyChanged(nameof(CurrentPage));
                break;

            case nameof(
                IWizardNavigationService.CurrentStep):
                ApplicationCrashReporter.Breadcrumb(
                    $"NewLabel/WizardStep/{CurrentStep}");

                OnPropertyChanged(nameof(CurrentStep));
                OnPropertyChanged(nameof(CurrentStepTitle));
                OnPropertyChanged(nameof(StepNumber));
                OnPropertyChanged(nameof(IsSummaryStep));
                // Prompts WPF to re-query CanExecute, so the Back, Next and Finish buttons follow
                // the new step.
                CommandManager.InvalidateRequerySuggested();
                break;

            case nameof(
                IWizardNavigationService.CanGoBack):
                OnPropertyChanged(nameof(CanGoBack));
                CommandManager.InvalidateRequerySuggested();
                break;

            case nameof(
                IWizardNavigationService.CanGoNext):
                OnPropertyChanged(nameof(CanGoNext));
                CommandManager.InvalidateRequerySuggested();
                break;
        }
    }

    public NewLabelDefinition Definition => _definition;

    private void OnLanguageChanged(
    object? sender,
    EventArgs e)
    {
        OnPropertyChanged(nameof(CurrentStepTitle));
    }

    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (_isDisposed)
            return;

        _navigationService.PropertyChanged -= OnNavigationServicePropertyChanged;
        UiLanguageService.LanguageChanged -= OnLanguageChanged;

        _isDisposed = true;
        GC.SuppressFinalize(this);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
