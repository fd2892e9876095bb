/*
 * Produces a sorted list of health issues for a label document's variable-data source. Evaluate
 * runs fixed passes over one shared issue list: source availability always, session and schema
 * checks only when a loaded session is given, and binding checks last. The binding pass reads the
 * session's fields when a session exists, otherwise the document's saved field definitions. Each
 * pass adds issues on its own, so one problem can yield several issues. The final sort means the
 * order does not depend on which pass found an issue.
 */
using System.IO;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Services.Data;

public static class DataSourceHealthService
{
    /// <summary>
    /// session is the currently loaded data, or null when nothing is loaded, and lastLoadError
    /// carries the message of a failed load. Issues are sorted by Severity descending, then by
    /// Code, both in the enums' numeric order, then by field and object name ignoring case.
    /// </summary>
    public static DataSourceHealthReport Evaluate(
        LabelDocument document,
        VariableDataSession? session,
        string? lastLoadError = null)
    {
        ArgumentNullException.ThrowIfNull(document);

        var source = document.VariableData?.DataSource;
        // A document with no data source, or with no variable data at all, has nothing to check
        // and gets an empty report rather than an error.
        if (source is null)
        {
            return new DataSourceHealthReport
            {
                Issues = Array.Empty<DataSourceHealthIssue>()
            };
        }

        var issues = new List<DataSourceHealthIssue>();
        EvaluateSourceAvailability(document, source, session, lastLoadError, issues);

        if (session is not null)
        {
            EvaluateSession(source, session, issues);
            EvaluateSchema(source, session, issues);
        }

        // Missing-field checks inside EvaluateBindings need hasLiveSchema, so without a session
        // only blank field names and unparsable expressions are reported.
        EvaluateBindings(document, session?.Fields ?? source.Fields, session is not null, issues);

        return new DataSourceHealthReport
        {
            Issues = issues
                .OrderByDescending(issue => issue.Severity)
                .ThenBy(issue => issue.Code)
                .ThenBy(issue => issue.FieldName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(issue => issue.ObjectName, StringComparer.OrdinalIgnoreCase)
                .ToList()
        };
    }

    /// <summary>
    /// Reports whether the source can be reached at all. A missing file ends the check early, so no
    /// load error or unloaded state is reported on top of it. A load error in turn returns before
    /// SourceNotLoaded is checked, so at most one of those two is added.
    /// </summary>
    private static void EvaluateSourceAvailability(
        LabelDocument document,
        DataSourceDefinition source,
        VariableDataSession? session,
        string? lastLoadError,
        ICollection<DataSourceHealthIssue> issues)
    {
        if (source.IsFileBased)
        {
            string resolvedPath;
            try
            {
                // Resolution failures, such as an invalid path, are reported as a missing file
                // with the exception message as detail.
                resolvedPath = DataSourcePathResolver.ResolvePath(document, source);
            }
            catch (Exception ex)
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.SourceFileMissing,
                    Severity = DataSourceHealthSeverity.Error,
                    Detail = ex.Message
                });
                return;
            }

