/*
 * Connection details for a SQL Server data source as the wizard edits them, and the data types
 * the SQL Server reader returns: a table or view entry, a preview table and a full snapshot.
 */
using System.Data;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Data;

/// <summary>
/// The member names are matched against the wizard's combo box tags.
/// </summary>
public enum SqlServerAuthenticationMode
{
    WindowsIntegrated,
    SqlServer
}

public sealed class SqlServerConnectionProfile
{
    public string Server { get; set; } = string.Empty;

    public string Database { get; set; } = string.Empty;

    public SqlServerAuthenticationMode AuthenticationMode { get; set; } = SqlServerAuthenticationMode.WindowsIntegrated;

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public bool Encrypt { get; set; } = true;

    public bool TrustServerCertificate { get; set; }
}

/// <summary>
/// QualifiedName is the bracketed "[schema].[name]" that the document stores as its data set
/// name; DisplayText is what the wizard's list shows.
/// </summary>
public sealed record SqlServerDataSetInfo(string Schema, string Name, string Kind)
{
    public string QualifiedName => "[" + Schema.Replace("]", "]]") + "].[" + Name.Replace("]", "]]") + "]";

    public string DisplayText => $"{Schema}.{Name} ({Kind})";
}

public sealed class SqlServerDataPreview
{
    public required DataTable Table { get; init; }
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public int PreviewRowCount { get; init; }
}

public sealed class SqlServerDataSnapshot
{
    public required IReadOnlyList<DataFieldDefinition> Fields { get; init; }
    public required IReadOnlyList<VariableDataRecordContext> Records { get; init; }
}
