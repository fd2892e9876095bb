/*
 * The last step of the New Label wizard: a read-only summary of the definition. Its DataContext is
 * a SummaryPageViewModel set by the navigation service.
 */
using System.Windows.Controls;

namespace TalviRen.App.Views.WizardPages;

public partial class SummaryPage : UserControl
{
    public SummaryPage()
    {
        InitializeComponent();
    }
}
