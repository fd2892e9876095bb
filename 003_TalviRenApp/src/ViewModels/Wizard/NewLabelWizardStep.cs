/*
 * The steps of the New Label wizard in navigation order. The values are the zero-based positions:
 * the step counter shows the value plus one.
 */
namespace TalviRen.App.ViewModels.Wizard;

public enum NewLabelWizardStep
{
    Printer = 0,
    Paper = 1,
    Layout = 2,
    Shape = 3,
    Summary = 4
}
