/*
 * The languages the user interface can show. Vietnamese is the default.
 */
namespace TalviRen.App.Services.Localization;

public enum UiLanguage
{
    Vietnamese,
    English
}
