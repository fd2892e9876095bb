/*
 * Autosaves snapshots of open documents so they can be recovered after an unclean exit. Each
 * running session writes into its own folder under the per-user recovery folder; each document
 * instance gets its own key there, with the snapshot written through the document file service
 * and a small JSON metadata file beside it. MarkCleanExit leaves a clean-exit marker and removes
 * the session folder. At the next start, snapshots found in other session folders without that
 * marker are the recovery candidates.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Documents;

public sealed class DocumentRecoveryService
{
    private const string SnapshotExtension = ".slabel";
    private const string MetadataExtension = ".json";
    private const string CleanExitMarkerFileName = "clean-exit";

    private readonly IDocumentFileService _documentFileService;
    private readonly string _recoveryFolderPath;
    private readonly string _sessionFolderPath;
    private readonly ConditionalWeakTable<LabelDocument, string> _documentKeys = new();

    public DocumentRecoveryService(IDocumentFileService documentFileService)
        : this(
            documentFileService,
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TalviRen",
                "Recovery"))
    {
    }

    internal DocumentRecoveryService(IDocumentFileService documentFileService, string recoveryFolderPath)
    {
        _documentFileService = documentFileService
            ?? throw new ArgumentNullException(nameof(documentFileService));
        _recoveryFolderPath = recoveryFolderPath;
        _sessionFolderPath = Path.Combine(recoveryFolderPath, Guid.NewGuid().ToString("N"));
    }

    public TimeSpan RecommendedAutosaveInterval { get; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Writes the document's current state over its previous snapshot. Returns false instead of
    /// throwing when the snapshot cannot be written.
    /// </summary>
    public bool TrySaveSnapshot(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        try
        {
            Directory.CreateDirectory(_sessionFolderPath);
            var key = _documentKeys.GetValue(document, _ => Guid.NewGuid().ToString("N"));
            var snapshotFilePath = Path.Combine(_sessionFolderPath, key + SnapshotExtension);
            var metadataFilePath = Path.Combine(_sessionFolderPath, key + MetadataExtension);

            _documentFileService.Save(document, snapshotFilePath);

            var metadata = new RecoveryMetadata
            {
                Name = document.Name,
                OriginalFilePath = string.IsNullOrWhiteSpace(document.FilePath) ? null : document.FilePath,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            var temporaryFilePath = metadataFilePath + ".tmp";
            File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(metadata));
            File.Move(temporaryFilePath, metadataFilePath, overwrite: true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void RemoveSnapshot(LabelDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (!_documentKeys.TryGetValue(document, out var key))
        {
            return;
        }

        DeleteFiles(
            Path.Combine(_sessionFolderPath, key + SnapshotExtension),
            Path.Combine(_sessionFolderPath, key + MetadataExtension));
    }

    /// <summary>
    /// Lists the snapshots left by earlier sessions that did not exit cleanly, newest first.
    /// Folders of sessions that exited cleanly but could not be removed are removed now.
    /// </summary>
    public IReadOnlyList<DocumentRecoveryCandidate> GetCandidates()
    {
        var candidates = new List<DocumentRecoveryCandidate>();
        if (!Directory.Exists(_recoveryFolderPath))
        {
            return candidates;
        }

        foreach (var sessionFolderPath in Directory.EnumerateDirectories(_recoveryFolderPath))
        {
            if (string.Equals(sessionFolderPath, _sessionFolderPath, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (File.Exists(Path.Combine(sessionFolderPath, CleanExitMarkerFileName)))
            {
                TryDeleteFolder(sessionFolderPath);
                continue;
            }

            foreach (var metadataFilePath in Directory.EnumerateFiles(sessionFolderPath, "*" + MetadataExtension))
            {
                var snapshotFilePath = Path.ChangeExtension(metadataFilePath, SnapshotExtension);
                var metadata = TryReadMetadata(metadataFilePath);
                if (metadata is null || !File.Exists(snapshotFilePath))
                {
                    continue;
                }

                candidates.Add(new DocumentRecoveryCandidate(
                    metadata.Name,
                    metadata.OriginalFilePath,
                    metadata.UpdatedUtc,
                    snapshotFilePath,
                    metadataFilePath));
            }
        }

        return candidates
            .OrderByDescending(candidate => candidate.UpdatedUtc)
            .ToList();
    }

    /// <summary>
    /// Opens each candidate's snapshot. The loaded document takes the candidate's name and original
    /// path, not the snapshot's location. A snapshot that cannot be opened is left out.
    /// </summary>
    public IReadOnlyList<RecoveredDocument> LoadCandidates(IEnumerable<DocumentRecoveryCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        var recoveredDocuments = new List<RecoveredDocument>();
        foreach (var candidate in candidates)
        {
            LabelDocument document;
            try
            {
                document = _documentFileService.Open(candidate.SnapshotFilePath);
            }
            catch (Exception)
            {
                continue;
            }

            document.Name = candidate.Name;
            document.FilePath = candidate.OriginalFilePath;
            recoveredDocuments.Add(new RecoveredDocument(document, candidate));
        }

        return recoveredDocuments;
    }

    public void DiscardCandidates(IEnumerable<DocumentRecoveryCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        foreach (var candidate in candidates)
        {
            DeleteFiles(candidate.SnapshotFilePath, candidate.MetadataFilePath);

            var sessionFolderPath = Path.GetDirectoryName(candidate.SnapshotFilePath);
            try
            {
                if (sessionFolderPath is not null
                    && Directory.Exists(sessionFolderPath)
                    && !Directory.EnumerateFileSystemEntries(sessionFolderPath).Any())
                {
                    Directory.Delete(sessionFolderPath);
                }
            }
            catch (Exception)
            {
                // An emptied folder that cannot be removed yet yields no candidates.
            }
        }
    }

    /// <summary>
    /// The marker is written first, so a session folder that cannot be removed completely is still
    /// known to have exited cleanly.
    /// </summary>
    public void MarkCleanExit()
    {
        try
        {
            if (!Directory.Exists(_sessionFolderPath))
            {
                return;
            }

            File.WriteAllText(Path.Combine(_sessionFolderPath, CleanExitMarkerFileName), string.Empty);
        }
        catch (Exception)
        {
            return;
        }

        TryDeleteFolder(_sessionFolderPath);
    }

    private static RecoveryMetadata? TryReadMetadata(string metadataFilePath)
    {
        try
        {
            return JsonSerializer.Deserialize<RecoveryMetadata>(File.ReadAllText(metadataFilePath));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void DeleteFiles(params string[] filePaths)
    {
        foreach (var filePath in filePaths)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception)
            {
                // Recovery data that cannot be removed now is offered or removed again later.
            }
        }
    }

    private static void TryDeleteFolder(string folderPath)
    {
        try
        {
            Directory.Delete(folderPath, recursive: true);
        }
        catch (Exception)
        {
            // The clean-exit marker keeps the remains out of the candidates.
        }
    }

    private sealed class RecoveryMetadata
    {
        public string Name { get; set; } = string.Empty;

        public string? OriginalFilePath { get; set; }

        public DateTimeOffset UpdatedUtc { get; set; }
    }
}
