/*
 * Saved description of one data source: a Guid identity, its kind, a path and path mode, a data
 * set name, header and editability flags, delimited-text parser settings, a connection reference
 * and its field list. IsFileBased is derived from Kind and marked JsonIgnore, so it is never
 * stored and always follows the current Kind.
 */
using System.Text.Json.Serialization;

namespace TalviRen.Core.Data;

public sealed class DataSourceDefinition
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// When a JSON payload omits this property, System.Text.Json keeps the initializer, so the
    /// value reads as the current version.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    /// <summary>
    /// Stable identity for label bindings.
    /// Source names remain editable and are not the preferred binding key.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string DisplayName { get; set; } = string.Empty;
    public DataSourceKind Kind { get; set; }

    /// <summary>
    /// File-backed sources naturally carry a path.
    /// In-memory sources live in the document rather than in an external file.
    /// </summary>
    [JsonIgnore]
    public bool IsFileBased =>
        Kind is DataSourceKind.Excel or
            DataSourceKind.Csv or
            DataSourceKind.Text or
            DataSourceKind.Access;

    public string SourcePath { get; set; } = string.Empty;
    public DataSourcePathMode PathMode { get; set; } = DataSourcePathMode.RelativeToDocument;
    public string DataSetName { get; set; } = string.Empty;
    public bool FirstRowHasHeaders { get; set; } = true;
    /// <summary>
    /// Each instance starts with its own settings object, so two sources never share one unless it
    /// is assigned.
    /// </summary>
    public DelimitedTextSettings DelimitedText { get; set; } = new();

    public bool IsEditable { get; set; } = true;

    /// <summary>
    /// Optional reference to a shared connection.
    /// Empty for self-contained file-backed sources.
    /// </summary>
    public string ConnectionReference { get; set; } = string.Empty;

    public List<DataFieldDefinition> Fields { get; set; } = new();
}
