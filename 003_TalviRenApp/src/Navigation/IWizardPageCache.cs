/*
 * Holds the page built for each wizard step.
 */
using System.Windows.Controls;
using TalviRen.App.ViewModels.Wizard;

namespace TalviRen.App.Navigation;

public interface IWizardPageCache
{
    UserControl GetOrCreate(NewLabelWizardStep step, Func<UserControl> pageFactory);

    bool Contains(NewLabelWizardStep step);

    void Clear();
}
