/*
 * Passes Access password requests straight to FileDataSourcePasswordStore under the same file-path
 * key; clearing a password calls Forget.
 */
namespace TalviRen.App.Services.Data;

internal static class AccessSessionPasswordStore
{
    /// <summary>
    /// This overload passes false for rememberOnThisComputer.
    /// </summary>
    public static void Set(string filePath, string password)
        => FileDataSourcePasswordStore.Set(filePath, password, false);

    public static void Set(string filePath, string password, bool rememberOnThisComputer)
        => FileDataSourcePasswordStore.Set(filePath, password, rememberOnThisComputer);

    public static string? Get(string filePath)
        => FileDataSourcePasswordStore.Get(filePath);

    public static bool IsRemembered(string filePath)
        => FileDataSourcePasswordStore.IsRemembered(filePath);

    public static void Clear(string filePath)
        => FileDataSourcePasswordStore.Forget(filePath);
}
