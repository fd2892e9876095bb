/*
 * What the user chose on the welcome window. None (closing the window or Continue) opens nothing.
 */
namespace TalviRen.App.Startup;

public enum WelcomeAction
{
    None = 0,
    CreateNew,
    OpenExisting
}
