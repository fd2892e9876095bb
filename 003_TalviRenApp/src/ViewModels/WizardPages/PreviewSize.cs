/*
 * A wizard preview box in screen units and the millimetre-to-preview scale that produced it.
 */
namespace TalviRen.App.ViewModels.WizardPages;

public readonly record struct PreviewSize(double Width, double Height, double Scale);
