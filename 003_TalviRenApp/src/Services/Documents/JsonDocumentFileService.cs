/*
 * Writes a label document to disk as indented JSON inside a version envelope, and reads such files
 * back into a fresh LabelDocument. Save always stamps the current format version and publishes
 * through a temporary file. Open checks the stored version range and repairs pre-v13 portrait
 * paper sizes on the raw file data. It then maps the nullable file sections onto the document,
 * rejecting missing required sections and filling defaults for optional ones.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalviRen.Core.Configuration;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;
using TalviRen.Core.Models;

namespace TalviRen.App.Services.Documents;

public sealed class JsonDocumentFileService : IDocumentFileService
{
    /// <summary>
    /// Written into every saved file and used as the upper bound when opening, so a file stamped
    /// with a higher version is rejected as unsupported.
    /// </summary>
    private const int CurrentFormatVersion = 19;
    private const int OldestSupportedFormatVersion = 1;

    /// <summary>
    /// Save and Open share these options so both sides agree. Enums are written and read by member
    /// name, so renaming an enum member makes older files unreadable, and property names match
    /// regardless of case on read.
    /// </summary>
    private readonly JsonSerializerOptions _serializerOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public void Save(LabelDocument document, string filePath)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A file path is required.", nameof(filePath));
        }

        // The document's sections are placed into the file shape by reference; only the object
        // collection is snapshotted into a new list at the moment of saving.
        var envelope = new DocumentFileEnvelope
        {
            FormatVersion = CurrentFormatVersion,
            Document = new DocumentFileData
            {
                Name = document.Name,
                Printer = document.Printer,
                Paper = document.Paper,
                Layout = document.Layout,
                Shape = document.Shape,
                RegionalFormatting = document.RegionalFormatting,
                VariableData = document.VariableData,
                Objects = document.Objects.ToList()
            }
        };

        var json = JsonSerializer.Serialize(envelope, _serializerOptions);

        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created and the file lands
        // relative to the current directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Do not leave truncated files behind. Always publish a complete document.
        var temporaryPath = filePath + ".tmp";
        // For C:\labels\box.slabel the content is staged in C:\labels\box.slabel.tmp and then
        // moved over the target, replacing any existing file.
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, filePath, overwrite: true);
    }

    public LabelDocument Open(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("A file path is required.", nameof(filePath));
        }

        var json = File.ReadAllText(filePath);
        // A file holding the JSON literal null deserializes to null and is reported as empty or
        // invalid; malformed JSON throws a JsonException from the serializer instead.
        var envelope = JsonSerializer.Deserialize<DocumentFileEnvelope>(json, _serializerOptions)
                       ?? throw new InvalidDataException("The .slabel file is empty or invalid.");

        // Accepts versions 1 through 19 inclusive; a file without a FormatVersion property
        // deserializes it as 0 and is rejected here.
        if (envelope.FormatVersion < OldestSupportedFormatVersion || envelope.FormatVersion > CurrentFormatVersion)
        {
            throw new InvalidDataException($"Unsupported .slabel format version: {envelope.FormatVersion}.");
        }

        var storedDocument = envelope.Document
                             ?? throw new InvalidDataException("The .slabel document section is missing.");

        // Runs on the raw file data before mapping and mutates the stored Paper object in place,
        // so the document receives the corrected dimensions.
        MigrateLegacyPaperOrientation(envelope.FormatVersion, storedDocument);

        // A blank stored name falls back to the file name with its extension, e.g.
        // C:\labels\box.slabel gives box.slabel. Printer, paper, layout and shape are required;
        // regional formatting and variable data get defaults when absent.
        var document = new LabelDocument
        {
            Name = string.IsNullOrWhiteSpace(storedDocument.Name) ? Path.GetFileName(filePath) : storedDocument.Name,
            FilePath = filePath,
            IsModified = false,
            Printer = storedDocument.Printer ?? throw new InvalidDataException("Printer settings are missing."),
            Paper = storedDocument.Paper ?? throw new InvalidDataException("Paper settings are missing."),
            Layout = storedDocument.Layout ?? throw new InvalidDataException("Layout settings are missing."),
            Shape = storedDocument.Shape ?? throw new InvalidDataException("Shape settings are missing."),
            RegionalFormatting = storedDocument.RegionalFormatting ?? RegionalFormatSettings.CreateFromCulture(),
            VariableData = storedDocument.VariableData ?? new VariableDataDefinition()
        };

        // A missing objects array yields a document with no objects rather than an error.
        if (storedDocument.Objects is not null)
        {
            foreach (var labelObject in storedDocument.Objects)
            {
                document.Objects.Add(labelObject);
            }
        }

        return document;
    }

    private static void MigrateLegacyPaperOrientation(int formatVersion, DocumentFileData data)
    {
        // Only portrait paper from files before v13 is touched; a null Paper is left for Open to
        // reject as missing.
        if (formatVersion >= 13 || data.Paper is null || data.Paper.Orientation != PaperOrientation.Portrait)
        {
            return;
        }

        // Files older than v13 stored portrait paper with width and height swapped.
        var originalWidth = data.Paper.Width;
        var originalHeight = data.Paper.Height;
        // Example: a v12 portrait file storing Width 150 and Height 100 is corrected to Width 100
        // and Height 150.
        data.Paper.Width = originalHeight;
        data.Paper.Height = originalWidth;
    }

    /// <summary>
    /// Every property is nullable, so sections absent from the file come back as null and Open can
    /// detect them instead of silently receiving defaults.
    /// </summary>
    private sealed class DocumentFileEnvelope
    {
        public int FormatVersion { get; set; }

        public DocumentFileData? Document { get; set; }
    }

    private sealed class DocumentFileData
    {
        public string? Name { get; set; }

        public PrinterConfiguration? Printer { get; set; }

        public PaperSettings? Paper { get; set; }

        public LabelLayout? Layout { get; set; }

        public LabelShapeSettings? Shape { get; set; }

        public RegionalFormatSettings? RegionalFormatting { get; set; }

        public VariableDataDefinition? VariableData { get; set; }

        public List<LabelObject>? Objects { get; set; }
    }
}
