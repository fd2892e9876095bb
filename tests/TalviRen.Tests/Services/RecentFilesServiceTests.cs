/*
 * Checks RecentFilesService: the newest entry comes first, a re-added file moves to the top
 * instead of repeating, each change raises RecentFilesChanged, and additions, removals and
 * clearing are visible to a new instance. The test redirects XDG_DATA_HOME, which applies to the
 * whole process.
 */
using System.IO;
using TalviRen.App.Services.RecentFiles;
using Xunit;

namespace TalviRen.Tests.Services;

/// <summary>
/// Disabling parallelization keeps this collection from running alongside others, since the
/// environment variable is shared by the whole process.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class LocalApplicationDataCollection
{
    public const string Name = "Local application data";
}

/// <summary>
/// RecentFilesService keeps its list under the local application data folder, which on Linux
/// follows XDG_DATA_HOME; the test points it at a temporary folder and runs alone.
/// </summary>
[Collection(LocalApplicationDataCollection.Name)]
public sealed class RecentFilesServiceTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "talviren-recent-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous value is kept so Dispose can restore it, including null when the variable was
    /// unset.
    /// </summary>
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public RecentFilesServiceTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void KeepsNewestFirstMovesDuplicatesUpAndPersistsAcrossInstances()
    {
        var first = Path.Combine(_folder, "labels", "first.slabel");
        var second = Path.Combine(_folder, "labels", "second.slabel");
        var third = Path.Combine(_folder, "labels", "third.slabel");
        var service = new RecentFilesService();
        var changes = 0;
        service.RecentFilesChanged += (_, _) => changes++;

        service.Add(first);
        service.Add(second);
        service.Add(third);
        service.Add(first);

        // Re-adding first moves it ahead of third and second, and that fourth Add still raises a
        // change event, for 4 in all.
        Assert.Equal([first, third, second], service.RecentFiles.Select(entry => entry.FilePath));
        Assert.Equal("first.slabel", service.RecentFiles[0].FileName);
        Assert.Equal(Path.Combine(_folder, "labels"), service.RecentFiles[0].DisplayPath);
        Assert.Equal(4, changes);

        service.Remove(third);
        // A new instance reads the saved list, showing that Remove was written out.
        Assert.Equal([first, second], new RecentFilesService().RecentFiles.Select(entry => entry.FilePath));

        service.Clear();
        Assert.Empty(service.RecentFiles);
        // Clear is persisted too, so a new instance starts empty.
        Assert.Empty(new RecentFilesService().RecentFiles);
    }
}
