/*
 * Keeps one page per wizard step, so a step's view and view model are created by the supplied
 * factory only on the first request and then returned unchanged until Clear empties the cache.
 */
using System.Windows.Controls;
using TalviRen.App.ViewModels.Wizard;

namespace TalviRen.App.Navigation;

public sealed class WizardPageCache : IWizardPageCache
{
    private readonly Dictionary<NewLabelWizardStep, UserControl> _pages = [];

    public UserControl GetOrCreate(
        NewLabelWizardStep step,
        Func<UserControl> pageFactory)
    {
        ArgumentNullException.ThrowIfNull(pageFactory);

        // If the step is cached, the factory is never called, even when it would build a different
        // page.
        if (_pages.TryGetValue(step, out UserControl? page))
        {
            return page;
        }

        UserControl created = pageFactory();
        _pages.Add(step, created);

        return created;
    }

    public bool Contains(NewLabelWizardStep step)
    {
        return _pages.ContainsKey(step);
    }

    public void Clear()
    {
        _pages.Clear();
    }
}
