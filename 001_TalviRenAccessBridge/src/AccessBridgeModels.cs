/*
 * Defines the XML-serialized messages exchanged with the helper process. A request names an
 * operation, a file, a table, a row cap and optional row edits. The response returns a status,
 * table listings, field metadata, rows of string values and update counts. Constructors set
 * strings to empty and lists to new instances, so an element missing from the XML leaves a
 * non-null default. Cell values travel as strings with separate null flags and type labels, which
 * the receiver must use to convert them back.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TalviRen.AccessBridge
{
    [Serializable]
    [XmlRoot("AccessBridgeRequest")]
    public sealed class AccessBridgeRequest
    {
        public string Operation { get; set; }

        public string FilePath { get; set; }

        public string DataSetName { get; set; }

        /// <summary>
        /// Not validated here, so it stays 0 when the element is absent, and negative values pass
        /// through unchanged.
        /// </summary>
        public int MaximumRows { get; set; }

        /// <summary>
        /// A UTC tick count; it stays 0 when the request omits the element.
        /// </summary>
        public long ExpectedSourceLastWriteUtcTicks { get; set; }

        /// <summary>
        /// Starts empty, so a request without edits carries an empty list rather than null.
        /// </summary>
        public List<AccessBridgeRowEdit> Edits { get; set; }

        public AccessBridgeRequest()
        {
            Operation = string.Empty;
            FilePath = string.Empty;
            DataSetName = string.Empty;
            Edits = new List<AccessBridgeRowEdit>();
        }
    }

    [Serializable]
    [XmlRoot("AccessBridgeResponse")]
    public sealed class AccessBridgeResponse
    {
        public bool Success { get; set; }

        public string ErrorMessage { get; set; }

        public string ProviderName { get; set; }

        public string DataSetName { get; set; }

        public string DataSetKind { get; set; }

        public long SourceLastWriteUtcTicks { get; set; }

        /// <summary>
        /// Pairs with EditabilityMessage, which holds the text that accompanies this flag.
        /// </summary>
        public bool IsEditable { get; set; }

        public string EditabilityMessage { get; set; }

        public int UpdatedRowCount { get; set; }

        public int UpdatedCellCount { get; set; }

        public List<AccessBridgeDataSetInfo> DataSets { get; set; }

        public List<AccessBridgeField> Fields { get; set; }

        public List<AccessBridgeRow> Rows { get; set; }

        public AccessBridgeResponse()
        {
            ErrorMessage = string.Empty;
            ProviderName = string.Empty;
            DataSetName = string.Empty;
            DataSetKind = string.Empty;
            EditabilityMessage = string.Empty;
            DataSets = new List<AccessBridgeDataSetInfo>();
            Fields = new List<AccessBridgeField>();
            Rows = new List<AccessBridgeRow>();
        }
    }

    /// <summary>
    /// One entry per listed data set in a response.
    /// </summary>
    public sealed class AccessBridgeDataSetInfo
    {
        public string Name { get; set; }

        public string Kind { get; set; }

        public AccessBridgeDataSetInfo()
        {
            Name = string.Empty;
            // An entry whose Kind element is absent reads as "Table".
            Kind = "Table";
        }
    }

    public sealed class AccessBridgeField
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string FieldType { get; set; }

        public string StorageType { get; set; }

        public int ProviderType { get; set; }

        public int ColumnSize { get; set; }

        public bool IsLong { get; set; }

        public int Ordinal { get; set; }

        public bool IsNullable { get; set; }

        public bool IsPrimaryKey { get; set; }

        public bool IsAutoIncrement { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// The defaults are conservative: a field that lacks these elements counts as nullable and
        /// read-only, and its ProviderType is -1 rather than a real code.
        /// </summary>
        public AccessBridgeField()
        {
            Name = string.Empty;
            DisplayName = string.Empty;
            FieldType = "Unknown";
            StorageType = "Unknown";
            ProviderType = -1;
            IsNullable = true;
            IsReadOnly = true;
        }
    }

    public sealed class AccessBridgeRow
    {
        /// <summary>
        /// Serializes each value as a repeated Value element directly under the row, with no
        /// wrapper. For example, `&lt;Value IsNull="true"/&gt;&lt;Value&gt;42&lt;/Value&gt;`.
        /// Values carry no field name, so list position is their only link to a column.
        /// </summary>
        [XmlElement("Value")]
        public List<AccessBridgeValue> Values { get; set; }

        public AccessBridgeRow()
        {
            Values = new List<AccessBridgeValue>();
        }
    }

    public sealed class AccessBridgeValue
    {
        /// <summary>
        /// Written as an attribute so that a database null can be told apart from an empty string,
        /// since both produce empty element text.
        /// </summary>
        [XmlAttribute]
        public bool IsNull { get; set; }

        /// <summary>
        /// Becomes the element's text content instead of a child element.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public sealed class AccessBridgeRowEdit
    {
        public int RowIndex { get; set; }

        /// <summary>
        /// The name/value pairs sent with the edit for locating the row, each typed like a cell.
        /// </summary>
        public List<AccessBridgeNamedValue> KeyValues { get; set; }

        public List<AccessBridgeCellEdit> Cells { get; set; }

        public AccessBridgeRowEdit()
        {
            KeyValues = new List<AccessBridgeNamedValue>();
            Cells = new List<AccessBridgeCellEdit>();
        }
    }

    public sealed class AccessBridgeNamedValue
    {
        public string Name { get; set; }

        public string FieldType { get; set; }

        public string StorageType { get; set; }

        public bool IsNull { get; set; }

        public string Value { get; set; }

        public AccessBridgeNamedValue()
        {
            Name = string.Empty;
            FieldType = "Unknown";
            StorageType = "Unknown";
        }
    }

    public sealed class AccessBridgeCellEdit
    {
        public string FieldName { get; set; }

        public string FieldType { get; set; }

        public string StorageType { get; set; }

        public bool IsNullable { get; set; }

        public bool NewIsNull { get; set; }

        public string NewValue { get; set; }

        /// <summary>
        /// The cell's value before the edit, carried alongside the new value with its own null
        /// flag.
        /// </summary>
        public bool OriginalIsNull { get; set; }

        public string OriginalValue { get; set; }

        public AccessBridgeCellEdit()
        {
            FieldName = string.Empty;
            FieldType = "Unknown";
            StorageType = "Unknown";
        }
    }
}
