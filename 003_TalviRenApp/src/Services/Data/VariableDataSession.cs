/*
 * The loaded records of a label's data source with a cursor on the current record. For a file
 * source it also tells whether the file has gone or changed since it was loaded, by comparing the
 * file's last-write time and length now with the values captured at load.
 */
using System.IO;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Services.Data;

public interface IVariableDataSessionService
{
    VariableDataSession Load(LabelDocument document);
}

public sealed class VariableDataSession
{
    private int _currentRecordIndex;

    public Guid DataSourceId { get; init; }

    public string SourcePath { get; init; } = string.Empty;

    public string DataSetName { get; init; } = string.Empty;

    public IReadOnlyList<DataFieldDefinition> Fields { get; init; } = Array.Empty<DataFieldDefinition>();

    public IReadOnlyList<VariableDataRecordContext> Records { get; init; } = Array.Empty<VariableDataRecordContext>();

    public DateTimeOffset LoadedAtUtc { get; init; }

    /// <summary>
    /// Null for sources without a file, such as SQL Server.
    /// </summary>
    public DateTimeOffset? SourceLastWriteUtc { get; init; }

    public long? SourceLengthBytes { get; init; }

    public string UsedRangeText { get; init; } = string.Empty;

    public bool SchemaChanged { get; init; }

    public int RecordCount => Records.Count;

    public bool HasRecords => Records.Count > 0;

    public int CurrentRecordIndex => _currentRecordIndex;

    /// <summary>
    /// One-based position of the current record, or 0 when there are no records.
    /// </summary>
    public int CurrentRecordNumber => HasRecords ? _currentRecordIndex + 1 : 0;

    public VariableDataRecordContext? CurrentRecord => HasRecords ? Records[_currentRecordIndex] : null;

    public bool CanMovePrevious => HasRecords && _currentRecordIndex > 0;

    public bool CanMoveNext => HasRecords && _currentRecordIndex < Records.Count - 1;

    public bool SourceFileMissing => SourceLastWriteUtc is not null && !File.Exists(SourcePath);

    public bool SourceHasChangedSinceLoad
    {
        get
        {
            if (SourceLastWriteUtc is null || !File.Exists(SourcePath))
            {
                return false;
            }

            var fileInfo = new FileInfo(SourcePath);
            return new DateTimeOffset(fileInfo.LastWriteTimeUtc) != SourceLastWriteUtc.Value
                   || (SourceLengthBytes is not null && fileInfo.Length != SourceLengthBytes.Value);
        }
    }

    public bool MoveFirst()
    {
        return MoveTo(0);
    }

    public bool MovePrevious()
    {
        return CanMovePrevious && MoveTo(_currentRecordIndex - 1);
    }

    public bool MoveNext()
    {
        return CanMoveNext && MoveTo(_currentRecordIndex + 1);
    }

    /// <summary>
    /// Returns false, leaving the cursor where it was, when the index is outside the records or is
    /// already the current one.
    /// </summary>
    public bool MoveTo(int index)
    {
        if (index < 0 || index >= Records.Count || index == _currentRecordIndex)
        {
            return false;
        }

        _currentRecordIndex = index;
        return true;
    }
}
