/*
 * Converts between the data-source path stored in a label document and a full path on disk,
 * storing paths relative to the document's folder when the document has one.
 */
using System.IO;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Data;

public static class DataSourcePathResolver
{
    /// <summary>
    /// Absolute mode or a rooted path is used as is. A relative path resolves against the saved
    /// document's folder, and for an unsaved document it is returned unchanged.
    /// </summary>
    public static string ResolvePath(LabelDocument document, DataSourceDefinition dataSource)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(dataSource);

        if (string.IsNullOrWhiteSpace(dataSource.SourcePath))
        {
            return string.Empty;
        }

        if (dataSource.PathMode == DataSourcePathMode.Absolute || Path.IsPathRooted(dataSource.SourcePath))
        {
            return Path.GetFullPath(dataSource.SourcePath);
        }

        if (string.IsNullOrWhiteSpace(document.FilePath))
        {
            return dataSource.SourcePath;
        }

        var baseDirectory = Path.GetDirectoryName(document.FilePath);
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return dataSource.SourcePath;
        }

        return Path.GetFullPath(Path.Combine(baseDirectory, dataSource.SourcePath));
    }

    /// <summary>
    /// With document C:\Labels\a.lbl and selection C:\Labels\data\x.csv this returns data\x.csv as
    /// Relative. An unsaved document gets the absolute path. For a file on another drive,
    /// GetRelativePath returns an absolute path, which ResolvePath still accepts because rooted
    /// paths are used as is.
    /// </summary>
    public static (string StoredPath, DataSourcePathMode PathMode) CreateStoredPath(
        LabelDocument document,
        string selectedPath)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            throw new ArgumentException("The data source path is required.", nameof(selectedPath));
        }

        var absolutePath = Path.GetFullPath(selectedPath);
        if (string.IsNullOrWhiteSpace(document.FilePath))
        {
            return (absolutePath, DataSourcePathMode.Absolute);
        }

        var baseDirectory = Path.GetDirectoryName(document.FilePath);
        if (string.IsNullOrWhiteSpace(baseDirectory))
        {
            return (absolutePath, DataSourcePathMode.Absolute);
        }

        var relativePath = Path.GetRelativePath(baseDirectory, absolutePath);
        return (relativePath, DataSourcePathMode.RelativeToDocument);
    }
}
