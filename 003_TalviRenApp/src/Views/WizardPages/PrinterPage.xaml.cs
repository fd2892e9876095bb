/*
 * The printer step of the New Label wizard, also a tab of the page setup window. Its DataContext is
 * a PrinterPageViewModel set by whoever creates the page. When the page is loaded it starts the view
 * model's printer list load; a second start returns at once.
 */
using System.Windows;
using System.Windows.Controls;
using TalviRen.App.ViewModels.WizardPages;

namespace TalviRen.App.Views.WizardPages;

public partial class PrinterPage : UserControl
{
    public PrinterPage()
    {
        InitializeComponent();
    }

    private async void PrinterPage_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is PrinterPageViewModel viewModel)
        {
            await viewModel.LoadAsync();
        }
    }
}
