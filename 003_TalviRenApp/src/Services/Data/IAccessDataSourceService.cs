namespace TalviRen.App.Services.Data;

/// <summary>Reads Access tables and saved queries as label variable data.</summary>
public interface IAccessDataSourceService
{
    IReadOnlyList<AccessDataSetInfo> GetDataSets(string filePath);

    AccessDataPreview ReadPreview(string filePath, string dataSetName, int maximumPreviewRows = 200);

    AccessDataSnapshot ReadData(string filePath, string dataSetName, int maximumRecords = 100_000);
}
