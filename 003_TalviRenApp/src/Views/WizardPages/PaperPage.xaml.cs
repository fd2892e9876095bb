/*
 * The paper step of the New Label wizard, also a tab of the page setup window. Its DataContext is
 * a PaperPageViewModel set by whoever creates the page.
 */
using System.Windows.Controls;

namespace TalviRen.App.Views.WizardPages;

public partial class PaperPage : UserControl
{
    public PaperPage()
    {
        InitializeComponent();
    }
}
