/*
 * The layout step of the New Label wizard, also a tab of the page setup window. Its DataContext is
 * a LayoutPageViewModel set by whoever creates the page.
 */
using System.Windows.Controls;

namespace TalviRen.App.Views.WizardPages;

public partial class LayoutPage : UserControl
{
    public LayoutPage()
    {
        InitializeComponent();
    }
}
