/*
 * One recent file: its full path, the file name shown as the entry's title and the folder shown
 * beneath it.
 */
using System.IO;

namespace TalviRen.App.Services.RecentFiles;

public sealed record RecentFileEntry(string FilePath)
{
    public string FileName => Path.GetFileName(FilePath);

    public string DisplayPath => Path.GetDirectoryName(FilePath) ?? FilePath;
}
