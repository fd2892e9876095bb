/*
 * Describes a loaded preview of one data set and the data sets available to choose from.
 * PreviewRowCount is read live from Table, so it always matches the rows currently loaded.
 */
using System.Data;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

public sealed class AccessDataPreview
{
    public string ProviderName { get; init; } = string.Empty;
    public string DataSetName { get; init; } = string.Empty;
    public int PreviewRowCount => Table.Rows.Count;
    public IReadOnlyList<DataFieldDefinition> Fields { get; init; } = new List<DataFieldDefinition>();
    public DataTable Table { get; init; } = new();
}

public sealed class AccessDataSetInfo
{
    public string Name { get; init; } = string.Empty;
    public string Kind { get; init; } = "Table";
    public string DisplayText => $"{Name} ({Kind})";
}
