using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>Loads an Access table or saved query for the Data Editor and saves its cell edits.</summary>
public interface IAccessDataEditorService
{
    AccessEditableData ReadEditableData(
        string filePath,
        string? dataSetName,
        RegionalFormatSettings regionalFormatting,
        int maximumRecords = 100_000);

    AccessDataSaveResult SaveEdits(
        string filePath,
        string? dataSetName,
        IReadOnlyList<AccessRowEdit> edits,
        DateTimeOffset expectedSourceLastWriteUtc,
        RegionalFormatSettings regionalFormatting);
}
