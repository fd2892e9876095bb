using TalviRen.App.Services.Localization;

namespace TalviRen.App.ViewModels.WizardPages;

/// <summary>Paper size entry shown in the paper selector.</summary>
/// <param name="Name">User-visible paper name; preserved for saving when <paramref name="IsUserDefined"/> is true.</param>
/// <param name="Width">Width in millimeters.</param>
/// <param name="Height">Height in millimeters.</param>
/// <param name="IsUserDefined">True when the user typed the values manually (Custom mode).</param>
/// <param name="IsPrinterDefault">True when this size comes from the selected Windows printer's default media.</param>
public sealed record PaperPreset(string Name, double Width, double Height, bool IsUserDefined = false, bool IsPrinterDefault = false)
{
    /// <summary>Text shown in the combo box. A printer-provided preset includes its printer marker here.</summary>
    public string DisplayName => IsUserDefined
        ? UiLanguageService.GetString("Wizard_Paper_UserDefined")
        : $"{Name} — {Width:0.##} × {Height:0.##} mm" + (IsPrinterDefault
            ? " — " + UiLanguageService.GetString("Wizard_Paper_PrinterDefaultSuffix")
            : string.Empty);
}