            // An empty resolved path means no path is stored, so the detail falls back to the raw
            // stored path.
            if (string.IsNullOrWhiteSpace(resolvedPath) || !File.Exists(resolvedPath))
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.SourceFileMissing,
                    Severity = DataSourceHealthSeverity.Error,
                    Detail = string.IsNullOrWhiteSpace(resolvedPath) ? source.SourcePath : resolvedPath
                });
                return;
            }

            if (session is not null)
            {
                string sessionPath;
                string resolvedSessionPath;
                // Both paths are normalized before comparing, so relative and absolute forms of
                // the same file match. If normalizing throws, the raw strings are compared
                // instead. Letter case is ignored.
                try
                {
                    sessionPath = Path.GetFullPath(session.SourcePath);
                    resolvedSessionPath = Path.GetFullPath(resolvedPath);
                }
                catch
                {
                    sessionPath = session.SourcePath;
                    resolvedSessionPath = resolvedPath;
                }

                // A session loaded from another file than the one the document now points to is
                // stale, and the detail shows both paths, e.g. "a.csv -> b.csv".
                if (!string.Equals(sessionPath, resolvedSessionPath, StringComparison.OrdinalIgnoreCase))
                {
                    issues.Add(new DataSourceHealthIssue
                    {
                        Code = DataSourceHealthIssueCode.SessionStale,
                        Severity = DataSourceHealthSeverity.Warning,
                        Detail = $"{session.SourcePath} -> {resolvedPath}"
                    });
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(lastLoadError))
        {
            issues.Add(new DataSourceHealthIssue
            {
                Code = DataSourceHealthIssueCode.LoadFailed,
                Severity = DataSourceHealthSeverity.Error,
                Detail = lastLoadError.Trim()
            });
            // Returning here keeps a failed load from also being reported as SourceNotLoaded.
            return;
        }

        if (session is null)
        {
            issues.Add(new DataSourceHealthIssue
            {
                Code = DataSourceHealthIssueCode.SourceNotLoaded,
                Severity = DataSourceHealthSeverity.Warning
            });
        }
    }

    /// <summary>
    /// Checks the loaded session against the definition and against its own contents. An Id
    /// mismatch means the session was loaded for another source definition.
    /// </summary>
    private static void EvaluateSession(
        DataSourceDefinition source,
        VariableDataSession session,
        ICollection<DataSourceHealthIssue> issues)
    {
        if (session.DataSourceId != source.Id)
        {
            issues.Add(new DataSourceHealthIssue
            {
                Code = DataSourceHealthIssueCode.SessionStale,
                Severity = DataSourceHealthSeverity.Warning
            });
        }

        if (source.IsFileBased)
        {
            // AddUnique keeps a second SourceFileMissing out when EvaluateSourceAvailability
            // already added one. It matches on code, field name and object name but not Detail. A
            // changed file is reported only while the file is present.
            if (session.SourceFileMissing)
            {
                AddUnique(issues, new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.SourceFileMissing,
                    Severity = DataSourceHealthSeverity.Error,
                    Detail = session.SourcePath
                });
            }
            else if (session.SourceHasChangedSinceLoad)
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.SourceFileChanged,
                    Severity = DataSourceHealthSeverity.Warning,
                    Detail = session.SourcePath
                });
            }
        }

        // Fields and records are checked separately, so an empty file can produce both NoFields
        // and NoRecords.
        if (session.Fields.Count == 0)
        {
            issues.Add(new DataSourceHealthIssue
            {
                Code = DataSourceHealthIssueCode.NoFields,
                Severity = DataSourceHealthSeverity.Error
            });
        }

        if (session.RecordCount == 0)
        {
            issues.Add(new DataSourceHealthIssue
            {
                Code = DataSourceHealthIssueCode.NoRecords,
                Severity = DataSourceHealthSeverity.Warning
            });
        }

        // SchemaChanged comes from the session's own flag, while EvaluateSchema below compares the
        // fields one by one.
        if (session.SchemaChanged)
        {
            issues.Add(new DataSourceHealthIssue
            {
                Code = DataSourceHealthIssueCode.SchemaChanged,
                Severity = DataSourceHealthSeverity.Warning
            });
        }
    }

    /// <summary>
    /// Compares saved field definitions with loaded ones by name, ignoring case. Blank names are
    /// dropped, and for duplicate names only the first definition is kept, so fields "Qty" and
    /// "QTY" count as one.
    /// </summary>
    private static void EvaluateSchema(
        DataSourceDefinition source,
        VariableDataSession session,
        ICollection<DataSourceHealthIssue> issues)
    {
        var expectedFields = source.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Name))
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var actualFields = session.Fields
            .Where(field => !string.IsNullOrWhiteSpace(field.Name))
            .GroupBy(field => field.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var expectedField in expectedFields)
        {
            var fieldName = expectedField.Key;
            var expected = expectedField.Value;
            if (!actualFields.TryGetValue(fieldName, out var actual))
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.MissingExpectedField,
                    Severity = DataSourceHealthSeverity.Warning,
                    FieldName = fieldName
                });
                continue;
            }

            // A type change is reported only when both types are known, so a field saved as
            // Unknown never triggers FieldTypeChanged.
            if (expected.FieldType != DataFieldType.Unknown
                && actual.FieldType != DataFieldType.Unknown
                && expected.FieldType != actual.FieldType)
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.FieldTypeChanged,
                    Severity = DataSourceHealthSeverity.Warning,
                    FieldName = fieldName,
                    Detail = $"{expected.FieldType} -> {actual.FieldType}"
                });
            }
        }

        // Fields found only in the loaded data are reported at Information severity.
        foreach (var actualFieldName in actualFields.Keys)
        {
            if (!expectedFields.ContainsKey(actualFieldName))
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.NewSourceField,
                    Severity = DataSourceHealthSeverity.Information,
                    FieldName = actualFieldName
                });
            }
        }
    }

    /// <summary>
    /// Checks the data binding of each text or barcode object; other object types and unbound
    /// objects are skipped. When an object has no name, its type name is used so that every issue
    /// still points at an object.
    /// </summary>
    private static void EvaluateBindings(
        LabelDocument document,
        IReadOnlyList<DataFieldDefinition> availableFields,
        bool hasLiveSchema,
        ICollection<DataSourceHealthIssue> issues)
    {
        var availableFieldSet = availableFields
            .Where(field => !string.IsNullOrWhiteSpace(field.Name))
            .Select(field => field.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var labelObject in document.Objects)
        {
            var binding = labelObject switch
            {
                TextObject text => text.DataBinding,
                BarcodeObject barcode => barcode.DataBinding,
                _ => null
            };

            if (binding is null)
            {
                continue;
            }

            var objectName = string.IsNullOrWhiteSpace(labelObject.Name) ? labelObject.GetType().Name : labelObject.Name;
            // A blank field name is always an error, while an unknown name is an error only when a
            // live schema is present. Names are trimmed before the lookup, which ignores case.
            if (binding.SourceKind == ValueSourceKind.Field)
            {
                var fieldName = binding.FieldName?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    issues.Add(new DataSourceHealthIssue
                    {
                        Code = DataSourceHealthIssueCode.InvalidFieldBinding,
                        Severity = DataSourceHealthSeverity.Error,
                        ObjectName = objectName
                    });
                    continue;
                }

                if (hasLiveSchema && !availableFieldSet.Contains(fieldName))
                {
                    issues.Add(new DataSourceHealthIssue
                    {
                        Code = DataSourceHealthIssueCode.MissingBoundField,
                        Severity = DataSourceHealthSeverity.Error,
                        FieldName = fieldName,
                        ObjectName = objectName
                    });
                }

                continue;
            }

            // Source kinds other than Field and Expression have nothing to check against the data.
            if (binding.SourceKind != ValueSourceKind.Expression)
            {
                continue;
            }

            // An expression that fails to parse is reported once with its full text, and its field
            // names are not checked.
            if (!TryParseExpressionFields(binding.Expression, out var fields))
            {
                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.InvalidExpression,
                    Severity = DataSourceHealthSeverity.Error,
                    ObjectName = objectName,
                    Detail = binding.Expression ?? string.Empty
                });
                continue;
            }

            if (!hasLiveSchema)
            {
                continue;
            }

            // Each distinct field name, ignoring case, is reported at most once per object, so
            // "{Qty} x {qty}" with no Qty field gives one issue.
            foreach (var fieldName in fields.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (availableFieldSet.Contains(fieldName))
                {
                    continue;
                }

                issues.Add(new DataSourceHealthIssue
                {
                    Code = DataSourceHealthIssueCode.MissingBoundField,
                    Severity = DataSourceHealthSeverity.Error,
                    FieldName = fieldName,
                    ObjectName = objectName
                });
            }
        }
    }

    /// <summary>
    /// Extracts field names from brace placeholders: "{Name} - {Qty:0.00} {#page}" yields Name and
    /// Qty, because text after a colon is dropped and tokens starting with # are skipped. Returns
    /// false for blank input, a closing brace with no opening one before it, an unclosed brace or
    /// empty braces. Text without braces parses to an empty list.
    /// </summary>
    private static bool TryParseExpressionFields(string? expression, out IReadOnlyList<string> fields)
    {
        var results = new List<string>();
        var text = expression ?? string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            fields = results;
            return false;
        }

        var index = 0;
        while (index < text.Length)
        {
            var openIndex = text.IndexOf('{', index);
            if (openIndex < 0)
            {
                if (text.IndexOf('}', index) >= 0)
                {
                    fields = results;
                    return false;
                }

                break;
            }

            // Searches only between the current position and the next opening brace, so "a}b{c}"
            // fails here.
            var strayCloseIndex = text.IndexOf('}', index, openIndex - index);
            if (strayCloseIndex >= 0)
            {
                fields = results;
                return false;
            }

            var closeIndex = text.IndexOf('}', openIndex + 1);
            if (closeIndex < 0)
            {
                fields = results;
                return false;
            }

            var token = text[(openIndex + 1)..closeIndex].Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                fields = results;
                return false;
            }

            if (!token.StartsWith("#", StringComparison.Ordinal))
            {
                var colonIndex = token.IndexOf(':');
                var fieldName = colonIndex > 0 ? token[..colonIndex].Trim() : token;
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    fields = results;
                    return false;
                }

                results.Add(fieldName);
            }

            // Scanning resumes after the closing brace, so each placeholder is read once.
            index = closeIndex + 1;
        }

        fields = results;
        return true;
    }

    /// <summary>
    /// Adds the issue unless one with the same code, field name and object name is already present.
    /// Two null names count as equal.
    /// </summary>
    private static void AddUnique(ICollection<DataSourceHealthIssue> issues, DataSourceHealthIssue issue)
    {
        if (issues.Any(existing =>
                existing.Code == issue.Code
                && string.Equals(existing.FieldName, issue.FieldName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(existing.ObjectName, issue.ObjectName, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        issues.Add(issue);
    }
}
