/*
 * Holds the page built for each wizard step.
 */
using System.Windows.Controls;
using TalviRen.App.ViewModels.Wizard;

namespace TalviRen.App.Navigation;

public interface IWizardPageCache
{
    UserControl GetOrCreate(NewLabelWizardStep step, Func<UserControl> pageFactory);

    void Clear();
}
