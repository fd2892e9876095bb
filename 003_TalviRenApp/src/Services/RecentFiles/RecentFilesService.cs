/*
 * Keeps a list of up to ten full file paths, newest first, and saves it as indented JSON under the
 * local application data folder. The constructor loads the saved list once. After that, Add,
 * Remove and Clear change the list in memory, rewrite the whole file and then raise
 * RecentFilesChanged, so listeners always see a list that has already been saved. Paths pass
 * through NormalizePath and are compared without regard to case, so one file never appears twice.
 * Read and write failures are swallowed: a bad file gives an empty list, and a failed save leaves
 * the change only in memory.
 */
using System.IO;
using System.Text.Json;

namespace TalviRen.App.Services.RecentFiles;

public sealed class RecentFilesService : IRecentFilesService
{
    private const int MaximumRecentFiles = 10;
    private readonly string _settingsFilePath;
    private readonly List<string> _recentFilePaths = [];

    public RecentFilesService()
    {
        var localApplicationDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var settingsFolderPath = Path.Combine(localApplicationDataFolderPath, "TalviRen");
        _settingsFilePath = Path.Combine(settingsFolderPath, "recent-files.json");
        Load();
    }

    public event EventHandler? RecentFilesChanged;

    /// <summary>
    /// Builds a new array on every read, so callers get a snapshot that later Add, Remove or Clear
    /// calls do not change.
    /// </summary>
    public IReadOnlyList<RecentFileEntry> RecentFiles =>
        _recentFilePaths.Select(static path => new RecentFileEntry(path)).ToArray();

    public void Add(string filePath)
    {
        var normalizedPath = NormalizePath(filePath);
        if (normalizedPath is null)
        {
            return;
        }

        // Removing any earlier copy before inserting moves a reopened file to the top instead of
        // listing it twice; with A, B, C, adding B gives B, A, C.
        _recentFilePaths.RemoveAll(path => string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase));
        _recentFilePaths.Insert(0, normalizedPath);

        // Each call adds at most one new entry, so at most the single oldest path at the end is
        // dropped.
        if (_recentFilePaths.Count > MaximumRecentFiles)
        {
            _recentFilePaths.RemoveRange(MaximumRecentFiles, _recentFilePaths.Count - MaximumRecentFiles);
        }

        Save();
        RecentFilesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Remove(string filePath)
    {
        var normalizedPath = NormalizePath(filePath);
        if (normalizedPath is null)
        {
            return;
        }

        var removedCount = _recentFilePaths.RemoveAll(path => string.Equals(path, normalizedPath, StringComparison.OrdinalIgnoreCase));
        // When nothing matched there is nothing to save, and no event is raised.
        if (removedCount == 0)
        {
            return;
        }

        Save();
        RecentFilesChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        // Clearing an empty list skips both the file write and the event.
        if (_recentFilePaths.Count == 0)
        {
            return;
        }

        _recentFilePaths.Clear();
        Save();
        RecentFilesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                return;
            }

            var json = File.ReadAllText(_settingsFilePath);
            var settings = JsonSerializer.Deserialize<RecentFilesData>(json);
            if (settings?.RecentFiles is null)
            {
                return;
            }

            foreach (var recentFilePath in settings.RecentFiles)
            {
                var normalizedPath = NormalizePath(recentFilePath);
                // Skips blank or unresolvable paths and case-insensitive duplicates, keeping the
                // first and so highest-ranked copy.
                if (normalizedPath is null || _recentFilePaths.Any(existingPath => string.Equals(existingPath, normalizedPath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _recentFilePaths.Add(normalizedPath);
                // Stops at ten entries, so any further saved paths are ignored.
                if (_recentFilePaths.Count >= MaximumRecentFiles)
                {
                    break;
                }
            }
        }
        catch
        {
            // Any read or parse failure, even partway through the loop, discards what was loaded
            // and starts with an empty list.
            _recentFilePaths.Clear();
        }
    }

    private void Save()
    {
        try
        {
            var settingsFolderPath = Path.GetDirectoryName(_settingsFilePath);
            if (!string.IsNullOrWhiteSpace(settingsFolderPath))
            {
                Directory.CreateDirectory(settingsFolderPath);
            }

            var settings = new RecentFilesData
            {
                RecentFiles = _recentFilePaths.ToArray()
            };

            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Writing to a sibling temporary file and then moving it over the settings file means
            // a failed write leaves the previous file whole rather than half-written.
            var temporaryFilePath = _settingsFilePath + ".tmp";
            File.WriteAllText(temporaryFilePath, json);
            File.Move(temporaryFilePath, _settingsFilePath, overwrite: true);
        }
        catch
        {
            // Recent files are convenience data. A write failure must never prevent label work.
        }
    }

    private static string? NormalizePath(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        try
        {
            // Trimming and then resolving to a full path makes relative and absolute spellings of
            // one file compare equal; paths that GetFullPath rejects become null here.
            return Path.GetFullPath(filePath.Trim());
        }
        catch
        {
            return null;
        }
    }

    private sealed class RecentFilesData
    {
        public string[] RecentFiles { get; set; } = [];
    }
}
