/*
 * The list of recently opened label files, newest first, shared by the main window's menu and the
 * welcome window.
 */
namespace TalviRen.App.Services.RecentFiles;

public interface IRecentFilesService
{
    event EventHandler? RecentFilesChanged;

    IReadOnlyList<RecentFileEntry> RecentFiles { get; }

    void Add(string filePath);

    void Remove(string filePath);

    void Clear();
}
