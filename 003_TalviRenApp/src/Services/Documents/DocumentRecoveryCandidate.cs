/*
 * Describes one autosave snapshot left behind by a session that did not exit cleanly: the
 * document's name, the file it was opened from or saved to (null for a document never saved), the
 * time of the snapshot and where the snapshot and its metadata lie.
 */
namespace TalviRen.App.Services.Documents;

public sealed record DocumentRecoveryCandidate(
    string Name,
    string? OriginalFilePath,
    DateTimeOffset UpdatedUtc,
    string SnapshotFilePath,
    string MetadataFilePath);
