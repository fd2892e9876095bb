namespace TalviRen.App.Services.Data;

/// <summary>
/// Result of saving pending edits from an Access/jet preview table back to the source database.
/// Saving intentionally rejects binary/unknown/unmapped Access column types instead of trying to partially write them.
/// </summary>
public sealed record AccessDataSaveResult(
    int UpdatedRowCount,
    int UpdatedCellCount,
    DateTimeOffset SourceLastWriteUtc);
