/*
 * Moves the New Label wizard between its steps and exposes the page of the current step.
 */
using System.ComponentModel;
using System.Windows.Controls;
using TalviRen.App.ViewModels.Wizard;

namespace TalviRen.App.Navigation;

public interface IWizardNavigationService : INotifyPropertyChanged
{
    UserControl? CurrentPage { get; }

    NewLabelWizardStep CurrentStep { get; }

    bool CanGoBack { get; }

    bool CanGoNext { get; }

    void Initialize();

    void GoBack();

    void GoNext();
}
