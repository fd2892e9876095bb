/*
 * The shape step of the New Label wizard, also a tab of the page setup window. Its DataContext is
 * a ShapePageViewModel set by whoever creates the page.
 */
using System.Windows.Controls;

namespace TalviRen.App.Views.WizardPages;

public partial class ShapePage : UserControl
{
    public ShapePage()
    {
        InitializeComponent();
    }
}
