/*
 * Defines a JSON file shape for a label document: an envelope carrying a format version,
 * defaulting to 19, around the document's design sections. Every section starts initialised, so an
 * instance whose sections are absent holds defaults rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalviRen.Core.Configuration;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;

namespace TalviRen.App.Services.Documents;

/// <summary>
/// Serializes and restores the complete design state of a label document.
/// </summary>
public sealed class SLabelFileEnvelope
{
    public int FormatVersion { get; set; } = 19;

    public SLabelDocumentData Document { get; set; } = new();
}

public sealed class SLabelDocumentData
{
    public string Name { get; set; } = string.Empty;

    public PrinterConfiguration Printer { get; set; } = new();

    public PaperSettings Paper { get; set; } = new();

    public LabelLayout Layout { get; set; } = new();

    public LabelShapeSettings Shape { get; set; } = new();

    public RegionalFormatSettings RegionalFormatting { get; set; } = RegionalFormatSettings.CreateFromCulture();

    public VariableDataDefinition VariableData { get; set; } = new();
}
