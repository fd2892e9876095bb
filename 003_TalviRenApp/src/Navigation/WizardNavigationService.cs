/*
 * Drives the New Label Wizard through a fixed sequence of steps and exposes the active page for
 * binding. Pages are created once per step through the page cache. Each page's view model is built
 * over the one shared NewLabelDefinition, so a page revisited after earlier steps have changed
 * that definition is refreshed from it before it is shown. CanGoBack and CanGoNext are derived
 * from the current step's position in the order. Every change to the step raises notifications for
 * all three step properties. Initialize or Reset must run before the other members report a
 * position; until then the step is unset and both navigation flags are false.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using TalviRen.App.Services.Printing;
using TalviRen.App.ViewModels.Wizard;
using TalviRen.App.ViewModels.WizardPages;
using TalviRen.App.Views.WizardPages;
using TalviRen.Core.Configuration;

namespace TalviRen.App.Navigation;

public sealed class WizardNavigationService : IWizardNavigationService, INotifyPropertyChanged
{
    private readonly IWizardPageCache _pageCache;
    private readonly NewLabelDefinition _definition;
    private readonly IPrinterService _printerService;

    /// <summary>
    /// The order of this list is the navigation order. GoBack, GoNext and the CanGo flags all index
    /// into it, and NavigateTo rejects any step that is not listed.
    /// </summary>
    private readonly List<NewLabelWizardStep> _stepOrder =
    [
        NewLabelWizardStep.Printer,
        NewLabelWizardStep.Paper,
        NewLabelWizardStep.Layout,
        NewLabelWizardStep.Shape,
        NewLabelWizardStep.Summary
    ];

    private UserControl? _currentPage;
    private NewLabelWizardStep? _currentStep;

    public WizardNavigationService(
        IWizardPageCache pageCache,
        NewLabelDefinition definition,
        IPrinterService printerService)
    {
        _pageCache = pageCache ?? throw new ArgumentNullException(nameof(pageCache));
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _printerService = printerService ?? throw new ArgumentNullException(nameof(printerService));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public UserControl? CurrentPage
    {
        get => _currentPage;
        private set
        {
            // Navigating again to a cached page yields the same instance, so no change is raised
            // and the bound view is not swapped.
            if (ReferenceEquals(_currentPage, value))
            {
                return;
            }

            _currentPage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Before Initialize, or if _currentStep were unset, this returns the enum's default value
    /// rather than a real position; use the CanGo flags to tell those cases apart.
    /// </summary>
    public NewLabelWizardStep CurrentStep => _currentStep.GetValueOrDefault();

    public bool CanGoBack => GetCurrentStepIndex() > 0;

    public bool CanGoNext
    {
        get
        {
            int currentIndex = GetCurrentStepIndex();
            // The index is -1 when no step is set, so both this and CanGoBack are false; on the
            // last step (Summary, index 4 of 5) this is false.
            return currentIndex >= 0 && currentIndex < _stepOrder.Count - 1;
        }
    }

    public void Initialize()
    {
        NavigateTo(NewLabelWizardStep.Printer);
    }

    public void GoBack()
    {
        int currentIndex = GetCurrentStepIndex();

        // A no-op on the first step or before initialization rather than an error, so command
        // bindings may call it freely.
        if (currentIndex <= 0)
        {
            return;
        }

        NavigateTo(_stepOrder[currentIndex - 1]);
    }

    public void GoNext()
    {
        int currentIndex = GetCurrentStepIndex();

        if (currentIndex < 0 || currentIndex >= _stepOrder.Count - 1)
        {
            return;
        }

        NavigateTo(_stepOrder[currentIndex + 1]);
    }

    public void NavigateTo(NewLabelWizardStep step)
    {
        if (!_stepOrder.Contains(step))
        {
            throw new ArgumentOutOfRangeException(
                nameof(step),
                step,
                "The step does not belong to New Label Wizard.");
        }

        // The factory runs only the first time a step is visited; later visits reuse the page and
        // its view model, keeping what the user entered on that page.
        UserControl page = _pageCache.GetOrCreate(step, () => CreatePage(step));
        // The refresh runs before the page becomes current, so the view shows values already
        // updated from the shared definition when it appears.
        RefreshPageIfNeeded(page);

        SetCurrentStep(step);
        CurrentPage = page;
    }

    /// <summary>
    /// Clearing the cache throws away all pages and view models, so the Printer page built by the
    /// final NavigateTo is a fresh instance.
    /// </summary>
    public void Reset()
    {
        CurrentPage = null;
        _currentStep = null;
        _pageCache.Clear();

        // These notifications tell bindings that the step is unset before the fresh navigation
        // sets it again.
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));

        NavigateTo(NewLabelWizardStep.Printer);
    }

    private static void RefreshPageIfNeeded(UserControl page)
    {
        // The Printer page has no case here and is not refreshed on revisit; the other pages
        // reload from the shared definition, which earlier steps may have changed.
        switch (page.DataContext)
        {
            case PaperPageViewModel paper:
                paper.RefreshFromDefinition();
                break;

            case LayoutPageViewModel layout:
                layout.RefreshFromDefinition();
                break;

            case ShapePageViewModel shape:
                shape.RefreshFromDefinition();
                break;

            case SummaryPageViewModel summary:
                summary.RefreshFromDefinition();
                break;
        }
    }

    private UserControl CreatePage(NewLabelWizardStep step)
    {
        return step switch
        {
            NewLabelWizardStep.Printer => CreatePrinterPage(),
            NewLabelWizardStep.Paper => CreatePaperPage(),
            NewLabelWizardStep.Layout => CreateLayoutPage(),
            NewLabelWizardStep.Shape => CreateShapePage(),
            NewLabelWizardStep.Summary => CreateSummaryPage(),
            _ => throw new ArgumentOutOfRangeException(nameof(step), step, null)
        };
    }

    private UserControl CreatePrinterPage()
    {
        var viewModel = new PrinterPageViewModel(_definition, _printerService, false);

        return new PrinterPage
        {
            DataContext = viewModel
        };
    }

    private UserControl CreatePaperPage()
    {
        var viewModel = new PaperPageViewModel(_definition, _printerService);

        return new PaperPage
        {
            DataContext = viewModel
        };
    }

    private UserControl CreateLayoutPage()
    {
        var viewModel = new LayoutPageViewModel(_definition);

        return new LayoutPage
        {
            DataContext = viewModel
        };
    }

    private UserControl CreateShapePage()
    {
        var viewModel = new ShapePageViewModel(_definition);

        return new ShapePage
        {
            DataContext = viewModel
        };
    }

    private UserControl CreateSummaryPage()
    {
        var viewModel = new SummaryPageViewModel(_definition);

        return new SummaryPage
        {
            DataContext = viewModel
        };
    }

    /// <summary>
    /// CanGoBack and CanGoNext depend only on the step, so they are raised together with it; if the
    /// step has not changed, no notification is raised.
    /// </summary>
    private void SetCurrentStep(NewLabelWizardStep step)
    {
        if (_currentStep == step)
        {
            return;
        }

        _currentStep = step;

        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoNext));
    }

    private int GetCurrentStepIndex()
    {
        if (_currentStep is null)
        {
            return -1;
        }

        return _stepOrder.IndexOf(_currentStep.Value);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
