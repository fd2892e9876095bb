/*
 * Codes and severities of data source health issues. DataSourceHealthService sorts its report by
 * both enums' numeric order, so the members are listed in the order the report shows them.
 */
namespace TalviRen.App.Services.Data;

public enum DataSourceHealthIssueCode
{
    SourceFileMissing,
    LoadFailed,
    SourceNotLoaded,
    SessionStale,
    SourceFileChanged,
    NoFields,
    NoRecords,
    SchemaChanged,
    MissingExpectedField,
    FieldTypeChanged,
    NewSourceField,
    InvalidFieldBinding,
    MissingBoundField,
    InvalidExpression
}

/// <summary>
/// Ascending in weight: Information is the lowest and Error the highest.
/// </summary>
public enum DataSourceHealthSeverity
{
    Information,
    Warning,
    Error
}
